/*
 * Lets a user attach text, picture and video comments to the current guide step and reads stored
 * picture comments back. Text and picture comments go straight to the guide's data manager under
 * the step id reported by StepTracker. Each successful save sets a session flag that the quit
 * panel reads to decide whether to save before exit. Pictures come from a screenshot coroutine
 * that hands the texture to the comments panel for review, and video is tracked frame by frame
 * with a progress fraction. Start must have run before any save, delete or load, because the data
 * manager is reached through the GuidesManager cached there.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using Tallafen.Guides.UI;
using UnityEngine;
using Microphone = UnityEngine.Microphone;
using Application = UnityEngine.Application;
using XR.MediaCapture;

namespace Tallafen.Guides.Comments
{
    public abstract class GuidesCommentsManager : MonoBehaviour
    {
        [SerializeField] protected GuidesCommentsPanel _commentsPanel;
        [SerializeField] private VideoRecorder videoRecorder;

        private GuidesManager _guidesManager;
        private Texture2D _screenshot;

        private bool _commentsAddedThisSession;

        private string _dataFile;

        /// <summary>
        /// Set in Awake with no check, so the last manager to wake becomes the instance.
        /// </summary>
        public static GuidesCommentsManager Instance { get; private set; }
        public bool CommentsAddedThisSession => _commentsAddedThisSession;
        public bool IsRecording { get; private set; }
        public double Progress { get; private set; }

        /// <summary>
        /// Read on every use through the GuidesManager cached in Start, so a call before Start
        /// dereferences null.
        /// </summary>
        private GuideDataManager _dataManager => _guidesManager.DataManager;

        /// <summary>
        /// Comments are filed under whichever step StepTracker reports at the moment of saving.
        /// </summary>
        private Guid _currentStep => StepTracker.Instance.CurrentStep;

        protected GuideCommentType _commentType => _commentsPanel.CommentType;

        protected abstract IEnumerator WaitForMouse();

        #region Life Cycle
        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            _guidesManager = GuidesManager.Instance;
            _commentsAddedThisSession = false;
        }
        #endregion

        #region Events
        public void PrepareToRecordComment()
        {
            StartCoroutine(WaitForMouse());
        }
        #endregion

        #region Internal Functions

        #region Saving Comments

        public Task<bool> SaveTextComment(string text)
        {
            // Save new comment
            _dataManager.AddComment(_currentStep, GuideCommentType.Text, text, null);
            _commentsAddedThisSession = true;
            return Task.FromResult(true);
        }

        /// <summary>
        /// A null picture returns false and stores nothing; otherwise the texture is stored as PNG
        /// bytes and the result is true.
        /// </summary>
        public Task<bool> SavePictureComment(string text, Texture2D picture)
        {
            if (picture == null)
                return Task.FromResult(false);

            // Save new comment
            _dataManager.AddComment(_currentStep, GuideCommentType.Picture, text, picture.EncodeToPNG());
            _commentsAddedThisSession = true;
            return Task.FromResult(true);
        }

        public void DiscardComment()
        {
            _screenshot = null;
            _dataFile = "";
        }
        #endregion

        #region Deleting/Restoring Comments

        public Texture2D GetTextureFromComment(Guid commentId)
        {
            // Non-picture comments yield null. The 32x32 size is only a starting size, because
            // LoadImage replaces it with the decoded image's dimensions.
            if (_dataManager.GetCommentType(commentId) == GuideCommentType.Picture)
            {
                Texture2D commentPicture = new Texture2D(32, 32);
                commentPicture.LoadImage(_dataManager.GetCommentPicture(commentId));
                return commentPicture;
            }

            return null;
        }

        public void DeleteComment(Guid commentId)
        {
            _dataManager.DeleteComment(commentId);
        }
        #endregion

        #region Picture

        protected IEnumerator TakePhoto()
        {
            // The capture must be taken after rendering has finished, so this waits for the end of
            // the frame.
            yield return new WaitForEndOfFrame();
            // Encode into original texture to create screenshot
            _screenshot = ScreenCapture.CaptureScreenshotAsTexture();

            yield return null;

            _screenshot.Apply();
            
            yield return null;

            // The capture is encoded to PNG, destroyed, and reloaded into a new texture that is
            // handed to the panel for review.
            byte[] screenshotBytes = _screenshot.EncodeToPNG();
            Destroy(_screenshot);

            _screenshot = new Texture2D(32, 32);
            _screenshot.LoadImage(screenshotBytes);
            _commentsPanel.ReviewNewPictureComment(_screenshot);
        }

        #endregion

        #region Video
        private IEnumerator RecordVideo()
        {
            try
            {
                IsRecording = true;
                Progress = 0f;
                videoRecorder.StartRecording();
                yield return null;

                double start = Time.time;
                double max = videoRecorder.MaxTime;

                // Progress is elapsed seconds over the recorder's MaxTime: with a MaxTime of 30,
                // 15 s in gives 0.5. The loop ends when the recorder stops on its own or when
                // Progress reaches 1.
                while (videoRecorder.IsRecording && Progress < 1f)
                {
                    Progress = (Time.time - start) / max;
                    yield return null;
                }

                if (videoRecorder.IsRecording)
                    videoRecorder.StopRecording();

                Progress = 1f;

                // Wait for recorder to stop and flush
                float timeout = Time.time + 5f;
                while (!videoRecorder.HasStopped && Time.time < timeout)
                    yield return null;

                // Only accept file if recording had stopped and file exists
                if (videoRecorder.HasStopped && File.Exists(videoRecorder.FileName) && new FileInfo(videoRecorder.FileName).Length > 0)
                    SetDataFile(videoRecorder.FileName);
            }
            finally
            {
                // Runs when the loop finishes or throws, so IsRecording does not stay true after a
                // failure.
                IsRecording = false;
            }
        }

        private void StartRecording()
        {
            Debug.LogError("Started recording!");
            _commentsPanel.ReviewNewVideoComment();
        }

        public void SetDataFile(string fileName)
        {
            _dataFile = fileName;
        }

        #endregion

        #endregion
    }
}
