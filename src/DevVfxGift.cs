/*
 * Gives the player a one-time batch of weapons of one tier, each enchanted with a visible-effect
 * affix, for checking effects in game. Run is a coroutine that waits for the local player and the
 * game databases, pauses, then calls GiveAll and shows a centred message with the count. GiveAll
 * takes weapon prefab names from ObjectDB, preferring those IsModWeapon accepts and otherwise
 * every weapon of the tier. It widens the inventory, adds each weapon through GiveWeapon, and then
 * grants dust scaled by how many were added.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace SeidrEnchanting
{
    /// <summary>
    /// Разовый подарок «проверка VFX»: выдаёт оружие нужного тира с аффиксами, у которых есть видимый эффект.
    /// </summary>
    internal static class DevVfxGift
    {
        /// <summary>
        /// Pairs a display name, used only in the result log, with the affix id that GiveWeapon
        /// places in slot 0.
        /// </summary>
        private readonly struct Look
        {
            public readonly string Name;
            public readonly string Affix;
            public Look(string name, string affix) { Name = name; Affix = affix; }
        }

        /// <summary>
        /// Weapons take these entries in turn by their position in the sorted name list and wrap
        /// round: with seven weapons, the sixth gets Dyrnwyn again and the seventh Frostfire.
        /// </summary>
        private static readonly Look[] Looks =
        {
            new Look("Dyrnwyn",   "hellfire_burn"),
            new Look("Frostfire", "frostbite_strike"),
            new Look("Storming",  "thors_voice"),
            new Look("Primal",    "rooting_strike"),
            new Look("Bleeding",  "bloodlust"),
        };

        /// <summary>Ждёт загрузки локального игрока и мира, затем выдаёт подарок и сообщает о нём.</summary>
        public static IEnumerator Run(Player player, ScrollTier tier)
        {
            // Polls for at most 120 real seconds, which time scale does not affect. When the
            // deadline passes the loop simply ends and the gift still goes ahead; GiveAll then
            // returns 0 if the inventory is still missing.
            float deadline = Time.realtimeSinceStartup + 120f;
            while (Time.realtimeSinceStartup < deadline)
            {
                // A destroyed player compares equal to null through Unity's overloaded equality,
                // so the coroutine ends without giving anything.
                if (player == null) { yield break; }
                if (player == Player.m_localPlayer
                    && player.GetInventory() != null
                    && ObjectDB.instance != null
                    && ZNetScene.instance != null) { break; }
                yield return new WaitForSecondsRealtime(0.25f);
            }

            yield return new WaitForSecondsRealtime(3f);

            int gave = GiveAll(player, tier);
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    Settings.Russian.Value
                        ? $"Проверка эффектов: выдано {gave} оружий тира {Scrolls.Letter(tier)}"
                        : $"VFX check: {gave} tier {Scrolls.Letter(tier)} weapons granted");
            }
        }

        /// <summary>Выдаёт все оружия нужного тира из модов. Если модового оружия тира нет — ванильное.</summary>
        public static int GiveAll(Player player, ScrollTier tier)
        {
            if (player == null || player.GetInventory() == null) { return 0; }

            List<string> prefabs = ModWeapons(tier);
            if (prefabs.Count == 0)
            {
                prefabs = AllWeapons(tier); // защита: модов нет — ванильное
                Plugin.Log.LogInfo($"[VfxGift] модового оружия тира {Scrolls.Letter(tier)} нет, беру ванильное");
            }
            if (prefabs.Count == 0)
            {
                Plugin.Log.LogWarning($"[VfxGift] нет оружия тира {Scrolls.Letter(tier)}");
                return 0;
            }

            // Four slots beyond the weapon count are requested as headroom; EnsureInventorySpace
            // only ever grows the grid.
            EnsureInventorySpace(player, prefabs.Count + 4);

            int lookIndex = 0;
            int gave = 0;
            StringBuilder log = new StringBuilder();
            for (int i = 0; i < prefabs.Count; i++)
            {
                // lookIndex advances even when GiveWeapon fails, so a skipped weapon still uses up
                // its look and later weapons keep their position-based assignment.
                Look l = Looks[lookIndex % Looks.Length];
                lookIndex++;
                if (GiveWeapon(player, prefabs[i], l))
                {
                    gave++;
                    if (log.Length > 0) { log.Append(", "); }
                    log.Append(prefabs[i]).Append('=').Append(l.Name);
                }
            }

            // Dust is 500 plus 25 for each weapon actually added; for example, 6 added gives 650.
            ItemFactory.GiveDust(player, 500 + gave * 25);
            Plugin.Log.LogInfo($"[VfxGift] тир {Scrolls.Letter(tier)}: выдано {gave} из {prefabs.Count}");
            Plugin.Log.LogInfo("[VfxGift] " + log);
            return gave;
        }

        /// <summary>Модовое оружие нужного тира.</summary>
        private static List<string> ModWeapons(ScrollTier tier)
        {
            List<string> names = new List<string>();
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null) { return names; }
            for (int i = 0; i < db.m_items.Count; i++)
            {
                GameObject prefab = db.m_items[i];
                if (prefab == null || !IsModWeapon(prefab.name)) { continue; }
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null) { continue; }
                if (DonorWeaponKinds.KindOf(drop.m_itemData) == DonorKind.None) { continue; }
                ItemDrop.ItemData tierProbe = drop.m_itemData;
                GameObject savedDrop = tierProbe.m_dropPrefab;
                ScrollTier probeTier;
                bool isTier;
                // ItemTiers.TryGet receives the prefab's own shared ItemData, with m_dropPrefab
                // pointing at this prefab only for the call. The finally block restores the
                // previous value even if TryGet throws, so the ObjectDB entry is left as it was.
                try { tierProbe.m_dropPrefab = prefab; isTier = ItemTiers.TryGet(tierProbe, out probeTier) && probeTier == tier; }
                finally { tierProbe.m_dropPrefab = savedDrop; }
                if (!isTier) { continue; }
                names.Add(prefab.name);
            }
            // Case-insensitive ordinal sorting gives a fixed order, and that order decides which
            // Look each weapon receives.
            names.Sort(System.StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// <summary>Расширяет инвентарь, если мест под выдачу не хватает.</summary>
        private static void EnsureInventorySpace(Player player, int needed)
        {
            Inventory inv = player.GetInventory();
            if (inv == null) { return; }
            // Rows are counted at eight items each plus one spare, kept between 4 and 9. For
            // needed 10, ceil(1.25)+1 = 3, which is raised to 4. For needed 30 the formula gives
            // 5, but the next line forces 9.
            int want = Mathf.Clamp(Mathf.CeilToInt(needed / 8f) + 1, 4, 9);
            if (needed > 24) { want = 9; }
            if (inv.GetHeight() >= want) { return; }
            player.SetInventorySize(want);
            Plugin.Log.LogInfo($"[VfxGift] инвентарь расширен до {want} рядов " +
                $"({inv.GetWidth()}x{inv.GetHeight()})");
        }

        private static List<string> AllWeapons(ScrollTier tier)
        {
            List<string> names = new List<string>();
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null) { return names; }
            for (int i = 0; i < db.m_items.Count; i++)
            {
                GameObject prefab = db.m_items[i];
                if (prefab == null) { continue; }
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null) { continue; }
                if (DonorWeaponKinds.KindOf(drop.m_itemData) == DonorKind.None) { continue; }
                ItemDrop.ItemData tierProbe = drop.m_itemData;
                GameObject savedDrop = tierProbe.m_dropPrefab;
                ScrollTier probeTier;
                bool isTier;
                try { tierProbe.m_dropPrefab = prefab; isTier = ItemTiers.TryGet(tierProbe, out probeTier) && probeTier == tier; }
                finally { tierProbe.m_dropPrefab = savedDrop; }
                if (!isTier) { continue; }
                // Only AllWeapons skips a name it already holds; the check is exact and
                // case-sensitive.
                if (names.Contains(prefab.name)) { continue; }
                names.Add(prefab.name);
            }
            names.Sort(System.StringComparer.OrdinalIgnoreCase);
            return names;
        }

        /// <summary>
        /// Treats a name as a mod weapon if it has a case-insensitive _TW or _CAH suffix or an ss_
        /// prefix; null or empty names never qualify.
        /// </summary>
        private static bool IsModWeapon(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) { return false; }
            if (prefab.EndsWith("_TW", System.StringComparison.OrdinalIgnoreCase)) { return true; }
            if (prefab.EndsWith("_CAH", System.StringComparison.OrdinalIgnoreCase)) { return true; }
            return prefab.StartsWith("ss_", System.StringComparison.OrdinalIgnoreCase);
        }

        private static bool GiveWeapon(Player player, string prefabName, Look look)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null) { return false; }
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null) { return false; }

            // The clone, not the prefab's shared ItemData, is set up with quality 3, full
            // durability and a stack of one.
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_quality = 3;
            item.m_durability = item.m_shared.m_maxDurability;
            item.m_stack = 1;

            SeidrData data = SeidrData.Load(item, true);
            data.Level = 20;
            data.FailStreak = 0;
            data.Imported = false;
            // Whatever Load returned, every slot and lock starts empty, so slot 0 gets the look's
            // affix and the rest are left for AddAffixIfNeeded.
            for (int i = 0; i < data.Slots.Length; i++) { data.Slots[i] = null; data.Locks[i] = false; }

            AffixDef def = Affixes.Def(look.Affix);
            if (def != null)
            {
                // The affix uses the tier matching level 20, at the top of that tier's roll range;
                // an unknown affix id leaves slot 0 empty.
                int tier = Affixes.TierForLevel(20);
                Affixes.RollRange(def, tier, out float min, out float max);
                data.Slots[0] = new Affix(def.Id, tier, max);
            }
            // Saving before the loop hands AddAffixIfNeeded an item that already carries the
            // cleared slots and the slot-0 affix. The loop repeats until it reports false, and the
            // second Save stores whatever it added.
            data.Save(item);
            while (data.AddAffixIfNeeded(item)) { }
            data.Save(item);

            // A weapon the inventory could not take is not counted as given.
            return player.GetInventory().AddItem(item);
        }
    }
}
