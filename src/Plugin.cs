/*
 * Entry point loaded by BepInEx. Awake binds the config, prepares audio, item tiers and the item
 * catalog, then applies every Harmony patch in the assembly; OnDestroy removes them again.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace SeidrEnchanting
{
    [BepInPlugin(Guid, DisplayName, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "calreza.seidr.enchanting";
        public const string DisplayName = "Seidr Enchanting";
        public const string Version = "0.5.5";

        internal static Plugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }
        internal static Harmony Harmony { get; private set; }

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Settings are bound before any patch runs, because patched code and the forge window
            // read them.
            Settings.Bind(Config);
            SeidrAudio.Init();
            ItemTiers.Initialize();
            ItemCatalog.Initialize();

            Harmony = new Harmony(Guid);
            Harmony.PatchAll();

            Log.LogInfo($"{DisplayName} v{Version} загружен. Кузня: {Settings.Hotkey.Value}, команды: seidr help.");
        }

        private void OnDestroy()
        {
            Harmony?.UnpatchSelf();
        }
    }
}
