/*
 * Plays controller haptic pulses for a Selectable's pointer and select events. Each override runs
 * the base handling first, then asks the GestureManager singleton for a pulse. Enter needs no
 * flag, while click and select also require the base _hasClickAudio flag.
 */
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Handles haptic feedback when a user interacts with controller UI element inputs
/// </summary>
[UnityEngine.RequireComponent(typeof(Selectable))]
public class InputFeedbackBehaviour : XR.General.BaseInputFeedbackBehaviour
{
    public override void OnPointerEnter(PointerEventData eventData)
    {
        base.OnPointerEnter(eventData);

        // A missing _control is treated like an interactable one, so the pulse still fires.
        if (_control == null || _control.interactable)
        {
            Solrelia.OpenXR.GestureManager.Instance.HapticFeedback(Solrelia.OpenXR.GestureManager.HapticEvent.PointerEnter, eventData);
        }
    }

    public override void OnPointerClick(PointerEventData eventData)
    {
        base.OnPointerClick(eventData);

        if (_hasClickAudio)
        {
            if (_control == null || _control.interactable)
            {
                Solrelia.OpenXR.GestureManager.Instance.HapticFeedback(Solrelia.OpenXR.GestureManager.HapticEvent.TriggerPress, eventData);
            }
        }
    }

    public override void OnSelect(XR.General.IGazeRay rayHandler = null)
    {
        base.OnSelect(rayHandler);

        if (_hasClickAudio)
        {
            if (_control == null || _control.interactable)
            {
                // Select passes the optional ray handler, which may be null, instead of pointer
                // event data.
                Solrelia.OpenXR.GestureManager.Instance.HapticFeedback(Solrelia.OpenXR.GestureManager.HapticEvent.TriggerPress, rayHandler);
            }
        }
    }
}
