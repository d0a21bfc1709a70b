// Part of the uGUI stand-in: the text geometry shared by Text and TextMeshPro's TMP_Text. No font is loaded,
// so every glyph advances by half the font size and a line is 1.2 font sizes high; words wrap at spaces when
// a width is given. Rich-text tags take no space.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.UI
{
    internal static class TextGeometry
    {
        public const float AdvanceFactor = 0.5f;
        public const float LineHeightFactor = 1.2f;

        public struct Glyph
        {
            public char character;
            public int sourceIndex;
            public int line;
            public float x;
            public float width;
        }

        /// <summary>The text without rich-text tags, with the index of each kept character in the source.</summary>
        public static string StripTags(string text, bool richText, List<int> sourceIndices = null)
        {
            var sb = new StringBuilder();
            if (string.IsNullOrEmpty(text)) return "";
            for (int i = 0; i < text.Length; i++)
            {
                if (richText && text[i] == '<')
                {
                    int close = text.IndexOf('>', i + 1);
                    // Any bracketed run with no nested '<' is dropped here whatever its name;
                    // Unity's Text removes only the rich-text tags it supports and shows any other
                    // bracketed text as written.
                    if (close > i + 1 && !text.Substring(i + 1, close - i - 1).Contains('<'))
                    {
                        i = close;
                        continue;
                    }
                }
                sb.Append(text[i]);
                sourceIndices?.Add(i);
            }
            return sb.ToString();
        }

        /// <summary>Lays the characters out on lines; wrapWidth &lt;= 0 breaks only at new lines.</summary>
        public static List<Glyph> Layout(string visible, float fontSize, float wrapWidth, out int lineCount, out float maxLineWidth)
        {
            var glyphs = new List<Glyph>();
            float advance = fontSize * AdvanceFactor;
            int line = 0;
            float x = 0f;
            maxLineWidth = 0f;
            int lineStart = 0;
            for (int i = 0; i < visible.Length; i++)
            {
                char c = visible[i];
                if (c == '\n')
                {
                    glyphs.Add(new Glyph { character = c, sourceIndex = i, line = line, x = x, width = 0f });
                    maxLineWidth = Mathf.Max(maxLineWidth, x);
                    line++;
                    x = 0f;
                    lineStart = glyphs.Count;
                    continue;
                }
                if (wrapWidth > 0f && x + advance > wrapWidth && x > 0f && c != ' ')
                {
                    // Move the current word to the next line when it does not fit.
                    int wordStart = glyphs.Count;
                    while (wordStart > lineStart && glyphs[wordStart - 1].character != ' ') wordStart--;
                    if (wordStart == lineStart) wordStart = glyphs.Count;
                    float lineWidth = wordStart > lineStart ? glyphs[wordStart - 1].x + glyphs[wordStart - 1].width : x;
                    maxLineWidth = Mathf.Max(maxLineWidth, lineWidth);
                    line++;
                    x = 0f;
                    for (int k = wordStart; k < glyphs.Count; k++)
                    {
                        var g = glyphs[k];
                        g.line = line;
                        g.x = x;
                        x += g.width;
                        glyphs[k] = g;
                    }
                    lineStart = wordStart;
                }
                glyphs.Add(new Glyph { character = c, sourceIndex = i, line = line, x = x, width = advance });
                x += advance;
            }
            maxLineWidth = Mathf.Max(maxLineWidth, x);
            lineCount = visible.Length == 0 ? 0 : line + 1;
            return glyphs;
        }
    }

    [RequireComponent(typeof(CanvasRenderer))]
    public class Text : MaskableGraphic, ILayoutElement
    {
        [TextArea(3, 10)] [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] int m_FontSize = 14;
        [SerializeField] bool m_RichText = true;
        [SerializeField] float m_LineSpacing = 1f;

        protected Text() { }

        public virtual string text
        {
            get => m_Text;
            set
            {
                value ??= "";
                if (m_Text == value) return;
                m_Text = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0f;
        public virtual float minHeight => 0f;
        public virtual float flexibleWidth => -1f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;

        public virtual float preferredWidth
        {
            get
            {
                // The width is returned as laid out; Unity's Text divides its measured preferred
                // width and height by the canvas's pixels per unit, which this stub never does.
                TextGeometry.Layout(TextGeometry.StripTags(m_Text, m_RichText), m_FontSize, 0f, out _, out float width);
                return width;
            }
        }

        public virtual float preferredHeight
        {
            get
            {
                TextGeometry.Layout(TextGeometry.StripTags(m_Text, m_RichText), m_FontSize, rectTransform.rect.width, out int lines, out _);
                return lines * m_FontSize * TextGeometry.LineHeightFactor * m_LineSpacing;
            }
        }
    }
}
