using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;

namespace SeidrEnchanting
{
    /// <summary>
    /// Per-prefab tier list loaded from BepInEx/config/SeidrEnchanting/ItemTiers.txt.
    /// The file is written with the vanilla table the first time the mod runs and can
    /// be edited freely; mods that add new items are matched by name as a fallback.
    /// </summary>
    public static class ItemTiers
    {
        static readonly Dictionary<string, ScrollTier> Map =
            new Dictionary<string, ScrollTier>(StringComparer.OrdinalIgnoreCase);
        static bool _loaded;

        // Shared item data -> prefab name. m_itemData.m_dropPrefab can be null for
        // inventory items, so this lookup is the reliable path for them.
        static readonly Dictionary<ItemDrop.ItemData.SharedData, string> SharedNames =
            new Dictionary<ItemDrop.ItemData.SharedData, string>();

        internal static void Initialize()
        {
            Load();
        }

        public static string ConfigPath =>
            Path.Combine(Path.Combine(Paths.ConfigPath, "SeidrEnchanting"), "ItemTiers.txt");

        public static ScrollTier TierOf(ItemDrop.ItemData item)
        {
            return TryGet(item, out ScrollTier t) ? t : ScrollTier.E;
        }

        public static bool TryGet(ItemDrop.ItemData item, out ScrollTier tier)
        {
            tier = ScrollTier.E;
            if (item == null) return false;
            Load();

            string prefab = PrefabName(item);
            // The prefab name is tried first; the shared display name is only a second key, so
            // both go through the same resolution chain.
            if (!string.IsNullOrEmpty(prefab) && TryResolve(prefab, out tier)) return true;

            // Fall back to the shared item name without its $item_ prefix.
            if (item.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name))
            {
                string n = item.m_shared.m_name;
                // Only a leading "$item_" is removed here; Guess strips it anywhere in the string.
                if (n.StartsWith("$item_", StringComparison.OrdinalIgnoreCase))
                    n = n.Substring("$item_".Length);
                if (TryResolve(n, out tier)) return true;
            }

            return false;
        }

        // Lookup order: item catalog (with the mod item registrations) -> tier map (file and
        // built-in defaults) -> heuristics for other mods' gear.
        static bool TryResolve(string prefab, out ScrollTier tier)
        {
            // The catalogue overrides both the file and the built-in table; editing the file has
            // no effect on prefabs the catalogue knows.
            if (ItemCatalog.TryGetTier(prefab, out tier)) return true;
            if (Map.TryGetValue(prefab, out tier)) return true;
            if (ModSupport.TryGetTier(prefab, out tier)) return true;
            return Guess(prefab, out tier);
        }

        public static string PrefabName(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            // The drop prefab wins when present; the shared-data map is only consulted when it is
            // null.
            if (item.m_dropPrefab != null) return item.m_dropPrefab.name;
            Load();
            // Returns null until RebuildShared has run with an item database, since SharedNames
            // starts empty.
            return item.m_shared != null && SharedNames.TryGetValue(item.m_shared, out string n) ? n : null;
        }

        /// <summary>
        /// Rescans the item database for shared-data to prefab mappings.
        /// </summary>
        public static void RebuildShared(ObjectDB db)
        {
            if (db == null || db.m_items == null) return;
            // Cleared first so mappings from a previous database do not survive a rebuild.
            SharedNames.Clear();
            foreach (var go in db.m_items)
            {
                if (go == null) continue;
                var drop = go.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                // If several prefabs share one SharedData instance, the last one in m_items wins.
                SharedNames[drop.m_itemData.m_shared] = go.name;
            }
        }

        public static List<string> NamesOf(ScrollTier tier)
        {
            Load();
            var list = new List<string>();
            // Only reads Map, so items resolved through the catalogue, mod registrations or
            // guessing are not listed or counted.
            foreach (var kv in Map)
                if (kv.Value == tier) list.Add(kv.Key);
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        /// <summary>Number of prefabs currently assigned to the given tier.</summary>
        public static int CountOf(ScrollTier tier)
        {
            // Builds and sorts the full list on each call, so cost grows with the size of Map.
            return NamesOf(tier).Count;
        }

        static void Load()
        {
            if (_loaded) return;
            // Set before any work so a failure below, or a re-entrant call from AddDefaults or
            // ModItems.Register, never triggers a second load; a failed load is not retried.
            _loaded = true;

            // Defaults are registered in code first; the file then adds to or
            // overrides them.
            AddDefaults();

            try
            {
                string path = ConfigPath;
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // The file is written only when absent, and its content comes from Map, so it
                // holds the defaults; ModItems.Register adds to the item catalogue, not to Map.
                if (!File.Exists(path))
                {
                    // Written as UTF-8 without a byte-order mark, so the Cyrillic header survives
                    // and the first line is not prefixed with BOM bytes.
                    File.WriteAllText(path, BuildDefaultFile(), new UTF8Encoding(false));
                    Plugin.Log.LogInfo($"Список тиров создан: {path}");
                }
                ReadFile(path);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Не удалось прочитать ItemTiers.txt: {e.Message}");
            }
        }

        static void ReadFile(string path)
        {
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                // Both "#" and "//" start whole-line comments; a "#" later in the line is handled
                // after the tier key.
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("//")) continue;

                // Either ':' or '=' separates the tier from the list; the first of them on the
                // line wins.
                int separator = line.IndexOfAny(new[] { ':', '=' });
                // Also rejects a line starting with the separator, which has no tier key.
                if (separator <= 0) continue;

                string key = line.Substring(0, separator).Trim();
                // Lines with an unknown tier key are skipped silently rather than mapped to a
                // default tier.
                if (!IsTierToken(key)) continue;

                ScrollTier tier = Scrolls.TierFrom(key);

                string list = line.Substring(separator + 1);
                // Trailing "#" comments are cut from the list; "//" is not treated as a comment
                // here.
                int comment = list.IndexOf('#');
                if (comment >= 0) list = list.Substring(0, comment);

                foreach (string part in list.Split(','))
                {
                    string name = part.Trim();
                    // A name listed under several tiers ends up in the last one read, because
                    // later assignments overwrite earlier ones.
                    if (name.Length > 0) Map[name] = tier;
                }
            }
        }

        internal static bool IsTierToken(string token)
        {
            for (int t = 0; t < Scrolls.Letters.Length; t++)
                if (token.Equals(Scrolls.Letters[t], StringComparison.OrdinalIgnoreCase) ||
                    token.Equals(Scrolls.Tokens[t], StringComparison.OrdinalIgnoreCase)) return true;
            // "SPlus" is accepted in addition to the letters and tokens in Scrolls, so the enum
            // name also works as a key.
            return token.Equals("SPlus", StringComparison.OrdinalIgnoreCase);
        }

        static string BuildDefaultFile()
        {
            var sb = new StringBuilder();
            sb.AppendLine("# Seidr Enchanting — тиры предметов по биомам.");
            sb.AppendLine("# Формат: <тир>: Prefab1, Prefab2, ...");
            sb.AppendLine("# Тиры: E Луга и Чёрный лес, D Болота, C Горы, B Равнины,");
            sb.AppendLine("#       A Туманные земли, S Пепельные земли, S+ Северные земли.");
            sb.AppendLine("# Предмет должен быть в списке своего тира. Свиток того же тира");
            sb.AppendLine("# зачаровывает его до +20. Модовые предметы без списка определяются");
            sb.AppendLine("# по названию (bronze, iron, silver, blackmetal, carapace, flametal...).");
            sb.AppendLine();

            foreach (ScrollTier t in Scrolls.All)
            {
                sb.AppendLine("# " + Scrolls.Letter(t) + " — " + Scrolls.BiomeRu[(int)t]);
                sb.Append(Scrolls.Letter(t)).Append(": ");
                var names = new List<string>();
                // Each tier is written on one line as a sorted, comma-separated list, which
                // ReadFile parses back into the same Map entries.
                foreach (var kv in Map) if (kv.Value == t) names.Add(kv.Key);
                names.Sort(StringComparer.OrdinalIgnoreCase);
                sb.AppendLine(string.Join(", ", names));
                sb.AppendLine();
            }
            return sb.ToString();
        }

        static void Add(ScrollTier tier, params string[] names)
        {
            // Null or empty names are skipped so they never become keys; a repeated name moves to
            // the latest tier.
            foreach (string n in names) if (!string.IsNullOrEmpty(n)) Map[n] = tier;
        }

        // Built-in vanilla tier table; mod items are registered afterwards.
        static void AddDefaults()
        {
            // E — Луга и Чёрный лес
            Add(ScrollTier.E, "Club", "AxeStone", "AxeFlint", "SpearFlint", "KnifeFlint", "AxeEarly",
                "SledgeStagbreaker", "KnifeButcher", "FistBjornClaw", "ShieldWood", "ShieldWoodTower",
                "Bow", "PickaxeAntler", "ArmorRagsChest", "ArmorRagsLegs", "HelmetLeather",
                "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide");

            // E — Бронза / сетохин / берсерк
            Add(ScrollTier.E, "KnifeCopper", "AtgeirBronze", "AxeBronze", "MaceBronze", "SpearBronze",
                "SwordBronze", "ShieldBronzeBuckler", "ShieldBoneTower", "BowFineWood", "PickaxeBronze",
                "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide",
                "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs",
                "HelmetBerserkerHood", "ArmorBerserkerChest", "ArmorBerserkerLegs");

            // D — Болота
            Add(ScrollTier.D, "AtgeirIron", "AxeIron", "MaceIron", "SledgeIron", "SwordIron",
                "SpearElderbark", "KnifeChitin", "ShieldBanded", "ShieldIronBuckler", "ShieldIronTower",
                "ShieldSerpentscale", "BowHuntsman", "PickaxeIron",
                "HelmetIron", "ArmorIronChest", "ArmorIronLegs", "HelmetRoot", "ArmorRootChest", "ArmorRootLegs");

            // C — Горы
            Add(ScrollTier.C, "KnifeSilver", "SwordSilver", "MaceSilver", "SpearWolfFang", "BattleaxeCrystal",
                "FistFenrirClaw", "ShieldSilver", "BowDraugrFang", "HelmetDrake",
                "ArmorWolfChest", "ArmorWolfLegs", "CapeWolf", "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs");

            // B — Равнины
            Add(ScrollTier.B, "AtgeirBlackmetal", "SwordBlackmetal", "AxeBlackMetal", "BattleaxeBlackmetal",
                "MaceNeedle", "FistBjornUndeadClaw", "KnifeBlackMetal", "ShieldBlackmetal", "ShieldBlackmetalTower",
                "PickaxeBlackMetal",
                "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves",
                "HelmetBerserkerUndead", "ArmorBerserkerUndeadChest", "ArmorBerserkerUndeadLegs",
                "CapeLinen", "CapeLox");

            // A — Туманные земли
            Add(ScrollTier.A, "AtgeirHimminAfl", "THSwordKrom", "SwordMistwalker", "AxeJotunBane",
                "BattleaxeSkullSplittur", "SledgeDemolisher", "SpearCarapace", "KnifeSkollAndHati",
                "ShieldCarapaceBuckler", "ShieldCarapace",
                "BowSpineSnap", "CrossbowArbalest", "StaffFireball", "StaffIceShards", "StaffSkeleton",
                "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs",
                "HelmetMage", "ArmorMageChest", "ArmorMageLegs", "CapeFeather");

            // S — Пепельные земли (включая Niedhogg, Slayer, Splitner, Berzerkr, Eldner, Flametal)
            Add(ScrollTier.S,
                // Niedhogg: Sword -> Blood/Lightning/Nature by variant
                "SwordNiedhogg", "SwordNiedhoggBlood", "SwordNiedhoggLightning", "SwordNiedhoggNature", "SwordDyrnwyn",
                // Slayer by variant
                "THSwordSlayer", "THSwordSlayerBlood", "THSwordSlayerNature", "THSwordSlayerLightning",
                // Splitner by variant
                "SpearSplitner", "SpearSplitner_Blood", "SpearSplitner_Nature", "SpearSplitner_Lightning",
                // Berzerkr by variant
                "AxeBerzerkr", "AxeBerzerkrBlood", "AxeBerzerkrLightning", "AxeBerzerkrNature",
                // Eldner by variant
                "MaceEldner", "MaceEldnerBlood", "MaceEldnerLightning", "MaceEldnerNature",
                // Shields
                "ShieldFlametal", "ShieldFlametalTower",
                // Bows / crossbows by variant
                "BowAshlands", "BowAshlandsBlood", "BowAshlandsRoot", "BowAshlandsStorm",
                "CrossbowRipper", "CrossbowRipperBlood", "CrossbowRipperLightning", "CrossbowRipperNature",
                // Staves by variant
                "StaffClusterbomb", "StaffGreenRoots", "StaffLightning", "StaffRedTroll",
                // Gear
                "HelmetAshlandsMediumHood", "ArmorAshlandsMediumChest", "ArmorAshlandsMediumLegs",
                "HelmetMage_Ashlands", "ArmorMageChest_Ashlands", "ArmorMageLegs_Ashlands",
                "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs", "CapeAsksvin", "CapeAsh");

            // S+ — Северные земли
            Add(ScrollTier.SPlus, "SwordCheat", "SledgeCheat", "HelmetFishingHat",
                "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs", "HelmetDNHeavy");

            // Mod registrations go to the item catalogue, which TryResolve reads before this
            // table, so they win over a vanilla entry with the same name.
            ModItems.Register();
        }

        // Fallback for mod gear that was not added to the file or the built-in table.
        // Ordered from strongest keywords to weakest so "blackmetalpractice" lands in B,
        // not E. Anything unmatched is reported as unknown.
        static bool Guess(string rawName, out ScrollTier tier)
        {
            // Reports false on a miss but still leaves tier at E, so callers that ignore the
            // result get the weakest tier.
            tier = ScrollTier.E;
            if (string.IsNullOrEmpty(rawName)) return false;
            // Lower-cased once so every keyword below must be written in lower case; Contains
            // matches ordinally and would miss mixed-case needles.
            string n = rawName.ToLowerInvariant();
            // Strips localisation markers so "$item_SwordIron" and "SwordIron" reduce to the same
            // "swordiron" before matching.
            n = n.Replace("$item_", "").Replace("$", "");

            // Order matters: the first matching group wins, so a name containing both "flametal"
            // and "iron" ends in S, and "blackmetalpractice" hits "blackmetal" in B before
            // reaching any E keyword.
            if (Contains(n, "deepnorth", "helmetdn", "storr", "_dn_", "dnheavy", "fishinghat"))
            { tier = ScrollTier.SPlus; return true; }
            if (Contains(n, "flametal", "ashlands", "asksvin", "charred", "niedhogg", "dyrnwyn",
                "slayer", "splitner", "berzerkr", "eldner", "ripper", "staffclusterbomb",
                "staffgreenroots", "stafflightning", "staffredtroll", "capeash"))
            { tier = ScrollTier.S; return true; }

            // Other mods' boss-themed weapon lines.
            if (Contains(n, "demonic", "bloodthirst", "vampiric", "scimitar", "scythe",
                "fader", "queen", "yagluth", "moder"))
            { tier = ScrollTier.S; return true; }

            // Checked before the B and E groups so names with "mage" or "feather" are not pulled
            // down by a weaker keyword that also appears in them.
            if (Contains(n, "carapace", "dvergr", "mistwalker", "krom", "jotun", "skullsplittur",
                "demolisher", "spinesnap", "arbalest", "feather", "mage", "eitr", "softtissue",
                "yggdrasil", "himminafl", "skoll"))
            { tier = ScrollTier.A; return true; }

            if (Contains(n, "blackmetal", "padded", "linen", "lox", "needle",
                "berserkerundead", "bjornundead"))
            { tier = ScrollTier.B; return true; }

            if (Contains(n, "silver", "wolf", "fenrir", "drake", "crystal", "draugr",
                "obsidian", "chitin"))
            { tier = ScrollTier.C; return true; }

            // Checked before the E group because names like "bonemass" also contain "bone", which
            // would otherwise put them in E.
            if (Contains(n, "iron", "root", "banded", "huntsman", "elderbark", "serpent",
                "bonemass", "viper", "wrench", "greatclub"))
            { tier = ScrollTier.D; return true; }

            if (Contains(n, "bronze", "troll", "finewood", "bone", "copper"))
            { tier = ScrollTier.E; return true; }

            // Early-game gear with no better match goes to E explicitly.
            if (Contains(n, "flint", "wood", "eikthyr", "club", "rag", "leather", "deerhide"))
            { tier = ScrollTier.E; return true; }

            // Unmatched names stay unresolved so TryGet can report the item as unknown rather than
            // inventing a tier.
            return false;
        }

        static bool Contains(string haystack, params string[] needles)
        {
            for (int i = 0; i < needles.Length; i++)
                if (haystack.IndexOf(needles[i], StringComparison.Ordinal) >= 0) return true;
            return false;
        }
    }
}
