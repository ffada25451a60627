// Stand-in for the TextMeshPro package (namespace TMPro): text components and font assets that hold their values.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }

    public partial class TMP_FontAsset : ScriptableObject { }

    public static partial class TMP_Settings
    {
        static TMP_FontAsset s_default;
        // The stand-in's default font asset (never null unless the host sets it so).
        public static TMP_FontAsset defaultFontAsset
        {
            get => s_default ??= new TMP_FontAsset { name = "Default SDF" };
            set => s_default = value;
        }
    }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping = true;
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    public partial class TextMeshPro : TMP_Text { }
}
