// Stand-in for the game's console: Terminal, its commands and the console window (no game code; written from what src/ uses)
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public readonly List<string> m_chatBuffer = new List<string>();

    protected virtual void Awake()
    {
        InitTerminal();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        // Only a help command is registered here, while the game's terminal registers its full set
        // of built-in commands at this point.
        new ConsoleCommand("help", "Lists the commands", args =>
        {
            foreach (ConsoleCommand command in commands.Values) args.Context.AddString(command.Command + " - " + command.Description);
        });
    }

    public virtual void AddString(string text)
    {
        m_chatBuffer.Add(text);
    }

    public bool TryRunCommand(string text)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (args.Length == 0 || !commands.TryGetValue(args[0], out ConsoleCommand command))
        {
            AddString("Unknown command: " + text);
            return false;
        }
        command.RunAction(args);
        return true;
    }

    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;

        public string this[int i] => Args[i];

        public bool TryParameterInt(int parameterIndex, out int value, int defaultValue = 0)
        {
            value = defaultValue;
            return parameterIndex < Args.Length && int.TryParse(Args[parameterIndex], out value);
        }
    }

    public partial class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;

        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command;
            Description = description;
            IsCheat = isCheat;
            m_action = action;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }
}

public partial class Console : Terminal
{
    public static Console instance;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public void Print(string text)
    {
        AddString(text);
    }

    public override void AddString(string text)
    {
        base.AddString(text);
        System.Console.WriteLine(text);
    }
}
