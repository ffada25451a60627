using System.Collections.Generic;
using UnityEngine;

namespace SeidrEnchanting
{
    /// <summary>
    /// Colours and sprites of the plug-in. No drawn art ships with it, so every sprite is a blank
    /// placeholder: a small texture of one plain colour, made once and cached.
    /// </summary>
    internal static class Art
    {
        public static readonly Color GoldSoft = new Color(0.95f, 0.82f, 0.5f);

        private static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();

        /// <summary>"#RRGGBB" to a colour; a string that does not parse gives white.</summary>
        public static Color Hex(string hex)
        {
            return ColorUtility.TryParseHtmlString(hex, out Color color) ? color : Color.white;
        }

        public static Sprite Dust() => Plain("Dust", GoldSoft);

        public static Sprite DustPile() => Plain("DustPile", GoldSoft);

        public static Sprite Scroll(ScrollTier tier, bool blessed)
        {
            Color color = Hex(Scrolls.Color(tier));
            return Plain("Scroll" + tier + (blessed ? "Blessed" : ""), blessed ? Color.Lerp(color, GoldSoft, 0.5f) : color);
        }

        /// <summary>White, so the material that draws it gives the colour.</summary>
        public static Sprite RuneGlyph(string runeId) => Plain("Rune_" + runeId, Color.white);

        private static Sprite Plain(string key, Color color)
        {
            if (Sprites.TryGetValue(key, out Sprite cached) && cached != null) return cached;
            const int size = 16;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "SeidrArt" + key };
            var px = new Color[size * size];
            for (int i = 0; i < px.Length; i++) px[i] = color;
            tex.SetPixels(px);
            tex.Apply();
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = tex.name;
            Sprites[key] = sprite;
            return sprite;
        }
    }

    /// <summary>
    /// Drawn scroll icons. None ship with the plug-in, so Get gives null and callers fall back to
    /// Art.Scroll.
    /// </summary>
    internal static class ScrollIcons
    {
        public static Sprite Get(ScrollTier tier, bool blessed)
        {
            return null;
        }
    }
}
