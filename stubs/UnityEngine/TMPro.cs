// Stand-in for the Unity engine: the TextMesh Pro text components.
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100
    }

    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public abstract class TMP_Text : Graphic
    {
        /// <summary>
        /// Text is only stored here; the real component also marks its mesh and layout to be
        /// rebuilt when the text changes.
        /// </summary>
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
