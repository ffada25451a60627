/*
 * Keeps an item's enchantment record (level, fail streak, affix slots, slot locks and an import
 * marker) as strings in m_customData. Load parses those strings and may import a level when the
 * level is zero. It trims affixes beyond the unlocked slots, saving if any were removed, and
 * caches a cloned prototype with the raw strings it came from. Later loads reuse the prototype
 * only while those four strings are unchanged. Callers get a clone they can change freely and must
 * call Save to persist it; Save rewrites the keys and drops the cache entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;

namespace SeidrEnchanting
{
    public sealed class SeidrData
    {
        /// <summary>
        /// Level and fail values are invariant-culture integers, and locks are one '0' or '1' per
        /// slot. Save writes KeyVersion as "1" but nothing here reads it. LegacyKeyRunes is only
        /// ever removed.
        /// </summary>
        public const string KeyLevel   = "seidr.level";
        public const string KeyAffixes = "seidr.affixes";
        public const string KeyLocks   = "seidr.locks";
        public const string KeyFail    = "seidr.fail";
        public const string KeyImported = "seidr.imported";
        public const string KeyVersion = "seidr.v";
        public const string LegacyKeyRunes = "seidr.runes";

        /// <summary>
        /// Keyed weakly by item instance, so an entry lasts only as long as the item object.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData, Snapshot> Cache
            = new System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData, Snapshot>();

        /// <summary>
        /// The strings hold the customData values at the moment of caching, with null for an absent
        /// key.
        /// </summary>
        private sealed class Snapshot
        {
            public SeidrData Proto;
            public string Level, Fail, Affixes, Locks;
        }

        /// <summary>
        /// Slot arrays are copied element by element, each Affix as its own copy, so a change to a
        /// loaded affix never reaches the cached snapshot.
        /// </summary>
        private static SeidrData Clone(SeidrData source)
        {
            var d = new SeidrData { Level = source.Level, FailStreak = source.FailStreak, Imported = source.Imported };
            for (int i = 0; i < d.Slots.Length; i++) d.Slots[i] = source.Slots[i]?.Clone();
            // Locks are plain bools, so this copy is independent; both arrays are MaxSlots long.
            Array.Copy(source.Locks, d.Locks, d.Locks.Length);
            return d;
        }

        /// <summary>
        /// Uses ordinal string equality, so a key absent both then and now compares null to null
        /// and still matches.
        /// </summary>
        private static bool Matches(Snapshot snapshot, ItemDrop.ItemData item)
        {
            var cd = item.m_customData;
            cd.TryGetValue(KeyLevel, out var lvl); cd.TryGetValue(KeyFail, out var fail);
            cd.TryGetValue(KeyAffixes, out var aff); cd.TryGetValue(KeyLocks, out var lck);
            return lvl == snapshot.Level && fail == snapshot.Fail && aff == snapshot.Affixes && lck == snapshot.Locks;
        }

        /// <summary>
        /// Remove comes before Add because ConditionalWeakTable.Add throws for a key already
        /// present.
        /// </summary>
        private static void Remember(ItemDrop.ItemData item, SeidrData data)
        {
            if (item == null || item.m_customData == null) return;
            item.m_customData.TryGetValue(KeyLevel, out var lvl); item.m_customData.TryGetValue(KeyFail, out var fail);
            item.m_customData.TryGetValue(KeyAffixes, out var aff); item.m_customData.TryGetValue(KeyLocks, out var lck);
            var snap = new Snapshot { Proto = Clone(data), Level = lvl, Fail = fail, Affixes = aff, Locks = lck };
            Cache.Remove(item); Cache.Add(item, snap);
        }

        /// <summary>Call after Seidr mutates item <-> data so the cache cannot serve stale state.</summary>
        public static void Invalidate(ItemDrop.ItemData item)
        {
            if (item != null) Cache.Remove(item);
        }

        /// <summary>
        /// A cached level-0 snapshot is bypassed when import is allowed, so an unenchanted item is
        /// reparsed and retried for import on every such load. Name rendering passes false and
        /// reuses the cache.
        /// </summary>
        public static SeidrData Load(ItemDrop.ItemData item, bool allowImport = true)
        {
            if (item == null || item.m_customData == null) return new SeidrData();
            if (Cache.TryGetValue(item, out var snap) && Matches(snap, item) && !(allowImport && snap.Proto.Level == 0)) return Clone(snap.Proto);

            var d = Parse(item);
            // A successful import has already saved inside TryImportVes. It filled only unlocked
            // slots, so trimming is skipped.
            if (allowImport && d.Level == 0 && Settings.AllowVesImport != null
                && Settings.AllowVesImport.Value && d.TryImportVes(item)) { Remember(item, d); return Clone(d); }
            // Saving here persists the dropped affixes. Save invalidates the entry, and Remember
            // then re-adds it with the new strings.
            if (d.TrimLockedSlots() > 0)
                d.Save(item);
            Remember(item, d);
            return Clone(d);
        }

        /// <summary>
        /// A failed TryParse leaves Level or FailStreak at 0. The affix string is null when its key
        /// is absent and is passed along as is.
        /// </summary>
        private static SeidrData Parse(ItemDrop.ItemData item)
        {
            var d = new SeidrData();
            if (item.m_customData.TryGetValue(KeyLevel, out var lvl))
                int.TryParse(lvl, NumberStyles.Integer, CultureInfo.InvariantCulture, out d.Level);
            if (item.m_customData.TryGetValue(KeyFail, out var fail))
                int.TryParse(fail, NumberStyles.Integer, CultureInfo.InvariantCulture, out d.FailStreak);
            item.m_customData.TryGetValue(KeyAffixes, out var a);
            // Array.Copy needs Deserialize to return at least MaxSlots entries.
            Array.Copy(Affixes.Deserialize(a), d.Slots, d.Slots.Length);
            if (item.m_customData.TryGetValue(KeyLocks, out var l))
                for (int i = 0; i < d.Locks.Length && i < l.Length; i++) d.Locks[i] = l[i] == '1';
            d.Imported = item.m_customData.ContainsKey(KeyImported);
            return d;
        }

        /// <summary>Drop affixes in slots the item's level no longer permits.</summary>
        public int TrimLockedSlots()
        {
            // The unlocked count is clamped to the array bounds. Locks on empty trimmed slots are
            // cleared but not counted, so a lock-only change alone does not trigger a Save in
            // Load.
            int unlocked = Math.Max(0, Math.Min(UnlockedAffixSlots, Slots.Length));
            int removed = 0;
            for (int i = unlocked; i < Slots.Length; i++)
            {
                if (Slots[i] != null) { Slots[i] = null; Locks[i] = false; removed++; }
                else if (Locks[i]) Locks[i] = false;
            }
            return removed;
        }

        /// <summary>
        /// Creates the dictionary if needed and overwrites every Seidr key.
        /// </summary>
        public void Save(ItemDrop.ItemData item)
        {
            if (item == null) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[KeyVersion] = "1";
            item.m_customData[KeyLevel]   = Level.ToString(CultureInfo.InvariantCulture);
            item.m_customData[KeyFail]    = FailStreak.ToString(CultureInfo.InvariantCulture);
            item.m_customData[KeyAffixes] = Affixes.Serialize(Slots);
            item.m_customData.Remove(LegacyKeyRunes);
            var lk = new System.Text.StringBuilder(Locks.Length);
            for (int i = 0; i < Locks.Length; i++) lk.Append(Locks[i] ? '1' : '0');
            item.m_customData[KeyLocks]   = lk.ToString();
            Invalidate(item);
        }

        public readonly Affix[] Slots = new Affix[Affixes.MaxSlots];
        public readonly bool[]  Locks = new bool[Affixes.MaxSlots];
        public int  Level;
        public int  FailStreak;
        public bool Imported;
        /// <summary>
        /// Recomputed from Level on each read.
        /// </summary>
        public int UnlockedAffixSlots => Affixes.SlotsForLevel(Level);
        public bool HasAny => Level > 0;

        /// <summary>
        /// The level part is linear: level 4 gives DamagePct 12 and ArmorPct 10 before
        /// Affixes.AddBonuses adjusts the same value.
        /// </summary>
        public Bonuses GetBonuses()
        {
            var b = new Bonuses { DamagePct = Level * 3f, ArmorPct = Level * 2.5f };
            Affixes.AddBonuses(Slots, ref b);
            return b;
        }

        public Bonuses GetAffixBonuses()
        {
            var b = new Bonuses();
            Affixes.AddBonuses(Slots, ref b);
            return b;
        }

        /// <summary>
        /// Adds at most one affix per call, only while filled slots are fewer than unlocked ones.
        /// It fills the lowest empty index, even one below a filled slot, and passes the existing
        /// affixes to the roll. A level of 0 is rolled as level 1. Nothing is saved here.
        /// </summary>
        public bool AddAffixIfNeeded(ItemDrop.ItemData item)
        {
            int unlocked = UnlockedAffixSlots;
            int filled = 0; for (int i = 0; i < Slots.Length; i++) if (Slots[i] != null) filled++;
            if (filled >= unlocked) return false;
            var pool = Affixes.PoolFor(item);
            var have = new List<Affix>();
            for (int i = 0; i < Slots.Length; i++) if (Slots[i] != null) have.Add(Slots[i]);
            for (int i = 0; i < Slots.Length; i++)
                if (Slots[i] == null)
                {
                    Slots[i] = Affixes.RollForLevel(Math.Max(1, Level), pool, have, 1, Affixes.KindFor(item), true);
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Picks uniformly among affixes below the tier for the current level and raises one tier.
        /// The reroll keeps the higher of the old and new values, so an upgrade never lowers a
        /// value.
        /// </summary>
        public bool TryUpgradeRandomAffix()
        {
            int targetTier = Affixes.TierForLevel(Math.Max(1, Level));
            var candidates = new List<int>();
            for (int i = 0; i < Slots.Length; i++) if (Slots[i] != null && Slots[i].Tier < targetTier) candidates.Add(i);
            if (candidates.Count == 0) return false;
            int idx = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            Slots[idx].Tier++;
            var def = Affixes.Def(Slots[idx].Id);
            if (def != null)
            {
                float rolled = Affixes.RollValue(def, Slots[idx].Tier);
                Slots[idx].Value = Math.Max(Slots[idx].Value, rolled);
            }
            return true;
        }

        public static bool IsEligible(ItemDrop.ItemData item) => ItemCatalog.IsEligible(item);

        public static bool IsArmor(ItemDrop.ItemData item) => ItemCatalog.IsArmor(item);

        /// <summary>
        /// Takes the first key, in dictionary enumeration order, that contains the marker substring
        /// but not "Chance" and whose value parses to 1 through MaxLevel. That becomes the level;
        /// unlocked slots get fresh rolls, and the marker key is set.
        /// </summary>
        private bool TryImportVes(ItemDrop.ItemData item)
        {
            if (item.m_customData == null) return false;
            foreach (var kv in item.m_customData)
            {
                if (kv.Key.IndexOf("ValheimEnchantmentSystem", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (kv.Key.IndexOf("Chance", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                if (!int.TryParse(kv.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var lvl)) continue;
                if (lvl <= 0 || lvl > Settings.MaxLevel.Value) continue;

                Level = lvl;
                int slots = Affixes.SlotsForLevel(Level);
                var pool = Affixes.PoolFor(item);
                // Fresh affixes overwrite every unlocked slot, each unlike those already rolled;
                // imported traits are not carried over.
                for (int i = 0; i < slots && i < Slots.Length; i++) Slots[i] = Affixes.RollForLevel(Level, pool, Slots, 1, Affixes.KindFor(item), true);
                Imported = true;
                item.m_customData[KeyImported] = "1";
                // Returning right after Save keeps enumeration from continuing over a dictionary
                // that was just written to.
                Save(item);
                Plugin.Log.LogInfo($"Импортирован предмет из VES: {item.m_shared.m_name} +{Level}");
                return true;
            }
            return false;
        }
    }
}
