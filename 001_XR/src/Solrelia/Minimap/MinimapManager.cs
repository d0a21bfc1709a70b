using Solrelia.Panels;
using UnityEngine;
using XR.Assembly;
using Solrelia.OpenXR;

namespace Solrelia.Minimap
{

    // MinimapManager

    // The entry point for the Minimap. This is the only controller 
    // that needs calling to update the Minimap to reflect changes e.
    // g. new indicators for collaborators or pinned scenery.

    public class MinimapManager : MonoBehaviour
    {
        // Static Instance
        public static MinimapManager Instance { get; private set; }

        // Camera
        [SerializeField] private Camera _minimapCamera = null;

        // Map Control Settings
        // These are serialized so they can be visualised in the editor
        [Header("Map Controls Settings")]
        [SerializeField] private float _initialOrthoSize = 20f;
        [SerializeField] private int _minOrthoSize = 5;
        [SerializeField] private int _maxOrthoSize = 80;
        [SerializeField] private float _zoomStep = 5f;
        [SerializeField] private float _panStep;
        /// <summary>
        /// Orthographic size is half the visible height in world units, so 20 shows a 40 unit tall
        /// area.
        /// </summary>
        public float CameraOrthoSize { get { return _minimapCamera.orthographicSize; } }
        public float MinimumOrthoCamSize { get { return _minOrthoSize; } }
        public float MaximumOrthoCamSize { get { return _maxOrthoSize; } }


        // Clipping Plane
        [Header("Clipping Plane")]
        [SerializeField] private GameObject _cameraClippingPlaneVisualiser = null;
        /// <summary>
        /// World height of the clip plane, kept separately because the camera's near plane is
        /// stored as a distance from the camera.
        /// </summary>
        private float _cameraClippingPlaneHeightAboveZero;
        public float CameraClippingPlaneHeightAboveZero { get { return _cameraClippingPlaneHeightAboveZero; } }


        // Tracked Elements - debug only
        [Header("Tracked Minimap Elements (Editor Debug Only)")]
        [SerializeField] private MinimapElement _playerElement;
        [SerializeField] private System.Collections.Generic.List<MinimapElement> _collaborationUserElements;
        [SerializeField] private System.Collections.Generic.List<MinimapElement> _pinElements;
        [SerializeField] private System.Collections.Generic.List<MinimapElement> _waypointElements;


        // External controllers
        private MinimapPanel _minimapPanel;
        public MinimapPanel MinimapPanel { get { return _minimapPanel; } }


        /// <summary>
        /// Only written in this class, never read.
        /// </summary>
        private Vector3 _layoutsXZBounds;
        private float _currentDefaultOrthoSize;
        private bool _updateStaticElementsRequested;


        // Prep for any MinimapTargetRenders
        public System.Action OnBeforeMinimapRender;
        public System.Action OnAfterMinimapRender;


        // This needs to run before OnEnable to setup the static reference
        private void Awake()
        {
            // The last instance to wake replaces any earlier one; nothing here guards against
            // duplicates.
            Instance = this;
            _currentDefaultOrthoSize = _initialOrthoSize;
            SetClippingPlaneVisualActiveState(false);
        }


        // Every frame, as long as a panel is linked (enables/disables the updates),
        // update all moving anchors - like the player or collaborators
        private void Update()
        {
            if (_minimapPanel != null)
            {
                // Live elements move every frame; static ones refresh only when flagged or after a
                // render.
                UpdateLiveMapElements();

                // For updates to static scenery, i.e. pins and BIM assemblies, we
                // only need to run these once they've changed or after the manager
                // has finished rendering
                if (_updateStaticElementsRequested)
                {
                    UpdateStaticMapElements();
                    _updateStaticElementsRequested = false;
                }
            }
        }


        // When a panel is commissioned, it needs to be linked - along with the panel's render texture
        public void LinkPanel(MinimapPanel panel)
        {
            _minimapPanel = panel;
            _minimapCamera.targetTexture = panel.TargetRenderTexture;
            panel.LinkMinimapCamera(_minimapCamera);
            // The size is set before the clip height because SetCameraOrthoSize also rescales the
            // clip plane visualiser.
            SetCameraOrthoSize(_initialOrthoSize);
            // Passing false makes the panel's depth slider reflect this starting height of 5.
            SetClippingPlaneHeightAboveZero(5, false);
            PanelsManager.Instance.LinkPanel(panel);
        }


        // When a panel is decommissioned, the panel manager needs to be unlinked
        // by this manager (otherwise all methods called by other sibling classes,
        // like new pin requests, will break oustide of play mode)
        public void UnlinkPanel()
        {
            // Update, AddNewElement and SetElementActiveState check for null, but UpdateCamera,
            // UpdateMapRender and UpdateElementIndicator do not.
            _minimapPanel = null;
        }


        // Update the camera's transform and then request a render
        public void UpdateCamera()
        {
            _minimapPanel.UpdateIconPositionScaling();
            UpdateMapRender();
        }


        // Called by the minimap panel when the Minimap panel is refreshed
        // onscreen (after the panel has moved)
        public void UpdateMapRender()
        {
            if (_minimapPanel.PanelAvailable)
            {
                RenderCamera();
            }
        }


        // Allow the map to render after a certain amount of frames have passed
        public void UpdateMapRenderAfterFrames(int framesToWait)
        {
            // Unlike UpdateMapRenderAfterTime, this also accepts an unlinked panel and then does
            // nothing.
            if (_minimapPanel != null && _minimapPanel.PanelAvailable)
            {
                StartCoroutine(RenderCameraAfterWaitFrames(framesToWait));
            }
        }


        // Allow the map to render after a certain amounttime has passed
        public void UpdateMapRenderAfterTime(float secondsToWait)
        {
            if (_minimapPanel.PanelAvailable)
            {
                StartCoroutine(RenderCameraAfterWaitSeconds(secondsToWait));
            }
        }


        private System.Collections.IEnumerator RenderCameraAfterWaitFrames(int framesToWait)
        {
            for (int i = 0; i < framesToWait; i++)
            {
                // Each iteration waits until the end of one frame, so 0 renders immediately and 3
                // renders after three frame ends.
                yield return new WaitForEndOfFrame();
            }

            RenderCamera();
        }


        private System.Collections.IEnumerator RenderCameraAfterWaitSeconds(float secondsToWait)
        {
            yield return new WaitForSeconds(secondsToWait);
            RenderCamera();
        }


        // Called by the controller which creates a map element. The element is 
        // stored which each frame the map will update its indicator's transform
        // (provided the map is active)
        public void AddNewElement(MinimapElement newElement)
        {
            switch (newElement.Type)
            {
                case MinimapElementType.Player:
                    _playerElement = newElement;
                    break;
                case MinimapElementType.CollaborationHost:
                case MinimapElementType.CollaborationUser:
                    // Contains checks keep each element in a list only once; the player slot is
                    // simply overwritten.
                    if (!_collaborationUserElements.Contains(newElement))
                    {
                        _collaborationUserElements.Add(newElement);
                    }
                    break;
                case MinimapElementType.Pin:
                    if (!_pinElements.Contains(newElement))
                    {
                        _pinElements.Add(newElement);
                    }
                    break;
                case MinimapElementType.Waypoint:
                    if (!_waypointElements.Contains(newElement))
                    {
                        _waypointElements.Add(newElement);
                    }
                    break;
            }

            // Any membership change flags static elements, such as waypoints, to be repositioned
            // on the next Update.
            _updateStaticElementsRequested = true;
        }


        // Remove an element when a map indicator is destroyed
        public void RemoveElement(MinimapElement elementToRemove)
        {
            switch (elementToRemove.Type)
            {
                case MinimapElementType.Player:
                    _playerElement = null;
                    break;
                case MinimapElementType.CollaborationHost:
                case MinimapElementType.CollaborationUser:
                    if (_collaborationUserElements.Contains(elementToRemove))
                    {
                        _collaborationUserElements.Remove(elementToRemove);
                    }
                    break;
                case MinimapElementType.Pin:
                    if (_pinElements.Contains(elementToRemove))
                    {
                        _pinElements.Remove(elementToRemove);
                    }
                    break;
                case MinimapElementType.Waypoint:
                    if (_waypointElements.Contains(elementToRemove))
                    {
                        _waypointElements.Remove(elementToRemove);
                    }
                    break;
            }

            if (_minimapPanel != null)
            {
                // The panel also drops its indicator, even when the element was not in any list.
                _minimapPanel.RemoveElement(elementToRemove);
            }

            _updateStaticElementsRequested = true;
        }


        // Update an indicator, this allowes indicators to dynamically
        // update their visuals
        public void UpdateElementIndicator(MinimapElement elementToUpdate)
        {
            _minimapPanel.UpdateElementIndicatorGraphics(elementToUpdate);
            _updateStaticElementsRequested = true;
        }


        // Set an indicator's active state - this avoids exposing all 
        // indicators to outside classes, meaning two indicators
        // cannot accidentally target the same element
        public void SetElementActiveState(MinimapElement element, bool isActive)
        {
            if (_minimapPanel != null)
            {
                _minimapPanel.SetElementIndicatorActiveState(element, isActive);
            }

            _updateStaticElementsRequested = true;
        }


        // Move the camera on a cardinal axis
        public void PanCamera(MinimapPanType panDirection, int panStepMultiplier = 1)
        {
            Vector3 targetPosition = Vector3.zero;
            switch (panDirection)
            {
                case MinimapPanType.Up:
                    targetPosition = new Vector3(0, 0, _panStep * panStepMultiplier);
                    break;
                case MinimapPanType.Down:
                    targetPosition = new Vector3(0, 0, -_panStep * panStepMultiplier);
                    break;
                case MinimapPanType.Right:
                    targetPosition = new Vector3(_panStep * panStepMultiplier, 0, 0);
                    break;
                case MinimapPanType.Left:
                    targetPosition = new Vector3(-_panStep * panStepMultiplier, 0, 0);
                    break;
                case MinimapPanType.ResetToOrigin:
                    ResetCameraAboveOrigin();
                    return;
                case MinimapPanType.ResetToPlayer:
                    ResetCameraAbovePlayer();
                    return;
                default:
                    // An unknown direction falls through with a zero offset, so the camera still
                    // refreshes but does not move.
                    Debug.LogWarning("Unhandled type");
                    break;
            }

            // Panning is relative to the current position; the height is kept because every offset
            // has Y = 0.
            SetCameraPosition(_minimapCamera.transform.position + targetPosition);
        }


        // Change the zoom of the orthographic camera
        public void ZoomCamera(MinimapZoomType zoomType)
        {
            float orthoSizeChange = 0;
            switch (zoomType)
            {
                case MinimapZoomType.In:
                    orthoSizeChange = -_zoomStep;
                    break;
                case MinimapZoomType.Out:
                    orthoSizeChange = _zoomStep;
                    break;
                case MinimapZoomType.Reset:
                    ResetCameraZoom();
                    return;
                default:
                    Debug.LogWarning("Unhandled type");
                    break;
            }

            // SetCameraOrthoSize clamps the result, so repeated zoom stops at the min and max
            // sizes.
            SetCameraOrthoSize(_minimapCamera.orthographicSize + orthoSizeChange);
        }


        // Calculate the bounds of all layouts and focus the camera above the
        // layouts, also set initial bounds - use the renderer bounds scaled by
        // the node's local scale
        public void SetLayoutsSceneryRootSize(MeshNodeViewModel nodeVM, Vector3 sceneryOffset)
        {
            // Only the X scale is used, so a uniform scale is assumed. For a bounds size of (60,
            // 10, 30) at scale 0.5 the result is (30, 5, 15), giving a default size of 7.5.
            Vector3 bounds = nodeVM.RendererBounds.size * nodeVM.transform.localScale.x;
            _currentDefaultOrthoSize = Mathf.Max(bounds.x, bounds.z) / 2f;
            // The 2 unit margin keeps the layout edges just inside the frame; Reset zoom goes back
            // to the size without the margin.
            SetCameraOrthoSize(_currentDefaultOrthoSize + 2);

            PanCamera(MinimapPanType.ResetToOrigin);

            _minimapPanel.UpdateAllInterfaceElements();
        }


        // Changing the clipping plane height also changes the clipping plane height -
        // c.p.h.a.z is relative to the camera, so we need the current camera y position and the c.p.h.a.z
        public void SetClippingPlaneHeightAboveZero(float heightAboveZero, bool calledFromInterface)
        {
            float curCamYPosition = _minimapCamera.transform.position.y;
            // The near plane is the distance below the camera. A camera at y 100 with a height of
            // 5 gives a near plane of 95, so anything above y 5 is clipped.
            _minimapCamera.nearClipPlane = curCamYPosition-heightAboveZero;

            // Placed 0.01 in front of the near plane so the visualiser itself is not clipped away.
            _cameraClippingPlaneVisualiser.transform.localPosition = new Vector3(0, 0, _minimapCamera.nearClipPlane - 0.01f);

            _cameraClippingPlaneHeightAboveZero = heightAboveZero;

            // Slider-driven calls skip the slider update so the slider is not written back while
            // the user drags it.
            if (!calledFromInterface)
            {
                _minimapPanel.UpdateCameraDepthSliderValues();
            }
        }


        // Toggle the clipping plane shader visualisation
        public void SetClippingPlaneVisualActiveState(bool active)
        {
            _cameraClippingPlaneVisualiser.SetActive(active);
        }


        // Instruct the linked panel to update its availability 
        public void SetMinimapAvailability(bool availability)
        {
            if (_minimapPanel.PanelAvailable != availability)
            {
                _minimapPanel.SetMinimapAvailability(availability);
            }
        }

        
        // Requests a render from the camera
        private void RenderCamera()
        {
            // Renders happen only while the panel is open; the camera is rendered manually instead
            // of every frame.
            if (_minimapPanel.CurrentDisplayState == MinimapDisplayState.Maximised)
            {
                // render targets if necessary to prepare for vector indicators
                if (OnBeforeMinimapRender != null)
                {
                    // Target renders must finish before the camera renders so vector indicators
                    // are ready for this frame.
                    OnBeforeMinimapRender();
                }

                _minimapCamera.Render();

                if (OnAfterMinimapRender != null)
                {
                    OnAfterMinimapRender();
                }

                // Waypoints are repositioned after each render so they match the new view.
                UpdateStaticMapElements();
            }
        }


        // Directly affects the actual culling camera's transform & updates the panel 
        private void SetCameraPosition(Vector3 position)
        {
            _minimapCamera.transform.position = position;
            UpdateCamera();
        }


        // Directly affects the ortho size of the map's culling camera
        // - clip planes relative to camera's y position so must maintain
        //   equal distance between two by updating clip plane if needed
        // - clip plane renderer troughs through middle of ortho camera
        //   so scale needs to be updated
        // - Updates pan step based on ortho to prevent map going too 
        //   far away if zoomed out
        private void SetCameraOrthoSize(float orthoSize)
        {
            // Every caller, including the layout default, is limited to the range from
            // _minOrthoSize to _maxOrthoSize.
            orthoSize = Mathf.Clamp(orthoSize, _minOrthoSize, _maxOrthoSize);

            _minimapCamera.orthographicSize = orthoSize;
            // The pan step is a quarter of the half height, so at size 20 one pan moves 5 units,
            // an eighth of the view.
            _panStep = orthoSize / 4f;

            // The visualiser is scaled to the full view width, twice the ortho size, so it always
            // fills the frame.
            _cameraClippingPlaneVisualiser.transform.localScale = 
                new Vector3(orthoSize * 2f, orthoSize * 2f, 1);

            UpdateCamera();
        }


        // Reset the camera's position according to default settings
        private void ResetCameraAboveOrigin()
        {
            SetCameraPosition(new Vector3(0,
                _minimapCamera.transform.position.y,
                0));
        }


        // Reset the camera's position according to default settings
        private void ResetCameraAbovePlayer()
        {
            // Only X and Z follow the player; the camera keeps its height so the clip plane
            // distance does not change.
            Transform playerTransform = GazeManager.Instance.PlayerCamera.transform;
            SetCameraPosition(new Vector3(playerTransform.position.x, 
                _minimapCamera.transform.position.y, 
                playerTransform.position.z));
        }


        // Reset the camera's zoom according to default settings
        private void ResetCameraZoom()
        {
            SetCameraOrthoSize(_currentDefaultOrthoSize);
        }


        // Update transform for e.g. Player icon, has to either be parented
        // to player or actively update transform each frame (or render since
        // user can move at much lower framerate)
        private void UpdateLiveMapElements()
        {
            if (_minimapPanel.CurrentDisplayState == MinimapDisplayState.Maximised)
            {
                if (_playerElement != null)
                {
                    _minimapPanel.UpdateElementIndicatorPosition(_playerElement);
                }

                // Pins are moved every frame here as well as collaborators, but waypoints are not.
                foreach (var user in _collaborationUserElements)
                {
                    _minimapPanel.UpdateElementIndicatorPosition(user);
                }

                foreach (var pin in _pinElements)
                {
                    _minimapPanel.UpdateElementIndicatorPosition(pin);
                }
            }
        }


        // Update transform for e.g. Pin the each time the panel is re-opened - 
        // for scenery a request is given.
        private void UpdateStaticMapElements()
        {
            if (_minimapPanel.CurrentDisplayState == MinimapDisplayState.Maximised)
            {
                foreach (var waypoint in _waypointElements)
                {
                    _minimapPanel.UpdateElementIndicatorPosition(waypoint);
                }
            }
        }
    }
}
