/*
 * Base behaviour for a comment placed in the scene. It registers with the shared comments manager,
 * links to a server-side session comment, and turns its canvas, attachment node and
 * attached-comment container on or off from the manager's visibility settings. Initialise does its
 * work once, on whichever of Start or SetLinkedComment runs first, and subscribes to the draggable
 * handler and to presenter changes; OnDestroy removes those subscriptions and unregisters from the
 * manager. Dragging the annotation shows accept and reject buttons: accepting stores the handler's
 * offset in DisplayOffset, and rejecting moves the handler back to it. Deletion goes through the
 * web client, then refreshes the listing and notifies other users before destroying the object.
 */
using System;

using TMPro;

using UnityEngine;
using UnityEngine.UI;


using XR.External;
using XR.General;
using XR.MultiUserClient;
using XR.UI;
using XR.Utility;

namespace XR.Comments
{
    public abstract class BasePlacedComment : MonoBehaviour
    {
        [Header("Base Placed Comment")]
        [SerializeField] private DraggableAnnotationHandler _draggableAnnotationHandler;
        [SerializeField] protected GameObject _acceptAndRejectButtonContainer;
        [SerializeField] protected BaseTSButton _acceptButton;
        [SerializeField] private Transform _attachmentNode;
        [SerializeField] protected Canvas _canvas;
        [SerializeField] private Transform _attachedCommentContainer;
        [SerializeField] private PlacedCommentPopUpHandler _popUpHandler;
        [SerializeField] protected ProgressPanelViewModel _progressPanel;
        [SerializeField] private ErrorPanelViewModel _errorPanel;

        /// <summary>
        /// These are nullable so that a value missing from the session comment stays null instead
        /// of becoming the origin; SetInitialValues only overwrites one when its source string is
        /// non-empty.
        /// </summary>
        [HideInInspector] public Vector3? UserPosition;
        [HideInInspector] public Vector3? UserRotation;
        [HideInInspector] public Vector3? ModelPosition;
        [HideInInspector] public Vector3? ModelRotation;
        /// <summary>
        /// This is the last accepted display offset. Wherever it is compared with or restored to
        /// the handler's offset, null counts as Vector3.zero.
        /// </summary>
        [HideInInspector] public Vector3? DisplayOffset;

        [HideInInspector] public string ComponentName;
        [HideInInspector] public string ComponentPathExtension;
        [HideInInspector] public string ComponentInstance;

        protected SessionComment _linkedComment;

        /// <summary>
        /// Guards Initialise so that subscriptions and manager registration happen only once, even
        /// though Start and SetLinkedComment both call it.
        /// </summary>
        protected bool _hasInitialised = false;
        private PlacedCommentsVisibility _currentVisibilitySetting;
        public PlacedCommentsVisibility CurrentVisibilitySetting => _currentVisibilitySetting;
        public DraggableAnnotationHandler DraggableAnnotationHandler => _draggableAnnotationHandler;

        protected bool IsCurrentlyHost => _isCurrentlyHost;

        public string LinkedCommentAuthorEmail => _linkedComment.AuthorEmail;
        public SessionComment LinkedComment => _linkedComment;

        private BaseCommentsManager _baseCommentsManager;

        /// <summary>
        /// Initialise sets this from the network client, and PresenterChanged keeps it current.
        /// </summary>
        private bool _isCurrentlyHost = false;

        public abstract void UpdateCommentText(string text);

        protected virtual void Initialise()
        {
            if (!_hasInitialised)
            {
                _baseCommentsManager = BaseCommentsManager.Instance;

                // The manager's scale is applied equally to all three axes of the canvas.
                SetCanvasScale(_baseCommentsManager.PlacedCommentsScale);

                _draggableAnnotationHandler.DraggableAnnotationUpdated += UpdatePopUpHandlerPosition;
                // This is an assignment rather than +=, so it replaces any callback already set on
                // the handler.
                _draggableAnnotationHandler.OnAnnotationRepositioned = OnAnnotationRepositioned;
                _currentVisibilitySetting = _baseCommentsManager.PlacedCommentsVisibilitySetting;

                // Comments already in the manager's placed dictionary are known to the server.
                // Anything else is tracked as unsubmitted until OnDestroy removes it.
                if (!_baseCommentsManager.PlacedComments.ContainsValue(this))
                {
                    _baseCommentsManager.AddUnsubmittedComment(this);
                }

                // Attachments and sticky notes each have their own show or hide toggle in the
                // manager.
                if (this is CommentAttachment)
                {
                    SetCommentVisibility(_currentVisibilitySetting, _baseCommentsManager.ShowAttachedCommentsSetting);
                }
                else
                {
                    SetCommentVisibility(_currentVisibilitySetting, _baseCommentsManager.ShowStickyNoteCommentsSetting);
                }

                // SetCanvasActive still keeps the canvas hidden unless the visibility setting is
                // FullyVisible.
                SetCanvasActive(true);

                _isCurrentlyHost = BaseNetworkClientMain.Instance.IsPresenter;

                BaseNetworkClientMain.Instance.OnPresenterStateChange += PresenterChanged;

                _hasInitialised = true;
            }
        }

        /// <summary>
        /// Initialise runs first so the manager registration exists even if the object is then
        /// destroyed. An empty instance name means there is no component to sit on, so the object
        /// is destroyed without linking the comment.
        /// </summary>
        public virtual void SetLinkedComment(SessionComment comment, string instanceName)
        {
            Initialise();
            if (string.IsNullOrEmpty(instanceName))
            {
                // no component to attach to so if is no longer valid destroy
                Destroy(gameObject);
                return;
            }

            _linkedComment = comment;

            SetCanvasActive(true);
        }

        public void SetCanvasScale(float scale)
        {
            _canvas.gameObject.transform.localScale = Vector3.one * scale;
        }

        /// <summary>
        /// Example: SetCanvasActive(true) under VisibleOnHover leaves the canvas off. Hover display
        /// goes through DisplayCanvas instead.
        /// </summary>
        public void SetCanvasActive(bool active)
        {
            _canvas.gameObject.SetActive(active && _currentVisibilitySetting == PlacedCommentsVisibility.FullyVisible);
        }

        /// <summary>
        /// This ignores the visibility setting. The pop-up handler uses it to show and hide the
        /// canvas while the comment is hovered.
        /// </summary>
        public void DisplayCanvas(bool enabled)
        {
            _canvas.gameObject.SetActive(enabled);
            _attachedCommentContainer.gameObject.SetActive(enabled);
        }

        public void SetAttachmentPointParent(Transform parent)
        {
            _draggableAnnotationHandler.AnnotationLineStart.SetParent(parent);
        }

        public void SetAttachmentPointLocalPosition(Vector3 position)
        {
            _draggableAnnotationHandler.AnnotationLineStart.localPosition = position;
        }

        /// <summary>
        /// Elsewhere in this class MoveOffset is given a difference (target minus the handler's
        /// current Offset), not an absolute offset.
        /// </summary>
        public void SetAttachmentDisplayOffsetPosition(Vector3 offset)
        {
            _draggableAnnotationHandler.MoveOffset(offset, false);
        }

        /// <summary>
        /// Each position is parsed from its stored string. An empty string keeps the existing
        /// value, so a partial update does not lose earlier positions. ComponentPathExtension is
        /// overwritten every time, even when the incoming id is null or empty.
        /// </summary>
        public void SetInitialValues(SessionComment sessionComment)
        {
            if (!string.IsNullOrEmpty(sessionComment.UserPosition))
            {
                UserPosition = sessionComment.UserPosition.ToVector3();
            }

            if (!string.IsNullOrEmpty(sessionComment.UserRotation))
            {
                UserRotation = sessionComment.UserRotation.ToVector3();
            }

            if (!string.IsNullOrEmpty(sessionComment.ModelPosition))
            {
                ModelPosition = sessionComment.ModelPosition.ToVector3();
            }

            if (!string.IsNullOrEmpty(sessionComment.DisplayOffset))
            {
                DisplayOffset = sessionComment.DisplayOffset.ToVector3();
            }

            ComponentPathExtension = sessionComment.ComponentInstanceId;
        }

        public Vector3 GetAttachmentPointPosition()
        {
            return _draggableAnnotationHandler.AnnotationLineStart.position;
        }

        public Vector3 GetAttachmentPointLocalPosition()
        {
            return _draggableAnnotationHandler.AnnotationLineStart.localPosition;
        }

        /// <summary>
        /// When the comment type is hidden, the whole object is deactivated and the stored setting
        /// is left unchanged, so it still applies once the type is shown again.
        /// </summary>
        public void SetCommentVisibility(PlacedCommentsVisibility visibilitySetting, bool commentTypeCurrentlyShowing)
        {
            if (!commentTypeCurrentlyShowing)
            {
                SetAttachmentNodeActive(false);
                return;
            }

            // set visibility and do any initial setting
            _currentVisibilitySetting = visibilitySetting;

            switch (_currentVisibilitySetting)
            {
                case PlacedCommentsVisibility.FullyVisible:
                    SetAttachmentNodeActive(true);
                    _attachedCommentContainer.gameObject.SetActive(true);

                    _canvas.gameObject.SetActive(true);

                    return;
                // The canvas is left as it is here; the pop-up handler turns it on while the
                // comment is hovered.
                case PlacedCommentsVisibility.VisibleOnHover:
                    SetAttachmentNodeActive(true);
                    _attachedCommentContainer.gameObject.SetActive(false);
                    return;
                case PlacedCommentsVisibility.NotVisible:
                    SetAttachmentNodeActive(false);
                    return;
                default:
                    Debug.LogWarning("PlacedCommentVisibility Setting: " + visibilitySetting.ToString() + " not currently handled in SetCommentVisibility.");
                    return;
            }
        }

        /// <summary>
        /// This also deactivates the whole GameObject, so LateUpdate stops running and coroutines
        /// on the object stop while it is hidden.
        /// </summary>
        private void SetAttachmentNodeActive(bool active)
        {
            _attachmentNode.gameObject.SetActive(active);

            gameObject.SetActive(active);
        }

        /// <summary>
        /// Keeps the pop-up handler on the line start so hover detection follows the attachment
        /// point, then has the handler re-place the text canvas.
        /// </summary>
        private void UpdatePopUpHandlerPosition()
        {
            _popUpHandler.transform.position = _draggableAnnotationHandler.AnnotationLineStart.position;
            _draggableAnnotationHandler.RepositionTextCanvas();
        }

        protected virtual void PresenterChanged(bool isNowHost)
        {
            _isCurrentlyHost = isNowHost;
        }

        /// <summary>
        /// On a non-empty error string the comment stays in place and the error panel shows the
        /// message. On success the listing is refreshed, other clients are told through a server
        /// RPC, and the object is destroyed.
        /// </summary>
        protected async void DeleteLinkedCommentAsync()
        {
            if (_linkedComment == null)
            {
                Debug.LogError("DeleteLinkedComment requested, but _linkedComment is null, returning");
                return;
            }

            string error = await WebClientManager.Instance.DeleteCommentAsync(_linkedComment.Id);

            // The Unity calls below must run on the main thread, and the web call may resume on
            // another one.
            await Awaitable.MainThreadAsync();

            if (!string.IsNullOrEmpty(error))
            {
                ShowError("Delete Error", error);
                return;
            }
            else
            {
                BaseCommentsPanel.Instance.RefreshCommentsListing();
                BaseNetworkClientMain.Instance.LocalUserBehaviour.NotifyCommentsChangedServerRpc(BaseNetworkClientMain.Instance.LocalUserBehaviour.OwnerClientId, true);

                Destroy(gameObject);
            }
        }

        public void ShowError(string title, string message)
        {
            if (_errorPanel != null)
            {
                _errorPanel.ShowError(title, message);
            }
            else
            {
                Debug.LogError("No linked Error Panel");
            }
        }

        public void OnDeleteButtonPressed()
        {
            DeleteLinkedCommentAsync();
        }

        /// <summary>
        /// If the stored DisplayOffset differs from the handler's current offset, the local user
        /// has dragged without accepting yet. In that case the incoming values are stored but the
        /// handle is not moved. Example: DisplayOffset (0,0,0), handler Offset (0,0,0) and incoming
        /// (1,0,0) is not a local change, so (1,0,0) minus (0,0,0) is passed to MoveOffset.
        /// </summary>
        public virtual void UpdateCommentDetails(SessionComment sessionComment)
        {
            // This must be computed before SetInitialValues replaces DisplayOffset.
            bool isLocallyOwnedChange = (DisplayOffset ?? Vector3.zero) != _draggableAnnotationHandler.Offset;

            SetInitialValues(sessionComment);

            // if the update is not from the current user, the comment is updated from the update
            if (!isLocallyOwnedChange)
            {
                Vector3 updateOffset = DisplayOffset ?? Vector3.zero;
                updateOffset -= _draggableAnnotationHandler.Offset;
                _draggableAnnotationHandler.MoveOffset(updateOffset, false);
            }
        }

        /// <summary>
        /// This only records the offset locally; UpdateCommentDisplayOffset is what sends it to the
        /// server.
        /// </summary>
        public void OnAcceptDraggableRepositionButtonPressed()
        {
            DisplayOffset = _draggableAnnotationHandler.Offset;
            _acceptAndRejectButtonContainer.SetActive(false);
        }

        /// <summary>
        /// Example: accepted DisplayOffset (0,1,0) and dragged Offset (2,1,0) give (-2,0,0), which
        /// is passed to MoveOffset to bring the handle back.
        /// </summary>
        public void OnRejectDraggableRepositionButtonPressed()
        {
            Vector3 rejectOffset = DisplayOffset ?? Vector3.zero;
            rejectOffset -= _draggableAnnotationHandler.Offset;
            _draggableAnnotationHandler.MoveOffset(rejectOffset, false);
            _acceptAndRejectButtonContainer.SetActive(false);
        }

        /// <summary>
        /// Requires a linked comment and a DisplayOffset that has a value, for example one just set
        /// by accepting a reposition.
        /// </summary>
        public void UpdateCommentDisplayOffset()
        {
            BaseCommentsManager.Instance.CommentsViewModel.UpdateCommentDisplayOffset(_linkedComment.Id, DisplayOffset.Value);
        }

        /// <summary>
        /// The buttons are activated only on the first reposition event; further events while they
        /// are showing change nothing.
        /// </summary>
        protected virtual void OnAnnotationRepositioned()
        {
            if (!_acceptAndRejectButtonContainer.activeSelf)
            {
                _acceptAndRejectButtonContainer.SetActive(true);
                _acceptButton.interactable = true;
            }
        }

        // update the position of the attached popup handler (which in turn will update the comment's position) if not attached to the object - StickyNote movement.
        private void LateUpdate()
        {
            // While the handler object is inactive, this runs every frame, so the attachment node
            // and pop-up follow the line start continuously.
            if (!_draggableAnnotationHandler.gameObject.activeInHierarchy)
            {
                _draggableAnnotationHandler.UpdateAttachmentNodePosition();
                UpdatePopUpHandlerPosition();
            }
        }

        private void Start()
        {
            Initialise();
        }

        /// <summary>
        /// Unsubscribes from the handler and the network client, then unregisters from the manager,
        /// but only if a manager instance still exists.
        /// </summary>
        protected virtual void OnDestroy()
        {
            _draggableAnnotationHandler.DraggableAnnotationUpdated -= UpdatePopUpHandlerPosition;
            BaseNetworkClientMain.Instance.OnPresenterStateChange -= PresenterChanged;

            if (BaseCommentsManager.Instance != null)
            {
                BaseCommentsManager.Instance.RemoveUnsubmittedComment(this);

                if (_linkedComment != null)
                {
                    BaseCommentsManager.Instance.RemovePlacedComment(_linkedComment.Id);
                }
            }

            // SetAttachmentPointParent can move the line start under another parent, in which case
            // it would not be destroyed along with this object.
            if (_draggableAnnotationHandler.AnnotationLineStart != null)
            {
                Destroy(_draggableAnnotationHandler.AnnotationLineStart.gameObject);
            }
            
            if (gameObject != null)
            {
                Destroy(gameObject);
            }
        }
    }
}
