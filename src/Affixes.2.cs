using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace SeidrEnchanting
{
    /// <summary>
    /// Affix catalog, rolling and persistence.
    ///
    /// An item holds up to six affix slots. Each affix is rolled at a tier from 1 to 5,
    /// and the tiers available grow with the item's level.
    ///
    /// A definition carries stat weights, a proc (an on-hit or conditional reaction with a
    /// per-tier chance and an optional cooldown), or both.
    /// </summary>
    public static class Affixes
    {
        /// <summary>The item has six slots; affixes may occupy all of them.</summary>
        public const int MaxSlots = 6;
        public const int MaxTier = 5;

        /// <summary>
        /// Returns null for a null or empty id and for an unknown id. The lookup ignores case, so
        /// "Bloodlust" and "bloodlust" resolve to the same definition.
        /// </summary>
        public static AffixDef Def(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            AffixDef def;
            return ById.TryGetValue(id, out def) ? def : null;
        }

        /// <summary>Cached definition that carries a single stat with weight 1.</summary>
        internal static AffixDef Probe(AffixStat stat)
        {
            // The "__probe_" prefix keeps these keys apart from the catalog ids. Probe entries go
            // into ById only, never into All, so ForPool and Roll never draw them, but Def and
            // Deserialize still accept their ids.
            string key = "__probe_" + stat;
            AffixDef cached;
            if (ById.TryGetValue(key, out cached)) return cached;
            // The definition is open to every pool and has no proc or hint text; its Ru and En
            // names are the key itself.
            var def = new AffixDef(key, AffixPool.Weapon | AffixPool.Armor | AffixPool.Shield,
                S(W(stat, 1f)), AffixProc.None, 0f, 0f, 0f, false, key, key, null, null);
            ById[key] = def;
            return def;
        }

        public static string Name(Affix affix)
        {
            AffixDef def = Def(affix != null ? affix.Id : null);
            return def == null ? "?" : (Settings.Russian.Value ? def.Ru : def.En);
        }

        /// <summary>
        /// Human-readable effect of the rolled instance: "+18% урона · шанс 9%: ...".
        /// Built from the instance's actual value, so the text matches what the affix gives.
        /// </summary>
        public static string Describe(Affix affix)
        {
            AffixDef def = Def(affix != null ? affix.Id : null);
            if (def == null) return "";
            bool ru = Settings.Russian.Value;
            float scale = Settings.AffixPower != null ? Settings.AffixPower.Value : 1f;
            // The AffixPower setting scales the value at display time only; the stored Affix.Value
            // stays as rolled. Example: a value of 20 with power 1.5 is shown as 30.
            float value = affix.Value * scale;

            var parts = new List<string>();
            for (int i = 0; i < def.Stats.Length; i++)
            {
                StatWeight sw = def.Stats[i];
                // A None entry contributes nothing to the text, so it is skipped rather than
                // printed as a bare number.
                if (sw.Stat == AffixStat.None) continue;
                parts.Add(FormatStat(sw.Stat, value * sw.Weight, IsPercent(sw.Stat), ru));
            }
            if (def.HasProc)
            {
                string hint = ru ? def.HintRu : def.HintEn;
                if (!string.IsNullOrEmpty(hint))
                {
                    // This is checked before formatting, because afterwards the placeholder is
                    // gone. Only hints that show the chance get the cooldown suffix; always-on
                    // effects such as auras stay without one.
                    bool hasValue = hint.IndexOf("{1", StringComparison.Ordinal) >= 0;
                    // Argument {0} is the scaled value times ProcWeight, and {1} is the proc
                    // chance for this tier as a percentage. Example: heavy_stagger at tier 3 gives
                    // 0.05 × 3 × 100 = 15, assuming Chance grows linearly with tier. A hint with a
                    // bad placeholder keeps its raw text instead of throwing.
                    try { hint = string.Format(CultureInfo.InvariantCulture, hint, value * def.ProcWeight, def.Chance(affix.Tier) * 100f); }
                    catch (FormatException) { }
                    parts.Add(hint);
                    // Cooldowns of 0.3 s or less are not shown, so zero-cooldown procs never get a
                    // "CD" suffix.
                    if (hasValue && def.Cooldown > 0.3f)
                        parts.Add(ru ? "КД " + def.Cooldown.ToString("0.#", CultureInfo.InvariantCulture) + " с"
                                     : "CD " + def.Cooldown.ToString("0.#", CultureInfo.InvariantCulture) + " s");
                }
            }
            // Both languages use the same separator.
            return string.Join(ru ? " · " : " · ", parts);
        }

        /// <summary>Whether the stat is shown as a percentage.</summary>
        public static bool IsPercent(AffixStat stat)
        {
            switch (stat)
            {
                case AffixStat.DamagePct: case AffixStat.ArmorPct: case AffixStat.MoveSpeedPct:
                case AffixStat.BlockPct: case AffixStat.DurabilityPct: case AffixStat.StaminaRegenPct:
                case AffixStat.EitrRegenPct: case AffixStat.HealthRegenPct: case AffixStat.StealthPct:
                case AffixStat.DamageReductionPct: case AffixStat.PoisonResistPct: case AffixStat.FrostResistPct:
                case AffixStat.FireResistPct: case AffixStat.LightningResistPct: case AffixStat.StaggerResistPct:
                case AffixStat.KnockbackResistPct: case AffixStat.FallDamageReductionPct:
                case AffixStat.JumpHeightPct: case AffixStat.SwimSpeedPct: case AffixStat.DodgeStaminaPct:
                case AffixStat.BlockStaminaPct: case AffixStat.ParryBonusPct: case AffixStat.BackstabPct:
                case AffixStat.BossDamagePct: case AffixStat.AnimalDamagePct: case AffixStat.UndeadDamagePct:
                case AffixStat.PickaxeDamagePct: case AffixStat.ChopDamagePct: case AffixStat.BowDamagePct:
                case AffixStat.SpellDamagePct: case AffixStat.ArmorPenPct: case AffixStat.LowHealthDamagePct:
                case AffixStat.FoodDurationPct: case AffixStat.FoodRegenPct: case AffixStat.RestedBonusPct:
                case AffixStat.ExplosionResistPct: case AffixStat.SneakDamagePct:
                    return true;
                default:
                    return false;
            }
        }

        public static string StatName(AffixStat stat, bool ru)
        {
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
                default: return "";
            }
        }

        public static string FormatStat(AffixStat stat, float value, bool percent, bool ru)
        {
            string number = percent ? value.ToString("0.#", CultureInfo.InvariantCulture) + "%"
                                    : value.ToString("0.#", CultureInfo.InvariantCulture);
            string name = StatName(stat, ru);
            return "+" + number + (name.Length > 0 ? " " + name : "");
        }

        /// <summary>A random affix of the given tier, drawn from the pool for the item.</summary>
        public static Affix Roll(int tier, AffixPool pool)
        {
            // A tier outside 1..MaxTier is clamped, so tier 0 rolls as 1 and tier 9 rolls as 5.
            tier = Math.Max(1, Math.Min(MaxTier, tier));
            AffixDef[] defs = ForPool(pool);
            // UnityEngine.Random.Range with int arguments excludes the maximum, so every entry of
            // defs can be picked. ForPool never returns an empty array while All is non-empty.
            AffixDef def = defs[UnityEngine.Random.Range(0, defs.Length)];
            // Any definition with at least one stat, including Mix entries that also have a proc,
            // rolls on the stat scale. Only pure procs use the larger proc scale.
            float value = def.Stats.Length > 0 ? RollStatValue(def, tier) : RollProcValue(tier);
            return new Affix(def.Id, tier, value);
        }

        /// <summary>
        /// Random value of the affix on the tier's scale: uniform in [lo, 1.5*lo], so a tier is a
        /// range rather than a point.
        /// </summary>
        public static float RollValue(AffixDef def, int tier)
        {
            tier = Math.Max(1, Math.Min(MaxTier, tier));
            if (def == null) return 0f;
            // Dispatches the same way as Roll, so a preview and a real roll draw from the same
            // range.
            if (def.Stats.Length == 0) return RollProcValue(tier);
            return RollStatValue(def, tier);
        }

        // Stat affixes roll 4..6 per tier, procs 6..9 per tier.
        private static float RollStatValue(AffixDef def, int tier) { return 4f * tier + UnityEngine.Random.Range(0f, 2f * tier); }
        private static float RollProcValue(int tier) { return 6f * tier + UnityEngine.Random.Range(0f, 3f * tier); }

        /// <summary>Rolls a tier by level with weights, so strong drops stay rare.</summary>
        public static Affix RollForLevel(int level, AffixPool pool, int minTier = 1)
        {
            // Levels below 1 are treated as 1. The cap is the highest tier the level allows.
            int cap = TierForLevel(Math.Max(1, level));
            // minTier is clamped into [1, cap], so a floor higher than the cap is silently lowered
            // to the cap.
            int floor = Math.Max(1, Math.Min(cap, minTier));
            // A floor of 1 at a level-1 item lands here too, which gives a fixed tier with no
            // weighted draw.
            if (floor >= cap) return Roll(cap, pool);

            float total = 0f;
            for (int i = floor - 1; i < cap; i++)
                total += TierWeights[i];
            // The draw covers only the weights from floor to cap, so their relative odds hold.
            // Example: with floor 4 and cap 5, the split is 6 to 2, which is 75% for tier 4 and
            // 25% for tier 5.
            float roll = UnityEngine.Random.Range(0f, total);
            for (int i = floor - 1; i < cap; i++)
            {
                roll -= TierWeights[i];
                if (roll <= 0f) return Roll(i + 1, pool);
            }
            // Floating-point rounding can leave roll slightly above zero after the loop; this
            // fallback makes sure a tier is still returned.
            return Roll(cap, pool);
        }

        /// <summary>
        /// Rolls an affix whose id is not already present on the same item, keeping the rolled tier.
        /// </summary>
        public static Affix RollForLevel(int level, AffixPool pool, IList<Affix> existing, int minTier = 1)
        {
            Affix roll = RollForLevel(level, pool, minTier);
            // Without existing affixes there is nothing to dedupe, so the weighted roll is
            // returned as is.
            if (existing == null || existing.Count == 0) return roll;

            // Ids are compared ignoring case, the same way as ById. Null slots are skipped.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < existing.Count; i++)
                if (existing[i] != null) taken.Add(existing[i].Id);
            if (!taken.Contains(roll.Id)) return roll;

            // When every definition of the pool is already taken, the repeat stays.
            AffixDef[] defs = ForPool(pool);
            var free = new List<AffixDef>();
            for (int i = 0; i < defs.Length; i++)
                if (!taken.Contains(defs[i].Id)) free.Add(defs[i]);
            if (free.Count == 0) return roll;

            // Only the definition is redrawn; the tier from the weighted roll is kept, and the
            // value is re-rolled for the new definition's scale.
            AffixDef def = free[UnityEngine.Random.Range(0, free.Count)];
            float value = def.Stats.Length > 0 ? RollStatValue(def, roll.Tier) : RollProcValue(roll.Tier);
            return new Affix(def.Id, roll.Tier, value);
        }

        public static AffixPool PoolFor(ItemDrop.ItemData item) { return ItemCatalog.PoolFor(item); }

        public static AffixDef[] ForPool(AffixPool pool)
        {
            // A fresh array is built on every call. A flags pool such as Armor | Shield matches
            // any definition that shares at least one bit with it.
            var list = new List<AffixDef>();
            for (int i = 0; i < All.Length; i++)
                if ((All[i].Pool & pool) != 0) list.Add(All[i]);
            // A pool that matches nothing, for example AffixPool with no bits set, falls back to
            // the whole catalog instead of an empty array.
            return list.Count > 0 ? list.ToArray() : All;
        }

        public static string PoolName(AffixPool pool)
        {
            bool ru = Settings.Russian.Value;
            // Only an exact single-flag match gets the armor or shield label; every other value,
            // including combined flags, is labeled as a weapon.
            if (pool == AffixPool.Armor) return ru ? "БРОНЯ" : "ARMOR";
            if (pool == AffixPool.Shield) return ru ? "ЩИТ" : "SHIELD";
            return ru ? "ОРУЖИЕ" : "WEAPON";
        }

        /// <summary>Higher levels hold better affixes. Level 17+ gives tier-5 rolls.</summary>
        public static int TierForLevel(int level)
        {
            // Tier steps every four levels: 1–4 gives tier 1, 5–8 tier 2, 9–12 tier 3, 13–16 tier
            // 4, and 17 and above tier 5.
            if (level >= 17) return 5;
            if (level >= 13) return 4;
            if (level >= 9) return 3;
            if (level >= 5) return 2;
            return 1;
        }

        /// <summary>New slots come late: a fourth at 12, a fifth at 15, the sixth at 18.</summary>
        public static int SlotsForLevel(int level)
        {
            // Levels 0–2 have no slots. Level 3 unlocks the first slot, and each further slot
            // comes three levels later. The result never exceeds MaxSlots.
            if (level >= 18) return 6;
            if (level >= 15) return 5;
            if (level >= 12) return 4;
            if (level >= 9) return 3;
            if (level >= 6) return 2;
            if (level >= 3) return 1;
            return 0;
        }

        // ---------------------------------------------------------------- persistence ---

        /// <summary>"id:tier:value;..." in a fixed invariant format, in slot order.</summary>
        public static string Serialize(Affix[] slots)
        {
            var sb = new StringBuilder();
            // Exactly MaxSlots fields are always written, with empty fields for null or missing
            // slots, so positions survive a round trip. Slots past MaxSlots are ignored.
            for (int i = 0; i < MaxSlots; i++)
            {
                if (i > 0) sb.Append(';');
                Affix a = slots != null && i < slots.Length ? slots[i] : null;
                // Relies on Affix.ToString producing the "id:tier:value" form that Deserialize
                // parses.
                if (a != null) sb.Append(a);
            }
            return sb.ToString();
        }

        public static Affix[] Deserialize(string raw)
        {
            // The result always has MaxSlots entries. Null or empty input gives six empty slots.
            var slots = new Affix[MaxSlots];
            if (string.IsNullOrEmpty(raw)) return slots;

            string[] parts = raw.Split(';');
            // Extra fields past MaxSlots are ignored. Missing trailing fields leave those slots
            // null.
            for (int i = 0; i < MaxSlots && i < parts.Length; i++)
            {
                string part = parts[i];
                if (string.IsNullOrEmpty(part)) continue;
                string[] fields = part.Split(':');
                int tier;
                float value;
                // A field is dropped, leaving its slot empty, when it has fewer than three parts,
                // has an unparsable number, or names an id that is no longer defined. The stored
                // tier is not clamped here.
                if (fields.Length >= 3
                    && int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out tier)
                    && float.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                    && Def(fields[0]) != null)
                {
                    // The id keeps the casing found in the text, not the casing of the definition.
                    slots[i] = new Affix(fields[0], tier, value);
                }
            }
            return slots;
        }

        /// <summary>Add the stat-type affixes of an item into aggregate Bonuses.</summary>
        public static void AddBonuses(IEnumerable<Affix> affixes, ref Bonuses bonuses)
        {
            // A null sequence adds nothing. Null or unknown affixes inside it are skipped one by
            // one.
            if (affixes == null) return;
            float scale = Settings.AffixPower != null ? Settings.AffixPower.Value : 1f;
            foreach (Affix affix in affixes)
            {
                AffixDef def = Def(affix != null ? affix.Id : null);
                if (def == null) continue;
                // The same AffixPower scaling as Describe, so the displayed text and the applied
                // bonus match.
                float value = affix.Value * scale;
                for (int i = 0; i < def.Stats.Length; i++)
                {
                    StatWeight sw = def.Stats[i];
                    // Every stat is passed on, including those of mixed stat-and-proc definitions.
                    // Proc effects are not part of Bonuses and are not added here.
                    bonuses.AddStat(sw.Stat, value * sw.Weight);
                }
            }
        }

        // ---------------------------------------------------------------- catalog -------

        private static readonly Dictionary<string, AffixDef> ById =
            new Dictionary<string, AffixDef>(StringComparer.OrdinalIgnoreCase);

        private static StatWeight[] S(params StatWeight[] weights) { return weights; }
        private static StatWeight W(AffixStat stat, float weight = 1f) { return new StatWeight(stat, weight); }

        /// <summary>
        /// A definition with only stats: its proc is None and its chance, cooldown and weight are
        /// zero.
        /// </summary>
        private static AffixDef Stat(string id, AffixPool pool, string ru, string en, params StatWeight[] stats)
        {
            return new AffixDef(id, pool, S(stats), AffixProc.None, 0f, 0f, 0f, false, ru, en, null, null);
        }

        /// <summary>
        /// A definition with only a proc: its stat list is empty, which makes Roll use the proc
        /// value scale.
        /// </summary>
        private static AffixDef Proc(string id, AffixPool pool, AffixProc proc, float chancePerTier, float cooldown,
                                     float weight, bool percent, string ru, string en, string hintRu, string hintEn)
        {
            return new AffixDef(id, pool, S(), proc, chancePerTier, cooldown, weight, percent, ru, en, hintRu, hintEn);
        }

        /// <summary>
        /// A definition that can carry both stats and a proc. Several entries pass AffixProc.None
        /// here purely to list stats with hint text set to null.
        /// </summary>
        private static AffixDef Mix(string id, AffixPool pool, AffixProc proc, float chancePerTier, float cooldown,
                                    float weight, bool percent, string ru, string en, string hintRu, string hintEn,
                                    params StatWeight[] stats)
        {
            return new AffixDef(id, pool, S(stats), proc, chancePerTier, cooldown, weight, percent, ru, en, hintRu, hintEn);
        }

        private static AffixDef[] BuildCatalog()
        {
            var catalog = new List<AffixDef>();

            // ---------------- weapon stats ---------------------------------------------------
            catalog.Add(Stat("hunters_mark", AffixPool.Weapon, "Метка охотника", "Hunter's Mark", W(AffixStat.AnimalDamagePct)));
            catalog.Add(Stat("miners_joy", AffixPool.Weapon, "Радость шахтёра", "Miner's Joy", W(AffixStat.PickaxeDamagePct, 0.8f), W(AffixStat.Stamina, 0.25f)));
            catalog.Add(Stat("lumberjacks_edge", AffixPool.Weapon, "Грань лесоруба", "Lumberjack's Edge", W(AffixStat.ChopDamagePct, 0.8f), W(AffixStat.Stamina, 0.25f)));
            catalog.Add(Mix("precise_draw", AffixPool.Weapon, AffixProc.None, 0f, 0f, 0f, false, "Точный натяг", "Precise Draw", null, null, W(AffixStat.BowDamagePct, 0.8f), W(AffixStat.StaminaRegenPct, 0.2f)));

            // ---------------- weapon procs and stats -----------------------------------------
            catalog.Add(Proc("heavy_stagger", AffixPool.Weapon, AffixProc.Stagger, 0.05f, 7f, 1f, false,
                "Тяжёлый удар", "Heavy Stagger", "шанс {1:0.#}%: оглушает цель", "chance {1:0.#}%: staggers the target"));
            // A chance of 1 per tier means the chance is at or above 100% at every tier. The hint
            // shows only the value, not the chance.
            catalog.Add(Proc("bloodlust", AffixPool.Weapon, AffixProc.Lifesteal, 1f, 0f, 0.4f, true,
                "Жажда крови", "Bloodlust", "возвращает {0:0.#}% урона здоровьем", "returns {0:0.#}% damage as health"));
            catalog.Add(Mix("piercing_strike", AffixPool.Weapon, AffixProc.None, 0f, 0f, 0f, false,
                "Пронзающий удар", "Piercing Strike", null, null, W(AffixStat.ArmorPenPct, 0.7f), W(AffixStat.DamagePct, 0.2f)));
            catalog.Add(Mix("hallowed_spirit", AffixPool.Weapon, AffixProc.None, 0f, 0f, 0f, false,
                "Священный дух", "Hallowed Spirit", null, null, W(AffixStat.UndeadDamagePct, 0.7f), W(AffixStat.Spirit, 0.5f)));
            catalog.Add(Proc("frostbite_strike", AffixPool.Weapon, AffixProc.Frostbite, 0.35f, 0f, 0.7f, false,
                "Ледяной укус", "Frostbite Strike", "наносит +{0:0.#} мороза и замедляет", "deals +{0:0.#} frost and slows"));
            catalog.Add(Proc("hellfire_burn", AffixPool.Weapon, AffixProc.Ignite, 0.35f, 0f, 0.7f, false,
                "Адское пламя", "Hellfire Burn", "наносит +{0:0.#} огня и поджигает", "deals +{0:0.#} fire and ignites"));
            catalog.Add(Proc("thors_voice", AffixPool.Weapon, AffixProc.ChainLightning, 0.20f, 5f, 0.8f, false,
                "Голос Тора", "Thor's Voice", "шанс {1:0.#}%: цепная молния на {0:0.#} урона", "chance {1:0.#}%: chain lightning for {0:0.#}"));
            catalog.Add(Mix("channeler_eitr", AffixPool.Weapon, AffixProc.None, 0f, 0f, 0f, false,
                "Проводник эйтра", "Channeler", null, null, W(AffixStat.EitrRegenPct, 0.7f), W(AffixStat.SpellDamagePct, 0.5f)));
            catalog.Add(Proc("serrated_edge", AffixPool.Weapon, AffixProc.Bleed, 0.30f, 0f, 0.5f, false,
                "Зазубренное лезвие", "Serrated Edge", "шанс {1:0.#}%: кровотечение на {0:0.#} урона", "chance {1:0.#}%: bleed for {0:0.#}"));
            catalog.Add(Mix("duelist_focus", AffixPool.Weapon, AffixProc.None, 0f, 0f, 0f, false,
                "Стойка дуэлянта", "Duelist Focus", null, null, W(AffixStat.DamagePct, 0.5f), W(AffixStat.ParryBonusPct, 0.5f)));
            catalog.Add(Proc("pushback_wave", AffixPool.Weapon, AffixProc.Knockback, 0.20f, 8f, 1f, false,
                "Волна отбрасывания", "Pushback Wave", "шанс {1:0.#}%: отбрасывает врагов", "chance {1:0.#}%: knocks enemies back"));
            catalog.Add(Mix("gale_force", AffixPool.Weapon, AffixProc.None, 0f, 0f, 0f, false,
                "Сила ветра", "Gale Force", null, null, W(AffixStat.StaminaRegenPct, 0.7f), W(AffixStat.MoveSpeedPct, 0.15f)));
            catalog.Add(Proc("rooting_strike", AffixPool.Weapon, AffixProc.Root, 0.15f, 9f, 1f, false,
                "Сковывающий удар", "Rooting Strike", "шанс {1:0.#}%: обездвиживает цель", "chance {1:0.#}%: roots the target"));
            catalog.Add(Stat("backstabber_pro", AffixPool.Weapon, "Мастер спины", "Backstabber", W(AffixStat.BackstabPct), W(AffixStat.SneakDamagePct, 0.4f)));
            catalog.Add(Stat("boss_bane", AffixPool.Weapon, "Погибель боссов", "Boss Bane", W(AffixStat.BossDamagePct)));
            catalog.Add(Proc("shattering_blow", AffixPool.Weapon, AffixProc.ArmorBreak, 0.20f, 10f, 1f, true,
                "Дробящий удар", "Shattering Blow", "шанс {1:0.#}%: снижает броню на {0:0.#}%", "chance {1:0.#}%: reduces armor by {0:0.#}%"));
            catalog.Add(Proc("phantom_strike", AffixPool.Weapon, AffixProc.ExtraHit, 0.12f, 4f, 0.6f, true,
                "Призрачный удар", "Phantom Strike", "шанс {1:0.#}%: повторный удар на {0:0.#}% урона", "chance {1:0.#}%: extra hit for {0:0.#}% damage"));
            catalog.Add(Proc("earth_shaker", AffixPool.Weapon, AffixProc.EarthSlam, 0.10f, 12f, 0.8f, false,
                "Землетряс", "Earth Shaker", "шанс {1:0.#}%: удар по земле на {0:0.#} урона", "chance {1:0.#}%: ground slam for {0:0.#}"));
            catalog.Add(Proc("harpooner_static", AffixPool.Weapon, AffixProc.PullLightning, 0.18f, 7f, 0.7f, false,
                "Гарпун-разряд", "Harpooner Static", "шанс {1:0.#}%: притягивает и бьёт молнией на {0:0.#}", "chance {1:0.#}%: pulls and zaps for {0:0.#}"));
            catalog.Add(Mix("slinger_speed", AffixPool.Weapon, AffixProc.None, 0f, 0f, 0f, false,
                "Скорость пращника", "Slinger Speed", null, null, W(AffixStat.StaminaRegenPct, 0.6f), W(AffixStat.MoveSpeedPct, 0.2f)));
            catalog.Add(Mix("winded_strike", AffixPool.Weapon, AffixProc.None, 0f, 0f, 0f, false,
                "Дыхание в ударе", "Winded Strike", null, null, W(AffixStat.Stamina, 0.5f), W(AffixStat.StaminaRegenPct, 0.5f)));

            // ---------------- conditional procs and specialised offence ------------------------
            catalog.Add(Proc("soul_reaper", AffixPool.Weapon, AffixProc.SoulDrain, 0.15f, 4f, 0.6f, false,
                "Жнец душ", "Soul Reaper", "шанс {1:0.#}%: добивает слабую цель и лечит на {0:0.#}", "chance {1:0.#}%: executes and heals {0:0.#}"));
            catalog.Add(Proc("vermin_host", AffixPool.Weapon, AffixProc.SummonVermin, 0.08f, 18f, 1f, false,
                "Хозяин паразитов", "Vermin Host", "шанс {1:0.#}%: призывает паразитов", "chance {1:0.#}%: summons vermin"));
            catalog.Add(Proc("echoing_strike", AffixPool.Weapon, AffixProc.Echo, 0.12f, 6f, 0.5f, true,
                "Эхо удара", "Echoing Strike", "шанс {1:0.#}%: эхо на {0:0.#}% урона", "chance {1:0.#}%: echo for {0:0.#}% damage"));
            catalog.Add(Mix("chrono_parry", AffixPool.Weapon, AffixProc.ParrySlow, 0.25f, 8f, 0.4f, true,
                "Хроно-парирование", "Chrono Parry", "идеальный блок замедляет врагов на {0:0.#}%", "perfect block slows enemies by {0:0.#}%",
                W(AffixStat.ParryBonusPct, 0.6f)));
            catalog.Add(Proc("phase_shift", AffixPool.Weapon, AffixProc.PhaseShift, 0.08f, 12f, 1f, false,
                "Фазовый сдвиг", "Phase Shift", "шанс {1:0.#}%: уклонение от удара", "chance {1:0.#}%: dodge the hit"));
            catalog.Add(Proc("catalyst_wet", AffixPool.Weapon, AffixProc.Combust, 0.20f, 6f, 0.8f, false,
                "Мокрый катализатор", "Catalyst Wet", "шанс {1:0.#}%: взрыв пара на {0:0.#} урона", "chance {1:0.#}%: steam burst for {0:0.#}"));
            // Here the value is shown as an HP threshold; the hint text treats {0} as a percentage
            // of health.
            catalog.Add(Proc("executioner_stagger", AffixPool.Weapon, AffixProc.Execute, 0.50f, 2f, 0.5f, false,
                "Казнь", "Executioner", "добивает цель ниже {0:0.#}% HP и оглушает", "executes below {0:0.#}% HP and staggers"));
            catalog.Add(Proc("triumphant_strike", AffixPool.Weapon, AffixProc.OnKillBuff, 0.15f, 10f, 0.5f, true,
                "Триумф", "Triumphant Strike", "шанс {1:0.#}%: +{0:0.#}% урона на 10 с", "chance {1:0.#}%: +{0:0.#}% damage for 10 s"));

            // ---------------- rare bursts and disorder -----------------------------------------
            catalog.Add(Proc("chain_combustion", AffixPool.Weapon, AffixProc.Combust, 0.15f, 7f, 1f, false,
                "Цепное возгорание", "Chain Combustion", "шанс {1:0.#}%: огненный взрыв на {0:0.#}", "chance {1:0.#}%: fire burst for {0:0.#}"));
            catalog.Add(Proc("seismic_slam", AffixPool.Weapon, AffixProc.EarthSlam, 0.08f, 15f, 1.2f, false,
                "Сейсмический удар", "Seismic Slam", "шанс {1:0.#}%: сейсмический удар на {0:0.#}", "chance {1:0.#}%: seismic slam for {0:0.#}"));
            catalog.Add(Proc("decay_strike", AffixPool.Weapon, AffixProc.Decay, 0.30f, 0f, 0.6f, false,
                "Удар тлена", "Decay Strike", "шанс {1:0.#}%: яд на {0:0.#} урона", "chance {1:0.#}%: poison for {0:0.#}"));
            catalog.Add(Proc("weakness_found", AffixPool.Weapon, AffixProc.Weakness, 0.25f, 6f, 0.3f, true,
                "Найденная слабость", "Weakness Found", "шанс {1:0.#}%: +{0:0.#}% урона по оглушённым", "chance {1:0.#}%: +{0:0.#}% vs staggered"));
            catalog.Add(Proc("riposte_dodge", AffixPool.Weapon, AffixProc.Riposte, 0.20f, 8f, 0.6f, true,
                "Ответный рывок", "Riposte", "шанс {1:0.#}%: контратака после уклонения на {0:0.#}%", "chance {1:0.#}%: counter after dodge for {0:0.#}%"));
            catalog.Add(Mix("giant_slayer", AffixPool.Weapon, AffixProc.GiantSlayer, 0.10f, 8f, 0.8f, true,
                "Убийца великанов", "Giant Slayer", "шанс {1:0.#}%: +{0:0.#}% урона по крупным врагам", "chance {1:0.#}%: +{0:0.#}% vs large foes",
                W(AffixStat.DamagePct, 0.3f)));

            // ---------------- armor and shield affixes -----------------------------------------
            catalog.Add(Stat("lightfoot", AffixPool.Armor | AffixPool.Shield, "Лёгкая поступь", "Lightfoot", W(AffixStat.MoveSpeedPct, 0.6f), W(AffixStat.FallDamageReductionPct, 0.4f)));
            catalog.Add(Stat("refreshing_stamina", AffixPool.Armor | AffixPool.Shield, "Бодрость", "Refreshing Stamina", W(AffixStat.StaminaRegenPct)));
            catalog.Add(Mix("shaded_stealth", AffixPool.Armor, AffixProc.None, 0f, 0f, 0f, false,
                "Тень", "Shaded", null, null, W(AffixStat.StealthPct, 0.8f), W(AffixStat.SneakDamagePct, 0.2f)));
            catalog.Add(Stat("thick_skinned", AffixPool.Armor, "Толстая шкура", "Thick Skinned", W(AffixStat.ArmorPct, 0.6f), W(AffixStat.DamageReductionPct, 0.4f)));
            catalog.Add(Stat("antivenom_proof", AffixPool.Armor | AffixPool.Shield, "Противоядие", "Antivenom Proof", W(AffixStat.PoisonResistPct)));
            catalog.Add(Proc("leech_touch", AffixPool.Armor | AffixPool.Shield, AffixProc.Lifesteal, 1f, 0f, 0.3f, true,
                "Прикосновение пиявки", "Leech Touch", "возвращает {0:0.#}% урона здоровьем", "returns {0:0.#}% damage as health"));
            catalog.Add(Mix("ymirs_warmth", AffixPool.Armor, AffixProc.None, 0f, 0f, 0f, false,
                "Тепло Имира", "Ymir's Warmth", null, null, W(AffixStat.FrostResistPct, 0.8f), W(AffixStat.HealthRegenPct, 0.2f)));
            catalog.Add(Stat("mountaineer_climb", AffixPool.Armor, "Скалолаз", "Mountaineer", W(AffixStat.JumpHeightPct, 0.7f), W(AffixStat.FallDamageReductionPct, 0.5f)));
            catalog.Add(Stat("odins_fury", AffixPool.Armor | AffixPool.Shield, "Ярость Одина", "Odin's Fury", W(AffixStat.LowHealthDamagePct)));
            catalog.Add(Stat("windrider_mobility", AffixPool.Armor, "Ветрокрылый", "Windrider", W(AffixStat.MoveSpeedPct, 0.8f), W(AffixStat.StaminaRegenPct, 0.2f)));
            catalog.Add(Mix("yggdrasils_core", AffixPool.Armor, AffixProc.None, 0f, 0f, 0f, false,
                "Сердце Иггдрасиля", "Yggdrasil's Core", null, null, W(AffixStat.Health, 0.7f), W(AffixStat.HealthRegenPct, 0.3f)));
            catalog.Add(Mix("deceiver_mist", AffixPool.Armor, AffixProc.None, 0f, 0f, 0f, false,
                "Обман тумана", "Deceiver Mist", null, null, W(AffixStat.StealthPct, 0.7f), W(AffixStat.MoveSpeedPct, 0.2f)));
            catalog.Add(Mix("magma_core", AffixPool.Armor | AffixPool.Shield, AffixProc.MagmaAura, 0.50f, 2f, 0.5f, false,
                "Магмовое ядро", "Magma Core", "жжёт врагов рядом на {0:0.#} урона", "burns nearby enemies for {0:0.#}",
                W(AffixStat.FireResistPct, 0.6f)));
            // The 90 s cooldown is not shown in the text, because the hint has no {1} placeholder.
            catalog.Add(Proc("phoenix_rise", AffixPool.Armor | AffixPool.Shield, AffixProc.Phoenix, 0.50f, 90f, 2f, true,
                "Восход Феникса", "Phoenix Rise", "при падении ниже 25% HP восстанавливает {0:0.#}% здоровья", "below 25% HP restores {0:0.#}% health"));
            catalog.Add(Mix("absolute_zero_aura", AffixPool.Armor | AffixPool.Shield, AffixProc.FrostAura, 0.50f, 2f, 0.5f, false,
                "Аура абсолютного нуля", "Absolute Zero Aura", "замораживает врагов рядом на {0:0.#} урона", "freezes nearby enemies for {0:0.#}",
                W(AffixStat.FrostResistPct, 0.4f)));
            catalog.Add(Stat("heavyweight_bulk", AffixPool.Armor, "Тяжёлая масса", "Heavyweight", W(AffixStat.ArmorPct, 0.7f), W(AffixStat.KnockbackResistPct, 0.4f)));
            catalog.Add(Stat("shield_wall_block", AffixPool.Shield, "Стена щитов", "Shield Wall", W(AffixStat.BlockPct), W(AffixStat.BlockStaminaPct, 0.2f)));
            catalog.Add(Mix("spike_armor_return", AffixPool.Armor | AffixPool.Shield, AffixProc.ThornReflect, 0.50f, 0f, 0.6f, true,
                "Шипастая броня", "Spike Armor", "возвращает {0:0.#}% полученного урона", "returns {0:0.#}% damage taken", W(AffixStat.ArmorPct, 0.3f)));
            catalog.Add(Mix("kinetic_charge_shield", AffixPool.Shield, AffixProc.BlockCharge, 0.40f, 8f, 0.6f, true,
                "Кинетический заряд", "Kinetic Charge", "блок заряжает удар на {0:0.#}% урона", "block charges a strike for {0:0.#}% damage", W(AffixStat.BlockPct, 0.3f)));
            catalog.Add(Mix("last_stand_shield", AffixPool.Shield, AffixProc.LastStand, 0.50f, 45f, 1.2f, true,
                "Последний рубеж", "Last Stand", "при HP ниже 30% даёт {0:0.#}% брони на 10 с", "below 30% HP grants {0:0.#}% armor for 10 s",
                W(AffixStat.BlockPct, 0.3f), W(AffixStat.ArmorPct, 0.3f)));
            catalog.Add(Proc("einherjars_will_buff", AffixPool.Armor | AffixPool.Shield, AffixProc.Vengeance, 0.30f, 8f, 0.5f, true,
                "Воля эйнхерия", "Einherjar's Will", "блок даёт +{0:0.#}% урона на 8 с", "block grants +{0:0.#}% damage for 8 s"));
            catalog.Add(Stat("stonewall_resistance", AffixPool.Armor | AffixPool.Shield, "Каменная стена", "Stonewall", W(AffixStat.StaggerResistPct, 0.8f), W(AffixStat.KnockbackResistPct, 0.2f)));
            catalog.Add(Mix("impact_absorb_buff", AffixPool.Armor | AffixPool.Shield, AffixProc.AbsorbImpact, 0.25f, 6f, 0.5f, true,
                "Поглощение удара", "Impact Absorb", "шанс {1:0.#}%: поглощает удар и даёт {0:0.#}% брони", "chance {1:0.#}%: absorbs a hit and grants {0:0.#}% armor", W(AffixStat.DamageReductionPct, 0.4f)));
            catalog.Add(Mix("second_wind_stamina", AffixPool.Armor, AffixProc.SecondWind, 0.35f, 20f, 1f, true,
                "Второе дыхание", "Second Wind", "при нехватке выносливости возвращает {0:0.#}% запаса", "when exhausted restores {0:0.#}% stamina", W(AffixStat.StaminaRegenPct, 0.4f)));
            catalog.Add(Stat("acrobatic_dodge", AffixPool.Armor, "Акробатика", "Acrobatic Dodge", W(AffixStat.DodgeStaminaPct), W(AffixStat.MoveSpeedPct, 0.1f)));
            catalog.Add(Stat("wave_runner_swim", AffixPool.Armor, "Бегун волн", "Wave Runner", W(AffixStat.SwimSpeedPct, 0.8f), W(AffixStat.StaminaRegenPct, 0.2f)));
            // Flag-like procs such as this one use a value only for their stat part; their hints
            // carry no placeholders.
            catalog.Add(Mix("spook_invisibility", AffixPool.Armor, AffixProc.Invisibility, 0.50f, 2f, 1f, false,
                "Призрачная тень", "Spook", "в приседе маскирует вас от врагов", "crouching hides you from enemies", W(AffixStat.StealthPct, 0.6f)));
            catalog.Add(Mix("pathfinder_map", AffixPool.Armor, AffixProc.None, 0f, 0f, 0f, false,
                "Путеводная карта", "Pathfinder", null, null, W(AffixStat.MoveSpeedPct, 0.4f), W(AffixStat.StealthPct, 0.3f)));
            catalog.Add(Stat("artisan_bench", AffixPool.Armor, "Верстак мастера", "Artisan Bench", W(AffixStat.DurabilityPct, 0.7f), W(AffixStat.RestedBonusPct, 0.3f)));
            catalog.Add(Mix("deep_breath_water", AffixPool.Armor, AffixProc.WaterBreath, 0.50f, 2f, 1f, false,
                "Глубокий вдох", "Deep Breath", "позволяет дышать под водой", "lets you breathe underwater", W(AffixStat.SwimSpeedPct, 0.3f)));
            catalog.Add(Stat("well_fed_buff", AffixPool.Armor, "Сытость", "Well Fed", W(AffixStat.FoodDurationPct, 0.8f), W(AffixStat.Health, 0.2f)));
            catalog.Add(Mix("metabolism_boost", AffixPool.Armor, AffixProc.None, 0f, 0f, 0f, false,
                "Ускоренный обмен", "Metabolism", null, null, W(AffixStat.FoodRegenPct, 0.5f), W(AffixStat.HealthRegenPct, 0.4f)));
            catalog.Add(Mix("waterproof_rain", AffixPool.Armor, AffixProc.RainProof, 0.50f, 2f, 1f, false,
                "Дождевик", "Waterproof", "дождь и сырость не мешают", "rain and wet do not hinder you", W(AffixStat.PoisonResistPct, 0.2f)));
            catalog.Add(Mix("night_stalker_buff", AffixPool.Armor, AffixProc.NightBuff, 0.50f, 2f, 0.35f, true,
                "Ночной охотник", "Night Stalker", "ночью +{0:0.#}% урона и скрытности", "at night +{0:0.#}% damage and stealth", W(AffixStat.StealthPct, 0.3f)));
            catalog.Add(Mix("sun_blessed_buff", AffixPool.Armor, AffixProc.DayBuff, 0.50f, 2f, 0.35f, true,
                "Благословение солнца", "Sun Blessed", "днём +{0:0.#}% здоровья и регенерации", "by day +{0:0.#}% health and regen", W(AffixStat.HealthRegenPct, 0.2f)));
            catalog.Add(Stat("storm_shield_buff", AffixPool.Armor | AffixPool.Shield, "Штормовой щит", "Storm Shield", W(AffixStat.LightningResistPct)));
            catalog.Add(Stat("homebound_rest", AffixPool.Armor, "Домашний уют", "Homebound Rest", W(AffixStat.RestedBonusPct, 0.8f), W(AffixStat.StaminaRegenPct, 0.2f)));
            catalog.Add(Mix("mana_shield_eitr", AffixPool.Armor | AffixPool.Shield, AffixProc.EitrShield, 0.50f, 0f, 0.8f, true,
                "Эйтровый щит", "Mana Shield", "{0:0.#}% урона оплачивается эйтром", "{0:0.#}% of damage is paid with eitr", W(AffixStat.Eitr, 0.4f)));
            catalog.Add(Mix("warp_field_deflect", AffixPool.Armor | AffixPool.Shield, AffixProc.Deflect, 0.15f, 0f, 1f, false,
                "Поле искажения", "Warp Field", "шанс {1:0.#}%: отражает снаряд", "chance {1:0.#}%: deflects a projectile", W(AffixStat.DamageReductionPct, 0.2f)));
            catalog.Add(Mix("eitr_trail_sprint", AffixPool.Armor, AffixProc.SprintTrail, 0.50f, 3f, 0.5f, true,
                "Эйтровый след", "Eitr Trail", "бег оставляет эйтровый след ({0:0.#} урона)", "sprinting leaves an eitr trail ({0:0.#} damage)", W(AffixStat.StaminaRegenPct, 0.3f)));
            catalog.Add(Stat("blast_proof_self", AffixPool.Armor | AffixPool.Shield, "Взрывостойкость", "Blast Proof", W(AffixStat.ExplosionResistPct, 0.8f), W(AffixStat.DamageReductionPct, 0.2f)));

            // ---------------------------------------------------------------------
            ById.Clear();
            // Ids must be unique, since a later duplicate would overwrite the earlier one in ById
            // while both stay in All. Ids are also saved in item data, so renaming one makes saved
            // affixes with that id drop on load.
            for (int i = 0; i < catalog.Count; i++) ById[catalog[i].Id] = catalog[i];
            return catalog.ToArray();
        }

        /// <summary>
        /// Static field initializers run in textual order, so All is built first and its build
        /// fills ById. BuildCatalog clears ById before filling it, so anything added to ById before
        /// this point is dropped; Probe entries are always added later because Probe itself reads
        /// ById.
        /// </summary>
        public static readonly AffixDef[] All = BuildCatalog();
        /// <summary>
        /// Weights for tiers 1 to 5 in that order, summing to 100. With no floor, a level-17 item
        /// rolls tier 1 at 50%, tier 2 at 28%, tier 3 at 14%, tier 4 at 6% and tier 5 at 2%. The
        /// array must keep exactly MaxTier entries, because RollForLevel indexes it by tier minus
        /// one.
        /// </summary>
        private static float[] TierWeights = new float[] { 50f, 28f, 14f, 6f, 2f };
    }
}
