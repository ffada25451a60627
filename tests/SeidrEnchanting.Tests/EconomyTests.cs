/*
 * Checks the scroll and dust economy. Monster kills run through the game console, and DropRules
 * formulas are checked directly. Workbench scroll recipes and upgrades are covered, along with the
 * server's drop settings as a joined client sees them and the import of older enchanting data.
 * Kill spawns a fresh creature and returns only the item drops that appeared during the kill,
 * destroying them afterwards; Scrolls reads tier and blessing out of those drops. Tests that
 * change drop settings wrap them in DropSettings, so the next test in the shared "game" collection
 * sees the old values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SeidrEnchanting.Example;
using UnityEngine;
using Xunit;

namespace SeidrEnchanting.Tests;

/// <summary>Monster loot, scroll recipes, upgrades, the server's drop settings on a client, the import of older data.</summary>
[Collection("game")]
public sealed class EconomyTests
{
    [Theory]
    [InlineData("Boar", 1, 0f, ScrollTier.E, 1, 0)]
    [InlineData("Draugr", 3, 100f, ScrollTier.D, 3, 3)]
    public void KillDropsScrollsOfTheBiomesTierWithLootBeams(string creature, int level, float blessedChance, ScrollTier tier, int scrolls, int blessed)
    {
        // Drops are on at a 100 % chance, so every kill must drop, and only the blessed share
        // varies by row.
        using var _ = new DropSettings(true, 100f, blessedChance);
        // The tier follows the creature (Boar E, Draugr D), not its level. The Draugr's level 3
        // gives three scrolls, the count ScrollCount gives for two stars below.
        List<ItemDrop> drops = Kill(creature, c => c.SetLevel(level));

        List<ScrollInfo> found = Scrolls(drops);
        Assert.Equal(scrolls, found.Count);
        Assert.All(found, s => Assert.Equal(tier, s.Tier));
        Assert.Equal(blessed, found.Count(s => s.Blessed));
        // Nothing but dust and single scrolls may drop: each non-dust drop must read as exactly
        // one scroll.
        Assert.All(drops, d => Assert.True(ItemFactory.IsDust(d.m_itemData) || Scrolls(new List<ItemDrop> { d }).Count == 1));
        // Dust drops must carry the LootBeam component too, not only scrolls.
        Assert.All(drops, d => Assert.NotNull(d.GetComponent<LootBeam>()));
    }

    [Fact]
    public void BossDropsThreeScrollsAndFiveToNineDust()
    {
        // Both chances are zero, yet the boss still drops three E scrolls.
        using var _ = new DropSettings(true, 0f, 0f);
        List<ItemDrop> drops = Kill("Eikthyr");

        Assert.Equal(3, Scrolls(drops).Count(s => s.Tier == ScrollTier.E));
        // Exactly one dust drop holds the whole 5 to 9 amount as one stack.
        ItemDrop dust = Assert.Single(drops, d => ItemFactory.IsDust(d.m_itemData));
        Assert.InRange(dust.m_itemData.m_stack, 5, 9);
    }

    [Theory]
    [InlineData("drops off", 0)]
    [InlineData("another creature's kill", 0)]
    [InlineData("another machine owns it", 0)]
    [InlineData("a player's hit, then another creature's kill", 1)]
    public void KillDropsOnlyWhenDropsAreOnAndAPlayerIsCredited(string kill, int scrolls)
    {
        // Only the "drops off" row turns drops off. The other rows drop nothing because no player
        // is credited or the creature is owned elsewhere.
        using var _ = new DropSettings(kill != "drops off", 100f, 0f);
        List<ItemDrop> drops;
        // The ownership row still kills with the example's action; giving the ZDO owner 99 must
        // make that kill drop nothing here.
        if (kill == "drops off") drops = Kill("Wolf");
        else if (kill == "another machine owns it") drops = Kill("Wolf", c => c.GetComponent<ZNetView>().GetZDO().SetOwner(99));
        else drops = Kill("Wolf", kill: wolf =>
        {
            // Only the last row lands a player's hit before the Boar's blows finish the wolf, and
            // that hit earns its one scroll.
            if (kill.StartsWith("a player's")) Game.Run("/hit Wolf");
            // At most 100 blows of 50 slash, so a wolf that survives ends the loop instead of
            // hanging the test.
            for (int i = 0; i < 100 && !wolf.IsDead(); i++)
            {
                var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = 50f } };
                // The attacker is the world's standing Boar, so these blows never credit the
                // player.
                hit.SetAttacker(GameWorld.Creatures["Boar"].GetComponent<Character>());
                wolf.Damage(hit);
            }
        });
        Assert.Equal(scrolls, Scrolls(drops).Count);
    }

    [Theory]
    [InlineData(0, 0, 15f)]
    [InlineData(1, 0, 17f)]
    [InlineData(2, 3, 19f)]
    [InlineData(5, 3, 19f)]
    public void ScrollChanceRisesTwoPointsAStarUpToTwoStars(int stars, int worldLevel, float chance)
    {
        // Base 15 and blessed 4 are fixed so the rows trace: 15 plus 2 per star, capped at two
        // stars. For example, five stars give 15 + 2·2 = 19.
        using var _ = new DropSettings(true, 15f, 4f);
        Assert.Equal(chance, DropRules.ScrollDropChance(stars, worldLevel), 3);
        // The count is one plus the stars, capped at two stars: 0 stars give 1, 1 gives 2, and 2
        // or 5 give 3.
        Assert.Equal(Math.Min(stars, 2) + 1, DropRules.ScrollCount(stars));
    }

    [Theory]
    [InlineData(0, false, 4f)]
    [InlineData(2, false, 5f)]
    [InlineData(5, false, 5f)]
    [InlineData(0, true, 7f)]
    [InlineData(2, true, 7f)]
    public void BlessedShareGainsHalfAPointAStarAndThreeForABoss(int stars, bool boss, float chance)
    {
        // From base 4, a non-boss gains half a point per star up to two stars (2 or 5 stars give
        // 5). Both boss rows give 4 + 3 = 7, at 0 stars as at 2.
        using var _ = new DropSettings(true, 15f, 4f);
        Assert.Equal(chance, DropRules.BlessedChance(stars, boss), 3);
    }

    [Theory]
    [InlineData(0, ScrollTier.E, 10f)]
    [InlineData(1, ScrollTier.D, 18f)]
    [InlineData(2, ScrollTier.SPlus, 34f)]
    [InlineData(4, ScrollTier.SPlus, 34f)]
    public void DustChanceRisesWithTierAndStars(int stars, ScrollTier tier, float chance)
    {
        // No DropSettings is used here. The two S+ rows show that stars past two add nothing (34
        // at both 2 and 4).
        Assert.Equal(chance, DropRules.DustDropChance(stars, tier), 3);
    }

    [Theory]
    [InlineData("SeidrScroll_E", 2, 20)]
    [InlineData("SeidrBlessedScroll_E", 2, 1)]
    [InlineData("SeidrBlessedScroll_E", 1, 0)]
    public void ScrollRecipeAtTheWorkbenchTakesTheMaterialsAndGivesTheScrolls(string prefab, int workbenchLevel, int made)
    {
        Inventory inventory = GameWorld.Player.GetInventory();
        Recipe recipe = ObjectDB.instance.m_recipes.First(r => r.m_item != null && r.m_item.name == prefab);
        string scroll = recipe.m_item.m_itemData.m_shared.m_name;
        // Amounts are summed per material name, so a material listed twice is checked as one
        // total.
        var materials = recipe.m_resources.GroupBy(r => r.m_resItem.m_itemData.m_shared.m_name).ToDictionary(g => g.Key, g => g.Sum(r => r.m_amount));
        // Every ingredient is added first. held is read afterwards, so it includes what the player
        // already carried.
        foreach (Piece.Requirement req in recipe.m_resources) inventory.AddItem(req.m_resItem.gameObject, req.m_amount);
        Dictionary<string, int> held = materials.Keys.ToDictionary(m => m, m => inventory.CountItems(m));
        int scrollsBefore = inventory.CountItems(scroll);
        int level = GameWorld.Workbench.m_level;
        // The row's workbench level is set here and restored in finally; the blessed recipe at
        // level 1 must craft nothing.
        GameWorld.Workbench.m_level = workbenchLevel;
        try
        {
            Game.Run("/craft " + prefab);

            Assert.Equal(scrollsBefore + made, inventory.CountItems(scroll));
            foreach (var (material, amount) in materials)
                Assert.Equal(held[material] - (made > 0 ? amount : 0), inventory.CountItems(material));
        }
        finally
        {
            GameWorld.Workbench.m_level = level;
            // Removes exactly the scrolls this craft added, keeping any held before.
            inventory.RemoveItem(scroll, inventory.CountItems(scroll) - scrollsBefore);
            // After a refused craft the added ingredients are still there, so they are taken back
            // out; a successful craft used them up.
            if (inventory.CountItems(scroll) == scrollsBefore && made == 0)
                foreach (var (material, amount) in materials) inventory.RemoveItem(material, amount);
        }
    }

    [Theory]
    [InlineData(ScrollTier.E, false, 1)]
    [InlineData(ScrollTier.E, true, 2)]
    [InlineData(ScrollTier.B, false, 2)]
    [InlineData(ScrollTier.S, true, 3)]
    [InlineData(ScrollTier.SPlus, false, 3)]
    [InlineData(ScrollTier.SPlus, true, 4)]
    public void ScrollRecipeAsksAStationLevelByTierAndBlessing(ScrollTier tier, bool blessed, int level)
    {
        Recipe recipe = ObjectDB.instance.m_recipes.First(r => r.m_item != null && r.m_item.name == SeidrEnchanting.Scrolls.PrefabName(new ScrollInfo(tier, blessed)));
        Assert.Equal(GameWorld.Workbench, recipe.m_craftingStation);
        Assert.Equal(level, recipe.m_minStationLevel);
        // In the rows, the blessed recipe asks one station level more than the normal one of its
        // tier (E 1 to 2, S+ 3 to 4). Blessed recipes make one scroll each.
        Assert.Equal(blessed ? 1 : ScrollRecipes.NormalCraftAmount, recipe.m_amount);
    }

    [Fact]
    public void UpgradeAtTheWorkbenchKeepsTheEnchantment()
    {
        Inventory inventory = GameWorld.Player.GetInventory();
        ItemDrop.ItemData sword = Actions.FindItem("SwordIron");
        Game.Run("/equip SwordIron");
        // The console enchants the equipped sword to +5. Its affixes are kept as the raw
        // custom-data string to compare after the upgrade.
        Game.Run("seidr level 5");
        string affixes = sword.m_customData["seidr.affixes"];
        // Iron and wood are added so the quality-2 upgrade has its materials.
        inventory.AddItem(ObjectDB.instance.GetItemPrefab("Iron"), 10);
        inventory.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 1);
        try
        {
            Game.Run("/upgrade SwordIron");

            ItemDrop.ItemData upgraded = Actions.FindItem("SwordIron");
            // The upgrade yields a new ItemData, so the sword is looked up again and the level and
            // affixes must have moved to it.
            Assert.NotSame(sword, upgraded);
            Assert.Equal(2, upgraded.m_quality);
            Assert.Equal(5, SeidrData.Load(upgraded).Level);
            Assert.Equal(affixes, upgraded.m_customData["seidr.affixes"]);
        }
        finally
        {
            // The sword is found anew because the upgrade replaced it. It is unequipped, moved to
            // the front of the inventory list, stripped of its data and set back to quality 1.
            ItemDrop.ItemData now = Actions.FindItem("SwordIron");
            GameWorld.Player.UnequipItem(now);
            inventory.GetAllItems().Remove(now);
            inventory.GetAllItems().Insert(0, now);
            now.m_customData.Clear();
            now.m_quality = 1;
            SeidrData.Invalidate(now);
        }
    }

    [Fact]
    public void JoinedClientUsesTheServersDropSettings()
    {
        using var _ = new DropSettings(true, 100f, 100f);
        string joined = Game.Run("/join");
        Assert.Contains("received SeidrEnchanting_NetConfig3", joined);
        // The newest peer's remote side is the joined client.
        ZNet client = ZNet.instance.GetPeers().Last().m_remote;
        try
        {
            // The client's own settings now say no drops; the server's say every kill drops a blessed scroll.
            Settings.EnableScrollDrops.Value = false;
            Settings.ScrollDropChance.Value = 0f;
            Settings.BlessedDropChance.Value = 0f;
            // On the host the local settings, now all off, apply, so this kill drops nothing.
            Assert.Empty(Kill("Boar"));

            List<ItemDrop> drops = null;
            // Run as the client, the kill must follow DropSettings' server values (on, 100 %, 100
            // % blessed) and give one blessed scroll.
            ZNet.RunAs(client, () => drops = Kill("Boar"));
            Assert.True(Assert.Single(Scrolls(drops)).Blessed);
        }
        finally
        {
            // The remote fields the join filled in are set to -1 whatever the test asserted.
            Settings.RemoteDropChance = -1f;
            Settings.RemoteBlessedChance = -1f;
            Settings.RemoteDropsEnabled = -1;
        }
    }

    [Theory]
    [InlineData(true, 5)]
    [InlineData(false, 0)]
    public void OlderEnchantingLevelIsImportedOnce(bool import, int level)
    {
        Inventory inventory = GameWorld.Player.GetInventory();
        bool setting = Settings.AllowVesImport.Value;
        Settings.AllowVesImport.Value = import;
        // The older data is loaded at level 5 after the import setting is chosen; finally restores
        // the setting.
        Game.Run("/vesload SwordSilver 5");
        ItemDrop.ItemData sword = Actions.FindItem("SwordSilver");
        try
        {
            // The worn set is published every 0.6 s; publishing reads each worn item's data.
            Game.Run("/equip SwordSilver");
            // Gives the 0.6 s publish time to run and read the worn sword.
            Game.Run("/wait 40");
            // With import off, the tooltip shows no +5 and the stored level stays 0.
            Assert.Equal(level > 0, Game.Run("/tip SwordSilver").Contains("+5"));
            Assert.Equal(level, SeidrData.Load(sword).Level);
            if (level == 0) return;
            Assert.Equal("1", sword.m_customData["seidr.imported"]);
            string affixes = sword.m_customData["seidr.affixes"];
            // A second equip and publish must leave the affixes unchanged, so the import ran only
            // once.
            Game.Run("/unequip SwordSilver");
            Game.Run("/equip SwordSilver");
            Game.Run("/wait 40");
            Assert.Equal(affixes, sword.m_customData["seidr.affixes"]);
        }
        finally
        {
            Settings.AllowVesImport.Value = setting;
            GameWorld.Player.UnequipItem(sword);
            inventory.RemoveItem(sword);
        }
    }

    [Fact]
    public void ImportedItemGetsNoAffixTwice()
    {
        Inventory inventory = GameWorld.Player.GetInventory();
        for (int seed = 1; seed <= 10; seed++)
        {
            // Ten seeds give ten repeatable level-20 rolls; each must fill SlotsForLevel(20) slots
            // with distinct ids.
            UnityEngine.Random.InitState(seed);
            Game.Run("/vesload SwordSilver 20");
            ItemDrop.ItemData sword = Actions.FindItem("SwordSilver");
            try
            {
                // Empty slots are null and are skipped before counting.
                List<string> ids = SeidrData.Load(sword).Slots.Where(a => a != null).Select(a => a.Id).ToList();
                Assert.Equal(Affixes.SlotsForLevel(20), ids.Count);
                Assert.Equal(ids.Count, ids.Distinct().Count());
            }
            finally { inventory.RemoveItem(sword); }
        }
    }

    /// <summary>Kills a fresh <paramref name="creature"/> (by the example's action unless <paramref name="kill"/> is given) and returns what it
    /// dropped, then clears the drops away; the creature the world had stays.</summary>
    private static List<ItemDrop> Kill(string creature, Action<Character> setup = null, Action<Character> kill = null)
    {
        // The world's entry for this name is set aside and restored in finally, even when the kill
        // throws.
        GameObject standing = GameWorld.Creatures[creature];
        // setup runs on the fresh creature before the kill, so a level or owner change touches
        // only it.
        Character target = GameWorld.Spawn(creature, 0);
        setup?.Invoke(target);
        try { return NewDrops(() => { if (kill != null) kill(target); else Game.Run("/kill " + creature); }); }
        finally { GameWorld.Creatures[creature] = standing; }
    }

    private static List<ItemDrop> NewDrops(Action act)
    {
        // Drops already lying in the world are noted first, so only those appearing during act are
        // returned.
        var lying = new HashSet<ItemDrop>(UnityEngine.Object.FindObjectsOfType<ItemDrop>());
        act();
        List<ItemDrop> drops = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => !lying.Contains(d)).ToList();
        // New drops are destroyed through ZNetScene so they do not pile up for later tests.
        foreach (ItemDrop d in drops) ZNetScene.instance.Destroy(d.gameObject);
        return drops;
    }

    private static List<ScrollInfo> Scrolls(List<ItemDrop> drops)
        => drops.Select(d => SeidrEnchanting.Scrolls.TryRead(d.m_itemData, out ScrollInfo info) ? info : (ScrollInfo?)null).OfType<ScrollInfo>().ToList();

    /// <summary>Sets the drop settings for one test and puts them back after.</summary>
    private sealed class DropSettings : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so these hold the values from before
        /// the test overwrites them.
        /// </summary>
        private readonly bool _enabled = Settings.EnableScrollDrops.Value;
        private readonly float _chance = Settings.ScrollDropChance.Value, _blessed = Settings.BlessedDropChance.Value;

        public DropSettings(bool enabled, float chance, float blessed)
        {
            Settings.EnableScrollDrops.Value = enabled;
            Settings.ScrollDropChance.Value = chance;
            Settings.BlessedDropChance.Value = blessed;
        }

        public void Dispose()
        {
            Settings.EnableScrollDrops.Value = _enabled;
            Settings.ScrollDropChance.Value = _chance;
            Settings.BlessedDropChance.Value = _blessed;
        }
    }
}
