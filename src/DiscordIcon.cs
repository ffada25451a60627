/*
 * Loads a PNG embedded in the assembly, turns it into a Unity Sprite and caches it for later
 * calls. Get first tries the exact resource name, then takes the first resource whose name ends
 * with "discord.png", ignoring case. On a missing resource, a failed decode or any exception it
 * logs a warning and returns null, so callers must handle null. A null result is not cached, so
 * the next call tries the whole load again.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace SeidrEnchanting {
    internal static class DiscordIcon {
        private const string ResourceName = "SeidrEnchanting.Assets.Discord.discord.png";
        private static Sprite _cached;

        /// <summary>
        /// Only a successful load fills _cached, so after a failure every call searches the
        /// resources and logs again.
        /// </summary>
        public static Sprite Get() {
            if (_cached != null) {
                return _cached;
            }
            try {
                Assembly asm = Assembly.GetExecutingAssembly();
                Stream stream = asm.GetManifestResourceStream(ResourceName);
                if (stream == null) {
                    // Имя ресурса могло отличаться — найдём по окончанию
                    foreach (string name in asm.GetManifestResourceNames()) {
                        if (name.EndsWith("discord.png", StringComparison.OrdinalIgnoreCase)) {
                            stream = asm.GetManifestResourceStream(name);
                            break;
                        }
                    }
                }
                if (stream == null) {
                    Plugin.Log.LogWarning("DiscordIcon: ресурс не найден, рисую значок вручную");
                    return null;
                }
                byte[] bytes;
                // Both streams are disposed once the bytes are copied, because LoadImage takes a
                // byte array rather than a stream.
                using (stream)
                using (MemoryStream ms = new MemoryStream()) {
                    stream.CopyTo(ms);
                    bytes = ms.ToArray();
                }
                // The 2x2 size is only a starting size, because LoadImage resizes the texture to
                // the PNG's dimensions.
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) {
                    name = "SeidrDiscordIcon",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    hideFlags = HideFlags.HideAndDontSave
                };
                if (!ImageConversion.LoadImage(tex, bytes, false)) {
                    Plugin.Log.LogWarning("DiscordIcon: не удалось прочитать PNG");
                    // The texture is destroyed on a failed decode so that no unreferenced texture
                    // is left behind.
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }
                // The sprite covers the whole decoded texture, with a centered pivot and 100
                // pixels per world unit.
                Sprite sprite = Sprite.Create(tex,
                    new Rect(0f, 0f, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f), 100f);
                sprite.name = "SeidrDiscordIcon";
                sprite.hideFlags = HideFlags.HideAndDontSave;
                _cached = sprite;
                return _cached;
            } catch (Exception e) {
                Plugin.Log.LogWarning("DiscordIcon: " + e.Message);
                return null;
            }
        }
    }
}
