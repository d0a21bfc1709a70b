// Stand-in for XR Interaction Toolkit's UnityEngine.XR.Interaction.Toolkit.UI.TrackedDeviceGraphicRaycaster:
// casts a tracked device's ray (its line of points) against the raycast-target graphics of its canvas in
// world space; the first segment that meets a graphic's rect gives the hits, top-most graphic first.
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.XR.Interaction.Toolkit.UI
{
    /// <summary>
    /// Only the rect is tested below, while XRI's raycaster also widens it by the graphic's
    /// raycastPadding and asks Graphic.Raycast, so in this stub masks and image alpha thresholds
    /// never stop a hit.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class TrackedDeviceGraphicRaycaster : BaseRaycaster
    {
        [SerializeField] bool m_IgnoreReversedGraphics;

        Canvas m_Canvas;

        Canvas canvas => m_Canvas != null ? m_Canvas : (m_Canvas = GetComponent<Canvas>());

        protected override void OnEnable()
        {
            base.OnEnable();
            TrackedDeviceGraphicRaycasterRegistry.Add(this);
        }

        protected override void OnDisable()
        {
            TrackedDeviceGraphicRaycasterRegistry.Remove(this);
            base.OnDisable();
        }

        public override Camera eventCamera
        {
            get
            {
                var c = canvas;
                if (c != null && c.worldCamera != null) return c.worldCamera;
                return Camera.main;
            }
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            // Only tracked devices carry a ray; mouse and touch pointers are left to the GraphicRaycaster.
            if (!(eventData is TrackedDeviceEventData trackedEventData)) return;
            var points = trackedEventData.rayPoints;
            var c = canvas;
            if (points == null || points.Count < 2 || c == null) return;

            var graphics = c.GetComponentsInChildren<Graphic>();
            float travelled = 0f;
            for (int i = 1; i < points.Count; i++)
            {
                Vector3 from = points[i - 1];
                Vector3 segment = points[i] - from;
                float segmentLength = segment.magnitude;
                if (segmentLength <= 0f) continue;
                var ray = new Ray(from, segment / segmentLength);

                var hits = new List<(Graphic graphic, float distance, Vector3 point)>();
                foreach (var graphic in graphics)
                {
                    // Unlike XRI's raycaster, this stub does not skip graphics whose
                    // CanvasRenderer is culled.
                    if (!graphic.raycastTarget || !graphic.isActiveAndEnabled || graphic.canvas != c || graphic.depth == -1) continue;
                    if ((trackedEventData.layerMask.value & (1 << graphic.gameObject.layer)) == 0) continue;
                    var t = graphic.transform;
                    if (m_IgnoreReversedGraphics && Vector3.Dot(ray.direction, t.forward) <= 0f) continue;
                    var plane = new Plane(t.forward, t.position);
                    if (!plane.Raycast(ray, out float distance) || distance < 0f || distance > segmentLength) continue;
                    Vector3 point = ray.GetPoint(distance);
                    var rectTransform = graphic.rectTransform;
                    if (rectTransform == null || !rectTransform.rect.Contains((Vector2)rectTransform.InverseTransformPoint(point))) continue;
                    hits.Add((graphic, distance, point));
                }

                if (hits.Count > 0)
                {
                    hits.Sort((a, b) => b.graphic.depth.CompareTo(a.graphic.depth));
                    foreach (var (graphic, distance, point) in hits)
                    {
                        resultAppendList.Add(new RaycastResult
                        {
                            gameObject = graphic.gameObject,
                            module = this,
                            distance = travelled + distance,
                            worldPosition = point,
                            worldNormal = -graphic.transform.forward,
                            index = resultAppendList.Count,
                            depth = graphic.depth,
                            sortingLayer = c.sortingLayerID,
                            sortingOrder = c.sortingOrder
                        });
                    }
                    trackedEventData.rayHitIndex = i;
                    return;
                }
                travelled += segmentLength;
            }
        }
    }
}
