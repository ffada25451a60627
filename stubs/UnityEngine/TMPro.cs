// Stand-in for the TextMeshPro package (namespace TMPro): text components and font assets that hold their values.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight, TopJustified, Left, Center, Right, Justified, BottomLeft, Bottom, BottomRight, BottomJustified,
        BaselineLeft, Baseline, BaselineRight, MidlineLeft, Midline, MidlineRight, CaplineLeft, Capline, CaplineRight, Flush, CenterGeoAligned,
    }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public partial class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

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
        public void SetText(string sourceText) => text = sourceText;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f, lineSpacing, characterSpacing, wordSpacing, outlineWidth;
        public bool enableAutoSizing, richText = true, enableWordWrapping = true, isOrthographic = true, parseCtrlCharacters = true;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode;
        public Vector4 margin;
        public Color32 outlineColor = new Color32(0, 0, 0, 255);
        public Color32 faceColor = new Color32(255, 255, 255, 255);
        // Plain estimates: half an em per character, one line per text line.
        public float preferredWidth { get { float w = 0f; foreach (var line in m_text.Split('\n')) w = Mathf.Max(w, line.Length * fontSize * 0.5f); return w; } }
        public float preferredHeight => m_text.Split('\n').Length * fontSize * 1.2f;
        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    public partial class TextMeshPro : TMP_Text { }
}
