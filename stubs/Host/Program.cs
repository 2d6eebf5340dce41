// The start: `Host <world file> [--data DIR] [--host PORT | --join PORT] [--dedicated]`, then input
// lines on stdin (see README).
using System;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--data": options.Data = args[++i]; break;
                    case "--host": options.HostPort = int.Parse(args[++i]); break;
                    case "--join": options.JoinPort = int.Parse(args[++i]); break;
                    case "--dedicated": options.Dedicated = true; break;
                    default: options.World = args[i]; break;
                }
            }
            if (options.World == null)
            {
                Console.Error.WriteLine("usage: Host <world file> [--data DIR] [--host PORT | --join PORT] [--dedicated]");
                return 2;
            }
            Game game;
            try { game = new Game(options); }
            // As the game goes back to its menu when it can't connect.
            catch (System.Net.Sockets.SocketException e) when (options.JoinPort != 0)
            {
                Console.WriteLine("could not join 127.0.0.1:" + options.JoinPort + ": " + e.Message);
                return 1;
            }
            // The game keeps running while no line comes: lines are read on a thread of their own
            // and taken between frames.
            var lines = new System.Collections.Concurrent.BlockingCollection<string>();
            new System.Threading.Thread(() =>
            {
                string read;
                while ((read = Console.ReadLine()) != null) lines.Add(read);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            // While no line comes, frames run at the game's pace as `wait` runs them: each waits only for
            // what is left of its step, counted from the last line.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            int frames = 0;
            while (!lines.IsCompleted)
            {
                if (!lines.TryTake(out string line, Math.Max(0, (int)((frames + 1) * Game.Step * 1000f - clock.ElapsedMilliseconds))))
                {
                    game.Frames(1);
                    frames++;
                    continue;
                }
                if (line.Trim() == "quit") break;
                try { game.Run(line); }
                catch (Exception e) { game.Print("host: " + e.Message); }
                clock.Restart();
                frames = 0;
            }
            game.Leave();
            return 0;
        }
    }
}
