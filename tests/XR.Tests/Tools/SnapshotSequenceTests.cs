/*
 * Drives the snapshot sequence through the experience scene's managers, starting from a chosen
 * experience. ChooseExperience serves the experience package from the web service, fills
 * ExperienceData, and registers progress and error panels with ApplicationManager. Each test then
 * wires SnapshotSequenceManager to its view and activates it, which starts the load. The first
 * test serves a zip holding the snapshots XML and steps forward and back through both stages,
 * checking drawn parts, annotations, outlines and materials. The second serves bytes that are not
 * a zip, checks the error display, and checks that closing the error destroys the sequence view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using TS_Outlines;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using XR.Annotations;
using XR.Assembly;
using XR.External;
using XR.General;
using XR.SnapshotSequence;
using Xunit;
using static XR.Tests.Tools.ToolsScene;

namespace XR.Tests.Tools
{
    /// <summary>
    /// Play a snapshot sequence with its annotations, through the experience scene's SnapshotSequenceManager,
    /// which reports on the application's progress indicator and error display.
    /// </summary>
    public class SnapshotSequenceTests : ToolsTest
    {
        /// <summary>
        /// The first snapshot displays Body and Cover and has one annotation anchored to Cover. The
        /// second displays Fixings and lists Body as transparent. The first test's checks on
        /// MESH_Body, MESH_Cover and MESH_Bolt1 follow from these two instance lists.
        /// </summary>
        const string Snapshots =
            "<snapshots title=\"Pump service\">" +
            "<snapshot name=\"Overview\" description=\"The whole pump\">" +
            "<camera eye=\"0,1,-3\" target=\"0,0,0\" up_vector=\"0,1,0\" field_of_view=\"60\" />" +
            "<display_instances><instance name=\"00000001Body\" /><instance name=\"00000001Cover\" /></display_instances>" +
            "<annotations><annotation text=\"Cover plate\" position=\"0.5,1.5,0\" Anchor=\"0,1,0\">" +
            "<associations><association anchor_instance_name=\"00000001Cover\" /></associations></annotation></annotations>" +
            "</snapshot>" +
            "<snapshot name=\"Fixings\" description=\"Under the cover\">" +
            "<camera eye=\"0,1,-3\" target=\"0,0,0\" up_vector=\"0,1,0\" field_of_view=\"60\" />" +
            "<display_instances><instance name=\"00000001Fixings\" /></display_instances>" +
            "<transparent_instances><instance name=\"00000001Body\" /></transparent_instances>" +
            "</snapshot></snapshots>";

        /// <summary>
        /// The experience chosen as VRStart chooses it, its package on the service, and the application's progress
        /// indicator (recording each message it shows) and error display, as the menu scene registers them.
        /// </summary>
        static (List<string> progressShown, ProgressPanelViewModel progress, ErrorPanelViewModel error) ChooseExperience(FakeWebService service,
            byte[] package, Guid modelId)
        {
            // The route on the next line is keyed by this Id. ExperienceData gets a new Experience
            // built from this one, and the request check in the first test reads the Id back from
            // ExperienceData.
            var experience = new Experience(Guid.NewGuid(), "Service steps", "Snapshots", DateTime.UtcNow, "ServiceSteps.exp");
            // Every GET of this experience returns the given bytes, whether or not they form a
            // readable package.
            service.On("GET", $"Experiences/{experience.Id}", _ => FakeWebService.Response.Bytes(package));
            // The first test passes the loaded model's file Id; the second test loads no model and
            // passes a fresh Guid.
            ExperienceData.ModelId = modelId;
            ExperienceData.Experience = new Experience(experience);

            var progress = Add<ProgressPanelViewModel>(new GameObject("ProgressPanel"));
            var progressShown = new List<string>();
            var onShow = new UnityEvent();
            // The listener reads progress.Message when the panel is shown, so progressShown gets
            // one entry per showing, holding the message of that moment.
            onShow.AddListener(() => progressShown.Add(progress.Message));
            SetField(progress, "_panelShowCallback", onShow);
            var error = Add<ErrorPanelViewModel>(new GameObject("ErrorPanel"));
            // The panel starts inactive so that a test can detect an error by the panel becoming
            // active.
            error.gameObject.SetActive(false);
            ApplicationManager.Instance.SetProgressIndicator(progress);
            ApplicationManager.Instance.SetErrorDisplay(error);
            return (progressShown, progress, error);
        }

        /// <summary>
        /// Passing true also collects text from inactive children. The first test uses the result
        /// as its failure message; the second searches it for the error title and message.
        /// </summary>
        static string[] Texts(Component panel) => panel.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text).ToArray();

        [Fact]
        public void TheSequenceLoadsFromTheExperienceAndEachStepShowsItsPartsAndAnnotations()
        {
            using var service = new FakeWebService();
            Services(service);
            Make<AssemblyDictionary>().gameObject.SetActive(true);
            var rig = PlayerRig.Create();
            var model = LoadModel(WritePumpGlb(DataPath), new GameObject("ModelContainer").transform);
            // VRStart.LoadModel with a snapshots experience chosen.
            var (progressShown, progress, error) = ChooseExperience(service, Zip(("snapshots.xml", Snapshots)), model.File.Id);

            // The experience scene: its annotation manager (with the label prefab) and the sequence manager.
            var annotations = Make<AnnotationManager>();
            // The annotation prefab holds a LineRenderer and a child Label with a vertical layout
            // group. The Label's RectTransform is handed to the AnnotationViewModel as its canvas
            // before the prefab goes to the annotation manager.
            var labelPrefab = PrefabObject("Annotation");
            labelPrefab.AddComponent<LineRenderer>();
            var label = new GameObject("Label");
            label.transform.SetParent(labelPrefab.transform, false);
            label.AddComponent<VerticalLayoutGroup>();
            var annotation = labelPrefab.AddComponent<AnnotationViewModel>();
            SetField(annotation, "_canvasRT", label.AddComponent<RectTransform>());
            Widgets(annotation);
            SetField(annotations, "_annotationPrefab", annotation);
            annotations.gameObject.SetActive(true);
            var sequence = Make<SnapshotSequenceManager>();
            var view = Make<SnapshotSequenceViewModel>("SnapshotSequencePanel");
            // This named material is what the view applies to transparent_instances. The Fixings
            // step checks that Body's renderer holds this exact object.
            var seeThrough = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "SeeThrough" };
            SetField(view, "_transparentMaterial", seeThrough);
            Widgets(view);
            SetField(sequence, "_snapshotSeqVM", view);
            sequence.gameObject.SetActive(true);

            // RunUntil steps frames until both snapshots are parsed. If it gives up, the message
            // carries the error panel's texts, so a failed load shows its cause.
            Assert.True(RunUntil(() => view.StageCount == 2), string.Join("; ", Texts(error)));
            Assert.Contains(service.Requests, r => r.Path == $"Experiences/{ExperienceData.Experience.Id}");
            // Single() fails if the progress message was shown twice or not at all.
            Assert.Equal("Processing Snapshot Sequence Experience...", progressShown.Single());
            Assert.False(progress.gameObject.activeSelf);
            Assert.False(error.gameObject.activeSelf);
            bool Drawn(string part) => model.Part(part).GetComponent<MeshRenderer>().enabled;

            // Step 1: body and cover, with the cover's annotation, which outlines the cover.
            FrameLoop.Run(2);
            Assert.Equal("Overview", view.CurrentSnapshot.name);
            Assert.True(Drawn("MESH_Body") && Drawn("MESH_Cover"));
            Assert.False(Drawn("MESH_Bolt1"));
            // Single() requires exactly one label under the model root, matching the one
            // annotation of the Overview snapshot.
            var label1 = model.Root.GetComponentsInChildren<AnnotationViewModel>().Single();
            Assert.Equal("Cover plate", label1.GetComponentInChildren<TMP_Text>().text);
            // The label sits at the annotation's position attribute, 0.5,1.5,0, relative to its
            // parent.
            Assert.Equal(new Vector3(0.5f, 1.5f, 0f), label1.transform.localPosition);
            Assert.True(model.Node("0:Cover:").GetComponent<OutlineExt>().enabled);

            // Next (the sequence menu): the fixings, with the body see-through and the cover gone.
            Assert.True(sequence.Next());
            FrameLoop.Step();
            Assert.Equal("Fixings", view.CurrentSnapshot.name);
            Assert.True(Drawn("MESH_Bolt1") && Drawn("MESH_Body"));
            Assert.False(Drawn("MESH_Cover"));
            Assert.Same(seeThrough, model.Part("MESH_Body").GetComponent<MeshRenderer>().sharedMaterial);
            // The Overview annotation is removed because the Fixings snapshot has no annotations.
            Assert.Empty(model.Root.GetComponentsInChildren<AnnotationViewModel>());
            Assert.False(sequence.Next());

            // Back: the first step again, the body's own material again.
            Assert.True(sequence.Back());
            Assert.Equal("Overview", view.CurrentSnapshot.name);
            Assert.Equal("Steel", model.Part("MESH_Body").GetComponent<MeshRenderer>().sharedMaterial.name);
            Assert.False(Drawn("MESH_Bolt1"));
            AssertNoExceptions();
        }

        [Fact]
        public void APackageThatCannotBeReadShowsItsErrorAndClosingTheErrorRemovesTheSequence()
        {
            using var service = new FakeWebService();
            Services(service);
            // These ASCII bytes are not a zip archive, so the package cannot be read.
            var (_, progress, error) = ChooseExperience(service, System.Text.Encoding.ASCII.GetBytes("not a zip"), Guid.NewGuid());
            var sequence = Make<SnapshotSequenceManager>();
            var view = Make<SnapshotSequenceViewModel>("SnapshotSequencePanel");
            Widgets(view);
            SetField(sequence, "_snapshotSeqVM", view);
            sequence.gameObject.SetActive(true);

            // Only the error panel's activation is awaited; this test creates no model and no
            // annotation manager.
            Assert.True(RunUntil(() => error.gameObject.activeSelf));
            Assert.Contains("Snapshot Sequence Load Error", Texts(error));
            Assert.Contains("The experience definition data could not be found!", Texts(error));
            Assert.False(progress.gameObject.activeSelf);
            // A failed load leaves the view with no stages.
            Assert.Equal(0, view.StageCount);

            // OK on the error: the sequence view goes.
            error.OnClose();
            FrameLoop.Step();
            // Unity makes == null true for a destroyed object, which is why this uses == rather
            // than Assert.Null; the object is destroyed one frame after OnClose.
            Assert.True(view == null);
        }
    }
}
