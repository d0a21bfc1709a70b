// Stand-in for the CurvedUI asset (CurvedUI.CurvedUIRaycaster): the canvas's graphic raycaster, which finds
// nothing while its CurvedUISettings does not block raycasts, and builds the canvas's collider for the curve
// (a box for a flat canvas, a bent strip of quads otherwise).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CurvedUI
{
    [RequireComponent(typeof(CurvedUISettings))]
    public class CurvedUIRaycaster : GraphicRaycaster
    {
        CurvedUISettings m_Settings;

        CurvedUISettings Settings => m_Settings != null ? m_Settings : (m_Settings = GetComponent<CurvedUISettings>());

        protected override void Start()
        {
            base.Start();
            RebuildCollider();
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            if (Settings != null && (!Settings.BlocksRaycasts || !Settings.Interactable)) return;
            // Hits are found by the plain GraphicRaycaster on the flat canvas rect, ignoring the
            // curve, whereas CurvedUI's own raycaster maps the pointer onto the curved surface
            // first.
            base.Raycast(eventData, resultAppendList);
        }

        /// <summary>Replaces the canvas's collider with one matching its rect and curve.</summary>
        public void RebuildCollider()
        {
            var rect = transform as RectTransform;
            if (rect == null) return;
            foreach (var old in GetComponents<Collider>()) Destroy(old);

            Rect r = rect.rect;
            var settings = Settings;
            if (settings == null || settings.Angle == 0)
            {
                var box = gameObject.AddComponent<BoxCollider>();
                box.center = new Vector3(r.center.x, r.center.y, 0f);
                box.size = new Vector3(r.width, r.height, 1f);
                box.enabled = settings == null || settings.BlocksRaycasts;
                return;
            }

            var mesh = new Mesh { name = "CurvedUI collider" };
            int segments = Mathf.Max(2, Mathf.RoundToInt(Mathf.Abs(settings.Angle) / 5f * settings.Quality));
            float radius = settings.GetCyllinderRadiusInCanvasSpace();
            bool vertical = settings.Shape == CurvedUISettings.CurvedUIShape.CYLINDER_VERTICAL;
            float angleRad = settings.Angle * Mathf.Deg2Rad;
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            for (int i = 0; i <= segments; i++)
            {
                float t = i / (float)segments;
                float a = (t - 0.5f) * angleRad;
                float across = Mathf.Sin(a) * radius;
                float depth = radius - Mathf.Cos(a) * radius;
                if (vertical)
                {
                    vertices.Add(new Vector3(r.xMin, across + r.center.y, depth));
                    vertices.Add(new Vector3(r.xMax, across + r.center.y, depth));
                }
                else
                {
                    vertices.Add(new Vector3(across + r.center.x, r.yMin, depth));
                    vertices.Add(new Vector3(across + r.center.x, r.yMax, depth));
                }
                if (i > 0)
                {
                    int b = vertices.Count - 4;
                    triangles.AddRange(new[] { b, b + 1, b + 2, b + 1, b + 3, b + 2 });
                }
            }
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            var meshCollider = gameObject.AddComponent<MeshCollider>();
            meshCollider.sharedMesh = mesh;
            meshCollider.enabled = settings.BlocksRaycasts;
        }
    }
}
