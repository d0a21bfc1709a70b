/*
 * Keeps an area's colour in step between its renderer and its saved shape data. SetColor writes
 * the colour to both, while ApplyData reads it back from the data's Colour string when a shape
 * loads. Both paths end in ApplyColor, which makes the area's material copy on its first call.
 */
using System.Globalization;
using Tallafen.Guides.XML;
using UnityEngine;
using XR.Utility;

namespace Tallafen.Guides
{
    /// <summary>
    /// An area shape: a coloured see-through region. Each area gets its own copy of its material,
    /// which the shapes manager fades in with the other area materials.
    /// </summary>
    public class AreaShape : GuideShape
    {
        [SerializeField] private Renderer _areaRenderer;

        public Color Color { get; private set; } = Color.white;

        private Material _material;

        public void SetColor(Color color)
        {
            Color = color;
            ApplyColor();
            var data = ShapeData;
            // The saved form is the RGB string from GuidesHelpers, a space, then alpha in
            // invariant culture, so a locale with decimal commas still writes "0.5". Without shape
            // data, only the renderer changes.
            if (data != null) data.Colour = GuidesHelpers.GetString(new Vector3(color.r, color.g, color.b)) + " " + color.a.ToString(CultureInfo.InvariantCulture);
        }

        protected override void ApplyData(ShapeInstanceXML data)
        {
            base.ApplyData(data);
            // An empty or missing Colour keeps the current colour, which is white by default.
            if (!string.IsNullOrEmpty(data.Colour))
            {
                Color = data.Colour.ToColor();
            }
            ApplyColor();
        }

        private void ApplyColor()
        {
            var areaRenderer = _areaRenderer != null ? _areaRenderer : GetComponentInChildren<Renderer>();
            if (areaRenderer == null)
            {
                return;
            }
            // The copy is made only once, so later calls only recolour it and the manager's list
            // gets each material once.
            if (_material == null)
            {
                _material = new Material(areaRenderer.sharedMaterial);
                areaRenderer.material = _material;
                if (ShapesManager.Instance != null)
                {
                    ShapesManager.Instance.AddMaterialToList(_material);
                }
            }
            _material.color = Color;
        }
    }
}
