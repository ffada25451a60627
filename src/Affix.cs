/*
 * Holds the data behind enchant affixes. An immutable definition pairs an id and pool with
 * weighted stats and an optional proc. A rolled instance carries only an id, a tier and a value,
 * and a flat struct sums stat contributions. A definition's proc chance grows linearly with tier,
 * and its cooldown is computed on each read; both are scaled by multipliers from Settings, so
 * config changes apply on the next call. Bonuses is filled one stat at a time through AddStat and
 * merged across sources through Add.
 */
using System;
using System.Globalization;

namespace SeidrEnchanting
{
    /// <summary>
    /// Pairs one stat with its relative weight inside an affix definition; both fields are
    /// readonly, so a pair cannot change after construction.
    /// </summary>
    public sealed class StatWeight
    {
        public readonly AffixStat Stat;
        public readonly float Weight;

        public StatWeight(AffixStat stat, float weight)
        {
            Stat = stat;
            Weight = weight;
        }
    }

    public sealed class AffixDef
    {
        public readonly string Id;
        public readonly AffixPool Pool;
        public readonly StatWeight[] Stats;
        public readonly AffixProc Proc;
        public readonly float ProcChancePerTier;
        public readonly float ProcCooldown;
        public readonly float ProcWeight;
        public readonly bool ProcPercent;
        public readonly string Ru;
        public readonly string En;
        public readonly string HintRu;
        public readonly string HintEn;

        public AffixDef(string id, AffixPool pool, StatWeight[] stats,
            AffixProc proc, float procChancePerTier, float procCooldown, float procWeight, bool procPercent,
            string ru, string en, string hintRu = null, string hintEn = null)
        {
            Id = id;
            Pool = pool;
            // A null stats argument becomes an empty array, so callers can iterate Stats without a
            // null check.
            Stats = stats ?? Array.Empty<StatWeight>();
            Proc = proc;
            ProcChancePerTier = procChancePerTier;
            ProcCooldown = procCooldown;
            ProcWeight = procWeight;
            ProcPercent = procPercent;
            Ru = ru;
            En = en;
            HintRu = hintRu;
            HintEn = hintEn;
        }

        public bool HasProc => Proc != AffixProc.None;

        /// <summary>
        /// Proc chance per roll is the per-tier chance times the tier (taken as at least 1) times
        /// the configured multiplier, capped at 0.75. For example, 0.05 per tier at tier 3 with
        /// multiplier 1 gives 0.15; with multiplier 6 the product is 0.9, which is clamped to 0.75.
        /// A definition with no proc returns 0 whatever its tier.
        /// </summary>
        public float Chance(int tier)
        {
            if (!HasProc) return 0f;
            // When the AffixChance setting object is null, the multiplier falls back to 1, leaving
            // the per-tier chance unscaled.
            float mul = Settings.AffixChance?.Value ?? 1f;
            // Math.Max(1, tier) stops a tier of 0 or below from zeroing the chance or flipping its
            // sign.
            return Math.Min(0.75f, ProcChancePerTier * Math.Max(1, tier) * mul);
        }

        /// <summary>
        /// The value is recomputed on every read from the base cooldown and the current multiplier.
        /// For example, a 10-second base with multiplier 0.5 gives 5 seconds. A negative product is
        /// clamped to 0, and a null setting object means multiplier 1.
        /// </summary>
        public float Cooldown
        {
            get
            {
                float mul = Settings.AffixCooldown?.Value ?? 1f;
                return Math.Max(0f, ProcCooldown * mul);
            }
        }
    }

    /// <summary>
    /// A rolled affix with mutable public fields; only the id, tier and rolled magnitude live here,
    /// while chance, cooldown and stat weights come from AffixDef.
    /// </summary>
    public sealed class Affix
    {
        public string Id;
        public int Tier;
        public float Value;

        /// <summary>
        /// This parameterless constructor skips the clamp, so Tier starts at 0 and Id at null.
        /// Fields assigned directly afterwards are not clamped either.
        /// </summary>
        public Affix() { }

        public Affix(string id, int tier, float value)
        {
            Id = id;
            // Clamps the tier into 1..5: 0 becomes 1, and 7 becomes 5.
            Tier = Math.Max(1, Math.Min(5, tier));
            Value = value;
        }

        /// <summary>
        /// Clone goes through the clamping constructor, so copying an affix whose Tier was set
        /// outside 1..5 yields a clamped tier.
        /// </summary>
        public Affix Clone() => new Affix(Id, Tier, Value);

        /// <summary>
        /// Formats as id:tier:value, with at most two decimals and invariant culture so the decimal
        /// separator is always a dot regardless of locale. For example, Id "x", Tier 3, Value
        /// 12.345 gives "x:3:12.35", and Value 4 gives "x:3:4".
        /// </summary>
        public override string ToString() =>
            $"{Id}:{Tier}:{Value.ToString("0.##", CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// A value-type total of all stat contributions; every field starts at zero. Because a struct
    /// is copied on assignment, Add and AddStat must be called on a variable or field, not on a
    /// returned copy, or the sums are lost.
    /// </summary>
    public struct Bonuses
    {
        public float DamagePct;
        public float ArmorPct;
        public float Health;
        public float Stamina;
        public float Eitr;
        public float MoveSpeedPct;
        public float BlockPct;
        public float DurabilityPct;
        public float Fire;
        public float Frost;
        public float Lightning;
        public float Poison;
        public float Spirit;
        public float Regen;
        public float StaminaRegenPct;
        public float EitrRegenPct;
        public float HealthRegenPct;
        public float StealthPct;
        public float DamageReductionPct;
        public float PoisonResistPct;
        public float FrostResistPct;
        public float FireResistPct;
        public float LightningResistPct;
        public float StaggerResistPct;
        public float KnockbackResistPct;
        public float FallDamageReductionPct;
        public float JumpHeightPct;
        public float SwimSpeedPct;
        public float DodgeStaminaPct;
        public float BlockStaminaPct;
        public float ParryBonusPct;
        public float BackstabPct;
        public float BossDamagePct;
        public float AnimalDamagePct;
        public float UndeadDamagePct;
        public float PickaxeDamagePct;
        public float ChopDamagePct;
        public float BowDamagePct;
        public float SpellDamagePct;
        public float ArmorPenPct;
        public float LowHealthDamagePct;
        public float FoodDurationPct;
        public float FoodRegenPct;
        public float RestedBonusPct;
        public float ExplosionResistPct;
        public float SneakDamagePct;

        /// <summary>
        /// Adds each field of other into the matching field here; other arrives by value, so the
        /// caller's copy is untouched. A new field added to this struct must also be added here and
        /// in AddStat, or it will silently not be summed.
        /// </summary>
        public void Add(Bonuses other)
        {
            DamagePct += other.DamagePct;
            ArmorPct += other.ArmorPct;
            Health += other.Health;
            Stamina += other.Stamina;
            Eitr += other.Eitr;
            MoveSpeedPct += other.MoveSpeedPct;
            BlockPct += other.BlockPct;
            DurabilityPct += other.DurabilityPct;
            Fire += other.Fire;
            Frost += other.Frost;
            Lightning += other.Lightning;
            Poison += other.Poison;
            Spirit += other.Spirit;
            Regen += other.Regen;
            StaminaRegenPct += other.StaminaRegenPct;
            EitrRegenPct += other.EitrRegenPct;
            HealthRegenPct += other.HealthRegenPct;
            StealthPct += other.StealthPct;
            DamageReductionPct += other.DamageReductionPct;
            PoisonResistPct += other.PoisonResistPct;
            FrostResistPct += other.FrostResistPct;
            FireResistPct += other.FireResistPct;
            LightningResistPct += other.LightningResistPct;
            StaggerResistPct += other.StaggerResistPct;
            KnockbackResistPct += other.KnockbackResistPct;
            FallDamageReductionPct += other.FallDamageReductionPct;
            JumpHeightPct += other.JumpHeightPct;
            SwimSpeedPct += other.SwimSpeedPct;
            DodgeStaminaPct += other.DodgeStaminaPct;
            BlockStaminaPct += other.BlockStaminaPct;
            ParryBonusPct += other.ParryBonusPct;
            BackstabPct += other.BackstabPct;
            BossDamagePct += other.BossDamagePct;
            AnimalDamagePct += other.AnimalDamagePct;
            UndeadDamagePct += other.UndeadDamagePct;
            PickaxeDamagePct += other.PickaxeDamagePct;
            ChopDamagePct += other.ChopDamagePct;
            BowDamagePct += other.BowDamagePct;
            SpellDamagePct += other.SpellDamagePct;
            ArmorPenPct += other.ArmorPenPct;
            LowHealthDamagePct += other.LowHealthDamagePct;
            FoodDurationPct += other.FoodDurationPct;
            FoodRegenPct += other.FoodRegenPct;
            RestedBonusPct += other.RestedBonusPct;
            ExplosionResistPct += other.ExplosionResistPct;
            SneakDamagePct += other.SneakDamagePct;
        }

        /// <summary>
        /// Routes one stat value into its matching field by switch. An AffixStat value with no case
        /// falls through without error and changes nothing. Repeated calls accumulate:
        /// AddStat(ArmorPct, 5) twice leaves ArmorPct at 10.
        /// </summary>
        public void AddStat(AffixStat stat, float value)
        {
            switch (stat)
            {
                case AffixStat.DamagePct: DamagePct += value; break;
                case AffixStat.ArmorPct: ArmorPct += value; break;
                case AffixStat.Health: Health += value; break;
                case AffixStat.Stamina: Stamina += value; break;
                case AffixStat.Eitr: Eitr += value; break;
                case AffixStat.MoveSpeedPct: MoveSpeedPct += value; break;
                case AffixStat.BlockPct: BlockPct += value; break;
                case AffixStat.DurabilityPct: DurabilityPct += value; break;
                case AffixStat.Fire: Fire += value; break;
                case AffixStat.Frost: Frost += value; break;
                case AffixStat.Lightning: Lightning += value; break;
                case AffixStat.Poison: Poison += value; break;
                case AffixStat.Spirit: Spirit += value; break;
                case AffixStat.Regen: Regen += value; break;
                case AffixStat.StaminaRegenPct: StaminaRegenPct += value; break;
                case AffixStat.EitrRegenPct: EitrRegenPct += value; break;
                case AffixStat.HealthRegenPct: HealthRegenPct += value; break;
                case AffixStat.StealthPct: StealthPct += value; break;
                case AffixStat.DamageReductionPct: DamageReductionPct += value; break;
                case AffixStat.PoisonResistPct: PoisonResistPct += value; break;
                case AffixStat.FrostResistPct: FrostResistPct += value; break;
                case AffixStat.FireResistPct: FireResistPct += value; break;
                case AffixStat.LightningResistPct: LightningResistPct += value; break;
                case AffixStat.StaggerResistPct: StaggerResistPct += value; break;
                case AffixStat.KnockbackResistPct: KnockbackResistPct += value; break;
                case AffixStat.FallDamageReductionPct: FallDamageReductionPct += value; break;
                case AffixStat.JumpHeightPct: JumpHeightPct += value; break;
                case AffixStat.SwimSpeedPct: SwimSpeedPct += value; break;
                case AffixStat.DodgeStaminaPct: DodgeStaminaPct += value; break;
                case AffixStat.BlockStaminaPct: BlockStaminaPct += value; break;
                case AffixStat.ParryBonusPct: ParryBonusPct += value; break;
                case AffixStat.BackstabPct: BackstabPct += value; break;
                case AffixStat.BossDamagePct: BossDamagePct += value; break;
                case AffixStat.AnimalDamagePct: AnimalDamagePct += value; break;
                case AffixStat.UndeadDamagePct: UndeadDamagePct += value; break;
                case AffixStat.PickaxeDamagePct: PickaxeDamagePct += value; break;
                case AffixStat.ChopDamagePct: ChopDamagePct += value; break;
                case AffixStat.BowDamagePct: BowDamagePct += value; break;
                case AffixStat.SpellDamagePct: SpellDamagePct += value; break;
                case AffixStat.ArmorPenPct: ArmorPenPct += value; break;
                case AffixStat.LowHealthDamagePct: LowHealthDamagePct += value; break;
                case AffixStat.FoodDurationPct: FoodDurationPct += value; break;
                case AffixStat.FoodRegenPct: FoodRegenPct += value; break;
                case AffixStat.RestedBonusPct: RestedBonusPct += value; break;
                case AffixStat.ExplosionResistPct: ExplosionResistPct += value; break;
                case AffixStat.SneakDamagePct: SneakDamagePct += value; break;
            }
        }
    }
}
