/*
 * Holds the guide's current step, moves it forward, back or to a chosen step, and broadcasts each
 * move to registered IStepMonitor objects. Initialise must supply the GuideDataManager first, and
 * every step, task and index property is derived from it and CurrentStep. A move sets Direction,
 * hides the snap comment and invokes OnUnloadStep while CurrentStep still holds the old step. When
 * a target step exists, it then sets CurrentStep and invokes OnLoadStep. LoadStep notifies the
 * monitors, configures the next-step button and schedules LateLoadStep.
 */
using System;
using System.Collections.Generic;
using Tallafen.Guides.AutoPlayback;
using Tallafen.Guides.UI;
using UnityEngine;
using UnityEngine.Events;
using XR.Utility;

namespace Tallafen.Guides
{
    public class StepTracker
    {
        public enum StepChangeType
        {
            Forward,
            Back,
            ChangeTask
        }
        
        public static StepTracker Instance { get; private set; }

        public Guid CurrentStep { get; private set; }
        /// <summary>
        /// Recomputed from CurrentStep on every read.
        /// </summary>
        public Guid CurrentTask => _dataManager.GetTaskId(CurrentStep);

        public bool IsFirstStep => CurrentStep == FirstStepID;
        /// <summary>
        /// Compares against the last entry of the data manager's flat Steps list, while FinalStepID
        /// walks Tasks instead.
        /// </summary>
        public bool IsFinalStep => (CurrentStep == _dataManager.Steps[_dataManager.Steps.Count - 1]);
        public Guid NextStepId => _dataManager.GetNextStep(CurrentStep);
        public Guid PreviousStepId => _dataManager.GetPreviousStep(CurrentStep);
        public List<Guid> PreviousSteps => _dataManager.GetPreviousSteps(CurrentStep);
        public List<Guid> FutureSteps => _dataManager.GetFutureSteps(CurrentStep);
        public Guid FinalStepID
        {
            get
            {
                 var lastTask = _dataManager.Tasks.Count - 1;
                 var lastStep = _dataManager.Tasks[lastTask].Steps.Count - 1;
                 return _dataManager.Tasks[lastTask].Steps[lastStep].StepID;
            }
        }

        public Guid FirstStepID => _dataManager.Tasks[0].Steps[0].StepID;
        public int CurrentTaskIndex => _dataManager.GetTaskIndex(CurrentTask);
        public int CurrentStepIndex => _dataManager.GetStepIndex(CurrentStep);
        public int StepsInCurrentTask => _dataManager.GetStepsInTask(_dataManager.GetTaskId(CurrentStep)).Count;
        public int TasksInGuide => _dataManager.Tasks.Count;

        public StepChangeType Direction { get; private set; }
        
        /// <summary>
        /// Public, so other code can trigger a load or an unload; the constructor subscribes
        /// LoadStep and UnloadStep to them.
        /// </summary>
        public Action OnUnloadStep;
        public Action OnLoadStep;

        private List<IStepMonitor> _stepMonitors = new List<IStepMonitor>();

        private GuidesManager _guidesManager;
        private GuideDataManager _dataManager;

        public StepTracker()
        {
            // Each new StepTracker replaces Instance.
            Instance = this;
            _guidesManager = GuidesManager.Instance;
            Direction = StepChangeType.Forward;
            OnLoadStep += LoadStep;
            OnUnloadStep += UnloadStep;
        }

        ~StepTracker()
        {
            OnLoadStep -= LoadStep;
            OnUnloadStep -= UnloadStep;
            // Runs when the garbage collector finalizes the object, not at a set time, and also
            // removes AutoPlaybackManager from the monitors.
            StopMonitoring(AutoPlaybackManager.Instance);
        }

        public void Initialise(GuideDataManager dataManager)
        {
            _dataManager = dataManager;
            // Starts at the first step of the first task, so Tasks and its first Steps list must
            // not be empty.
            CurrentStep = _dataManager.Tasks[0].Steps[0].StepID;
        }

        public void SkipFailedStep()
        {
            // Calls made before Initialise are ignored.
            if (_dataManager == null)
                return;

            Direction = StepChangeType.Forward;
            GuideSnapCommentManager.Instance.Hide();

            // The failure is recorded before unloading, and the current step is unloaded even when
            // there is no next step, in which case only an error is logged.
            GuidesManager.Instance.ProgressTracker.RequirementFailed(true);

            OnUnloadStep();

            if (_dataManager.GetNextStep(CurrentStep) != Guid.Empty)
            {
                Guid nextStep = _dataManager.GetNextStep(CurrentStep);
                CurrentStep = nextStep;
                OnLoadStep();
            }
            else
            {
                Debug.LogError("There is no next step!");
            }
        }
        
        public void NextStep()
        {
            if (_dataManager == null)
                return;

            Direction = StepChangeType.Forward;

            // Completion is checked again here, so StepComplete and CurrentStepFailed are current.
            // A complete step that has not failed advances. An incomplete step below Level4 shows
            // the incomplete panel. At Level4, an incomplete or failed step is skipped. A complete
            // but failed step below Level4 reaches the last branch and does nothing.
            _guidesManager.ProgressTracker.CheckStepComplete();

            GuideSnapCommentManager.Instance.Hide();

            if (_guidesManager.ProgressTracker.StepComplete && !_guidesManager.ProgressTracker.CurrentStepFailed)
            {
                OnUnloadStep();

                // With no next step, the current step is unloaded and CurrentStep stays as it is.
                if (_dataManager.GetNextStep(CurrentStep) != Guid.Empty)
                {
                    Guid nextStep = _dataManager.GetNextStep(CurrentStep);
                    CurrentStep = nextStep;
                    OnLoadStep();
                }
            }
            else if(!_guidesManager.ProgressTracker.StepComplete && DifficultyManager.Instance.Difficulty < GuideDifficulty.Level4)
            {
                ProgressPanel.Instance.ShowPanel(ProgressPanel.MessageType.Incomplete);
            }
            else if(!_guidesManager.ProgressTracker.StepComplete || _guidesManager.ProgressTracker.CurrentStepFailed)
            {
                if(DifficultyManager.Instance.Difficulty == GuideDifficulty.Level4)
                    SkipFailedStep();
            }
        }

        public void ChangeDirection(StepChangeType direction)
        {
            Direction = direction;
        }

        public void PreviousStep()
        {
            if (_dataManager == null)
                return;

            Direction = StepChangeType.Back;
            
            GuideSnapCommentManager.Instance.Hide();
            
            OnUnloadStep();

            if(_dataManager.GetPreviousStep(CurrentStep) != Guid.Empty)
            {
                Guid previousStep = _dataManager.GetPreviousStep(CurrentStep);
                CurrentStep = previousStep;
                OnLoadStep();
            }
        }

        public void ChangeCurrentTask(int taskNumber)
        {
            // CurrentStep is not changed and taskNumber is not read; the current step is unloaded
            // and then loaded again.
            Direction = StepChangeType.ChangeTask;
            
            GuideSnapCommentManager.Instance.Hide();
                
            OnUnloadStep();
            OnLoadStep();
        }

        public void GoToStep(Guid stepId)
        {
            Direction = StepChangeType.ChangeTask;
            
            GuideSnapCommentManager.Instance.Hide();
            
            OnUnloadStep();
            
            // Set between the two calls, so monitors unload the old step and then load stepId.
            CurrentStep = stepId;
            
            OnLoadStep();
        }

        public void Reset()
        {
            // Resets without unloading or loading, so no monitor is notified.
            CurrentStep = _dataManager.Tasks[0].Steps[0].StepID;
        }

        public void StartMonitoring(IStepMonitor stepMonitor)
        {
            // Repeated entries are not checked, so a monitor added twice is notified twice.
            _stepMonitors.Add(stepMonitor);
        }

        public void StopMonitoring(IStepMonitor stepMonitor)
        {
            _stepMonitors.Remove(stepMonitor);
        }

        public bool StepIsBefore(Guid step1, Guid step2)
        {
            // step1 counts as before step2 only if it appears in GetPreviousSteps(step2).
            var previous = _dataManager.GetPreviousSteps(step2);
            return previous.Contains(step1);
        }

        public bool StepIsAfter(Guid step1, Guid step2)
        {
            return _dataManager.StepIsAfter(step1, step2);
        }

        public List<Guid> GetPreviousStepsInTask(Guid stepId)
        {
            List<Guid> stepsInTask = _dataManager.GetStepsInTask(_dataManager.GetTaskId(stepId));
            List<Guid> previousSteps = new List<Guid>();

            // Keeps the order of the task's step list.
            foreach (Guid step in stepsInTask)
            {
                if (StepIsBefore(step, stepId))
                    previousSteps.Add(step);
            }
            return previousSteps;
        }

        public string GetTaskAndStepStringFromStepId(Guid stepId)
        {
            Guid taskId = _dataManager.GetTaskId(stepId);
            int taskIndex = _dataManager.GetTaskIndex(taskId);
            // Indices shift to one-based: a task index of 0 and a step index of 2 give "Task 1,
            // Step 3".
            taskIndex++;
            int stepIndex = _dataManager.GetStepIndex(stepId);
            stepIndex++;
            return "Task " + taskIndex + ", Step " + stepIndex;
        }

        // ========================================================= PRIVATE ========================================================= //
        #region Tool-facing Code
        private void LoadStep()
        {
            // Iterates a copy, so monitors can start or stop monitoring during the callback
            // without changing the list being enumerated.
            foreach (var m in _stepMonitors.ToArray())
            {
                m.LoadAStep(CurrentStep);
            }

            if (!AutoPlaybackManager.Instance.IsAutoPlaybackMode)
            {
                // On the final step the button ends the guide and gets IsOperatorMode as its third
                // argument; otherwise it calls NextStep with true. In auto playback mode the
                // button is left as it is.
                if (IsFinalStep)
                    GuidesUI.StepPanel.SetNextStepButtonFunction(
                        GuidesUI.Instance.ShowGuideCompletePanel, 
                        "End Guide",
                        _guidesManager.IsOperatorMode);
                else
                    GuidesUI.StepPanel.SetNextStepButtonFunction(NextStep, "Next Step", true);
            }

            // Scheduled through DelayAsync with a zero delay instead of being called directly.
            UnityHelpers.DelayAsync(LateLoadStep, 0f);
        }

        private void UnloadStep()
        {
            foreach (var m in _stepMonitors.ToArray())
            {
                m.UnloadAStep(CurrentStep);
            }
        }

        private void LateLoadStep()
        {
            // Visible animation models are rewound to their beginning on each step load.
            if (GuideModelsManager.Instance.VisibleAnimationModels.Count > 0)
            {
                XR.Animation.BaseAnimationManager.Instance.InterfacePanel.SetAllToBeginning();
            }

            // Select mode is switched off when the new step has no selections recorded by
            // ProgressTracker.
            if (GuidesGrabBehaviour.Instance.SelectModeEnabled && _guidesManager.ProgressTracker.SelectionsThisStep.Count == 0)
            {
                GuidesGrabBehaviour.Instance.SetSelectModeActive(false);
            }
        }
        #endregion
    }
}
