/*
 * Default ruler end: it has no attachment point, CanModify and SetCollidable do nothing, and
 * AttachmentPointParent is null unless both the point and its parent exist.
 */
using UnityEngine;

namespace XR.Measurement
{
    public class RulerEndBase: MonoBehaviour
    {
        public virtual Transform AttachmentPoint => null;

        public virtual bool AttachedToOriginalComponent { get; set; }

        public GameObject AttachmentPointParent => AttachmentPoint != null && AttachmentPoint.parent != null ? AttachmentPoint.parent.gameObject : null;

        public virtual void CanModify(bool isSelectable) { }

        public virtual void SetCollidable(bool isCollidable) { }
    }
}
