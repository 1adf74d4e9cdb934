// Stand-in for TextMeshPro (not its code), written from the project's calls: the text
// component and its settings. Text is kept and measured, never drawn.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight, BottomLeft, Bottom, BottomRight }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : MaskableGraphic
    {
        string m_text = "";
        public string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public Vector4 margin { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        /// <summary>
        /// Measuring never reads this flag and always uses fontSize; in TextMeshPro, auto sizing
        /// fits the text by picking a size between fontSizeMin and fontSizeMax.
        /// </summary>
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public int maxVisibleCharacters { get; set; } = 99999;

        // The size this text would take, wrapped at the given width (0: unwrapped).
        Vector2 Measure(string s, float width) => TextMetrics.Size(s, fontSize, richText, textWrappingMode == TextWrappingModes.Normal ? width : 0f);

        public float preferredWidth => Measure(m_text, 0f).x;
        public float preferredHeight => Measure(m_text, rectTransform.rect.width).y;
        public Vector2 GetPreferredValues() => Measure(m_text, rectTransform.rect.width);
        public Vector2 GetPreferredValues(string s) => Measure(s, 0f);
        public Vector2 GetPreferredValues(string s, float width, float height) => Measure(s, width);
        internal override float Preferred(int axis) => axis == 0 ? preferredWidth : preferredHeight;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
