/*
 * Adapts the point-cloud UI for guides. Before the base start handling runs, it clears a
 * read-manager override flag, and it passes progress messages and values straight to the inherited
 * progress panel, always with the final flag false.
 */
using UnityEngine;

namespace Tallafen.Guides
{
    using Solrelia.PointClouds;

    public class PointCloudUIGuides : PointCloudUI
    {
        public override void OnStartButtonPressed()
        {
            // Cleared first so that the base handler runs with the override switched off.
            PointCloudReadManager.Instance.SetOverrideQuestionOverride(false);
            base.OnStartButtonPressed();
        }

        public override void SetProgressPanelMessage(string message)
        {
            _progressPanel.SetMessage(message);
        }

        public override void ShowProgressPanel(string progressMessage)
        {
            _progressPanel.ShowProgress(progressMessage, null, false);
        }

        public override void SetProgressPanelProgress(float progress)
        {
            _progressPanel.SetProgress(progress, false);
        }
    }
}
