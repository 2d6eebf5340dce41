using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace ValheimNavigator.Tests
{
    // What a running host shows, step by step. Each "--" line is an unknown console line, so its
    // answer parts the output into one block a step.
    internal static class Screen
    {
        internal const string Step = "--";

        internal static string[] Blocks(string output) => output.Replace("\r", "").Split("unknown command: " + Step);

        // Sends the lines and a step; once the host has answered the step, gives what it printed
        // since the step before.
        internal static string Look(this HostProcess host, params string[] lines)
        {
            int before = Blocks(host.Output).Length;
            host.Send(lines).Send(Step);
            var clock = Stopwatch.StartNew();
            string[] blocks;
            while ((blocks = Blocks(host.Output)).Length <= before)
            {
                if (clock.Elapsed.TotalSeconds > 60) Assert.Fail("the host did not get through its lines:\n" + host.Output);
                Thread.Sleep(50);
            }
            return blocks[before - 1];
        }

        // Looks with the lines (by default the next frames and a show) each second until what they
        // print passes, as the background work brings it; gives that look.
        internal static string LookUntil(this HostProcess host, Func<string, bool> done, float seconds = 60f, params string[] lines)
        {
            if (lines.Length == 0) lines = new[] { "frames 2", "show" };
            var clock = Stopwatch.StartNew();
            string shown;
            while (!done(shown = host.Look(lines)))
            {
                if (clock.Elapsed.TotalSeconds > seconds) Assert.Fail("the screen did not come as expected:\n" + shown);
                host.Send("wait 1");
            }
            return shown;
        }

        internal static string LookUntil(this HostProcess host, string text, float seconds = 60f) => host.LookUntil(s => s.Contains(text), seconds);
    }
}
