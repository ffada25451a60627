/*
 * Drives the start menu with no input when the process is launched with -seidr-autostart. A
 * postfix on FejdStartup.Update runs every frame and skips any intro cinematic. Once the main menu
 * has been visible for five seconds, it starts a single coroutine on that menu object. The
 * coroutine steps through start game, optional character creation, character start, world
 * selection or creation, and world start, waiting in real time between calls so each panel can
 * open. DevFlags reads the raw process arguments for these switches and their values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace SeidrEnchanting;

internal static class DevFlags
{
    // Параметры испытательного стенда не являются пользовательскими командами игры.
    public static bool Has(string flag)
    {
        string[] args = System.Environment.GetCommandLineArgs();
        for (int i = 0; i < args.Length; i++)
        {
            if (string.Equals(args[i], flag, System.StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// True when any of the three test switches is present, so autostart also turns diagnostics on.
    /// </summary>
    public static bool Diag => Has("-seidr-test") || Has("-seidr-diag") || Has("-seidr-autostart");

    public static string Value(string flag)
    {
        string[] args = System.Environment.GetCommandLineArgs();
        // Stops one short of the end so args[i + 1] always exists; a flag given as the last
        // argument yields null, and callers then use their defaults.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], flag, System.StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        }

        return null;
    }
}

internal static class DevAutoStart
{
    /// <summary>
    /// Set when the coroutine is launched and never cleared, so autostart runs at most once per
    /// process even if the main menu comes back.
    /// </summary>
    private static bool _started;
    /// <summary>
    /// Counts only frames in which the main menu is active and is never reset.
    /// </summary>
    private static float _menuTime;

    private static IEnumerator Run(FejdStartup startup)
    {
        Plugin.Log.LogInfo("[Dev] autostart: OnStartGame");
        startup.OnStartGame();
        // Real-time waits keep counting even when the game's time scale is zero.
        yield return new WaitForSecondsRealtime(1.0f);

        // Character creation runs only if the start step opened the new-character panel; otherwise
        // the current character is used as is.
        if (startup.m_newCharacterPanel != null && startup.m_newCharacterPanel.activeInHierarchy)
        {
            string characterName = DevFlags.Value("-seidr-character") ?? "SeidrTester";
            Plugin.Log.LogInfo("[Dev] autostart: create character " + characterName);
            startup.m_csNewCharacterName.text = characterName;
            // One frame passes between writing the name and confirming, so the text change is
            // processed before OnNewCharacterDone.
            yield return null;
            startup.OnNewCharacterDone(true);
            yield return new WaitForSecondsRealtime(1.5f);
        }

        Plugin.Log.LogInfo("[Dev] autostart: OnCharacterStart");
        startup.OnCharacterStart();
        yield return new WaitForSecondsRealtime(1.5f);

        string world = DevFlags.Value("-seidr-world") ?? "SeidrAuto";
        if (SelectWorld(startup, world))
        {
            Plugin.Log.LogInfo("[Dev] autostart: selected world " + world);
        }
        else
        {
            Plugin.Log.LogInfo("[Dev] autostart: create world " + world);
            startup.OnWorldNew();
            yield return null;
            startup.m_newWorldName.text = world;
            // The seed is "Seidr" followed by the current tick count in hex, so each created world
            // gets a different seed.
            startup.m_newWorldSeed.text = "Seidr" + System.DateTime.Now.Ticks.ToString("x");
            yield return null;
            startup.OnNewWorldDone(true);
            yield return new WaitForSecondsRealtime(2.0f);
        }

        Plugin.Log.LogInfo("[Dev] autostart: OnWorldStart");
        startup.OnWorldStart();
    }

    private static bool SelectWorld(FejdStartup startup, string name)
    {
        // m_worlds and SetSelectedWorld are reached by reflection; if the field can't be found the
        // list is null, and the caller creates a new world instead.
        List<World> worlds = AccessTools.Field(typeof(FejdStartup), "m_worlds")?.GetValue(startup) as List<World>;
        if (worlds == null)
            return false;

        for (int i = 0; i < worlds.Count; i++)
        {
            // Null entries are skipped and names compare case-insensitively, so "seidrauto"
            // matches "SeidrAuto".
            if (worlds[i] != null &&
                string.Equals(worlds[i].m_worldName, name, System.StringComparison.OrdinalIgnoreCase))
            {
                AccessTools.Method(typeof(FejdStartup), "SetSelectedWorld")?.Invoke(startup, new object[] { i, true });
                return true;
            }
        }

        return false;
    }

    [HarmonyPatch(typeof(FejdStartup), "Update")]
    internal static class Patch
    {
        private static void Postfix(FejdStartup __instance)
        {
            if (!DevFlags.Has("-seidr-autostart"))
                return;
            // While a cinematic plays, it is stopped on each frame and the menu timer does not
            // advance.
            if (CinematicsManager.IsStartedPlaying())
            {
                CinematicsManager.Stop();
                return;
            }
            if (_started)
                return;
            if (__instance == null || __instance.m_mainMenu == null)
                return;
            if (!__instance.m_mainMenu.activeInHierarchy)
                return;

            _menuTime += Time.deltaTime;
            // Waits for five accumulated seconds of menu time before starting, for example 300
            // frames at 60 fps.
            if (_menuTime < 5.0f)
                return;

            _started = true;
            __instance.StartCoroutine(Run(__instance));
        }
    }
}
