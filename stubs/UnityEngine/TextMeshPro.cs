// Stand-in for TextMeshPro (namespace TMPro): font assets, UI text and 3D text with a plain text
// layout that measures textBounds (no font art, no mesh).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>Horizontal part in the low byte, vertical part in the high byte.</summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 0x101, Top = 0x102, TopRight = 0x104, TopJustified = 0x108,
        Left = 0x201, Center = 0x202, Right = 0x204, Justified = 0x208,
        BottomLeft = 0x401, Bottom = 0x402, BottomRight = 0x404, BottomJustified = 0x408,
        MidlineLeft = 0x801, Midline = 0x802, MidlineRight = 0x804, MidlineJustified = 0x808
    }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    /// <summary>A font: here a blank placeholder with a name (no glyphs, no atlas).</summary>
    public class TMP_FontAsset : ScriptableObject
    {
        private static TMP_FontAsset _default;
        internal static TMP_FontAsset Default
        {
            get
            {
                if (_default == null) _default = new TMP_FontAsset { name = "Default Font Asset", hideFlags = HideFlags.HideAndDontSave };
                return _default;
            }
        }
    }

    /// <summary>
    /// Text with a fixed-advance layout model (there is no font art to measure):
    /// em = fontSize x UnitsPerEm (canvas units for UI text, local units for 3D text); every visible
    /// character advances 0.5 em and a line is 1.2 em tall; rich-text tags (&lt;color=..&gt;,
    /// &lt;size=..&gt;, &lt;b&gt; ...) are removed before measuring and do not change sizes; font
    /// styles do not change sizes. Lines break at '\n' and, with word wrapping, at spaces before
    /// they pass the rect's width (a word wider than the rect is split). Autosizing takes the
    /// largest size between fontSizeMin and fontSizeMax at which the text fits the rect (or
    /// fontSizeMin). Truncate and Ellipsis drop what still does not fit: characters past the width
    /// of unwrapped lines, and lines below the rect. textBounds is the box of the laid-out lines in
    /// the transform's local space, placed in the rect by the alignment.
    /// </summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        private static readonly Regex Tags = new Regex("<[^<>]*>");
        [SerializeField] private TMP_FontAsset m_fontAsset;

        public string text { get; set; } = "";
        public TMP_FontAsset font { get { return m_fontAsset != null ? m_fontAsset : TMP_FontAsset.Default; } set { m_fontAsset = value; } }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;

        /// <summary>Units of one em per point of fontSize.</summary>
        internal virtual float UnitsPerEm => 1f;

        /// <summary>The layout is computed whenever textBounds is read, so nothing is pending.</summary>
        public void ForceMeshUpdate() { }

        public Bounds textBounds
        {
            get
            {
                Vector2 box = RectSize(rectTransform), pivot = rectTransform.pivot;
                string plain = richText ? Tags.Replace(text ?? "", "") : text ?? "";
                float size = enableAutoSizing ? AutoSize(plain, box) : fontSize;
                List<int> lines = Layout(plain, size, box.x);
                float em = size * UnitsPerEm, advance = 0.5f * em, lineHeight = 1.2f * em;
                if (overflowMode == TextOverflowModes.Truncate || overflowMode == TextOverflowModes.Ellipsis)
                {
                    int keep = Mathf.Clamp(Mathf.FloorToInt(box.y / lineHeight + 1e-4f), 0, lines.Count);
                    lines.RemoveRange(keep, lines.Count - keep);
                    if (!enableWordWrapping)
                        for (int i = 0; i < lines.Count; i++) lines[i] = Mathf.Min(lines[i], Mathf.FloorToInt(box.x / advance + 1e-4f));
                }
                int widest = 0;
                foreach (int n in lines) widest = Mathf.Max(widest, n);
                float w = widest * advance, h = widest == 0 ? 0f : lines.Count * lineHeight;
                int a = (int)alignment;
                float left = -pivot.x * box.x, bottom = -pivot.y * box.y;
                float x = (a & 9) != 0 ? left : (a & 4) != 0 ? left + box.x - w : left + (box.x - w) / 2f;
                float y = (a & 0x100) != 0 ? bottom + box.y - h : (a & 0x400) != 0 ? bottom : bottom + (box.y - h) / 2f;
                return new Bounds(new Vector3(x + w / 2f, y + h / 2f, 0f), new Vector3(w, h, 0f));
            }
        }

        /// <summary>The rect's size: sizeDelta plus the anchors' share of the parent rect. A screen-space
        /// root canvas covers the screen (the screen is 1920x1080, the mod's reference size, so its
        /// scaler's factor is 1).</summary>
        private static Vector2 RectSize(RectTransform rt)
        {
            if (rt.parent is RectTransform parent)
            {
                Vector2 p = RectSize(parent), share = rt.anchorMax - rt.anchorMin;
                return rt.sizeDelta + new Vector2(share.x * p.x, share.y * p.y);
            }
            Canvas canvas = rt.GetComponent<Canvas>();
            return canvas != null && canvas.renderMode != RenderMode.WorldSpace ? new Vector2(Screen.width, Screen.height) : rt.sizeDelta;
        }

        /// <summary>Character count of each laid-out line (trailing spaces at a wrap are dropped).</summary>
        private List<int> Layout(string plain, float size, float width)
        {
            var lines = new List<int>();
            int perLine = Mathf.Max(1, Mathf.FloorToInt(width / (0.5f * size * UnitsPerEm) + 1e-4f));
            foreach (string para in plain.Replace("\r", "").Split('\n'))
            {
                if (!enableWordWrapping || para.Length <= perLine) { lines.Add(para.Length); continue; }
                int line = 0;
                bool started = false;
                foreach (string word in para.Split(' '))
                {
                    int len = word.Length;
                    if (started && line + 1 + len <= perLine) { line += 1 + len; continue; }
                    if (started) lines.Add(line);
                    for (; len > perLine; len -= perLine) lines.Add(perLine);
                    line = len;
                    started = true;
                }
                lines.Add(line);
            }
            return lines;
        }

        private bool Fits(string plain, float size, Vector2 box)
        {
            List<int> lines = Layout(plain, size, box.x);
            int widest = 0;
            foreach (int n in lines) widest = Mathf.Max(widest, n);
            float em = size * UnitsPerEm;
            return widest * 0.5f * em <= box.x + 1e-4f && lines.Count * 1.2f * em <= box.y + 1e-4f;
        }

        /// <summary>Bisection for the largest size that fits between fontSizeMin and fontSizeMax.</summary>
        private float AutoSize(string plain, Vector2 box)
        {
            float lo = fontSizeMin, hi = Mathf.Max(fontSizeMin, fontSizeMax);
            if (Fits(plain, hi, box)) return hi;
            if (!Fits(plain, lo, box)) return lo;
            for (int i = 0; i < 20; i++)
            {
                float mid = (lo + hi) / 2f;
                if (Fits(plain, mid, box)) lo = mid; else hi = mid;
            }
            return lo;
        }
    }

    /// <summary>Text on a canvas; sizes are in canvas units (1 em = fontSize).</summary>
    public class TextMeshProUGUI : TMP_Text { }

    /// <summary>Text in the 3D world; 1 em = fontSize / 10 local units, so size 36 is a 3.6-unit em.</summary>
    public class TextMeshPro : TMP_Text
    {
        internal override float UnitsPerEm => 0.1f;
    }
}
