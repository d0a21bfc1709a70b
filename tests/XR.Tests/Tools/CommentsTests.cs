using System.Linq;
using Solrelia.InteractionMenu;
using TMPro;
using UnityEngine;
using XR.Assembly;
using XR.Comments;
using XR.General;
using XR.UI;
using Xunit;
using static XR.Tests.Tools.ToolsScene;

namespace XR.Tests.Tools
{
    /// <summary>
    /// J2/J3: comments. They live in a multi-user session: CommentsManager.InitialiseComments reads the session's
    /// model behaviour, and an upload names the session's local user and then notifies the session. The session
    /// client (Netcode to the session server) is a stand-in that connects nowhere, so what is tested here is the
    /// path a text comment takes when the session is not there (the user is shown the upload error and nothing is
    /// sent), and what the comment jobs rest on: how a stored component path is read back, and the type names.
    /// </summary>
    public class CommentsTests : ToolsTest
    {
        public override void Dispose()
        {
            XR.MultiUserClient.BaseMultiUserGlobalData.SetData(null, 0, default, System.Guid.Empty, null);
            base.Dispose();
        }

        static InteractionMenuToggle MenuToggle(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<UnityEngine.UI.Toggle>();
            return Add<InteractionMenuToggle>(go);
        }

        [Fact]
        public void WithoutTheSessionATextCommentIsNotUploadedAndTheUserIsShownWhy()
        {
            using var service = new FakeWebService();
            Services(service);
            Make<AssemblyDictionary>().gameObject.SetActive(true);
            var rig = PlayerRig.Create();
            var model = LoadModel(WritePumpGlb(DataPath), new GameObject("ModelContainer").transform);
            // The lobby has put the player in a session on this model; the session's connection is not up.
            XR.MultiUserClient.BaseMultiUserGlobalData.SetData("Design review", 7777, default, model.File.Id, string.Empty);

            // The comments manager of the start scene, its view model with the comment avatar, and the CoreUI panel.
            var scene = new GameObject("Comments");
            scene.SetActive(false);
            GameObject Child(string name, GameObject parent = null)
            {
                var go = new GameObject(name);
                go.transform.SetParent((parent ?? scene).transform, false);
                return go;
            }
            var manager = Child("CommentsManager").AddComponent<CommentsManager>();
            var vm = Child("CommentsViewModel").AddComponent<CommentsViewModel>();
            var panelObject = Child("CommentsPanel");
            var panel = panelObject.AddComponent<CommentsPanel>();
            var indicator = Child("CommentIndicator");
            Child("Indicator", indicator);
            SetField(manager, "_commentsPanel", panel);
            SetField(manager, "_commentsVM", vm);
            SetField(manager, "commentIndicator", indicator.AddComponent<CommentIndicatorViewModel>());
            Widgets(manager);
            SetField(vm, "commentsManager", manager);
            SetField(vm, "avatarVM", Add<AvatarViewModel>(Child("Avatar")));
            Widgets(vm);
            SetField(panel, "_commentsListingPage", Add<CommentsListingInterface>(Child("Listing", panelObject)));
            SetField(panel, "_recordingInProgressPage", Add<CommentsRecordingInterface>(Child("Recording", panelObject)));
            var review = Child("Review", panelObject).AddComponent<CommentsReviewInterface>();
            var media = Child("MediaDisplay", review.gameObject).AddComponent<CommentsMediaDisplay>();
            SetField(media, "_audioPlaybackVM", Add<AudioPlaybackViewModel>(Child("AudioPlayback", media.gameObject)));
            SetField(media, "_videoPlaybackVM", Add<VideoPlaybackViewModel>(Child("VideoPlayback", media.gameObject)));
            Widgets(media);
            SetField(review, "_commentsMediaDisplay", media);
            Widgets(review);
            SetField(panel, "_reviewCommentPage", review);
            SetField(panel, "_partSelectToggle", MenuToggle(panelObject.transform, "PartSelect"));
            SetField(panel, "_partAttachToggle", MenuToggle(panelObject.transform, "PartAttach"));
            SetField(panel, "_stickyNoteToggle", MenuToggle(panelObject.transform, "StickyNote"));
            SetField(panel, "_reviewPageTabButton", Add<ButtonBehaviour>(Child("ReviewTab", panelObject)));
            SetField(panel, "_videoCommentRecordButton", Add<ButtonBehaviour>(Child("VideoButton", panelObject)));
            SetField(panel, "_progressPanel", Add<ProgressPanelViewModel>(Child("Progress", panelObject)));
            SetField(panel, "_errorPanel", Add<ErrorPanelViewModel>(Child("Error", panelObject)));
            Widgets(panel);
            scene.SetActive(true);
            FrameLoop.Step();
            panel.Initialise(vm);

            // The panel's text comment button, some words, then accept.
            panel.OnCommentTextButtonPressed();
            media.CommentTextInputField.text = "Check the cover seal";
            panel.CommentAccepted();

            Assert.True(RunUntil(() => vm.CurrentCommentingState == CommentingState.None));
            Assert.DoesNotContain(service.Requests, r => r.Path == "MultiUserSessions/Comment");
            var error = GetField<ErrorPanelViewModel>(panel, "_errorPanel");
            Assert.True(error.gameObject.activeInHierarchy);
            Assert.Contains("Upload Comment", error.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text));
            AssertNoExceptions();
        }

        /// <summary>
        /// A placed comment stores the part's instance path with the part's own name last; the manager takes the
        /// part's name and its parent's path back out of it.
        /// </summary>
        [Theory]
        [InlineData("0:Fixings:Bolt1:", "Bolt1", "0:Fixings:")]
        [InlineData("0:Body:", "Body", "0:")]
        [InlineData("0:", "0:", "0:")]
        [InlineData("Cover", "Cover", "Cover")]
        [InlineData("", "", "")]
        public void ThePartNameAndItsParentPathComeBackOutOfAStoredInstancePath(string stored, string name, string parent)
        {
            var manager = Make<CommentsManager>();
            Assert.Equal(name, manager.ExtractLastName(stored));
            Assert.Equal(parent, manager.RemoveLastComponentFromPath(stored));
        }

        /// <summary>The service's names for comment types (its own and the client's) map to one type each.</summary>
        [Theory]
        [InlineData("Text", CommentType.Text)]
        [InlineData("TextFile", CommentType.Text)]
        [InlineData("ImageFile", CommentType.Picture)]
        [InlineData("Voice", CommentType.Audio)]
        [InlineData("AudioFile", CommentType.Audio)]
        [InlineData("Video", CommentType.Video)]
        [InlineData("VideoFile", CommentType.Video)]
        [InlineData("Checklist", CommentType.None)]
        public void CommentTypeNamesMapToTheirType(string name, CommentType type)
        {
            Assert.Equal(type, BaseCommentsManager.GetCommentTypeFromText(name));
        }
    }
}
