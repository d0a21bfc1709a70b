using UnityEngine;
using XR.Assembly;

/// <summary>
/// This view based tooltip system manages the tooltips within the experience
/// </summary>
public class GazeRayTooltipHandler : MonoBehaviour
{
    public enum GazeRayTooltipType
    {
        Close,
        Far
    }

    [SerializeField] private GazeRayTooltip _closeTooltip;
    [SerializeField] private GazeRayTooltip _farTooltip;

    public GazeRayTooltip CloseTooltip => _closeTooltip;
    public GazeRayTooltip FarTooltip => _farTooltip;

    /// <summary>
    /// Takes a tooltip type and displays the tooltip name to it
    /// </summary>
    /// <param name="type">the tooltip type for it's display method</param>
    /// <param name="tip">the message to be displayed</param>
    public void ShowTooltip(GazeRayTooltipType type, string tip, bool isFollowingUser = true)
    {
        switch (type)
        {
            case GazeRayTooltipType.Close:
                _closeTooltip.ShowTooltip(tip, isFollowingUser);
                break;
            case GazeRayTooltipType.Far:
                _farTooltip.ShowTooltip(tip, isFollowingUser);
                break;
            default:
                Debug.LogError("Unhandled GazeRayTooltipType in GazeRayTooltipHandler.ShowTooltip: " + type);
                break;
        }
    }

    /// <summary>
    /// This is similar to ShowTooltip except it has the MNVM for checks
    /// </summary>
    /// <param name="type">the tooltip type for it's display method</param>
    /// <param name="mnvm">the MNVM for it's tip message</param>
    public void ShowTooltipForMNVM(GazeRayTooltipType type, MeshNodeViewModel mnvm, bool isFollowingUser = true)
    {
        // A renderer leaf shows its parent node's name, when that parent has a MeshNodeViewModel,
        // so users see the part rather than its mesh.
        var parentMesh = mnvm.IsRendererLeafNode ? mnvm.transform.parent.GetComponent<MeshNodeViewModel>() : null;
        ShowTooltip(type, parentMesh ? parentMesh.name : mnvm.name, isFollowingUser);
    }

    /// <summary>
    /// Hide any previously displayed tooltip instance
    /// </summary>
    /// <param name="type">the type of tooltip to hide</param>
    public void HideTooltip(GazeRayTooltipType type)
    {
        switch (type)
        {
            case GazeRayTooltipType.Close:
                _closeTooltip.HideTooltip();
                break;
            case GazeRayTooltipType.Far:
                _farTooltip.HideTooltip();
                break;
            default:
                Debug.LogError("Unhandled GazeRayTooltipType in GazeRayTooltipHandler.HideTooltip: " + type);
                break;
        }
    }

    /// <summary>
    /// The pointer tooltip instance binds to the pointer ray and every other instance to the menu
    /// ray; ApplicationManager must be set up before Start.
    /// </summary>
    private void Start()
    {
        bool isPointer = this == ApplicationManager.Instance.PointerTooltip;
        var gazeRayHandler = isPointer ? Solrelia.OpenXR.GazeManager.Instance.PointerRay : Solrelia.OpenXR.GazeManager.Instance.MenuRay;
        _closeTooltip.GazeRayHandler = gazeRayHandler;
        _farTooltip.GazeRayHandler = gazeRayHandler;
    }
}
