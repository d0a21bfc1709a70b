/*
 * Tracks, for one loaded component, the alternative models loaded in its place and which one, if
 * any, is shown instead of the original mesh. SetOriginalComponentModel must run first. It caches
 * the component instance, its renderable, its lock type from the layout data and its group
 * membership, and later calls read all of these. Alternatives arrive through
 * AlternativeComponentModelLoaded and are kept in a list. EnableExistingAlternativeModel and
 * ReturnToOriginalModel change which object is active, and each change goes through
 * SwapCurrentAlternativeComponentModel, which moves bounding-box and grouping visuals to the shown
 * model. A ParentConstraint links the original and the shown alternative, with its direction
 * chosen by the host flag, and lock and group changes are pushed to every stored alternative.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using XR.External;
using XR.ProductionLayout;

namespace Solrelia.SwapComponent
{
    public class OriginalComponentModel : MonoBehaviour
    {
        /// <summary>
        /// Every alternative loaded for this component, whether hidden or shown. Indexes from
        /// CheckAlternativeModelAlreadyLoaded and the index passed to
        /// EnableExistingAlternativeModel refer to positions in this list, and entries are only
        /// removed all at once by DestroyAlterativeComponents.
        /// </summary>
        private List<AlternativeComponentModel> _alternativeComponentModels = new List<AlternativeComponentModel>();
        private SwapComponentManager _swapComponentManager;
        /// <summary>
        /// Null while the original renderable is shown; otherwise it is the entry from the list
        /// that is active. IsCurrentlySwapped is derived from this field.
        /// </summary>
        private AlternativeComponentModel _currentAlternativeComponentModel;
        private ComponentInstance _componentInstance;
        /// <summary>
        /// Mesh node object of the component instance. It is deactivated while an alternative is
        /// shown and reactivated on return, never destroyed here.
        /// </summary>
        GameObject _originalComponentRenderable;

        /// <summary>
        /// The one ParentConstraint built by ChangeActiveParentConstraint. It sits on this object
        /// when this side is host, or on the shown alternative otherwise, and it is destroyed by
        /// ReturnToOriginalModel.
        /// </summary>
        ParentConstraint _currentConstraint;

        private LayoutBehaviour _layoutBehaviour;
        /// <summary>
        /// Lock type read from the layout data at setup and replaced by SetLockedState. Only Locked
        /// and Movable are pushed to the alternatives; any other value leaves their lock as it is.
        /// </summary>
        private ComponentType _componentState;
        /// <summary>
        /// -1 means not grouped, the same meaning SetGroupedState gives to -1.
        /// </summary>
        private int _groupIndex = -1;
        private GroupingManager _groupingManager;
        /// <summary>
        /// Set at setup when a GroupedComponent is present, and after SetGroupedState it is true
        /// exactly when the group index is not -1.
        /// </summary>
        private bool _isGroupedComponent = false;
        private GroupedComponent _groupedComponent;

        private ModelTriangleDefinitionTracker _modelTriangleTracker;

        public ComponentInstance ComponentInstance => _componentInstance;

        /// <summary>
        /// If this component has an alternative model swapped as its presently loaded model
        /// </summary>
        public bool IsCurrentlySwapped => _currentAlternativeComponentModel != null;

        /// <summary>
        /// Store an Original Component Model to this instance
        /// </summary>
        /// <param name="swapComponentManager">Swap Component Manager</param>
        /// <param name="componentInstance">The component instance of the original model</param>
        public void SetOriginalComponentModel(SwapComponentManager swapComponentManager, ComponentInstance componentInstance)
        {
            _swapComponentManager = swapComponentManager;
            _componentInstance = componentInstance;
            // Registers this model on the component instance before any other setup reads from it.
            _componentInstance.SetOriginalComponentModelReference(this);
            _originalComponentRenderable = _componentInstance.MeshNodeVM.gameObject;
            _layoutBehaviour = LayoutBehaviour.Instance;
            // The lock type is read from the layout data only here; after setup it changes only
            // through SetLockedState.
            _componentState = BaseComponentManagerBase.Instance.GetLayoutDataById(_componentInstance.InstanceId).Type;
            // Passing true lets the lookup also find a tracker on an inactive child.
            _modelTriangleTracker = GetComponentInChildren<ModelTriangleDefinitionTracker>(true);

            _groupingManager = GroupingManager.Instance;
            _groupedComponent = GetComponent<GroupedComponent>();
            // A GroupedComponent on this object means the component already belongs to a group.
            // Its index is copied, and the original's grouped visuals are turned on because
            // nothing is swapped yet.
            if (_groupedComponent != null)
            {
                _isGroupedComponent = true;
                _groupIndex = _groupedComponent.GroupedIndex;
                _groupedComponent.SetGroupedComponentVisibility(true);
            }
        }

        public AlternativeComponentModel CurrentAlternativeComponentModel => _currentAlternativeComponentModel;

        /// <summary>
        /// Checks if a specific alternative model is already loaded for this componente, and highlights its index and component InstanceID if it is
        /// </summary>
        /// <param name="alternativeModelIndex">Highlses the alternative index of an already loaded alternative component, if any</param>
        /// <param name="alternativeModelComponentInstanceID">Highlights the alternative component instance ID that the alternative model is loaded as, if any</param>
        /// <returns>True if the alternative model is already loaded</returns>
        public bool CheckAlternativeModelAlreadyLoaded(CADFile alternativeCADFile, out int alternativeModelIndex, out int alternativeModelComponentInstanceID)
        {
            // Both outputs start at 0. On a match, the index is the list position and the id is
            // that alternative's instance id; otherwise the index ends at -1 and the id stays 0.
            // Example: with three stored alternatives where the second shares the CAD file Id, the
            // result is true, index 1.
            alternativeModelIndex = 0;
            alternativeModelComponentInstanceID = 0;
            alternativeModelIndex = 0;
            while (alternativeModelIndex < _alternativeComponentModels.Count)
            {
                // Entries match on CAD file Id alone, and the first match returns.
                if (_alternativeComponentModels[alternativeModelIndex].AlternativeModelCADFile.Id == alternativeCADFile.Id)
                {
                    alternativeModelComponentInstanceID = _alternativeComponentModels[alternativeModelIndex].ComponentInstanceID;
                    return true;
                }
                alternativeModelIndex++;
            }
            alternativeModelIndex = -1;
            return false;
        }

        /// <summary>
        /// Switchs the current loaded alternative model to one of the ones already laoded to this component
        /// </summary>
        /// <param name="alternativeModelIndex">The alternative model index to swtich to</param>
        /// <param name="isHost">If this is the host</param>
        public void EnableExistingAlternativeModel(int alternativeModelIndex, bool isHost)
        {
            // Hides whatever is shown now, either the previous alternative or the original mesh,
            // and turns off its count indicator before the chosen model is shown.
            if (_currentAlternativeComponentModel != null)
            {
                _currentAlternativeComponentModel.gameObject.SetActive(false);
                _currentAlternativeComponentModel.IsCurrentlyVisible = false;
                _currentAlternativeComponentModel.ModelTriangleDefinitionTracker.ChangeCountIndicatorState(false);
            }
            else
            {
                _originalComponentRenderable.SetActive(false);
                _modelTriangleTracker.ChangeCountIndicatorState(false);
            }

            // The index must be a valid list position, such as one returned by
            // CheckAlternativeModelAlreadyLoaded. A value of -1 or one past the end throws from
            // the list indexer.
            SwapCurrentAlternativeComponentModel(_alternativeComponentModels[alternativeModelIndex]);
            // The alternative takes this object's world position and rotation and its local scale
            // before activation, so it appears where the original stood.
            Transform alternativeTransform = _currentAlternativeComponentModel.transform;
            alternativeTransform.position = transform.position;
            alternativeTransform.rotation = transform.rotation;
            alternativeTransform.localScale = transform.localScale;

            _currentAlternativeComponentModel.gameObject.SetActive(true);
            _currentAlternativeComponentModel.IsCurrentlyVisible = true;
            _currentAlternativeComponentModel.ModelTriangleDefinitionTracker.ChangeCountIndicatorState(true);

            // Re-links the two objects with the constraint now that a different alternative is
            // current.
            ChangeActiveParentConstraint(isHost);
        }

        /// <summary>
        /// REceive the callback once an alternative component model has loaded
        /// </summary>
        /// <param name="alternativeComponentModel">The generated component from the alternative model</param>
        /// <param name="isHost">If this is the host</param>
        /// <param name="alternativeModelVisibility">The visibility of the generated component</param>
        public void AlternativeComponentModelLoaded(AlternativeComponentModel alternativeComponentModel, bool isHost, bool alternativeModelVisibility)
        {
            // A hidden load is stored for later swaps and given the group and lock state; the
            // visible model is left as it is.
            if (!alternativeModelVisibility)
            {
                _alternativeComponentModels.Add(alternativeComponentModel);
                if (_isGroupedComponent)
                {
                    // Joins the alternative to the same group, then hides its grouping indicator
                    // and grouped visuals so only the model on screen shows them.
                    _groupingManager.SetUpGroupedComponent(_groupIndex, alternativeComponentModel.gameObject, alternativeComponentModel.ComponentInstance.Bounds);
                    alternativeComponentModel.GroupedComponent = alternativeComponentModel.GetComponent<GroupedComponent>();
                    alternativeComponentModel.GroupedComponent.SetGroupingIndicatorVisibility(false);
                    alternativeComponentModel.GroupedComponent.SetGroupedComponentVisibility(false);
                }
                // The lock is applied to the alternative's own instance id, so it holds whichever
                // model is later shown.
                if (_componentState == ComponentType.Locked)
                {
                    _layoutBehaviour.ComponentLock(alternativeComponentModel.ComponentInstanceID);
                }
                else if (_componentState == ComponentType.Movable)
                {
                    _layoutBehaviour.ComponentUnlock(alternativeComponentModel.ComponentInstanceID);
                }
                // The alternative is deactivated and the method returns, leaving the current
                // model, the constraint and the bounding boxes untouched.
                alternativeComponentModel.gameObject.SetActive(false);
                return;
            }

            if (_currentAlternativeComponentModel != null)
            {
                _currentAlternativeComponentModel.gameObject.SetActive(false);
                _currentAlternativeComponentModel.IsCurrentlyVisible = false;
                _currentAlternativeComponentModel.ModelTriangleDefinitionTracker.ChangeCountIndicatorState(false);
            }
            else
            {
                _originalComponentRenderable.SetActive(false);
                _modelTriangleTracker.ChangeCountIndicatorState(false);
            }

            _alternativeComponentModels.Add(alternativeComponentModel);
            
            // Grouped visuals are not turned off in this branch, because the swap below turns them
            // on for this model.
            if (_isGroupedComponent)
            {
                _groupingManager.SetUpGroupedComponent(_groupIndex, alternativeComponentModel.gameObject, alternativeComponentModel.ComponentInstance.Bounds);
                alternativeComponentModel.GroupedComponent = alternativeComponentModel.GetComponent<GroupedComponent>();
            }

            // Must follow the GroupedComponent assignment above, since the swap reads that
            // component on the new model when grouped.
            SwapCurrentAlternativeComponentModel(alternativeComponentModel);

            Transform alternativeTransform = _currentAlternativeComponentModel.transform;
            alternativeTransform.position = transform.position;
            alternativeTransform.rotation = transform.rotation;
            alternativeTransform.localScale = transform.localScale;

            _currentAlternativeComponentModel.gameObject.SetActive(true);
            _currentAlternativeComponentModel.IsCurrentlyVisible = true;
            ChangeActiveParentConstraint(isHost);
            // The lock is mirrored to the new alternative after it is shown and constrained, using
            // the same rule as the hidden branch.
            if (_componentState == ComponentType.Locked)
            {
                _layoutBehaviour.ComponentLock(alternativeComponentModel.ComponentInstanceID);
            }
            else if (_componentState == ComponentType.Movable)
            {
                _layoutBehaviour.ComponentUnlock(alternativeComponentModel.ComponentInstanceID);
            }
        }

        /// <summary>
        /// Return the visibile alternative model to the original model
        /// </summary>
        public void ReturnToOriginalModel()
        {
            // When nothing is swapped, only the original is re-activated, so repeated calls simply
            // leave the original shown.
            if (_currentAlternativeComponentModel != null)
            {
                _currentAlternativeComponentModel.gameObject.SetActive(false);
                _currentAlternativeComponentModel.IsCurrentlyVisible = false;
                _currentAlternativeComponentModel.ModelTriangleDefinitionTracker.ChangeCountIndicatorState(false);
                if (_currentConstraint != null)
                {
                    // Removes the link so the original no longer leads or follows the now hidden
                    // alternative.
                    Destroy(_currentConstraint);
                }
                // Passing null moves the bounding box and grouped visuals back to the original
                // component.
                SwapCurrentAlternativeComponentModel(null);
            }
            _originalComponentRenderable.SetActive(true);
            _modelTriangleTracker.ChangeCountIndicatorState(true);
        }

        /// <summary>
        /// Changes the active parent constraint based on which component is the host
        /// </summary>
        public void ChangeActiveParentConstraint(bool isHost)
        {
            // With no alternative shown there is nothing to link, so no constraint is made.
            if (_currentAlternativeComponentModel == null)
            {
                return;
            }
            bool addSource = false;
            // A single source at full weight, so the constrained object copies its source
            // completely.
            ConstraintSource constraintSource = new ConstraintSource();
            constraintSource.weight = 1;
            // As host, the constraint goes on this object and follows the alternative. Otherwise
            // it goes on the alternative and follows this object.
            if (isHost)
            {
                // A constraint left on the other object by the opposite role is destroyed and a
                // new one is added here. A new constraint needs AddSource, while a reused one has
                // its source 0 replaced.
                if (_currentConstraint != null && _currentConstraint.gameObject != gameObject)
                {
                    Destroy(_currentConstraint);
                    _currentConstraint = null;
                    _currentConstraint = gameObject.AddComponent<ParentConstraint>();
                    addSource = true;
                }
                else if (_currentConstraint == null)
                {
                    _currentConstraint = gameObject.AddComponent<ParentConstraint>();
                    addSource = true;
                }
                constraintSource.sourceTransform = _currentAlternativeComponentModel.transform;
            }
            else
            {
                if (_currentConstraint != null && _currentConstraint.gameObject != _currentAlternativeComponentModel.gameObject)
                {
                    Destroy(_currentConstraint);
                    _currentConstraint = null;
                    _currentConstraint = _currentAlternativeComponentModel.gameObject.AddComponent<ParentConstraint>();
                    addSource = true;
                }
                else if (_currentConstraint == null)
                {
                    _currentConstraint = _currentAlternativeComponentModel.gameObject.AddComponent<ParentConstraint>();
                    addSource = true;
                }
                constraintSource.sourceTransform = transform;
            }

            // Example: a host call after a non-host call finds the constraint on the alternative,
            // rebuilds it on this object and adds a source. A second host call reuses that
            // constraint and overwrites source 0 with the current alternative.
            if (addSource)
            {
                _currentConstraint.AddSource(constraintSource);
            }
            else
            {
                _currentConstraint.SetSource(0, constraintSource);
            }

            _currentConstraint.constraintActive = true;
        }

        /// <summary>
        /// Re-position all linked alternative component models
        /// </summary>
        public void RepositionAlternativeComponentModels()
        {
            // Copies this object's transform onto every stored alternative, hidden ones included,
            // so a later swap starts in place.
            for (int index = 0; index < _alternativeComponentModels.Count; index++)
            {
                Transform alternativeTransform = _alternativeComponentModels[index].transform;
                alternativeTransform.position = transform.position;
                alternativeTransform.rotation = transform.rotation;
                alternativeTransform.localScale = transform.localScale;
            }
        }

        /// <summary>
        /// Tell the original componentand all alternative components of the current expected locked state
        /// </summary>
        /// <param name="componentState">The locked state to set all component models to</param>
        public void SetLockedState(ComponentType componentState)
        {
            // Stored before the loop and the swap call, since both read the new state.
            _componentState = componentState;
            for (int index = 0; index < _alternativeComponentModels.Count; index++)
            {
                if (_componentState == ComponentType.Locked)
                {
                    _layoutBehaviour.ComponentLock(_alternativeComponentModels[index].ComponentInstanceID);
                }
                else if (_componentState == ComponentType.Movable)
                {
                    _layoutBehaviour.ComponentUnlock(_alternativeComponentModels[index].ComponentInstanceID);
                }
            }
            // Passing the model that is already current skips the hide step and only reapplies
            // bounding box and grouped visuals. For example, switching to Locked while locked
            // bounds are visible shows the box on the model on screen.
            SwapCurrentAlternativeComponentModel(_currentAlternativeComponentModel);
        }

        public void SetGroupedState(int groupIndex)
        {
            // Reads the GroupedComponent again from this object instead of relying on the cached
            // one.
            _groupedComponent = GetComponent<GroupedComponent>();
            // While swapped, the original's group visuals are hidden because the alternative
            // carries them.
            if (IsCurrentlySwapped)
            {
                _groupedComponent.SetGroupingIndicatorVisibility(false);
                _groupedComponent.SetGroupedComponentVisibility(false);
            }
            for (int index = 0; index < _alternativeComponentModels.Count; index++)
            {
                // Each alternative falls into one of three cases. When already grouped, it moves
                // to the new collection. On a first join, it is set up in the group and hidden
                // alternatives get their visuals turned off. On -1, it leaves its collection and
                // its GroupedComponent is destroyed.
                if (groupIndex != -1)
                {
                    if (_isGroupedComponent)
                    {
                        _groupingManager.ChangeGroupedCollection(_alternativeComponentModels[index].GroupedComponent, groupIndex);
                    }
                    else
                    {
                        _groupingManager.SetUpGroupedComponent(groupIndex, _alternativeComponentModels[index].gameObject, _alternativeComponentModels[index].ComponentInstance.Bounds);
                        _alternativeComponentModels[index].GroupedComponent = _alternativeComponentModels[index].GetComponent<GroupedComponent>();
                        if (!_alternativeComponentModels[index].IsCurrentlyVisible)
                        {
                            _alternativeComponentModels[index].GroupedComponent.SetGroupingIndicatorVisibility(false);
                            _alternativeComponentModels[index].GroupedComponent.SetGroupedComponentVisibility(false);
                        }
                    }
                }
                else
                {
                    _groupingManager.RemoveFromCollection(_alternativeComponentModels[index].GroupedComponent);
                    Destroy(_alternativeComponentModels[index].GroupedComponent);
                    _alternativeComponentModels[index].GroupedComponent = null;
                }
            }
            // Updated only after the loop, because the loop needs the old grouped flag to tell a
            // move apart from a first join.
            _groupIndex = groupIndex;
            if (groupIndex == -1)
            {
                _isGroupedComponent = false;
            }
            else
            {
                _isGroupedComponent = true;
            }
            // Reapplies grouped and bounding-box visuals to the model on screen under the new
            // group state.
            SwapCurrentAlternativeComponentModel(_currentAlternativeComponentModel);
        }

        /// <summary>
        /// Cleanly destroys any alternative component model attached to this component
        /// </summary>
        public void DestroyAlterativeComponents()
        {
            // When no layout instance exists, the layout removal is skipped but the alternative
            // objects are still destroyed.
            LayoutBehaviour layoutBehaviour = LayoutBehaviour.Instance;
            for (int index = 0; index < _alternativeComponentModels.Count; index++)
            {
                // Entries whose objects were already destroyed compare equal to null in Unity and
                // are skipped.
                if (_alternativeComponentModels[index] != null)
                {
                    if (layoutBehaviour != null)
                    {
                        LayoutBehaviour.Instance.ComponentRemove(_alternativeComponentModels[index].ComponentInstanceID, true);
                    }
                    Destroy(_alternativeComponentModels[index].gameObject);
                }
            }
            // After this, CheckAlternativeModelAlreadyLoaded finds no match for any file.
            _alternativeComponentModels.Clear();
        }

        /// <summary>
        /// Swaps the current visible alternative model reference to a differnt one
        /// </summary>
        /// <param name="newAlternativeComponentModel">The new active alternative component model</param>
        private void SwapCurrentAlternativeComponentModel(AlternativeComponentModel newAlternativeComponentModel)
        {
            // The outgoing model's visuals are hidden only when the model actually changes. Either
            // the previous alternative or the original loses its bounding box, if locked bounds
            // are visible, and its grouping visuals, if grouped.
            if (_currentAlternativeComponentModel != newAlternativeComponentModel)
            {
                if (_layoutBehaviour.LockedComponentBoundsVisibile)
                {
                    if (_currentAlternativeComponentModel != null)
                    {
                        _currentAlternativeComponentModel.ComponentInstance.HideBoundingBox();
                    }
                    else
                    {
                        _componentInstance.HideBoundingBox();
                    }
                    
                }

                if (_isGroupedComponent)
                {
                    if (_currentAlternativeComponentModel != null)
                    {
                        _currentAlternativeComponentModel.GroupedComponent.SetGroupingIndicatorVisibility(false);
                        _currentAlternativeComponentModel.GroupedComponent.SetGroupedComponentVisibility(false);
                    }
                    else
                    {
                        _groupedComponent.SetGroupingIndicatorVisibility(false);
                        _groupedComponent.SetGroupedComponentVisibility(false);
                    }
                }
            }
            
            _currentAlternativeComponentModel = newAlternativeComponentModel;
            // The locked-material box is shown only when locked bounds are visible and the state
            // is Locked; otherwise the box on the model now shown is hidden.
            if (_layoutBehaviour.LockedComponentBoundsVisibile && _componentState == ComponentType.Locked)
            {
                if (_currentAlternativeComponentModel != null)
                {
                    _currentAlternativeComponentModel.ComponentInstance.ShowBoundingBox(_layoutBehaviour.LockedComponentMaterial);
                }
                else
                {
                    _componentInstance.ShowBoundingBox(_layoutBehaviour.LockedComponentMaterial);
                }
                
            }
            else
            {
                if (_currentAlternativeComponentModel != null)
                {
                    _currentAlternativeComponentModel.ComponentInstance.HideBoundingBox();
                }
                else
                {
                    _componentInstance.HideBoundingBox();
                }
            }

            // The shown model's grouped visuals are turned on, and its indicator is turned on only
            // while the grouping manager has indicators visible.
            if (_isGroupedComponent)
            {
                if (_currentAlternativeComponentModel != null)
                {
                    _currentAlternativeComponentModel.GroupedComponent.SetGroupedComponentVisibility(true);
                    if (GroupingManager.Instance.GroupingIndicatorsVisible)
                    {
                        _currentAlternativeComponentModel.GroupedComponent.SetGroupingIndicatorVisibility(true);
                    }
                }
                else
                {
                    _groupedComponent.SetGroupedComponentVisibility(true);
                    if (GroupingManager.Instance.GroupingIndicatorsVisible)
                    {
                        _groupedComponent.SetGroupingIndicatorVisibility(true);
                    }
                }
            }
        }

        private void OnDestroy()
        {
            // Tells the manager this original is gone, then removes each alternative's layout
            // entry and object along with it.
            _swapComponentManager.OriginalComponentRemoved(this);
            DestroyAlterativeComponents();
        }
    }
}
