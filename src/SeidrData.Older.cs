/*
 * Holds an item's enchant state (level, failure streak, six affix slots with lock flags, and an
 * import flag) and moves it to and from the item's string custom data. Load parses each key and,
 * for items without a level, can adopt one from another add-on's keys. Save writes every key back
 * and drops the legacy runes key. The affix methods hand rolling, pool choice and tier limits to
 * Affixes, which also decides how many slots a level unlocks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SeidrEnchanting;

public sealed class SeidrData
{
    public const string KeyLevel = "seidr.level";
    public const string KeyAffixes = "seidr.affixes";
    public const string KeyLocks = "seidr.locks";
    public const string KeyFail = "seidr.fail";
    public const string KeyImported = "seidr.imported";
    public const string KeyVersion = "seidr.v";
    public const string LegacyKeyRunes = "seidr.runes";

    /// <summary>
    /// Slots and Locks match by position; Save writes exactly six lock characters.
    /// </summary>
    public readonly Affix[] Slots = new Affix[6];
    public readonly bool[] Locks = new bool[6];
    public int Level;
    public int FailStreak;
    public bool Imported;

    public int UnlockedAffixSlots => Affixes.SlotsForLevel(Level);

    public bool HasAny => Level > 0;

    public static SeidrData Load(ItemDrop.ItemData item, bool allowImport = true)
    {
        SeidrData data = new SeidrData();
        if (item == null || item.m_customData == null)
            return data;

        if (item.m_customData.TryGetValue(KeyLevel, out string rawLevel))
            int.TryParse(rawLevel, NumberStyles.Integer, CultureInfo.InvariantCulture, out data.Level);
        if (item.m_customData.TryGetValue(KeyFail, out string rawFail))
            int.TryParse(rawFail, NumberStyles.Integer, CultureInfo.InvariantCulture, out data.FailStreak);

        item.m_customData.TryGetValue(KeyAffixes, out string rawAffixes);
        // Copies exactly six entries, so Deserialize must return at least six, including when the
        // string is missing and null is passed.
        Array.Copy(Affixes.Deserialize(rawAffixes), data.Slots, data.Slots.Length);

        if (item.m_customData.TryGetValue(KeyLocks, out string rawLocks))
        {
            // Reads one character per slot; a shorter string leaves the remaining locks off.
            for (int i = 0; i < data.Locks.Length && i < rawLocks.Length; i++)
                data.Locks[i] = rawLocks[i] == '1';
        }

        data.Imported = item.m_customData.ContainsKey(KeyImported);
        // Import runs only on items with no level of their own, so an enchanted item is not
        // overwritten.
        if (allowImport && data.Level == 0 && Settings.AllowVesImport.Value)
            data.TryImportVes(item);
        return data;
    }

    public void Save(ItemDrop.ItemData item)
    {
        if (item == null)
            return;

        // Creates a new dictionary for items that have none.
        if (item.m_customData == null)
            item.m_customData = new Dictionary<string, string>();

        item.m_customData[KeyVersion] = "1";
        item.m_customData[KeyLevel] = Level.ToString(CultureInfo.InvariantCulture);
        item.m_customData[KeyFail] = FailStreak.ToString(CultureInfo.InvariantCulture);
        item.m_customData[KeyAffixes] = Affixes.Serialize(Slots);
        item.m_customData.Remove(LegacyKeyRunes);

        StringBuilder lockBuilder = new StringBuilder(6);
        for (int i = 0; i < Locks.Length; i++)
            lockBuilder.Append(Locks[i] ? '1' : '0');
        // For example, locks on slots 0 and 2 are stored as "101000".
        item.m_customData[KeyLocks] = lockBuilder.ToString();
    }

    public Bonuses GetBonuses()
    {
        // Each level adds 3% damage and 2.5% armor, so +10 gives 30% and 25% before affix bonuses
        // are added.
        Bonuses bonuses = new Bonuses { DamagePct = Level * 3f, ArmorPct = Level * 2.5f };
        Affixes.AddBonuses(Slots, ref bonuses);
        return bonuses;
    }

    /// <summary>
    /// Affix bonuses alone, without the per-level part.
    /// </summary>
    public Bonuses GetAffixBonuses()
    {
        Bonuses bonuses = new Bonuses();
        Affixes.AddBonuses(Slots, ref bonuses);
        return bonuses;
    }

    public bool AddAffixIfNeeded(ItemDrop.ItemData item)
    {
        int unlocked = UnlockedAffixSlots;
        int used = 0;
        for (int i = 0; i < Slots.Length; i++)
        {
            if (Slots[i] != null)
                used++;
        }
        // Stops when the filled slots already meet the number the level unlocks.
        if (used >= unlocked)
            return false;

        AffixPool pool = Affixes.PoolFor(item);
        List<Affix> exclude = new List<Affix>();
        for (int i = 0; i < Slots.Length; i++)
        {
            if (Slots[i] != null)
                exclude.Add(Slots[i]);
        }

        // Fills the lowest empty slot with one new affix unlike the existing ones, one affix per
        // call; level 0 rolls as level 1.
        for (int i = 0; i < Slots.Length; i++)
        {
            if (Slots[i] == null)
            {
                Slots[i] = Affixes.RollForLevel(Math.Max(1, Level), pool, exclude, 1);
                return true;
            }
        }

        return false;
    }

    public bool TryUpgradeRandomAffix()
    {
        int allowedTier = Affixes.TierForLevel(Math.Max(1, Level));
        List<int> eligible = new List<int>();
        for (int i = 0; i < Slots.Length; i++)
        {
            if (Slots[i] != null && Slots[i].Tier < allowedTier)
                eligible.Add(i);
        }
        if (eligible.Count == 0)
            return false;

        // Random.Range with ints excludes the upper bound, so every eligible slot has an equal
        // chance.
        int slot = eligible[UnityEngine.Random.Range(0, eligible.Count)];
        Slots[slot].Tier++;
        AffixDef def = Affixes.Def(Slots[slot].Id);
        if (def != null)
        {
            float rolled = Affixes.RollValue(def, Slots[slot].Tier);
            // The value is rerolled for the new tier but never lowered; an unknown affix id keeps
            // its old value with the raised tier.
            Slots[slot].Value = Math.Max(Slots[slot].Value, rolled);
        }
        return true;
    }

    public static bool IsEligible(ItemDrop.ItemData item)
    {
        return ItemCatalog.IsEligible(item);
    }

    public static bool IsArmor(ItemDrop.ItemData item)
    {
        return ItemCatalog.IsArmor(item);
    }

    private bool TryImportVes(ItemDrop.ItemData item)
    {
        if (item.m_customData == null)
            return false;

        foreach (KeyValuePair<string, string> pair in item.m_customData)
        {
            // A key must contain the other add-on's name and not "Chance", and must hold an
            // integer from 1 up to the MaxLevel setting. The first such key in enumeration order
            // is used.
            if (pair.Key.IndexOf("ValheimEnchantmentSystem", StringComparison.OrdinalIgnoreCase) < 0)
                continue;
            if (pair.Key.IndexOf("Chance", StringComparison.OrdinalIgnoreCase) >= 0)
                continue;
            if (!int.TryParse(pair.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int imported))
                continue;
            if (imported <= 0 || imported > Settings.MaxLevel.Value)
                continue;

            Level = imported;
            int slots = Affixes.SlotsForLevel(Level);
            AffixPool pool = Affixes.PoolFor(item);
            // Imported items get fresh random affixes for every unlocked slot, each unlike those
            // already rolled; the other add-on's own bonuses are not carried over.
            for (int i = 0; i < slots && i < Slots.Length; i++)
                Slots[i] = Affixes.RollForLevel(Level, pool, Slots, 1);
            // Writing to m_customData here and in Save happens just before returning, since the
            // foreach over the same dictionary must not continue after it changes.
            Imported = true;
            item.m_customData[KeyImported] = "1";
            Save(item);
            Plugin.Log.LogInfo("Импортирован предмет из VES: " + item.m_shared.m_name + " +" + Level);
            return true;
        }

        return false;
    }
}
