/*
 * Drives the enchanting mod's bridges to the progression, UI and backpack companions through the
 * in-process game. Commands go through Game.Run, the forge through Forge and ForgePanel, and loot
 * through Events.RaiseLootRolled. The "game" collection keeps these tests from running in parallel
 * with other tests that share the same world. The constructor and the finally blocks call
 * Forge.Reset, so every test starts and ends with the forge reset. The last theory instead starts
 * the example in a fresh game folder and checks the same script with the companions absent or
 * switched off.
 */
using System;
using System.IO;
using System.Linq;
using SeidrEnchanting.Example;
using Valheiman.Api;
using Xunit;

namespace SeidrEnchanting.Tests;

/// <summary>The bridges to the progression, UI and backpack plug-ins, through their loaded stand-ins.</summary>
[Collection("game")]
public sealed class BridgeTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this reset runs before each one and clears
    /// forge state left by an earlier test.
    /// </summary>
    public BridgeTests() => Forge.Reset();

    [Fact]
    public void EnchantGrantsCraftXpAndShowsANotice()
    {
        try
        {
            // XP is read first so the assertion checks the gain from this one enchant rather than
            // an absolute value.
            float xp = Progression.Xp;
            // Seeding Unity's random generator fixes the enchant roll, so with seed 1 the click is
            // expected to succeed and reach +1.
            UnityEngine.Random.InitState(1);
            Game.Run("seidr scroll D 1");
            Forge.Open("Enchant", "[D] Iron sword");
            string log = Game.Run("/click Enchant with scroll D");
            // One successful enchant adds exactly Settings.PovCraftXp, with no other XP source in
            // between.
            Assert.Equal(xp + Settings.PovCraftXp, Progression.Xp);
            Assert.Contains("notice (Info): Success! Iron sword is now +1.", log);
        }
        finally { Forge.Reset(); }
    }

    [Theory]
    [InlineData("/uitab forge")]
    [InlineData("/uihud forge")]
    public void UiTabAndHudLauncherOpenTheForge(string line)
    {
        try
        {
            // Both the UI tab command and the HUD launcher must leave the forge panel open.
            Game.Run(line);
            Assert.True(ForgePanel.IsOpen);
        }
        finally { Forge.Reset(); }
    }

    [Fact]
    public void KillLootIsPreEnchantedByItsRarity()
    {
        // The rarity-tagged drops already in the scene are frozen into a list, so the Single below
        // finds only the drop this kill made and fails on none or several.
        var before = Rolled().ToList();
        Assert.Contains("loot for Eikthyr", Game.Run("/kill Eikthyr"));
        GameWorld.Spawn("Eikthyr", 7);
        ItemDrop.ItemData item = Rolled().Single(i => !before.Contains(i));
        Assert.Equal("Legendary", item.m_customData[Items.RarityKey]);
        // With the loot bonus at its default, a Legendary roll from this kill is expected to carry
        // level 17.
        Assert.Equal(17, SeidrData.Load(item, false).Level);
    }

    [Theory]
    [InlineData("Uncommon", 0, 0)]
    [InlineData("Rare", 0, 5)]
    [InlineData("Epic", 3, 12)]
    [InlineData("Mythic", 0, 13)]
    [InlineData("Legendary", 5, 20)]
    [InlineData("Rare", -30, 1)]
    public void LootLevelFollowsRarityAndBonus(string rarity, int bonus, int level)
    {
        // The bonus is a global setting, so it goes back to 0 in finally; otherwise later loot
        // tests would roll with it. The rows give Rare 5 at bonus 0 but 1 at bonus -30, and
        // Uncommon stays 0.
        Settings.PoVEnchantLootBonus.Value = bonus;
        try { Assert.Equal(level, SeidrData.Load(Roll(rarity), false).Level); }
        finally { Settings.PoVEnchantLootBonus.Value = 0; }
    }

    [Fact]
    public void LootKeepsTheLevelOfAnEnchantedItem()
    {
        ItemDrop.ItemData item = Sword();
        SeidrData data = SeidrData.Load(item, false);
        data.Level = 2;
        data.Save(item);
        item.m_customData[Items.RarityKey] = "Epic";
        // The item already holds level 2 when the Epic loot event fires, and the listener must
        // keep that level rather than roll a new one.
        Events.RaiseLootRolled(new[] { item });
        Assert.Equal(2, SeidrData.Load(item, false).Level);
    }

    [Fact]
    public void AffixesTabShowsTheProgressionAffixes()
    {
        ItemDrop.ItemData item = Sword("SwordSilver");
        item.m_customData[Items.RarityKey] = "Rare";
        // Affixes are stored as one '|'-separated string, and the tab is expected to show each one
        // as its own bullet line under the heading.
        item.m_customData[Items.AffixesKey] = "+4% attack speed|+12 max health";
        // The item must be in the player's inventory for the panel to select it, and finally
        // removes it again.
        GameWorld.Player.GetInventory().AddItem(item);
        try
        {
            Forge.Open("Affixes", "[D] Iron sword");
            // The item is selected directly after the tab opens, so the screen shows this silver
            // sword's affixes.
            ForgePanel.Instance.SelectForDev(item);
            string screen = Game.Run("/screen");
            Assert.Contains("Progression affixes:\n● +4% attack speed\n● +12 max health", screen);
        }
        finally
        {
            Forge.Reset();
            GameWorld.Player.GetInventory().RemoveItem(item);
        }
    }

    [Fact]
    public void ForgeTakesTheThemeAccentAndBodyFont()
    {
        // Passing true also collects texts on inactive objects, so hidden tabs must use the body
        // font as well, and at least one text must use the accent colour.
        var texts = ForgePanel.Instance.GetComponentsInChildren<TMPro.TMP_Text>(true);
        Assert.All(texts, t => Assert.Same(SeneaL.API.Themes.BodyFont, t.font));
        Assert.Contains(texts, t => t.color == SeneaL.API.Themes.Accent);
    }

    [Fact]
    public void VerminAreLeftAloneAndRollNoLoot()
    {
        // Every vermin prefab must be left alone, and killing a boar must not log any loot line.
        Assert.All(AffixRuntime.AllVerminPrefabs(), p => Assert.True(Valheiman.Api.Creatures.IsLeftAlone(p)));
        Assert.DoesNotContain("loot for", Game.Run("/kill Boar"));
        GameWorld.Spawn("Boar", 0);
    }

    [Fact]
    public void UiTooltipTitleShowsTheLevel()
    {
        try
        {
            Forge.Enchanted(4);
            // The tooltip title is the item name followed by its level, then a line break.
            Assert.StartsWith("Iron sword +4\n", Game.Run("/uitip SwordIron"));
        }
        finally { Forge.Reset(); }
    }

    [Fact]
    public void UnlistedBackpackGetsTheBackpackPool()
    {
        try
        {
            Game.Run("/give BackpackWanderer");
            Game.Run("/equip BackpackWanderer");
            Assert.Contains("Category: Auto, affix pool: BACKPACK", Game.Run("seidr item"));
        }
        finally
        {
            Forge.Reset();
            GameWorld.Player.GetInventory().RemoveItem(Actions.FindItem("BackpackWanderer"));
        }
    }

    [Fact]
    public void ProgressionBridgeIsSilentWithItsSettingOff()
    {
        // With the integration off, the bridge reports false, Legendary loot stays at level 0 and
        // XP is unchanged. Finally turns the setting back on for the other tests.
        Settings.EnablePovIntegration.Value = false;
        try
        {
            float xp = Progression.Xp;
            Assert.False(PovBridge.GrantCraftXp(5f));
            Assert.Equal(0, SeidrData.Load(Roll("Legendary"), false).Level);
            Assert.Equal(xp, Progression.Xp);
        }
        finally { Settings.EnablePovIntegration.Value = true; }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void BridgesAreSilentWhenAbsentOrSwitchedOff(bool absent)
    {
        // Each run gets its own game folder, so config and logs from other tests can't leak in.
        string dir = Game.NewDir();
        // One script does an enchant, opens the UI and the tab, asks for a tooltip, equips the
        // backpack, prints the item report and quits.
        const string input = "seidr scroll D 1\nseidr ui\n/click Enchant with\n/uitab forge\n/uitip SwordIron\n/give BackpackWanderer\n/equip BackpackWanderer\nseidr item\n/quit\n";
        string output;
        if (absent)
        {
            // This variable, set to "0", is the absent case, and it is cleared in finally so later
            // example runs load the companions again.
            Environment.SetEnvironmentVariable("SEIDR_COMPANIONS", "0");
            try { output = Game.Example(dir, input); }
            finally { Environment.SetEnvironmentVariable("SEIDR_COMPANIONS", null); }
        }
        else
        {
            // The first run only creates the config file. The three bridge switches are then
            // turned off by plain text replacement, so this depends on the exact "Name = true"
            // form. The second run reads the edited file.
            Game.Example(dir, "/quit\n");
            string config = Path.Combine(dir, "BepInEx", "config", "calreza.seidr.enchanting.cfg");
            File.WriteAllText(config, File.ReadAllText(config).Replace("PathOfValheiman = true", "PathOfValheiman = false")
                .Replace("SeneaL_UI = true", "SeneaL_UI = false").Replace("AdventureBackpacks = true", "AdventureBackpacks = false"));
            output = Game.Example(dir, input);
        }
        // The enchant itself still works, but no bridge tag, XP line, notice or level-bearing
        // tooltip title may appear. The tab is unknown, and the backpack falls back to the armor
        // pool.
        Assert.Contains("— ENCHANTED +1 —", output);
        foreach (string word in new[] { "[PoV]", "[SeneaL]", "[AB]", "XP from", "notice (", "Iron sword +1" })
            Assert.DoesNotContain(word, output);
        Assert.Contains("no tab forge", output);
        Assert.Contains("Category: Auto, affix pool: ARMOR", output);
    }

    private static ItemDrop.ItemData Sword(string name = "SwordIron")
    {
        UnityEngine.GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        // The test works on the result of Clone, not the prefab's own m_itemData. It then points
        // the item back at its prefab, because helpers such as PlayerReset.Item match items by
        // m_dropPrefab name.
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        return item;
    }

    /// <summary>A sword rolled as loot of <paramref name="rarity"/> and handed to the loot event's listeners.</summary>
    private static ItemDrop.ItemData Roll(string rarity)
    {
        ItemDrop.ItemData item = Sword();
        item.m_customData[Items.RarityKey] = rarity;
        // The one-item array goes to every loot listener, and the same item is returned so callers
        // read what the listeners wrote into m_customData.
        Events.RaiseLootRolled(new[] { item });
        return item;
    }

    /// <summary>
    /// This is evaluated lazily, so each enumeration scans the scene again. Only drops whose item
    /// carries the rarity key count.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<ItemDrop.ItemData> Rolled()
        => UnityEngine.Object.FindObjectsOfType<ItemDrop>().Select(d => d.m_itemData).Where(i => i.m_customData.ContainsKey(Items.RarityKey));
}
