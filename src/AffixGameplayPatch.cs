/*
 * Harmony patches that feed equipped-item affixes and stat bonuses into the game's damage, block,
 * monster targeting, food, jump and swim code. Damage passes through three hooks in turn:
 * offensive affixes run before Character.Damage, defensive ones run before a player's RPC_Damage,
 * and lifesteal, on-kill buffs and thorns run after ApplyDamage, once the total is known. All
 * three damage hooks and the block hook do nothing while AffixRuntime.InProc is positive. The stat
 * patches recompute StatCalc.SumEquipped on every call. The jump and swim patches scale a field
 * only for the duration of the original method, using Harmony's __state.
 */
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting
{
    // Урон, который владелец наносит чужому существу.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class AffixOffensePatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // Hits that arrive while AffixRuntime.InProc is above zero are ignored, so they cannot
            // start another round of affix processing.
            if (hit == null || AffixRuntime.InProc > 0) return;

            Player player = hit.GetAttacker() as Player;
            // Only player attackers qualify. Self-inflicted hits are excluded, so a player's own
            // damage never procs against themselves.
            if (player == null || player == __instance) return;

            AffixRuntime.ProcessOffensive(player, __instance, hit);
        }
    }

    // Входящий урон по игроку.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class AffixDefensePatch
    {
        private static void Prefix(Character __instance, long sender, HitData hit)
        {
            // The same InProc guard as the offensive hook. This hook only handles damage landing
            // on a player.
            if (hit == null || AffixRuntime.InProc > 0) return;

            Player player = __instance as Player;
            if (player == null) return;

            AffixRuntime.ProcessDefensive(player, hit);
        }
    }

    // Отклик после применения: вампиризм и отражение (суммарный урон известен только здесь).
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class AffixAfterDamagePatch
    {
        private static void Postfix(Character __instance, HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
        {
            if (hit == null || AffixRuntime.InProc > 0) return;

            // This is the total from the HitData after the original ApplyDamage has run. Lifesteal
            // and thorns both use it.
            float damage = hit.GetTotalDamage();
            Character attacker = hit.GetAttacker();

            Player playerAttacker = attacker as Player;
            // The attacker branch runs only on the attacker's owning client, so the heal and the
            // buff are applied once.
            if (playerAttacker != null && playerAttacker != __instance && playerAttacker.IsOwner())
            {
                foreach (AffixRuntime.ProcRoll roll in AffixRuntime.Get(playerAttacker, AffixProc.Lifesteal))
                {
                    // Magnitude is a percentage capped at 100%. Magnitude 5 on an 80-damage hit
                    // heals 4. Each Lifesteal roll is applied separately, so several rolls add
                    // together.
                    float heal = damage * Mathf.Clamp01(roll.Magnitude / 100f);
                    if (heal > 0f) playerAttacker.Heal(heal, false);
                }

                // Health is read after the damage has been applied, so a value of zero or less
                // means this hit was the killing blow.
                if (__instance.GetHealth() <= 0f)
                {
                    foreach (AffixRuntime.ProcRoll roll in AffixRuntime.Get(playerAttacker, AffixProc.OnKillBuff))
                    {
                        // Rolls that AffixRuntime.Ready rejects are skipped. The rest add a
                        // temporary DamagePct bonus equal to their magnitude, registered under the
                        // affix id with 10 as the duration argument.
                        if (!AffixRuntime.Ready(playerAttacker, roll, 1f)) continue;
                        Bonuses bonus = new Bonuses { DamagePct = roll.Magnitude };
                        AffixRuntime.AddTemp(playerAttacker, roll.Def.Id, bonus, 10f);
                    }
                }
            }

            Player playerTarget = __instance as Player;
            // Thorns need a player target on its owning client, a known attacker other than the
            // target itself, and positive damage.
            if (playerTarget != null && playerTarget.IsOwner() && attacker != null && attacker != playerTarget && damage > 0f)
            {
                foreach (AffixRuntime.ProcRoll roll in AffixRuntime.Get(playerTarget, AffixProc.ThornReflect))
                {
                    // Same percentage rule as lifesteal. Magnitude 20 on 50 damage reflects 10
                    // back through AffixRuntime.ReflectDamage.
                    float reflect = damage * Mathf.Clamp01(roll.Magnitude / 100f);
                    if (reflect <= 0f) continue;
                    AffixRuntime.ReflectDamage(playerTarget, attacker, reflect);
                }
            }
        }
    }

    // Невидимость: существо перестаёт воспринимать присевшего владельца.
    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    internal static class AffixInvisibilityPatch
    {
        /// <summary>
        /// A reflection accessor for MonsterAI's private m_targetCreature, so the postfix can both
        /// read and clear the current target.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetCreature =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

        private static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
        {
            if (__instance == null) return;

            Character target = TargetCreature(__instance);
            if (target == null) return;

            Player player = target as Player;
            if (player == null) return;
            // The target is hidden only while its owner has the Invisibility affix and is
            // crouching.
            if (!AffixRuntime.Has(player, AffixProc.Invisibility)) return;
            if (!AffixRuntime.IsCrouching(player)) return;

            // Clearing both perception flags and the stored target makes the monster drop the
            // player for this update.
            canHearTarget = false;
            canSeeTarget = false;
            TargetCreature(__instance) = null;
        }
    }

    // Блок: реакция и шанс осознанного (perfect) блока.
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class AffixBlockPatch
    {
        /// <summary>
        /// A reflection accessor for the private block timer, which decides whether a block counts
        /// as perfect.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer =
            AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");

        private static void Postfix(Humanoid __instance, HitData hit, Character attacker, bool __result)
        {
            // Only successful blocks, where the original returned true, are passed on.
            if (!__result || AffixRuntime.InProc > 0) return;

            Player player = __instance as Player;
            if (player == null) return;

            float blockTimer = BlockTimer(__instance);
            // A block counts as perfect when the timer is at least 0 and below 0.25. For example,
            // 0.1 is perfect, while 0.3 or a negative value is not.
            bool perfect = blockTimer >= 0f && blockTimer < 0.25f;
            AffixRuntime.OnBlock(player, hit, perfect);
        }
    }

    // Устойчивость к сбиванию.
    [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
    internal static class AffixStaggerResistPatch
    {
        private static void Prefix(Character __instance, ref float damage)
        {
            Player player = __instance as Player;
            if (player == null || damage <= 0f) return;

            // The percentage is capped at 100%, and at most 90% of stagger is removed. At 50%
            // resist, damage is multiplied by 1 − 0.45 = 0.55. At 100% it is multiplied by 0.1.
            float resist = Mathf.Clamp01(StatCalc.SumEquipped(player).StaggerResistPct / 100f);
            if (resist <= 0f) return;
            damage *= 1f - resist * 0.9f;
        }
    }

    // Обновление аффиксов игрока каждый кадр.
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class AffixUpdatePatch
    {
        private static void Postfix(Player __instance)
        {
            // Runs after every player's Update. The per-frame affix logic lives in
            // AffixRuntime.Update.
            AffixRuntime.Update(__instance);
        }
    }

    // Длительность блюд.
    [HarmonyPatch(typeof(Player), "UpdateFood")]
    internal static class AffixFoodDurationPatch
    {
        // dt = dt * (1 - (значение / 100) * 0.75); только у владельца
        private static void Prefix(Player __instance, ref float dt)
        {
            // Only the owning client slows food decay.
            if (!__instance.IsOwner()) return;
            // FoodDurationPct 40 gives 0.4 × 0.75 = 0.3, so dt becomes 70% of its value. The cap
            // is 100%, which gives 25%.
            float value = Mathf.Clamp01(StatCalc.SumEquipped(__instance).FoodDurationPct / 100f) * 0.75f;
            if (value > 0f) dt = dt * (1f - value);
        }
    }

    // Восстановление от еды.
    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    internal static class AffixFoodValuePatch
    {
        private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            Bonuses sum = StatCalc.SumEquipped(__instance);
            // Unlike the other stat patches, this percentage is not clamped. Values of zero or
            // below skip the multiplication.
            float foodPct = sum.FoodRegenPct / 100f;
            if (foodPct > 0f)
            {
                // The food values are scaled first, and the flat Health, Stamina and Eitr bonuses
                // are added afterwards, so the percentage never scales the flat amounts. At 20%
                // with 10 flat health, 100 hp becomes 120 + 10 = 130.
                hp *= 1f + foodPct;
                stamina *= 1f + foodPct;
                eitr *= 1f + foodPct;
            }

            hp += sum.Health;
            stamina += sum.Stamina;
            eitr += sum.Eitr;
        }
    }

    // Высота прыжка.
    [HarmonyPatch(typeof(Character), "Jump")]
    internal static class AffixJumpPatch
    {
        private static void Prefix(Character __instance, out float __state)
        {
            // The unmodified force is saved in __state before any change. The postfix restores it,
            // so the boost affects only this jump call.
            __state = __instance.m_jumpForce;

            Player player = __instance as Player;
            if (player == null) return;
            float value = Mathf.Clamp01(StatCalc.SumEquipped(player).JumpHeightPct / 100f);
            // JumpHeightPct 25 multiplies the force by 1.25. The cap of 100% doubles it.
            if (value > 0f) __instance.m_jumpForce *= 1f + value;
        }

        private static void Postfix(Character __instance, float __state)
        {
            // Restores the saved value for every character. Non-players also pass through the
            // prefix, which stores their unchanged force.
            __instance.m_jumpForce = __state;
        }
    }

    // Скорость плавания.
    [HarmonyPatch(typeof(Character), "UpdateSwimming")]
    internal static class AffixSwimPatch
    {
        private static void Prefix(Character __instance, out float __state)
        {
            // The same save-and-restore pattern as the jump patch, applied to m_swimSpeed for the
            // duration of UpdateSwimming.
            __state = __instance.m_swimSpeed;

            Player player = __instance as Player;
            if (player == null) return;
            float value = Mathf.Clamp01(StatCalc.SumEquipped(player).SwimSpeedPct / 100f);
            // SwimSpeedPct 30 multiplies the speed by 1.3. The cap of 100% doubles it.
            if (value > 0f) __instance.m_swimSpeed *= 1f + value;
        }

        private static void Postfix(Character __instance, float __state)
        {
            __instance.m_swimSpeed = __state;
        }
    }
}
