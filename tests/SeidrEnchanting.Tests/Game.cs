using System;
using System.Diagnostics;
using System.IO;
using SeidrEnchanting.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeidrEnchanting.Tests;

/// <summary>One game a process, started as the example starts it, with the plug-in loaded by the loader.</summary>
public sealed class GameFixture
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "seidr-tests-" + Environment.ProcessId);

    public GameFixture() => GameWorld.Start(Root);
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<GameFixture>
{
}

internal static class Game
{
    /// <summary>Runs one example line (console or player action) and returns what it printed.</summary>
    public static string Run(string line)
    {
        TextWriter old = System.Console.Out;
        var capture = new StringWriter();
        System.Console.SetOut(capture);
        try { Actions.Run(line); }
        finally { System.Console.SetOut(old); }
        return capture.ToString();
    }

    /// <summary>Runs the example as its own process in <paramref name="gameDir"/> (also its current directory, where
    /// the dev routines write), typing <paramref name="input"/>.</summary>
    public static string Example(string gameDir, string input, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = gameDir };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SeidrEnchanting.Example.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        start.Environment["SEIDR_GAME_DIR"] = gameDir;
        using Process process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output + error.Result;
    }

    public static string NewDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "seidr-game-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
