/*
 * Decides whether the current guide step is done and records which steps failed, for the
 * end-of-guide report. The step's requirement lists are filled through the AddTo… methods, read by
 * CheckStepComplete, and cleared by NewStep when StepTracker unloads a step. RequirementFailed
 * keeps a per-step failure record that survives step changes, and DisplayFailures passes it to
 * GuideReport. GuidesManager.Instance and StepTracker.Instance must exist before construction.
 * DifficultyManager.Instance and AutoPlaybackManager.Instance are read during checks and
 * additions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Collections.ObjectModel;
using Tallafen.Guides.UI;
using Tallafen.Guides.AutoPlayback;

// Keeps track of how many ghosts and tool activators the user has activated
// Also keeps track of which automover in the series the user has clicked on
// ie - if there are 4 automovers in a series, and the user clicked on automover 2,
// then that ghost selection will be counted and the next automover in the series will appear

namespace Tallafen.Guides {
    public class ProgressTracker
    {
        GuidesManager _guidesManager;
        StepTracker _stepTracker;

        /// <summary>
        /// Keyed by step id, it holds only steps whose latest outcome was a failure, since a later
        /// pass removes the entry.
        /// </summary>
        private Dictionary<Guid, StepAnalytics> _stepFailures;

        public bool StepComplete { get; private set; }
        public bool CurrentStepFailed { get; private set; }
        public ReadOnlyCollection<IGuideSelectable> SelectionsThisStep => _selectionsThisStep.AsReadOnly();
        public ReadOnlyCollection < GuidesGhost> GhostsThisStep => _ghostsThisStep.AsReadOnly();
        public ReadOnlyCollection < ToolActivator> ToolActivatorsThisStep => _activatorsThisStep.AsReadOnly();

		//get count of the amount of correct ghost placements were made
		public int GhostsHitThisStep
		{
			get
			{
				// Counts Normal ghosts that are no longer active; ghosts of other types are
				// skipped whatever their state.
				int correctGhostsHit = 0;
				foreach(var ghost in GhostsThisStep)
				{
					//correct placements
					if(ghost.GhostType == GhostType.Normal && !ghost.IsCurrentlyActive)
					{
						correctGhostsHit++;
					}
				}

				return correctGhostsHit;
			}
		}

        public int SelectionsHitThisStep
        {
            get
            {
                int correctSelectionsHit = 0;
                foreach (var ghostToSelect in SelectionsThisStep)
                {
                    // A selectable counts as hit once it can no longer be selected;
                    // SelectionRequired is not checked here.
                    if (!ghostToSelect.CanBeSelected)
                        correctSelectionsHit++;
                }

                return correctSelectionsHit;
            }
        }

        public int ToolActivatorsHitThisStep
        {
            get
            {
                int correctActivatorsHit = 0;
                foreach (ToolActivator activator in _activatorsThisStep)
                {
                    if (activator.HasBeenActivated)
                        correctActivatorsHit++;
                }

                return correctActivatorsHit;
            }
        }

        /// <summary>
        /// Per-step lists, emptied by NewStep. Ghosts and activators are added without a duplicate
        /// check, while selections are checked first.
        /// </summary>
        List < GuidesGhost> _ghostsThisStep = new List < GuidesGhost>();
        List < ToolActivator> _activatorsThisStep = new List < ToolActivator>();
        List < IGuideSelectable> _selectionsThisStep = new List < IGuideSelectable>();

        public ProgressTracker()
        {
            _guidesManager = GuidesManager.Instance;
            _stepTracker = StepTracker.Instance;

            StepComplete = false;
            _stepFailures = new Dictionary<Guid, StepAnalytics>();

            // This subscription is what resets the per-step lists; failures already in
            // _stepFailures are kept.
            _stepTracker.OnUnloadStep += NewStep;
        }

		~ProgressTracker()
		{
            _stepTracker.OnUnloadStep -= NewStep;
		}

        public void CheckStepComplete()
        {
            // Once a step has passed, later calls do nothing until NewStep resets the flags.
            if (StepComplete && !CurrentStepFailed)
                return;

            // Author mode marks the step complete without checking any requirement or recording a
            // result.
            if (_guidesManager.IsAuthorMode)
			{
                StepComplete = true;
                return;
			}
            // Completion is assumed here and then cleared by any unmet requirement below.
            CurrentStepFailed = false;
            StepComplete = true;

            foreach (GuidesGhost ghost in _ghostsThisStep)
            {
                // A ghost is unmet while it is still active. Above Level1 the scan continues; at
                // Level1 or below it returns at once. In both cases StepComplete ends false and no
                // result is recorded.
                if (ghost.IsCurrentlyActive && DifficultyManager.Instance.Difficulty > GuideDifficulty.Level1)
                {
                    StepComplete = false;
                    continue;
                }
				else if (ghost.IsCurrentlyActive && DifficultyManager.Instance.Difficulty < GuideDifficulty.Level2)
				{
					StepComplete = false;
                    return;
				}
            }

            foreach (ToolActivator activator in _activatorsThisStep)
            {
                // Activators follow the same pattern and stay unmet until HasBeenActivated.
                if (!activator.HasBeenActivated && DifficultyManager.Instance.Difficulty > GuideDifficulty.Level1)
                {
                    StepComplete = false;
                    continue;
                }
                else if (!activator.HasBeenActivated && DifficultyManager.Instance.Difficulty < GuideDifficulty.Level2)
                {
					StepComplete = false;
					return;
                }
            }

            foreach (IGuideSelectable ghostToSelect in _selectionsThisStep)
            {
                // A selectable is unmet only while it is required and can still be selected.
                if (ghostToSelect.SelectionRequired && ghostToSelect.CanBeSelected && DifficultyManager.Instance.Difficulty > GuideDifficulty.Level1)
                {
                    StepComplete = false;
                    continue;
                }
                else if (ghostToSelect.SelectionRequired && ghostToSelect.CanBeSelected && DifficultyManager.Instance.Difficulty < GuideDifficulty.Level2)
                {
                    StepComplete = false;
                    return;
                }
            }

            // With every requirement met, a pass is recorded, which removes any stored failure for
            // the step and updates the outline panel.
            if (StepComplete && !CurrentStepFailed)
                RequirementFailed(false);
        }

        public void AddToGhostsThisStep(GuidesGhost ghost)
        {
            // A ghost added twice is listed twice, so it counts twice in GhostsHitThisStep.
            _ghostsThisStep.Add(ghost);
			// In autoplayback mode each requirement is also added to AutoPlaybackManager's actions
			// for the step.
			if(AutoPlaybackManager.Instance.IsAutoPlaybackMode)
				AutoPlaybackManager.Instance.AddToActionsThisStep(ghost);
        }

        public void RemoveFromGhostsThisStep(GuidesGhost ghost)
        {
            _ghostsThisStep.Remove(ghost);
        }

        public void AddToToolActivatorsThisStep(ToolActivator activator)
        {
            _activatorsThisStep.Add(activator);
            if (AutoPlaybackManager.Instance.IsAutoPlaybackMode)
                AutoPlaybackManager.Instance.AddToActionsThisStep(activator);
        }

        public void AddToSelectionRequirementsThisStep(IGuideSelectable objectToSelect)
        {
            if (!_selectionsThisStep.Contains(objectToSelect))
            {
                _selectionsThisStep.Add(objectToSelect);
            }
            // The select-mode toggle is switched on only outside author and autoplayback modes.
            if (!_guidesManager.IsAuthorMode && !AutoPlaybackManager.Instance.IsAutoPlaybackMode)
                GuidesUI.StepPanel.SetSelectModeToggleActive(true);

            if (AutoPlaybackManager.Instance.IsAutoPlaybackMode)
                AutoPlaybackManager.Instance.AddToActionsThisStep(objectToSelect);
        }



        /// <summary>
        /// Sets the flag directly, bypassing the requirement checks in CheckStepComplete.
        /// </summary>
        public void SetStepComplete(bool complete)
        {
            StepComplete = complete;
        }

        public void RequirementFailed(bool isFailed)
        {
            // The flag is set first because the branches below and the outline update at the end
            // all read it.
            CurrentStepFailed = isFailed;
			bool updateOutlinePanel = false;

			//need to get step outside so it is not destroyed by below evalutaion
			//so we can check it later in current step is no failure
			StepAnalytics step = new StepAnalytics();

			// When the step already has an entry, a failure adds one to its critical or minor
			// count, chosen by StepIsCritical. A pass keeps the entry in step so it can be removed
			// below.
			if (_stepFailures.ContainsKey(_stepTracker.CurrentStep))
            {
				//get step data and modify below
                StepAnalytics value = _stepFailures[_stepTracker.CurrentStep];
				updateOutlinePanel = true;
                if (CurrentStepFailed)
                {
					value.Failed = CurrentStepFailed;

					//if critical add 
					if (_guidesManager.DataManager.StepIsCritical(value.StepId))
					{
						value.CriticalFailCount++;
					}
					else
					{
						value.MinorFailCount++;
					}
					// StepAnalytics is a struct, so the changed copy must be written back or the
					// new counts would be lost.
					_stepFailures[_stepTracker.CurrentStep] = value;
				}
				else
				{
					//save step and remove from the dictionary once out of this loop
					step = value;
				}

			}
			else if(CurrentStepFailed)
			{

				// A first failure creates an entry with Failed true and a count of one; a pass on
				// a step with no entry stores nothing.
				StepAnalytics analytics = new StepAnalytics(_stepTracker.CurrentStep);

				//if critical add 
				if (_guidesManager.DataManager.StepIsCritical(_stepTracker.CurrentStep))
				{
					analytics.CriticalFailCount++;
				}
				else
				{
					analytics.MinorFailCount++;
				}
				_stepFailures.Add(analytics.StepId, analytics);
			}
			
            if (!CurrentStepFailed)
            {
                // Example: a minor step failed twice has MinorFailCount 2; passing it afterwards
                // deletes the entry, so the report no longer lists it.
                _stepFailures.Remove(step.StepId);
            }


            // Both the current step and its task in the outline panel receive this step's result.
            GuidesUI.OutlinePanel.IsStepFailed(_stepTracker.CurrentTaskIndex, _stepTracker.CurrentStepIndex, CurrentStepFailed);
            GuidesUI.OutlinePanel.IsTaskFailed(_stepTracker.CurrentTaskIndex, CurrentStepFailed);
        }

		public void DisplayFailures()
		{
            // The report is graded against the total number of steps in the guide and the guide's
            // pass rate from DataManager.
            GuideReport failReport = new GuideReport(_stepFailures, _guidesManager.DataManager.Steps.Count, _guidesManager.DataManager.PassRate);


            //show fail panel if there are failures and greater than autoplayback difficulty (0)
            if(DifficultyManager.Instance.Difficulty > GuideDifficulty.Level0)
				if (failReport.TotalMinorFailures > 0 || failReport.TotalCriticalFailures > 0)
	                GuidesUI.OutlinePanel.SetOutlinePanelActive(true);


            // The grading area is shown at every difficulty, including autoplayback, whether the
            // guide was passed or failed.
            GuidesUI.GuideEndPanel.DisplayGradingArea(failReport.Summary, failReport.Report, failReport.Failed);

		}

        public List<GuidesGhost> GetOtherAutomoversInAssembly(GuideAssembly assembly)
        {
            // Collects this step's ghosts whose parent, either an assembly node or a group,
            // belongs to the given assembly, where the ghost is the parent's target ghost and is
            // not of Normal type.
            List<GuidesGhost> ghosts = new List<GuidesGhost>();

            foreach (GuidesGhost ghost in _ghostsThisStep)
            {
                if (ghost.Parent.IsAssemblyNode && ghost.Parent.AsAssemblyNode.ParentAssembly == assembly)
                {
                    if (ghost.Parent.TargetGhost == ghost && ghost.GhostType != GhostType.Normal)
                    {
                        ghosts.Add(ghost);
                    }
                }
                else if (ghost.Parent.IsGroup && (ghost.Parent.AsGroup.ParentAssembly == assembly && ghost.Parent.TargetGhost == ghost && ghost.GhostType != GhostType.Normal))
                {
                    ghosts.Add(ghost);
                }
            }
            return ghosts;
        }
        public bool MultipleAutomoversOnStep(GuideAssembly assembly)
        {
            // Uses the same test as GetOtherAutomoversInAssembly and returns true only for two or
            // more matches.
            int autos = 0;

            foreach (GuidesGhost ghost in GhostsThisStep)
            {
                if (ghost.Parent.IsAssemblyNode && (ghost.Parent.AsAssemblyNode.ParentAssembly == assembly))
                {
                    if (ghost.Parent.TargetGhost == ghost && ghost.GhostType != GhostType.Normal)
                    {
                        autos++;
                    }
                }
                else if (ghost.Parent.IsGroup && (ghost.Parent.AsGroup.ParentAssembly == assembly && ghost.Parent.TargetGhost == ghost && ghost.GhostType != GhostType.Normal))
                {
                    autos++;
                }
            }
            return (autos > 1);
        }

        private void NewStep()
        {
            // Only per-step state is reset; _stepFailures is kept so the final report covers the
            // whole guide.
            _ghostsThisStep.Clear();
            _activatorsThisStep.Clear();
            _selectionsThisStep.Clear();
            StepComplete = false;
            CurrentStepFailed = false;
        }

        private void Refresh()
        {
            // Discards every recorded failure by replacing the dictionary with a new empty one.
            _stepFailures = new Dictionary<Guid, StepAnalytics>();
        }
    }

	/// <summary>
	/// The failure record for one step. The stepId constructor starts with Failed true and zero
	/// counts, while the parameterless default has Failed false.
	/// </summary>
	public struct StepAnalytics
	{
		public int MinorFailCount;
		public int CriticalFailCount;

		//id for the step on in the bundles
		public Guid StepId;

		public bool Failed;

		public StepAnalytics(Guid stepId)
		{
			StepId = stepId;
			MinorFailCount = 0;
			CriticalFailCount = 0;
			Failed = true;
		}

	}
}
