/*
 * A base panel that initialises itself on wake and starts hidden.
 */
using UnityEngine;

public class SelfControllingPanelBehaviour : BasePanelBehaviour
{
    private void Awake()
    {
        InitialisePanel();
        SetPanelIsShowing(false);
    }
}
