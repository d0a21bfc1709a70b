using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Ionic.Zip;
using Tallafen.Guides;
using Tallafen.Guides.Comments;
using Tallafen.Guides.Tether;
using Tallafen.Guides.UI;
using Tallafen.Guides.XML;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;
using XR.External;
using XR.General;
using XR.ProductionLayout;

namespace XR.Tests.GuidesLayoutMultiUser
{
    /// <summary>The rules the guide tests rest on: step completion, grading, the guide file, loading and saving.</summary>
    public class GuideRuleTests : GuideSceneTest
    {
        public GuideRuleTests(ITestOutputHelper output) : base(output) { }

        void Start(string button, int difficultyToggle = 0)
        {
            GetField<Toggle[]>(StartPanel, "_difficultyToggles")[difficultyToggle].isOn = true;
            Button<Button>(StartPanel, button).onClick.Invoke();
            Assert.True(RunUntil(() => StepPanel.gameObject.activeSelf, 5));
        }

        void Next()
        {
            Button<Button>(StepPanel, "_nextStepButton").onClick.Invoke();
            FrameLoop.Step();
        }

        /// <summary>
        /// A step with a tool left unused: an operator below level 4 and an author testing are held on it and
        /// told it is incomplete; at level 4 the step is failed and skipped (graded at the end); an author
        /// moves on unchecked.
        /// </summary>
        [Theory]
        [InlineData("_operatorButton", 0, false, false)]
        [InlineData("_operatorButton", 2, false, false)]
        [InlineData("_authorTestButton", 0, false, false)]
        [InlineData("_operatorButton", 3, true, true)]
        [InlineData("_authorButton", 0, true, false)]
        public void StepCompletion_DependsOnModeAndDifficulty(string modeButton, int difficultyToggle, bool movesOn, bool failureGraded)
        {
            var xml = NewGuide("Pump service", 2);
            var steps = StepIds(xml);
            AddActivator(xml, ActivatorType.Cloth, steps[0]);
            OpenGuide(xml);
            Start(modeButton, difficultyToggle);

            Next();

            Assert.Equal(movesOn ? steps[1] : steps[0], StepTracker.Instance.CurrentStep);
            Assert.Equal(!movesOn, ProgressPanel.Instance.gameObject.activeSelf
                && GetField<TextMeshProUGUI>(ProgressPanel.Instance, "_titleText").text == "Step Incomplete");
            if (!movesOn) return;
            Next();
            Assert.True(EndPanel.gameObject.activeSelf);
            if (Guides.IsAuthorMode) return;
            Assert.Equal(failureGraded ? "Failed" : "Passed", GetField<TMP_Text>(EndPanel, "_resultText").text);
            Assert.Equal(failureGraded, GetField<TMP_Text>(EndPanel, "_summaryText").text.Contains("0 critical failures and 1 minor failure."));
        }

        /// <summary>A run with every step done is graded as passed.</summary>
        [Fact]
        public void Grading_AFullyCompletedRunPasses()
        {
            var xml = NewGuide("Pump service", 2);
            var steps = StepIds(xml);
            AddActivator(xml, ActivatorType.Cloth, steps[0]);
            OpenGuide(xml);
            Start("_operatorButton", 1);

            Guides.ProgressTracker.ToolActivatorsThisStep.Single().Activate(true);
            Next();
            Next();

            Assert.True(EndPanel.gameObject.activeSelf);
            Assert.Equal("Passed", GetField<TMP_Text>(EndPanel, "_resultText").text);
            Assert.Contains("You passed every step of the guide!", GetField<TMP_Text>(EndPanel, "_reportText").text);
        }

        /// <summary>A run with two of three steps failed is advised the lowest training level, not the same one.</summary>
        [Fact]
        public void Grading_ARunFarBelowThePassRateIsAdvisedTheLowestLevel()
        {
            var xml = NewGuide("Pump service", 3);
            var steps = StepIds(xml);
            AddActivator(xml, ActivatorType.Cloth, steps[0]);
            AddActivator(xml, ActivatorType.Cloth, steps[1]);
            OpenGuide(xml);
            Start("_operatorButton", 3);

            Next();
            Next();
            Next();

            Assert.True(EndPanel.gameObject.activeSelf);
            var summary = GetField<TMP_Text>(EndPanel, "_summaryText").text;
            Assert.Contains("try again at training level 0 (AutoPlayback).", summary);
            Assert.DoesNotContain("Try again at this level.", summary);
        }

        /// <summary>
        /// The guide file keeps what a guide holds (tasks and steps with their tether, description and
        /// criticality, objects' states with their ghosts, constraints, tools, media, point clouds, comments with
        /// their picture); the saver drops tool and shape lists left without instances; a package without
        /// guide.xml, or not a zip at all, is refused with a message.
        /// </summary>
        [Fact]
        public void GuideFile_RoundTripsAndRefusesWhatIsNotAGuide()
        {
            var xml = NewGuide("Pump service", 2, 1);
            var steps = StepIds(xml);
            xml.PassRate = 80;
            xml.Protected = true;
            xml.Tasks[0].Steps[1].TetherPosition = "1 1.5 2";
            xml.Tasks[0].Steps[1].Description = "Loosen the four bolts";
            xml.Tasks[1].Steps[0].Critical = true;
            AddActivator(xml, ActivatorType.PistolGun, steps[2]);
            xml.Tools.Add(new ToolXML { Name = "Pliers" });
            var component = new ComponentXML { Name = "Cover", LoadedInCADPosition = true, CADPosition = "0 1 0", Constraints = new ConstraintsXML { ManipulationLocks = "True False True", Pivot = "Centre" } };
            component.States.Add(new StepStateXML { StepId = steps[1], Position = "1 2 3", Rotation = "0 90 0", SelectionRequired = true,
                Ghosts = { new GhostXML { Type = GhostType.Normal, Position = "1 2 4", Rotation = "0 0 0", SnapComment = "Seat it flush" } } });
            xml.Models.Add(new ModelXML { Id = Guid.NewGuid(), Name = "Pump", Components = { component } });
            xml.Media.Add(new MediaXML { Id = Guid.NewGuid(), Name = "manual.png", ModifiedDate = new DateTime(2024, 3, 5, 14, 3, 9, DateTimeKind.Utc) });
            xml.PointClouds.Add(new PointCloudXML { Id = Guid.NewGuid(), Name = "Hall scan", ReadOneLineInEvery = 4 });
            xml.Comments.Add(new CommentXML { CommentId = Guid.NewGuid(), StepId = steps[0], Author = "ann", Type = GuideCommentType.Picture,
                Text = "Rust here", Picture = new byte[] { 137, 80, 78, 71, 1, 2, 3 }, Date = new DateTime(2024, 3, 5, 14, 3, 9, DateTimeKind.Utc) });
            Guides = Add<GuidesManager>(("_objectsToKeep", new List<GameObject>()));
            Managers.Remove(Managers.Get<FileCacheManager>());

            var saved = new GuideData.GuideDataSaver(new GuideDataManager(xml), "5.2").GuideXML;
            var read = ReadPackage(new SaveGuide().SaveToZipBytes(saved));

            Assert.Equal("5.2", read.AppVersion);
            Assert.Equal(new[] { "PistolGun" }, read.Tools.Select(t => t.Name));
            xml.Tools.RemoveAll(t => t.Instances.Count == 0);
            read.AppVersion = xml.AppVersion;
            read.SaveDate = xml.SaveDate;
            Assert.Equal(Serialize(xml), Serialize(read));

            var noGuide = Path.Combine(DataPath, "layout.exp");
            using (var zip = new ZipFile()) { zip.AddEntry("layout.xml", "<layout/>"); zip.Save(noGuide); }
            var notZip = Path.Combine(DataPath, "notes.exp");
            File.WriteAllText(notZip, "not a package");
            var loader = new LoadGuideFile();
            Assert.False(loader.LoadFromZip(noGuide, out var error));
            Assert.Contains("guide.xml", error);
            Assert.Null(loader.GuideXML);
            Assert.False(loader.LoadFromZip(notZip, out error));
            Assert.NotEmpty(error);
        }

        static string Serialize(GuideXML xml)
        {
            var writer = new StringWriter();
            new System.Xml.Serialization.XmlSerializer(typeof(GuideXML)).Serialize(writer, xml);
            return writer.ToString();
        }

        /// <summary>
        /// A guide the web service does not give (not found) or gives broken is not opened: the error is
        /// logged and the guide is left (ExitGuides: the guide's own objects go, model selection comes back).
        /// </summary>
        [Theory]
        [InlineData(404)]
        [InlineData(200)]
        public void OpenGuide_AnUnreadablePackageLeavesTheGuide(int status)
        {
            Web = StartWebService();
            var id = Guid.NewGuid();
            Web.On("GET", "Guides/" + id, r => FakeWebService.Response.Bytes(new byte[] { 1, 2, 3, 4 }, status));
            BuildGuideScene();
            var kept = Go("Guide pointer");
            GetField<List<GameObject>>(Guides, "_objectsToKeep").Add(kept);
            FrameLoop.Step();

            Guides.LoadGuide(new Guide { Id = id, Name = "Broken", ModifiedDate = DateTime.UtcNow });

            Assert.True(RunUntil(() => kept == null, 10));
            Assert.Contains(Errors, e => e.StartsWith("Error loading Guide"));
            Assert.Null(Guides.DataManager);
        }

        /// <summary>A second guides manager that wakes while one runs removes itself; the open guide still starts.</summary>
        [Fact]
        public void OpenGuide_ASecondManagerLeavesTheFirstInCharge()
        {
            OpenGuide(NewGuide("Pump service", 1));
            var second = Add<GuidesManager>(("_objectsToKeep", new List<GameObject>()));
            FrameLoop.Step();

            Assert.True(second == null);
            Assert.Same(Guides, GuidesManager.Instance);
            Start("_operatorButton");
        }

        /// <summary>A save the web service refuses leaves the quit panel open on the error.</summary>
        [Fact]
        public void SaveGuide_ARefusedUploadShowsTheError()
        {
            OpenGuide(NewGuide("Pump service", 1));
            // The client now on a web service that refuses the save.
            Web = StartWebService();
            Web.On("POST", "Guides", r => FakeWebService.Response.Text("no space", 500));
            Start("_authorButton");

            QuitPanel.SaveClicked();

            var errorPanel = GetField<XR.General.ErrorPanelViewModel>(QuitPanel, "_errorPanel");
            Assert.True(RunUntil(() => errorPanel.gameObject.activeInHierarchy, 15));
            Assert.StartsWith("Error", GetField<TMP_Text>(errorPanel, "_errorText").text);
            Assert.True(QuitPanel.gameObject.activeSelf);
            Assert.False(Guides.SaveInProgress);
        }

        /// <summary>
        /// An operator's comment save the web service refuses on exit leaves the guide open on the error, so
        /// the comment can be saved again.
        /// </summary>
        [Fact]
        public void ExitGuide_ARefusedCommentSaveKeepsTheGuideOpen()
        {
            OpenGuide(NewGuide("Pump service", 1));
            var kept = Go("Guide pointer");
            GetField<List<GameObject>>(Guides, "_objectsToKeep").Add(kept);
            Web = StartWebService();
            Web.On("POST", "Guides", r => FakeWebService.Response.Text("no space", 500));
            Start("_operatorButton");
            CommentsPanel.RecordTextCommentClicked();
            Button<TMP_InputField>(CommentsPanel, "_commentText").text = "The bolt is seized";
            CommentsPanel.AcceptComment();
            FrameLoop.Step();

            QuitPanel.ExitYesClicked();

            var errorPanel = GetField<XR.General.ErrorPanelViewModel>(QuitPanel, "_errorPanel");
            Assert.True(RunUntil(() => errorPanel.gameObject.activeInHierarchy, 15));
            FrameLoop.Run(60);
            Assert.True(QuitPanel.gameObject.activeSelf);
            Assert.True(kept != null);
        }

        /// <summary>
        /// An animated model the author adds that the web service does not list is reported and left out, and
        /// the load is released for the next model.
        /// </summary>
        [Fact]
        public void AddAnimatedModel_OneNotOnTheServerIsReportedAndLeftOut()
        {
            OpenGuide(NewGuide("Pump service", 1));
            Start("_authorButton");
            Guides.DataManager.Models.Add(new ModelXML { Id = Guid.NewGuid(), Name = "Crane" });

            GuideModelsManager.Instance.LoadAnimatedModel(Guides.DataManager.Models.Count - 1, -1);
            FrameLoop.Step();
            Assert.StartsWith("Failed to find model 'Crane'", GetField<TMP_Text>(StartPanel, "_errorMessageText").text);
            Button<Button>(StartPanel, "_errorOkButton").onClick.Invoke();

            Assert.True(GetField<bool>(GuideModelsManager.Instance, "_modelLoaded"));
            Assert.Empty(Errors);
            Assert.Empty(GuideModelsManager.Instance.LoadedObjects);
        }

        /// <summary>
        /// On a machine whose culture writes a decimal comma, a tether the author places is kept where it was
        /// placed.
        /// </summary>
        [Fact]
        public void Tether_IsKeptOnACommaDecimalMachine()
        {
            OpenGuide(NewGuide("Pump service", 1));
            Start("_authorButton");
            var culture = CultureInfo.CurrentCulture;
            var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            try
            {
                CultureInfo.CurrentCulture = comma;
                Camera.main.transform.position = new Vector3(0.25f, 1.5f, 0.75f);
                Button<Button>(StepPanel, "_generateTetherButton").onClick.Invoke();
                TetherSphere.Instance.SaveStepTetherPosition();
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            var stored = Guides.DataManager.GetTetherPosition(StepTracker.Instance.CurrentStep);
            Assert.True((stored - (Camera.main.transform.position + Camera.main.transform.forward)).magnitude < 1e-4f, stored.ToString());
        }

        /// <summary>
        /// A protected guide is never overwritten: Save uploads it as a new guide (a timestamped name, in the
        /// guide's folder, tied to its layout).
        /// </summary>
        [Fact]
        public void SaveGuide_AProtectedGuideIsSavedAsNew()
        {
            var xml = NewGuide("Pump service", 1);
            xml.Protected = true;
            OpenGuide(xml);
            Start("_authorButton");
            QuitPanel.ShowPanel();
            Assert.False(GetField<GameObject>(QuitPanel, "_saveButton").activeSelf);

            QuitPanel.SaveClicked();
            Assert.True(RunUntil(() => !QuitPanel.gameObject.activeSelf, 15));

            var listed = ListGuides();
            Assert.Contains(listed, g => g.Id == xml.Id);
            var saved = Assert.Single(listed, g => g.Id != xml.Id);
            Assert.Matches(@"^Pump service_\d{2}\w{3}\d{2}-\d{6}$", saved.Name);
            Assert.Equal((Opened.Folder, Opened.FolderId, Opened.ProductionLayoutId), (saved.Folder, saved.FolderId, saved.ProductionLayoutId));
        }

        /// <summary>
        /// While a guide runs, the production layout's components are locked for the guide (only the
        /// guide's own objects may be moved).
        /// </summary>
        [Fact]
        public void StartGuide_LocksTheLayoutsComponents()
        {
            var xml = NewGuide("Pump service", 1);
            Web = StartWebService();
            Web.On("GET", "Guides/" + xml.Id, r => FakeWebService.Response.Bytes(new SaveGuide().SaveToZipBytes(xml)));
            BuildGuideScene();
            var station = BaseComponentManagerBase.Instance.transform.GetChild(0);
            var robot = AddTo<ComponentInstance>(station);
            FrameLoop.Step();
            Guides.LoadGuide(new Guide { Id = xml.Id, Name = xml.Name, ModifiedDate = DateTime.UtcNow });
            Assert.True(RunUntil(() => GuideModelsManager.Instance.StartingModelsLoaded && ShapesManager.Instance.StartingShapesLoaded, 10));
            Assert.False(robot.GuidesLockOn);

            Start("_operatorButton");

            Assert.True(robot.GuidesLockOn);
        }
    }
}
