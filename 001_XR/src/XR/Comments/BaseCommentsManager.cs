/*
 * Tracks the comments of one multi-user session on the loaded model and keeps the scene in step
 * with them. A fetch from WebClientManager fills the session list, and a coroutine groups each
 * comment under the mesh node it names. The same coroutine builds or reconciles the attached and
 * sticky-note objects in the scene. Selection and comment-viewing highlights swap renderer
 * materials for a shared highlight material and keep each renderer's original material so it can
 * be put back. For uploads, CaptureUserAndPointer records the pose, a CreateComment call turns it
 * into CommentData, the upload runs, the list is fetched again and peers are told through a server
 * RPC. Start binds to the mode events of ApplicationManager, and each mode sets which handler
 * receives mesh node selections.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using XR.Assembly;
using XR.Comments;
using XR.External;
using XR.General;
using Object = UnityEngine.Object;
using System.Threading.Tasks;
using XR.MediaCapture;
using XR.MultiUserClient;
using XR.ProductionLayout;
using XR.Utility;

namespace XR.Comments
{
    /// <summary>
    /// Abstract base whose subclasses supply the pointer hit on the model and the default poses
    /// used when the pointer is off the model.
    /// </summary>
    public abstract class BaseCommentsManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Start rather than Awake, so it is null until the first Start has run; the most
        /// recent instance to start replaces any earlier one, and OnDestroy leaves it set.
        /// </summary>
        public static BaseCommentsManager Instance { get; private set; }

        [Header("Base Class Fields")]
        [SerializeField]
        protected CommentsPanel _commentsPanel;
        [SerializeField]
        protected CommentsViewModel _commentsVM;
        [SerializeField]
        private Material _highlight;
        [SerializeField]
        private Transform _placedCommentsContainer;
        [SerializeField]
        private CommentAttachment _commentAttachmentPrefab;
        [SerializeField]
        private StickyNoteComment _stickyNoteCommentPrefab;
        [SerializeField]
        private CommentIndicatorViewModel commentIndicator;
        /// <summary>
        /// Maximum audio comment length, passed to MediaCaptureManager.RecordAudio; the video
        /// limits below go to RecordVideo in the same way.
        /// </summary>
        [SerializeField]
        private int _maxAudioCommentSeconds = 30;
        [SerializeField]
        private float _maxVideoCommentSeconds = 30f;
        [SerializeField]
        private float _videoCommentProcessingTimeoutSeconds = 30f;
        /// <summary>
        /// Passed as the third argument of RecordVideo, so the capture itself decides how the flag
        /// is used.
        /// </summary>
        [SerializeField]
        private bool _captureAudioInVideoComments = true;

        /// <summary>
        /// Comment type strings. The TVP variants are only recognised by GetCommentTypeFromText.
        /// FileExtension maps only the four non-TVP file types, so any other type gets an empty
        /// extension.
        /// </summary>
        public const string COMMENT_AUDIO = "AudioFile";
        public const string COMMENT_TVP_AUDIO = "Voice";
        public const string COMMENT_IMAGE = "ImageFile";
        public const string COMMENT_TEXT = "TextFile";
        public const string COMMENT_TVP_TEXT = "Text";
        public const string COMMENT_VIDEO = "VideoFile";
        public const string COMMENT_TVP_VIDEO = "Video";
        public const string COMMENT_CHECKLIST = "Checklist";
        /// <summary>
        /// Placement type strings, written to CommentData.PlacementType by CreateComment and
        /// AttachTextAsync and read back from SessionComment.PlacementType when comments are
        /// rebuilt.
        /// </summary>
        public const string COMMENT_UNLINKED = "NotLinked";
        public const string COMMENT_SELECTED_PART = "SelectedPart";
        public const string COMMENT_ATTACHED_TO_PART = "AttachedToPart";
        public const string COMMENT_STICKY_NOTE = "StickyNote";

        /// <summary>
        /// PlayerPrefs keys for the per-device settings exposed by the properties below.
        /// </summary>
        public const string PLACED_COMMENTS_SCALE = "PlacedCommentsScale";
        public const string PLACED_COMMENTS_VISIBLE = "PlacedCommentsVisible";
        public const string SHOW_ATTACHED_COMMENTS = "ShowAttachedComments";
        public const string SHOW_STICKY_NOTE_COMMENTS = "ShowStickyNoteComments";

        /// <summary>
        /// Clamp range for PlacedCommentsScale. The default also acts as the unit divisor in
        /// CreateComment when no ProductionLayoutManager exists.
        /// </summary>
        public const float DEFAULT_PLACED_COMMENTS_SCALE = 0.001f;
        public const float MINIMUM_PLACED_COMMENTS_SCALE = 0.0005f;
        public const float MAXIMUM_PLACED_COMMENTS_SCALE = 0.005f;

        /// <summary>
        /// Stored as an int and cast to PlacedCommentsVisibility by the getter when the key is
        /// absent.
        /// </summary>
        public const int DEFAULT_PLACED_COMMENTS_VISIBILITY_SETTING = 2;

        /// <summary>
        /// Main camera transform, read by the pose capture in CaptureUserAndPointer and
        /// SetUpPlacedComment.
        /// </summary>
        protected Transform _cam;
        private string _dataPath;
        private bool _isPlaybackReady;
        private string _videoDataFilePath;
        private string _lastError;
        /// <summary>
        /// Null until the first fetch finishes; each ProcessCommentsForModelAsync call replaces it
        /// with the latest server list, or with whatever the web client returned on error.
        /// </summary>
        private SessionComment[] _sessionComments;
        /// <summary>
        /// Mesh nodes keyed by instance name, filled once by InitialiseComments; lookups fall back
        /// to ApplicationManager.GetExternalComponent when a name is missing here.
        /// </summary>
        private readonly Dictionary<string, MeshNodeViewModel> _instances = new Dictionary<string, MeshNodeViewModel>();
        /// <summary>
        /// Session comments grouped by node. The NodeDefinition key uses default struct equality,
        /// so a lookup only matches when both the instance name and the node object are the same.
        /// </summary>
        private readonly Dictionary<NodeDefinition, List<SessionComment>> _comments = new Dictionary<NodeDefinition, List<SessionComment>>();

        /// <summary>
        /// Current selection highlight; null means no part is selected. It can hold a value while
        /// its materials are swapped out by a comment highlight.
        /// </summary>
        private NodeDefinition? _highlightedComponent;
        /// <summary>
        /// Node shown with the comment-viewing highlight. While this is set, SetHighlight(string)
        /// records a selection but does not recolour it.
        /// </summary>
        private MeshNodeViewModel _commentHighlightedComponent;
        private string _selectedComponentName = string.Empty;
        /// <summary>
        /// Original materials of the selection highlight, keyed by renderer so they can be
        /// restored; the second dictionary does the same for the comment-viewing highlight, which
        /// keeps the two restores independent.
        /// </summary>
        private readonly Dictionary<Renderer, Material> _originalMaterials = new Dictionary<Renderer, Material>();
        private readonly Dictionary<Renderer, Material> _originalCommentMaterials = new Dictionary<Renderer, Material>();

        /// <summary>
        /// Pose captured by CaptureUserAndPointer and consumed by CreateComment; it stays at its
        /// last value until captured again.
        /// </summary>
        private string _componentName;
        private Vector3 _userPosition;
        private Vector3 _userRotation;
        private Vector3 _modelPosition;

        private bool _isIgnoringSelections;
        private bool _isDestroyed;

        /// <summary>
        /// Placed comment objects keyed by comment id. Entries whose GameObject was destroyed can
        /// remain and then compare equal to null through Unity's overloaded null check.
        /// </summary>
        private readonly Dictionary<Guid, BasePlacedComment> _placedComments = new Dictionary<Guid, BasePlacedComment>();
        /// <summary>
        /// Placed comments created in the scene but not yet linked to an uploaded comment; linking
        /// moves them into the placed dictionary.
        /// </summary>
        private readonly List<BasePlacedComment> _unsubmittedComments = new List<BasePlacedComment>();
        /// <summary>
        /// Attachment being positioned in attach mode, or the placed comment picked for review by
        /// SetCurrentCommentInReview.
        /// </summary>
        private BasePlacedComment _currentCommentAttachment;
        /// <summary>
        /// Guid returned by the most recent upload or offset update; it stays Guid.Empty until one
        /// returns an id.
        /// </summary>
        private Guid _latestCommentUploadGuid = Guid.Empty;
        /// <summary>
        /// Set when an attachment upload completes so that leaving attach mode does not destroy the
        /// attachment that was just submitted.
        /// </summary>
        private bool _isAttachedCommentSubmitted;
        /// <summary>
        /// Latches to true once the late-join selection highlight has been applied, so it is done
        /// at most once.
        /// </summary>
        private bool _lateUserJoinHighlightApplied;

        protected Texture2D _screenshot;
        private byte[] _mediaData;
        private AudioClip _audioClip;
        /// <summary>
        /// Hit transform name plus ':' recorded by ComponentAttach. CreateComment appends it to the
        /// component path once and then clears it.
        /// </summary>
        private string _attachedCommentComponentPathExtension;

        public string LastError => _lastError;

        public bool IsPlaybackReady => _isPlaybackReady;

        public bool IsHighlighted => _highlightedComponent.HasValue;

        public BasePlacedComment CurrentCommentAttachment => _currentCommentAttachment;

        public Guid LatestCommentUploadGuid => _latestCommentUploadGuid;

        public Dictionary<Guid, BasePlacedComment> PlacedComments => _placedComments;

        public List<BasePlacedComment> UnsubmittedComments => _unsubmittedComments;
        public CommentsViewModel CommentsViewModel => _commentsVM;

        public VideoCaptureManager CurrentVideoCaptureManager { get; set; }

        public AudioCaptureManager CurrentAudioCaptureManager { get; set; }

        public string VideoDataFilePath => _videoDataFilePath;

        public AudioClip AudioClip => _audioClip;

        protected abstract Vector3 ModelHitPosition { get; }

        protected abstract Vector3 DefaultModelPosition { get; }

        protected abstract Vector3 DefaultUserPosition { get; }

        protected abstract Vector3 DefaultUserRotation { get; }

        protected abstract Transform ModelHitTransform { get; }

        protected abstract bool IsPointerOnModel { get; }

        public float PlacedCommentsScale
        {
            // Reads the stored value with the clamp applied; the setter stores it unclamped. For
            // example, a stored 0.01 reads as 0.005, and a missing key reads as 0.001.
            get => Mathf.Clamp(PlayerPrefs.GetFloat(PLACED_COMMENTS_SCALE, DEFAULT_PLACED_COMMENTS_SCALE), MINIMUM_PLACED_COMMENTS_SCALE, MAXIMUM_PLACED_COMMENTS_SCALE);
            set => PlayerPrefs.SetFloat(PLACED_COMMENTS_SCALE, value);
        }

        public PlacedCommentsVisibility PlacedCommentsVisibilitySetting
        {
            get => (PlacedCommentsVisibility)PlayerPrefs.GetInt(PLACED_COMMENTS_VISIBLE, DEFAULT_PLACED_COMMENTS_VISIBILITY_SETTING);
            set => PlayerPrefs.SetInt(PLACED_COMMENTS_VISIBLE, (int)value);
        }

        public bool ShowAttachedCommentsSetting
        {
            // Missing keys default to "true". A stored string that bool.TryParse rejects also
            // reads as true, so only a parseable "False" (any case) turns the setting off. The
            // setter writes "True" or "False", which parse back.
            get => !bool.TryParse(PlayerPrefs.GetString(SHOW_ATTACHED_COMMENTS, "true"), out var showAttachedComments) || showAttachedComments;
            set => PlayerPrefs.SetString(SHOW_ATTACHED_COMMENTS, value.ToString());
        }

        public bool ShowStickyNoteCommentsSetting
        {
            // Same parsing rule as ShowAttachedCommentsSetting: only a parseable false value hides
            // sticky notes.
            get => !bool.TryParse(PlayerPrefs.GetString(SHOW_STICKY_NOTE_COMMENTS, "true"), out var showStickyNoteComments) || showStickyNoteComments;
            set => PlayerPrefs.SetString(SHOW_STICKY_NOTE_COMMENTS, value.ToString());
        }

        /// <summary>
        /// False both before the first fetch completes and when the session has no comments.
        /// </summary>
        public bool HasComments => _sessionComments != null && _sessionComments.Length > 0;
        
        /// <summary>
        /// Needs Camera.main and ApplicationManager.Instance to exist when the component starts;
        /// otherwise the first dereference throws.
        /// </summary>
        private void Start()
        {
            // Assign the singleton instance
            Instance = this;

            // Most are temporarily using MainCamera for everything - so we are as well
            _cam = Camera.main.transform;

            // Folder for downloaded comment files; CommentFile builds every local path from it, so
            // paths are unusable until Start has run.
            _dataPath = Application.persistentDataPath;

            // Bind for "part select mode" events
            ApplicationManager.Instance.OnChangeCommentsPartSelectMode += UpdatePartSelectMode;

            // Bind for "part attach mode" events
            ApplicationManager.Instance.OnChangeCommentsPartAttachMode += UpdatePartAttachMode;

            // Bind for "sticky note mode" events
            ApplicationManager.Instance.OnChangeCommentsStickyNoteMode += UpdateStickyNoteMode;

            // Share the viewmodel with the Menu Manager
            ApplicationManager.Instance.CommentsVM = _commentsVM;

            // Set the parent of the comment indicator UI
            commentIndicator.transform.SetParent(ApplicationManager.Instance.WorldCursor, false);
        }

        /// <summary>
        /// Sets the destroyed flag first, so the part-select handler returns early without
        /// unbinding or changing highlights. It then stops any recording, rejects the pending
        /// comment and clears every callback on ApplicationManager, including the attach and
        /// sticky-note callbacks that NullifyMeshNodeActions leaves alone.
        /// </summary>
        protected virtual void OnDestroy()
        {
            _isDestroyed = true;
            // Calling each mode handler with false runs its shutdown path. For attach mode, this
            // destroys an attachment that was not submitted.
            UpdatePartSelectMode(false);
            UpdatePartAttachMode(false);
            UpdateStickyNoteMode(false);
            _commentsVM.StopRecording();
            _commentsVM.RejectComment();

            // Unbind the events
            ApplicationManager.Instance.OnChangeCommentsPartSelectMode -= UpdatePartSelectMode;
            ApplicationManager.Instance.OnChangeCommentsPartAttachMode -= UpdatePartAttachMode;
            ApplicationManager.Instance.OnChangeCommentsStickyNoteMode -= UpdateStickyNoteMode;

            // Nullify the references to the viewmodel and each mesh node action
            ApplicationManager.Instance.CommentsVM = null;
            // Set to null rather than unsubscribed, so any other handlers assigned to these
            // callbacks are also removed.
            ApplicationManager.Instance.OnSelectMeshNode = null;
            ApplicationManager.Instance.OnAttachMeshNode = null;
            ApplicationManager.Instance.OnStickyNoteMeshNode = null;
            ApplicationManager.Instance.OnGazeEnterMeshNode = null;
            ApplicationManager.Instance.OnGazeExitMeshNode = null;
        }

        public void PreparePanelInstance()
        {
            _commentsPanel.InitialiseInstance();
        }

        /// <summary>
        /// Each call creates a new capture manager. The subscription stores the finished file path,
        /// which AttachVideoAsync later checks and uploads.
        /// </summary>
        public void StartVideoRecording()
        {
            CurrentVideoCaptureManager = ApplicationManager.Instance.MediaCaptureManager.RecordVideo(_maxVideoCommentSeconds, _videoCommentProcessingTimeoutSeconds, _captureAudioInVideoComments);
            CurrentVideoCaptureManager.OnVideoRecordedWithFilename += SetVideoDataFilePath;
        }

        public void StartAudioRecording()
        {
            // The audio handler stores the encoded bytes in _mediaData and the clip in _audioClip;
            // AttachAudioAsync uploads those bytes.
            CurrentAudioCaptureManager = ApplicationManager.Instance.MediaCaptureManager.RecordAudio(_maxAudioCommentSeconds);
            CurrentAudioCaptureManager.OnAudioRecorded += SetAudioData;
        }

        /// <summary>
        /// Queries with Guid.Empty as the model id and keeps the error in LastError. When the
        /// result is null or empty it returns Guid.Empty and an empty experience name.
        /// </summary>
        public async Task<CommentedModelResult> GetCommentedModelAsync()
        {
            var (comments, error) = await WebClientManager.Instance.GetCommentsAsync(MultiUserGlobalData.SessionName, Guid.Empty);
            _lastError = error;

            // A specific session will always have one commented model, so just return the first.
            return comments is { Length: > 0 } ? new CommentedModelResult(comments[0].ModelId, comments[0].ExperienceName) : new CommentedModelResult(Guid.Empty, string.Empty);
        }

        /// <summary>
        /// The instance cache must be filled before RefreshComments, because grouping comments by
        /// node and resolving highlight names both look up _instances.
        /// </summary>
        public virtual void InitialiseComments()
        {
            // Cache all of the mesh node components of this THING, ready for highlight selection
            AssemblyManager.Instance.GetAllComponents(_instances);
            RefreshComments();
            StartCoroutine(HighlightComponentWhenReady());
        }

        /// <summary>
        /// Waits only when loading is unfinished; otherwise it applies the late-join highlight in
        /// the same frame the coroutine starts.
        /// </summary>
        private IEnumerator HighlightComponentWhenReady()
        {
            if (!ApplicationManager.Instance.IsEverythingLoaded)
                yield return new WaitUntil(() => ApplicationManager.Instance.IsEverythingLoaded);
            LateUserJoinSetHighlight();
        }

        /// <summary>
        /// Applies the component selected on the networked model. The latch is set only when
        /// SetHighlight reports a change, so a call that changed nothing can be retried later. Note
        /// that SetHighlight toggles, so passing the name that is already highlighted removes the
        /// highlight.
        /// </summary>
        public void LateUserJoinSetHighlight()
        {
            if (_lateUserJoinHighlightApplied) return;
            _lateUserJoinHighlightApplied = SetHighlight(BaseNetworkClientMain.Instance.ModelBehaviour.SelectedComponent);
        }

        /// <summary>
        /// Clears the ready flag until the GetCommentsForModel coroutine has fetched, grouped and
        /// placed the comments.
        /// </summary>
        public void RefreshComments()
        {
            _isPlaybackReady = false;

            StartCoroutine(GetCommentsForModel());
        }

        /// <summary>
        /// Downloads into the local path that CommentFile builds; DownloadToTexture and
        /// DownloadToAudio later read that path and delete the file.
        /// </summary>
        public async Task<bool> DownloadAsync(Guid id, string commentType)
        {
            return await WebClientManager.Instance.DownloadCommentAsync(id, CommentFile(id, commentType));
        }

        /// <summary>
        /// Returns a 1x1 placeholder texture with a warning when the file is missing. Otherwise
        /// LoadImage replaces the texture's contents with the decoded bytes.
        /// </summary>
        public Texture2D DownloadToTexture(Guid id)
        {
            string fileName = CommentFile(id, COMMENT_IMAGE);
            Texture2D tex = new Texture2D(1, 1);

            if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
            {
                // The whole file is read into one array sized from the file length cast to int.
                int length = (int)new FileInfo(fileName).Length;

                using (Stream source = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    byte[] bytes = new byte[length];
                    // Reads in chunks of at most 32 KiB, with the last chunk trimmed to what
                    // remains. A 70000-byte file is read as 32768, 32768 and 4464 bytes.
                    int numBytesToRead = 32 * 1024;
                    int numBytesRead = 0;
                    while (numBytesRead < length)
                    {
                        if (length - numBytesRead < numBytesToRead)
                        {
                            numBytesToRead = length - numBytesRead;
                        }
                        var n = source.Read(bytes, numBytesRead, numBytesToRead);
                        numBytesRead += n;
                    }

                    tex.LoadImage(bytes);
                }

                // The downloaded file is removed after decoding, so calling this again for the
                // same id finds no file until DownloadAsync runs again.
                File.Delete(fileName);
            }
            else
            {
                Debug.LogWarning("[Comment] file name not valid for texture download");
            }

            return tex;
        }

        public IEnumerator DownloadToAudio(Guid id, Action<AudioClip> callback)
        {
            AudioClip clip = null;
            var fileName = CommentFile(id, COMMENT_AUDIO);

            using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip("file://" + fileName, AudioType.WAV))
            {
                yield return www.SendWebRequest();
                if (www.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning($"Failed to download audio clip: {www.error}");
                }
                else
                {
                    clip = DownloadHandlerAudioClip.GetContent(www);
                }
            }

            // Single-frame yields around the delete, with the request already disposed by the
            // using block before the file is removed.
            yield return null;

            File.Delete(fileName);

            yield return null;

            callback(clip);
        }

        /// <summary>
        /// Builds the local path from the id and the mapped extension. A video comment gives
        /// "&lt;id&gt;.mp4" under persistentDataPath, while an unmapped type such as "Voice" gives
        /// "&lt;id&gt;." with nothing after the dot.
        /// </summary>
        public string CommentFile(Guid id, string commentType)
        {
            return Path.Combine(_dataPath, $"{id}.{FileExtension(commentType)}");
        }

        /// <summary>
        /// Uploads the bytes stored by SetImageData or SetEditImageData. When overwriting,
        /// placement and ids are copied from the linked or currently viewed comment, and then the
        /// placed comment's display offset, if any, replaces the copied one.
        /// </summary>
        public async Task<string> AttachScreenshotAsync(string text, BasePlacedComment placedComment = null, bool shouldOverwrite = false)
        {
            var comment = CreateComment(COMMENT_IMAGE);
            comment.text = text;
            comment.data = _mediaData;
            if (shouldOverwrite)
                comment = SetEditedCommentData(comment, placedComment != null ? placedComment.LinkedComment : null);

            if (placedComment != null && placedComment.DisplayOffset != null)
            {
                comment.displayOffset = ((Vector3)placedComment.DisplayOffset).ToFullString();
            }

            return await SendCommentAsync(comment, shouldOverwrite);
        }

        /// <summary>
        /// Builds a text comment. Any character outside ASCII is encoded as '?' in the uploaded
        /// data, while the text field keeps the original string.
        /// </summary>
        public async Task<string> AttachTextAsync(string text, BasePlacedComment placedComment = null, bool shouldOverwrite = false)
        {
            var comment = CreateComment(COMMENT_TEXT);
            comment.text = text;
            comment.data = System.Text.Encoding.ASCII.GetBytes(text);
            if (placedComment != null)
            {
                // The name plus path extension is preferred when both are set; otherwise the
                // stored full instance path is used, and when neither is set the captured
                // component name from CreateComment stays.
                if (!string.IsNullOrEmpty(placedComment.ComponentName) && !string.IsNullOrEmpty(placedComment.ComponentPathExtension))
                    comment.componentInstance = placedComment.ComponentName + placedComment.ComponentPathExtension;
                else if (!string.IsNullOrEmpty(placedComment.ComponentInstance))
                    comment.componentInstance = placedComment.ComponentInstance;

                if (placedComment.ModelPosition != null)
                    comment.modelPosition = ((Vector3)placedComment.ModelPosition).ToFullString();
                if (placedComment.UserPosition != null)
                    comment.userPosition = ((Vector3)placedComment.UserPosition).ToFullString();
                // The placed comment's ModelRotation goes into the userRotation field of
                // CommentData.
                if (placedComment.ModelRotation != null)
                    comment.userRotation = ((Vector3)placedComment.ModelRotation).ToFullString();
                if (placedComment is StickyNoteComment)
                {
                    comment.PlacementType = COMMENT_STICKY_NOTE;
                }
            }

            // Overwriting replaces every placement field set above with the old comment's values,
            // so the placed comment's placement only reaches new comments. The display offset is
            // set again after this step.
            if (shouldOverwrite)
                comment = SetEditedCommentData(comment, placedComment != null ? placedComment.LinkedComment : null);

            if (placedComment != null && placedComment.DisplayOffset != null)
            {
                comment.displayOffset = ((Vector3)placedComment.DisplayOffset).ToFullString();
            }

            return await SendCommentAsync(comment, shouldOverwrite);
        }

        /// <summary>
        /// Uploads the bytes stored by SetAudioData, with the same overwrite and display-offset
        /// handling as the screenshot path.
        /// </summary>
        public async Task<string> AttachAudioAsync(string text, BasePlacedComment placedComment = null, bool shouldOverwrite = false)
        {
            var comment = CreateComment(COMMENT_AUDIO);
            comment.text = text;
            comment.data = _mediaData;
            if (shouldOverwrite)
                comment = SetEditedCommentData(comment, placedComment != null ? placedComment.LinkedComment : null);

            if (placedComment != null && placedComment.DisplayOffset != null)
            {
                comment.displayOffset = ((Vector3)placedComment.DisplayOffset).ToFullString();
            }

            return await SendCommentAsync(comment, shouldOverwrite);
        }

        /// <summary>
        /// Uploads the recorded video by path rather than by bytes. When no recording has finished,
        /// the path is null, File.Exists returns false and the method returns the "File missing: "
        /// message without uploading.
        /// </summary>
        public async Task<string> AttachVideoAsync(string text, BasePlacedComment placedComment = null, bool shouldOverwrite = false)
        {
            if (File.Exists(VideoDataFilePath))
            {
                var comment = CreateComment(COMMENT_VIDEO);
                comment.text = text;
                if (shouldOverwrite)
                    comment = SetEditedCommentData(comment, placedComment != null ? placedComment.LinkedComment : null);
                
                if (placedComment != null && placedComment.DisplayOffset != null)
                {
                    comment.displayOffset = ((Vector3)placedComment.DisplayOffset).ToFullString();
                }
                
                // SendCommentFileAsync deletes this file after the upload and refetch.
                return await SendCommentFileAsync(comment, VideoDataFilePath, shouldOverwrite);
            }

            return "File missing: " + VideoDataFilePath;
        }

        /// <summary>
        /// With no old comment given, it copies from the comment open in the linked comments panel.
        /// Setting commentId makes the upload address the existing comment, and the author is
        /// carried over unchanged.
        /// </summary>
        public CommentData SetEditedCommentData(CommentData comment, SessionComment oldComment = null)
        {
            if (oldComment == null)
            {
                oldComment = _commentsVM.LinkedCommentsPanel.CurrentViewingComment;
            }

            comment.author = oldComment.Author;
            comment.componentInstance = oldComment.ComponentInstanceId;
            comment.modelPosition = oldComment.ModelPosition;
            comment.userPosition = oldComment.UserPosition;
            comment.userRotation = oldComment.UserRotation;
            comment.PlacementType = oldComment.PlacementType;
            comment.displayOffset = oldComment.DisplayOffset;
            comment.commentId = oldComment.Id;
            return comment;
        }

        public void SetVideoDataFilePath(string fileName)
        {
            _videoDataFilePath = fileName;
        }

        /// <summary>
        /// Stores both the bytes uploaded by AttachAudioAsync and the clip exposed through
        /// AudioClip for playback.
        /// </summary>
        public void SetAudioData(byte[] data, AudioClip audioClip)
        {
            _mediaData = data;
            _audioClip = audioClip;
        }

        /// <summary>
        /// Encodes the texture to PNG for upload and opens the screenshot review. SetEditImageData
        /// below does the same without opening the review.
        /// </summary>
        public void SetImageData(Texture2D image)
        {
            _screenshot = image;
            _mediaData = image.EncodeToPNG();
            ReviewScreenshot();
        }

        public void SetEditImageData(Texture2D image)
        {
            _screenshot = image;
            _mediaData = image.EncodeToPNG();
        }

        /// <summary>
        /// Destroys the screenshot texture and drops the pending bytes. The audio clip and video
        /// path are left as they are.
        /// </summary>
        public virtual void ClearData()
        {
            if (_screenshot != null)
            {
                Destroy(_screenshot);
                _screenshot = null;
            }

            _mediaData = null;
        }

        /// <summary>
        /// Only the active host pushes the empty selection to the networked model; other users
        /// clear just their local highlight.
        /// </summary>
        public void ClearHighlightToggle()
        {
            if (_highlightedComponent.HasValue)
            {
                RemoveHighlight();

                if (BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
                {
                    BaseNetworkClientMain.Instance.ModelBehaviour.SelectComponent(string.Empty);
                }

                _selectedComponentName = string.Empty;
            }
        }

        /// <summary>
        /// Requires a highlighted component, because reading .Value on an empty nullable throws
        /// InvalidOperationException.
        /// </summary>
        public void ShowCommentsForHighlightedComponent()
        {
            // We collect the comments only for a specific model sub-component, or the entire model.
            // The VM handles hiding the data if there are no comments.
            if (_comments.ContainsKey(_highlightedComponent.Value))
            {
                _commentsVM.ListComments(_highlightedComponent.Value.InstanceName, _comments[_highlightedComponent.Value].ToArray());
                return;
            }

            // The VM handles hiding the comments as there is no data with the current config.
            _commentsVM.ListComments(_highlightedComponent.Value.InstanceName, Array.Empty<SessionComment>());
        }

        /// <summary>
        /// This method passes in all of the comments for the entire model to the VM, regardless of selected component.  
        /// </summary>
        public void ShowAllComments()
        {
            // We are viewing all comments, so simply pass in ALL of them. A failed fetch leaves no list
            // (playback is still flagged ready), which lists as no comments.
            _commentsVM.ListComments(MultiUserGlobalData.SessionName, _sessionComments ?? Array.Empty<SessionComment>());
        }

        /// <summary>
        /// Acts as a toggle and returns whether anything changed. Passing the highlighted name
        /// removes the highlight; an empty name removes any highlight. A new name is resolved from
        /// the cache, then from external components, and its materials are swapped only when no
        /// comment highlight is active. For example, with "A" highlighted, SetHighlight("A") clears
        /// it and returns true. An unknown name clears the old highlight and returns false.
        /// </summary>
        public bool SetHighlight(string componentName)
        {
            if (!_highlightedComponent.HasValue || _highlightedComponent.Value.InstanceName != componentName)
            {
                if (!string.IsNullOrEmpty(componentName))
                {
                    // Remove highlight from any current component
                    if (_highlightedComponent.HasValue)
                        RemoveHighlight();

                    // Check cached list of instances first
                    if (_instances.ContainsKey(componentName))
                    {
                        var instance = _instances[componentName];
                        _highlightedComponent = new NodeDefinition { node = instance, InstanceName = instance.InstanceName };
                    }
                    else
                    {
                        // If the component is not found in the cached list of instances then
                        // try to find it in external components.
                        var externalComponent = ApplicationManager.Instance.GetExternalComponent(componentName);
                        if (externalComponent != null)
                        {
                            _highlightedComponent = new NodeDefinition
                            {
                                node = externalComponent,
                                InstanceName = externalComponent.InstanceName
                            };
                        }
                    }

                    // While a comment highlight is active, the new selection is recorded but not
                    // coloured, and false is returned; SetCommentHighlight recolours it when
                    // comment viewing ends.
                    if (_commentHighlightedComponent == null && _highlightedComponent.HasValue)
                    {
                        SetHighlight(_highlightedComponent.Value);
                        return true;
                    }
                }
                else if (_highlightedComponent.HasValue)
                {
                    RemoveHighlight();
                    _highlightedComponent = null;
                    return true;
                }
            }
            else
            {
                RemoveHighlight();
                _highlightedComponent = null;
                return true;
            }

            return false;
        }

        /// <summary>
        /// This method handles the part select/deselect highlighting visual 
        /// for the part that has a comment viewing session on it.
        /// </summary>
        /// <param name="componentName">The name of the component being commented on</param>
        public void SetCommentHighlight(string componentName)
        {
            // A new non-empty name restores the selection materials but keeps the selection
            // recorded, replaces any previous comment highlight and colours the new part. An empty
            // name ends comment viewing and re-applies the selection highlight. Passing the name
            // already shown does nothing.
            if (_commentHighlightedComponent == null || _commentHighlightedComponent.InstanceName != componentName)
            {
                if (!string.IsNullOrEmpty(componentName))
                {
                    // Remove highlight from any current component
                    if (_highlightedComponent.HasValue)
                        RemoveHighlight(false);
                    if (_commentHighlightedComponent != null)
                        RemoveHighlight(true);
                    // Check cached list of instances first
                    if (_instances.ContainsKey(componentName))
                    {
                        _commentHighlightedComponent = _instances[componentName];
                    }
                    else
                    {
                        // If the component is not found in the cached list of instances then
                        // try to find it in external components.
                        _commentHighlightedComponent = ApplicationManager.Instance.GetExternalComponent(componentName);
                    }
                    // Comparison since this is Mesh Node View Model derived class directly, not the wrapping class
                    if (_commentHighlightedComponent != null)
                    {
                        // We pass the commenting visual highlight flag so the correct part is highlighted.
                        SetHighlight(new NodeDefinition
                            { node = _commentHighlightedComponent, InstanceName = componentName }, true);
                    }

                    return;
                }

                // Marks whether a comment highlight was actually removed, so the selection is only
                // recoloured when leaving comment viewing.
                var wasCommenting = false;

                if (_commentHighlightedComponent != null)
                {
                    RemoveHighlight(true);
                    _commentHighlightedComponent = null;
                    wasCommenting = true;
                }

                // Called when leaving comment viewing mode, restore the part selection visual state.
                if (_highlightedComponent.HasValue && wasCommenting)
                {
                    SetHighlight(_highlightedComponent.Value);
                }
            }
        }

        /// <summary>
        /// Re-applies the last name recorded by ComponentSelect. Because SetHighlight toggles, this
        /// removes the highlight if that component is still highlighted.
        /// </summary>
        public void RestoreHighlight()
        {
            SetHighlight(_selectedComponentName);
        }

        /// <summary>
        /// Switches the highlight only when a different component was highlighted; if the same one
        /// or none was highlighted, the call just removes the highlight. UpdatePartSelectMode
        /// relies on this by passing the current component to clear it.
        /// </summary>
        public void ToggleHighlight(NodeDefinition component)
        {
            var removedOldComponent = _highlightedComponent.HasValue && _highlightedComponent.Value.InstanceName != component.InstanceName;

            RemoveHighlight();

            if (removedOldComponent)
            {
                _highlightedComponent = component;

                if (component.node != null)
                {
                    var renderers = component.node.GetComponentsInChildren<Renderer>();
                    foreach (var renderer in renderers)
                    {
                        // Uses Add rather than TryAdd, which is fine because RemoveHighlight has
                        // just cleared the dictionary.
                        _originalMaterials.Add(renderer, renderer.material);
                        renderer.material = _highlight;
                    }
                }
            }
        }

        /// <summary>
        /// Clears the selection and its recorded materials. Materials are put back only while the
        /// node still exists; otherwise the stored entries are simply dropped.
        /// </summary>
        public void RemoveHighlight()
        {
            if (_highlightedComponent.HasValue)
            {
                if (_highlightedComponent.Value.node != null)
                {
                    // At this point we know we have got the same number of renderers and materials in the dictionary
                    foreach (var renderer in _originalMaterials.Keys)
                    {
                        renderer.material = _originalMaterials[renderer];
                    }
                }

                _originalMaterials.Clear();
                _highlightedComponent = null;
            }
        }

        /// <summary>
        /// TryAdd keeps the first recorded material, so highlighting the same renderers twice never
        /// stores the highlight material as an original.
        /// </summary>
        private void SetHighlight(NodeDefinition component, bool commentHighlight = false)
        {
            if (component.node != null)
            {
                if (commentHighlight)
                {
                    // Specific highlighting for the actual component being commented on
                    var renderers = component.node.GetComponentsInChildren<Renderer>();
                    foreach (var renderer in renderers)
                    {
                        _originalCommentMaterials.TryAdd(renderer, renderer.material);
                        renderer.material = _highlight;
                    }

                    return;
                }

                var rend = component.node.GetComponentsInChildren<Renderer>();
                foreach (var renderer in rend)
                {
                    _originalMaterials.TryAdd(renderer, renderer.material);
                    renderer.material = _highlight;
                }

                return;
            }

            Debug.LogWarning("[Comments] SetHighlight - no node or entity defined!");
        }

        /// <summary>
        /// This removal only acts on the defined component, ignoring the _originalMaterials Dictionary
        /// </summary>
        /// <param name="commentHighlight">Whether the comment viewing highlight is removed instead of the selection highlight</param>
        private void RemoveHighlight(bool commentHighlight)
        {
            if (commentHighlight)
            {
                foreach (var renderer in _originalCommentMaterials.Keys)
                {
                    renderer.material = _originalCommentMaterials[renderer];
                }

                _originalCommentMaterials.Clear();
                return;
            }

            foreach (var renderer in _originalMaterials.Keys)
            {
                renderer.material = _originalMaterials[renderer];
            }

            _originalMaterials.Clear();
        }

        /// <summary>
        /// Must run before any Attach method, since CreateComment reads the values stored here. The
        /// model point is the attachment point when one is being placed. Otherwise, with an
        /// assembly root, it is the pointer hit in root-local space or the subclass default; with
        /// no root, it is the raw hit.
        /// </summary>
        public void CaptureUserAndPointer()
        {
            _componentName = _highlightedComponent.HasValue ? _highlightedComponent.Value.InstanceName : null;

            var mainAssemblyMeshRootTransform = AssemblyManager.Instance.Root != null ? AssemblyManager.Instance.Root.transform : null;

            if (_currentCommentAttachment == null)
            {
                if (mainAssemblyMeshRootTransform != null)
                {
                    if (IsPointerOnModel)
                        _modelPosition = mainAssemblyMeshRootTransform.InverseTransformPoint(ModelHitPosition);
                    else
                        _modelPosition = DefaultModelPosition;
                }
                else
                {
                    // Non-composite
                    _modelPosition = ModelHitPosition;
                }
            }
            else
            {
                _modelPosition = _currentCommentAttachment.GetAttachmentPointLocalPosition();
            }

            // With an assembly root, the camera pose is expressed relative to the root, rotation
            // included. Otherwise the ToXRSpace conversions are applied to the world pose.
            if (mainAssemblyMeshRootTransform != null)
            {
                _userPosition = mainAssemblyMeshRootTransform.InverseTransformPoint(_cam.position);

                var unityRotation = Quaternion.Inverse(mainAssemblyMeshRootTransform.rotation) * _cam.rotation;
                _userRotation = unityRotation.eulerAngles;
            }
            else
            {
                // Non-composite
                _userPosition = _cam.position.ToXRSpace();
                _userRotation = _cam.rotation.eulerAngles.RotationToXRSpace();
            }
        }

        /// <summary>
        /// While true, ComponentSelect, ComponentAttach and sticky-note placement ignore input.
        /// </summary>
        public void IgnoreSelections(bool isIgnoring)
        {
            _isIgnoringSelections = isIgnoring;
        }

        /// <summary>
        /// Returns the last segment of a colon-terminated path. "Root:Body:Bolt:" trims to
        /// "Root:Body:Bolt", the last ':' is at 9, so Substring(10, 4) gives "Bolt". A single
        /// segment such as "Bolt:" and any name without a trailing colon come back unchanged.
        /// </summary>
        public string ExtractLastName(string componentName)
        {
            if (!string.IsNullOrEmpty(componentName) && componentName.EndsWith(":"))
            {
                var index = componentName.TrimEnd(':').LastIndexOf(':') + 1;

                if (index > 0)
                {
                    return componentName.Substring(index, componentName.Length - index - 1);
                }
            }

            return componentName;
        }

        /// <summary>
        /// Gets the individual comment from API and assigns SessionComment data to BasePlacedComment.
        /// </summary>
        /// <param name="id">The ID of the comment to fetch and link</param>
        /// <param name="placedComment">The placed comment that receives the comment data</param>
        public async void LinkPlacedCommentAsync(Guid id, BasePlacedComment placedComment)
        {
            var (comment, error) = await WebClientManager.Instance.GetCommentAsync(id.ToString());

            if (string.IsNullOrEmpty(error))
            {
                if (!_placedComments.ContainsKey(id))
                {
                    // For "Root:Body:Bolt:", the parent path is "Root:Body:", so the component
                    // name passed on is "Body".
                    string componentInstance = ExtractLastName(RemoveLastComponentFromPath(comment.ComponentInstanceId));
                    placedComment.SetLinkedComment(comment, componentInstance);

                    _placedComments.Add(id, placedComment);
                    _unsubmittedComments.Remove(placedComment);
                }
            }
            else
            {
                Debug.LogError($"Error getting comment with ID {id.ToString()}: {error}");
            }
        }

        /// <summary>
        /// Drops the final segment of a colon-terminated path. "Root:Body:Bolt:" loses its last
        /// character, the last ':' is found at 9, and the method returns "Root:Body:". ":" and
        /// single segments such as "Bolt:" come back unchanged because no earlier colon exists.
        /// </summary>
        public string RemoveLastComponentFromPath(string componentInstanceId)
        {
            if (!string.IsNullOrEmpty(componentInstanceId))
            {
                string componentInstanceHierarchyString;
                string arg = componentInstanceId;
                componentInstanceHierarchyString = arg.Substring(0, arg.Length - 1);
                if (!string.IsNullOrEmpty(componentInstanceHierarchyString))
                {
                    var lastComponentHierarchyStringIndex = componentInstanceHierarchyString.LastIndexOf(":");
                    if (lastComponentHierarchyStringIndex > 0)
                    {
                        return componentInstanceHierarchyString.Substring(0,
                            lastComponentHierarchyStringIndex + 1);
                    }
                }
            }

            return componentInstanceId;
        }

        /// <summary>
        /// The submitted flag stops UpdatePartAttachMode from destroying this attachment. The
        /// attachment is handed to the async link before the field is cleared, because the link
        /// keeps the reference it was given.
        /// </summary>
        public void OnAttachmentCommentUploadCompleteAsync(Guid uploadedCommentGUID)
        {
            _isAttachedCommentSubmitted = true;
            Instance.LinkPlacedCommentAsync(uploadedCommentGUID, _currentCommentAttachment);
            _currentCommentAttachment = null;

            // Clear all toggles
            BaseCommentsPanel.Instance.ClearMenuToggles();
        }

        public void AddUnsubmittedComment(BasePlacedComment comment)
        {
            _unsubmittedComments.Add(comment);
        }

        public void RemoveUnsubmittedComment(BasePlacedComment comment)
        {
            _unsubmittedComments.Remove(comment);
        }

        public void RemovePlacedComment(Guid id)
        {
            _placedComments.Remove(id);
        }

        /// <summary>
        /// Unsubmitted comments come first, followed by the placed ones in dictionary order.
        /// </summary>
        public List<BasePlacedComment> GetAllCommentsInWorld()
        {
            var allComments = new List<BasePlacedComment>();
            allComments.AddRange(_unsubmittedComments);
            allComments.AddRange(_placedComments.Values.ToList());

            return allComments;
        }

        /// <summary>
        /// Accepts both spellings of each type. The image type has a single spelling, and
        /// checklists and unknown strings map to None.
        /// </summary>
        public static CommentType GetCommentTypeFromText(string type)
        {
            return type switch
            {
                COMMENT_TVP_TEXT or COMMENT_TEXT => CommentType.Text,
                COMMENT_IMAGE => CommentType.Picture,
                COMMENT_TVP_AUDIO or COMMENT_AUDIO => CommentType.Audio,
                COMMENT_TVP_VIDEO or COMMENT_VIDEO => CommentType.Video,
                _ => CommentType.None
            };
        }

        /// <summary>
        /// Compares by exact, case-sensitive string equality against the signed-in user name.
        /// </summary>
        public bool CheckCurrentUserMatchesCommentAuthor(string authorEmail)
        {
            return WebClientManager.Instance.SignedInUserName == authorEmail;
        }
        
        /// <summary>
        /// An empty or unknown id clears the current attachment.
        /// </summary>
        public void SetCurrentCommentInReview(Guid commentID)
        {
            if (commentID != Guid.Empty && _placedComments.ContainsKey(commentID))
            {
                _currentCommentAttachment = _placedComments[commentID];
            }
            else
            {
                _currentCommentAttachment = null;
            }
        }

        /// <summary>
        /// Only the display offset changes, so peers are notified with the listing flag set to
        /// false.
        /// </summary>
        public async Task<string> UpdateCommentDisplayOffsetAsync(Guid commentID, Vector3? newDisplayOffset)
        {
            var (guid, error) = await WebClientManager.Instance.UpdateCommentAsync(commentID, newDisplayOffset);
            
            _latestCommentUploadGuid = guid;
            NotifySessionOfCommentsChange(_latestCommentUploadGuid, error, false);
            return error;
        }

        /// <summary>
        /// Matches the first integer found in each component path against the id. It needs the
        /// comment list to be loaded, because iterating a null array throws.
        /// </summary>
        public bool HasCommentsForInstance(int instanceId)
        {
            foreach (var placedComment in _sessionComments)
            {
                if (placedComment.ComponentInstanceId.ExtractFirstInt() == instanceId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Temporarily shows the original materials without forgetting them; ShowHighlight swaps
        /// the highlight material back on the same renderers.
        /// </summary>
        protected void HideHighlight()
        {
            if (_highlightedComponent.HasValue)
            {
                foreach (var renderer in _originalMaterials.Keys)
                {
                    renderer.material = _originalMaterials[renderer];
                }
            }
        }

        protected void ShowHighlight()
        {
            if (_highlightedComponent.HasValue)
            {
                foreach (var renderer in _originalMaterials.Keys)
                {
                    renderer.material = _highlight;
                }
            }
        }

        protected void ReviewScreenshot()
        {
            _commentsVM.ReviewScreenshot(_screenshot);
        }

        /// <summary>
        /// Waits for the fetch, for the application to finish loading and, if a production layout
        /// exists, for its layout to finish loading. A failed fetch only logs and changes nothing.
        /// An empty list destroys every placed object. A non-empty list regroups comments by node,
        /// then reconciles and creates the placed objects. The ready flag is set in every case.
        /// </summary>
        private IEnumerator GetCommentsForModel()
        {
            var task = ProcessCommentsForModelAsync();
            yield return new WaitUntil(() => task.IsCompleted);
            yield return new WaitUntil(() => ApplicationManager.Instance.IsEverythingLoaded);

            if (ProductionLayoutManager.Instance != null)
                yield return new WaitUntil(() => ProductionLayoutManager.Instance.HasLayoutLoaded && !ProductionLayoutManager.Instance.IsLoading);

            // Check for errors doing WebClient calls
            if (!string.IsNullOrEmpty(_lastError))
            {
                Debug.LogWarning("Failed to obtain comments: " + _lastError);
            }
            else
            {
                if (_sessionComments is { Length: > 0 })
                {
                    // Only cleared when there are comments, so an empty result leaves the previous
                    // grouping in place.
                    _comments.Clear();

                    // Remove any "unused" placedComments.
                    foreach (var placedComment in _placedComments)
                    {
                        bool used = false;
                        foreach (var sessionComment in _sessionComments)
                        {
                            if (placedComment.Key == sessionComment.Id)
                            {
                                used = true;
                                placedComment.Value.UpdateCommentDetails(sessionComment);
                                break;
                            }
                        }

                        // The destroyed object's key stays in the dictionary. Its value then
                        // compares equal to null, which later lets the creation loop build and
                        // store a replacement for it.
                        if (!used && placedComment.Value != null)
                        {
                            Destroy(placedComment.Value.gameObject);
                        }
                    }

                    foreach (var sessionComment in _sessionComments)
                    {
                        var componentInstanceId = sessionComment.ComponentInstanceId;
                        // Attached and sticky comments end with the hit child's name plus ':',
                        // which is stripped to find the component node. "Root:Body:Bolt:" is
                        // looked up as "Root:Body:".
                        if (sessionComment.PlacementType == COMMENT_ATTACHED_TO_PART ||
                            sessionComment.PlacementType == COMMENT_STICKY_NOTE)
                        {
                            // Comments that are added to the ground directly have ':' as ID. If we directly reduce that, it would be a wrong. We need to mention the full string.
                            componentInstanceId = RemoveLastComponentFromPath(sessionComment.ComponentInstanceId);
                        }

                        MeshNodeViewModel vm = null;
                        
                        // An empty path means the comment belongs to the model as a whole, so it
                        // is grouped under the root node.
                        if (string.IsNullOrEmpty(componentInstanceId))
                        {
                            vm = AssemblyManager.Instance.RootNode;
                            if (vm == null)
                            {
                                Debug.LogError("[Comments] the root model is missing!");
                            }
                        }
                        else if (_instances.ContainsKey(componentInstanceId))
                        {
                            vm = _instances[componentInstanceId];
                        }
                        else
                        {
                            // If the component is not found in the cached list of instances then
                            // try to find it in external components.
                            vm = ApplicationManager.Instance.GetExternalComponent(componentInstanceId);

                            // Make sure that we are dealing with the correct component instance
                            if (vm == null && sessionComment.PlacementType != COMMENT_ATTACHED_TO_PART)
                            {
                                // Reset the ComponentInstanceId to an empty value to ensure 
                                // that the comment will eventually be placed at an empty location
                                // in the current session.
                                sessionComment.ComponentInstanceId = string.Empty;
                            }
                        }

                        if (vm != null)
                        {
                            // Add comment info to the correct component in the assembly
                            var holder = new NodeDefinition { node = vm, InstanceName = vm.InstanceName };
                            // Comments that share a node are collected in one list under one key,
                            // and ComponentGazeEnter and ShowCommentsForHighlightedComponent read
                            // that list.
                            if (!_comments.ContainsKey(holder))
                                _comments.Add(holder, new List<SessionComment>());
                            _comments[holder].Add(sessionComment);
                        }
                        else
                        {
                            // This likely means that the comment is ill-placed in the world. Look to check why so we can properly diagnose the bug.
                            Debug.LogWarning($"Comment [{sessionComment.Type}] Placement={sessionComment.PlacementType} ID={componentInstanceId}, No component found!");
                        }

                        if (sessionComment.PlacementType == COMMENT_ATTACHED_TO_PART ||
                            sessionComment.PlacementType == COMMENT_STICKY_NOTE)
                        {
                            // This is a comment that was attached to the model or is a Sticky Note.
                            // We need to create the placed comment locally for reviewing within the current session.
                            if (_placedComments.ContainsKey(sessionComment.Id) &&
                                _placedComments[sessionComment.Id] != null)
                                continue;

                            // Without a node there is nothing to attach to, so no object is
                            // created, although the comment can still appear in ShowAllComments.
                            if (vm == null)
                                continue;

                            BasePlacedComment placedComment;
                            if (sessionComment.PlacementType == COMMENT_ATTACHED_TO_PART)
                            {
                                placedComment = Instantiate(_commentAttachmentPrefab, _placedCommentsContainer);
                            }
                            else
                            {
                                placedComment = Instantiate(_stickyNoteCommentPrefab, _placedCommentsContainer);
                                ((StickyNoteComment)placedComment).SetCommentText(sessionComment.Text, true);    
                            }

                            placedComment.SetLinkedComment(sessionComment, ExtractLastName(vm.InstanceName));

                            var componentInstance = sessionComment.ComponentInstanceId;
                            //split name and parent model name from the componentInstance
                            var componentName = ExtractLastName(componentInstance);
                            // Splits the full path at the last name. "Root:Body:Bolt:" gives
                            // "Bolt" and the parent "Root:Body:". An empty path gives an empty
                            // parent, and GetParentByString then returns this manager's own
                            // GameObject.
                            var parentModelName = componentInstance.Substring(0, componentInstance.IndexOf(componentName));
                            //use name instance to get parent Model gameobject
                            var parentTransform = GetParentByString(parentModelName, this.gameObject).transform;
                            //retrieve the exact component with the extracted name from its parent Model gameobject
                            var targetTransform =
                                parentTransform.FindTransformInDescendants(componentName);
                            var modelScale = parentTransform.GetModelScale();
                            
                            // Attaches to the named descendant when it exists, otherwise to the
                            // resolved node itself.
                            if (targetTransform != null)
                            {
                                placedComment.SetAttachmentPointParent(targetTransform);
                            }
                            else
                            {
                                placedComment.SetAttachmentPointParent(vm.transform);
                            }

                            // Stored positions are divided by the model scale when placed, and
                            // multiplied back here. A stored x of 10 with scale 0.001 becomes a
                            // local x of 0.01.
                            placedComment.SetAttachmentPointLocalPosition(sessionComment.ModelPosition.ToVector3() * modelScale);

                            // A bare ":" is treated as no stored offset.
                            if (!string.IsNullOrEmpty(sessionComment.DisplayOffset) && sessionComment.DisplayOffset != ":")
                            {
                                placedComment.SetAttachmentDisplayOffsetPosition(sessionComment.DisplayOffset.ToVector3());
                            }

                            //Sets the transform and rotation of existing comments
                            placedComment.SetInitialValues(sessionComment);

                            if (!_placedComments.ContainsKey(sessionComment.Id))
                            {
                                _placedComments.Add(sessionComment.Id, placedComment);
                            }
                            else
                            {
                                _placedComments[sessionComment.Id] = placedComment;
                            }
                            // A new object is never in the unsubmitted list, so this removal
                            // normally finds nothing.
                            _unsubmittedComments.Remove(placedComment);
                        }
                    }
                }
                else
                {
                    foreach (var placedComment in _placedComments.Values)
                    {
                        if (placedComment != null)
                            Destroy(placedComment.gameObject);
                    }
                }
            }

            // Set even after a failed fetch, so a ready flag does not mean the comment list
            // loaded.
            _isPlaybackReady = true;
        }

        /// <summary>
        /// Assigns the list and the error together from one call, scoped to the current session and
        /// CAD file. It does not regroup or place anything; only GetCommentsForModel does that.
        /// </summary>
        private async Task ProcessCommentsForModelAsync()
        {
            (_sessionComments, _lastError) = await WebClientManager.Instance.GetCommentsAsync(MultiUserGlobalData.SessionName, ApplicationManager.Instance.CurrentBaseCADFile.Id);
        }

        private string FileExtension(string commentType)
        {
            // Only the four file-based types have an extension; every other type maps to an empty
            // string.
            return commentType switch
            {
                COMMENT_IMAGE => "png",
                COMMENT_TEXT => "txt",
                COMMENT_AUDIO => "wav",
                COMMENT_VIDEO => "mp4",
                _ => string.Empty
            };
        }

        /// <summary>
        /// Builds an upload from the pose most recently captured by CaptureUserAndPointer.
        /// Positions are divided by the unit scale. With no production layout the divisor is 0.001,
        /// so a position of 0.25 is stored as 250. Rotation is stored unscaled.
        /// </summary>
        private CommentData CreateComment(string commentType)
        {
            var comment = new CommentData
            {
                type = commentType,
                fileExtension = FileExtension(commentType),
                modelId = ApplicationManager.Instance.CurrentBaseCADFile.Id,
                sessionName = MultiUserGlobalData.SessionName
            };

            var scale = ProductionLayoutManager.Instance != null ? ApplicationManager.Instance.CurrentBaseCADFile.UnitScale : DEFAULT_PLACED_COMMENTS_SCALE;

            // The attach-mode path extension is applied to only one comment and then cleared, so
            // later comments use just the component name.
            if (!string.IsNullOrEmpty(_attachedCommentComponentPathExtension))
            {
                comment.componentInstance = _componentName + _attachedCommentComponentPathExtension;
                _attachedCommentComponentPathExtension = string.Empty;
            }
            else
            {
                comment.componentInstance = _componentName;
            }

            comment.modelPosition = (_modelPosition / scale).ToFullString();
            comment.userPosition = (_userPosition / scale).ToFullString();
            comment.userRotation = _userRotation.ToFullString();
            // A null component gives NotLinked. Otherwise, attach mode on gives AttachedToPart, a
            // highlighted selection gives SelectedPart, and anything else gives NotLinked. An
            // empty component name is not null, so it still reaches the toggle checks.
            comment.PlacementType = comment.componentInstance != null 
                ? BaseCommentsPanel.Instance.PartAttachToggleOn ? COMMENT_ATTACHED_TO_PART 
                : IsHighlighted ? COMMENT_SELECTED_PART 
                : COMMENT_UNLINKED 
                : COMMENT_UNLINKED;
            if (ExperienceData.Experience != null)
            {
                comment.experienceName = ExperienceData.Experience.Name;
            }
            return comment;
        }

        /// <summary>
        /// Stores the returned id, returns to the main thread before touching the view model,
        /// notifies, and then refetches the list. Placed objects and node grouping are not rebuilt
        /// here; that needs RefreshComments.
        /// </summary>
        private async Task<string> SendCommentAsync(CommentData commentData, bool shouldOverwrite = false)
        {
            var (commentUploadedGUID, error) = await WebClientManager.Instance.UploadCommentAsync(commentData, shouldOverwrite);

            _latestCommentUploadGuid = commentUploadedGUID;

            await Awaitable.MainThreadAsync();
            _commentsVM.NotifyCommentUploadCompleted(_latestCommentUploadGuid);
            NotifySessionOfCommentsChange(_latestCommentUploadGuid, error);

            // Get an updated set
            await ProcessCommentsForModelAsync();

            return error;
        }

        /// <summary>
        /// Same sequence as SendCommentAsync. The local file is deleted after the refetch whether
        /// or not the upload reported an error.
        /// </summary>
        private async Task<string> SendCommentFileAsync(CommentData commentData, string fileName, bool shouldOverwrite = false)
        {
            var (commentUploadedGUID, error) = await WebClientManager.Instance.UploadCommentAsync(commentData, fileName, shouldOverwrite);
            _latestCommentUploadGuid = commentUploadedGUID;

            await Awaitable.MainThreadAsync();
            _commentsVM.NotifyCommentUploadCompleted(_latestCommentUploadGuid);
            NotifySessionOfCommentsChange(_latestCommentUploadGuid, error);

            // Get an updated set
            await ProcessCommentsForModelAsync();
            File.Delete(fileName);

            return error;
        }

        /// <summary>
        /// If the submitted comment went through the Web Client, then we notify the session of this change.
        /// </summary>
        private void NotifySessionOfCommentsChange(Guid commentGuid, string error, bool commentsListingChanged = true)
        {
            if (string.IsNullOrEmpty(error) && commentGuid != Guid.Empty)
            {
                MainThreadInvoker.Invoke(() =>
                {
                    BaseNetworkClientMain.Instance.LocalUserBehaviour.NotifyCommentsChangedServerRpc(BaseNetworkClientMain.Instance.LocalUserBehaviour.OwnerClientId, commentsListingChanged);
                });
            }
        }

        /// <summary>
        /// Maps the hit node to the node that is highlighted, toggles it through SetHighlight,
        /// records the result and, when this user is the active host, pushes it to the networked
        /// model. Clicking the selected part again deselects it and sends an empty selection.
        /// </summary>
        internal void ComponentSelect(MeshNodeViewModel node)
        {
            if (_isIgnoringSelections) return;

            var componentInstance = node.GetComponentInParent<ComponentInstance>();

            if (componentInstance != null)
            {
                // Nodes inside a scenery assembly are selected as they are, and get their own
                // ComponentInstance if they lack one.
                if (componentInstance.GetComponentInParent<SceneryAssembly>())
                {
                    if (!node.GetComponent<ComponentInstance>())
                    {
                        BaseComponentInstance.EnsureComponentInstance(node.gameObject, componentInstance.GetComponentInParent<SceneryAssembly>().transform);
                    }
                }
                else
                {
                    // Outside scenery, selection moves to the first view model under the component
                    // instance. GetComponentInChildren checks the instance's own GameObject first.
                    node = componentInstance.GetComponentInChildren<MeshNodeViewModel>();

                    // The new MVVM adds an extra layer to the component instance, so we need to drill down one more level
                    if (string.IsNullOrEmpty(node.InstanceName))
                    {
                        // When that view model has no instance name, the first direct child
                        // carrying a view model is used instead; if no child has one, the unnamed
                        // node is kept.
                        for (int i = 0; i < node.transform.childCount; i++)
                        {
                            if (node.transform.GetChild(i).TryGetComponent<MeshNodeViewModel>(out var childNode))
                            {
                                node = childNode;
                                break;
                            }
                        }
                    }
                }
            }

            var highlightedName = node.InstanceName;

            SetHighlight(highlightedName);

            if (!_highlightedComponent.HasValue)
            {
                _selectedComponentName = null;
            }
            else
            {
                _selectedComponentName = _highlightedComponent.Value.InstanceName;
            }

            if (BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
            {
                if (!_highlightedComponent.HasValue)
                {
                    BaseNetworkClientMain.Instance.ModelBehaviour.SelectComponent(string.Empty);
                }
                else
                {
                    BaseNetworkClientMain.Instance.ModelBehaviour
                    .SelectComponent(_highlightedComponent.Value.InstanceName);
                }
                
            }
        }

        /// <summary>
        /// Replaces any pending attachment with a new one at the pointer hit, parented to the hit
        /// transform. It sets the selection directly without swapping materials, so CreateComment
        /// later sees a component name and, with the attach toggle on, the attached-to-part
        /// placement.
        /// </summary>
        internal void ComponentAttach(MeshNodeViewModel node)
        {
            if (_isIgnoringSelections) return;

            // Set up the Attachment object
            if (_currentCommentAttachment != null)
            {
                Destroy(_currentCommentAttachment.gameObject);
            }

            var attachment = Instantiate(_commentAttachmentPrefab, _placedCommentsContainer);
            var modelHitTransform = ModelHitTransform;
            var modelHitPosition = ModelHitPosition;
            attachment.transform.position = modelHitPosition;
            attachment.SetAttachmentPointParent(modelHitTransform);

            var componentInstance = node.InstanceName;
            // Recorded here and appended once by CreateComment, which turns the component path
            // into one that ends with the hit child, for example "Root:Body:" becomes
            // "Root:Body:Bolt:".
            _attachedCommentComponentPathExtension = modelHitTransform.name + ":";

            // Check cached list of instances first
            if (_instances.ContainsKey(componentInstance))
                _highlightedComponent = new NodeDefinition { node = _instances[componentInstance], InstanceName = _instances[componentInstance].InstanceName };
            else
                _highlightedComponent = new NodeDefinition { node = node, InstanceName = node.InstanceName };

            _currentCommentAttachment = attachment;
            attachment.SetOverlayMessage("Comment will be placed here");
        }

        /// <summary>
        /// Refuses with failure audio while selections are ignored or placed comments are hidden.
        /// Otherwise it creates a sticky note with input focus, records its placement and clears
        /// the menu toggles.
        /// </summary>
        private void PlaceStickyNoteOnComponent(MeshNodeViewModel node)
        {
            if (_isIgnoringSelections || PlacedCommentsVisibilitySetting == PlacedCommentsVisibility.NotVisible)
            {
                // Do nothing because placed comments are NOT being shown.
                AudioFeedbackManager.Instance.Fail();
                return;
            }

            var commentInstance = Instantiate(_stickyNoteCommentPrefab, _placedCommentsContainer);
            commentInstance.SetInputFieldFocused();
            SetUpPlacedComment(node, commentInstance);

            // Clear all toggles
            BaseCommentsPanel.Instance.ClearMenuToggles();
        }

        /// <summary>
        /// Needs AssemblyManager.Root, because the user pose is taken relative to it. The model
        /// position is divided by the hit transform's model scale, which GetCommentsForModel
        /// multiplies back when the comment is rebuilt. The user position is scaled by 1000.
        /// </summary>
        private void SetUpPlacedComment(MeshNodeViewModel node, BasePlacedComment placedComment)
        {
            var modelHitTransform = ModelHitTransform;
            var modelHitPosition = ModelHitPosition;
            var assemblyRootTransform = AssemblyManager.Instance.Root.transform;

            placedComment.transform.position = modelHitPosition;
            placedComment.SetAttachmentPointParent(modelHitTransform);

            placedComment.ModelPosition = placedComment.GetAttachmentPointLocalPosition() / modelHitTransform.GetModelScale();
            placedComment.UserPosition = assemblyRootTransform.InverseTransformPoint(_cam.position) * 1000;
            placedComment.UserRotation = (Quaternion.Inverse(assemblyRootTransform.rotation) * _cam.rotation).eulerAngles;
            placedComment.DisplayOffset = placedComment.DraggableAnnotationHandler.Offset;

            var componentInstance = node.InstanceName;
            placedComment.ComponentPathExtension = modelHitTransform.name + ":";
            // The cached instance name is used when the node is known; otherwise the raw name is
            // used.
            placedComment.ComponentName = _instances.ContainsKey(componentInstance) ? _instances[componentInstance].InstanceName : componentInstance;
            placedComment.ComponentInstance = placedComment.ComponentName + placedComment.ComponentPathExtension;
        }

        /// <summary>
        /// Shows the indicator only in play mode and only for a node with grouped comments. The key
        /// lookup needs this exact node object as well as its name.
        /// </summary>
        protected void ComponentGazeEnter(MeshNodeViewModel node)
        {
            var holder = new NodeDefinition { node = node, InstanceName = node.InstanceName };
            if (_commentsVM.IsPlayMode && _comments.ContainsKey(holder))
            {
                commentIndicator.Show();
            }
        }

        private void ComponentGazeExit()
        {
            commentIndicator.Hide();
        }

        /// <summary>
        /// Enabling routes mesh node selections to ComponentSelect. Disabling does nothing once
        /// destruction has begun. Otherwise it unbinds and, if a part is highlighted and no
        /// recording is running, clears that highlight and, for the host, the shared selection.
        /// </summary>
        protected virtual void UpdatePartSelectMode(bool isEnabled)
        {
            if (isEnabled)
            {
                // Bind for mesh node select and gaze exit
                ApplicationManager.Instance.OnSelectMeshNode = ComponentSelect;
                ApplicationManager.Instance.OnGazeExitMeshNode = ComponentGazeExit;

                return;
            }

            if (_isDestroyed)
            {
                // The commenting manager has already started destroying itself so we don't need to unbind the events as we've nullified the dictionary and the references.
                return;
            }

            NullifyMeshNodeActions();

            if (_highlightedComponent.HasValue)
            {
                // Clean the highlight if the commenting session has ended.
                if (_commentsVM.IsRecording == false) // only applies to OUTSIDE recording, so no need to check current user's ownership
                {
                    // Passing the current component makes ToggleHighlight remove the highlight
                    // rather than switch it.
                    ToggleHighlight(_highlightedComponent.Value);
                    if (BaseNetworkClientMain.Instance.LocalUserBehaviour.IsActiveHost)
                    {
                        BaseNetworkClientMain.Instance.ModelBehaviour.SelectComponent(string.Empty);
                    }

                    _selectedComponentName = string.Empty;
                }
            }
        }

        /// <summary>
        /// Enabling routes selections to ComponentAttach. Disabling destroys an attachment that was
        /// never submitted and resets the submitted flag for the next attach session.
        /// </summary>
        protected virtual void UpdatePartAttachMode(bool isEnabled)
        {
            if (isEnabled)
            {
                // Bind for mesh node attach and gaze exit
                ApplicationManager.Instance.OnSelectMeshNode = ComponentAttach;
                ApplicationManager.Instance.OnGazeExitMeshNode = ComponentGazeExit;

                return;
            }

            if (_currentCommentAttachment != null && _isAttachedCommentSubmitted == false)
            {
                Destroy(_currentCommentAttachment.gameObject);
            }

            _isAttachedCommentSubmitted = false;
            NullifyMeshNodeActions();
        }

        /// <summary>
        /// Enabling routes selections to sticky-note placement; disabling only unbinds.
        /// </summary>
        protected virtual void UpdateStickyNoteMode(bool isEnabled)
        {
            if (isEnabled)
            {
                // Bind for mesh node select and gaze exit
                ApplicationManager.Instance.OnSelectMeshNode = PlaceStickyNoteOnComponent;
                ApplicationManager.Instance.OnGazeExitMeshNode = ComponentGazeExit;

                return;
            }

            NullifyMeshNodeActions();
        }

        /// <summary>
        /// Clears the select and gaze callbacks. The attach and sticky-note callbacks are only
        /// cleared in OnDestroy.
        /// </summary>
        protected virtual void NullifyMeshNodeActions()
        {
            ApplicationManager.Instance.OnSelectMeshNode = null;
            ApplicationManager.Instance.OnGazeEnterMeshNode = null;
            ApplicationManager.Instance.OnGazeExitMeshNode = null;
        }

        /// <summary>
        /// A non-empty path is resolved through the multi-user component manager; an empty path
        /// returns the fallback object.
        /// </summary>
        private GameObject GetParentByString(string parentValue, GameObject fallbackParent)
        {
            return !string.IsNullOrEmpty(parentValue)
                ? MultiUserManager.Instance.GetComponentManager.GetInstanceObject(parentValue)
                : fallbackParent;
        }

        /// <summary>
        /// Key type for the per-node comment groups, compared by both fields under default struct
        /// equality.
        /// </summary>
        public struct NodeDefinition
        {
            public string InstanceName;
            public MeshNodeViewModel node;
        }
    }
}
