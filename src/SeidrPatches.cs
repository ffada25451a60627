using HarmonyLib;
using System;
using UnityEngine;

namespace SeidrEnchanting
{
    /// <summary>
    /// Runs after ItemDrop.Start, so the item data is in place before it is checked for an aura.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), "Start")]
    internal static class ItemDropStartPatch
    {
        private static void Postfix(ItemDrop __instance)
        {
            if (__instance == null || __instance.m_itemData == null) return;
            // For drops whose object name starts with "Seidr", Save is invoked through reflection,
            // and a null lookup is tolerated.
            if (__instance.name.StartsWith("Seidr", StringComparison.Ordinal))
            {
                var save = AccessTools.Method(typeof(ItemDrop), "Save");
                save?.Invoke(__instance, null);
            }
            // The component check keeps the aura from being added twice to the same drop.
            if (__instance.GetComponent<SeidrAura>() != null) return;
            if (SeidrData.Load(__instance.m_itemData).Level > 0)
                __instance.gameObject.AddComponent<SeidrAura>();
        }
    }

    [HarmonyPatch(typeof(Player), "Start")]
    internal static class PlayerStartPatch
    {
        private static void Postfix(Player __instance)
        {
            // Adds the player aura once per player object.
            if (__instance != null && __instance.GetComponent<SeidrPlayerAura>() == null)
                __instance.gameObject.AddComponent<SeidrPlayerAura>();
            DevAutoTest.MaybeStart(__instance);
        }
    }
}
