/*
 * Data asset holding a tooltip title and a multi-line body, created from the Unity asset menu.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "TooltipMessage", menuName = "Solrelia/Controller Tooltip Message")]
public class ControllerTooltipMessage : ScriptableObject
{
    public string Title;
    [TextArea(3, 30)]
    public string Body;
}
