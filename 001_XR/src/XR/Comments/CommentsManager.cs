/*
 * Adapts the shared comments manager to a gaze-driven headset setup. Model hit data comes from the
 * gaze pointer ray, and the default model and user poses come from the camera, converted into XR
 * space. Turning on part-select, part-attach or sticky-note mode points the application's
 * gaze-enter callback at this manager, so gazing at a mesh node reaches ComponentGazeEnter.
 * Clearing data removes the audio and video capture managers, and destruction also tears down the
 * view model and the comments panel.
 */
using Solrelia.OpenXR;
using UnityEngine;
using XR.Assembly;
using XR.External;
using XR.General;
using XR.Utility;

namespace XR.Comments
{
    public class CommentsManager : BaseCommentsManager
    {
        // Public Methods
        public override void ClearData()
        {
            base.ClearData();
            
            // ClearData destroys each capture manager's whole GameObject, reached through the
            // singleton Instance.
            if (Instance.CurrentVideoCaptureManager != null)
            {
                Destroy(Instance.CurrentVideoCaptureManager.gameObject);
            }
            
            if (Instance.CurrentAudioCaptureManager != null)
            {
                Destroy(Instance.CurrentAudioCaptureManager.gameObject);
            }
        }

        public override void InitialiseComments()
        {
            // Base setup runs first so _commentsVM exists before the panel is initialised with it;
            // the panel then starts hidden.
            base.InitialiseComments();

            _commentsPanel.Initialise(_commentsVM);
            
            _commentsPanel.SetPanelIsShowing(false);
        }

        public void DisplayRecordingErrorPanel()
        {
            _commentsPanel.ErrorPanel.ShowError(
                "Recording Error", 
                "Recording Error Message",
                true);
        }
        
        public void TakeScreenshot()
        {
            // The screenshot result arrives later through OnImageRecorded, which hands it to
            // SetImageData.
            ApplicationManager.Instance.MediaCaptureManager.RecordImage(1, null).OnImageRecorded += SetImageData;
        }
        
        // Protected Overrides
        protected override Vector3 ModelHitPosition => GazeManager.Instance.PointerRay.Hit.point;
        protected override Transform ModelHitTransform => GazeManager.Instance.PointerRay.Hit.transform;
        protected override bool IsPointerOnModel => GazeManager.Instance.PointerRay.IsOnHologram;
        /// <summary>
        /// Two units ahead of the camera: a camera at (0, 1.6, 0) facing +Z gives (0, 1.6, 2)
        /// before the conversion to XR space.
        /// </summary>
        protected override Vector3 DefaultModelPosition => (_cam.position + _cam.forward * 2f).ToXRSpace();
        protected override Vector3 DefaultUserPosition => _cam.position.ToXRSpace();
        protected override Vector3 DefaultUserRotation => _cam.rotation.eulerAngles.RotationToXRSpace();
        
        // Protected Methods
        protected override void UpdatePartSelectMode(bool isEnabled)
        {
            base.UpdatePartSelectMode(isEnabled);

            // The callback is assigned, not added, so it replaces any other gaze-enter handler.
            // Disabling the mode leaves it unchanged here.
            if (isEnabled)
            {
                ApplicationManager.Instance.OnGazeEnterMeshNode = ComponentGazeEnter;
            }
        }
        
        protected override void UpdatePartAttachMode(bool isEnabled)
        {
            base.UpdatePartAttachMode(isEnabled);

            if (isEnabled)
            {
                ApplicationManager.Instance.OnGazeEnterMeshNode = ComponentGazeEnter;
            }
        }
        
        protected override void UpdateStickyNoteMode(bool isEnabled)
        {
            base.UpdateStickyNoteMode(isEnabled);

            if (isEnabled)
            {
                ApplicationManager.Instance.OnGazeEnterMeshNode = ComponentGazeEnter;
            }
        }
        
        protected override void OnDestroy()
        {
            base.OnDestroy();

            Destroy(_commentsVM.gameObject);

            // Here Destroy receives the capture manager components themselves rather than their
            // GameObjects.
            if (CurrentAudioCaptureManager != null)
            {
                Destroy(CurrentAudioCaptureManager);
            }
            if (CurrentVideoCaptureManager != null)
            {
                Destroy(CurrentVideoCaptureManager);
            }
            
            _commentsPanel.DestroyPanel();
        }
        
        // Methods
        private void ComponentGazeEnter(MeshNodeViewModel node, IGazeRay gazeRayHandler)
        {
            // Drops the gaze ray so the one-argument base handler can serve the two-argument gaze
            // callback.
            ComponentGazeEnter(node);
        }
    }
}
