/*
 * Runs the enchanting operations on a player's items: raising the level with scrolls, rerolling,
 * upgrading and locking affixes paid with runic dust, and salvaging items into dust. The level and
 * affix operations load the item's SeidrData, check inputs and costs, take payment from the
 * player's inventory, change the data, save it back onto the item, and then call Refresh so the
 * inventory reports the change. Salvage removes the item instead of saving data. Each user-facing
 * message is picked in Russian or English by T from the language setting. Costs and bonuses read
 * settings when the entries exist and otherwise fall back to built-in defaults.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using static ItemDrop;

namespace SeidrEnchanting;

public static class EnchantService
{
    /// <summary>
    /// Resolved once by reflection so Refresh can invoke the inventory's Changed(bool, bool)
    /// method; when the lookup finds nothing the field is null and Refresh makes no call.
    /// </summary>
    private static readonly MethodInfo InventoryChanged = AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });

    /// <summary>
    /// Base success percent indexed by target level. Index 0 is never read, because SuccessChance
    /// returns 100 for levels up to 1 and clamps the index to at least 1. Levels above 20 use the
    /// last entry, 5.
    /// </summary>
    private static readonly float[] Chances = { 0f, 100f, 95f, 90f, 82f, 76f, 70f, 62f, 55f, 48f, 42f, 36f, 31f, 26f, 22f, 18f, 15f, 12f, 9f, 7f, 5f };

    /// <summary>
    /// Base dust cost for upgrading an affix from tier 1 to 4; tiers outside that range use the
    /// nearest end of the table.
    /// </summary>
    private static readonly int[] UpgradeBaseCost = { 15, 30, 55, 95 };

    public const float DefaultBlessedBonus = 25f;

    /// <summary>
    /// Each of these returns its built-in default when the setting entry is null; BlessedProtects
    /// defaults to true.
    /// </summary>
    public static int RerollCost => Settings.RerollCost != null ? Settings.RerollCost.Value : 25;
    public static int LockCost => Settings.LockCost != null ? Settings.LockCost.Value : 40;
    public static float BlessedBonus => Settings.BlessedBonus != null ? Settings.BlessedBonus.Value : DefaultBlessedBonus;
    public static bool BlessedProtects => Settings.BlessedProtects == null || Settings.BlessedProtects.Value;

    /// <summary>
    /// The table entry for the target level is raised by the pity step for each failure in a row
    /// and by the blessed bonus when blessed. Levels 1 and below always return 100 without reading
    /// settings.
    /// </summary>
    public static float SuccessChance(int targetLevel, int failStreak, bool blessed = false)
    {
        if (targetLevel <= 1)
        {
            return 100f;
        }
        var index = Mathf.Clamp(targetLevel, 1, Chances.Length - 1);
        var chance = Chances[index];
        if (Settings.PityEnabled.Value)
        {
            // Example: target +5 starts at 82; after two failures with a step of 3 it becomes 88.
            chance += failStreak * Settings.PityStep.Value;
        }
        if (blessed)
        {
            chance += BlessedBonus;
        }
        // Pity and blessing can push the chance past 100, but the clamp keeps it between 1% and
        // 99%. For example, target +9 starts at 48 and reaches 73 with a +25 blessing.
        return Mathf.Clamp(chance, 1f, 99f);
    }

    /// <summary>
    /// Invariant culture keeps a point as the decimal separator; 72.5 shows as "72.5%" and 73 as
    /// "73%".
    /// </summary>
    public static string FormatChance(float chance)
    {
        return chance.ToString("0.#", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// Any exception from the invoke is only logged at debug level, so callers carry on after a
    /// failed refresh.
    /// </summary>
    public static void Refresh(Inventory inventory)
    {
        try
        {
            InventoryChanged?.Invoke(inventory, new object[] { false, false });
        }
        catch (System.Exception ex)
        {
            Plugin.Log.LogDebug("Inventory refresh: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns every inventory item that Scrolls.TryRead accepts, in inventory order; the list is
    /// empty when there are none.
    /// </summary>
    public static List<ItemData> FindScrolls(Inventory inventory)
    {
        var found = new List<ItemData>();
        foreach (var item in inventory.GetAllItems())
        {
            if (Scrolls.TryRead(item, out _))
            {
                found.Add(item);
            }
        }
        return found;
    }

    /// <summary>
    /// Returns the first scroll in inventory order whose tier equals the target item's tier and
    /// whose blessed flag matches. It fails without scanning when the target is null, has no tier,
    /// or a preferred tier differs from the item's tier.
    /// </summary>
    public static bool FindBestScroll(Inventory inventory, ItemData target, ScrollTier? preferred, bool blessed, out ScrollInfo found)
    {
        found = default;
        if (target == null)
        {
            return false;
        }
        if (!ItemTiers.TryGet(target, out var tier))
        {
            return false;
        }
        if (preferred.HasValue && preferred.Value != tier)
        {
            return false;
        }
        foreach (var item in inventory.GetAllItems())
        {
            if (!Scrolls.TryRead(item, out var info))
            {
                continue;
            }
            if (info.Tier != tier || info.Blessed != blessed)
            {
                continue;
            }
            found = info;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Sums stack sizes rather than counting items, so two stacks of 3 matching scrolls give 6.
    /// Matching is the same as in FindBestScroll: same tier as the target, same blessed flag.
    /// </summary>
    public static int CountAvailableScrolls(Inventory inventory, ItemData target, bool blessed)
    {
        if (target == null)
        {
            return 0;
        }
        if (!ItemTiers.TryGet(target, out var tier))
        {
            return 0;
        }
        var count = 0;
        foreach (var item in inventory.GetAllItems())
        {
            if (!Scrolls.TryRead(item, out var info))
            {
                continue;
            }
            if (info.Tier != tier || info.Blessed != blessed)
            {
                continue;
            }
            count += item.m_stack;
        }
        return count;
    }

    /// <summary>
    /// Checks run in a fixed order: item present, eligible, tiered, below the cap, matching scroll
    /// found, scroll taken. The scroll is taken before the roll, so it is spent whatever the
    /// result. A failed roll then resolves in priority order: blessed protection, safe level,
    /// destruction if enabled, otherwise a one-level downgrade.
    /// </summary>
    public static EnchantOutcome TryEnchant(Player player, ItemData item, ScrollTier? preferred, bool blessed, out string message)
    {
        message = "";
        if (player == null || item == null)
        {
            return EnchantOutcome.NoItem;
        }
        if (!SeidrData.IsEligible(item))
        {
            message = T("Этот предмет нельзя зачаровать.", "This item cannot be enchanted.");
            return EnchantOutcome.NoItem;
        }
        if (!ItemTiers.TryGet(item, out var itemTier))
        {
            message = T("Предмет не привязан к тиру. Добавьте его в ItemTiers.txt.", "This item has no tier. Add it to ItemTiers.txt.");
            return EnchantOutcome.NoItem;
        }
        var inventory = player.GetInventory();
        var data = SeidrData.Load(item);
        // The cap is the lower of the global max level and the tier's own cap; a global max of 20
        // with a tier cap of 10 stops at +10.
        var cap = Mathf.Min(Settings.MaxLevel.Value, Scrolls.Cap(itemTier));
        if (data.Level >= cap)
        {
            message = T("Предмет уже достиг максимума.", "The item is already at maximum level.");
            return EnchantOutcome.MaxLevel;
        }
        if (!FindBestScroll(inventory, item, preferred, blessed, out var scroll))
        {
            var kind = blessed ? T("благословлённый свиток", "blessed scroll") : T("свиток", "scroll");
            message = T(
                "Нужен " + kind + " " + Scrolls.Letter(itemTier) + " (" + Scrolls.BiomeName(itemTier) + ").",
                "A " + kind + " " + Scrolls.Letter(itemTier) + " (" + Scrolls.BiomeName(itemTier) + ") is required."
            );
            return EnchantOutcome.NoScroll;
        }
        // target is the level being attempted; it sets the success chance and is compared with the
        // safety level on failure.
        var target = data.Level + 1;
        if (scroll.Tier != itemTier)
        {
            message = T(
                "Свиток " + Scrolls.Letter(scroll.Tier) + " не подходит предмету тира " + Scrolls.Letter(itemTier) + ".",
                "A " + Scrolls.Letter(scroll.Tier) + " scroll does not fit a tier " + Scrolls.Letter(itemTier) + " item."
            );
            return EnchantOutcome.TierTooLow;
        }
        // If taking the scroll fails, nothing else has been changed, so the item and its data stay
        // as they were.
        if (!ItemFactory.TakeScroll(inventory, scroll, 1))
        {
            message = T("Не удалось взять свиток.", "Could not take the scroll.");
            return EnchantOutcome.NoScroll;
        }
        // The fail streak stored in the item's data sets the pity bonus for this attempt.
        var chance = SuccessChance(target, data.FailStreak, blessed);
        // Success needs the roll to be below the chance, so a chance of 73 succeeds on rolls from
        // 0 up to just under 73.
        var roll = Random.Range(0f, 100f);
        var color = Scrolls.Color(scroll.Tier);
        if (roll < chance)
        {
            // Success clears the streak. When no new affix slot opened, a separate 40% roll tries
            // to upgrade a random existing affix. The data is saved before Refresh so listeners
            // see the new level.
            data.Level = target;
            data.FailStreak = 0;
            var affixUnlocked = data.AddAffixIfNeeded(item);
            if (!affixUnlocked && Random.Range(0f, 100f) < 40f)
            {
                data.TryUpgradeRandomAffix();
            }
            data.Save(item);
            Refresh(inventory);
            // The new level is passed; a level of zero or below grants nothing.
            GrantEnchantXp(player, data.Level);
            var unlockNote = affixUnlocked ? T("\nОткрыт новый аффикс.", "\nA new affix unlocked.") : "";
            var head = blessed ? T("Благословение!", "Blessing!") : T("Успех!", "Success!");
            message = T(
                string.Format("<color={0}>{1}</color> {2} теперь +{3}.{4}", color, head, UiKit.Loc(item.m_shared.m_name), data.Level, unlockNote),
                string.Format("<color={0}>{1}</color> {2} is now +{3}.{4}", color, head, UiKit.Loc(item.m_shared.m_name), data.Level, unlockNote)
            );
            return EnchantOutcome.Success;
        }
        // A protected blessed failure keeps level and affixes but still lengthens the streak, so
        // the next try gets more pity.
        if (blessed && BlessedProtects)
        {
            data.FailStreak++;
            data.Save(item);
            Refresh(inventory);
            message = T(
                string.Format("<color=#FFD37A>Благословение удержало предмет.</color> Уровень остался +{0}, свиток сгорел.", data.Level),
                string.Format("<color=#FFD37A>The blessing held.</color> Level stays +{0}, the scroll is consumed.", data.Level)
            );
            return EnchantOutcome.BlessedFail;
        }
        // Targets at or below the safety level cost only the scroll; the data is saved without
        // changes and the fail streak does not grow.
        if (target <= Settings.SafetyLevel.Value)
        {
            data.Save(item);
            Refresh(inventory);
            message = T("<color=#B9C0C7>Безопасный уровень.</color> Свиток сгорел, предмет цел.", "<color=#B9C0C7>Safe level.</color> The scroll is gone, the item is intact.");
            return EnchantOutcome.SafeFail;
        }
        // With destruction enabled the item is removed from the inventory and its data is not
        // saved.
        if (Settings.DestroyOnFailure.Value)
        {
            inventory.RemoveItem(item);
            Refresh(inventory);
            message = T("<color=#FF6B5A>Провал!</color> " + UiKit.Loc(item.m_shared.m_name) + " уничтожен.", "<color=#FF6B5A>Failure!</color> " + UiKit.Loc(item.m_shared.m_name) + " was destroyed.");
            return EnchantOutcome.Destroyed;
        }
        // Otherwise the level drops by one, never below zero, and the streak grows so the next
        // SuccessChance is higher. The count returned by TrimLockedSlots is reported as closed
        // slots.
        data.Level = Mathf.Max(0, data.Level - 1);
        data.FailStreak++;
        var lostSlots = data.TrimLockedSlots();
        data.Save(item);
        Refresh(inventory);
        var lostNote = lostSlots > 0 ? T(string.Format(" Закрылось слотов: {0}.", lostSlots), string.Format(" Slots closed: {0}.", lostSlots)) : "";
        message = T(
            string.Format("<color=#FF8A6B>Провал.</color> Уровень упал до +{0}.{1} Шанс следующей попытки немного выше.", data.Level, lostNote),
            string.Format("<color=#FF8A6B>Failure.</color> Level dropped to +{0}.{1} The next attempt is a bit more likely.", data.Level, lostNote)
        );
        return EnchantOutcome.Downgrade;
    }

    /// <summary>
    /// Same as the overload below, discarding the list of newly rolled affixes.
    /// </summary>
    public static bool TryReroll(Player player, ItemData item, int slot, bool all, out string message)
    {
        return TryReroll(player, item, slot, all, out message, out _);
    }

    /// <summary>Перековать аффикс(ы) за пыль. rolled — новые аффиксы для экрана результата.</summary>
    public static bool TryReroll(Player player, ItemData item, int slot, bool all, out string message, out List<Affix> rolled)
    {
        message = "";
        rolled = new List<Affix>();
        if (player == null || item == null)
        {
            return false;
        }
        var data = SeidrData.Load(item);
        var targetSlots = new List<int>();
        var skippedProtected = 0;
        var unlocked = data.UnlockedAffixSlots;
        // With all set, each slot below UnlockedAffixSlots that is not locked is a target. Empty
        // slots are always included. Filled ones are skipped and counted when the protect setting
        // is above zero and the affix's rarity is at or above it; an affix without a definition is
        // never protected. Without all, only the given slot is targeted, and only if it is in
        // range, opened and not locked.
        if (all)
        {
            var protectMinRarity = Settings.RerollProtectRarity != null ? Settings.RerollProtectRarity.Value : 0;
            for (var i = 0; i < data.Slots.Length; i++)
            {
                if (i >= unlocked || data.Locks[i])
                {
                    continue;
                }
                if (data.Slots[i] == null)
                {
                    targetSlots.Add(i);
                    continue;
                }
                var def = Affixes.Def(data.Slots[i].Id);
                if (protectMinRarity > 0 && def != null && (int)def.Rarity >= protectMinRarity)
                {
                    skippedProtected++;
                    continue;
                }
                targetSlots.Add(i);
            }
        }
        else if (slot >= 0 && slot < data.Slots.Length && slot < unlocked && !data.Locks[slot])
        {
            targetSlots.Add(slot);
        }
        // No dust is spent when nothing is targeted; the message names the protection threshold
        // only if some slots were skipped for it.
        if (targetSlots.Count == 0)
        {
            if (skippedProtected > 0)
            {
                var minName = Affixes.RarityName((AffixRarity)Mathf.Clamp(Settings.RerollProtectRarity.Value, 0, 5), Settings.Russian.Value);
                message = T("Все аффиксы защищены настройкой (редкость ≥ " + minName + ").", "All affixes are protected by the setting (rarity ≥ " + minName + ").");
            }
            else
            {
                message = T("Нет аффиксов для перековки (или все закрыты).", "No affixes to reroll (or all locked).");
            }
            return false;
        }
        // Cost scales with the number of targeted slots; three slots at the default 25 cost 75.
        var cost = RerollCost * targetSlots.Count;
        if (ItemFactory.CountDust(player.GetInventory()) < cost)
        {
            message = T(string.Format("Нужно {0} рунной пыли.", cost), string.Format("{0} runic dust required.", cost));
            return false;
        }
        ItemFactory.RemoveDust(player.GetInventory(), cost);
        var effectivePool = Affixes.PoolFor(item);
        // Items at level 0 roll affixes as level 1.
        var effectiveLevel = Mathf.Max(1, data.Level);
        // Сначала сохраняем уже выпавшие аффиксы — второй слот не перезапишет первый дубликатом.
        var preKept = new List<Affix>();
        for (var i = 0; i < data.Slots.Length; i++)
        {
            if (data.Slots[i] != null && !targetSlots.Contains(i))
            {
                preKept.Add(data.Slots[i]);
            }
        }
        foreach (var idx in targetSlots)
        {
            // Each new roll is appended to preKept before the next slot rolls, so later slots in
            // the same reroll see it among the kept affixes. A null roll leaves the slot empty and
            // is not added to rolled.
            var roll = Affixes.RollForLevel(effectiveLevel, effectivePool, preKept, 1, Affixes.KindFor(item), false);
            data.Slots[idx] = roll;
            preKept.Add(roll);
            if (roll != null)
            {
                rolled.Add(roll);
            }
        }
        data.Save(item);
        Refresh(player.GetInventory());
        message = T(
            string.Format("Перековано аффиксов: {0}.", targetSlots.Count) + (skippedProtected > 0 ? string.Format(" Защищено: {0}.", skippedProtected) : ""),
            string.Format("Rerolled affixes: {0}.", targetSlots.Count) + (skippedProtected > 0 ? string.Format(" Protected: {0}.", skippedProtected) : "")
        );
        return true;
    }

    /// <summary>
    /// Cost is the base for the current tier times a rarity factor times the user multiplier,
    /// rounded and at least 1. Rarities not listed in the switch keep a factor of 1. Example: a
    /// tier 2 Rare affix with multiplier 1 costs round(30 × 1.7) = 51.
    /// </summary>
    public static int UpgradeCost(Affix affix)
    {
        if (affix == null)
        {
            return 0;
        }
        var baseIndex = Mathf.Clamp(affix.Tier - 1, 0, UpgradeBaseCost.Length - 1);
        var baseCost = UpgradeBaseCost[baseIndex];
        var rarityFactor = 1f;
        switch (Affixes.RarityOf(affix.Id))
        {
            case AffixRarity.Uncommon: rarityFactor = 1.3f; break;
            case AffixRarity.Rare: rarityFactor = 1.7f; break;
            case AffixRarity.Epic: rarityFactor = 2.5f; break;
            case AffixRarity.Legendary: rarityFactor = 4f; break;
            case AffixRarity.Mythic: rarityFactor = 6f; break;
        }
        var userMul = Settings.AffixUpgradeCost != null ? Settings.AffixUpgradeCost.Value : 1f;
        return Mathf.Max(1, Mathf.RoundToInt(baseCost * rarityFactor * userMul));
    }

    /// <summary>
    /// The highest tier an affix may reach comes from Affixes.TierForLevel for the item level; null
    /// data or level 0 count as level 1.
    /// </summary>
    public static int UpgradeCap(SeidrData data)
    {
        return Affixes.TierForLevel(System.Math.Max(1, data != null ? data.Level : 1));
    }

    /// <summary>
    /// True only for a filled, opened slot whose affix tier is below both the level's cap and
    /// Affixes.MaxTier.
    /// </summary>
    public static bool CanUpgrade(SeidrData data, int slot)
    {
        if (data == null)
        {
            return false;
        }
        if (slot < 0 || slot >= data.Slots.Length)
        {
            return false;
        }
        var affix = data.Slots[slot];
        if (affix == null)
        {
            return false;
        }
        if (slot >= data.UnlockedAffixSlots)
        {
            return false;
        }
        return affix.Tier < UpgradeCap(data) && affix.Tier < Affixes.MaxTier;
    }

    public static bool TryUpgradeAffix(Player player, ItemData item, int slot, out int dust, out string message)
    {
        dust = 0;
        message = "";
        if (player == null || item == null)
        {
            return false;
        }
        var data = SeidrData.Load(item);
        if (!CanUpgrade(data, slot))
        {
            message = T("Этот аффикс уже на максимуме для текущего уровня предмета.", "This affix is already capped for the item's level.");
            return false;
        }
        var affix = data.Slots[slot];
        // dust holds the cost even when the player cannot pay and the method returns false.
        dust = UpgradeCost(affix);
        if (ItemFactory.CountDust(player.GetInventory()) < dust)
        {
            message = T(string.Format("Нужно {0} рунной пыли.", dust), string.Format("{0} runic dust required.", dust));
            return false;
        }
        ItemFactory.RemoveDust(player.GetInventory(), dust);
        var oldTier = affix.Tier;
        // The tier rises by one, capped at MaxTier. The value is rolled again for the new tier but
        // never lowered, so an upgrade cannot reduce the affix.
        affix.Tier = System.Math.Min(Affixes.MaxTier, affix.Tier + 1);
        var def = Affixes.Def(affix.Id);
        if (def != null)
        {
            var rolled = Affixes.RollValue(def, affix.Tier);
            affix.Value = System.Math.Max(affix.Value, rolled);
        }
        data.Save(item);
        Refresh(player.GetInventory());
        message = T(
            "Улучшено: " + Affixes.Name(affix) + " " + Roman(oldTier) + " → " + Roman(affix.Tier) + ".",
            "Upgraded: " + Affixes.Name(affix) + " " + Roman(oldTier) + " → " + Roman(affix.Tier) + "."
        );
        return true;
    }

    /// <summary>
    /// Only 1 to 5 get numerals; any other value prints as decimal digits.
    /// </summary>
    internal static string Roman(int value)
    {
        switch (value)
        {
            case 1: return "I";
            case 2: return "II";
            case 3: return "III";
            case 4: return "IV";
            case 5: return "V";
            default: return value.ToString();
        }
    }

    /// <summary>
    /// Locking costs LockCost dust, 40 by default, while unlocking is free. A negative slot, one
    /// past the lock array, or an empty slot fails with an empty message.
    /// </summary>
    public static bool TryToggleLock(Player player, ItemData item, int slot, out string message)
    {
        message = "";
        if (player == null || item == null)
        {
            return false;
        }
        var data = SeidrData.Load(item);
        if (slot < 0 || slot >= data.Locks.Length || data.Slots[slot] == null)
        {
            return false;
        }
        if (!data.Locks[slot])
        {
            if (ItemFactory.CountDust(player.GetInventory()) < LockCost)
            {
                message = T(string.Format("Нужно {0} рунной пыли для замка.", LockCost), string.Format("{0} runic dust required to lock.", LockCost));
                return false;
            }
            ItemFactory.RemoveDust(player.GetInventory(), LockCost);
            data.Locks[slot] = true;
            message = T("Аффикс закреплён.", "Affix locked.");
        }
        else
        {
            data.Locks[slot] = false;
            message = T("Замок снят.", "Affix unlocked.");
        }
        data.Save(item);
        Refresh(player.GetInventory());
        return true;
    }

    /// <summary>
    /// Value = 5 + 4 per level + 3 per affix + 3 per affix tier (each at least 1) + the tier bonus
    /// + 2 per quality + the base value over 40, rounded and capped at 20, and at least 1 overall.
    /// Example: level 3, two tier 2 affixes, tier B, quality 2, value 400 gives 5 + 12 + 6 + 12 +
    /// 14 + 4 + 10 = 63.
    /// </summary>
    public static int SalvageValue(ItemData item)
    {
        if (item == null)
        {
            return 0;
        }
        var data = SeidrData.Load(item, allowImport: false);
        int affixCount = 0, tierSum = 0;
        for (var i = 0; i < data.Slots.Length; i++)
        {
            var affix = data.Slots[i];
            if (affix == null) continue;
            affixCount++;
            tierSum += Mathf.Max(1, affix.Tier);
        }
        var level = data != null ? data.Level : 0;
        var value = 5 + level * 4 + affixCount * 3 + tierSum * 3;
        value += TierBonus(item);
        value += Mathf.Max(0, item.m_quality) * 2;
        if (item.m_shared != null && item.m_shared.m_value > 0)
        {
            value += Mathf.Clamp(Mathf.RoundToInt(item.m_shared.m_value / 40f), 0, 20);
        }
        return Mathf.Max(1, value);
    }

    /// <summary>
    /// Items without a tier, or with a tier not in the switch, add nothing.
    /// </summary>
    private static int TierBonus(ItemData item)
    {
        if (!ItemTiers.TryGet(item, out var tier))
        {
            return 0;
        }
        switch (tier)
        {
            case ScrollTier.D: return 4;
            case ScrollTier.C: return 8;
            case ScrollTier.B: return 14;
            case ScrollTier.A: return 22;
            case ScrollTier.S: return 32;
            case ScrollTier.SPlus: return 44;
            default: return 0;
        }
    }

    /// <summary>
    /// Equipped items are refused. Otherwise the value is computed while the item still exists,
    /// then the item leaves the inventory and that much dust is given to the player.
    /// </summary>
    public static bool TrySalvage(Player player, ItemData item, out int dust, out string message)
    {
        dust = 0;
        message = "";
        if (player == null || item == null)
        {
            return false;
        }
        if (item.m_equipped)
        {
            message = T("Сначала снимите предмет.", "Unequip the item first.");
            return false;
        }
        dust = SalvageValue(item);
        var inventory = player.GetInventory();
        inventory.RemoveItem(item);
        ItemFactory.GiveDust(player, dust);
        Refresh(inventory);
        message = T(string.Format("Предмет разобран в {0} рунной пыли.", dust), string.Format("Salvaged into {0} runic dust.", dust));
        return true;
    }

    /// <summary>
    /// The language setting is read on every call, so a change applies to the next message.
    /// </summary>
    private static string T(string ru, string en)
    {
        return Settings.Russian.Value ? ru : en;
    }

    /// <summary>Опыт PathOfValheiman за зачарование.</summary>
    private static void GrantEnchantXp(Player player, int level)
    {
        // The level only decides whether XP is granted; the amount comes from settings.
        if (player == null || level <= 0)
        {
            return;
        }
        PovBridge.GrantCraftXp(Settings.PovCraftXp);
    }
}
