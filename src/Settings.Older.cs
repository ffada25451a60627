/*
 * Holds the mod's BepInEx config entries and decides the two drop settings, preferring values
 * received from the server when the game is running as a client.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace SeidrEnchanting
{
    internal static class Settings
    {
        internal static ConfigEntry<bool> Russian;
        internal static ConfigEntry<KeyboardShortcut> Hotkey;

        internal static ConfigEntry<bool> EnableScrollDrops;
        internal static ConfigEntry<float> DropChanceMultiplier;

        internal static ConfigEntry<int> SafetyLevel;
        internal static ConfigEntry<bool> DestroyOnFailure;
        internal static ConfigEntry<int> MaxLevel;
        internal static ConfigEntry<bool> PityEnabled;
        internal static ConfigEntry<float> PityStep;
        internal static ConfigEntry<bool> AllowVesImport;

        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<bool> EnableAura;
        internal static ConfigEntry<bool> UseGameStatusVfx;
        internal static ConfigEntry<bool> UseDonorVfx;

        internal static ConfigEntry<float> AffixPower;
        internal static ConfigEntry<float> AffixChance;
        internal static ConfigEntry<float> AffixCooldown;

        // Множитель шанса и включение дропа, полученные от сервера по RPC; -1 — ещё не получены.
        internal static float RemoteDropChance = -1f;
        internal static int RemoteDropsEnabled = -1;

        /// <summary>
        /// On a client that has received a value, the server's choice wins: a received 0 disables
        /// drops even if the local setting is true. Hosts and clients without a value use the local
        /// entry.
        /// </summary>
        internal static bool DropsEnabled
        {
            get
            {
                if (ZNet.instance != null && !ZNet.instance.IsServer() && RemoteDropsEnabled >= 0)
                    return RemoteDropsEnabled != 0;
                return EnableScrollDrops.Value;
            }
        }

        /// <summary>
        /// Same rule as DropsEnabled: a client that received 2.5 uses 2.5, whatever the local
        /// multiplier is.
        /// </summary>
        internal static float DropMultiplier
        {
            get
            {
                if (ZNet.instance != null && !ZNet.instance.IsServer() && RemoteDropChance >= 0f)
                    return RemoteDropChance;
                return DropChanceMultiplier.Value;
            }
        }

        /// <summary>
        /// Must run before any getter here or any reader of these entries, since every field is
        /// null until it is bound.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // Also seeds the forge's inventory stamp, so switching it redraws the open window.
            Russian = cfg.Bind("General", "Russian", true, "Русский интерфейс и названия предметов.");
            Hotkey = cfg.Bind("General", "Hotkey", new KeyboardShortcut(KeyCode.Y), "Клавиша открытия «Кузни».");
            AllowVesImport = cfg.Bind("General", "ImportFromVES", true,
                "Автоматически переносить уровень из предметов Valheim Enchantment System.");

            EnableScrollDrops = cfg.Bind("Scrolls", "DropFromMonsters", true, "Свитки выпадают из монстров.");
            // Range 0–100. LootPatch multiplies the 6% base scroll chance by this, so 0 stops
            // regular scroll drops and 2 gives 12% before world level.
            DropChanceMultiplier = cfg.Bind("Scrolls", "DropChanceMultiplier", 1f,
                new ConfigDescription("Множитель шанса дропа свитков.",
                    new AcceptableValueRange<float>(0f, 100f)));

            // Range 0–20. The forge shows this as the level up to which a failure is safe.
            SafetyLevel = cfg.Bind("Enchanting", "SafetyLevel", 3,
                new ConfigDescription("До этого уровня предмет не уничтожается и не теряет уровень.",
                    new AcceptableValueRange<int>(0, 20)));
            DestroyOnFailure = cfg.Bind("Enchanting", "DestroyOnFailure", false,
                "При провале уничтожать предмет. Иначе — понижение уровня на 1.");
            // Range 1–20. The forge caps each item at the lower of this and its tier's cap, and
            // tooltips stop showing chances above it.
            MaxLevel = cfg.Bind("Enchanting", "MaxLevel", 20,
                new ConfigDescription("Максимальный уровень зачарования.", new AcceptableValueRange<int>(1, 20)));
            PityEnabled = cfg.Bind("Enchanting", "PityEnabled", true,
                "Каждая неудача немного повышает шанс следующей попытки.");
            // Range 0–20 percentage points per recorded failure.
            PityStep = cfg.Bind("Enchanting", "PityStep", 2f,
                new ConfigDescription("Прибавка к шансу за каждую неудачу, %.",
                    new AcceptableValueRange<float>(0f, 20f)));

            SoundVolume = cfg.Bind("Visual", "SoundVolume", 0.8f,
                new ConfigDescription("Громкость звуков зачарования.", new AcceptableValueRange<float>(0f, 1f)));
            EnableAura = cfg.Bind("Visual", "EnableAura", true,
                "Показывать рунную ауру на зачарованных предметах и персонаже.");
            UseGameStatusVfx = cfg.Bind("Visual", "UseGameStatusVfx", true,
                "Использовать штатные VFX статусов Valheim (Burning/Frost/Lightning/Poison) вместо процедурных частиц.");
            UseDonorVfx = cfg.Bind("Visual", "UseDonorVfx", true,
                "Копировать эффекты с оружия-донора (Deep North / Ashlands) и подгонять их под форму оружия. Если выключено или донор не найден — процедурные частицы.");

            // Range 0–5 for each of these three multipliers; 1 keeps base values.
            AffixPower = cfg.Bind("Affixes", "AffixPower", 1f,
                new ConfigDescription("Множитель силы всех аффиксов. 1 = базовые значения.",
                    new AcceptableValueRange<float>(0f, 5f)));
            AffixChance = cfg.Bind("Affixes", "AffixChance", 1f,
                new ConfigDescription("Множитель шансов активных эффектов аффиксов.",
                    new AcceptableValueRange<float>(0f, 5f)));
            AffixCooldown = cfg.Bind("Affixes", "AffixCooldown", 1f,
                new ConfigDescription("Множитель перезарядки активных эффектов (больше = реже).",
                    new AcceptableValueRange<float>(0f, 5f)));
        }
    }
}
