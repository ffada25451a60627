using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeidrEnchanting
{
    /// <summary>
    /// Trophies are tiny but loaded with boss lore — they make a sensible scroll material,
    /// but only if their yield isn't a flat 30. Instead we map each trophy prefab name to a
    /// dust count proportional to the creature's danger, and fall back to vendor-value
    /// heuristics for any modded trophies we don't recognize.
    /// </summary>
    public static class TrophySalvage
    {
        /// <summary>Prefab-name → guaranteed dust grant when this trophy is consumed.</summary>
        private static readonly Dictionary<string, int> Yields = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["TrophyNeck"]            = 4,
            ["TrophyBoar"]            = 5,
            ["TrophyDeer"]            = 6,
            ["TrophyGreydwarf"]       = 5,
            ["TrophyGreydwarfBrute"]  = 9,
            ["TrophyGreydwarfShaman"] = 8,
            ["TrophyEikthyr"]         = 45,          // Eikthyr — bosskiller trophy
            ["TrophyTheElder"]        = 55,
            ["TrophySkeleton"]        = 7,
            ["TrophyDraugr"]          = 9,
            ["TrophyDraugrElite"]     = 14,
            ["TrophyLeech"]           = 6,
            ["TrophyBlob"]            = 8,
            ["TrophySurtling"]        = 10,
            ["TrophyWraith"]          = 12,
            ["TrophyAbomination"]     = 24,
            ["TrophySerpent"]         = 20,
            ["TrophyBonemass"]        = 70,
            ["TrophyWolf"]            = 12,
            ["TrophyHatchling"]       = 14,
            ["TrophySGolem"]          = 20,
            ["TrophyFenring"]         = 22,
            ["TrophyCultist"]         = 18,
            ["TrophyBat"]             = 10,
            ["TrophyFrostTroll"]      = 24,
            ["TrophyModer"]           = 85,
            ["TrophyGoblin"]          = 15,
            ["TrophyGoblinBrute"]     = 22,
            ["TrophyGoblinShaman"]    = 18,
            ["TrophyDeathsquito"]     = 16,
            ["TrophyLox"]             = 28,
            ["TrophyYagluth"]         = 100,
            ["TrophySeeker"]          = 18,
            ["TrophySeekerBrute"]     = 26,
            ["TrophyGjall"]           = 24,
            ["TrophyTick"]            = 14,
            ["TrophyDvergr"]          = 20,
            ["TrophyHare"]            = 16,
            ["TrophyMorgen"]          = 30,
            ["TrophyTheQueen"]        = 120,
            ["TrophyAsksvin"]         = 26,
            ["TrophyVolture"]         = 24,
            ["TrophyBonemawSerpent"]  = 32,
            ["TrophyCharredMelee"]    = 30,
            ["TrophyCharredArcher"]   = 30,
            ["TrophyCharredMage"]     = 32,
            ["TrophyFader"]           = 160,         // Ashlands final boss
            ["TrophyFallenValkyrie"]  = 40,
            ["TrophyBjorn"]           = 35,
            ["TrophyBjornUndead"]     = 45,
            ["TrophyMoose"]           = 40
        };

        /// <summary>
        /// A trophy is decided only by item type, not by name.
        /// </summary>
        public static bool IsTrophy(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
        }

        /// <summary>
        /// Returns the dust yield for the given trophy. Prefab name first (so we can fine-tune),
        /// then a generic fallback that scales with vendor value and item tier.
        /// </summary>
        public static bool TryGetYield(ItemDrop.ItemData item, out int yield)
        {
            yield = 0;
            // Every trophy yields something, known or not, so this is the only way to return
            // false.
            if (!IsTrophy(item)) return false;

            string prefab = PrefabName(item);
            // Lookup ignores case because the table uses OrdinalIgnoreCase.
            if (!string.IsNullOrEmpty(prefab) && Yields.TryGetValue(prefab, out yield))
                return true;

            // Fallback heuristic so modded creatures with their own trophies still grant something.
            yield = FallbackYield(item);
            return true;
        }

        public static bool Salvage(Player player, ItemDrop.ItemData item, out int dust, out string message)
        {
            dust = 0;
            message = "";
            if (player == null || item == null) return false;

            if (!TryGetYield(item, out dust))
            {
                message = T("Это не трофей.", "That is not a trophy.");
                return false;
            }

            // Removes one unit from the stack and grants the yield of a single trophy.
            player.GetInventory().RemoveItem(item, 1);
            ItemFactory.GiveDust(player, dust);
            // Runs after both inventory changes, so the refresh sees the removal and the dust.
            EnchantService.Refresh(player.GetInventory());
            message = T($"Трофей разобран: +{dust} рунной пыли.",
                        $"Trophy salvaged: +{dust} runic dust.");
            return true;
        }

        /// <summary>
        /// Modded trophies we don't recognize get a yield roughly proportional to their
        /// vendor value, with a floor and ceiling so a weak creature still gives a usable
        /// amount instead of nothing.
        /// </summary>
        private static int FallbackYield(ItemDrop.ItemData item)
        {
            // Use vendor value as a weak difficulty signal.
            int vendorValue = item.m_shared != null ? Mathf.Max(0, item.m_shared.m_value) : 0;
            // Vendor value over 20, rounded and capped at 24. A value of 150 gives 7.5, which
            // Mathf.RoundToInt rounds to 8.
            int baseYield = Mathf.Clamp(Mathf.RoundToInt(vendorValue / 20f), 0, 24);

            // The item's scroll tier bumps yield too.
            if (ItemTiers.TryGet(item, out var tier))
            {
                int tierBonus;
                switch (tier)
                {
                    case ScrollTier.D:     tierBonus = 6;  break;
                    case ScrollTier.C:     tierBonus = 9;  break;
                    case ScrollTier.B:     tierBonus = 13; break;
                    case ScrollTier.A:     tierBonus = 18; break;
                    case ScrollTier.S:     tierBonus = 26; break;
                    case ScrollTier.SPlus: tierBonus = 36; break;
                    default:               tierBonus = 4;  break;
                }
                // Tier B with value 100 gives 13 + 5 = 18.
                return Mathf.Clamp(tierBonus + baseYield, 2, 90);
            }
            // Without a tier the result spans 4..28; a value of 0 gives 4.
            return Mathf.Clamp(4 + baseYield, 2, 40);
        }

        /// <summary>
        /// The ItemTiers name is preferred, then the drop prefab. Null sends the lookup straight to
        /// the fallback.
        /// </summary>
        private static string PrefabName(ItemDrop.ItemData item)
        {
            string name = ItemTiers.PrefabName(item);
            if (!string.IsNullOrEmpty(name)) return name;
            if (item.m_dropPrefab != null) return item.m_dropPrefab.name;
            return null;
        }

        /// <summary>
        /// Chooses the language per call, so a settings change applies to the next message.
        /// </summary>
        private static string T(string ru, string en) { return Settings.Russian.Value ? ru : en; }
    }
}
