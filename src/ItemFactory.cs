/*
 * Creates the mod's item prefabs, runic dust plus a plain and a blessed scroll for each tier, by
 * cloning a base item from ObjectDB. It registers them in ObjectDB's item list and lookup
 * dictionaries and in ZNetScene. EnsureCreated builds or rebuilds the prefabs into the shared
 * AllPrefabs and ScrollPrefabs collections, keyed by language, and RegisterAll and RegisterNetwork
 * call it before writing those collections into the game's tables. Legacy prefab names are mapped
 * onto the current prefabs in both tables through one alias list. The other methods resolve
 * prefabs for items and create, give, count and remove scrolls and dust by their custom-data
 * markers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting
{
    /// <summary>
    /// Предметы мода: рунная пыль и свитки всех тиров. Префабы клонируются с базового
    /// предмета и регистрируются в ObjectDB и в ZNetScene — без этого предмет нельзя
    /// заспавнить и GetItemPrefab не вернёт его.
    /// </summary>
    public static class ItemFactory
    {
        /// <summary>
        /// Keys in an item's m_customData. IsDust accepts DustMarker or the older LegacyRuneMarker.
        /// </summary>
        public const string DustMarker = "seidr.dust";
        public const string DustPrefabName = "SeidrRunicDust";
        public const string LegacyRuneMarker = "seidr.rune";

        /// <summary>
        /// _created, _language, _dustPrefab and the two collections change together: EnsureCreated
        /// fills them and Reset clears them.
        /// </summary>
        private static GameObject _dustPrefab;
        private static bool _created;
        private static string _language;

        public static GameObject DustPrefab
        {
            get { return _dustPrefab; }
        }

        /// <summary>
        /// Идемпотентно создаёт префабы. Пересоздаёт их, если язык интерфейса сменился —
        /// имена и описания предметов зависят от языка.
        /// </summary>
        public static void EnsureCreated()
        {
            // Language detection runs first so the check below compares against the current
            // setting.
            Settings.TryDetectLanguage();

            string lang = Settings.Russian.Value ? "ru" : "en";
            // Nothing is rebuilt only when prefabs exist, were made in the same language and none
            // has been destroyed. Switching from ru to en, for example, rebuilds everything.
            if (_created && _language == lang && PrefabsAlive())
            {
                return;
            }

            // Reset destroys the old clones and empties AllPrefabs and ScrollPrefabs so the new
            // clones take their places.
            if (_created)
            {
                Reset();
            }

            // Without ObjectDB, EnsureCreated returns with _created false, after a Reset if
            // prefabs existed, so callers that check _created do nothing.
            ObjectDB db = ObjectDB.instance;
            if (db == null)
            {
                return;
            }

            // Flint is tried first, then Coins, then Wood, and the clones take that item's
            // components.
            GameObject basePrefab = db.GetItemPrefab("Flint")
                ?? db.GetItemPrefab("Coins")
                ?? db.GetItemPrefab("Wood");

            if (basePrefab == null)
            {
                // If none is found by GetItemPrefab, m_items is scanned by exact GameObject name
                // in the same order.
                basePrefab = FindInList(db, "Flint") ?? FindInList(db, "Coins") ?? FindInList(db, "Wood");
            }

            if (basePrefab == null)
            {
                return;
            }

            // These are set before the prefabs are created, so the counter below reports the full
            // set.
            _language = lang;
            _created = true;

            CreateDust(basePrefab);
            // Two prefabs per tier, so the logged count is 1 + 2 × the number of tiers.
            foreach (ScrollTier tier in Scrolls.All)
            {
                CreateScroll(basePrefab, new ScrollInfo(tier, false));
                CreateScroll(basePrefab, new ScrollInfo(tier, true));
            }

            Plugin.Log.LogInfo(string.Format("Создано предметов мода: {0}.", AllPrefabs.Count));
        }

        /// <summary>
        /// Регистрирует созданные префабы в ObjectDB (вызывается из ObjectDB.CopyOtherDB),
        /// добавляет алиасы старых имён, рецепты и сетевые префабы.
        /// </summary>
        public static void RegisterAll(ObjectDB db)
        {
            if (db == null)
            {
                return;
            }

            // RegisterAll builds the prefabs itself, and returns if they could not be created.
            EnsureCreated();
            if (!_created)
            {
                return;
            }

            // The private dictionaries are read by reflection. If a field is missing or has
            // another type, the value is null and that map is skipped while the list is still
            // updated.
            Dictionary<int, GameObject> byHash = AccessTools.Field(typeof(ObjectDB), "m_itemByHash")?.GetValue(db) as Dictionary<int, GameObject>;
            Dictionary<ItemDrop.ItemData.SharedData, GameObject> byShared = AccessTools.Field(typeof(ObjectDB), "m_itemByData")?.GetValue(db) as Dictionary<ItemDrop.ItemData.SharedData, GameObject>;

            // Убираем пустые записи из ObjectDB.m_items.
            for (int i = db.m_items.Count - 1; i >= 0; i--)
            {
                if (db.m_items[i] == null)
                {
                    db.m_items.RemoveAt(i);
                }
            }

            foreach (GameObject prefab in AllPrefabs)
            {
                if (prefab == null)
                {
                    continue;
                }

                // The Contains check keeps repeated calls from adding a prefab twice.
                if (!db.m_items.Contains(prefab))
                {
                    db.m_items.Add(prefab);
                }

                if (byHash != null)
                {
                    // The entry is keyed by the stable hash of the prefab name and overwrites any
                    // earlier entry for that hash.
                    byHash[prefab.name.GetStableHashCode()] = prefab;
                }

                if (byShared != null)
                {
                    ItemDrop drop = prefab.GetComponent<ItemDrop>();
                    if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                    {
                        // The shared-data map lets the item's SharedData instance lead back to its
                        // prefab.
                        byShared[drop.m_itemData.m_shared] = prefab;
                    }
                }
            }

            if (byHash != null)
            {
                RegisterLegacyAliases(byHash);
            }

            // Tiers and recipes are rebuilt after the mod prefabs are in the database.
            ItemTiers.RebuildShared(db);
            ScrollRecipes.Register(db);

            // When ZNetScene does not exist yet, RegisterNetwork does this step later.
            if (ZNetScene.instance != null)
            {
                RegisterNetworkPrefabs(ZNetScene.instance);
            }
        }

        /// <summary>
        /// Старые имена префабов ведут на текущие предметы, чтобы сохранённые миры
        /// и инвентари находили их.
        /// </summary>
        private static void RegisterLegacyAliases(Dictionary<int, GameObject> byHash)
        {
            ForEachLegacyAlias((name, prefab) => Alias(byHash, prefab, name));
        }

        /// <summary>
        /// One list of legacy names feeds both the ObjectDB and the ZNetScene alias maps through
        /// the callback. Each tier yields 4 names plus 4 for each of two scopes, 12 in all, and
        /// every one, the _Blessed names included, points at that tier's plain prefab.
        /// </summary>
        private static void ForEachLegacyAlias(Action<string, GameObject> apply)
        {
            // Старые имена свитков по токену и букве тира, с областью и без.
            foreach (ScrollTier tier in Scrolls.All)
            {
                GameObject current = GetScroll(new ScrollInfo(tier, false));
                if (current == null)
                {
                    continue;
                }

                string token = Scrolls.Token(tier);
                string letter = Scrolls.Letter(tier);
                Apply(apply, current, "SeidrScroll_" + token);
                Apply(apply, current, "SeidrScroll_" + letter);
                Apply(apply, current, "SeidrScroll_" + token + "_Blessed");
                Apply(apply, current, "SeidrScroll_" + letter + "_Blessed");

                foreach (string scope in new[] { "Armor", "Weapon" })
                {
                    Apply(apply, current, "SeidrScroll_" + scope + "_" + token);
                    Apply(apply, current, "SeidrScroll_" + scope + "_" + letter);
                    Apply(apply, current, "SeidrScroll_" + scope + "_" + token + "_Blessed");
                    Apply(apply, current, "SeidrScroll_" + scope + "_" + letter + "_Blessed");
                }
            }

            // Старые имена свитка F ведут на низший тир.
            GameObject fPrefab = GetScroll(new ScrollInfo(ScrollTier.E, false));
            if (fPrefab != null)
            {
                Apply(apply, fPrefab, "SeidrScroll_F");
                Apply(apply, fPrefab, "SeidrScroll_F_Blessed");
                Apply(apply, fPrefab, "SeidrScroll_Armor_F");
                Apply(apply, fPrefab, "SeidrScroll_Armor_F_Blessed");
                Apply(apply, fPrefab, "SeidrScroll_Weapon_F");
                Apply(apply, fPrefab, "SeidrScroll_Weapon_F_Blessed");
            }

            // Устаревшие руны ведут на рунную пыль.
            if (_dustPrefab != null)
            {
                // Each of the eight old rune ids maps to the dust prefab.
                foreach (string id in LegacyRuneIds)
                {
                    Apply(apply, _dustPrefab, "SeidrRune_" + id);
                }
            }
        }

        /// <summary>
        /// Entries with no prefab or an empty name are skipped.
        /// </summary>
        private static void Apply(Action<string, GameObject> apply, GameObject prefab, string name)
        {
            if (prefab == null || string.IsNullOrEmpty(name))
            {
                return;
            }

            apply(name, prefab);
        }

        /// <summary>
        /// An existing entry under the same hash is replaced.
        /// </summary>
        private static void Alias(Dictionary<int, GameObject> map, GameObject prefab, string name)
        {
            map[name.GetStableHashCode()] = prefab;
        }

        public static void RegisterNetwork(ZNetScene scene)
        {
            if (scene == null)
            {
                return;
            }

            // RegisterAll returns early when ObjectDB.instance is null, and then _created can
            // still be false below.
            RegisterAll(ObjectDB.instance);

            if (!_created)
            {
                Plugin.Log.LogWarning("Префабы мода не созданы к моменту ZNetScene.Awake — предметы не попадут в сеть.");
                return;
            }

            // Network registration also runs inside RegisterAll when ZNetScene.instance exists,
            // and the Contains check below keeps a second pass from adding duplicates.
            RegisterNetworkPrefabs(scene);
        }

        private static void RegisterNetworkPrefabs(ZNetScene scene)
        {
            if (scene == null || scene.m_prefabs == null)
            {
                return;
            }

            // Same reflection pattern as RegisterAll: if m_namedPrefabs cannot be read, prefabs
            // are still added to m_prefabs but get no name or alias entries.
            Dictionary<int, GameObject> named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs")?.GetValue(scene) as Dictionary<int, GameObject>;
            int added = 0;

            foreach (GameObject prefab in AllPrefabs)
            {
                if (prefab == null)
                {
                    continue;
                }

                // added counts only prefabs new to the list, so the message appears only when
                // something was added.
                if (!scene.m_prefabs.Contains(prefab))
                {
                    scene.m_prefabs.Add(prefab);
                    added++;
                }

                if (named != null)
                {
                    named[prefab.name.GetStableHashCode()] = prefab;
                }
            }

            if (named != null)
            {
                ForEachLegacyAlias((name, prefab) => Alias(named, prefab, name));
            }

            if (added > 0)
            {
                Plugin.Log.LogInfo(string.Format("Зарегистрировано в ZNetScene: {0}.", added));
            }
        }

        private static void CreateDust(GameObject basePrefab)
        {
            GameObject prefab = Clone(basePrefab, DustPrefabName);

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;

            shared.m_name = Settings.Russian.Value ? "Рунная пыль" : "Runic Dust";
            shared.m_description = Settings.Russian.Value
                ? "Мелкая золотая пыль. Нужна для перековки аффиксов и создания благословлённых свитков."
                : "Fine golden dust used to reroll affixes and craft blessed scrolls.";
            shared.m_icons = new[] { Art.Dust() };
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 999;
            shared.m_weight = 0.01f;
            shared.m_value = 3;
            shared.m_teleportable = true;

            // The marker lets IsDust recognise the dust, and the drop prefab pointing at itself
            // lets ResolvePrefab return it at once.
            drop.m_itemData.m_stack = 1;
            drop.m_itemData.m_quality = 1;
            drop.m_itemData.m_customData = new Dictionary<string, string>
            {
                { DustMarker, "1" }
            };
            drop.m_itemData.m_dropPrefab = prefab;

            LootBeam.Attach(prefab, new Color(1f, 0.84f, 0.42f), 0.3f, 0.55f, Art.DustPile());

            _dustPrefab = prefab;
            AllPrefabs.Add(prefab);
        }

        private static void CreateScroll(GameObject basePrefab, ScrollInfo info)
        {
            string name = Scrolls.PrefabName(info);
            GameObject prefab = Clone(basePrefab, name);

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;

            shared.m_name = Scrolls.DisplayName(info);
            shared.m_description = Scrolls.Description(info);
            // A prepared icon from ScrollIcons is used when available, otherwise one from Art.
            shared.m_icons = new[] { ScrollIcons.Get(info.Tier, info.Blessed) ?? Art.Scroll(info.Tier, info.Blessed) };
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_maxStackSize = 100;
            shared.m_weight = info.Blessed ? 0.15f : 0.1f;
            // The value grows with the tier number. With (int)Tier of 2, a plain scroll is 20 + 60
            // = 80 and a blessed one is 60 + 90 = 150.
            shared.m_value = info.Blessed ? (60 + ((int)info.Tier * 45)) : (20 + ((int)info.Tier * 30));
            shared.m_teleportable = true;

            drop.m_itemData.m_stack = 1;
            drop.m_itemData.m_quality = 1;
            // The marker holds the ScrollInfo text and the version key holds the current version
            // string.
            drop.m_itemData.m_customData = new Dictionary<string, string>
            {
                { Scrolls.MarkerKey, info.ToString() },
                { Scrolls.VersionKey, Scrolls.CurrentVersion }
            };
            drop.m_itemData.m_dropPrefab = prefab;

            Color beam = Art.GoldSoft;
            // The beam takes the tier's HTML color, and blessed scrolls mix it halfway toward pale
            // gold. If parsing fails, Art.GoldSoft is kept.
            if (ColorUtility.TryParseHtmlString(Scrolls.Color(info.Tier), out Color color))
            {
                beam = info.Blessed
                    ? Color.Lerp(color, new Color(1f, 0.93f, 0.64f), 0.5f)
                    : color;
            }

            LootBeam.Attach(prefab, beam, 0.2f, 0.55f, null);

            // The key is the prefab name, the same string GetScroll builds with
            // Scrolls.PrefabName.
            ScrollPrefabs[name] = prefab;
            AllPrefabs.Add(prefab);
        }

        private static GameObject Clone(GameObject basePrefab, string name)
        {
            // Unity clones an inactive object as inactive without running Awake on its components,
            // so the base is switched off for the copy and then restored.
            bool wasActive = basePrefab.activeSelf;
            if (wasActive)
            {
                basePrefab.SetActive(false);
            }

            GameObject prefab = UnityEngine.Object.Instantiate(basePrefab);

            if (wasActive)
            {
                basePrefab.SetActive(true);
            }

            prefab.name = name;
            // The clone stays inactive as a prefab template.
            prefab.SetActive(false);

            // The "item" layer is applied only if it exists.
            int layer = LayerMask.NameToLayer("item");
            if (layer >= 0)
            {
                prefab.layer = layer;
            }

            // DontDestroyOnLoad keeps the template alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(prefab);
            return prefab;
        }

        /// <summary>
        /// Unity objects that were destroyed compare equal to null, so a lost clone makes this
        /// false and EnsureCreated rebuilds.
        /// </summary>
        private static bool PrefabsAlive()
        {
            if (_dustPrefab == null || AllPrefabs.Count == 0)
            {
                return false;
            }

            for (int i = 0; i < AllPrefabs.Count; i++)
            {
                if (AllPrefabs[i] == null)
                {
                    return false;
                }
            }

            return true;
        }

        private static void Reset()
        {
            // The old clones leave the item and network lists and are destroyed, so only the new
            // ones stand under their names.
            foreach (GameObject prefab in AllPrefabs)
            {
                ObjectDB.instance?.m_items.Remove(prefab);
                ZNetScene.instance?.m_prefabs.Remove(prefab);
                UnityEngine.Object.Destroy(prefab);
            }
            // ObjectDB's hash dictionaries keep their old entries here. The next RegisterAll
            // overwrites them by name hash.
            _created = false;
            _language = null;
            _dustPrefab = null;
            AllPrefabs.Clear();
            ScrollPrefabs.Clear();
        }

        /// <summary>
        /// Returns the first entry whose name matches exactly, or null.
        /// </summary>
        private static GameObject FindInList(ObjectDB db, string name)
        {
            if (db.m_items == null)
            {
                return null;
            }

            for (int i = 0; i < db.m_items.Count; i++)
            {
                GameObject item = db.m_items[i];
                if (item != null && item.name == name)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null before EnsureCreated has run or when the tier and blessed pair has no
        /// prefab.
        /// </summary>
        public static GameObject GetScroll(ScrollInfo info)
        {
            ScrollPrefabs.TryGetValue(Scrolls.PrefabName(info), out GameObject prefab);
            return prefab;
        }

        /// <summary>
        /// Находит префаб предмета: сначала его dropPrefab, затем свиток по данным,
        /// затем рунную пыль, затем ObjectDB по общим данным и по имени.
        /// </summary>
        public static GameObject ResolvePrefab(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return null;
            }

            if (item.m_dropPrefab != null)
            {
                return item.m_dropPrefab;
            }

            if (Scrolls.TryRead(item, out ScrollInfo info))
            {
                GameObject scroll = GetScroll(info);
                if (scroll != null)
                {
                    return scroll;
                }
            }

            if (IsDust(item) && _dustPrefab != null)
            {
                return _dustPrefab;
            }

            ObjectDB db = ObjectDB.instance;
            if (db != null)
            {
                if (item.m_shared != null)
                {
                    GameObject bySharedRef = db.GetItemPrefab(item.m_shared);
                    if (bySharedRef != null)
                    {
                        return bySharedRef;
                    }
                }

                // As a last resort the shared m_name is used as a prefab name.
                if (item.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name))
                {
                    GameObject byName = db.GetItemPrefab(item.m_shared.m_name);
                    if (byName != null)
                    {
                        return byName;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Items that already have a drop prefab are left as they are. If nothing resolves,
        /// m_dropPrefab stays null.
        /// </summary>
        public static void EnsureDropPrefab(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab != null)
            {
                return;
            }

            GameObject prefab = ResolvePrefab(item);
            if (prefab != null)
            {
                item.m_dropPrefab = prefab;
            }
        }

        /// <summary>
        /// Each call returns a new clone of the template's item data, with stack 1 as set in
        /// CreateScroll, or null if the prefab is missing.
        /// </summary>
        public static ItemDrop.ItemData MakeScroll(ScrollInfo info)
        {
            GameObject prefab = GetScroll(info);
            return prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : null;
        }

        public static ItemDrop.ItemData MakeDust()
        {
            return _dustPrefab != null ? _dustPrefab.GetComponent<ItemDrop>().m_itemData.Clone() : null;
        }

        public static bool GiveScroll(Player player, ScrollInfo info, int amount = 1)
        {
            GameObject prefab = GetScroll(info);
            return prefab != null && Give(player, prefab, amount);
        }

        public static bool GiveDust(Player player, int amount)
        {
            return _dustPrefab != null && Give(player, _dustPrefab, amount);
        }

        /// <summary>
        /// If the inventory refuses the items, they are dropped one unit above the player, so this
        /// returns true in both cases. Callers return false only when the prefab is missing.
        /// </summary>
        private static bool Give(Player player, GameObject prefab, int amount)
        {
            if (player.GetInventory().AddItem(prefab, amount))
            {
                return true;
            }

            ItemDrop.ItemData drop = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            drop.m_stack = amount;
            ItemDrop.DropItem(drop, amount, player.transform.position + Vector3.up, Quaternion.identity);
            return true;
        }

        /// <summary>
        /// Sums stacks of every scroll with the same tier and blessed flag.
        /// </summary>
        public static int CountScrolls(Inventory inventory, ScrollInfo info)
        {
            int total = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (Scrolls.TryRead(item, out ScrollInfo scroll) && scroll.Tier == info.Tier && scroll.Blessed == info.Blessed)
                {
                    total += item.m_stack;
                }
            }
            return total;
        }

        public static bool TakeScroll(Inventory inventory, ScrollInfo info, int amount = 1)
        {
            int taken = 0;
            // The items are copied to a list first because RemoveItem changes the inventory during
            // the loop.
            List<ItemDrop.ItemData> all = inventory.GetAllItems().ToList();
            foreach (ItemDrop.ItemData item in all)
            {
                if (taken >= amount)
                {
                    break;
                }

                if (Scrolls.TryRead(item, out ScrollInfo scroll) && scroll.Tier == info.Tier && scroll.Blessed == info.Blessed)
                {
                    // Stacks are taken in order. Asking for 5 from stacks of 3 and 4 takes 3, then
                    // 2, and returns true. If fewer exist, all of them are removed and the method
                    // returns false.
                    int take = Math.Min(item.m_stack, amount - taken);
                    inventory.RemoveItem(item, take);
                    taken += take;
                }
            }
            return taken >= amount;
        }

        /// <summary>
        /// Legacy rune items count as dust too.
        /// </summary>
        public static bool IsDust(ItemDrop.ItemData item)
        {
            return item != null && item.m_customData != null
                && (item.m_customData.ContainsKey(DustMarker) || item.m_customData.ContainsKey(LegacyRuneMarker));
        }

        /// <summary>
        /// Used only to build the legacy rune aliases.
        /// </summary>
        private static readonly string[] LegacyRuneIds =
        {
            "fehu", "uruz", "gebo", "raidho", "algiz", "thurisaz", "kenaz", "ansuz"
        };

        public static int CountDust(Inventory inventory)
        {
            int total = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (IsDust(item))
                {
                    total += item.m_stack;
                }
            }
            return total;
        }

        /// <summary>
        /// Same pattern as TakeScroll, but it returns how many were removed, which can be fewer
        /// than amount.
        /// </summary>
        public static int RemoveDust(Inventory inventory, int amount)
        {
            int removed = 0;
            List<ItemDrop.ItemData> all = inventory.GetAllItems().ToList();
            foreach (ItemDrop.ItemData item in all)
            {
                if (removed >= amount)
                {
                    break;
                }

                if (IsDust(item))
                {
                    int take = Math.Min(item.m_stack, amount - removed);
                    inventory.RemoveItem(item, take);
                    removed += take;
                }
            }
            return removed;
        }

        /// <summary>
        /// ScrollPrefabs maps prefab names to scroll templates. AllPrefabs holds the dust and every
        /// scroll in the order they were created.
        /// </summary>
        private static readonly Dictionary<string, GameObject> ScrollPrefabs = new Dictionary<string, GameObject>();
        private static readonly List<GameObject> AllPrefabs = new List<GameObject>();
    }
}
