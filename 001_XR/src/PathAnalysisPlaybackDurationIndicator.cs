using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One instance of this script will be attached to every PathAnalysisDefinitionDetailsRow.
/// It is placed somewhere on an image representing the timeline length of the related path
/// relative to the entire duration of the longest path for display/comparison purposes.
/// </summary>
public class PathAnalysisPlaybackDurationIndicator : MonoBehaviour
{
    [SerializeField] private Image _durationIndicatorImage = null;

    /// <summary>
    /// Position this indicator based on the ratio of recording time scrubbed/skipped,
    /// to the total duration of the path.
    /// </summary>
    public void PositionIndicator(Rect durationIndicatorsContainerRect, double pathDurationRatio)
    {
        // Maps a ratio of 0..1 onto the container's horizontal span. For example, xMin -100, xMax
        // 100 and ratio 0.25 give x = -50.
        double containerWidth = (double)durationIndicatorsContainerRect.xMax - (double)durationIndicatorsContainerRect.xMin;
        double containerOffset = (double)durationIndicatorsContainerRect.xMin;
        // Only x changes; y and z are kept so the indicator stays on its row.
        transform.localPosition = new Vector3((float)((pathDurationRatio * containerWidth) + containerOffset), transform.localPosition.y, transform.localPosition.z);
    }

    /// <summary>
    /// Change the color of this indicator to match the associated path and row.
    /// </summary>
    public void SetIndicatorColor(Color color)
    {
        _durationIndicatorImage.color = color;
    }
}
