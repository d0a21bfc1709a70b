/*
 * Shows the minimap: a raw image displays a render texture filled by the minimap camera, and one
 * indicator icon per tracked MinimapElement is laid over it. MinimapManager drives the panel, and
 * Initialise links the two. Position and graphics updates for an element create its indicator on
 * first use. The element's world x/z offset from the camera is then scaled onto the panel by
 * _iconPosScaling. Indicators sit under per-type group transforms that the layer toggles show or
 * hide, and tracked elements that leave the panel can get an out-of-frame indicator. Button and
 * slider handlers pass pan, zoom and clipping-plane changes to the manager and refresh which
 * controls are usable.
 */
namespace Solrelia.Minimap
{
    using UnityEngine;
    using UnityEngine.UI;
    using Solrelia.Panels;

    public class MinimapPanel : BasePanelBehaviour
    {
        [SerializeField] private RawImage _mapImage = null;
        /// <summary>
        /// Its rect sets both the icon scale and the in-frame bounds; the bounds checks compare
        /// indicator local positions with plus or minus half its width and height, treating local
        /// (0,0) as the panel centre.
        /// </summary>
        [SerializeField] private RectTransform _mapElementsRT = null;

        [SerializeField] private Transform _elementIndicatorParent = null;
        [SerializeField] private MinimapElementIndicator _elementIndicatorPrefab = null;
        [SerializeField] private MinimapOutOfFrameIndicator _outOfFrameIndicatorPrefab = null;

        [Header("Options Interface Elements")]
        [SerializeField] private Button _layersButton = null;
        [SerializeField] private Button _mapControlButton = null;

        [Header("Layers Interface Elements")]
        [SerializeField] private GameObject _layersInterface = null;
        [SerializeField] private GameObject _otherUsersLayerToggle = null;
        [SerializeField] private GameObject _markersLayerToggle = null;

        [Header("Map Controls")]
        [SerializeField] private GameObject _mapControlInterface = null;
        [SerializeField] private ButtonBehaviour _mapZoomButtonIn = null;
        [SerializeField] private ButtonBehaviour _mapZoomButtonOut = null;
        [SerializeField] private Slider _cameraDepthSlider = null;

        private MinimapManager _minimapManager = null;

        /// <summary>
        /// One indicator per element, created on first use by EnsureElementIsTracked and removed
        /// only by RemoveElement.
        /// </summary>
        private System.Collections.Generic.Dictionary<MinimapElement, MinimapElementIndicator> _trackedElements =
            new System.Collections.Generic.Dictionary<MinimapElement, MinimapElementIndicator>();

        private MinimapDisplayState _currentDisplayState = MinimapDisplayState.Maximised;
        private MinimapInterfaceState _currentInterfaceState = MinimapInterfaceState.MapOnly;

        private RenderTexture _renderTexture = null;
        /// <summary>
        /// Panel units per world unit; see UpdateIconPositionScaling.
        /// </summary>
        private float _iconPosScaling = 1f;

        /// <summary>
        /// Set only through LinkMinimapCamera and read without a null check by
        /// UpdateElementIndicatorPosition and UpdateCameraDepthSliderValues, so it must be linked
        /// before either runs.
        /// </summary>
        private Camera _minimapCamera = null;

        private Transform _playerIndicatorGroup;
        private Transform _collaborationUserIndicatorsGroup;
        private Transform _markerIndicatorsGroup;
        private Transform _outOfFrameIndicatorsGroup;
        private Transform _waypointIndicatorsGroup;

        /// <summary>
        /// Set by any manual pan, including recentring on the origin; while true, the player
        /// indicator no longer pulls the camera back into view. Only recentring on the player
        /// clears it.
        /// </summary>
        private bool _cameraPanPositionOverridden;

        public RenderTexture TargetRenderTexture => _renderTexture;

        public MinimapDisplayState CurrentDisplayState => _currentDisplayState;

        /// <summary>
        /// False until content is ready; only SetMinimapAvailability changes it.
        /// </summary>
        public bool PanelAvailable { get; private set; } = false;

        /// <summary>
        /// Initialises the panel state and the minimap. 
        /// </summary>
        public void Initialise()
        {
            _minimapManager = MinimapManager.Instance;

            // Apply panel specific handling to the minimap panel prefab
            InitialisePanel();

            // 512x512 target with a 16-bit depth buffer, created before the raw image is pointed
            // at it.
            _renderTexture = new RenderTexture(512, 512, 16);
            _renderTexture.Create();

            // White tint so the texture shows with its own colours.
            _mapImage.color = Color.white;
            _mapImage.texture = _renderTexture;

            // Link into the minimap manager
            _minimapManager.LinkPanel(this);

            // Disable the panel by default until content is ready 
            SetMinimapAvailability(false);

            // Needs the manager's ortho size, and must run before any indicator is positioned.
            UpdateIconPositionScaling();
            PrepareIndicatorParentGroups();

            // Set default states for interface
            SetPanelDisplayState(MinimapDisplayState.Maximised);
            // Overrides the MapOnly field default, so the map-control tools show first.
            SetInterfaceState(MinimapInterfaceState.MapControl);

            // Update the slider for the camera depth
            UpdateCameraDepthSliderValues();

            // Passing false keeps the panel's local layout values when it moves under the shared
            // panels parent.
            transform.SetParent(PanelsManager.Instance.PanelsParent, false);
            // If the object was active, this fires OnDisable, which leaves the display state
            // Minimised.
            gameObject.SetActive(false);
        }

        protected override void OnDestroy()
        {
            MinimapManager.Instance.UnlinkPanel();
            base.OnDestroy();
        }

        private void OnEnable()
        {
            // Maximising asks the manager to re-render the map a few frames later. Before
            // Initialise the manager is still null, and SetPanelDisplayState skips that request.
            SetPanelDisplayState(MinimapDisplayState.Maximised);
        }

        private void OnDisable()
        {
            SetPanelDisplayState(MinimapDisplayState.Minimised);
        }

        public void OnRefreshButtonPressed()
        {
            MinimapManager.Instance.UpdateCamera();
        }

        /// <summary>
        /// Creates the element's indicator if needed, places and rotates it, updates out-of-frame
        /// tracking and, for the player, may pan the camera.
        /// </summary>
        public void UpdateElementIndicatorPosition(MinimapElement element)
        {
            MinimapElementIndicator indicator = EnsureElementIsTracked(element);

            // The map is top-down, so world x and z become panel x and y.
            Vector2 minimapCamPos = new Vector2(_minimapCamera.transform.position.x, _minimapCamera.transform.position.z);
            // With a scaling of 2, an element at world (130, y, 50) and the camera at (100, y, 50)
            // gives local position (60, 0).
            indicator.transform.localPosition = (new Vector2(element.transform.position.x, element.transform.position.z) - minimapCamPos) * _iconPosScaling;

            // Negated because a positive y rotation turns clockwise seen from above, while a
            // positive UI z rotation turns counter-clockwise.
            float iconRotation = element.MatchRotation ? -element.transform.rotation.eulerAngles.y : 0f;
            indicator.transform.localEulerAngles = new Vector3(0, 0, iconRotation);

            // 15 panel units of slack: with a 400-wide rect the indicator counts as in frame up to
            // x = ±215.
            bool isIndicatorInFrame = IsIndicatorInFrame(indicator, 15f);
            indicator.SetIndicatorIsInFrame(isIndicatorInFrame);
            // Out-of-frame indicators are created only for elements that ask to be tracked off the
            // panel.
            if(element.TrackOutOfFrame)
            {
                if(!isIndicatorInFrame)
                {
                    MinimapOutOfFrameIndicator outOfFrameIndicator = EnsureOutOfFrameIndicatorIsLinked(indicator);
                    outOfFrameIndicator.UpdatePosition();
                }
                else if (indicator.OutOfFrameIndicator != null && indicator.OutOfFrameIndicator.gameObject.activeSelf)
                {
                    indicator.OutOfFrameIndicator.EvaluateActiveState();
                }
            }

            // Auto-follow runs only while the user has not panned away manually.
            if(!_cameraPanPositionOverridden && element.Type == MinimapElementType.Player)
            {
                EnsurePlayerIndicatorIsInView(indicator);
            }
        }

        /// <summary>
        /// Refreshes the element indicator for the supplied minimap element in case a graphic change was requested. 
        /// </summary>
        /// <param name="element"></param>
        public void UpdateElementIndicatorGraphics(MinimapElement element)
        {
            MinimapElementIndicator indicator = EnsureElementIsTracked(element);
            if (indicator != null)
            {
                indicator.RefreshGraphics();
            }
            else
            {
                Debug.LogError($"Found no tracked element indicator for minimap element attached to {element.name}");
            }
        }

        /// <summary>
        /// Untracked elements are ignored.
        /// </summary>
        public void RemoveElement(MinimapElement element)
        {
            if(_trackedElements.ContainsKey(element))
            {
                MinimapElementIndicator indicator = _trackedElements[element];
                _trackedElements.Remove(element);
                indicator.Destroy();
            }
        }

        /// <summary>
        /// Only toggles an existing indicator and never creates one.
        /// </summary>
        public void SetElementIndicatorActiveState(MinimapElement element, bool isActive)
        {
            if(_trackedElements.ContainsKey(element))
            {
                _trackedElements[element].gameObject.SetActive(isActive);
            }
        }

        public void LinkMinimapCamera(Camera minimapCamera)
        {
            _minimapCamera = minimapCamera;
        }

        /// <summary>
        /// Half the panel width covers the camera's ortho size. For example, a 400-wide rect and an
        /// ortho size of 100 give 200 / 100 = 2 panel units per world unit. Must run again whenever
        /// the ortho size or the rect width changes, or the icons drift from the map.
        /// </summary>
        public void UpdateIconPositionScaling()
        {
            _iconPosScaling = (_mapElementsRT.rect.width * 0.5f) / _minimapManager.CameraOrthoSize;
        }

        public void UpdateCameraDepthSliderValues()
        {
            // The upper bound is the camera's current height, so the clipping plane can range from
            // just above zero up to the camera.
            _cameraDepthSlider.minValue = 0.01f;
            _cameraDepthSlider.maxValue = _minimapCamera.transform.position.y;
            _cameraDepthSlider.value = _minimapManager.CameraClippingPlaneHeightAboveZero;
        }

        /// <summary>
        /// Available panels register with PanelsManager; unavailable ones are hidden, unregistered
        /// and minimised.
        /// </summary>
        public void SetMinimapAvailability(bool availability)
        {
            PanelAvailable = availability;

            if (availability)
            {
                // Link the panel to the panels manager 
                PanelsManager.Instance.LinkPanel(this);
            }
            else
            {
                // Unlink the panel if it is active
                gameObject.SetActive(false);
                PanelsManager.Instance.UnlinkPanel(this);
                MinimisePanel();
            }

            // The markers and other-users layer toggles are shown only during collaboration,
            // whatever the availability.
            _markersLayerToggle.gameObject.SetActive(ApplicationManager.Instance.IsInCollaboration);
            _otherUsersLayerToggle.gameObject.SetActive(ApplicationManager.Instance.IsInCollaboration);
        }

        public void OnMinimiseButtonPressed()
        {
            SetPanelDisplayState(MinimapDisplayState.Minimised);
        }

        public void OnMaximiseButtonPressed()
        {
            SetPanelDisplayState(MinimapDisplayState.Maximised);
        }

        public void OnMapControlButtonPressed()
        {
            SetInterfaceState(MinimapInterfaceState.MapControl);
        }

        public void OnLayersButtonPressed()
        {
            SetInterfaceState(MinimapInterfaceState.Layers);
        }

        /// <summary>
        /// Positive directions pan right; zero or negative pan left.
        /// </summary>
        public void OnPanLeftRightButtonPressed(int direction)
        {
            _cameraPanPositionOverridden = true;
            _minimapManager.PanCamera(direction > 0 ? MinimapPanType.Right : MinimapPanType.Left);

            UpdatePanCameraInterface();
        }

        /// <summary>
        /// Positive directions pan up; zero or negative pan down.
        /// </summary>
        public void OnPanUpDownButtonPressed(int direction)
        {
            _cameraPanPositionOverridden = true;
            _minimapManager.PanCamera(direction > 0 ? MinimapPanType.Up : MinimapPanType.Down);

            UpdatePanCameraInterface();
        }

        public void OnPanRecentreOriginButtonPressed()
        {
            // Recentring on the origin also counts as a manual pan, so auto-follow stays off.
            _cameraPanPositionOverridden = true;
            _minimapManager.PanCamera(MinimapPanType.ResetToOrigin);

            UpdatePanCameraInterface();
        }

        public void OnPanRecentrePlayerButtonPressed()
        {
            // Hands camera position back to player auto-follow.
            _cameraPanPositionOverridden = false;
            _minimapManager.PanCamera(MinimapPanType.ResetToPlayer);

            UpdatePanCameraInterface();
        }

        /// <summary>
        /// Positive directions zoom in; zero or negative zoom out. Then the zoom buttons are
        /// refreshed against the new size limits.
        /// </summary>
        public void OnZoomInOutButtonPressed(int direction)
        {
            _minimapManager.ZoomCamera(direction > 0 ? MinimapZoomType.In : MinimapZoomType.Out);

            UpdateZoomCameraInterface();
        }

        public void OnZoomResetButtonPressed()
        {
            _minimapManager.ZoomCamera(MinimapZoomType.Reset);

            UpdateZoomCameraInterface();
        }

        /// <summary>
        /// Each layer toggle shows or hides a whole indicator group, which hides every indicator
        /// parented under it.
        /// </summary>
        public void OnLayerPlayerToggleValueChanged(bool layerActive)
        {
            _playerIndicatorGroup.gameObject.SetActive(layerActive);
        }

        public void OnLayerUsersToggleValueChanged(bool layerActive)
        {
            _collaborationUserIndicatorsGroup.gameObject.SetActive(layerActive);
        }

        public void OnLayerMarkersToggleValueChanged(bool layerActive)
        {
            _markerIndicatorsGroup.gameObject.SetActive(layerActive);
        }

        public void OnLayerWaypointsToggleValueChanged(bool layerActive)
        {
            _waypointIndicatorsGroup.gameObject.SetActive(layerActive);
        }

        public void OnCameraDepthSliderValueChanged(float sliderValue)
        {
            _minimapManager.SetClippingPlaneHeightAboveZero(sliderValue, true);
        }

        public void OnCameraDepthSliderPointerDown()
        {
            // Shows the clipping plane in the scene only while the slider is held.
            _minimapManager.SetClippingPlaneVisualActiveState(true);
        }

        public void OnCameraDepthSliderPointerUp()
        {
            // Disable the clipping plane indicator in the scene 
            _minimapManager.SetClippingPlaneVisualActiveState(false);

            // Update the camera so the new clipping plane is rendered
            _minimapManager.UpdateCamera();
        }

        public void UpdateAllInterfaceElements()
        {
            UpdateInterface();
            UpdateZoomCameraInterface();
        }

        /// <summary>
        /// Groups are parented in this order, so the player group is the last sibling and a canvas
        /// draws it above the other groups.
        /// </summary>
        private void PrepareIndicatorParentGroups()
        {
            _outOfFrameIndicatorsGroup = new GameObject("Out of Frame Indicators").transform;
            _waypointIndicatorsGroup = new GameObject("Waypoint Indicators").transform;
            _markerIndicatorsGroup = new GameObject("Marker Indicators").transform;
            _collaborationUserIndicatorsGroup = new GameObject("Collaboration Users Indicators").transform;
            _playerIndicatorGroup = new GameObject("Player Indicator").transform;

            _outOfFrameIndicatorsGroup.SetParent(_elementIndicatorParent, false);
            _waypointIndicatorsGroup.SetParent(_elementIndicatorParent, false);
            _markerIndicatorsGroup.SetParent(_elementIndicatorParent, false);
            _collaborationUserIndicatorsGroup.SetParent(_elementIndicatorParent, false);
            _playerIndicatorGroup.SetParent(_elementIndicatorParent, false);
        }

        /// <summary>
        /// Element types not listed fall back to the root parent, so no layer toggle hides them.
        /// </summary>
        private Transform GetParentForElementIndicator(MinimapElement element)
        {
            switch(element.Type)
            {
                case MinimapElementType.Player:
                    return _playerIndicatorGroup;
                case MinimapElementType.CollaborationHost:
                case MinimapElementType.CollaborationUser:
                    return _collaborationUserIndicatorsGroup;
                case MinimapElementType.Pin:
                    return _markerIndicatorsGroup;
                case MinimapElementType.Waypoint:
                    return _waypointIndicatorsGroup;
            }

            return _elementIndicatorParent;
        }

        /// <summary>
        /// Creates, parents and initialises an indicator the first time an element is seen; later
        /// calls return the stored one.
        /// </summary>
        private MinimapElementIndicator EnsureElementIsTracked(MinimapElement element)
        {
            if (!_trackedElements.ContainsKey(element))
            {
                // Create and initialise a new indicator
                MinimapElementIndicator indicator = Instantiate(_elementIndicatorPrefab).GetComponent<MinimapElementIndicator>();
                indicator.transform.SetParent(GetParentForElementIndicator(element), false);
                indicator.Initialise(element);

                _trackedElements.Add(element, indicator);
            }

            return _trackedElements[element];
        }

        private MinimapOutOfFrameIndicator EnsureOutOfFrameIndicatorIsLinked(MinimapElementIndicator indicator)
        {
            if (indicator.OutOfFrameIndicator == null)
            {
                MinimapOutOfFrameIndicator outOfFrameIndicator = Instantiate(_outOfFrameIndicatorPrefab).GetComponent<MinimapOutOfFrameIndicator>();
                // Gives the new indicator its target and the panel rect. The method returns
                // whatever indicator.OutOfFrameIndicator holds after this call.
                outOfFrameIndicator.SetTargetElementIndicator(indicator, _mapElementsRT);
                outOfFrameIndicator.transform.SetParent(_outOfFrameIndicatorsGroup, false);
                // Reset after reparenting so the prefab's own scale and rotation do not carry
                // over.
                outOfFrameIndicator.transform.localScale = Vector3.one;
                outOfFrameIndicator.transform.localRotation = Quaternion.identity;
            }

            return indicator.OutOfFrameIndicator;
        }

        private void SetPanelDisplayState(MinimapDisplayState state)
        {
            _currentDisplayState = state;

            // Only maximising triggers a delayed map re-render; minimising just records the state.
            if(state == MinimapDisplayState.Maximised && _minimapManager != null)
            {
                _minimapManager.UpdateMapRenderAfterFrames(3);
            }
        }

        private void SetInterfaceState(MinimapInterfaceState state)
        {
            _currentInterfaceState = state;
            UpdateInterface();
        }

        /// <summary>
        /// The button for the current mode is disabled and only that mode's interface is shown; in
        /// MapOnly neither interface is shown and both buttons work.
        /// </summary>
        private void UpdateInterface()
        {
            _mapControlButton.interactable = _currentInterfaceState != MinimapInterfaceState.MapControl;
            _layersButton.interactable = _currentInterfaceState != MinimapInterfaceState.Layers;

            _mapControlInterface.SetActive(_currentInterfaceState == MinimapInterfaceState.MapControl);
            _layersInterface.SetActive(_currentInterfaceState == MinimapInterfaceState.Layers);
        }

        private void UpdateZoomCameraInterface()
        {
            // A smaller orthographic size shows less of the world. Zooming in is therefore allowed
            // only above the minimum size, and zooming out only below the maximum.
            _mapZoomButtonIn.interactable = _minimapManager.CameraOrthoSize > _minimapManager.MinimumOrthoCamSize;
            _mapZoomButtonOut.interactable = _minimapManager.CameraOrthoSize < _minimapManager.MaximumOrthoCamSize;
        }

        private void UpdatePanCameraInterface()
        {
        }

        /// <summary>
        /// Pans at most one axis per call, checking x before y, using the bare panel edges without
        /// the in-frame buffer.
        /// </summary>
        private void EnsurePlayerIndicatorIsInView(MinimapElementIndicator player)
        {
            // Step passed to every PanCamera call below.
            int distanceInKM = 8;
            
            if(player.transform.localPosition.x > _mapElementsRT.rect.width / 2f)
            {
                _minimapManager.PanCamera(MinimapPanType.Right, distanceInKM);
            }
            else if (player.transform.localPosition.x < -_mapElementsRT.rect.width / 2f)
            {
                _minimapManager.PanCamera(MinimapPanType.Left, distanceInKM);
            }
            else if (player.transform.localPosition.y > _mapElementsRT.rect.height / 2f)
            {
                _minimapManager.PanCamera(MinimapPanType.Up, distanceInKM);
            }
            else if (player.transform.localPosition.y < -_mapElementsRT.rect.height / 2f)
            {
                _minimapManager.PanCamera(MinimapPanType.Down, distanceInKM);
            }
        }

        /// <summary>
        /// Positions exactly on an edge plus the buffer still count as in frame.
        /// </summary>
        private bool IsIndicatorInFrame(MinimapElementIndicator indicator, float buffer)
        {
            if (indicator.transform.localPosition.x > _mapElementsRT.rect.width / 2f + buffer ||
                indicator.transform.localPosition.x < -_mapElementsRT.rect.width / 2f - buffer ||
                indicator.transform.localPosition.y > _mapElementsRT.rect.height / 2f + buffer ||
                indicator.transform.localPosition.y < -_mapElementsRT.rect.height / 2f - buffer)
            {
                return false;
            }

            return true;
        }
    }

}
