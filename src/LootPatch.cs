/*
 * Drops enchant scrolls and dust when a non-player character dies on the owning peer, if drops are
 * enabled and a player earned the kill. The scroll tier comes from the biome at the corpse. Bosses
 * always drop scrolls and 5 to 9 dust. Other creatures roll percentage chances from DropRules
 * using their star count and the world level. Each scroll is a separate item, while dust drops as
 * one stack.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting;

[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
internal static class LootPatch
{
    private static readonly FieldInfo LastHitField =
        AccessTools.Field(typeof(Character), "m_lastHit");
    private static readonly int AttackersHash = ZDOVars.s_attackers;

    private static void Postfix(Character __instance)
    {
        if (__instance == null || __instance is Player) return;

        ZNetView view = __instance.GetComponent<ZNetView>();
        // Only the ZDO owner runs the drop, so several peers do not each spawn loot; an object
        // without a valid view still proceeds.
        if (view != null && view.IsValid() && !view.IsOwner()) return;
        if (!Settings.DropsEnabled) return;

        // Последний удар может быть не от игрока (яд, огонь) — тогда
        // смотрим, записаны ли в ZDO атакующие
        bool credited = LastHitField?.GetValue(__instance) is HitData hit &&
                        hit.GetAttacker() is Player;
        if (!credited && view != null && view.IsValid())
        {
            ZDO zdo = view.GetZDO();
            // Any attacker count above zero in the ZDO credits the kill to players.
            credited = zdo != null && zdo.GetInt(AttackersHash) > 0;
        }
        if (!credited) return;

        ScrollTier tier = Scrolls.ForBiome(
            WorldGenerator.instance.GetBiome(
                __instance.transform.position.x,
                __instance.transform.position.z));

        if (__instance.m_boss)
        {
            // Боссы: свитки и 5–9 пыли
            DropScrolls(__instance, tier, DropRules.ScrollCount(2), DropRules.BlessedChance(2, true));
            // Range with int arguments excludes its upper bound, giving 0..4 and so 5..9 dust.
            DropDust(__instance, 5 + UnityEngine.Random.Range(0, 5));
            return;
        }

        // Creature level 1 gives 0 stars, level 2 gives 1 star, and level 3 or higher gives 2
        // stars.
        int stars = Mathf.Clamp(__instance.GetLevel() - 1, 0, 2);
        int worldLevel = Mathf.Max(0, Game.m_worldLevel);

        // The 0..100 roll is compared with the chance as a percentage; for example, a chance of
        // 12.5 passes about one roll in eight.
        if (UnityEngine.Random.Range(0f, 100f) < DropRules.ScrollDropChance(stars, worldLevel))
        {
            DropScrolls(__instance, tier,
                DropRules.ScrollCount(stars),
                DropRules.BlessedChance(stars, false));
        }

        if (UnityEngine.Random.Range(0f, 100f) < DropRules.DustDropChance(stars, tier))
        {
            // This is 1 + stars + 0..2, so 0 stars drop 1–3 dust and 2 stars drop 3–5.
            DropDust(__instance, 1 + stars + UnityEngine.Random.Range(0, 3));
        }
    }

    private static void DropScrolls(Character character, ScrollTier tier, int count, float blessedChance)
    {
        for (int i = 0; i < count; i++)
        {
            // Each scroll rolls its own blessed chance.
            bool blessed = UnityEngine.Random.Range(0f, 100f) < blessedChance;
            DropScroll(character, new ScrollInfo(tier, blessed), 1);
        }
    }

    private static void DropScroll(Character character, ScrollInfo info, int count)
    {
        for (int i = 0; i < count; i++)
        {
            // Отдельный предмет на каждый свиток
            ItemDrop.ItemData itemData = ItemFactory.MakeScroll(info);
            if (itemData == null) continue;
            DropItem(character, itemData, 1);
        }
    }

    private static void DropDust(Character character, int amount)
    {
        ItemDrop.ItemData itemData = ItemFactory.MakeDust();
        if (itemData == null) return;

        // Dust is one item whose stack holds the whole amount.
        itemData.m_stack = amount;
        DropItem(character, itemData, amount);
    }

    private static void DropItem(Character character, ItemDrop.ItemData data, int amount)
    {
        if (data == null) return;
        // The item spawns 0.6 units above the character's origin.
        Vector3 position = character.transform.position + Vector3.up * 0.6f;
        ItemDrop.DropItem(data, amount, position, Quaternion.identity);
    }
}
