using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Solrelia.OpenXR;
using XR.External;
using XR.Utility;

namespace XR.ProductionLayout
{
    public class CopyPasteManager : MonoBehaviour
    {
        /// <summary>
        /// A struct containing the necessary properties to display copied objects
        /// </summary>
        private struct CopiedComponentStruct
        {
            public CADFile cadFile;
            public Vector3 position;
            public Quaternion rotation;
            public ComponentInstance componentInstance;
            public bool posedModel;
            public int poseIndex;
        }

        public static CopyPasteManager Instance { get; private set; }

        [SerializeField] private GameObject _pastePlacementIndicator;
        
        private List<CopiedComponentStruct> _copiedComponents = new List<CopiedComponentStruct>();
        private Bounds _copiedBounds;
        private bool _copiedComponentsGrouped;
        private bool _isActive;
        private bool _pasting;
        private Vector3 _centralPasteLocation;
        private const float _indicatorHeight = 0.001f;
        private int _toPasteCount = -1;
        private int _pastedCount = -1;
        private bool _processingModel = false;

        private GestureManager _gestureManager;
        private LayoutBehaviour _layoutBehaviour;
        private GroupingManager _groupingManager;
        private GazeRayHandler _pointerRayHandler;

        private ILayoutActionListener _actionListener;

        /// <summary>
        /// The game object that is currently focused.
        /// </summary>
        private GameObject _focusedObject;

        private int _cadModelLayer;

        /// <summary>
        /// Turns state of copy paste on or off 
        /// </summary>
        /// <param name="isActive"></param>
        public void SetCopyPasteState(bool isActive)
        {
            _isActive = isActive;
            if (_isActive)
            {
                // Each activation adds handlers and starts both coroutines; the coroutines exit on
                // their own once _isActive is false, and the handlers are removed in the other
                // branch.
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed += PointerTriggerHandler;
                _gestureManager.PrimaryControllerGestureHandler.GripPressed += GripPressedHandler;
                StartCoroutine(MonitorCopySelection());
                StartCoroutine(PastePlacementEvaluator());
            }
            else
            {
                _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= PointerTriggerHandler;
                _gestureManager.PrimaryControllerGestureHandler.GripPressed -= GripPressedHandler;

                // handle when copy and paste mode terminates, ending visibility of a grid
                if (_focusedObject != null)
                {
                    var groupedComponent = _focusedObject.GetComponentInParent<GroupedComponent>();
                    if (groupedComponent != null)
                    {
                        GroupingManager.Instance.SetGroupingVisibility(groupedComponent.GroupedIndex, false);
                    }
                }
            }
        }
        
        /// <summary>
        /// Updates the scale of _pastePlacementIndicator to sit around the copied bounds
        /// </summary>
        public void UpdateBoundsScale()
        {
            // Scales the indicator to the copied bounds in world units. This relies on
            // _copiedBounds still holding the size Copy gave it; only its extents were divided.
            _pastePlacementIndicator.transform.localScale = _copiedBounds.size * BaseComponentManagerBase.Instance.WorldScale;
        }

        private IEnumerator MonitorCopySelection()
        {
            GameObject tempFocusedObject = null;

            // set focus to nothing
            _focusedObject = null;

            while (_isActive)
            {
                tempFocusedObject = _pointerRayHandler.FocusedObject;

                // handle gaze-based highlighting group when applicable
                if (tempFocusedObject != null)
                {
                    var groupedComponent = tempFocusedObject.GetComponentInParent<GroupedComponent>();
                    if (groupedComponent != null)
                    {
                        // Shows the group grid every frame while a grouped object is focused, not
                        // only when focus changes.
                        GroupingManager.Instance.SetGroupingVisibility(groupedComponent.GroupedIndex, true);
                    }
                }

                // focused object has changed
                if (tempFocusedObject != _focusedObject)
                {
                    // remove visibility of GroupedComponent grid if it has one (it will still have the GroupedComponent class even if object is not in a group)
                    if (_focusedObject != null)
                    {
                        var focusedObjectGroupedComponent = _focusedObject.GetComponentInParent<GroupedComponent>();
                        GroupedComponent tempFocusedObjectGroupedComponent = null;

                        if (tempFocusedObject != null)
                        {
                            tempFocusedObjectGroupedComponent = tempFocusedObject.GetComponentInParent<GroupedComponent>();
                        }

                        if (focusedObjectGroupedComponent != null)
                        {
                            // only if its not the same group, we can remove visibility (otherwise, do nothing and just keep grid active)
                            if (focusedObjectGroupedComponent != tempFocusedObjectGroupedComponent)
                            {
                                // if the tempFocusedObjectGroupedComponent is valid and if the grouping is the same, we don't remove the grid
                                if (tempFocusedObjectGroupedComponent != null && focusedObjectGroupedComponent.GroupedIndex != tempFocusedObjectGroupedComponent.GroupedIndex)
                                {
                                    GroupingManager.Instance.SetGroupingVisibility(focusedObjectGroupedComponent.GroupedIndex, false);
                                }
                                // otherwise we always remove grid if its a new object and not grouped OR there is not new object (grayspace)
                                else if (tempFocusedObjectGroupedComponent == null)
                                {
                                    GroupingManager.Instance.SetGroupingVisibility(focusedObjectGroupedComponent.GroupedIndex, false);
                                }
                            }
                        }
                    }

                    // confirm the focused object as the temporary one, complete the transfer
                    _focusedObject = tempFocusedObject;
                }

                yield return null;
            }
        }

        private void PointerTriggerHandler()
        {
            if (_pointerRayHandler.IsOnUI)
            {
                return;
            }

            var focusedObject = _pointerRayHandler.FocusedObject;
            // Copies only objects on the CAD model layer that are not part of the scenery, and
            // only when the pointer is not over UI.
            if (!_pasting && focusedObject != null && !focusedObject.GetComponentInParent<SceneryAssembly>()
                && focusedObject.layer == _cadModelLayer)
            {                
                var pointedComponentInstance = focusedObject.GetComponentInParent<ComponentInstance>();
                if (pointedComponentInstance != null)
                {
                    Copy(pointedComponentInstance);
                }
            }
        }

        private void GripPressedHandler()
        {
            // Ignores grip presses while a paste is still loading, so a second press cannot
            // interleave a new paste with the one in progress.
            if (!_pasting)
            {
                StartCoroutine(Paste());
            }
        }

        /// <summary>
        /// Places a 3d item ontop of copied items, generates items in needed placement
        /// </summary>
        /// <returns></returns>
        private IEnumerator PastePlacementEvaluator()
        {
            while (_isActive)
            {
                // The indicator is hidden while pasting so it does not follow the pointer as the
                // copies appear at the location fixed when the paste started.
                if (!_pasting && _copiedComponents.Count != 0)
                {
                    _pastePlacementIndicator.SetActive(true);

                    if (_pointerRayHandler.IsOnHologram && !_pointerRayHandler.IsOnUI)
                    {
                        // position is copied directly, offset by the half its own height so it sits exactly on top
                        _centralPasteLocation = _pointerRayHandler.Position;
                        // Lifts the centre by the copied half-height less the indicator's own
                        // thickness, so the indicator rests on the hit surface instead of sinking
                        // into it. For example, extents.y of 0.5 at a world scale of 2 raises the
                        // centre by (0.5 - 0.001) * 2 = 0.998.
                        _centralPasteLocation.y += (_copiedBounds.extents.y - _indicatorHeight) * BaseComponentManagerBase.Instance.WorldScale;
                    }
                    else
                    {
                        // Calculate this based on the extents of the object as well as location of controllers.
                        _centralPasteLocation = _pointerRayHandler.Origin + (2 * _pointerRayHandler.GazeDirection)
                            + (_copiedBounds.extents.magnitude * _pointerRayHandler.GazeDirection);

                        // Keeps the floating indicator from dropping below the floor. This
                        // compares against the raw extents, whereas the surface branch scales them
                        // by world scale.
                        if (_centralPasteLocation.y < _copiedBounds.extents.y)
                        {
                            _centralPasteLocation.y = _copiedBounds.extents.y;
                        }
                    }                   

                    _pastePlacementIndicator.transform.position = _centralPasteLocation;
                }
                else
                {
                    _pastePlacementIndicator.SetActive(false);
                }

                yield return null;
            }

            // If paste placement stops being evaluated, reflect that by hiding the indicator
            _pastePlacementIndicator.SetActive(false);
        }

        /// <summary>
        /// Creates a list of all instances of the component for ease of placement.
        /// </summary>
        /// <param name="componentToCopy"></param>
        private void Copy(ComponentInstance componentToCopy)
        {
            // Each copy replaces the previous one entirely, including whether it came from a
            // group.
            _copiedComponentsGrouped = false;

            _copiedComponents.Clear();

            List<ComponentInstance> componentsToCopy = new List<ComponentInstance>();

            // Uses GetComponent on the instance itself, so the whole group is copied only when the
            // GroupedComponent sits on that object.
            GroupedComponent gComponent = componentToCopy.GetComponent<GroupedComponent>();

            // If we pointed at a grouped component, iteratively record each component in that group.
            if (gComponent)
            {
                _copiedComponentsGrouped = true;

                List<GroupedComponent> groupToCopy = GroupingManager.Instance.GetGroupedCollection(gComponent.GroupedIndex);
                for (int i = 0; i < groupToCopy.Count; i++)
                {
                    // If this component has a replacement instance, copy that one in place 
                    if (groupToCopy[i].ComponentInstance.AlternativeComponentModel != null)
                    {
                        // A replaced part is copied as its original model's instance, so the paste
                        // recreates the original rather than the replacement.
                        componentsToCopy.Add(
                            groupToCopy[i].ComponentInstance.AlternativeComponentModel.OriginalComponentModel.ComponentInstance);
                    }
                    else
                    {
                        componentsToCopy.Add(groupToCopy[i].ComponentInstance);
                    }
                }
            }
            else
            {
                // If this component has a replacement instance, copy that one in place 
                if (componentToCopy.AlternativeComponentModel != null)
                {
                    componentToCopy = componentToCopy.AlternativeComponentModel.OriginalComponentModel.ComponentInstance;
                }

                componentsToCopy.Add(componentToCopy);
            }
           
            // The paste functionality for individual or grouped components is the same but bounds need to be determined based on number of components.
            _copiedBounds = GroupingManager.Instance.CalculateCollectiveBounds(componentsToCopy);

            // Add the components to be copied to a list. This makes it easier to transition from a component to a grouped component.
            for (int i = 0; i < componentsToCopy.Count; i++)
            {
                LayoutComponentPoseable layoutData = BaseComponentManagerBase.Instance.GetLayoutDataById(
                    componentsToCopy[i].InstanceId) as LayoutComponentPoseable;

                CopiedComponentStruct copiedItem = new CopiedComponentStruct();

                // Replaced part posed model
                if (layoutData != null)
                {
                    // Replaced part articulated model
                    if (layoutData.PoseableType != PoseableType.Solrelia)
                    {
                        // Only posed poseable models are copied; articulated ones are skipped, so
                        // _copiedComponents can end up shorter than componentsToCopy, and Paste
                        // counts only what was added.
                        continue;
                    }

                    copiedItem.cadFile = PoseableModelManager.Instance.GetPoseableModelByName(layoutData.Name);
                    copiedItem.posedModel = true;

                    var posedModelData = layoutData as LayoutComponentPoseable;
                    int index = 0;
                    // A pose string that fails to parse leaves the index at 0, so such a copy is
                    // pasted in pose 0.
                    int.TryParse(posedModelData.Pose, out index);
                    copiedItem.poseIndex = index;

                }
                // Normal CAD Model
                else
                {
                    copiedItem.cadFile = componentsToCopy[i].CadFile;
                    copiedItem.posedModel = false;
                }

                // Stores each part's offset from the collective bounds centre in unscaled units,
                // so Paste can multiply by whatever the world scale is at paste time. A part 0.4
                // world units right of centre at scale 2 is stored as 0.2.
                copiedItem.position = (componentsToCopy[i].transform.position - _copiedBounds.center.ToWorldSpace())
                                      / BaseComponentManagerBase.Instance.WorldScale;
                copiedItem.rotation = componentsToCopy[i].transform.rotation;
                copiedItem.componentInstance = componentsToCopy[i];
                _copiedComponents.Add(copiedItem);
            }

            _pastePlacementIndicator.transform.localScale = _copiedBounds.size;
            // Extents are divided only after the indicator scale has been set from size on the
            // line above, so the indicator keeps the full size while later placement maths works
            // on unscaled extents. Moving this line above would shrink the indicator.
            _copiedBounds.extents /= BaseComponentManagerBase.Instance.WorldScale;
        }
        
        /// <summary>
        /// Paste the copied items at the placement location
        /// </summary>
        /// <returns></returns>
        private IEnumerator Paste()
        {
            // Nothing copied yet, so the grip press does nothing.
            if (_copiedComponents.Count == 0)
            {
                yield break;
            }

            int groupingIndex = -1;

            // The instance is looked up again in case it was not available in Start. The paste is
            // dropped if it still cannot be found.
            if (_layoutBehaviour == null)
            {
                _layoutBehaviour = LayoutBehaviour.Instance;
                if (_layoutBehaviour == null)
                {
                    yield break;
                }
            }

            _pasting = true;
            // -1 in both counters marks that no paste has run; UpdatePasteRecords ends the paste
            // once the pasted count reaches this number.
            _toPasteCount = _copiedComponents.Count;
            _pastedCount = 0;

            // Records the panel state before pasting so it is minimised afterwards only if it was
            // not already showing when the paste began.
            bool addComponentPanelActive = AddComponentPanel.Instance.IsShowing;

            // Anything that is parented to the ComponentInstance script must be instatiated using the below function.
            for (int i = 0; i < _copiedComponents.Count; i++)
            {
                // Captures the loop index so the callback reads the entry it was issued for, even
                // if it runs after the loop variable has moved on.
                int currentIndex = i;
                
                // wait for instantiation and further logic to finish before proceeding to next copied component
                this._processingModel = true;
                // pass in a callback, unfortunately cant wait as StartCoroutine impossible here
                _layoutBehaviour.LoadCopiedComponent(_copiedComponents[currentIndex].cadFile, null, false, (trans) =>
                {
                    // calculate target position and rotation
                    var targetPosition = (_centralPasteLocation +
                                          (_copiedComponents[currentIndex].position *
                                              BaseComponentManagerBase.Instance.WorldScale));
                    var targetRotation = _copiedComponents[currentIndex].rotation;
                    var copiedGrouped = _copiedComponentsGrouped;

                    // apply to location and rotation
                    trans.position = targetPosition;
                    trans.rotation = targetRotation;
                    
                    // log transform result
                    trans.GetComponent<ComponentInstance>().UpdateTransform();
                    trans.GetComponent<ComponentInstance>().UpdateStartingPositionAndRotation();

                    // Set pose for posed models
                    if (_copiedComponents[currentIndex].posedModel)
                    {
                        XR.CharactersPosed.PoseController postController = trans.GetComponentInChildren<XR.CharactersPosed.PoseController>();
                        if (postController != null)
                        {
                            postController.ChangePose(_copiedComponents[currentIndex].poseIndex);
                        }
                    }

                    // group the new object if needed
                    if (copiedGrouped)
                    {
                        // One new group index is taken lazily by the first pasted part and shared
                        // by the rest through the captured local, so every pasted part joins the
                        // same new group, separate from the source group.
                        if (groupingIndex == -1)
                        {
                            // assign next grouping index
                            groupingIndex = GroupingManager.Instance.GetNextGroupIndex();
                        }
                        _groupingManager.SetUpGroupedComponent(groupingIndex, trans.gameObject,
                            trans.GetComponent<ComponentInstance>().Bounds);

                        // Notify grouping action
                        if (_actionListener != null)
                        {
                            var color = _groupingManager.GetMaterial(groupingIndex).color;
                            _actionListener.GroupComponent(trans.GetComponent<ComponentInstance>().InstanceId,
                                groupingIndex, new Vector3(color.r, color.g, color.b));
                        }
                    }
                   
                    // This is the only place that clears _processingModel. If the load never calls
                    // back, the waiting loop below and _pasting both stay set and further grip
                    // presses are ignored.
                    UpdatePasteRecords();
                });

                // wait until we finished instantiation of model and all logic
                while (this._processingModel)
                {
                    yield return null;
                }
            }

            if (!addComponentPanelActive)
            {
                AddComponentPanel.Instance.MinimisePanel();
            }
        }

        private void UpdatePasteRecords()
        {
            // increment paste record count
            this._pastedCount++;

            // done processing a model, we can break the waiting loop
            _processingModel = false;

            // if we have all components that need to be pasted we are done with the process
            if (_toPasteCount == _pastedCount)
            {
                _pasting = false;
            }
        }

        private void Start()
        {
            // Only the first instance becomes the singleton; later ones still set up their own
            // references.
            if (Instance == null)
            {
                Instance = this;
            }

            _gestureManager = GestureManager.Instance;
            _layoutBehaviour = LayoutBehaviour.Instance;
            _groupingManager = GroupingManager.Instance;
            _pointerRayHandler = GazeManager.Instance.PointerRay;
            
            _cadModelLayer = LayerMask.NameToLayer("CADModel");

            // Only takes the application's listener when none is set; with none set, grouped
            // pastes are still grouped but no group action is reported.
            if (_actionListener == null)
            {
                _actionListener = ApplicationManager.Instance.LayoutActionListener;
            }
        }
    }
}
