/*
 * Keeps the player's maximum health in step with affix bonuses: the vanilla ceiling (base plus
 * food health) is scaled by FoodRegenPct and the flat Health bonus is added. Per-player state
 * remembers the last bonuses, vanilla ceiling and health fraction, and Sync compares against it.
 * Only when bonuses change under an unchanged vanilla ceiling does it set a new maximum and
 * rewrite current health to the remembered fraction. The first call, and any call where the
 * vanilla ceiling moved, only records a baseline and leaves health alone.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting;

/// <summary>
/// Бонус здоровья от аффиксов: поднимает максимум здоровья над ванильным
/// и при смене бонусов сохраняет прежнюю долю текущего здоровья.
/// </summary>
internal static class AffixHealthBonus
{
    /// <summary>
    /// Keys are held weakly, so state goes away with its Player; GetOrCreateValue hands back a
    /// fresh State whose AppliedRatio starts at 1.
    /// </summary>
    private static readonly ConditionalWeakTable<Player, State> States = new();
    private static readonly AccessTools.FieldRef<Character, float> LastHealth =
        AccessTools.FieldRefAccess<Character, float>("m_lastHealth");

    // Верх без бонусов: базовое здоровье + еда
    internal static float VanillaMax(Player player)
    {
        if (player == null) return 0f;
        float result = Mathf.Max(0f, player.GetBaseFoodHP());
        List<Player.Food> foods = player.GetFoods();
        if (foods != null)
        {
            for (int i = 0; i < foods.Count; i++)
            {
                if (foods[i] != null) result += Mathf.Max(0f, foods[i].m_health);
            }
        }
        return result;
    }

    internal static float MaxFor(float vanilla, Bonuses b)
    {
        // Example: vanilla 100, FoodRegenPct 20 and Health 15 give 100 * 1.2 + 15 = 135; the floor
        // of 1 stops negative bonuses from producing a zero or negative maximum.
        float result = vanilla * (1f + b.FoodRegenPct / 100f) + b.Health;
        return Mathf.Max(1f, result);
    }

    internal static void Sync(Player player)
    {
        if (player == null) return;
        Sync(player, StatCalc.SumEquipped(player));
    }

    internal static void Sync(Player player, Bonuses b)
    {
        // Only the owning, living player is adjusted.
        if (player == null || !player.IsOwner() || player.IsDead()) return;

        float v = VanillaMax(player);
        State state = States.GetOrCreateValue(player);
        if (!state.Initialized)
        {
            state.Initialized = true;
            Remember(state, b, v, player);
            return;
        }
        // Food or base health changed, so the ceiling moved for reasons other than affixes and
        // only a new baseline is stored.
        if (!Mathf.Approximately(v, state.AppliedVanilla))
        {
            Remember(state, b, v, player);
            return;
        }
        if (Mathf.Approximately(b.FoodRegenPct, state.AppliedPct) &&
            Mathf.Approximately(b.Health, state.AppliedFlat))
        {
            // Бонусы прежние — только запоминаем текущую долю здоровья
            state.AppliedRatio = Ratio(player);
            return;
        }

        // This is the ratio saved by the previous call, taken before SetMaxHealth changes the
        // denominator.
        float ratio = state.AppliedRatio;
        float max = MaxFor(v, b);
        player.SetMaxHealth(max, false);

        // A ratio of 0 means the player had no health when it was recorded, so health is not
        // rewritten; otherwise, for example, 0.5 of a new maximum of 135 writes 67.5.
        if (ratio > 0f)
        {
            // Сохраняем прежнюю долю здоровья от нового максимума
            float wanted = Mathf.Clamp(ratio * max, 1f, max);
            WriteHealth(player, wanted);
        }
        Remember(state, b, v, player);
    }

    private static void Remember(State state, Bonuses b, float vanilla, Player player)
    {
        state.AppliedPct = b.FoodRegenPct;
        state.AppliedFlat = b.Health;
        state.AppliedVanilla = vanilla;
        state.AppliedRatio = Ratio(player);
    }

    // Перед записью здоровья сбрасываем m_lastHealth
    private static void WriteHealth(Player player, float value)
    {
        try
        {
            LastHealth(player) = -1f;
        }
        catch
        {
            // Не получилось — запись пойдёт обычным путём
        }
        player.SetHealth(value);
    }

    private static float Ratio(Player player)
    {
        // The maximum is floored at 1 so the division stays finite; for example, 40 of 80 gives
        // 0.5.
        float max = Mathf.Max(1f, player.GetMaxHealth());
        float health = player.GetHealth();
        return health <= 0f ? 0f : Mathf.Clamp01(health / max);
    }

    private sealed class State
    {
        public float AppliedPct;
        public float AppliedFlat;
        public float AppliedVanilla;
        public bool Initialized;
        public float AppliedRatio = 1f;
    }
}
