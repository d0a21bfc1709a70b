using System.IO;
using System.Linq;
using Solrelia.Checklists;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;
using XR.External;
using XR.ProductionLayout;
using XR.Tests.GuidesLayoutMultiUser;
using XR.Tests.Tools;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>Checklists in a layout, on the web service of a run whose data folder holds a checklist template.</summary>
    public class ChecklistTests : SceneTest
    {
        StandIns.WebService _web;

        public ChecklistTests(ITestOutputHelper output) : base(output)
        {
            OnDispose(() => XR.MultiUserClient.BaseMultiUserGlobalData.SetData(null, 0, default, System.Guid.Empty, null));
        }

        /// <summary>
        /// The web service with the template "Guard fitting" (two steps) and checklists turned on in its preferences,
        /// the player presenting a session in the menu mode, and the layout's checklist manager awake.
        /// </summary>
        ChecklistsManager OpenLayout(InteractionMenuMode mode)
        {
            _web = ServeDataFolder(data =>
            {
                Directory.CreateDirectory(Path.Combine(data, "templates"));
                File.WriteAllBytes(Path.Combine(data, "templates", "Guard fitting.exp"), ToolsScene.Zip(("Checklist.xml",
                    "<Checklist><Name>Guard fitting</Name><Description>Checks before the first run</Description><Steps>" +
                    "<Step><Summary>Guard seated</Summary></Step><Step><Summary>Bolts torqued</Summary></Step></Steps></Checklist>")));
                Directory.CreateDirectory(Path.Combine(data, "ClientApp", "VR"));
                File.WriteAllText(Path.Combine(data, "ClientApp", "VR", "Preferences"),
                    "<ArrayOfPreference><Preference><Name>EnableChecklists</Name><Value>true</Value></Preference></ArrayOfPreference>");
            });
            UseWebService(_web.Url);
            PreferenceManager.Instance.BeginRefresh();
            Assert.True(RunUntil(() => !PreferenceManager.Instance.IsProcessing));
            var rig = PlayerRig.Create();
            rig.Menu.SetInteractionMenuMode(mode);
            // The layout's model, its component root and its layout manager, its load done.
            Add<XR.Assembly.AssemblyDictionary>();
            ToolsScene.LoadModel(ToolsScene.WritePumpGlb(DataPath), Go("ModelContainer").transform);
            Standby<ComponentManager>();
            SetField(Standby<ProductionLayoutManager>(), "<HasLayoutLoaded>k__BackingField", true);
            // The session's client, in which this user presents (the network itself is not needed here).
            XR.MultiUserClient.BaseMultiUserGlobalData.SetData("Line 3 review", 7777, default, System.Guid.Empty, string.Empty);
            Standby<NetworkClientMain>().SetPresenterState(true);
            var manager = AddWired<ChecklistsManager>();
            FrameLoop.Step();
            return manager;
        }

        static Button[] Rows(Component panel) => GetField<Transform>(panel, "_rowParent").GetComponentsInChildren<Button>().ToArray();

        [Fact]
        public void InASingleUserLayoutChecklistsAreOff()
        {
            var manager = OpenLayout(InteractionMenuMode.SingleUserLayouts);
            var panel = GetField<ChecklistsPanel>(manager, "_checklistsPanel");
            Assert.False(panel.IsAvailable);
            Assert.False(panel.gameObject.activeSelf);
        }

        /// <summary>
        /// The host starts a checklist from the template, names it, writes a comment on its first step and saves it;
        /// opening the template's saved checklists then lists it, and it opens as it was saved.
        /// </summary>
        [Fact]
        public void AChecklistStartedFromATemplateAndSavedReopensAsSaved()
        {
            var manager = OpenLayout(InteractionMenuMode.MultiUserHostLayouts);
            GetField<ChecklistsPanel>(manager, "_checklistsPanel").ShowPanel();
            var templates = GetField<ChecklistIdentifierSelectionPanel>(manager, "_checklistIdentifierSelectionPanel");
            var openDialog = GetField<QuestionDialogViewModel>(manager, "_openChecklistQDVM");
            var overview = GetField<ChecklistOverviewPanel>(manager, "_checklistOverviewPanel");
            var stepPanel = GetField<ChecklistStepPanel>(manager, "_checklistStepPanel");
            var comments = GetField<ChecklistStepPanelComments>(stepPanel, "_stepCommentsPanel");

            // The template, then a new checklist of it: it is checked out and must be named first.
            Assert.True(RunUntil(() => Rows(templates).Length == 1));
            Rows(templates).Single().onClick.Invoke();
            openDialog.Yes();
            Assert.True(RunUntil(() => overview.gameObject.activeSelf));
            FrameLoop.Step();
            var name = GetField<InputFieldEditGroup>(overview, "_nameEditGroup");
            Wire(name);
            name.gameObject.SetActive(true);
            name.OnEditTextButtonPressed();
            GetField<XR.Keyboard.InputFieldSelectBehaviour>(name, "_editTextInputField").InputField.text = "Line 3 guards";
            name.OnAcceptEditButtonPressed();

            // The first step's comment, then back to the overview and out, saving it.
            GetField<Transform>(overview, "_stepRowParent").GetComponentsInChildren<Button>().First().onClick.Invoke();
            stepPanel.OnStepCommentsPanelButtonPressed();
            GetField<TMP_InputField>(comments, "_commentInputField").text = "Seated, no gap";
            comments.OnChecklistCommentInputFieldEndEdit("Seated, no gap");
            manager.OnBackButtonPressed();
            manager.OnBackButtonPressed();
            GetField<QuestionDialogViewModel>(manager, "_saveChecklistQDVM").Yes();
            Assert.True(templates.gameObject.activeSelf);

            // The template's saved checklists: the one saved, opened as it was saved.
            Rows(templates).Single().onClick.Invoke();
            openDialog.No();
            var saved = GetField<ChecklistInstanceSelectionPanel>(manager, "_checklistInstanceSelectionPanel");
            Assert.True(RunUntil(() => Rows(saved).Length == 1));
            Rows(saved).Single().onClick.Invoke();
            Assert.True(RunUntil(() => overview.gameObject.activeSelf));
            Assert.False(overview.ChecklistNewNameRequired);
            Assert.Equal("Line 3 guards", GetField<Checklist>(manager, "_currentChecklist").Name);
            GetField<Transform>(overview, "_stepRowParent").GetComponentsInChildren<Button>().First().onClick.Invoke();
            Assert.Equal("Seated, no gap", GetField<TMP_InputField>(comments, "_commentInputField").text);
            Assert.False(manager.ErrorPanel.gameObject.activeSelf);
        }

        /// <summary>
        /// The panel opens while the server is slow to list the templates: the frames go on meanwhile, and the
        /// templates' list shows once the server has answered.
        /// </summary>
        [Fact]
        public void OpeningChecklistsOnASlowServerLeavesTheFramesRunning()
        {
            var manager = OpenLayout(InteractionMenuMode.MultiUserHostLayouts);
            var answer = new System.Threading.ManualResetEventSlim();
            bool answered = false;
            var slow = StartWebService().On("GET", "MultiUserSessions/Templates", r => { answer.Wait(5000); answered = true; return FakeWebService.Response.Text("", 503); });

            GetField<ChecklistsPanel>(manager, "_checklistsPanel").ShowPanel();
            Assert.True(RunUntil(() => slow.Requests.Count == 1));
            Assert.False(answered);
            answer.Set();
            Assert.True(RunUntil(() => GetField<ChecklistIdentifierSelectionPanel>(manager, "_checklistIdentifierSelectionPanel").gameObject.activeSelf));
        }

        /// <summary>A participant whose checklist has not loaded yet, or was closed, ignores the presenter's step changes and edits.</summary>
        [Fact]
        public void APresentersStepChangeOrEditBeforeTheChecklistHasLoadedIsIgnored()
        {
            var manager = OpenLayout(InteractionMenuMode.MultiUserHostLayouts);
            XR.MultiUserClient.BaseNetworkClientMain.Instance.SetPresenterState(false);

            manager.NetworkReceiveChecklistStepChange(1);
            manager.NetworkReceiveChecklistStepModify(0, (int)ChecklistModificationType.StepSummary, "Guard seated");

            Assert.Null(GetField<Checklist>(manager, "_currentChecklist"));
        }

        /// <summary>The host's new ad-hoc checklist, named (its steps open once it has a name).</summary>
        static ChecklistOverviewPanel StartAdhocChecklist(ChecklistsManager manager, string name)
        {
            GetField<ChecklistsPanel>(manager, "_checklistsPanel").ShowPanel();
            manager.AdhocModeSelected();
            GetField<QuestionDialogViewModel>(manager, "_openChecklistQDVM").Yes();
            var overview = GetField<ChecklistOverviewPanel>(manager, "_checklistOverviewPanel");
            var nameGroup = GetField<InputFieldEditGroup>(overview, "_nameEditGroup");
            Wire(nameGroup);
            nameGroup.gameObject.SetActive(true);
            nameGroup.OnEditTextButtonPressed();
            GetField<XR.Keyboard.InputFieldSelectBehaviour>(nameGroup, "_editTextInputField").InputField.text = name;
            nameGroup.OnAcceptEditButtonPressed();
            return overview;
        }

        /// <summary>
        /// The web service is gone when the host saves: the error shows and the checklist stays open with its edits,
        /// saved from the back button and again before handing presenting over.
        /// </summary>
        [Fact]
        public void AChecklistWhoseSaveFailsStaysOpenWithItsEdits()
        {
            var manager = OpenLayout(InteractionMenuMode.MultiUserHostLayouts);
            var overview = StartAdhocChecklist(manager, "Line 3 walkround");
            var checklist = GetField<Checklist>(manager, "_currentChecklist");
            var save = GetField<QuestionDialogViewModel>(manager, "_saveChecklistQDVM");
            _web.Dispose();

            manager.OnBackButtonPressed();
            save.Yes();
            Assert.True(manager.ErrorPanel.gameObject.activeSelf);
            Assert.Same(checklist, GetField<Checklist>(manager, "_currentChecklist"));
            Assert.True(overview.gameObject.activeSelf);

            manager.ErrorPanel.Close();
            _ = XR.MultiUserClient.BaseNetworkClientMain.Instance.ChangeHostAsync(2);
            save.Yes();
            Assert.True(RunUntil(() => manager.ErrorPanel.gameObject.activeSelf));
            Assert.Same(checklist, GetField<Checklist>(manager, "_currentChecklist"));
            Assert.True(manager.HasUnsavedChecklist());
        }

        /// <summary>
        /// Presenting changes hands while an ad-hoc checklist stays open: its step details and the add-step button are
        /// editable only while this user presents.
        /// </summary>
        [Fact]
        public void AnAdhocStepIsEditableOnlyWhileThisUserPresents()
        {
            var manager = OpenLayout(InteractionMenuMode.MultiUserHostLayouts);
            var overview = StartAdhocChecklist(manager, "Line 3 walkround");
            GetField<Transform>(overview, "_stepRowParent").GetComponentsInChildren<Button>().First().onClick.Invoke();
            var stepPanel = GetField<ChecklistStepPanel>(manager, "_checklistStepPanel");
            var details = GetField<ChecklistStepPanelDetails>(stepPanel, "_stepDetailsPanel");
            var edit = GetField<GameObject>(details, "_stepEditGroup");
            var addStep = GetField<GameObject>(stepPanel, "_addNextStepButton");
            Assert.True(edit.activeSelf);
            Assert.True(addStep.activeSelf);

            var client = XR.MultiUserClient.BaseNetworkClientMain.Instance;
            client.SetPresenterState(false);
            Assert.False(edit.activeSelf);
            Assert.True(GetField<GameObject>(details, "_stepReviewGroup").activeSelf);
            Assert.False(addStep.activeSelf);

            client.SetPresenterState(true);
            Assert.True(manager.IsAdhocCreationMode);
            Assert.True(edit.activeSelf);
        }

        /// <summary>A checklist saved in a session whose name has spaces is sent under the session's name, as a comment is.</summary>
        [Fact]
        public void AChecklistIsUploadedUnderItsSessionsName()
        {
            var web = StartWebService().On("POST", "MultiUserSessions/Comment", r => FakeWebService.Response.Text(""));
            var checklist = new Checklist { SessionName = "Line 3 review", UserPosition = "0,0,0", UserRotation = "0,0,0", ModelPosition = "0,0,0" };

            var upload = System.Threading.Tasks.Task.Run(() => WebClientManager.Instance.UploadChecklistAsync(checklist, System.Guid.NewGuid(), false));

            Assert.True(RunUntil(() => upload.IsCompleted));
            Assert.Equal("", upload.Result);
            Assert.Equal("Line 3 review", Multipart.Read(web.Requests.Single(r => r.Path == "MultiUserSessions/Comment"))["SessionName"].Text);
        }
    }
}
