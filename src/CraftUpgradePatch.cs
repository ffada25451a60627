/*
 * Carries seidr.* custom-data entries across a workbench upgrade in DoCrafting. The prefix records
 * the upgrade item, its prefab and shared names, its grid cell, its seidr.* entries and the set of
 * inventory items before crafting, and passes them to the postfix through Harmony's __state. The
 * postfix stops if the original object is still in the inventory. Otherwise it picks a new item of
 * the same kind, copies the entries onto it, invalidates its SeidrData and refreshes enchant
 * effects for the inventory.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting;

/// <summary>
/// При улучшении на верстаке игра удаляет исходный предмет и создаёт новый.
/// SEI-зачарование лежит в m_customData под seidr.*, поэтому до крафта
/// запоминаем его вместе со снимком инвентаря, а после крафта переносим на
/// появившийся предмет, но только если оригинал действительно исчез.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
internal static class CraftUpgradePatch
{
    private const string KeyPrefix = "seidr.";
    /// <summary>
    /// The field is found by reflection; if the lookup yields null, GetUpgradeItem returns null and
    /// the patch does nothing.
    /// </summary>
    private static readonly FieldInfo UpgradeItemField =
        AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");

    // Предмет, выбранный на улучшение
    private static ItemDrop.ItemData GetUpgradeItem(InventoryGui gui)
    {
        if (UpgradeItemField == null || gui == null) return null;
        if (UpgradeItemField.GetValue(gui) is ItemDrop.ItemData item) return item;
        return null;
    }

    private static void Prefix(InventoryGui __instance, Player player, out Snapshot __state)
    {
        __state = null;
        if (__instance == null || player == null) return;

        ItemDrop.ItemData original = GetUpgradeItem(__instance);
        if (original == null) return;
        // An item with no custom data cannot carry an enchantment, so no snapshot is made and the
        // postfix exits on the null state.
        if (original.m_customData == null || original.m_customData.Count == 0) return;

        Dictionary<string, string> seidr = Extract(original);
        if (seidr.Count == 0) return;

        Inventory inv = player.GetInventory();
        if (inv == null) return;
        // Reference set of the items present before crafting; any item missing from it afterwards
        // counts as newly created.
        HashSet<ItemDrop.ItemData> before = new HashSet<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in inv.GetAllItems())
        {
            before.Add(item);
        }
        __state = new Snapshot
        {
            Old = original,
            PrefabName = original.m_dropPrefab != null ? original.m_dropPrefab.name : null,
            SharedName = original.m_shared != null ? original.m_shared.m_name : null,
            Grid = original.m_gridPos,
            Seidr = seidr,
            Before = before
        };
    }

    private static void Postfix(Player player, Snapshot __state)
    {
        if (__state == null || player == null) return;
        Inventory inv = player.GetInventory();
        if (inv == null) return;

        foreach (ItemDrop.ItemData item in inv.GetAllItems())
        {
            // This is reference equality: if the same ItemData object survived, the craft did not
            // replace it.
            if (item == __state.Old) return; // крафт не состоялся — оригинал жив
        }

        ItemDrop.ItemData fresh = FindCreated(inv, __state);
        if (fresh == null)
        {
            Plugin.Log.LogDebug(
                $"[Seidr] Улучшение: предмет '{__state.SharedName}' не создан заново, переносить зачарование некуда.");
            return;
        }

        Apply(__state.Seidr, fresh);
        // Invalidation runs before Load so that the logged level is read after the entries were
        // copied.
        SeidrData.Invalidate(fresh);
        EnchantService.Refresh(inv);
        int level = SeidrData.Load(fresh, false).Level;
        Plugin.Log.LogInfo(
            $"[Seidr] Улучшение: зачарование перенесено на {fresh.m_shared.m_name} +{level} " +
            $"(качество {fresh.m_quality}).");
    }

    internal static void Apply(Dictionary<string, string> seidr, ItemDrop.ItemData target)
    {
        if (seidr == null || target == null) return;
        if (target.m_customData == null) target.m_customData = new Dictionary<string, string>();
        foreach (KeyValuePair<string, string> pair in seidr)
        {
            // Keys already on the target are overwritten; its other keys are left as they are.
            target.m_customData[pair.Key] = pair.Value;
        }
    }

    internal static Dictionary<string, string> Extract(ItemDrop.ItemData item)
    {
        Dictionary<string, string> result = new Dictionary<string, string>();
        if (item == null || item.m_customData == null) return result;
        foreach (KeyValuePair<string, string> pair in item.m_customData)
        {
            // The comparison is ordinal, so only keys beginning exactly with seidr. are taken.
            if (pair.Key.StartsWith(KeyPrefix, StringComparison.Ordinal)) result[pair.Key] = pair.Value;
        }
        return result;
    }

    // Ищет вероятного «наследника»: предмет не был в снимке инвентаря,
    // совпадает по имени и стоит в той же ячейке. Если ячейка не сошлась —
    // берём первый такой предмет.
    private static ItemDrop.ItemData FindCreated(Inventory inventory, Snapshot state)
    {
        ItemDrop.ItemData byName = null;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            // Items from the snapshot are skipped; if no new matching item exists, null is
            // returned and the postfix only logs.
            if (state.Before.Contains(item)) continue;
            if (!Matches(item, state)) continue;
            if (item.m_gridPos.x == state.Grid.x && item.m_gridPos.y == state.Grid.y) return item;
            if (byName == null) byName = item;
        }
        return byName;
    }

    private static bool Matches(ItemDrop.ItemData item, Snapshot state)
    {
        if (item == null) return false;
        // The prefab name decides when both sides have one; otherwise the localization-key shared
        // name is compared.
        if (state.PrefabName != null && item.m_dropPrefab != null)
        {
            return item.m_dropPrefab.name == state.PrefabName;
        }
        return item.m_shared != null && item.m_shared.m_name == state.SharedName;
    }

    private sealed class Snapshot
    {
        public ItemDrop.ItemData Old;
        public string PrefabName;
        public string SharedName;
        public Vector2i Grid;
        public Dictionary<string, string> Seidr;
        public HashSet<ItemDrop.ItemData> Before;
    }
}
