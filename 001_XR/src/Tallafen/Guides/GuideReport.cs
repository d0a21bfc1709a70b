/*
 * Turns recorded step failures into two texts for the end-of-guide panel: a per-step report and a
 * summary with counts and advice. Step details are looked up through
 * GuidesManager.Instance.DataManager, so it must be loaded before construction. Failed is decided
 * by passPoints, the percentage left after minor failures are subtracted from the step count. Any
 * critical failure keeps Failed true.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Tallafen.Guides {
	public class GuideReport
	{
		private StringBuilder _failReport;
		private StringBuilder _summary;

		private const string FAILURE = "failure";
		private const string FAILURES = "failures";



		public string Report => _failReport.ToString();
		public string Summary => _summary.ToString();
		public int TotalMinorFailures { get; }
		public int TotalCriticalFailures { get; }
		public bool Failed { get; }

		public GuideReport(Dictionary<Guid, StepAnalytics> stepFailures, int stepsInGuide, int passRate)
		{
			_failReport = new StringBuilder();
			_summary = new StringBuilder();
			TotalMinorFailures = 0;
			TotalCriticalFailures = 0;

			if(stepFailures.Count > 0)
			{
				// Each entry adds one report block, and its counts are summed over all steps, so a
				// step failed twice adds 2 to its kind's total.
				foreach (var fail in stepFailures)
				{

					StepAnalytics values = fail.Value;
					bool isCritical = GuidesManager.Instance.DataManager.StepIsCritical(values.StepId);
					Guid taskId = GuidesManager.Instance.DataManager.GetTaskId(values.StepId);
					int taskIndex = GuidesManager.Instance.DataManager.GetTaskIndex(taskId);
					int stepIndex = GuidesManager.Instance.DataManager.GetStepIndex(values.StepId);
                
					// Indexes are shown one-based: task index 0 and step index 2 print "Task 1,
					// Step 3".
					_failReport.AppendFormat("You failed Task {0}, Step {1}:", taskIndex + 1, stepIndex + 1);
					_failReport.AppendLine("\n'" + GuidesManager.Instance.DataManager.GetStepDescription(values.StepId) + "'");

					if (isCritical)
						_failReport.AppendLine("This step was critical.");

					TotalMinorFailures = TotalMinorFailures + values.MinorFailCount;
					TotalCriticalFailures = TotalCriticalFailures + values.CriticalFailCount;
            
				}
				_summary.AppendFormat("You had {0} critical {1} and {2} minor {3}.",
					TotalCriticalFailures,
					TotalCriticalFailures == 1 ? FAILURE: FAILURES,
					TotalMinorFailures,
					TotalMinorFailures == 1 ? FAILURE: FAILURES);
				_summary.AppendLine("\nAny failed steps are highlighted in the outline panel.");
				_summary.AppendLine("\nYou may select a step using the outline panel to attempt it again.");

			}
			else
			{
				_failReport.Append("You passed every step of the guide!");
				_summary.Append("You had 0 critical failures and 0 minor failures.");
			}

            // Failed starts true and is cleared only when the pass threshold is met with no
            // critical failures.
            Failed = true;

			// The share of the steps passed, in percent: 3 minor failures in 10 steps give 70.
			var passPoints = ((stepsInGuide - TotalMinorFailures) * 100) / stepsInGuide;
            //pass
            if (passPoints >= passRate)
            {
                // If passPoints is at or above passRate but there is a critical failure, no advice
                // line is added and Failed stays true.
                if (TotalCriticalFailures == 0)
                {
                    _summary.AppendLine("You successfully completed this guide.");
                    Failed = false;
                }
            }
            else if (passPoints < passRate * 0.4f)
            {
                // The advice bands are tried from the lowest up, as fractions of passRate. With
                // passRate 80 the cut-offs are 32, 40, 48 and 64, so 45 points gets the
                // lower-level advice and 70 points, between 64 and 80, gets no advice line.
                _summary.AppendLine("If available, try again at training level 0 (AutoPlayback).");
            }
			else if (passPoints < passRate * 0.5f)
			{
				_summary.AppendLine("Try again at training level 1.");
			}
			else if (passPoints < passRate * 0.6f)
            {
                _summary.AppendLine("Try again at a lower training level.");
            }
            else if (passPoints < passRate * 0.8f)
            {
                _summary.AppendLine("Try again at this level.");
            }
        }
	}

}
