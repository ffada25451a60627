/*
 * Runs the equipment-enchanting actions: raising an item's level with scrolls, rerolling and
 * locking its affixes for runic dust, salvaging it into dust, and merging scrolls into the next
 * tier. It also decides which items qualify and which affix pool they use, from a per-prefab
 * catalog that merges built-in registrations with a user text file. Each EnchantService action
 * loads the item's SeidrData, checks and spends its cost, changes the data, saves it back onto the
 * item, and then calls Refresh so the inventory reports a change. ItemCatalog reads its file
 * lazily on first lookup, and each later lookup merges user and built-in entries field by field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting
{
    /// <summary>
    /// Handles enchanting, rerolling, locking and salvaging general equipment.
    /// </summary>
    public static class EnchantService
    {
        /// <summary>
        /// Runic dust charged for each affix slot rerolled, so rerolling three slots at once costs
        /// 75.
        /// </summary>
        public const int RerollCost = 25;
        /// <summary>
        /// Runic dust charged only when a slot is locked; unlocking is free.
        /// </summary>
        public const int LockCost = 40;
        /// <summary>
        /// Number of same-tier, same-blessing scrolls consumed to make one scroll of the next tier.
        /// </summary>
        public const int TransmuteCount = 3;

        /// <summary>
        /// Resolved once through Harmony's AccessTools as the Inventory.Changed(bool, bool)
        /// overload; Refresh skips the call when this is null.
        /// </summary>
        private static readonly MethodInfo InventoryChanged =
            AccessTools.Method(typeof(Inventory), "Changed", new Type[] { typeof(bool), typeof(bool) });

        // Default percent chance by target level before the pity bonus.
        private static readonly float[] Chances = { 0f, 100f, 95f, 90f, 82f, 76f, 70f, 62f, 55f, 48f, 42f, 36f, 31f, 26f, 22f, 18f, 15f, 12f, 9f, 7f, 5f };

        /// <summary>
        /// Returns the percent chance of reaching targetLevel. Levels 1 and below always return
        /// 100. Higher levels read the table, add the pity bonus when it is enabled, and clamp to
        /// 1–99. For example, target 5 with a fail streak of 3 and a PityStep of 2 gives 76 + 6 =
        /// 82.
        /// </summary>
        public static float SuccessChance(int targetLevel, int failStreak)
        {
            if (targetLevel <= 1)
            {
                return 100f;
            }
            // Slot 0 of the table is never read, and any level past the end uses the last entry,
            // so level 25 gets 5%.
            int index = Mathf.Clamp(targetLevel, 1, Chances.Length - 1);
            float chance = Chances[index];
            if (Settings.PityEnabled.Value)
            {
                // The bonus grows linearly with consecutive failures; TryEnchant resets the streak
                // to zero on success.
                chance += failStreak * Settings.PityStep.Value;
            }
            // Keeps an ordinary roll from ever being certain, or from ever being impossible,
            // however large the pity bonus gets.
            return Mathf.Clamp(chance, 1f, 99f);
        }

        /// <summary>
        /// Uses the invariant culture so the decimal point is always a dot, for example 82.5
        /// becomes "82.5%" and 82 becomes "82%".
        /// </summary>
        public static string FormatChance(float chance)
        {
            return chance.ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Every mutating action calls this after saving, so the inventory signals a change and any
        /// view of it can update.
        /// </summary>
        public static void Refresh(Inventory inventory)
        {
            try
            {
                // The method is called through reflection. A failure is only logged at debug
                // level, so the action that changed the item still succeeds.
                InventoryChanged?.Invoke(inventory, new object[] { false, false });
            }
            catch (Exception exception)
            {
                Plugin.Log.LogDebug("Inventory refresh: " + exception.Message);
            }
        }

        /// <summary>
        /// Collects every inventory item that Scrolls.TryRead recognises as a scroll, in inventory
        /// order, whatever its tier or blessing.
        /// </summary>
        public static List<ItemDrop.ItemData> FindScrolls(Inventory inventory)
        {
            var result = new List<ItemDrop.ItemData>();
            foreach (var item in inventory.GetAllItems())
            {
                ScrollInfo info;
                if (Scrolls.TryRead(item, out info))
                {
                    result.Add(item);
                }
            }
            return result;
        }

        /// <summary>
        /// Reports the first inventory scroll whose tier equals the target item's tier and whose
        /// blessed flag matches. It fails when the item is null or untiered, or when a preferred
        /// tier is given that differs from the item's tier.
        /// </summary>
        public static bool FindBestScroll(Inventory inventory, ItemDrop.ItemData target, ScrollTier? preferred, bool blessed, out ScrollInfo found)
        {
            found = default(ScrollInfo);
            if (target == null)
            {
                return false;
            }
            ScrollTier tier;
            if (!ItemTiers.TryGet(target, out tier))
            {
                return false;
            }
            // A preferred tier can only narrow the search; it never lets a scroll of another tier
            // be used on the item.
            if (preferred.HasValue && preferred.Value != tier)
            {
                return false;
            }
            // The search stops at the first matching stack, so which stack is chosen depends on
            // inventory order.
            foreach (var item in inventory.GetAllItems())
            {
                ScrollInfo info;
                if (!Scrolls.TryRead(item, out info))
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
        /// Uses the same tier and blessing filter as FindBestScroll but counts scrolls rather than
        /// stacks.
        /// </summary>
        public static int CountAvailableScrolls(Inventory inventory, ItemDrop.ItemData target, bool blessed)
        {
            if (target == null)
            {
                return 0;
            }
            ScrollTier tier;
            if (!ItemTiers.TryGet(target, out tier))
            {
                return 0;
            }
            int count = 0;
            foreach (var item in inventory.GetAllItems())
            {
                ScrollInfo info;
                if (Scrolls.TryRead(item, out info) && info.Tier == tier && info.Blessed == blessed)
                {
                    // Adds the whole stack size, so two stacks of 4 and 3 matching scrolls give 7.
                    count += item.m_stack;
                }
            }
            return count;
        }

        /// <summary>
        /// Performs one enchant attempt. It validates the item, consumes one scroll, and then
        /// either raises the level or applies a failure rule. The message is always set for the
        /// player, except when player or item is null.
        /// </summary>
        public static EnchantOutcome TryEnchant(Player player, ItemDrop.ItemData item, ScrollTier? preferred, bool blessed, out string message)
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
            ScrollTier tier;
            if (!ItemTiers.TryGet(item, out tier))
            {
                message = T("Предмет не привязан к тиру. Добавьте его в ItemTiers.txt.", "This item has no tier. Add it to ItemTiers.txt.");
                return EnchantOutcome.NoItem;
            }
            var inventory = player.GetInventory();
            var data = SeidrData.Load(item, true);
            // The effective ceiling is the lower of the global setting and the tier's own cap, so
            // a MaxLevel of 20 with a tier cap of 10 stops at +10.
            int cap = Math.Min(Settings.MaxLevel.Value, Scrolls.Cap(tier));
            if (data.Level >= cap)
            {
                message = T("Предмет уже достиг максимума.", "The item is already at maximum level.");
                return EnchantOutcome.MaxLevel;
            }
            ScrollInfo scroll;
            // FindBestScroll already requires a scroll of the item's own tier, so the tier check
            // below sees a matching scroll whenever this call succeeds.
            if (!FindBestScroll(inventory, item, preferred, blessed, out scroll))
            {
                string kind = blessed ? T("благословлённый свиток", "blessed scroll") : T("свиток", "scroll");
                message = T("Нужен " + kind + " " + Scrolls.Letter(tier) + " (" + Scrolls.BiomeName(tier) + ").",
                    "A " + kind + " " + Scrolls.Letter(tier) + " (" + Scrolls.BiomeName(tier) + ") is required.");
                return EnchantOutcome.NoScroll;
            }
            int target = data.Level + 1;
            if (scroll.Tier != tier)
            {
                message = T("Свиток " + Scrolls.Letter(scroll.Tier) + " не подходит предмету тира " + Scrolls.Letter(tier) + ".",
                    "A " + Scrolls.Letter(scroll.Tier) + " scroll does not fit a tier " + Scrolls.Letter(tier) + " item.");
                return EnchantOutcome.TierTooLow;
            }
            // The scroll is removed before the roll, so it is spent on every outcome below:
            // success, safe failure, destruction or downgrade.
            if (!ItemFactory.TakeScroll(inventory, scroll, 1))
            {
                message = T("Не удалось взять свиток.", "Could not take the scroll.");
                return EnchantOutcome.NoScroll;
            }
            // A blessed scroll skips the roll entirely and always succeeds; only ordinary scrolls
            // use the pity-adjusted chance.
            float chance = blessed ? 100f : SuccessChance(target, data.FailStreak);
            bool success = blessed || UnityEngine.Random.Range(0f, 100f) < chance;
            string color = Scrolls.Color(scroll.Tier);
            if (success)
            {
                data.Level = target;
                data.FailStreak = 0;
                bool added = data.AddAffixIfNeeded(item);
                // When reaching the new level did not unlock an affix, there is a 40% roll to
                // upgrade one of the existing affixes instead.
                if (!added && UnityEngine.Random.Range(0f, 100f) < 40f)
                {
                    data.TryUpgradeRandomAffix();
                }
                data.Save(item);
                Refresh(inventory);
                string extra = added ? T("\nОткрыт новый аффикс.", "\nA new affix unlocked.") : "";
                string result = blessed ? T("Благословение!", "Blessing!") : T("Успех!", "Success!");
                message = T(string.Format("<color={0}>{1}</color> {2} теперь +{3}.{4}", color, result, UiKit.Loc(item.m_shared.m_name), data.Level, extra),
                    string.Format("<color={0}>{1}</color> {2} is now +{3}.{4}", color, result, UiKit.Loc(item.m_shared.m_name), data.Level, extra));
                return EnchantOutcome.Success;
            }
            // Failures are resolved in order: the safety level is checked first, then destruction,
            // then a downgrade. At or below the safety level the item keeps its level and its fail
            // streak.
            if (target <= Settings.SafetyLevel.Value)
            {
                data.Save(item);
                Refresh(inventory);
                message = T("<color=#B9C0C7>Безопасный уровень.</color> Свиток сгорел, предмет цел.",
                    "<color=#B9C0C7>Safe level.</color> The scroll is gone, the item is intact.");
                return EnchantOutcome.SafeFail;
            }
            // The item is removed from the inventory without its data being saved, and the fail
            // streak does not rise.
            if (Settings.DestroyOnFailure.Value)
            {
                inventory.RemoveItem(item);
                Refresh(inventory);
                message = T("<color=#FF6B5A>Провал!</color> " + UiKit.Loc(item.m_shared.m_name) + " уничтожен.",
                    "<color=#FF6B5A>Failure!</color> " + UiKit.Loc(item.m_shared.m_name) + " was destroyed.");
                return EnchantOutcome.Destroyed;
            }
            // The level drops by one, never below 0, and the streak rises. For example, a failed
            // +6→+7 attempt with SafetyLevel 5 and destruction off leaves the item at +5 with the
            // next chance raised by one pity step.
            data.Level = Math.Max(0, data.Level - 1);
            data.FailStreak++;
            data.Save(item);
            Refresh(inventory);
            message = T(string.Format("<color=#FF8A6B>Провал.</color> Уровень упал до +{0}. Шанс следующей попытки немного выше.", data.Level),
                string.Format("<color=#FF8A6B>Failure.</color> Level dropped to +{0}. The next attempt is a bit more likely.", data.Level));
            return EnchantOutcome.Downgrade;
        }

        /// <summary>
        /// Rerolls either one slot or, when all is true, every filled unlocked slot. It charges
        /// dust per slot and rolls each replacement while taking account of the affixes already on
        /// the item.
        /// </summary>
        public static bool TryReroll(Player player, ItemDrop.ItemData item, int slot, bool all, out string message)
        {
            message = "";
            if (player == null || item == null)
            {
                return false;
            }
            var data = SeidrData.Load(item, true);
            var indexes = new List<int>();
            // In all mode, empty and locked slots are skipped. In single mode, a slot that is out
            // of range, empty or locked yields nothing, and the call fails with the message below.
            if (all)
            {
                for (int i = 0; i < data.Slots.Length; i++)
                {
                    if (data.Slots[i] != null && !data.Locks[i])
                    {
                        indexes.Add(i);
                    }
                }
            }
            else if (slot >= 0 && slot < data.Slots.Length && data.Slots[slot] != null && !data.Locks[slot])
            {
                indexes.Add(slot);
            }
            if (indexes.Count == 0)
            {
                message = T("Нет аффиксов для перековки (или все закрыты).", "No affixes to reroll (or all locked).");
                return false;
            }
            // The cost scales with the number of slots actually rerolled, so locked slots make a
            // full reroll cheaper.
            int dustCost = RerollCost * indexes.Count;
            if (ItemFactory.CountDust(player.GetInventory()) < dustCost)
            {
                message = T(string.Format("Нужно {0} рунной пыли.", dustCost), string.Format("{0} runic dust required.", dustCost));
                return false;
            }
            ItemFactory.RemoveDust(player.GetInventory(), dustCost);
            var pool = Affixes.PoolFor(item);
            int level = Math.Max(1, data.Level);
            var current = new List<Affix>();
            // Gathers the affixes that stay on the item, so the new rolls are made against them.
            for (int i = 0; i < data.Slots.Length; i++)
            {
                if (data.Slots[i] != null && !indexes.Contains(i))
                {
                    current.Add(data.Slots[i]);
                }
            }
            // Each new affix is appended to current before the next roll, so later rolls in the
            // same call also see the earlier results.
            foreach (int index in indexes)
            {
                var affix = Affixes.RollForLevel(level, pool, current, 1);
                data.Slots[index] = affix;
                current.Add(affix);
            }
            data.Save(item);
            Refresh(player.GetInventory());
            message = T(string.Format("Перековано аффиксов: {0}.", indexes.Count), string.Format("Rerolled affixes: {0}.", indexes.Count));
            return true;
        }

        public static bool TryToggleLock(Player player, ItemDrop.ItemData item, int slot, out string message)
        {
            message = "";
            if (player == null || item == null)
            {
                return false;
            }
            var data = SeidrData.Load(item, true);
            // Fails silently, with an empty message, for a slot out of range or a slot with no
            // affix, since only filled slots can be locked.
            if (slot < 0 || slot >= data.Locks.Length || data.Slots[slot] == null)
            {
                return false;
            }
            // Locking costs LockCost dust and fails if the player has less; unlocking always
            // succeeds without a refund.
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
        /// Destroys the item and pays out dust. The amount is 5, plus 4 per level, plus 3 per
        /// filled affix slot.
        /// </summary>
        public static bool TrySalvage(Player player, ItemDrop.ItemData item, out int dust, out string message)
        {
            dust = 0;
            message = "";
            if (player == null || item == null)
            {
                return false;
            }
            var data = SeidrData.Load(item, false);
            int count = data.Slots.Count(a => a != null);
            // For example, a +3 item with two affixes gives 5 + 12 + 6 = 23 dust.
            dust = 5 + data.Level * 4 + count * 3;
            player.GetInventory().RemoveItem(item);
            ItemFactory.GiveDust(player, dust);
            Refresh(player.GetInventory());
            message = T(string.Format("Предмет разобран в {0} рунной пыли.", dust), string.Format("Salvaged into {0} runic dust.", dust));
            return true;
        }

        /// <summary>
        /// Consumes TransmuteCount scrolls of one tier and blessing and gives one scroll of the
        /// next tier with the same blessing.
        /// </summary>
        public static bool TryTransmute(Player player, ScrollInfo info, out string message)
        {
            message = "";
            // S+ is treated as the top of the enum, so tiers are compared by their numeric order.
            if ((int)info.Tier >= (int)ScrollTier.SP)
            {
                message = T("Свитки тира S+ уже высшие.", "S+ scrolls are the highest.");
                return false;
            }
            // The next tier is the enum value plus one, which relies on tiers being numbered
            // consecutively from low to high.
            var result = new ScrollInfo((ScrollTier)((int)info.Tier + 1), info.Blessed);
            string kind = info.Blessed ? T("благословлённых свитков", "blessed scrolls") : T("свитков", "scrolls");
            if (ItemFactory.CountScrolls(player.GetInventory(), info) < TransmuteCount)
            {
                message = T(string.Format("Нужно {0} {1} {2}.", TransmuteCount, kind, Scrolls.Letter(info.Tier)),
                    string.Format("{0} {1} {2} required.", TransmuteCount, Scrolls.Letter(info.Tier), kind));
                return false;
            }
            // The three scrolls are taken one at a time, so they may come from different stacks.
            for (int i = 0; i < TransmuteCount; i++)
            {
                ItemFactory.TakeScroll(player.GetInventory(), info, 1);
            }
            ItemFactory.GiveScroll(player, result, 1);
            Refresh(player.GetInventory());
            message = T("Свитки объединены.", "Scrolls merged.");
            return true;
        }

        public static int UpgradeScrollTier(int level)
        {
            return level;
        }

        /// <summary>
        /// Picks the Russian or English form of every player message according to the Russian
        /// setting.
        /// </summary>
        private static string T(string ru, string en)
        {
            return Settings.Russian.Value ? ru : en;
        }
    }
}

namespace SeidrEnchanting
{
    /// <summary>
    /// Tier and category override for an item. Each value is optional.
    /// </summary>
    internal sealed class ItemOverride
    {
        /// <summary>
        /// Each Has flag separates "not set" from the enum's default value, so Resolve can fill
        /// just the missing field from the built-in entry.
        /// </summary>
        internal bool HasTier;
        internal ScrollTier Tier;
        internal bool HasCategory;
        internal ItemCategory Category;
    }

    /// <summary>
    /// Registry of items added by other mods.
    /// Tier and category can be set separately in AdditionalItems.txt.
    /// </summary>
    public static class ItemCatalog
    {
        // Built-in registrations for supported mods. Not written to the user file.
        private static readonly Dictionary<string, ItemOverride> BuiltIn = new Dictionary<string, ItemOverride>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Entries parsed from AdditionalItems.txt, keyed by prefab name without regard to case; a
        /// later line for the same name replaces an earlier one.
        /// </summary>
        private static readonly Dictionary<string, ItemOverride> User = new Dictionary<string, ItemOverride>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set before the file is read, so a failed read is not retried on later lookups.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// Counts only built-in registrations and does not trigger the file load.
        /// </summary>
        internal static int BuiltInCount { get { return BuiltIn.Count; } }
        internal static bool IsBuiltIn(string prefab)
        {
            return !string.IsNullOrEmpty(prefab) && BuiltIn.ContainsKey(prefab);
        }

        internal static IEnumerable<string> BuiltInNames { get { return BuiltIn.Keys; } }

        internal static void Initialize()
        {
            Load();
        }

        public static string ConfigPath
        {
            get
            {
                return Path.Combine(Path.Combine(Paths.ConfigPath, "SeidrEnchanting"), "AdditionalItems.txt");
            }
        }

        /// <summary>
        /// Always stores both tier and category, and re-registering a prefab overwrites its earlier
        /// entry.
        /// </summary>
        internal static void RegisterBuiltIn(string prefab, ItemCategory category, ScrollTier tier)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return;
            }
            BuiltIn[prefab] = new ItemOverride
            {
                HasTier = true,
                Tier = tier,
                HasCategory = true,
                Category = category
            };
        }

        /// <summary>
        /// Merges the two sources field by field, with the user entry winning. For example, a user
        /// line "X = armor" over a built-in "X = B, weapon" yields tier B with category Armor.
        /// Returns null when neither source knows the prefab.
        /// </summary>
        internal static ItemOverride Resolve(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return null;
            }
            Load();
            ItemOverride user;
            User.TryGetValue(prefab, out user);
            ItemOverride built;
            BuiltIn.TryGetValue(prefab, out built);
            if (user == null && built == null)
            {
                return null;
            }
            // A fresh object is built so the merge never changes either stored entry.
            var result = new ItemOverride();
            if (user != null)
            {
                result.HasTier = user.HasTier;
                result.Tier = user.Tier;
                result.HasCategory = user.HasCategory;
                result.Category = user.Category;
            }
            // The built-in tier and category are used only for the fields the user entry left
            // unset.
            if (!result.HasTier && built != null && built.HasTier)
            {
                result.HasTier = true;
                result.Tier = built.Tier;
            }
            if (!result.HasCategory && built != null && built.HasCategory)
            {
                result.HasCategory = true;
                result.Category = built.Category;
            }
            return result;
        }

        /// <summary>
        /// When no tier is known, this returns false and sets tier to E as a placeholder.
        /// </summary>
        public static bool TryGetTier(string prefab, out ScrollTier tier)
        {
            var ov = Resolve(prefab);
            if (ov != null && ov.HasTier)
            {
                tier = ov.Tier;
                return true;
            }
            tier = ScrollTier.E;
            return false;
        }

        /// <summary>
        /// An explicit category from either source wins; otherwise the prefab name goes to
        /// ModSupport.GuessCategory.
        /// </summary>
        public static ItemCategory CategoryOf(ItemDrop.ItemData item)
        {
            string prefab = ItemTiers.PrefabName(item);
            var ov = Resolve(prefab);
            if (ov != null && ov.HasCategory)
            {
                return ov.Category;
            }
            return ModSupport.GuessCategory(prefab);
        }

        /// <summary>
        /// A registered or vanilla equipment item may enter the enchanting slot.
        /// </summary>
        public static bool IsEligible(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }
            // Skip excludes an item outright, and any explicit category admits it whatever its
            // item type; only Auto falls through to the item-type list below.
            var category = CategoryOf(item);
            if (category == ItemCategory.Skip)
            {
                return false;
            }
            if (category != ItemCategory.Auto)
            {
                return true;
            }
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True for armour: the Armor category, or a helmet, chest, legs or shoulder item.
        /// </summary>
        public static bool IsArmor(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }
            // An explicit Weapon, Shield or Skip category overrides an armour-like item type; Auto
            // falls back to the type check.
            var category = CategoryOf(item);
            if (category == ItemCategory.Armor)
            {
                return true;
            }
            if (category == ItemCategory.Weapon || category == ItemCategory.Shield || category == ItemCategory.Skip)
            {
                return false;
            }
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Affix pool matching the item kind.
        /// </summary>
        public static AffixPool PoolFor(ItemDrop.ItemData item)
        {
            // A null item and any item that matches nothing end up in the weapon pool.
            if (item == null || item.m_shared == null)
            {
                return AffixPool.Weapon;
            }
            var category = CategoryOf(item);
            if (category == ItemCategory.Armor)
            {
                return AffixPool.Armor;
            }
            if (category == ItemCategory.Shield)
            {
                return AffixPool.Shield;
            }
            if (category == ItemCategory.Weapon)
            {
                return AffixPool.Weapon;
            }
            // Reached for Auto and Skip categories, so the pool then follows the item type.
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return AffixPool.Armor;
                case ItemDrop.ItemData.ItemType.Shield:
                    return AffixPool.Shield;
            }
            return AffixPool.Weapon;
        }

        /// <summary>
        /// Creates the config folder and a commented template on first use, then parses the file.
        /// Any I/O or parse exception is logged as a warning and leaves User with whatever was read
        /// before it.
        /// </summary>
        private static void Load()
        {
            if (_loaded)
            {
                return;
            }
            _loaded = true;
            try
            {
                string path = ConfigPath;
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // A missing file is written as UTF-8 without a byte-order mark, and the template
                // is then read at once like any other file.
                if (!File.Exists(path))
                {
                    File.WriteAllText(path, BuildDefaultFile(), new UTF8Encoding(false));
                    Plugin.Log.LogInfo("Список дополнительных предметов создан: " + path);
                }
                ReadFile(path);
                Plugin.Log.LogInfo("Дополнительные предметы: загружено " + User.Count + " записей.");
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("Не удалось прочитать AdditionalItems.txt: " + exception.Message);
            }
        }

        /// <summary>
        /// Parses lines of the form "name = values" and keeps each line that has at least one valid
        /// tier or category token.
        /// </summary>
        private static void ReadFile(string path)
        {
            var lines = File.ReadAllLines(path);
            for (int n = 0; n < lines.Length; n++)
            {
                string line = lines[n].Trim();
                // Blank lines and lines starting with #, // or ; are ignored, so every line of the
                // generated template is skipped.
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("//") || line.StartsWith(";"))
                {
                    continue;
                }
                // The first '=' or ':' splits name from values. A result of 0 or less means there
                // is no separator or no name before it, as in "= B".
                int split = line.IndexOfAny(new[] { '=', ':' });
                if (split <= 0)
                {
                    Warn(n + 1, "нет разделителя '=' или ':'");
                    continue;
                }
                string name = line.Substring(0, split).Trim();
                string values = line.Substring(split + 1).Trim();
                if (name.Length == 0 || values.Length == 0)
                {
                    Warn(n + 1, "пустое имя предмета или значение");
                    continue;
                }
                var entry = new ItemOverride();
                bool any = false;
                // Tokens may be separated by commas, pipes or semicolons. If a line has two tiers
                // or two categories, the later one wins.
                foreach (var token in values.Split(new[] { ',', '|', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string value = token.Trim();
                    if (value.Length == 0)
                    {
                        continue;
                    }
                    ScrollTier tier;
                    // Tier parsing is tried before category parsing, so a token that could be read
                    // as both is treated as a tier.
                    if (TryParseTier(value, out tier))
                    {
                        entry.HasTier = true;
                        entry.Tier = tier;
                        any = true;
                        continue;
                    }
                    ItemCategory category;
                    if (TryParseCategory(value, out category))
                    {
                        entry.HasCategory = true;
                        entry.Category = category;
                        any = true;
                        continue;
                    }
                    Warn(n + 1, "неизвестное значение '" + value + "'");
                }
                // An unknown token only produces a warning. The line is dropped only when none of
                // its tokens parse.
                if (!any)
                {
                    Warn(n + 1, "не указан ни тир, ни категория");
                    continue;
                }
                // Line numbers in warnings are one-based, as shown by the n + 1 passed to Warn.
                User[name] = entry;
            }
        }

        /// <summary>
        /// Accepts a tier letter token, or a biome name in either language without regard to case.
        /// </summary>
        private static bool TryParseTier(string value, out ScrollTier tier)
        {
            tier = ScrollTier.E;
            if (ItemTiers.IsTierToken(value))
            {
                tier = Scrolls.TierFrom(value);
                return true;
            }
            for (int i = 0; i < Scrolls.BiomeRu.Length; i++)
            {
                if (string.Equals(value, Scrolls.BiomeRu[i], StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(value, Scrolls.BiomeEn[i], StringComparison.OrdinalIgnoreCase))
                {
                    // The biome's array index is cast directly to a tier, so BiomeRu and BiomeEn
                    // must follow the enum's tier order.
                    tier = (ScrollTier)i;
                    return true;
                }
            }
            return false;
        }

        private static bool TryParseCategory(string value, out ItemCategory category)
        {
            category = ItemCategory.Auto;
            // Matching ignores case and surrounding spaces, and accepts English and Russian words
            // for each category.
            switch (value.Trim().ToLowerInvariant())
            {
                case "weapon":
                case "оружие":
                    category = ItemCategory.Weapon;
                    return true;
                case "armour":
                case "armor":
                case "броня":
                    category = ItemCategory.Armor;
                    return true;
                case "shield":
                case "щит":
                    category = ItemCategory.Shield;
                    return true;
                case "auto":
                case "авто":
                    category = ItemCategory.Auto;
                    return true;
                case "нет":
                case "skip":
                case "exclude":
                case "исключить":
                    category = ItemCategory.Skip;
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Logs the one-based line number and the reason, in Russian.
        /// </summary>
        private static void Warn(int line, string message)
        {
            Plugin.Log.LogWarning(string.Format("AdditionalItems.txt, строка {0}: {1}. Строка пропущена.", line, message));
        }

        /// <summary>
        /// Produces the template written when the file is missing. Every line is a comment or
        /// blank, so a fresh file loads zero user entries.
        /// </summary>
        private static string BuildDefaultFile()
        {
            var sb = new StringBuilder();
            sb.AppendLine("# Seidr Enchanting — дополнительные предметы из других модов.");
            sb.AppendLine("#");
            sb.AppendLine("# Формат:");
            sb.AppendLine("#   <PrefabName> = <тир>[, <категория>]");
            sb.AppendLine("#   <PrefabName> = <категория>");
            sb.AppendLine("#");
            sb.AppendLine("# Тиры: E, D, C, B, A, S, S+");
            sb.AppendLine("#   E  Луга и Чёрный лес");
            sb.AppendLine("#   D  Болота и Океан");
            sb.AppendLine("#   C  Горы");
            sb.AppendLine("#   B  Равнины");
            sb.AppendLine("#   A  Туманные земли");
            sb.AppendLine("#   S  Пепельные земли");
            sb.AppendLine("#   S+ Северные земли");
            sb.AppendLine("#");
            sb.AppendLine("# Категории (необязательно):");
            sb.AppendLine("#   weapon — пул аффиксов оружия;");
            sb.AppendLine("#   armor  — пул аффиксов брони;");
            sb.AppendLine("#   shield — пул аффиксов щитов;");
            sb.AppendLine("#   auto   — определить по типу предмета (по умолчанию);");
            sb.AppendLine("#   skip   — исключить предмет из зачарования.");
            sb.AppendLine("#");
            sb.AppendLine("# Если категория не указана, предмет должен иметь обычный");
            sb.AppendLine("# ItemType (меч, щит, шлем, нагрудник...). Для нестандартных");
            sb.AppendLine("# предметов укажите категорию вручную.");
            sb.AppendLine("#");
            sb.AppendLine("# Примеры:");
            sb.AppendLine("#   SwordMyMod = B");
            sb.AppendLine("#   ArmorMyMod = A, armor");
            sb.AppendLine("#   ShieldMyMod = S, shield");
            sb.AppendLine("#   QuestItemMyMod = skip");
            sb.AppendLine("#");
            sb.AppendLine("# Встроенная поддержка уже включена для:");
            sb.AppendLine("#   Therzie Armory, Therzie Warfare, SouthsilArmor, CAH.");
            sb.AppendLine("#   Их предметы не нужно добавлять сюда — список уже в моде.");
            sb.AppendLine("#");
            sb.AppendLine("# Точное имя префаба можно посмотреть командой `seidr item`");
            sb.AppendLine("# (наведитесь на предмет или возьмите его в руку).");
            sb.AppendLine();
            sb.AppendLine("# --- Ваши предметы ниже ---");
            sb.AppendLine();
            return sb.ToString();
        }
    }
}
