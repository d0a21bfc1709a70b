/*
 * Sets Instance immediately, then waits for the end of the first frame before initialising. After
 * that it moves under the panel container without keeping its world position, and hides.
 */
using System.Collections;
using UnityEngine;

public class WindowCaptureListPanel : BasePanelBehaviour
{
    public static WindowCaptureListPanel Instance { get; private set; }

    private IEnumerator Start()
    {
        Instance = this;

        yield return new WaitForEndOfFrame();

        InitialisePanel();

        transform.SetParent(PanelTransformManager.Instance.PanelsContainer, false);

        SetPanelIsShowing(false);
    }
}
