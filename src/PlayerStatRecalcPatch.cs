/*
 * Harmony prefixes raise the requested max health, stamina and eitr by a player's summed equipped
 * bonuses before the game's setters run, so each setter stores the boosted value.
 */
using HarmonyLib;

namespace SeidrEnchanting;

[HarmonyPatch(typeof(Character), "SetMaxHealth")]
internal static class MaxHealthPatch
{
    private static void Prefix(Character __instance, ref float health)
    {
        // SetMaxHealth belongs to Character, so non-player characters keep their requested value
        // unchanged.
        if (__instance is not Player player)
            return;
        health += StatCalc.SumEquipped(player).Health;
    }
}

[HarmonyPatch(typeof(Player), "SetMaxStamina")]
internal static class MaxStaminaPatch
{
    private static void Prefix(Player __instance, ref float stamina)
    {
        stamina += StatCalc.SumEquipped(__instance).Stamina;
    }
}

[HarmonyPatch(typeof(Player), "SetMaxEitr")]
internal static class MaxEitrPatch
{
    private static void Prefix(Player __instance, ref float eitr)
    {
        eitr += StatCalc.SumEquipped(__instance).Eitr;
    }
}
