// Stand-in for TextMeshPro's UI text: the text and its settings, with preferred sizes estimated
// from the text, the font size and, when wrapping, the rect's width.
using System;
using System.Linq;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, MidlineLeft, Midline, MidlineRight }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text = "";
        public float fontSize = 24;
        public bool enableAutoSizing, richText = true;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;

        private float CharacterWidth => fontSize * 0.5f;

        public float preferredWidth => (text ?? "").Split('\n').Select(line => line.Length).DefaultIfEmpty(0).Max() * CharacterWidth;

        public float preferredHeight
        {
            get
            {
                if (string.IsNullOrEmpty(text)) return 0;
                float width = rectTransform.rect.width;
                int perLine = Math.Max(1, (int)(width / CharacterWidth));
                bool wrap = textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
                int lines = text.Split('\n').Sum(line => wrap ? Math.Max(1, (line.Length + perLine - 1) / perLine) : 1);
                return lines * fontSize * 1.2f;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
