// Stand-in for Unity's uGUI package (UnityEngine.UI.GraphicRaycaster): finds the raycast-target graphics of
// its canvas whose rect contains the pointer's screen position, top-most first.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None = 0, TwoD = 1, ThreeD = 2, All = 3 }

        [SerializeField] bool m_IgnoreReversedGraphics = true;
        [SerializeField] protected LayerMask m_BlockingMask = -1;
        Canvas m_Canvas;

        protected GraphicRaycaster() { }

        Canvas canvas => m_Canvas != null ? m_Canvas : (m_Canvas = GetComponent<Canvas>());

        public override int sortOrderPriority => canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.sortingOrder : base.sortOrderPriority;
        /// <summary>
        /// This stub returns the root canvas's sorting order, where Unity returns the root canvas's
        /// render order.
        /// </summary>
        public override int renderOrderPriority => canvas != null && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.sortingOrder : base.renderOrderPriority;

        public override Camera eventCamera
        {
            get
            {
                var c = canvas;
                if (c == null || c.renderMode == RenderMode.ScreenSpaceOverlay) return null;
                if (c.renderMode == RenderMode.ScreenSpaceCamera && c.worldCamera == null) return null;
                return c.worldCamera != null ? c.worldCamera : Camera.main;
            }
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var c = canvas;
            if (c == null) return;
            Camera cam = eventCamera;
            var hits = new List<Graphic>();
            foreach (var graphic in c.GetComponentsInChildren<Graphic>())
            {
                // Unlike Unity, this stub does not skip culled graphics, and it never casts 2D or
                // 3D physics rays, so no collider blocks a graphic whatever the blocking mask.
                if (!graphic.raycastTarget || !graphic.isActiveAndEnabled || graphic.canvas != c || graphic.depth == -1) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(graphic.rectTransform, eventData.position, cam)) continue;
                if (graphic.Raycast(eventData.position, cam)) hits.Add(graphic);
            }
            hits.Sort((a, b) => b.depth.CompareTo(a.depth));

            foreach (var graphic in hits)
            {
                var t = graphic.transform;
                Vector3 forward = cam != null ? cam.transform.forward : Vector3.forward;
                if (m_IgnoreReversedGraphics && Vector3.Dot(forward, t.rotation * Vector3.forward) <= 0f) continue;

                float distance = 0f;
                Vector3 worldPosition = t.position;
                if (cam != null && c.renderMode != RenderMode.ScreenSpaceOverlay)
                {
                    Ray ray = cam.ScreenPointToRay(eventData.position);
                    var plane = new Plane(t.forward, t.position);
                    if (!plane.Raycast(ray, out distance) || distance < 0f) continue;
                    worldPosition = ray.GetPoint(distance);
                }
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = graphic.gameObject,
                    module = this,
                    distance = distance,
                    screenPosition = eventData.position,
                    worldPosition = worldPosition,
                    worldNormal = -t.forward,
                    displayIndex = eventData.displayIndex,
                    index = resultAppendList.Count,
                    depth = graphic.depth,
                    sortingLayer = c.sortingLayerID,
                    sortingOrder = c.sortingOrder
                });
            }
        }
    }
}
