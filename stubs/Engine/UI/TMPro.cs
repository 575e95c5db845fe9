// Stand-in for TextMeshPro (TMPro): text components that store their text and settings; nothing is rendered.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Center, MidlineLeft }
    public enum TextOverflowModes { Overflow }

    public partial class TMP_Text : Graphic
    {
        // A property, as src sets it by reflection (GetProperty("text")).
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; }
    }
}
