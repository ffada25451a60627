/*
 * Hooks item registration and loading. After ObjectDB.Awake and CopyOtherDB the mod's items are
 * registered with that database. When ItemData.Load reports prefab hash 0, the postfix substitutes
 * the stable hash of a prefab that ItemFactory resolves.
 */
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting;

/// <summary>
/// Если при загрузке предмета хэш префаба не найден (0), пробуем найти
/// префаб сами и возвращаем его хэш.
/// </summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.Load), typeof(ZPackage), typeof(ItemDrop.ItemData), typeof(Version.Item))]
internal static class ItemDataLoadRecoveryPatch
{
    private static void Postfix(ItemDrop.ItemData itemData, ref int __result)
    {
        // A nonzero hash means the game found the prefab, so it stays unchanged.
        if (__result != 0 || itemData == null) return;
        GameObject prefab = ItemFactory.ResolvePrefab(itemData);
        if (prefab != null) __result = StringExtensionMethods.GetStableHashCode(prefab.name);
    }
}

[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
internal static class ObjectDbAwakePatch
{
    private static void Postfix(ObjectDB __instance)
    {
        ItemFactory.RegisterAll(__instance);
    }
}

[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
internal static class ObjectDbCopyPatch
{
    private static void Postfix(ObjectDB __instance)
    {
        ItemFactory.RegisterAll(__instance);
    }
}
