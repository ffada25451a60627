/*
 * Holds fixed element colours and a Tint that boosts a colour's saturation, dims it slightly, and
 * blends up to 12% towards white as t goes from 0 to 1.
 */
using UnityEngine;

namespace SeidrEnchanting
{
    internal static class SeidrPalette
    {
        public static readonly Color Fire = new Color(1.00f, 0.38f, 0.06f, 1f);
        public static readonly Color Poison = new Color(0.28f, 1.00f, 0.28f, 0.80f);
        public static readonly Color Lightning = new Color(0.36f, 0.66f, 1.0f, 1f);
        public static readonly Color Frost = new Color(0.62f, 0.90f, 1.0f, 1f);

        public static Color Tint(Color baseColor, float t)
        {
            Color.RGBToHSV(baseColor, out float h, out float s, out float v);

            const float SaturationScale = 1.9f;

            // A saturation of 0.2 becomes 0.56, and anything from about 0.43 up saturates fully.
            s = Mathf.Clamp01(s * SaturationScale + 0.18f);
            v = Mathf.Clamp01(v * 0.9f);

            Color tinted = Color.HSVToRGB(h, s, v);

            // Only a sliver of brightness towards white at high levels, so
            // the colour never washes out entirely.
            return Color.Lerp(tinted, Color.white, Mathf.Clamp01(t) * 0.12f);
        }
    }
}
