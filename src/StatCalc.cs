/*
 * Turns enchant affix bonuses into changes to the game's stats. Per-item patches scale a single
 * item's damage, armor, durability and block by that item's own bonuses. Player-level patches call
 * SumEquipped on every query, which adds up all equipped items plus temporary runtime effects.
 * They then adjust stealth, comfort, stamina costs, eitr regen, movement and carry weight. Nothing
 * is cached, so each value reflects the current equipment at the moment the game asks.
 */
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting;

/// <summary>Суммирует бонусы всей надетой экипировки.</summary>
internal static class StatCalc
{
    /// <summary>
    /// A null player yields an all-zero Bonuses. Otherwise each equipped item's affix bonuses are
    /// added, then temporary effects are added on top.
    /// </summary>
    public static Bonuses SumEquipped(Player player)
    {
        Bonuses total = default;
        if (player == null)
        {
            return total;
        }

        foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems())
        {
            SeidrData data = SeidrData.Load(item, false);
            total.Add(data.GetAffixBonuses());
        }

        AffixRuntime.AddTemporary(player, ref total);
        return total;
    }

    /// <summary>
    /// Same as SumEquipped but without equipment, giving only the temporary effects.
    /// </summary>
    public static Bonuses SumTemporary(Player player)
    {
        Bonuses total = default;
        if (player == null)
        {
            return total;
        }

        AffixRuntime.AddTemporary(player, ref total);
        return total;
    }
}

/// <summary>Урон: проценты + плоский бонус по типам.</summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), [typeof(int), typeof(float)])]
internal static class DamagePatch
{
    private static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
    {
        // Each patched item uses only its own data, so an item's bonus never leaks onto another
        // item's numbers.
        SeidrData data = SeidrData.Load(__instance, false);
        if (!data.HasAny)
        {
            return;
        }

        Bonuses bonus = data.GetBonuses();
        float mult = 1f + bonus.DamagePct / 100f;

        // Percentages scale the base and physical types; spirit is scaled here and then gets a
        // flat add below.
        __result.m_damage *= mult;
        __result.m_blunt *= mult;
        __result.m_slash *= mult;
        __result.m_pierce *= mult;
        __result.m_chop *= mult;
        __result.m_pickaxe *= mult;
        __result.m_spirit *= mult;

        // Стихии — плоско (m_fire, m_frost и т.п.).
        __result.m_fire += bonus.Fire;
        __result.m_frost += bonus.Frost;
        __result.m_lightning += bonus.Lightning;
        __result.m_poison += bonus.Poison;
        // Order matters for spirit: the flat bonus is added after scaling, so it is not
        // multiplied. Example: 10 spirit, DamagePct 20 and Spirit 5 give 10 × 1.2 + 5 = 17.
        __result.m_spirit += bonus.Spirit;
    }
}

/// <summary>Броня.</summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetArmor), [typeof(int), typeof(float)])]
internal static class ArmorPatch
{
    private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
    {
        SeidrData data = SeidrData.Load(__instance, false);
        if (!data.HasAny)
        {
            return;
        }

        // Example: 100 armor with ArmorPct 15 becomes 115.
        __result *= 1f + data.GetBonuses().ArmorPct / 100f;
    }
}

/// <summary>Долговечность (максимум прочности).</summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetMaxDurability), [typeof(int)])]
internal static class DurabilityPatch
{
    private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
    {
        SeidrData data = SeidrData.Load(__instance, false);
        if (!data.HasAny)
        {
            return;
        }

        __result *= 1f + data.GetBonuses().DurabilityPct / 100f;
    }
}

/// <summary>Сила блока и бонус парирования.</summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBlockPower), [typeof(int), typeof(float)])]
internal static class BlockPatch
{
    private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
    {
        SeidrData data = SeidrData.Load(__instance, false);
        if (!data.HasAny)
        {
            return;
        }

        Bonuses bonus = data.GetBonuses();
        // The block and parry percentages add together before scaling. Example: 10 and 5 give a
        // factor of 1.15.
        __result *= 1f + (bonus.BlockPct + bonus.ParryBonusPct) / 100f;
    }
}

/// <summary>Скрытность.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.GetStealthFactor))]
internal static class StealthPatch
{
    private static void Postfix(Player __instance, ref float __result)
    {
        // The stealth change applies only while crouching; otherwise the game's value is kept.
        if (__instance == null || !AffixRuntime.IsCrouching(__instance))
        {
            return;
        }

        __result = AffixRuntime.ApplyStealth(__instance, __result);
    }
}

/// <summary>Уровень комфорта от бонуса отдыха.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.GetComfortLevel))]
internal static class ComfortPatch
{
    private static void Postfix(Player __instance, ref int __result)
    {
        Bonuses total = StatCalc.SumEquipped(__instance);
        // Every 10 percent of rested bonus is worth one comfort level. Mathf.RoundToInt rounds
        // halves to even, so 25% gives 2 and 35% gives 4.
        int comfort = Mathf.RoundToInt(total.RestedBonusPct / 10f);
        __result += comfort;
    }
}

/// <summary>
/// Стоимости действий — прямые вычитания из GetEquipment*Modifier.
/// </summary>
internal static class StaminaModifierPatches
{
    /// <summary>Процент аффикса → вычитаемая доля: 35% → 0,35, зажато 0,90.</summary>
    internal static float Reduce(Player player, float percent)
    {
        // The player argument is discarded; only the percent affects the result.
        _ = player;
        // Negative percents clamp to 0 and anything above 90 clamps to 0.9. Example: 120% yields
        // 0.9, so a modifier can never be cut by more than 0.9 here.
        return Mathf.Clamp(percent / 100f, 0f, 0.9f);
    }
}

/// <summary>Стоимость уворота.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentDodgeStaminaModifier))]
internal static class DodgeStaminaPatch
{
    private static void Postfix(Player __instance, ref float __result)
    {
        Bonuses total = StatCalc.SumEquipped(__instance);
        __result -= StaminaModifierPatches.Reduce(__instance, total.DodgeStaminaPct);
    }
}

/// <summary>Стоимость блока.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentBlockStaminaModifier))]
internal static class BlockStaminaPatch
{
    private static void Postfix(Player __instance, ref float __result)
    {
        Bonuses total = StatCalc.SumEquipped(__instance);
        __result -= StaminaModifierPatches.Reduce(__instance, total.BlockStaminaPct);
    }
}

/// <summary>Стоимость прыжка.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentJumpStaminaModifier))]
internal static class JumpStaminaPatch
{
    private static void Postfix(Player __instance, ref float __result)
    {
        Bonuses total = StatCalc.SumEquipped(__instance);
        // Jump cost reuses stamina regen at a quarter weight. Example: 40% regen gives Reduce(10),
        // which is 0.1.
        if (total.StaminaRegenPct > 0f)
        {
            __result -= StaminaModifierPatches.Reduce(__instance, total.StaminaRegenPct * 0.25f);
        }
    }
}

/// <summary>Стоимость плавания.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentSwimStaminaModifier))]
internal static class SwimStaminaPatch
{
    private static void Postfix(Player __instance, ref float __result)
    {
        Bonuses total = StatCalc.SumEquipped(__instance);
        // Swim cost reuses swim speed at 0.3 weight. Example: 20% swim speed gives 0.06.
        if (total.SwimSpeedPct > 0f)
        {
            __result -= StaminaModifierPatches.Reduce(__instance, total.SwimSpeedPct * 0.3f);
        }
    }
}

/// <summary>Стоимость бега.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentRunStaminaModifier))]
internal static class RunStaminaPatch
{
    private static void Postfix(Player __instance, ref float __result)
    {
        Bonuses total = StatCalc.SumEquipped(__instance);
        // Run cost reuses stamina regen at 0.2 weight. Example: 40% regen gives 0.08.
        if (total.StaminaRegenPct > 0f)
        {
            __result -= StaminaModifierPatches.Reduce(__instance, total.StaminaRegenPct * 0.2f);
        }
    }
}

/// <summary>Регенерация Эйтра.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentEitrRegenModifier))]
internal static class EitrRegenPatch
{
    private static void Postfix(Player __instance, ref float __result)
    {
        Bonuses total = StatCalc.SumEquipped(__instance);
        // Added as a fraction with no clamp. Example: 25% adds 0.25 to the modifier.
        __result += total.EitrRegenPct / 100f;
    }
}

/// <summary>Скорость передвижения.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentMovementModifier))]
internal static class MovementPatch
{
    private static void Postfix(Player __instance, ref float __result)
    {
        Bonuses total = StatCalc.SumEquipped(__instance);
        __result += total.MoveSpeedPct / 100f; // проценты в долях
    }
}

/// <summary>Грузоподъёмность.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
internal static class CarryWeightPatch
{
    private static void Postfix(Player __instance, ref float __result)
    {
        Bonuses total = StatCalc.SumEquipped(__instance);
        // Only positive carry bonuses are added; zero or negative totals leave the game's value
        // unchanged.
        if (total.CarryWeight > 0f)
        {
            __result += total.CarryWeight;
        }
    }
}
