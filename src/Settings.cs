/*
 * Declares the mod's settings as static BepInEx config entries, binds every one of them to a
 * config file in Bind, and exposes derived accessors that the rest of the mod reads instead of the
 * raw entries. The integration accessors fall back to defaults while an entry is still null, so
 * they work before Bind. The drop accessors and RarityWeights read entries directly and so need
 * Bind to have run. Language setup has two steps: Bind seeds LanguageDetected from whether a
 * config file already existed, and TryDetectLanguage later copies the game language into Russian
 * once and saves. On a multiplayer client, the drop accessors prefer values received from the
 * server over the local file.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting
{
    /// <summary>
    /// Configuration, exposed through BepInEx_ConfigurationManager.
    /// Descriptions are bilingual, Russian first then English.
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// True selects Russian text. Bind defaults it to true, and TryDetectLanguage may overwrite
        /// it once with the game language.
        /// </summary>
        internal static ConfigEntry<bool> Russian;

        // Set once a world language was applied, so every later launch keeps the
        // player's own choice instead of overriding it from the game again.
        internal static ConfigEntry<bool> LanguageDetected;
        internal static ConfigEntry<KeyboardShortcut> Hotkey;
        /// <summary>
        /// These two entries and BlessedDropChance are read through DropsEnabled, DropChance and
        /// BlessedChance. Reading the entries directly skips the server override that applies on a
        /// client.
        /// </summary>
        internal static ConfigEntry<bool> EnableScrollDrops;
        internal static ConfigEntry<float> ScrollDropChance;
        /// <summary>
        /// The chance a scroll dropped by a monster is blessed.
        /// </summary>
        internal static ConfigEntry<float> BlessedDropChance;

        /// <summary>
        /// Bound with the range 0..Scrolls.MaxLevel, so it can be set higher than the MaxLevel
        /// entry allows.
        /// </summary>
        internal static ConfigEntry<int> SafetyLevel;
        internal static ConfigEntry<bool> DestroyOnFailure;
        /// <summary>
        /// Its default equals its own upper bound, Scrolls.MaxLevel, so the config can only lower
        /// the cap.
        /// </summary>
        internal static ConfigEntry<int> MaxLevel;
        internal static ConfigEntry<bool> PityEnabled;
        /// <summary>
        /// Percentage points added per failed attempt, limited to 0..20. It is only described as
        /// active when PityEnabled is on.
        /// </summary>
        internal static ConfigEntry<float> PityStep;
        /// <summary>
        /// Percentage points. The default comes from EnchantService.DefaultBlessedBonus, and the
        /// range is 0..100.
        /// </summary>
        internal static ConfigEntry<float> BlessedBonus;
        internal static ConfigEntry<bool> BlessedProtects;

        internal static ConfigEntry<bool> AllowVesImport;
        /// <summary>
        /// A 0..1 factor, default 0.8.
        /// </summary>
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<bool> EnableAura;
        /// <summary>Use Valheim's own status-effect VFX instead of procedural particles.</summary>
        internal static ConfigEntry<bool> UseGameStatusVfx;
        /// <summary>Clone element effects from a donor weapon and fit them to the weapon shape.</summary>
        internal static ConfigEntry<bool> UseDonorVfx;
        /// <summary>Build the element effect from scratch from the weapon's own dimensions.</summary>
        internal static ConfigEntry<bool> UseOwnVfx;

        /// <summary>Show weapons from the hotbar slots on the character's back.</summary>
        internal static ConfigEntry<bool> ShowHotbarOnBack;

        /// <summary>How many hotbar items to show on the back.</summary>
        internal static ConfigEntry<int> HotbarOnBackLimit;

        /// <summary>Show the level in enchanted item names and tint them by tier.</summary>
        internal static ConfigEntry<bool> ShowLevelInName;

        /// <summary>
        /// Each of these four is a multiplier limited to 0..5, where 1 keeps base values. For
        /// AffixCooldown a larger value makes effects fire less often.
        /// </summary>
        internal static ConfigEntry<float> AffixPower;
        internal static ConfigEntry<float> AffixChance;
        internal static ConfigEntry<float> AffixCooldown;
        internal static ConfigEntry<float> AffixUpgradeCost;
        /// <summary>
        /// Whole rune-dust amounts, each limited to 0..500.
        /// </summary>
        internal static ConfigEntry<int> RerollCost;
        internal static ConfigEntry<int> LockCost;
        /// <summary>
        /// 0 turns the skip off, and 1..5 name the lowest protected rarity. The numbering lines up
        /// with the RarityWeights indices, where 0 is Common and 5 is Mythic, so the default 3
        /// protects Epic, Legendary and Mythic.
        /// </summary>
        internal static ConfigEntry<int> RerollProtectRarity;

        /// <summary>
        /// Each weight has its own 0..100 range, and Bind does nothing to make the six add up to
        /// 100.
        /// </summary>
        internal static ConfigEntry<float> WeightCommon;
        internal static ConfigEntry<float> WeightUncommon;
        internal static ConfigEntry<float> WeightRare;
        internal static ConfigEntry<float> WeightEpic;
        internal static ConfigEntry<float> WeightLegendary;
        internal static ConfigEntry<float> WeightMythic;

        /// <summary>Take Path of Valheiman into account: summoned vermin, its affixes, tree XP, loot enchanting.</summary>
        internal static ConfigEntry<bool> EnablePovIntegration;
        /// <summary>
        /// These three only matter through PovLootEnchanting, PovLootBonus and PovCraftXp, which
        /// also cover the case where the entries are unbound.
        /// </summary>
        internal static ConfigEntry<bool> PoVEnchantLoot;
        internal static ConfigEntry<int> PoVEnchantLootBonus;
        internal static ConfigEntry<float> PoVCraftXp;

        /// <summary>Show the Forge in SeneaL UI and use its notice style.</summary>
        internal static ConfigEntry<bool> EnableSeneaLIntegration;

        /// <summary>Tell Adventure Backpacks apart and give them their own affix pool.</summary>
        internal static ConfigEntry<bool> EnableBackpackIntegration;

        /// <summary>
        /// A null entry means Bind has not run yet, and integration then counts as enabled, which
        /// matches the bound default of true.
        /// </summary>
        internal static bool PovIntegration =>
            EnablePovIntegration == null || EnablePovIntegration.Value;

        /// <summary>
        /// Both switches must allow it. For example, PathOfValheiman false with
        /// PathOfValheiman_Loot true gives false, because the master switch wins.
        /// </summary>
        internal static bool PovLootEnchanting =>
            PovIntegration && (PoVEnchantLoot == null || PoVEnchantLoot.Value);

        /// <summary>
        /// Falls back to 0 before Bind. Once bound, the value is limited to -15..20, so it can also
        /// lower the rarity-based level.
        /// </summary>
        internal static int PovLootBonus =>
            PoVEnchantLootBonus == null ? 0 : PoVEnchantLootBonus.Value;

        /// <summary>
        /// The fallback of 5 is the same as the default that Bind uses for PathOfValheiman_CraftXp.
        /// </summary>
        internal static float PovCraftXp =>
            PoVCraftXp == null ? 5f : PoVCraftXp.Value;

        /// <summary>
        /// Same null-means-enabled rule as PovIntegration.
        /// </summary>
        internal static bool SeneaLIntegration =>
            EnableSeneaLIntegration == null || EnableSeneaLIntegration.Value;

        /// <summary>
        /// Same null-means-enabled rule as PovIntegration.
        /// </summary>
        internal static bool BackpackIntegration =>
            EnableBackpackIntegration == null || EnableBackpackIntegration.Value;

        /// <summary>
        /// Builds every description in Bind by joining the Russian and English text with a newline,
        /// so both languages are shown one above the other.
        /// </summary>
        private static string D(string ru, string en) => ru + "\n" + en;

        /// <summary>
        /// The Valheim menu language as a code such as "ru" or "zh-TW", or null when the
        /// pieces that expose it are not there. The accessor is looked up by name rather
        /// than referenced directly.
        /// </summary>
        internal static string GameLanguageCode()
        {
            // Any exception from the lookup or the call ends in null, so callers only have to
            // check for null.
            try
            {
                // The instance is null until the game creates it, for example before localization
                // starts.
                var loc = Localization.instance;
                if (loc == null) return null;
                // AccessTools.Method finds the method by name whether it is public or not, and
                // returns null if no such method exists.
                var method = AccessTools.Method(typeof(Localization), "GetSelectedLanguage");
                if (method == null) return null;
                // Called with no arguments. The as-cast gives null if the result is not a string.
                return method.Invoke(loc, null) as string;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Whether a language code is one the mod reads in Russian.</summary>
        internal static bool IsRussianCode(string code)
        {
            // Null or empty counts as not Russian, so callers can pass the result of
            // GameLanguageCode straight in.
            if (string.IsNullOrEmpty(code)) return false;
            // Prefix match that ignores case. "ru", "RU-ru", "uk-UA" and "be" all give true, while
            // "en" and "zh-TW" give false.
            return code.StartsWith("ru", StringComparison.OrdinalIgnoreCase)
                || code.StartsWith("uk", StringComparison.OrdinalIgnoreCase)
                || code.StartsWith("be", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True on the very first launch, before any config file was written. Only then
        /// may the language be picked up from the game: after that an explicit value in
        /// the file has to win, and the game being set to English must not flip the mod
        /// to English as well.
        /// </summary>
        private static bool IsFreshConfig(ConfigFile cfg)
        {
            // If reading the path or checking the file throws, the config is treated as existing.
            // LanguageDetected then defaults to true, and automatic detection never runs.
            try
            {
                string path = cfg.ConfigFilePath;
                // An empty path also counts as fresh, because there is no file that could hold an
                // earlier choice.
                return string.IsNullOrEmpty(path) || !File.Exists(path);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Sets the interface language from the game the first time a world loads, once
        /// only. Saved into the config, so the player's later switch in settings sticks.
        /// </summary>
        internal static bool TryDetectLanguage()
        {
            // Returns false before Bind has set the entries, and also after one detection has
            // already been stored. That keeps the detection to a single run.
            if (Russian == null || LanguageDetected == null || LanguageDetected.Value) return false;
            string code = GameLanguageCode();
            // Returns without setting LanguageDetected, so a later call can still try once the
            // game reports a language.
            if (string.IsNullOrEmpty(code)) return false;

            // Any code outside the ru/uk/be prefixes sets English. For example, "de" turns Russian
            // off.
            Russian.Value = IsRussianCode(code);
            // Setting this flag makes every later call stop at the first guard.
            LanguageDetected.Value = true;
            // Saves the file right away, so the next launch reads LanguageDetected as true and
            // keeps whatever the player chooses afterwards.
            Russian.ConfigFile?.Save();
            Plugin.Log?.LogInfo("[Settings] язык из Valheim: " + code + " -> "
                + (Russian.Value ? "RU" : "EN"));
            // True only when Russian and LanguageDetected were actually written.
            return true;
        }

        /// <summary>
        /// Rarity weights in ascending order. The player sets them in percent; the
        /// engine picks from an array indexed Common..Mythic.
        /// </summary>
        internal static float[] RarityWeights
        {
            get
            {
                // Only WeightCommon is checked, because Bind sets all six together. Null means
                // unbound, and callers must handle it.
                if (WeightCommon == null) return null;
                // A new array is made on each read, so a caller can change it without touching the
                // config. The order Common, Uncommon, Rare, Epic, Legendary, Mythic gives the
                // indices 0..5.
                return new[]
                {
                    WeightCommon.Value,
                    WeightUncommon.Value,
                    WeightRare.Value,
                    WeightEpic.Value,
                    WeightLegendary.Value,
                    WeightMythic.Value,
                };
            }
        }

        /// <summary>
        /// Multiplayer: on a client the effective drop values override the local
        /// config (it is server-authoritative). Sentinel -1 means "unknown yet".
        /// Server and single player always use the local config.
        /// </summary>
        internal static float RemoteDropChance = -1f;
        /// <summary>
        /// Same -1 sentinel as RemoteDropChance. 0 is a real server value that means no blessed
        /// scrolls.
        /// </summary>
        internal static float RemoteBlessedChance = -1f;
        /// <summary>
        /// An int rather than a bool, so that "unknown" can be told apart from "off".
        /// </summary>
        internal static int RemoteDropsEnabled = -1;   // -1 unknown, 0 off, 1 on

        /// <summary>
        /// Whether monsters drop scrolls, using the server's choice on a client once that choice is
        /// known.
        /// </summary>
        internal static bool DropsEnabled
        {
            get
            {
                // Uses the remote value only on a connected client that has received one. In the
                // main menu ZNet.instance is null, and the local entry is used. For example, a
                // client with RemoteDropsEnabled 0 gets false even when its own file says true.
                if (ZNet.instance != null && !ZNet.instance.IsServer()
                    && RemoteDropsEnabled >= 0)
                    return RemoteDropsEnabled != 0;
                // Reads the entry without a null check, so this needs Bind to have run first.
                return EnableScrollDrops.Value;
            }
        }

        /// <summary>
        /// Percent chance of a scroll drop, with the same server-over-local rule as DropsEnabled.
        /// </summary>
        internal static float DropChance
        {
            get
            {
                // The test is >= 0 because 0 is a valid server value. A server chance of 0 gives 0
                // on the client, while -1 falls through to the local value.
                if (ZNet.instance != null && !ZNet.instance.IsServer()
                    && RemoteDropChance >= 0f) return RemoteDropChance;
                return ScrollDropChance.Value;
            }
        }

        /// <summary>
        /// Percent chance that a dropped scroll is blessed, with the same server-over-local rule.
        /// </summary>
        internal static float BlessedChance
        {
            get
            {
                // As in DropChance, only the -1 sentinel falls back to the local
                // BlessedDropChance.
                if (ZNet.instance != null && !ZNet.instance.IsServer()
                    && RemoteBlessedChance >= 0f) return RemoteBlessedChance;
                return BlessedDropChance.Value;
            }
        }

        /// <summary>
        /// Creates or loads every entry. It has to run before the drop accessors or RarityWeights
        /// are read, and before TryDetectLanguage can do anything.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // Checked before the first Bind call, because binding entries can write the config
            // file, and the file would then look as if it already existed.
            bool fresh = IsFreshConfig(cfg);

            Russian = cfg.Bind("General", "Russian", true,
                D("Русский интерфейс и названия предметов. На новом конфиге язык\n" +
                  "подхватывается из Valheim при первом входе в мир.",
                  "Russian interface and item names. On a fresh config the language\n" +
                  "is taken from Valheim the first time you enter a world."));
            // Y opens the Forge by default.
            Hotkey = cfg.Bind("General", "Hotkey", new KeyboardShortcut(KeyCode.Y),
                D("Клавиша открытия «Кузни».", "Key that opens the Forge."));
            AllowVesImport = cfg.Bind("General", "ImportFromVES", true,
                D("Автоматически переносить уровень из предметов Valheim Enchantment System.",
                  "Automatically import the level from Valheim Enchantment System items."));
            // The default depends on the file. On a fresh config it is false, so TryDetectLanguage
            // may run. An existing file without this key defaults to true, so the language already
            // set there is left alone.
            LanguageDetected = cfg.Bind("General", "LanguageDetected", !fresh,
                D("Служебный флаг: язык интерфейса уже подхвачен из Valheim.",
                  "Service flag: the interface language was already taken from Valheim."));

            EnableScrollDrops = cfg.Bind("Scrolls", "DropFromMonsters", true,
                D("Свитки выпадают из монстров.", "Scrolls drop from monsters."));
            // A base percentage limited to 0..100. The per-star addition in the description is not
            // applied in this class.
            ScrollDropChance = cfg.Bind("Scrolls", "ScrollDropChance", 15f,
                new ConfigDescription(
                    D("Базовый шанс, что с монстра упадёт свиток, %. Звёздные враги добавляют по 2 п.п. за звезду.",
                      "Base chance for a monster to drop a scroll, %. Starred enemies add 2 p.p. per star."),
                    new AcceptableValueRange<float>(0f, 100f)));
            // Percent, 0..100. The boss and star additions in the description are not applied in
            // this class.
            BlessedDropChance = cfg.Bind("Scrolls", "BlessedDropChance", 4f,
                new ConfigDescription(
                    D("Шанс, что выпавший из монстра свиток будет благословлённым, %. Боссы и звёздные враги добавляют сверху.",
                      "Chance that a dropped scroll is blessed, %. Bosses and starred enemies add extra."),
                    new AcceptableValueRange<float>(0f, 100f)));

            // Default 3. The upper bound follows Scrolls.MaxLevel, not the configurable MaxLevel.
            SafetyLevel = cfg.Bind("Enchanting", "SafetyLevel", 3,
                new ConfigDescription(
                    D("До этого уровня предмет не уничтожается и не теряет уровень.",
                      "Up to this level an item is never destroyed and never loses a level."),
                    new AcceptableValueRange<int>(0, Scrolls.MaxLevel)));
            // Default false, so a failed attempt drops one level unless this is turned on.
            DestroyOnFailure = cfg.Bind("Enchanting", "DestroyOnFailure", false,
                D("При провале уничтожать предмет. Иначе — понижение уровня на 1.",
                  "Destroy the item on failure. Otherwise it drops one level."));
            // The lower bound of 1 keeps at least one enchanting level available.
            MaxLevel = cfg.Bind("Enchanting", "MaxLevel", Scrolls.MaxLevel,
                new ConfigDescription(
                    D("Максимальный уровень зачарования.", "Maximum enchanting level."),
                    new AcceptableValueRange<int>(1, Scrolls.MaxLevel)));
            PityEnabled = cfg.Bind("Enchanting", "PityEnabled", true,
                D("Каждая неудача немного повышает шанс следующей попытки.",
                  "Every failure slightly raises the chance of the next attempt."));
            PityStep = cfg.Bind("Enchanting", "PityStep", 2f,
                new ConfigDescription(
                    D("Прибавка к шансу за каждую неудачу, %.", "Chance gained per failure, %."),
                    new AcceptableValueRange<float>(0f, 20f)));
            // Like the other percentage entries here, limited to 0..100.
            BlessedBonus = cfg.Bind("Enchanting", "BlessedBonus", EnchantService.DefaultBlessedBonus,
                new ConfigDescription(
                    D("Прибавка благословлённого свитка к шансу успеха, п.п. "
                      + "Благословлённый свиток больше не гарантирует успех.",
                      "Bonus a blessed scroll adds to the success chance, p.p. "
                      + "A blessed scroll no longer guarantees success."),
                    new AcceptableValueRange<float>(0f, 100f)));
            // Default true. Its description says the scroll is used up whether or not protection
            // applies.
            BlessedProtects = cfg.Bind("Enchanting", "BlessedProtectsFromDowngrade", true,
                D("Благословлённый свиток защищает предмет от понижения уровня и уничтожения при провале. "
                  + "Свиток расходуется в любом случае.",
                  "A blessed scroll protects the item from level loss and destruction on failure. "
                  + "The scroll is consumed either way."));

            // Limited to 0..1, default 0.8.
            SoundVolume = cfg.Bind("Visual", "SoundVolume", 0.8f,
                new ConfigDescription(
                    D("Громкость звуков зачарования.", "Enchanting sound volume."),
                    new AcceptableValueRange<float>(0f, 1f)));
            EnableAura = cfg.Bind("Visual", "EnableAura", true,
                D("Показывать рунную ауру на зачарованных предметах и персонаже.",
                  "Show the runic aura on enchanted items and on the character."));
            // Default true. Its description names the Burning, Frost, Lightning and Poison status
            // effects.
            UseGameStatusVfx = cfg.Bind("Visual", "UseGameStatusVfx", true,
                D("Использовать штатные VFX статусов Valheim (Burning/Frost/Lightning/Poison) "
                  + "вместо процедурных частиц.",
                  "Use Valheim's own status VFX (Burning/Frost/Lightning/Poison) "
                  + "instead of procedural particles."));
            // Default true. Its description says procedural particles are used when this is off or
            // no donor is found.
            UseDonorVfx = cfg.Bind("Visual", "UseDonorVfx", true,
                D("Копировать эффекты с оружия-донора (Deep North / Ashlands) и подгонять их под форму оружия. "
                  + "Если выключено или донор не найден — процедурные частицы.",
                  "Copy effects from a donor weapon (Deep North / Ashlands) and fit them to the weapon shape. "
                  + "When off or no donor is found, procedural particles are used."));
            // Default false, while UseDonorVfx defaults to true. Both can be on at once, and this
            // class does not decide which one wins.
            UseOwnVfx = cfg.Bind("Visual", "UseOwnVfx", false,
                D("Строить эффект стихии с нуля от габаритов самого оружия, не копируя донора. "
                  + "Одинаково ведёт себя на ванильном и модовом оружии.",
                  "Build the element effect from scratch from the weapon's own dimensions instead of "
                  + "copying a donor. Behaves the same on vanilla and modded weapons."));
            ShowHotbarOnBack = cfg.Bind("Visual", "ShowHotbarOnBack", false,
                D("Показывать оружие из слотов хотбара за спиной. Оружие в руках не дублируется.",
                  "Show weapons from hotbar slots on the character's back. Weapons held in hands are not duplicated."));
            // Limited to 1..6, the same count named in its description.
            HotbarOnBackLimit = cfg.Bind("Visual", "HotbarOnBackLimit", 6,
                new ConfigDescription(
                    D("Сколько предметов хотбара показывать за спиной (1-6).",
                      "How many hotbar items to show on the back (1-6)."),
                    new AcceptableValueRange<int>(1, 6)));
            // Default true. This controls both the level suffix and the tint by tier.
            ShowLevelInName = cfg.Bind("Visual", "ShowLevelInName", true,
                D("Показывать уровень заточки в названии предмета («Клинок +12») и красить название по тиру.",
                  "Show the enchanting level in the item name (\"Blade +12\") and tint the name by tier."));

            AffixPower = cfg.Bind("Affixes", "AffixPower", 1f,
                new ConfigDescription(
                    D("Множитель силы всех аффиксов. 1 = базовые значения.",
                      "Power multiplier for every affix. 1 = base values."),
                    new AcceptableValueRange<float>(0f, 5f)));
            AffixChance = cfg.Bind("Affixes", "AffixChance", 1f,
                new ConfigDescription(
                    D("Множитель шансов активных эффектов аффиксов.",
                      "Chance multiplier for active affix effects."),
                    new AcceptableValueRange<float>(0f, 5f)));
            AffixCooldown = cfg.Bind("Affixes", "AffixCooldown", 1f,
                new ConfigDescription(
                    D("Множитель перезарядки активных эффектов (больше = реже).",
                      "Cooldown multiplier for active effects (higher = rarer)."),
                    new AcceptableValueRange<float>(0f, 5f)));
            // Scales the base rune-dust costs of 15, 30, 55 and 95 named in the description. The
            // range is 0..5.
            AffixUpgradeCost = cfg.Bind("Affixes", "AffixUpgradeCost", 1f,
                new ConfigDescription(
                    D("Множитель цены улучшения аффикса в рунной пыли. 1 = 15/30/55/95.",
                      "Rune dust multiplier for upgrading an affix. 1 = 15/30/55/95."),
                    new AcceptableValueRange<float>(0f, 5f)));
            // Default 25 rune dust per affix.
            RerollCost = cfg.Bind("Affixes", "RerollCost", 25,
                new ConfigDescription(
                    D("Цена перековки одного аффикса в рунной пыли.",
                      "Rune dust cost to reroll one affix."),
                    new AcceptableValueRange<int>(0, 500)));
            // Default 40 rune dust per lock.
            LockCost = cfg.Bind("Affixes", "LockCost", 40,
                new ConfigDescription(
                    D("Цена закрепления аффикса в рунной пыли.",
                      "Rune dust cost to lock one affix."),
                    new AcceptableValueRange<int>(0, 500)));
            // Default 3, the Epic threshold in the numbering given in the description.
            RerollProtectRarity = cfg.Bind("Affixes", "RerollProtectRarity", 3,
                new ConfigDescription(
                    D("«Перековать всё» пропускает аффиксы этой редкости и выше. "
                      + "0 — выключено, 1 — необычные, 2 — редкие, 3 — эпические, 4 — легендарные, 5 — мифические.",
                      "Reroll All skips affixes of this rarity and above. "
                      + "0 — off, 1 — uncommon, 2 — rare, 3 — epic, 4 — legendary, 5 — mythic."),
                    new AcceptableValueRange<int>(0, 5)));

            // The defaults 60, 30, 8, 1.8, 0.2 and 0.05 make Common far more likely than anything
            // rarer. They are read in this order through RarityWeights.
            WeightCommon = cfg.Bind("Rarity", "WeightCommon", 60f,
                new ConfigDescription(
                    D("Вес обычных аффиксов, %.", "Common affix weight, %."),
                    new AcceptableValueRange<float>(0f, 100f)));
            WeightUncommon = cfg.Bind("Rarity", "WeightUncommon", 30f,
                new ConfigDescription(
                    D("Вес необычных аффиксов, %.", "Uncommon affix weight, %."),
                    new AcceptableValueRange<float>(0f, 100f)));
            WeightRare = cfg.Bind("Rarity", "WeightRare", 8f,
                new ConfigDescription(
                    D("Вес редких аффиксов, %.", "Rare affix weight, %."),
                    new AcceptableValueRange<float>(0f, 100f)));
            WeightEpic = cfg.Bind("Rarity", "WeightEpic", 1.8f,
                new ConfigDescription(
                    D("Вес эпических аффиксов, %.", "Epic affix weight, %."),
                    new AcceptableValueRange<float>(0f, 100f)));
            WeightLegendary = cfg.Bind("Rarity", "WeightLegendary", 0.2f,
                new ConfigDescription(
                    D("Вес легендарных аффиксов, %.", "Legendary affix weight, %."),
                    new AcceptableValueRange<float>(0f, 100f)));
            // Setting this to 0 removes Mythic from the picks, as its description says.
            WeightMythic = cfg.Bind("Rarity", "WeightMythic", 0.05f,
                new ConfigDescription(
                    D("Вес мифических аффиксов, %. 0 — мифики не выпадают.",
                      "Mythic affix weight, %. 0 disables them."),
                    new AcceptableValueRange<float>(0f, 100f)));

            // Master switch for the Path of Valheiman options. When it is off, PovLootEnchanting
            // is false as well.
            EnablePovIntegration = cfg.Bind("Compat", "PathOfValheiman", true,
                D("Учитывать Path of Valheiman: не навешивать редкость и звёзды на призванных тварей, "
                  + "показывать его аффиксы и давать опыт дерева за зачарование.",
                  "Use Path of Valheiman: leave summoned vermin alone, show its affixes and grant tree XP "
                  + "for enchanting. Soft dependency."));
            // Default true. The levels per rarity given in its description are applied elsewhere,
            // not in this class.
            PoVEnchantLoot = cfg.Bind("Compat", "PathOfValheiman_Loot", true,
                D("Выпадающие предметы Path of Valheiman приходят уже заточенными. "
                  + "Уровень зависит от редкости: магические +5, редкие +9, уникальные +13, легендарные +17. "
                  + "Обычные не точатся.",
                  "Path of Valheiman loot drops arrive already enchanted. The level follows rarity: "
                  + "magic +5, rare +9, unique +13, legendary +17. Common items stay plain."));
            // A flat addition limited to -15..20, read through PovLootBonus.
            PoVEnchantLootBonus = cfg.Bind("Compat", "PathOfValheiman_LootBonus", 0,
                new ConfigDescription(
                    D("Прибавка к уровню заточки выпадающих предметов PoV. 0 — только по редкости.",
                      "Flat bonus to the enchanting level of Path of Valheiman loot. 0 = rarity only."),
                    new AcceptableValueRange<int>(-15, 20)));
            // Default 5 XP per successful enchant, limited to 0..50, where 0 gives no XP.
            PoVCraftXp = cfg.Bind("Compat", "PathOfValheiman_CraftXp", 5f,
                new ConfigDescription(
                    D("Сколько опыта ремесла дерева Path of Valheiman даёт одно удачное зачарование свитком. "
                      + "0 — не давать опыт.",
                      "Crafting tree XP Path of Valheiman grants for one successful scroll enchant. "
                      + "0 = no XP."),
                    new AcceptableValueRange<float>(0f, 50f)));

            // Default true, read through SeneaLIntegration.
            EnableSeneaLIntegration = cfg.Bind("Compat", "SeneaL_UI", true,
                D("Показывать Кузню в SeneaL UI: вкладка на экране персонажа, кнопка на HUD "
                  + "и уведомления в её стиле.",
                  "Show the Forge in SeneaL UI: a character-screen tab, a HUD button and notices "
                  + "in its style. Soft dependency."));
            // Default true, read through BackpackIntegration.
            EnableBackpackIntegration = cfg.Bind("Compat", "AdventureBackpacks", true,
                D("Отличать рюкзаки Adventure Backpacks от плащей и давать им свой пул аффиксов.",
                  "Tell Adventure Backpacks apart from cloaks and give them their own affix pool. "
                  + "Soft dependency."));
        }
    }
}
