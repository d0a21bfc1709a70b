using System;
using System.Collections.Generic;
using Solrelia.InteractionMenu;
using Solrelia.Minimap;
using Solrelia.PathAnalysis;
using UnityEngine;
using XR.UndoRedo;

namespace XR.ProductionLayout.ComponentManipulationAnalysis
{
    /// <summary>
    /// Singleton that runs component manipulation analysis (CMA): the user picks layout parts (the
    /// analysis targets), moves them away to a start pose, then moves them back to where they stood
    /// in the layout (their end pose), optionally while a path analysis records the attempt. It
    /// keeps the targets and the current step, and tells listeners when either changes.
    /// </summary>
    public class ComponentManipulationAnalysisManager : MonoBehaviour
    {
        #region Inspector Fields

        [SerializeField] ControllerTooltipMessage _partSelectTooltip;
        [SerializeField] bool _endPathAnalysisRecordingOnCMACompletion = true;
        /// <summary>
        /// How near, in metres and degrees, a target must be to its end pose to count as there.
        /// </summary>
        [SerializeField] float _endPositionTolerance = 0.05f;
        [SerializeField] float _endRotationTolerance = 5f;

        #endregion

        #region Events

        public Action<bool> InCMAModeStatusChanged;
        public Action<CMAState> CurrentCMAStateChanged;
        public Action<List<AnalysisTargetComponent>> CurrentAnalysisTargetComponentsChanged;
        public Action<AnalysisTargetComponent> CurrentAnalysisTargetComponentHasMoved;
        public Action<bool> ValidAnalysisTargetComponentsStateChanged;

        #endregion

        #region Private Fields

        TimeAndMotionLicenseManager _tmLicenseManager;
        InteractionMenuManager _interactionMenuManager;
        PathAnalysisManager _paManager;

        readonly List<AnalysisTargetComponent> _currentAnalysisTargets = new List<AnalysisTargetComponent>();
        CMAState _currentState = CMAState.NotInCMAMode;
        bool _hasInitialised;

        #endregion

        #region Public Properties

        public static ComponentManipulationAnalysisManager Instance { get; private set; }

        public bool InCMAMode => _currentState != CMAState.NotInCMAMode;
        public CMAState CurrentCMAState => _currentState;
        public List<AnalysisTargetComponent> CurrentAnalysisTargets => _currentAnalysisTargets;
        public ControllerTooltipMessage PartSelectTooltip => _partSelectTooltip;
        /// <summary>
        /// Whether a path analysis recording of the attempt stops when the targets reach their end.
        /// </summary>
        public bool EndPathAnalysisRecordingOnCMACompletion => _endPathAnalysisRecordingOnCMACompletion;
        public float EndPositionTolerance => _endPositionTolerance;
        public float EndRotationTolerance => _endRotationTolerance;

        #endregion

        #region Setup

        public void EnsureInstance()
        {
            Instance = this;
        }

        /// <summary>
        /// Safe to call repeatedly; only the first call links the path analysis manager.
        /// </summary>
        public void Initialise()
        {
            if (_hasInitialised)
            {
                return;
            }

            EnsureInstance();
            _tmLicenseManager = TimeAndMotionLicenseManager.Instance;
            _interactionMenuManager = InteractionMenuManager.Instance;
            _paManager = PathAnalysisManager.Instance;

            _paManager.SetLinkedCMAManager(this);
            _hasInitialised = true;
        }

        /// <summary>
        /// Puts the targets back and restores the menu and undo if the manager goes while in the mode.
        /// </summary>
        void OnDestroy()
        {
            ExitCMAMode();
            if (Instance == this)
            {
                Instance = null;
            }
        }

        #endregion

        #region Mode

        /// <summary>
        /// Entering the mode is gated behind the time-and-motion licence check.
        /// </summary>
        public void TryEnterCMAMode()
        {
            _tmLicenseManager.CheckLicenseBeforeAction(EnterCMAMode, _interactionMenuManager.ProgressIndicatorInterface, _interactionMenuManager.ErrorDisplayInterface);
        }

        public void ExitCMAMode()
        {
            // Repeated exits are ignored so events and undo settings are not toggled twice.
            if (_currentState == CMAState.NotInCMAMode)
            {
                return;
            }

            // The layout is left as it was before the analysis.
            RemoveAllTargets();
            SetLayoutPartSelectEnabled(false);
            SetCurrentState(CMAState.NotInCMAMode);

            InteractionMenuManager.Instance.SetInteractionMenuModeOverride(InteractionMenuOverrideState.None);

            _paManager.SetUndoManagerAvailable(true);
            UndoManager.Instance.SetIsIgnoringMoveActions(false);

            InCMAModeStatusChanged?.Invoke(false);
            MinimapManager.Instance.UpdateMapRenderAfterFrames(1);
        }

        public void SetLayoutPartSelectEnabled(bool enabled)
        {
            LayoutBehaviour.Instance.ComponentManipulationAnalysisPartSelect(enabled);
            if (enabled)
            {
                SetCurrentState(CMAState.SelectComponent);
            }
        }

        /// <summary>
        /// Moves the analysis to a new step; listeners and targets are told only of a real change.
        /// </summary>
        public void SetCurrentState(CMAState newState)
        {
            if (newState == _currentState)
            {
                return;
            }

            _currentState = newState;

            if (newState == CMAState.ManipulationSuccessfullyComplete)
            {
                MoveTargetsToEnd();
            }

            foreach (var target in _currentAnalysisTargets)
            {
                target.SetCMAState(newState);
            }

            CurrentCMAStateChanged?.Invoke(_currentState);
        }

        #endregion

        #region Targets

        /// <summary>
        /// Picking a part while selecting makes it a target; picking a target again removes it.
        /// </summary>
        public void ComponentPartSelected(ComponentInstance component)
        {
            if (_currentState != CMAState.SelectComponent)
            {
                return;
            }

            AnalysisTargetComponent target = component.GetComponent<AnalysisTargetComponent>();
            if (target != null && _currentAnalysisTargets.Contains(target))
            {
                _currentAnalysisTargets.Remove(target);
                target.Remove();
            }
            else
            {
                if (target == null)
                {
                    target = component.gameObject.AddComponent<AnalysisTargetComponent>();
                }
                target.Initialise(this, component);
                target.SetCMAState(_currentState);
                _currentAnalysisTargets.Add(target);
            }

            NotifyTargetsChanged();
        }

        /// <summary>
        /// Removes every target, puts them back where they were, and starts a new selection.
        /// </summary>
        public void ClearCurrentAnalysisTargets()
        {
            RemoveAllTargets();
            if (InCMAMode)
            {
                SetCurrentState(CMAState.SelectComponent);
            }
        }

        /// <summary>
        /// Puts the targets back to their end pose (where they stand in the layout).
        /// </summary>
        public void ResetAnalysisTargetsPositions()
        {
            MoveTargetsToEnd();
        }

        /// <summary>
        /// The targets' present poses become the start of the attempt.
        /// </summary>
        public void ConfirmAnalysisTargetsStartPositions()
        {
            foreach (var target in _currentAnalysisTargets)
            {
                target.SetStartPose();
            }
            SetCurrentState(CMAState.ReadyToMoveToEnd);
        }

        public void ReturnToEditStartPositionMode()
        {
            SetCurrentState(CMAState.SetStartPosition);
        }

        /// <summary>
        /// The targets go back to their start poses for another attempt.
        /// </summary>
        public void RestartCurrentAttempt()
        {
            MoveTargetsToStart();
            SetCurrentState(CMAState.ReadyToMoveToEnd);
        }

        /// <summary>
        /// The attempt is to be recorded: the path analysis panel asks for its options, and the
        /// path analysis manager moves on to ManipulatingComponent when the recording starts.
        /// </summary>
        public void UsePathAnalysisRequested()
        {
            MoveTargetsToStart();
            SetCurrentState(CMAState.WaitingForPathAnalysisOptionsConfirmation);
            _paManager.RequestCMAPathAnalysis();
        }

        public void UserBackedOutOfPathAnalysisStartRecording()
        {
            SetCurrentState(CMAState.ReadyToMoveToEnd);
        }

        /// <summary>
        /// Back from a finished recording: a completed attempt stays complete, one stopped before
        /// the end starts again from the start poses.
        /// </summary>
        public void UserBackedOutFromCompletedCMARecording()
        {
            if (AllTargetsAtEndPositionAndRotation())
            {
                SetCurrentState(CMAState.ManipulationSuccessfullyComplete);
            }
            else
            {
                RestartCurrentAttempt();
            }
        }

        public bool AllTargetsAtEndPositionAndRotation()
        {
            if (_currentAnalysisTargets.Count == 0)
            {
                return false;
            }

            foreach (var target in _currentAnalysisTargets)
            {
                if (!target.IsAtEndPositionAndRotation)
                {
                    return false;
                }
            }
            return true;
        }

        public bool AnyTargetsAtEndPositionAndRotation()
        {
            foreach (var target in _currentAnalysisTargets)
            {
                if (target.IsAtEndPositionAndRotation)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Called by a target whenever it has moved. Moving a target when ready starts the attempt;
        /// during the attempt, the last target to reach its end completes it.
        /// </summary>
        public void NotifyAnalysisTargetMoved(AnalysisTargetComponent target)
        {
            if (!_currentAnalysisTargets.Contains(target))
            {
                return;
            }

            if (_currentState == CMAState.ReadyToMoveToEnd && !target.IsAtStartPositionAndRotation)
            {
                SetCurrentState(CMAState.ManipulatingComponent);
            }

            if (_currentState == CMAState.ManipulatingComponent && AllTargetsAtEndPositionAndRotation())
            {
                SetCurrentState(CMAState.ManipulationSuccessfullyComplete);
            }

            CurrentAnalysisTargetComponentHasMoved?.Invoke(target);
        }

        #endregion

        #region Utility

        /// <summary>
        /// Table-top view is left before the mode starts; the toggle group is cleared so no other
        /// layout action stays active, and undo is held off while parts are moved for the analysis.
        /// </summary>
        void EnterCMAMode()
        {
            if (InCMAMode)
            {
                return;
            }

            if (LayoutBehaviour.Instance.IsTableTop)
            {
                LayoutBehaviour.Instance.TableView(false);
            }

            _interactionMenuManager.TurnOffAllInInteractionToggleGroup(InteractionMenuLayoutManager.Instance.LayoutActiveActionToggleGroupKey);
            _interactionMenuManager.SetInteractionMenuModeOverride(InteractionMenuOverrideState.LayoutComponentManipulationAnalysis);

            _paManager.SetUndoManagerAvailable(false);
            UndoManager.Instance.SetIsIgnoringMoveActions(true);

            // The path analysis panel shows the analysis pages, whose select toggle starts the
            // selection; without it the selection starts here.
            InCMAModeStatusChanged?.Invoke(true);
            if (_currentState == CMAState.NotInCMAMode)
            {
                SetCurrentState(CMAState.SelectComponent);
            }
        }

        void RemoveAllTargets()
        {
            if (_currentAnalysisTargets.Count == 0)
            {
                return;
            }

            MoveTargetsToEnd();
            foreach (var target in _currentAnalysisTargets)
            {
                if (target != null)
                {
                    target.Remove();
                }
            }
            _currentAnalysisTargets.Clear();
            NotifyTargetsChanged();
        }

        void MoveTargetsToEnd()
        {
            foreach (var target in _currentAnalysisTargets)
            {
                if (target != null)
                {
                    target.MoveToEndPose();
                }
            }
        }

        void MoveTargetsToStart()
        {
            foreach (var target in _currentAnalysisTargets)
            {
                if (target != null)
                {
                    target.MoveToStartPose();
                }
            }
        }

        void NotifyTargetsChanged()
        {
            CurrentAnalysisTargetComponentsChanged?.Invoke(_currentAnalysisTargets);
            ValidAnalysisTargetComponentsStateChanged?.Invoke(_currentAnalysisTargets.Count > 0);
        }

        #endregion
    }
}
