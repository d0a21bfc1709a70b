/*
 * Lets the user collect component instances into coloured groups by pointing a gaze ray at them
 * and pressing the primary controller trigger. EnableGrouping shows the grouping visuals and
 * starts a per-frame coroutine that checks every active ray. While a ray rests on a
 * ComponentInstance, GroupComponent is subscribed to TriggerPressed, and it is unsubscribed once
 * the ray moves off. GroupComponent adds, moves or removes that component in the current
 * collection, records an undo action and reports the change to the layout and undo listeners. The
 * managers are cached in Start, which therefore has to run before grouping is enabled.
 */
using System.Collections;
using UnityEngine;
using XR.UndoRedo;
using Solrelia.OpenXR;

namespace XR.ProductionLayout
{
    public class GroupingBehaviour : MonoBehaviour
    {
        public void EnableGrouping()
        {
            // _hasEvents keeps a second coroutine from starting, and it is also the loop condition
            // of MonitorHover, so clearing it in DisableGrouping ends the coroutine after its
            // current pass.
            if (!_hasEvents)
            {
                _hasEvents = true;
                _groupedManager.SetGroupingVisibility(true);
                StartCoroutine(MonitorHover());
            }
        }

        public void DisableGrouping()
        {
            if (_hasEvents)
            {
                _hasEvents = false;
                _groupedManager.SetGroupingVisibility(false);
                // _actionsCreated records whether GroupComponent is currently subscribed, so the
                // handler is removed exactly once and is never added twice.
                if (_actionsCreated)
                {
                    _actionsCreated = false;
                    _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= GroupComponent;
                }
            }

            // This reset runs even when grouping was already off, so the first press after
            // re-enabling starts or adopts a collection instead of extending the previous one.
            _groupingBegun = false;
        }

        private IEnumerator MonitorHover()
        {
            GameObject previousFocusedObject = null;
            bool previousIsComponent = false;

            GameObject focusedObject = null;
            bool focusedIsComponent = false;
            bool canBeGrouped = false;

            do
            {
                // The previous-focus variables carry over from one ray handler to the next, so
                // each ray is compared with the object of the ray handled just before it.
                foreach (GazeRayHandler rayHandler in _gazeManager.GetActiveRayHandlers())
                {
                    canBeGrouped = false;
                    focusedObject = rayHandler.FocusedObject;
                    if (focusedObject != null)
                    {
                        // An unchanged focus recomputes nothing, so any existing trigger
                        // subscription and target are kept.
                        if (focusedObject != previousFocusedObject)
                        {
                            if (focusedObject.GetComponentInParent<SceneryAssembly>())
                            {
                                // A hit under a SceneryAssembly is handled like empty space: the
                                // target is cleared and the trigger is unsubscribed below.
                                canBeGrouped = true;
                            }
                            else
                            {
                                ComponentInstance focusedComponentInstance = focusedObject.GetComponentInParent<ComponentInstance>();
                                if (focusedComponentInstance)
                                {
                                    focusedIsComponent = true;
                                    // The ComponentInstance's own object is stored, not the child
                                    // that was hit, so GroupComponent can read the component with
                                    // GetComponent.
                                    _groupableObject = focusedComponentInstance.gameObject;
                                    if (!_actionsCreated)
                                    {
                                        _actionsCreated = true;
                                        _gestureManager.PrimaryControllerGestureHandler.TriggerPressed += GroupComponent;
                                    }
                                }
                                else
                                {
                                    canBeGrouped = true;
                                }
                            }
                        }
                        else
                        {
                            focusedIsComponent = previousIsComponent;
                        }
                    }
                    else
                    {
                        canBeGrouped = true;
                    }

                    // Reached for no hit, a scenery hit, or a hit on anything without a
                    // ComponentInstance parent.
                    if (canBeGrouped)
                    {
                        _groupableObject = null;
                        if (_actionsCreated)
                        {
                            _actionsCreated = false;
                            _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= GroupComponent;
                        }
                    }

                    previousFocusedObject = focusedObject;
                    previousIsComponent = focusedIsComponent;
                    focusedIsComponent = false;
                }

                yield return null;
            } while (_hasEvents);
        }

        private void GroupComponent()
        {
            // Presses made while the pointer ray is over UI are ignored, so clicking UI does not
            // change any group.
            if (_gazeManager.PointerRay.IsOnUI)
            {
                return;
            }

            if (_groupableObject)
            {
                ComponentInstance componentInstance = _groupableObject.GetComponent<ComponentInstance>();
                // An alternative model is grouped through its original model's instance, so the
                // grouping state is kept on the original.
                if (componentInstance.AlternativeComponentModel != null)
                {
                    componentInstance = componentInstance.AlternativeComponentModel.OriginalComponentModel.ComponentInstance;
                }

                GroupedComponent groupedComponent = componentInstance.GetComponent<GroupedComponent>();
                GroupingAction action = null;
                bool removeGrouping = false;

                // First component grouped
                if (!_groupingBegun)
                {
                    if (groupedComponent)
                    {
                        // No action is created here, so adopting an existing collection adds no
                        // undo entry and sends nothing. For example, pressing a component in
                        // collection 3 makes 3 current, and later presses add to collection 3.
                        _currentGroupCollectionIndex = groupedComponent.GroupedIndex; // This way a new group will change the same collection over and over
                    }
                    else
                    {
                        // Get next collection
                        _currentGroupCollectionIndex = _groupedManager.GetNextGroupIndex();
                        _groupedManager.SetUpGroupedComponent(_currentGroupCollectionIndex, componentInstance.gameObject, componentInstance.Bounds);
                        // The action takes the old and the new collection index, and -1 is passed
                        // on whichever side the component has no collection.
                        action = new GroupingAction(componentInstance, -1, _currentGroupCollectionIndex);
                    }

                    _groupingBegun = true;
                }
                else // Check for existing component
                {
                    if (groupedComponent)
                    {
                        // If it's the same collection, remove it
                        if (groupedComponent.GroupedIndex == _currentGroupCollectionIndex)
                        {
                            // Pressing a member of the current collection toggles it out: its
                            // GroupedComponent is destroyed and removeGrouping makes the listener
                            // receive -1.
                            action = new GroupingAction(componentInstance, groupedComponent.GroupedIndex, -1);
                            Destroy(groupedComponent);
                            removeGrouping = true;
                        }
                        else // If it's from another collection, change the collection
                        {
                            // A member of another collection is moved into the current one, and
                            // the action keeps its old index so the move can be undone.
                            action = new GroupingAction(componentInstance, groupedComponent.GroupedIndex, _currentGroupCollectionIndex);
                            _groupedManager.ChangeGroupedCollection(groupedComponent, _currentGroupCollectionIndex);
                        }
                    }
                    else // Component not grouped yet
                    {
                        _groupedManager.SetUpGroupedComponent(_currentGroupCollectionIndex, componentInstance.gameObject, componentInstance.Bounds);
                        action = new GroupingAction(componentInstance, -1, _currentGroupCollectionIndex);
                    }
                }

                // Undo and network
                if (action != null)
                {
                    if (_actionListener != null)
                    {
                        // The listener receives the collection's material colour as an RGB vector;
                        // alpha is dropped.
                        Color color = _groupedManager.GetMaterial(_currentGroupCollectionIndex, null).color;
                        _actionListener.GroupComponent(componentInstance.InstanceId, removeGrouping ? -1 : _currentGroupCollectionIndex, new Vector3(color.r, color.g, color.b));
                    }

                    // The undo entry is recorded whether or not a layout listener exists.
                    XR.UndoRedo.UndoManager.Instance.Add(action);
                    if (ApplicationManager.Instance.UndoActionListener != null)
                    {
                        action.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
                    }
                }
            }
        }

        private void Start()
        {
            _gestureManager = GestureManager.Instance;
            _gazeManager = GazeManager.Instance;
            _groupedManager = GroupingManager.Instance;
            // An existing listener is kept; the application's LayoutActionListener is used only
            // when none has been assigned.
            if (_actionListener == null)
            {
                _actionListener = ApplicationManager.Instance.LayoutActionListener;
            }
        }

        private GestureManager _gestureManager;
        private GazeManager _gazeManager;
        private GroupingManager _groupedManager;
        private ILayoutActionListener _actionListener;
        private GameObject _groupableObject;
        private int _currentGroupCollectionIndex = 0;
        private bool _hasEvents = false;
        private bool _actionsCreated = false;
        private bool _groupingBegun = false;
    }
}
