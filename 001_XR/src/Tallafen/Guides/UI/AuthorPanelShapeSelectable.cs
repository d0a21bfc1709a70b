/*
 * Selectable whose visibility depends on shape kind: it shows only for shape objects whose
 * ShapeType is in _shapesVisibleFor, ignoring _visibleFor.
 */
using System;
using XR.Assembly;

namespace Tallafen.Guides.UI
{
    public class AuthorPanelShapeSelectable : AuthorPanelSelectable
    {
        public ShapeType _shapesVisibleFor;

        protected override void SetVisibilityState(GuidesObject guidesObject, CADNode node)
        {
            _isVisible = guidesObject.IsShape && _shapesVisibleFor.HasFlag(guidesObject.AsShape.Type);
            gameObject.SetActive(_isVisible);
        }

        protected override void Start()
        {
            base.Start();
        }
    }
}
