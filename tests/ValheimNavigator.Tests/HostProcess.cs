using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace ValheimNavigator.Tests
{
    // The host started as a user starts it, in a process of its own (the plug-in's state is static,
    // as it is in the game), with its input lines on stdin and everything it prints collected.
    internal sealed class HostProcess : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();
        internal readonly string Data;

        internal static string Root
        {
            get
            {
                string dir = AppContext.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs", "worlds"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        internal static string World(string name = "two_isles") => Path.Combine(Root, "stubs", "worlds", name + ".world");

        // A fresh data folder, with the plug-in's config file when one is given (as a player leaves it
        // from an earlier run).
        internal static string NewData(string config = null)
        {
            string data = Path.Combine(Path.GetTempPath(), "navigator-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(data, "config"));
            if (config != null) File.WriteAllText(ConfigFile(data), config);
            return data;
        }

        internal static string ConfigFile(string data) => Path.Combine(data, "config", "eldero.ValheimNavigator.cfg");

        // two_isles.world's done list (its uid is 4242424242).
        internal static string DoneFile(string data) => Path.Combine(data, "config", "ValheimNavigator", "world_00000000FCDE41B2.done.txt");

        internal HostProcess(string data = null, string world = null, params string[] options)
        {
            Data = data ?? NewData();
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = Data,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            start.ArgumentList.Add(world ?? World());
            start.ArgumentList.Add("--data");
            start.ArgumentList.Add(Data);
            foreach (string option in options) start.ArgumentList.Add(option);
            _process = Process.Start(start);
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        internal string Output { get { lock (_output) return _output.ToString(); } }

        internal HostProcess Send(params string[] lines)
        {
            foreach (string line in lines) _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
            return this;
        }

        // Waits until the output holds the text after the mark; gives where it ends, or fails the test
        // with the output when it doesn't come.
        internal int Expect(string text, float seconds = 120f, int from = 0)
        {
            int Find() => Output.IndexOf(text, from, StringComparison.Ordinal);
            var clock = Stopwatch.StartNew();
            int at;
            while ((at = Find()) < 0)
            {
                if (clock.Elapsed.TotalSeconds > seconds || _process.HasExited && Find() < 0)
                    Assert.Fail("expected \"" + text + "\" in the host's output:\n" + Output.Substring(from));
                Thread.Sleep(50);
            }
            return at + text.Length;
        }

        // Sends quit and waits for the host to leave the world and stop; returns all it printed.
        internal string Quit(float seconds = 60f)
        {
            Send("quit");
            if (!_process.WaitForExit((int)(seconds * 1000))) _process.Kill(true);
            _process.WaitForExit();
            return Output;
        }

        // Runs the lines in a fresh host and returns everything it printed.
        internal static string Run(string data, params string[] lines)
        {
            using var host = new HostProcess(data);
            host.Send(lines);
            return host.Quit();
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill(true);
            _process.Dispose();
        }
    }
}
