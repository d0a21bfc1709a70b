// Stand-in for Unity's TextMeshPro package (TMPro.TMP_Text, TextMeshProUGUI, TextMeshPro): a text component
// holds its text and settings and lays its characters out (TextGeometry: no font is loaded, so each glyph
// advances by half the font size) for textInfo, the preferred sizes and the overflow check. Nothing is drawn.
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] [TextArea(5, 10)] protected string m_text = string.Empty;
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;
        [SerializeField] protected float m_fontSize = 36f;
        [SerializeField] protected float m_fontSizeMin = 18f;
        [SerializeField] protected float m_fontSizeMax = 72f;
        /// <summary>
        /// Auto-sizing and its size range are stored but never applied. In TextMeshPro, with
        /// auto-sizing on, the font size is changed between the minimum and maximum until the text
        /// fits.
        /// </summary>
        [SerializeField] protected bool m_enableAutoSizing;
        [SerializeField] protected FontStyles m_fontStyle = FontStyles.Normal;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        /// <summary>
        /// Character spacing adds nothing to the layout here, unlike TextMeshPro, which widens each
        /// advance by it.
        /// </summary>
        [SerializeField] protected float m_characterSpacing;
        [SerializeField] protected float m_lineSpacing;
        [SerializeField] protected bool m_isRichText = true;
        [SerializeField] protected TextWrappingModes m_TextWrappingMode = TextWrappingModes.Normal;
        /// <summary>
        /// The overflow mode is never applied here: text is laid out in full and only flagged as
        /// overflowing. TextMeshPro cuts, masks, adds an ellipsis or pages by this mode.
        /// </summary>
        [SerializeField] protected TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] protected Vector4 m_margin;
        [SerializeField] protected int m_maxVisibleCharacters = 99999;
        /// <summary>
        /// The line limit and right-to-left flag have no effect in this stub. TextMeshPro hides
        /// lines past the limit and reverses right-to-left text.
        /// </summary>
        [SerializeField] protected int m_maxVisibleLines = 99999;
        [SerializeField] protected bool m_isRightToLeft;

        [System.NonSerialized] protected TMP_TextInfo m_textInfo;
        [System.NonSerialized] protected bool m_havePropertiesChanged = true;
        [System.NonSerialized] bool m_isTextOverflowing;
        [System.NonSerialized] float m_renderedWidth;
        [System.NonSerialized] float m_renderedHeight;
        [System.NonSerialized] string m_parsedText = "";

        public virtual string text
        {
            get => m_text;
            set
            {
                value ??= "";
                if (m_text == value) return;
                m_text = value;
                SetAllTextDirty();
            }
        }

        void SetAllTextDirty()
        {
            m_havePropertiesChanged = true;
            SetVerticesDirty();
            SetLayoutDirty();
        }

        void SetLayoutProperty<T>(ref T field, T value)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            SetAllTextDirty();
        }
        public virtual Material fontSharedMaterial { get => m_sharedMaterial != null ? m_sharedMaterial : m_fontAsset != null ? m_fontAsset.material : null; set { m_sharedMaterial = value; SetMaterialDirty(); } }
        /// <summary>
        /// This gives the shared material. In TextMeshPro, reading fontMaterial gives the component
        /// its own copy.
        /// </summary>
        public virtual Material fontMaterial { get => fontSharedMaterial; set => fontSharedMaterial = value; }
        public float fontSize { get => m_fontSize; set => SetLayoutProperty(ref m_fontSize, value); }
        public FontStyles fontStyle { get => m_fontStyle; set => SetLayoutProperty(ref m_fontStyle, value); }
        public TextAlignmentOptions alignment { get => m_textAlignment; set => SetLayoutProperty(ref m_textAlignment, value); }
        public HorizontalAlignmentOptions horizontalAlignment
        {
            get => (HorizontalAlignmentOptions)((int)m_textAlignment & 0xFF);
            set => alignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF00) | (int)value);
        }
        public VerticalAlignmentOptions verticalAlignment
        {
            get => (VerticalAlignmentOptions)((int)m_textAlignment & 0xFF00);
            set => alignment = (TextAlignmentOptions)(((int)m_textAlignment & 0xFF) | (int)value);
        }
        public TextWrappingModes textWrappingMode { get => m_TextWrappingMode; set => SetLayoutProperty(ref m_TextWrappingMode, value); }
        public bool enableWordWrapping
        {
            get => m_TextWrappingMode == TextWrappingModes.Normal || m_TextWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        public TMP_TextInfo textInfo
        {
            get
            {
                // Lays out again on read when anything changed. TextMeshPro's textInfo holds only
                // the last mesh update's result, so callers there need ForceMeshUpdate first.
                if (m_textInfo == null || m_havePropertiesChanged) GenerateTextInfo();
                return m_textInfo;
            }
        }

        public void SetText(string sourceText) => text = sourceText;

        /// <summary>Lays the text out now.</summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) => GenerateTextInfo();

        float LineHeight => m_fontSize * TextGeometry.LineHeightFactor + m_lineSpacing * 0.01f * m_fontSize;

        string VisibleText(System.Collections.Generic.List<int> sourceIndices)
        {
            string visible = TextGeometry.StripTags(m_text, m_isRichText, sourceIndices);
            if ((m_fontStyle & FontStyles.UpperCase) != 0 || (m_fontStyle & FontStyles.SmallCaps) != 0) visible = visible.ToUpperInvariant();
            else if ((m_fontStyle & FontStyles.LowerCase) != 0) visible = visible.ToLowerInvariant();
            return visible;
        }

        /// <summary>Places each character on its line inside the rect (less the margins) by the alignment.</summary>
        protected void GenerateTextInfo()
        {
            m_textInfo ??= new TMP_TextInfo(this);
            var info = m_textInfo;
            info.Clear();
            var sourceIndices = new System.Collections.Generic.List<int>();
            string visible = VisibleText(sourceIndices);
            m_parsedText = visible;
            Rect rect = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
            float innerWidth = rect.width - m_margin.x - m_margin.z;
            float innerHeight = rect.height - m_margin.y - m_margin.w;
            var glyphs = TextGeometry.Layout(visible, m_fontSize, enableWordWrapping ? innerWidth : 0f, out int lineCount, out float maxWidth);

            int count = glyphs.Count;
            if (info.characterInfo.Length < count) info.characterInfo = new TMP_CharacterInfo[Mathf.NextPowerOfTwo(count)];
            if (info.lineInfo.Length < lineCount) info.lineInfo = new TMP_LineInfo[Mathf.NextPowerOfTwo(lineCount)];

            var lineWidths = new float[lineCount];
            foreach (var g in glyphs) if (g.character != '\n') lineWidths[g.line] = Mathf.Max(lineWidths[g.line], g.x + g.width);

            float lineHeight = LineHeight;
            float totalHeight = lineCount * lineHeight;
            // Fixed fractions of the font size. TextMeshPro takes these from the font asset's face
            // metrics.
            float ascent = m_fontSize * 0.8f, descent = m_fontSize * 0.2f;
            var h = horizontalAlignment;
            var v = verticalAlignment;
            float top = rect.yMax - m_margin.y;
            if (v == VerticalAlignmentOptions.Middle || v == VerticalAlignmentOptions.Geometry || v == VerticalAlignmentOptions.Capline)
                top = rect.yMax - m_margin.y - (innerHeight - totalHeight) * 0.5f;
            else if (v == VerticalAlignmentOptions.Bottom || v == VerticalAlignmentOptions.Baseline)
                top = rect.yMin + m_margin.w + totalHeight;

            for (int i = 0; i < count; i++)
            {
                var g = glyphs[i];
                float lineWidth = lineWidths[g.line];
                float left = rect.xMin + m_margin.x;
                // Justified and Flush fall through to left placement here. TextMeshPro stretches
                // those lines to the full width.
                if (h == HorizontalAlignmentOptions.Center || h == HorizontalAlignmentOptions.Geometry) left += (innerWidth - lineWidth) * 0.5f;
                else if (h == HorizontalAlignmentOptions.Right) left += innerWidth - lineWidth;
                float baseline = top - g.line * lineHeight - ascent;
                float x = left + g.x;
                info.characterInfo[i] = new TMP_CharacterInfo
                {
                    character = g.character,
                    index = sourceIndices.Count > g.sourceIndex ? sourceIndices[g.sourceIndex] : g.sourceIndex,
                    stringLength = 1,
                    lineNumber = g.line,
                    isVisible = !char.IsWhiteSpace(g.character) && i < m_maxVisibleCharacters,
                    pointSize = m_fontSize,
                    origin = new Vector3(x, baseline, 0f),
                    xAdvance = x + g.width,
                    ascender = baseline + ascent,
                    baseLine = baseline,
                    descender = baseline - descent,
                    topLeft = new Vector3(x, baseline + ascent, 0f),
                    bottomLeft = new Vector3(x, baseline - descent, 0f),
                    topRight = new Vector3(x + g.width, baseline + ascent, 0f),
                    bottomRight = new Vector3(x + g.width, baseline - descent, 0f),
                    color = color,
                    style = m_fontStyle
                };
                if (g.character == ' ') info.spaceCount++;
            }

            for (int line = 0; line < lineCount; line++)
            {
                int first = -1, last = -1, visibleCount = 0, spaces = 0;
                for (int i = 0; i < count; i++)
                {
                    if (glyphs[i].line != line) continue;
                    if (first < 0) first = i;
                    last = i;
                    if (glyphs[i].character == ' ') spaces++;
                    else if (!char.IsWhiteSpace(glyphs[i].character)) visibleCount++;
                }
                float baseline = top - line * lineHeight - ascent;
                info.lineInfo[line] = new TMP_LineInfo
                {
                    firstCharacterIndex = first,
                    lastCharacterIndex = last,
                    characterCount = first < 0 ? 0 : last - first + 1,
                    visibleCharacterCount = visibleCount,
                    spaceCount = spaces,
                    length = lineWidths[line],
                    width = innerWidth,
                    lineHeight = lineHeight,
                    baseline = baseline,
                    ascender = baseline + ascent,
                    descender = baseline - descent
                };
            }

            info.characterCount = count;
            info.lineCount = lineCount;
            info.pageCount = lineCount > 0 ? 1 : 0;
            info.wordCount = visible.Split(new[] { ' ', '\n', '\t', '\r' }, System.StringSplitOptions.RemoveEmptyEntries).Length;
            m_renderedWidth = maxWidth;
            m_renderedHeight = totalHeight;
            m_isTextOverflowing = totalHeight > innerHeight + 0.001f || (!enableWordWrapping && maxWidth > innerWidth + 0.001f);
            m_havePropertiesChanged = false;
        }

        /// <summary>The size the text needs: its widest line, and its lines' height when wrapped at the given width.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string visible = TextGeometry.StripTags(text, m_isRichText);
            TextGeometry.Layout(visible, m_fontSize, 0f, out _, out float maxWidth);
            float wrapWidth = enableWordWrapping && !float.IsInfinity(width) ? width - m_margin.x - m_margin.z : 0f;
            TextGeometry.Layout(visible, m_fontSize, wrapWidth, out int lines, out _);
            return new Vector2(maxWidth + m_margin.x + m_margin.z, lines * LineHeight + m_margin.y + m_margin.w);
        }

        public virtual float preferredWidth => GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity).x;
        public virtual float preferredHeight
            => GetPreferredValues(m_text, rectTransform != null ? rectTransform.rect.width : float.PositiveInfinity, float.PositiveInfinity).y;
        public virtual float flexibleWidth => -1f;
        public virtual float flexibleHeight => -1f;
        public virtual float minWidth => 0f;
        public virtual float minHeight => 0f;
        public virtual int layoutPriority => 0;
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            m_havePropertiesChanged = true;
        }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public class TextMeshProUGUI : TMP_Text, ILayoutElement
    {
    }
}
