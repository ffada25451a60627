/*
 * Starts the example as a separate run in a fresh directory and checks that the plugin loads,
 * writes its config and data files, and reads edits to them on the next start. The number of
 * cfg.Bind calls in src/Settings.cs must match the number of key lines in the written config. It
 * also checks the Harmony patches in this process.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace SeidrEnchanting.Tests;

[Collection("game")]
public sealed class LoadTests
{
    [Fact]
    public void LoaderLoadsPluginWithItsSettingsFilesAndPatches()
    {
        string dir = Game.NewDir();
        string first = Game.Example(dir, "seidr\n/quit\n");
        Assert.Contains("Seidr Enchanting v0.9.9 загружен. Кузня: Y, команды: seidr help.", first);
        Assert.Contains("seidr scroll", first);

        string config = Path.Combine(dir, "BepInEx", "config", "calreza.seidr.enchanting.cfg");
        string settingsSource = File.ReadAllText(Path.Combine(FindRepo(), "src", "Settings.cs"));
        int bound = Regex.Matches(settingsSource, @"cfg\.Bind\(").Count;
        // Expects one "key = value" line per bound setting.
        Assert.Equal(bound, File.ReadAllLines(config).Count(l => Regex.IsMatch(l, @"^\w+ = ")));

        File.WriteAllText(config, File.ReadAllText(config).Replace("Hotkey = Y", "Hotkey = U"));
        string tiers = Path.Combine(dir, "BepInEx", "config", "SeidrEnchanting", "ItemTiers.txt");
        Assert.Contains("SwordIron", File.ReadAllText(tiers));
        // SwordIron is taken out of its tier list and put under B, which the second run must
        // report.
        File.WriteAllText(tiers, File.ReadAllText(tiers).Replace("SwordIron, ", "") + "\nB: SwordIron\n");
        string extra = Path.Combine(dir, "BepInEx", "config", "SeidrEnchanting", "AdditionalItems.txt");
        File.AppendAllText(extra, "\nArmorBronzeChest = A, cape\n");

        string second = Game.Example(dir, "seidr tier\n/equip ArmorBronzeChest\nseidr item\n/quit\n");
        Assert.Contains("Кузня: U", second);
        Assert.Contains("SwordIron: tier B", second);
        Assert.Contains("  Tier: A (Mistlands)", second);
        Assert.Contains("  Category: Cloak, affix pool: CLOAK", second);
    }

    [Fact]
    public void PatchesAreApplied()
    {
        Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(ItemDrop.ItemData) && m.Name == "GetTooltip");
        Assert.True(Harmony.GetAllPatchedMethods().Count() > 40);
    }

    internal static string FindRepo()
    {
        string dir = System.AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "SeidrEnchanting.sln"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }
}
