/*
 * Keeps the per-prefab overrides that decide whether items from other mods can be enchanted, which
 * affix pool they use and what kind of weapon they are. There are two override tables: one filled
 * in code through RegisterBuiltIn, and one read once from a text file in the config folder.
 * Resolve merges the two field by field, and the file's entries take precedence. CategoryOf turns
 * that result into a category, and the classifiers built on it (IsEligible, IsCloak, IsBackpack,
 * IsRing, IsArmor, PoolFor) fall back to slot type and name fragments when the category is Auto.
 * Load runs lazily on the first Resolve call, or earlier through Initialize.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using static ItemDrop;
using static Skills;

namespace SeidrEnchanting
{
    /// <summary>
    /// Items that are not vanilla weapons: items added by other mods.
    ///
    /// The mod decides on its own whether an item may be enchanted and which
    /// affix pool it takes, from its category or its ItemType / skill type.
    /// Where that decision is wrong, the item is listed in
    ///     config/SeidrEnchanting/AdditionalItems.txt
    /// Entries written there win over the built-in rules.
    /// </summary>
    public static class ItemCatalog
    {
        /// <summary>
        /// Set at the start of Load, before anything is read. The load therefore runs at most once
        /// per process, even if the read throws, and it is not retried afterwards.
        /// </summary>
        private static bool _loaded;

        /// <summary>Overrides of built-in mod support (tier / category per item).</summary>
        private static readonly Dictionary<string, ItemOverride> BuiltIn =
            new Dictionary<string, ItemOverride>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Overrides loaded from this mod's own override file.</summary>
        private static readonly Dictionary<string, ItemOverride> User =
            new Dictionary<string, ItemOverride>(StringComparer.OrdinalIgnoreCase);

        internal static int BuiltInCount => BuiltIn.Count;
        /// <summary>
        /// Does not trigger Load and reads only the code-registered table, so entries from the file
        /// never count here.
        /// </summary>
        internal static bool IsBuiltIn(string prefab) => !string.IsNullOrEmpty(prefab) && BuiltIn.ContainsKey(prefab);
        internal static IEnumerable<string> BuiltInNames => BuiltIn.Keys;

        /// <summary>
        /// Loads the file right away instead of waiting for its first use.
        /// </summary>
        internal static void Initialize() => Load();

        /// <summary>
        /// Built under the BepInEx config folder. Load creates the subfolder and a commented
        /// template file when they are missing.
        /// </summary>
        public static string ConfigPath => Path.Combine(Paths.ConfigPath, "SeidrEnchanting", "AdditionalItems.txt");

        /// <summary>
        /// Always sets both tier and category. Registering the same prefab again replaces the
        /// earlier entry, and null or empty names are ignored.
        /// </summary>
        internal static void RegisterBuiltIn(string prefab, ItemCategory category, ScrollTier tier)
        {
            if (string.IsNullOrEmpty(prefab)) return;
            BuiltIn[prefab] = new ItemOverride
            {
                HasTier = true,
                Tier = tier,
                HasCategory = true,
                Category = category
            };
        }

        /// <summary>The override for a prefab, whichever list it is written in.</summary>
        internal static ItemOverride Resolve(string prefab)
        {
            // Load runs here after the null check, so the first real lookup reads the file if
            // Initialize was not called.
            if (string.IsNullOrEmpty(prefab)) return null;
            Load();
            // Both lookups leave the variable null when the key is missing. A prefab found in
            // neither table gives null, not an empty override.
            User.TryGetValue(prefab, out var user);
            BuiltIn.TryGetValue(prefab, out var builtIn);
            if (user == null && builtIn == null) return null;

            // Merging is done per field. For example, a file line "X = skip" combined with a
            // built-in entry for X at tier B and category Weapon gives category Skip from the file
            // and tier B from the built-in entry.
            var merged = new ItemOverride();
            if (user != null)
            {
                merged.HasTier = user.HasTier;
                merged.Tier = user.Tier;
                merged.HasCategory = user.HasCategory;
                merged.Category = user.Category;
            }
            // A built-in value is used only where the file entry did not set that field.
            if (!merged.HasTier && builtIn != null && builtIn.HasTier)
            {
                merged.HasTier = true;
                merged.Tier = builtIn.Tier;
            }
            if (!merged.HasCategory && builtIn != null && builtIn.HasCategory)
            {
                merged.HasCategory = true;
                merged.Category = builtIn.Category;
            }
            return merged;
        }

        /// <summary>The override tier of a prefab, when one is defined.</summary>
        public static bool TryGetTier(string prefab, out ScrollTier tier)
        {
            var o = Resolve(prefab);
            if (o != null && o.HasTier)
            {
                tier = o.Tier;
                return true;
            }
            // With no override the tier reads E, but callers should rely on the false return
            // rather than on this value.
            tier = ScrollTier.E;
            return false;
        }

        /// <summary>
        /// Who enchants the item: an explicit override first, then a built-in
        /// mod rule, then the name-based guess for unknown mods.
        /// </summary>
        public static ItemCategory CategoryOf(ItemData item)
        {
            // If the file sets "auto" for a prefab, HasCategory is true with Auto. That returns
            // Auto here and skips both the built-in category and the guess below.
            string prefab = ItemTiers.PrefabName(item);
            var o = Resolve(prefab);
            if (o != null && o.HasCategory) return o.Category;
            // Used only when neither table gives a category for the prefab.
            return ModSupport.GuessCategory(prefab);
        }

        /// <summary>
        /// Whether the item may be enchanted at all.
        ///
        /// Any category other than auto or skip allows it. In automatic mode
        /// weapons, shields, helmets, chests, legs and shoulder items are
        /// accepted; Utility items only when they read like a ring.
        /// </summary>
        public static bool IsEligible(ItemData item)
        {
            // Items with no shared data are never eligible. This guard also protects the m_shared
            // reads further down.
            if (item == null || item.m_shared == null) return false;
            switch (CategoryOf(item))
            {
                case ItemCategory.Skip: return false;
                // Only Auto goes on to the slot check. Every explicit category other than Skip
                // makes the item eligible, whatever its slot.
                case ItemCategory.Auto: break;
                default: return true;
            }
            switch (item.m_shared.m_itemType)
            {
                case ItemData.ItemType.OneHandedWeapon:
                case ItemData.ItemType.TwoHandedWeapon:
                case ItemData.ItemType.Bow:
                case ItemData.ItemType.Shield:
                case ItemData.ItemType.Helmet:
                case ItemData.ItemType.Chest:
                case ItemData.ItemType.Legs:
                case ItemData.ItemType.Shoulder:   // cloaks and backpacks
                case ItemData.ItemType.TwoHandedWeaponLeft:
                    return true;
                case ItemData.ItemType.Utility:
                    // Utility items pass only through IsRing, which calls CategoryOf again and at
                    // this point also gets Auto.
                    return IsRing(item);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Whether the item counts as a cloak: an explicit override, a built-in
        /// rule, or - for every other mod - a name that reads like a cloak.
        /// </summary>
        public static bool IsCloak(ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            var cat = CategoryOf(item);
            if (cat == ItemCategory.Cloak) return true;
            if (cat != ItemCategory.Auto) return false;
            // With the Auto category the slot type is not checked, so any item whose prefab or
            // display name contains a cloak word counts as a cloak here.
            return LooksLikeCloak(ItemTiers.PrefabName(item), item.m_shared.m_name);
        }

        /// <summary>
        /// Backpacks share ItemType.Shoulder with cloaks, so the slot alone
        /// cannot be the test. An override or built-in rule decides first,
        /// then the backpack check.
        /// </summary>
        public static bool IsBackpack(ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            var cat = CategoryOf(item);
            if (cat == ItemCategory.Backpack) return true;
            if (cat != ItemCategory.Auto) return false;
            // The Auto fallback accepts only Shoulder items and then asks BackpackSupport.
            if (item.m_shared.m_itemType != ItemData.ItemType.Shoulder) return false;
            return BackpackSupport.IsBackpack(item);
        }

        /// <summary>
        /// Ring mods use ItemType.Utility, which other items share too, so the
        /// slot alone cannot be the test and the name decides as well.
        /// </summary>
        public static bool IsRing(ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            var cat = CategoryOf(item);
            if (cat == ItemCategory.Ring) return true;
            if (cat != ItemCategory.Auto) return false;
            // Unlike IsCloak, the Auto fallback first requires the Utility slot before it tests
            // the name.
            if (item.m_shared.m_itemType != ItemData.ItemType.Utility) return false;
            return LooksLikeRing(ItemTiers.PrefabName(item), item.m_shared.m_name);
        }

        /// <summary>
        /// Name test for cloaks from unknown mods, in English and Russian.
        /// </summary>
        private static bool LooksLikeCloak(string prefab, string displayName)
        {
            // The prefab and display name are joined with a space and lower-cased, so a word
            // matches in either one. The Cyrillic entries are word stems, so inflected forms match
            // as well.
            var s = (prefab + " " + displayName).ToLowerInvariant();
            return s.Contains("cape") || s.Contains("cloak") || s.Contains("mantle")
                || s.Contains("плащ") || s.Contains("накидк");
        }

        private static bool LooksLikeRing(string prefab, string displayName)
        {
            var s = (prefab + " " + displayName).ToLowerInvariant();
            // Necklace and amulet words are checked first and rule the item out, even when the
            // text also contains a ring word.
            if (s.Contains("necklace") || s.Contains("амулет")) return false;
            return s.Contains("ring") || s.Contains("кольц") || s.Contains("перстен");
        }

        /// <summary>
        /// Whether the item takes armour affixes rather than weapon ones.
        ///
        /// An override or built-in rule wins outright. Otherwise the slot
        /// decides: body armour, legs and helmets take the armour pool, as do
        /// shoulder items that are neither cloaks nor backpacks.
        /// </summary>
        public static bool IsArmor(ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            var cat = CategoryOf(item);
            if (cat == ItemCategory.Armor) return true;
            // Every other explicit category means not armour. Only categories not listed here,
            // such as Auto, reach the slot check below.
            if (cat == ItemCategory.Weapon || cat == ItemCategory.Shield
                || cat == ItemCategory.Cloak || cat == ItemCategory.Ring
                || cat == ItemCategory.Backpack || cat == ItemCategory.Skip)
                return false;
            switch (item.m_shared.m_itemType)
            {
                case ItemData.ItemType.Helmet:
                case ItemData.ItemType.Chest:
                case ItemData.ItemType.Legs:
                    return true;
                case ItemData.ItemType.Shoulder:
                    // Cloak is checked before backpack. A Shoulder item is armour only when both
                    // checks fail, for example a plain shoulder piece with no cloak name and no
                    // backpack detection.
                    if (IsCloak(item)) return false;
                    return !IsBackpack(item);
                default:
                    return false;
            }
        }

        public static AffixPool PoolFor(ItemData item)
        {
            // Missing shared data falls back to the weapon pool rather than failing.
            if (item == null || item.m_shared == null) return AffixPool.Weapon;
            switch (CategoryOf(item))
            {
                case ItemCategory.Cloak:    return AffixPool.Cloak;
                case ItemCategory.Ring:     return AffixPool.Ring;
                case ItemCategory.Backpack: return AffixPool.Backpack;
                case ItemCategory.Armor:    return AffixPool.Armor;
                case ItemCategory.Shield:   return AffixPool.Shield;
                case ItemCategory.Weapon:   return AffixPool.Weapon;
            }
            // Skip and Auto both reach this slot-based fallback, so a skipped item still gets a
            // pool here. IsEligible is what actually excludes it.
            switch (item.m_shared.m_itemType)
            {
                case ItemData.ItemType.Helmet:
                case ItemData.ItemType.Chest:
                case ItemData.ItemType.Legs:
                    return AffixPool.Armor;
                case ItemData.ItemType.Shoulder:
                    // Backpack is tested before cloak here, the reverse of IsArmor. A Shoulder
                    // item detected as a backpack therefore gets the backpack pool even if its
                    // name contains "cape".
                    if (IsBackpack(item)) return AffixPool.Backpack;
                    if (IsCloak(item)) return AffixPool.Cloak;
                    return AffixPool.Armor;
                case ItemData.ItemType.Utility:
                    // A Utility item that is not a ring goes to the weapon pool.
                    return IsRing(item) ? AffixPool.Ring : AffixPool.Weapon;
                case ItemData.ItemType.Shield:
                    return AffixPool.Shield;
                default:
                    return AffixPool.Weapon;
            }
        }

        public static WeaponKind WeaponKindOf(ItemData item)
        {
            // The order of the checks below matters: ranged first, then magic skill, then magic
            // name, then melee skill, then melee name, then slot.
            if (item == null || item.m_shared == null) return WeaponKind.All;

            var type = item.m_shared.m_itemType;
            var skill = item.m_shared.m_skillType;

            // Bows and crossbows are caught by slot or skill before any name test, so a bow named
            // "staff" is still Missile.
            if (type == ItemData.ItemType.Bow || skill == SkillType.Bows ||
                skill == SkillType.Crossbows)
                return WeaponKind.Missile;

            // Both magic skills count as Magic before the name test.
            if (skill == SkillType.ElementalMagic || skill == SkillType.BloodMagic)
                return WeaponKind.Magic;

            // Staffs and sceptres are recognised by name before the skill decides.
            var name = ((ItemTiers.PrefabName(item) ?? "") + " " + item.m_shared.m_name).ToLowerInvariant();
            // The name test runs before the melee skill switch. A "SceptreIron" that uses the
            // Clubs skill is therefore Magic, not Blunt.
            if (name.Contains("staff") || name.Contains("sceptre") || name.Contains("scepter")
                || name.Contains("посох") || name.Contains("скипетр"))
                return WeaponKind.Magic;

            // Skills not listed here fall through to the name tests below.
            switch (skill)
            {
                case SkillType.Swords:
                case SkillType.Axes:
                    return WeaponKind.Slash;

                case SkillType.Knives:
                case SkillType.Polearms:
                case SkillType.Spears:
                case SkillType.Pickaxes:
                    return WeaponKind.Pierce;

                case SkillType.Clubs:
                case SkillType.Unarmed:
                    return WeaponKind.Blunt;
            }

            // Unknown skill - fall back to the name, then to the item type.
            if ((name.Contains("axe") && !name.Contains("pickaxe")) || name.Contains("sword") || name.Contains("топор") || name.Contains("меч")) return WeaponKind.Slash;
            // "pickaxe" contains "axe", which is why the Slash test above excludes it. For
            // example, "PickaxeMyMod" with an unlisted skill skips Slash and matches "pickaxe"
            // here, giving Pierce.
            if (name.Contains("knife") || name.Contains("spear") || name.Contains("atgeir") || name.Contains("pickaxe")
                || name.Contains("нож") || name.Contains("копь") || name.Contains("кирк")) return WeaponKind.Pierce;
            // Only reached when no earlier name matched, so the order of these tests decides ties
            // between stems.
            if (name.Contains("club") || name.Contains("mace") || name.Contains("sledge") || name.Contains("fist")
                || name.Contains("булав") || name.Contains("молот")) return WeaponKind.Blunt;

            // Melee-slot items whose skill and name give no clue get the generic Melee kind.
            // Everything else, shields for example, gets All.
            switch (type)
            {
                case ItemData.ItemType.OneHandedWeapon:
                case ItemData.ItemType.TwoHandedWeapon:
                case ItemData.ItemType.TwoHandedWeaponLeft:
                    return WeaponKind.Melee;
            }
            return WeaponKind.All;
        }

        // ---- file i/o -------------------------------------------------------

        private static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                string path = ConfigPath;
                string dir = Path.GetDirectoryName(path);
                // Creates the config subfolder if needed, so the file write below does not fail on
                // a missing directory.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // The template is written only when the file is missing, as UTF-8 without a
                // byte-order mark. Existing user files are never overwritten.
                if (!File.Exists(path))
                {
                    File.WriteAllText(path, BuildDefaultFile(), new UTF8Encoding(false));
                    Plugin.Log.LogInfo("Список дополнительных предметов создан: " + path);
                }

                // The new template contains only comments and blank lines, so a first run logs
                // zero entries.
                ReadFile(path);
                Plugin.Log.LogInfo($"Дополнительные предметы: загружено {User.Count} записей.");
            }
            catch (Exception ex)
            {
                // Any I/O or parse error is logged and swallowed. User keeps whatever entries were
                // added before the failure, and lookups continue with that and the built-in table.
                Plugin.Log.LogWarning("Не удалось прочитать AdditionalItems.txt: " + ex.Message);
            }
        }

        private static void ReadFile(string path)
        {
            // The reported line number is i + 1, which counts blank and comment lines, so it
            // matches the line shown in a text editor.
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                // Lines are trimmed first, so indented comments are skipped too. Lines starting
                // with #, // or ; are all treated as comments.
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith("//") || line.StartsWith(";"))
                    continue;

                // The first '=' or ':' splits the line. For example, "Mod:Item = B" gives the name
                // "Mod" and the value "Item = B". That value is neither a tier nor a category, so
                // the line is dropped.
                int separator = line.IndexOfAny(new[] { '=', ':' });
                // A value of -1 means no separator. A value of 0 means the line starts with one
                // and so has no name.
                if (separator <= 0)
                {
                    Warn(i + 1, "нет разделителя '=' или ':'");
                    continue;
                }

                // The name keeps its inner spaces and is used exactly as the prefab key.
                string name = line.Substring(0, separator).Trim();
                string value = line.Substring(separator + 1).Trim();
                if (name.Length == 0 || value.Length == 0)
                {
                    Warn(i + 1, "пустое имя предмета или значение");
                    continue;
                }

                // A fresh override per line. A prefab listed twice keeps only the last valid line,
                // which is assigned at the end.
                var over = new ItemOverride();
                bool any = false;

                // "B, weapon" or a bare "B": tier, category or both.
                foreach (string raw in value.Split(new[] { ',', '|', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Empty pieces such as those in "B,,armor" are already removed by the split
                    // options. This check only catches pieces that were whitespace only.
                    string part = raw.Trim();
                    if (part.Length == 0) continue;

                    // Tier is tried before category. Several tiers on one line overwrite each
                    // other: "B, A" ends with tier A, and the same applies to categories.
                    if (TryParseTier(part, out var tier))
                    {
                        over.HasTier = true;
                        over.Tier = tier;
                        any = true;
                    }
                    else if (TryParseCategory(part, out var category))
                    {
                        over.HasCategory = true;
                        over.Category = category;
                        any = true;
                    }
                    else
                    {
                        // An unknown piece is reported, but the line is still stored if any other
                        // piece on it parsed.
                        Warn(i + 1, $"неизвестное значение '{part}'");
                    }
                }

                // Stored only when at least one tier or category parsed. Otherwise the whole line
                // is ignored.
                if (!any)
                {
                    Warn(i + 1, "не указан ни тир, ни категория");
                    continue;
                }

                // Fields left unset here are filled from the built-in table in Resolve.
                User[name] = over;
            }
        }

        private static bool TryParseTier(string value, out ScrollTier tier)
        {
            // E is only the out value on failure. Callers use the return value.
            tier = ScrollTier.E;
            if (ItemTiers.IsTierToken(value))
            {
                tier = Scrolls.TierFrom(value);
                return true;
            }

            // Biome names map to tiers by array position, so index i of BiomeRu and BiomeEn must
            // match ScrollTier value i. BiomeEn must also be at least as long as BiomeRu.
            for (int i = 0; i < Scrolls.BiomeRu.Length; i++)
            {
                if (string.Equals(value, Scrolls.BiomeRu[i], StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(value, Scrolls.BiomeEn[i], StringComparison.OrdinalIgnoreCase))
                {
                    tier = (ScrollTier)i;
                    return true;
                }
            }
            return false;
        }

        private static bool TryParseCategory(string value, out ItemCategory category)
        {
            category = ItemCategory.Auto;
            // Matching is done on the trimmed, lower-cased value, so "Armor" and " ARMOR" parse
            // the same way.
            switch (value.Trim().ToLowerInvariant())
            {
                case "weapon":
                case "оружие":
                    category = ItemCategory.Weapon;
                    return true;
                case "armour":
                case "armor":
                case "броня":
                    category = ItemCategory.Armor;
                    return true;
                case "shield":
                case "щит":
                    category = ItemCategory.Shield;
                    return true;
                case "cloak":
                case "cape":
                case "плащ":
                    category = ItemCategory.Cloak;
                    return true;
                case "кольцо":
                case "ring":
                    category = ItemCategory.Ring;
                    return true;
                case "рюкзак":
                case "backpack":
                    category = ItemCategory.Backpack;
                    return true;
                // "auto" counts as a successful parse, so an entry can store category Auto on
                // purpose. In Resolve this hides any built-in category.
                case "auto":
                case "авто":
                    category = ItemCategory.Auto;
                    return true;
                // Four words, two English and two Russian, all map to Skip, which makes IsEligible
                // return false.
                case "нет":
                case "skip":
                case "exclude":
                case "исключить":
                    category = ItemCategory.Skip;
                    return true;
            }
            return false;
        }

        private static void Warn(int line, string message)
        {
            // Used for every parse problem, including single unknown pieces on lines that are
            // still stored.
            Plugin.Log.LogWarning($"AdditionalItems.txt, строка {line}: {message}. Строка пропущена.");
        }

        private static string BuildDefaultFile()
        {
            // Every line written here is a comment or blank, so ReadFile stores nothing from the
            // template.
            var sb = new StringBuilder();
            sb.AppendLine("# Seidr Enchanting — дополнительные предметы из других модов.");
            sb.AppendLine("# Seidr Enchanting - extra items from other mods.");
            sb.AppendLine("#");
            sb.AppendLine("# Формат / Format:");
            sb.AppendLine("#   <PrefabName> = <тир>[, <категория>]");
            sb.AppendLine("#   <PrefabName> = <tier>[, <category>]");
            sb.AppendLine("#   <PrefabName> = <категория>");
            sb.AppendLine("#");
            sb.AppendLine("# Тиры / Tiers: E, D, C, B, A, S, S+");
            sb.AppendLine("#   E  Луга и Чёрный лес        Meadows and Black Forest");
            sb.AppendLine("#   D  Болота и Океан           Swamp and Ocean");
            sb.AppendLine("#   C  Горы                     Mountains");
            sb.AppendLine("#   B  Равнины                  Plains");
            sb.AppendLine("#   A  Туманные земли           Mistlands");
            sb.AppendLine("#   S  Пепельные земли          Ashlands");
            sb.AppendLine("#   S+ Северные земли           Deep North");
            sb.AppendLine("#");
            sb.AppendLine("# Категории (необязательно) / Categories (optional):");
            sb.AppendLine("#   weapon   — пул оружия            weapon affix pool;");
            sb.AppendLine("#   armor    — пул брони             armor affix pool;");
            sb.AppendLine("#   shield   — пул щитов             shield affix pool;");
            sb.AppendLine("#   cloak    — пул плащей            cloak pool (Shoulder slot, not a backpack);");
            sb.AppendLine("#   ring     — пул колец             ring pool (ItemType Utility);");
            sb.AppendLine("#   backpack — пул рюкзаков          backpack pool (Shoulder slot with load);");
            sb.AppendLine("#   auto     — по типу предмета      detect from ItemType (default);");
            sb.AppendLine("#   skip     — не зачаровывать       exclude the item from enchanting.");
            sb.AppendLine("#");
            sb.AppendLine("# Если категория не указана, предмет должен иметь обычный ItemType");
            sb.AppendLine("# (меч, щит, шлем, нагрудник...). Для нестандартных предметов укажите");
            sb.AppendLine("# категорию вручную. / Without a category the item must have a regular");
            sb.AppendLine("# ItemType (sword, shield, helmet, chest...). For custom items set the");
            sb.AppendLine("# category by hand.");
            sb.AppendLine("#");
            sb.AppendLine("# Примеры / Examples:");
            sb.AppendLine("#   SwordMyMod = B");
            sb.AppendLine("#   ArmorMyMod = A, armor");
            sb.AppendLine("#   ShieldMyMod = S, shield");
            sb.AppendLine("#   CloakMyMod = B, cloak");
            sb.AppendLine("#   QuestItemMyMod = skip");
            sb.AppendLine("#");
            sb.AppendLine("# Встроенная поддержка уже включена для / Already built in:");
            sb.AppendLine("#   Therzie Armory, Therzie Warfare, SouthsilArmor, CAH,");
            sb.AppendLine("#   Path of Valheiman, Adventure Backpacks.");
            sb.AppendLine("#   Их предметы не нужно добавлять сюда — список уже в моде.");
            sb.AppendLine("#   Their items do not need to be listed here.");
            sb.AppendLine("#");
            sb.AppendLine("# Точное имя префаба можно посмотреть командой `seidr item`");
            sb.AppendLine("# (наведитесь на предмет или возьмите его в руку).");
            sb.AppendLine("# Use `seidr item` to see the exact prefab name.");
            // The blank line and marker separate the help text from user entries, which are
            // appended below it.
            sb.AppendLine();
            sb.AppendLine("# --- Ваши предметы ниже / Your items below ---");
            sb.AppendLine();
            return sb.ToString();
        }
    }
}
