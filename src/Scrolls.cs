/*
 * Describes the enchanting-scroll tiers and converts them between enum values, text tokens,
 * display strings and item custom data. Each tier is an integer index into the parallel Letters,
 * Tokens, Colors and biome-name arrays. Lookups clamp that index, so out-of-range values land on
 * the first or last entry. TryRead decodes the marker string stored on an item and uses the
 * version key to tell current markers from older ones, whose letters are remapped through
 * MigrateLegacy. Display and description text is chosen on each call from the Russian setting.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting;

/// <summary>
/// Свитки заточек.
///
/// Шестеричная линейка:
/// - E: луга и тёмный лес;
/// - D: болота;
/// - C: горы;
/// - B: равнины;
/// - A: туманные земли;
/// - S: пепельные земли.
///
/// S+ добавляет северные земли.
/// </summary>
public static class Scrolls
{
    /// <summary>
    /// Custom-data key that holds the scroll marker, either a bare token or a kind word plus token
    /// such as "blessed:C"; see TryRead.
    /// </summary>
    public const string MarkerKey = "seidr.scroll";
    /// <summary>
    /// Custom-data key for the marker format version; TryRead treats values of 3 or more as the
    /// current format.
    /// </summary>
    public const string VersionKey = "seidr.scroll.v";
    public const string CurrentVersion = "3";
    public const int MaxLevel = 20;

    /// <summary>
    /// Array positions and ScrollTier integer values are used interchangeably: TierFrom casts i to
    /// ScrollTier and the lookups cast the tier to int. All these arrays must therefore keep the
    /// order E, D, C, B, A, S, S+.
    /// </summary>
    public static readonly ScrollTier[] All =
    {
        ScrollTier.E, ScrollTier.D, ScrollTier.C, ScrollTier.B,
        ScrollTier.A, ScrollTier.S, ScrollTier.SPlus
    };

    public static readonly string[] Letters = { "E", "D", "C", "B", "A", "S", "S+" };
    /// <summary>
    /// Same as Letters except that S+ is written SP; this form goes into prefab names.
    /// </summary>
    public static readonly string[] Tokens = { "E", "D", "C", "B", "A", "S", "SP" };
    public static readonly string[] Colors = { "#6FCF8B", "#4FBFB0", "#7FA8E8", "#E8C46A", "#B07CFF", "#FF7A45", "#7FF0FF" };

    public static readonly string[] BiomeRu =
    {
        "Луга и Чёрный лес", "Болота", "Горы", "Равнины", "Туманные земли",
        "Пепельные земли", "Северные земли"
    };

    public static readonly string[] BiomeEn =
    {
        "Meadows and Black Forest", "Swamp", "Mountains", "Plains", "Mistlands",
        "Ashlands", "Deep North"
    };

    public static int Cap(ScrollTier tier)
    {
        return MaxLevel;
    }

    public static string Letter(ScrollTier tier)
    {
        // Clamping maps any value past the end, for example (ScrollTier)9, to "S+", and any
        // negative value to "E".
        return Letters[Mathf.Clamp((int)tier, 0, Letters.Length - 1)];
    }

    public static string Token(ScrollTier tier)
    {
        return Tokens[Mathf.Clamp((int)tier, 0, Tokens.Length - 1)];
    }

    public static string Color(ScrollTier tier)
    {
        return Colors[Mathf.Clamp((int)tier, 0, Colors.Length - 1)];
    }

    public static string BiomeName(ScrollTier tier)
    {
        return Settings.Russian.Value
            ? BiomeRu[Mathf.Clamp((int)tier, 0, BiomeRu.Length - 1)]
            : BiomeEn[Mathf.Clamp((int)tier, 0, BiomeEn.Length - 1)];
    }

    public static int Index(ScrollTier tier)
    {
        return (int)tier;
    }

    public static ScrollTier TierFrom(string value)
    {
        // Null or empty input falls back to tier E, as does any text that matches nothing below.
        if (string.IsNullOrEmpty(value))
            return ScrollTier.E;

        value = value.Trim();
        // Each position is tried as both letter and token, case-insensitively and after trimming.
        // So " s+ ", "sp" and "S+" all give SPlus, while "s" gives S.
        for (int i = 0; i < Letters.Length; i++)
        {
            if (string.Equals(Letters[i], value, StringComparison.OrdinalIgnoreCase))
                return (ScrollTier)i;
            if (string.Equals(Tokens[i], value, StringComparison.OrdinalIgnoreCase))
                return (ScrollTier)i;
        }

        // Also accepts the enum name "SPlus", which neither array contains.
        if (value.Equals("SPlus", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("S+", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("SP", StringComparison.OrdinalIgnoreCase))
        {
            return ScrollTier.SPlus;
        }

        return ScrollTier.E;
    }

    public static ScrollTier ForBiome(Heightmap.Biome biome)
    {
        switch (biome)
        {
            case Heightmap.Biome.Meadows:
            case Heightmap.Biome.BlackForest:
                return ScrollTier.E;
            case Heightmap.Biome.Swamp:
            // Ocean shares tier D with Swamp.
            case Heightmap.Biome.Ocean:
                return ScrollTier.D;
            case Heightmap.Biome.Mountain:
                return ScrollTier.C;
            case Heightmap.Biome.Plains:
                return ScrollTier.B;
            case Heightmap.Biome.Mistlands:
                return ScrollTier.A;
            case Heightmap.Biome.AshLands:
                return ScrollTier.S;
            case Heightmap.Biome.DeepNorth:
                return ScrollTier.SPlus;
            // Any biome not listed, including combined or unknown flag values, gets tier E.
            default:
                return ScrollTier.E;
        }
    }

    public static string PrefabName(ScrollInfo info)
    {
        // For example, a blessed SPlus scroll is "SeidrBlessedScroll_SP" and a plain tier C scroll
        // is "SeidrScroll_C".
        return info.Blessed
            ? "SeidrBlessedScroll_" + Token(info.Tier)
            : "SeidrScroll_" + Token(info.Tier);
    }

    public static string DisplayName(ScrollInfo info)
    {
        bool ru = Settings.Russian.Value;
        string letter = Letter(info.Tier);

        if (info.Blessed)
            return ru ? "Благословлённый свиток " + letter : "Blessed scroll " + letter;

        return ru ? "Свиток заточки " + letter : "Enchanting scroll " + letter;
    }

    public static string Description(ScrollInfo info)
    {
        bool ru = Settings.Russian.Value;
        string biome = BiomeName(info.Tier);

        if (info.Blessed)
        {
            return ru
                ? "Гарантирует успех одной попытки зачарования предмета тира " + Letter(info.Tier) + " (" + biome + ").\n"
                  + "Свиток расходуется при использовании."
                : "Guarantees one successful enchant attempt on a tier " + Letter(info.Tier) + " (" + biome + ") item.\n"
                  + "The scroll is consumed on use.";
        }

        return ru
            ? "Зачаровывает оружие, броню или щит тира " + Letter(info.Tier) + " (" + biome + ") до +" + MaxLevel + ".\n"
              + "Не подходит для предметов других тиров."
            : "Enchants a weapon, armor or shield of tier " + Letter(info.Tier) + " (" + biome + ") up to +" + MaxLevel + ".\n"
              + "Does not work on items of other tiers.";
    }

    public static bool TryRead(ItemDrop.ItemData item, out ScrollInfo info)
    {
        info = default;
        if (item == null || item.m_customData == null)
            return false;
        if (!item.m_customData.TryGetValue(MarkerKey, out string raw) || string.IsNullOrEmpty(raw))
            return false;

        // The marker is split on ':'. When the first part is a kind word (armor, weapon, blessed)
        // and a second part exists, the second part is the tier token; for example, "weapon:B"
        // gives "B".
        string[] p = raw.Split(':');
        string token = p[0];
        if (p.Length > 1 && (p[0] == "armor" || p[0] == "weapon" || p[0] == "blessed"))
            token = p[1];

        // The current format needs the version key to parse as an integer of at least 3; a missing
        // or non-numeric version counts as legacy.
        bool modern = item.m_customData.TryGetValue(VersionKey, out string v) &&
                      int.TryParse(v, out int vi) && vi >= 3;
        bool blessed = false;
        // Only current-format markers can be blessed, and any part equal to "blessed" marks one.
        // For example, "blessed:C" with version 3 reads as blessed tier C.
        if (modern)
        {
            for (int i = 0; i < p.Length; i++)
            {
                if (string.Equals(p[i], "blessed", StringComparison.OrdinalIgnoreCase))
                {
                    blessed = true;
                    break;
                }
            }
        }

        // Legacy tokens are shifted onto the current scale; for example, a legacy "weapon:A"
        // becomes tier C and is never blessed.
        if (!modern)
            token = MigrateLegacy(token);

        info = new ScrollInfo(TierFrom(token), blessed);
        return true;
    }

    /// <summary>
    /// Tokens not in the table, such as "S+" or "SP", pass through unchanged and are resolved by
    /// TierFrom.
    /// </summary>
    private static string MigrateLegacy(string token)
    {
        switch (token.ToUpperInvariant())
        {
            case "D": return "E";
            case "C": return "E";
            case "B": return "D";
            case "A": return "C";
            case "S": return "S";
            case "F": return "E";
            case "E": return "E";
            default: return token;
        }
    }

}
