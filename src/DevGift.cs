/*
 * Waits until the local player, its inventory and the item and scene databases are available, then
 * adds a set of level-20, quality-3 affixed items and 500 dust to that player's inventory and
 * shows a message. Run is the coroutine entry, and GiveAll does the work and can also be called
 * directly. Each item is built by Create, reset by Prepare, given either explicit or automatically
 * rolled affixes, and saved before it is added.
 */
using System.Collections;
using UnityEngine;

namespace SeidrEnchanting;

internal static class DevGift
{
    private static readonly string[] SlashAffixes = { "duelist_focus", "widowmaker", "ember_blade", "vampiric_edge" };
    private static readonly string[] MissileAffixes = { "precise_draw", "long_shot", "falcon_eye" };

    public static IEnumerator Run(Player player)
    {
        // The wait is capped at 120 real seconds. If the conditions never hold, the loop just ends
        // and GiveAll is still called, so its own null checks are the last guard.
        float deadline = Time.realtimeSinceStartup + 120f;
        while (Time.realtimeSinceStartup < deadline)
        {
            if (player == null) yield break;
            if (player == Player.m_localPlayer &&
                player.GetInventory() != null &&
                ObjectDB.instance != null &&
                ZNetScene.instance != null) break;
            yield return new WaitForSecondsRealtime(0.25f);
        }

        yield return new WaitForSecondsRealtime(3f);
        GiveAll(player);
    }

    public static void GiveAll(Player player)
    {
        if (player == null || player.GetInventory() == null) return;

        GiveFixed(player, "SwordBlackmetal", SlashAffixes);
        GiveFixed(player, "BowDraugrFang", MissileAffixes);
        GiveRandom(player, "ArmorPaddedCuirass");
        GiveRandom(player, "ShieldBlackmetal");
        GiveRandom(player, "CapeLox");
        ItemFactory.GiveDust(player, 500);

        Plugin.Log.LogInfo("[Gift] выдан набор: меч +20 (режущая синергия), лук +20 (стрелковая), броня, щит, плащ");
        if (MessageHud.instance != null)
            MessageHud.instance.ShowMessage(
                MessageHud.MessageType.Center,
                Settings.Russian.Value ? "Подарок Сейда: предметы с аффиксами в сумке" : "Seidr gift: affixed items in your inventory",
                0, null, false, true);
    }

    private static void GiveFixed(Player player, string prefabName, string[] affixIds)
    {
        var item = Create(prefabName, out var data);
        if (item == null) return;
        Prepare(data, 20);
        int tier = Affixes.TierForLevel(20);
        // Affix i from the list goes into slot i. Ids beyond the slot count are dropped, and an id
        // with no definition leaves its slot empty.
        for (int i = 0; i < affixIds.Length && i < data.Slots.Length; i++)
        {
            var def = Affixes.Def(affixIds[i]);
            if (def == null) continue;
            // Each fixed affix is given the top value of its tier's roll range, so the gifted
            // sword and bow carry maximum values.
            Affixes.RollRange(def, tier, out float min, out float max);
            data.Slots[i] = new Affix(def.Id, tier, max);
        }
        data.Save(item);
        player.GetInventory().AddItem(item);
        Plugin.Log.LogInfo($"[Gift] {prefabName} +20: {Affixes.Serialize(data.Slots)}");
    }

    private static void GiveRandom(Player player, string prefabName)
    {
        var item = Create(prefabName, out var data);
        if (item == null) return;
        Prepare(data, 20);
        // AddAffixIfNeeded is called until it returns false, letting it fill whatever slots it
        // adds at this level.
        while (data.AddAffixIfNeeded(item)) { }
        data.Save(item);
        player.GetInventory().AddItem(item);
        Plugin.Log.LogInfo($"[Gift] {prefabName} +20: {Affixes.Serialize(data.Slots)}");
    }

    private static void Prepare(SeidrData data, int level)
    {
        data.Level = level;
        // Clears the fail counter and import flag and empties every slot and lock, so affixes are
        // written onto a known blank state.
        data.FailStreak = 0;
        data.Imported = false;
        for (int i = 0; i < data.Slots.Length; i++)
        {
            data.Slots[i] = null;
            data.Locks[i] = false;
        }
    }

    private static ItemDrop.ItemData? Create(string prefabName, out SeidrData? data)
    {
        data = null;
        var prefab = ObjectDB.instance?.GetItemPrefab(prefabName);
        if (prefab == null)
        {
            Plugin.Log.LogWarning($"[Gift] не найден префаб {prefabName}");
            return null;
        }
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_quality = 3;
        item.m_durability = item.m_shared.m_maxDurability;
        item.m_stack = 1;
        data = SeidrData.Load(item);
        return item;
    }
}
