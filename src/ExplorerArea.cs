using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace ValheimNavigator
{
    // For every map pixel, the distance in pixels to the nearest explored one, built from the fog
    // on a thread pool worker and swapped in when the build lands.
    internal static class ExplorerArea
    {
        const float RebuildSeconds = 3f;
        const float MoveMeters = 50f;
        // distances are capped here so they fit a ushort
        const int Cap = 4000;

        static ushort[] _distance;                                                // the finished field, read per frame
        static ushort[] _building;                                                // the build in flight, swapped in whole when it lands
        static ushort[] _column;                                                  // the column pass, kept between rebuilds

        static int _side;
        static bool _builtShared;
        static bool _busy, _fallbackNoted;
        static volatile bool _done;
        static float _next;
        static Vector3 _player, _filtered;
        static bool _hasPlayer;

        internal static int Builds;
        internal static double LastMilliseconds;

        internal static bool Ready => _distance != null;

        // State 0 is explored; state 2 counts too when shared exploration is on.
        internal static bool Explored(byte state, bool shared) => state == 0 || (shared && state == 2);

        internal static void Tick()
        {
            if (!Settings.Explorer) return;
            var map = Minimap.instance; if (map == null) return;
            var player = Player.m_localPlayer;
            _hasPlayer = player != null;
            if (_hasPlayer)
            {
                _player = player.transform.position;
                var dx = _player.x - _filtered.x; var dz = _player.z - _filtered.z;
                // 2500 is 50 m squared. _filtered is the last position that redrew the layers, so
                // slow drift adds up until it crosses 50 m.
                if (dx * dx + dz * dz > 2500f) { _filtered = _player; Layers.Dirty(); }  // moved more than 50 m
            }
            if (DetailOverlay.DataSide > 0) DetailOverlay.RefreshFog(MapAccess.Fog(map));

            if (_done)
            {
                // The old field becomes the next build target, so two arrays alternate. After the
                // first build, the null one is allocated below.
                _done = false; _busy = false;
                (_distance, _building) = (_building, _distance);                     // swapped in whole
                Builds++;
                Layers.Dirty();
                if (Plugin.LogCounters.Value && (Builds <= 3 || Builds % 20 == 0))
                    Plugin.Log.LogInfo($"explorer area built, {_side} px, {LastMilliseconds:F0} ms on a background thread, shared {_builtShared}, build {Builds}");
            }

            var shared = Settings.ExplorerShared.Value;
            // At most one build in flight, and builds start at least three seconds apart.
            if (_busy || !DetailOverlay.FogReady || Time.unscaledTime < _next) return;
            if (_builtFog == DetailOverlay.FogVersion && _builtShared == shared && _distance != null
                && _distance.Length == DetailOverlay.DataSide * DetailOverlay.DataSide) return;   // unchanged since the latest one

            var fog = DetailOverlay.FogData; var side = DetailOverlay.DataSide;
            if (fog == null || side <= 0 || fog.Length != side * side) return;
            _next = Time.unscaledTime + RebuildSeconds;
            // Recorded when the build starts, so a fog change during the build shows a newer
            // version and triggers another.
            _builtFog = DetailOverlay.FogVersion; _builtShared = shared;
            // A new size drops every array. Ready stays false until a build of the new size lands.
            if (_side != side) { _side = side; _column = null; _building = null; _distance = null; }
            _building ??= new ushort[side * side];
            _column ??= new ushort[side * side];
            _busy = true;                                                            // the worker owns these arrays until it is done
            var job = new Job { Fog = fog, Side = side, Shared = shared, Output = _building, Column = _column };
            ThreadPool.QueueUserWorkItem(Build, job);
        }

        static int _builtFog = -1;
        sealed class Job { internal byte[] Fog; internal int Side; internal bool Shared; internal ushort[] Output, Column; }

        static void Build(object state)
        {
            var job = (Job)state;
            var watch = Stopwatch.StartNew();
            try { Field(job.Fog, job.Side, job.Shared, job.Column, job.Output); }
            catch (Exception e) { Plugin.Log.LogWarning($"explorer area build failed: {e.Message}"); }
            LastMilliseconds = watch.Elapsed.TotalMilliseconds;
            // Set even when the build throws, so _busy clears and later rebuilds still run.
            _done = true;
        }

        // Felzenszwalb and Huttenlocher's distance transform: a pass down each column for the
        // vertical distance, then a lower envelope of parabolas along each row for the Euclidean one.
        internal static void Field(byte[] fog, int side, bool shared, ushort[] column, ushort[] output)
        {
            var parallel = new ParallelOptions { MaxDegreeOfParallelism = DetailOverlay.Threads };
            Parallel.For(0, side, parallel, x =>
            {
                // Cells before the first explored one count up from Cap and stay capped.
                int r = Cap;    // top to bottom, cells since the last explored one
                for (int y = 0; y < side; y++) { int i = y * side + x; r = Explored(fog[i], shared) ? 0 : Math.Min(Cap, r + 1); column[i] = (ushort)r; }
                // Example: explored at y=2 and y=7, so y=4 keeps min(2, 3) = 2.
                r = Cap;        // and back the other way, keeping the nearer
                for (int y = side - 1; y >= 0; y--) { int i = y * side + x; r = Explored(fog[i], shared) ? 0 : Math.Min(Cap, r + 1); if (r < column[i]) column[i] = (ushort)r; }
            });
            // Each worker gets its own Envelope, and each row writes only its own slice of output.
            Parallel.For(0, side, parallel,
                () => new Envelope(side),
                (y, _, env) =>
                {
                    int row = y * side;
                    // A capped column reads as a huge squared distance, so it never wins over a
                    // real one. A row with none ends up all Cap.
                    for (int x = 0; x < side; x++) { var d = column[row + x]; env.F[x] = d >= Cap ? 1e12 : (double)d * d; }
                    int k = 0; env.V[0] = 0; env.Z[0] = double.NegativeInfinity; env.Z[1] = double.PositiveInfinity;
                    for (int q = 1; q < side; q++)
                    {
                        var meet = Meet(env, q, env.V[k]);
                        // Parabolas hidden by the new one are dropped. Z[0] is negative infinity,
                        // so k never goes below 0.
                        while (meet <= env.Z[k]) { k--; meet = Meet(env, q, env.V[k]); }
                        k++; env.V[k] = q; env.Z[k] = meet; env.Z[k + 1] = double.PositiveInfinity;
                    }
                    for (int x = k = 0; x < side; x++)
                    {
                        while (env.Z[k + 1] < x) k++;
                        // Example: column distance 3 at q and x - q = 4 gives 5.
                        int q = env.V[k]; var d = Math.Sqrt((double)(x - q) * (x - q) + env.F[q]);
                        output[row + x] = (ushort)Math.Min(Cap, (int)Math.Round(d));
                    }
                    return env;
                },
                _ => { });
        }

        /// <summary>
        /// The x where the parabolas from q and v cross. q is always greater than v here, so the
        /// divisor is positive. Example: both F zero, v=0, q=4, giving 2.
        /// </summary>
        static double Meet(Envelope e, int q, int v) => (e.F[q] + (double)q * q - (e.F[v] + (double)v * v)) / (2.0 * q - 2.0 * v);

        // Always visible within the sense radius of the player, otherwise within the edge distance
        // of explored ground.
        internal static bool Visible(float x, float z)
        {
            if (!Settings.Explorer) return true;
            var sense = Settings.ExplorerSenseMeters.Value;
            // Squared distances, so no square root is needed.
            if (_hasPlayer && (x - _player.x) * (x - _player.x) + (z - _player.z) * (z - _player.z) <= sense * sense) return true;
            return NearExplored(x, z, Settings.ExplorerEdgeMeters.Value);
        }

        internal static bool NearExplored(float x, float z, float meters)
        {
            var map = Minimap.instance;
            if (map == null) return true;
            // Local copies, so a swap during the call cannot mix one field with another's size.
            var pixels = _distance; var side = _side;
            if (pixels != null && side > 0 && pixels.Length == side * side)
                return Within(pixels, side, map.m_pixelSize, x, z, meters);
            if (!_fallbackNoted && Plugin.LogCounters.Value)
            { _fallbackNoted = true; Plugin.Log.LogInfo("explorer area not built yet, explored land only until it is"); }
            // The fallback ignores meters and passes explored pixels only.
            return ExploredAt(x, z);
        }

        // The same test as NearExplored with the current field captured once, for callers that ask
        // many times. Null when neither the field nor the fog is available.
        internal static Func<float, float, bool> NearTest(float meters)
        {
            var map = Minimap.instance;
            if (map == null) return null;
            var pixel = map.m_pixelSize;
            var pixels = _distance; var side = _side;
            if (pixels != null && side > 0 && pixels.Length == side * side)
                return (x, z) => Within(pixels, side, pixel, x, z, meters);
            // Not built yet: fall back to the explored land test on the fog itself.
            var fog = DetailOverlay.FogData; var fogSide = DetailOverlay.DataSide; var shared = Settings.ExplorerShared.Value;
            if (DetailOverlay.FogReady && fog != null && fogSide > 0 && fog.Length == fogSide * fogSide)
                return (x, z) => Explored(StateAt(fog, fogSide, pixel, x, z), shared);
            return null;
        }

        internal static bool Within(ushort[] field, int side, float pixel, float x, float z, float meters)
        {
            // The map is centred on the world origin. Example: side 2048, pixel 12 m, x = 120
            // gives 10 + 1024 = 1034.
            var gx = (int)(x / pixel + side / 2f); var gz = (int)(z / pixel + side / 2f);
            if (gx < 0 || gz < 0 || gx >= side || gz >= side) return false;
            // Field values are pixels, and times the pixel size they become meters.
            return field[gz * side + gx] * pixel <= meters;
        }

        // Water and open surfaces never block; anything else blocks when it is not near explored ground.
        internal static bool Blocks(NavSurface surface, bool open, float x, float z, float meters)
        {
            if (surface == NavSurface.Water || surface == NavSurface.AshWater || open) return false;
            return !NearExplored(x, z, meters);
        }

        // The same rule as Blocks, with the nearness test supplied by the caller.
        internal static bool BlocksWith(NavSurface surface, bool open, float x, float z, Func<float, float, bool> near)
        {
            if (surface == NavSurface.Water || surface == NavSurface.AshWater || open) return false;
            return !near(x, z);
        }

        // Whether the fog marks this spot as explored, shared exploration included; false while
        // the fog is not available.
        internal static bool OnExploredMap(float x, float z)
        {
            var map = Minimap.instance; var fog = DetailOverlay.FogData; var side = DetailOverlay.DataSide;
            if (map == null || !DetailOverlay.FogReady || fog == null || side <= 0 || fog.Length != side * side) return false;
            // Shared exploration always counts here, whatever the setting.
            return Explored(StateAt(fog, side, map.m_pixelSize, x, z), true);
        }

        // The fog state at a world position; off the map it reads as 1.
        internal static byte StateAt(byte[] fog, int side, float pixel, float x, float z)
        {
            var gx = (int)(x / pixel + side / 2f); var gz = (int)(z / pixel + side / 2f);
            // Explored treats 1 as unexplored, so off-map never passes.
            return gx < 0 || gz < 0 || gx >= side || gz >= side ? (byte)1 : fog[gz * side + gx];
        }

        internal static bool ExploredAt(float x, float z)
        {
            var map = Minimap.instance; if (map == null) return true;
            var fog = DetailOverlay.FogData; var side = DetailOverlay.DataSide;
            if (DetailOverlay.FogReady && fog != null && side > 0 && fog.Length == side * side)
            {
                var gx = (int)(x / map.m_pixelSize + side / 2f); var gz = (int)(z / map.m_pixelSize + side / 2f);
                if (gx < 0 || gz < 0 || gx >= side || gz >= side) return false;
                return Explored(fog[gz * side + gx], Settings.ExplorerShared.Value);
            }
            // Before the fog is ready, the answer comes from Session.
            return Session.ExploredAt(x, z);
        }

        // Per-thread working arrays for the row pass: squared column distances, parabola vertices
        // and their boundaries.
        sealed class Envelope
        {
            internal readonly double[] F, Z;
            internal readonly int[] V;
            /// <summary>
            /// Z holds one more boundary than there are parabolas, for the closing infinity.
            /// </summary>
            internal Envelope(int side) { F = new double[side]; V = new int[side]; Z = new double[side + 1]; }
        }
    }
}
