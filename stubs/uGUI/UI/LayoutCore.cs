// Stand-in for Unity's uGUI package (UnityEngine.UI layout core: ILayoutElement, ILayoutController,
// ILayoutGroup, ILayoutSelfController, ILayoutIgnorer, LayoutUtility, LayoutRebuilder): layout is computed for
// real from the layout elements of each rect. A rebuild first computes the inputs from the leaves up, then
// sets sizes and positions from the root down, horizontal axis first. Marked rebuilds run when the canvases
// update (Canvas.willRenderCanvases: after LateUpdate each frame, or at Canvas.ForceUpdateCanvases).
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public interface ILayoutController
    {
        void SetLayoutHorizontal();
        void SetLayoutVertical();
    }

    public interface ILayoutGroup : ILayoutController { }
    public interface ILayoutSelfController : ILayoutController { }

    public interface ILayoutIgnorer
    {
        bool ignoreLayout { get; }
    }

    public static class LayoutUtility
    {
        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
        public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
        public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);

        public static float GetMinWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.minWidth, 0f);
        public static float GetPreferredWidth(RectTransform rect)
            => Mathf.Max(GetLayoutProperty(rect, e => e.minWidth, 0f), GetLayoutProperty(rect, e => e.preferredWidth, 0f));
        public static float GetFlexibleWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleWidth, 0f);
        public static float GetMinHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.minHeight, 0f);
        public static float GetPreferredHeight(RectTransform rect)
            => Mathf.Max(GetLayoutProperty(rect, e => e.minHeight, 0f), GetLayoutProperty(rect, e => e.preferredHeight, 0f));
        public static float GetFlexibleHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleHeight, 0f);

        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue)
            => GetLayoutProperty(rect, property, defaultValue, out _);

        /// <summary>The value of the layout element with the highest priority that gives one (negative means none);
        /// among equal priorities the largest value wins.</summary>
        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue, out ILayoutElement source)
        {
            source = null;
            if (rect == null) return 0f;
            float min = defaultValue;
            int maxPriority = int.MinValue;
            foreach (var element in rect.GetComponents<ILayoutElement>())
            {
                if (element is Behaviour b && !b.isActiveAndEnabled) continue;
                int priority = element.layoutPriority;
                if (priority < maxPriority) continue;
                float value = property(element);
                if (value < 0f) continue;
                if (priority > maxPriority)
                {
                    min = value;
                    maxPriority = priority;
                    source = element;
                }
                else if (value > min)
                {
                    min = value;
                    source = element;
                }
            }
            return min;
        }
    }

    public class LayoutRebuilder
    {
        static readonly List<RectTransform> s_Pending = new List<RectTransform>();
        static bool s_Hooked;

        static bool Enabled(Component c) => c != null && (!(c is Behaviour b) || b.isActiveAndEnabled);

        static List<RectTransform> LayoutChildren(RectTransform rect)
        {
            var list = new List<RectTransform>();
            for (int i = 0; i < rect.childCount; i++)
                if (rect.GetChild(i) is RectTransform child && child.gameObject.activeInHierarchy) list.Add(child);
            return list;
        }

        static void CalculateInputs(RectTransform rect, bool horizontal)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy) return;
            // Every active child is visited here. Unity instead skips the children of a rect that
            // has no enabled layout element or layout group, so any layout below such a rect is
            // rebuilt as a root of its own.
            foreach (var child in LayoutChildren(rect)) CalculateInputs(child, horizontal);
            foreach (var element in rect.GetComponents<ILayoutElement>())
            {
                if (!Enabled(element as Component)) continue;
                if (horizontal) element.CalculateLayoutInputHorizontal();
                else element.CalculateLayoutInputVertical();
            }
        }

        static void SetLayout(RectTransform rect, bool horizontal)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy) return;
            var controllers = rect.GetComponents<ILayoutController>();
            foreach (var c in controllers)
                if (c is ILayoutSelfController && Enabled(c as Component)) Apply(c, horizontal);
            foreach (var c in controllers)
                if (!(c is ILayoutSelfController) && Enabled(c as Component)) Apply(c, horizontal);
            // Likewise this descends into every active child. Unity only goes below a rect that
            // has an enabled layout controller.
            foreach (var child in LayoutChildren(rect)) SetLayout(child, horizontal);
        }

        static void Apply(ILayoutController controller, bool horizontal)
        {
            if (horizontal) controller.SetLayoutHorizontal();
            else controller.SetLayoutVertical();
        }

        /// <summary>Computes and applies the layout of the rect and everything under it now.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            CalculateInputs(layoutRoot, true);
            SetLayout(layoutRoot, true);
            CalculateInputs(layoutRoot, false);
            SetLayout(layoutRoot, false);
            s_Pending.Remove(layoutRoot);
        }

        /// <summary>Queues a rebuild of the outermost layout that the rect takes part in.</summary>
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect == null || rect.gameObject == null) return;
            RectTransform root = rect;
            for (var parent = rect.parent as RectTransform; parent != null; parent = parent.parent as RectTransform)
            {
                bool isGroup = false;
                foreach (var g in parent.GetComponents<ILayoutGroup>())
                    if (Enabled(g as Component)) { isGroup = true; break; }
                if (!isGroup) break;
                root = parent;
            }
            if (root == rect && !HasLayoutController(rect)) return;
            if (!s_Pending.Contains(root)) s_Pending.Add(root);
            if (!s_Hooked)
            {
                s_Hooked = true;
                Canvas.willRenderCanvases += RebuildPending;
            }
        }

        static bool HasLayoutController(RectTransform rect)
        {
            foreach (var c in rect.GetComponents<ILayoutController>())
                if (Enabled(c as Component)) return true;
            return false;
        }

        static void RebuildPending()
        {
            if (s_Pending.Count == 0) return;
            // Marks made while these roots rebuild land in the emptied queue and wait for the next
            // willRenderCanvases. Unity refuses, with an error, layout rebuilds registered while
            // its layout pass runs.
            var pending = s_Pending.ToArray();
            s_Pending.Clear();
            // Roots are rebuilt in the order they were marked. Unity sorts its layout queue so
            // that roots with fewer ancestors are rebuilt first.
            foreach (var rect in pending)
                if (rect != null && rect.gameObject.activeInHierarchy) ForceRebuildLayoutImmediate(rect);
        }
    }

    /// <summary>Overrides the layout sizes of its rect; negative values leave them to the other layout elements.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        [SerializeField] bool m_IgnoreLayout;
        [SerializeField] float m_MinWidth = -1f;
        [SerializeField] float m_MinHeight = -1f;
        [SerializeField] float m_PreferredWidth = -1f;
        [SerializeField] float m_PreferredHeight = -1f;
        [SerializeField] float m_FlexibleWidth = -1f;
        [SerializeField] float m_FlexibleHeight = -1f;
        [SerializeField] int m_LayoutPriority = 1;

        protected LayoutElement() { }

        void Set<T>(ref T field, T value)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            SetDirty();
        }

        public virtual bool ignoreLayout { get => m_IgnoreLayout; set => Set(ref m_IgnoreLayout, value); }
        public virtual float minWidth { get => m_MinWidth; set => Set(ref m_MinWidth, value); }
        public virtual float minHeight { get => m_MinHeight; set => Set(ref m_MinHeight, value); }
        public virtual float preferredWidth { get => m_PreferredWidth; set => Set(ref m_PreferredWidth, value); }
        public virtual float preferredHeight { get => m_PreferredHeight; set => Set(ref m_PreferredHeight, value); }
        public virtual float flexibleWidth { get => m_FlexibleWidth; set => Set(ref m_FlexibleWidth, value); }
        public virtual float flexibleHeight { get => m_FlexibleHeight; set => Set(ref m_FlexibleHeight, value); }
        public virtual int layoutPriority { get => m_LayoutPriority; set => Set(ref m_LayoutPriority, value); }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }

        protected override void OnEnable() { base.OnEnable(); SetDirty(); }
        protected override void OnTransformParentChanged() => SetDirty();
        protected override void OnDisable() { SetDirty(); base.OnDisable(); }
        protected override void OnDidApplyAnimationProperties() => SetDirty();
        protected override void OnBeforeTransformParentChanged() => SetDirty();

        protected void SetDirty()
        {
            if (!IsActive()) return;
            LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
        }
    }
}
