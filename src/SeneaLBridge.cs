/*
 * Integrates with an optional UI plugin. SeneaLBridge, gated on that plugin being loaded and
 * SeneaLIntegration being on, registers a character tab and a HUD element for the forge once,
 * shows plain-text notices, and reads the theme's accent color and body font. SeneaTipNameBridge
 * finds a tooltip builder of the plugin with UiGuid by type name and patches it with Harmony, so
 * item tooltip titles carry the enchantment level as a "+N" suffix and a level color.
 * SeneaTipInstallPatch starts that install each time the inventory GUI wakes.
 */
using System;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;

namespace SeidrEnchanting
{
    internal static class SeneaLBridge
    {
        internal const string Guid = "seneaL.valheim.api";

        private const string LauncherId = "forge";
        private const string TabId = "forge";

        private static bool _registered;
        private static object _launcher;
        private static object _tab;

        internal static bool Present
            => Chainloader.PluginInfos.ContainsKey(Guid);

        private static bool Active
            => Present && Settings.SeneaLIntegration;

        internal static bool Connected => Active;

        internal static string ApiVersion
            => Active ? ApiVersionRaw() : "";

        private static bool Has(string feature)
            => Active && HasRaw(feature);

        /// <summary>
        /// Runs at most once; _registered is set before the try, so a failing registration is not
        /// retried. A null launcher skips only the HUD element.
        /// </summary>
        internal static void Register(RectTransform launcher, Action open, Func<bool> active)
        {
            if (_registered || !Active)
                return;
            _registered = true;

            try
            {
                RegisterAllRaw(launcher, open, active);
                LogFeaturesRaw(launcher != null);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[SeneaL] bridge: " + e.Message);
            }
        }

        internal static bool ShowNotice(string text)
        {
            if (!Active || string.IsNullOrEmpty(text))
                return false;
            try
            {
                // Rich-text tags are removed before the text goes to the notice API.
                return ShowNoticeRaw(StripTags(text));
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("[SeneaL] notice: " + e.Message);
                return false;
            }
        }

        internal static bool TryAccent(out Color color)
        {
            // color is preset to Art.GoldSoft, so callers still have a usable color whenever false
            // is returned.
            color = Art.GoldSoft;
            if (!Active)
                return false;
            try
            {
                return TryAccentRaw(out color);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when inactive or when the theme feature is absent.
        /// </summary>
        internal static TMPro.TMP_FontAsset TryBodyFont()
        {
            if (!Active)
                return null;
            return TryBodyFontRaw();
        }

        internal static bool TabRegistered => _tab != null;
        internal static bool LauncherRegistered => _launcher != null;

        private static string ApiVersionRaw()
            => SeneaL.API.Api.Version ?? "";

        private static bool HasRaw(string feature)
            => SeneaL.API.Api.Has(feature);

        private static void RegisterAllRaw(RectTransform launcher, Action open, Func<bool> active)
        {
            // The tab is added only when the tabs feature exists and an open callback is given.
            // Its title and tip are delegates and follow the Russian setting at display time,
            // while the HUD element below receives the title string once.
            if (HasRaw("tabs") && open != null)
            {
                var tab = SeneaL.API.CharacterTabs.Add(
                    Plugin.Guid,
                    TabId,
                    () => Title(),
                    open);
                if (tab != null)
                {
                    tab.IconName = "hammer";
                    tab.Order = 60;
                    tab.Tip = () => Tip();
                    // The tab's Active delegate is replaced only when the caller supplies one.
                    if (active != null)
                        tab.Active = active;
                    _tab = tab;
                }
            }

            if (HasRaw("hud") && launcher != null)
            {
                _launcher = SeneaL.API.HudElements.Add(
                    Plugin.Guid,
                    LauncherId,
                    Title(),
                    launcher);
            }
        }

        private static bool ShowNoticeRaw(string text)
        {
            if (!HasRaw("notices"))
                return false;
            SeneaL.API.Notices.Show(
                text,
                SeneaL.API.NoticeKind.Info,
                0,
                null,
                true);
            return true;
        }

        private static bool TryAccentRaw(out Color color)
        {
            color = Art.GoldSoft;
            if (!HasRaw("theme"))
                return false;
            Color c = default;
            // A theme without an accent color leaves the Art.GoldSoft fallback in place; a color
            // that is found is made fully opaque.
            if (!SeneaL.API.Themes.TryColor(SeneaL.API.ThemeColor.Accent, ref c))
                return false;
            c.a = 1f;
            color = c;
            return true;
        }

        private static TMPro.TMP_FontAsset TryBodyFontRaw()
        {
            if (!HasRaw("theme"))
                return null;
            return SeneaL.API.Themes.Font(SeneaL.API.ThemeFont.Body);
        }

        private static bool HudHostedRaw()
        {
            var el = _launcher as SeneaL.API.HudElement;
            return el != null && el.Alive;
        }

        private static void LogFeaturesRaw(bool launcher)
        {
            string[] wanted = { "notices", "tabs", "theme" };
            var sb = new StringBuilder();
            for (int i = 0; i < wanted.Length; i++)
            {
                if (sb.Length > 0)
                    sb.Append(", ");
                sb.Append(wanted[i]).Append(HasRaw(wanted[i]) ? " ✓" : " —");
            }
            if (sb.Length > 0)
                sb.Append(", ");
            // The hud mark shows whether a launcher was passed, not the result of a feature query.
            sb.Append("hud").Append(launcher ? " ✓" : " —");
            Plugin.Log.LogInfo($"[SeneaL] API {ApiVersionRaw()}: {sb}");
        }

        private static string Title()
            => Settings.Russian.Value ? "Кузня сейда" : "Seidr Forge";

        private static string Tip()
            => Settings.Russian.Value
                ? "Зачарование, аффиксы и перековка"
                : "Enchanting, affixes and rerolls";

        /// <summary>
        /// Drops every span from a '&lt;' to the next '&gt;', then collapses double spaces and
        /// trims; for example "&lt;b&gt;Hit&lt;/b&gt;  done" becomes "Hit done". A '&lt;' with no
        /// later '&gt;' is kept as text.
        /// </summary>
        private static string StripTags(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '<')
                {
                    int end = text.IndexOf('>', i);
                    if (end > i)
                    {
                        i = end;
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString().Replace("  ", " ").Trim();
        }
    }

    internal static class SeneaTipNameBridge
    {
        internal const string UiGuid = "seneaL.valheim.ui";

        private static bool _tried;
        private static bool _installed;
        private static FieldInfo _title;
        private static FieldInfo _titleColor;
        /// <summary>
        /// Three states: installed, tried without success, or never attempted.
        /// </summary>
        internal static string Status
            => _installed ? "есть" : (_tried ? "нет" : "не пробовали");

        internal static void Install()
        {
            // Returns early only after a success; an earlier attempt that was skipped or failed
            // can be repeated on a later call, and _tried records that one was made.
            if (_installed)
                return;
            _tried = true;
            try
            {
                if (!Settings.SeneaLIntegration)
                    return;
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(UiGuid))
                    return;

                var tips = HarmonyLib.AccessTools.TypeByName("SeneaLUI.Inv.Tips");
                var tip = HarmonyLib.AccessTools.TypeByName("SeneaLUI.Components.Tip");
                var forItem = tips != null ? HarmonyLib.AccessTools.Method(tips, "ForItem") : null;
                if (forItem == null || tip == null)
                    return;

                _title = HarmonyLib.AccessTools.Field(tip, "Title");
                _titleColor = HarmonyLib.AccessTools.Field(tip, "TitleColor");
                // The Title field is required for the patch; TitleColor is optional and the
                // postfix skips coloring when it is absent.
                if (_title == null)
                    return;

                Plugin.Harmony.Patch(
                    forItem,
                    postfix: new HarmonyLib.HarmonyMethod(
                        typeof(SeneaTipNameBridge).GetMethod(
                            "Postfix",
                            BindingFlags.NonPublic | BindingFlags.Static)));
                _installed = true;
                Plugin.Log.LogInfo("[SeneaL] имя предмета: уровень и цвет в тултипе Senea подключены.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[SeneaL] имя предмета: " + e.Message);
            }
        }

        /// <summary>
        /// Harmony binds __result to the returned tip object and item by parameter name.
        /// </summary>
        private static void Postfix(object __result, ItemDrop.ItemData item)
        {
            if (__result == null || item == null || _title == null)
                return;
            if (!SeidrName.Enabled)
                return;

            string title = _title.GetValue(__result) as string;
            if (title == null || title.Length == 0)
                return;

            // Any earlier level suffix is removed first, so repeated calls on the same tip do not
            // stack levels, and an item whose level is now 0 loses a stale suffix.
            string baseTitle = StripLevel(title);
            int level = SeidrName.LevelOf(item);
            if (level <= 0)
            {
                if (baseTitle != title)
                    _title.SetValue(__result, baseTitle);
                return;
            }

            _title.SetValue(__result, baseTitle + $" <b>+{level}</b>");

            object curColor = _titleColor != null ? _titleColor.GetValue(__result) : null;
            Color want;
            // The level color comes from SeidrName.ColorOf as an HTML color string; if it does not
            // parse, the title keeps its level text and no color is written.
            if (!UnityEngine.ColorUtility.TryParseHtmlString(SeidrName.ColorOf(level), out want))
                return;
            if (curColor == null && _titleColor != null)
                _titleColor.SetValue(__result, want);
        }

        /// <summary>
        /// Strips a trailing "&lt;b&gt;+digits&lt;/b&gt;" and the whitespace before it, so "Axe
        /// &lt;b&gt;+12&lt;/b&gt;" gives "Axe"; any non-digit between '+' and "&lt;/b&gt;" leaves
        /// the title unchanged, while an empty digit run is still stripped.
        /// </summary>
        private static string StripLevel(string title)
        {
            int n = title.Length;
            if (!title.EndsWith("</b>", StringComparison.Ordinal))
                return title;
            int open = title.LastIndexOf("<b>+", StringComparison.Ordinal);
            if (open < 0)
                return title;
            for (int i = open + 4; i < n - 4; i++)
            {
                if (title[i] < '0' || title[i] > '9')
                    return title;
            }
            return title.Substring(0, open).TrimEnd();
        }

        private static bool ColorsEqual(Color a, Color b)
            => Mathf.Abs(a.r - b.r) < 0.004f
               && Mathf.Abs(a.g - b.g) < 0.004f
               && Mathf.Abs(a.b - b.b) < 0.004f;
    }

    [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "Awake")]
    internal static class SeneaTipInstallPatch
    {
        /// <summary>
        /// Runs on every InventoryGui.Awake; once the install has succeeded, later calls return
        /// immediately.
        /// </summary>
        private static void Postfix()
        {
            SeneaTipNameBridge.Install();
        }
    }
}
