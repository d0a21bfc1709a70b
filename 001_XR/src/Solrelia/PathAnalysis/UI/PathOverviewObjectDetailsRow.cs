using System.Collections.Generic;
using TMPro;
using UnityEngine;
using XR.Utility;

namespace Solrelia.PathAnalysis.UI
{
    /// <summary>
    /// A row of the path overview for one tracked object of a path analysis (the user or a
    /// component): its name, distance and time, its path colour and whether its path is shown. The
    /// user's row also governs the displays of the user's hands, which have no rows of their own.
    /// </summary>
    public class PathOverviewObjectDetailsRow : PathAnalysisDetailsRow
    {
        [SerializeField] private TextMeshProUGUI _objectNameText = null;
        [SerializeField] private TextMeshProUGUI _distanceText = null;
        [SerializeField] private TextMeshProUGUI _timeText = null;

        private PathDisplay _linkedPathDisplay;
        private List<PathDisplay> _additionalDisplays = new List<PathDisplay>();
        private PathAnalysisOverviewInterface _overview;

        /// <summary>
        /// The display of the path this row stands for.
        /// </summary>
        public PathDisplay LinkedPathDisplay => _linkedPathDisplay;

        /// <summary>
        /// Links the row to its path display (and, for the user, the hand displays it governs) and
        /// shows the path in its stored colour, or the default colour when none is stored.
        /// </summary>
        public void SetLinkedPathDisplay(PathDisplay pathDisplay, List<PathDisplay> additionalDisplays, PathAnalysisOverviewInterface overview)
        {
            _linkedPathDisplay = pathDisplay;
            _additionalDisplays = additionalDisplays ?? new List<PathDisplay>();
            _overview = overview;

            Path path = pathDisplay.PathToDisplay;
            _objectNameText.text = path.DisplayName;
            _distanceText.text = path.TotalDistance.ToString("0.00") + "m";
            _timeText.text = UnityHelpers.GetTimeDisplayString(path.EndTime - path.StartTime) + "s";

            ResetUIState();
            UpdatePathDisplayColor(string.IsNullOrEmpty(path.Color) ? PathAnalysisManager.DEFAULT_PATH_COLOR : path.Color.ToColor());
            UpdatePathVisibility();
        }

        public override void OnShowHidePathDisplayButtonPressed()
        {
            base.OnShowHidePathDisplayButtonPressed();
            UpdatePathVisibility();
        }

        /// <summary>
        /// The path shows while its row is on; its line also needs the overview's lines option, and
        /// the ghosts of the user and hands also need the avatars option.
        /// </summary>
        public void UpdatePathVisibility()
        {
            if (_linkedPathDisplay == null)
            {
                return;
            }

            ApplyVisibility(_linkedPathDisplay);
            foreach (PathDisplay additionalDisplay in _additionalDisplays)
            {
                ApplyVisibility(additionalDisplay);
            }
        }

        private void ApplyVisibility(PathDisplay display)
        {
            bool showingLines = _overview == null || _overview.CurrentlyShowingPathLines;
            bool showingAvatars = _overview == null || _overview.CurrentlyShowingPathAvatars;

            bool currentlyShowPath = display.TrackedObjectIsAvatarRelated ? LinkedContentCurrentlyVisible && showingAvatars : LinkedContentCurrentlyVisible;
            display.SetPathGhostVisibility(currentlyShowPath);
            display.SetPathVisualsVisibility(showingLines && currentlyShowPath, true);
            // Kept with the row state, so the post-recording video restores what the row shows.
            display.PathVisualsVisible = LinkedContentCurrentlyVisible;
        }

        /// <summary>
        /// Colours the row button and the path (the hand ghosts follow the user's colour).
        /// </summary>
        public override void UpdatePathDisplayColor(Color color)
        {
            base.UpdatePathDisplayColor(color);

            if (_linkedPathDisplay != null)
            {
                _linkedPathDisplay.SetPathVisualsColor(color);
            }
        }
    }
}
