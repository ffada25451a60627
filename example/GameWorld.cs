/*
 * Builds a small working game world in the current process. Start copies the plug-in and optional
 * companion DLLs into BepInEx/plugins under the root, runs the BepInEx chainloader and creates
 * FejdStartup. It then either builds the game at once or leaves that to the menu's start-world
 * callback. StartGame wakes the managers in a fixed order, then creates two players, the local one
 * and a second owned by another peer, plus one creature per prefab. Prefabs are kept inactive and
 * persistent so only their copies run, and the item, creature and status-effect lists are cached
 * so later calls reuse the same objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

namespace SeidrEnchanting.Example;

/// <summary>
/// The game's part: lays out the game folder, runs the loader and wakes the game's objects in the
/// game's order, with a small set of vanilla items and creatures of several biomes.
/// </summary>
public static class GameWorld
{
    /// <summary>
    /// These are copied alongside the main plug-in only when Start is called with companions
    /// enabled.
    /// </summary>
    public static readonly string[] Companions = { "Valheiman.dll", "SeneaL.API.dll", "SeneaLUI.dll", "AdventureBackpacks.dll" };

    public static Player Player { get; private set; }
    /// <summary>A second player, owned by another peer, with its own ZDO.</summary>
    public static Player Other { get; private set; }
    public static CraftingStation Workbench { get; private set; }
    /// <summary>
    /// Maps each creature prefab name to its latest instance; Spawn overwrites the entry, so a
    /// respawn replaces a dead creature.
    /// </summary>
    public static readonly Dictionary<string, GameObject> Creatures = new();
    public static bool Started { get; private set; }

    /// <summary>Starts the game once per process in <paramref name="root"/>; with <paramref name="menu"/>, only the
    /// start menu, whose start-game call then builds the game part.</summary>
    public static void Start(string root, bool companions = true, bool menu = false)
    {
        // Runs once per process; a later call does nothing, even with different arguments.
        if (Started) return;
        Started = true;
        string plugins = Path.Combine(root, "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        foreach (string dll in new[] { "SeidrEnchanting.dll" }.Concat(companions ? Companions : Array.Empty<string>()))
            File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(plugins, dll), true);
        Chainloader.Start(root);

        FejdStartup startup = new GameObject("FejdStartup").AddComponent<FejdStartup>();
        // In menu mode the build waits for the start-world callback and runs no frames; otherwise
        // it builds now and runs two frames.
        if (menu) startup.m_onStartWorld = (_, _) => StartGame(false);
        else StartGame(true);
    }

    private static void StartGame(bool frames)
    {
        Build<Game>("_GameMain");
        Build<EnvMan>("_Environment");
        Build<GameCamera>("Main Camera", camera =>
        {
            // The MainCamera tag lets Unity's Camera.main find this camera.
            camera.gameObject.tag = "MainCamera";
            camera.gameObject.AddComponent<Camera>();
            camera.transform.position = new Vector3(0f, 2f, -4f);
        });
        // The workbench must exist before ObjectDB is built, because the recipe stores it as its
        // crafting station.
        Workbench = Prefab("piece_workbench").AddComponent<CraftingStation>();
        Workbench.m_name = "$piece_workbench";
        Workbench.m_level = 2;
        Build<ObjectDB>("ObjectDB", db =>
        {
            // The item list is built once and shared with ZNetScene below, so both hold the same
            // prefab objects.
            db.m_items.AddRange(_items ??= Items().ToList());
            // The iron sword costs 20 Iron and 2 Wood at the workbench; each upgrade level costs
            // half of each, which is 10 Iron and 1 Wood.
            db.m_recipes.Add(Recipe(db, "SwordIron", 1, ("Iron", 20), ("Wood", 2)));
            db.m_StatusEffects.AddRange(StatusEffects());
        });
        Build<ZNetScene>("_NetScene", scene =>
        {
            scene.m_prefabs.AddRange(_items);
            scene.m_prefabs.AddRange(CreaturePrefabs());
            // Registers the status effects' sound and visual prefabs so the net scene can
            // instantiate them.
            scene.m_prefabs.AddRange(StatusEffects().SelectMany(se => se.m_startEffects.m_effectPrefabs.Select(e => e.m_prefab)));
        });
        Build<ZNet>("_ZNet");
        Build<Hud>("Hud");
        Build<MessageHud>("MessageHud");
        Build<InventoryGui>("InventoryGui");
        Build<Console>("Console");

        // Only the first player gets a controller and becomes the local player.
        Player = NewPlayer("Player");
        Player.gameObject.AddComponent<PlayerController>();
        Player.SetLocalPlayer();
        Other = NewPlayer("Player2");
        Other.transform.position = new Vector3(0f, 0f, -30f);
        // Owner 2 marks Player2's ZDO as belonging to another peer; it stands 30 units behind the
        // origin.
        Other.GetComponent<ZNetView>().GetZDO().SetOwner(2);
        foreach (var (prefab, amount) in new[] { ("SwordIron", 1), ("SwordBronze", 1), ("AxeBronze", 1), ("ArmorBronzeChest", 1), ("ShieldBronzeBuckler", 1), ("TrophyDeer", 2), ("TrophyBoar", 1), ("Wood", 30), ("Iron", 20), ("DeerHide", 10), ("Flint", 5) })
            Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount);

        // The growing Creatures count gives each creature its own slot, so they line up at z 0, 1,
        // 2 and so on.
        foreach (GameObject prefab in CreaturePrefabs())
            Spawn(prefab.name, Creatures.Count);
        if (frames) EngineHost.Frames(2);
    }

    private static Player NewPlayer(string name)
    {
        var go = new GameObject(name);
        // Components are added while the object is inactive so their Awake runs together once all
        // of them are present.
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        go.AddComponent<VisEquipment>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController();
        Player player = go.AddComponent<Player>();
        go.SetActive(true);
        return player;
    }

    /// <summary>Places a creature of <paramref name="prefab"/> in the ring of its biome.</summary>
    public static Character Spawn(string prefab, int slot)
    {
        GameObject source = ZNetScene.instance.GetPrefab(prefab);
        // Each creature prefab needs an entry in CreatureBiomes, or this lookup throws.
        Heightmap.Biome biome = CreatureBiomes[prefab];
        // Ring index times ring width plus 500: with index 2 and width 1000, the creature stands
        // at x 2500.
        float ring = WorldGenerator.instance.m_rings.IndexOf(biome) * WorldGenerator.instance.m_ringWidth + 500f;
        GameObject go = UnityEngine.Object.Instantiate(source, new Vector3(ring, 0f, slot), Quaternion.identity);
        go.SetActive(true);
        Creatures[prefab] = go;
        return go.GetComponent<Character>();
    }

    private static T Build<T>(string name, Action<T> fill = null) where T : MonoBehaviour
    {
        var go = new GameObject(name);
        // Kept inactive until fill has run, so the component wakes with its fields already set.
        go.SetActive(false);
        T component = go.AddComponent<T>();
        fill?.Invoke(component);
        go.SetActive(true);
        return component;
    }

    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        // An inactive, persistent object survives scene loads and never runs, so it serves as a
        // template.
        UnityEngine.Object.DontDestroyOnLoad(go);
        return go;
    }

    private static Recipe Recipe(ObjectDB db, string item, int amount, params (string item, int amount)[] resources)
    {
        ItemDrop Find(string name) => db.m_items.First(i => i.name == name).GetComponent<ItemDrop>();
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item;
        recipe.m_item = Find(item);
        recipe.m_amount = amount;
        recipe.m_craftingStation = Workbench;
        // The per-level cost is half the base, rounded down by integer division: 20 becomes 10, 2
        // becomes 1 and 5 becomes 2.
        recipe.m_resources = resources.Select(r => new Piece.Requirement { m_resItem = Find(r.item), m_amount = r.amount, m_amountPerLevel = r.amount / 2 }).ToArray();
        return recipe;
    }

    private static readonly Dictionary<string, Heightmap.Biome> CreatureBiomes = new()
    {
        ["Boar"] = Heightmap.Biome.Meadows, ["Greydwarf"] = Heightmap.Biome.BlackForest, ["Draugr"] = Heightmap.Biome.Swamp,
        ["Wolf"] = Heightmap.Biome.Mountain, ["Goblin"] = Heightmap.Biome.Plains, ["Seeker"] = Heightmap.Biome.Mistlands,
        ["Charred_Melee"] = Heightmap.Biome.AshLands, ["Eikthyr"] = Heightmap.Biome.Meadows, ["Tick"] = Heightmap.Biome.Mistlands,
    };

    private static List<GameObject> _creatures;

    private static List<GameObject> CreaturePrefabs()
    {
        // Built once; later calls return the same prefab objects.
        if (_creatures != null) return _creatures;
        _creatures = new List<GameObject>();
        GameObject holder = Prefab("_Creatures");
        foreach (var (name, health) in new[] { ("Boar", 10f), ("Greydwarf", 40f), ("Draugr", 100f), ("Wolf", 80f), ("Goblin", 175f), ("Seeker", 200f), ("Charred_Melee", 300f), ("Eikthyr", 500f), ("Tick", 30f) })
        {
            GameObject go = Prefab(name);
            go.AddComponent<ZNetView>();
            Character character = go.AddComponent<Humanoid>();
            character.m_name = "$enemy_" + name.ToLowerInvariant();
            character.m_health = health;
            // Only Eikthyr is flagged as a boss.
            character.m_boss = name == "Eikthyr";
            go.AddComponent<MonsterAI>();
            go.AddComponent<CharacterDrop>();
            // Registers the shown name so "$enemy_boar" localizes to "Boar".
            Localization.instance.AddWord("enemy_" + name.ToLowerInvariant(), name);
            go.transform.SetParent(holder.transform, false);
            go.SetActive(true); // a prefab: active itself, out of the world under an inactive holder, so its copies wake
            _creatures.Add(go);
        }
        return _creatures;
    }

    private static List<GameObject> _items;

    private static IEnumerable<GameObject> Items()
    {
        // Words that tooltips look up, so their labels read as plain text.
        foreach (var (key, word) in new[] { ("item_weight", "Weight"), ("item_stack", "Stack"), ("item_durability", "Durability"), ("inventory_damage", "Damage"), ("item_armor", "Armor"), ("item_blockarmor", "Block armor"), ("inventory_pickup", "Pick up") })
            Localization.instance.AddWord(key, word);
        var oneHanded = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        yield return Item("SwordBronze", "Bronze sword", oneHanded, slash: 35f);
        yield return Item("SwordIron", "Iron sword", oneHanded, slash: 55f);
        yield return Item("SwordSilver", "Silver sword", oneHanded, slash: 75f);
        yield return Item("SwordBlackmetal", "Blackmetal sword", oneHanded, slash: 95f);
        yield return Item("SwordMistwalker", "Mistwalker", oneHanded, slash: 115f);
        yield return Item("SwordNiedhogg", "Nidhogg", oneHanded, slash: 135f);
        yield return Item("AxeBerzerkr", "Berzerkr axe", oneHanded, slash: 130f, skill: Skills.SkillType.Axes);
        yield return Item("AxeBronze", "Bronze axe", oneHanded, slash: 30f, skill: Skills.SkillType.Axes);
        yield return Item("MaceBronze", "Bronze mace", oneHanded, blunt: 35f, skill: Skills.SkillType.Clubs);
        yield return Item("AtgeirBronze", "Bronze atgeir", ItemDrop.ItemData.ItemType.TwoHandedWeapon, pierce: 35f, skill: Skills.SkillType.Polearms);
        yield return Item("KnifeFlint", "Flint knife", oneHanded, pierce: 10f, skill: Skills.SkillType.Knives);
        yield return Item("AxeIron", "Iron axe", oneHanded, slash: 50f, skill: Skills.SkillType.Axes);
        yield return Item("AxeStone", "Stone axe", oneHanded, slash: 12f, block: 10f, skill: Skills.SkillType.Axes);
        yield return Item("Bow", "Crude bow", ItemDrop.ItemData.ItemType.Bow, pierce: 22f, skill: Skills.SkillType.Bows);
        yield return Item("BowDraugrFang", "Draugr fang", ItemDrop.ItemData.ItemType.Bow, pierce: 47f, skill: Skills.SkillType.Bows);
        yield return Item("StaffFireball", "Staff of embers", ItemDrop.ItemData.ItemType.TwoHandedWeapon, fire: 60f, skill: Skills.SkillType.ElementalMagic);
        yield return Item("THSwordSlayer", "Slayer", ItemDrop.ItemData.ItemType.TwoHandedWeapon, slash: 120f);
        // Weapons whose own effects (particles and a light under "attach") the plug-in copies as donors.
        yield return Effects(Item("SwordDyrnwyn", "Dyrnwyn", oneHanded, slash: 150f), "flames", new Color(1f, 0.45f, 0.1f));
        yield return Effects(Item("SwordGold_FrostFire", "Frostfire sword", oneHanded, slash: 160f), "Clouds", new Color(0.5f, 0.8f, 1f));
        yield return Effects(Item("SwordNiedhoggLightning", "Storming Niedhogg", oneHanded, slash: 150f), "Sparcs", new Color(0.6f, 0.7f, 1f));
        yield return Effects(Item("SwordNiedhoggNature", "Primal Niedhogg", oneHanded, slash: 150f), "Spores", new Color(0.4f, 0.9f, 0.3f));
        yield return Effects(Item("SwordNiedhoggBlood", "Bleeding Niedhogg", oneHanded, slash: 150f), "blood drip", new Color(0.8f, 0.05f, 0.05f));
        yield return Item("ShieldBronzeBuckler", "Bronze buckler", ItemDrop.ItemData.ItemType.Shield, block: 40f);
        yield return Item("ShieldBlackmetal", "Blackmetal shield", ItemDrop.ItemData.ItemType.Shield, block: 80f);
        yield return Item("HelmetBronze", "Bronze helmet", ItemDrop.ItemData.ItemType.Helmet, armor: 8f);
        yield return Item("ArmorBronzeChest", "Bronze plate cuirass", ItemDrop.ItemData.ItemType.Chest, armor: 8f);
        yield return Item("ArmorBronzeLegs", "Bronze plate leggings", ItemDrop.ItemData.ItemType.Legs, armor: 8f);
        yield return Item("ArmorLeatherChest", "Leather tunic", ItemDrop.ItemData.ItemType.Chest, armor: 2f, block: 2f);
        yield return Item("ArmorPaddedCuirass", "Padded cuirass", ItemDrop.ItemData.ItemType.Chest, armor: 28f);
        yield return Item("CapeDeerHide", "Deer hide cape", ItemDrop.ItemData.ItemType.Shoulder, armor: 1f);
        yield return Item("CapeLox", "Lox cape", ItemDrop.ItemData.ItemType.Shoulder, armor: 1f);
        yield return Item("BackpackMeadows", "Meadows backpack", ItemDrop.ItemData.ItemType.Shoulder, armor: 1f);
        yield return Item("BackpackWanderer", "Wanderer's pack", ItemDrop.ItemData.ItemType.Shoulder, armor: 1f);
        yield return Item("BeltStrength", "Megingjord", ItemDrop.ItemData.ItemType.Utility);
        // Materials stack to 50, which gives them quality 1 and no durability in Item.
        foreach (string material in new[] { "Wood", "Flint", "Coins", "Iron", "DeerHide", "FineWood", "GreydwarfEye", "BoneFragments", "Entrails", "Bloodbag", "ElderBark", "WolfPelt", "FreezeGland", "LoxPelt", "Needle", "Eitr", "Softtissue", "YggdrasilWood", "FlametalNew", "CharredBone", "AskHide", "Amber", "Chain", "Crystal", "LinenThread" })
            yield return Item(material, material, ItemDrop.ItemData.ItemType.Material, stack: 50);
        // Cuts the leading "Trophy" from the name, so "TrophyDeer" is shown as "Deer trophy".
        foreach (string trophy in new[] { "TrophyDeer", "TrophyBoar", "TrophyGreydwarf", "TrophyGreydwarfBrute", "TrophySkeleton", "TrophyLeech", "TrophyHatchling", "TrophyGoblin", "TrophyDvergr", "TrophyCharredMelee", "TrophyAbomination", "TrophyFenring", "TrophyGoblinBrute", "TrophySeekerBrute", "TrophyBonemawSerpent", "TrophyBjornUndead", "TrophyEikthyr" })
            yield return Item(trophy, trophy.Substring(6) + " trophy", ItemDrop.ItemData.ItemType.Trophy, stack: 20);
    }

    /// <summary>Adds a particle system named <paramref name="name"/>, with a light, under the item's model.</summary>
    private static GameObject Effects(GameObject item, string name, Color color)
    {
        // Relies on the "attach" child that Item creates for every item model.
        Emitter(item.transform.Find("attach"), name, color);
        return item;
    }

    private static void Emitter(Transform parent, string name, Color color)
    {
        var fx = new GameObject(name);
        fx.transform.SetParent(parent, false);
        // A particle system of one colour, emitting 20 per second at a constant rate, with a
        // material tinted the same colour.
        ParticleSystem ps = fx.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.startColor = color;
        main.startSize = 0.1f;
        main.startLifetime = 0.8f;
        main.startSpeed = 0.3f;
        var emission = ps.emission;
        emission.rateOverTime = 20f;
        fx.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard Unlit")) { name = name, color = color };
        var light = new GameObject("Point light");
        light.transform.SetParent(fx.transform, false);
        // The light is a child of the particle object and shares its colour.
        light.AddComponent<Light>().color = color;
    }

    private static List<StatusEffect> _statusEffects;

    /// <summary>The elemental status effects; each starts with a sound prefab and a visual effect prefab.</summary>
    private static List<StatusEffect> StatusEffects() => _statusEffects ??= new[]
    {
        ("Burning", new Color(1f, 0.5f, 0.1f)), ("Frost", new Color(0.6f, 0.85f, 1f)), ("Lightning", new Color(0.7f, 0.75f, 1f)), ("Poison", new Color(0.4f, 0.8f, 0.2f)), ("Spirit", new Color(0.9f, 0.9f, 0.7f)),
    }.Select(e =>
    {
        // Built once and cached, so ObjectDB and ZNetScene hold the same effect objects.
        var se = ScriptableObject.CreateInstance<StatusEffect>();
        se.name = e.Item1;
        se.m_name = "$se_" + e.Item1.ToLowerInvariant();
        GameObject vfx = Prefab("vfx_" + e.Item1);
        Emitter(vfx.transform, "particles", e.Item2);
        vfx.SetActive(true); // an effect's copies start active, as the game's effect prefabs do
        // The sound prefab stays an empty inactive object; the visual prefab is marked to attach
        // to its target.
        se.m_startEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab("sfx_" + e.Item1) }, new EffectList.EffectData { m_prefab = vfx, m_attach = true } };
        return se;
    }).ToList();

    private static GameObject Item(string prefab, string name, ItemDrop.ItemData.ItemType type, float slash = 0f, float blunt = 0f, float pierce = 0f, float fire = 0f, float armor = 0f, float block = 0f, int stack = 1, Skills.SkillType skill = Skills.SkillType.Swords)
    {
        // Each item prefab gets an "attach" child with a named mesh of fixed bounds and its own
        // material.
        GameObject go = Prefab(prefab);
        go.AddComponent<ZNetView>();
        var model = new GameObject("attach");
        model.transform.SetParent(go.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = prefab, bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(0.1f, 1f, 0.03f)) };
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = prefab };
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        string token = "item_" + prefab.ToLowerInvariant();
        // Registers the shown name under "item_" plus the lowercased prefab, so "$item_swordiron"
        // reads "Iron sword".
        Localization.instance.AddWord(token, name);
        shared.m_name = "$" + token;
        shared.m_itemType = type;
        shared.m_skillType = skill;
        shared.m_maxStackSize = stack;
        // Stackable items keep quality 1 and no durability; single items can be upgraded to
        // quality 4 and wear out.
        shared.m_maxQuality = stack > 1 ? 1 : 4;
        shared.m_useDurability = stack == 1;
        shared.m_damages.m_slash = slash;
        shared.m_damages.m_blunt = blunt;
        shared.m_damages.m_pierce = pierce;
        shared.m_damages.m_fire = fire;
        shared.m_armor = armor;
        shared.m_blockPower = block;
        // A 4×4 sprite gives every item an icon for its inventory cell.
        shared.m_icons = new[] { Sprite.Create(new Texture2D(4, 4), new Rect(0f, 0f, 4f, 4f), Vector2.zero) };
        // The drop prefab points back to this object, so items made from it report their prefab
        // name.
        drop.m_itemData.m_dropPrefab = go;
        return go;
    }
}
