using XR.General;
using UnityEngine.EventSystems;
using Solrelia.OpenXR;

/// <summary>
/// Each GameObject with this Component is a Button in the XR feedback systems that respond to pointer enter/click events
/// </summary>
public class ButtonBehaviour : BaseButtonBehaviour
{
    /// <summary>
    /// A button has been clicked on with our Point and Click XR system
    /// </summary>
    /// <param name="eventData">The real event data needed for receiving pointer events and generating feedback</param>
    public override void OnPointerClick(PointerEventData eventData)
    {
        base.OnPointerClick(eventData);

        // Haptics fire only when the base behaviour allows the click or enter, so disabled buttons
        // give no vibration.
        if (CanClick)
        {
            GestureManager.Instance.HapticFeedback(GestureManager.HapticEvent.TriggerPress, eventData);
        }
    }

    /// <summary>
    /// A button has been focused on by our Point and Click systems
    /// </summary>
    /// <param name="eventData">The real event data needed for receiving pointer events and generating feedback</param>
    public override void OnPointerEnter(PointerEventData eventData)
    {
        base.OnPointerEnter(eventData);

        if (CanEnter)
        {
            GestureManager.Instance.HapticFeedback(GestureManager.HapticEvent.PointerEnter, eventData);
        }
    }
}
