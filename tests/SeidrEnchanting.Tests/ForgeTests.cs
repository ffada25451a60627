/*
 * Drives the forge window the way a player would: the hotkey or console opens it, /click presses
 * its tab, item and action buttons, and /screen reads back its text. SeidrData shows what was
 * stored on the item. Forge holds the shared steps: Open picks a tab and an item, Enchanted brings
 * the iron sword to a level with affixes, and Reset closes the window and wipes scrolls, dust,
 * equipment and enchantments. The constructor and every finally call Reset, so each test starts
 * and ends on a bare inventory.
 */
using System.Linq;
using System.Text.RegularExpressions;
using SeidrEnchanting.Example;
using Xunit;

namespace SeidrEnchanting.Tests;

/// <summary>The forge window, driven through its hotkey and its own buttons.</summary>
[Collection("game")]
public sealed class ForgeTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so this Reset runs before each one.
    /// </summary>
    public ForgeTests() => Forge.Reset();

    [Fact]
    public void HotkeyTogglesTheWindowAndBlocksInput()
    {
        try
        {
            // The first Y press opens the window; it must stop player and controller input and
            // show an unlocked cursor.
            Game.Run("/key Y");
            Assert.True(ForgePanel.IsOpen);
            string screen = Game.Run("/screen");
            Assert.Contains("[Enchant]\n[Reroll]\n[Affixes]\n[Salvage]\n[Summary]", screen);
            Assert.Contains("input: player False, controller False; cursor None, shown", screen);
            // A second press closes the window and gives back input and the locked, hidden cursor.
            Game.Run("/key Y");
            Assert.False(ForgePanel.IsOpen);
            screen = Game.Run("/screen");
            Assert.DoesNotContain("Seidr Forge", screen);
            Assert.Contains("input: player True, controller True; cursor Locked, hidden", screen);
            // The console command opens the same window.
            Game.Run("seidr ui");
            Assert.True(ForgePanel.IsOpen);
        }
        finally { Forge.Reset(); }
    }

    [Fact]
    public void EnchantTabEnchantsThePickedItemWithAScrollOfItsTier()
    {
        try
        {
            // Seed 1 makes the enchant roll from +0 succeed.
            UnityEngine.Random.InitState(1);
            Game.Run("seidr scroll D 1");
            Forge.Open("Enchant", "[D] Iron sword");
            Assert.Contains("Scrolls D: 1 · blessed: 0", Game.Run("/screen"));
            // The scroll is used up and the stored level becomes 1.
            Game.Run("/click Enchant with scroll D");
            string screen = Game.Run("/screen");
            Assert.Contains("SUCCESS", screen);
            Assert.Contains("Success! Iron sword is now +1.", screen);
            Assert.Contains("Level: +1 / +", screen);
            Assert.Contains("Scrolls D: 0", screen);
            Assert.Equal(1, SeidrData.Load(Forge.Sword, false).Level);
        }
        finally { Forge.Reset(); }
    }

    [Fact]
    public void RerollTabRerollsAnAffixForDustAndShowsTheRouletteUntilAcceptedOrLeft()
    {
        try
        {
            // At +6 the sword has affixes to reroll, and 100 dust covers the cost.
            Forge.Enchanted(6);
            Game.Run("seidr dust 100");
            Forge.Open("Reroll", "[D] Iron sword");
            Game.Run("/click Reroll #1");
            Assert.Contains("Reroll roulette", Game.Run("/screen"));
            // Dust is charged when the roulette opens, before Accept is pressed.
            Assert.Equal(100 - EnchantService.RerollCost, Forge.Dust);
            Game.Run("/click Accept");
            Assert.DoesNotContain("Reroll roulette", Game.Run("/screen"));
            Game.Run("/click Reroll #1");
            // Picking another item also leaves the roulette.
            Game.Run("/click [E] Bronze sword");
            Assert.DoesNotContain("Reroll roulette", Game.Run("/screen"));
        }
        finally { Forge.Reset(); }
    }

    [Fact]
    public void AffixesTabLocksAndUpgradesAnAffixForDust()
    {
        try
        {
            Forge.Enchanted(6);
            SeidrData data = SeidrData.Load(Forge.Sword, false);
            // Slot 0 is set to tier 1 and saved so it can be upgraded; its cost is read from this
            // tier-1 affix before the click.
            data.Slots[0].Tier = 1;
            data.Save(Forge.Sword);
            Game.Run("seidr dust 200");
            Forge.Open("Affixes", "[D] Iron sword");
            int cost = EnchantService.UpgradeCost(data.Slots[0]);
            Game.Run("/click Upgrade #1");
            Game.Run("/click Lock #1");
            data = SeidrData.Load(Forge.Sword, false);
            Assert.Equal(2, data.Slots[0].Tier);
            Assert.True(data.Locks[0]);
            // The upgrade and then the lock are both paid from the same 200 dust.
            Assert.Equal(200 - cost - EnchantService.LockCost, Forge.Dust);
            // A locked slot offers Unlock in place of Lock.
            Assert.Contains("[Unlock #1]", Game.Run("/screen"));
        }
        finally { Forge.Reset(); }
    }

    [Fact]
    public void AffixQualityReadsTheSameAtAnotherAffixPower()
    {
        float power = Settings.AffixPower.Value;
        try
        {
            Forge.Enchanted(6);
            Forge.Open("Affixes", "[D] Iron sword");
            // Gathers every "quality ..." token on the screen, in order.
            string Quality() => string.Join(", ", Regex.Matches(Game.Run("/screen"), @"quality \S+").Select(m => m.Value));
            string normal = Quality();
            Assert.Matches(@"quality [1-9]\d?%", normal);
            Settings.AffixPower.Value = 2f;
            // Clicking the item redraws the panel under power 2, and the quality text must be
            // unchanged.
            Game.Run("/click [D] Iron sword");
            Assert.Equal(normal, Quality());
        }
        finally
        {
            Settings.AffixPower.Value = power;
            Forge.Reset();
        }
    }

    [Fact]
    public void ALoadedCopyChangedWithoutSavingLeavesTheItemAsStored()
    {
        try
        {
            Forge.Enchanted(6);
            // Slots are compared through their string form, as stored on the sword.
            string stored = string.Join(",", SeidrData.Load(Forge.Sword, false).Slots);
            SeidrData copy = SeidrData.Load(Forge.Sword, false);
            copy.Level = 20;
            // The copy is raised to +20 so an affix upgrade succeeds on it. Without Save, the
            // stored slots must not change.
            Assert.True(copy.TryUpgradeRandomAffix());
            Assert.Equal(stored, string.Join(",", SeidrData.Load(Forge.Sword, false).Slots));
        }
        finally { Forge.Reset(); }
    }

    [Fact]
    public void SalvageTabSalvagesAnItemAndTrophiesIntoDust()
    {
        try
        {
            // Both yields are read before salvage removes the items.
            int value = EnchantService.SalvageValue(Actions.FindItem("SwordBronze"));
            TrophySalvage.TryGetYield(Actions.FindItem("TrophyDeer"), out int deer);
            Forge.Open("Salvage", "[E] Bronze sword");
            Game.Run("/click Salvage item");
            Assert.Null(Actions.FindItem("SwordBronze"));
            Assert.Equal(value, Forge.Dust);
            Game.Run("/click Trophy salvage");
            Assert.Contains("[Salvage: Deer trophy]", Game.Run("/screen"));
            // The two deer trophies go one per click, so dust ends at value plus twice the deer
            // yield.
            Game.Run("/click Salvage: Deer trophy");
            Game.Run("/click Salvage: Deer trophy");
            Assert.Null(Actions.FindItem("TrophyDeer"));
            Assert.Equal(value + 2 * deer, Forge.Dust);
        }
        finally
        {
            Forge.Reset();
            // The salvaged sword and both trophies are given back for later tests.
            Game.Run("/give SwordBronze");
            Game.Run("/give TrophyDeer 2");
        }
    }

    [Fact]
    public void SummaryTabShowsTheBonusesAndSynergiesOfWornGear()
    {
        try
        {
            Forge.Enchanted(6);
            // The summary lists worn gear only, so the sword is equipped.
            Game.Run("/equip SwordIron");
            Forge.Open("Summary", "[D] Iron sword");
            string screen = Game.Run("/screen");
            Assert.Contains("Bonuses of worn gear:", screen);
            Assert.DoesNotContain("Worn gear gives no affix bonuses.", screen);
            Assert.Contains("Iron sword +6: ", screen);
        }
        finally { Forge.Reset(); }
    }

    [Fact]
    public void ForgePlaysItsSynthesisedSounds()
    {
        try
        {
            // Only sounds from here on count, in order: opening, the successful enchant and the
            // trophy salvage; the tab clicks add none.
            int before = UnityEngine.EngineHost.Played.Count;
            UnityEngine.Random.InitState(1);
            Game.Run("seidr scroll D 1");
            Forge.Open("Enchant", "[D] Iron sword");
            Game.Run("/click Enchant with scroll D");
            Game.Run("/click Salvage");
            Game.Run("/click Trophy salvage");
            Game.Run("/click Salvage: Boar trophy");
            Assert.Equal(new[] { "seidr_open", "seidr_success", "seidr_salvage" }, UnityEngine.EngineHost.Played.Skip(before).Select(p => p.Clip.name));
        }
        finally
        {
            Forge.Reset();
            // The salvaged boar trophy is given back.
            Game.Run("/give TrophyBoar");
        }
    }

    [Fact]
    public void EnchantFailuresShowTheirOutcomeMessageAndSound()
    {
        try
        {
            // With safety 20, the +19 failure is safe and keeps 19. With safety 3 it drops a
            // level. A blessed scroll holds even with destroy on, and a normal scroll with destroy
            // on destroys the sword.
            Assert.Equal(("Safe level.", 19, "seidr_safe_fail"), Fail(false, safety: 20, destroy: false));
            Assert.Equal(("Level dropped to +18.", 18, "seidr_fail"), Fail(false, safety: 3, destroy: false));
            Assert.Equal(("The blessing held.", 19, "seidr_safe_fail"), Fail(true, safety: 3, destroy: true));
            Assert.Equal(("Iron sword was destroyed.", -1, "seidr_destroy"), Fail(false, safety: 3, destroy: true));
        }
        finally
        {
            // Safety 3 and no destroy are set again, and a destroyed sword is replaced.
            Settings.SafetyLevel.Value = 3;
            Settings.DestroyOnFailure.Value = false;
            Forge.Reset();
            if (Forge.Sword == null) Game.Run("/give SwordIron");
        }
    }

    /// <summary>One enchant at +19 that fails (seeded); the message part, the level after it (-1: gone) and the sound.</summary>
    private static (string, int, string) Fail(bool blessed, int safety, bool destroy)
    {
        // Each call starts from a clean sword, since one test calls Fail four times.
        Forge.Reset();
        Settings.SafetyLevel.Value = safety;
        Settings.DestroyOnFailure.Value = destroy;
        Forge.Enchanted(19);
        Game.Run(blessed ? "seidr blessed D 1" : "seidr scroll D 1");
        Forge.Open("Enchant", "[D] Iron sword");
        int before = UnityEngine.EngineHost.Played.Count;
        // Enchanted seeds the affixes with 19, so the roll is reseeded with 5 just before the
        // click to make it fail.
        UnityEngine.Random.InitState(5);
        Game.Run(blessed ? "/click With blessed scroll D" : "/click Enchant with scroll D");
        string screen = Game.Run("/screen");
        Assert.True(screen.Contains("FAIL"), screen);
        // Exactly one of the four outcome messages may appear.
        string message = new[] { "Safe level.", "Level dropped to +18.", "The blessing held.", "Iron sword was destroyed." }.Single(screen.Contains);
        // Forge.Sword reads null once the sword is destroyed, giving -1; Single demands exactly
        // one sound since the count taken before.
        return (message, Forge.Sword == null ? -1 : SeidrData.Load(Forge.Sword, false).Level, UnityEngine.EngineHost.Played.Skip(before).Single().Clip.name);
    }

    [Fact]
    public void EnchantNeedsAScrollOfTheItemsTier()
    {
        try
        {
            Game.Run("seidr scroll E 1");
            Forge.Open("Enchant", "[D] Iron sword");
            // Only an E scroll is held for the D item: the enchant is refused, the level stays 0
            // and the E scroll is kept.
            Game.Run("/click Enchant with scroll D");
            Assert.Contains("A scroll D (Swamp) is required.", Game.Run("/screen"));
            Assert.Equal(0, SeidrData.Load(Forge.Sword, false).Level);
            Assert.NotNull(Actions.FindItem("Enchanting scroll E"));
        }
        finally { Forge.Reset(); }
    }

    [Fact]
    public void EnchantStopsAtMaxLevel()
    {
        try
        {
            // The top reachable level is the smaller of the MaxLevel setting and the tier-D cap.
            Forge.Enchanted(UnityEngine.Mathf.Min(Settings.MaxLevel.Value, Scrolls.Cap(ScrollTier.D)));
            Game.Run("seidr scroll D 1");
            Forge.Open("Enchant", "[D] Iron sword");
            Assert.Contains("Maximum level reached.", Game.Run("/screen"));
            Game.Run("/click Enchant with scroll D");
            Assert.Contains("The item is already at maximum level.", Game.Run("/screen"));
            // The refused enchant keeps its scroll.
            Assert.Contains("Scrolls D: 1", Game.Run("/screen"));
        }
        finally { Forge.Reset(); }
    }

    [Theory]
    [InlineData("Reroll", "Reroll #1")]
    [InlineData("Affixes", "Lock #1")]
    public void RerollAndLockNeedDust(string tab, string button)
    {
        try
        {
            Forge.Enchanted(6);
            string before = string.Join(",", SeidrData.Load(Forge.Sword, false).Slots.Select(a => a?.Id));
            // 10 dust is short of both the reroll and the lock price, so neither may happen or
            // charge.
            Game.Run("seidr dust 10");
            Forge.Open(tab, "[D] Iron sword");
            Game.Run("/click " + button);
            SeidrData after = SeidrData.Load(Forge.Sword, false);
            Assert.Equal(before, string.Join(",", after.Slots.Select(a => a?.Id)));
            Assert.False(after.Locks[0]);
            Assert.Equal(10, Forge.Dust);
        }
        finally { Forge.Reset(); }
    }

    [Fact]
    public void SalvageRefusesAnEquippedItem()
    {
        try
        {
            Game.Run("/equip ArmorBronzeChest");
            Forge.Open("Salvage", "[E] Bronze plate cuirass");
            Assert.Contains("The item is worn: unequip it first.", Game.Run("/screen"));
            Game.Run("/click Salvage item");
            Assert.Contains("Unequip the item first.", Game.Run("/screen"));
            Assert.NotNull(Actions.FindItem("ArmorBronzeChest"));
            Assert.Equal(0, Forge.Dust);
        }
        finally { Forge.Reset(); }
    }

    [Fact]
    public void RerollAllKeepsALockedAffix()
    {
        try
        {
            Forge.Enchanted(6);
            SeidrData data = SeidrData.Load(Forge.Sword, false);
            // Slot 0 is locked and saved, so the panel offers no single reroll for it.
            data.Locks[0] = true;
            data.Save(Forge.Sword);
            string locked = data.Slots[0].Id;
            Game.Run("seidr dust 200");
            Forge.Open("Reroll", "[D] Iron sword");
            Assert.DoesNotContain("[Reroll #1]", Game.Run("/screen"));
            Game.Run("/click Reroll all");
            Assert.Equal(locked, SeidrData.Load(Forge.Sword, false).Slots[0].Id);
            // Reroll all costs one RerollCost and keeps the locked id.
            Assert.Equal(200 - EnchantService.RerollCost, Forge.Dust);
        }
        finally { Forge.Reset(); }
    }
}

/// <summary>What the forge tests set up and put back.</summary>
internal static class Forge
{
    /// <summary>
    /// Looked up on each use; after salvage or destruction it reads null.
    /// </summary>
    public static ItemDrop.ItemData Sword => Actions.FindItem("SwordIron");

    public static int Dust => ItemFactory.CountDust(GameWorld.Player.GetInventory());

    /// <summary>Opens the window on <paramref name="tab"/> with the item of <paramref name="item"/> picked.</summary>
    public static void Open(string tab, string item)
    {
        // Each click must answer "clicked", so a wrong tab or item name fails here.
        Game.Run("seidr ui");
        Assert.Contains("clicked", Game.Run("/click " + tab));
        Assert.Contains("clicked", Game.Run("/click " + item));
    }

    /// <summary>The iron sword at <paramref name="level"/>, its affixes caught up.</summary>
    public static void Enchanted(int level)
    {
        // Seeding by level gives the same affixes for a level in every run.
        UnityEngine.Random.InitState(level);
        SeidrData data = SeidrData.Load(Sword, false);
        data.Level = level;
        // Each call adds at most one affix; the loop stops once the level's slots are filled.
        while (data.AddAffixIfNeeded(Sword)) { }
        data.Save(Sword);
    }

    /// <summary>Closes the window, takes scrolls and dust, unequips and clears every item.</summary>
    public static void Reset()
    {
        ForgePanel.Instance.Close();
        Inventory inventory = GameWorld.Player.GetInventory();
        // A copy is iterated because dust and scrolls are removed from the list inside the loop.
        foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
        {
            if (ItemFactory.IsDust(item) || Scrolls.TryRead(item, out _)) { inventory.RemoveItem(item); continue; }
            if (item.m_equipped) GameWorld.Player.UnequipItem(item);
            // Clearing custom data removes the seidr keys, so every item is left unenchanted.
            item.m_customData.Clear();
        }
        // Runs one engine frame before the test goes on.
        UnityEngine.EngineHost.Frame();
    }
}
