/*
 * Runs a mode in which layout components get simple start-to-end animations. Entry is handed to
 * the time-and-motion license manager as a callback. A part picked in the layout or from a list
 * row becomes the current component. SetCurrentState then walks it through start position, end
 * position and other settings, and it joins the active list when setup completes. Every setup and
 * playback method shares the current component and state, and most dereference the component
 * unchecked, so a target must be chosen first. Undo is turned off and move actions are ignored
 * while in the mode, and exiting restores both.
 */
using System;
using System.Collections.Generic;
using Solrelia.InteractionMenu;
using Solrelia.Minimap;
using Solrelia.ModelManipulation;
using XR.ProductionLayout;
using XR.UndoRedo;
using UnityEngine;

namespace Solrelia.PathAnalysis.OrthogonalAnimation
{

    public class OrthogonalAnimationManager : MonoBehaviour
    {

        #region Inspector Fields

        /// <summary>
        /// Holds the manipulation box around the component being positioned. BeginEncapsulateModel
        /// and EndEncapsulateModel open and close it, and ResetComponentPositionEndMode releases
        /// its grabbed-axis lock.
        /// </summary>
        [SerializeField] OrthogonalAnimationManipulationHandler _manipulationHandler;
        /// <summary>
        /// Instantiated once for each newly animated component in ComponentPartSelected and passed
        /// to that component's Initialise.
        /// </summary>
        [SerializeField] Transform _ghostSpeedTransformPrefab;

        #endregion

        #region Events

        /// <summary>
        /// Carries the new edit target, which is null when cleared. The flag is true only when an
        /// already animated part was picked outside the Edit-list flow.
        /// </summary>
        public Action<OrthogonalAnimationComponent, bool> CurrentOrthogonalAnimationEditTargetChanged;
        /// <summary>
        /// Raised with null by ClearComponent, which the control interface treats as leaving the
        /// individual page.
        /// </summary>
        public Action<OrthogonalAnimationComponent> CurrentOrthogonalAnimationControlTargetChanged;
        public Action<bool> InOrthogonalAnimateModeStatusChanged;
        public Action<bool> ValidOrthogonalAnimationTargetComponentStateChanged;
        /// <summary>
        /// Raised by SetCurrentState after the new state is stored, and only when the state
        /// actually changes.
        /// </summary>
        public Action<OrthogAnimState> CurrentOrthogonalAnimationStateChanged;
        /// <summary>
        /// Raised only for the current component, through NotifyComponentMoved.
        /// </summary>
        public Action<OrthogonalAnimationComponent> CurrentComponentPositionMoved;
        public Action ComponentDeleted;

        #endregion

        #region Private Fields

        TimeAndMotionLicenseManager _tmLicenseManager;
        InteractionMenuManager _interactionMenuManager;
        PathAnalysisManager _paManager;

        OrthogonalAnimationComponent _currentComponent;
        /// <summary>
        /// Holds the components whose setup was completed, and every play-all, pause-all and
        /// skip-all call loops over it. It is created in Initialise, so those calls need Initialise
        /// first.
        /// </summary>
        List<OrthogonalAnimationComponent> _activeOrthogonalAnimations;
        OrthogAnimState _currentState;

        bool _hasInitialised;
        /// <summary>
        /// True when the picked part already carried an animation component. ClearSelectedComponent
        /// uses it to decide whether to keep that component or destroy it.
        /// </summary>
        bool _editingExistingComponent;
        /// <summary>
        /// Set when a part is picked while in the Edit state, so backing out returns to Edit
        /// instead of SelectComponent. Completion or BackToSelectComponent clears it.
        /// </summary>
        bool _editingFromList;

        #endregion

        #region Public Properties

        /// <summary>
        /// Stays null until Initialise runs, so rows and interfaces that read it while initialising
        /// need this manager initialised first.
        /// </summary>
        public static OrthogonalAnimationManager Instance { get; private set; }
        /// <summary>
        /// Any state other than NotInOrthogAnimMode counts as in the mode, including
        /// InitialSelection and EndConfirmationMode.
        /// </summary>
        public bool InOrthogonalAnimationMode => _currentState != OrthogAnimState.NotInOrthogAnimMode;

        public OrthogAnimState OrthogonalAnimationState => _currentState;
        public OrthogonalAnimationComponent CurrentComponent => _currentComponent;
        public List<OrthogonalAnimationComponent> ActiveOrthogonalAnimations => _activeOrthogonalAnimations;

        #endregion

        /// <summary>
        /// The _hasInitialised guard means later calls neither register with the path analysis
        /// manager again nor replace the active list. The three singletons it caches must already
        /// exist.
        /// </summary>
        public void Initialise()
        {
            if (!_hasInitialised)
            {
                Instance = this;

                _tmLicenseManager = TimeAndMotionLicenseManager.Instance;
                _interactionMenuManager = InteractionMenuManager.Instance;
                _paManager = PathAnalysisManager.Instance;

                _paManager.SetLinkedOrthogonalAnimationManager(this);
                _hasInitialised = true;
                _activeOrthogonalAnimations = new List<OrthogonalAnimationComponent>();
            }
        }

        /// <summary>
        /// Exit returns at once when the mode was never entered.
        /// </summary>
        void OnDestroy()
        {
            ExitOrthogonalAnimationMode();
        }

        #region Control

        /// <summary>
        /// The license manager receives EnterOrthogonalAnimationMode together with the menu's
        /// progress and error displays. The mode is entered only if that manager invokes the
        /// callback.
        /// </summary>
        public void TryEnterOrthogonalAnimationMode()
        {
            _tmLicenseManager.CheckLicenseBeforeAction(EnterOrthogonalAnimationMode, _interactionMenuManager.ProgressIndicatorInterface, _interactionMenuManager.ErrorDisplayInterface);
        }


        #region State Behaviours

        /// <summary>
        /// Returns early outside the mode, so repeated exits raise no events. Otherwise it stores
        /// the exit state, drops the menu override, turns off part selection, and deselects and
        /// forgets the target. It then reports a null target, restores undo and move tracking, and
        /// asks the minimap to redraw after one frame.
        /// </summary>
        public void ExitOrthogonalAnimationMode()
        {
            if (_currentState == OrthogAnimState.NotInOrthogAnimMode)
            {
                return;
            }

            // SetCurrentState has no case for NotInOrthogAnimMode, so this call only stores the
            // state and raises the state-changed event.
            SetCurrentState(OrthogAnimState.NotInOrthogAnimMode);
            _currentState = OrthogAnimState.NotInOrthogAnimMode;

            Debug.LogWarning("Should check whether the user is able to leave Orthogonal Animation mode");

            InteractionMenuManager.Instance.SetInteractionMenuModeOverride(InteractionMenuOverrideState.None);
            SetLayoutPartSelectEnabled(false);

            if (_currentComponent != null)
            {
                _currentComponent.SetComponentSelected(false);
            }

            _currentComponent = null;

            CurrentOrthogonalAnimationEditTargetChanged?.Invoke(_currentComponent, false);
            ValidOrthogonalAnimationTargetComponentStateChanged?.Invoke(_currentComponent != null);

            _paManager.SetUndoManagerAvailable(true);
            UndoManager.Instance.SetIsIgnoringMoveActions(false);

            InOrthogonalAnimateModeStatusChanged?.Invoke(false);
            MinimapManager.Instance.UpdateMapRenderAfterFrames(1);
        }

        #endregion

        #region Component Behaviours

        /// <summary>
        /// Disabling only turns off part selection in the layout and leaves the state alone.
        /// Enabling also moves to SelectComponent.
        /// </summary>
        public void SetLayoutPartSelectEnabled(bool enabled)
        {
            LayoutBehaviour.Instance.OrthogonalAnimationMovePartSelect(enabled);
            if (enabled)
            {
                SetCurrentState(OrthogAnimState.SelectComponent);
            }
        }

        /// <summary>
        /// A picked part with no animation component gets one added, along with a fresh ghost
        /// transform. A sibling is redirected to its master so the group is edited as one. Picking
        /// the current target again deselects it. Otherwise the previous target is deselected and
        /// the new one selected.
        /// </summary>
        public void ComponentPartSelected(ComponentInstance component)
        {

            OrthogonalAnimationComponent animationComponent = component.GetComponent<OrthogonalAnimationComponent>();
            // Existence is recorded before the add, so a component created here counts as new even
            // though it now carries the animation component.
            _editingExistingComponent = (animationComponent != null);
            if (!_editingExistingComponent)
            {
                animationComponent = component.gameObject.AddComponent<OrthogonalAnimationComponent>();
                Transform ghostTransform = Instantiate(_ghostSpeedTransformPrefab);
                animationComponent.Initialise(this, component, ghostTransform);
            }

            if (animationComponent.IsSibling)
            {
                animationComponent = animationComponent.MasterSibling;
            }

            if (animationComponent == _currentComponent)
            {
                animationComponent.SetComponentSelected(false);
                _currentComponent = null;
            }
            else
            {
                if (_currentComponent != null)
                {
                    _currentComponent.SetComponentSelected(false);
                }

                animationComponent.SetComponentSelected(true);
                _currentComponent = animationComponent;
            }


            // EditRow presses land in the Edit state. A pick made there marks the session as
            // list-driven until completion or BackToSelectComponent clears it.
            if (_currentState == OrthogAnimState.Edit)
            {
                _editingFromList = true;
            }

            CurrentOrthogonalAnimationEditTargetChanged?.Invoke(_currentComponent, _editingExistingComponent && !_editingFromList);
            ValidOrthogonalAnimationTargetComponentStateChanged?.Invoke(_currentComponent != null);
        }

        /// <summary>
        /// Sets the playback target without touching the selection highlight or the edit flags.
        /// Null clears the target for the control interface.
        /// </summary>
        public void ComponentToAnimateSelected(OrthogonalAnimationComponent component)
        {
            _currentComponent = component;
            CurrentOrthogonalAnimationControlTargetChanged?.Invoke(_currentComponent);
        }

        public void NotifyComponentMoved(OrthogonalAnimationComponent component)
        {
            if (_currentComponent == component)
            {
                CurrentComponentPositionMoved?.Invoke(component);
            }
        }

        /// <summary>
        /// When the target is deleted, the selection is cleared first, so listeners see a null
        /// target before the component goes. Removing it from the active list keeps later play-all
        /// loops off it. Destroy removes only the animation component, not the part's GameObject.
        /// </summary>
        public void DestroyComponent(OrthogonalAnimationComponent component)
        {
            if (_currentComponent == component)
            {
                ClearComponent();
            }

            if (_activeOrthogonalAnimations.Contains(component))
            {
                _activeOrthogonalAnimations.Remove(component);
            }


            Destroy(component);
            ComponentDeleted?.Invoke();
        }
        #endregion

        #region Orthogonal Animation Setup Control

        /// <summary>
        /// Only SetStartPosition and SelectEndPosition do entry work, and both use the current
        /// component, so it must be set before moving to either. Every other state is just stored
        /// and broadcast.
        /// </summary>
        public void SetCurrentState(OrthogAnimState newState)
        {
            // No action to take if the state hasn't changed.
            if (newState == _currentState)
            {
                return;
            }

            switch (newState)
            {
                case OrthogAnimState.SetStartPosition:
                    {
                        _currentComponent.StartAnimationSetup();
                        break;
                    }
                case OrthogAnimState.SelectEndPosition:
                    {

                        // Turns off the layout manipulation menu's grab mode and box toggles
                        // before switching the menu to animation setup and opening this manager's
                        // own box.
                        MenuRowLayoutManipulate.Instance.SetGrabModeToggleState(false);
                        MenuRowLayoutManipulate.Instance.SetGrabModeToggleState(false);
                        MenuRowLayoutManipulate.Instance.SetManipBoxToggleState(false);

                        InteractionMenuManager.Instance.SetInteractionMenuModeOverride(InteractionMenuOverrideState.ComponentAnimationSetup);
                        BeginEncapsulateModel();
                        break;
                    }
                default:
                    break;
            }

            _currentState = newState;

            CurrentOrthogonalAnimationStateChanged?.Invoke(_currentState);
        }

        /// <summary>
        /// The start position is stored before the state change opens the box for choosing the end.
        /// </summary>
        public void ConfirmOrthogonalAnimationStartPosition()
        {
            _currentComponent.SetStartPosition();
            SetCurrentState(OrthogAnimState.SelectEndPosition);
        }

        /// <summary>
        /// The end position is stored before the box closes and the state moves on to
        /// OtherSettings.
        /// </summary>
        public void ConfirmOrthogonalAnimationEndPosition()
        {
            _currentComponent.SetEndPosition();

            EndEncapsulateModel();

            SetCurrentState(OrthogAnimState.OtherSettings);
        }

        public void ResetComponentPositionStartMode()
        {
            _currentComponent.ResetPositionStartSelectMode();
        }

        public void SetComponentSpeed(float speed)
        {
            _currentComponent.SetSpeed(speed);
        }

        public void SetComponentToStartOnPathStart(bool startOnPath)
        {
            _currentComponent.SetOnPathStart(startOnPath);
        }


        /// <summary>
        /// Closing and reopening the box rebuilds it around the reset position. ResetHandleGrabbed
        /// then shows all three axis handles again.
        /// </summary>
        public void ResetComponentPositionEndMode()
        {
            _currentComponent.ResetPositionEndSelectMode();

            EndEncapsulateModel();
            BeginEncapsulateModel();

            _manipulationHandler.ResetHandleGrabbed();
        }

        /// <summary>
        /// Adds the component to the active list only once, so re-editing an existing animation
        /// doesn't duplicate it. FinishSetup runs before ClearComponent releases the selection.
        /// Both editing flags are reset so the next pick starts fresh.
        /// </summary>
        public void CompleteAnimationSetup()
        {
            if (!_activeOrthogonalAnimations.Contains(_currentComponent))
            {
                _activeOrthogonalAnimations.Add(_currentComponent);
            }

            _currentComponent.FinishSetup();
            ClearComponent();

            _editingExistingComponent = false;
            _editingFromList = false;

            SetCurrentState(OrthogAnimState.EndConfirmationMode);
        }

        /// <summary>
        /// Abandons the setup in progress. It closes the box and removes the ghosts. It then only
        /// deselects an existing animation, or destroys a component added in this session, and
        /// returns to SelectComponent or the Edit list.
        /// </summary>
        public void ClearSelectedComponent()
        {
            EndEncapsulateModel();
            _currentComponent.DestroyGhosts();
            _currentComponent.DestroySpeedGhost();

            if (_editingExistingComponent)
            {
                ClearComponent();
            }
            else
            {
                DestroyComponent(_currentComponent);
            }

            BackToSelectComponent();
        }

        public void BackToModeSelect()
        {
            SetCurrentState(OrthogAnimState.InitialSelection);
        }

        /// <summary>
        /// A list-driven session returns to Edit and clears the list flag. Any other session
        /// returns to SelectComponent.
        /// </summary>
        public void BackToSelectComponent()
        {
            if (_editingFromList)
            {
                SetCurrentState(OrthogAnimState.Edit);
                _editingFromList = false;
                return;
            }

            SetCurrentState(OrthogAnimState.SelectComponent);
        }

        /// <summary>
        /// Steps back from the end position to the start. Entering SetStartPosition calls
        /// StartAnimationSetup on the component again.
        /// </summary>
        public void BackToStartSelect()
        {
            EndEncapsulateModel();

            _currentComponent.ResetPositionStartSelectMode();
            _currentComponent.DestroyGhosts();
            SetCurrentState(OrthogAnimState.SetStartPosition);
        }
        /// <summary>
        /// Entering SelectEndPosition turns the menu toggles off again and reopens the manipulation
        /// box around the component.
        /// </summary>
        public void BackToEndSelect()
        {
            _currentComponent.ResetPositionEndSelectMode();
            _currentComponent.DestroySpeedGhost();
            SetCurrentState(OrthogAnimState.SelectEndPosition);
        }
        #endregion

        #region Play Animations


        /// <summary>
        /// Rewinds every active animation, then plays only those flagged to start with the path.
        /// The rest wait at their start.
        /// </summary>
        public void StartAnimations()
        {
            foreach (var component in _activeOrthogonalAnimations)
            {
                component.SkipToStart();
                if (component.StartOnPathStart)
                {
                    component.PlayAnimation();
                }
            }
        }

        public void PlayAllAnimations()
        {
            foreach (var component in _activeOrthogonalAnimations)
            {
                component.PlayAnimation();
            }
        }

        public void PauseAllAnimations()
        {
            foreach (var component in _activeOrthogonalAnimations)
            {
                component.PauseAnimation();
            }
        }

        public void AllAnimationsToStart()
        {
            foreach (var component in _activeOrthogonalAnimations)
            {
                component.SkipToStart();
            }
        }

        public void AllAnimationsToEnd()
        {
            foreach (var component in _activeOrthogonalAnimations)
            {
                component.SkipToEnd();
            }
        }

        #endregion

        #region Play Current Animation


        /// <summary>
        /// These current-animation calls need a target set through selection or
        /// ComponentToAnimateSelected.
        /// </summary>
        public void PlayCurrentAnimation()
        {
            _currentComponent.PlayAnimation();
        }

        public void PauseCurrentAnimation()
        {
            _currentComponent.PauseAnimation();
        }

        public void CurrentAnimationToStart()
        {
            _currentComponent.SkipToStart();
        }

        public void CurrentAnimationToEnd()
        {
            _currentComponent.SkipToEnd();
        }

        /// <summary>
        /// Forwards the slider value unchanged, and the component defines its scale.
        /// </summary>
        public void CurrentAnimationSkipToSpecifiedTime(float value)
        {
            _currentComponent.SkipToSpecifiedValue(value);

        }

        public void CurrentAnimationLoopToggled(bool shouldLoop)
        {
            _currentComponent.SetLooping(shouldLoop);
        }

        #endregion

        #region Clear Component

        /// <summary>
        /// Does nothing when there is no selection. A component that finished setup is rolled back
        /// with ResetToPreviousValues before deselection, and then all three target events report
        /// null.
        /// </summary>
        public void ClearComponent()
        {
            if (_currentComponent != null)
            {
                if (_currentComponent.FinishedSetup)
                {
                    _currentComponent.ResetToPreviousValues();
                }

                _currentComponent.SetComponentSelected(false);
                _currentComponent = null;
                CurrentOrthogonalAnimationEditTargetChanged?.Invoke(_currentComponent, false);
                CurrentOrthogonalAnimationControlTargetChanged?.Invoke(_currentComponent);
                ValidOrthogonalAnimationTargetComponentStateChanged?.Invoke(_currentComponent != null);
            }
        }
        #endregion

        #endregion

        #region Utility

        /// <summary>
        /// Runs as the license-check callback. It leaves tabletop view, turns off the layout's
        /// active action toggles, sets the menu override, disables undo and ignores move actions.
        /// It sets no state, so InOrthogonalAnimationMode stays false until SetCurrentState is
        /// called.
        /// </summary>
        void EnterOrthogonalAnimationMode()
        {

            if (LayoutBehaviour.Instance.IsTableTop)
            {
                LayoutBehaviour.Instance.TableView(false);
            }

            _interactionMenuManager.TurnOffAllInInteractionToggleGroup(InteractionMenuLayoutManager.Instance.LayoutActiveActionToggleGroupKey);
            _interactionMenuManager.SetInteractionMenuModeOverride(InteractionMenuOverrideState.LayoutComponentManipulationAnalysis);

            _paManager.SetUndoManagerAvailable(false);
            UndoManager.Instance.SetIsIgnoringMoveActions(true);

            InOrthogonalAnimateModeStatusChanged?.Invoke(true);
        }

        /// <summary>
        /// Builds the array handed to the box. It holds the current component's linked part alone,
        /// or that part followed by each grouped sibling's linked part, so the group moves
        /// together. For example, a master with two siblings gives an array of three.
        /// </summary>
        void BeginEncapsulateModel()
        {
            IManipulatable[] iManips;
            if (_currentComponent.HasControlledGroupSiblings)
            {
                List<ComponentInstance> manips = new List<ComponentInstance>();
                manips.Add(_currentComponent.LinkedComponent);
                foreach (var group in _currentComponent.GroupedSiblings)
                {
                    manips.Add(group.LinkedComponent);
                }
                iManips = manips.ToArray();
            }
            else
            {
                iManips = new IManipulatable[1] { _currentComponent.LinkedComponent };
            }

            _manipulationHandler.EncapsulateModel(true, iManips , false, false, null, null);
        }

        /// <summary>
        /// Through the handler's override, this also clears its grabbed-axis lock.
        /// </summary>
        void EndEncapsulateModel()
        {
            _manipulationHandler.DisableManipulationBox(null);
        }

        #endregion
    }

}
