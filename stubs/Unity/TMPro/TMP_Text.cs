// Stand-in for the TextMesh Pro package (TMPro.TMP_Text, TextMeshProUGUI, TextMeshPro): not the package; the
// text and its settings held as set, SetText formatting its numbers as the package does, and preferred sizes
// estimated from the font size (no font is measured, nothing is drawn).
using System;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        TopJustified = 264,
        TopFlush = 272,
        TopGeoAligned = 288,
        Left = 513,
        Center = 514,
        Right = 516,
        Justified = 520,
        Flush = 528,
        CenterGeoAligned = 544,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028,
        BottomJustified = 1032,
        BottomFlush = 1040,
        BottomGeoAligned = 1056,
        BaselineLeft = 2049,
        Baseline = 2050,
        BaselineRight = 2052,
        BaselineJustified = 2056,
        BaselineFlush = 2064,
        BaselineGeoAligned = 2080,
        MidlineLeft = 4097,
        Midline = 4098,
        MidlineRight = 4100,
        MidlineJustified = 4104,
        MidlineFlush = 4112,
        MidlineGeoAligned = 4128,
        CaplineLeft = 8193,
        Capline = 8194,
        CaplineRight = 8196,
        CaplineJustified = 8200,
        CaplineFlush = 8208,
        CaplineGeoAligned = 8224,
        Converted = 65535,
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] [TextArea(5, 10)] protected string m_text = string.Empty;
        [SerializeField] protected float m_fontSize = 36;
        [SerializeField] protected bool m_enableAutoSizing;
        [SerializeField] protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] protected Vector4 m_margin = Vector4.zero;

        protected TMP_Text() { }

        public virtual string text
        {
            get => m_text;
            set
            {
                if (m_text == value) return;
                m_text = value ?? string.Empty;
                SetVerticesDirty();
                SetLayoutDirty();
                TMPro_EventManager.ON_TEXT_CHANGED(this);
            }
        }

        public float alpha
        {
            get => color.a;
            set
            {
                Color c = color;
                if (c.a == value) return;
                c.a = value;
                color = c;
            }
        }

        public float fontSize
        {
            get => m_fontSize;
            set
            {
                if (m_fontSize == value) return;
                m_fontSize = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public bool enableAutoSizing
        {
            get => m_enableAutoSizing;
            set
            {
                if (m_enableAutoSizing == value) return;
                m_enableAutoSizing = value;
                SetVerticesDirty();
                SetLayoutDirty();
            }
        }

        public TextAlignmentOptions alignment
        {
            get => m_textAlignment;
            set
            {
                if (m_textAlignment == value) return;
                m_textAlignment = value;
                SetVerticesDirty();
            }
        }

        public virtual Vector4 margin
        {
            get => m_margin;
            set
            {
                if (m_margin == value) return;
                m_margin = value;
                SetVerticesDirty();
            }
        }

        public void SetText(string sourceText) => text = sourceText;

        public void SetCharArray(char[] sourceText, int start, int length) => text = sourceText == null ? string.Empty : new string(sourceText, start, length);

        public void SetText(string sourceText, float arg0) => text = Format(sourceText, arg0);
        public void SetText(string sourceText, float arg0, float arg1, float arg2, float arg3, float arg4) => text = Format(sourceText, arg0, arg1, arg2, arg3, arg4);

        // The package's format: {n} is the argument as is (no decimals when whole), {n:d} gives d decimals, and
        // {n:00.00} a digit pattern.
        static string Format(string source, params float[] args)
        {
            if (source == null) return string.Empty;
            var sb = new StringBuilder(source.Length + 16);
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                if (c == '{')
                {
                    int close = source.IndexOf('}', i + 1);
                    if (close > i)
                    {
                        string spec = source.Substring(i + 1, close - i - 1);
                        string indexPart = spec;
                        string fmt = null;
                        int colon = spec.IndexOf(':');
                        if (colon >= 0)
                        {
                            indexPart = spec.Substring(0, colon);
                            fmt = spec.Substring(colon + 1);
                        }
                        if (int.TryParse(indexPart, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index) && index >= 0 && index < args.Length)
                        {
                            float v = args[index];
                            if (string.IsNullOrEmpty(fmt)) sb.Append(v.ToString(CultureInfo.InvariantCulture));
                            else if (int.TryParse(fmt, NumberStyles.None, CultureInfo.InvariantCulture, out int decimals)) sb.Append(v.ToString("F" + decimals, CultureInfo.InvariantCulture));
                            else sb.Append(v.ToString(fmt, CultureInfo.InvariantCulture));
                            i = close;
                            continue;
                        }
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        // Without a font to measure, a character is taken as half the font size wide and a line as 1.2 times high.
        string[] Lines => string.IsNullOrEmpty(m_text) ? Array.Empty<string>() : StripTags(m_text).Split('\n');

        static string StripTags(string s)
        {
            var sb = new StringBuilder(s.Length);
            bool inTag = false;
            foreach (char c in s)
            {
                if (c == '<') { inTag = true; continue; }
                if (c == '>' && inTag) { inTag = false; continue; }
                if (!inTag) sb.Append(c);
            }
            return sb.ToString();
        }

        public float preferredWidth
        {
            get
            {
                int longest = 0;
                foreach (string line in Lines) longest = Math.Max(longest, line.Length);
                return longest * m_fontSize * 0.5f + m_margin.x + m_margin.z;
            }
        }

        public float preferredHeight => Lines.Length * m_fontSize * 1.2f + m_margin.y + m_margin.w;

        /// <summary>
        /// Does nothing in this stub. The package regenerates the mesh and text info here.
        /// </summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }

        /// <summary>
        /// Empty in this stub. The package recomputes the mesh padding here.
        /// </summary>
        public virtual void UpdateMeshPadding() { }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public class TextMeshProUGUI : TMP_Text, ILayoutElement
    {
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
        public virtual float minWidth => 0;
        public virtual float flexibleWidth => -1;
        public virtual float minHeight => 0;
        public virtual float flexibleHeight => -1;
        public virtual int layoutPriority => 0;
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public class TextMeshPro : TMP_Text
    {
    }
}
