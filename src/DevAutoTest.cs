/*
 * Runs a development self-test of the enchanting code inside a live game session, chosen by
 * command-line flags that are read through DevFlags. MaybeStart either starts one gift routine or
 * starts Run, and otherwise does nothing. Run waits until the local player and the scene are
 * ready, logs mod information, and then either hands over to one specialised dump, screenshot or
 * audit routine, or runs the default sequence. That sequence equips enchanted gear, rerolls an
 * affix, drops items and picks them up, and then chains a long series of Log* audits. Most probes
 * rewrite an item's SeidrData, read a game value with and without one affix, and clear the item
 * again with SetLevelOnly; results go only to the plugin log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting
{
    /// <summary>
    /// Dev-only: launched with -seidr-* flags. Gives a sample set, rerolls an item,
    /// spawns real world drops, checks pickup and runs the stat audits.
    /// </summary>
    internal static class DevAutoTest
    {
        /// <summary>
        /// The order of the checks matters. -seidr-gift wins over -seidr-vfxgift, and both start
        /// their own coroutine and return, so Run and all its audits never execute for them. Every
        /// coroutine is started on the player component, so Unity stops it if that player object is
        /// destroyed or deactivated.
        /// </summary>
        public static void MaybeStart(Player player)
        {
            if (player == null)
                return;
            if (DevFlags.Has("-seidr-gift"))
            {
                player.StartCoroutine(DevGift.Run(player));
                return;
            }
            if (DevFlags.Has("-seidr-vfxgift"))
            {
                // A missing -seidr-tier value falls back to the letter "S" before it is parsed.
                // How an unknown letter maps to a tier is decided inside Scrolls.TierFrom.
                ScrollTier tier = Scrolls.TierFrom(DevFlags.Value("-seidr-tier") ?? "S");
                player.StartCoroutine(DevVfxGift.Run(player, tier));
                return;
            }
            // Run starts only if at least one of these nine flags is present. Sub-flags read later
            // inside Run (-seidr-elements, -seidr-inv, -seidr-ui, -seidr-shot, -seidr-trophy) have
            // no effect on their own; they need -seidr-test, because each of the other eight sends
            // Run into its own branch first.
            if (!DevFlags.Has("-seidr-test") && !DevFlags.Has("-seidr-fixes") && !DevFlags.Has("-seidr-vfxdump") &&
                !DevFlags.Has("-seidr-backdump") && !DevFlags.Has("-seidr-backshot") && !DevFlags.Has("-seidr-vfxshot") &&
                !DevFlags.Has("-seidr-lootshot") && !DevFlags.Has("-seidr-vfxaudit") && !DevFlags.Has("-seidr-vfxstress"))
                return;
            player.StartCoroutine(Run(player));
        }

        /// <summary>
        /// ProbeLevel is the item level that SetLevelOnly and every live probe write before a test
        /// affix is placed. Because both reads of a probe use the same level, only the single affix
        /// differs between the "before" and "after" values.
        /// </summary>
        private const int ProbeLevel = 3;

        private static IEnumerator Run(Player player)
        {
            // Polls every 0.25 s of real time, for up to 120 s, until this player is the local
            // player, has an inventory and ZNetScene exists. If the deadline passes, the loop
            // simply ends and the run continues anyway. If the player object is destroyed, the
            // coroutine stops. Realtime waits are not slowed by Time.timeScale.
            float deadline = Time.realtimeSinceStartup + 120f;
            while (Time.realtimeSinceStartup < deadline)
            {
                if (player == null)
                    yield break;
                if (player == Player.m_localPlayer && player.GetInventory() != null && ZNetScene.instance != null)
                    break;
                yield return new WaitForSecondsRealtime(0.25f);
            }
            // A fixed 4 s real-time pause after readiness, before anything is logged or changed.
            yield return new WaitForSecondsRealtime(4f);

            SeidrDonorVfx.LogAvailability();

            // ModSupport.Describe returns one multi-line string. It is split on '\n', a trailing
            // '\r' is trimmed so CRLF text does not leave stray characters, and empty lines are
            // not logged.
            string[] modLines = ModSupport.Describe().Split('\n');
            for (int i = 0; i < modLines.Length; i++)
            {
                string line = modLines[i].TrimEnd('\r');
                if (line.Length > 0)
                    Plugin.Log.LogInfo(line);
            }
            LogModSamples();

            // Each branch runs exactly one specialised routine and then ends Run. The yield return
            // on the routine's IEnumerator makes Run wait until that routine finishes. Only the
            // first matching flag in this order takes effect, and the default test below never
            // runs with any of these flags. This order differs from the order of the flag list in
            // MaybeStart.
            if (DevFlags.Has("-seidr-vfxshot"))
            {
                yield return DevVfxShot.Run();
                yield break;
            }
            if (DevFlags.Has("-seidr-vfxdump"))
            {
                yield return DevVfxDump.Run();
                yield break;
            }
            if (DevFlags.Has("-seidr-vfxaudit"))
            {
                yield return DevVfxAudit.Run();
                yield break;
            }
            if (DevFlags.Has("-seidr-vfxstress"))
            {
                yield return DevVfxStress.Run();
                yield break;
            }
            if (DevFlags.Has("-seidr-backdump"))
            {
                yield return DevBackDump.Run();
                yield break;
            }
            if (DevFlags.Has("-seidr-backshot"))
            {
                yield return DevBackShot.Run();
                yield break;
            }
            if (DevFlags.Has("-seidr-lootshot"))
            {
                yield return DevLootShot.Run();
                yield break;
            }
            if (DevFlags.Has("-seidr-fixes"))
            {
                yield return DevFixes.Run();
                yield break;
            }

            Plugin.Log.LogInfo("[Dev] test: начало автотеста");
            // Turns on debug time of day, pins it to 0.5 and forces the "Clear" environment.
            // Nothing later in Run restores these settings, so they stay in place for the rest of
            // the session.
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
                EnvMan.instance.SetForceEnvironment("Clear");
                Plugin.Log.LogInfo("[Dev] test: погода Clear, полдень");
            }

            // Turns the player 180 degrees around the vertical axis and aligns mouse look with the
            // new facing. All drop positions computed later use this new forward and right vector.
            player.transform.rotation = Quaternion.Euler(0f, player.transform.eulerAngles.y + 180f, 0f);
            player.SetMouseLookForward(true);
            // Empties the inventory, so the later item counts and equips start from a known empty
            // state.
            player.GetInventory().RemoveAll();

            // A leather chest at level 10 is added, equipped and given 100 dust before the reroll
            // test, so TryReroll has dust to spend. The slots are serialized before and after the
            // reroll, so the log shows exactly what changed. A failed reroll logs the returned
            // message as a warning.
            ItemDrop.ItemData chest = MakeEnchanted("ArmorLeatherChest", 10);
            if (chest != null)
            {
                player.GetInventory().AddItem(chest);
                player.EquipItem(chest, true);
                ItemFactory.GiveDust(player, 100);

                SeidrData chestData = SeidrData.Load(chest, true);
                Plugin.Log.LogInfo("[Dev] reroll before: " + Affixes.Serialize(chestData.Slots));
                string msg;
                if (EnchantService.TryReroll(player, chest, -1, true, out msg))
                    Plugin.Log.LogInfo("[Dev] reroll: " + msg + " after=" + Affixes.Serialize(SeidrData.Load(chest, true).Slots));
                else
                    Plugin.Log.LogWarning("[Dev] reroll failed: " + msg);

                Plugin.Log.LogInfo("[Dev] test: надет " + chest.m_shared.m_name + " +10");
            }
            // A stone axe at level 10 is added and equipped alongside the chest, so the glow audit
            // below sees both an enchanted weapon and enchanted armor.
            ItemDrop.ItemData weapon = MakeEnchanted("AxeStone", 10);
            if (weapon != null)
            {
                player.GetInventory().AddItem(weapon);
                player.EquipItem(weapon, true);
                Plugin.Log.LogInfo("[Dev] test: надет " + weapon.m_shared.m_name + " +10");
            }

            // Waits 1.5 s of real time after the equips before SeidrEquipmentGlow.LogSyncAudit
            // inspects the player.
            yield return new WaitForSecondsRealtime(1.5f);
            SeidrEquipmentGlow.LogSyncAudit(player);

            // beforePickup counts inventory entries before anything is dropped. It is compared
            // with afterPickup after the audits and waits below. Those audits also add their own
            // probe items, so the difference is not only items that were picked up.
            int beforePickup = player.GetInventory().GetAllItems().Count;
            ItemDrop.ItemData drop = MakeEnchanted("AxeBronze", 7);
            ItemDrop droppedItem = null;
            if (drop != null)
            {
                // The axe lands 1.5 m ahead, 0.5 m up and 0.5 m to the right. The scroll below
                // lands at the same distance but 0.6 m to the left, so the two drops sit on
                // opposite sides in front of the player. The boolean in each log line shows
                // whether DropItem returned a world object.
                Vector3 pos = player.transform.position + player.transform.forward * 1.5f
                              + player.transform.right * 0.5f + Vector3.up * 0.5f;
                droppedItem = ItemDrop.DropItem(drop, 1, pos, Quaternion.identity);
                Plugin.Log.LogInfo("[Dev] test: выброшен " + drop.m_shared.m_name + " +7 (" + (droppedItem != null) + ")");
            }
            ItemDrop.ItemData scroll = ItemFactory.MakeScroll(new ScrollInfo(ScrollTier.E, false));
            ItemDrop scrollDrop = null;
            if (scroll != null)
            {
                Vector3 pos = player.transform.position + player.transform.forward * 1.5f
                              - player.transform.right * 0.6f + Vector3.up * 0.5f;
                scrollDrop = ItemDrop.DropItem(scroll, 1, pos, Quaternion.identity);
                Plugin.Log.LogInfo("[Dev] test: выброшен свиток (" + (scrollDrop != null) + ")");
            }

            // These audits run one after another in this order. LogRegenAudit is nested with yield
            // return because it waits for health to change, so LogEmptySlotFill runs only after it
            // finishes. Several audits add and equip their own probe items, so the player's
            // equipment changes between the calls.
            LogFeatureChecks();
            LogPersistenceChecks(player);
            LogStatAudit();
            yield return LogRegenAudit();
            LogEmptySlotFill(player);

            yield return new WaitForSecondsRealtime(1.5f);

            // FindObjectsOfType returns only active instances in loaded scenes. The two counts are
            // a quick check that equip VFX and aura components were created.
            int eqVfx = UnityEngine.Object.FindObjectsOfType<SeidrEquipVfx>().Length;
            int auras = UnityEngine.Object.FindObjectsOfType<SeidrAura>().Length;
            Plugin.Log.LogInfo("[Dev] test: SeidrEquipVfx в сцене: " + eqVfx + ", SeidrAura: " + auras);

            // The tier of the dropped axe is looked up from its item data. The letter falls back
            // to E when ItemTiers reports no tier.
            if (drop != null && drop.m_dropPrefab != null)
            {
                ScrollTier found;
                ScrollTier tier = ItemTiers.TryGet(drop, out found) ? found : ScrollTier.E;
                Plugin.Log.LogInfo("[Dev] test: тир выброшенного предмета " + Scrolls.Letter(tier));
            }

            // droppedItem and scrollDrop are the references captured at drop time. They are logged
            // as they stand; TestPickup below makes the real attempt.
            int afterPickup = player.GetInventory().GetAllItems().Count;
            Plugin.Log.LogInfo("[Dev] auto-pickup: items " + beforePickup + "->" + afterPickup + ", " +
                               "axeAlive=" + (droppedItem != null) + ", scrollAlive=" + (scrollDrop != null));

            // TestPickup tries a direct pickup of each drop. A reference that is null, or a drop
            // Unity has already destroyed, takes the "already picked up or destroyed" branch.
            TestPickup(player, droppedItem, "axe");
            TestPickup(player, scrollDrop, "scroll");

            // Drops three bronze axes, each with a single elemental affix at tier 3 and value 12.
            // Their side offsets are -1.4, 0 and 1.4, so they form a row in front of the camera.
            // The status-effect VFX data is then dumped for comparison.
            if (DevFlags.Has("-seidr-elements"))
            {
                DropElemental(player, "AxeBronze", "hellfire_burn", 3, 12f, -1.4f);
                DropElemental(player, "AxeBronze", "decay_strike", 3, 12f, 0f);
                DropElemental(player, "AxeBronze", "thors_voice", 3, 12f, 1.4f);
                Plugin.Log.LogInfo("[Dev] test: стихийные VFX-предметы выброшены");
                LogStatusEffectVfx();
            }

            // -seidr-inv runs only while InventoryGui.instance exists. It adds one normal scroll
            // of every tier in Scrolls.All and opens the inventory; a scroll that cannot be made
            // is skipped.
            if (DevFlags.Has("-seidr-inv") && InventoryGui.instance != null)
            {
                for (int i = 0; i < Scrolls.All.Length; i++)
                {
                    ItemDrop.ItemData s = ItemFactory.MakeScroll(new ScrollInfo(Scrolls.All[i], false));
                    if (s != null)
                        player.GetInventory().AddItem(s);
                }

                InventoryGui.instance.Show(null, 1);
                Plugin.Log.LogInfo("[Dev] test: инвентарь открыт");
            }

            // The UI path needs ForgePanel.Instance; without it, only a warning is logged. It
            // audits weapon kinds, adds a level-4 staff, opens the panel and selects the staff, or
            // the chest if the staff prefab is missing.
            if (DevFlags.Has("-seidr-ui"))
            {
                if (ForgePanel.Instance != null)
                {
                    AuditWeaponKinds();

                    ItemDrop.ItemData staff = MakeEnchanted("PT_StaffRime", 4);
                    if (staff != null)
                    {
                        player.GetInventory().AddItem(staff);
                        // The three tier-C scrolls are added only when the staff exists, so the
                        // chest fallback opens the panel without them.
                        for (int i = 0; i < 3; i++)
                            player.GetInventory().AddItem(ItemFactory.MakeScroll(new ScrollInfo(ScrollTier.C, false)));
                    }

                    ForgePanel.Instance.Open();
                    if (staff != null)
                        ForgePanel.Instance.SelectForDev(staff);
                    else if (chest != null)
                        ForgePanel.Instance.SelectForDev(chest);
                    Plugin.Log.LogInfo("[Dev] test: панель Y открыта");

                    // -seidr-shot writes PNG files into a SeidrShots folder under the BepInEx
                    // root; CreateDirectory does nothing if the folder already exists. The chest
                    // and staff are re-equipped and 100 dust is added before the captures, so the
                    // panel shows equipped items and a dust balance.
                    if (DevFlags.Has("-seidr-shot"))
                    {
                        string shotDir = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "SeidrShots");
                        System.IO.Directory.CreateDirectory(shotDir);

                        if (chest != null)
                            player.EquipItem(chest, true);
                        if (staff != null)
                            player.EquipItem(staff, true);
                        ItemFactory.GiveDust(player, 100);

                        string[] tabNames = new string[] { "forge-panel", "forge-reroll", "forge-affixes", "forge-salvage", "forge-summary" };
                        // Tab indices 0 to 4 are visited in the order of tabNames, so the file
                        // names only match the tabs while this array keeps the panel's tab order.
                        // Each tab gets 0.4 s to settle, then WaitForEndOfFrame, so SaveScreenshot
                        // reads a fully rendered frame.
                        for (int tabIndex = 0; tabIndex < tabNames.Length; tabIndex++)
                        {
                            ForgePanel.Instance.SetTabForDev(tabIndex);
                            yield return new WaitForSecondsRealtime(0.4f);
                            yield return new WaitForEndOfFrame();
                            SaveScreenshot(System.IO.Path.Combine(shotDir, tabNames[tabIndex] + ".png"));
                        }

                        // Goes back to tab 0 and selects the chest for the armor screenshot, then
                        // reselects the staff. Later steps, such as the roulette reroll, therefore
                        // work on the staff again.
                        ForgePanel.Instance.SetTabForDev(0);
                        yield return new WaitForSecondsRealtime(0.3f);
                        if (chest != null)
                        {
                            ForgePanel.Instance.SelectForDev(chest);
                            yield return new WaitForSecondsRealtime(0.3f);
                            yield return new WaitForEndOfFrame();
                            SaveScreenshot(System.IO.Path.Combine(shotDir, "forge-armor.png"));
                            if (staff != null)
                                ForgePanel.Instance.SelectForDev(staff);
                        }

                        // The success flash and the failure flash are each captured 0.05 s after
                        // being triggered, with 0.6 s between them, so each file shows one flash
                        // state.
                        ForgePanel.Instance.FlashResultForDev(true);
                        yield return new WaitForSecondsRealtime(0.05f);
                        yield return new WaitForEndOfFrame();
                        SaveScreenshot(System.IO.Path.Combine(shotDir, "forge-flash-ok.png"));
                        yield return new WaitForSecondsRealtime(0.6f);
                        ForgePanel.Instance.FlashResultForDev(false);
                        yield return new WaitForSecondsRealtime(0.05f);
                        yield return new WaitForEndOfFrame();
                        SaveScreenshot(System.IO.Path.Combine(shotDir, "forge-flash-fail.png"));

                        // Adds 200 dust, switches to tab 1 and starts a reroll. The first capture
                        // is taken 0.55 s later and the second after another 1.8 s; these fixed
                        // delays decide which roulette frames end up in the two files. The
                        // roulette is then closed and tab 0 restored.
                        ItemFactory.GiveDust(player, 200);
                        ForgePanel.Instance.SetTabForDev(1);
                        yield return new WaitForSecondsRealtime(0.3f);
                        ForgePanel.Instance.RerollForDev(false);
                        yield return new WaitForSecondsRealtime(0.55f);
                        yield return new WaitForEndOfFrame();
                        SaveScreenshot(System.IO.Path.Combine(shotDir, "forge-roulette.png"));
                        yield return new WaitForSecondsRealtime(1.8f);
                        yield return new WaitForEndOfFrame();
                        SaveScreenshot(System.IO.Path.Combine(shotDir, "forge-roulette-end.png"));
                        ForgePanel.Instance.CloseRouletteForDev();
                        yield return new WaitForSecondsRealtime(0.3f);

                        ForgePanel.Instance.SetTabForDev(0);
                        Plugin.Log.LogInfo(string.Format("[Dev] скриншоты панели: {0} ({1}x{2})",
                            shotDir, Screen.width, Screen.height));
                        yield return new WaitForSecondsRealtime(2f);
                    }

                    // -seidr-trophy only works inside the UI branch. It adds three boar, two deer
                    // and one greydwarf trophy as stacks through GiveTrophy, then opens the trophy
                    // picker.
                    if (DevFlags.Has("-seidr-trophy"))
                    {
                        GiveTrophy(player, "TrophyBoar", 3);
                        GiveTrophy(player, "TrophyDeer", 2);
                        GiveTrophy(player, "TrophyGreydwarf", 1);
                        ForgePanel.Instance.OpenTrophyPickerForDev();
                        Plugin.Log.LogInfo("[Dev] test: окно разбора трофеев открыто");
                    }
                }
                else
                {
                    Plugin.Log.LogWarning("[Dev] test: ForgePanel.Instance == null");
                }
            }
        }

        /// <summary>Вид оружия и число лишних аффиксов в пуле для каждого предмета PoV.</summary>
        private static void AuditWeaponKinds()
        {
            // Looks at every built-in catalog name that starts with "PT_" (case-insensitive) and
            // exists in ObjectDB. For each one it clones the prefab's item data with m_dropPrefab
            // set, so KindFor and ForPool see it like a real item, then logs the kind, the pool
            // size and how many pool entries count as extra.
            ObjectDB db = ObjectDB.instance;
            if (db == null)
                return;

            // These affix ids, together with "precise_draw", are the entries counted as extra in a
            // weapon pool when the item's kind includes Missile or Magic.
            string[] converted = new string[]
            {
                "serrated_edge", "duelist_focus", "backstabber_pro", "shattering_blow",
                "phantom_strike", "earth_shaker", "harpooner_static", "soul_reaper",
                "echoing_strike", "chrono_parry", "executioner_stagger", "riposte_dodge",
                "heavy_stagger", "piercing_strike", "rooting_strike", "pushback_wave"
            };

            int checkedCount = 0;
            foreach (string name in ItemCatalog.BuiltInNames)
            {
                if (!name.StartsWith("PT_", StringComparison.OrdinalIgnoreCase))
                    continue;
                GameObject prefab = db.GetItemPrefab(name);
                if (prefab == null)
                    continue;
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null)
                    continue;
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;

                WeaponKind kind = Affixes.KindFor(item);
                AffixDef[] pool = Affixes.ForPool(AffixPool.Weapon, kind);

                int extra = 0;
                for (int i = 0; i < pool.Length; i++)
                {
                    // The kind test does not depend on i, so for a kind without Missile or Magic
                    // every pass skips and extra stays 0. Example: a Magic kind whose pool holds
                    // "soul_reaper" and "precise_draw" among eight affixes logs affixes=8 and
                    // extra=2.
                    if ((kind & (WeaponKind.Missile | WeaponKind.Magic)) == 0)
                        continue;
                    if (string.Equals(pool[i].Id, "precise_draw", StringComparison.OrdinalIgnoreCase) ||
                        Array.IndexOf(converted, pool[i].Id) >= 0)
                        extra++;
                }

                checkedCount++;
                Plugin.Log.LogInfo("[Pools] " + name + ": вид=" + Affixes.KindName(kind) + ", " +
                                   string.Format("аффиксов={0}, лишних={1}", pool.Length, extra));
            }
            Plugin.Log.LogInfo(string.Format("[Pools] проверено предметов PoV: {0}", checkedCount));
        }

        private static void SaveScreenshot(string path)
        {
            // Copies the full screen from the active render target into an RGB24 texture and
            // writes it as PNG. Callers yield WaitForEndOfFrame first, because ReadPixels at
            // another point in the frame can capture a frame that is not finished. The texture is
            // destroyed afterwards to release its native memory.
            Texture2D tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0f, 0f, Screen.width, Screen.height), 0, 0);
            tex.Apply();
            System.IO.File.WriteAllBytes(path, tex.EncodeToPNG());
            UnityEngine.Object.Destroy(tex);
        }

        private static void GiveTrophy(Player player, string prefabName, int count)
        {
            // Logs a warning and adds nothing when ObjectDB, the prefab or its ItemDrop data is
            // missing. The stack is clamped to at least 1, so a count of 0 still gives one trophy;
            // larger counts go to AddItem as they are.
            ObjectDB db = ObjectDB.instance;
            GameObject prefab = db != null ? db.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null)
            {
                Plugin.Log.LogWarning("[Dev] trophy: " + prefabName + " нет в ObjectDB");
                return;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Mathf.Max(1, count);
            player.GetInventory().AddItem(item);
        }

        private static void LogPersistenceChecks(Player player)
        {
            // Two checks: a scroll created the way crafting does it, by prefab name, must carry a
            // tier marker that reads back as E; and a scroll plus dust must survive an inventory
            // save and load with their prefabs still set. Nothing is done if the player has no
            // inventory.
            Inventory inv = player != null ? player.GetInventory() : null;
            if (inv == null)
                return;

            // 1) Путь крафта: Inventory.AddItem по имени префаба.
            ItemDrop.ItemData craftHit = inv.AddItem("SeidrScroll_E", 1, 1, 0, 0, "dev", new Vector2i(-1, -1), false, false, true);
            ScrollInfo craftParsed;
            bool markerOk = craftHit != null && Scrolls.TryRead(craftHit, out craftParsed) &&
                            craftParsed.Tier == ScrollTier.E;
            Plugin.Log.LogInfo("[Dev] craft scroll: item=" + (craftHit != null ? craftHit.m_shared.m_name : "null") + ", " +
                               "маркер=" + markerOk + ", " +
                               "prefab=" + ((craftHit != null && craftHit.m_dropPrefab != null) ? craftHit.m_dropPrefab.name : "null"));
            // The crafted scroll is removed again, so this check leaves the player's inventory as
            // it found it.
            if (craftHit != null)
                inv.RemoveItem(craftHit);

            // 2) Save/Load туда-обратно: свиток и пыль.
            ItemDrop.ItemData scrollSrc = ItemFactory.MakeScroll(new ScrollInfo(ScrollTier.D, false));
            // If either the tier-D scroll or the dust cannot be created, the round trip is skipped
            // with a warning.
            ItemDrop.ItemData dustSrc = ItemFactory.MakeDust();
            if (scrollSrc == null || dustSrc == null)
            {
                Plugin.Log.LogWarning("[Dev] save/load: нет префабов свитка или пыли");
                return;
            }

            // The round trip uses two throwaway 8x4 inventories that are never attached to the
            // player, so the test cannot affect real items.
            Inventory src = new Inventory("SeidrSaveTest", null, 8, 4);
            src.AddItem(scrollSrc);
            src.AddItem(dustSrc);
            Plugin.Log.LogInfo("[Dev] save/load src: свиток prefab=" + (scrollSrc.m_dropPrefab != null ? scrollSrc.m_dropPrefab.name : "null") +
                               ", пыль prefab=" + (dustSrc.m_dropPrefab != null ? dustSrc.m_dropPrefab.name : "null"));

            ZPackage pkg = new ZPackage();
            src.Save(pkg);
            // Save leaves the package position at the end of the written data. Resetting it to 0
            // is what lets Load read the items back from the start.
            pkg.SetPos(0);

            Inventory dst = new Inventory("SeidrLoadTest", null, 8, 4);
            dst.Load(pkg);

            // scrollBack needs a tier-D scroll, dustBack matches on the shared name of the dust,
            // and allPrefabs turns false as soon as any loaded item has no drop prefab.
            bool scrollBack = false;
            bool dustBack = false;
            bool allPrefabs = true;
            foreach (ItemDrop.ItemData item in dst.GetAllItems())
            {
                ScrollInfo parsed;
                if (Scrolls.TryRead(item, out parsed) && parsed.Tier == ScrollTier.D)
                    scrollBack = true;
                if (item.m_shared.m_name == dustSrc.m_shared.m_name)
                    dustBack = true;
                if (item.m_dropPrefab == null)
                    allPrefabs = false;
                Plugin.Log.LogInfo("[Dev] save/load item: " + item.m_shared.m_name + ", prefab=" +
                                  (item.m_dropPrefab != null ? item.m_dropPrefab.name : "null"));
            }
            Plugin.Log.LogInfo(string.Format("[Dev] save/load: свиток={0}, пыль={1}, ", scrollBack, dustBack) +
                               string.Format("prefab у всех={0}, всего={1}", allPrefabs, dst.GetAllItems().Count));
        }

        // Благословлённый свиток, стаки и рецепты крафта.
        private static void LogFeatureChecks()
        {
            // A blessed tier-D scroll must parse with both Blessed set and tier D. The
            // null-conditional chain prints "?" when there is no scroll or no prefab.
            // ScrollRecipes.Count is logged next to it.
            ItemDrop.ItemData blessed = ItemFactory.MakeScroll(new ScrollInfo(ScrollTier.D, true));
            ScrollInfo parsed;
            bool blessParsed = blessed != null && Scrolls.TryRead(blessed, out parsed) &&
                               parsed.Blessed && parsed.Tier == ScrollTier.D;
            Plugin.Log.LogInfo(string.Format("[Dev] blessed: prefab={0}, parsed={1}, ", blessed?.m_dropPrefab?.name ?? "?", blessParsed) +
                               string.Format("recipes={0}", ScrollRecipes.Count));

            // Logs the max stack sizes of the normal and the blessed scroll; -1 marks a scroll
            // that could not be created.
            ItemDrop.ItemData normal = ItemFactory.MakeScroll(new ScrollInfo(ScrollTier.E, false));
            Plugin.Log.LogInfo(string.Format("[Dev] stacks: normal={0}, ",
                normal != null ? normal.m_shared.m_maxStackSize : -1) +
                string.Format("blessed={0}", blessed != null ? blessed.m_shared.m_maxStackSize : -1));

            ObjectDB db = ObjectDB.instance;
            LogRecipeAmounts(db);

            // TrophySalvage.TryGetYield is tried on a clone of the boar trophy with its prefab
            // set. dustYield is logged even when the call returns false.
            GameObject boar = db != null ? db.GetItemPrefab("TrophyBoar") : null;
            ItemDrop boarDrop = boar != null ? boar.GetComponent<ItemDrop>() : null;
            if (boarDrop != null)
            {
                ItemDrop.ItemData boarItem = boarDrop.m_itemData.Clone();
                boarItem.m_dropPrefab = boar;
                int dustYield;
                bool isTrophy = TrophySalvage.TryGetYield(boarItem, out dustYield);
                Plugin.Log.LogInfo(string.Format("[Dev] trophy: TrophyBoar yield={0}, ok={1}", dustYield, isTrophy));
            }
            else
            {
                Plugin.Log.LogInfo("[Dev] trophy: TrophyBoar нет в ObjectDB");
            }

            // Only logs whether a prefab named "SeidrRune_fehu" is registered in ObjectDB.
            GameObject alias = db != null ? db.GetItemPrefab("SeidrRune_fehu") : null;
            Plugin.Log.LogInfo("[Dev] legacy rune alias: " + (alias != null ? alias.name : "нет"));

            // These three audits run at the end of the feature checks. LogPathOfValheiman and
            // LogPoolAudit read definitions only; LogBridgeAudit only reads the bridge state and
            // calls the PoV bridge with a null item.
            LogPathOfValheiman(db);
            LogPoolAudit();
            LogBridgeAudit();
        }

        private static void LogPoolAudit()
        {
            // For each of the six pools, counts the affixes whose Pool flags overlap that pool. An
            // affix that belongs to several pools is counted in each, so the counts can add up to
            // more than Affixes.All.Length. Example: an affix flagged Armor|Shield adds one to
            // both Armor and Shield.
            AffixPool[] pools = new AffixPool[]
            {
                AffixPool.Weapon, AffixPool.Armor, AffixPool.Shield,
                AffixPool.Cloak, AffixPool.Ring, AffixPool.Backpack
            };
            StringBuilder sb = new StringBuilder();
            int emptyPools = 0;
            for (int i = 0; i < pools.Length; i++)
            {
                int count = 0;
                for (int j = 0; j < Affixes.All.Length; j++)
                {
                    if ((Affixes.All[j].Pool & pools[i]) != 0)
                        count++;
                }
                if (count == 0)
                    emptyPools++;
                if (i > 0)
                    sb.Append(", ");
                sb.Append(Affixes.PoolName(pools[i])).Append('=').Append(count);
            }
            Plugin.Log.LogInfo(string.Format("[Dev] пулы: {0}, всего аффиксов {1}", sb, Affixes.All.Length));
            if (emptyPools > 0)
                Plugin.Log.LogWarning("[Dev] пулы: есть пустой пул.");
        }

        private static void LogBridgeAudit()
        {
            // Logs, for the PoV, SeneaL and AB integrations, whether each is present, its API
            // version, its settings switch and its registration or active state. Dash turns a null
            // or empty version into an em dash, so a missing version is visible in the log.
            Plugin.Log.LogInfo(string.Format("[Dev] bridge PoV: present={0}, api={1}, ",
                PovBridge.Present, Dash(PovBridge.ApiVersion)) +
                string.Format("enabled={0}", Settings.PovIntegration));
            Plugin.Log.LogInfo(string.Format("[Dev] bridge SeneaL: present={0}, api={1}, ",
                SeneaLBridge.Present, Dash(SeneaLBridge.ApiVersion)) +
                string.Format("enabled={0}, tab={1}, ",
                Settings.SeneaLIntegration, SeneaLBridge.TabRegistered) +
                string.Format("launcher={0}", SeneaLBridge.LauncherRegistered));
            Plugin.Log.LogInfo(string.Format("[Dev] bridge AB: present={0}, ",
                BackpackSupport.Present) +
                string.Format("enabled={0}, active={1}",
                Settings.BackpackIntegration, BackpackSupport.Active));

            // Calls both PoV bridge methods with a null item. The check is that they return
            // without throwing; the length of the returned text and the boolean are only logged.
            string foreignText = PovBridge.DescribeForeignAffixes(null);
            Plugin.Log.LogInfo(string.Format("[Dev] bridge PoV null-item: len={0}, ",
                foreignText.Length) +
                string.Format("hasAffixes={0}", PovBridge.HasForeignAffixes(null)));
        }

        private static string Dash(string value)
        {
            return string.IsNullOrEmpty(value) ? "—" : value;
        }

        private static void LogPathOfValheiman(ObjectDB db)
        {
            if (db == null)
                return;

            // Staves and rings are expected to be eligible for enchanting, belts are not. The
            // expected total is 13 + 7 + 11 = 31 prefabs. A prefab missing from ObjectDB counts
            // neither as found nor as a problem, so "problems" counts only eligibility mismatches
            // among the prefabs that exist.
            string[] staves = new string[]
            {
                "PT_StaffSpark", "PT_StaffBloodSeal", "PT_StaffKindling", "PT_StaffCinder", "PT_StaffBoneCall",
                "PT_SceptrePious", "PT_StaffRot", "PT_StaffGraveCall", "PT_StaffBarrowCall",
                "PT_StaffRime", "PT_StaffFrostboneCall", "PT_StaffStorm", "PT_StaffWarboneCall"
            };
            string[] rings = new string[]
            {
                "PT_Ring_Physical", "PT_Ring_Fire", "PT_Ring_Poison",
                "PT_Ring_Frost", "PT_Ring_Lightning", "PT_Ring_Spirit", "PT_Ring_GraveCall"
            };
            string[] belts = new string[]
            {
                "PT_BeltMeadows", "PT_BeltBlackForest", "PT_BeltSwamp", "PT_BeltOcean", "PT_BeltMountains",
                "PT_BeltPlains", "PT_BeltHelsTribute", "PT_BeltKvasirsBlood", "PT_BeltMistlands",
                "PT_BeltAshlands", "PT_BeltDeepNorth"
            };

            int found = 0;
            int problems = 0;
            for (int i = 0; i < staves.Length; i++)
            {
                if (!LogPovItem(db, staves[i], true, ref found))
                    problems++;
            }
            for (int i = 0; i < rings.Length; i++)
            {
                if (!LogPovItem(db, rings[i], true, ref found))
                    problems++;
            }
            for (int i = 0; i < belts.Length; i++)
            {
                if (!LogPovItem(db, belts[i], false, ref found))
                    problems++;
            }

            Plugin.Log.LogInfo(string.Format("[Dev] PoV: найдено {0} из {1} префабов, ",
                found, staves.Length + rings.Length + belts.Length) +
                string.Format("несовпадений {0}.", problems));
        }

        private static bool LogPovItem(ObjectDB db, string name, bool expectEligible, ref int found)
        {
            // Returns true for a missing prefab or item data, so the caller does not count it as a
            // mismatch. Otherwise it increments found and compares ItemCatalog.IsEligible with the
            // expected value. The prefab's item data is only read here, never cloned or changed.
            GameObject prefab = db.GetItemPrefab(name);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                return true;

            found++;
            ItemDrop.ItemData item = drop.m_itemData;
            bool eligible = ItemCatalog.IsEligible(item);
            ScrollTier tier;
            string letter = ItemTiers.TryGet(item, out tier) ? Scrolls.Letter(tier) : "?";
            // A mismatch appends a marker to the log line and returns false, and the caller adds
            // it to the problem count.
            bool match = eligible == expectEligible;

            Plugin.Log.LogInfo(string.Format("[Dev] PoV {0}: type={1}, tier={2}, ",
                name, item.m_shared.m_itemType, letter) +
                string.Format("eligible={0}, ожидалось={1}{2}",
                eligible, expectEligible, match ? "" : " <-- ОШИБКА"));
            return match;
        }

        // Ловит статы без потребителя: свойство есть, а Bonuses его не берёт.
        private static void LogStatAudit()
        {
            // For every AffixStat except None, a fresh Bonuses gets AddStat(stat, 1). Reflection
            // over the public instance fields then checks whether any float field moved by at
            // least 0.0001. A stat that moves no float field, or whose StatName is empty, is
            // listed as having no consumer. Only fields of type float are inspected.
            FieldInfo[] fields = typeof(Bonuses).GetFields(BindingFlags.Public | BindingFlags.Instance);
            List<string> unused = new List<string>();
            int total = 0;

            foreach (AffixStat stat in System.Enum.GetValues(typeof(AffixStat)))
            {
                if (stat == AffixStat.None)
                    continue;
                total++;

                // A new Bonuses is made for each stat, so a value left by the previous stat cannot
                // mark this one as touched.
                Bonuses probe = new Bonuses();
                probe.AddStat(stat, 1f);

                bool touched = false;
                for (int i = 0; i < fields.Length; i++)
                {
                    object value = fields[i].GetValue(probe);
                    if (value is float && Math.Abs((float)value) >= 0.0001f)
                        touched = true;
                }
                if (!touched || Affixes.StatName(stat, true).Length == 0)
                    unused.Add(stat.ToString());
            }

            Plugin.Log.LogInfo(string.Format("[Dev] stat audit: статов {0}, полей {1}, ",
                total, fields.Length) +
                string.Format("без потребителя {0}", unused.Count));
            for (int i = 0; i < unused.Count; i++)
                Plugin.Log.LogWarning("[Dev] stat audit: " + unused[i] + " не доходит до Bonuses");

            // After its own check, this method starts the spirit, patch, live-stat and proc audits
            // in this order. LogProcAudit in turn starts the rarity, proc-roll, upgrade,
            // craft-upgrade, salvage and vermin audits.
            LogSpiritAudit();

            LogPatchAudit();
            LogLiveStatAudit();
            LogProcAudit();
        }

        // Сломанный прок молчит: игра живая, аффикс в кэше, а срабатывания нет.
        private static void LogProcAudit()
        {
            // Equips a level-0 stone axe. For each affix with a proc, it writes only that affix
            // into slot 0 at level 20, invalidates the runtime cache and asks AffixRuntime.Has
            // whether the proc is active for the player. Invalidate after each Save is needed so
            // Has sees the new slot and not the previous affix.
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            ItemDrop.ItemData weapon = MakeEnchanted("AxeStone", 0);
            if (weapon == null)
                return;
            player.GetInventory().AddItem(weapon);
            player.EquipItem(weapon, true);

            // procs is a set, so the logged count is the number of distinct proc kinds; several
            // affixes that share one proc count once. defined counts the affixes.
            HashSet<AffixProc> procs = new HashSet<AffixProc>();
            List<string> broken = new List<string>();
            int defined = 0;

            foreach (AffixDef def in Affixes.All)
            {
                if (!def.HasProc || def.Proc == AffixProc.None)
                    continue;
                defined++;

                SeidrData data = SeidrData.Load(weapon, true);
                for (int i = 0; i < data.Slots.Length; i++)
                    data.Slots[i] = null;
                data.Level = 20;
                // The value is 10 when the definition has a positive ProcWeight and 1 otherwise.
                // The tier is always 1.
                data.Slots[0] = new Affix(def.Id, 1, def.ProcWeight > 0f ? 10f : 1f);
                data.Save(weapon);
                AffixRuntime.Invalidate(player);

                if (!AffixRuntime.Has(player, def.Proc))
                {
                    broken.Add(def.Id + " (" + def.Proc + ")");
                    continue;
                }
                procs.Add(def.Proc);
            }

            // Clears the slots and sets the weapon back to level 0. The weapon stays equipped and
            // is handed to LogProcRollAudit below.
            SetLevelOnly(weapon, 0);
            AffixRuntime.Invalidate(player);
            Plugin.Log.LogInfo(string.Format("[Dev] proc audit: аффиксов с проками {0}, прков в бою {1}, сломано {2}",
                defined, procs.Count, broken.Count));
            for (int i = 0; i < broken.Count; i++)
                Plugin.Log.LogWarning("[Dev] proc audit: не виден в бою — " + broken[i]);

            LogRarityAudit();
            LogProcRollAudit(weapon);
            LogUpgradeAudit();
            LogCraftUpgradeAudit();
            LogSalvageAudit();
            LogVerminAudit();
        }

        // Распределение аффиксов по редкости.
        private static void LogRarityAudit()
        {
            // Every rarity is seeded with 0 first, so rarities without any affix still print, and
            // counts[def.Rarity]++ never hits a missing key.
            Dictionary<AffixRarity, int> counts = new Dictionary<AffixRarity, int>();
            foreach (AffixRarity r in System.Enum.GetValues(typeof(AffixRarity)))
                counts[r] = 0;
            foreach (AffixDef def in Affixes.All)
                counts[def.Rarity]++;

            StringBuilder sb = new StringBuilder();
            foreach (AffixRarity r in System.Enum.GetValues(typeof(AffixRarity)))
            {
                if (sb.Length > 0)
                    sb.Append(", ");
                sb.Append(Affixes.RarityName(r, true)).Append(": ").Append(counts[r]);
            }
            Plugin.Log.LogInfo(string.Format("[Dev] редкость: всего {0} — {1}", Affixes.All.Length, sb));

            // Warns when there is no legendary affix, and when every affix is Common.
            if (counts[AffixRarity.Legendary] == 0)
                Plugin.Log.LogWarning("[Dev] редкость: ни одного легендарного аффикса.");
            if (counts[AffixRarity.Common] == Affixes.All.Length)
                Plugin.Log.LogWarning("[Dev] редкость: все аффиксы обычные — веса не применились.");

            LogPolishAudit();
        }

        // Мифики, случайный диапазон силы и синергия.
        private static void LogPolishAudit()
        {
            // Mythic affixes are split into those whose Pool includes Weapon and all the rest. The
            // rest are logged as armor or shield, whatever their other pools are.
            int mythic = 0;
            int mythicWeapon = 0;
            int mythicArmor = 0;
            foreach (AffixDef def in Affixes.All)
            {
                if (def.Rarity != AffixRarity.Mythic)
                    continue;
                mythic++;
                if ((def.Pool & AffixPool.Weapon) != 0)
                    mythicWeapon++;
                else
                    mythicArmor++;
            }
            Plugin.Log.LogInfo(string.Format("[Dev] mythic audit: мификов {0} (оружие {1}, ", mythic, mythicWeapon) +
                               string.Format("броня/щит {0})", mythicArmor));

            // Обычная перековка мифик не выдаёт.
            int rerollHits = 0;
            // Rolls 4000 times with the arguments 5, Weapon, Slash and false. Any roll whose id
            // Affixes.RarityOf reports as Mythic counts as a hit, and a single hit triggers the
            // warning. A null roll is skipped.
            for (int i = 0; i < 4000; i++)
            {
                Affix roll = Affixes.Roll(5, AffixPool.Weapon, WeaponKind.Slash, false);
                if (roll != null && Affixes.RarityOf(roll.Id) == AffixRarity.Mythic)
                    rerollHits++;
            }
            Plugin.Log.LogInfo(string.Format("[Dev] mythic audit: мификов в перековке {0}", rerollHits));
            if (rerollHits > 0)
                Plugin.Log.LogWarning("[Dev] mythic audit: мифик просочился в перековку.");

            // Разброс силы: один аффикс даёт не одно число. Среди роллов обязан быть
            // и не-максимум, иначе диапазон схлопнулся до фиксированного значения.
            if (Affixes.Def("hunters_mark") != null)
            {
                // Runs only when a definition "hunters_mark" exists. 500 qualities are rolled, and
                // a quality of 0.999 or more counts as perfect. Only "all 500 perfect" triggers
                // the warning. Example: a mean of 0.72 with 110 perfect rolls passes.
                int perfect = 0;
                float sum = 0f;
                const int Rolls = 500;
                for (int i = 0; i < Rolls; i++)
                {
                    float q = Affixes.RollQuality(Affixes.Roll(3, AffixPool.Weapon, WeaponKind.All, false));
                    sum += q;
                    if (q >= 0.999f)
                        perfect++;
                }
                Plugin.Log.LogInfo(string.Format("[Dev] roll quality: среднее {0:0.00}, ", sum / Rolls) +
                                   string.Format("идеальных {0} из {1}", perfect, Rolls));
                if (perfect >= Rolls)
                    Plugin.Log.LogWarning("[Dev] roll quality: все роллы идеальные — диапазон сломан.");
            }

            // Three fixed affixes at tier 3 and value 10 are summed through AddBonuses by
            // reference. An empty SynergyText is the failure signal; the damage percent is only
            // logged.
            Affix[] slash = new Affix[]
            {
                new Affix("widowmaker", 3, 10f),
                new Affix("ember_blade", 3, 10f),
                new Affix("vampiric_edge", 3, 10f)
            };
            Bonuses stacked = new Bonuses();
            Affixes.AddBonuses(slash, ref stacked);
            string badge = Affixes.SynergyText(slash, true);
            Plugin.Log.LogInfo(string.Format("[Dev] synergy audit: урон {0:0.#}%, ", stacked.DamagePct) +
                               "подпись «" + badge + "»");
            if (badge.Length == 0)
                Plugin.Log.LogWarning("[Dev] synergy audit: синергия не сработала.");
        }

        // Прокачка: цена шага по тирам, списание пыли и потолок по уровню предмета.
        private static void LogUpgradeAudit()
        {
            // Needs the local player and an enchanted level-20 stone axe. The axe is used only
            // through its stored data: it is never added to the inventory, and dust is given to
            // and removed from the player separately.
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            ItemDrop.ItemData weapon = MakeEnchanted("AxeStone", 20);
            if (weapon == null)
                return;

            // Picks the weapon-pool affix with the lowest Rarity value in enum order. The strict <
            // keeps the first one found when rarities are equal.
            AffixDef lowestRarity = null;
            for (int i = 0; i < Affixes.All.Length; i++)
            {
                AffixDef candidate = Affixes.All[i];
                if ((candidate.Pool & AffixPool.Weapon) == 0)
                    continue;
                if (lowestRarity == null || candidate.Rarity < lowestRarity.Rarity)
                    lowestRarity = candidate;
            }
            if (lowestRarity == null)
                return;

            List<string> prices = new List<string>();
            // For each tier from 1 to MaxTier - 1, writes that tier into slot 0 at level 20 and
            // records UpgradeCost for the step to the next tier. Example: with MaxTier 5 the list
            // holds the steps 1->2, 2->3, 3->4 and 4->5.
            for (int tier = 1; tier < Affixes.MaxTier; tier++)
            {
                SeidrData data = SeidrData.Load(weapon, true);
                for (int i = 0; i < data.Slots.Length; i++)
                    data.Slots[i] = null;
                data.Level = 20;
                data.Slots[0] = new Affix(lowestRarity.Id, tier, 1f);
                data.Save(weapon);

                prices.Add(tier + "->" + (tier + 1) + ":" + EnchantService.UpgradeCost(data.Slots[0]));
            }

            // Resets the affix to tier 1, grants 2000 dust, and upgrades slot 0 once. The dust
            // counts taken before and after the call show what was actually charged next to the
            // reported price.
            SeidrData reset = SeidrData.Load(weapon, true);
            for (int i = 0; i < reset.Slots.Length; i++)
                reset.Slots[i] = null;
            reset.Level = 20;
            reset.Slots[0] = new Affix(lowestRarity.Id, 1, 1f);
            reset.Save(weapon);

            ItemFactory.GiveDust(player, 2000);
            int dustBefore = ItemFactory.CountDust(player.GetInventory());
            int price;
            string msg;
            bool upgraded = EnchantService.TryUpgradeAffix(player, weapon, 0, out price, out msg);
            int dustAfter = ItemFactory.CountDust(player.GetInventory());
            SeidrData after = SeidrData.Load(weapon, true);

            List<string> results = new List<string>();
            results.Add("upgrade=" + upgraded + ", тир=" + after.Slots[0]?.Tier +
                        ", цена=" + price + ", " +
                        "пыль " + dustBefore + "->" + dustAfter + ", msg=" + msg);

            // Потолок: на +4 аффикс тира II дальше не качается.
            SeidrData capped = SeidrData.Load(weapon, true);
            for (int i = 0; i < capped.Slots.Length; i++)
                capped.Slots[i] = null;
            // A level-4 item with a tier-II affix must make CanUpgrade return false. This checks
            // the level cap without spending dust.
            capped.Level = 4;
            capped.Slots[0] = new Affix(lowestRarity.Id, 2, 1f);
            capped.Save(weapon);
            bool blocked = !EnchantService.CanUpgrade(capped, 0);
            results.Add("потолок +4 при тире II: заблокировано=" + blocked);

            // Removes at most 2000 dust and never more than the inventory currently holds. Dust
            // granted by earlier steps of the run can also be taken by this call.
            ItemFactory.RemoveDust(player.GetInventory(),
                Math.Min(2000, ItemFactory.CountDust(player.GetInventory())));

            // После аудита предмет возвращается чистым, без следов диагностики.
            SeidrData restore = SeidrData.Load(weapon, true);
            // The weapon is returned to level 0 with every slot empty, so no diagnostic affix
            // remains on it.
            restore.Level = 0;
            for (int slotIndex = 0; slotIndex < restore.Slots.Length; slotIndex++)
                restore.Slots[slotIndex] = null;
            restore.Save(weapon);

            Plugin.Log.LogInfo("[Dev] upgrade audit: цены " + string.Join(", ", prices));
            Plugin.Log.LogInfo("[Dev] upgrade audit: " + string.Join("; ", results));
            // The warning fires if the upgrade failed or if the cap did not block.
            if (!upgraded || !blocked)
                Plugin.Log.LogWarning("[Dev] upgrade audit: прокачка не работает.");
        }

        // Улучшение качества крафтом: зачарование переносится на новый экземпляр предмета.
        private static void LogCraftUpgradeAudit()
        {
            ObjectDB db = ObjectDB.instance;
            GameObject axePrefab = db != null ? db.GetItemPrefab("AxeStone") : null;
            if (axePrefab == null)
            {
                Plugin.Log.LogWarning("[Dev] craft upgrade: нет префаба AxeStone");
                return;
            }

            // The source is a level-14 stone axe at quality 2. The result is a fresh clone of the
            // prefab at quality 3 with empty custom data. CraftUpgradePatch.Extract reads the
            // enchantment from the source, and Apply writes it onto the clone.
            ItemDrop.ItemData source = MakeEnchanted("AxeStone", 14);
            if (source == null)
                return;
            source.m_quality = 2;
            SeidrData sourceData = SeidrData.Load(source, false);
            int levelBefore = sourceData.Level;
            int slotsBefore = CountAffixes(sourceData);
            string serializedBefore = Affixes.Serialize(sourceData.Slots);

            ItemDrop.ItemData freshResult = axePrefab.GetComponent<ItemDrop>().m_itemData.Clone();
            freshResult.m_dropPrefab = axePrefab;
            freshResult.m_quality = 3;
            freshResult.m_customData = new Dictionary<string, string>();

            var cached = CraftUpgradePatch.Extract(source);
            CraftUpgradePatch.Apply(cached, freshResult);

            SeidrData resultData = SeidrData.Load(freshResult, false);
            int slotsAfter = CountAffixes(resultData);
            // preserved requires the same level, the same number of filled slots and an identical
            // serialized slot string. Any reordered or changed affix therefore counts as lost.
            bool preserved = resultData.Level == levelBefore &&
                             slotsAfter == slotsBefore &&
                             Affixes.Serialize(resultData.Slots) == serializedBefore;

            Plugin.Log.LogInfo(string.Format("[Dev] craft upgrade: +{0}/{1} аффиксов ", levelBefore, slotsBefore) +
                               string.Format("-> +{0}/{1}, качество 2->3, сохранено={2}",
                               resultData.Level, slotsAfter, preserved));
            if (!preserved)
                Plugin.Log.LogWarning("[Dev] craft upgrade: зачарование потерялось при улучшении.");
        }

        /// <summary>
        /// Counts non-null slots. Empty slots are stored as null.
        /// </summary>
        private static int CountAffixes(SeidrData data)
        {
            int count = 0;
            for (int i = 0; i < data.Slots.Length; i++)
            {
                if (data.Slots[i] != null)
                    count++;
            }
            return count;
        }

        // Разбор: цена должна расти с качеством добычи (тир биома).
        private static void LogSalvageAudit()
        {
            // The six weapons are listed in rising biome tier. Each gets level 10 and one tier-1
            // Health affix of value 10 in slot 0 before SalvageValue is read, so mainly the item
            // itself changes between entries. A missing prefab is skipped.
            List<string> tierPrices = new List<string>();
            string[] byTier = new string[] { "AxeStone", "AxeIron", "SwordSilver", "SwordBlackmetal", "SwordMistwalker", "SwordNiedhogg" };
            int previousPrice = 0;
            bool monotonic = true;
            for (int i = 0; i < byTier.Length; i++)
            {
                ItemDrop.ItemData weapon = MakeEnchanted(byTier[i], 0);
                if (weapon == null)
                    continue;
                SeidrData data = SeidrData.Load(weapon, true);
                data.Level = 10;
                // Only slot 0 is overwritten here; any other slots keep what MakeEnchanted put
                // there at level 0.
                data.Slots[0] = new Affix(Affixes.Probe(AffixStat.Health).Id, 1, 10f);
                data.Save(weapon);
                int price = EnchantService.SalvageValue(weapon);

                ScrollTier tier;
                string letter = ItemTiers.TryGet(weapon, out tier) ? Scrolls.Letter(tier) : "?";
                tierPrices.Add(byTier[i] + " (" + letter + ") +10 = " + price);

                // previousPrice holds the previous price. A first or zero price is not compared against.
                // A missing prefab is skipped, and the next price is compared across the gap.
                // Example: 40, 55, 50 turns monotonic false.
                if (previousPrice > 0 && price < previousPrice)
                    monotonic = false;
                previousPrice = price;
            }
            Plugin.Log.LogInfo("[Dev] разбор: " + string.Join(", ", tierPrices) +
                               "; рост по биомам=" + (monotonic ? "да" : "НЕТ"));
            if (!monotonic)
                Plugin.Log.LogWarning("[Dev] разбор: цена не растёт с тиром биома.");

            // Вложение в прокачку должно возвращаться при разборе, а не пропадать.
            ItemDrop.ItemData heavy = MakeEnchanted("SwordNiedhogg", 0);
            // Compares the same high-tier sword with every slot holding a tier-5 Health affix
            // against a fresh copy with only one tier-1 affix, both at level 20.
            if (heavy != null)
            {
                SeidrData data = SeidrData.Load(heavy, true);
                data.Level = 20;
                for (int i = 0; i < data.Slots.Length; i++)
                    data.Slots[i] = new Affix(Affixes.Probe(AffixStat.Health).Id, 5, 10f);
                data.Save(heavy);
                int withUpgrades = EnchantService.SalvageValue(heavy);

                ItemDrop.ItemData fresh = MakeEnchanted("SwordNiedhogg", 0);
                int bare = 0;
                if (fresh != null)
                {
                    SeidrData bareData = SeidrData.Load(fresh, true);
                    bareData.Level = 20;
                    bareData.Slots[0] = new Affix(Affixes.Probe(AffixStat.Health).Id, 1, 10f);
                    bareData.Save(fresh);
                    bare = EnchantService.SalvageValue(fresh);
                }
                // Passes only when the base price is positive and the upgraded item is worth at
                // least 20 more. Example: base 60 and upgraded 75 fails, base 60 and upgraded 80
                // passes.
                bool upgradeMatters = bare > 0 && withUpgrades >= bare + 20;
                Plugin.Log.LogInfo(string.Format("[Dev] разбор прокачки: 1 аффикс={0}, ", bare) +
                                   string.Format("все V тир={0}; масштаб={1}", withUpgrades,
                                   upgradeMatters ? "да" : "НЕТ"));
                if (!upgradeMatters)
                    Plugin.Log.LogWarning("[Dev] разбор: прокачанные аффиксы почти не влияют на цену.");
            }
        }

        // Вермины по тирам: префаб каждого тира и оружие, которое его вызывает.
        private static void LogVerminAudit()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int missing = 0;
            // For each vermin tier, checks that the prefab name from VerminPrefabForTier exists in
            // ZNetScene. The tier letter index is clamped to the last letter, so tiers beyond the
            // letter table print the last letter again.
            for (int tier = 0; tier < AffixRuntime.VerminTiers; tier++)
            {
                string prefab = AffixRuntime.VerminPrefabForTier(tier);
                bool exists = ZNetScene.instance != null && ZNetScene.instance.GetPrefab(prefab) != null;
                if (!exists)
                    missing++;
                if (sb.Length > 0)
                    sb.Append(", ");
                sb.Append(Scrolls.Letter((ScrollTier)Math.Min(tier, Scrolls.Letters.Length - 1))).Append(':').Append(prefab).Append(exists ? "" : "(нет)");
            }
            Plugin.Log.LogInfo(string.Format("[Dev] vermin audit: {0}", sb));

            // For each tier, takes the first built-in catalog item whose catalog tier equals that
            // number and whose pool is Weapon, then breaks, so at most one weapon is listed per
            // tier. The comparison uses the ScrollTier value cast to int.
            List<string> byTier = new List<string>();
            ObjectDB db = ObjectDB.instance;
            for (int tier = 0; tier < AffixRuntime.VerminTiers; tier++)
            {
                if (db == null)
                    break;
                foreach (string name in ItemCatalog.BuiltInNames)
                {
                    ScrollTier tierOf;
                    if (!ItemCatalog.TryGetTier(name, out tierOf) || (int)tierOf != tier)
                        continue;
                    GameObject prefab = db.GetItemPrefab(name);
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null || drop.m_itemData == null)
                        continue;
                    ItemDrop.ItemData probe = drop.m_itemData.Clone();
                    probe.m_dropPrefab = prefab;
                    if (Affixes.PoolFor(probe) != AffixPool.Weapon)
                        continue;
                    string target = AffixRuntime.VerminPrefabForTier(tier);
                    byTier.Add(Scrolls.Letter(tierOf) + "=" + name + "->" + target);
                    break;
                }
            }
            Plugin.Log.LogInfo("[Dev] vermin audit: оружие по тирам " + string.Join(", ", byTier));
            if (missing > 0)
                Plugin.Log.LogWarning(string.Format("[Dev] vermin audit: префабов не найдено {0}.", missing));
        }

        private static void LogProcRollAudit(ItemDrop.ItemData weapon)
        {
            // Uses the weapon left equipped by LogProcAudit. Each proc affix is written alone into
            // slot 0 at tier 5, value 10 and level 20, and the cache and cooldowns are reset
            // before Get reads its rolls.
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            List<string> broken = new List<string>();
            int defined = 0;
            foreach (AffixDef def in Affixes.All)
            {
                if (!def.HasProc || def.Proc == AffixProc.None)
                    continue;

                SeidrData data = SeidrData.Load(weapon, true);
                for (int i = 0; i < data.Slots.Length; i++)
                    data.Slots[i] = null;
                data.Level = 20;
                data.Slots[0] = new Affix(def.Id, 5, 10f);
                data.Save(weapon);
                AffixRuntime.Invalidate(player);
                AffixRuntime.ResetCooldowns(player);

                List<AffixRuntime.ProcRoll> rolls = AffixRuntime.Get(player, def.Proc);
                // An affix with no roll in the cache is reported as broken and not counted in
                // defined. defined therefore counts only the affixes that reached the cache,
                // unlike the count in LogProcAudit.
                if (rolls.Count == 0)
                {
                    broken.Add(def.Id + " (нет в кэше)");
                    continue;
                }
                defined++;

                AffixRuntime.ProcRoll r = rolls[0];
                bool fired = false;
                // Tries Ready up to 40 times with a factor of 1 and resets cooldowns before each
                // try, so an earlier success cannot block the next one. The loop stops at the
                // first true. Only the first roll is tested.
                for (int i = 0; i < 40 && !fired; i++)
                {
                    AffixRuntime.ResetCooldowns(player);
                    fired = AffixRuntime.Ready(player, r, 1f);
                }
                if (!fired)
                    broken.Add(def.Id + " (не срабатывает, шанс " + r.Chance.ToString("0.##") + ")");
            }

            // The weapon is cleared to level 0 and the cache and cooldowns are reset, so later
            // audits do not see the last proc affix or its cooldown.
            SetLevelOnly(weapon, 0);
            AffixRuntime.Invalidate(player);
            AffixRuntime.ResetCooldowns(player);
            Plugin.Log.LogInfo(string.Format("[Dev] proc roll audit: проверено {0}, не срабатывает {1}",
                defined, broken.Count));
            for (int i = 0; i < broken.Count; i++)
                Plugin.Log.LogWarning("[Dev] proc roll audit: " + broken[i]);
        }

        // Живые значения игры (урон, броня, блок, прочность, скорость и т.п.) без аффикса и с ним.
        private static void LogLiveStatAudit()
        {
            // Creates a level-0 stone axe and leather chest, adds them and equips them, which
            // replaces what was equipped in those slots, then sets both to ProbeLevel. Each probe
            // below reads one real game value without and with a single affix on one of these two
            // items.
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            ItemDrop.ItemData weapon = MakeEnchanted("AxeStone", 0);
            ItemDrop.ItemData armor = MakeEnchanted("ArmorLeatherChest", 0);
            if (weapon == null || armor == null)
                return;

            player.GetInventory().AddItem(weapon);
            player.GetInventory().AddItem(armor);
            player.EquipItem(weapon, true);
            player.EquipItem(armor, true);

            SetLevelOnly(weapon, ProbeLevel);
            SetLevelOnly(armor, ProbeLevel);

            List<string> results = new List<string>();

            // Damage is checked twice: once as the summed bonus percent, and once as the weapon's
            // total computed damage. A bonus that is summed but not applied to the damage shows up
            // as a pass on the first probe and a fail on the second.
            Probe(weapon, AffixStat.DamagePct, 50f, "урон (сумма бонуса)",
                delegate { return StatCalc.SumEquipped(player).DamagePct; }, results);
            Probe(weapon, AffixStat.DamagePct, 50f, "урон (GetDamage)",
                delegate { return weapon.GetDamage().GetTotalDamage(); }, results);
            Probe(armor, AffixStat.ArmorPct, 50f, "броня",
                delegate { return armor.GetArmor(); }, results);
            Probe(armor, AffixStat.BlockPct, 50f, "блок",
                delegate { return armor.GetBlockPower(0f); }, results);
            Probe(weapon, AffixStat.DurabilityPct, 50f, "прочность",
                delegate { return weapon.GetMaxDurability(); }, results);
            Probe(weapon, AffixStat.MoveSpeedPct, 20f, "скорость",
                delegate { return player.GetEquipmentMovementModifier(); }, results);
            Probe(weapon, AffixStat.Spirit, 20f, "дух",
                delegate { return weapon.GetDamage().m_spirit; }, results);
            Probe(weapon, AffixStat.Fire, 20f, "огонь",
                delegate { return weapon.GetDamage().m_fire; }, results);
            Probe(weapon, AffixStat.Frost, 20f, "холод",
                delegate { return weapon.GetDamage().m_frost; }, results);
            Probe(weapon, AffixStat.Lightning, 20f, "молния",
                delegate { return weapon.GetDamage().m_lightning; }, results);
            Probe(weapon, AffixStat.Poison, 20f, "яд",
                delegate { return weapon.GetDamage().m_poison; }, results);
            Probe(armor, AffixStat.CarryWeight, 30f, "грузоподъёмность",
                delegate { return player.GetMaxCarryWeight(); }, results);
            // The food probes need the food refresh through RefreshFood, because these maximum
            // values come from food. ProbeHealthSync checks the current-to-maximum health ratio
            // separately.
            ProbeFood(armor, AffixStat.Health, 100f, "макс. HP", results);
            ProbeFood(armor, AffixStat.Stamina, 100f, "макс. выносливость", results);
            ProbeFood(armor, AffixStat.Eitr, 100f, "макс. эйтр", results);
            ProbeFoodRegen(armor, results);
            ProbeHealthSync(armor, results);

            // The offense, defense and utility groups, and the animator check, write their lines
            // into the same results list, which is logged in one pass below.
            ProbeOffense(weapon, results);
            ProbeDefense(armor, results);
            ProbeUtility(weapon, results);
            ProbeAnimatorSafety(results);

            for (int i = 0; i < results.Count; i++)
                Plugin.Log.LogInfo("[Dev] live " + results[i]);

            // Both probe items go back to level 0 with no affixes. They stay in the inventory and
            // equipped.
            SetLevelOnly(weapon, 0);
            SetLevelOnly(armor, 0);
        }

        private static void SetLevelOnly(ItemDrop.ItemData item, int level)
        {
            // Loads with true, sets every slot to null, sets the level and saves. Probes call it
            // before and after each measurement, so the item always has a known level and no
            // affixes.
            SeidrData data = SeidrData.Load(item, true);
            for (int i = 0; i < data.Slots.Length; i++)
                data.Slots[i] = null;
            data.Level = level;
            data.Save(item);
        }

        // Реген проверяется не по свойству, а по фактическому HP после ожидания.
        private static IEnumerator LogRegenAudit()
        {
            // Equips a level-0 stone axe, sets health to 40% of its maximum (at least 1), writes a
            // Regen affix of value 300 and waits 2 s of real time. The check passes when health
            // rose by more than 1. Example: maximum 100 gives 40, and a reading of 46 after the
            // wait passes.
            Player player = Player.m_localPlayer;
            if (player == null)
                yield break;
            ItemDrop.ItemData weapon = MakeEnchanted("AxeStone", 0);
            if (weapon == null)
                yield break;
            player.GetInventory().AddItem(weapon);
            player.EquipItem(weapon, true);

            SetLevelOnly(weapon, ProbeLevel);
            float max = player.GetMaxHealth();
            player.SetHealth(Mathf.Max(1f, max * 0.4f));
            float before = player.GetHealth();

            SeidrData data = SeidrData.Load(weapon, true);
            data.Level = ProbeLevel;
            data.Slots[0] = new Affix(Affixes.Probe(AffixStat.Regen).Id, 1, 300f);
            data.Save(weapon);

            yield return new WaitForSecondsRealtime(2f);

            float after = player.GetHealth();
            // The flat regen affix is removed before the result is logged, so it is no longer
            // active when the percentage phase starts.
            SetLevelOnly(weapon, 0);
            Plugin.Log.LogInfo(string.Format("[Dev] live реген HP: {0:0.#} -> {1:0.#} ", before, after) +
                               "(" + (after > before + 1f ? "работает" : "НЕ РАБОТАЕТ") + ")");

            // The second phase repeats the setup with a HealthRegenPct affix of value 500 and the
            // same 2 s wait and 1-point threshold.
            SetLevelOnly(weapon, ProbeLevel);
            player.SetHealth(Mathf.Max(1f, max * 0.4f));
            float beforePct = player.GetHealth();

            SeidrData pctData = SeidrData.Load(weapon, true);
            pctData.Level = ProbeLevel;
            pctData.Slots[0] = new Affix(Affixes.Probe(AffixStat.HealthRegenPct).Id, 1, 500f);
            pctData.Save(weapon);

            yield return new WaitForSecondsRealtime(2f);

            float afterPct = player.GetHealth();
            SetLevelOnly(weapon, 0);
            Plugin.Log.LogInfo(string.Format("[Dev] live реген HP (%): {0:0.#} -> {1:0.#} ", beforePct, afterPct) +
                               "(" + (afterPct > beforePct + 1f ? "работает" : "НЕ РАБОТАЕТ") + ")");
        }

        private static void ProbeFood(ItemDrop.ItemData item, AffixStat stat, float value, string label, List<string> results)
        {
            // Reads the max value with no affix and with one, refreshing food each time. The
            // variable boosted holds the value with the affix. Passes when it rose by more than
            // 0.5.
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            // Every read is preceded by RefreshFood, so the food-based maximum is recomputed from
            // the item's current affixes and not left from the previous state.
            SetLevelOnly(item, ProbeLevel);
            RefreshFood(player);
            float noItem = ReadMax(player, stat);

            SeidrData data = SeidrData.Load(item, true);
            data.Level = ProbeLevel;
            data.Slots[0] = new Affix(Affixes.Probe(stat).Id, 1, value);
            data.Save(item);

            RefreshFood(player);
            float boosted = ReadMax(player, stat);

            // After the boosted read, the affix is removed and food is refreshed again, so the
            // player's maximum values drop back before the next probe.
            SetLevelOnly(item, ProbeLevel);
            RefreshFood(player);

            results.Add(string.Format("{0}: {1:0.#} -> {2:0.#} ", label, noItem, boosted) +
                        "(" + (boosted > noItem + 0.5f ? "работает" : "НЕ РАБОТАЕТ") + ")");
        }

        private static float ReadMax(Player player, AffixStat stat)
        {
            // Stamina and Eitr have their own readers; any other stat reads maximum health.
            if (stat == AffixStat.Stamina)
                return player.GetMaxStamina();
            if (stat == AffixStat.Eitr)
                return player.GetMaxEitr();
            return player.GetMaxHealth();
        }

        private static void ProbeFoodRegen(ItemDrop.ItemData item, List<string> results)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            // beforePct and afterPct hold maximum health readings. A FoodRegenPct affix of 100
            // passes only when the maximum rises above 1.5 times the baseline. Example: 100 to 160
            // passes, 100 to 140 fails.
            SetLevelOnly(item, ProbeLevel);
            RefreshFood(player);
            float beforePct = player.GetMaxHealth();

            SeidrData data = SeidrData.Load(item, true);
            data.Level = ProbeLevel;
            data.Slots[0] = new Affix(Affixes.Probe(AffixStat.FoodRegenPct).Id, 1, 100f);
            data.Save(item);

            RefreshFood(player);
            float afterPct = player.GetMaxHealth();

            SetLevelOnly(item, ProbeLevel);
            RefreshFood(player);

            results.Add(string.Format("еда (+100%): {0:0.#} -> {1:0.#} ", beforePct, afterPct) +
                        "(" + (afterPct > beforePct * 1.5f ? "работает" : "НЕ РАБОТАЕТ") + ")");
        }

        // Бонус к HP поднимает максимум и сохраняет долю текущего здоровья.
        private static void ProbeHealthSync(ItemDrop.ItemData item, List<string> results)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            // Syncs first with no affix, so the baseline maximum is clean, then sets health to
            // 40%. The fraction divides by the maximum clamped to at least 1, so a zero maximum
            // cannot divide by zero.
            SetLevelOnly(item, ProbeLevel);
            AffixHealthBonus.Sync(player);
            float noItemHp = player.GetHealth();
            float noItemMax = player.GetMaxHealth();

            player.SetHealth(Mathf.Max(1f, noItemMax * 0.4f));
            AffixHealthBonus.Sync(player);
            float beforeHp = player.GetHealth();
            float beforeMax = player.GetMaxHealth();
            float beforeFrac = beforeHp / Mathf.Max(1f, beforeMax);

            SeidrData data = SeidrData.Load(item, true);
            data.Level = ProbeLevel;
            data.Slots[0] = new Affix(Affixes.Probe(AffixStat.Health).Id, 1, 100f);
            data.Save(item);

            AffixHealthBonus.Sync(player);
            float afterHp = player.GetHealth();
            float afterMax = player.GetMaxHealth();
            float afterFrac = afterHp / Mathf.Max(1f, afterMax);

            // Passes when the maximum rose by more than 1 and the health fraction changed by less
            // than 0.05. Example: 40/100 becoming 80/200 keeps 0.40 and passes; 40/200 drops to
            // 0.20 and fails.
            bool maxUp = afterMax > beforeMax + 1f;
            bool fracSame = Mathf.Abs(afterFrac - beforeFrac) < 0.05f;
            bool ok = maxUp && fracSame;

            SetLevelOnly(item, ProbeLevel);
            AffixHealthBonus.Sync(player);
            // After the affix is removed, health is set back to the starting value but never above
            // the new maximum.
            player.SetHealth(Mathf.Min(noItemHp, player.GetMaxHealth()));

            results.Add(string.Format("HP и полоса: {0:0.#}/{1:0.#} -> ", beforeHp, beforeMax) +
                        string.Format("{0:0.#}/{1:0.#} ", afterHp, afterMax) +
                        string.Format("(доля {0:P0}->{1:P0}, ", beforeFrac, afterFrac) +
                        (ok ? "работает" : "НЕ РАБОТАЕТ") + ")");
        }

        private static void ProbeStagger(ItemDrop.ItemData item, List<string> results)
        {
            // Calls the patch's Prefix directly through reflection with the local player and a
            // base of 100, without and with a StaggerResistPct affix of 50. Nothing is added when
            // the method cannot be found.
            MethodInfo prefix = AccessTools.Method(typeof(AffixStaggerResistPatch), "Prefix");
            if (prefix == null)
                return;

            SetLevelOnly(item, ProbeLevel);
            object[] noItem = new object[] { Player.m_localPlayer, 100f };
            // MethodInfo.Invoke writes by-ref arguments back into the array. So noItem[1] and
            // boosted[1] hold what the prefix left there. If the parameter were by value, both
            // would still read 100.
            prefix.Invoke(null, noItem);

            SeidrData data = SeidrData.Load(item, true);
            data.Level = ProbeLevel;
            data.Slots[0] = new Affix(Affixes.Probe(AffixStat.StaggerResistPct).Id, 1, 50f);
            data.Save(item);

            object[] boosted = new object[] { Player.m_localPlayer, 100f };
            prefix.Invoke(null, boosted);

            SetLevelOnly(item, ProbeLevel);

            // Passes when the value left in the second argument slot is more than 0.01 lower with
            // the affix.
            results.Add(string.Format("сопр. оглушению: {0:0.##} -> {1:0.##} ", noItem[1], boosted[1]) +
                        "(" + ((float)boosted[1] < (float)noItem[1] - 0.01f ? "работает" : "НЕ РАБОТАЕТ") + ")");
        }

        // Защиты проверяются на одном и том же HitData без аффикса и с ним.
        private static void ProbeDefense(ItemDrop.ItemData item, List<string> results)
        {
            // Every probe builds a fresh 100-point hit for each read, because ProcessDefensive
            // changes the HitData it is given. Reusing one hit would measure the affix on a hit
            // the first call already changed. All eight probes expect a lower value.
            ProbeDefenseOne(item, AffixStat.DamageReductionPct, 50f, "снижение урона", true,
                delegate { return MakeHit(HitData.HitType.EnemyHit, HitData.DamageType.Blunt, 100f); },
                delegate(HitData h) { return h.GetTotalDamage(); }, results);
            ProbeDefenseOne(item, AffixStat.FireResistPct, 50f, "сопр. огню", true,
                delegate { return MakeHit(HitData.HitType.EnemyHit, HitData.DamageType.Fire, 100f); },
                delegate(HitData h) { return h.m_damage.m_fire; }, results);
            ProbeDefenseOne(item, AffixStat.FrostResistPct, 50f, "сопр. холоду", true,
                delegate { return MakeHit(HitData.HitType.EnemyHit, HitData.DamageType.Frost, 100f); },
                delegate(HitData h) { return h.m_damage.m_frost; }, results);
            ProbeDefenseOne(item, AffixStat.LightningResistPct, 50f, "сопр. молнии", true,
                delegate { return MakeHit(HitData.HitType.EnemyHit, HitData.DamageType.Lightning, 100f); },
                delegate(HitData h) { return h.m_damage.m_lightning; }, results);
            ProbeDefenseOne(item, AffixStat.PoisonResistPct, 50f, "сопр. яду", true,
                delegate { return MakeHit(HitData.HitType.EnemyHit, HitData.DamageType.Poison, 100f); },
                delegate(HitData h) { return h.m_damage.m_poison; }, results);
            // Knockback reads m_pushForce, which MakeHit sets equal to the damage amount, so the
            // blunt 100 hit also carries a push force of 100.
            ProbeDefenseOne(item, AffixStat.KnockbackResistPct, 50f, "сопр. отбрасыванию", true,
                delegate { return MakeHit(HitData.HitType.EnemyHit, HitData.DamageType.Blunt, 100f); },
                delegate(HitData h) { return h.m_pushForce; }, results);
            // Falls and impacts use the generic Damage type, so MakeHit puts the amount into
            // m_damage, and the whole total is compared.
            ProbeDefenseOne(item, AffixStat.FallDamageReductionPct, 50f, "урон от падения", true,
                delegate { return MakeHit(HitData.HitType.Fall, HitData.DamageType.Damage, 100f); },
                delegate(HitData h) { return h.GetTotalDamage(); }, results);
            ProbeDefenseOne(item, AffixStat.ExplosionResistPct, 50f, "урон от взрыва", true,
                delegate { return MakeHit(HitData.HitType.Impact, HitData.DamageType.Damage, 100f); },
                delegate(HitData h) { return h.GetTotalDamage(); }, results);
        }

        private static void ProbeDefenseOne(ItemDrop.ItemData item, AffixStat stat, float value, string label,
                                            bool lower, Func<HitData> make, Func<HitData, float> read, List<string> results)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            // lower selects which direction counts as working, with a tolerance of 0.01. All
            // callers in ProbeDefense pass true.
            SetLevelOnly(item, ProbeLevel);
            HitData noItem = make();
            AffixRuntime.ProcessDefensive(player, noItem);
            float before = read(noItem);

            SeidrData data = SeidrData.Load(item, true);
            data.Level = ProbeLevel;
            data.Slots[0] = new Affix(Affixes.Probe(stat).Id, 1, value);
            data.Save(item);

            HitData afterHit = make();
            AffixRuntime.ProcessDefensive(player, afterHit);
            float after = read(afterHit);

            SetLevelOnly(item, ProbeLevel);

            bool works = lower ? after < before - 0.01f : after > before + 0.01f;
            results.Add(string.Format("{0}: {1:0.##} -> {2:0.##}", label, before, after) + " (" +
                        (works ? "работает" : "НЕ РАБОТАЕТ") + ")");
        }

        // Прямой вызов проверок приседа и оглушения при отключённом аниматоре.
        private static void ProbeAnimatorSafety(List<string> results)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            // Reads Character's private m_animator through a Harmony field reference. If it is
            // null, the check is logged as skipped.
            AccessTools.FieldRef<Character, Animator> animFor = AccessTools.FieldRefAccess<Character, Animator>("m_animator");
            Animator animator = animFor(player);
            if (animator == null)
            {
                results.Add("NRE приседа: аниматор не найден (пропуск)");
                return;
            }

            // The original enabled state and controller are saved first. The finally blocks put
            // both back even if a call throws.
            bool wasEnabled = animator.enabled;
            RuntimeAnimatorController wasController = animator.runtimeAnimatorController;

            bool crouch;
            try
            {
                // The animator is disabled and its controller removed right before the crouch
                // check, so the check runs without a working animator.
                animator.enabled = false;
                animator.runtimeAnimatorController = null;
                crouch = AffixRuntime.IsCrouching(player);
            }
            finally
            {
                animator.runtimeAnimatorController = wasController;
                animator.enabled = wasEnabled;
            }

            // The "no exception" line is added only if the call returned. An exception still
            // propagates out after the animator is restored, and it ends LogLiveStatAudit and the
            // audits that would follow it.
            results.Add("NRE приседа (аниматор выключен): без исключения, " +
                        string.Format("присед={0}", crouch));

            bool staggered;
            try
            {
                animator.enabled = false;
                animator.runtimeAnimatorController = null;
                staggered = AffixRuntime.IsStaggering(player);
            }
            finally
            {
                animator.runtimeAnimatorController = wasController;
                animator.enabled = wasEnabled;
            }

            results.Add("NRE оглушения (аниматор выключен): без исключения, " +
                        string.Format("оглушён={0}", staggered));
        }

        private static HitData MakeHit(HitData.HitType type, HitData.DamageType element, float amount)
        {
            // Puts the amount into exactly one damage field, chosen by element, and leaves all
            // other fields at zero. Damage and any unlisted type go to m_damage. Example: Fire
            // with 100 gives m_fire 100, m_pushForce 100 and every other damage field 0.
            HitData hit = new HitData();
            hit.m_hitType = type;
            hit.m_damage = default(HitData.DamageTypes);
            switch (element)
            {
                case HitData.DamageType.Blunt:
                    hit.m_damage.m_blunt = amount;
                    break;
                case HitData.DamageType.Slash:
                    hit.m_damage.m_slash = amount;
                    break;
                case HitData.DamageType.Pierce:
                    hit.m_damage.m_pierce = amount;
                    break;
                case HitData.DamageType.Chop:
                    hit.m_damage.m_chop = amount;
                    break;
                case HitData.DamageType.Pickaxe:
                    hit.m_damage.m_pickaxe = amount;
                    break;
                case HitData.DamageType.Fire:
                    hit.m_damage.m_fire = amount;
                    break;
                case HitData.DamageType.Frost:
                    hit.m_damage.m_frost = amount;
                    break;
                case HitData.DamageType.Lightning:
                    hit.m_damage.m_lightning = amount;
                    break;
                case HitData.DamageType.Poison:
                    hit.m_damage.m_poison = amount;
                    break;
                case HitData.DamageType.Spirit:
                    hit.m_damage.m_spirit = amount;
                    break;
                case HitData.DamageType.NonPlayer:
                    hit.m_damage.m_nonPlayer = amount;
                    break;
                default:
                    hit.m_damage.m_damage = amount;
                    break;
            }
            // The push force is always set to the same amount, so the knockback probe has a
            // non-zero value to reduce.
            hit.m_pushForce = amount;
            return hit;
        }

        private static void ProbeUtility(ItemDrop.ItemData item, List<string> results)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            // Dodge, block and run stamina pass when the modifier drops (lower = true). Eitr
            // regen, comfort and parry pass when the value rises. The StaminaRegenPct probe reads
            // the run stamina modifier.
            Probe(item, AffixStat.DodgeStaminaPct, 50f, "выносливость уклонения",
                delegate { return player.GetEquipmentDodgeStaminaModifier(); }, results, true);
            Probe(item, AffixStat.BlockStaminaPct, 50f, "выносливость блока",
                delegate { return player.GetEquipmentBlockStaminaModifier(); }, results, true);
            Probe(item, AffixStat.StaminaRegenPct, 50f, "выносливость бега",
                delegate { return player.GetEquipmentRunStaminaModifier(); }, results, true);
            Probe(item, AffixStat.EitrRegenPct, 50f, "реген эйтра",
                delegate { return player.GetEquipmentEitrRegenModifier(); }, results);
            Probe(item, AffixStat.RestedBonusPct, 100f, "уют",
                delegate { return player.GetComfortLevel(); }, results);
            Probe(item, AffixStat.ParryBonusPct, 50f, "парирование (блок)",
                delegate { return item.GetBlockPower(0f); }, results);

            // These probes drive the patches and runtime helpers directly, because their values
            // live in player fields or patch arguments and not in item stats.
            ProbeJump(item, results);
            ProbeSwim(item, results);
            ProbeFoodDuration(item, results);
            ProbeStealth(item, results);
            ProbeStagger(item, results);
        }

        // Поля, которые пишут пре/пост-патчи: прогоняем патч так же, как игра.
        private static void ProbeJump(ItemDrop.ItemData item, List<string> results)
        {
            // Reads m_jumpForce, writes a JumpHeightPct affix of 50, and calls the patch's Prefix
            // with the player and the original value. The boosted force is read right after, and
            // Postfix is then called with the same arguments. The probe passes on a rise of more
            // than 0.001.
            Player player = Player.m_localPlayer;
            MethodInfo pre = AccessTools.Method(typeof(AffixJumpPatch), "Prefix");
            MethodInfo post = AccessTools.Method(typeof(AffixJumpPatch), "Postfix");
            if (pre == null || post == null)
                return;

            SetLevelOnly(item, ProbeLevel);
            float original = player.m_jumpForce;

            SeidrData data = SeidrData.Load(item, true);
            data.Level = ProbeLevel;
            data.Slots[0] = new Affix(Affixes.Probe(AffixStat.JumpHeightPct).Id, 1, 50f);
            data.Save(item);

            pre.Invoke(null, new object[] { player, original });
            float boosted = player.m_jumpForce;
            post.Invoke(null, new object[] { player, original });
            SetLevelOnly(item, ProbeLevel);

            results.Add(string.Format("прыжок: {0:0.##} -> {1:0.##} ", original, boosted) +
                        "(" + (boosted > original + 0.001f ? "работает" : "НЕ РАБОТАЕТ") + ")");
        }

        private static void ProbeSwim(ItemDrop.ItemData item, List<string> results)
        {
            // Same Prefix, read and Postfix sequence as the jump probe, with m_swimSpeed and a
            // SwimSpeedPct affix of 50.
            Player player = Player.m_localPlayer;
            MethodInfo pre = AccessTools.Method(typeof(AffixSwimPatch), "Prefix");
            MethodInfo post = AccessTools.Method(typeof(AffixSwimPatch), "Postfix");
            if (pre == null || post == null)
                return;

            SetLevelOnly(item, ProbeLevel);
            float original = player.m_swimSpeed;

            SeidrData data = SeidrData.Load(item, true);
            data.Level = ProbeLevel;
            data.Slots[0] = new Affix(Affixes.Probe(AffixStat.SwimSpeedPct).Id, 1, 50f);
            data.Save(item);

            pre.Invoke(null, new object[] { player, original });
            float boosted = player.m_swimSpeed;
            post.Invoke(null, new object[] { player, original });
            SetLevelOnly(item, ProbeLevel);

            results.Add(string.Format("плавание: {0:0.##} -> {1:0.##} ", original, boosted) +
                        "(" + (boosted > original + 0.001f ? "работает" : "НЕ РАБОТАЕТ") + ")");
        }

        private static void ProbeFoodDuration(ItemDrop.ItemData item, List<string> results)
        {
            // Calls the patch Prefix with a base of 100, without and with a FoodDurationPct affix
            // of 50. It passes when the value left in the second argument slot is more than 0.01
            // lower.
            MethodInfo prefix = AccessTools.Method(typeof(AffixFoodDurationPatch), "Prefix");
            if (prefix == null)
                return;

            SetLevelOnly(item, ProbeLevel);
            object[] noItem = new object[] { Player.m_localPlayer, 100f };
            prefix.Invoke(null, noItem);

            SeidrData data = SeidrData.Load(item, true);
            data.Level = ProbeLevel;
            data.Slots[0] = new Affix(Affixes.Probe(AffixStat.FoodDurationPct).Id, 1, 50f);
            data.Save(item);

            object[] boosted = new object[] { Player.m_localPlayer, 100f };
            prefix.Invoke(null, boosted);
            SetLevelOnly(item, ProbeLevel);

            results.Add(string.Format("сытость: {0:0.##} -> {1:0.##} ", noItem[1], boosted[1]) +
                        "(" + ((float)boosted[1] < (float)noItem[1] - 0.01f ? "работает" : "НЕ РАБОТАЕТ") + ")");
        }

        private static void ProbeStealth(ItemDrop.ItemData item, List<string> results)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            SetLevelOnly(item, ProbeLevel);
            // ApplyStealth is called with a factor of 1, without and with a StealthPct affix of
            // 50. A lower result counts as working.
            float noItem = AffixRuntime.ApplyStealth(player, 1f);

            SeidrData data = SeidrData.Load(item, true);
            data.Level = ProbeLevel;
            data.Slots[0] = new Affix(Affixes.Probe(AffixStat.StealthPct).Id, 1, 50f);
            data.Save(item);

            float boosted = AffixRuntime.ApplyStealth(player, 1f);

            SetLevelOnly(item, ProbeLevel);
            results.Add(string.Format("скрытность: {0:0.##} -> {1:0.##} ", noItem, boosted) +
                        "(" + (boosted < noItem - 0.01f ? "работает" : "НЕ РАБОТАЕТ") + ")");
        }

        // Атакующие бонусы по условию: один и тот же аффикс проходит с подставленной целью.
        private static void ProbeOffense(ItemDrop.ItemData item, List<string> results)
        {
            // Each probe gives AffixRuntime.StatBonus a hit and flags that meet exactly one
            // condition: the boss flag, an AnimalsVeg or Undead target, or one of the three
            // trailing flags for backstab, low HP and sneak. For bow, magic, pickaxe and chop,
            // hit.m_skill is set instead.
            if (Player.m_localPlayer == null)
                return;

            ProbeBonus(item, AffixStat.BossDamagePct, "урон по боссам",
                delegate(Bonuses b) { return AffixRuntime.StatBonus(b, new HitData(), true, Character.Faction.Players, false, false, false); },
                results);
            ProbeBonus(item, AffixStat.AnimalDamagePct, "урон по животным",
                delegate(Bonuses b) { return AffixRuntime.StatBonus(b, new HitData(), false, Character.Faction.AnimalsVeg, false, false, false); },
                results);
            ProbeBonus(item, AffixStat.UndeadDamagePct, "урон по нежити",
                delegate(Bonuses b) { return AffixRuntime.StatBonus(b, new HitData(), false, Character.Faction.Undead, false, false, false); },
                results);
            ProbeBonus(item, AffixStat.BackstabPct, "урон в спину",
                delegate(Bonuses b) { return AffixRuntime.StatBonus(b, new HitData(), false, Character.Faction.Players, true, false, false); },
                results);
            ProbeBonus(item, AffixStat.LowHealthDamagePct, "урон при низком HP",
                delegate(Bonuses b) { return AffixRuntime.StatBonus(b, new HitData(), false, Character.Faction.Players, false, true, false); },
                results);
            ProbeBonus(item, AffixStat.SneakDamagePct, "урон из приседа",
                delegate(Bonuses b) { return AffixRuntime.StatBonus(b, new HitData(), false, Character.Faction.Players, false, false, true); },
                results);
            ProbeBonus(item, AffixStat.BowDamagePct, "урон из лука",
                delegate(Bonuses b) { HitData h = new HitData(); h.m_skill = Skills.SkillType.Bows;
                    return AffixRuntime.StatBonus(b, h, false, Character.Faction.Players, false, false, false); },
                results);
            ProbeBonus(item, AffixStat.SpellDamagePct, "урон магии",
                delegate(Bonuses b) { HitData h = new HitData(); h.m_skill = Skills.SkillType.ElementalMagic;
                    return AffixRuntime.StatBonus(b, h, false, Character.Faction.Players, false, false, false); },
                results);
            ProbeBonus(item, AffixStat.PickaxeDamagePct, "урон киркой",
                delegate(Bonuses b) { HitData h = new HitData(); h.m_skill = Skills.SkillType.Pickaxes;
                    return AffixRuntime.StatBonus(b, h, false, Character.Faction.Players, false, false, false); },
                results);
            ProbeBonus(item, AffixStat.ChopDamagePct, "урон топором по дереву",
                delegate(Bonuses b) { HitData h = new HitData(); h.m_skill = Skills.SkillType.WoodCutting;
                    return AffixRuntime.StatBonus(b, h, false, Character.Faction.Players, false, false, false); },
                results);
            // Armor penetration uses a plain hit with no condition set, so any rise comes from the
            // affix alone.
            ProbeBonus(item, AffixStat.ArmorPenPct, "пробитие брони",
                delegate(Bonuses b) { return AffixRuntime.StatBonus(b, new HitData(), false, Character.Faction.Players, false, false, false); },
                results);
        }

        private static void ProbeBonus(ItemDrop.ItemData item, AffixStat stat, string label, Func<Bonuses, float> read, List<string> results)
        {
            Player player = Player.m_localPlayer;

            // Both reads sum the bonuses of the equipped items, so the item must be equipped. The
            // callers equip their probe items first. read gets a freshly summed Bonuses each time.
            SetLevelOnly(item, ProbeLevel);
            float before = read(StatCalc.SumEquipped(player));

            SeidrData data = SeidrData.Load(item, true);
            data.Level = ProbeLevel;
            data.Slots[0] = new Affix(Affixes.Probe(stat).Id, 1, 50f);
            data.Save(item);

            float after = read(StatCalc.SumEquipped(player));
            SetLevelOnly(item, ProbeLevel);

            // A rise of more than 0.001 counts as working; the values are shown with three
            // decimals.
            results.Add(string.Format("{0}: {1:0.###} -> {2:0.###} ", label, before, after) +
                        "(" + (after > before + 0.001f ? "работает" : "НЕ РАБОТАЕТ") + ")");
        }

        private static void RefreshFood(Player player)
        {
            // Calls the private UpdateFood(float, bool) with 0 and true. When the method was not
            // found, nothing is refreshed and the food probes compare stale values.
            if (UpdateFoodMethod == null)
                return;
            UpdateFoodMethod.Invoke(player, new object[] { 0f, true });
        }

        private static void Probe(ItemDrop.ItemData item, AffixStat stat, float value, string label, Func<float> read, List<string> results, bool lower = false)
        {
            // The general before/after probe with one affix of the given value in slot 0. Example:
            // if the total axe damage is 20 before and 30 after a DamagePct affix of 50, the rise
            // of 10 is above 0.001 and counts as working.
            SetLevelOnly(item, ProbeLevel);
            float original = read();

            SeidrData data = SeidrData.Load(item, true);
            data.Level = ProbeLevel;
            data.Slots[0] = new Affix(Affixes.Probe(stat).Id, 1, value);
            data.Save(item);

            float afterSet = read();
            SetLevelOnly(item, ProbeLevel);
            bool works = lower ? afterSet < original - 0.001f : afterSet > original + 0.001f;
            results.Add(string.Format("{0}: {1:0.##} -> {2:0.##} ", label, original, afterSet) +
                        "(" + (works ? "работает" : "НЕ РАБОТАЕТ") + ")");
        }

        /// <summary>
        /// Resolved once when the class is initialized, using the exact (float, bool) signature. It
        /// is null if no such overload exists.
        /// </summary>
        private static readonly MethodInfo UpdateFoodMethod = AccessTools.Method(typeof(Player), "UpdateFood", new Type[] { typeof(float), typeof(bool) });

        // Каждый класс-патч должен найти свою цель и повесить на неё накладку.
        private static void LogPatchAudit()
        {
            // Scans every type in this assembly for a class-level HarmonyPatch attribute.
            // Attributes without a declaring type or method name are skipped and not counted. Each
            // target is resolved with AccessTools, and a target that is missing or carries no
            // patch from this plugin is reported.
            List<string> issues = new List<string>();
            int checkedCount = 0;

            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
            {
                HarmonyPatch attr = (HarmonyPatch)System.Attribute.GetCustomAttribute(type, typeof(HarmonyPatch));
                if (attr == null)
                    continue;

                Type declaring = attr.info.declaringType;
                string name = attr.info.methodName;
                Type[] args = attr.info.argumentTypes;
                if (declaring == null || string.IsNullOrEmpty(name))
                    continue;
                checkedCount++;

                MethodBase target = null;
                try
                {
                    // AccessTools.Method with null argument types matches by name. A lookup that
                    // throws is logged as a warning and then reported as "not found", because
                    // target stays null.
                    target = AccessTools.Method(declaring, name, args);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Dev] patch " + type.Name + ": " + e.Message);
                }

                if (target == null)
                {
                    issues.Add(type.Name + ": " + declaring.Name + "." + name + " не найден");
                    continue;
                }
                if (!HasOurPatch(target))
                    issues.Add(type.Name + ": " + declaring.Name + "." + name + " без накладки");
            }

            Plugin.Log.LogInfo(string.Format("[Dev] patch audit: накладок {0}, проблем {1}", checkedCount, issues.Count));
            for (int i = 0; i < issues.Count; i++)
                Plugin.Log.LogWarning("[Dev] patch audit: " + issues[i]);
        }

        private static bool HasOurPatch(MethodBase target)
        {
            // GetPatchInfo returns null for a method that has no patches at all. Otherwise any
            // prefix, postfix, transpiler or finalizer whose owner equals Plugin.Guid counts.
            Patches patches = Harmony.GetPatchInfo(target);
            if (patches == null)
                return false;
            return Owned(patches.Prefixes) || Owned(patches.Postfixes) ||
                   Owned(patches.Transpilers) || Owned(patches.Finalizers);
        }

        private static bool Owned(IEnumerable<Patch> patches)
        {
            if (patches == null)
                return false;
            foreach (Patch p in patches)
            {
                // The owner is compared ordinally and case-sensitively with Plugin.Guid, so the
                // audit counts only patches applied under exactly that id.
                if (string.Equals(p.owner, Plugin.Guid, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        // Аффикс на дух живёт в m_spirit.
        private static void LogSpiritAudit()
        {
            // A level-10 axe with all slots cleared gets a single Spirit affix of value 20. Both
            // the summed bonus and the m_spirit value of the computed damage are logged for
            // comparison; no pass or fail is decided here.
            ItemDrop.ItemData weapon = MakeEnchanted("AxeStone", 10);
            if (weapon == null)
                return;

            AffixDef spirit = Affixes.Probe(AffixStat.Spirit);
            SeidrData data = SeidrData.Load(weapon, true);
            for (int i = 0; i < data.Slots.Length; i++)
                data.Slots[i] = null;
            data.Slots[0] = new Affix(spirit.Id, 1, 20f);
            data.Save(weapon);

            HitData.DamageTypes damage = weapon.GetDamage();
            Plugin.Log.LogInfo(string.Format("[Dev] spirit: бонус={0}, ", data.GetBonuses().Spirit) +
                               string.Format("m_spirit в уроне={0}", damage.m_spirit));
        }

        // Количество и ингредиенты рецептов обычных и благословлённых свитков.
        private static void LogRecipeAmounts(ObjectDB db)
        {
            // For each scroll tier, looks up the recipes that produce the normal and the blessed
            // prefab. It stops with a warning when ObjectDB or its recipe list is missing.
            if (db == null || db.m_recipes == null)
            {
                Plugin.Log.LogWarning("[Dev] recipes: ObjectDB нет");
                return;
            }

            for (int i = 0; i < Scrolls.All.Length; i++)
            {
                ScrollTier tier = Scrolls.All[i];
                string normal = Scrolls.PrefabName(new ScrollInfo(tier, false));
                string blessed = Scrolls.PrefabName(new ScrollInfo(tier, true));
                Plugin.Log.LogInfo("[Dev] craft " + Scrolls.Letter(tier) + ": normal=" + AmountOf(db, normal) +
                                   ", blessed=" + AmountOf(db, blessed));
            }
        }

        private static string AmountOf(ObjectDB db, string prefabName)
        {
            // Returns on the first recipe whose output object name equals the prefab name. The
            // format is "x" plus the amount, followed by each resource as name, "x" and count.
            // Example: a recipe making 2 from 3 of one resource prints "x2 [namex3]".
            foreach (Recipe r in db.m_recipes)
            {
                if (r == null || r.m_item == null || r.m_item.gameObject.name != prefabName)
                    continue;

                List<string> reqs = new List<string>();
                if (r.m_resources != null)
                {
                    foreach (Piece.Requirement req in r.m_resources)
                    {
                        if (req != null && req.m_resItem != null)
                            reqs.Add(req.m_resItem.gameObject.name + "x" + req.m_amount);
                    }
                }
                return "x" + r.m_amount + " [" + string.Join(", ", reqs) + "]";
            }
            return "нет рецепта";
        }

        // Образцы предметов из сторонних модов: тир, категория, пул и пригодность к зачарованию.
        private static void LogModSamples()
        {
            // For each listed sample name, logs whether the prefab is registered. For the ones
            // present, a clone with its prefab set is classified by tier, category, pool and
            // eligibility.
            ObjectDB db = ObjectDB.instance;
            if (db == null)
                return;

            string[] samples = new string[]
            {
                "HelmetHunter_TW", "ArmorRogueCarapaceChest_TW", "HelmetFenrirBM_TW",
                "AxeSilver_TW", "AxeFlametal_TW", "ShieldChitin_TW", "BombSpirit_TW",
                "knighthelm", "ss_wraithchest", "ss_storrchest",
                "OrcSword_CAH", "ForestShield_CAH"
            };
            for (int i = 0; i < samples.Length; i++)
            {
                GameObject prefab = db.GetItemPrefab(samples[i]);
                if (prefab == null)
                {
                    Plugin.Log.LogInfo("[Mods] sample " + samples[i] + ": нет в ObjectDB");
                    continue;
                }
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null)
                    continue;

                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;

                ScrollTier tier;
                bool tiered = ItemTiers.TryGet(item, out tier);
                Plugin.Log.LogInfo("[Mods] sample " + samples[i] +
                    ": тир=" + (tiered ? Scrolls.Letter(tier) : "?") +
                    ", категория=" + ItemCatalog.CategoryOf(item) +
                    ", пул=" + Affixes.PoolName(Affixes.PoolFor(item)) +
                    ", зачаровывается=" + (SeidrData.IsEligible(item) ? "да" : "нет"));
            }
        }

        private static void TestPickup(Player player, ItemDrop item, string label)
        {
            if (item == null)
            {
                Plugin.Log.LogInfo("[Dev] pickup " + label + ": уже поднят или уничтожен");
                return;
            }

            // Gathers diagnostics before the pickup: whether the network view is valid,
            // CanAddItem, ContainsItem, CanPickup and the distance. Then it calls Pickup on the
            // object and logs the inventory count before and after.
            ZNetView view = item.GetComponent<ZNetView>();
            int before = player.GetInventory().GetAllItems().Count;

            Inventory inv = player.GetInventory();
            bool canAdd = inv.CanAddItem(item.m_itemData, -1);
            bool contains = inv.ContainsItem(item.m_itemData);
            bool canPickup = item.CanPickup(false);
            float dist = Vector3.Distance(player.transform.position, item.transform.position);

            bool picked = player.Pickup(item.gameObject, true, false);
            int after = player.GetInventory().GetAllItems().Count;
            Plugin.Log.LogInfo("[Dev] pickup " + label + ": " +
                "valid=" + (view != null && view.IsValid()) + ", " +
                "auto=" + item.m_autoPickup + ", layer=" + item.gameObject.layer + ", " +
                string.Format("dist={0:F1}, canAdd={1}, contains={2}, canPickup={3}, ", dist, canAdd, contains, canPickup) +
                "picked=" + picked + ", items " + before + "->" + after);
        }

        // Есть ли у стихийных статус-эффектов fx-префабы.
        private static void LogStatusEffectVfx()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null)
            {
                Plugin.Log.LogWarning("[Dev] SE: ObjectDB.instance == null");
                return;
            }

            // names and hashes are parallel arrays; index i in both must refer to the same
            // element.
            string[] names = new string[] { "Burning", "Frost", "Lightning", "Poison", "Spirit" };
            int[] hashes = new int[]
            {
                SEMan.s_statusEffectBurning, SEMan.s_statusEffectFrost,
                SEMan.s_statusEffectLightning, SEMan.s_statusEffectPoison,
                SEMan.s_statusEffectSpirit
            };

            for (int i = 0; i < names.Length; i++)
            {
                string element = names[i];
                StatusEffect se = db.GetStatusEffect(hashes[i]);
                if (se == null)
                {
                    Plugin.Log.LogWarning("[Dev] SE " + element + ": не найден");
                    continue;
                }

                EffectList effects = se.m_startEffects;
                // fx is the number of start-effect prefabs, or 0 when the list or its array is
                // missing. Each non-null entry is then logged with its attach, follow, scale and
                // child-transform settings.
                int fx = effects != null && effects.m_effectPrefabs != null ? effects.m_effectPrefabs.Length : 0;
                Plugin.Log.LogInfo(string.Format("[Dev] SE {0}: token={1}, ttl={2}, fx={3}",
                    element, se.m_name, se.m_ttl, fx));

                if (effects != null && effects.m_effectPrefabs != null)
                {
                    for (int e = 0; e < effects.m_effectPrefabs.Length; e++)
                    {
                        EffectList.EffectData data = effects.m_effectPrefabs[e];
                        if (data == null)
                            continue;
                        Plugin.Log.LogInfo(string.Format("[Dev]   fx[{0}] prefab={1} ",
                            e, data.m_prefab != null ? data.m_prefab.name : "null") +
                            string.Format("enabled={0} attach={1} follow={2} ",
                                data.m_enabled, data.m_attach, data.m_follow) +
                            string.Format("scale={0} child={1}", data.m_scale, data.m_childTransform));
                    }
                }
            }
        }

        // Стихийный предмет выкладывается перед игроком, чтобы VFX было видно без движения камеры.
        private static void DropElemental(Player player, string prefabName, string affixId,
                                          int tier, float value, float rightOffset)
        {
            // A level-12 item with all slots cleared gets one affix with the given id, tier and
            // value.
            ItemDrop.ItemData item = MakeEnchanted(prefabName, 12);
            if (item == null)
                return;

            SeidrData data = SeidrData.Load(item, true);
            for (int i = 0; i < data.Slots.Length; i++)
                data.Slots[i] = null;
            data.Slots[0] = new Affix(affixId, tier, value);
            data.Save(item);

            // The position is 0.8 m forward, 1 m up and rightOffset times 1.1 to the side.
            // Example: -1.4 places the item 1.54 m to the left.
            Vector3 pos = player.transform.position + player.transform.right * (rightOffset * 1.1f)
                          + player.transform.forward * 0.8f + Vector3.up * 1.0f;
            ItemDrop drop = ItemDrop.DropItem(item, 1, pos, Quaternion.identity);
            // Auto-pickup is turned off, so the item stays on the ground where its VFX can be
            // seen.
            if (drop != null)
                drop.m_autoPickup = false;

            Camera cam = Camera.main;
            // The logged screen point is the zero vector when there is no main camera.
            Vector3 screen = cam != null ? cam.WorldToScreenPoint(pos) : Vector3.zero;
            Plugin.Log.LogInfo(string.Format("[Dev] elemental {0}: {1}, ", affixId, (drop != null)) +
                               string.Format("pos={0}, screen={1}, fwd={2}, ", pos, screen, player.transform.forward) +
                               Affixes.Serialize(data.Slots));
        }

        // Свободный слот уже открыт уровнем предмета, и перековка обязана его заполнить.
        private static void LogEmptySlotFill(Player player)
        {
            // A level-20 axe keeps the affixes rolled into slots 0 to 2, and every slot from index
            // 3 on is cleared.
            ItemDrop.ItemData item = MakeEnchanted("AxeStone", 20);
            if (item == null)
                return;

            SeidrData data = SeidrData.Load(item, true);
            for (int i = 3; i < data.Slots.Length; i++)
                data.Slots[i] = null;
            data.Save(item);

            player.GetInventory().AddItem(item);
            ItemFactory.GiveDust(player, 500);

            // filled is counted from the saved data, so at most three slots are set here, while
            // unlocked reports how many slots the level opens.
            int filled = 0;
            for (int i = 0; i < data.Slots.Length; i++)
            {
                if (data.Slots[i] != null)
                    filled++;
            }
            int unlocked = data.UnlockedAffixSlots;
            string msg;
            // Rerolls slot 3 with the flag false. The check passes only when the call succeeds and
            // slot 3 holds an affix afterwards.
            bool ok = EnchantService.TryReroll(player, item, 3, false, out msg);

            SeidrData after = SeidrData.Load(item, false);
            int filledAfter = 0;
            for (int i = 0; i < after.Slots.Length; i++)
            {
                if (after.Slots[i] != null)
                    filledAfter++;
            }

            Plugin.Log.LogInfo(string.Format("[Dev] empty-slot: открыто {0}, было {1}, ", unlocked, filled) +
                               string.Format("после перековки {0}, ok={1} ({2})", filledAfter, ok, msg));
            if (!ok || after.Slots[3] == null)
                Plugin.Log.LogWarning("[Dev] empty-slot: пустой слот не заполнился.");

            // The item is cleared to level 0 with no affixes, but it stays in the inventory, as
            // does the 500 dust.
            for (int i = 0; i < after.Slots.Length; i++)
                after.Slots[i] = null;
            after.Level = 0;
            after.Save(item);
        }

        private static ItemDrop.ItemData MakeEnchanted(string prefabName, int level)
        {
            // Logs a warning and returns null when ObjectDB or the prefab is missing, and every
            // caller checks for null.
            ObjectDB db = ObjectDB.instance;
            GameObject prefab = db?.GetItemPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("[Dev] test: не найден префаб " + prefabName);
                return null;
            }

            // The clone gets quality 3, durability equal to the shared maximum durability, and a
            // stack of 1.
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_quality = 3;
            item.m_durability = item.m_shared.m_maxDurability;
            item.m_stack = 1;

            // Sets the level and a fail streak of 0, then calls AddAffixIfNeeded until it returns
            // false, so the item gets as many affixes as that method adds for this level. The data
            // is saved once, after the loop.
            SeidrData data = SeidrData.Load(item, true);
            data.Level = level;
            data.FailStreak = 0;
            while (data.AddAffixIfNeeded(item)) { }
            data.Save(item);

            Plugin.Log.LogInfo(string.Format("[Dev] test: {0} +{1} affixes={2}",
                prefabName, level, Affixes.Serialize(data.Slots)));
            return item;
        }
    }
}
