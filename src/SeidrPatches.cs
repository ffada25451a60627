/*
 * Harmony postfix on Player.Start that gives each player a single SeidrPlayerAura component,
 * adding it only when none is present. It then passes the player to DevAutoTest.MaybeStart.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace SeidrEnchanting
{
    [HarmonyPatch(typeof(Player), "Start")]
    internal static class PlayerStartPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != null && __instance.GetComponent<SeidrPlayerAura>() == null)
                __instance.gameObject.AddComponent<SeidrPlayerAura>();
            DevAutoTest.MaybeStart(__instance);
        }
    }
}
