/*
 * Holds a fixed catalog of eight runes, each granting one stat bonus. It turns lists of socketed
 * rune ids into additions on a caller's Bonuses value. AddBonuses sums the value of each known
 * rune. WordFor finds the first matching two-rune pair, and WordHint and AddWordBonuses use that
 * result to show or apply an extra runeword bonus. Display text switches language each time it is
 * read, based on Settings.Russian.
 */
using System.Collections.Generic;

namespace SeidrEnchanting
{
    public sealed class RuneDef
    {
        /// <summary>
        /// Ru and En hold the display names for the two languages, and Color holds a hex color
        /// string.
        /// </summary>
        public readonly string Id, Ru, En, Color;
        public readonly AffixStat Stat;
        public readonly float Value;
        public readonly ScrollTier Tier;
        public readonly string HintRu, HintEn;
        public RuneDef(string id, string ru, string en, string color, AffixStat stat, float value, ScrollTier tier, string hintRu, string hintEn)
        {
            Id = id;
            Ru = ru;
            En = en;
            Color = color;
            Stat = stat;
            Value = value;
            Tier = tier;
            HintRu = hintRu;
            HintEn = hintEn;
        }

        /// <summary>
        /// These are evaluated on every access, so changing the language setting takes effect
        /// without rebuilding any definitions.
        /// </summary>
        public string Name => Settings.Russian.Value ? Ru : En;
        public string Hint => Settings.Russian.Value ? HintRu : HintEn;
    }

    public static class Runes
    {
        public const string MarkerKey = "seidr.rune";
        public const string DataKey = "seidr.runes";
        public const int MaxSockets = 3;

        public static readonly RuneDef[] All = new RuneDef[]
        {
            new("fehu",   "Феху",   "Fehu",    "#E8C46A", AffixStat.DamagePct,   5f,  ScrollTier.E, "+5% урона",        "+5% damage"),
            new("uruz",   "Уруз",   "Uruz",    "#D96A5A", AffixStat.Health,      15f, ScrollTier.E, "+15 здоровья",     "+15 health"),
            new("gebo",   "Гебо",   "Gebo",    "#7AD6D6", AffixStat.Stamina,     12f, ScrollTier.E, "+12 выносливости", "+12 stamina"),
            new("raidho", "Райдо",  "Raidho",  "#7FD69A", AffixStat.MoveSpeedPct,4f,  ScrollTier.E, "+4% скорости",     "+4% movement speed"),
            new("algiz",  "Альгиз", "Algiz",   "#C4CBD4", AffixStat.ArmorPct,    5f,  ScrollTier.D, "+5% брони",        "+5% armor"),
            new("thurisaz","Турисаз","Thurisaz","#6FA8E8", AffixStat.BlockPct,   5f,  ScrollTier.C, "+5% блока",        "+5% block"),
            new("kenaz",  "Кеназ",  "Kenaz",   "#F0A05A", AffixStat.Fire,         6f,  ScrollTier.B, "+6 огня",          "+6 fire"),
            new("ansuz",  "Ансуз",  "Ansuz",   "#B08CE8", AffixStat.Eitr,        5f,  ScrollTier.A, "+5 эйтра",         "+5 eitr")
        };

        /// <summary>
        /// Returns runes whose tier compares at or below the given tier, keeping catalog order. The
        /// comparison uses the ScrollTier enum's underlying values.
        /// </summary>
        public static List<RuneDef> UpTo(ScrollTier tier)
        {
            var list = new List<RuneDef>();
            foreach (var r in All) if (r.Tier <= tier) list.Add(r);
            return list;
        }

        /// <summary>
        /// Does a linear, case-sensitive scan. It returns null for a null or empty id, or for an id
        /// not in the catalog.
        /// </summary>
        public static RuneDef Get(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < All.Length; i++) if (All[i].Id == id) return All[i];
            return null;
        }

        /// <summary>
        /// Unknown ids are skipped, and duplicates count each time, so "fehu" twice adds 10 to
        /// DamagePct. The ref parameter makes the additions land in the caller's value. Stats
        /// without a case in the switch add nothing.
        /// </summary>
        public static void AddBonuses(IEnumerable<string> ids, ref Bonuses bonuses)
        {
            if (ids == null) return;
            foreach (var id in ids)
            {
                var rune = Get(id);
                if (rune == null) continue;
                switch (rune.Stat)
                {
                    case AffixStat.DamagePct:    bonuses.DamagePct += rune.Value; break;
                    case AffixStat.ArmorPct:     bonuses.ArmorPct += rune.Value; break;
                    case AffixStat.Health:       bonuses.Health += rune.Value; break;
                    case AffixStat.Stamina:      bonuses.Stamina += rune.Value; break;
                    case AffixStat.Eitr:         bonuses.Eitr += rune.Value; break;
                    case AffixStat.MoveSpeedPct: bonuses.MoveSpeedPct += rune.Value; break;
                    case AffixStat.BlockPct:     bonuses.BlockPct += rune.Value; break;
                    case AffixStat.Fire:         bonuses.Fire += rune.Value; break;
                }
            }
        }
        // ---- Runewords (2-rune combinations exist only when both are present) ----
        public static string WordFor(IReadOnlyList<string> ids)
        {
            // Pairs are checked in a fixed order and the first match wins. For example, a list
            // holding fehu, uruz, ansuz and kenaz yields only Bloodline. The position of each rune
            // in the list does not matter.
            if (ids == null) return null;
            bool Has(string id) => Contains(ids, id);
            if (Has("fehu") && Has("uruz"))    return Settings.Russian.Value ? "Сила рода" : "Bloodline";
            if (Has("ansuz") && Has("kenaz"))  return Settings.Russian.Value ? "Пламя мысли" : "Mindfire";
            if (Has("thurisaz") && Has("algiz")) return Settings.Russian.Value ? "Стена щитов" : "Shieldwall"; // block + armor
            if (Has("raidho") && Has("gebo"))  return Settings.Russian.Value ? "Дорога жизни" : "Way of Life"; // speed + endurance
            return null;
        }

        public static string WordHint(IReadOnlyList<string> ids)
        {
            // The word is identified by comparing its localized name under the current language,
            // which is the same setting WordFor just read. Only four names exist, so the final
            // return covers Way of Life.
            var w = WordFor(ids);
            if (w == null) return null;
            bool ru = Settings.Russian.Value;
            if (w == (ru ? "Сила рода" : "Bloodline"))  return ru ? "+5% урона" : "+5% damage";
            if (w == (ru ? "Пламя мысли" : "Mindfire")) return ru ? "+10 огня" : "+10 fire";
            if (w == (ru ? "Стена щитов" : "Shieldwall")) return ru ? "+10% блока" : "+10% block";
            return ru ? "+5% скорости, +10 выносливости" : "+5% movement speed, +10 stamina";
        }

        public static void AddWordBonuses(IReadOnlyList<string> ids, ref Bonuses bonuses)
        {
            var w = WordFor(ids);
            if (w == null) return;
            bool ru = Settings.Russian.Value;
            // Matching works the same way as in WordHint. For ids {raidho, gebo}, none of the
            // first three names match, so this adds 5 to MoveSpeedPct and 10 to Stamina. Only one
            // runeword bonus is ever applied.
            if (w == (ru ? "Сила рода" : "Bloodline"))       { bonuses.DamagePct += 5f; return; }
            if (w == (ru ? "Пламя мысли" : "Mindfire"))      { bonuses.Fire += 10f; return; }
            if (w == (ru ? "Стена щитов" : "Shieldwall"))    { bonuses.BlockPct += 10f; return; }
            bonuses.MoveSpeedPct += 5f; bonuses.Stamina += 10f; // Way of Life (default)
        }

        private static bool Contains(IReadOnlyList<string> list, string value)
        {
            // Uses ordinal string equality, so ids must match the catalog's lowercase spelling
            // exactly.
            for (int i = 0; i < list.Count; i++) if (list[i] == value) return true;
            return false;
        }
    }
}
