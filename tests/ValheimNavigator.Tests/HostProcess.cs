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

        internal static string NewData()
        {
            string data = Path.Combine(Path.GetTempPath(), "navigator-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            return data;
        }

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

        // Waits until the output holds the text; fails the test with the output when it doesn't come.
        internal string Expect(string text, float seconds = 60f)
        {
            var clock = Stopwatch.StartNew();
            while (!Output.Contains(text))
            {
                if (clock.Elapsed.TotalSeconds > seconds || _process.HasExited && !Output.Contains(text))
                    Assert.Fail("expected \"" + text + "\" in the host's output:\n" + Output);
                Thread.Sleep(50);
            }
            return Output;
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
