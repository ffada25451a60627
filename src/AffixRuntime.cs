/*
 * Reads the affixes on a player's equipped items and carries out their effects when the player
 * hits, is hit, blocks, or on each frame. Get rebuilds a per-player cache of ProcRolls, grouped by
 * proc kind, at most every 0.35 s. Ready and Tick gate each roll by chance and by a cooldown keyed
 * by affix id. ProcessOffensive, ProcessDefensive, OnBlock and Update read that cache, scale or
 * zero the HitData they receive, and deal extra damage through Strike, Aoe and Cone, which raise
 * InProc while the nested hit runs. Per-player and per-target state lives in
 * ConditionalWeakTables, whose entries do not keep their key object alive. Vermin summons pick a
 * prefab by weapon tier, tame it and attach a timed despawn.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting
{
    // Resolves equipped affixes per player, caches them by proc and applies their side effects.
    internal static class AffixRuntime
    {
        /// <summary>
        /// Nesting counter that Strike raises before dealing damage and lowers in a finally block.
        /// It is above zero only while one of this class's own hits is being applied.
        /// </summary>
        internal static int InProc;

        /// <summary>
        /// Minimum gap in seconds between two rebuilds of a player's proc cache. Equipment changes
        /// show up within this time unless Invalidate forces an earlier rebuild.
        /// </summary>
        private const float BuildInterval = 0.35f;
        private const float AuraRadius = 4.5f;
        private const float SlamRadius = 5f;
        /// <summary>
        /// Set after the first failed vermin summon, so the warning is logged once per session
        /// rather than on every proc.
        /// </summary>
        private static bool _verminFailed;

        /// <summary>
        /// Per-player state, created on first access. A weak key means the entry disappears along
        /// with the Player object.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, PlayerState> States = new ConditionalWeakTable<Player, PlayerState>();
        /// <summary>
        /// Active armor breaks per target. An entry exists only for characters that have been
        /// broken at least once.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, BreakState> Breaks = new ConditionalWeakTable<Character, BreakState>();
        /// <summary>
        /// Shared result for "no rolls". Callers get the same instance every time, so nothing may
        /// ever be added to it.
        /// </summary>
        private static readonly List<ProcRoll> Empty = new List<ProcRoll>();
        /// <summary>
        /// One scratch list reused by every area query. Each user clears it before and after use,
        /// so it holds nothing between calls.
        /// </summary>
        private static readonly List<Character> Buffer = new List<Character>();
        /// <summary>
        /// Harmony accessor for the game's private m_run field. Update reads it to tell whether the
        /// player is sprinting.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, bool> RunField = AccessTools.FieldRefAccess<Character, bool>("m_run");
        /// <summary>
        /// Harmony accessor for the private m_animator field. The crouch and stagger checks use it
        /// to bail out early when no usable animator exists.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Animator> AnimatorField = AccessTools.FieldRefAccess<Character, Animator>("m_animator");

        // tier chain; the first prefab that exists in the game wins
        private static readonly string[][] VerminChain =
        {
            new[] { "Boar", "Neck", "Greyling" },
            new[] { "Greydwarf", "Greyling", "Boar" },
            new[] { "Skeleton", "Greydwarf", "Greyling" },
            new[] { "Wolf", "Draugr", "Skeleton" },
            new[] { "Goblin", "Fuling", "Draugr" },
            new[] { "Seeker", "Growth", "Goblin" },
            new[] { "Charred_Melee", "Charred", "Seeker" },
        };

        /// <summary>
        /// Returns the player's state and creates an empty one on first use. Nothing checks for
        /// null here, so callers test the player first.
        /// </summary>
        internal static AffixRuntime.PlayerState State(Player player)
        {
            return States.GetOrCreateValue(player);
        }

        /// <summary>
        /// Returns the cached rolls for one proc kind and triggers a rebuild once NextBuild has
        /// passed. A null player, or a proc with no equipped source, yields the shared empty list.
        /// </summary>
        internal static List<ProcRoll> Get(Player player, AffixProc proc)
        {
            if (player == null) return Empty;
            PlayerState state = State(player);
            if (Time.time >= state.NextBuild)
            {
                Rebuild(player, state);
            }

            List<ProcRoll> rolls;
            return state.Procs.TryGetValue(proc, out rolls) ? rolls : Empty;
        }

        /// <summary>
        /// True when at least one equipped affix feeds this proc. The call can trigger a rebuild
        /// just like Get.
        /// </summary>
        internal static bool Has(Player player, AffixProc proc)
        {
            return Get(player, proc).Count > 0;
        }

        /// <summary>
        /// Setting NextBuild to 0 makes the next Get rebuild at once instead of waiting out the
        /// rest of the interval.
        /// </summary>
        internal static void Invalidate(Player player)
        {
            if (player == null) return;
            State(player).NextBuild = 0f;
        }

        /// <summary>
        /// Drops every running cooldown for the player. The next Ready or Tick call for any affix
        /// then passes the cooldown check.
        /// </summary>
        internal static void ResetCooldowns(Player player)
        {
            if (player == null) return;
            State(player).Cooldowns.Clear();
        }

        /// <summary>
        /// Returns false unless the animator exists, is active and has a controller. A
        /// NullReferenceException thrown by the game's own crouch check is also read as not
        /// crouching.
        /// </summary>
        internal static bool IsCrouching(Player player)
        {
            if (player == null) return false;
            Animator animator = AnimatorField(player);
            if (animator == null || !animator.isActiveAndEnabled || animator.runtimeAnimatorController == null) return false;
            try { return player.IsCrouching(); }
            catch (NullReferenceException) { return false; }
        }

        /// <summary>
        /// Same guard as IsCrouching, but it works on any Character. A missing or inactive
        /// animator, or a null-reference failure, counts as not staggering.
        /// </summary>
        internal static bool IsStaggering(Character target)
        {
            if (target == null) return false;
            Animator animator = AnimatorField(target);
            if (animator == null || !animator.isActiveAndEnabled || animator.runtimeAnimatorController == null) return false;
            try { return target.IsStaggering(); }
            catch (NullReferenceException) { return false; }
        }

        /// <summary>
        /// Pushes NextBuild forward first, so even an early return still waits a full interval.
        /// Existing lists are cleared rather than removed, so a proc whose items were unequipped
        /// keeps an empty list and Has returns false.
        /// </summary>
        private static void Rebuild(Player player, PlayerState state)
        {
            state.NextBuild = Time.time + BuildInterval;
            foreach (List<ProcRoll> rolls in state.Procs.Values)
            {
                rolls.Clear();
            }

            // A player without an inventory ends up with all lists empty.
            Inventory inventory = player.GetInventory();
            if (inventory == null) return;
            // The AffixPower setting scales every proc value. It defaults to 1 when the setting is
            // not bound.
            float power = Settings.AffixPower != null ? Settings.AffixPower.Value : 1f;
            foreach (ItemDrop.ItemData item in inventory.GetEquippedItems())
            {
                // Each equipped item contributes one roll for every filled slot whose definition
                // has a proc. Empty slots and unknown ids are skipped.
                SeidrData data = SeidrData.Load(item, false);
                for (int i = 0; i < data.Slots.Length; i++)
                {
                    Affix affix = data.Slots[i];
                    if (affix == null) continue;
                    AffixDef def = Affixes.Def(affix.Id);
                    if (def == null || !def.HasProc) continue;
                    List<ProcRoll> rolls;
                    if (!state.Procs.TryGetValue(def.Proc, out rolls))
                    {
                        rolls = new List<ProcRoll>();
                        state.Procs[def.Proc] = rolls;
                    }

                    // The stored value is the rolled affix value times the global power. For
                    // example, a value of 12 with power 1.5 stores 18, which Magnitude then
                    // weights further.
                    rolls.Add(new ProcRoll(affix, def, affix.Value * power));
                }
            }
        }

        /// <summary>
        /// Gate for chance-based procs. It fails while the affix id is on cooldown, then rolls the
        /// chance scaled by chanceScale and clamped to 0..1. Only a chance of 1 or more skips the
        /// random roll.
        /// </summary>
        internal static bool Ready(Player player, ProcRoll roll, float chanceScale = 1f)
        {
            if (player == null || roll.Def == null) return false;
            PlayerState state = State(player);
            float now = Time.time;
            // The cooldown key is the affix definition id, not the item. Two items with the same
            // affix share one cooldown, so with a positive cooldown only the first roll to pass
            // fires in each window.
            string key = roll.Def.Id;
            float until;
            if (state.Cooldowns.TryGetValue(key, out until) && now < until) return false;
            float chance = Mathf.Clamp01(roll.Chance * chanceScale);
            // Random.value lies in 0..1. A chance of 0.25 therefore passes about one time in four,
            // and a failed roll starts no cooldown.
            if (chance < 1f && UnityEngine.Random.value > chance) return false;
            float cd = roll.Cooldown;
            if (cd > 0f) state.Cooldowns[key] = now + cd; // only successful procs go on cooldown
            return true;
        }

        // tick effect, no chance roll
        internal static bool Tick(Player player, ProcRoll roll)
        {
            // Interval gate for periodic effects such as auras. It uses the same cooldown
            // dictionary as Ready, but always succeeds once the previous interval has passed.
            if (player == null || roll.Def == null) return false;
            PlayerState state = State(player);
            float now = Time.time;
            string key = roll.Def.Id;
            float until;
            if (state.Cooldowns.TryGetValue(key, out until) && now < until) return false;
            // The interval is never shorter than 0.25 s. A definition with cooldown 0 therefore
            // still ticks at most four times a second.
            state.Cooldowns[key] = now + Mathf.Max(0.25f, roll.Cooldown);
            return true;
        }

        /// <summary>
        /// Adds or refreshes a timed bonus under a case-insensitive key. Empty keys and durations
        /// of zero or less are ignored.
        /// </summary>
        internal static void AddTemp(Player player, string key, Bonuses bonus, float duration)
        {
            if (player == null || string.IsNullOrEmpty(key) || duration <= 0f) return;
            PlayerState state = State(player);
            float now = Time.time;
            for (int i = 0; i < state.Buffs.Count; i++)
            {
                // On a matching key, the bonus is replaced outright and the expiry only moves
                // later. For example, a buff expiring at t=10 refreshed at t=5 for 1 s still
                // expires at t=10.
                if (string.Equals(state.Buffs[i].Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    state.Buffs[i].Bonus = bonus;
                    state.Buffs[i].Expires = Mathf.Max(state.Buffs[i].Expires, now + duration);
                    return;
                }
            }

            state.Buffs.Add(new TempBuff { Key = key, Bonus = bonus, Expires = now + duration });
        }

        /// <summary>
        /// Adds every live timed bonus into total and removes expired ones. Expired buffs are only
        /// removed here, so the list can hold stale entries between calls.
        /// </summary>
        internal static void AddTemporary(Player player, ref Bonuses total)
        {
            if (player == null) return;
            PlayerState state = States.GetOrCreateValue(player);
            float now = Time.time;
            // Walks backwards so that RemoveAt does not shift entries that have not been visited
            // yet.
            for (int i = state.Buffs.Count - 1; i >= 0; i--)
            {
                if (state.Buffs[i].Expires <= now) state.Buffs.RemoveAt(i);
                else total.Add(state.Buffs[i].Bonus);
            }
        }

        internal static void ApplyArmorBreak(Character target, float percent, float duration)
        {
            if (target == null || percent <= 0f) return;
            BreakState state = Breaks.GetOrCreateValue(target);
            // An expired break no longer counts.
            if (state.Expires <= Time.time) state.Pct = 0f;
            // Keeps the strongest active break, capped at 80%. A weaker break never lowers it.
            state.Pct = Mathf.Clamp(Mathf.Max(state.Pct, percent), 0f, 80f);
            // A break lasts at least 1 s and its expiry never moves earlier. A 0.2 s request at
            // t=5 still keeps the break until at least t=6.
            state.Expires = Mathf.Max(state.Expires, Time.time + Mathf.Max(1f, duration));
        }

        /// <summary>
        /// Reads a live break without creating state for the target. It returns false when the
        /// target was never broken or its break has expired.
        /// </summary>
        internal static bool TryArmorBreak(Character target, out float percent)
        {
            percent = 0f;
            if (target == null) return false;
            BreakState state;
            if (!Breaks.TryGetValue(target, out state)) return false;
            if (state.Expires <= Time.time) return false;
            percent = state.Pct;
            return percent > 0f;
        }

        // generic direct damage; guarded by InProc so our nested hits cannot re-proc anything
        private static void Strike(Character target, Character source, float amount, HitData.DamageType type, int statusHash, Vector3 point, Vector3 dir)
        {
            // Ignores a missing target or source, self-hits, dead targets and amounts of zero or
            // less.
            if (target == null || source == null || target == source) return;
            if (target.IsDead() || amount <= 0f) return;
            // The hit cannot be dodged or blocked and is marked as melee. Without a direction, it
            // points from the source toward the target.
            HitData hit = new HitData
            {
                m_hitType = target.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit,
                m_point = point,
                m_dir = dir == Vector3.zero ? target.transform.position - source.transform.position : dir,
                m_statusEffectHash = statusHash,
                m_dodgeable = false,
                m_blockable = false,
                m_ranged = false,
            };
            // The whole amount goes into one damage channel. Any type not listed lands in the
            // generic m_damage field.
            switch (type)
            {
                case HitData.DamageType.Blunt: hit.m_damage.m_blunt = amount; break;
                case HitData.DamageType.Slash: hit.m_damage.m_slash = amount; break;
                case HitData.DamageType.Pierce: hit.m_damage.m_pierce = amount; break;
                case HitData.DamageType.Chop: hit.m_damage.m_chop = amount; break;
                case HitData.DamageType.Pickaxe: hit.m_damage.m_pickaxe = amount; break;
                case HitData.DamageType.Fire: hit.m_damage.m_fire = amount; break;
                case HitData.DamageType.Frost: hit.m_damage.m_frost = amount; break;
                case HitData.DamageType.Lightning: hit.m_damage.m_lightning = amount; break;
                case HitData.DamageType.Poison: hit.m_damage.m_poison = amount; break;
                case HitData.DamageType.Spirit: hit.m_damage.m_spirit = amount; break;
                default: hit.m_damage.m_damage = amount; break;
            }

            // The source is recorded as attacker, so the target sees the player (or the reflecting
            // victim) as the one who hit it.
            hit.SetAttacker(source);
            // InProc stays raised for the whole Damage call, and the finally block lowers it even
            // when Damage throws. This keeps the counter balanced.
            InProc++;
            try
            {
                target.Damage(hit);
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so one bad target does not stop the rest of
                // an area or proc loop.
                Plugin.Log.LogWarning($"Affix strike failed: {e.Message}");
            }
            finally
            {
                InProc--;
            }
        }

        /// <summary>
        /// Strikes every character within radius of point for the full amount. It skips the source,
        /// the dead, players and tamed creatures, so allies and pets are never hit.
        /// </summary>
        private static void Aoe(Character source, Vector3 point, float radius, float amount, HitData.DamageType type, int statusHash)
        {
            if (source == null || amount <= 0f) return;
            Buffer.Clear();
            Character.GetCharactersInRange(point, radius, Buffer);
            for (int i = 0; i < Buffer.Count; i++)
            {
                Character target = Buffer[i];
                if (target == null || target == source || target.IsDead() || target.IsPlayer() || target.IsTamed()) continue;
                Strike(target, source, amount, type, statusHash, target.GetCenterPoint(), Vector3.zero);
            }

            Buffer.Clear();
        }

        /// <summary>
        /// Like Aoe, but it only keeps targets whose horizontal bearing from the source lies within
        /// angle/2 of dir. The radius is measured from point.
        /// </summary>
        private static void Cone(Character source, Vector3 point, Vector3 dir, float radius, float angle, float amount, HitData.DamageType type)
        {
            if (source == null || amount <= 0f) return;
            Vector3 flat = dir;
            flat.y = 0f;
            // A direction that is almost vertical or zero falls back to the source's facing.
            if (flat.sqrMagnitude < 0.01f) flat = source.transform.forward;
            flat.Normalize();
            // The cosine of the half angle is the dot-product threshold. For 90 degrees it is cos
            // 45° ≈ 0.707, so only targets within 45 degrees of the aim pass.
            float half = Mathf.Cos(angle * 0.5f * Mathf.Deg2Rad);
            Buffer.Clear();
            Character.GetCharactersInRange(point, radius, Buffer);
            for (int i = 0; i < Buffer.Count; i++)
            {
                Character target = Buffer[i];
                if (target == null || target == source || target.IsDead() || target.IsPlayer() || target.IsTamed()) continue;
                Vector3 diff = target.GetCenterPoint() - source.transform.position;
                diff.y = 0f;
                // Targets closer than 0.1 m horizontally have no usable bearing and are skipped.
                if (diff.sqrMagnitude < 0.01f) continue;
                if (Vector3.Dot(flat, diff.normalized) < half) continue;
                Strike(target, source, amount, type, 0, target.GetCenterPoint(), Vector3.zero);
            }

            Buffer.Clear();
        }

        /// <summary>
        /// Sends slash damage back from victim to attacker. The roles are swapped, so the victim is
        /// the recorded source.
        /// </summary>
        internal static void ReflectDamage(Character victim, Character attacker, float amount)
        {
            if (victim == null || attacker == null || amount <= 0f) return;
            Strike(attacker, victim, amount, HitData.DamageType.Slash, 0, attacker.GetCenterPoint(), Vector3.zero);
        }

        /// <summary>
        /// Zeroes every damage channel, the push force and the attached status effect, so the hit
        /// lands with no effect.
        /// </summary>
        private static void Negate(HitData hit)
        {
            if (hit == null) return;
            hit.m_damage.m_damage = 0f;
            hit.m_damage.m_blunt = 0f;
            hit.m_damage.m_slash = 0f;
            hit.m_damage.m_pierce = 0f;
            hit.m_damage.m_chop = 0f;
            hit.m_damage.m_pickaxe = 0f;
            hit.m_damage.m_fire = 0f;
            hit.m_damage.m_frost = 0f;
            hit.m_damage.m_lightning = 0f;
            hit.m_damage.m_poison = 0f;
            hit.m_damage.m_spirit = 0f;
            hit.m_damage.m_nonPlayer = 0f;
            hit.m_pushForce = 0f;
            hit.m_statusEffectHash = 0;
        }

        /// <summary>
        /// Multiplies every damage channel, including m_nonPlayer. Push force and status effect
        /// stay as they were.
        /// </summary>
        internal static void Scale(HitData hit, float multiplier)
        {
            if (hit == null) return;
            hit.m_damage.m_damage *= multiplier;
            hit.m_damage.m_blunt *= multiplier;
            hit.m_damage.m_slash *= multiplier;
            hit.m_damage.m_pierce *= multiplier;
            hit.m_damage.m_chop *= multiplier;
            hit.m_damage.m_pickaxe *= multiplier;
            hit.m_damage.m_fire *= multiplier;
            hit.m_damage.m_frost *= multiplier;
            hit.m_damage.m_lightning *= multiplier;
            hit.m_damage.m_poison *= multiplier;
            hit.m_damage.m_spirit *= multiplier;
            hit.m_damage.m_nonPlayer *= multiplier;
        }

        /// <summary>
        /// Adds up the conditional percentage bonuses that apply to this hit and returns them as a
        /// fraction. For example, a boss bonus of 10, a backstab bonus of 20 and ArmorPenPct 10
        /// give 10+20+5 = 35, so the result is 0.35.
        /// </summary>
        internal static float StatBonus(Bonuses b, HitData hit, bool boss, Character.Faction faction, bool backstab, bool lowHealth, bool crouching)
        {
            float pct = 0f;
            if (boss) pct += b.BossDamagePct;
            if (faction == Character.Faction.AnimalsVeg) pct += b.AnimalDamagePct;
            if (faction == Character.Faction.Undead) pct += b.UndeadDamagePct;
            if (backstab) pct += b.BackstabPct;
            if (lowHealth) pct += b.LowHealthDamagePct;
            if (crouching) pct += b.SneakDamagePct;
            // Only bows and crossbows, the two magic skills, pickaxes and woodcutting get a skill
            // bonus. Other skills add nothing here.
            switch (hit.m_skill)
            {
                case Skills.SkillType.Bows:
                case Skills.SkillType.Crossbows: pct += b.BowDamagePct; break;
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic: pct += b.SpellDamagePct; break;
                case Skills.SkillType.Pickaxes: pct += b.PickaxeDamagePct; break;
                case Skills.SkillType.WoodCutting: pct += b.ChopDamagePct; break;
            }

            // Armor penetration counts at half weight as plain extra damage.
            pct += b.ArmorPenPct / 2f;
            return pct / 100f;
        }

        internal static bool IsLowHealth(Player player)
        {
            // At or below 40% of max health counts as low. A player at 0 health does not count,
            // and max health is floored at 1 so the division is always defined.
            return player.GetHealth() > 0f && player.GetHealth() / Mathf.Max(1f, player.GetMaxHealth()) <= 0.4f;
        }

        /// <summary>
        /// Shrinks a detection factor by the equipped stealth percentage, capped at 90%. StealthPct
        /// 50 halves the factor, and StealthPct 120 still leaves 10% of it.
        /// </summary>
        internal static float ApplyStealth(Player player, float factor)
        {
            float stealth = Mathf.Clamp(StatCalc.SumEquipped(player).StealthPct / 100f, 0f, 0.9f);
            return factor * (1f - stealth);
        }

        /// <summary>
        /// Runs when the player's hit lands. It first builds a damage multiplier and scales the
        /// hit, then fires on-hit procs. The player must own the hit and the target must be alive.
        /// </summary>
        internal static void ProcessOffensive(Player player, Character target, HitData hit)
        {
            if (player == null || target == null || target == player) return;
            if (!player.IsOwner() || target.IsDead()) return;
            // skip invalid hits before consuming one-shot charges
            if (hit == null || hit.GetTotalDamage() <= 0f) return;
            Bonuses bonus = StatCalc.SumEquipped(player);
            // The base multiplier starts from temporary damage buffs only. Temporary DamagePct 20
            // gives 1.2 before any other bonus is added.
            float mult = 1f + StatCalc.SumTemporary(player).DamagePct / 100f;
            if (IsStaggering(target))
            {
                // Weakness only applies against a staggering target. Each ready roll adds its own
                // magnitude.
                foreach (ProcRoll roll in Get(player, AffixProc.Weakness))
                {
                    if (!Ready(player, roll)) continue;
                    mult += roll.Magnitude / 100f;
                }
            }

            // Backstab is read from the game's backstab multiplier being above 1.
            mult += StatBonus(bonus, hit, target.m_boss, target.GetFaction(), hit.m_backstabBonus > 1f, IsLowHealth(player), IsCrouching(player));
            float broken;
            if (TryArmorBreak(target, out broken))
            {
                // With a 40% break the hit gains 0.2 on the multiplier. Together with the 1.2
                // above, that makes 1.4.
                mult += Mathf.Clamp(broken, 0f, 80f) / 200f; // 50% of shred as bonus damage
            }

            foreach (ProcRoll roll in Get(player, AffixProc.GiantSlayer))
            {
                // Giant Slayer only counts against bosses or targets with at least 400 max health.
                // Other targets skip the roll without using its cooldown.
                if (!target.m_boss && target.GetMaxHealth() < 400f) continue;
                if (!Ready(player, roll)) continue;
                mult += roll.Magnitude / 100f;
            }

            PlayerState state = State(player);
            // Block and riposte charges are spent by the first valid hit after they are armed.
            // Setting the expiry to 0 disarms them.
            if (state.ChargeUntil > Time.time)
            {
                mult += state.ChargePct / 100f;
                state.ChargeUntil = 0f;
            }

            if (state.RiposteUntil > Time.time)
            {
                mult += state.RipostePct / 100f;
                state.RiposteUntil = 0f;
            }

            // A multiplier of 1.001 or less leaves the hit unscaled, so this step never lowers
            // damage.
            if (mult > 1.001f)
            {
                Scale(hit, mult);
            }

            Vector3 point = hit.m_point;
            Vector3 dir = hit.m_dir;
            if (dir == Vector3.zero) dir = target.transform.position - player.transform.position;
            // amount is read after scaling. Extra Hit, Echo, Volley and Cleave therefore scale
            // from the boosted damage, while flat procs use their magnitude directly.
            float amount = hit.GetTotalDamage();
            foreach (ProcRoll roll in Get(player, AffixProc.Stagger))
            {
                if (Ready(player, roll)) target.Stagger(dir);
            }

            foreach (ProcRoll roll in Get(player, AffixProc.Frostbite))
            {
                if (!Ready(player, roll)) continue;
                Strike(target, player, roll.Magnitude, HitData.DamageType.Frost, SEMan.s_statusEffectFrost, point, dir);
            }

            foreach (ProcRoll roll in Get(player, AffixProc.Ignite))
            {
                if (!Ready(player, roll)) continue;
                Strike(target, player, roll.Magnitude, HitData.DamageType.Fire, SEMan.s_statusEffectBurning, point, dir);
            }

            foreach (ProcRoll roll in Get(player, AffixProc.Bleed))
            {
                if (!Ready(player, roll)) continue;
                Strike(target, player, roll.Magnitude, HitData.DamageType.Slash, 0, point, dir);
            }

            foreach (ProcRoll roll in Get(player, AffixProc.Decay))
            {
                if (!Ready(player, roll)) continue;
                Strike(target, player, roll.Magnitude, HitData.DamageType.Poison, SEMan.s_statusEffectPoison, point, dir);
            }

            // Each ready roll hits at most three other eligible characters within 7 m of the
            // target, taken in the order the range query returns them. The first target itself is
            // excluded.
            foreach (ProcRoll roll in Get(player, AffixProc.ChainLightning))
            {
                if (!Ready(player, roll)) continue;
                Buffer.Clear();
                Character.GetCharactersInRange(target.GetCenterPoint(), 7f, Buffer);
                int hops = 0;
                for (int i = 0; i < Buffer.Count && hops < 3; i++)
                {
                    Character hop = Buffer[i];
                    if (hop == null || hop == player || hop == target || hop.IsDead() || hop.IsPlayer() || hop.IsTamed()) continue;
                    Strike(hop, player, roll.Magnitude, HitData.DamageType.Lightning, SEMan.s_statusEffectLightning, hop.GetCenterPoint(), Vector3.zero);
                    hops++;
                }

                Buffer.Clear();
            }

            foreach (ProcRoll roll in Get(player, AffixProc.Knockback))
            {
                if (!Ready(player, roll)) continue;
                Rigidbody rb = target.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    // The push speed is 2 plus 15% of the magnitude. Magnitude 20 gives an instant
                    // velocity change of 5 along the hit direction.
                    Vector3 push = dir.normalized * (2f + roll.Magnitude * 0.15f);
                    rb.AddForce(push, ForceMode.VelocityChange);
                }

                target.Stagger(dir);
            }

            foreach (ProcRoll roll in Get(player, AffixProc.Root))
            {
                if (!Ready(player, roll)) continue;
                Rigidbody rb = target.GetComponent<Rigidbody>();
                if (rb != null) rb.velocity = Vector3.zero;
                // Root stops the target's rigidbody and applies the frost status effect.
                target.GetSEMan().AddStatusEffect(SEMan.s_statusEffectFrost, true, 0, 0f, -1);
            }

            foreach (ProcRoll roll in Get(player, AffixProc.ArmorBreak))
            {
                if (!Ready(player, roll)) continue;
                // Each ready roll applies an 8 s break. ApplyArmorBreak keeps the strongest value
                // when several overlap.
                ApplyArmorBreak(target, roll.Magnitude, 8f);
            }

            foreach (ProcRoll roll in Get(player, AffixProc.ExtraHit))
            {
                if (!Ready(player, roll)) continue;
                Strike(target, player, amount * roll.Magnitude / 100f, HitData.DamageType.Blunt, 0, point, dir);
            }

            foreach (ProcRoll roll in Get(player, AffixProc.Echo))
            {
                if (!Ready(player, roll)) continue;
                Aoe(player, target.GetCenterPoint(), 4f, amount * roll.Magnitude / 100f, HitData.DamageType.Blunt, 0);
            }

            foreach (ProcRoll roll in Get(player, AffixProc.EarthSlam))
            {
                if (!Ready(player, roll)) continue;
                Aoe(player, point, SlamRadius, roll.Magnitude, HitData.DamageType.Blunt, 0);
            }

            foreach (ProcRoll roll in Get(player, AffixProc.Combust))
            {
                if (!Ready(player, roll)) continue;
                Aoe(player, point, 4f, roll.Magnitude, HitData.DamageType.Fire, SEMan.s_statusEffectBurning);
            }

            foreach (ProcRoll roll in Get(player, AffixProc.PullLightning))
            {
                if (!Ready(player, roll)) continue;
                // The pull is horizontal only, toward the player at a fixed speed of 6. It is
                // skipped when the two stand almost on top of each other.
                Vector3 pull = player.transform.position - target.transform.position;
                pull.y = 0f;
                Rigidbody rb = target.GetComponent<Rigidbody>();
                if (rb != null && pull.sqrMagnitude > 0.01f) rb.AddForce(pull.normalized * 6f, ForceMode.VelocityChange);
                Strike(target, player, roll.Magnitude, HitData.DamageType.Lightning, SEMan.s_statusEffectLightning, point, dir);
            }

            foreach (ProcRoll roll in Get(player, AffixProc.Execute))
            {
                if (!Ready(player, roll)) continue;
                // For example, magnitude 25 sets the threshold at 25% of max health. A target at
                // 200 of 1000 health then takes 210 blunt damage, its current health plus 10.
                float cap = Mathf.Clamp(roll.Magnitude, 1f, 60f) / 100f; // capped at 60% so it stays a finisher
                if (target.GetHealth() <= target.GetMaxHealth() * cap)
                {
                    Strike(target, player, target.GetHealth() + 10f, HitData.DamageType.Blunt, 0, point, dir);
                    target.Stagger(dir);
                }
            }

            foreach (ProcRoll roll in Get(player, AffixProc.SoulDrain))
            {
                if (!Ready(player, roll)) continue;
                Strike(target, player, roll.Magnitude, HitData.DamageType.Spirit, 0, point, dir);
                // The player heals half of the magnitude, whether or not the spirit strike did any
                // damage.
                player.Heal(roll.Magnitude * 0.5f, false);
            }

            foreach (ProcRoll roll in Get(player, AffixProc.SummonVermin))
            {
                if (!Ready(player, roll)) continue;
                // The affix tier only sets the spawned creature's level. The creature type comes
                // from the weapon tier inside SummonVermin.
                SummonVermin(player, target, point, roll.Magnitude, roll.Affix.Tier);
            }

            foreach (ProcRoll roll in Get(player, AffixProc.Volley))
            {
                if (!Ready(player, roll)) continue;
                // The primary target takes the scaled pierce damage, then at most one other
                // eligible character within 8 m takes the same amount. The break ends the loop
                // after the first one.
                Strike(target, player, amount * roll.Magnitude / 100f, HitData.DamageType.Pierce, 0, point, dir);
                Buffer.Clear();
                Character.GetCharactersInRange(target.GetCenterPoint(), 8f, Buffer);
                for (int i = 0; i < Buffer.Count; i++)
                {
                    Character extra = Buffer[i];
                    if (extra == null || extra == player || extra == target || extra.IsDead() || extra.IsPlayer() || extra.IsTamed()) continue;
                    Strike(extra, player, amount * roll.Magnitude / 100f, HitData.DamageType.Pierce, 0, extra.GetCenterPoint(), Vector3.zero);
                    break;
                }

                Buffer.Clear();
            }

            foreach (ProcRoll roll in Get(player, AffixProc.Cleave))
            {
                if (!Ready(player, roll)) continue;
                // Slash damage sweeps a 90-degree, 4 m cone in front of the player along the hit
                // direction.
                Cone(player, point, dir, 4f, 90f, amount * roll.Magnitude / 100f, HitData.DamageType.Slash);
            }
        }

        /// <summary>
        /// Spawns two tamed vermin near point for 18 s each. If no prefab is found, none can be
        /// tamed, or any step throws, it falls back to a poison cloud of the given amount.
        /// </summary>
        private static void SummonVermin(Player player, Character target, Vector3 point, float amount, int affixTier = 1)
        {
            string prefab = VerminPrefabFor(player);
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (go != null)
            {
                try
                {
                    int spawned = 0;
                    for (int i = 0; i < 2; i++)
                    {
                        // Each spawn lands within 1.5 m of the hit point on the horizontal plane.
                        Vector3 offset = UnityEngine.Random.insideUnitSphere * 1.5f;
                        offset.y = 0f;
                        GameObject spawn = UnityEngine.Object.Instantiate(go, point + offset, Quaternion.identity);
                        if (spawn == null) continue;
                        if (MakeFriendly(spawn, player, affixTier))
                        {
                            VerminLifetime timer = spawn.GetComponent<VerminLifetime>();
                            if (timer == null) timer = spawn.AddComponent<VerminLifetime>();
                            timer.Owner = player;
                            timer.Seconds = 18f;
                            spawned++;
                        }
                        else
                        {
                            // An instance that could not be made friendly is destroyed right away,
                            // so no hostile copy is left behind.
                            UnityEngine.Object.Destroy(spawn);
                        }
                    }

                    // Returning here skips the poison cloud. A throw after a successful spawn
                    // bypasses this return, so the cloud still goes off.
                    if (spawned > 0) return;
                }
                catch (Exception e)
                {
                    if (!_verminFailed)
                    {
                        _verminFailed = true;
                        Plugin.Log.LogWarning($"Vermin summon failed: {e.Message}");
                    }
                }
            }
            // poison cloud as fallback when the prefab is missing or the summon fails
            Aoe(player, point, 4f, amount, HitData.DamageType.Poison, SEMan.s_statusEffectPoison);
        }

        // despawns a summoned vermin once its lifetime runs out
        internal sealed class VerminLifetime : MonoBehaviour
        {
            /// <summary>
            /// Owner is set by SummonVermin when the timer is attached.
            /// </summary>
            public Player Owner;
            /// <summary>
            /// SummonVermin sets this right after attaching the component. Start reads it before
            /// the first Update, so the value set on the same frame is the one used.
            /// </summary>
            public float Seconds = 18f;
            private float _dieAt;

            private void Start()
            {
                // The countdown starts from the first frame the component is active, not from when
                // it was attached.
                _dieAt = Time.time + Seconds;
            }

            private void Update()
            {
                if (Time.time < _dieAt) return;
                GameObject go = gameObject;
                if (go == null) return;
                ZNetView view = go.GetComponent<ZNetView>();
                // On a networked object this client does not own, the check is pushed back by 2 s
                // and retried instead of destroying someone else's copy.
                if (view != null && view.IsValid() && !view.IsOwner()) { _dieAt = Time.time + 2f; return; }
                // Owned networked objects are removed through ZNetScene so the despawn is shared.
                // Anything else is destroyed locally.
                if (ZNetScene.instance != null && view != null && view.IsValid()) ZNetScene.instance.Destroy(go);
                else UnityEngine.Object.Destroy(go);
            }
        }

        /// <summary>
        /// Number of tier rows in VerminChain. Valid tier indexes run from 0 to this count minus 1.
        /// </summary>
        internal static int VerminTiers => VerminChain.Length;

        // every prefab any tier can roll
        internal static IEnumerable<string> AllVerminPrefabs()
        {
            // Yields prefab names lazily in tier order. Each name appears once, compared
            // case-insensitively, even when it sits in several tiers.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int tier = 0; tier < VerminChain.Length; tier++)
            {
                for (int i = 0; i < VerminChain[tier].Length; i++)
                {
                    if (seen.Add(VerminChain[tier][i])) yield return VerminChain[tier][i];
                }
            }
        }

        // first prefab in the tier chain that actually exists in this game, falls back to lower tiers
        internal static string VerminPrefabForTier(int tier)
        {
            // Out-of-range tiers are clamped, so negative or too-large values still map to the
            // first or last row.
            tier = Mathf.Clamp(tier, 0, VerminChain.Length - 1);
            // Without a scene to check against, it returns the tier's first name unverified.
            if (ZNetScene.instance == null) return VerminChain[tier][0];
            // Walks from the requested tier down to tier 0. For tier 3 it tries Wolf, Draugr and
            // Skeleton, then the tier 2 names, and so on.
            for (int t = tier; t >= 0; t--)
            {
                for (int i = 0; i < VerminChain[t].Length; i++)
                {
                    if (ZNetScene.instance.GetPrefab(VerminChain[t][i]) != null) return VerminChain[t][i];
                }
            }

            // Last resort when no listed prefab exists. The name is returned without checking it.
            return "Boar";
        }

        /// <summary>
        /// Maps the current weapon's scroll tier onto a chain row. No weapon, an untiered weapon or
        /// a failed lookup (logged at debug level) all fall back to tier 0.
        /// </summary>
        private static string VerminPrefabFor(Player player)
        {
            int tierIndex = 0;
            try
            {
                ItemDrop.ItemData weapon = player != null ? player.GetCurrentWeapon() : null;
                ScrollTier weaponTier;
                if (weapon != null && ItemTiers.TryGet(weapon, out weaponTier))
                {
                    tierIndex = Mathf.Clamp((int)weaponTier, 0, VerminChain.Length - 1);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"Vermin tier lookup: {e.Message}");
            }

            return VerminPrefabForTier(tierIndex);
        }

        /// <summary>
        /// Returns false only when the object has no Character. A creature with a MonsterAI is
        /// tamed, kept through the day, cleared of event status and set to follow the owner;
        /// anything else is only marked tamed.
        /// </summary>
        private static bool MakeFriendly(GameObject go, Player owner, int affixTier = 1)
        {
            Character character = go.GetComponent<Character>();
            if (character == null) return false;
            MonsterAI ai = go.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.MakeTame();
                ai.SetDespawnInDay(false);
                ai.SetEventCreature(false);
                if (owner != null) ai.SetFollowTarget(owner.gameObject);
            }
            else
            {
                character.SetTamed(true);
            }
            // The level is (tier + 1) / 2 in integer math, clamped to 1..3. Tiers 1 and 2 give
            // level 1, tiers 3 and 4 level 2, and tier 5 and above level 3.
            int level = Mathf.Clamp((Mathf.Max(1, affixTier) + 1) / 2, 1, 3);
            character.SetLevel(level);
            return true;
        }

        /// <summary>
        /// Runs when the player is hit and changes the incoming HitData in a fixed order: full
        /// avoidance first, then reactions, then eitr absorption, then flat and per-element
        /// reductions. Only the owning, living player is processed.
        /// </summary>
        internal static void ProcessDefensive(Player player, HitData hit)
        {
            if (player == null || hit == null || !player.IsOwner() || player.IsDead()) return;
            // The first ready Phase Shift roll cancels the whole hit and returns, so no later
            // defence or reaction runs for it.
            foreach (ProcRoll roll in Get(player, AffixProc.PhaseShift))
            {
                if (!Ready(player, roll)) continue;
                Negate(hit);
                return;
            }

            if (hit.m_ranged)
            {
                // Deflect only works on ranged hits. It cancels the hit and, when an attacker is
                // known and is not the player, answers with lightning.
                foreach (ProcRoll roll in Get(player, AffixProc.Deflect))
                {
                    if (!Ready(player, roll)) continue;
                    // The attacker is read before Negate so the counter-strike still has a target.
                    Character attacker = hit.GetAttacker();
                    Negate(hit);
                    if (attacker != null && attacker != player)
                    {
                        Strike(attacker, player, roll.Magnitude, HitData.DamageType.Lightning, SEMan.s_statusEffectLightning, attacker.GetCenterPoint(), Vector3.zero);
                    }

                    return;
                }
            }

            foreach (ProcRoll roll in Get(player, AffixProc.AbsorbImpact))
            {
                if (!Ready(player, roll)) continue;
                // Each ready roll halves the hit again. It also grants a 6 s armor buff under the
                // affix id, so repeated procs refresh one buff instead of stacking.
                Scale(hit, 0.5f);
                // reuse temp buff for bonus armor instead of a third cache
                Bonuses hardened = new Bonuses { ArmorPct = roll.Magnitude };
                AddTemp(player, roll.Def.Id, hardened, 6f);
            }

            foreach (ProcRoll roll in Get(player, AffixProc.Retribution))
            {
                if (!Ready(player, roll)) continue;
                Character attacker = hit.GetAttacker();
                if (attacker != null && attacker != player)
                {
                    // A 3 m fire burst centred on the attacker. Because Aoe skips players, it only
                    // harms non-player attackers and whatever stands near them.
                    Aoe(player, attacker.GetCenterPoint(), 3f, roll.Magnitude, HitData.DamageType.Fire, SEMan.s_statusEffectBurning);
                }
            }

            // EitrShield is passive, strongest equipped value only, capped at 100%
            float shieldFraction = 0f;
            foreach (ProcRoll roll in Get(player, AffixProc.EitrShield))
            {
                shieldFraction = Mathf.Max(shieldFraction, Mathf.Clamp01(roll.Magnitude / 100f));
            }

            if (shieldFraction > 0f)
            {
                // For example, 100 damage, a 0.3 shield and 20 eitr absorb 20. The factor is then
                // 0.8, so the hit drops to 80. With no eitr nothing is absorbed.
                float amount = hit.GetTotalDamage();
                float eitr = player.GetEitr();
                float absorbed = Mathf.Min(amount * shieldFraction, eitr);
                if (absorbed > 0f && amount > 0f)
                {
                    player.UseEitr(absorbed);
                    // actually remove the absorbed amount, scaling from the original so multi element hits stay consistent
                    float factor = 1f - Mathf.Clamp01(absorbed / amount);
                    Scale(hit, factor);
                }
            }

            Bonuses defend = StatCalc.SumEquipped(player);
            // Flat reduction is scaled by 0.8, so even 100% only cuts 80%. DamageReductionPct 50
            // gives a factor of 0.4 and leaves 60% of the hit.
            float damageReductionFactor = Mathf.Clamp01(defend.DamageReductionPct / 100f) * 0.8f;
            if (damageReductionFactor > 0f) Scale(hit, 1f - damageReductionFactor);
		    
		    // Each element's resistance counts at 90% of its value, capped at 90% total. 50% fire
		    // resist removes 45% of the fire part only.
		    float fireFactor = Mathf.Clamp01(defend.FireResistPct / 100f) * 0.9f;
            float frostFactor = Mathf.Clamp01(defend.FrostResistPct / 100f) * 0.9f;
            float lightningFactor = Mathf.Clamp01(defend.LightningResistPct / 100f) * 0.9f;
            float poisonFactor = Mathf.Clamp01(defend.PoisonResistPct / 100f) * 0.9f;
            hit.m_damage.m_fire *= 1f - fireFactor;
            hit.m_damage.m_frost *= 1f - frostFactor;
            hit.m_damage.m_lightning *= 1f - lightningFactor;
            hit.m_damage.m_poison *= 1f - poisonFactor;
            
            // Knockback resistance only reduces the push force, never the damage, again capped at
            // 90%.
            float knockbackResist = Mathf.Clamp01(defend.KnockbackResistPct / 100f) * 0.9f;
            if (knockbackResist > 0f) hit.m_pushForce *= 1f - knockbackResist;
            
            // Fall and explosion reductions exclude each other, and both come after the general
            // reduction above.
            if (hit.m_hitType == HitData.HitType.Fall) 
            {
            	float fallReduction = Mathf.Clamp01(defend.FallDamageReductionPct / 100f) * 0.9f;
            	if (fallReduction > 0f) Scale(hit, 1f - fallReduction);
            } 
            
            else if (IsExplosion(hit.m_hitType)) 
            {
            	float explosionReduction = Mathf.Clamp01(defend.ExplosionResistPct / 100f) * 0.9f;
		    	if (explosionReduction > 0f) Scale(hit, 1f - explosionReduction);
            }

            // Water Breath cancels drowning damage outright, after all the scaling above.
            if (hit.m_hitType == HitData.HitType.Drowning && Has(player, AffixProc.WaterBreath))
            {
                Negate(hit);
            }
        }

        private static bool IsExplosion(HitData.HitType type) 
        {
            // Impact is matched by name and the other types only by their integer values.
            int value = (int)type;
    		return  type == HitData.HitType.Impact 
    			|| value == 19 
    			|| value == 20 
    			|| (value >= 22 && value <= 24);
		}

        /// <summary>
        /// Runs each frame for the local, living, owning player only. It syncs the health bonus,
        /// applies regeneration, and runs auras, health- and stamina-triggered procs, day/night
        /// buffs, the sprint trail and dodge triggers.
        /// </summary>
        internal static void Update(Player player)
        {
            if (player == null || player != Player.m_localPlayer || player.IsDead() || !player.IsOwner()) return;
            PlayerState state = State(player);
            Bonuses equipped = StatCalc.SumEquipped(player);
            AffixHealthBonus.Sync(player, equipped);
            float dt = Time.deltaTime;
            float now = Time.time;
            float max = Mathf.Max(1f, player.GetMaxHealth());
            // Health is read once here. Healing done earlier in this call does not change the
            // thresholds checked later in the same frame.
            float hp = player.GetHealth();
            if (hp > 0f && hp < max)
            {
                // Regen is flat health per second, and HealthRegenPct is tenths of a percent of
                // max health per second. With 200 max health and HealthRegenPct 5, that adds 1
                // health per second.
                float heal = (equipped.Regen + max * equipped.HealthRegenPct / 1000f) * dt;
                if (heal > 0f) player.Heal(heal, false);
            }

            float stamMax = Mathf.Max(1f, player.GetMaxStamina());
            if (equipped.StaminaRegenPct > 0f && player.GetStamina() < stamMax && !player.InAttack() && !player.InDodge())
            {
                // StaminaRegenPct is hundredths of a percent of max stamina per second, and it
                // pauses during attacks and dodges. With 100 max stamina and 50, that restores 0.5
                // per second.
                player.AddStamina(stamMax * equipped.StaminaRegenPct / 10000f * dt);
            }

            foreach (ProcRoll roll in Get(player, AffixProc.MagmaAura))
            {
                // Tick paces each aura by its definition cooldown (at least 0.25 s), and the pulse
                // hits every eligible enemy within 4.5 m.
                if (!Tick(player, roll)) continue;
                Aoe(player, player.transform.position, AuraRadius, roll.Magnitude, HitData.DamageType.Fire, SEMan.s_statusEffectBurning);
            }

            foreach (ProcRoll roll in Get(player, AffixProc.FrostAura))
            {
                if (!Tick(player, roll)) continue;
                Aoe(player, player.transform.position, AuraRadius, roll.Magnitude, HitData.DamageType.Frost, SEMan.s_statusEffectFrost);
            }

            if (hp > 0f && hp / max < 0.25f)
            {
                // Below 25% health, each ready roll heals between 1% and 90% of max health.
                foreach (ProcRoll roll in Get(player, AffixProc.Phoenix))
                {
                    if (!Ready(player, roll)) continue;
                    player.Heal(max * Mathf.Clamp(roll.Magnitude, 1f, 90f) / 100f, false);
                }
            }

            if (hp > 0f && hp / max < 0.3f)
            {
                foreach (ProcRoll roll in Get(player, AffixProc.LastStand))
                {
                    if (!Ready(player, roll)) continue;
                    Bonuses cornered = new Bonuses { ArmorPct = roll.Magnitude }; // reuse temp path for armor
                    AddTemp(player, roll.Def.Id, cornered, 10f);
                }
            }

            if (player.GetStamina() <= stamMax * 0.1f)
            {
                // At or below 10% stamina, each ready roll restores between 1% and 90% of max
                // stamina.
                foreach (ProcRoll roll in Get(player, AffixProc.SecondWind))
                {
                    if (!Ready(player, roll)) continue;
                    player.AddStamina(stamMax * Mathf.Clamp(roll.Magnitude, 1f, 90f) / 100f);
                }
            }

            if (EnvMan.IsNight())
            {
                // Re-added each frame with a 1 s life. The bonus lapses within a second after
                // night ends or the item is removed, and it never stacks.
                foreach (ProcRoll roll in Get(player, AffixProc.NightBuff))
                {
                    Bonuses night = new Bonuses { DamagePct = roll.Magnitude, StealthPct = roll.Magnitude };
                    AddTemp(player, roll.Def.Id, night, 1f);
                }
            }
            else
            {
                foreach (ProcRoll roll in Get(player, AffixProc.DayBuff))
                {
                    Bonuses day = new Bonuses { HealthRegenPct = roll.Magnitude, Regen = roll.Magnitude * 0.05f };
                    AddTemp(player, roll.Def.Id, day, 1f);
                }
            }

            if (Has(player, AffixProc.RainProof) && player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet))
            {
                player.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
            }

            // The sprint trail runs only while the private run flag is set and stamina is above 1.
            // It leaves a 3 m poison pulse 1.5 m behind the player each tick.
            if (RunField(player) && player.GetStamina() > 1f)
            {
                foreach (ProcRoll roll in Get(player, AffixProc.SprintTrail))
                {
                    if (!Tick(player, roll)) continue;
                    Vector3 at = player.transform.position - player.transform.forward * 1.5f;
                    Aoe(player, at, 3f, roll.Magnitude, HitData.DamageType.Poison, SEMan.s_statusEffectPoison);
                }
            }

            bool dodging = player.InDodge();
            // Comparing with last frame's flag fires these only on the frame a dodge starts, not
            // on every frame of it.
            if (dodging && !state.WasDodging)
            {
                // one-shot charges: roll is the boost percentage
                foreach (ProcRoll roll in Get(player, AffixProc.Riposte))
                {
                    // Riposte uses no chance or cooldown. Every new dodge arms it for three
                    // seconds, and the stronger percentage of an armed charge is kept.
                    if (state.RiposteUntil <= now) state.RipostePct = 0f;
                    state.RiposteUntil = now + 3f;
                    state.RipostePct = Mathf.Max(state.RipostePct, roll.Magnitude);
                }

                // Each ready roll releases a 3.5 m lightning burst at the player's position when
                // the dodge starts.
                foreach (ProcRoll roll in Get(player, AffixProc.WarpStep))
                {
                    if (!Ready(player, roll)) continue;
                    Aoe(player, player.transform.position, 3.5f, roll.Magnitude, HitData.DamageType.Lightning, SEMan.s_statusEffectLightning);
                }
            }

            // Updated only after the edge check. Moving this earlier would make the new-dodge test
            // never pass.
            state.WasDodging = dodging;
            // Below 40% health, each ready roll grants an 8 s damage buff under its affix id, so a
            // new proc refreshes the existing one.
            if (hp > 0f && hp / max < 0.4f)
            {
                foreach (ProcRoll roll in Get(player, AffixProc.BloodSurge))
                {
                    if (!Ready(player, roll)) continue;
                    // reuse temp buff path instead of a third timestamp cache
                    Bonuses surge = new Bonuses { DamagePct = roll.Magnitude };
                    AddTemp(player, roll.Def.Id, surge, 8f);
                }
            }
        }

        /// <summary>
        /// Runs when the player blocks. Vengeance, Block Charge and Ice Shell react to any block,
        /// and Parry Slow only to a perfect one.
        /// </summary>
        internal static void OnBlock(Player player, HitData hit, bool perfect)
        {
            if (player == null || hit == null || !player.IsOwner()) return;
            float now = Time.time;
            foreach (ProcRoll roll in Get(player, AffixProc.Vengeance))
            {
                if (!Ready(player, roll)) continue;
                Bonuses rage = new Bonuses { DamagePct = roll.Magnitude };
                AddTemp(player, roll.Def.Id, rage, 8f);
            }

            foreach (ProcRoll roll in Get(player, AffixProc.BlockCharge))
            {
                if (!Ready(player, roll)) continue;
                // Arms the charge that the next valid hit in ProcessOffensive spends within 8 s.
                // An expired charge is reset first, so only the stronger of two live charges is
                // kept.
                PlayerState st = State(player);
                if (st.ChargeUntil <= now) st.ChargePct = 0f;
                st.ChargeUntil = now + 8f;
                st.ChargePct = Mathf.Max(st.ChargePct, roll.Magnitude);
            }

            foreach (ProcRoll roll in Get(player, AffixProc.IceShell))
            {
                if (!Ready(player, roll)) continue;
                Character attacker = hit.GetAttacker();
                // When the attacker is missing, dead or the player, the roll's cooldown is already
                // spent even though nothing happens.
                if (attacker == null || attacker == player || attacker.IsDead()) continue;
                Strike(attacker, player, roll.Magnitude, HitData.DamageType.Frost, SEMan.s_statusEffectFrost, attacker.GetCenterPoint(), Vector3.zero);
                Rigidbody rb = attacker.GetComponent<Rigidbody>();
                if (rb != null) rb.velocity = Vector3.zero;
            }

            if (!perfect) return;
            foreach (ProcRoll roll in Get(player, AffixProc.ParrySlow))
            {
                if (!Ready(player, roll)) continue;
                Buffer.Clear();
                // Applies frost and stops movement on every non-player character within 6 m, tamed
                // ones included.
                Character.GetCharactersInRange(player.transform.position, 6f, Buffer);
                for (int i = 0; i < Buffer.Count; i++)
                {
                    Character target = Buffer[i];
                    if (target == null || target == player || target.IsDead() || target.IsPlayer()) continue;
                    target.GetSEMan().AddStatusEffect(SEMan.s_statusEffectFrost, true, 0, 0f, -1);
                    Rigidbody rb = target.GetComponent<Rigidbody>();
                    if (rb != null) rb.velocity = Vector3.zero;
                }

                Buffer.Clear();
            }
        }

        /// <summary>
        /// All per-player runtime data. The proc cache is rebuilt by Rebuild, and the rest is read
        /// and written by the handlers above.
        /// </summary>
        internal sealed class PlayerState
        {
            /// <summary>
            /// Proc kind to the rolls feeding it. Lists are reused across rebuilds and may be
            /// empty.
            /// </summary>
            public readonly Dictionary<AffixProc, List<ProcRoll>> Procs = new Dictionary<AffixProc, List<ProcRoll>>();
            /// <summary>
            /// Affix id to the game time when its cooldown ends, compared case-insensitively. Ready
            /// and Tick share it.
            /// </summary>
            public readonly Dictionary<string, float> Cooldowns = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            public readonly List<TempBuff> Buffs = new List<TempBuff>();
            /// <summary>
            /// Game time after which Get rebuilds the cache. 0 forces a rebuild on the next call.
            /// </summary>
            public float NextBuild;
            /// <summary>
            /// Riposte and block charges each pair an expiry time with a percentage. Once the
            /// expiry has passed, the percentage counts as spent.
            /// </summary>
            public float RiposteUntil;
            public float RipostePct;
            public float ChargeUntil;
            public float ChargePct;
            /// <summary>
            /// Whether the player was dodging on the last Update, used to spot the start of a
            /// dodge.
            /// </summary>
            public bool WasDodging;
        }

        /// <summary>
        /// A timed bonus identified by Key. AddTemp refreshes it, and AddTemporary adds it to stat
        /// totals until Expires.
        /// </summary>
        internal sealed class TempBuff
        {
            public string Key;
            public Bonuses Bonus;
            public float Expires;
        }

        /// <summary>
        /// One equipped affix resolved against its definition. Value already includes the global
        /// power setting.
        /// </summary>
        internal readonly struct ProcRoll
        {
            public readonly Affix Affix;
            public readonly AffixDef Def;
            public readonly float Value;

            public ProcRoll(Affix affix, AffixDef def, float value)
            {
                Affix = affix;
                Def = def;
                Value = value;
            }

            /// <summary>
            /// Value weighted by the definition's proc weight. For example, value 30 with weight
            /// 0.5 gives a magnitude of 15.
            /// </summary>
            public float Magnitude => Value * Def.ProcWeight;
            /// <summary>
            /// The trigger chance depends on the tier of this particular affix roll. Ready clamps
            /// it to 0..1.
            /// </summary>
            public float Chance => Def.Chance(Affix.Tier);
            public float Cooldown => Def.Cooldown;
        }

        /// <summary>
        /// The armor-break percentage on a target and when it stops counting. Pct is kept between 0
        /// and 80.
        /// </summary>
        private sealed class BreakState
        {
            public float Pct;
            public float Expires;
        }
    }
}
