using UnityEngine;

namespace Solrelia.InteractionMenu
{
    /// <summary>
    /// The set of colours the Interaction Menu paints its rows and selectables with: background,
    /// icon and text, and the positive and negative highlights used for outlines and two-part
    /// icons. Swapped at run time through InteractionMenuManager.SetCurrentColorPalette.
    /// </summary>
    [CreateAssetMenu(fileName = "ColorPalette", menuName = "Interaction Menu/Color Palette")]
    public class ColorPalette : ScriptableObject
    {
        [SerializeField] private Color _backgroundColor = new Color(0.15f, 0.15f, 0.15f, 1f);
        [SerializeField] private Color _iconColor = Color.white;
        [SerializeField] private Color _highlightPositive = new Color(0.2f, 0.8f, 0.3f, 1f);
        [SerializeField] private Color _highlightNegative = new Color(0.9f, 0.25f, 0.2f, 1f);

        public Color BackgroundColor { get => _backgroundColor; set => _backgroundColor = value; }
        public Color IconColor { get => _iconColor; set => _iconColor = value; }
        public Color HighlightPositive { get => _highlightPositive; set => _highlightPositive = value; }
        public Color HighlightNegative { get => _highlightNegative; set => _highlightNegative = value; }
    }
}
