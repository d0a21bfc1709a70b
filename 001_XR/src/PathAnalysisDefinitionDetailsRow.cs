using Solrelia.PathAnalysis;
using TMPro;
using UnityEngine;

/// <summary>
/// An object that controls the loading and display of a PathAnalysisDefinition instance within a definitions details list.
/// </summary>
public class PathAnalysisDefinitionDetailsRow : PathAnalysisDetailsRow
{
    [SerializeField] private TextMeshProUGUI _instanceName = null;
    [SerializeField] private TextMeshProUGUI _objectCountText = null;
    [SerializeField] private TextMeshProUGUI _totalTimeText = null;

    private PathAnalysisDefinition _linkedAnalysis;
    private PathAnalysisPlaybackDurationIndicator _linkedDurationIndicator; // The only link to the row's indicator is here, since that indicator contains the Image and links every time it is cloned.
    private Color _currentColor;

    #region Properties

    /// <summary>
    /// The linked PathAnalysisDefinition Instance being represented by this row
    /// </summary>
    public PathAnalysisDefinition LinkedAnalysis => _linkedAnalysis;

    /// <summary>
    /// The linked Duration Indicator which is unique to this row.
    /// </summary>
    public PathAnalysisPlaybackDurationIndicator LinkedDurationIndicator { get { return _linkedDurationIndicator; } set { _linkedDurationIndicator = value; } }

    /// <summary>
    /// The color of this row's path.
    /// </summary>
    public Color CurrentColor => _currentColor;

    #endregion

    #region Public Methods

    /// <summary>
    /// Setup the row, linking it to the input PathAnalysisDefinition instance
    /// </summary>
    public void SetLinkedInstance(PathAnalysisDefinition pathAnalysisInstance)
    {
        // Must be called before the row is shown, since every other member reads _linkedAnalysis
        // without a null check.
        _linkedAnalysis = pathAnalysisInstance;
        _instanceName.text = pathAnalysisInstance.Name;

        int pathCount = _linkedAnalysis.PathDisplayCount;

        // Pluralises the label, e.g. 1 gives "1 Object" and 3 gives "3 Objects"; 0 gives "0
        // Objects".
        _objectCountText.text = $"{pathCount} Object{(pathCount == 1 ? "" : "s")}";

        _totalTimeText.text = pathAnalysisInstance.GetElapsedTimeString() + "s";
    }

    /// <summary>
    /// The base toggle runs first so UpdatePathVisibility reads the flipped
    /// LinkedContentCurrentlyVisible value.
    /// </summary>
    public override void OnShowHidePathDisplayButtonPressed()
    {
        base.OnShowHidePathDisplayButtonPressed();
        UpdatePathVisibility();
    }

    /// <summary>
    /// Update the PathInstance visual elements to be shown or hidden based on this row's path visibility.
    /// </summary>
    public void UpdatePathVisibility()
    {
        // Avatar-related paths are shown only when both this row and the overview page's avatar
        // option allow it; other paths follow the row alone.
        foreach (var pathDisplay in _linkedAnalysis.Paths)
        {
            // When the analysis row toggle sets the visibility of the path to be hidden, we should be taking into account, whether a avatar related instance info panel is active and open
            var currentlyShowPath = pathDisplay.CurrentPathDisplay.TrackedObjectIsAvatarRelated ? LinkedContentCurrentlyVisible && PathAnalysisManager.Instance.Panel.OverviewPage.CurrentlyShowingPathAvatars : LinkedContentCurrentlyVisible;
            pathDisplay.CurrentPathDisplay.SetPathGhostVisibility(currentlyShowPath);
            // Path lines also need the page-wide line option, so a visible row still hides lines
            // while that option is off. The bool '&' evaluates both sides, with the same result as
            // '&&'.
            pathDisplay.CurrentPathDisplay.SetPathVisualsVisibility(PathAnalysisManager.Instance.Panel.OverviewPage.CurrentlyShowingPathLines & currentlyShowPath, true);
            // This flag will be needed if the avatars are shown after this call has been used - so that the visibility of the paths can be respected
            pathDisplay.CurrentPathDisplay.PathVisualsVisible = LinkedContentCurrentlyVisible; // Note this should be set with the row state and not the global state, since it can be changed using both 'Show All'.
        }
    }

    /// <summary>
    /// Pushes one colour to the row button, every path's visuals and the timeline indicator so they
    /// stay matched.
    /// </summary>
    public override void UpdatePathDisplayColor(Color color)
    {
        base.UpdatePathDisplayColor(color);

        foreach (var pathDisplay in _linkedAnalysis.Paths)
        {
            pathDisplay.CurrentPathDisplay.SetPathVisualsColor(color);
        }

        if (_linkedDurationIndicator != null) // This is null in the test page
        {
            _linkedDurationIndicator.SetIndicatorColor(color);
        }

        _currentColor = color; // Update the color stored here, since it gets bounced around Recording / Playback Control's various lists.
    }

    public void OnRowButtonPressed()
    {
        PathAnalysisManager.Instance.DisplayPathAnalysisDefinitionOverview(_linkedAnalysis, false);
    }

    #endregion
}
