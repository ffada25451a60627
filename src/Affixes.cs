/*
 * Holds the affix catalog for enchanted gear and the rules for rolling, describing, storing and
 * summing affixes. BuildCatalog runs during static initialization, fills All and the
 * case-insensitive ById index, and most lookups by id then go through Def. Rolling picks a tier
 * from the player level (RollForLevel), a def from the pool and weapon kind (ForPool, then
 * PickWeighted by rarity) and a value from a tier-scaled range. The display helpers rescale that
 * stored value by Settings.AffixPower and choose Russian or English text from Settings.Russian on
 * every call. Equipped affixes are stored as a semicolon string of MaxSlots fields, read back by
 * Deserialize, and AddBonuses turns them into stat bonuses plus a weapon-school synergy bonus.
 */
namespace SeidrEnchanting
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using UnityEngine;

    public static partial class Affixes
    {
        /// <summary>
        /// Upper bound on slots per item: Serialize always writes this many fields, Deserialize
        /// always returns an array of this length, and SlotsForLevel returns it from level 18 up.
        /// </summary>
        public const int MaxSlots = 6;
        /// <summary>
        /// Highest tier. Roll, RollValue and RollRange clamp into 1..MaxTier, and RollForLevel
        /// indexes TierWeights by tier minus one, so TierWeights needs at least this many entries.
        /// </summary>
        public const int MaxTier = 5;
        /// <summary>
        /// Number of single-school affixes needed before AddSchoolSynergy and SynergyText grant a
        /// school bonus; a count of 3 gives +5, 4 gives +8 and 5 or more give +12.
        /// </summary>
        internal const int SynergyThreshold = 3;

        public static AffixDef Def(string id)
        {
            AffixDef def;
            // Null or empty ids return null before the dictionary is touched, so TryGetValue never
            // sees a null key. Unknown ids also return null, and the callers in this class treat
            // null as a skip or a placeholder result. Matching ignores case because ById uses
            // OrdinalIgnoreCase.
            return !string.IsNullOrEmpty(id) && ById.TryGetValue(id, out def) ? def : null;
        }

        internal static AffixDef Probe(AffixStat stat)
        {
            // Builds a def holding one stat at weight 1, so a single stat can be shown or summed
            // through the normal Describe and AddBonuses paths. The id is built from the enum
            // name, so each stat maps to one cached def that is reused on later calls.
            string id = "__probe_" + stat.ToString();
            AffixDef def;
            if (ById.TryGetValue(id, out def))
            {
                return def;
            }
            // The def is open to the Weapon, Armor and Shield pools, has no proc, and uses its id
            // as both display names. It is stored only in ById and not in All, so ForPool and the
            // rolling methods never pick it.
            def = new AffixDef(id, AffixPool.Weapon | AffixPool.Armor | AffixPool.Shield, S(W(stat)), AffixProc.None, 0f, 0f, 0f, false, id, id);
            ById[id] = def;
            return def;
        }

        public static string Name(Affix affix)
        {
            AffixDef def = Def(affix != null ? affix.Id : null);
            // Null or unknown affixes show '?'. Settings.Russian is read on every call, so
            // switching language changes names without rebuilding anything.
            return def == null ? "?" : (Settings.Russian.Value ? def.Ru : def.En);
        }

        public static string Describe(Affix affix)
        {
            AffixDef def = Def(affix != null ? affix.Id : null);
            if (def == null)
            {
                return "";
            }
            bool ru = Settings.Russian.Value;
            // The stored value is raw; AffixPower scales it only here at display time, so changing
            // the setting rescales text for items that already exist. If Settings.AffixPower is
            // missing the factor is 1.
            float value = affix.Value * (Settings.AffixPower != null ? Settings.AffixPower.Value : 1f);
            List<string> parts = new List<string>();
            for (int i = 0; i < def.Stats.Length; i++)
            {
                StatWeight sw = def.Stats[i];
                if (sw.Stat != AffixStat.None)
                {
                    // Each stat line shows value times that stat's weight. Example at power 1:
                    // ember_blade with a value of 20 yields '+9 fire' (20 × 0.45) and '+3% damage'
                    // (20 × 0.15), joined with a middle dot.
                    parts.Add(FormatStat(sw.Stat, value * sw.Weight, IsPercent(sw.Stat), ru));
                }
            }
            if (def.HasProc)
            {
                string hint = ru ? def.HintRu : def.HintEn;
                if (!string.IsNullOrEmpty(hint))
                {
                    // A hint that mentions {1} is chance-based, and only those get the cooldown
                    // suffix appended below. The check runs before formatting because formatting
                    // replaces the placeholder.
                    bool hasCd = hint.IndexOf("{1", StringComparison.Ordinal) >= 0;
                    try
                    {
                        // Argument {0} is the proc magnitude (value × ProcWeight) and {1} is the
                        // chance in percent. Example: bloodlust at value 10 with weight 0.4 reads
                        // 'returns 4% damage as health'. A malformed template throws
                        // FormatException, which is swallowed so the unformatted template is shown
                        // instead of breaking the tooltip.
                        hint = string.Format(CultureInfo.InvariantCulture, hint, value * def.ProcWeight, def.Chance(affix.Tier) * 100f);
                    }
                    catch (FormatException)
                    {
                    }
                    parts.Add(hint);
                    // Cooldowns of 0.3 s or less are not shown. Example: thors_voice has a {1}
                    // hint and a 5 s cooldown, so 'CD 5 s' follows its hint; blood_surge has 45 s
                    // but no {1} in its hint, so no cooldown is printed.
                    if (hasCd && def.Cooldown > 0.3f)
                    {
                        parts.Add(ru ? "КД " + def.Cooldown.ToString("0.#", CultureInfo.InvariantCulture) + " с" : "CD " + def.Cooldown.ToString("0.#", CultureInfo.InvariantCulture) + " s");
                    }
                }
            }
            // Parts keep this order: stats in catalog order, then the proc hint, then the
            // cooldown. A def with no stats and no usable hint gives an empty string.
            return string.Join(" · ", parts.ToArray());
        }

        public static string PrimaryValue(Affix affix)
        {
            AffixDef def = Def(affix != null ? affix.Id : null);
            if (def == null)
            {
                return "";
            }
            bool ru = Settings.Russian.Value;
            float value = affix.Value * (Settings.AffixPower != null ? Settings.AffixPower.Value : 1f);
            // Returns only the first non-None stat, formatted exactly as in Describe, so it
            // matches the first segment of that text. Defs without stats fall back to the proc
            // chance in percent, with no magnitude; a def with neither gives an empty string.
            for (int i = 0; i < def.Stats.Length; i++)
            {
                StatWeight sw = def.Stats[i];
                if (sw.Stat != AffixStat.None)
                {
                    return FormatStat(sw.Stat, value * sw.Weight, IsPercent(sw.Stat), ru);
                }
            }
            if (def.HasProc)
            {
                return (def.Chance(affix.Tier) * 100f).ToString("0.#", CultureInfo.InvariantCulture) + "%";
            }
            return "";
        }

        public static float RollQuality(Affix affix)
        {
            AffixDef def = Def(affix != null ? affix.Id : null);
            if (def == null)
            {
                return 0f;
            }
            // Returns 0 at the bottom of the range and 1 at the top. The stored value is scaled by
            // AffixPower like the range, then clamped, so values outside the range read as 0 or 1.
            // Example with power 1: a tier 2 stat def spans 8–12, and a value of 10 gives 0.5. A
            // zero-width range counts as full quality.
            float min, max;
            RollRange(def, affix.Tier, out min, out max);
            float value = affix.Value * (Settings.AffixPower != null ? Settings.AffixPower.Value : 1f);
            return max <= min ? 1f : (Math.Max(min, Math.Min(max, value)) - min) / (max - min);
        }

        public static string RollQualityText(Affix affix)
        {
            float q = RollQuality(affix);
            bool ru = Settings.Russian.Value;
            // Quality at or above 0.999 reads as 'max' (or the Russian form); anything lower is
            // rounded to a whole percent, so 0.5 gives '50%' and 0.234 gives '23%'.
            return q >= 0.999f ? (ru ? "макс." : "max") : (q * 100f).ToString("0", CultureInfo.InvariantCulture) + "%";
        }

        public static Color RollQualityColor(Affix affix)
        {
            float q = RollQuality(affix);
            // Four bands from the same RollQuality value: 0.99 and up, 0.75 and up, 0.5 and up,
            // and everything below. Example: a quality of 0.8 takes the second band. Colors are
            // RGB with alpha at Unity's default of 1.
            if (q >= 0.99f)
            {
                return new Color(0.98f, 0.78f, 0.35f);
            }
            if (q >= 0.75f)
            {
                return new Color(0.85f, 0.78f, 0.48f);
            }
            if (q >= 0.5f)
            {
                return new Color(0.62f, 0.68f, 0.52f);
            }
            return new Color(0.58f, 0.54f, 0.48f);
        }

        public static bool IsPercent(AffixStat stat)
        {
            // Decides whether FormatStat and FormatRange append '%'. Stats not listed here, such
            // as Health, Fire, Regen or CarryWeight, print as flat numbers.
            switch (stat)
            {
                case AffixStat.DamagePct:
                case AffixStat.ArmorPct:
                case AffixStat.MoveSpeedPct:
                case AffixStat.BlockPct:
                case AffixStat.DurabilityPct:
                case AffixStat.StaminaRegenPct:
                case AffixStat.EitrRegenPct:
                case AffixStat.HealthRegenPct:
                case AffixStat.StealthPct:
                case AffixStat.DamageReductionPct:
                case AffixStat.PoisonResistPct:
                case AffixStat.FrostResistPct:
                case AffixStat.FireResistPct:
                case AffixStat.LightningResistPct:
                case AffixStat.StaggerResistPct:
                case AffixStat.KnockbackResistPct:
                case AffixStat.FallDamageReductionPct:
                case AffixStat.JumpHeightPct:
                case AffixStat.SwimSpeedPct:
                case AffixStat.DodgeStaminaPct:
                case AffixStat.BlockStaminaPct:
                case AffixStat.ParryBonusPct:
                case AffixStat.BackstabPct:
                case AffixStat.BossDamagePct:
                case AffixStat.AnimalDamagePct:
                case AffixStat.UndeadDamagePct:
                case AffixStat.PickaxeDamagePct:
                case AffixStat.ChopDamagePct:
                case AffixStat.BowDamagePct:
                case AffixStat.SpellDamagePct:
                case AffixStat.ArmorPenPct:
                case AffixStat.LowHealthDamagePct:
                case AffixStat.FoodDurationPct:
                case AffixStat.FoodRegenPct:
                case AffixStat.RestedBonusPct:
                case AffixStat.ExplosionResistPct:
                case AffixStat.SneakDamagePct:
                    return true;
                default:
                    return false;
            }
        }

        public static string StatName(AffixStat stat, bool ru)
        {
            // Labels are phrased to read after the number, as FormatStat places them. Unlisted
            // stats return an empty string, and FormatStat and FormatRange then print the number
            // with no label.
            switch (stat)
            {
                case AffixStat.DamagePct: return ru ? "урона" : "damage";
                case AffixStat.ArmorPct: return ru ? "брони" : "armor";
                case AffixStat.Health: return ru ? "здоровья" : "health";
                case AffixStat.Stamina: return ru ? "выносливости" : "stamina";
                case AffixStat.Eitr: return ru ? "эйтра" : "eitr";
                case AffixStat.MoveSpeedPct: return ru ? "скорости" : "movement speed";
                case AffixStat.BlockPct: return ru ? "блока" : "block";
                case AffixStat.DurabilityPct: return ru ? "прочности" : "durability";
                case AffixStat.Fire: return ru ? "огня" : "fire";
                case AffixStat.Frost: return ru ? "мороза" : "frost";
                case AffixStat.Lightning: return ru ? "молнии" : "lightning";
                case AffixStat.Poison: return ru ? "яда" : "poison";
                case AffixStat.Spirit: return ru ? "духа" : "spirit";
                case AffixStat.Regen: return ru ? "HP/с" : "HP/s";
                case AffixStat.StaminaRegenPct: return ru ? "регенерации выносливости" : "stamina regen";
                case AffixStat.EitrRegenPct: return ru ? "регенерации эйтра" : "eitr regen";
                case AffixStat.HealthRegenPct: return ru ? "регенерации здоровья" : "health regen";
                case AffixStat.StealthPct: return ru ? "скрытности" : "stealth";
                case AffixStat.DamageReductionPct: return ru ? "снижения урона" : "damage reduction";
                case AffixStat.PoisonResistPct: return ru ? "сопр. яду" : "poison resistance";
                case AffixStat.FrostResistPct: return ru ? "сопр. морозу" : "frost resistance";
                case AffixStat.FireResistPct: return ru ? "сопр. огню" : "fire resistance";
                case AffixStat.LightningResistPct: return ru ? "сопр. молнии" : "lightning resistance";
                case AffixStat.StaggerResistPct: return ru ? "сопр. оглушению" : "stagger resistance";
                case AffixStat.KnockbackResistPct: return ru ? "сопр. отбрасыванию" : "knockback resistance";
                case AffixStat.FallDamageReductionPct: return ru ? "защиты от падения" : "fall protection";
                case AffixStat.JumpHeightPct: return ru ? "высоты прыжка" : "jump height";
                case AffixStat.SwimSpeedPct: return ru ? "скорости плавания" : "swim speed";
                case AffixStat.DodgeStaminaPct: return ru ? "экономии рывка" : "dodge stamina";
                case AffixStat.BlockStaminaPct: return ru ? "экономии блока" : "block stamina";
                case AffixStat.ParryBonusPct: return ru ? "силы парирования" : "parry power";
                case AffixStat.BackstabPct: return ru ? "урона в спину" : "backstab damage";
                case AffixStat.BossDamagePct: return ru ? "урона по боссам" : "boss damage";
                case AffixStat.AnimalDamagePct: return ru ? "урона по зверям" : "beast damage";
                case AffixStat.UndeadDamagePct: return ru ? "урона по нежити" : "undead damage";
                case AffixStat.PickaxeDamagePct: return ru ? "урона киркой" : "pickaxe damage";
                case AffixStat.ChopDamagePct: return ru ? "урона рубке" : "chopping damage";
                case AffixStat.BowDamagePct: return ru ? "урона из лука" : "bow damage";
                case AffixStat.SpellDamagePct: return ru ? "урона заклинаний" : "spell damage";
                case AffixStat.ArmorPenPct: return ru ? "пробития брони" : "armor penetration";
                case AffixStat.LowHealthDamagePct: return ru ? "урона при низком HP" : "low-health damage";
                case AffixStat.FoodDurationPct: return ru ? "длительности еды" : "food duration";
                case AffixStat.FoodRegenPct: return ru ? "пользы от еды" : "food value";
                case AffixStat.RestedBonusPct: return ru ? "комфорта" : "comfort";
                case AffixStat.ExplosionResistPct: return ru ? "сопр. взрывам" : "blast resistance";
                case AffixStat.SneakDamagePct: return ru ? "урона из скрытности" : "sneak damage";
                case AffixStat.CarryWeight: return ru ? "грузоподъёмности" : "carry weight";
                default: return "";
            }
        }

        public static string FormatStat(AffixStat stat, float value, bool percent, bool ru)
        {
            // Invariant culture with '0.#' keeps a dot as separator and at most one decimal
            // whatever the game's locale. Example: 12.34 as a percent gives '12.3%', and 10.0
            // gives '10'; the '+' is added in front in every case.
            string num = percent
                ? value.ToString("0.#", CultureInfo.InvariantCulture) + "%"
                : value.ToString("0.#", CultureInfo.InvariantCulture);
            string label = StatName(stat, ru);
            return "+" + num + (label.Length > 0 ? " " + label : "");
        }

        internal static float RarityWeight(AffixRarity rarity)
        {
            int index = (int)rarity;
            float[] w = Settings.RarityWeights;
            // The configured table is used only when it covers this rarity's index; otherwise the
            // defaults are read. An index outside the defaults as well returns 0, and negative
            // configured weights clamp to 0. Example with defaults: index 2 returns 8.
            if (w == null || index < 0 || index >= w.Length)
            {
                w = DefaultRarityWeights;
            }
            return index < 0 || index >= w.Length ? 0f : Math.Max(0f, w[index]);
        }

        private static AffixDef PickWeighted(AffixDef[] defs, bool mythicAllowed = true)
        {
            // Two-stage draw: first a rarity, weighted by the rarity weights among rarities that
            // actually occur in defs, then a uniform pick inside that rarity's bucket. A rarity's
            // chance does not grow with the number of defs it holds.
            if (defs == null || defs.Length == 0)
            {
                return null;
            }
            int rarityCount = DefaultRarityWeights.Length;
            float[] rw = Settings.RarityWeights;
            // Configured weights are used only if they cover every default rarity; unlike
            // RarityWeight, a short table is replaced as a whole rather than per index.
            if (rw == null || rw.Length < rarityCount)
            {
                rw = DefaultRarityWeights;
            }
            float[] effective = new float[rarityCount];
            float total = 0f;
            for (int r = 0; r < rarityCount; r++)
            {
                // With mythicAllowed false the Mythic rarity gets no weight, so the weighted stage
                // never chooses its bucket.
                if (!mythicAllowed && r == (int)AffixRarity.Mythic)
                {
                    continue;
                }
                float w = Math.Max(0f, rw[r]);
                if (w <= 0f)
                {
                    continue;
                }
                bool exists = false;
                for (int i = 0; i < defs.Length; i++)
                {
                    if ((int)defs[i].Rarity == r)
                    {
                        exists = true;
                        break;
                    }
                }
                // Weights of rarities absent from defs are dropped, so the draw is renormalized
                // over what can be returned. Example: defs holding only the first two rarities
                // with default weights 60 and 30 give a total of 90, so the second bucket wins one
                // time in three.
                if (exists)
                {
                    effective[r] = w;
                    total += w;
                }
            }
            if (total <= 0f)
            {
                // When no rarity has a positive weight, for example every configured weight is
                // zero, the draw becomes a uniform pick over all defs.
                return defs[UnityEngine.Random.Range(0, defs.Length)];
            }
            // Subtracting weights in order finds the rarity whose slice contains pick. Example:
            // total 90 and pick 70 leave 10 after the first weight of 60 and −20 after the second
            // of 30, so the second rarity is chosen. If rounding keeps pick above zero, chosen
            // ends on the last weighted rarity.
            float pick = UnityEngine.Random.Range(0f, total);
            int chosen = 0;
            for (int r = 0; r < rarityCount; r++)
            {
                if (effective[r] <= 0f)
                {
                    continue;
                }
                pick -= effective[r];
                chosen = r;
                if (pick <= 0f)
                {
                    break;
                }
            }
            List<AffixDef> bucket = new List<AffixDef>(8);
            for (int i = 0; i < defs.Length; i++)
            {
                if ((int)defs[i].Rarity == chosen)
                {
                    bucket.Add(defs[i]);
                }
            }
            // Unity's integer Range excludes its upper bound, so the index always lands inside the
            // bucket or the defs array.
            return bucket.Count > 0 ? bucket[UnityEngine.Random.Range(0, bucket.Count)] : defs[UnityEngine.Random.Range(0, defs.Length)];
        }

        public static Affix Roll(int tier, AffixPool pool, WeaponKind kind = WeaponKind.All, bool allowMythic = true)
        {
            // Tier is clamped to 1..MaxTier, so a tier of 0 rolls as tier 1 and a tier of 9 rolls
            // as tier 5.
            tier = Math.Max(1, Math.Min(MaxTier, tier));
            // ForPool falls back to the pool alone and then to All, so a def comes back whenever
            // the catalog is non-empty.
            AffixDef def = PickWeighted(ForPool(pool, kind), allowMythic);
            if (def == null)
            {
                return null;
            }
            // Any def with stats, including Mix defs that also proc, rolls the stat range 4t–6t;
            // only pure proc defs roll 6t–9t. RollRange and RollValue use the same split, which
            // keeps RollQuality readings consistent with rolled values.
            float roll = def.Stats.Length > 0 ? RollStatValue(def, tier) : RollProcValue(tier);
            return new Affix(def.Id, tier, roll);
        }

        // Случайное значение для аффикса без привязки к предмету (для меню)
        public static float RollValue(AffixDef def, int tier)
        {
            // Tier is clamped as in Roll before anything else; a null def yields 0 rather than
            // throwing.
            tier = Math.Max(1, Math.Min(MaxTier, tier));
            if (def == null)
            {
                return 0f;
            }
            return def.Stats.Length == 0 ? RollProcValue(tier) : RollStatValue(def, tier);
        }

        private static float RollStatValue(AffixDef def, int tier)
        {
            // Uniform over [4t, 6t], since Unity's float Range includes both ends; tier 3 gives 12
            // to 18.
            return 4f * tier + UnityEngine.Random.Range(0f, 2f * tier);
        }

        private static float RollProcValue(int tier)
        {
            // Uniform over [6t, 9t]; tier 3 gives 18 to 27. Describe later multiplies this by the
            // def's ProcWeight for the shown magnitude.
            return 6f * tier + UnityEngine.Random.Range(0f, 3f * tier);
        }

        // Мин-макс диапазон значения для аффикса и тира (с учётом множителя силы)
        public static void RollRange(AffixDef def, int tier, out float min, out float max)
        {
            // Uses the same tier clamp and proc/stat split as Roll, with both ends multiplied by
            // AffixPower, so ranges and Describe values are on one scale. Example: a stat def at
            // tier 5 with power 1.5 spans 30 to 45; a pure proc def at tier 2 with power 1 spans
            // 12 to 18.
            tier = Math.Max(1, Math.Min(MaxTier, tier));
            if (def == null)
            {
                min = 0f;
                max = 0f;
                return;
            }
            bool proc = def.Stats.Length == 0;
            float power = Settings.AffixPower != null ? Settings.AffixPower.Value : 1f;
            min = (proc ? 6f : 4f) * tier * power;
            max = (proc ? 9f : 6f) * tier * power;
        }

        // Форматирование числа без учёта '+' и подписи стата; percent — добавляет '%'
        public static string FormatRangeValue(float min, float max, bool percent)
        {
            string mn = FormatNumber(min, percent);
            string mx = FormatNumber(max, percent);
            // Ends that print the same after rounding to one decimal collapse to a single number.
            // Example: 8 and 12 with percent give '8%–12%', while 8.01 and 8.04 both print '8' and
            // give just '8'.
            return mn == mx ? mn : mn + "–" + mx;
        }

        // Диапазон значения для конкретного стата
        public static string FormatRange(AffixStat stat, float min, float max, bool percent, bool ru)
        {
            string label = StatName(stat, ru);
            // Range form of FormatStat: DamagePct with min 8, max 12 and percent on reads '+8%–12%
            // damage' in English.
            return "+" + FormatRangeValue(min, max, percent) + (label.Length > 0 ? " " + label : "");
        }

        private static string FormatNumber(float value, bool percent)
        {
            string num = value.ToString("0.#", CultureInfo.InvariantCulture);
            return percent ? num + "%" : num;
        }

        public static Affix RollForLevel(int level, AffixPool pool, int minTier = 1, WeaponKind kind = WeaponKind.All, bool allowMythic = true)
        {
            // Level caps the tier via TierForLevel, and levels below 1 count as 1. A minTier above
            // the cap is lowered to the cap, so a high floor never blocks a roll.
            int cap = TierForLevel(Math.Max(1, level));
            int start = Math.Max(1, Math.Min(cap, minTier));
            // When the floor reaches the cap there is nothing to weight; for example level 3 has
            // cap 1 and always rolls tier 1.
            if (start >= cap)
            {
                return Roll(cap, pool, kind, allowMythic);
            }
            float total = 0f;
            // Sums TierWeights for tiers start..cap. Example: level 10 gives cap 3, and with
            // minTier 1 the total is 50 + 28 + 14 = 92.
            for (int t = start - 1; t < cap; t++)
            {
                total += TierWeights[t];
            }
            float pick = UnityEngine.Random.Range(0f, total);
            for (int t = start - 1; t < cap; t++)
            {
                // Walks the same tiers subtracting weights. With total 92 and pick 60, tier 1
                // leaves 10 and tier 2 drops it to −18, so tier 2 is rolled. Lower tiers stay
                // likelier because their weights are larger.
                pick -= TierWeights[t];
                if (pick <= 0f)
                {
                    return Roll(t + 1, pool, kind, allowMythic);
                }
            }
            // Reached only when float rounding leaves pick above zero after the last tier; the cap
            // tier is rolled then.
            return Roll(cap, pool, kind, allowMythic);
        }

        // Случайный аффикс без повторов: повторный id переигрывается
        public static Affix RollForLevel(int level, AffixPool pool, IList<Affix> existing, int minTier = 1, WeaponKind kind = WeaponKind.All, bool allowMythic = true)
        {
            // The tier chosen by this first roll is kept even if the def has to be redrawn, so a
            // duplicate changes which affix appears but not its tier.
            Affix rolled = RollForLevel(level, pool, minTier, kind, allowMythic);
            if (rolled == null)
            {
                return null;
            }
            if (existing == null || existing.Count == 0)
            {
                return rolled;
            }

            // Ids compare case-insensitively, the same way ById does. Null entries in existing are
            // skipped.
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < existing.Count; i++)
            {
                if (existing[i] != null)
                {
                    used.Add(existing[i].Id);
                }
            }
            if (!used.Contains(rolled.Id))
            {
                return rolled;
            }

            // Rebuilds the candidate list the first roll drew from and removes ids already on the
            // item. If every candidate is taken, the duplicate roll is returned unchanged.
            AffixDef[] poolDefs = ForPool(pool, kind);
            List<AffixDef> free = new List<AffixDef>();
            for (int i = 0; i < poolDefs.Length; i++)
            {
                if (!used.Contains(poolDefs[i].Id))
                {
                    free.Add(poolDefs[i]);
                }
            }
            if (free.Count == 0)
            {
                return rolled;
            }
            // Rarity weighting applies again over the remaining defs, and allowMythic is passed
            // through. The value is then rerolled from the new def's own range at the kept tier.
            AffixDef def = PickWeighted(free.ToArray(), allowMythic);
            if (def == null)
            {
                return rolled;
            }
            float value = def.Stats.Length > 0 ? RollStatValue(def, rolled.Tier) : RollProcValue(rolled.Tier);
            return new Affix(def.Id, rolled.Tier, value);
        }

        public static AffixPool PoolFor(ItemDrop.ItemData item)
        {
            // Both lookups delegate to ItemCatalog; their results are the pool and kind that
            // ForPool, Roll and RollForLevel take.
            return ItemCatalog.PoolFor(item);
        }

        public static WeaponKind KindFor(ItemDrop.ItemData item)
        {
            return ItemCatalog.WeaponKindOf(item);
        }

        public static AffixDef[] ForPool(AffixPool pool, WeaponKind kind = WeaponKind.All)
        {
            // A def qualifies when it shares at least one pool bit and at least one kind bit with
            // the request. Example: pool Weapon with kind Missile keeps weapon defs whose Kinds
            // include Missile.
            List<AffixDef> defs = new List<AffixDef>();
            for (int i = 0; i < All.Length; i++)
            {
                if ((All[i].Pool & pool) != 0 && (All[i].Kinds & kind) != 0)
                {
                    defs.Add(All[i]);
                }
            }
            // If no def matches both filters, for example with kind None whose zero value matches
            // nothing, the kind filter is dropped and only pool bits are compared.
            if (defs.Count > 0)
            {
                return defs.ToArray();
            }
            for (int i = 0; i < All.Length; i++)
            {
                if ((All[i].Pool & pool) != 0)
                {
                    defs.Add(All[i]);
                }
            }
            // The last fallback returns the All array itself rather than a copy, so callers must
            // not write into the result.
            return defs.Count > 0 ? defs.ToArray() : All;
        }

        public static string PoolName(AffixPool pool)
        {
            bool ru = Settings.Russian.Value;
            bool w = (pool & AffixPool.Weapon) != 0;
            bool a = (pool & AffixPool.Armor) != 0;
            bool s = (pool & AffixPool.Shield) != 0;
            // Checks run in priority order: any Weapon bit wins, then Cloak, Ring and Backpack,
            // and only then Armor and Shield. A pool with none of these bits also reads as WEAPON.
            if (w)
            {
                return ru ? "ОРУЖИЕ" : "WEAPON";
            }
            if ((pool & AffixPool.Cloak) != 0)
            {
                return ru ? "ПЛАЩ" : "CLOAK";
            }
            if ((pool & AffixPool.Ring) != 0)
            {
                return ru ? "КОЛЬЦО" : "RING";
            }
            if ((pool & AffixPool.Backpack) != 0)
            {
                return ru ? "РЮКЗАК" : "BACKPACK";
            }
            if (a && s)
            {
                return ru ? "БРОНЯ · ЩИТ" : "ARMOR · SHIELD";
            }
            if (a)
            {
                return ru ? "БРОНЯ" : "ARMOR";
            }
            if (s)
            {
                return ru ? "ЩИТ" : "SHIELD";
            }
            return ru ? "ОРУЖИЕ" : "WEAPON";
        }

        public static string KindName(WeaponKind kind)
        {
            // All, Melee and None are matched exactly first; any other value is spelled out bit by
            // bit and joined with a middle dot. Example: Slash | Pierce gives 'SLASHING ·
            // PIERCING' in English.
            if (kind == WeaponKind.All)
            {
                return Settings.Russian.Value ? "ЛЮБОЕ" : "ANY";
            }
            if (kind == WeaponKind.Melee)
            {
                return Settings.Russian.Value ? "БЛИЖНИЙ БОЙ" : "MELEE";
            }
            if (kind == WeaponKind.None)
            {
                return "—";
            }
            List<string> parts = new List<string>(3);
            if ((kind & WeaponKind.Slash) != 0)
            {
                parts.Add(Settings.Russian.Value ? "РЕЖУЩИЙ" : "SLASHING");
            }
            if ((kind & WeaponKind.Pierce) != 0)
            {
                parts.Add(Settings.Russian.Value ? "КОЛЮЩИЙ" : "PIERCING");
            }
            if ((kind & WeaponKind.Blunt) != 0)
            {
                parts.Add(Settings.Russian.Value ? "ДРОБЯЩИЙ" : "BLUNT");
            }
            if ((kind & WeaponKind.Missile) != 0)
            {
                parts.Add(Settings.Russian.Value ? "СТРЕЛКОВЫЙ" : "MISSILE");
            }
            if ((kind & WeaponKind.Magic) != 0)
            {
                parts.Add(Settings.Russian.Value ? "МАГИЧЕСКИЙ" : "MAGIC");
            }
            return string.Join(" · ", parts.ToArray());
        }

        public static string KindExamples(WeaponKind kind, bool ru)
        {
            // Only exact values have examples; a combination such as Slash | Pierce falls to
            // 'mixed'.
            switch (kind)
            {
                case WeaponKind.Slash:
                    return ru ? "мечи, топоры" : "swords, axes";
                case WeaponKind.Pierce:
                    return ru ? "ножи, копья, древковое, кирки" : "knives, spears, polearms, pickaxes";
                case WeaponKind.Blunt:
                    return ru ? "булавы, кулаки" : "clubs, fists";
                case WeaponKind.Missile:
                    return ru ? "луки, арбалеты" : "bows, crossbows";
                case WeaponKind.Magic:
                    return ru ? "посохи, скипетры" : "staves, sceptres";
                case WeaponKind.Melee:
                    return ru ? "любое ближнее" : "any melee";
                case WeaponKind.All:
                    return ru ? "любое оружие" : "any weapon";
                default:
                    return ru ? "смешанное" : "mixed";
            }
        }

        public static string RarityName(AffixRarity rarity, bool ru)
        {
            // Common and any unlisted rarity value both show as Common.
            switch (rarity)
            {
                case AffixRarity.Uncommon: return ru ? "Необычный" : "Uncommon";
                case AffixRarity.Rare: return ru ? "Редкий" : "Rare";
                case AffixRarity.Epic: return ru ? "Эпический" : "Epic";
                case AffixRarity.Legendary: return ru ? "Легендарный" : "Legendary";
                case AffixRarity.Mythic: return ru ? "Мифический" : "Mythic";
                default: return ru ? "Обычный" : "Common";
            }
        }

        public static Color RarityColor(AffixRarity rarity)
        {
            // Keyed the same way as RarityName; Common and unlisted values get the grey default.
            switch (rarity)
            {
                case AffixRarity.Uncommon: return new Color(0.35f, 0.95f, 0.45f);
                case AffixRarity.Rare: return new Color(0.30f, 0.65f, 1.00f);
                case AffixRarity.Epic: return new Color(0.75f, 0.45f, 1.00f);
                case AffixRarity.Legendary: return new Color(1.00f, 0.72f, 0.20f);
                case AffixRarity.Mythic: return new Color(1.00f, 0.30f, 0.20f);
                default: return new Color(0.78f, 0.76f, 0.70f);
            }
        }

        public static AffixRarity RarityOf(string id)
        {
            AffixDef def = Def(id);
            // Unknown, null or empty ids report Common rather than failing.
            return def != null ? def.Rarity : AffixRarity.Common;
        }

        public static int TierForLevel(int level)
        {
            // Tier bands: levels up to 4 give tier 1, 5–8 tier 2, 9–12 tier 3, 13–16 tier 4, and
            // 17 or more tier 5, which equals MaxTier. Zero and negative levels give tier 1.
            if (level >= 17)
            {
                return 5;
            }
            if (level >= 13)
            {
                return 4;
            }
            if (level >= 9)
            {
                return 3;
            }
            if (level >= 5)
            {
                return 2;
            }
            return 1;
        }

        public static int SlotsForLevel(int level)
        {
            // Slot bands: below level 3 no slots, 3–5 one, 6–8 two, 9–11 three, 12–14 four, 15–17
            // five, and 18 or more MaxSlots. Example: level 10 gives three slots and, from
            // TierForLevel, tier 3.
            if (level >= 18)
            {
                return MaxSlots;
            }
            if (level >= 15)
            {
                return 5;
            }
            if (level >= 12)
            {
                return 4;
            }
            if (level >= 9)
            {
                return 3;
            }
            if (level >= 6)
            {
                return 2;
            }
            return level >= 3 ? 1 : 0;
        }

        public static string Serialize(Affix[] slots)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // Always writes MaxSlots fields, so even an empty item has five separators. Null or
            // missing slots leave an empty field, which keeps each affix at its slot index:
            // affixes only in slots 0 and 2 produce 'first;;second;;;'. Entries past MaxSlots are
            // not written.
            for (int i = 0; i < MaxSlots; i++)
            {
                if (i > 0)
                {
                    sb.Append(';');
                }
                Affix a = slots != null && i < slots.Length ? slots[i] : null;
                if (a != null)
                {
                    // Appends the affix's ToString; Deserialize reads a field back only when that
                    // text is 'id:tier:value' with numbers in invariant-culture form.
                    sb.Append(a);
                }
            }
            return sb.ToString();
        }

        public static Affix[] Deserialize(string raw)
        {
            Affix[] slots = new Affix[MaxSlots];
            // Null or empty input yields MaxSlots empty slots; the returned array always has
            // MaxSlots entries.
            if (string.IsNullOrEmpty(raw))
            {
                return slots;
            }
            string[] parts = raw.Split(';');
            // Fields beyond MaxSlots are ignored, and a shorter string leaves the remaining slots
            // null.
            for (int i = 0; i < MaxSlots && i < parts.Length; i++)
            {
                string[] fields = parts[i].Split(':');
                // A field with fewer than three ':' parts leaves its slot null; parts after the
                // third are ignored.
                if (fields.Length < 3)
                {
                    continue;
                }
                int tier;
                float value;
                // A slot is filled only when tier and value parse in invariant culture and the id
                // exists in the catalog; ids not in the catalog are dropped on load. The tier is
                // taken as stored, without clamping.
                if (int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out tier)
                    && float.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                    && Def(fields[0]) != null)
                {
                    slots[i] = new Affix(fields[0], tier, value);
                }
            }
            return slots;
        }

        public static void AddBonuses(IEnumerable<Affix> affixes, ref Bonuses bonuses)
        {
            if (affixes == null)
            {
                return;
            }
            // AffixPower is read once, so every affix in one call uses the same factor.
            float power = Settings.AffixPower != null ? Settings.AffixPower.Value : 1f;
            // One counter per single-school kind, in the index order SingleSchool returns:
            // slashing, piercing, blunt, missile, magic.
            int[] schools = new int[5];
            foreach (Affix affix in affixes)
            {
                AffixDef def = Def(affix != null ? affix.Id : null);
                if (def == null)
                {
                    continue;
                }
                float value = affix.Value * power;
                for (int i = 0; i < def.Stats.Length; i++)
                {
                    StatWeight sw = def.Stats[i];
                    // Every stat entry is passed on as value × power × weight, and nothing here
                    // resets bonuses, so totals add onto whatever the caller passed in. Example at
                    // power 1: thick_skinned at value 20 adds 12 to ArmorPct and 8 to
                    // DamageReductionPct.
                    bonuses.AddStat(sw.Stat, value * sw.Weight);
                }
                // Only affixes whose Kinds equals exactly one school count; multi-school, Melee or
                // other kind values add nothing toward synergy.
                int school = SingleSchool(def.Kinds);
                if (school >= 0)
                {
                    schools[school]++;
                }
            }
            // Synergy is applied once after all affixes are counted, so the order of the affixes
            // does not change the result.
            AddSchoolSynergy(schools, ref bonuses);
        }

        private static int SingleSchool(WeaponKind kinds)
        {
            // Exact equality, not a bit test, so Slash | Pierce returns −1. The index order must
            // match the name arrays in SynergyText and the cases in AddSchoolSynergy.
            if (kinds == WeaponKind.Slash)
            {
                return 0;
            }
            if (kinds == WeaponKind.Pierce)
            {
                return 1;
            }
            if (kinds == WeaponKind.Blunt)
            {
                return 2;
            }
            if (kinds == WeaponKind.Missile)
            {
                return 3;
            }
            if (kinds == WeaponKind.Magic)
            {
                return 4;
            }
            return -1;
        }

        private static void AddSchoolSynergy(int[] schools, ref Bonuses bonuses)
        {
            for (int i = 0; i < schools.Length; i++)
            {
                if (schools[i] < SynergyThreshold)
                {
                    continue;
                }
                // A count of 3 gives 5, 4 gives 8, and 5 or more give 12.
                float bonus = schools[i] >= 5 ? 12f : (schools[i] >= 4 ? 8f : 5f);
                // Slashing, piercing and blunt add the whole bonus to DamagePct. Missile and magic
                // add it to their own damage stat and half of it to DamagePct; example: four
                // missile affixes add 8 to BowDamagePct and 4 to DamagePct. Each school is checked
                // on its own, so two schools can both pay out.
                switch (i)
                {
                    case 0:
                    case 1:
                    case 2:
                        bonuses.DamagePct += bonus;
                        break;
                    case 3:
                        bonuses.BowDamagePct += bonus;
                        bonuses.DamagePct += bonus * 0.5f;
                        break;
                    case 4:
                        bonuses.SpellDamagePct += bonus;
                        bonuses.DamagePct += bonus * 0.5f;
                        break;
                }
            }
        }

        public static string SynergyText(IEnumerable<Affix> affixes, bool ru)
        {
            if (affixes == null)
            {
                return "";
            }
            int[] schools = new int[5];
            // Counts schools the same way AddBonuses does, so the text appears under the same
            // conditions as the synergy bonus.
            foreach (Affix affix in affixes)
            {
                AffixDef def = Def(affix != null ? affix.Id : null);
                int school = def != null ? SingleSchool(def.Kinds) : -1;
                if (school >= 0)
                {
                    schools[school]++;
                }
            }
            string[] namesRu = { "режущая", "колющая", "дробящая", "стрелковая", "магическая" };
            string[] namesEn = { "slashing", "piercing", "blunt", "missile", "magic" };
            // Returns only the first school in index order that reaches the threshold, with its
            // full bonus; three blunt affixes read 'Synergy: blunt school +5% damage'. The result
            // is empty when no school qualifies.
            for (int i = 0; i < schools.Length; i++)
            {
                if (schools[i] >= SynergyThreshold)
                {
                    float bonus = schools[i] >= 5 ? 12f : (schools[i] >= 4 ? 8f : 5f);
                    string name = ru ? namesRu[i] : namesEn[i];
                    return ru
                        ? string.Format("Синергия: {0} школа +{1:0}% урона", name, bonus)
                        : string.Format("Synergy: {0} school +{1:0}% damage", name, bonus);
                }
            }
            return "";
        }

        private static StatWeight[] S(params StatWeight[] weights)
        {
            // Returns the params array as given, so S() with no arguments yields the empty stat
            // list used by pure proc defs.
            return weights;
        }

        private static StatWeight W(AffixStat stat, float weight = 1f)
        {
            // Weight defaults to 1, so W(stat) passes the rolled value through in full.
            return new StatWeight(stat, weight);
        }

        private static AffixDef Stat(string id, AffixPool pool, string ru, string en, params StatWeight[] stats)
        {
            // Pure stat def: no proc, zero chance, cooldown and proc weight, not percent, and no
            // hints.
            return new AffixDef(id, pool, S(stats), AffixProc.None, 0f, 0f, 0f, false, ru, en);
        }

        private static AffixDef Proc(string id, AffixPool pool, AffixProc proc, float chancePerTier, float cooldown,
            float weight, bool percent, string ru, string en, string hintRu, string hintEn)
        {
            // Pure proc def with an empty stat list, so Roll uses the proc range for it and
            // Describe shows only its hint.
            return new AffixDef(id, pool, S(), proc, chancePerTier, cooldown, weight, percent, ru, en, hintRu, hintEn);
        }

        private static AffixDef Mix(string id, AffixPool pool, AffixProc proc, float chancePerTier, float cooldown,
            float weight, bool percent, string ru, string en, string hintRu, string hintEn, params StatWeight[] stats)
        {
            // Stats plus proc. Because Stats is non-empty it rolls the stat range; passing
            // AffixProc.None with null hints gives a multi-stat def with names only.
            return new AffixDef(id, pool, S(stats), proc, chancePerTier, cooldown, weight, percent, ru, en, hintRu, hintEn);
        }

        private static AffixDef[] BuildCatalog()
        {
            // The catalog is built in three passes: base entries plus AddCatalogExtras, then
            // SetKinds and SetRarity rewrite named entries, and finally ById is rebuilt from the
            // finished list. AddCatalogExtras runs before the rewrites, so its entries can be
            // named in them.
            List<AffixDef> defs = new List<AffixDef>();
            // A stat weight of 1 shows the full rolled value; hunters_mark at value 12 reads '+12%
            // beast damage'.
            defs.Add(Stat("hunters_mark", AffixPool.Weapon, "Метка охотника", "Hunter's Mark", W(AffixStat.AnimalDamagePct)));
            defs.Add(Mix("precise_draw", AffixPool.Weapon, AffixProc.None, 0f, 0f, 0f, false, "Точный натяг", "Precise Draw", null, null, W(AffixStat.BowDamagePct, 0.8f), W(AffixStat.StaminaRegenPct, 0.2f)));
            defs.Add(Proc("heavy_stagger", AffixPool.Weapon, AffixProc.Stagger, 0.05f, 7f, 1f, false, "Тяжёлый удар", "Heavy Stagger", "шанс {1:0.#}%: оглушает цель", "chance {1:0.#}%: staggers the target"));
            // The hint has no {1}, so neither chance nor cooldown is printed; with proc weight 0.4
            // a value of 15 reads 'returns 6% damage as health'.
            defs.Add(Proc("bloodlust", AffixPool.Weapon, AffixProc.Lifesteal, 1f, 0f, 0.4f, true, "Жажда крови", "Bloodlust", "возвращает {0:0.#}% урона здоровьем", "returns {0:0.#}% damage as health"));
            defs.Add(Mix("piercing_strike", AffixPool.Weapon, AffixProc.None, 0f, 0f, 0f, false, "Пронзающий удар", "Piercing Strike", null, null, W(AffixStat.ArmorPenPct, 0.7f), W(AffixStat.DamagePct, 0.2f)));
            defs.Add(Mix("hallowed_spirit", AffixPool.Weapon, AffixProc.None, 0f, 0f, 0f, false, "Священный дух", "Hallowed Spirit", null, null, W(AffixStat.UndeadDamagePct, 0.7f), W(AffixStat.Spirit, 0.5f)));
            defs.Add(Proc("frostbite_strike", AffixPool.Weapon, AffixProc.Frostbite, 0.35f, 0f, 0.7f, false, "Ледяной укус", "Frostbite Strike", "наносит +{0:0.#} мороза и замедляет", "deals +{0:0.#} frost and slows"));
            defs.Add(Proc("hellfire_burn", AffixPool.Weapon, AffixProc.Ignite, 0.35f, 0f, 0.7f, false, "Адское пламя", "Hellfire Burn", "наносит +{0:0.#} огня и поджигает", "deals +{0:0.#} fire and ignites"));
            defs.Add(Proc("thors_voice", AffixPool.Weapon, AffixProc.ChainLightning, 0.2f, 5f, 0.8f, false, "Голос Тора", "Thor's Voice", "шанс {1:0.#}%: цепная молния на {0:0.#} урона", "chance {1:0.#}%: chain lightning for {0:0.#}"));
            defs.Add(Mix("channeler_eitr", AffixPool.Weapon, AffixProc.None, 0f, 0f, 0f, false, "Проводник эйтра", "Channeler", null, null, W(AffixStat.EitrRegenPct, 0.7f), W(AffixStat.SpellDamagePct, 0.5f)));
            defs.Add(Proc("serrated_edge", AffixPool.Weapon, AffixProc.Bleed, 0.3f, 0f, 0.5f, false, "Зазубренное лезвие", "Serrated Edge", "шанс {1:0.#}%: кровотечение на {0:0.#} урона", "chance {1:0.#}%: bleed for {0:0.#}"));
            defs.Add(Mix("duelist_focus", AffixPool.Weapon, AffixProc.None, 0f, 0f, 0f, false, "Стойка дуэлянта", "Duelist Focus", null, null, W(AffixStat.DamagePct, 0.5f), W(AffixStat.ParryBonusPct, 0.5f)));
            defs.Add(Proc("pushback_wave", AffixPool.Weapon, AffixProc.Knockback, 0.2f, 8f, 1f, false, "Волна отбрасывания", "Pushback Wave", "шанс {1:0.#}%: отбрасывает врагов", "chance {1:0.#}%: knocks enemies back"));
            defs.Add(Mix("gale_force", AffixPool.Weapon, AffixProc.None, 0f, 0f, 0f, false, "Сила ветра", "Gale Force", null, null, W(AffixStat.StaminaRegenPct, 0.7f), W(AffixStat.MoveSpeedPct, 0.15f)));
            defs.Add(Proc("rooting_strike", AffixPool.Weapon, AffixProc.Root, 0.15f, 9f, 1f, false, "Сковывающий удар", "Rooting Strike", "шанс {1:0.#}%: обездвиживает цель", "chance {1:0.#}%: roots the target"));
            defs.Add(Stat("backstabber_pro", AffixPool.Weapon, "Мастер спины", "Backstabber", W(AffixStat.BackstabPct), W(AffixStat.SneakDamagePct, 0.4f)));
            defs.Add(Stat("boss_bane", AffixPool.Weapon, "Погибель боссов", "Boss Bane", W(AffixStat.BossDamagePct)));
            defs.Add(Proc("shattering_blow", AffixPool.Weapon, AffixProc.ArmorBreak, 0.2f, 10f, 1f, true, "Дробящий удар", "Shattering Blow", "шанс {1:0.#}%: снижает броню на {0:0.#}%", "chance {1:0.#}%: reduces armor by {0:0.#}%"));
            defs.Add(Proc("phantom_strike", AffixPool.Weapon, AffixProc.ExtraHit, 0.12f, 4f, 0.6f, true, "Призрачный удар", "Phantom Strike", "шанс {1:0.#}%: повторный удар на {0:0.#}% урона", "chance {1:0.#}%: extra hit for {0:0.#}% damage"));
            defs.Add(Proc("earth_shaker", AffixPool.Weapon, AffixProc.EarthSlam, 0.1f, 12f, 0.8f, false, "Землетряс", "Earth Shaker", "шанс {1:0.#}%: удар по земле на {0:0.#} урона", "chance {1:0.#}%: ground slam for {0:0.#}"));
            defs.Add(Proc("harpooner_static", AffixPool.Weapon, AffixProc.PullLightning, 0.18f, 7f, 0.7f, false, "Гарпун-разряд", "Harpooner Static", "шанс {1:0.#}%: притягивает и бьёт молнией на {0:0.#}", "chance {1:0.#}%: pulls and zaps for {0:0.#}"));
            defs.Add(Proc("soul_reaper", AffixPool.Weapon, AffixProc.SoulDrain, 0.15f, 4f, 0.6f, false, "Жнец душ", "Soul Reaper", "шанс {1:0.#}%: добивает слабую цель и лечит на {0:0.#}", "chance {1:0.#}%: executes and heals {0:0.#}"));
            defs.Add(Proc("vermin_host", AffixPool.Weapon, AffixProc.SummonVermin, 0.08f, 18f, 1f, false, "Хозяин паразитов", "Vermin Host", "шанс {1:0.#}%: призывает тварей своего биома", "chance {1:0.#}%: summons beasts of your biome"));
            defs.Add(Proc("echoing_strike", AffixPool.Weapon, AffixProc.Echo, 0.12f, 6f, 0.5f, true, "Эхо удара", "Echoing Strike", "шанс {1:0.#}%: эхо на {0:0.#}% урона", "chance {1:0.#}%: echo for {0:0.#}% damage"));
            // A Mix with a stat, so its value rolls 4t–6t; ParryBonusPct receives 0.6 of the value
            // and the slow hint shows 0.4 of it.
            defs.Add(Mix("chrono_parry", AffixPool.Weapon, AffixProc.ParrySlow, 0.25f, 8f, 0.4f, true, "Хроно-парирование", "Chrono Parry", "идеальный блок замедляет врагов на {0:0.#}%", "perfect block slows enemies by {0:0.#}%", W(AffixStat.ParryBonusPct, 0.6f)));
            defs.Add(Proc("phase_shift", AffixPool.Weapon, AffixProc.PhaseShift, 0.08f, 12f, 1f, false, "Фазовый сдвиг", "Phase Shift", "шанс {1:0.#}%: уклонение от удара", "chance {1:0.#}%: dodge the hit"));
            defs.Add(Proc("catalyst_wet", AffixPool.Weapon, AffixProc.Combust, 0.2f, 6f, 0.8f, false, "Мокрый катализатор", "Catalyst Wet", "шанс {1:0.#}%: взрыв пара на {0:0.#} урона", "chance {1:0.#}%: steam burst for {0:0.#}"));
            defs.Add(Proc("executioner_stagger", AffixPool.Weapon, AffixProc.Execute, 0.5f, 2f, 0.5f, false, "Казнь", "Executioner", "добивает цель ниже {0:0.#}% HP и оглушает", "executes below {0:0.#}% HP and staggers"));
            defs.Add(Proc("triumphant_strike", AffixPool.Weapon, AffixProc.OnKillBuff, 0.15f, 10f, 0.5f, true, "Триумф", "Triumphant Strike", "шанс {1:0.#}%: +{0:0.#}% урона на 10 с", "chance {1:0.#}%: +{0:0.#}% damage for 10 s"));
            defs.Add(Proc("decay_strike", AffixPool.Weapon, AffixProc.Decay, 0.3f, 0f, 0.6f, false, "Удар тлена", "Decay Strike", "шанс {1:0.#}%: яд на {0:0.#} урона", "chance {1:0.#}%: poison for {0:0.#}"));
            defs.Add(Proc("weakness_found", AffixPool.Weapon, AffixProc.Weakness, 0.25f, 6f, 0.3f, true, "Найденная слабость", "Weakness Found", "шанс {1:0.#}%: +{0:0.#}% урона по оглушённым", "chance {1:0.#}%: +{0:0.#}% vs staggered"));
            defs.Add(Proc("riposte_dodge", AffixPool.Weapon, AffixProc.Riposte, 0.2f, 8f, 0.6f, true, "Ответный рывок", "Riposte", "шанс {1:0.#}%: контратака после уклонения на {0:0.#}%", "chance {1:0.#}%: counter after dodge for {0:0.#}%"));
            defs.Add(Mix("giant_slayer", AffixPool.Weapon, AffixProc.GiantSlayer, 0.1f, 8f, 0.8f, true, "Убийца великанов", "Giant Slayer", "шанс {1:0.#}%: +{0:0.#}% урона по крупным врагам", "chance {1:0.#}%: +{0:0.#}% vs large foes", W(AffixStat.DamagePct, 0.3f)));
            defs.Add(Stat("ember_blade", AffixPool.Weapon, "Пламенный клинок", "Ember Blade", W(AffixStat.Fire, 0.45f), W(AffixStat.DamagePct, 0.15f)));
            defs.Add(Stat("rime_edge", AffixPool.Weapon, "Ледяная грань", "Rime Edge", W(AffixStat.Frost, 0.45f), W(AffixStat.StaminaRegenPct, 0.15f)));
            defs.Add(Stat("thunder_tip", AffixPool.Weapon, "Громовой наконечник", "Thunder Tip", W(AffixStat.Lightning, 0.45f), W(AffixStat.ArmorPenPct, 0.2f)));
            defs.Add(Stat("serpent_venom", AffixPool.Weapon, "Змеиный яд", "Serpent Venom", W(AffixStat.Poison, 0.5f), W(AffixStat.AnimalDamagePct, 0.15f)));
            defs.Add(Stat("ember_arrow", AffixPool.Weapon, "Тлеющая стрела", "Smouldering Arrow", W(AffixStat.Fire, 0.4f), W(AffixStat.BowDamagePct, 0.3f)));
            defs.Add(Stat("eitr_bolt", AffixPool.Weapon, "Эйтровая стрела", "Eitr Bolt", W(AffixStat.Lightning, 0.4f), W(AffixStat.SpellDamagePct, 0.35f)));
            defs.Add(Stat("long_shot", AffixPool.Weapon, "Дальний выстрел", "Long Shot", W(AffixStat.BowDamagePct, 0.6f), W(AffixStat.ArmorPenPct, 0.25f)));
            defs.Add(Stat("falcon_eye", AffixPool.Weapon, "Глаз сокола", "Falcon Eye", W(AffixStat.BowDamagePct, 0.45f), W(AffixStat.BackstabPct, 0.35f)));
            defs.Add(Stat("eitr_flow", AffixPool.Weapon, "Поток эйтра", "Eitr Flow", W(AffixStat.SpellDamagePct, 0.5f), W(AffixStat.EitrRegenPct, 0.3f)));
            defs.Add(Stat("runic_resonance", AffixPool.Weapon, "Рунический резонанс", "Runic Resonance", W(AffixStat.SpellDamagePct, 0.4f), W(AffixStat.Eitr, 0.3f)));
            defs.Add(Stat("widowmaker", AffixPool.Weapon, "Вдовий удар", "Widowmaker", W(AffixStat.DamagePct, 0.35f), W(AffixStat.LowHealthDamagePct, 0.5f)));
            defs.Add(Stat("berserkers_rage", AffixPool.Weapon, "Ярость берсерка", "Berserker's Rage", W(AffixStat.DamagePct, 0.3f), W(AffixStat.Stamina, 0.25f)));
            defs.Add(Stat("vampiric_edge", AffixPool.Weapon, "Клинок пиявки", "Vampiric Edge", W(AffixStat.DamagePct, 0.3f), W(AffixStat.UndeadDamagePct, 0.4f)));
            defs.Add(Proc("volley", AffixPool.Weapon, AffixProc.Volley, 0.12f, 6f, 0.8f, true, "Залп", "Volley", "шанс {1:0.#}%: выстрел выпускает ещё стрелу на {0:0.#}% урона", "chance {1:0.#}%: the shot fires an extra arrow for {0:0.#}% damage"));
            defs.Add(Proc("cleave", AffixPool.Weapon, AffixProc.Cleave, 0.15f, 5f, 1f, true, "Круговой удар", "Cleave", "шанс {1:0.#}%: задевает всех в конусе на {0:0.#}% урона", "chance {1:0.#}%: hits everything in a cone for {0:0.#}% damage"));
            defs.Add(Proc("warp_step", AffixPool.Weapon, AffixProc.WarpStep, 0.2f, 7f, 0.8f, false, "Шаг сквозь ткань", "Warp Step", "уклонение оставляет эйтровый взрыв на {0:0.#} урона", "dodging leaves an eitr burst for {0:0.#}"));
            defs.Add(Proc("blood_surge", AffixPool.Weapon, AffixProc.BloodSurge, 0.5f, 45f, 1.2f, true, "Кровавый прилив", "Blood Surge", "ниже 40% HP: +{0:0.#}% урона на 8 с", "below 40% HP: +{0:0.#}% damage for 8 s"));
            // Marked Mythic below; one value drives two stats and the proc. At value 30 and power
            // 1 that is +18% damage, +10.5 lightning and a 42-damage arc.
            defs.Add(Mix("ragnarok_edge", AffixPool.Weapon, AffixProc.ChainLightning, 0.3f, 4f, 1.4f, false, "Грань Рагнарёка", "Ragnarok Edge", "шанс {1:0.#}%: молния бьёт по цепи на {0:0.#}", "chance {1:0.#}%: lightning arcs for {0:0.#}", W(AffixStat.DamagePct, 0.6f), W(AffixStat.Lightning, 0.35f)));
            defs.Add(Mix("seidr_ascendant", AffixPool.Weapon, AffixProc.ExtraHit, 0.2f, 3f, 1.2f, true, "Восшедший сейд", "Seidr Ascendant", "шанс {1:0.#}%: второй удар на {0:0.#}% урона", "chance {1:0.#}%: a second strike for {0:0.#}% damage", W(AffixStat.DamagePct, 0.5f), W(AffixStat.LowHealthDamagePct, 0.4f)));
            defs.Add(Mix("ymirs_aegis", AffixPool.Armor | AffixPool.Shield, AffixProc.AbsorbImpact, 0.35f, 5f, 1.5f, true, "Эгида Имира", "Ymir's Aegis", "шанс {1:0.#}%: гасит удар и даёт {0:0.#}% брони", "chance {1:0.#}%: absorbs a hit and grants {0:0.#}% armor", W(AffixStat.ArmorPct, 0.8f), W(AffixStat.Health, 0.5f)));
            defs.Add(Stat("lightfoot", AffixPool.Armor | AffixPool.Shield, "Лёгкая поступь", "Lightfoot", W(AffixStat.MoveSpeedPct, 0.6f), W(AffixStat.FallDamageReductionPct, 0.4f)));
            defs.Add(Stat("refreshing_stamina", AffixPool.Armor | AffixPool.Shield, "Бодрость", "Refreshing Stamina", W(AffixStat.StaminaRegenPct)));
            defs.Add(Mix("shaded_stealth", AffixPool.Armor, AffixProc.None, 0f, 0f, 0f, false, "Тень", "Shaded", null, null, W(AffixStat.StealthPct, 0.8f), W(AffixStat.SneakDamagePct, 0.2f)));
            defs.Add(Stat("thick_skinned", AffixPool.Armor, "Толстая шкура", "Thick Skinned", W(AffixStat.ArmorPct, 0.6f), W(AffixStat.DamageReductionPct, 0.4f)));
            defs.Add(Stat("antivenom_proof", AffixPool.Armor | AffixPool.Shield, "Противоядие", "Antivenom Proof", W(AffixStat.PoisonResistPct)));
            defs.Add(Mix("ymirs_warmth", AffixPool.Armor, AffixProc.None, 0f, 0f, 0f, false, "Тепло Имира", "Ymir's Warmth", null, null, W(AffixStat.FrostResistPct, 0.8f), W(AffixStat.HealthRegenPct, 0.2f)));
            defs.Add(Stat("odins_fury", AffixPool.Armor | AffixPool.Shield, "Ярость Одина", "Odin's Fury", W(AffixStat.LowHealthDamagePct)));
            defs.Add(Stat("windrider_mobility", AffixPool.Armor, "Ветрокрылый", "Windrider", W(AffixStat.MoveSpeedPct, 0.8f), W(AffixStat.StaminaRegenPct, 0.2f)));
            defs.Add(Mix("yggdrasils_core", AffixPool.Armor, AffixProc.None, 0f, 0f, 0f, false, "Сердце Иггдрасиля", "Yggdrasil's Core", null, null, W(AffixStat.Health, 0.7f), W(AffixStat.HealthRegenPct, 0.3f)));
            defs.Add(Mix("deceiver_mist", AffixPool.Armor, AffixProc.None, 0f, 0f, 0f, false, "Обман тумана", "Deceiver Mist", null, null, W(AffixStat.StealthPct, 0.7f), W(AffixStat.MoveSpeedPct, 0.2f)));
            defs.Add(Mix("magma_core", AffixPool.Armor | AffixPool.Shield, AffixProc.MagmaAura, 0.5f, 2f, 0.5f, false, "Магмовое ядро", "Magma Core", "жжёт врагов рядом на {0:0.#} урона", "burns nearby enemies for {0:0.#}", W(AffixStat.FireResistPct, 0.6f)));
            defs.Add(Proc("phoenix_rise", AffixPool.Armor | AffixPool.Shield, AffixProc.Phoenix, 0.5f, 90f, 2f, true, "Восход Феникса", "Phoenix Rise", "при падении ниже 25% HP восстанавливает {0:0.#}% здоровья", "below 25% HP restores {0:0.#}% health"));
            defs.Add(Mix("absolute_zero_aura", AffixPool.Armor | AffixPool.Shield, AffixProc.FrostAura, 0.5f, 2f, 0.5f, false, "Аура абсолютного нуля", "Absolute Zero Aura", "замораживает врагов рядом на {0:0.#} урона", "freezes nearby enemies for {0:0.#}", W(AffixStat.FrostResistPct, 0.4f)));
            defs.Add(Stat("heavyweight_bulk", AffixPool.Armor, "Тяжёлая масса", "Heavyweight", W(AffixStat.ArmorPct, 0.7f), W(AffixStat.KnockbackResistPct, 0.4f)));
            defs.Add(Stat("shield_wall_block", AffixPool.Shield, "Стена щитов", "Shield Wall", W(AffixStat.BlockPct), W(AffixStat.BlockStaminaPct, 0.2f)));
            defs.Add(Mix("spike_armor_return", AffixPool.Armor | AffixPool.Shield, AffixProc.ThornReflect, 0.5f, 0f, 0.6f, true, "Шипастая броня", "Spike Armor", "возвращает {0:0.#}% полученного урона", "returns {0:0.#}% damage taken", W(AffixStat.ArmorPct, 0.3f)));
            defs.Add(Mix("kinetic_charge_shield", AffixPool.Shield, AffixProc.BlockCharge, 0.4f, 8f, 0.6f, true, "Кинетический заряд", "Kinetic Charge", "блок заряжает удар на {0:0.#}% урона", "block charges a strike for {0:0.#}% damage", W(AffixStat.BlockPct, 0.3f)));
            defs.Add(Mix("last_stand_shield", AffixPool.Shield, AffixProc.LastStand, 0.5f, 45f, 1.2f, true, "Последний рубеж", "Last Stand", "при HP ниже 30% даёт {0:0.#}% брони на 10 с", "below 30% HP grants {0:0.#}% armor for 10 s", W(AffixStat.BlockPct, 0.3f), W(AffixStat.ArmorPct, 0.3f)));
            defs.Add(Proc("einherjars_will_buff", AffixPool.Armor | AffixPool.Shield, AffixProc.Vengeance, 0.3f, 8f, 0.5f, true, "Воля эйнхерия", "Einherjar's Will", "блок даёт +{0:0.#}% урона на 8 с", "block grants +{0:0.#}% damage for 8 s"));
            defs.Add(Stat("stonewall_resistance", AffixPool.Armor | AffixPool.Shield, "Каменная стена", "Stonewall", W(AffixStat.StaggerResistPct, 0.8f), W(AffixStat.KnockbackResistPct, 0.2f)));
            defs.Add(Mix("impact_absorb_buff", AffixPool.Armor | AffixPool.Shield, AffixProc.AbsorbImpact, 0.25f, 6f, 0.5f, true, "Поглощение удара", "Impact Absorb", "шанс {1:0.#}%: поглощает удар и даёт {0:0.#}% брони", "chance {1:0.#}%: absorbs a hit and grants {0:0.#}% armor", W(AffixStat.DamageReductionPct, 0.4f)));
            defs.Add(Mix("second_wind_stamina", AffixPool.Armor, AffixProc.SecondWind, 0.35f, 20f, 1f, true, "Второе дыхание", "Second Wind", "при нехватке выносливости возвращает {0:0.#}% запаса", "when exhausted restores {0:0.#}% stamina", W(AffixStat.StaminaRegenPct, 0.4f)));
            defs.Add(Stat("acrobatic_dodge", AffixPool.Armor, "Акробатика", "Acrobatic Dodge", W(AffixStat.DodgeStaminaPct), W(AffixStat.MoveSpeedPct, 0.1f)));
            defs.Add(Mix("spook_invisibility", AffixPool.Armor, AffixProc.Invisibility, 0.5f, 2f, 1f, false, "Призрачная тень", "Spook", "в приседе маскирует вас от врагов", "crouching hides you from enemies", W(AffixStat.StealthPct, 0.6f)));
            defs.Add(Mix("deep_breath_water", AffixPool.Armor, AffixProc.WaterBreath, 0.5f, 2f, 1f, false, "Глубокий вдох", "Deep Breath", "позволяет дышать под водой", "lets you breathe underwater", W(AffixStat.SwimSpeedPct, 0.3f)));
            defs.Add(Stat("well_fed_buff", AffixPool.Armor, "Сытость", "Well Fed", W(AffixStat.FoodDurationPct, 0.8f), W(AffixStat.Health, 0.2f)));
            defs.Add(Mix("waterproof_rain", AffixPool.Armor, AffixProc.RainProof, 0.5f, 2f, 1f, false, "Дождевик", "Waterproof", "дождь и сырость не мешают", "rain and wet do not hinder you", W(AffixStat.PoisonResistPct, 0.2f)));
            defs.Add(Mix("night_stalker_buff", AffixPool.Armor, AffixProc.NightBuff, 0.5f, 2f, 0.35f, true, "Ночной охотник", "Night Stalker", "ночью +{0:0.#}% урона и скрытности", "at night +{0:0.#}% damage and stealth", W(AffixStat.StealthPct, 0.3f)));
            defs.Add(Mix("sun_blessed_buff", AffixPool.Armor, AffixProc.DayBuff, 0.5f, 2f, 0.35f, true, "Благословение солнца", "Sun Blessed", "днём +{0:0.#}% здоровья и регенерации", "by day +{0:0.#}% health and regen", W(AffixStat.HealthRegenPct, 0.2f)));
            defs.Add(Stat("storm_shield_buff", AffixPool.Armor | AffixPool.Shield, "Штормовой щит", "Storm Shield", W(AffixStat.LightningResistPct)));
            defs.Add(Mix("mana_shield_eitr", AffixPool.Armor | AffixPool.Shield, AffixProc.EitrShield, 0.5f, 0f, 0.8f, true, "Эйтровый щит", "Mana Shield", "{0:0.#}% урона оплачивается эйтром", "{0:0.#}% of damage is paid with eitr", W(AffixStat.Eitr, 0.4f)));
            defs.Add(Mix("warp_field_deflect", AffixPool.Armor | AffixPool.Shield, AffixProc.Deflect, 0.15f, 0f, 1f, false, "Поле искажения", "Warp Field", "шанс {1:0.#}%: отражает снаряд", "chance {1:0.#}%: deflects a projectile", W(AffixStat.DamageReductionPct, 0.2f)));
            defs.Add(Mix("eitr_trail_sprint", AffixPool.Armor, AffixProc.SprintTrail, 0.5f, 3f, 0.5f, true, "Эйтровый след", "Eitr Trail", "бег оставляет эйтровый след ({0:0.#} урона)", "sprinting leaves an eitr trail ({0:0.#} damage)", W(AffixStat.StaminaRegenPct, 0.3f)));
            defs.Add(Stat("mending", AffixPool.Armor, "Исцеление", "Mending", W(AffixStat.Regen, 0.5f), W(AffixStat.HealthRegenPct, 0.2f)));
            defs.Add(Stat("bone_flesh", AffixPool.Armor, "Костяная плоть", "Bone Flesh", W(AffixStat.Health, 0.5f), W(AffixStat.StaggerResistPct, 0.3f)));
            defs.Add(Stat("hearth_warmth", AffixPool.Armor, "Тепло очага", "Hearth Warmth", W(AffixStat.RestedBonusPct, 0.5f), W(AffixStat.FoodDurationPct, 0.3f)));
            defs.Add(Stat("heavy_step", AffixPool.Armor, "Тяжёлый шаг", "Heavy Step", W(AffixStat.KnockbackResistPct, 0.5f), W(AffixStat.ArmorPct, 0.25f), W(AffixStat.JumpHeightPct, 0.1f)));
            defs.Add(Stat("runes_of_warding", AffixPool.Armor, "Руны защиты", "Runes of Warding", W(AffixStat.ArmorPct, 0.4f), W(AffixStat.ExplosionResistPct, 0.35f), W(AffixStat.DurabilityPct, 0.15f)));
            defs.Add(Stat("hunters_pace", AffixPool.Armor, "Шаг охотника", "Hunter's Pace", W(AffixStat.MoveSpeedPct, 0.35f), W(AffixStat.StealthPct, 0.35f)));
            defs.Add(Stat("iron_stomach", AffixPool.Armor, "Железный желудок", "Iron Stomach", W(AffixStat.FoodRegenPct, 0.45f), W(AffixStat.Health, 0.25f)));
            defs.Add(Stat("swift_recovery", AffixPool.Armor, "Быстрое восстановление", "Swift Recovery", W(AffixStat.StaminaRegenPct, 0.45f), W(AffixStat.HealthRegenPct, 0.3f)));
            defs.Add(Stat("mirror_block", AffixPool.Shield, "Зеркальный блок", "Mirror Block", W(AffixStat.ParryBonusPct, 0.5f), W(AffixStat.BlockPct, 0.25f)));
            defs.Add(Stat("wardens_poise", AffixPool.Shield, "Стойкость стража", "Warden's Poise", W(AffixStat.BlockPct, 0.45f), W(AffixStat.KnockbackResistPct, 0.3f)));
            defs.Add(Stat("eitr_bulwark", AffixPool.Shield, "Эйтровый оплот", "Eitr Bulwark", W(AffixStat.Eitr, 0.4f), W(AffixStat.SpellDamagePct, 0.3f)));
            defs.Add(Proc("retribution_blast", AffixPool.Armor | AffixPool.Shield, AffixProc.Retribution, 0.15f, 8f, 1f, false, "Возмездие", "Retribution", "шанс {1:0.#}%: ответный огненный взрыв на {0:0.#} урона", "chance {1:0.#}%: retaliates with a fire blast for {0:0.#}"));
            defs.Add(Proc("ice_shell", AffixPool.Shield, AffixProc.IceShell, 0.25f, 6f, 1f, false, "Ледяной панцирь", "Ice Shell", "шанс {1:0.#}%: блок замораживает атакующего", "chance {1:0.#}%: a block freezes the attacker"));
            defs.Add(Stat("windwalker", AffixPool.Cloak, "Ветроход", "Windwalker", W(AffixStat.MoveSpeedPct, 0.6f), W(AffixStat.SwimSpeedPct, 0.2f)));
            defs.Add(Stat("road_mantle", AffixPool.Cloak, "Дорожный плащ", "Road Mantle", W(AffixStat.StaminaRegenPct, 0.5f), W(AffixStat.FallDamageReductionPct, 0.4f)));
            defs.Add(Mix("night_veil", AffixPool.Cloak, AffixProc.None, 0f, 0f, 0f, false, "Ночная вуаль", "Night Veil", null, null, W(AffixStat.StealthPct, 0.6f), W(AffixStat.SneakDamagePct, 0.2f)));
            defs.Add(Mix("rainward", AffixPool.Cloak, AffixProc.RainProof, 0.5f, 2f, 1f, false, "Дождевой покров", "Rainward", "дождь и сырость не мешают в пути", "rain and wet do not hinder your travel", W(AffixStat.PoisonResistPct, 0.2f)));
            defs.Add(Stat("sunshade", AffixPool.Cloak, "Солнечный полог", "Sunshade", W(AffixStat.FireResistPct, 0.5f), W(AffixStat.HealthRegenPct, 0.2f)));
            defs.Add(Stat("frost_fringe", AffixPool.Cloak, "Морозная бахрома", "Frost Fringe", W(AffixStat.FrostResistPct, 0.5f), W(AffixStat.Stamina, 0.3f)));
            defs.Add(Stat("light_stride", AffixPool.Cloak, "Лёгкий шаг", "Light Stride", W(AffixStat.JumpHeightPct, 0.4f), W(AffixStat.DodgeStaminaPct, 0.4f)));
            defs.Add(Mix("vagrant_luck", AffixPool.Cloak, AffixProc.None, 0f, 0f, 0f, false, "Удача странника", "Vagrant's Luck", null, null, W(AffixStat.RestedBonusPct, 0.5f), W(AffixStat.FoodDurationPct, 0.3f)));
            defs.Add(Stat("ember_ring", AffixPool.Ring, "Тлеющее кольцо", "Ember Ring", W(AffixStat.Fire, 0.4f), W(AffixStat.FireResistPct, 0.4f)));
            defs.Add(Stat("rime_ring", AffixPool.Ring, "Морозный перстень", "Rime Ring", W(AffixStat.Frost, 0.4f), W(AffixStat.FrostResistPct, 0.4f)));
            defs.Add(Stat("storm_ring", AffixPool.Ring, "Грозовой перстень", "Storm Ring", W(AffixStat.Lightning, 0.4f), W(AffixStat.LightningResistPct, 0.4f)));
            defs.Add(Stat("venom_ring", AffixPool.Ring, "Змеиный перстень", "Venom Ring", W(AffixStat.Poison, 0.4f), W(AffixStat.PoisonResistPct, 0.4f)));
            defs.Add(Stat("spirit_ring", AffixPool.Ring, "Перстень духов", "Spirit Ring", W(AffixStat.Spirit, 0.4f), W(AffixStat.SpellDamagePct, 0.3f)));
            defs.Add(Stat("blood_ring", AffixPool.Ring, "Кровавый перстень", "Blood Ring", W(AffixStat.Health, 0.5f), W(AffixStat.HealthRegenPct, 0.2f)));
            defs.Add(Stat("eitr_ring", AffixPool.Ring, "Эйтровый перстень", "Eitr Ring", W(AffixStat.Eitr, 0.5f), W(AffixStat.EitrRegenPct, 0.3f)));
            defs.Add(Stat("stamina_ring", AffixPool.Ring, "Перстень выносливости", "Stamina Ring", W(AffixStat.Stamina, 0.5f), W(AffixStat.StaminaRegenPct, 0.3f)));
            defs.Add(Mix("oath_ring", AffixPool.Ring, AffixProc.None, 0f, 0f, 0f, false, "Кольцо обета", "Oath Ring", null, null, W(AffixStat.Health, 0.4f), W(AffixStat.DamageReductionPct, 0.3f)));
            // CarryWeight is flat with weight 2; a tier 5 roll of 20–30 at power 1 adds 40 to 60
            // carry weight.
            defs.Add(Stat("pack_mule", AffixPool.Backpack, "Вьючная ноша", "Pack Mule", W(AffixStat.CarryWeight, 2f)));
            defs.Add(Stat("pack_hauler", AffixPool.Backpack, "Тягловая спина", "Pack Hauler", W(AffixStat.CarryWeight, 1.5f), W(AffixStat.Stamina, 0.3f)));
            defs.Add(Stat("camp_rest", AffixPool.Backpack, "Привал", "Camp Rest", W(AffixStat.RestedBonusPct, 0.5f), W(AffixStat.FoodDurationPct, 0.3f)));
            defs.Add(Stat("trail_ration", AffixPool.Backpack, "Дорожный паёк", "Trail Ration", W(AffixStat.FoodRegenPct, 0.45f), W(AffixStat.Health, 0.3f)));
            defs.Add(Stat("long_march", AffixPool.Backpack, "Долгий марш", "Long March", W(AffixStat.StaminaRegenPct, 0.45f), W(AffixStat.MoveSpeedPct, 0.2f)));
            defs.Add(Stat("steady_load", AffixPool.Backpack, "Устойчивый груз", "Steady Load", W(AffixStat.KnockbackResistPct, 0.45f), W(AffixStat.StaggerResistPct, 0.3f)));
            defs.Add(Stat("pack_hoard", AffixPool.Backpack, "Скарб", "Hoard", W(AffixStat.CarryWeight, 1.2f), W(AffixStat.StaminaRegenPct, 0.3f)));
            AddCatalogExtras(defs);

            // A def named in two SetKinds calls keeps the kinds from the last one. Defs never
            // named keep the kinds the AffixDef constructor gave them.
            SetKinds(defs, WeaponKind.Missile, "precise_draw", "long_shot", "falcon_eye", "ember_arrow", "volley");
            SetKinds(defs, WeaponKind.Magic, "channeler_eitr", "eitr_flow", "runic_resonance", "eitr_bolt");
            SetKinds(defs, WeaponKind.Slash | WeaponKind.Pierce, "serrated_edge", "executioner_stagger", "riposte_dodge");
            SetKinds(defs, WeaponKind.Slash, "duelist_focus", "widowmaker", "ember_blade", "vampiric_edge");
            SetKinds(defs, WeaponKind.Pierce, "piercing_strike", "harpooner_static", "rooting_strike", "rime_edge", "serpent_venom");
            SetKinds(defs, WeaponKind.Blunt, "heavy_stagger", "pushback_wave", "earth_shaker");
            SetKinds(defs, WeaponKind.Pierce | WeaponKind.Blunt, "shattering_blow");
            SetKinds(defs, WeaponKind.Melee, "backstabber_pro", "phantom_strike", "soul_reaper", "echoing_strike", "chrono_parry", "giant_slayer", "berserkers_rage", "cleave");

            // Defs named in no SetRarity call keep the rarity the constructor gave them. The
            // Mythic entries named below are the ones left out of the weighted draw when
            // allowMythic is false.
            SetRarity(defs, AffixRarity.Uncommon, "heavy_stagger", "frostbite_strike", "hellfire_burn", "serrated_edge", "rooting_strike", "decay_strike", "weakness_found", "pushback_wave", "ember_blade", "rime_edge", "thunder_tip", "serpent_venom", "ember_arrow", "eitr_bolt", "long_shot", "falcon_eye", "eitr_flow", "runic_resonance", "widowmaker", "berserkers_rage", "vampiric_edge", "runes_of_warding", "second_wind_stamina", "impact_absorb_buff", "spook_invisibility", "deep_breath_water", "waterproof_rain", "night_stalker_buff", "sun_blessed_buff", "eitr_trail_sprint", "night_veil", "rainward", "vagrant_luck", "light_stride", "ember_ring", "rime_ring", "storm_ring", "venom_ring", "pack_hauler", "camp_rest", "trail_ration", "long_march", "steady_load");
            SetRarity(defs, AffixRarity.Rare, "thors_voice", "phantom_strike", "shattering_blow", "harpooner_static", "soul_reaper", "echoing_strike", "chrono_parry", "catalyst_wet", "executioner_stagger", "triumphant_strike", "riposte_dodge", "giant_slayer", "magma_core", "absolute_zero_aura", "shield_wall_block", "spike_armor_return", "kinetic_charge_shield", "einherjars_will_buff", "retribution_blast", "volley", "cleave", "ice_shell", "warp_step", "blood_surge");
            SetRarity(defs, AffixRarity.Epic, "vermin_host", "phase_shift", "last_stand_shield", "odins_fury", "mana_shield_eitr", "warp_field_deflect", "bloodlust");
            SetRarity(defs, AffixRarity.Legendary, "phoenix_rise");
            SetRarity(defs, AffixRarity.Mythic, "ragnarok_edge", "seidr_ascendant", "ymirs_aegis");

            // Clear drops any earlier entries, including Probe defs, before indexing. If two defs
            // shared an id, the later would overwrite the earlier here while both stayed in All.
            ById.Clear();
            for (int i = 0; i < defs.Count; i++)
            {
                ById[defs[i].Id] = defs[i];
            }
            return defs.ToArray();
        }

        private static void SetKinds(List<AffixDef> list, WeaponKind kinds, params string[] ids)
        {
            for (int i = 0; i < ids.Length; i++)
            {
                string id = ids[i];
                // Case-insensitive id match, the same as ById; only the first matching entry is
                // changed.
                int index = list.FindIndex(cand => string.Equals(cand.Id, id, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                {
                    // A missing id logs a warning and the remaining ids are still applied.
                    Plugin.Log.LogWarning("SetKinds: аффикс «" + id + "» не найден.");
                    continue;
                }
                AffixDef d = list[index];
                // The def is rebuilt with only Kinds changed and Rarity copied, so a later
                // SetRarity keeps these kinds.
                list[index] = new AffixDef(d.Id, d.Pool, d.Stats, d.Proc, d.ProcChancePerTier, d.ProcCooldown, d.ProcWeight, d.ProcPercent, d.Ru, d.En, d.HintRu, d.HintEn, kinds, d.Rarity);
            }
        }

        private static void SetRarity(List<AffixDef> list, AffixRarity rarity, params string[] ids)
        {
            for (int i = 0; i < ids.Length; i++)
            {
                string id = ids[i];
                int index = list.FindIndex(cand => string.Equals(cand.Id, id, StringComparison.OrdinalIgnoreCase));
                if (index < 0)
                {
                    Plugin.Log.LogWarning("SetRarity: аффикс «" + id + "» не найден.");
                    continue;
                }
                AffixDef d = list[index];
                // Rebuilt with only Rarity changed; Kinds is copied, so kinds set by the earlier
                // SetKinds calls survive.
                list[index] = new AffixDef(d.Id, d.Pool, d.Stats, d.Proc, d.ProcChancePerTier, d.ProcCooldown, d.ProcWeight, d.ProcPercent, d.Ru, d.En, d.HintRu, d.HintEn, d.Kinds, rarity);
            }
        }

        /// <summary>
        /// Shared by Def, Probe and BuildCatalog. It must stay above All: static fields in this
        /// file initialize in textual order, and BuildCatalog clears and fills this dictionary
        /// while All is being initialized.
        /// </summary>
        private static readonly Dictionary<string, AffixDef> ById = new Dictionary<string, AffixDef>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Built once when the class initializes; ForPool filters it and its last fallback returns
        /// this same array.
        /// </summary>
        public static readonly AffixDef[] All = BuildCatalog();

        /// <summary>
        /// Relative weights for tiers 1 to 5, indexed by tier minus one. They sum to 100, so over
        /// the full range tier 1 comes half the time and tier 5 one time in fifty.
        /// </summary>
        private static float[] TierWeights = new float[] { 50f, 28f, 14f, 6f, 2f };

        /// <summary>
        /// One weight per rarity, indexed by the rarity's integer value. Its length sets how many
        /// rarities PickWeighted considers, and it is read whenever Settings.RarityWeights is
        /// missing or too short.
        /// </summary>
        internal static readonly float[] DefaultRarityWeights = new float[] { 60f, 30f, 8f, 1.8f, 0.2f, 0.05f };
    }
}
