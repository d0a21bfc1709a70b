// Stand-in for Unity's uGUI package (UnityEngine.UI.Image, RawImage): the sprite or texture a UI element shows
// with its fill, type and aspect settings, its natural size for layout and SetNativeSize, and the alpha hit
// test read from the sprite's pixels. Nothing is drawn.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic, ICanvasRaycastFilter, ILayoutElement
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        [SerializeField] Sprite m_Sprite;
        [System.NonSerialized] Sprite m_OverrideSprite;
        [SerializeField] bool m_PreserveAspect;
        [Range(0, 1)] [SerializeField] float m_FillAmount = 1f;
        /// <summary>
        /// This stub gives no way to set this threshold, so it stays 0 and IsRaycastLocationValid
        /// accepts every point; Unity exposes it as the settable alphaHitTestMinimumThreshold.
        /// </summary>
        float m_AlphaHitTestMinimumThreshold;

        protected Image() { }

        public Sprite sprite
        {
            get => m_Sprite;
            set
            {
                if (m_Sprite == value) return;
                m_Sprite = value;
                SetAllDirty();
            }
        }
        public Sprite overrideSprite
        {
            get => activeSprite;
            set
            {
                if (m_OverrideSprite == value) return;
                m_OverrideSprite = value;
                SetAllDirty();
            }
        }
        Sprite activeSprite => m_OverrideSprite != null ? m_OverrideSprite : m_Sprite;
        public bool preserveAspect { get => m_PreserveAspect; set { if (m_PreserveAspect == value) return; m_PreserveAspect = value; SetVerticesDirty(); } }
        public float fillAmount
        {
            get => m_FillAmount;
            set
            {
                float v = Mathf.Clamp01(value);
                if (m_FillAmount == v) return;
                m_FillAmount = v;
                SetVerticesDirty();
            }
        }

        public override Texture mainTexture
        {
            get
            {
                if (activeSprite != null && activeSprite.texture != null) return activeSprite.texture;
                return m_Material != null && m_Material.mainTexture != null ? m_Material.mainTexture : s_WhiteTexture2D;
            }
        }

        /// <summary>Sprite pixels per canvas unit.</summary>
        public float pixelsPerUnit
        {
            get
            {
                float spritePixelsPerUnit = activeSprite != null ? activeSprite.pixelsPerUnit : 100f;
                var c = canvas;
                float reference = c != null ? c.referencePixelsPerUnit : 100f;
                return spritePixelsPerUnit / reference;
            }
        }

        /// <summary>Sizes the rect to the sprite's pixel size.</summary>
        public override void SetNativeSize()
        {
            if (activeSprite == null) return;
            float w = activeSprite.rect.width / pixelsPerUnit;
            float h = activeSprite.rect.height / pixelsPerUnit;
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = new Vector2(w, h);
            SetAllDirty();
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        /// <summary>
        /// This stub always uses the sprite's full rect, since it keeps no image type; Unity's
        /// Image sizes Sliced and Tiled images from the sprite's border instead.
        /// </summary>
        public virtual float preferredWidth => activeSprite == null ? 0f : activeSprite.rect.width / pixelsPerUnit;
        public virtual float flexibleWidth => -1f;
        public virtual float minHeight => 0f;
        public virtual float preferredHeight => activeSprite == null ? 0f : activeSprite.rect.height / pixelsPerUnit;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;

        /// <summary>With a hit-test threshold set, only points where the sprite's alpha reaches it count as hits.</summary>
        public virtual bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
        {
            if (m_AlphaHitTestMinimumThreshold <= 0f) return true;
            if (m_AlphaHitTestMinimumThreshold > 1f) return false;
            var s = activeSprite;
            if (s == null || s.texture == null) return true;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, screenPoint, eventCamera, out Vector2 local)) return false;
            Rect r = rectTransform.rect;
            float u = (local.x - r.x) / r.width, v = (local.y - r.y) / r.height;
            int x = Mathf.FloorToInt(s.rect.x + u * s.rect.width), y = Mathf.FloorToInt(s.rect.y + v * s.rect.height);
            // This stub reads one pixel with GetPixel, which can throw on a texture without read
            // access; Unity samples bilinearly and, on such a texture, logs an error and counts
            // the point as a hit.
            return s.texture.GetPixel(x, y).a >= m_AlphaHitTestMinimumThreshold;
        }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] Texture m_Texture;
        [SerializeField] Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        protected RawImage() { }

        public override Texture mainTexture
        {
            get
            {
                if (m_Texture != null) return m_Texture;
                return m_Material != null && m_Material.mainTexture != null ? m_Material.mainTexture : s_WhiteTexture2D;
            }
        }

        public Texture texture
        {
            get => m_Texture;
            set
            {
                if (m_Texture == value) return;
                m_Texture = value;
                SetVerticesDirty();
                SetMaterialDirty();
            }
        }

        public Rect uvRect
        {
            get => m_UVRect;
            set
            {
                if (m_UVRect == value) return;
                m_UVRect = value;
                SetVerticesDirty();
            }
        }

        /// <summary>Sizes the rect to the shown part of the texture in pixels.</summary>
        public override void SetNativeSize()
        {
            Texture tex = mainTexture;
            if (tex == null) return;
            int w = Mathf.RoundToInt(tex.width * uvRect.width);
            int h = Mathf.RoundToInt(tex.height * uvRect.height);
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = new Vector2(w, h);
        }
    }
}
