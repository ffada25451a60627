/*
 * Turns an enchanted weapon's affixes or elemental bonuses into a look, turns a look and a weapon
 * kind into an ordered list of donor prefab names, and sorts emitters by name for the copier.
 * PickLook chooses the look. DonorsFor feeds the Donors and Fallbacks tables through AddNames,
 * which keeps each name once. FollowsWeapon and SpreadsAlongWeapon strip the engine's copy suffix
 * with BaseName before matching the fixed name lists. The remaining methods return fixed per-look
 * multipliers, with a default for any other look, including null. The tables are filled when the
 * type initializes and are only read afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeidrEnchanting;

// The looks an enchantment's effect may take, and the game's weapon variants each look's effect is
// copied from.
internal static class DonorLooks
{
    /// <summary>
    /// Looks are compared with == and used as ordinal, case-sensitive keys, so a look must equal
    /// one of these strings exactly, unlike affix ids, which AffixLooks matches ignoring case.
    /// </summary>
    public const string Fire = "Dyrnwyn";
    public const string Frost = "Frostfire";
    public const string Lightning = "Storming";
    public const string Nature = "Primal";
    public const string Blood = "Bleeding";

    // Which look an affix gives a weapon.
    private static readonly Dictionary<string, string> AffixLooks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["hellfire_burn"] = Fire,
        ["chain_combustion"] = Fire,
        ["seismic_slam"] = Fire,
        ["triumphant_strike"] = Fire,
        ["catalyst_wet"] = Fire,
        ["frostbite_strike"] = Frost,
        ["absolute_zero_aura"] = Frost,
        ["ymirs_warmth"] = Frost,
        ["deep_breath_water"] = Frost,
        ["thors_voice"] = Lightning,
        ["harpooner_static"] = Lightning,
        ["storm_shield_buff"] = Lightning,
        ["warp_field_deflect"] = Lightning,
        ["rooting_strike"] = Nature,
        ["vermin_host"] = Nature,
        ["earth_shaker"] = Nature,
        ["spike_armor_return"] = Nature,
        ["bloodlust"] = Blood,
        ["soul_reaper"] = Blood,
        ["decay_strike"] = Blood,
        ["leech_touch"] = Blood,
        ["phoenix_rise"] = Blood,
        ["last_stand_shield"] = Blood,
    };

    // The donor prefabs of each look, by the kind of weapon.
    private static readonly Dictionary<string, Dictionary<DonorKind, string>> Donors
        = new Dictionary<string, Dictionary<DonorKind, string>>
    {
        [Frost] = DeepNorth("FrostFire"),
        ["Thunderblood"] = DeepNorth("BloodLightning"),
        [Blood] = Ashlands("SwordNiedhoggBlood", "THSwordSlayerBlood", "MaceEldnerBlood", "SpearSplitner_Blood", "BowAshlandsBlood", "CrossbowRipperBlood"),
        [Lightning] = Ashlands("SwordNiedhoggLightning", "THSwordSlayerLightning", "MaceEldnerLightning", "SpearSplitner_Lightning", "BowAshlandsStorm", "CrossbowRipperLightning"),
        [Nature] = Ashlands("SwordNiedhoggNature", "THSwordSlayerNature", "MaceEldnerNature", "SpearSplitner_Nature", "BowAshlandsRoot", "CrossbowRipperNature"),
        [Fire] = new Dictionary<DonorKind, string> { [DonorKind.Sword] = "SwordDyrnwyn" },
    };

    // Where a look has no variant of the weapon asked after, the nearest kinds to try instead.
    private static readonly Dictionary<DonorKind, DonorKind[]> Fallbacks = new Dictionary<DonorKind, DonorKind[]>
    {
        [DonorKind.Sword] = new[] { DonorKind.Greatsword, DonorKind.Knife },
        [DonorKind.Greatsword] = new[] { DonorKind.Sword },
        [DonorKind.Knife] = new[] { DonorKind.Sword },
        [DonorKind.Axe] = new[] { DonorKind.Battleaxe, DonorKind.Mace },
        [DonorKind.Battleaxe] = new[] { DonorKind.Axe, DonorKind.Sledge, DonorKind.Mace },
        [DonorKind.Mace] = new[] { DonorKind.Sledge },
        [DonorKind.Sledge] = new[] { DonorKind.Mace },
        [DonorKind.Spear] = new[] { DonorKind.Atgeir },
        [DonorKind.Atgeir] = new[] { DonorKind.Spear },
        [DonorKind.Staff] = new[] { DonorKind.Atgeir, DonorKind.Spear },
        [DonorKind.Bow] = new[] { DonorKind.Crossbow },
        [DonorKind.Crossbow] = new[] { DonorKind.Bow },
    };

    // Emitters that trace the weapon's surface, and emitters that are spread in rings along it.
    private static readonly string[] Followers = { "flames", "fx_Torch_Basic", "Burny vfx", "Clouds", "Spores", "Spores_World", "soft cloud", "vfx_BloodHit 1", "blood drip", "Sparcs", "Splats" };
    /// <summary>
    /// Names are matched after BaseName, so "Swirls (2)" counts as a spreader but "swirls" does
    /// not.
    /// </summary>
    private static readonly string[] Spreaders = { "Swirls", "Lightning" };

    /// <summary>
    /// Covers eleven kinds but not Staff, so a staff asking for these looks gets its name from
    /// Fallbacks, trying Atgeir and then Spear.
    /// </summary>
    private static Dictionary<DonorKind, string> DeepNorth(string variant)
    {
        return new Dictionary<DonorKind, string>
        {
            [DonorKind.Sword] = "SwordGold_" + variant,
            [DonorKind.Greatsword] = "THSwordGold_" + variant,
            [DonorKind.Knife] = "KnifeGold_" + variant,
            [DonorKind.Axe] = "AxeGold_" + variant,
            [DonorKind.Battleaxe] = "BattleaxeGold_" + variant,
            [DonorKind.Mace] = "MaceGold_" + variant,
            [DonorKind.Sledge] = "SledgeGold_" + variant,
            [DonorKind.Spear] = "SpearGold_" + variant,
            [DonorKind.Atgeir] = "AtgeirGold_" + variant,
            [DonorKind.Bow] = "BowGold_" + variant,
            [DonorKind.Crossbow] = "CrossbowGold_" + variant,
        };
    }

    /// <summary>
    /// Only six kinds have their own name here; for example an Axe asking for Lightning finds
    /// nothing for Axe or Battleaxe, so the Mace name comes first and the sweep appends the rest.
    /// </summary>
    private static Dictionary<DonorKind, string> Ashlands(string sword, string greatsword, string mace, string spear, string bow, string crossbow)
    {
        return new Dictionary<DonorKind, string>
        {
            [DonorKind.Sword] = sword,
            [DonorKind.Greatsword] = greatsword,
            [DonorKind.Mace] = mace,
            [DonorKind.Spear] = spear,
            [DonorKind.Bow] = bow,
            [DonorKind.Crossbow] = crossbow,
        };
    }

    // The donor names for a look, best first: the weapon's own kind, then its fallbacks, then any
    // other kind the look has, each name once.
    public static List<string> DonorsFor(string look, DonorKind kind)
    {
        var names = new List<string>();
        // A null or unknown look gives an empty list rather than null.
        if (look == null || !Donors.TryGetValue(look, out Dictionary<DonorKind, string> donors))
        {
            return names;
        }

        // For DonorKind.None there is no own entry and no fallback, so only the sweep below fills
        // the list; with Fire that yields just the one sword name.
        AddNames(kind, donors, names);
        if (Fallbacks.TryGetValue(kind, out DonorKind[] fallbacks))
        {
            foreach (DonorKind other in fallbacks)
            {
                AddNames(other, donors, names);
            }
        }

        // Then any of them at all, in the order of the enum.
        foreach (DonorKind other in Enum.GetValues(typeof(DonorKind)))
        {
            // AddNames skips names already present, so this sweep only appends the kinds not
            // covered above, and each of the look's names ends up in the list once.
            AddNames(other, donors, names);
        }

        return names;
    }

    // The look of the strongest affix that has one; failing that, that of the strongest elemental
    // bonus, or none where there is no bonus to speak of.
    public static string PickLook(SeidrData data, Bonuses bonuses)
    {
        string look = null;
        float best = 0f;
        if (data != null && data.Slots != null)
        {
            for (int i = 0; i < data.Slots.Length; ++i)
            {
                Affix affix = data.Slots[i];
                // Since best starts at 0 and the test is >=, an affix with a negative value is
                // never picked, and on equal values the later slot wins: frostbite_strike at 3
                // followed by bloodlust at 3 gives Blood.
                if (affix != null && AffixLooks.TryGetValue(affix.Id, out string affixLook) && affix.Value >= best)
                {
                    best = affix.Value;
                    look = affixLook;
                }
            }
        }

        if (look != null)
        {
            return look;
        }

        float fire = bonuses.Fire;
        float frost = bonuses.Frost;
        float lightning = bonuses.Lightning;
        float poison = bonuses.Poison;
        float strongest = Mathf.Max(fire, Mathf.Max(frost, Mathf.Max(lightning, poison)));
        // Bonuses all at or below 0.01, including all negative, give no look.
        if (strongest <= 0.01f)
        {
            return null;
        }

        // Ties are settled in the order frost, lightning, poison: fire 2 and frost 2 give Frost,
        // and Fire is returned only when fire alone is strongest.
        if (Mathf.Approximately(strongest, frost))
        {
            return Frost;
        }

        if (Mathf.Approximately(strongest, lightning))
        {
            return Lightning;
        }

        if (Mathf.Approximately(strongest, poison))
        {
            // A poison bonus is shown with the Nature look.
            return Nature;
        }

        return Fire;
    }

    public static bool FollowsWeapon(string emitterName)
    {
        return Array.IndexOf(Followers, BaseName(emitterName)) >= 0;
    }

    public static bool SpreadsAlongWeapon(string emitterName)
    {
        return Array.IndexOf(Spreaders, BaseName(emitterName)) >= 0;
    }

    // The emitter's name without the " (n)" the engine appends to copies.
    private static string BaseName(string emitterName)
    {
        // Null or empty becomes "", which is in neither name list, so such an emitter is neither
        // traced nor spread.
        if (string.IsNullOrEmpty(emitterName))
        {
            return "";
        }

        // Any trailing parenthesised part is stripped, not only a number: "Clouds (1)" and "Clouds
        // (big)" both become "Clouds".
        int suffix = emitterName.LastIndexOf(" (", StringComparison.Ordinal);
        // suffix <= 0 keeps a name that begins with " (" whole, and a name not ending in ")" is
        // also kept as it is.
        if (suffix <= 0 || !emitterName.EndsWith(")", StringComparison.Ordinal))
        {
            return emitterName;
        }

        return emitterName.Substring(0, suffix);
    }

    public static double RateBoost(string look)
    {
        // Copy multiplies the rate of every emitter that is not spread in rings by this; only
        // Blood gets 2.5.
        return look == Blood ? 2.5 : 1.0;
    }

    public static double RingRate(string look)
    {
        // Copy scales a ring emitter's rate and burst probability by this after restoring the
        // donor's own rate.
        return look == "Thunderblood" ? 0.6 : 1.0;
    }

    public static double RingLife(string look)
    {
        // Copy multiplies each ring emitter's start lifetime by this, in whichever of its constant
        // or curve modes it is set.
        return look == "Thunderblood" ? 0.6 : 1.0;
    }

    public static float SizeFactor(string look)
    {
        if (look == Frost)
        {
            return 0.45f;
        }

        if (look == Lightning)
        {
            return 0.5f;
        }

        // Frost 0.45, Lightning 0.5, every other look, and null, 0.8.
        return 0.8f;
    }

    public static float DensityFactor(string look)
    {
        if (look == Frost)
        {
            return 0.6f;
        }

        if (look == Lightning)
        {
            return 0.6f;
        }

        // Frost and Lightning 0.6, every other look, and null, 0.85.
        return 0.85f;
    }

    private static void AddNames(DonorKind kind, Dictionary<DonorKind, string> donors, List<string> names)
    {
        // A kind the look has no entry for adds nothing, and the Contains check keeps the list's
        // order of first appearance.
        if (donors.TryGetValue(kind, out string name) && !names.Contains(name))
        {
            names.Add(name);
        }
    }
}
