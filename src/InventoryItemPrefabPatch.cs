/*
 * Makes sure items entering an inventory have a drop prefab. Three AddItem overloads that take an
 * ItemData get a prefix calling EnsureDropPrefab. The overload that builds an item from a prefab
 * name copies the prefab's template custom data onto the new item when it comes back with none,
 * then ensures its drop prefab as well.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting;

[HarmonyPatch]
internal static class InventoryPrefabPatch
{
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
    [HarmonyPrefix]
    private static void BeforeAddOne(ItemDrop.ItemData item) => ItemFactory.EnsureDropPrefab(item);

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(Vector2i))]
    [HarmonyPrefix]
    private static void BeforeAddAt(ItemDrop.ItemData item) => ItemFactory.EnsureDropPrefab(item);

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool))]
    [HarmonyPrefix]
    private static void BeforeAddInternal(ItemDrop.ItemData item) => ItemFactory.EnsureDropPrefab(item);
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool))]
internal static class CraftedCustomDataPatch
{
    private static void Prefix(string name, out Dictionary<string, string> __state)
    {
        __state = null;
        ObjectDB db = ObjectDB.instance;
        GameObject prefab = db != null ? db.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData == null || drop.m_itemData.m_customData == null || drop.m_itemData.m_customData.Count == 0) return;
        // A copy is taken so the new item never shares the template's dictionary; the postfix sees
        // null when the template has no custom data.
        __state = new Dictionary<string, string>(drop.m_itemData.m_customData);
    }

    private static void Postfix(ItemDrop.ItemData __result, Dictionary<string, string> __state)
    {
        if (__result == null || __state == null) return;
        if (__result.m_customData == null) __result.m_customData = new Dictionary<string, string>();
        // Template data is copied only into an empty dictionary, so any custom data the item
        // already got is kept.
        if (__result.m_customData.Count == 0)
        {
            foreach (KeyValuePair<string, string> pair in __state) __result.m_customData[pair.Key] = pair.Value;
        }
        ItemFactory.EnsureDropPrefab(__result);
    }
}
