/*
 * Holds the two overlay view models behind a static instance, and on Awake gives the pointer
 * overlay to the right controller's grab behaviour and the other overlay to the left.
 */
using Solrelia.OpenXR;
using UnityEngine;

public class ControllerOverlayManager : MonoBehaviour 
{
    [SerializeField] ControllerOverlayViewModel pointerController;
    [SerializeField] ControllerOverlayViewModel otherController;

    /// <summary>
    /// These static accessors throw a NullReferenceException if read before Awake or after
    /// OnDestroy, while _instance is null.
    /// </summary>
    public static ControllerOverlayViewModel PointerController => _instance.pointerController;
    public static ControllerOverlayViewModel OtherController => _instance.otherController;

    static ControllerOverlayManager _instance;

    private void Awake() 
    {
        _instance = this;

        // The right hand gets the pointer overlay and the left gets the other.
        // SolreliaControllerManager.Instance must already exist.
        SolreliaControllerManager.Instance.ControllerHandler(ControllerHandedness.Right).GrabBehaviour.OverlayVM = PointerController;
        SolreliaControllerManager.Instance.ControllerHandler(ControllerHandedness.Left).GrabBehaviour.OverlayVM = OtherController;
    }

    void OnDestroy() 
    {
        _instance = null;
    }
}
