using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting;

[HarmonyPatch(typeof(Character), "GetBodyArmor")]
internal static class AffixArmorBreakPatch
{
    /// <summary>
    /// Postfix rescales the game's computed armor.
    /// </summary>
    private static void Postfix(Character __instance, ref float __result)
    {
        if (!AffixRuntime.TryArmorBreak(__instance, out float percent))
            return;
        // Affix "percent" is 0..100. Break flat-armor by up to 80% at the cap.
        __result *= 1f - (Mathf.Clamp01(percent / 100f) * 0.80f);
    }
}
