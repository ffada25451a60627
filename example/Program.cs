using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace SeidrEnchanting.Example;

/// <summary>
/// Starts the game with the plug-in and turns typed lines into what a player does. Arguments go to the
/// game's command line (the plug-in's -seidr-* switches); SEIDR_GAME_DIR names the game folder;
/// SEIDR_COMPANIONS=0 leaves the companion plug-ins out.
/// </summary>
public static class Program
{
    /// <summary>Frames a dev routine may take before the example stops waiting for it.</summary>
    private const int DevFrameLimit = 20000;

    public static int Main(string[] args)
    {
        string root = Environment.GetEnvironmentVariable("SEIDR_GAME_DIR") ?? Path.Combine(Environment.CurrentDirectory, "game");
        GameWorld.Start(root, Environment.GetEnvironmentVariable("SEIDR_COMPANIONS") != "0", menu: args.Contains("-seidr-autostart", StringComparer.OrdinalIgnoreCase));
        if (args.Any(a => a.StartsWith("-seidr-", StringComparison.OrdinalIgnoreCase)))
        {
            int i = 0;
            for (; i < DevFrameLimit && GameWorld.Player == null; i++) EngineHost.Frame();
            do EngineHost.Frame(); while (++i < DevFrameLimit && EngineHost.RunningCoroutines > 0);
        }

        bool echo = System.Console.IsInputRedirected;
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            if (echo) System.Console.WriteLine("> " + line);
            if (!Actions.Run(line)) break;
        }
        return 0;
    }
}
