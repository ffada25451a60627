/*
 * Describes enchantment affixes: AffixDef holds the fixed data of one affix kind (weighted stats,
 * an optional proc, localized names and hints, allowed weapon kinds, rarity), and Affix is one
 * rolled instance that points back to a definition by Id and carries a tier and a value. Proc
 * chance and cooldown are computed when read, scaled by the AffixChance and AffixCooldown settings
 * when those exist.
 */
using System;
using System.Globalization;

namespace SeidrEnchanting
{
    public sealed class StatWeight
    {
        public readonly AffixStat Stat;
        public readonly float Weight;
        public StatWeight(AffixStat stat, float weight) { Stat = stat; Weight = weight; }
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
        public readonly string Ru, En;
        public readonly string HintRu, HintEn;
        public readonly WeaponKind Kinds;
        public readonly AffixRarity Rarity;

        public AffixDef(string id, AffixPool pool, StatWeight[] stats, AffixProc proc,
                        float procChancePerTier, float procCooldown, float procWeight,
                        bool procPercent, string ru, string en,
                        string hintRu = null, string hintEn = null,
                        WeaponKind kinds = WeaponKind.All,
                        AffixRarity rarity = AffixRarity.Common)
        {
            // A null stats array becomes an empty one, so Stats can be iterated without a null
            // check.
            Id = id; Pool = pool; Stats = stats ?? Array.Empty<StatWeight>();
            Proc = proc; ProcChancePerTier = procChancePerTier; ProcCooldown = procCooldown;
            ProcWeight = procWeight; ProcPercent = procPercent; Ru = ru; En = en;
            HintRu = hintRu; HintEn = hintEn; Kinds = kinds; Rarity = rarity;
        }

        public bool HasProc => Proc != AffixProc.None;

        /// <summary>
        /// Chance grows linearly with tier, tiers below 1 count as 1, and the result is capped at
        /// 0.75: for example 0.05 per tier at tier 3 with multiplier 1 gives 0.15, while tier 20
        /// gives 1.0 and is cut to 0.75. A definition with no proc returns 0.
        /// </summary>
        public float Chance(int tier)
        {
            if (!HasProc)
                return 0f;
            float mult = Settings.AffixChance != null ? Settings.AffixChance.Value : 1f;
            return Math.Min(0.75f, ProcChancePerTier * Math.Max(1, tier) * mult);
        }

        /// <summary>
        /// Uses a multiplier of 1 when the setting is unset and never returns less than 0.
        /// </summary>
        public float Cooldown
        {
            get
            {
                float mult = Settings.AffixCooldown != null ? Settings.AffixCooldown.Value : 1f;
                return Math.Max(0f, ProcCooldown * mult);
            }
        }
    }

    public sealed class Affix
    {
        public string Id;
        public int Tier;
        public float Value;

        public Affix() { }

        /// <summary>
        /// Tier is clamped into 1..Affixes.MaxTier; the parameterless constructor does no clamping.
        /// </summary>
        public Affix(string id, int tier, float value)
        {
            Id = id; Tier = Math.Max(1, Math.Min(Affixes.MaxTier, tier)); Value = value;
        }

        public Affix Clone() => new Affix(Id, Tier, Value);

        /// <summary>
        /// Produces Id:Tier:Value with at most two decimals in invariant culture, so a value of
        /// 1.256 prints as 1.26 with a dot separator.
        /// </summary>
        public override string ToString()
            => Id + ":" + Tier + ":" + Value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
