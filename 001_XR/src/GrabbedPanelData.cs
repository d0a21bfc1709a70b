using Solrelia.OpenXR;
using ControllerPriority = Solrelia.OpenXR.ControllerPriority;

/// <summary>
/// Class to handle holding the panel status. Inheriting grabbable, obstacles and networked panels is less performant
/// so this class exists to help reduce the amount of times we do a GetComponent call
/// </summary>
public class GrabbedPanelData
{
    public GazeRayHandler GrabbingRayHandler;
    public ControllerPriority GrabbingControllerPriority;
    public UnityEngine.RaycastHit HitInfo;
    public UnityEngine.Vector3 RayOrigin;
    public UnityEngine.Vector3 RayForward;
    public bool IsHit;
    public UnityEngine.Transform HitPanel;
    public UnityEngine.Transform HolderObject;
    /// <summary>
    /// Kept so the panel can be reparented back when the grab ends.
    /// </summary>
    public UnityEngine.Transform OriginalParent;
    public float PanelDistance;
}
