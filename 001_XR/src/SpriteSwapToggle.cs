/*
 * A Toggle whose target Image shows one of two sprites depending on its state. Awake hooks
 * onValueChanged to swap the sprite. SetToggleVisuals sets both sprite and state without firing
 * onValueChanged.
 */
using UnityEngine;
using UnityEngine.UI;

public class SpriteSwapToggle : Toggle
{

    [SerializeField] private Sprite toggleOnSprite;
    [SerializeField] private Sprite toggleOffSprite;

    private void DoSpriteSwap(bool isOn)
    {
            (targetGraphic as Image).sprite = isOn ? toggleOnSprite : toggleOffSprite;
    }

    public void SetToggleVisuals (bool isOn)
    {
        (targetGraphic as Image).sprite = isOn ? toggleOnSprite : toggleOffSprite;
        SetIsOnWithoutNotify(isOn);
    }

    protected override void Awake()
    {
        base.Awake();
        onValueChanged.AddListener(value => DoSpriteSwap(value));
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
    }
}
