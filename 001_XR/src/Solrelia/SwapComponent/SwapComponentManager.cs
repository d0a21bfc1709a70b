using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using XR;
using XR.External;
using XR.General;
using XR.MultiUserClient;
using XR.ProductionLayout;
using XR.SwapMaterial;
using XR.Utility;
using TS_Outlines;

namespace Solrelia.SwapComponent
{
    /// <summary>
    /// Manager class for controlling swap component functionality
    /// </summary>
    public class SwapComponentManager : MonoBehaviour, ISwapComponentActionHandler
    {
        /// <summary>
        /// Instance references to the SwapComponentConfigurationManager and SwapComponentPanel
        /// </summary>
        [SerializeField]
        private SwapComponentConfigurationManager _swapComponentConfigurationManager = null;

        [SerializeField]
        private SwapComponentPanel _swapComponentPanel = null;

        [SerializeField]
        private SwapComponentContentPanel _swapComponentContentPanel = null;

        [SerializeField]
        private SwapComponentLinkingPanel _swapComponentLinkingPanel = null;

        /// <summary>
        /// Manager references to get loaded component and alignment information
        /// </summary>
        [SerializeField]
        private ComponentManager _compManager = null;

        [SerializeField]
        private Toggle _alignmentToggle = null;

        [Header("Manager Instance References")]
        [SerializeField]
        private InteractionMenuLayoutManager _interactionMenuLayoutManager = null;

        [SerializeField]
        private Solrelia.Alignment.AlignmentManager _alignmentManager = null;

        [SerializeField]
        private ProductionLayoutManager _productionLayoutManager = null;

        /// <summary>
        /// Outline Properties
        /// </summary>
        [Header("Outline Properties")]
        [SerializeField]
        private Color _outlineColour = Color.white;

        [SerializeField]
        private float _outlineWidth = 2f;

        [SerializeField]
        private Color _matchingComponentsOutlineColour = Color.white;

        /// <summary>
        /// Private variable declaration
        /// OriginalComponentModels - Dictionary of loaded original components to their corresponding OriginalComponentModel, if any
        /// NextSwappedComponentInstance - Decrements each time an alternative model component is loaded to maintain unique instance IDs for each model
        /// MatchingOutlinesDictionary - Dictionary of loaded matching components to their corresponding outline
        /// </summary>
        private Dictionary<ComponentInstance, OriginalComponentModel> _originalComponents = new Dictionary<ComponentInstance, OriginalComponentModel>();
        private int _nextSwappedComponentInstance = -1;

        private Dictionary<ComponentInstance, Tuple<GameObject, OutlineExt>> _matchingOutlinesDictionary = new Dictionary<ComponentInstance, Tuple<GameObject, OutlineExt>>();

        /// <summary>
        /// Instance references to each manager
        /// </summary>
        private Solrelia.OpenXR.GestureManager _gestureManager;
        private SwapMaterialManager _swapMaterialManager;
        private Minimap.MinimapManager _minimapManager;

        /// <summary>
        /// The currently hovered over object and corresponding instance if it has a component
        /// </summary>
        private GameObject _currentHoveredOverObject = null;
        private ComponentInstance _currentInstance = null;

        /// <summary>
        /// The ray caster and pointing event references
        /// </summary>
        private GazeRayHandler _pointerRayHandler;
        private bool _monitoringSelection = false;

        /// <summary>
        /// Delegate and action lists used to delay swap component edits by up to 0.5s until my late-join state is processed
        /// </summary>
        private List<Action> _delayedSwapCommands = new List<Action>();

        private bool _isLoading = true; // Blocks requests before the app is fully loaded
        public bool IsLoaded // Returns true if app is loaded and the late join state has been processed
        {
            // Ready only after both the app load and the late-join state have completed.
            get { return !_isLoading && _lateJoinStateProcessed; }
        } 

        /// <summary>
        /// Track whether the minimap has already been reset by selection outline before deselecting
        /// </summary>
        private bool _minimapCleared = false;

        /// <summary>
        /// Whether the SwapComponentManager's OnPrimaryTriggerDown has been bound
        /// </summary>
        private bool _triggerPressBound = false;

        /// <summary>
        /// Instance reference to the swap component action listener in my applicationManager
        /// </summary>
        private ISwapComponentActionListener _actionListener;

        /// <summary>
        /// Host specific variables and public accessors
        /// </summary>
        private bool _isHost = false;
        private bool _initialStateSet = false;
        public void SetActiveState(bool isActive)
        {
            // The first call always runs, even when the host state is unchanged, so the panel and
            // constraints get their initial state.
            if (_isHost != isActive || !_initialStateSet)
            {
                // Attempt to find action listener if it hasn't been applied yet. Sometimes the port connections are slow to become ready.
                if (_actionListener == null) { _actionListener = ApplicationManager.Instance.SwapComponentActionListener; }

                _isHost = isActive;

                // Losing host status drops the current selection and its outlines.
                if (!_isHost) { ClearCurrentSelection(); }

                // Set the panel host display state to start and/or clear any running coroutines on switching teamstates
                _swapComponentPanel.SetPanelHostDisplayState(_isHost);

                // If I have any swapped components, enable / disable their local position constraints according to my team state
                foreach (KeyValuePair<ComponentInstance, OriginalComponentModel> kvp in _originalComponents)
                {
                    // Only the host keeps the swapped models' local parent constraints active.
                    kvp.Value.ChangeActiveParentConstraint(_isHost);
                }

                _initialStateSet = true;
            }
        }

        /// <summary>
        /// Called by remote networkSwapComponentLogger when the host has made a swap selection
        /// </summary>
        /// <param name="instanceID"></param>
        /// <param name="alternativeIndex"></param>
        /// <param name="alternativeGUID"></param>
        /// <param name="alternativeModelActive"></param>
        public void LoadAlternativeModel(int instanceID, int alternativeIndex, System.Guid alternativeGUID, bool alternativeModelActive)
        {
            ComponentInstance component = null;
            bool managerIsReady = false;
            // If I'm ready to process requests because my delayed request action list is empty...
            if (_delayedSwapCommands.Count == 0)
            {
                // ... and a layout exists ...
                if (ProductionLayoutManager.Instance != null)
                {
                    // ... get the component ...
                    component = _compManager.GetComponentForInstance(instanceID);
                    // ... and if the layout has finished loaded with this component in it ...
                    if (ProductionLayoutManager.Instance.HasLayoutLoaded && !ProductionLayoutManager.Instance.IsLoading)
                    {
                        //... allow new requests to be made
                        managerIsReady = true;
                    }
                }
                // ... or if there is no layout present...
                else
                {
                    // ... the request can be made now if the component is found, otherwise it is retried later
                    component = _compManager.GetComponentForInstance(instanceID);

                    if (component != null)
                    {
                        managerIsReady = true;
                    }
                }
            }

            // If I'm ready to make the alternative swap request now...
            if (managerIsReady)
            {
                if (component == null) { return; }
                CADFile alternativeModel = BaseLibraryManager.Instance.GetCADFileFromGUID(alternativeGUID);
                int altCompInstance = 0; // Used but discarded
                // The out instance ID is required by the signature, but a remote-driven swap does
                // not use it.
                SwapComponentForAlternative(component, alternativeModel, false, out altCompInstance, alternativeIndex, alternativeModelActive);
            }
            // ... or if the layout manager isn't ready yet then store the request for processing after it is ready and request Late Join State Processing
            else
            {
                // The component is looked up again when the command runs, because the one found
                // now may be gone or replaced by then. If it is no longer found, the command does
                // nothing.
                Action requestAction = () =>
                {
                    // Certain circumstances (like an xml that replaces the entire assembly) mean that when this is run, the component will already...
                    // ...have been removed from the manager's dictionary. So search for it again to be sure
                    ComponentInstance delayedAttemptAtComponent = _compManager.GetComponentForInstance(instanceID);
                    if (delayedAttemptAtComponent != null)
                    {
                        CADFile alternativeModel = BaseLibraryManager.Instance.GetCADFileFromGUID(alternativeGUID);

                        int altCompInstance = 0; // Used but discarded
                        // Queued swaps pass the current host flag, whereas the immediate path
                        // passes false. The host flag controls the blocking progress panel and the
                        // alternative's active constraint.
                        SwapComponentForAlternative(delayedAttemptAtComponent, alternativeModel, _isHost, out altCompInstance, alternativeIndex, alternativeModelActive);
                    }
                };

                _delayedSwapCommands.Add(requestAction);

                // Start the coroutine that processes the delayed swap commands once the layout is ready
                if (!_isProcessingRequests)
                {
                    StartCoroutine(ProcessDelayedRequests());
                }
            }
        }

        /// <summary>
        /// Called by remote networkSwapComponentLogger when the host has reset a component
        /// </summary>
        /// <param name="instanceID"></param>
        public void ResetToOriginal(int instanceID)
        {
            ComponentInstance component = null;
            bool managerIsReady = false;
            // If I'm ready to process requests because my delayed request action list is empty...
            if (_delayedSwapCommands.Count == 0)
            {
                // ... and a layout exists ...
                if (ProductionLayoutManager.Instance != null)
                {
                    // ... get the component ...
                    component = _compManager.GetComponentForInstance(instanceID);
                    // ... and if the layout has finished loaded with this component in it ...
                    if (ProductionLayoutManager.Instance.HasLayoutLoaded && !ProductionLayoutManager.Instance.IsLoading)
                    {
                        //... allow new requests to be made
                        managerIsReady = true;
                    }
                }
                // ... or if there is no layout present...
                else
                {
                    // ... the request can be made now if the component is found, otherwise it is retried later
                    component = _compManager.GetComponentForInstance(instanceID);

                    if (component != null)
                    {
                        managerIsReady = true;
                    }
                }
            }

            if (managerIsReady)
            {
                // A reset is applied only to components that have an original model and are
                // currently swapped. Anything else is ignored.
                if (component != null && _originalComponents.ContainsKey(component) && _originalComponents[component].IsCurrentlySwapped)
                {
                    ResetComponent(component);
                    _minimapManager.UpdateMapRender();
                }
            }
            else
            {
                Action requestAction = () =>
                {
                    // Certain circumstances (like an xml that replaces the entire assembly) mean that when this is run, the component will already have been removed from the manager's dictionary.
                    ComponentInstance delayedAttemptAtComponent = _compManager.GetComponentForInstance(instanceID);

                    // The delayed reset applies the same swapped check, but against the component
                    // as it is found when the command runs.
                    if (delayedAttemptAtComponent != null && _originalComponents.ContainsKey(delayedAttemptAtComponent) && _originalComponents[delayedAttemptAtComponent].IsCurrentlySwapped)
                    {
                        ResetComponent(delayedAttemptAtComponent);
                        _minimapManager.UpdateMapRender();
                    }
                };

                _delayedSwapCommands.Add(requestAction);

                // Start the coroutine that processes the delayed swap commands once the layout is ready
                if (!_isProcessingRequests)
                {
                    StartCoroutine(ProcessDelayedRequests());
                }
            }
        }

        /// <summary>
        /// Whether my late join state has been processed
        /// </summary>
        private bool _lateJoinStateProcessed = false;
        public bool NetworkedLateJoinProcessed
        {
            get
            {
                // When the feature is disabled, this reports processed so that it never holds up
                // late-join completion.
                if (!_swapComponentEnabled) { return true; }
                else
                {
                    // If none are in process
                    return (_delayedSwapCommands.Count == 0 && _lateJoinStateProcessed);
                }
            }
        }
        public void ProcessedLateJoinState() { _lateJoinStateProcessed = true; }

        /// <summary>
        /// Whether the coroutine processing delayed swap commands is running
        /// </summary>
        private bool _isProcessingRequests = false;

        /// <summary>
        /// Whether the swap component feature is enabled in the preferences
        /// </summary>
        private bool _swapComponentEnabled = false;

        /// <summary>
        /// Stores src of any outline
        /// </summary>
        private GameObject _currentOutlinedItem = null;
        private OutlineExt _outline;

        /// <summary>
        /// Receives a string configurationXMLString from the networkSwapComponentManager, such as on string-message-received.
        /// Strings can be split into segments if they are longer than the maximum message buffer size, allocating them
        /// uniquely to the configurationSegmentsArray and re-assembling them all so long as they all exist.
        /// The first segment allocates the configurationSegmentsArray array.
        /// </summary>
        /// <param name="configurationSegment"></param>
        private string[] _configurationSegments;
        /// <summary>
        /// Segment 0 allocates a fresh array of totalSegments, which discards any partly received
        /// set. Later segments are ignored until segment 0 has arrived. Out-of-range indices are
        /// dropped, and a duplicate index overwrites the earlier text.
        /// </summary>
        public void ReceiveConfigurationXMLStringSegment(int totalSegments, int segmentIndex, string configurationSegment)
        {
            // Prepare array
            if (segmentIndex == 0)
            {
                if (totalSegments <= 0) { return; }
                _configurationSegments = new string[totalSegments];
            }
            else if (_configurationSegments == null) { return;  }

            if (segmentIndex < 0 || segmentIndex >= _configurationSegments.Length) { return; }
            
            _configurationSegments[segmentIndex] = configurationSegment;

            string xmlString = "";
            bool allSegmentsReceived = true;
            // Segments are joined in index order, not arrival order. For totalSegments 3 arriving
            // as 0, 2, 1, the XML is delivered only when 1 arrives, as seg0+seg1+seg2.
            for (int i = 0; i < _configurationSegments.Length; i++)
            {
                if (_configurationSegments[i] == null)
                {
                    allSegmentsReceived = false;
                }
                else
                {
                    xmlString += _configurationSegments[i];
                }
            }

            // The array is not cleared after delivery, so any further non-zero segment for the
            // same set reassembles and delivers the whole XML again.
            if (allSegmentsReceived)
            {
                OnAllConfigurationXMLStringSegmentsReceived(xmlString);
            }
        }

        /// <summary>
        /// Passes the swap configurations on to the configuration manager for processing
        /// </summary>
        public void ProcessSwapConfigurations()
        {
            _swapComponentConfigurationManager.ProcessSwapConfigurations();
        }

        /// <summary>
        /// Passes the newly-received networkedConfigurationXMLString on to the configuration manager
        /// </summary>
        private void OnAllConfigurationXMLStringSegmentsReceived(string configurationXMLString)
        {
            // An empty reassembled string is only logged and is never forwarded.
            if (string.IsNullOrEmpty(configurationXMLString)) { Debug.Log("No Configuration XML string received"); return; }
            _swapComponentConfigurationManager.ProcessNetworkedConfigurationXML(configurationXMLString);
        }

        /// <summary>
        /// Singleton instance of the manager
        /// </summary>
        public static SwapComponentManager Instance { get; private set; }

        /// <summary>
        /// Whether swaps and highlights apply to all components matching the selected one
        /// </summary>
        private bool _swapAllMatching = false;

        /// <summary>
        /// Sorts out bindings, sets up manager references and outline and secondary display colours that differ between poses
        /// </summary>
        private void Awake()
        {
            Instance = this;

            _gestureManager = Solrelia.OpenXR.GestureManager.Instance;
            _swapMaterialManager = BaseSwapMaterialManager.Instance;
            _minimapManager = Minimap.MinimapManager.Instance;
            _pointerRayHandler = OpenXR.GazeManager.Instance.PointerRay;
            _swapComponentEnabled = PreferenceManager.Instance.EnableSwapComponent;

            // Initialise the swap component content panel
            _swapComponentPanel.Initialise(this, _swapComponentEnabled);
            _swapComponentContentPanel.SetSwapComponentManager(this);

            if (_swapComponentEnabled)
            {
                // Bind to the action manager active action state select event to clear selections
                _swapComponentPanel.EstablishActionGroupLinking(_interactionMenuLayoutManager.LayoutActiveActionToggleGroupKey);
                CADFile[] validCADFilesFromCache = Managers.Get<FileCacheManager>().RequestModels();
                _swapComponentLinkingPanel.SetCADFiles(validCADFilesFromCache);
                _swapComponentContentPanel.SetCADFiles(validCADFilesFromCache);

                _actionListener = ApplicationManager.Instance.SwapComponentActionListener;
                if (_actionListener != null)
                {
                    _actionListener.SetActionHandler(this);
                }

                ManipulationManager.Instance.OnManipulationStateChange += SwapComponentInteractionBlocked;
                _alignmentManager.AlignmentActiveStateChanged += SwapComponentInteractionBlocked;

                _productionLayoutManager.ComponentLoaded += ComponentLoaded;
            }
        }

        /// <summary>
        /// Sets a flag to start monitoring selections of components or clears them
        /// </summary>
        /// <param name="isOn"></param>
        public void SetSelectionMode(bool isOn)
        {
            if (_monitoringSelection != isOn)
            {
                _monitoringSelection = isOn;

                if (_monitoringSelection)
                {
                    // Turn the alignment toggle off
                    if (_alignmentToggle != null)
                    {
                        _alignmentToggle.isOn = false;
                    }

                    // Clear all sub-panels
                    _swapComponentPanel.ClearPanels();

                    // Clear anything matching from the onToggle event to for a fresh selection
                    if (_swapAllMatching)
                    {
                        ClearMatchingComponents();
                    }

                    // The coroutine ends on its own when _monitoringSelection turns false.
                    StartCoroutine(MonitorComponentSelection());

                    // Bind the trigger press if this is the first time the coroutine is monitoring component selections
                    // ensuring only one listener of this event and therefore only once OnSelectionMade()
                    if (!_triggerPressBound)
                    {
                        _gestureManager.PrimaryControllerGestureHandler.TriggerPressed += OnSelectionMade;
                        _triggerPressBound = true;
                    }
                }
                // Unbind the trigger press when exiting the SwapComponent action state so that nothing is selected when trigger is pressed
                else if (!_monitoringSelection && _triggerPressBound)
                {
                    _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= OnSelectionMade;
                    _triggerPressBound = false;
                }
            }
        }

        /// <summary>
        /// Coroutine running continuously while the swap action state is active, highlighting hovered components or holding the last selected outline if nothing is selected
        /// </summary>
        /// <returns></returns>
        IEnumerator MonitorComponentSelection()
        {
            GameObject focusTempObject = null;
            ComponentInstance currentHoveredComponent = null;
            GameObject componentToOutline = null;
            bool replaceOutline = false;
            _minimapCleared = false;

            while (_monitoringSelection)
            {
                focusTempObject = _pointerRayHandler.FocusedObject;

                if (focusTempObject != null && focusTempObject != _currentHoveredOverObject)
                {
                    if (focusTempObject.GetComponentInParent<SceneryAssembly>())
                    {
                        currentHoveredComponent = null;
                    }
                    else
                    {
                        // Get the CAD model instance from the selected object
                        currentHoveredComponent = focusTempObject.GetComponentInParent<ComponentInstance>();

                        // Prevent a posedModel being selected
                        if (currentHoveredComponent != null && !currentHoveredComponent.CadFile.IsPosedModel)
                        {
                            //The gameObject for the outline was the gameObject within the componentInstance even if the swap had occured on the same model or another one
                            componentToOutline = currentHoveredComponent.gameObject;

                            // and finally cast the instance to be to the original object
                            if (currentHoveredComponent.AlternativeComponentModel != null)
                            {
                                // When an alternative model is hovered, the selection maps back to
                                // the original component. The panel and the swap dictionaries are
                                // keyed by originals, while the outline still goes on the hovered
                                // alternative object.
                                currentHoveredComponent = currentHoveredComponent.AlternativeComponentModel.OriginalComponentModel.ComponentInstance;
                            }
                        }
                        else
                        {
                            currentHoveredComponent = null;
                        }           
                    }

                    if (currentHoveredComponent != _currentInstance)
                    {
                        replaceOutline = true;
                    }
                }
                else if (focusTempObject == null)
                {
                    focusTempObject = null;
                    currentHoveredComponent = null;
                    replaceOutline = true;
                }

                _currentHoveredOverObject = focusTempObject;
                _currentInstance = currentHoveredComponent;

                if (replaceOutline)
                {
                    // Replace the outline with componentToOutline, unless currentInstance got nulled, then the componentToOutline is nulled along with it
                    ReplaceOutline(_currentInstance == null ? null : componentToOutline);

                    // Pass the new _currentInstance to the SwapComponentPanel
                    _swapComponentPanel.SetSelectedComponentInstance(currentHoveredComponent, false);
                    replaceOutline = false;
                }
                yield return null;
            }
            // Update the minimap colours after the last outline of component selection mode is removed in case the minimap got modified by the last selection
            _minimapManager.UpdateMapRender();
        }
        
        /// <summary>
        /// Called by SwapComponentPanel in response to a new componentInstance being assigned to the panel view
        /// When this is called by a Linking panel, the alternative gameobject becomes ready in alternativeModelComponentInstanceId
        /// When selecting a component normally (not through a LinkingPanel), nulls in alternativeModelComponentInstanceId which is out parameter discarded
        /// </summary>
        /// <param name="component"></param>
        /// <param name="alternativeModel"></param>
        /// <param name="isHost"></param>
        /// <param name="alternativeModelComponentInstanceID"></param>
        /// <param name="swappedComponentInstance"></param>
        public void AlternativeModelSwapSelected(ComponentInstance component, CADFile alternativeModel, bool isHost, out int alternativeModelComponentInstanceID, int swappedComponentInstance = 0)
        {
            alternativeModelComponentInstanceID = 0;

            SwapComponentForAlternative(component, alternativeModel, isHost, out alternativeModelComponentInstanceID, swappedComponentInstance);

            // If any instances are set to highlight AND swap together, swap all matching
            if (_swapAllMatching)
            {
                List<ComponentInstance> matchingInstances = _compManager.GetMatchingComponentInstances(component);

                for (int i = 0; i < matchingInstances.Count; i++)
                {
                    // Include a lambda for the action of checking whether a matching alternative model is selected, and highlighting it too if it is
                    SwapComponentForAlternative(matchingInstances[i], alternativeModel, isHost, out alternativeModelComponentInstanceID, swappedComponentInstance, true,
                        (componentInstance) =>
                        {
                            // If the newly loaded model is the hovered object, highlight the matching components
                            if (_currentInstance == component) { HighlightMatchingComponent(componentInstance); }
                        }
                        );
                }
            }
        }

        /// <summary>
        /// Returns a component to its original state
        /// </summary>
        public void ResetSelectedComponent()
        {
            if (_currentInstance != null && _originalComponents.ContainsKey(_currentInstance))
            {
                if (_originalComponents[_currentInstance].IsCurrentlySwapped)
                {
                    ResetComponent(_currentInstance);

                    // Ensure the new outline is put back on the current component when swapping back to the original object
                    ReplaceOutline(_currentInstance.gameObject);

                    // Reset matching states too
                    if (_swapAllMatching)
                    {
                        List<ComponentInstance> matchingInstances = _compManager.GetMatchingComponentInstances(_currentInstance);
                        for (int i = 0; i < matchingInstances.Count; i++)
                        {
                            if (_originalComponents.ContainsKey(matchingInstances[i])) { ResetComponent(matchingInstances[i]); }
                        }

                        // Matching highlights are rebuilt so they sit on the originals again
                        // rather than on the hidden alternatives.
                        HighlightMatchingComponents(matchingInstances);
                    }
                }
            }
        }

        /// <summary>
        /// Sets the current model configuration to be its original components
        /// </summary>
        public void ResetAllComponents()
        {
            bool resetAnyComponents = false;
            foreach (KeyValuePair<ComponentInstance, OriginalComponentModel> kvp in _originalComponents)
            {
                if (kvp.Value.IsCurrentlySwapped)
                {
                    ResetComponent(kvp.Key);
                    // Put the outline back on the original of the currently selected component
                    if (kvp.Key == _currentInstance) { ReplaceOutline(_currentInstance.gameObject); }
                    resetAnyComponents = true;
                }
            }

            // Reset the minimap render if any components are found to have been swapped earlier
            if (resetAnyComponents) { _minimapManager.UpdateMapRender(); }
        }

        /// <summary>
        /// Called by the original component model when it unloads and clears it from dictionary of original components, to avoid reswapping/locking destroyed meshes.
        /// </summary>
        /// <param name="originalComponentModel"></param>
        public void OriginalComponentRemoved(OriginalComponentModel originalComponentModel)
        {
            ComponentInstance component = originalComponentModel.ComponentInstance;

            // Removing the entry stops later resets, locks or saves from touching the destroyed
            // model. The host also tells the listener to forget the instance.
            if (component != null && _originalComponents.ContainsKey(component))
            {
                _originalComponents.Remove(component);

                // Clear the component from the network manager / remote actionlistener if this was removed by an xml
                if (_isHost && _actionListener != null) { _actionListener.RemoveModel(component.InstanceId); }
            }
        }

        /// <summary>
        /// Sets the lock state of a given componentInstance that has an original component model
        /// </summary>
        public void SetComponentsLockedState(ComponentInstance component, ComponentType componentState)
        {
            if (_originalComponents.ContainsKey(component))
            {
                _originalComponents[component].SetLockedState(componentState);
            }
        }

        /// <summary>
        /// Sets the grouped state of a given componentInstance that has an original component model
        /// </summary>
        public void SetComponentsGroupedState(ComponentInstance component, int groupIndex)
        {
            if (_originalComponents.ContainsKey(component))
            {
                _originalComponents[component].SetGroupedState(groupIndex);
            }
        }

        /// <summary>
        /// Invoked from the toggle of the same name on the SwapComponentPanel
        /// </summary>
        /// <param name="active"></param>
        public void SetSelectAll(bool active)
        {
            _swapAllMatching = active;

            // Turning swap-all on with a selection outlines every match; turning it off, or having
            // no selection, clears all matching outlines.
            if (_swapAllMatching && _currentInstance != null)
            {
                // Highlight all matching components and set _swapAllMatching to true to highlight any new matching hovers along with the next swap
                HighlightMatchingComponents(_compManager.GetMatchingComponentInstances(_currentInstance));
            }
            else
            {
                ClearMatchingComponents();
            }
        }

        /// <summary>
        /// Called on reset
        /// </summary>
        public void ClearSelection()
        {
            ClearCurrentSelection();
        }
        
        /// <summary>
        /// Store a list of component instances, original instance ids and their alternative instance ids for use in an XML at a later time
        /// Called by the SwapComponentConfigurationManager
        /// </summary>
        /// <returns></returns>
        public List<SwappedComponentInstance> GetCurrentModelConfiguration()
        {
            List<SwappedComponentInstance> swappedComponentInstances = new List<SwappedComponentInstance>();

            foreach (KeyValuePair<ComponentInstance, OriginalComponentModel> kvp in _originalComponents)
            {
                // Only swapped components are saved. The loaded-as ID is the same as the
                // alternative instance ID.
                if (kvp.Value.IsCurrentlySwapped)
                {
                    SwappedComponentInstance swappedComponentIDs = new SwappedComponentInstance();
                    swappedComponentIDs.OriginalInstanceID = kvp.Key.InstanceId;
                    swappedComponentIDs.OriginalCADFileGuid = kvp.Key.CadFile.Id.ToString();
                    AlternativeComponentModel currentArrangement = kvp.Value.CurrentAlternativeComponentModel;
                    swappedComponentIDs.AlternativeInstanceID = currentArrangement.ComponentInstanceID;
                    swappedComponentIDs.AlternativeCADFileGuid = currentArrangement.AlternativeModelCADFile.Id.ToString();
                    swappedComponentIDs.LoadedAsInstanceID = currentArrangement.ComponentInstanceID;
                    swappedComponentInstances.Add(swappedComponentIDs);
                }
            }
            return swappedComponentInstances;
        }

        /// <summary>
        /// Called to reset to original configuration when an xml is loaded or the app is recentered
        /// </summary>
        public void ResetToOriginalConfiguration()
        {
            // Component swaps are reset first, then materials.
            ResetAllComponents();
            _swapMaterialManager.ResetAllMaterials(false);
        }

        /// <summary>
        /// Send the host's swap component xml off to be sent over the data channel
        /// </summary>
        public void NetworkSwapComponentConfigurationSave(string swapComponentConfigurationXMLString)
        {
            if (_isHost && _actionListener != null)
            {
                // Configurations over 1320 bytes, measured in the default encoding, are sent as
                // indexed segments, each carrying the total count so the receiver can size its
                // array. For example, three chunks are sent as (3,0), (3,1) and (3,2).
                if (Encoding.Default.GetByteCount(swapComponentConfigurationXMLString) > 1320)
                {
                    // Split the configuration string into however many segments keep the data channel messages within their size limit
                    List<string> configurationStringSegments = swapComponentConfigurationXMLString.ChunksUpTo(1320);

                    for (int i = 0; i < configurationStringSegments.Count; i++)
                    {
                        Debug.LogWarning("Split string length = " + configurationStringSegments[i].Length + ", Byte size = " + Encoding.Default.GetByteCount((configurationStringSegments[i])));
                        _actionListener.SetConfigurationXMLString(configurationStringSegments.Count, i, configurationStringSegments[i]);
                    }
                }
                else
                {
                    // Small configurations still go through the segmented path, as a single
                    // segment with index 0 of 1.
                    _actionListener.SetConfigurationXMLString(1, 0, swapComponentConfigurationXMLString);
                }
            }
        }

        /// <summary>
        /// Swaps a component instance with an alternative model of CADFile. 
        /// Instantiates a raw model for alternativeModel that loads with this instance, then loads that into an alternativeComponentModel hierarchy
        /// Passes the parent transform to the originalComponentModel initialiser, which adds the composite menu to the same hierarchy and controls the parent constraint
        /// The prefab parent is returned to be first parent of the parent constraint chosen in the SwapManager
        /// </summary>
        private void SwapComponentForAlternative(ComponentInstance component, CADFile alternativeModel, bool isHost, out int alternativeModelComponentInstanceID, int swappedComponentInstance = 0, bool alternativeModelVisibility = true, Action<ComponentInstance> onSwapCompleteAction = null)
        {
            alternativeModelComponentInstanceID = 0;

            // Add the original component model as a component to the instance gameobject after adding a parent constraint
            OriginalComponentModel originalComponentModel = null;

            // If we haven't swapped this original component before
            if (!_originalComponents.ContainsKey(component))
            {
                originalComponentModel = component.gameObject.AddComponent<OriginalComponentModel>();
                originalComponentModel.SetOriginalComponentModel(this, component);
                _originalComponents.Add(component, originalComponentModel);
            }
            else
            {
                originalComponentModel = _originalComponents[component];
            }

            // Check if this piece has already been loaded through a previous swap
            int existingAlternativeIndex = 0;

            // If this alternative was already loaded for this original, it is re-enabled instead
            // of being loaded again, and the out ID returns its existing instance ID.
            if (originalComponentModel.CheckAlternativeModelAlreadyLoaded(alternativeModel, out existingAlternativeIndex, out alternativeModelComponentInstanceID))
            {
                originalComponentModel.EnableExistingAlternativeModel(existingAlternativeIndex, isHost);

                if(onSwapCompleteAction != null)
                {
                    onSwapCompleteAction(component);
                }
                else
                {
                    ChangeOutlineOnSelectedComponent();
                } 

                _minimapManager.UpdateMapRender();
                if (_isHost && _actionListener != null) { _actionListener.LoadAlternativeModel(component.InstanceId, alternativeModelComponentInstanceID, alternativeModel.Id.ToString()); }
            }
            else // Otherwise load it as a new saved model
            {
                if (isHost) _swapComponentContentPanel.SetBlockingProgressPanelState(true);

                // Alternative models are loaded under negative instance IDs that count down from
                // -1. A caller-supplied ID, for example one received from the host, resets the
                // counter. After the load the counter is decremented, so receiving -5 makes the
                // next locally chosen ID -6.
                if (swappedComponentInstance != 0)
                {
                    _nextSwappedComponentInstance = swappedComponentInstance;
                }
                else
                {
                    swappedComponentInstance = _nextSwappedComponentInstance;
                }
                alternativeModelComponentInstanceID = swappedComponentInstance;

                // Assign the acquired alternative model to a temporary componentInstance so that we can set up the alternative model reference
                Action<Transform> processAlternativeModel = (transform) =>
                    {
                        // Add an alternative component model component to the root transform of the newly loaded raw component prefab
                        AlternativeComponentModel alternativeComponentModel = transform.gameObject.AddComponent<AlternativeComponentModel>();
                        // The instance for the new alternative is fetched by the swapped ID that
                        // was just used to load it.
                        alternativeComponentModel.SetAlternativeProperties(originalComponentModel, alternativeModel, _compManager.GetComponentForInstance(swappedComponentInstance));

                        // Pass on the transform of the prefab upon loading to the originalComponentModel, along with a boolean declaring the visible state of the new alternative model
                        originalComponentModel.AlternativeComponentModelLoaded(alternativeComponentModel, isHost, alternativeModelVisibility);

                        // Optionally use the onSwapCompleteAction bool for processing after the swap, such as adding an outline when alternative models load through linking panel presses
                        if (onSwapCompleteAction != null)
                        {
                            onSwapCompleteAction(component);
                        }
                        else
                        {
                            ChangeOutlineOnSelectedComponent();
                        }

                        // Get the mesh node VM's and put in the delta between their positions into an OFFSET parent that adds a parent constraint to the active componentNameVM's
                        // This was required as some alternative prefab MeshNodeVM's are parented and offset, while some are moved to zero
                        int numAlternateTransformChildren = alternativeComponentModel.transform.childCount;
                        // The children are collected before any of them is reparented, because
                        // moving them under the offset object changes childCount and the child
                        // indices during iteration.
                        List<Transform> AlternateTransformChildren = new List<Transform>();
                        for (int i = 0; i < numAlternateTransformChildren; i++)
                        {
                            AlternateTransformChildren.Add(alternativeComponentModel.transform.GetChild(i));
                        }

                        Vector3 originalMeshNodeRelativeOffset = originalComponentModel.ComponentInstance.MeshNodeVM.transform.localPosition;
                        Vector3 alternateMeshNodeRelativeOffset = alternativeComponentModel.ComponentInstance.MeshNodeVM.transform.localPosition;
                        // The offset parent moves the alternative's mesh node so that it lines up
                        // with the original's mesh node. For example, an original at (0,1,0) and
                        // an alternative at (0,0,0) give an offset of (0,1,0).
                        Vector3 meshNodeRelativeOffsetDelta = originalMeshNodeRelativeOffset - alternateMeshNodeRelativeOffset;

                        GameObject alternativeModelOffsetTransform = Instantiate(new GameObject("alternativeModelOffset"), alternativeComponentModel.transform);

                        // Put the alternative transform's components inside the new hierarchy below the offset parent with the parent constraint
                        for (int i = 0; i < numAlternateTransformChildren; i++)
                        {
                            AlternateTransformChildren[i].SetParent(alternativeModelOffsetTransform.transform);
                        }

                        // The delta is applied after the children are moved, so they keep their
                        // own local positions under the offset parent.
                        alternativeModelOffsetTransform.transform.localPosition = meshNodeRelativeOffsetDelta;

                        // Update the minimap to have this component constrained by the root gameobject of its new prefab component, if that prefab was set to show straight away
                        if (alternativeModelVisibility)
                        {
                            _minimapManager.UpdateMapRender();
                        }

                        // Let the host know it can clean up its blocking UI and send a switched notification to other clients.
                        if (isHost) _swapComponentContentPanel.SetBlockingProgressPanelState(false);
                    };

                // The alternative is loaded under the chosen swapped instance ID, and
                // processAlternativeModel receives the loaded root transform.
                ProductionLayoutManager.Instance.LoadModel(alternativeModel, swappedComponentInstance, true, true, processAlternativeModel, new List<Guid>(), null);

                // If I'm the host, send my myModelAlignmentLogger a load alternative model action
                if (_isHost && _actionListener != null)
                {
                    // Only the host broadcasts swaps. Clients apply received swaps without echoing
                    // them back.
                    _actionListener.LoadAlternativeModel(component.InstanceId, swappedComponentInstance, alternativeModel.Id.ToString());
                }
                // The counter is decremented once the load has been requested, whether or not the
                // load callback has already run.
                _nextSwappedComponentInstance--;
            }
        }

        /// <summary>
        /// Handles a specific component instance being reset to its original component instance
        /// </summary>
        private void ResetComponent(ComponentInstance component)
        {
            // The host broadcasts the original's instance ID, so clients reset the same entry.
            _originalComponents[component].ReturnToOriginalModel();
            // Update the minimap colour change for this component reset
            _minimapManager.UpdateMapRender();

            // If I'm the host, send the action listener a reset to original action
            if (_isHost && _actionListener != null) { _actionListener.ResetToOriginal(_originalComponents[component].ComponentInstance.InstanceId); }
        }

        /// <summary>
        /// Handles changing the outline to the chosen alternative model if it is swapped, and the original component if not.
        /// </summary>
        private void ChangeOutlineOnSelectedComponent()
        {
            if (_currentInstance != null && _originalComponents.ContainsKey(_currentInstance))
            {
                if (_originalComponents[_currentInstance].IsCurrentlySwapped)
                {
                    // When the component is swapped, the outline goes on the active alternative's
                    // object rather than on the hidden original.
                    ReplaceOutline(_originalComponents[_currentInstance].CurrentAlternativeComponentModel.gameObject);
                }
                else
                {
                    ReplaceOutline(_currentInstance.gameObject);
                }
            }
        }

        /// <summary>
        /// Handles single outline hover replacement as well as no outline from no selection
        /// </summary>
        /// <param name="newObjectToOutline"></param>
        private void ReplaceOutline(GameObject newObjectToOutline)
        {
            // Re-outlining the same object is a no-op, which avoids destroying and re-adding its
            // OutlineExt every frame while it stays hovered.
            if (_currentOutlinedItem == newObjectToOutline) { return; }

            // Remove the current outline
            if (_outline != null)
            {
                Destroy(_outline);
            }

            // Update the minimap to refresh after the most recent selection activities
            if (_monitoringSelection && !_minimapCleared)
            {
                _minimapManager.UpdateMapRender();
                _minimapCleared = true;
            }

            // Apply the new outline if selecting a new object
            if (newObjectToOutline != null)
            {
                _outline = newObjectToOutline.AddComponent<OutlineExt>();
                SetOutlineProperties();
            }

            _currentOutlinedItem = newObjectToOutline;
        }

        /// <summary>
        /// Handles the initial setting / post-switching of outline colour /render state on preference changes
        /// </summary>
        public void ChangeOutlineProperties(Color outlineColour, float outlineWidth)
        {
            _outlineColour = outlineColour;
            _outlineWidth = outlineWidth;

            SetOutlineProperties();
        }

        /// <summary>
        /// Applies the outline colour and width to the current outline
        /// </summary>
        private void SetOutlineProperties()
        {
            if (_outline != null)
            {
                _outline.OutlineColor = _outlineColour;
                _outline.OutlineWidth = _outlineWidth;
                _outline.UpdateMaterialProperties();
            }
        }

        /// <summary>
        /// Triggered by pressing the primary gesture trigger while a component is being selected, passes the _currentInstance to the SwapComponentPanel
        /// </summary>
        private void OnSelectionMade()
        {
            if (_currentInstance != null)
            {
                // Ignore canvases above the scene proper
                if (!_pointerRayHandler.IsOnUI)
                {
                    _swapComponentPanel.SetSelectedComponentInstance(_currentInstance, true);

                    // Outline components matching _currentInstance if the _swapAllMatching / _selectAllToggle option is on
                    if (_swapAllMatching)
                    {
                        HighlightMatchingComponents(_compManager.GetMatchingComponentInstances(_currentInstance));
                    }
                }
            }
            else
            {
                ClearCurrentSelection();
            }
        }

        /// <summary>
        /// Clears all selections and panels
        /// </summary>
        private void ClearCurrentSelection()
        {
            ReplaceOutline(null);

            // Clear all sub-panels
            _swapComponentPanel.ClearPanels();

            // Clear anything matching the last selection if all was pressed before
            if (_swapAllMatching)
            {
                ClearMatchingComponents();
            }

            _currentInstance = null;
            _swapComponentPanel.SetSelectedComponentInstance(_currentInstance, false);
        }

        /// <summary>
        /// Checks for any existing highlighted dictionary entries that match next newly loaded alternative model
        /// </summary>
        /// <param name="matchingComponent"></param>
        private void HighlightMatchingComponent(ComponentInstance matchingComponent)
        {
            GameObject componentInstanceOutlineReceiver = matchingComponent.gameObject;

            // The outline goes on the visible object: the active alternative if the component is
            // swapped, otherwise the original.
            if (_originalComponents.ContainsKey(matchingComponent) && _originalComponents[matchingComponent].IsCurrentlySwapped)
            {
                componentInstanceOutlineReceiver = _originalComponents[matchingComponent].CurrentAlternativeComponentModel.gameObject;
            }

            // Check the instance doesn't already have an outline on it already before creating or updating a dictionary entry
            bool hasOutlineAlready = true;
            // A new entry is added and then outlined. An entry whose object has changed has its
            // old outline destroyed and is re-outlined. An entry already on the same object is
            // left alone.
            if (!_matchingOutlinesDictionary.ContainsKey(matchingComponent))
            {
                _matchingOutlinesDictionary.Add(matchingComponent, null);
            }
            else if (_matchingOutlinesDictionary[matchingComponent].Item1 != componentInstanceOutlineReceiver)
            {
                Destroy(_matchingOutlinesDictionary[matchingComponent].Item2);
            }
            else
            {
                hasOutlineAlready = false;
            }

            // Outline the currentMatching component, or the swapped in alternative of a previously outlined original component
            if (hasOutlineAlready)
            {
                OutlineExt outline = componentInstanceOutlineReceiver.AddComponent<OutlineExt>();
                outline.OutlineColor = _matchingComponentsOutlineColour;
                outline.OutlineWidth = _outlineWidth;
                outline.UpdateMaterialProperties();
                _matchingOutlinesDictionary[matchingComponent] = new Tuple<GameObject, OutlineExt>(componentInstanceOutlineReceiver, outline);
            }
        }

        /// <summary>
        /// Outlines a number of components, while removing the outlines from any previously outlined components. 
        /// Always outlines the lastly selected component, and any components it matches the modelID with.
        /// </summary>
        /// <param name="matchingComponents"></param>
        private void HighlightMatchingComponents(List<ComponentInstance> matchingComponents)
        {
            // Existing matching outlines are removed first, so only the new list ends up outlined.
            ClearMatchingComponents();

            for (int i = 0; i < matchingComponents.Count; i++)
            {
                HighlightMatchingComponent(matchingComponents[i]);
            }
        }

        /// <summary>
        /// Removes all matching outlines and their reference to them
        /// </summary>
        private void ClearMatchingComponents()
        {
            foreach (KeyValuePair<ComponentInstance, Tuple<GameObject, OutlineExt>> kvp in _matchingOutlinesDictionary)
            {
                Destroy(kvp.Value.Item2);
            }

            // Clearing after the loop avoids changing the dictionary while it is being enumerated.
            _matchingOutlinesDictionary.Clear();
        }

        /// <summary>
        /// This coroutine processes the delayed swap commands once the layout has finished loading.
        /// Is called whenever a delayed request is added and the coroutine isn't already running, checking the layout state every 0.5s.
        /// </summary>
        /// <returns></returns>
        IEnumerator ProcessDelayedRequests()
        {
            _isProcessingRequests = true;
            // Polls every 0.5s while a layout manager exists but has not finished loading and
            // commands are still queued; if there is no layout manager at all, the loop is skipped
            // and the queue runs straight away.
            while (ProductionLayoutManager.Instance != null && (!ProductionLayoutManager.Instance.HasLayoutLoaded || ProductionLayoutManager.Instance.IsLoading) && _delayedSwapCommands.Count != 0)
            {
                yield return new WaitForSeconds(0.5f);
            }

            while (_delayedSwapCommands.Count != 0)
            {
                // Each command runs before it is removed, so the list stays non-empty while it
                // runs and any request arriving meanwhile is appended behind it rather than
                // jumping ahead. Commands therefore run strictly in arrival order.
                _delayedSwapCommands[0]();
                _delayedSwapCommands.RemoveAt(0);
            }

            _isProcessingRequests = false;
        }

        /// <summary>
        /// Blocks the swap component's use while manipulating anything by itself or through the alignment tools
        /// </summary>
        /// <param name="interactionBlocked"></param>
        private void SwapComponentInteractionBlocked(bool interactionBlocked)
        {
            _swapComponentPanel.SetInteractionModeBlockingPanelState(interactionBlocked);
        }

        /// <summary>
        /// If enabled, updates highlights for new components it previously noticed on load
        /// </summary>
        /// <param name="componentInstanceID"></param>
        private void ComponentLoaded(int componentInstanceID)
        {
            // Use the recently stored new instances outside of a hover if swapAllMatching is enabled when they are just loaded
            if (_currentInstance != null && _swapAllMatching)
            {
                ComponentInstance component = _compManager.GetComponentForInstance(componentInstanceID);
                // Newly loaded components that share the selected component's model ID are
                // outlined straight away while swap-all is on.
                if (component.ModelId == _currentInstance.ModelId) { HighlightMatchingComponent(component); }
            }
        }

        private void OnDestroy()
        {
            if (_swapComponentPanel != null)
            {
                _swapComponentPanel.DestroyPanel();
                Destroy(_swapComponentPanel.gameObject);
            }

            if (_actionListener != null)
            {
                // Detaching the handler stops the listener from calling back into a destroyed
                // manager.
                _actionListener.SetActionHandler(null);
            }
        }
    }
}
