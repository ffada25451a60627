using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting
{
    /// <summary>
    /// Renders Seidr "+N" into item name strings, colored by Seidr tier,
    /// e.g. "Шлем Бронзовый Дроттенра +3".
    /// </summary>
    internal static class SeidrName
    {
        /// <summary>
        /// An unbound setting counts as enabled.
        /// </summary>
        internal static bool Enabled => Settings.ShowLevelInName == null || Settings.ShowLevelInName.Value;

        internal static int LevelOf(ItemDrop.ItemData item)
        {
            if (item == null) return 0;
            // Import is off here, so rendering a name never triggers an import.
            var d = SeidrData.Load(item, allowImport: false);
            return d == null ? 0 : d.Level;
        }

        private static readonly string[] TierColors =
        {
            "#A8B2BD", // I
            "#6FCF8B", // II
            "#7FA8E8", // III
            "#B07CFF", // IV
            "#FFC24A"  // V
        };

        /// <summary>Rich-text appended to a base item name for an enchanted item.</summary>
        internal static string Apply(string name, ItemDrop.ItemData item)
        {
            if (!Enabled || string.IsNullOrEmpty(name)) return name;
            int lvl = LevelOf(item);
            if (lvl <= 0) return name;
            // The whole name is wrapped in the tier color. Level 3 gives "<color=…>name
            // <b>+3</b></color>".
            return string.Format("<color={0}>{1} <b>+{2}</b></color>", ColorOf(lvl), name, lvl);
        }

        /// <summary>Short rich-text suffix for caption strings that embed their own name copy.</summary>
        internal static string Suffix(ItemDrop.ItemData item)
        {
            if (!Enabled) return "";
            int lvl = LevelOf(item);
            return lvl <= 0 ? "" : string.Format(" <color={0}>+{1}</color>", ColorOf(lvl), lvl);
        }

        /// <summary>Compact plain "+N", or "" for unenchanted.</summary>
        internal static string Badge(ItemDrop.ItemData item)
        {
            if (!Enabled) return "";
            int lvl = LevelOf(item);
            return lvl <= 0 ? "" : "+" + lvl;
        }

        internal static string ColorOf(int level)
        {
            // Levels at or below 0 color as level 1. Tiers above five reuse the last color.
            int tier = Affixes.TierForLevel(Mathf.Max(1, level));
            return TierColors[Mathf.Clamp(tier - 1, 0, TierColors.Length - 1)];
        }
    }
}
