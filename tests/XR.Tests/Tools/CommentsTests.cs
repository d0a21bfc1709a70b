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
            _service.Dispose();
            base.Dispose();
        }

        static InteractionMenuToggle MenuToggle(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<UnityEngine.UI.Toggle>();
            return Add<InteractionMenuToggle>(go);
        }

        FakeWebService _service = new FakeWebService();
        LoadedModel _model;
        CommentsManager _manager;
        CommentsViewModel _vm;
        CommentsPanel _panel;
        CommentsReviewInterface _review;
        CommentsMediaDisplay _media;
        volatile byte[] _sessionComments;

        /// <summary>
        /// A model loaded in a session the lobby joined (its connection not up), the start scene's comments manager
        /// with its view model and comment avatar, and the CoreUI comments panel with its pages, initialised.
        /// </summary>
        void LoadScene(int listingRows = 0)
        {
            Services(_service);
            Make<AssemblyDictionary>().gameObject.SetActive(true);
            PlayerRig.Create();
            _model = LoadModel(WritePumpGlb(DataPath), new GameObject("ModelContainer").transform);
            // The lobby has put the player in a session on this model; the session's connection is not up.
            XR.MultiUserClient.BaseMultiUserGlobalData.SetData("Design review", 7777, default, _model.File.Id, string.Empty);
            // The session's comment list, served from the start: the manager asks for it as soon as it starts.
            _service.On("GET", $"MultiUserSessions/CommentList/Session/Design%20review/Model/{_model.File.Id}",
                _ => _sessionComments == null ? FakeWebService.Response.Text("not found", 404) : FakeWebService.Response.Bytes(_sessionComments));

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
            SetField(_vm, "avatarVM", Add<AvatarViewModel>(Child("Avatar")));
            Widgets(_vm);
            var listing = Child("Listing", panelObject).AddComponent<CommentsListingInterface>();
            var rows = Child("Rows", listing.gameObject);
            for (int i = 0; i < listingRows; i++) Add<CommentReviewButton>(Child("Row" + i, rows));
            SetField(listing, "_commentReviewButtonsParent", rows);
            Widgets(listing);
            SetField(_panel, "_commentsListingPage", listing);
            SetField(_panel, "_recordingInProgressPage", Add<CommentsRecordingInterface>(Child("Recording", panelObject)));
            _review = Child("Review", panelObject).AddComponent<CommentsReviewInterface>();
            _media = Child("MediaDisplay", _review.gameObject).AddComponent<CommentsMediaDisplay>();
            SetField(_media, "_audioPlaybackVM", Add<AudioPlaybackViewModel>(Child("AudioPlayback", _media.gameObject)));
            SetField(_media, "_videoPlaybackVM", Add<VideoPlaybackViewModel>(Child("VideoPlayback", _media.gameObject)));
            Widgets(_media);
            SetField(_review, "_commentsMediaDisplay", _media);
            Widgets(_review);
            SetField(_panel, "_reviewCommentPage", _review);
            SetField(_panel, "_partSelectToggle", MenuToggle(panelObject.transform, "PartSelect"));
            SetField(_panel, "_partAttachToggle", MenuToggle(panelObject.transform, "PartAttach"));
            SetField(_panel, "_stickyNoteToggle", MenuToggle(panelObject.transform, "StickyNote"));
            SetField(_panel, "_reviewPageTabButton", Add<ButtonBehaviour>(Child("ReviewTab", panelObject)));
            SetField(_panel, "_videoCommentRecordButton", Add<ButtonBehaviour>(Child("VideoButton", panelObject)));
            // The settings page reads the comments manager's instance, set in the manager's Start, in its
            // Awake: it is a page opened later, so it waits inactive as it does in the program.
            var settings = Child("Settings", panelObject);
            settings.SetActive(false);
            SetField(_panel, "_commentsSettingsPanel", Add<CommentsSettingsPanel>(settings));
            SetField(_panel, "_progressPanel", Add<ProgressPanelViewModel>(Child("Progress", panelObject)));
            SetField(_panel, "_errorPanel", Add<ErrorPanelViewModel>(Child("Error", panelObject)));
            Widgets(_panel);
            scene.SetActive(true);
            FrameLoop.Step();
            _panel.Initialise(_vm);
        }

        [Fact]
        public void WithoutTheSessionATextCommentIsNotUploadedAndTheUserIsShownWhy()
        {
            LoadScene();
            var (service, vm, panel, media) = (_service, _vm, _panel, _media);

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

        [Fact]
        public void TheSessionsCommentsAreListedAndATextCommentIsShownWhenPicked()
        {
            var comments = new[]
            {
                new XR.External.SessionComment { Id = System.Guid.NewGuid(), Author = "Ann", Type = "TextFile", Text = "Check the cover seal",
                    ComponentInstanceId = "0:Cover:", PlacementType = "SelectedPart", CreatedDate = new System.DateTime(2024, 5, 1) },
                new XR.External.SessionComment { Id = System.Guid.NewGuid(), Author = "Bob", Type = "Checklist", Text = "Daily check" },
                new XR.External.SessionComment { Id = System.Guid.NewGuid(), Author = "Cy", Type = "ImageFile", Text = "Scratch",
                    CreatedDate = new System.DateTime(2024, 5, 2) },
            };
            var xml = new System.IO.MemoryStream();
            new System.Xml.Serialization.XmlSerializer(typeof(XR.External.SessionComment[])).Serialize(xml, comments);
            _sessionComments = xml.ToArray();
            LoadScene(listingRows: 3);
            // The session reports its models loaded and puts the menu in its client mode (MultiUserManager): the
            // panel is offered.
            ApplicationManager.Instance.SetEverythingLoaded(true);
            InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.MultiUserClient);
            Assert.True(_panel.IsAvailable);

            // The comments tab: the session's comments, checklists left out.
            _vm.ViewComments(true);
            Assert.True(RunUntil(() => _manager.IsPlaybackReady && _vm.CurrentCommentingState == CommentingState.Reviewing));
            FrameLoop.Step();
            var rows = _panel.GetComponentsInChildren<CommentReviewButton>(true).Where(r => r.gameObject.activeSelf).ToArray();
            Assert.Equal(2, rows.Length);
            Assert.Contains("Ann", rows[0].GetComponentsInChildren<TMP_Text>(true).Select(t => t.text));

            // Picking the first shows its text.
            rows[0].Select();
            Assert.Equal("Check the cover seal", _media.CommentInputFieldText);
            Assert.Equal(CommentingState.Reviewing, _vm.CurrentCommentingState);
            AssertNoExceptions();
        }

        /// <summary>
        /// A placed comment stores the part's instance path with the part's own name last; the manager takes the
        /// part's name and its parent's path back out of it.
        /// </summary>
        [Fact]
        public void WhenTheSessionsCommentListCannotBeHadTheTabOpensWithNoComments()
        {
            // The service has no list for the session (404): the fetch reports its error and playback is flagged
            // ready all the same; the tab then lists what it has, which is nothing.
            LoadScene(listingRows: 3);
            ApplicationManager.Instance.SetEverythingLoaded(true);

            _vm.ViewComments(true);
            Assert.True(RunUntil(() => _manager.IsPlaybackReady && _vm.CurrentCommentingState == CommentingState.Reviewing));
            FrameLoop.Step();
            Assert.DoesNotContain(_panel.GetComponentsInChildren<CommentReviewButton>(true), r => r.gameObject.activeSelf);
            AssertNoExceptions();
        }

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
