/*
 * Holds one running total per enchantment stat and lets callers build it up in two ways: Add
 * merges a whole other set of totals field by field, while AddStat adds one value to the field
 * picked by an AffixStat. Get reads a single total back through the same AffixStat mapping, so
 * AddStat and Get act as the keyed access path and the named fields as the direct one. The 47
 * fields, the 47 AddStat cases and the 47 Get cases pair up by identical names. Any new stat has
 * to be added in all three places, or it will be dropped by one path and silently read as zero by
 * another.
 */
namespace SeidrEnchanting
{
    /// <summary>
    /// As a struct, a fresh or default Bonuses has every total at 0, and assigning or passing it
    /// copies all 47 floats. Calling Add or AddStat on a copy, such as a value returned from a
    /// property, changes only that copy and leaves the source as it was.
    /// </summary>
    public struct Bonuses
    {
        /// <summary>
        /// Names ending in Pct and plain names such as Health are all stored the same way as
        /// floats. Nothing in this struct clamps, scales or checks them, so negative totals and
        /// totals above 100 pass through unchanged.
        /// </summary>
        public float DamagePct, ArmorPct, Health, Stamina, Eitr, MoveSpeedPct, BlockPct, DurabilityPct;
        public float Fire, Frost, Lightning, Poison, Spirit, Regen;
        public float StaminaRegenPct, EitrRegenPct, HealthRegenPct, StealthPct, DamageReductionPct;
        public float PoisonResistPct, FrostResistPct, FireResistPct, LightningResistPct, StaggerResistPct;
        public float KnockbackResistPct, FallDamageReductionPct, JumpHeightPct, SwimSpeedPct;
        public float DodgeStaminaPct, BlockStaminaPct, ParryBonusPct, BackstabPct;
        public float BossDamagePct, AnimalDamagePct, UndeadDamagePct, PickaxeDamagePct, ChopDamagePct, BowDamagePct, SpellDamagePct;
        public float ArmorPenPct, LowHealthDamagePct;
        public float FoodDurationPct, FoodRegenPct, RestedBonusPct;
        /// <summary>
        /// CarryWeight is the last field and also the last case in both AddStat and Get. Keeping
        /// all three lists in the same order makes a missing entry easier to spot when a stat is
        /// added.
        /// </summary>
        public float ExplosionResistPct, SneakDamagePct, CarryWeight;

        /// <summary>
        /// Performs a plain field-by-field sum into this instance, with other taken by value so it
        /// is left untouched. For example, DamagePct 5 plus another DamagePct 3 gives 8, while
        /// fields that are zero in other stay the same. Summing several Bonuses gives the same
        /// totals in any order, apart from float rounding. A NaN in any field of other makes that
        /// field NaN here as well.
        /// </summary>
        public void Add(Bonuses other)
        {
            DamagePct += other.DamagePct; ArmorPct += other.ArmorPct; Health += other.Health;
            Stamina += other.Stamina; Eitr += other.Eitr; MoveSpeedPct += other.MoveSpeedPct;
            BlockPct += other.BlockPct; DurabilityPct += other.DurabilityPct;
            Fire += other.Fire; Frost += other.Frost; Lightning += other.Lightning;
            Poison += other.Poison; Spirit += other.Spirit; Regen += other.Regen;
            StaminaRegenPct += other.StaminaRegenPct; EitrRegenPct += other.EitrRegenPct;
            HealthRegenPct += other.HealthRegenPct; StealthPct += other.StealthPct;
            DamageReductionPct += other.DamageReductionPct;
            PoisonResistPct += other.PoisonResistPct; FrostResistPct += other.FrostResistPct;
            FireResistPct += other.FireResistPct; LightningResistPct += other.LightningResistPct;
            StaggerResistPct += other.StaggerResistPct; KnockbackResistPct += other.KnockbackResistPct;
            FallDamageReductionPct += other.FallDamageReductionPct;
            JumpHeightPct += other.JumpHeightPct; SwimSpeedPct += other.SwimSpeedPct;
            DodgeStaminaPct += other.DodgeStaminaPct; BlockStaminaPct += other.BlockStaminaPct;
            ParryBonusPct += other.ParryBonusPct; BackstabPct += other.BackstabPct;
            BossDamagePct += other.BossDamagePct; AnimalDamagePct += other.AnimalDamagePct;
            UndeadDamagePct += other.UndeadDamagePct; PickaxeDamagePct += other.PickaxeDamagePct;
            ChopDamagePct += other.ChopDamagePct; BowDamagePct += other.BowDamagePct;
            SpellDamagePct += other.SpellDamagePct;
            ArmorPenPct += other.ArmorPenPct; LowHealthDamagePct += other.LowHealthDamagePct;
            FoodDurationPct += other.FoodDurationPct; FoodRegenPct += other.FoodRegenPct;
            RestedBonusPct += other.RestedBonusPct;
            ExplosionResistPct += other.ExplosionResistPct; SneakDamagePct += other.SneakDamagePct;
            CarryWeight += other.CarryWeight;
        }

        /// <summary>
        /// Adds value to only the one field named by stat, so repeated calls build up a total. For
        /// example, AddStat(FireResistPct, 10) twice on a default instance leaves FireResistPct at
        /// 20. A negative value lowers the total, and nothing stops it from dropping below zero.
        /// </summary>
        public void AddStat(AffixStat stat, float value)
        {
            // This switch has no default branch. An AffixStat value that matches none of the
            // cases, such as an integer cast to the enum, is ignored without any error and changes
            // nothing.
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
                case AffixStat.CarryWeight: CarryWeight += value; break;
            }
        }

        /// <summary>
        /// Returns the current total for one stat, using the same name-for-name mapping as AddStat.
        /// On a default instance, AddStat(stat, v) followed by Get(stat) returns v for each of the
        /// 47 listed cases. Because this method only reads fields, calling it never changes the
        /// instance.
        /// </summary>
        public float Get(AffixStat stat)
        {
            switch (stat)
            {
                case AffixStat.DamagePct: return DamagePct;
                case AffixStat.ArmorPct: return ArmorPct;
                case AffixStat.Health: return Health;
                case AffixStat.Stamina: return Stamina;
                case AffixStat.Eitr: return Eitr;
                case AffixStat.MoveSpeedPct: return MoveSpeedPct;
                case AffixStat.BlockPct: return BlockPct;
                case AffixStat.DurabilityPct: return DurabilityPct;
                case AffixStat.Fire: return Fire;
                case AffixStat.Frost: return Frost;
                case AffixStat.Lightning: return Lightning;
                case AffixStat.Poison: return Poison;
                case AffixStat.Spirit: return Spirit;
                case AffixStat.Regen: return Regen;
                case AffixStat.StaminaRegenPct: return StaminaRegenPct;
                case AffixStat.EitrRegenPct: return EitrRegenPct;
                case AffixStat.HealthRegenPct: return HealthRegenPct;
                case AffixStat.StealthPct: return StealthPct;
                case AffixStat.DamageReductionPct: return DamageReductionPct;
                case AffixStat.PoisonResistPct: return PoisonResistPct;
                case AffixStat.FrostResistPct: return FrostResistPct;
                case AffixStat.FireResistPct: return FireResistPct;
                case AffixStat.LightningResistPct: return LightningResistPct;
                case AffixStat.StaggerResistPct: return StaggerResistPct;
                case AffixStat.KnockbackResistPct: return KnockbackResistPct;
                case AffixStat.FallDamageReductionPct: return FallDamageReductionPct;
                case AffixStat.JumpHeightPct: return JumpHeightPct;
                case AffixStat.SwimSpeedPct: return SwimSpeedPct;
                case AffixStat.DodgeStaminaPct: return DodgeStaminaPct;
                case AffixStat.BlockStaminaPct: return BlockStaminaPct;
                case AffixStat.ParryBonusPct: return ParryBonusPct;
                case AffixStat.BackstabPct: return BackstabPct;
                case AffixStat.BossDamagePct: return BossDamagePct;
                case AffixStat.AnimalDamagePct: return AnimalDamagePct;
                case AffixStat.UndeadDamagePct: return UndeadDamagePct;
                case AffixStat.PickaxeDamagePct: return PickaxeDamagePct;
                case AffixStat.ChopDamagePct: return ChopDamagePct;
                case AffixStat.BowDamagePct: return BowDamagePct;
                case AffixStat.SpellDamagePct: return SpellDamagePct;
                case AffixStat.ArmorPenPct: return ArmorPenPct;
                case AffixStat.LowHealthDamagePct: return LowHealthDamagePct;
                case AffixStat.FoodDurationPct: return FoodDurationPct;
                case AffixStat.FoodRegenPct: return FoodRegenPct;
                case AffixStat.RestedBonusPct: return RestedBonusPct;
                case AffixStat.ExplosionResistPct: return ExplosionResistPct;
                case AffixStat.SneakDamagePct: return SneakDamagePct;
                case AffixStat.CarryWeight: return CarryWeight;
                // An unmatched stat reads as 0f, which looks exactly like a stat that was never
                // added. A field left out of this switch would therefore report zero even after
                // AddStat or Add had raised it.
                default: return 0f;
            }
        }
    }
}
