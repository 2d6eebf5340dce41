// Stands in for the game's console (Terminal with its command table, ConsoleCommand, ConsoleEvent,
// ConsoleEventArgs) and the game's input wrapper ZInput (the mouse wheel the host sets).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        internal void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    private static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    // Everything printed, in order; the host reads and clears it.
    public readonly List<string> m_output = new List<string>();

    // Registers nothing itself; patches add their commands here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal() { }

    public void AddString(string text) => m_output.Add(text);

    // Runs a typed line as the console does: the first word names the command. False when no
    // command has that name.
    public bool TryRunCommand(string line)
    {
        var args = new ConsoleEventArgs(line, this);
        if (args.Length == 0 || !commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command)) return false;
        command.RunAction(args);
        return true;
    }
}

public class ZInput
{
    public static float s_mouseScrollWheel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => s_mouseScrollWheel;
}
