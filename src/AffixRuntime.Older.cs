/*
 * Turns the procs on a player's equipped items into effects on hits, blocks and every frame.
 * Rebuild scans the equipped items and groups one ProcRoll per affixed slot by proc type, and Get
 * refreshes that cache at most every 0.35 seconds. Ready gates a roll by cooldown and random
 * chance, and Tick gates it by cooldown alone. ProcessOffensive, ProcessDefensive, Update and
 * OnBlock read those lists, then change the incoming HitData in place or deal extra damage through
 * Strike. Cooldowns, temporary buffs and armed Riposte or Charge windows live in a per-player
 * state, and armor breaks in a per-character table.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting;

internal static class AffixRuntime
{
    /// <summary>
    /// A snapshot of one affixed slot. Value already includes the AffixPower setting from when the
    /// cache was built, so a settings change only shows after the next rebuild.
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
        /// For example, a Value of 10 with a ProcWeight of 1.5 gives a Magnitude of 15. Chance is
        /// worked out from the def and tier each time it is read.
        /// </summary>
        public float Magnitude => Value * Def.ProcWeight;
        public float Chance => Def.Chance(Affix.Tier);
        public float Cooldown => Def.Cooldown;
    }

    /// <summary>
    /// One buff per key. Expires is an absolute Time.time, and Bonus is summed into the player's
    /// totals until that time passes.
    /// </summary>
    internal sealed class TempBuff
    {
        public string Key;
        public float Expires;
        public Bonuses Bonus;
    }

    /// <summary>
    /// Per-player runtime data, created on first use and never reset here apart from the cooldown
    /// dictionary.
    /// </summary>
    internal sealed class PlayerState
    {
        /// <summary>
        /// Rebuilds clear these lists in place and never remove them, so a proc type that was
        /// equipped once keeps an empty list.
        /// </summary>
        public readonly Dictionary<AffixProc, List<ProcRoll>> Procs = new();
        /// <summary>
        /// Keyed by Def.Id and ignoring case, so every roll of the same def shares one cooldown.
        /// With two items carrying the same affix, the first ready roll starts the cooldown that
        /// then blocks the second.
        /// </summary>
        public readonly Dictionary<string, float> Cooldowns = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<TempBuff> Buffs = new();
        public float NextBuild;
        /// <summary>
        /// RiposteUntil and ChargeUntil are absolute times. ProcessOffensive uses the matching
        /// percentage on the next hit before that time and sets the time to 0 to disarm it.
        /// </summary>
        public float RiposteUntil;
        public float RipostePct;
        public float ChargeUntil;
        public float ChargePct;
        /// <summary>
        /// The dodge state from the previous Update, so a new dodge can be detected on the frame it
        /// starts.
        /// </summary>
        public bool WasDodging;
    }

    private sealed class BreakState
    {
        public float Pct;
        public float Expires;
    }

    /// <summary>
    /// ConditionalWeakTable keeps a value only as long as its key object is alive, so these entries
    /// need no manual removal when a player or character goes away.
    /// </summary>
    private static readonly ConditionalWeakTable<Player, PlayerState> States = new();
    private static readonly ConditionalWeakTable<Character, BreakState> Breaks = new();
    /// <summary>
    /// Shared result for "no procs". Callers only read it, and it must stay empty.
    /// </summary>
    private static readonly List<ProcRoll> Empty = new();
    /// <summary>
    /// Shared scratch list for Aoe, ChainLightning and ParrySlow. Each of them clears it before
    /// filling and after use, and none of them calls Aoe while it is walking the list.
    /// </summary>
    private static readonly List<Character> Buffer = new();
    /// <summary>
    /// Harmony field references that read the private m_run and m_animator fields of Character
    /// directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, bool> RunField = AccessTools.FieldRefAccess<Character, bool>("m_run");
    private static readonly AccessTools.FieldRef<Character, Animator> AnimatorField = AccessTools.FieldRefAccess<Character, Animator>("m_animator");
    /// <summary>
    /// Above zero while Strike is inside target.Damage, so a hit made by a proc can be told apart
    /// from an ordinary one.
    /// </summary>
    internal static int InProc;
    /// <summary>
    /// How long the proc cache stays valid, in seconds. Without Invalidate, an equipment change
    /// shows up within this interval.
    /// </summary>
    private const float BuildInterval = 0.35f;
    private const float AuraRadius = 4.5f;
    private const float SlamRadius = 5f;

    internal static PlayerState State(Player player)
    {
        return States.GetOrCreateValue(player);
    }

    /// <summary>
    /// Rebuilds the cache when NextBuild has passed, then returns the cached list itself rather
    /// than a copy. The list stays valid until the next rebuild clears it.
    /// </summary>
    internal static List<ProcRoll> Get(Player player, AffixProc proc)
    {
        if (player == null)
        {
            return Empty;
        }
        PlayerState state = State(player);
        if (Time.time >= state.NextBuild)
        {
            Rebuild(player, state);
        }
        return state.Procs.TryGetValue(proc, out List<ProcRoll> list) ? list : Empty;
    }

    internal static bool Has(Player player, AffixProc proc)
    {
        return Get(player, proc).Count > 0;
    }

    /// <summary>
    /// Setting NextBuild to 0 makes the next Get rebuild at once, because Time.time is never below
    /// 0.
    /// </summary>
    internal static void Invalidate(Player player)
    {
        if (player == null)
        {
            return;
        }
        State(player).NextBuild = 0f;
    }

    internal static void ResetCooldowns(Player player)
    {
        if (player == null)
        {
            return;
        }
        State(player).Cooldowns.Clear();
    }

    /// <summary>
    /// Calls the game's crouch check only when the private animator exists, is active and has a
    /// controller. A NullReferenceException from that call still counts as not crouching.
    /// </summary>
    internal static bool IsCrouching(Player player)
    {
        if (player == null)
        {
            return false;
        }
        Animator animator = AnimatorField(player);
        if (animator == null || !animator.isActiveAndEnabled || animator.runtimeAnimatorController == null)
        {
            return false;
        }
        try
        {
            return player.IsCrouching();
        }
        catch (NullReferenceException)
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the same animator guard and exception handling as IsCrouching, applied to any
    /// character.
    /// </summary>
    internal static bool IsStaggering(Character target)
    {
        if (target == null)
        {
            return false;
        }
        Animator animator = AnimatorField(target);
        if (animator == null || !animator.isActiveAndEnabled || animator.runtimeAnimatorController == null)
        {
            return false;
        }
        try
        {
            return target.IsStaggering();
        }
        catch (NullReferenceException)
        {
            return false;
        }
    }

    /// <summary>
    /// Sets the next build time first, so a player without an inventory is still rechecked only
    /// every 0.35 seconds. Empty slots, unknown ids and affixes without a proc are skipped. The
    /// AffixPower setting counts as 1 when it is absent, so an affix value of 20 with AffixPower
    /// 1.5 is stored as 30.
    /// </summary>
    private static void Rebuild(Player player, PlayerState state)
    {
        state.NextBuild = Time.time + BuildInterval;
        foreach (List<ProcRoll> list in state.Procs.Values)
        {
            list.Clear();
        }
        Inventory inventory = player.GetInventory();
        if (inventory == null)
        {
            return;
        }
        float affixPower = Settings.AffixPower != null ? Settings.AffixPower.Value : 1f;
        foreach (ItemDrop.ItemData item in inventory.GetEquippedItems())
        {
            SeidrData data = SeidrData.Load(item, false);
            for (int i = 0; i < data.Slots.Length; i++)
            {
                Affix affix = data.Slots[i];
                if (affix == null)
                {
                    continue;
                }
                AffixDef def = Affixes.Def(affix.Id);
                if (def == null || !def.HasProc)
                {
                    continue;
                }
                // Each proc type gets its list the first time it appears, and the list is reused
                // on later rebuilds.
                if (!state.Procs.TryGetValue(def.Proc, out List<ProcRoll> list))
                {
                    list = new List<ProcRoll>();
                    state.Procs[def.Proc] = list;
                }
                list.Add(new ProcRoll(affix, def, affix.Value * affixPower));
            }
        }
    }

    /// <summary>
    /// Checks in this order: the shared cooldown, then the chance roll, then it starts the cooldown
    /// only on success, so a failed roll costs no cooldown. For example, a Chance of 0.25 with
    /// chanceScale 2 becomes 0.5, and a Random.value of 0.6 fails.
    /// </summary>
    internal static bool Ready(Player player, ProcRoll roll, float chanceScale = 1f)
    {
        if (player == null || roll.Def == null)
        {
            return false;
        }
        PlayerState state = State(player);
        float now = Time.time;
        string key = roll.Def.Id;
        if (state.Cooldowns.TryGetValue(key, out float until) && now < until)
        {
            return false;
        }
        float chance = Mathf.Clamp01(roll.Chance * chanceScale);
        // A scaled chance of 1 or more skips the roll, so the proc fires whenever it is off
        // cooldown.
        if (chance < 1f && UnityEngine.Random.value > chance)
        {
            return false;
        }
        float cooldown = roll.Cooldown;
        if (cooldown > 0f)
        {
            state.Cooldowns[key] = now + cooldown;
        }
        return true;
    }

    /// <summary>
    /// A cooldown-only gate for periodic effects, with no chance roll. The cooldown is at least
    /// 0.25 seconds, so a def with no cooldown still fires at most four times a second.
    /// </summary>
    internal static bool Tick(Player player, ProcRoll roll)
    {
        if (player == null || roll.Def == null)
        {
            return false;
        }
        PlayerState state = State(player);
        float now = Time.time;
        string key = roll.Def.Id;
        if (state.Cooldowns.TryGetValue(key, out float until) && now < until)
        {
            return false;
        }
        state.Cooldowns[key] = now + Mathf.Max(0.25f, roll.Cooldown);
        return true;
    }

    /// <summary>
    /// A key already present, ignoring case, gets the new bonus but keeps the later of its old and
    /// new expiry. At time 10, an entry ending at 12 stays at 12 for a 1-second refresh and moves
    /// to 16 for 6 seconds. A null or empty key, or a non-positive duration, is ignored.
    /// </summary>
    internal static void AddTemp(Player player, string key, Bonuses bonus, float duration)
    {
        if (player == null || string.IsNullOrEmpty(key) || duration <= 0f)
        {
            return;
        }
        PlayerState state = State(player);
        float now = Time.time;
        for (int i = 0; i < state.Buffs.Count; i++)
        {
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
    /// Walks the buffs backwards so RemoveAt never skips an entry. It drops expired buffs and adds
    /// each live bonus into total.
    /// </summary>
    internal static void AddTemporary(Player player, ref Bonuses total)
    {
        if (player == null)
        {
            return;
        }
        PlayerState state = States.GetOrCreateValue(player);
        float now = Time.time;
        for (int i = state.Buffs.Count - 1; i >= 0; i--)
        {
            if (state.Buffs[i].Expires <= now)
            {
                state.Buffs.RemoveAt(i);
                continue;
            }
            total.Add(state.Buffs[i].Bonus);
        }
    }

    internal static void ApplyArmorBreak(Character target, float percent, float duration)
    {
        if (target == null || percent <= 0f)
        {
            return;
        }
        // The break state stays attached to the character for as long as it exists and is reused
        // on each later break.
        BreakState state = Breaks.GetOrCreateValue(target);
        // An expired break no longer counts.
        if (state.Expires <= Time.time)
        {
            state.Pct = 0f;
        }
        // The stronger active break wins and is capped at 80 percent; a weaker one never lowers
        // the current value, though it can extend how long it lasts.
        state.Pct = Mathf.Clamp(Mathf.Max(state.Pct, percent), 0f, 80f);
        // The duration is floored at 1 second, and a new break never shortens the current expiry.
        state.Expires = Mathf.Max(state.Expires, Time.time + Mathf.Max(1f, duration));
    }

    /// <summary>
    /// Returns false with a percentage of 0 when no break was ever applied, when it has expired or
    /// when its percentage is 0. Expired entries are left in place, and ApplyArmorBreak resets them
    /// on the next break.
    /// </summary>
    internal static bool TryArmorBreak(Character target, out float percent)
    {
        percent = 0f;
        if (target == null)
        {
            return false;
        }
        if (!Breaks.TryGetValue(target, out BreakState state))
        {
            return false;
        }
        if (state.Expires <= Time.time)
        {
            return false;
        }
        percent = state.Pct;
        return percent > 0f;
    }

    /// <summary>
    /// Builds a new hit carrying one damage type that cannot be dodged or blocked, with the source
    /// as attacker. Self hits, dead targets and amounts of 0 or less do nothing. When no direction
    /// is given, it points from the source to the target. Any exception from Damage is logged and
    /// swallowed.
    /// </summary>
    private static void Strike(Character target, Character source, float amount, HitData.DamageType type, int statusHash, Vector3 point, Vector3 dir)
    {
        if (target == null || source == null || target == source)
        {
            return;
        }
        if (target.IsDead() || amount <= 0f)
        {
            return;
        }
        HitData hit = new HitData();
        hit.m_hitType = target.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
        hit.m_point = point;
        hit.m_dir = dir == Vector3.zero ? target.transform.position - source.transform.position : dir;
        hit.m_statusEffectHash = statusHash;
        hit.m_dodgeable = false;
        hit.m_blockable = false;
        hit.m_ranged = false;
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
            // Damage types without a matching field land in the generic damage value.
            default: hit.m_damage.m_damage = amount; break;
        }
        hit.SetAttacker(source);
        // The finally block brings the counter back down even when Damage throws, so InProc cannot
        // stay raised.
        InProc++;
        try
        {
            target.Damage(hit);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Affix strike failed: " + e.Message);
        }
        finally
        {
            InProc--;
        }
    }

    /// <summary>
    /// Hits every character in the radius except the source, dead characters, players and tamed
    /// creatures. Each one gets its own Strike at its center point.
    /// </summary>
    private static void Aoe(Character source, Vector3 point, float radius, float amount, HitData.DamageType type, int statusHash)
    {
        if (source == null || amount <= 0f)
        {
            return;
        }
        Buffer.Clear();
        Character.GetCharactersInRange(point, radius, Buffer);
        for (int i = 0; i < Buffer.Count; i++)
        {
            Character ch = Buffer[i];
            if (ch == null || ch == source || ch.IsDead() || ch.IsPlayer() || ch.IsTamed())
            {
                continue;
            }
            Strike(ch, source, amount, type, statusHash, ch.GetCenterPoint(), Vector3.zero);
        }
        Buffer.Clear();
    }

    /// <summary>
    /// The victim becomes the source of a slash hit on the attacker, with no status effect.
    /// </summary>
    internal static void ReflectDamage(Character victim, Character attacker, float amount)
    {
        if (victim == null || attacker == null || amount <= 0f)
        {
            return;
        }
        Strike(attacker, victim, amount, HitData.DamageType.Slash, 0, attacker.GetCenterPoint(), Vector3.zero);
    }

    /// <summary>
    /// Zeroes every damage field, the push force and the status effect, but leaves the hit object
    /// in use, so the hit still lands with nothing in it.
    /// </summary>
    private static void Negate(HitData hit)
    {
        if (hit == null)
        {
            return;
        }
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
    /// Multiplies every damage field, including the non-player damage. Push force and the status
    /// effect are left unchanged.
    /// </summary>
    internal static void Scale(HitData hit, float multiplier)
    {
        if (hit == null)
        {
            return;
        }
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
    /// Counts Impact, Catapult, CinderFire and an inclusive range of raw enum values as explosions,
    /// and only for choosing explosion resistance.
    /// </summary>
    private static bool IsExplosion(HitData.HitType type)
    {
        return type == HitData.HitType.Impact
            || type == HitData.HitType.Catapult
            || type == HitData.HitType.CinderFire
            || (type >= (HitData.HitType)22 && type <= (HitData.HitType)24);
    }

    /// <summary>
    /// Adds up percentage points from each condition that applies and returns them as a fraction.
    /// Faction and skill each pick at most one bonus, and armor penetration counts for half. For
    /// example, a boss hit with BossDamagePct 10, a backstab at 20 and ArmorPenPct 30 gives 10 + 20
    /// + 15 = 45, returned as 0.45.
    /// </summary>
    internal static float StatBonus(Bonuses b, HitData hit, bool boss, Character.Faction faction, bool backstab, bool lowHealth, bool crouching)
    {
        float pct = 0f;
        if (boss)
        {
            pct += b.BossDamagePct;
        }
        if (faction == Character.Faction.AnimalsVeg)
        {
            pct += b.AnimalDamagePct;
        }
        if (faction == Character.Faction.Undead)
        {
            pct += b.UndeadDamagePct;
        }
        if (backstab)
        {
            pct += b.BackstabPct;
        }
        if (lowHealth)
        {
            pct += b.LowHealthDamagePct;
        }
        if (crouching)
        {
            pct += b.SneakDamagePct;
        }
        switch (hit.m_skill)
        {
            case Skills.SkillType.Bows:
            case Skills.SkillType.Crossbows:
                pct += b.BowDamagePct;
                break;
            case Skills.SkillType.ElementalMagic:
            case Skills.SkillType.BloodMagic:
                pct += b.SpellDamagePct;
                break;
            case Skills.SkillType.Pickaxes:
                pct += b.PickaxeDamagePct;
                break;
            case Skills.SkillType.WoodCutting:
                pct += b.ChopDamagePct;
                break;
        }
        pct += b.ArmorPenPct / 2f;
        return pct / 100f;
    }

    /// <summary>
    /// True when alive and at or below 40 percent of max health, with max health floored at 1. For
    /// example, 30 out of 100 is true and 41 out of 100 is false.
    /// </summary>
    internal static bool IsLowHealth(Player player)
    {
        return player.GetHealth() > 0f && player.GetHealth() / Mathf.Max(1f, player.GetMaxHealth()) <= 0.4f;
    }

    /// <summary>
    /// Lowers the factor by the equipped stealth percentage, capped at 90. With stealth 25, a
    /// factor of 1 becomes 0.75. With stealth 150, it becomes 0.1.
    /// </summary>
    internal static float ApplyStealth(Player player, float factor)
    {
        float pct = Mathf.Clamp(StatCalc.SumEquipped(player).StealthPct / 100f, 0f, 0.9f);
        return factor * (1f - pct);
    }

    /// <summary>
    /// Runs only on the owning client, for a living target other than the player and a hit that
    /// does damage. It first adds every damage bonus into one factor and scales the hit once. Then
    /// each ready proc adds its effect, using the damage total after scaling.
    /// </summary>
    internal static void ProcessOffensive(Player player, Character target, HitData hit)
    {
        if (player == null || target == null || target == player)
        {
            return;
        }
        if (!player.IsOwner() || target.IsDead())
        {
            return;
        }
        if (hit == null || hit.GetTotalDamage() <= 0f)
        {
            return;
        }
        Bonuses bonuses = StatCalc.SumEquipped(player);
        // The factor starts at 1 plus the damage percentage from temporary buffs.
        float dmgFactor = 1f + StatCalc.SumTemporary(player).DamagePct / 100f;
        // Weakness only rolls, and only spends its cooldown, against a target that is staggering.
        if (IsStaggering(target))
        {
            foreach (ProcRoll roll in Get(player, AffixProc.Weakness))
            {
                if (Ready(player, roll))
                {
                    dmgFactor += roll.Magnitude / 100f;
                }
            }
        }
        // The hit counts as a backstab when its backstab multiplier is above 1.
        dmgFactor += StatBonus(bonuses, hit, target.m_boss, target.GetFaction(), hit.m_backstabBonus > 1f, IsLowHealth(player), IsCrouching(player));
        if (TryArmorBreak(target, out float brokenPct))
        {
            // Counts half the break percentage, capped at 80, so an 80 percent break adds 0.4.
            dmgFactor += Mathf.Clamp(brokenPct, 0f, 80f) / 200f;
        }
        foreach (ProcRoll roll in Get(player, AffixProc.GiantSlayer))
        {
            // Ready is called only for bosses or targets with at least 400 max health, so smaller
            // targets never spend the GiantSlayer cooldown.
            if (target.m_boss || target.GetMaxHealth() >= 400f)
            {
                if (Ready(player, roll))
                {
                    dmgFactor += roll.Magnitude / 100f;
                }
            }
        }
        PlayerState state = State(player);
        // An armed charge or riposte is used up by the first qualifying hit in its window. Setting
        // the time to 0 disarms it, and the stale percentage is reset when it is next armed.
        if (state.ChargeUntil > Time.time)
        {
            dmgFactor += state.ChargePct / 100f;
            state.ChargeUntil = 0f;
        }
        if (state.RiposteUntil > Time.time)
        {
            dmgFactor += state.RipostePct / 100f;
            state.RiposteUntil = 0f;
        }
        // A factor of 1.001 or less, including any factor below 1, leaves the hit unscaled.
        if (dmgFactor > 1.001f)
        {
            Scale(hit, dmgFactor);
        }
        Vector3 point = hit.m_point;
        Vector3 dir = hit.m_dir;
        // Without a hit direction, knockback, stagger and proc strikes push from the player toward
        // the target.
        if (dir == Vector3.zero)
        {
            dir = target.transform.position - player.transform.position;
        }
        // Read after scaling, so ExtraHit and Echo use the boosted damage. A total of 50 with an
        // ExtraHit magnitude of 20 adds a 10-point blunt strike.
        float total = hit.GetTotalDamage();
        // Every ready Stagger roll staggers the target again.
        foreach (ProcRoll roll in Get(player, AffixProc.Stagger))
        {
            if (Ready(player, roll))
            {
                target.Stagger(dir);
            }
        }
        foreach (ProcRoll roll in Get(player, AffixProc.Frostbite))
        {
            if (Ready(player, roll))
            {
                Strike(target, player, roll.Magnitude, HitData.DamageType.Frost, SEMan.s_statusEffectFrost, point, dir);
            }
        }
        foreach (ProcRoll roll in Get(player, AffixProc.Ignite))
        {
            if (Ready(player, roll))
            {
                Strike(target, player, roll.Magnitude, HitData.DamageType.Fire, SEMan.s_statusEffectBurning, point, dir);
            }
        }
        foreach (ProcRoll roll in Get(player, AffixProc.Bleed))
        {
            if (Ready(player, roll))
            {
                Strike(target, player, roll.Magnitude, HitData.DamageType.Slash, 0, point, dir);
            }
        }
        foreach (ProcRoll roll in Get(player, AffixProc.Decay))
        {
            if (Ready(player, roll))
            {
                Strike(target, player, roll.Magnitude, HitData.DamageType.Poison, SEMan.s_statusEffectPoison, point, dir);
            }
        }
        // Arcs to at most three other characters within 7 meters of the target, in the order the
        // range query returns them. The first target, players, tamed creatures and the dead are
        // left out.
        foreach (ProcRoll roll in Get(player, AffixProc.ChainLightning))
        {
            if (Ready(player, roll))
            {
                Buffer.Clear();
                Character.GetCharactersInRange(target.GetCenterPoint(), 7f, Buffer);
                int done = 0;
                for (int i = 0; i < Buffer.Count && done < 3; i++)
                {
                    Character ch = Buffer[i];
                    if (ch == null || ch == player || ch == target || ch.IsDead() || ch.IsPlayer() || ch.IsTamed())
                    {
                        continue;
                    }
                    Strike(ch, player, roll.Magnitude, HitData.DamageType.Lightning, SEMan.s_statusEffectLightning, ch.GetCenterPoint(), Vector3.zero);
                    done++;
                }
                Buffer.Clear();
            }
        }
        foreach (ProcRoll roll in Get(player, AffixProc.Knockback))
        {
            if (Ready(player, roll))
            {
                Rigidbody rb = target.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    // Speed grows with magnitude: 2 + 0.15 × 20 = 5 for a magnitude of 20. The
                    // direction may have a vertical part, since it is not flattened.
                    Vector3 push = dir.normalized * (2f + roll.Magnitude * 0.15f);
                    rb.AddForce(push, ForceMode.VelocityChange);
                }
                target.Stagger(dir);
            }
        }
        foreach (ProcRoll roll in Get(player, AffixProc.Root))
        {
            if (Ready(player, roll))
            {
                // Root stops the target's body and applies the frost status effect.
                Rigidbody rb = target.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    rb.linearVelocity = Vector3.zero;
                }
                target.GetSEMan().AddStatusEffect(SEMan.s_statusEffectFrost, true, 0, 0f, -1);
            }
        }
        foreach (ProcRoll roll in Get(player, AffixProc.ArmorBreak))
        {
            if (Ready(player, roll))
            {
                // Breaks armor by the magnitude as a percentage for 8 seconds. ApplyArmorBreak
                // caps it at 80 percent and keeps the stronger break.
                ApplyArmorBreak(target, roll.Magnitude, 8f);
            }
        }
        foreach (ProcRoll roll in Get(player, AffixProc.ExtraHit))
        {
            if (Ready(player, roll))
            {
                Strike(target, player, total * roll.Magnitude / 100f, HitData.DamageType.Blunt, 0, point, dir);
            }
        }
        foreach (ProcRoll roll in Get(player, AffixProc.Echo))
        {
            if (Ready(player, roll))
            {
                Aoe(player, target.GetCenterPoint(), 4f, total * roll.Magnitude / 100f, HitData.DamageType.Blunt, 0);
            }
        }
        foreach (ProcRoll roll in Get(player, AffixProc.EarthSlam))
        {
            if (Ready(player, roll))
            {
                // EarthSlam and Combust are centered on the hit point and deal their magnitude as
                // flat damage, not a share of the hit.
                Aoe(player, point, SlamRadius, roll.Magnitude, HitData.DamageType.Blunt, 0);
            }
        }
        foreach (ProcRoll roll in Get(player, AffixProc.Combust))
        {
            if (Ready(player, roll))
            {
                Aoe(player, point, 4f, roll.Magnitude, HitData.DamageType.Fire, SEMan.s_statusEffectBurning);
            }
        }
        foreach (ProcRoll roll in Get(player, AffixProc.PullLightning))
        {
            if (Ready(player, roll))
            {
                // The pull is flattened to the ground, and it is skipped when the target is within
                // about 0.1 meters, where normalizing would be unstable.
                Vector3 pull = player.transform.position - target.transform.position;
                pull.y = 0f;
                Rigidbody rb = target.GetComponent<Rigidbody>();
                if (rb != null && pull.sqrMagnitude > 0.01f)
                {
                    rb.AddForce(pull.normalized * 6f, ForceMode.VelocityChange);
                }
                Strike(target, player, roll.Magnitude, HitData.DamageType.Lightning, SEMan.s_statusEffectLightning, point, dir);
            }
        }
        foreach (ProcRoll roll in Get(player, AffixProc.Execute))
        {
            if (Ready(player, roll))
            {
                // The threshold is the magnitude clamped to 1 to 60 percent of max health. With a
                // magnitude of 25 and 400 max health, the threshold is 100, and a target at 90
                // health gets a 100-point blunt strike.
                float pct = Mathf.Clamp(roll.Magnitude, 1f, 60f) / 100f;
                if (target.GetHealth() <= target.GetMaxHealth() * pct)
                {
                    Strike(target, player, target.GetHealth() + 10f, HitData.DamageType.Blunt, 0, point, dir);
                    target.Stagger(dir);
                }
            }
        }
        foreach (ProcRoll roll in Get(player, AffixProc.SoulDrain))
        {
            if (Ready(player, roll))
            {
                Strike(target, player, roll.Magnitude, HitData.DamageType.Spirit, 0, point, dir);
                // The heal is always half the magnitude, whatever damage the strike actually did.
                player.Heal(roll.Magnitude * 0.5f, false);
            }
        }
        foreach (ProcRoll roll in Get(player, AffixProc.SummonVermin))
        {
            if (Ready(player, roll))
            {
                SummonVermin(player, target, point, roll.Magnitude);
            }
        }
    }

    /// <summary>
    /// Set after the first spawn failure so the warning is logged only once, while later attempts
    /// still try to spawn.
    /// </summary>
    private static bool _verminFailed;

    /// <summary>
    /// Spawns two copies of the "Tick" prefab within 1.5 meters of the hit point on the ground
    /// plane and marks them player-spawned. On success, amount is not used. When the prefab is
    /// missing or spawning throws, a poison area hit of amount is dealt instead, even if one copy
    /// was already spawned.
    /// </summary>
    private static void SummonVermin(Player player, Character target, Vector3 point, float amount)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Tick") : null;
        if (prefab != null)
        {
            try
            {
                for (int i = 0; i < 2; i++)
                {
                    Vector3 offset = UnityEngine.Random.insideUnitSphere * 1.5f;
                    offset.y = 0f;
                    GameObject go = UnityEngine.Object.Instantiate(prefab, point + offset, Quaternion.identity);
                    Character character = go.GetComponent<Character>();
                    if (character != null)
                    {
                        character.m_faction = Character.Faction.PlayerSpawned;
                    }
                }
                return;
            }
            catch (Exception e)
            {
                if (!_verminFailed)
                {
                    _verminFailed = true;
                    Plugin.Log.LogWarning("Vermin summon failed: " + e.Message);
                }
            }
        }
        Aoe(player, point, 4f, amount, HitData.DamageType.Poison, SEMan.s_statusEffectPoison);
    }

    /// <summary>
    /// Runs on the owner for a living player. PhaseShift, then Deflect for ranged hits, can cancel
    /// the hit outright and stop here. Otherwise the reductions apply one after another, each to
    /// the damage left by the step before: absorb, eitr shield, general reduction, element
    /// resistances, knockback, fall or explosion, and drowning.
    /// </summary>
    internal static void ProcessDefensive(Player player, HitData hit)
    {
        if (player == null || hit == null || !player.IsOwner() || player.IsDead())
        {
            return;
        }
        foreach (ProcRoll roll in Get(player, AffixProc.PhaseShift))
        {
            // The first ready PhaseShift roll ends processing, so later rolls are not rolled and
            // their cooldowns stay untouched.
            if (Ready(player, roll))
            {
                Negate(hit);
                return;
            }
        }
        if (hit.m_ranged)
        {
            foreach (ProcRoll roll in Get(player, AffixProc.Deflect))
            {
                if (Ready(player, roll))
                {
                    // The attacker is read before Negate, because Negate clears the hit's damage.
                    Character attacker = hit.GetAttacker();
                    Negate(hit);
                    if (attacker != null && attacker != player)
                    {
                        Strike(attacker, player, roll.Magnitude, HitData.DamageType.Lightning, SEMan.s_statusEffectLightning, attacker.GetCenterPoint(), Vector3.zero);
                    }
                    return;
                }
            }
        }
        foreach (ProcRoll roll in Get(player, AffixProc.AbsorbImpact))
        {
            if (Ready(player, roll))
            {
                // Each ready roll halves the damage again, and all rolls of this def share one
                // armor buff entry keyed by its id.
                Scale(hit, 0.5f);
                Bonuses armor = new Bonuses { ArmorPct = roll.Magnitude };
                AddTemp(player, roll.Def.Id, armor, 6f);
            }
        }
        // The eitr shield needs no chance or cooldown. Only the strongest roll counts, as a
        // fraction clamped to 0 to 1.
        float shield = 0f;
        foreach (ProcRoll roll in Get(player, AffixProc.EitrShield))
        {
            shield = Mathf.Max(shield, Mathf.Clamp01(roll.Magnitude / 100f));
        }
        if (shield > 0f)
        {
            float total = hit.GetTotalDamage();
            float eitr = player.GetEitr();
            // The shield absorbs its share but no more than the eitr available. With 100 damage, a
            // 0.3 shield and 20 eitr, it spends 20 eitr and scales the hit by 0.8 to 80.
            float spend = Mathf.Min(total * shield, eitr);
            if (spend > 0f && total > 0f)
            {
                player.UseEitr(spend);
                Scale(hit, 1f - Mathf.Clamp01(spend / total));
            }
        }
        Bonuses b = StatCalc.SumEquipped(player);
        // General reduction is capped at 80 percent. DamageReductionPct 50 scales the hit by 0.6,
        // and 100 or more scales it by 0.2.
        float reduction = Mathf.Clamp01(b.DamageReductionPct / 100f) * 0.8f;
        if (reduction > 0f)
        {
            Scale(hit, 1f - reduction);
        }
        // Each element resistance is capped at 90 percent and only reduces its own element.
        float fire = Mathf.Clamp01(b.FireResistPct / 100f) * 0.9f;
        float frost = Mathf.Clamp01(b.FrostResistPct / 100f) * 0.9f;
        float lightning = Mathf.Clamp01(b.LightningResistPct / 100f) * 0.9f;
        float poison = Mathf.Clamp01(b.PoisonResistPct / 100f) * 0.9f;
        hit.m_damage.m_fire *= 1f - fire;
        hit.m_damage.m_frost *= 1f - frost;
        hit.m_damage.m_lightning *= 1f - lightning;
        hit.m_damage.m_poison *= 1f - poison;
        float kb = Mathf.Clamp01(b.KnockbackResistPct / 100f) * 0.9f;
        if (kb > 0f)
        {
            hit.m_pushForce *= 1f - kb;
        }
        // Fall and explosion reductions are separate branches, so one hit gets at most one of
        // them.
        if (hit.m_hitType == HitData.HitType.Fall)
        {
            float fall = Mathf.Clamp01(b.FallDamageReductionPct / 100f) * 0.9f;
            if (fall > 0f)
            {
                Scale(hit, 1f - fall);
            }
        }
        else if (IsExplosion(hit.m_hitType))
        {
            float explosion = Mathf.Clamp01(b.ExplosionResistPct / 100f) * 0.9f;
            if (explosion > 0f)
            {
                Scale(hit, 1f - explosion);
            }
        }
        // Only needs the proc to be equipped, with no chance or cooldown, and it wipes drowning
        // damage after every other step.
        if (hit.m_hitType == HitData.HitType.Drowning && Has(player, AffixProc.WaterBreath))
        {
            Negate(hit);
        }
    }

    /// <summary>
    /// Runs each frame, only for the local player while alive and owned. It handles regeneration,
    /// periodic auras, threshold procs, day and night buffs and dodge detection. Amounts that grow
    /// over time are multiplied by the frame time.
    /// </summary>
    internal static void Update(Player player)
    {
        if (player == null || player != Player.m_localPlayer || player.IsDead() || !player.IsOwner())
        {
            return;
        }
        PlayerState state = State(player);
        Bonuses bonuses = StatCalc.SumEquipped(player);
        float dt = Time.deltaTime;
        float now = Time.time;
        float maxHealth = Mathf.Max(1f, player.GetMaxHealth());
        float health = player.GetHealth();
        if (health > 0f && health < maxHealth)
        {
            // Per second, this is flat Regen plus a thousandth of max health per HealthRegenPct
            // point. With 200 max health, HealthRegenPct 5 and Regen 0, it heals 1 per second.
            float regen = (bonuses.Regen + maxHealth * bonuses.HealthRegenPct / 1000f) * dt;
            if (regen > 0f)
            {
                player.Heal(regen, false);
            }
        }
        float maxStamina = Mathf.Max(1f, player.GetMaxStamina());
        if (bonuses.StaminaRegenPct > 0f && player.GetStamina() < maxStamina && !player.InAttack() && !player.InDodge())
        {
            // Stamina regenerates at max stamina × StaminaRegenPct / 10000 per second, and not
            // while attacking or dodging. With 100 max stamina and 50 percent, that is 0.5 per
            // second.
            player.AddStamina(maxStamina * bonuses.StaminaRegenPct / 10000f * dt);
        }
        // Auras are gated by Tick, so they fire on their cooldown with no chance roll, and at
        // least every 0.25 seconds.
        foreach (ProcRoll roll in Get(player, AffixProc.MagmaAura))
        {
            if (Tick(player, roll))
            {
                Aoe(player, player.transform.position, AuraRadius, roll.Magnitude, HitData.DamageType.Fire, SEMan.s_statusEffectBurning);
            }
        }
        foreach (ProcRoll roll in Get(player, AffixProc.FrostAura))
        {
            if (Tick(player, roll))
            {
                Aoe(player, player.transform.position, AuraRadius, roll.Magnitude, HitData.DamageType.Frost, SEMan.s_statusEffectFrost);
            }
        }
        // Phoenix heals a share of max health clamped to 1 to 90 percent, and only below 25
        // percent health. Its cooldown in Ready limits how often it fires.
        if (health > 0f && health / maxHealth < 0.25f)
        {
            foreach (ProcRoll roll in Get(player, AffixProc.Phoenix))
            {
                if (Ready(player, roll))
                {
                    player.Heal(maxHealth * Mathf.Clamp(roll.Magnitude, 1f, 90f) / 100f, false);
                }
            }
        }
        if (health > 0f && health / maxHealth < 0.3f)
        {
            foreach (ProcRoll roll in Get(player, AffixProc.LastStand))
            {
                if (Ready(player, roll))
                {
                    Bonuses armor = new Bonuses { ArmorPct = roll.Magnitude };
                    AddTemp(player, roll.Def.Id, armor, 10f);
                }
            }
        }
        // SecondWind triggers at or below 10 percent stamina and restores a share of max stamina
        // clamped to 1 to 90 percent.
        if (player.GetStamina() <= maxStamina * 0.1f)
        {
            foreach (ProcRoll roll in Get(player, AffixProc.SecondWind))
            {
                if (Ready(player, roll))
                {
                    player.AddStamina(maxStamina * Mathf.Clamp(roll.Magnitude, 1f, 90f) / 100f);
                }
            }
        }
        // Day and night buffs are refreshed every frame with a 1-second life, so they end about a
        // second after the time of day changes or the affix is removed.
        if (EnvMan.IsNight())
        {
            foreach (ProcRoll roll in Get(player, AffixProc.NightBuff))
            {
                Bonuses b = new Bonuses { DamagePct = roll.Magnitude, StealthPct = roll.Magnitude };
                AddTemp(player, roll.Def.Id, b, 1f);
            }
        }
        else
        {
            foreach (ProcRoll roll in Get(player, AffixProc.DayBuff))
            {
                Bonuses b = new Bonuses { HealthRegenPct = roll.Magnitude, Regen = roll.Magnitude * 0.05f };
                AddTemp(player, roll.Def.Id, b, 1f);
            }
        }
        if (Has(player, AffixProc.RainProof) && player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet))
        {
            player.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectWet, true);
        }
        // The trail only drops while the private run flag is set and stamina is above 1. It is
        // placed 1.5 meters behind the player.
        if (RunField(player) && player.GetStamina() > 1f)
        {
            foreach (ProcRoll roll in Get(player, AffixProc.SprintTrail))
            {
                if (Tick(player, roll))
                {
                    Vector3 behind = player.transform.position - player.transform.forward * 1.5f;
                    Aoe(player, behind, 3f, roll.Magnitude, HitData.DamageType.Poison, SEMan.s_statusEffectPoison);
                }
            }
        }
        bool dodging = player.InDodge();
        // Riposte arms only on the frame a dodge starts, not every frame of it. It has no chance
        // or cooldown, and an armed percentage never goes down before it is used.
        if (dodging && !state.WasDodging)
        {
            foreach (ProcRoll roll in Get(player, AffixProc.Riposte))
            {
                // An expired riposte has its old percentage dropped first, so a stale, larger
                // value cannot come back.
                if (state.RiposteUntil <= now)
                {
                    state.RipostePct = 0f;
                }
                state.RiposteUntil = now + 3f;
                state.RipostePct = Mathf.Max(state.RipostePct, roll.Magnitude);
            }
        }
        // Saved after the edge check so the next frame compares against this frame.
        state.WasDodging = dodging;
    }

    /// <summary>
    /// Any block can arm Vengeance and BlockCharge. ParrySlow needs a perfect block.
    /// </summary>
    internal static void OnBlock(Player player, HitData hit, bool perfect)
    {
        if (player == null || hit == null || !player.IsOwner())
        {
            return;
        }
        float now = Time.time;
        foreach (ProcRoll roll in Get(player, AffixProc.Vengeance))
        {
            if (Ready(player, roll))
            {
                Bonuses b = new Bonuses { DamagePct = roll.Magnitude };
                AddTemp(player, roll.Def.Id, b, 8f);
            }
        }
        foreach (ProcRoll roll in Get(player, AffixProc.BlockCharge))
        {
            if (Ready(player, roll))
            {
                PlayerState state = State(player);
                // An expired charge has its old percentage dropped before the new window starts.
                if (state.ChargeUntil <= now)
                {
                    state.ChargePct = 0f;
                }
                state.ChargeUntil = now + 8f;
                // An armed charge keeps the largest magnitude; a later, weaker block only
                // refreshes the timer.
                state.ChargePct = Mathf.Max(state.ChargePct, roll.Magnitude);
            }
        }
        if (!perfect)
        {
            return;
        }
        foreach (ProcRoll roll in Get(player, AffixProc.ParrySlow))
        {
            if (Ready(player, roll))
            {
                Buffer.Clear();
                // Freezes and stops every non-player character within 6 meters that is alive.
                // Unlike Aoe, tamed creatures are not left out.
                Character.GetCharactersInRange(player.transform.position, 6f, Buffer);
                for (int i = 0; i < Buffer.Count; i++)
                {
                    Character ch = Buffer[i];
                    if (ch == null || ch == player || ch.IsDead() || ch.IsPlayer())
                    {
                        continue;
                    }
                    ch.GetSEMan().AddStatusEffect(SEMan.s_statusEffectFrost, true, 0, 0f, -1);
                    Rigidbody rb = ch.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        rb.linearVelocity = Vector3.zero;
                    }
                }
                Buffer.Clear();
            }
        }
    }
}
