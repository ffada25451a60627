/*
 * Turns trophy items into runic dust. Each trophy's amount is looked up by prefab name in a fixed
 * table, ignoring case. Trophies not in the table get an amount computed from the item's tier and
 * trade value. Salvage removes one trophy from the player's inventory, grants the dust, refreshes
 * enchant state for that inventory and returns a message in the chosen language.
 */
using System.Collections.Generic;

namespace SeidrEnchanting;

public static class TrophySalvage
{
    /// <summary>
    /// Dust per trophy prefab name; lookups ignore case.
    /// </summary>
    private static readonly Dictionary<string, int> Yields =
        new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["TrophyNeck"] = 4,
            ["TrophyBoar"] = 5,
            ["TrophyDeer"] = 6,
            ["TrophyGreydwarf"] = 5,
            ["TrophyGreydwarfBrute"] = 9,
            ["TrophyGreydwarfShaman"] = 8,
            ["TrophyEikthyr"] = 45,
            ["TrophyTheElder"] = 55,
            ["TrophySkeleton"] = 7,
            ["TrophyDraugr"] = 9,
            ["TrophyDraugrElite"] = 14,
            ["TrophyLeech"] = 6,
            ["TrophyBlob"] = 8,
            ["TrophySurtling"] = 10,
            ["TrophyWraith"] = 12,
            ["TrophyAbomination"] = 24,
            ["TrophySerpent"] = 20,
            ["TrophyBonemass"] = 70,
            ["TrophyWolf"] = 12,
            ["TrophyHatchling"] = 14,
            ["TrophySGolem"] = 20,
            ["TrophyFenring"] = 22,
            ["TrophyCultist"] = 18,
            ["TrophyBat"] = 10,
            ["TrophyFrostTroll"] = 24,
            ["TrophyModer"] = 85,
            ["TrophyGoblin"] = 15,
            ["TrophyGoblinBrute"] = 22,
            ["TrophyGoblinShaman"] = 18,
            ["TrophyDeathsquito"] = 16,
            ["TrophyLox"] = 28,
            ["TrophyYagluth"] = 100,
            ["TrophySeeker"] = 18,
            ["TrophySeekerBrute"] = 26,
            ["TrophyGjall"] = 24,
            ["TrophyTick"] = 14,
            ["TrophyDvergr"] = 20,
            ["TrophyHare"] = 16,
            ["TrophyMorgen"] = 30,
            ["TrophyTheQueen"] = 120,
            ["TrophyAsksvin"] = 26,
            ["TrophyVolture"] = 24,
            ["TrophyBonemawSerpent"] = 32,
            ["TrophyCharredMelee"] = 30,
            ["TrophyCharredArcher"] = 30,
            ["TrophyCharredMage"] = 32,
            ["TrophyFader"] = 160,
            ["TrophyFallenValkyrie"] = 40,
            ["TrophyBjorn"] = 35,
            ["TrophyBjornUndead"] = 45,
            ["TrophyMoose"] = 40,
        };

    public static bool IsTrophy(ItemDrop.ItemData item)
    {
        return item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
    }

    /// <summary>
    /// Returns true for every trophy, using the table first and the fallback amount otherwise; a
    /// non-trophy gives false with 0.
    /// </summary>
    public static bool TryGetYield(ItemDrop.ItemData item, out int yield)
    {
        yield = 0;
        if (!IsTrophy(item))
            return false;

        string prefab = PrefabName(item);
        if (!string.IsNullOrEmpty(prefab) && Yields.TryGetValue(prefab, out yield))
            return true;

        yield = FallbackYield(item);
        return true;
    }

    public static bool Salvage(Player player, ItemDrop.ItemData item, out int dust, out string message)
    {
        dust = 0;
        message = "";
        // A null player or item returns false with an empty message.
        if (player == null || item == null)
            return false;

        if (!TryGetYield(item, out dust))
        {
            message = T("Это не трофей.", "That is not a trophy.");
            return false;
        }

        // Removes only one unit, even from a stack.
        player.GetInventory().RemoveItem(item, 1);
        ItemFactory.GiveDust(player, dust);
        EnchantService.Refresh(player.GetInventory());
        message = T(
            "Трофей разобран: +" + dust + " рунной пыли.",
            "Trophy salvaged: +" + dust + " runic dust.");
        return true;
    }

    private static int FallbackYield(ItemDrop.ItemData item)
    {
        // Divides the item value by 20, rounds it and clamps it to 0–24, treating negative values
        // as 0; for example, value 100 adds 5.
        int value = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt((item.m_shared != null ? UnityEngine.Mathf.Max(0, item.m_shared.m_value) : 0) / 20f), 0, 24);
        if (ItemTiers.TryGet(item, out ScrollTier tier))
        {
            // Tiered trophies start from a base set by tier; for example, tier B with value 100
            // gives 13 + 5 = 18, capped at 90.
            int baseYield = tier switch
            {
                ScrollTier.D => 6,
                ScrollTier.C => 9,
                ScrollTier.B => 13,
                ScrollTier.A => 18,
                ScrollTier.S => 26,
                ScrollTier.SPlus => 36,
                _ => 4,
            };
            return UnityEngine.Mathf.Clamp(baseYield + value, 2, 90);
        }
        // Untiered trophies start from 4, so value 100 gives 9, with a cap of 40.
        return UnityEngine.Mathf.Clamp(4 + value, 2, 40);
    }

    private static string PrefabName(ItemDrop.ItemData item)
    {
        // Prefers the name ItemTiers resolves, then the drop prefab's name, and is null when
        // neither exists.
        string fromItem = ItemTiers.PrefabName(item);
        if (!string.IsNullOrEmpty(fromItem))
            return fromItem;
        return item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
    }

    /// <summary>
    /// Picks the text by the Russian setting at call time.
    /// </summary>
    private static string T(string ru, string en)
    {
        return Settings.Russian.Value ? ru : en;
    }
}
