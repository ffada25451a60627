// Stand-in for the game's items, inventory, item database and crafting (no game code; written from what src/ uses)
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public override string ToString() => "(" + x + ", " + y + ")";
}

public static partial class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // This stub's hash formula is not the one the game uses, so its values will not match
            // the game's prefab hashes or hashes stored in saved game data.
            int hash = 5381;
            foreach (char c in str) hash = hash * 33 + c;
            return hash;
        }
    }
}

public static partial class Version
{
    public enum Item { Current = 1 }
}

public partial class ItemDrop : MonoBehaviour
{
    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    private ZNetView m_nview;
    private float m_spawnTime;

    private void Awake()
    {
        m_spawnTime = Time.time;
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null) m_nview.Init();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetByteArray("itemdata") != null) Load();
        s_instances.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        Save();
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZPackage pkg = new ZPackage();
        ItemData.Save(pkg, m_itemData);
        m_nview.GetZDO().Set("itemdata", pkg.GetArray());
    }

    private void Load()
    {
        ZPackage pkg = new ZPackage(m_nview.GetZDO().GetByteArray("itemdata"));
        ItemData.Load(pkg, m_itemData, Version.Item.Current);
    }

    public bool CanPickup(bool autoPickupDelay = true)
    {
        if (autoPickupDelay && Time.time - m_spawnTime < 0.5f) return false;
        return m_itemData != null && m_itemData.m_stack > 0 && gameObject.activeInHierarchy && (m_nview == null || m_nview.IsValid());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = Localization.instance.Localize(m_itemData.m_shared.m_name);
        if (m_itemData.m_quality > 1) text += "[" + m_itemData.m_quality + "] ";
        if (m_itemData.m_stack > 1) text += " x" + m_itemData.m_stack;
        // The pickup key is always written as E here, while the game fills in the player's bound
        // use key.
        return text + "\n[E] " + Localization.instance.Localize("$inventory_pickup");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item.m_dropPrefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        go.SetActive(true);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.Save();
        return drop;
    }

    [Serializable]
    public partial class ItemData
    {
        public enum ItemType { None, Material, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Trophy, TwoHandedWeapon, TwoHandedWeaponLeft, Shoulder, Utility }

        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public long m_crafterID;
        public string m_crafterName = "";
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft
                || t == ItemType.Bow || t == ItemType.Shield || t == ItemType.Helmet || t == ItemType.Chest
                || t == ItemType.Legs || t == ItemType.Shoulder || t == ItemType.Utility;
        }

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Bow;
        }

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, Game.m_worldLevel);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            // The worldLevel argument is ignored in this stub, while the game's version also
            // scales damage by world level.
            HitData.DamageTypes damage = m_shared.m_damages;
            damage.Add(m_shared.m_damagesPerLevel, quality - 1);
            return damage;
        }

        public float GetArmor() => GetArmor(m_quality, Game.m_worldLevel);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetArmor(int quality, float worldLevel)
        {
            // The worldLevel argument is ignored in this stub, while the game's version also takes
            // it into account for armor.
            return m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        }

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public float GetBlockPower(float skillFactor) => GetBlockPower(m_quality, skillFactor);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBlockPower(int quality, float skillFactor)
        {
            return (m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel) * (1f + skillFactor);
        }

        public float GetWeight() => m_shared.m_weight * m_stack;

        public Sprite GetIcon()
        {
            return m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        }

        public string GetTooltip() => GetTooltip(this, m_quality, false, Game.m_worldLevel, -1, false);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool showAll)
        {
            Localization loc = Localization.instance;
            string text = loc.Localize(item.m_shared.m_description);
            text += "\n" + loc.Localize("$item_weight") + ": " + item.GetWeight().ToString("0.0");
            if (item.m_shared.m_maxStackSize > 1) text += "\n" + loc.Localize("$item_stack") + ": " + (stackOverride >= 0 ? stackOverride : item.m_stack) + "/" + item.m_shared.m_maxStackSize;
            if (item.m_shared.m_useDurability) text += "\n" + loc.Localize("$item_durability") + ": " + Mathf.RoundToInt(item.m_durability) + "/" + Mathf.RoundToInt(item.GetMaxDurability(qualityLevel));
            if (item.IsWeapon())
            {
                HitData.DamageTypes d = item.GetDamage(qualityLevel, worldLevel);
                text += "\n" + loc.Localize("$inventory_damage") + ": " + d.GetTotalDamage().ToString("0");
            }
            float armor = item.GetArmor(qualityLevel, worldLevel);
            if (armor > 0f) text += "\n" + loc.Localize("$item_armor") + ": " + armor.ToString("0");
            float block = item.GetBlockPower(qualityLevel, 0f);
            if (block > 0f) text += "\n" + loc.Localize("$item_blockarmor") + ": " + block.ToString("0");
            return text;
        }

        public static void Save(ZPackage pkg, ItemData item)
        {
            pkg.Write(item.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab) : "");
            pkg.Write(item.m_shared.m_name ?? "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Load(ZPackage pkg, ItemData itemData, Version.Item version)
        {
            // The version argument is ignored, and every field is read in one fixed order. The
            // game's loader branches on the version to read older save layouts.
            string prefabName = pkg.ReadString();
            string sharedName = pkg.ReadString();
            itemData.m_stack = pkg.ReadInt();
            itemData.m_durability = pkg.ReadSingle();
            itemData.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            itemData.m_equipped = pkg.ReadBool();
            itemData.m_quality = pkg.ReadInt();
            itemData.m_variant = pkg.ReadInt();
            itemData.m_crafterID = pkg.ReadLong();
            itemData.m_crafterName = pkg.ReadString();
            int count = pkg.ReadInt();
            itemData.m_customData = new Dictionary<string, string>();
            for (int i = 0; i < count; i++)
            {
                string key = pkg.ReadString();
                itemData.m_customData[key] = pkg.ReadString();
            }
            if (itemData.m_shared == null || string.IsNullOrEmpty(itemData.m_shared.m_name)) itemData.m_shared = new SharedData { m_name = sharedName };
            GameObject prefab = ObjectDB.instance != null && prefabName.Length > 0 ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            return prefab != null ? prefabName.GetStableHashCode() : 0;
        }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
        }
    }
}

public partial class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private string m_name;
    private int m_width;
    private int m_height;

    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        // The bkg sprite is dropped in this stub, while the game's inventory keeps it as its
        // background.
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void SetSize(int w, int h)
    {
        m_width = w;
        m_height = h;
        Changed();
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        return m_inventory.FindAll(item => item.m_equipped);
    }

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        return m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);
    }

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public int CountItems(string name, int quality = -1)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int free = GetEmptySlots() * item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData other in m_inventory)
            if (CanStack(other, item)) free += other.m_shared.m_maxStackSize - other.m_stack;
        return free >= stack;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (!CanAddItem(item, amount)) return false;
        int left = amount;
        while (left > 0)
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = Mathf.Min(left, item.m_shared.m_maxStackSize);
            int size = part.m_stack;
            if (!AddItem(part)) return false;
            left -= size;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item)) return false;
        foreach (ItemDrop.ItemData other in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (!CanStack(other, item)) continue;
            int moved = Mathf.Min(other.m_shared.m_maxStackSize - other.m_stack, item.m_stack);
            other.m_stack += moved;
            item.m_stack -= moved;
        }
        if (item.m_stack > 0)
        {
            Vector2i slot = FindEmptySlot();
            return AddItem(item, item.m_stack, slot.x, slot.y, false);
        }
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null) return false;
        ItemDrop.ItemData there = GetItemAt(pos.x, pos.y);
        if (there != null)
        {
            if (!CanStack(there, item) || there.m_stack + item.m_stack > there.m_shared.m_maxStackSize) return false;
            there.m_stack += item.m_stack;
            Changed();
            return true;
        }
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        return AddItem(item, item.m_stack, pos.x, pos.y, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool dropped)
    {
        if (item == null || x < 0 || y < 0 || x >= m_width || y >= m_height || GetItemAt(x, y) != null) return false;
        item.m_stack = amount;
        item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item);
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp, bool setOwner, bool seed)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, item.m_shared.m_maxStackSize);
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_durability = item.GetMaxDurability();
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        bool added = position.x >= 0 && position.y >= 0 ? AddItem(item, position) : AddItem(item);
        return added ? item : null;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name) continue;
            int take = Mathf.Min(item.m_stack, amount);
            RemoveItem(item, take);
            amount -= take;
        }
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write((int)Version.Item.Current);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory) ItemDrop.ItemData.Save(pkg, item);
    }

    public void Load(ZPackage pkg)
    {
        Version.Item version = (Version.Item)pkg.ReadInt();
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            int hash = ItemDrop.ItemData.Load(pkg, item, version);
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
            if (prefab == null) continue;
            item.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            item.m_dropPrefab = prefab;
            item.m_equipped = false;
            AddItem(item, item.m_stack, item.m_gridPos.x, item.m_gridPos.y, false);
        }
        Changed();
    }

    private void Changed(bool changed = true, bool updateWeight = true)
    {
        // Both arguments are ignored, and only m_onChanged is raised. The game's inventory also
        // recomputes its cached total weight here.
        m_onChanged?.Invoke();
    }

    private static bool CanStack(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        if (a == b || a.m_shared.m_name != b.m_shared.m_name || a.m_quality != b.m_quality || a.m_shared.m_maxStackSize <= 1
            || a.m_stack >= a.m_shared.m_maxStackSize || a.m_customData.Count != b.m_customData.Count) return false;
        foreach (KeyValuePair<string, string> pair in a.m_customData)
            if (!b.m_customData.TryGetValue(pair.Key, out string value) || value != pair.Value) return false;
        return true;
    }

    private Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    private Dictionary<ItemDrop.ItemData.SharedData, GameObject> m_itemByData = new Dictionary<ItemDrop.ItemData.SharedData, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        m_itemByData.Clear();
        foreach (GameObject prefab in m_items)
        {
            if (prefab == null) continue;
            m_itemByHash[prefab.name.GetStableHashCode()] = prefab;
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            if (drop != null) m_itemByData[drop.m_itemData.m_shared] = prefab;
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        return m_itemByHash.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    }

    public GameObject GetItemPrefab(ItemDrop.ItemData.SharedData shared)
    {
        return m_itemByData.TryGetValue(shared, out GameObject prefab) ? prefab : null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_StatusEffects.Find(se => se != null && se.NameHash() == nameHash);
    }

}

public partial class Container : MonoBehaviour
{
}

public partial class ItemStand : MonoBehaviour
{
}

public partial class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    /// <summary>The station's level (raised by its extensions); a recipe asks for at least its m_minStationLevel.</summary>
    public int m_level = 1;
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public float m_qualityResultAmountMultiplier = 1f;
    public bool m_requireOnlyOneIngredient;
    public int m_listSortWeight;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public partial class Piece : MonoBehaviour
{
    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public static partial class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return cut >= 0 ? name.Substring(0, cut) : name;
    }
}
