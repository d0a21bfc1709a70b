using TMPro;
using UnityEngine;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// The settings of the shape shown in the author info panel: its label, animation, arrow
    /// curvature and hand pose, written on the buttons that cycle them.
    /// </summary>
    public class ShapeArea : AuthorPanelArea
    {
        [SerializeField] private TMP_InputField _labelInput;
        [SerializeField] private TMP_Text _animationButtonText;
        [SerializeField] private TMP_Text _curvatureButtonText;
        [SerializeField] private TMP_Text _handButtonText;

        public GuideShape CurrentShape => _lastHighlightedObject != null ? _lastHighlightedObject.AsShape : null;

        public override void LateNewObjectHighlighted(GuidesObject guidesObject, XR.Assembly.CADNode cadNode)
        {
            base.LateNewObjectHighlighted(guidesObject, cadNode);
            UpdateButtonText();
        }

        /// <summary>
        /// Writes the shape's current settings on the buttons.
        /// </summary>
        public void UpdateButtonText()
        {
            var shape = CurrentShape;
            if (shape == null)
            {
                return;
            }

            if (_labelInput != null) _labelInput.SetTextWithoutNotify(shape.Label);
            if (_animationButtonText != null) _animationButtonText.text = $"Animation: {shape.CurrentAnimation}";
            if (_curvatureButtonText != null && shape is ArrowShape arrow) _curvatureButtonText.text = $"Curvature: {arrow.CurrentCurvature}";
            if (_handButtonText != null && shape is HandShape hand) _handButtonText.text = $"Hand: {hand.HandType}";
        }

        /// <summary>
        /// The label typed for the shape; an empty label removes it.
        /// </summary>
        private void OnLabelEdited(string text)
        {
            var shape = CurrentShape;
            if (shape == null) return;
            if (string.IsNullOrEmpty(text))
            {
                ShapeMethods.RemoveShapeLabel(shape);
            }
            else
            {
                Labels.LabelManager.Instance.DestroyShapeLabel(shape);
                ShapeMethods.AddShapeLabel(shape, text);
            }
        }

        protected override void Start()
        {
            base.Start();
            if (_labelInput != null) _labelInput.onEndEdit.AddListener(OnLabelEdited);
        }
    }
}
