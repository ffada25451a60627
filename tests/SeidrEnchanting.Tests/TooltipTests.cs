/*
 * Checks tooltip text for each kind of item, enchanted gear, synergy and maximum level, Russian
 * texts and the level-in-name option. Each test runs console commands and compares /tip, /inv and
 * /hover output. Each test gets its own PlayerReset. Dispose restores the language and name
 * options before disposing it.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace SeidrEnchanting.Tests;

[Collection("game")]
public sealed class TooltipTests : IDisposable
{
    /// <summary>
    /// Indexed by affix tier; index 0 stays empty.
    /// </summary>
    private static readonly string[] Roman = { "", "I", "II", "III", "IV", "V" };
    private readonly PlayerReset _reset = new();

    public void Dispose()
    {
        Settings.Russian.Value = false;
        Settings.ShowLevelInName.Value = true;
        _reset.Dispose();
    }

    [Theory]
    [InlineData("seidr scroll B", "Enchanting scroll B", "\n<color=#E8C46A>◆ Enchanting scroll B · Plains</color>\n<color=#8A8F98>Only fits tier B items.</color>")]
    [InlineData("seidr blessed C", "Blessed scroll C", "\n<color=#7FA8E8>◆ Blessed scroll C · Mountains</color>\n<color=#FFD37A>+{0} p.p. to the chance; no level loss on failure. Consumed.</color>")]
    [InlineData("seidr dust 10", "Runic", "\n<color=#8A8F98>Used for rerolls and blessed scrolls in the Forge (Y)</color>")]
    [InlineData("", "TrophyDeer", "\n<color=#D4AF37>◆ Forge salvage: +6 runic dust</color>")]
    [InlineData("", "SwordBronze", "\n<color=#6FCF8B>◆ Tier E · Meadows and Black Forest</color> <color=#8A8F98>· requires a E scroll</color>\n<color=#8A8F98>Not enchanted yet.</color>")]
    [InlineData("", "Coins", "Stack: 5/50")]
    public void EachKindOfItemGetsItsLines(string give, string item, string ending)
    {
        if (give.Length > 0) Game.Run(give);
        // Coins are added straight from the item database, five of them for the "Stack: 5/50"
        // line.
        if (item == "Coins") PlayerReset.Inv.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 5);
        string tip = Game.Run("/tip " + item);
        // Only the blessed row holds a {0}, which becomes the blessed bonus without decimals; the
        // other endings pass through Format unchanged.
        Assert.EndsWith(string.Format(ending, EnchantService.BlessedBonus.ToString("0")), tip.TrimEnd());
        // A plain item gets no coloured lines.
        if (item == "Coins") Assert.DoesNotContain("<color", tip);
    }

    [Fact]
    public void EnchantedGearShowsLevelChanceAffixesLockAndUpgrade()
    {
        Game.Run("/equip SwordIron");
        Game.Run("seidr level 7");
        ItemDrop.ItemData sword = PlayerReset.Item("SwordIron");
        SeidrData data = SeidrData.Load(sword, false);
        // Slot 0 is locked, so its line must end with the lock mark.
        data.Locks[0] = true;
        data.Save(sword);

        string tip = Game.Run("/tip SwordIron");
        Assert.StartsWith($"<color={SeidrName.ColorOf(7)}>Iron sword <b>+7</b></color>\n", tip);
        Assert.Contains("\n<color=#D4AF37>— ENCHANTED +7 —</color>\n<color=#8A8F98>Chance for +8: 55%</color>\n<color=#A9B0BB>Affixes:</color>", tip);
        Affix[] affixes = data.Slots.Where(a => a != null).ToArray();
        Assert.Equal(Affixes.SlotsForLevel(7), affixes.Length);
        for (int i = 0; i < affixes.Length; i++)
        {
            string colour = "#" + ColorUtility.ToHtmlStringRGB(Affixes.RarityColor(Affixes.Def(affixes[i].Id).Rarity));
            Assert.Contains($"\n<color={colour}>● {Affixes.Name(affixes[i])} {Roman[affixes[i].Tier]}</color> <color=#8A8F98>{Affixes.Describe(affixes[i])}</color>"
                + (i == 0 ? " <color=#FFD37A>◆</color>\n" : "\n"), tip);
        }
        // The upgrade line quotes the cheapest affix below tier II. When there is none, -1 leaves
        // the line out.
        int cost = affixes.Where(a => a.Tier < 2).Select(EnchantService.UpgradeCost).DefaultIfEmpty(-1).Min();
        Assert.EndsWith("\n<color=#8A8F98>Affix cap: tier II</color>" + (cost < 0 ? "" : $"\n<color=#D4AF37>◆ Upgrade: from {cost} dust</color>") + "\n", tip);

        Assert.Contains("Iron sword x1 +7 [equipped] badge: +7", Game.Run("/inv"));
        Assert.Equal("Iron sword <b>+7</b>", SeneaLUI.Inv.Tips.ForItem(sword).Title);
        Game.Run("/drop SwordIron");
        string hover = Game.Run("/hover Iron sword");
        Assert.StartsWith("Iron sword +7\n", hover);
        // The dropped sword's hover shows +7 once, not repeated.
        Assert.Single(Regex.Matches(hover, @"\+7"));
    }

    [Fact]
    public void SynergyAndMaximumLevel()
    {
        Game.Run("seidr gift");
        // After the gift, the black metal sword shows Maximum level in place of a chance, a
        // synergy line and no upgrade offer.
        string tip = Game.Run("/tip SwordBlackmetal");
        Assert.Contains("\n<color=#8A8F98>Maximum level</color>\n", tip);
        Assert.DoesNotContain("Chance for", tip);
        Assert.Contains($"\n<color=#6DE39A><b>{Affixes.SynergyText(SeidrData.Load(PlayerReset.Item("SwordBlackmetal"), false).Slots, false)}</b></color>", tip);
        Assert.Contains("Synergy: slashing school", tip);
        Assert.DoesNotContain("Upgrade:", tip);
    }

    [Fact]
    public void RussianTexts()
    {
        Settings.Russian.Value = true;
        Game.Run("seidr scroll D");
        Game.Run("seidr level 3");
        Assert.Contains("◆ Свиток заточки D · Болота</color>\n<color=#8A8F98>Подходит только предметам тира D.</color>", Game.Run("/tip Enchanting"));
        string tip = Game.Run("/tip SwordIron");
        Assert.Contains("◆ Тир D · Болота</color> <color=#8A8F98>· нужен свиток D</color>", tip);
        Assert.Contains("— ЗАТОЧЕН +3 —</color>\n<color=#8A8F98>Шанс +4: ", tip);
        Assert.Contains("Потолок аффиксов: тир I", tip);
    }

    [Fact]
    public void ShowLevelInNameOffLeavesNamesAlone()
    {
        // With the option off, the level stays out of the tooltip title, the item title and the
        // hover name.
        Settings.ShowLevelInName.Value = false;
        Game.Run("seidr level 5");
        Assert.StartsWith("Iron sword\n", Game.Run("/tip SwordIron"));
        Assert.Equal("Iron sword", SeneaLUI.Inv.Tips.ForItem(PlayerReset.Item("SwordIron")).Title);
        Game.Run("/drop SwordIron");
        Assert.StartsWith("Iron sword\n", Game.Run("/hover Iron sword"));
    }
}
