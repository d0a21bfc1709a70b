/*
 * Draws one recorded path: a world-space line through its nodes, pooled node indicators, and a
 * ghost copy of the tracked object that is moved along the path by time. DisplayPath binds a Path
 * and its PathDisplayManager, creates ghost visuals for the tracked object type, builds the line
 * and indicators, places the ghost at time zero and shows everything. ClearCurrentPath undoes this
 * and hands the display and its indicators back to the manager's pools. Per-path copies of the
 * node and line materials let SetPathVisualsColor recolour one path without touching others, and
 * can pass the ghost colour on to the displays given to ManageAdditionalDisplays.
 * AttachParentConstraint and DetachParentConstraint tie a real controller model or component
 * instance to the moving ghost container.
 */
using System;
using System.Collections.Generic;
using XR.General;
using XR.ProductionLayout;
using XR.Utility;
using UnityEngine;
using UnityEngine.Animations;
using Object = UnityEngine.Object;

namespace Solrelia.PathAnalysis
{
    public class PathDisplay : MonoBehaviour
    {
        [SerializeField]
        private LineRenderer _lineRenderer;
        
        [SerializeField]
        private GameObject _avatarContainer;
        
        [SerializeField]
        private GameObject _avatarComponentFallback;

        [SerializeField]
        private UserPathGhostVisuals _avatarModelPrefab;

        /// <summary>
        /// These are templates copied into per-path instances; none of them is assigned to a
        /// renderer directly.
        /// </summary>
        [Header("Original Materials")] 
        [SerializeField]
        private Material _originalNodeMat;
        [SerializeField]
        private Material _originalLineMat;
        [SerializeField]
        private Material _originalUserMat;

        /// <summary>
        /// Created by AttachParentConstraint for hand paths and destroyed by
        /// DetachParentConstraint.
        /// </summary>
        private GameObject _controllerModel;
        private GameObject _ghostVisuals;
        private UserPathGhostVisuals _userGhostVisuals;

        /// <summary>
        /// Indicators borrowed from the display manager's pool; entry i shows the i-th path node,
        /// and the list is reused across UpdateVisuals calls until ClearCurrentPath returns it.
        /// </summary>
        private List<PathNodeIndicator> _nodeIndicators = new List<PathNodeIndicator>();

        /// <summary>
        /// UpdateVisibility keeps the GameObject active only while a path is set and this is true.
        /// </summary>
        private bool _visibleState = true;
        private bool _pathVisualsVisible = true;
        /// <summary>
        /// The setter only stores the flag; SetPathVisualsVisibility is what shows or hides the
        /// line and indicators.
        /// </summary>
        public bool PathVisualsVisible
        {
            get { return _pathVisualsVisible; }
            set { _pathVisualsVisible = value; }
        }
        
        // used in the Video Recorder to determine whether there's a need for the
        // parent constraint for Controllers & Components
        public bool NeedsParentConstraintInPostRecordingVideo
        {
            get
            {
                // Requires a path to be displayed, since _pathToDisplay is read directly.
                var type = _pathToDisplay.TrackedObjectType;
                return type == TrackedObjectType.LeftHand || 
                       type == TrackedObjectType.RightHand || 
                       type == TrackedObjectType.Component;
            }
        }
        
        // used in the Video Recorder to determine whether the camera needs to follow
        // the path's avatar GameObject
        public bool TrackedObjectIsAvatarRelated
        {
            get
            {
                var type = _pathToDisplay.TrackedObjectType;
                return type == TrackedObjectType.User || 
                       type == TrackedObjectType.LeftHand ||
                       type == TrackedObjectType.RightHand;
            }
        }

        private PathDisplayManager _displayManager;
        private Path _pathToDisplay;
        public Path PathToDisplay { get { return _pathToDisplay; } }
        
        public UserPathGhostVisuals UserGhostVisuals { get { return _userGhostVisuals; } }

        /// <summary>
        /// Displays whose ghost colour follows this one's in SetPathVisualsColor; ClearCurrentPath
        /// sets this back to null.
        /// </summary>
        private List<PathDisplay> _additionalDisplaysToManage;

        // Materials created at runtime for each path
        private Material _nodeMatInstance;
        private Material _lineMatInstance;
        private Material _ghostObjectMatInstance;

        private const string EMISSION_COLOR_STRING = "_EmissionColor";
        /// <summary>
        /// Example: a pure red (1, 0, 0) becomes an emission colour of about (0.333, 0, 0, 1).
        /// </summary>
        private const float EMISSION_FACTOR = 1 / 3.0f;

        private bool _hasInitialised = false;
        /// <summary>
        /// The body runs once per instance, so a pooled display keeps the same node and line
        /// material copies across every path it shows.
        /// </summary>
        private void Initialise()
        {
            if (!_hasInitialised)
            {
                // settings that don't change at runtime
                _lineRenderer.useWorldSpace = true;
                _lineRenderer.startWidth = 0.05f;
                _lineRenderer.endWidth = 0.05f;
                
                _nodeMatInstance = new Material(_originalNodeMat);
                _lineMatInstance = new Material(_originalLineMat);

                _lineRenderer.material = _lineMatInstance;

                _hasInitialised = true;
            }
        }
        
        public void DisplayPath(Path pathToDisplay, PathDisplayManager manager)
        {
            Initialise();
            
            _displayManager = manager;
            _pathToDisplay = pathToDisplay;
            // Back-reference so the path can reach the display that currently shows it.
            _pathToDisplay.CurrentPathDisplay = this;

            // base object placed in scene for the reference point
            transform.position = pathToDisplay.StartNode.Position;

            // Ghost creation has to come before UpdateVisuals, which shows either _ghostVisuals or
            // the component fallback depending on whether a ghost was made.
            switch (pathToDisplay.TrackedObjectType)
            {
                case TrackedObjectType.Component:
                    CreateComponentGhostVisuals();
                    break;
                case TrackedObjectType.User:
                    CreateUserGhostVisuals();
                    break;
                case TrackedObjectType.RightHand:
                case TrackedObjectType.LeftHand:
                    CreateUserControllerGhostVisuals(pathToDisplay.TrackedObjectType);
                    break;
                default:
                    Debug.LogWarning("TrackedObjectType " + pathToDisplay.TrackedObjectType.ToString() + " not handled in DisplayPath swicth statement");
                    break;
            }
            
            UpdateVisuals();
            
            // Places the ghost at the pose recorded at time 0.
            UpdateAvatarPosition(0.0);
            
            SetVisibility(true);
            
            SetPathVisualsVisibility(true);
        }

        public void ManageAdditionalDisplays(List<PathDisplay> additionalDisplaysToManage)
        {
            _additionalDisplaysToManage = additionalDisplaysToManage;
        }

        /// <summary>
        /// The path is set to null first so that UpdateVisuals only deactivates the GameObject and
        /// returns before touching nodes. The indicators then go back to the pool and the local
        /// list is emptied, so the next path starts with none.
        /// </summary>
        public void ClearCurrentPath()
        {
            _pathToDisplay = null;
            _additionalDisplaysToManage = null;

            if (_ghostVisuals != null)
            {
                Destroy(_ghostVisuals);
            }
            
            UpdateVisuals();
            
            _displayManager.ReturnPathDisplayToPool(this);
            _displayManager.ReturnNodeIndicatorsToPool(_nodeIndicators);
            _nodeIndicators.Clear();
            
            _lineRenderer.positionCount = 0;
        }

        /// <summary>
        /// Applies visibility first. For User and Component paths it then sizes the line to the
        /// node count and positions one indicator per node; hand paths get no line points or
        /// indicators here.
        /// </summary>
        private void UpdateVisuals()
        {
            UpdateVisibility();
            
            if (_pathToDisplay == null)
            {
                return;
            }

            var trackedType = _pathToDisplay.TrackedObjectType;

            if (trackedType == TrackedObjectType.User || trackedType == TrackedObjectType.Component)
            {
                _lineRenderer.positionCount = _pathToDisplay.Nodes.Count;
                int index = 0;
                foreach (var node in _pathToDisplay.Nodes)
                {
                    // When the list is shorter than the node count, a new indicator is taken from
                    // the pool. Example: with 3 held and 5 nodes, indices 3 and 4 each fetch one.
                    if (index >= _nodeIndicators.Count ||
                        _nodeIndicators[index] == null)
                    {
                        _nodeIndicators.Add(_displayManager.GetAvailablePathNodeIndicator());
                    }
                    
                    var nodeIndicator = _nodeIndicators[index];
                    // The indicator is parented to this display with its world position kept;
                    // SetLinkedPathNode then moves it to the node's pose.
                    nodeIndicator.transform.SetParent(transform, true);
                    nodeIndicator.gameObject.SetActive(true);
                    nodeIndicator.SetLinkedPathNode(node, _pathToDisplay);
                    nodeIndicator.SetMaterial(_nodeMatInstance);
                    
                    _lineRenderer.SetPosition(index, node.Position);

                    index++;
                }
            }

            // The fallback is hidden first and turned back on only for a Component path without a
            // ghost object.
            _avatarComponentFallback.SetActive(false);

            if (_ghostVisuals != null)
            {
                _ghostVisuals.gameObject.SetActive(true);
            }
            else if (_pathToDisplay.TrackedObjectType == TrackedObjectType.Component)
            {
                _avatarComponentFallback.SetActive(true);
            }
        }

        /// <summary>
        /// Interpolates between the node returned by GetFirstNodeAfterTime and its predecessor.
        /// Example: previous at 2 s, next at 4 s, progressTime 3 s gives (3 - 2) / 2 = 0.5, so
        /// halfway in both position and rotation. Vector3.Lerp and Quaternion.Lerp clamp the
        /// fraction to 0..1. A node with no predecessor gives its own pose unchanged.
        /// </summary>
        public void UpdateAvatarPosition(double progressTime)
        {
            var nextNode = _pathToDisplay.GetFirstNodeAfterTime(progressTime);
            var previousNode = nextNode.Previous;

            Vector3 posVal;
            Quaternion rotVal;
                
            if (previousNode != null)
            {
                float timeBetweenNodes = (float)((progressTime - previousNode.TimeSinceStart) / (nextNode.TimeSincePrevious));
                posVal = Vector3.Lerp(previousNode.Position, nextNode.Position, timeBetweenNodes);
                rotVal = Quaternion.Lerp(previousNode.Rotation, nextNode.Rotation, timeBetweenNodes);
            }
            else
            {
                posVal = nextNode.Position;
                rotVal = nextNode.Rotation;
            }
            
            _avatarContainer.transform.position = posVal;
            _avatarContainer.transform.rotation = rotVal;
        }
        
        public void SetVisibility(bool visible)
        {
            _visibleState = visible;
            UpdateVisibility();
        }

        /// <summary>
        /// A hand path gets a fresh controller model with a new constraint. Any other type reuses
        /// the linked component instance's constraint or adds one. The ghost container is added as
        /// a source only when the constraint has none, so repeated calls do not stack sources.
        /// </summary>
        public void AttachParentConstraint()
        {
            ParentConstraint constraint;

            // reference: https://docs.unity3d.com/ScriptReference/Animations.ParentConstraint.html
            if (_pathToDisplay.TrackedObjectType == TrackedObjectType.LeftHand ||
                _pathToDisplay.TrackedObjectType == TrackedObjectType.RightHand)
            {
                // The bool argument selects the right-hand model.
                _controllerModel = BaseDeviceManager.Instance.GetDevicePlatformController(_displayManager.DevicePlatform,  _pathToDisplay.TrackedObjectType == TrackedObjectType.RightHand);
                constraint = _controllerModel.AddComponent<ParentConstraint>();
            }
            else
            {
                constraint = _pathToDisplay.LinkedComponentInstance.gameObject.GetComponent<ParentConstraint>();

                if (constraint == null)
                {
                    constraint = _pathToDisplay.LinkedComponentInstance.gameObject.AddComponent<ParentConstraint>();
                }
            }
            
            if (constraint.sourceCount == 0)
            {
                ConstraintSource source = new ConstraintSource();
                source.sourceTransform = _avatarContainer.transform;
                source.weight = 1.0f;
                
                constraint.AddSource(source);
                constraint.constraintActive = true;
            }
        }

        /// <summary>
        /// For a Component path, the instance's local pose is reset to the constraint's rest values
        /// before the constraint is destroyed. For a hand path, the model made by
        /// AttachParentConstraint is destroyed together with its constraint. A User path is left as
        /// it is.
        /// </summary>
        public void DetachParentConstraint()
        {
            if (_pathToDisplay.TrackedObjectType == TrackedObjectType.Component)
            {
                var constraint = _pathToDisplay.LinkedComponentInstance.gameObject.GetComponent<ParentConstraint>();

                if (constraint != null)
                {
                    _pathToDisplay.LinkedComponentInstance.gameObject.transform.localPosition = constraint.translationAtRest;
                    _pathToDisplay.LinkedComponentInstance.gameObject.transform.localEulerAngles = constraint.rotationAtRest;
                    
                    Destroy(constraint);
                }
            }
            else if (_pathToDisplay.TrackedObjectType == TrackedObjectType.LeftHand ||
                     _pathToDisplay.TrackedObjectType == TrackedObjectType.RightHand)
            {
                if (_controllerModel != null)
                {
                    Destroy(_controllerModel);
                }
            }
        }

        private void UpdateVisibility()
        {
            // Indicators are parented to this transform, so they are hidden along with it.
            gameObject.SetActive(_pathToDisplay != null && _visibleState);
        }

        private void CreateComponentGhostVisuals()
        {
            var comp = _pathToDisplay.LinkedComponentInstance;
            
            // Each component ghost gets its own copy of the global ghost material, so its emission
            // colour can be set per path.
            _ghostObjectMatInstance = new Material(BaseGlobalMaterialsManager.Instance.GhostCloneMat);
            
            if (comp != null)
            {
                SetUpGhostVisuals(ObjectDuplicator.DuplicateObject(comp.gameObject, false, _ghostObjectMatInstance));
            }
            else
            {
                Debug.LogWarning("Failed to find Component Instance for path " + _pathToDisplay.ObjectName + ", no ghost visuals created");
            }
        }

        private void CreateUserGhostVisuals()
        {

            // Also kept in _userGhostVisuals; for User paths it and _ghostVisuals are the same
            // object.
            var userGhostVisuals = Object.Instantiate(_avatarModelPrefab);
            _userGhostVisuals = userGhostVisuals;

            SetUpGhostVisuals(userGhostVisuals.gameObject);
            EstablishMaterialInstanceForUserElement();
        }

        private void CreateUserControllerGhostVisuals(TrackedObjectType trackedType)
        {
            // The controller model returned by the device manager becomes the ghost itself; the
            // bool picks the right-hand model.
            var controllerDevice =
                BaseDeviceManager.Instance.GetDevicePlatformController(
                    _displayManager.DevicePlatform,
                    trackedType == TrackedObjectType.RightHand);

            var dirObjLayers = LayerMask.GetMask("CADModel", "Default");
            
            // EstablishMaterialInstanceForUserElement runs after this and gives every child
            // renderer one copy of the user material.
            UnityHelpers.SwapMaterials(controllerDevice, 
                                        BaseGlobalMaterialsManager.Instance.GhostCloneMat,
                                        dirObjLayers);

            SetUpGhostVisuals(controllerDevice);
            EstablishMaterialInstanceForUserElement();
        }

        /// <summary>
        /// SetUpGhostVisuals must have run first, because this reads _ghostVisuals. All child
        /// renderers share one instance, so a single colour change recolours the whole ghost.
        /// </summary>
        private void EstablishMaterialInstanceForUserElement()
        {
            _ghostObjectMatInstance = new Material(_originalUserMat);

            var userRenderers = _ghostVisuals.GetComponentsInChildren<Renderer>();

            foreach (var renderer in userRenderers)
            {
                renderer.material = _ghostObjectMatInstance;
            }
        }

        private void SetUpGhostVisuals(GameObject ghostObject)
        {
            _ghostVisuals = ghostObject;
            // A zero local pose keeps the ghost exactly on the container's interpolated pose.
            _ghostVisuals.transform.parent = _avatarContainer.transform;
            _ghostVisuals.transform.localPosition = Vector3.zero;
            _ghostVisuals.transform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// When updateClassVariable is false, the indicators and line are toggled but the stored
        /// PathVisualsVisible stays as it was.
        /// </summary>
        public void SetPathVisualsVisibility(bool visible, bool updateClassVariable = true)
        {
            if (updateClassVariable)
            {
                _pathVisualsVisible = visible;
            }
            
            foreach (var nodeIndicator in _nodeIndicators)
            {
                nodeIndicator.gameObject.SetActive(visible);
            }

            _lineRenderer.enabled = visible;
        }
        
        public void SetPathGhostVisibility(bool visible)
        {
            // User paths go through _userGhostVisuals; the other types use _ghostVisuals.
            if (_pathToDisplay.TrackedObjectType == TrackedObjectType.User)
            {
                if (_userGhostVisuals != null) _userGhostVisuals.gameObject.SetActive(visible);
            }
            else
            {
                if (_ghostVisuals != null) _ghostVisuals.SetActive(visible);
            }
        }

        /// <summary>
        /// The node and line material copies take the new RGB but keep their own alpha, and every
        /// indicator is given the node material again. This display's ghost and each additional
        /// display's ghost are recoloured as well, but the additional displays' lines and nodes are
        /// not.
        /// </summary>
        public void SetPathVisualsColor(Color color)
        {
            // node visuals
            UpdateMaterialColor(color, _nodeMatInstance);
            
            foreach (var nodeIndicator in _nodeIndicators)
            {
                nodeIndicator.SetMaterial(_nodeMatInstance);
            }
            
            UpdateMaterialColor(color, _lineMatInstance);
            
            // ghost visuals
            SetTrackedObjectVisualColor(color);

            if (_additionalDisplaysToManage != null)
            {
                foreach (var additionalDisplay in _additionalDisplaysToManage)
                {
                    additionalDisplay.SetTrackedObjectVisualColor(color);
                }
            }
        }

        /// <summary>
        /// Component ghosts are tinted through emission on the ghost material copy, while user and
        /// hand ghosts are tinted through the main colour. Any other type is left unchanged.
        /// </summary>
        private void SetTrackedObjectVisualColor(Color color)
        {
            switch (_pathToDisplay.TrackedObjectType)
            {
                case TrackedObjectType.Component:
                    UpdateEmissionColor(color, _ghostObjectMatInstance);
                    break;
                case TrackedObjectType.User:
                case TrackedObjectType.RightHand:
                case TrackedObjectType.LeftHand:
                    UpdateMaterialColor(color, _ghostObjectMatInstance);
                    break;
            }
        }

        private void UpdateMaterialColor(Color newColor, Material material)
        {
            // Example: a material with alpha 0.4 and a new colour of (0, 1, 0, 1) ends up as (0,
            // 1, 0, 0.4).
            newColor.a = material.color.a;
                
            material.color = newColor;
        }

        private void UpdateEmissionColor(Color newColor, Material material)
        {
            material.SetColor(EMISSION_COLOR_STRING,
                              new Color(newColor.r * EMISSION_FACTOR,
                                        newColor.g * EMISSION_FACTOR,
                                        newColor.b * EMISSION_FACTOR,
                                        1));
        }
    }
}
