// Stand-in for the CurvedUI asset (CurvedUI.CurvedUISettings): the curve settings of a canvas (angle, shape,
// quality) and whether the canvas blocks raycasts, which its CurvedUIRaycaster and collider follow.
using UnityEngine;

namespace CurvedUI
{
    [ExecuteInEditMode]
    [RequireComponent(typeof(Canvas))]
    [AddComponentMenu("CurvedUI/CurvedUISettings")]
    public class CurvedUISettings : MonoBehaviour
    {
        public enum CurvedUIShape { CYLINDER = 0, RING = 1, SPHERE = 2, CYLINDER_VERTICAL = 3 }

        [SerializeField] CurvedUIShape shape = CurvedUIShape.CYLINDER;
        [SerializeField] int angle = 90;
        [SerializeField] float quality = 1f;
        [SerializeField] bool interactable = true;
        [SerializeField] bool blocksRaycasts = true;

        public CurvedUIShape Shape { get => shape; set { if (shape == value) return; shape = value; SettingsChanged(); } }
        public int Angle { get => angle; set { if (angle == value) return; angle = value; SettingsChanged(); } }
        public float Quality { get => quality; set { if (quality == value) return; quality = Mathf.Clamp(value, 0.1f, 3f); SettingsChanged(); } }
        public bool Interactable { get => interactable; set => interactable = value; }

        /// <summary>Whether the canvas takes raycasts: its raycaster finds nothing and its collider is off when it does not.</summary>
        public bool BlocksRaycasts
        {
            get => blocksRaycasts;
            set
            {
                if (blocksRaycasts == value) return;
                blocksRaycasts = value;
                var collider = GetComponent<Collider>();
                if (collider != null) collider.enabled = value;
            }
        }

        /// <summary>Lets the canvas's raycaster rebuild its collider for the new curve.</summary>
        void SettingsChanged()
        {
            var raycaster = GetComponent<CurvedUIRaycaster>();
            if (raycaster != null && raycaster.isActiveAndEnabled) raycaster.RebuildCollider();
        }

        /// <summary>The radius of the curve that the canvas's width bends along at the angle; 0 for a flat canvas.</summary>
        public float GetCyllinderRadiusInCanvasSpace()
        {
            var rect = transform as RectTransform;
            if (rect == null || angle == 0) return 0f;
            float width = shape == CurvedUIShape.CYLINDER_VERTICAL ? rect.rect.height : rect.rect.width;
            return width / (Mathf.Abs(angle) * Mathf.Deg2Rad);
        }
    }
}
