/*
 * Derives a scroll tier and an item category from lowercase prefab names for pack items, and
 * builds a text report of how well ItemCatalog's built-in table covers the game's ObjectDB.
 * TryGetTier sends names ending in _tw to one keyword ladder and names starting with ss_ to
 * another; GuessCategory classifies only _tw names. Both ladders test keyword groups from the
 * highest tier downwards and stop at the first hit, so a name holding keywords from two groups
 * gets the higher tier. Describe reads ObjectDB.instance and ItemCatalog and returns the report as
 * a string.
 */
namespace SeidrEnchanting;

internal static class ModSupport
{
    /// <summary>
    /// Fallback tier for unknown mod items, guessed from the prefab name.
    /// </summary>
    internal static bool TryGetTier(string prefab, out ScrollTier tier)
    {
        // tier is E whenever false is returned, so a caller that ignores the result still gets the
        // lowest tier.
        tier = ScrollTier.E;
        if (string.IsNullOrEmpty(prefab)) return false;

        // The name is lowercased once so that every later ordinal test matches _TW, _tw or any
        // mixed case.
        string n = prefab.ToLowerInvariant();
        if (n.EndsWith("_tw", System.StringComparison.Ordinal))
            return TryTherzieTier(n, out tier);
        // The _tw test comes first, so a name that both starts with ss_ and ends in _tw is handled
        // only by the _tw ladder.
        if (n.StartsWith("ss_", System.StringComparison.Ordinal))
            return TrySouthsilTier(n, out tier);
        return false;
    }

    /// <summary>
    /// Returns Auto for a null or empty name, for any name not ending in _tw, and for _tw names
    /// that match no rule. For example, ShieldBronzeBanded_TW gives Shield, while BombSpirit_TW
    /// starts with bomb and gives Auto.
    /// </summary>
    internal static ItemCategory GuessCategory(string prefab)
    {
        if (string.IsNullOrEmpty(prefab)) return ItemCategory.Auto;

        string n = prefab.ToLowerInvariant();
        if (!n.EndsWith("_tw", System.StringComparison.Ordinal)) return ItemCategory.Auto;

        // These exclusions run before every other rule, so a name starting with one of these words
        // stays Auto even if it also contains shield or an armor word.
        if (Starts(n, "arrow", "bolt", "bomb", "mead", "rune", "mat_", "se_", "piece_",
            "ancientscroll", "amethyst", "diamond", "emerald", "onyx", "sapphire", "topaz",
            "pelt", "scraps", "essence", "fang"))
            return ItemCategory.Auto;

        // shield is matched anywhere in the name and is tested before armor, so an armor-prefixed
        // name containing shield still comes out as Shield.
        if (Contains(n, "shield")) return ItemCategory.Shield;
        // Armor is matched by prefix, or by armorchest or armorlegs anywhere in the name; helmets,
        // capes and belts all count as armor.
        if (Starts(n, "helmet", "armor", "cape", "belt") || Contains(n, "armorchest", "armorlegs"))
            return ItemCategory.Armor;

        // Matching is by start of name, so axe, battleaxe and pickaxe each need their own entry.
        // throw covers the ThrowAxe names, and dual covers the DualKnife, DualSword, DualScythe
        // and Dualaxe names.
        if (Starts(n, "axe", "atgeir", "bastard", "battleaxe", "battlehammer", "bow", "blade",
            "claymore", "crossbow", "cudgel", "dual", "fist", "greatbow", "greatclub", "knife",
            "lance", "mace", "pickaxe", "scythe", "sledge", "spear", "sword", "throw", "trident",
            "warpike", "staff"))
            return ItemCategory.Weapon;

        return ItemCategory.Auto;
    }

    /// <summary>
    /// First matching group wins. For example, helmethunteriron_tw contains both iron and hunter,
    /// but the D group is tested before the E groups, so it gets D. Likewise
    /// helmetfenrircarapace_tw hits carapace at A before fenrir at C.
    /// </summary>
    private static bool TryTherzieTier(string name, out ScrollTier tier)
    {
        tier = ScrollTier.E;

        if (Contains(name, "tyranium"))
        {
            tier = ScrollTier.SPlus;
            return true;
        }

        if (Contains(name, "flametal", "ashlands", "asksvin", "charred", "fader", "niedhogg",
            "dyrnwyn", "slayer", "splitner", "berzerkr", "eldner", "ripper", "demonic",
            "bloodthirst", "vampiric", "scimitar", "sacrifice", "destruction", "capeash"))
        {
            tier = ScrollTier.S;
            return true;
        }

        if (Contains(name, "carapace", "dvergr", "demolisher", "queen", "rotten", "mistwalker",
            "krom", "jotun", "skullsplittur", "spinesnap", "arbalest", "feather", "mage", "eitr",
            "softtissue", "yggdrasil", "himminafl", "skoll", "legion"))
        {
            tier = ScrollTier.A;
            return true;
        }

        // Besides the listed words, any name containing bm anywhere lands in B;
        // armorhunterchestbm_tw is one such name.
        if (Contains(name, "blackmetal", "padded", "linen", "lox", "needle", "berserkerundead",
            "bjornundead", "yagluth", "bold") ||
            ContainsToken(name, "bm") || Contains(name, "bm"))
        {
            tier = ScrollTier.B;
            return true;
        }

        if (Contains(name, "silver", "wolf", "fenrir", "drake", "crystal", "draugr", "obsidian",
            "moder", "ullr", "vidar"))
        {
            tier = ScrollTier.C;
            return true;
        }

        if (Contains(name, "iron", "root", "banded", "huntsman", "elderbark", "serpent",
            "bonemass", "viper", "wrench", "greatclub", "chitin", "elder", "bone", "trollbone",
            "bear", "ymir", "warrior"))
        {
            tier = ScrollTier.D;
            return true;
        }

        // The last two groups both give E. A name that matches neither returns false, with tier
        // left at E.
        if (Contains(name, "bronze", "troll", "finewood", "copper", "leather", "razorback",
            "trollblack", "stag", "eikthyr"))
        {
            tier = ScrollTier.E;
            return true;
        }

        if (Contains(name, "flint", "wood", "club", "rag", "deerhide", "hunter", "rogue", "vigorous"))
        {
            tier = ScrollTier.E;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Same first-hit ladder, from SPlus down, for ss_ names only. Built-in names without the ss_
    /// prefix never reach this method.
    /// </summary>
    private static bool TrySouthsilTier(string name, out ScrollTier tier)
    {
        tier = ScrollTier.E;

        if (Contains(name, "storr", "dragonlord", "frode", "wshelm", "wschest", "wslegs"))
        {
            tier = ScrollTier.SPlus;
            return true;
        }

        if (Contains(name, "korok"))
        {
            tier = ScrollTier.S;
            return true;
        }

        // wraith is also a substring of lightwraith, so lightwraith names are kept out here and
        // fall through to the D group below. As a result ss_wraithhelm gets S and
        // ss_lightwraithhelm gets D.
        if (Contains(name, "wraith") && !Contains(name, "lightwraith"))
        {
            tier = ScrollTier.S;
            return true;
        }

        if (Contains(name, "ashcape", "heavybear", "valk", "warlord", "stjude", "lagi"))
        {
            tier = ScrollTier.S;
            return true;
        }

        if (Contains(name, "barb", "serpentcape"))
        {
            tier = ScrollTier.B;
            return true;
        }

        if (Contains(name, "lightwraith"))
        {
            tier = ScrollTier.D;
            return true;
        }

        if (Contains(name, "cape_boar"))
        {
            tier = ScrollTier.E;
            return true;
        }

        return false;
    }

    /// <summary>
    /// If ObjectDB is not set up yet or has no item list, returns a single not-ready line instead
    /// of the report.
    /// </summary>
    internal static string Describe()
    {
        var db = ObjectDB.instance;
        if (db == null || db.m_items == null)
            return "[Mods] ObjectDB ещё не готов — отчёт недоступен.";

        int gear = 0, tw = 0, twCovered = 0, cah = 0, cahCovered = 0, ss = 0, ssCovered = 0;
        int other = 0, otherKnown = 0;
        var missing = new System.Collections.Generic.List<string>();
        // Holds every non-null prefab name, equipment or not, compared case-insensitively. It is
        // used later to find built-in names the database lacks.
        var present = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        for (int idx = 0; idx < db.m_items.Count; idx++)
        {
            var go = db.m_items[idx];
            if (go == null) continue;
            present.Add(go.name);

            var drop = go.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData?.m_shared == null) continue;
            // Only items whose type passes IsEquipment are counted as gear and checked against the
            // catalog.
            if (!IsEquipment(drop.m_itemData.m_shared.m_itemType)) continue;

            gear++;
            string name = go.name;
            bool known = ItemCatalog.IsBuiltIn(name);

            // _CAH is tested before _TW and ss_, so each gear item lands in exactly one bucket.
            // Uncovered items from the three families go to missing, while uncovered items of any
            // other kind are only counted.
            if (name.EndsWith("_CAH", System.StringComparison.OrdinalIgnoreCase))
            {
                cah++;
                if (known) cahCovered++;
                else missing.Add(name);
            }
            else if (name.EndsWith("_TW", System.StringComparison.OrdinalIgnoreCase))
            {
                tw++;
                if (known) twCovered++;
                else missing.Add(name);
            }
            else if (name.StartsWith("ss_", System.StringComparison.OrdinalIgnoreCase))
            {
                ss++;
                if (known) ssCovered++;
                else missing.Add(name);
            }
            else
            {
                other++;
                if (known) otherKnown++;
            }
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"[Mods] снаряжения в ObjectDB: {gear}.");
        sb.AppendLine($"[Mods] Therzie (_TW): {tw}, покрыто встроенным списком: {twCovered}.");
        sb.AppendLine($"[Mods] CAH (_CAH): {cah}, покрыто встроенным списком: {cahCovered}.");
        sb.AppendLine($"[Mods] Southsil (ss_): {ss}, покрыто встроенным списком: {ssCovered}.");
        sb.AppendLine($"[Mods] прочие предметы: {other}, из них встроенных: {otherKnown}.");

        if (missing.Count == 0)
            sb.Append("[Mods] непокрытых модовых предметов нет.");
        else
        {
            sb.Append($"[Mods] непокрытых: {missing.Count}.");
            // At most 12 missing names are printed, then an ellipsis if more remain. For 15
            // missing, the count 15 is shown, followed by 12 names and " ...".
            int shown = System.Math.Min(12, missing.Count);
            for (int i = 0; i < shown; i++) sb.Append($" {missing[i]}");
            if (missing.Count > shown) sb.Append(" ...");
            sb.Append(" (добавьте в AdditionalItems.txt при необходимости)");
        }

        var absent = new System.Collections.Generic.List<string>();
        // Lists built-in names absent from ObjectDB, but only for families with at least one gear
        // item present. A family whose count is 0 therefore adds nothing here.
        foreach (string name in ItemCatalog.BuiltInNames)
        {
            // Built-ins ending in neither _TW nor _CAH are treated as the ss_ family, because many
            // of its names carry no ss_ marker.
            bool inPack =
                (tw > 0 && name.EndsWith("_TW", System.StringComparison.OrdinalIgnoreCase)) ||
                (cah > 0 && name.EndsWith("_CAH", System.StringComparison.OrdinalIgnoreCase)) ||
                (ss > 0 && !name.EndsWith("_TW", System.StringComparison.OrdinalIgnoreCase) &&
                 !name.EndsWith("_CAH", System.StringComparison.OrdinalIgnoreCase));

            if (inPack && !present.Contains(name)) absent.Add(name);
        }

        if (absent.Count > 0)
        {
            // The section above ends with Append and no newline, so a line break is added before
            // this section starts.
            sb.AppendLine();
            sb.Append($"[Mods] встроенных записей нет в ObjectDB: {absent.Count} " +
                "(возможно, эти предметы отключены в моде).");
            // At most 10 absent names are printed, followed by an ellipsis when more exist.
            int shown = System.Math.Min(10, absent.Count);
            for (int i = 0; i < shown; i++) sb.Append($" {absent[i]}");
            if (absent.Count > shown) sb.Append(" ...");
        }

        return sb.ToString();
    }

    /// <summary>
    /// One- and two-handed weapons (including the left-hand variant), bows, shields, helmets,
    /// chests, legs and shoulder items count as gear. Every other type returns false.
    /// </summary>
    private static bool IsEquipment(ItemDrop.ItemData.ItemType type)
    {
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Ordinal prefix test that returns true on the first matching prefix, and false when none
    /// match or the list is empty.
    /// </summary>
    private static bool Starts(string value, params string[] prefixes)
    {
        for (int i = 0; i < prefixes.Length; i++)
            if (value.StartsWith(prefixes[i], System.StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Ordinal substring test that returns true on the first part found, and false when none are
    /// found or the list is empty.
    /// </summary>
    private static bool Contains(string value, params string[] parts)
    {
        for (int i = 0; i < parts.Length; i++)
            if (value.IndexOf(parts[i], System.StringComparison.Ordinal) >= 0) return true;
        return false;
    }

    /// <summary>
    /// Turns spaces into underscores and wraps the value in underscores, then looks for _token_.
    /// This way a token matches only between separators or at either end; for example, x_bm_tw
    /// becomes _x_bm_tw_, which contains _bm_.
    /// </summary>
    private static bool ContainsToken(string value, string token) =>
        ("_" + value.Replace(" ", "_") + "_").IndexOf("_" + token + "_", System.StringComparison.Ordinal) >= 0;
}
