/*
 * Defines an asset, creatable from the asset menu, storing a sprite, colours, a scale factor and
 * outline options as editable data.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "MinimapIndicatorGraphicTemplate", menuName = "Minimap Indicator")]
public class MinimapIndicatorGraphic : ScriptableObject
{
    public Sprite Icon;
    public Color Color = Color.white;
    public float ScaleFactor = 1f;
    public bool UseOutline = true;
    public Color OutlineColor = Color.black;
    public Color SecondaryColor = new Color(0, 0, 0, 0);
    public bool UseSecondaryForOutOfFrameIndicator = false;
}
