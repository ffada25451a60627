/*
 * Reads command-line switches and, when the autostart switch is present, drives the start screen
 * without input. A Harmony postfix on FejdStartup.Update waits until the main menu has been active
 * for five accumulated seconds, then starts one coroutine. The coroutine starts the game, creates
 * a character if the new-character panel is open, selects the named character, and then selects or
 * creates the world before starting it. It waits in real time between steps so each panel can
 * react. Private start-screen members are reached through AccessTools reflection.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace SeidrEnchanting
{
    // Dev/CI harness only — gated by command-line flags, zero effect on normal play.
    internal static class DevFlags
    {
        /// <summary>
        /// Matches whole arguments case-insensitively and re-reads the argument list on every call,
        /// so per-frame checks rescan it each time.
        /// </summary>
        public static bool Has(string flag)
        {
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
                if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Consoleless verification probes.</summary>
        public static bool Diag => Has("-seidr-test") || Has("-seidr-diag") || Has("-seidr-autostart");

        /// <summary>
        /// Returns the token after the first matching flag. The loop stops one short of the end, so
        /// "-seidr-world Foo" gives "Foo" and a trailing "-seidr-world" gives null. The next token
        /// is returned even if it is another flag.
        /// </summary>
        public static string Value(string flag)
        {
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }
    }

    /// <summary>
    /// Drives the real game through menu → character → world without human input, so CI can
    /// run a genuine in-session exercise of the Seidr UI. A character and world are created
    /// when missing; named ones are reused when present.
    /// </summary>
    internal static class DevAutoStart
    {
        /// <summary>
        /// Set before the coroutine launches and never reset, so the run happens once per process.
        /// </summary>
        private static bool _started;
        /// <summary>
        /// Grows only on frames where the main menu is active and is never reset, so separate
        /// stretches of visibility add together.
        /// </summary>
        private static float _menuTime;

        /// <summary>
        /// Uses WaitForSecondsRealtime so the pauses still elapse if time scale is altered. Single
        /// null yields give the UI one frame to take a field value before the confirming call.
        /// </summary>
        private static IEnumerator Run(FejdStartup startup)
        {
            Plugin.Log.LogInfo("[Dev] autostart: OnStartGame");
            startup.OnStartGame();
            yield return new WaitForSecondsRealtime(1f);

            // The panel is checked after the one-second wait. If it is open, a character named by
            // -seidr-character, or "SeidTest", is created.
            if (startup.m_newCharacterPanel != null && startup.m_newCharacterPanel.activeInHierarchy)
            {
                string charName = DevFlags.Value("-seidr-character") ?? "SeidTest";
                Plugin.Log.LogInfo("[Dev] autostart: create character " + charName);
                startup.m_csNewCharacterName.text = charName;
                yield return null;
                startup.OnNewCharacterDone(true);
                yield return new WaitForSecondsRealtime(1.5f);
            }

            Plugin.Log.LogInfo("[Dev] autostart: OnCharacterStart");
            // Without the flag, whatever profile the start screen already has selected is started.
            string character = DevFlags.Value("-seidr-character");
            if (!string.IsNullOrEmpty(character) && SelectCharacter(startup, character))
                Plugin.Log.LogInfo("[Dev] autostart: selected character " + character);
            yield return null;
            startup.OnCharacterStart();
            yield return new WaitForSecondsRealtime(1.5f);

            // Reuse the dev world if it exists; else create it.
            string world = DevFlags.Value("-seidr-world") ?? "SeidrAuto";
            // The first world whose name matches case-insensitively is reused. Otherwise a new
            // world with that name is made.
            if (SelectWorld(startup, world))
                Plugin.Log.LogInfo("[Dev] autostart: selected world " + world);
            else
            {
                Plugin.Log.LogInfo("[Dev] autostart: create world " + world);
                startup.OnWorldNew();
                yield return null;
                startup.m_newWorldName.text = world;
                // The seed is "Seidr" plus the current tick count in hex, so each created world
                // gets a different seed; for example, 255 ticks gives "Seidrff".
                startup.m_newWorldSeed.text = "Seidr" + DateTime.Now.Ticks.ToString("x");
                yield return null;
                startup.OnNewWorldDone(true);
                yield return new WaitForSecondsRealtime(2f);
            }
            Plugin.Log.LogInfo("[Dev] autostart: OnWorldStart");
            startup.OnWorldStart();
        }

        /// <summary>
        /// Refreshes the profile list first, so a character created moments earlier can be found.
        /// Success means m_profileIndex is non-negative after SetSelectedProfile; a missing field
        /// counts as -1. A missing method or any exception yields false, so Run still starts the
        /// current profile.
        /// </summary>
        private static bool SelectCharacter(FejdStartup startup, string name)
        {
            try
            {
                var update = AccessTools.Method(typeof(FejdStartup), "UpdateCharacterList", null, null);
                update?.Invoke(startup, null);
                var setSel = AccessTools.Method(typeof(FejdStartup), "SetSelectedProfile", new[] { typeof(string) });
                if (setSel != null) { setSel.Invoke(startup, new object[] { name }); var idxField = AccessTools.Field(typeof(FejdStartup), "m_profileIndex"); return (idxField != null ? (int)idxField.GetValue(startup) : -1) >= 0; }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("[Dev] autostart: character select failed — " + ex.Message); }
            return false;
        }

        private static bool SelectWorld(FejdStartup startup, string name)
        {
            // If m_worlds is absent or not a List<World>, false sends Run down the world-creation
            // path.
            var worlds = AccessTools.Field(typeof(FejdStartup), "m_worlds")?.GetValue(startup) as System.Collections.Generic.List<World>;
            if (worlds == null) return false;
            for (int i = 0; i < worlds.Count; i++)
            {
                if (worlds[i] != null && string.Equals(worlds[i].m_worldName, name, StringComparison.OrdinalIgnoreCase))
                {
                    AccessTools.Method(typeof(FejdStartup), "SetSelectedWorld", null, null)?.Invoke(startup, new object[] { i, true });
                    return true;
                }
            }
            return false;
        }

        [HarmonyPatch(typeof(FejdStartup), "Update")]
        internal static class Patch
        {
            /// <summary>
            /// Checks run in a fixed order. Without the flag nothing happens. Cinematics are
            /// handled before the once-guard, so they are stopped for as long as the start screen
            /// updates.
            /// </summary>
            private static void Postfix(FejdStartup __instance)
            {
                if (!DevFlags.Has("-seidr-autostart")) return;
                // A frame that stops a cinematic does nothing else.
                if (CinematicsManager.IsStartedPlaying()) { CinematicsManager.Stop(); return; }
                if (_started) return;
                if (__instance == null || __instance.m_mainMenu == null) return;
                // Start only once the menu is genuinely visible (intro/logo done), a few seconds in.
                if (!__instance.m_mainMenu.activeInHierarchy) return;
                // At 60 fps, the five-second threshold is about 300 frames of visible menu.
                _menuTime += Time.deltaTime;
                if (_menuTime < 5f) return;
                _started = true;
                __instance.StartCoroutine(Run(__instance));
            }
        }
    }
}
