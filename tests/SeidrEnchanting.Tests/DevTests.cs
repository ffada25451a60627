/*
 * Checks the dev switches by starting the example game for each case in a fresh folder, with a
 * console script and command-line flags. Each test then reads the returned log, or the files
 * written under BepInEx/SeidrShots in that folder. InOrder is the shared check: the expected
 * fragments must appear in the given order, each after the end of the one before.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SeidrEnchanting.Tests;

/// <summary>The dev switches: each run from the game's command line through the example's start, in its own process.</summary>
public sealed class DevTests
{
    /// <summary>The folder the routines write to, in the game folder.</summary>
    private static string Shots(string dir) => Path.Combine(dir, "BepInEx", "SeidrShots");

    /// <summary>Each of the '|'-separated <paramref name="lines"/> is in <paramref name="output"/>, in that order.</summary>
    private static void InOrder(string output, string lines)
    {
        // The search always starts past the end of the last match, so fragments can't overlap or
        // go backwards. For output "ba" and lines "a|b", "a" is found at 1, the search moves to 2
        // and "b" fails.
        int at = 0;
        foreach (string line in lines.Split('|'))
        {
            int next = output.IndexOf(line, at);
            Assert.True(next >= 0, $"'{line}' missing or out of order in:\n{output}");
            at = next + line.Length;
        }
    }

    [Theory]
    [InlineData("", "create character SeidTest|OnCharacterStart|create world SeidrAuto")]
    [InlineData("-seidr-character Bjorn -seidr-world Midgard", "create character Bjorn|OnCharacterStart|selected character Bjorn|create world Midgard")]
    public void AutostartDrivesTheStartMenuIntoAGame(string names, string steps)
    {
        // Empty entries are dropped, so an empty names string passes only -seidr-autostart.
        string[] args = new[] { "-seidr-autostart" }.Concat(names.Split(' ', System.StringSplitOptions.RemoveEmptyEntries)).ToArray();
        string output = Game.Example(Game.NewDir(), "/inv\n/quit\n", args);
        // The game part (item database, player) is built by the menu's start-game call, after the menu steps.
        InOrder(output, "Chainloader startup complete|[Dev] autostart: OnStartGame|" + string.Join("|", steps.Split('|').Select(s => "[Dev] autostart: " + s)) +
                        "|[Dev] autostart: OnWorldStart|Создано предметов мода|(0,0) Iron sword x1");
    }

    [Theory]
    [InlineData("-seidr-gift", "[Gift] выдан набор|Blackmetal sword x1 +20|Draugr fang x1 +20|Padded cuirass x1 +20|Blackmetal shield x1 +20|Lox cape x1 +20|Runic Dust x500")]
    [InlineData("-seidr-vfxgift", "[VfxGift] тир S: выдано 7 из 7|Berzerkr axe x1 +20|Slayer x1 +20|Runic Dust x675")]
    [InlineData("-seidr-vfxgift -seidr-tier B", "[VfxGift] тир B: выдано 1 из 1|Blackmetal sword x1 +20|Runic Dust x525")]
    public void GiftGivesItsSet(string flags, string lines)
    {
        // The flags go to the example split on spaces, and the inventory printout must list the
        // set in order.
        InOrder(Game.Example(Game.NewDir(), "/inv\n/quit\n", flags.Split(' ')), lines);
    }

    [Theory]
    [InlineData("-seidr-test", "[Dev] test: начало автотеста|без потребителя 0|patch audit: накладок|проблем 0|[Dev] live HP и полоса|сломано 0|не срабатывает 0|[Dev] pickup scroll:")]
    [InlineData("-seidr-fixes", "понижений уровня 0|клещ 0 до фикса: tamed=False|клещ 0 после MakeTame: tamed=True|враждебен игроку=False|[Fixes] done")]
    public void SelfTestLogsItsResultsWithNoFailure(string flag, string lines)
    {
        // The run must log its result lines in order and contain none of the failure, error or
        // exception markers checked below.
        string output = Game.Example(Game.NewDir(), "/quit\n", flag);
        InOrder(output, lines);
        Assert.DoesNotContain("НЕ РАБОТАЕТ", output);
        Assert.DoesNotContain("[Error", output);
        Assert.DoesNotContain("Exception", output);
    }

    [Theory]
    [InlineData("-seidr-vfxshot", "[Shot] кадр в игре готов", "fire_axe|frost_axe|lightning_axe|nature_sword|blood_sword|fire_sword|rune_axe")]
    [InlineData("-seidr-backshot", "[BackShot] готово", "back_items")]
    [InlineData("-seidr-lootshot", "[Loot] готово", "loot-beam-wide|loot-beam-close|loot-beam-dust")]
    [InlineData("-seidr-test -seidr-ui -seidr-shot", "[Dev] скриншоты панели", "forge-panel|forge-reroll|forge-affixes|forge-salvage|forge-summary|forge-armor|forge-flash-ok|forge-flash-fail|forge-roulette|forge-roulette-end")]
    public void CaptureWritesItsPngFiles(string flags, string done, string names)
    {
        string dir = Game.NewDir();
        // The completion line must be in the log before any file is checked.
        Assert.Contains(done, Game.Example(dir, "/quit\n", flags.Split(' ')));
        // The first eight bytes of each named file must equal the listed sequence. A file shorter
        // than eight bytes yields fewer and fails.
        foreach (string name in names.Split('|'))
            Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, File.ReadAllBytes(Path.Combine(Shots(dir), name + ".png")).Take(8));
    }

    [Theory]
    [InlineData("-seidr-vfxdump", "[Dump] готово", "vfx-dump.txt", "# VFX dump|== Семейства доноров ==|-- SwordDyrnwyn")]
    [InlineData("-seidr-vfxaudit", "[Audit] готово", "vfx-audit.txt", "# Аудит донорских эффектов|# с более чем 40 системами: 0")]
    [InlineData("-seidr-vfxstress", "[Stress] готово", "vfx-stress.txt", "# донор: THSwordSlayer|гигант 170000 ед.: систем=1|# максимум систем")]
    [InlineData("-seidr-backdump", "[Back] готово", "back-dump.txt", "== Узлы скелета|== Хотбар ==|prefab=SwordIron")]
    public void DumpOrAuditWritesItsTextFile(string flag, string done, string file, string lines)
    {
        string dir = Game.NewDir();
        Assert.Contains(done, Game.Example(dir, "/quit\n", flag));
        // The report file in the shots folder must contain its section lines in the given order.
        InOrder(File.ReadAllText(Path.Combine(Shots(dir), file)), lines);
    }
}
