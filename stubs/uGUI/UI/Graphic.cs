// Stand-in for Unity's uGUI package (UnityEngine.UI.Graphic, MaskableGraphic, ICanvasRaycastFilter, IMaterialModifier):
// a UI element's colour, material and raycast settings, its canvas and CanvasRenderer, the colour cross-fades
// (tweened on the CanvasRenderer), and the dirty notices (a layout one asks for a layout rebuild). No mesh is built.
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI.CoroutineTween;

namespace UnityEngine.UI
{
    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        static Material s_DefaultUI;
        static Texture2D s_WhiteTexture;

        [SerializeField] protected Material m_Material;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;

        [System.NonSerialized] UnityAction m_OnDirtyLayoutCallback;
        [System.NonSerialized] UnityAction m_OnDirtyVertsCallback;
        [System.NonSerialized] UnityAction m_OnDirtyMaterialCallback;
        [System.NonSerialized] readonly TweenRunner m_ColorTweenRunner = new TweenRunner();

        protected Graphic() { m_ColorTweenRunner.Init(this); }

        /// <summary>
        /// This stub builds its own material from the UI/Default shader, where Unity returns the
        /// canvas's shared default material from Canvas.GetDefaultCanvasMaterial.
        /// </summary>
        public static Material defaultGraphicMaterial => s_DefaultUI ??= new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
        protected static Texture2D s_WhiteTexture2D => s_WhiteTexture ??= Texture2D.whiteTexture;

        public virtual Color color
        {
            get => m_Color;
            set
            {
                if (m_Color == value) return;
                m_Color = value;
                SetVerticesDirty();
            }
        }
        /// <summary>
        /// This stub only stores the flag; Unity's setter also adds the graphic to its canvas's
        /// raycast registry or removes it from that registry.
        /// </summary>
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The nearest enabled Canvas above this graphic.</summary>
        public Canvas canvas
        {
            get
            {
                foreach (var c in GetComponentsInParent<Canvas>(false))
                    if (c.isActiveAndEnabled) return c;
                return null;
            }
        }

        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();

        /// <summary>The order in which the canvas would draw this graphic (later is on top); -1 when not on a canvas.</summary>
        public int depth
        {
            // This stub gives the graphic's index among the canvas's active graphics in hierarchy
            // order, nested canvases included, where Unity reads the CanvasRenderer's absolute
            // depth from the canvas's last batch.
            get
            {
                var c = canvas;
                if (c == null) return -1;
                var all = c.GetComponentsInChildren<Graphic>();
                return System.Array.IndexOf(all, this);
            }
        }

        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            set
            {
                if (m_Material == value) return;
                m_Material = value;
                SetMaterialDirty();
            }
        }
        public virtual Material materialForRendering
        {
            get
            {
                Material m = material;
                foreach (var modifier in GetComponents<IMaterialModifier>())
                    m = modifier.GetModifiedMaterial(m);
                return m;
            }
        }
        public virtual Texture mainTexture => s_WhiteTexture2D;

        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
            SetMaterialDirty();
        }

        public virtual void SetLayoutDirty()
        {
            if (!IsActive()) return;
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
            m_OnDirtyLayoutCallback?.Invoke();
        }

        /// <summary>
        /// Unity also flags the vertices dirty and queues a graphic rebuild on the canvas update
        /// registry; this stub only invokes the callback, as does SetMaterialDirty for the
        /// material.
        /// </summary>
        public virtual void SetVerticesDirty()
        {
            if (!IsActive()) return;
            m_OnDirtyVertsCallback?.Invoke();
        }

        public virtual void SetMaterialDirty()
        {
            if (!IsActive()) return;
            m_OnDirtyMaterialCallback?.Invoke();
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (GetComponent<CanvasRenderer>() == null) gameObject.AddComponent<CanvasRenderer>();
            SetAllDirty();
        }

        /// <summary>
        /// Unity also removes the graphic from its canvas's registries and clears the
        /// CanvasRenderer so it stops drawing; this stub does neither.
        /// </summary>
        protected override void OnDisable()
        {
            m_ColorTweenRunner.StopTween();
            LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
            base.OnDisable();
        }

        protected override void OnRectTransformDimensionsChange()
        {
            // Outside a layout rebuild, Unity also marks the layout dirty here; this stub only
            // marks the vertices.
            if (gameObject.activeInHierarchy) SetVerticesDirty();
        }

        protected override void OnTransformParentChanged()
        {
            base.OnTransformParentChanged();
            SetAllDirty();
        }

        protected override void OnDidApplyAnimationProperties() => SetAllDirty();

        /// <summary>Sets the rect to the natural size of what the graphic shows (see Image, RawImage).</summary>
        public virtual void SetNativeSize() { }

        /// <summary>Whether a raycast at the screen point hits this graphic: no CanvasGroup above blocks raycasts
        /// and every raycast filter on it and above (masks, images) accepts the point.</summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled) return false;
            bool ignoreParentGroups = false;
            for (var t = transform; t != null; t = t.parent)
            {
                foreach (var c in t.GetComponents<Component>())
                {
                    // In this stub, an override-sorting canvas only makes CanvasGroups above it be
                    // skipped; Unity ends the walk at that canvas's object, so no filter above it
                    // is asked either.
                    if (c is Canvas canvasComponent && canvasComponent.overrideSorting) ignoreParentGroups = true;
                    if (c is ICanvasRaycastFilter filter && !(c is Behaviour b && !b.isActiveAndEnabled))
                        if (!filter.IsRaycastLocationValid(sp, eventCamera)) return false;
                    if (c is CanvasGroup group && group.enabled && !ignoreParentGroups)
                    {
                        if (!group.blocksRaycasts) return false;
                        if (group.ignoreParentGroups) ignoreParentGroups = true;
                    }
                }
            }
            return true;
        }

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
            => CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);

        /// <summary>Fades the CanvasRenderer's colour to the target over the duration (at once when it is 0).</summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            if (!useRGB && !useAlpha) return;
            var renderer = canvasRenderer;
            Color current = renderer.GetColor();
            if (current.Equals(targetColor))
            {
                m_ColorTweenRunner.StopTween();
                return;
            }
            var mode = !useRGB ? ColorTween.ColorTweenMode.Alpha : !useAlpha ? ColorTween.ColorTweenMode.RGB : ColorTween.ColorTweenMode.All;
            var tween = new ColorTween
            {
                duration = duration,
                startColor = current,
                targetColor = targetColor,
                ignoreTimeScale = ignoreTimeScale,
                tweenMode = mode,
                onColorChange = renderer.SetColor
            };
            m_ColorTweenRunner.StartTween(tween);
        }

        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            Color target = canvasRenderer.GetColor();
            target.a = alpha;
            CrossFadeColor(target, duration, ignoreTimeScale, true, false);
        }
    }

    public interface IMaterialModifier
    {
        Material GetModifiedMaterial(Material baseMaterial);
    }

    /// <summary>A graphic that masks (Mask) and clipping rectangles (RectMask2D) above it can hide.</summary>
    public abstract class MaskableGraphic : Graphic, IMaterialModifier
    {
        [System.NonSerialized] bool m_Culled;

        [System.Serializable]
        public class CullStateChangedEvent : UnityEvent<bool> { }

        [SerializeField] CullStateChangedEvent m_OnCullStateChanged = new CullStateChangedEvent();

        /// <summary>
        /// This stub returns the material unchanged; Unity's MaskableGraphic swaps in a stencil
        /// material when it is maskable and a Mask is above it.
        /// </summary>
        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;

        /// <summary>Culls the graphic when a clipping rectangle above it does not overlap it.</summary>
        public virtual void Cull(Rect clipRect, bool validRect)
        {
            // This stub compares the clip rect with the graphic's world-space corners; Unity
            // compares it with the graphic's rect in root canvas space.
            bool cull = !validRect || !clipRect.Overlaps(WorldRect());
            if (cull == m_Culled) return;
            m_Culled = cull;
            canvasRenderer.cull = cull;
            m_OnCullStateChanged.Invoke(cull);
        }

        Rect WorldRect()
        {
            var corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);
            return new Rect(corners[0].x, corners[0].y, corners[2].x - corners[0].x, corners[2].y - corners[0].y);
        }

        public virtual void RecalculateMasking() => SetMaterialDirty();
    }
}
