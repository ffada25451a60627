/*
 * Tests the "seidr" console commands and the registration, saving and loading of the mod's items
 * against the shared game world. PlayerReset captures the player's inventory height and cloned
 * items when it is built. Its Dispose puts the local player back, closes the forge, unequips
 * everything, destroys every world drop, empties and resizes the inventory, re-adds the captured
 * items and runs one frame. ConsoleTests builds one per test instance and disposes it after each
 * test. The static helpers find items by drop prefab name, sum their stacks and read their enchant
 * level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SeidrEnchanting.Example;
using UnityEngine;
using Xunit;

namespace SeidrEnchanting.Tests;

/// <summary>Puts back the player's inventory, clears the world's drops and closes the forge after a test.</summary>
internal sealed class PlayerReset : IDisposable
{
    /// <summary>
    /// Field initializers run when the object is built, before the test body, so these hold the
    /// inventory as it was before the test.
    /// </summary>
    private readonly int _height = Inv.GetHeight();
    /// <summary>
    /// Items are cloned when captured and again when restored, so the captured objects themselves
    /// never go into the inventory.
    /// </summary>
    private readonly List<ItemDrop.ItemData> _items = Inv.GetAllItems().Select(i => i.Clone()).ToList();

    public static Inventory Inv => GameWorld.Player.GetInventory();

    public void Dispose()
    {
        // This comes first because a test can set Player.m_localPlayer to null, and the steps
        // below work on the player.
        GameWorld.Player.SetLocalPlayer();
        if (ForgePanel.IsOpen) ForgePanel.Instance.Close();
        GameWorld.Player.UnequipAllItems();
        // Every ItemDrop in the scene is destroyed, including those a test dropped, so later tests
        // that expect a single drop or an exact count start from none.
        foreach (ItemDrop drop in UnityEngine.Object.FindObjectsOfType<ItemDrop>()) UnityEngine.Object.Destroy(drop.gameObject);
        Inv.RemoveAll();
        GameWorld.Player.SetInventorySize(_height);
        // Each captured item goes back with its own stack size and grid position.
        foreach (ItemDrop.ItemData item in _items) Inv.AddItem(item.Clone(), item.m_stack, item.m_gridPos.x, item.m_gridPos.y, false);
        // Unity's Destroy is deferred to the end of a frame, so this frame actually removes the
        // dropped objects before the next test.
        EngineHost.Frame();
    }

    /// <summary>
    /// Items without a drop prefab are skipped. First throws if no item matches.
    /// </summary>
    public static ItemDrop.ItemData Item(string prefab) => Inv.GetAllItems().First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);

    /// <summary>
    /// Stacks of every matching slot are added, so split stacks count fully, and the result is 0
    /// when none match.
    /// </summary>
    public static int Count(string prefab) => Inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

    /// <summary>
    /// The level is read from the first matching item only.
    /// </summary>
    public static int Level(string prefab) => SeidrData.Load(Item(prefab), false).Level;
}

[Collection("game")]
public sealed class ConsoleTests : IDisposable
{
    /// <summary>
    /// A new instance is built per test, so the inventory is captured before each test and restored
    /// by Dispose after it.
    /// </summary>
    private readonly PlayerReset _reset = new();

    public void Dispose() => _reset.Dispose();

    [Fact]
    public void ModItemsAreRegisteredAndLiveThroughDropPickupSaveAndLoad()
    {
        // Every tier, plain and blessed, must be in both the item database and the network scene,
        // and must have an icon.
        foreach (ScrollTier tier in Scrolls.All)
            foreach (bool blessed in new[] { false, true })
            {
                string name = Scrolls.PrefabName(new ScrollInfo(tier, blessed));
                Assert.NotNull(ObjectDB.instance.GetItemPrefab(name));
                Assert.NotNull(ZNetScene.instance.GetPrefab(name));
                Assert.NotNull(ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0]);
            }
        // These two other names must resolve to existing prefabs. One leads to the dust prefab,
        // and the other to the blessed tier E scroll.
        Assert.Same(ItemFactory.DustPrefab, ObjectDB.instance.GetItemPrefab("SeidrRune_fehu"));
        Assert.Same(ItemFactory.GetScroll(new ScrollInfo(ScrollTier.E, false)), ZNetScene.instance.GetPrefab("SeidrScroll_Weapon_F_Blessed"));
        // The workbench must hold 14 recipes for Seidr items, the same count the tiers report
        // prints.
        Assert.Equal(14, ObjectDB.instance.m_recipes.Count(r => r.m_item.name.StartsWith("Seidr") && r.m_craftingStation.name == "piece_workbench"));

        // The object is made inactive before the component is added, so Unity doesn't call its
        // Awake. CopyOtherDB must then carry the mod's items into a second database.
        var copy = new GameObject("ObjectDBCopy");
        copy.SetActive(false);
        ObjectDB other = copy.AddComponent<ObjectDB>();
        other.CopyOtherDB(ObjectDB.instance);
        Assert.NotNull(other.GetItemPrefab("SeidrBlessedScroll_SP"));
        UnityEngine.Object.Destroy(copy);

        // The level is set on the equipped sword, and the sword must keep level 6 after it is
        // dropped and picked up.
        Game.Run("/equip SwordIron");
        Game.Run("seidr level 6");
        Game.Run("/drop SwordIron");
        Assert.Contains("Picked up: SwordIron", Game.Run("seidr pick"));
        Assert.Equal(6, PlayerReset.Level("SwordIron"));

        Game.Run("seidr drop B 1 blessed");
        // Single relies on PlayerReset having cleared every earlier drop.
        ItemDrop dropped = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Single();
        ZDO zdo = dropped.GetComponent<ZNetView>().GetZDO();
        UnityEngine.Object.Destroy(dropped.gameObject);
        // The frame lets the destroy take effect. The object is then rebuilt from its saved ZDO
        // alone, and the scroll's tier and blessed flag must come back.
        EngineHost.Frame();
        GameObject again = ZNetScene.instance.CreateObject(zdo);
        Assert.True(Scrolls.TryRead(again.GetComponent<ItemDrop>().m_itemData, out ScrollInfo info) && info.Blessed && info.Tier == ScrollTier.B);
    }

    [Theory]
    [InlineData("seidr")]
    [InlineData("seidr HELP")]
    public void UsageLines(string line)
    {
        // The bare command and an upper-case HELP must both print the usage, never the
        // unknown-command reply.
        string output = Game.Run(line);
        Assert.Contains("seidr scroll <E|D|C|B|A|S|S+|all> [count]", output);
        Assert.Contains("seidr diag - nearby ItemDrop and ZNetView state | seidr pick - pick up the nearest", output);
        Assert.DoesNotContain("Unknown command.", output);
    }

    [Fact]
    public void ScrollAndBlessedGiveScrolls()
    {
        Assert.Contains("Given: Enchanting scroll B x3.", Game.Run("seidr scroll B 3"));
        Assert.Contains("Enchanting scroll B x3", Game.Run("/inv"));
        Assert.Contains("Given blessed scrolls of every tier: 7.", Game.Run("seidr blessed all"));
        // "blessed all" gives exactly one blessed scroll of each tier.
        Assert.All(Scrolls.All, t => Assert.Equal(1, ItemFactory.CountScrolls(PlayerReset.Inv, new ScrollInfo(t, true))));
    }

    [Theory]
    [InlineData("b", "SeidrScroll_B")]
    [InlineData("S+", "SeidrScroll_SP")]
    [InlineData("sp", "SeidrScroll_SP")]
    [InlineData("SPlus", "SeidrScroll_SP")]
    [InlineData("Q", "SeidrScroll_E")]
    public void TierIsParsedAsTyped(string typed, string prefab)
    {
        // No count is typed, so each row expects one scroll. Lower case and the three S+ spellings
        // are accepted, and the unknown Q is expected to give a tier E scroll.
        Game.Run("seidr scroll " + typed);
        Assert.Equal(1, PlayerReset.Count(prefab));
    }

    [Theory]
    [InlineData("seidr scroll D 99", "SeidrScroll_D", 50)]
    [InlineData("seidr scroll D 0", "SeidrScroll_D", 1)]
    [InlineData("seidr scroll D 2 x 7", "SeidrScroll_D", 7)]
    [InlineData("seidr blessed A 5 -3", "SeidrBlessedScroll_A", 1)]
    [InlineData("seidr scroll all 3", "SeidrScroll_SP", 3)]
    [InlineData("seidr dust 5000", "SeidrRunicDust", 999)]
    [InlineData("seidr dust", "SeidrRunicDust", 50)]
    public void CountsAreClamped(string line, string prefab, int count)
    {
        // The rows cap scrolls at 50 and dust at 999, turn 0 or a negative count into 1, and
        // default dust to 50. The rows "2 x 7" and "5 -3" expect 7 and 1.
        string output = Game.Run(line);
        Assert.Equal(count, PlayerReset.Count(prefab));
        // With "all", each tier gets the count, so the total printed is count ×
        // Scrolls.All.Length, for example 3 per tier.
        if (line.Contains(" all ")) Assert.Contains("Given scrolls of every tier: " + count * Scrolls.All.Length + ".", output);
    }

    [Fact]
    public void DropDiagAndPick()
    {
        // Both blessed C scrolls must lie 1.5 m away and fall within the 20 m scan. Picking one up
        // leaves exactly one in the inventory.
        Assert.Contains("Dropped scrolls: 2.", Game.Run("seidr drop C 2 blessed"));
        string diag = Game.Run("seidr diag");
        Assert.Equal(2, diag.Split('\n').Count(l => l.StartsWith("SeidrBlessedScroll_C(Clone) d=1.5") && l.Contains("item=Blessed scroll C x1")));
        Assert.Contains("Items within 20 m: 2.", diag);
        Assert.Contains("Picked up: SeidrBlessedScroll_C(Clone).", Game.Run("seidr pick"));
        Assert.Equal(1, PlayerReset.Count("SeidrBlessedScroll_C"));
        // Asking for 30 drops is expected to drop only 20.
        Assert.Contains("Dropped scrolls: 20.", Game.Run("seidr drop E 30"));
    }

    [Fact]
    public void DustAndTrophies()
    {
        Assert.Contains("Given runic dust: 40.", Game.Run("seidr dust 40"));
        Assert.Equal(40, ItemFactory.CountDust(PlayerReset.Inv));
        string report = Game.Run("seidr trophies");
        // Two deer trophies at 6 dust each give 12. With 17 in total across 3 trophies, the boar
        // trophy accounts for the remaining 5.
        Assert.Contains("TrophyDeer: x2 -> 6 dust each (total 12)", report);
        Assert.Contains("Trophies: 3. Potential dust: 17.", report);
        PlayerReset.Inv.RemoveItem(PlayerReset.Item("TrophyDeer"));
        PlayerReset.Inv.RemoveItem(PlayerReset.Item("TrophyBoar"));
        Assert.Contains("No trophies in the inventory.", Game.Run("seidr trophies"));
    }

    [Fact]
    public void LevelSetsAffixesAndClearWipesThem()
    {
        Game.Run("/equip SwordIron");
        ItemDrop.ItemData sword = PlayerReset.Item("SwordIron");
        // A key owned by another mod is planted to check that clearing only removes this mod's
        // keys.
        sword.m_customData["other.mod"] = "kept";
        Assert.Contains("Iron sword: level set to +5.", Game.Run("seidr level 5"));
        SeidrData data = SeidrData.Load(sword, false);
        Assert.Equal(5, data.Level);
        // The number of filled affix slots must match Affixes.SlotsForLevel for the new level.
        Assert.Equal(Affixes.SlotsForLevel(5), data.Slots.Count(a => a != null));
        Assert.Contains("Iron sword x1 +5 [equipped]", Game.Run("/inv"));

        Assert.Contains("Enchanting data removed.", Game.Run("seidr clear"));
        Assert.Equal(0, SeidrData.Load(sword, false).Level);
        Assert.Equal("kept", sword.m_customData["other.mod"]);
        // None of the four keys this mod writes may remain after clear.
        Assert.DoesNotContain(sword.m_customData.Keys, k => k is SeidrData.KeyLevel or SeidrData.KeyAffixes or SeidrData.KeyLocks or SeidrData.KeyFail);
    }

    [Theory]
    [InlineData("seidr level 99", 20)]
    [InlineData("seidr level", 10)]
    [InlineData("seidr level -4", 0)]
    public void LevelIsClamped(string line, int level)
    {
        // The rows cap the level at 20, use 10 when no level is typed, and raise negatives to 0.
        Game.Run(line);
        Assert.Equal(level, PlayerReset.Level("SwordIron"));
    }

    [Theory]
    [InlineData("ArmorBronzeChest", "ArmorBronzeChest: tier E")]
    [InlineData("", "SwordIron: tier D")]
    [InlineData("-", "No suitable item.")]
    public void TheEquippedEligibleItemIsPickedFirst(string equip, string expected)
    {
        // Removing every eligible item straight from the inventory's list leaves nothing to
        // choose. Otherwise the equipped armor wins over the sword, and with nothing equipped the
        // sword is chosen.
        if (equip == "-") PlayerReset.Inv.GetAllItems().RemoveAll(SeidrData.IsEligible);
        else if (equip.Length > 0) Game.Run("/equip " + equip);
        Assert.Contains(expected, Game.Run("seidr tier"));
    }

    [Fact]
    public void Reports()
    {
        string tiers = Game.Run("seidr tiers");
        // Every tier shares the +20 cap. The S+ row lists its item count and both scroll prefabs,
        // and the recipe count matches the 14 checked earlier.
        Assert.Contains("Tiers (cap +20 for all):", tiers);
        Assert.Contains("S+  Deep North               items: 6, scroll: SeidrScroll_SP, blessed: SeidrBlessedScroll_SP", tiers);
        Assert.Contains("Scroll recipes: 14 (station: piece_workbench).", tiers);

        string item = Game.Run("seidr item");
        Assert.Contains("Item: SwordIron", item);
        Assert.Contains("Tier: D (Swamp)", item);
        Assert.Contains("Weapon kind: SLASHING", item);
        Assert.Contains("Enchantable: yes", item);

        Assert.Contains("Hint: add your own items in " + ItemCatalog.ConfigPath, Game.Run("seidr mods"));
    }

    [Fact]
    public void GiftsAndForge()
    {
        Assert.Contains("Affixed demo set with synergy added.", Game.Run("seidr gift"));
        // Each of the five gift items must reach level 20, and 500 dust must come with them.
        foreach (string prefab in new[] { "SwordBlackmetal", "BowDraugrFang", "ArmorPaddedCuirass", "ShieldBlackmetal", "CapeLox" })
            Assert.Equal(20, PlayerReset.Level(prefab));
        Assert.Equal(500, ItemFactory.CountDust(PlayerReset.Inv));

        // The count is not fixed but must be at least 1. Asking for tier S+ is expected to report
        // that none were found.
        Assert.Matches(@"Granted [1-9]\d* tier S weapons with different effects\.", Game.Run("seidr vfxgift"));
        Assert.Equal(20, PlayerReset.Level("SwordNiedhogg"));
        Assert.Contains("No modded tier S+ weapons found.", Game.Run("seidr vfxgift S+"));

        Game.Run("seidr ui");
        Assert.True(ForgePanel.IsOpen);
    }

    [Fact]
    public void WrongSubcommandAndNoPlayer()
    {
        Assert.Contains("Unknown command.", Game.Run("seidr foo"));
        // Without a local player, the command must refuse and give nothing. PlayerReset.Dispose
        // puts the player back.
        Player.m_localPlayer = null;
        Assert.Contains("No local player.", Game.Run("seidr scroll B"));
        Assert.Equal(0, PlayerReset.Count("SeidrScroll_B"));
    }

    [Fact]
    public void CustomDataSurvivesSaveAndLoad()
    {
        Game.Run("seidr level 4");
        Game.Run("seidr blessed S");
        var package = new ZPackage();
        // The inventory is written to a package and read into a fresh 8×4 inventory, so the custom
        // data must survive the byte round trip unchanged.
        PlayerReset.Inv.Save(package);
        var loaded = new Inventory("loaded", null, 8, 4);
        loaded.Load(new ZPackage(package.GetArray()));

        ItemDrop.ItemData sword = loaded.GetAllItems().First(i => i.m_dropPrefab.name == "SwordIron");
        Assert.Equal(PlayerReset.Item("SwordIron").m_customData, sword.m_customData);
        Assert.Equal(4, SeidrData.Load(sword, false).Level);
        Assert.True(Scrolls.TryRead(loaded.GetAllItems().First(i => i.m_dropPrefab.name == "SeidrBlessedScroll_S"), out ScrollInfo info) && info.Blessed);
    }

    [Theory]
    [InlineData("SeidrScroll_Armor_B", "SeidrScroll_B")]
    [InlineData("SeidrRune_kenaz", "SeidrRunicDust")]
    [InlineData("", "SeidrScroll_C")]
    public void SavedItemsFindTheirPrefab(string savedPrefab, string prefab)
    {
        // Rune names get a dust item and everything else gets a plain tier C scroll. An empty name
        // leaves the drop prefab null.
        ItemDrop.ItemData item = savedPrefab.StartsWith("SeidrRune") ? ItemFactory.MakeDust() : ItemFactory.MakeScroll(new ScrollInfo(ScrollTier.C, false));
        item.m_dropPrefab = savedPrefab.Length > 0 ? new GameObject(savedPrefab) : null;
        var package = new ZPackage();
        package.Write((int)Version.Item.Current);
        package.Write(1);
        ItemDrop.ItemData.Save(package, item);
        // The temporary object is gone before loading, so the prefab must be found from what was
        // saved. The rows expect the armor name to map to the plain B scroll, the rune to dust,
        // and no name to the C scroll.
        if (item.m_dropPrefab != null) UnityEngine.Object.Destroy(item.m_dropPrefab);
        var loaded = new Inventory("loaded", null, 8, 4);
        loaded.Load(new ZPackage(package.GetArray()));
        Assert.Equal(prefab, Assert.Single(loaded.GetAllItems()).m_dropPrefab.name);
    }
}
