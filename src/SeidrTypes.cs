/*
 * Declares the enums shared by the enchanting code: scroll tiers, item categories, enchant
 * outcomes, affix pools, procs, stats, weapon kinds, rarities and donor kinds. Every value has an
 * explicit number, and AffixPool and WeaponKind are bit flags that combine with |.
 */
namespace SeidrEnchanting
{
    /// <summary>
    /// Tiers rise from E at 0 to SPlus at 6, so two tiers can be compared numerically with &lt; and
    /// &gt;.
    /// </summary>
    public enum ScrollTier
    {
        E = 0,
        D = 1,
        C = 2,
        B = 3,
        A = 4,
        S = 5,
        SPlus = 6
    }

    /// <summary>
    /// Auto is 0, so an unset field of this type reads as Auto.
    /// </summary>
    public enum ItemCategory
    {
        Auto = 0,
        Weapon = 1,
        Armor = 2,
        Shield = 3,
        Skip = 4,
        Cloak = 5,
        Ring = 6,
        Backpack = 7
    }

    /// <summary>
    /// Success, SafeFail, Downgrade, Destroyed and BlessedFail are results of an attempt; NoItem,
    /// NoScroll, MaxLevel and TierTooLow are the other values.
    /// </summary>
    public enum EnchantOutcome
    {
        Success = 0,
        SafeFail = 1,
        Downgrade = 2,
        Destroyed = 3,
        NoItem = 4,
        NoScroll = 5,
        MaxLevel = 6,
        TierTooLow = 7,
        /// <summary>
        /// BlessedFail is numbered 8, after the non-attempt values, so the results of an attempt do
        /// not form one contiguous range.
        /// </summary>
        BlessedFail = 8
    }

    /// <summary>
    /// Each pool is its own bit, so an affix can belong to several pools. For example, Weapon |
    /// Shield is 1 + 4 = 5, and None at 0 means no pool.
    /// </summary>
    [System.Flags]
    public enum AffixPool
    {
        None = 0,
        Weapon = 1 << 0,
        Armor = 1 << 1,
        Shield = 1 << 2,
        Cloak = 1 << 3,
        Ring = 1 << 4,
        Backpack = 1 << 5
    }

    /// <summary>
    /// None is the default 0, and the procs are numbered 1 to 47 without gaps.
    /// </summary>
    public enum AffixProc
    {
        None = 0,
        Stagger = 1,
        Lifesteal = 2,
        Frostbite = 3,
        Ignite = 4,
        ChainLightning = 5,
        Bleed = 6,
        Knockback = 7,
        Root = 8,
        ArmorBreak = 9,
        ExtraHit = 10,
        EarthSlam = 11,
        PullLightning = 12,
        SoulDrain = 13,
        SummonVermin = 14,
        Echo = 15,
        ParrySlow = 16,
        PhaseShift = 17,
        Combust = 18,
        Execute = 19,
        OnKillBuff = 20,
        Decay = 21,
        Weakness = 22,
        Riposte = 23,
        GiantSlayer = 24,
        ThornReflect = 25,
        BlockCharge = 26,
        LastStand = 27,
        Vengeance = 28,
        AbsorbImpact = 29,
        Phoenix = 30,
        FrostAura = 31,
        EitrShield = 32,
        Deflect = 33,
        SprintTrail = 34,
        MagmaAura = 35,
        SecondWind = 36,
        Invisibility = 37,
        WaterBreath = 38,
        RainProof = 39,
        NightBuff = 40,
        DayBuff = 41,
        Volley = 42,
        Cleave = 43,
        WarpStep = 44,
        BloodSurge = 45,
        Retribution = 46,
        IceShell = 47
    }

    /// <summary>
    /// None is the default 0, and the stats are numbered 1 to 47 without gaps.
    /// </summary>
    public enum AffixStat
    {
        None = 0,
        DamagePct = 1,
        ArmorPct = 2,
        Health = 3,
        Stamina = 4,
        Eitr = 5,
        MoveSpeedPct = 6,
        BlockPct = 7,
        DurabilityPct = 8,
        Fire = 9,
        Frost = 10,
        Lightning = 11,
        Poison = 12,
        Spirit = 13,
        Regen = 14,
        StaminaRegenPct = 15,
        EitrRegenPct = 16,
        HealthRegenPct = 17,
        StealthPct = 18,
        DamageReductionPct = 19,
        PoisonResistPct = 20,
        FrostResistPct = 21,
        FireResistPct = 22,
        LightningResistPct = 23,
        StaggerResistPct = 24,
        KnockbackResistPct = 25,
        FallDamageReductionPct = 26,
        JumpHeightPct = 27,
        SwimSpeedPct = 28,
        DodgeStaminaPct = 29,
        BlockStaminaPct = 30,
        ParryBonusPct = 31,
        BackstabPct = 32,
        BossDamagePct = 33,
        AnimalDamagePct = 34,
        UndeadDamagePct = 35,
        PickaxeDamagePct = 36,
        ChopDamagePct = 37,
        BowDamagePct = 38,
        SpellDamagePct = 39,
        ArmorPenPct = 40,
        LowHealthDamagePct = 41,
        FoodDurationPct = 42,
        FoodRegenPct = 43,
        RestedBonusPct = 44,
        ExplosionResistPct = 45,
        SneakDamagePct = 46,
        CarryWeight = 47
    }

    /// <summary>
    /// A bit flag set of weapon schools; Melee and All are the usual combinations.
    /// </summary>
    [System.Flags]
    public enum WeaponKind
    {
        None = 0,
        Slash = 1 << 0,
        Pierce = 1 << 1,
        Blunt = 1 << 2,
        Missile = 1 << 3,
        Magic = 1 << 4,
        /// <summary>
        /// Melee is 1 + 2 + 4 = 7, and All adds 8 and 16 to reach 31. A test of (kind &amp; Melee)
        /// != 0 is true for any one melee school, while HasFlag(Melee) requires all three.
        /// </summary>
        Melee = Slash | Pierce | Blunt,
        All = Melee | Missile | Magic
    }

    /// <summary>
    /// Rarity weight arrays are read by (int)rarity, so the values run 0 to 5 without gaps.
    /// </summary>
    public enum AffixRarity
    {
        Common = 0,
        Uncommon = 1,
        Rare = 2,
        Epic = 3,
        Legendary = 4,
        Mythic = 5
    }

    /// <summary>
    /// Internal, unlike the other enums, with None at 0 and twelve kinds numbered 1 to 12.
    /// </summary>
    internal enum DonorKind
    {
        None = 0,
        Sword = 1,
        Greatsword = 2,
        Knife = 3,
        Axe = 4,
        Battleaxe = 5,
        Mace = 6,
        Sledge = 7,
        Spear = 8,
        Atgeir = 9,
        Bow = 10,
        Crossbow = 11,
        Staff = 12
    }
}
