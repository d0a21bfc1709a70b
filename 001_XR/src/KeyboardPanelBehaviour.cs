/*
 * Registers itself as the keyboard panel on wake, initialises the base panel, and starts hidden.
 */
using UnityEngine;

public class KeyboardPanelBehaviour : BasePanelBehaviour
{
    public static KeyboardPanelBehaviour Instance { get; private set; }

    public override void InitialisePanel()
    {
        Instance = this;

        base.InitialisePanel();

        SetPanelIsShowing(false);
    }

    private void Awake()
    {
        InitialisePanel();
    }
}
