/*
 * Makes a button tint each graphic in extraGraphics with the same state colour and fade time as
 * its target graphic, so they all change together.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Special extension for buttons with extra graphics attached to use them with the button colour lerp within
/// </summary>
public class MultiTargetButton : Button
{
    [SerializeField]
    private Graphic[] extraGraphics;
    
    protected override void Start()
    {
        base.Start();
    }

    protected override void DoStateTransition(SelectionState state, bool instant)
    {
        // Picks one colour per selection state, and any state not listed uses normalColor. An
        // instant transition fades over zero seconds, and null entries or a missing target graphic
        // are skipped.
        Color targetColour = state == SelectionState.Disabled ? colors.disabledColor :
        state == SelectionState.Highlighted ? colors.highlightedColor :
        state == SelectionState.Pressed ? colors.pressedColor :
        state == SelectionState.Selected ? colors.selectedColor :
        colors.normalColor;

        if (targetGraphic != null)
        {
            targetGraphic.CrossFadeColor(targetColour, instant ? 0f : colors.fadeDuration, true, true);
        }
        foreach (Graphic graphic in extraGraphics)
        {
            if (graphic != null)
            {
                graphic.CrossFadeColor(targetColour, instant ? 0f : colors.fadeDuration, true, true);
            }
        }
    }
}
