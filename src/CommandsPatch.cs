/*
 * Registers a "seidr" console command when the game terminal initialises. Its delegate dispatches
 * on the lowercased second argument to debug actions that grant or drop scrolls and dust, set or
 * wipe enchant data, open the forge panel, and print tier, item, mod, trophy and nearby-drop
 * information. Every message goes through T, which picks Russian or English from Settings.Russian,
 * and then through Print, which writes to the in-game console when one exists and always to the
 * plugin log. Item-based subcommands act on the first eligible item that PickItem finds.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting
{
    // Консоль: seidr scroll <тир|all> [кол-во], seidr clear, seidr ui, seidr tiers,
    // seidr tier, seidr item, seidr gift, seidr mods.
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class CommandsPatch
    {
        private static void Postfix()
        {
            new Terminal.ConsoleCommand(
                "seidr",
                "Seidr Enchanting debug commands",
                delegate (Terminal.ConsoleEventArgs args)
                {
                    // Every subcommand needs the local player, so without one the command reports
                    // it and stops.
                    Player player = Player.m_localPlayer;
                    if (player == null) { Print(T("Нет локального игрока.", "No local player.")); return; }

                    // With no subcommand or with help, only the usage lines are printed.
                    if (args.Length < 2 || args[1].Equals("help", System.StringComparison.OrdinalIgnoreCase))
                    {
                        Print("seidr scroll <E|D|C|B|A|S|S+|all> [count]");
                        Print(T("seidr blessed <E|D|C|B|A|S|S+|all> [count] — благословлённые свитки", "seidr blessed <E|D|C|B|A|S|S+|all> [count] - blessed scrolls"));
                        Print(T("seidr drop <tier> [count] [blessed] — выбросить свиток под ноги", "seidr drop <tier> [count] [blessed] - drop a scroll at your feet"));
                        Print(T("seidr dust <count> | seidr trophies — пыль и цены разбора трофеев", "seidr dust <count> | seidr trophies - dust and trophy salvage values"));
                        Print("seidr level <n> | seidr clear | seidr ui | seidr tiers | seidr tier | seidr item | seidr mods | seidr gift");
                        Print(T("seidr vfxgift [S|S+|A|B|C|D|E] — по одному модовому оружию на каждую школу эффектов", "seidr vfxgift [S|S+|A|B|C|D|E] - one modded weapon per effect school"));
                        Print(T("seidr diag — ближайшие ItemDrop и состояние ZNetView | seidr pick — подобрать ближайший", "seidr diag - nearby ItemDrop and ZNetView state | seidr pick - pick up the nearest"));
                        return;
                    }

                    // Lowercasing makes subcommand names case-insensitive. Tier and count
                    // arguments are parsed separately.
                    string sub = args[1].ToLowerInvariant();
                    if (sub == "scroll")
                    {
                        // The tier defaults to E. Every argument from the third on is tried as a
                        // number, and the last valid one wins, clamped to 1–50. For example,
                        // "seidr scroll C 3 80" gives 50.
                        string tierArg = args.Length > 2 ? args[2] : "E";
                        int count = 1;
                        for (int i = 3; i < args.Length; i++)
                            if (int.TryParse(args[i].ToLowerInvariant(), out int p)) count = Mathf.Clamp(p, 1, 50);

                        // "all" grants the requested count of every tier one scroll at a time. The
                        // total counts only the calls that succeeded, so a tier whose prefab is
                        // missing is left out of the number.
                        if (tierArg.Equals("all", System.StringComparison.OrdinalIgnoreCase))
                        {
                            int total = 0;
                            foreach (ScrollTier tier in Scrolls.All)
                                for (int i = 0; i < count; i++)
                                    if (ItemFactory.GiveScroll(player, new ScrollInfo(tier, false), 1)) total++;
                            Print(T("Выдано свитков всех тиров: " + total + ".", "Given scrolls of every tier: " + total + "."));
                        }
                        else
                        {
                            ScrollTier tier = Scrolls.TierFrom(tierArg);
                            // A false return from GiveScroll is reported as an unregistered
                            // prefab.
                            if (ItemFactory.GiveScroll(player, new ScrollInfo(tier, false), count))
                                Print(T(
                                    "Выдано: " + Scrolls.DisplayName(new ScrollInfo(tier, false)) + " x" + count + ".",
                                    "Given: " + Scrolls.DisplayName(new ScrollInfo(tier, false)) + " x" + count + "."));
                            else Print(T("Не удалось создать свиток: префаб не зарегистрирован.", "Could not create the scroll: the prefab is not registered."));
                        }
                    }
                    else if (sub == "blessed")
                    {
                        // Same parsing as the scroll branch, except the number is not lowercased
                        // first. Every scroll created here is blessed.
                        string tierArg = args.Length > 2 ? args[2] : "E";
                        int count = 1;
                        for (int i = 3; i < args.Length; i++)
                            if (int.TryParse(args[i], out int p)) count = Mathf.Clamp(p, 1, 50);

                        // Grants one blessed scroll per iteration for every tier, and counts
                        // successes the same way as the scroll branch.
                        if (tierArg.Equals("all", System.StringComparison.OrdinalIgnoreCase))
                        {
                            int total = 0;
                            foreach (ScrollTier tier in Scrolls.All)
                                for (int i = 0; i < count; i++)
                                    if (ItemFactory.GiveScroll(player, new ScrollInfo(tier, true), 1)) total++;
                            Print(T("Выдано благословлённых свитков всех тиров: " + total + ".", "Given blessed scrolls of every tier: " + total + "."));
                        }
                        else
                        {
                            ScrollTier tier = Scrolls.TierFrom(tierArg);
                            ScrollInfo info = new ScrollInfo(tier, true);
                            if (ItemFactory.GiveScroll(player, info, count))
                                Print(T("Выдано: " + Scrolls.DisplayName(info) + " x" + count + ".",
                                        "Given: " + Scrolls.DisplayName(info) + " x" + count + "."));
                            else Print(T("Не удалось создать благословлённый свиток: префаб не зарегистрирован.", "Could not create the blessed scroll: the prefab is not registered."));
                        }
                    }
                    else if (sub == "level")
                    {
                        // A missing or unparsable level becomes 10. A parsed level is clamped
                        // between 0 and Settings.MaxLevel.Value.
                        int level = args.Length > 2 && int.TryParse(args[2], out int l) ? Mathf.Clamp(l, 0, Settings.MaxLevel.Value) : 10;
                        ItemDrop.ItemData item = PickItem(player);
                        if (item == null) { Print(T("Нет подходящего предмета.", "No suitable item.")); return; }
                        // Loads the item's existing enchant data so the level can be overwritten.
                        // The second argument is passed to SeidrData.Load as true.
                        SeidrData data = SeidrData.Load(item, true);
                        data.Level = level;
                        // Setting the level also resets the fail streak.
                        data.FailStreak = 0;
                        // Calls AddAffixIfNeeded until it returns false, so one command can fill
                        // several affix slots at once before saving.
                        while (data.AddAffixIfNeeded(item)) { }
                        data.Save(item);
                        // After the data is written back to the item, the inventory is refreshed
                        // so the change takes effect.
                        EnchantService.Refresh(player.GetInventory());
                        Print(T(
                            UiKit.Loc(item.m_shared.m_name) + ": установлен уровень +" + level + ".",
                            UiKit.Loc(item.m_shared.m_name) + ": level set to +" + level + "."));
                    }
                    else if (sub == "clear")
                    {
                        // Unlike the other item commands, this branch returns silently when no
                        // eligible item exists.
                        ItemDrop.ItemData item = PickItem(player);
                        if (item == null) return;
                        // Removes the level, affix, lock, rune and fail-streak keys from the
                        // item's custom data, which wipes its enchanting state.
                        item.m_customData.Remove(SeidrData.KeyLevel);
                        item.m_customData.Remove(SeidrData.KeyAffixes);
                        item.m_customData.Remove(SeidrData.KeyLocks);
                        item.m_customData.Remove(Runes.DataKey);
                        item.m_customData.Remove(SeidrData.KeyFail);
                        EnchantService.Refresh(player.GetInventory());
                        Print(T("Данные зачарования удалены.", "Enchanting data removed."));
                    }
                    else if (sub == "ui")
                    {
                        // The forge panel can only be opened once its instance exists.
                        if (ForgePanel.Instance == null) { Print(T("Кузня ещё не создана.", "The forge is not created yet.")); return; }
                        ForgePanel.Instance.Open();
                    }
                    else if (sub == "tiers")
                    {
                        // Prints one row per tier: letter, biome, item count and the prefab names
                        // of the plain and blessed scrolls.
                        Print(T("Тиры (у всех предел +" + Scrolls.MaxLevel + "):", "Tiers (cap +" + Scrolls.MaxLevel + " for all):"));
                        for (int i = 0; i < Scrolls.All.Length; i++)
                        {
                            ScrollTier tier = Scrolls.All[i];
                            // PadRight aligns the columns. The Russian text pads the biome to 16
                            // characters and the English text pads it to 24.
                            Print(T(
                                "  " + Scrolls.Letter(tier).PadRight(3) + " " + Scrolls.BiomeName(tier).PadRight(16)
                                + " предметов: " + ItemTiers.CountOf(tier) + ", свиток: " + Scrolls.PrefabName(new ScrollInfo(tier, false))
                                + ", благословлённый: " + Scrolls.PrefabName(new ScrollInfo(tier, true)),
                                "  " + Scrolls.Letter(tier).PadRight(3) + " " + Scrolls.BiomeName(tier).PadRight(24)
                                + " items: " + ItemTiers.CountOf(tier) + ", scroll: " + Scrolls.PrefabName(new ScrollInfo(tier, false))
                                + ", blessed: " + Scrolls.PrefabName(new ScrollInfo(tier, true))));
                        }
                        // Adds a summary line with the number of scroll recipes and their crafting
                        // station.
                        Print(T(
                            "Рецептов свитков: " + ScrollRecipes.Count + " (станция: " + ScrollRecipes.StationName + ").",
                            "Scroll recipes: " + ScrollRecipes.Count + " (station: " + ScrollRecipes.StationName + ")."));
                        Print(T(
                            "Встроенные списки модов: Therzie Armory, Therzie Warfare, SouthsilArmor, CAH.",
                            "Built-in mod lists: Therzie Armory, Therzie Warfare, SouthsilArmor, CAH."));
                    }
                    else if (sub == "mods")
                    {
                        // Splits the description into lines and trims a trailing carriage return
                        // from each, so CRLF text prints cleanly. Empty lines are skipped.
                        string[] lines = ModSupport.Describe().Split('\n');
                        for (int i = 0; i < lines.Length; i++)
                        {
                            string line = lines[i].TrimEnd('\r');
                            if (line.Length > 0) Print(line);
                        }
                        // Points to the catalog's configuration path, where extra items can be
                        // added.
                        Print(T(
                            "Подсказка: свои предметы добавляйте в " + ItemCatalog.ConfigPath,
                            "Hint: add your own items in " + ItemCatalog.ConfigPath));
                    }
                    else if (sub == "tier")
                    {
                        ItemDrop.ItemData item = PickItem(player);
                        if (item == null) { Print(T("Нет подходящего предмета.", "No suitable item.")); return; }
                        // PrefabName can return null, in which case "?" is printed instead. A
                        // failed lookup prints a hint about the tier files.
                        if (ItemTiers.TryGet(item, out ScrollTier tier))
                            Print(T(
                                (ItemTiers.PrefabName(item) ?? "?") + ": тир " + Scrolls.Letter(tier) + " (" + Scrolls.BiomeName(tier) + "), нужен свиток " + Scrolls.Letter(tier) + ".",
                                (ItemTiers.PrefabName(item) ?? "?") + ": tier " + Scrolls.Letter(tier) + " (" + Scrolls.BiomeName(tier) + "), needs a " + Scrolls.Letter(tier) + " scroll."));
                        else Print(T("Тир не определён. Добавьте предмет в AdditionalItems.txt (или в ItemTiers.txt).", "Tier is unknown. Add the item to AdditionalItems.txt (or to ItemTiers.txt)."));
                    }
                    else if (sub == "item")
                    {
                        // Dumps prefab, item type, tier, category, affix pool and eligibility for
                        // the chosen item.
                        ItemDrop.ItemData item = PickItem(player);
                        if (item == null) { Print(T("Нет подходящего предмета. Возьмите предмет в руку.", "No suitable item. Take an item in hand.")); return; }
                        string prefab = ItemTiers.PrefabName(item) ?? "?";
                        string type = item.m_shared != null ? item.m_shared.m_itemType.ToString() : "?";
                        bool hasTier = ItemTiers.TryGet(item, out ScrollTier itemTier);
                        ItemCategory category = ItemCatalog.CategoryOf(item);
                        AffixPool pool = Affixes.PoolFor(item);

                        Print(T("Предмет: " + prefab, "Item: " + prefab));
                        Print("  ItemType: " + type);
                        Print(T("  Тир: " + (hasTier ? Scrolls.Letter(itemTier) + " (" + Scrolls.BiomeName(itemTier) + ")" : "не определён"), "  Tier: " + (hasTier ? Scrolls.Letter(itemTier) + " (" + Scrolls.BiomeName(itemTier) + ")" : "unknown")));
                        Print(T("  Категория: " + category + ", пул аффиксов: " + Affixes.PoolName(pool), "  Category: " + category + ", affix pool: " + Affixes.PoolName(pool)));
                        // The weapon kind line is printed only for items in the weapon affix pool.
                        if (pool == AffixPool.Weapon)
                            Print(T("  Вид оружия: " + Affixes.KindName(Affixes.KindFor(item)), "  Weapon kind: " + Affixes.KindName(Affixes.KindFor(item))));
                        Print(T("  Зачаровывается: " + (SeidrData.IsEligible(item) ? "да" : "нет"), "  Enchantable: " + (SeidrData.IsEligible(item) ? "yes" : "no")));
                    }
                    else if (sub == "gift") { DevGift.GiveAll(player); Print(T("Выдан набор предметов с аффиксами и синергией.", "Affixed demo set with synergy added.")); }
                    else if (sub == "vfxgift")
                    {
                        // The tier defaults to S. DevVfxGift.GiveAll returns how many weapons it
                        // created, and zero is reported as no matching modded weapons.
                        ScrollTier tier = Scrolls.TierFrom(args.Length > 2 ? args[2] : "S");
                        int made = DevVfxGift.GiveAll(player, tier);
                        Print(made > 0
                            ? T("Выдано " + made + " оружий тира " + Scrolls.Letter(tier) + " с разными эффектами.", "Granted " + made + " tier " + Scrolls.Letter(tier) + " weapons with different effects.")
                            : T("Нет модового оружия тира " + Scrolls.Letter(tier) + ".", "No modded tier " + Scrolls.Letter(tier) + " weapons found."));
                    }
                    else if (sub == "drop")
                    {
                        // After the tier, the arguments can appear in any order. "blessed" sets
                        // the flag, and a number sets the count, clamped to 1–20.
                        string tierArg = args.Length > 2 ? args[2] : "E";
                        int count = 1;
                        bool blessed = false;
                        for (int i = 3; i < args.Length; i++)
                        {
                            string token = args[i].ToLowerInvariant();
                            if (token == "blessed") blessed = true;
                            else if (int.TryParse(token, out int p)) count = Mathf.Clamp(p, 1, 20);
                        }

                        ScrollTier tier = Scrolls.TierFrom(tierArg);
                        ScrollInfo info = new ScrollInfo(tier, blessed);
                        int dropped = 0;
                        for (int i = 0; i < count; i++)
                        {
                            // Each iteration creates a fresh one-item scroll stack. If MakeScroll
                            // returns null, no later iteration could succeed, so the loop stops.
                            ItemDrop.ItemData stack = ItemFactory.MakeScroll(info);
                            if (stack == null) break;
                            // The drop point is 1.4 units in front of the player and 0.45 above
                            // their feet.
                            Vector3 spot = player.transform.position + player.transform.forward * 1.4f + Vector3.up * 0.45f;
                            // Only drops that return an ItemDrop are counted.
                            if (ItemDrop.DropItem(stack, 1, spot, Quaternion.identity) != null) dropped++;
                        }

                        Print(dropped > 0
                            ? T("Выброшено свитков: " + dropped + ". Подойдите и нажмите E (или включите автоподбор).", "Dropped scrolls: " + dropped + ". Walk up and press E (or enable auto-pickup).")
                            : T("Не удалось выбросить свиток: префаб не зарегистрирован.", "Could not drop the scroll: the prefab is not registered."));
                    }
                    else if (sub == "dust")
                    {
                        // Dust defaults to 50, and a parsed amount is clamped to 1–999.
                        int count = args.Length > 2 && int.TryParse(args[2], out int n) ? Mathf.Clamp(n, 1, 999) : 50;
                        bool ok = ItemFactory.GiveDust(player, count);
                        Print(ok
                            ? T("Выдано рунной пыли: " + count + ".", "Given runic dust: " + count + ".")
                            : T("Не удалось создать рунную пыль: префаб не зарегистрирован.", "Could not create runic dust: the prefab is not registered."));
                    }
                    else if (sub == "trophies")
                    {
                        // Collects the inventory's trophies and sorts them by localised name for a
                        // stable, readable listing.
                        List<ItemDrop.ItemData> trophies = player.GetInventory().GetAllItems()
                            .Where(TrophySalvage.IsTrophy)
                            .OrderBy(i => UiKit.Loc(i.m_shared.m_name))
                            .ToList();
                        // With no trophies the command reports it and stops.
                        if (trophies.Count == 0) { Print(T("В сумке нет трофеев.", "No trophies in the inventory.")); return; }

                        int potential = 0, count = 0;
                        foreach (ItemDrop.ItemData trophy in trophies)
                        {
                            // The per-item yield from TryGetYield is multiplied by the stack size.
                            // For example, 3 trophies at 2 dust each add 6 to the potential total.
                            // The bool result is not checked.
                            TrophySalvage.TryGetYield(trophy, out int yield);
                            int stack = trophy.m_stack;
                            potential += yield * stack;
                            count += stack;
                            string name = ItemTiers.PrefabName(trophy) ?? trophy.m_shared.m_name;
                            Print(T(
                                "  " + name + ": x" + stack + " → " + yield + " пыли за шт. (всего " + (yield * stack) + ")",
                                "  " + name + ": x" + stack + " -> " + yield + " dust each (total " + (yield * stack) + ")"));
                        }
                        Print(T("Трофеев: " + count + ". Потенциально пыли: " + potential + ".",
                                "Trophies: " + count + ". Potential dust: " + potential + "."));
                    }
                    else if (sub == "diag")
                    {
                        // Reads ItemDrop's private static s_instances list by reflection. The
                        // null-conditional and the "as" cast leave the list null if the field is
                        // missing or has another type.
                        System.Collections.Generic.List<ItemDrop> list =
                            HarmonyLib.AccessTools.Field(typeof(ItemDrop), "s_instances")?.GetValue(null)
                                as System.Collections.Generic.List<ItemDrop>;
                        Print(T("Игрок: " + player.transform.position + ", слой " + LayerMask.LayerToName(player.gameObject.layer) + ".",
                                "Player: " + player.transform.position + ", layer " + LayerMask.LayerToName(player.gameObject.layer) + "."));
                        int found = 0;
                        if (list != null)
                        {
                            foreach (ItemDrop d in list)
                            {
                                if (d == null) continue;
                                float dist = Vector3.Distance(player.transform.position, d.transform.position);
                                // Only drops within 20 units of the player are counted and
                                // described.
                                if (dist > 20f) continue;
                                found++;
                                ZNetView nview = d.GetComponent<ZNetView>();
                                Collider[] cols = d.GetComponentsInChildren<Collider>();
                                string itemName = d.m_itemData?.m_shared != null ? d.m_itemData.m_shared.m_name : "?";
                                // Each line shows the drop's active state, layer, network view
                                // validity and ownership, whether it can be picked up, its
                                // auto-pickup flag, item, stack, prefab and collider count.
                                Print(d.name + " d=" + dist.ToString("F1") + " active=" + d.gameObject.activeSelf + " "
                                    + "layer=" + LayerMask.LayerToName(d.gameObject.layer) + " "
                                    + "nview=" + (nview != null && nview.IsValid()) + " "
                                    + "owner=" + (nview != null && nview.IsValid() && nview.IsOwner()) + " "
                                    + "can=" + d.CanPickup(false) + " auto=" + d.m_autoPickup + " "
                                    + "item=" + itemName + " x" + d.m_itemData?.m_stack + " "
                                    + "prefab=" + d.m_itemData?.m_dropPrefab?.name + " colliders=" + cols.Length);
                            }
                        }
                        Print(T("Предметов в радиусе 20 м: " + found + ".", "Items within 20 m: " + found + "."));
                    }
                    else if (sub == "pick")
                    {
                        // Takes the closest drop within 20 units. Picking it up reports success or
                        // failure by name.
                        ItemDrop drop = NearestDrop(player, 20f);
                        if (drop == null) { Print(T("Рядом нет предметов.", "No items nearby.")); return; }
                        string name = drop.name;
                        // The drop name was saved before this call, so it can still be printed
                        // after the pickup.
                        bool ok = player.Pickup(drop.gameObject, false, false);
                        Print(ok
                            ? T("Подобрано: " + name + ".", "Picked up: " + name + ".")
                            : T("Не удалось подобрать: " + name + ".", "Could not pick up: " + name + "."));
                    }
                    else Print(T("Неизвестная команда.", "Unknown command."));
                },
                true);
        }

        /// <summary>
        /// Returns the Russian text when Settings.Russian is on, otherwise the English text.
        /// </summary>
        private static string T(string ru, string en)
        {
            return Settings.Russian.Value ? ru : en;
        }

        /// <summary>
        /// Prefers an eligible equipped item and falls back to the first eligible item anywhere in
        /// the inventory. It returns null when none qualifies.
        /// </summary>
        private static ItemDrop.ItemData PickItem(Player player)
        {
            return player.GetInventory().GetEquippedItems().FirstOrDefault(SeidrData.IsEligible)
                ?? player.GetInventory().GetAllItems().FirstOrDefault(SeidrData.IsEligible);
        }

        /// <summary>
        /// Uses the same reflection lookup of s_instances as the diag branch. It returns null when
        /// the list is unavailable or no drop is close enough.
        /// </summary>
        private static ItemDrop NearestDrop(Player player, float radius)
        {
            System.Collections.Generic.List<ItemDrop> list =
                HarmonyLib.AccessTools.Field(typeof(ItemDrop), "s_instances")?.GetValue(null)
                    as System.Collections.Generic.List<ItemDrop>;
            if (list == null) return null;
            ItemDrop best = null;
            // Starting the best distance at the radius means only drops strictly closer than the
            // radius can be chosen. Each closer drop replaces the previous best.
            float bestDist = radius;
            foreach (ItemDrop drop in list)
            {
                if (drop == null) continue;
                float dist = Vector3.Distance(player.transform.position, drop.transform.position);
                if (dist < bestDist) { bestDist = dist; best = drop; }
            }
            return best;
        }

        /// <summary>
        /// Console output depends on a console instance existing, while the log line is written in
        /// every case.
        /// </summary>
        private static void Print(string text)
        {
            if (Console.instance != null) Console.instance.Print(text);
            Plugin.Log.LogInfo(text);
        }
    }
}
