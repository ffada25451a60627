/*
 * Sums affix bonuses from worn items and temporary buffs, and feeds them into the game's item and
 * player stat getters through Harmony postfixes. The item patches (damage, armor, durability,
 * block) scale each item by its own SeidrData bonuses. The player patches call
 * StatCalc.SumEquipped on every call and adjust comfort, stamina costs, eitr regeneration and
 * movement; stealth goes through AffixRuntime instead.
 */
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting
{
    /// <summary>Суммарный бонус аффиксов всех надетых предметов.</summary>
    internal static class StatCalc
    {
        /// <summary>
        /// Each equipped item's affix bonuses are added in turn, then temporary buffs; a null
        /// player gives an empty Bonuses.
        /// </summary>
        public static Bonuses SumEquipped(Player player)
        {
            Bonuses total = new Bonuses();
            if (player == null)
                return total;

            foreach (var item in player.GetInventory().GetEquippedItems())
            {
                var data = SeidrData.Load(item, false);
                total.Add(data.GetAffixBonuses());
            }

            AffixRuntime.AddTemporary(player, ref total);
            return total;
        }

        /// <summary>Только временные баффы, без бонусов надетых предметов.</summary>
        public static Bonuses SumTemporary(Player player)
        {
            Bonuses total = new Bonuses();
            if (player == null)
                return total;
            AffixRuntime.AddTemporary(player, ref total);
            return total;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new[] { typeof(int), typeof(float) })]
    internal static class DamagePatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
        {
            var data = SeidrData.Load(__instance, false);
            if (!data.HasAny)
                return;

            Bonuses b = data.GetBonuses();

            // DamagePct 20 gives a factor of 1.2, so 100 slash becomes 120.
            float mult = 1f + b.DamagePct / 100f;

            __result.m_damage *= mult;
            __result.m_blunt *= mult;
            __result.m_slash *= mult;
            __result.m_pierce *= mult;
            __result.m_chop *= mult;
            __result.m_pickaxe *= mult;
            __result.m_spirit *= mult;

            // Elemental bonuses are added as flat values after scaling. Spirit is scaled above and
            // then also gets the flat bonus.
            __result.m_fire += b.Fire;
            __result.m_frost += b.Frost;
            __result.m_lightning += b.Lightning;
            __result.m_poison += b.Poison;
            __result.m_spirit += b.Spirit;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetArmor", new[] { typeof(int), typeof(float) })]
    internal static class ArmorPatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            var data = SeidrData.Load(__instance, false);
            if (!data.HasAny)
                return;

            // ArmorPct 15 turns 40 armor into 46.
            __result *= (1f + data.GetBonuses().ArmorPct / 100f);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetMaxDurability", new[] { typeof(int) })]
    internal static class DurabilityPatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            var data = SeidrData.Load(__instance, false);
            if (!data.HasAny)
                return;

            __result *= (1f + data.GetBonuses().DurabilityPct / 100f);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBlockPower", new[] { typeof(int), typeof(float) })]
    internal static class BlockPatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            var data = SeidrData.Load(__instance, false);
            if (!data.HasAny)
                return;

            Bonuses b = data.GetBonuses();
            // Block and parry bonuses add up before scaling: 10 + 5 turns 50 block power into
            // 57.5.
            __result *= (1f + (b.BlockPct + b.ParryBonusPct) / 100f);
        }
    }

    [HarmonyPatch(typeof(Player), "GetStealthFactor")]
    internal static class StealthPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // Stealth is changed only while the player crouches; AffixRuntime gets the original
            // factor and returns the new one.
            if (__instance == null || !AffixRuntime.IsCrouching(__instance))
                return;
            __result = AffixRuntime.ApplyStealth(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(Player), "GetComfortLevel")]
    internal static class ComfortPatch
    {
        private static void Postfix(Player __instance, ref int __result)
        {
            Bonuses b = StatCalc.SumEquipped(__instance);
            // Every 10% of rested bonus gives one comfort level. Mathf.RoundToInt rounds halves to
            // even, so 25% adds 2 and 35% adds 4.
            __result += Mathf.RoundToInt(b.RestedBonusPct / 10f);
        }
    }

    internal static class StaminaModifierPatches
    {
        internal static float Reduce(Player player, float percent)
        {
            // Converts a percent into a modifier reduction capped at 0.9: 30 gives 0.3, 150 gives
            // 0.9, and negatives give 0.
            return Mathf.Clamp(percent / 100f, 0f, 0.9f);
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentDodgeStaminaModifier")]
    internal static class DodgeStaminaPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            __result -= StaminaModifierPatches.Reduce(__instance, StatCalc.SumEquipped(__instance).DodgeStaminaPct);
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentBlockStaminaModifier")]
    internal static class BlockStaminaPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            __result -= StaminaModifierPatches.Reduce(__instance, StatCalc.SumEquipped(__instance).BlockStaminaPct);
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentJumpStaminaModifier")]
    internal static class JumpStaminaPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // Jump stamina uses a quarter of StaminaRegenPct: 20% regeneration lowers the modifier
            // by 0.05.
            __result -= StaminaModifierPatches.Reduce(__instance, StatCalc.SumEquipped(__instance).StaminaRegenPct * 0.25f);
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentSwimStaminaModifier")]
    internal static class SwimStaminaPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // Swim stamina uses 30% of SwimSpeedPct, and run stamina below uses 20% of
            // StaminaRegenPct.
            __result -= StaminaModifierPatches.Reduce(__instance, StatCalc.SumEquipped(__instance).SwimSpeedPct * 0.3f);
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentRunStaminaModifier")]
    internal static class RunStaminaPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            __result -= StaminaModifierPatches.Reduce(__instance, StatCalc.SumEquipped(__instance).StaminaRegenPct * 0.2f);
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentEitrRegenModifier")]
    internal static class EitrRegenPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            // Eitr regeneration and movement below add the percent divided by 100 without a cap:
            // 10% adds 0.1.
            __result += StatCalc.SumEquipped(__instance).EitrRegenPct / 100f;
        }
    }

    [HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")]
    internal static class MovementPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            __result += StatCalc.SumEquipped(__instance).MoveSpeedPct / 100f;
        }
    }
}
