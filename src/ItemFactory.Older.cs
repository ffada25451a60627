/*
 * Builds the mod's items (one dust item plus a normal and a blessed scroll for each tier) by
 * cloning an existing item prefab, then adds them to the game's item database and network prefab
 * list. EnsureCreated builds the set once per language and rebuilds it when the language setting
 * changes or a clone has been destroyed. RegisterAll and RegisterNetwork call it first, then add
 * the clones and extra legacy names to the hash lookups reached by reflection. Those legacy names
 * resolve to the current prefabs. The remaining methods hand out item data, give items to a
 * player, and count or remove dust and scrolls by their custom-data markers rather than by prefab
 * name.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace SeidrEnchanting;

public static class ItemFactory
{
    /// <summary>
    /// Key placed in dust item custom data; IsDust recognises dust by this key, or by the legacy
    /// key below, whatever the item's prefab name.
    /// </summary>
    public const string DustMarker = "seidr.dust";
    public const string DustPrefabName = "SeidrRunicDust";

    public const string LegacyRuneMarker = "seidr.rune";

    /// <summary>
    /// Each id becomes an alias "SeidrRune_&lt;id&gt;" that resolves to the dust prefab.
    /// </summary>
    private static readonly string[] LegacyRuneIds =
    {
        "fehu", "uruz", "gebo", "raidho", "algiz", "thurisaz", "kenaz", "ansuz"
    };

    /// <summary>
    /// Keyed by Scrolls.PrefabName(info), the same key GetScroll computes.
    /// </summary>
    private static readonly Dictionary<string, GameObject> ScrollPrefabs = new();
    /// <summary>
    /// Every clone in creation order, dust first; registration loops, PrefabsAlive and Reset all
    /// walk this list.
    /// </summary>
    private static readonly List<GameObject> AllPrefabs = new();

    private static GameObject _dustPrefab;
    private static bool _created;
    /// <summary>
    /// Language the display names were built in, compared with the setting on every EnsureCreated
    /// call.
    /// </summary>
    private static string _language;

    public static GameObject DustPrefab => _dustPrefab;

    public static void EnsureCreated()
    {
        string language = Settings.Russian.Value ? "ru" : "en";
        // Returning early needs all three conditions. For example, if the setting flips to
        // Russian, "ru" differs from the stored "en", and everything is rebuilt with new names.
        if (_created && _language == language && PrefabsAlive())
        {
            return;
        }
        if (_created)
        {
            // Prefabs from the previous build are taken out of the lists and destroyed here.
            Reset();
        }

        ObjectDB db = ObjectDB.instance;
        if (db == null)
        {
            return;
        }

        // The first of Flint, Coins or Wood that is found becomes the template for every mod item.
        GameObject basePrefab = db.GetItemPrefab("Flint") ?? db.GetItemPrefab("Coins") ?? db.GetItemPrefab("Wood");
        if (basePrefab == null)
        {
            // Scans m_items by exact name in case the name lookup above returned null for all
            // three.
            basePrefab = FindInList(db, "Flint") ?? FindInList(db, "Coins") ?? FindInList(db, "Wood");
        }
        if (basePrefab == null)
        {
            // With no template nothing is built and _created stays false, so RegisterAll returns
            // early and a later call tries again.
            return;
        }

        _language = language;
        _created = true;

        CreateDust(basePrefab);
        // Two prefabs per tier, normal first, so each tier adds two entries to AllPrefabs after
        // the dust.
        foreach (ScrollTier tier in Scrolls.All)
        {
            CreateScroll(basePrefab, new ScrollInfo(tier, false));
            CreateScroll(basePrefab, new ScrollInfo(tier, true));
        }

        Plugin.Log.LogInfo("Создано предметов мода: " + AllPrefabs.Count + ".");
    }

    public static void RegisterAll(ObjectDB db)
    {
        if (db == null)
        {
            return;
        }
        EnsureCreated();
        if (!_created)
        {
            return;
        }

        // m_itemByHash is read by reflection; if the field is missing or not this dictionary type,
        // only the m_items list is updated.
        FieldInfo itemMapField = AccessTools.Field(typeof(ObjectDB), "m_itemByHash");
        var itemMap = itemMapField?.GetValue(db) as Dictionary<int, GameObject>;

        // Walks backwards so RemoveAt does not shift unvisited entries; destroyed objects compare
        // equal to null here.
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
            // The Contains check and the overwriting hash assignment keep repeated calls from
            // adding duplicates.
            if (!db.m_items.Contains(prefab))
            {
                db.m_items.Add(prefab);
            }
            if (itemMap != null)
            {
                itemMap[prefab.name.GetStableHashCode()] = prefab;
            }
        }

        if (itemMap != null)
        {
            RegisterLegacyAliases(itemMap);
        }

        // Recipes are built after the items are listed, because blessed recipes ask
        // db.GetItemPrefab for the dust prefab by name.
        ItemTiers.RebuildShared(db);
        ScrollRecipes.Register(db);

        if (ZNetScene.instance != null)
        {
            RegisterNetworkPrefabs(ZNetScene.instance);
        }
    }

    private static void RegisterLegacyAliases(Dictionary<int, GameObject> map)
    {
        ForEachLegacyAlias((name, prefab) => Alias(map, prefab, name));
    }

    /// <summary>
    /// Supplies each legacy name with its target prefab. Both the item hash map and the network
    /// named map use this, so the two lookups agree. Each tier yields 12 names, all pointing at
    /// that tier's normal scroll, including the ones ending in "_Blessed". Six "F" names and eight
    /// rune names follow.
    /// </summary>
    private static void ForEachLegacyAlias(Action<string, GameObject> apply)
    {
        foreach (ScrollTier tier in Scrolls.All)
        {
            GameObject prefab = GetScroll(new ScrollInfo(tier, false));
            if (prefab == null)
            {
                continue;
            }
            string token = Scrolls.Token(tier);
            string letter = Scrolls.Letter(tier).ToString();
            Apply(apply, prefab, "SeidrScroll_" + token);
            Apply(apply, prefab, "SeidrScroll_" + letter);
            Apply(apply, prefab, "SeidrScroll_" + token + "_Blessed");
            Apply(apply, prefab, "SeidrScroll_" + letter + "_Blessed");
            foreach (string slot in new[] { "Armor", "Weapon" })
            {
                Apply(apply, prefab, "SeidrScroll_" + slot + "_" + token);
                Apply(apply, prefab, "SeidrScroll_" + slot + "_" + letter);
                Apply(apply, prefab, "SeidrScroll_" + slot + "_" + token + "_Blessed");
                Apply(apply, prefab, "SeidrScroll_" + slot + "_" + letter + "_Blessed");
            }
        }

        // Every "F" name resolves to the normal tier E scroll.
        GameObject legacyE = GetScroll(new ScrollInfo(ScrollTier.E, false));
        if (legacyE != null)
        {
            Apply(apply, legacyE, "SeidrScroll_F");
            Apply(apply, legacyE, "SeidrScroll_F_Blessed");
            Apply(apply, legacyE, "SeidrScroll_Armor_F");
            Apply(apply, legacyE, "SeidrScroll_Armor_F_Blessed");
            Apply(apply, legacyE, "SeidrScroll_Weapon_F");
            Apply(apply, legacyE, "SeidrScroll_Weapon_F_Blessed");
        }

        if (_dustPrefab != null)
        {
            foreach (string rune in LegacyRuneIds)
            {
                Apply(apply, _dustPrefab, "SeidrRune_" + rune);
            }
        }
    }

    private static void Apply(Action<string, GameObject> apply, GameObject prefab, string name)
    {
        if (prefab == null || string.IsNullOrEmpty(name))
        {
            return;
        }
        apply(name, prefab);
    }

    private static void Alias(Dictionary<int, GameObject> map, GameObject prefab, string name)
    {
        // Keyed by the name's stable hash, the same scheme used for the real prefab names.
        map[name.GetStableHashCode()] = prefab;
    }

    /// <summary>
    /// RegisterAll already registers network prefabs when ZNetScene.instance exists. The second
    /// pass here adds nothing new to m_prefabs thanks to its Contains check, but it does cover a
    /// scene passed in before the instance is set.
    /// </summary>
    public static void RegisterNetwork(ZNetScene scene)
    {
        if (scene == null)
        {
            return;
        }
        RegisterAll(ObjectDB.instance);
        if (!_created)
        {
            Plugin.Log.LogWarning("Префабы мода не созданы к моменту ZNetScene.Awake — предметы не попадут в сеть.");
            return;
        }
        RegisterNetworkPrefabs(scene);
    }

    private static void RegisterNetworkPrefabs(ZNetScene scene)
    {
        if (scene == null || scene.m_prefabs == null)
        {
            return;
        }

        FieldInfo namedField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        // Reflection on a private field as above; when it is absent, only m_prefabs gets the
        // clones and no aliases are added.
        var named = namedField?.GetValue(scene) as Dictionary<int, GameObject>;

        // Counts only additions to m_prefabs, not hash entries, so the log below stays silent on
        // repeat calls.
        int added = 0;
        foreach (GameObject prefab in AllPrefabs)
        {
            if (prefab == null)
            {
                continue;
            }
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
            Plugin.Log.LogInfo("Зарегистрировано в ZNetScene: " + added + ".");
        }
    }

    private static void CreateDust(GameObject basePrefab)
    {
        GameObject clone = Clone(basePrefab, DustPrefabName);
        ItemDrop drop = clone.GetComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        // Name and description are chosen at build time; a language change reaches them only
        // through the rebuild in EnsureCreated.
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
        drop.m_itemData.m_stack = 1;
        drop.m_itemData.m_quality = 1;
        // This marker is what CountDust, RemoveDust and IsDust look for.
        drop.m_itemData.m_customData = new Dictionary<string, string> { [DustMarker] = "1" };
        // Points the item data at its own clone rather than at the template.
        drop.m_itemData.m_dropPrefab = clone;

        _dustPrefab = clone;
        AllPrefabs.Add(clone);
    }

    private static void CreateScroll(GameObject basePrefab, ScrollInfo info)
    {
        string prefabName = Scrolls.PrefabName(info);
        GameObject clone = Clone(basePrefab, prefabName);
        ItemDrop drop = clone.GetComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = Scrolls.DisplayName(info);
        shared.m_description = Scrolls.Description(info);
        // A null from ScrollIcons.Get falls back to Art.Scroll for the same tier and blessing.
        shared.m_icons = new[] { ScrollIcons.Get(info.Tier, info.Blessed) ?? Art.Scroll(info.Tier, info.Blessed) };
        shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        shared.m_maxStackSize = 100;
        shared.m_weight = info.Blessed ? 0.15f : 0.1f;
        // Value grows with the tier's integer value. For example, at 2 a normal scroll is worth 20
        // + 60 = 80 and a blessed one 60 + 90 = 150.
        shared.m_value = info.Blessed ? 60 + (int)info.Tier * 45 : 20 + (int)info.Tier * 30;
        shared.m_teleportable = true;
        drop.m_itemData.m_stack = 1;
        drop.m_itemData.m_quality = 1;
        // The scroll entry carries info's string form, and the second entry has a fixed value.
        drop.m_itemData.m_customData = new Dictionary<string, string>
        {
            { "seidr.scroll", info.ToString() },
            { "seidr.scroll.v", "3" }
        };
        drop.m_itemData.m_dropPrefab = clone;

        ScrollPrefabs[prefabName] = clone;
        AllPrefabs.Add(clone);
    }

    private static GameObject Clone(GameObject basePrefab, string name)
    {
        // The template is deactivated around Instantiate so the copy starts inactive; the
        // template's own active state is restored right after.
        bool wasActive = basePrefab.activeSelf;
        if (wasActive)
        {
            basePrefab.SetActive(false);
        }

        GameObject clone = UnityEngine.Object.Instantiate(basePrefab);

        if (wasActive)
        {
            basePrefab.SetActive(true);
        }

        clone.name = name;
        clone.SetActive(false);
        // The layer is set only when an "item" layer exists; NameToLayer gives -1 otherwise.
        int layer = LayerMask.NameToLayer("item");
        if (layer >= 0)
        {
            clone.layer = layer;
        }
        // Keeps the clones across scene loads, so they outlive the ObjectDB they were registered
        // in.
        UnityEngine.Object.DontDestroyOnLoad(clone);
        return clone;
    }

    /// <summary>
    /// False as soon as any clone compares equal to null, which for Unity objects includes
    /// destroyed ones.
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
        // The old clones leave the item and network lists and are destroyed, so only the new ones
        // stand under their names.
        foreach (GameObject prefab in AllPrefabs)
        {
            // The null-conditional calls skip removal when either singleton is absent, but the
            // clone is destroyed regardless.
            ObjectDB.instance?.m_items.Remove(prefab);
            ZNetScene.instance?.m_prefabs.Remove(prefab);
            UnityEngine.Object.Destroy(prefab);
        }
        _created = false;
        _language = null;
        _dustPrefab = null;
        AllPrefabs.Clear();
        ScrollPrefabs.Clear();
    }

    private static GameObject FindInList(ObjectDB db, string name)
    {
        if (db.m_items == null)
        {
            return null;
        }
        for (int i = 0; i < db.m_items.Count; i++)
        {
            GameObject prefab = db.m_items[i];
            if (prefab != null && prefab.name == name)
            {
                return prefab;
            }
        }
        return null;
    }

    /// <summary>
    /// Null before the prefabs are built or after Reset.
    /// </summary>
    public static GameObject GetScroll(ScrollInfo info)
    {
        ScrollPrefabs.TryGetValue(Scrolls.PrefabName(info), out GameObject prefab);
        return prefab;
    }

    public static ItemDrop.ItemData MakeScroll(ScrollInfo info)
    {
        GameObject prefab = GetScroll(info);
        // Hands out the prefab's item data through ItemData.Clone, or null when the scroll is not
        // built.
        return prefab == null ? null : prefab.GetComponent<ItemDrop>().m_itemData.Clone();
    }

    public static ItemDrop.ItemData MakeDust()
    {
        return _dustPrefab == null ? null : _dustPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
    }

    public static bool GiveScroll(Player player, ScrollInfo info, int amount = 1)
    {
        GameObject prefab = GetScroll(info);
        if (prefab == null)
        {
            return false;
        }
        return Give(player, prefab, amount);
    }

    public static bool GiveDust(Player player, int amount)
    {
        if (_dustPrefab == null)
        {
            return false;
        }
        return Give(player, _dustPrefab, amount);
    }

    /// <summary>
    /// When AddItem fails, one world drop of the whole amount spawns one unit above the player.
    /// Both branches return true, so false from GiveScroll or GiveDust only means the prefab is
    /// missing.
    /// </summary>
    private static bool Give(Player player, GameObject prefab, int amount)
    {
        if (player.GetInventory().AddItem(prefab, amount))
        {
            return true;
        }
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        ItemDrop.DropItem(item, amount, player.transform.position + Vector3.up, Quaternion.identity);
        return true;
    }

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
    /// Iterates a ToList snapshot because RemoveItem changes the inventory during the loop. For
    /// stacks of 30 and 50 and an amount of 60, it takes 30, then min(50, 30) = 30, and returns 60.
    /// It returns the count actually removed, which can be less than asked; zero or a negative
    /// amount removes nothing.
    /// </summary>
    public static int RemoveDust(Inventory inventory, int amount)
    {
        int removed = 0;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
        {
            if (removed >= amount)
            {
                break;
            }
            if (!IsDust(item))
            {
                continue;
            }
            int take = Math.Min(item.m_stack, amount - removed);
            inventory.RemoveItem(item, take);
            removed += take;
        }
        return removed;
    }

    public static bool IsDust(ItemDrop.ItemData item)
    {
        return item != null
            && item.m_customData != null
            && (item.m_customData.ContainsKey(DustMarker) || item.m_customData.ContainsKey(LegacyRuneMarker));
    }

    /// <summary>
    /// A scroll matches only when both tier and blessing equal the request.
    /// </summary>
    public static int CountScrolls(Inventory inventory, ScrollInfo info)
    {
        int total = 0;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (Scrolls.TryRead(item, out ScrollInfo found) && found.Tier == info.Tier && found.Blessed == info.Blessed)
            {
                total += item.m_stack;
            }
        }
        return total;
    }

    /// <summary>
    /// Removes whatever matching scrolls exist, even when there are too few, and returns true only
    /// if the full amount was taken.
    /// </summary>
    public static bool TakeScroll(Inventory inventory, ScrollInfo info, int amount = 1)
    {
        int removed = 0;
        foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
        {
            if (removed >= amount)
            {
                break;
            }
            if (!Scrolls.TryRead(item, out ScrollInfo found) || found.Tier != info.Tier || found.Blessed != info.Blessed)
            {
                continue;
            }
            int take = Math.Min(item.m_stack, amount - removed);
            inventory.RemoveItem(item, take);
            removed += take;
        }
        return removed >= amount;
    }
}
