using System.IO;
using System.Linq;
using Solrelia.InteractionMenu;
using TMPro;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using XR.Assembly;
using XR.Comments;
using XR.General;
using XR.Tests.GuidesLayoutMultiUser;
using XR.UI;
using static XR.Tests.Tools.ToolsScene;

namespace XR.Tests.Tools
{
    /// <summary>
    /// Comments, on the web service of a run. They live in a multi-user session: an upload names the
    /// session's local user and then notifies the session, whose users (this one too) list the session's comments
    /// anew. Without the session the user is shown the upload error and nothing is sent.
    /// </summary>
    public class CommentsTests : MultiUserSceneTest
    {
        public CommentsTests(ITestOutputHelper output) : base(output) { }

        static InteractionMenuToggle MenuToggle(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<UnityEngine.UI.Toggle>();
            return ToolsScene.Add<InteractionMenuToggle>(go);
        }

        string _data;
        CommentsManager _manager;
        CommentsViewModel _vm;
        CommentsPanel _panel;
        CommentsMediaDisplay _media;

        /// <summary>
        /// The start-up scene on the web service, then (joinSession) the session "Line 3 review" that this user
        /// ("ann") created and presents; a model loaded, the start scene's comments manager with its view model and
        /// comment avatar, and the CoreUI comments panel with its pages, initialised.
        /// </summary>
        void LoadScene(bool joinSession, int listingRows = 0)
        {
            var web = ServeDataFolder(data => _data = data);
            ushort port = FreePort();
            if (joinSession)
            {
                // Ann's lobby has started the session on the web service, which runs its session server.
                port = StartSessionOn(web, "Line 3 review", "ann");
            }
            BuildStartup(port, webService: web.Url);
            // The pointer's ray, awake; no controller moves it.
            var pointer = Solrelia.OpenXR.GazeManager.Instance.PointerRay;
            pointer.enabled = false;
            pointer.gameObject.SetActive(true);
            if (joinSession)
            {
                BuildMultiUserScene();
                Assert.True(RunUntil(() => Client.IsPresenter && Client.LocalUserBehaviour != null && !GetField<bool>(Session, "_isInitialising"), 10));
            }
            Add<AssemblyDictionary>();
            LoadModel(WritePumpGlb(DataPath), new GameObject("ModelContainer").transform);

            // The comments manager of the start scene, its view model with the comment avatar, and the CoreUI panel.
            var scene = new GameObject("Comments");
            scene.SetActive(false);
            GameObject Child(string name, GameObject parent = null)
            {
                var go = new GameObject(name);
                go.transform.SetParent((parent ?? scene).transform, false);
                return go;
            }
            _manager = Child("CommentsManager").AddComponent<CommentsManager>();
            _vm = Child("CommentsViewModel").AddComponent<CommentsViewModel>();
            var panelObject = Child("CommentsPanel");
            _panel = panelObject.AddComponent<CommentsPanel>();
            var indicator = Child("CommentIndicator");
            Child("Indicator", indicator);
            SetField(_manager, "_commentsPanel", _panel);
            SetField(_manager, "_commentsVM", _vm);
            SetField(_manager, "commentIndicator", indicator.AddComponent<CommentIndicatorViewModel>());
            Widgets(_manager);
            SetField(_vm, "commentsManager", _manager);
            var avatar = ToolsScene.Add<AvatarViewModel>(Child("Avatar"));
            SetField(avatar, "_modelRoot", null); // the avatar goes beside the model
            SetField(_vm, "avatarVM", avatar);
            Widgets(_vm);
            var listing = Child("Listing", panelObject).AddComponent<CommentsListingInterface>();
            var rows = Child("Rows", listing.gameObject);
            for (int i = 0; i < listingRows; i++) ToolsScene.Add<CommentReviewButton>(Child("Row" + i, rows));
            SetField(listing, "_commentReviewButtonsParent", rows);
            Widgets(listing);
            SetField(_panel, "_commentsListingPage", listing);
            SetField(_panel, "_recordingInProgressPage", ToolsScene.Add<CommentsRecordingInterface>(Child("Recording", panelObject)));
            var review = Child("Review", panelObject).AddComponent<CommentsReviewInterface>();
            _media = Child("MediaDisplay", review.gameObject).AddComponent<CommentsMediaDisplay>();
            SetField(_media, "_audioPlaybackVM", ToolsScene.Add<AudioPlaybackViewModel>(Child("AudioPlayback", _media.gameObject)));
            SetField(_media, "_videoPlaybackVM", ToolsScene.Add<VideoPlaybackViewModel>(Child("VideoPlayback", _media.gameObject)));
            Widgets(_media);
            SetField(review, "_commentsMediaDisplay", _media);
            Widgets(review);
            SetField(_panel, "_reviewCommentPage", review);
            SetField(_panel, "_partSelectToggle", MenuToggle(panelObject.transform, "PartSelect"));
            SetField(_panel, "_partAttachToggle", MenuToggle(panelObject.transform, "PartAttach"));
            SetField(_panel, "_stickyNoteToggle", MenuToggle(panelObject.transform, "StickyNote"));
            SetField(_panel, "_reviewPageTabButton", ToolsScene.Add<ButtonBehaviour>(Child("ReviewTab", panelObject)));
            SetField(_panel, "_videoCommentRecordButton", ToolsScene.Add<ButtonBehaviour>(Child("VideoButton", panelObject)));
            // The settings page reads the comments manager's instance, set in the manager's Start, in its
            // Awake: it is a page opened later, so it waits inactive as it does in the program.
            var settings = Child("Settings", panelObject);
            settings.SetActive(false);
            SetField(_panel, "_commentsSettingsPanel", ToolsScene.Add<CommentsSettingsPanel>(settings));
            SetField(_panel, "_progressPanel", ToolsScene.Add<ProgressPanelViewModel>(Child("Progress", panelObject)));
            SetField(_panel, "_errorPanel", ToolsScene.Add<ErrorPanelViewModel>(Child("Error", panelObject)));
            Widgets(_panel);
            scene.SetActive(true);
            FrameLoop.Step();
            _panel.Initialise(_vm);
            ApplicationManager.Instance.SetEverythingLoaded(true);
        }

        /// <summary>The panel's text comment button, some words, then accept.</summary>
        void WriteTextComment(string text)
        {
            _panel.OnCommentTextButtonPressed();
            _media.CommentTextInputField.text = text;
            _panel.CommentAccepted();
            Assert.True(RunUntil(() => _vm.CurrentCommentingState == CommentingState.None));
        }

        [Fact]
        public void WithoutTheSessionATextCommentIsNotUploadedAndTheUserIsShownWhy()
        {
            LoadScene(joinSession: false);

            WriteTextComment("Check the cover seal");

            Assert.False(Directory.Exists(Path.Combine(_data, "comments")));
            var error = GetField<ErrorPanelViewModel>(_panel, "_errorPanel");
            Assert.True(error.gameObject.activeInHierarchy);
            Assert.Contains("Upload Comment", error.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text));
        }

        /// <summary>
        /// The presenter writes a text comment: it is uploaded to the session, the comments tab then lists it under
        /// its author, and picking it shows its text.
        /// </summary>
        [Fact]
        public void ATextCommentUploadedInTheSessionIsListedAndShownWhenPicked()
        {
            LoadScene(joinSession: true, listingRows: 3);

            WriteTextComment("Check the cover seal");
            Assert.False(GetField<ErrorPanelViewModel>(_panel, "_errorPanel").gameObject.activeInHierarchy);

            // The comments tab: the session's comments.
            _vm.ViewComments(true);
            Assert.True(RunUntil(() => _manager.IsPlaybackReady && _vm.CurrentCommentingState == CommentingState.Reviewing));
            FrameLoop.Step();
            var rows = _panel.GetComponentsInChildren<CommentReviewButton>(true).Where(r => r.gameObject.activeSelf).ToArray();
            Assert.Single(rows);
            Assert.Contains("ann", rows[0].GetComponentsInChildren<TMP_Text>(true).Select(t => t.text));

            rows[0].Select();
            Assert.Equal("Check the cover seal", _media.CommentInputFieldText);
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
