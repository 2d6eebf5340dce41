/*
 * Turns the cached map height, biome and mask arrays into a coarse region graph and landmark
 * travel-time tables, then answers route queries against them. Tick runs on the main thread. It
 * copies the map data into statics, moves the state to building and starts a worker. The worker
 * either reads the regions back from disk or classifies, fills and links the cells, and then goes
 * on to the landmark tables. Snap and Corridor do nothing until the worker has published its
 * arrays and set the state to ready. Path runs A* over region and travel-mode states, Corridor
 * widens the regions it returns into a cell mask, and LandmarkBound turns the tables into a lower
 * bound on trip time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace ValheimNavigator
{
    /// <summary>
    /// The coarse route model. The world is split into 24 m cells, and each cell gets a ground class
    /// from the planned terrain height, the biome and the lava mask. Connected cells of one class
    /// within a sector form a region, and touching regions are linked where their boundary can be
    /// walked. Regions and landmark tables are built on background threads and kept on disk.
    /// </summary>
    internal static class Abstraction
    {
        /// <summary>
        /// 877 cells of 24 m span 21,048 m. With the origin below, cell centres run from -10512 to
        /// +10512 on both axes, and index 438 on each axis sits at 0. A cell index is cz * N + cx.
        /// </summary>
        internal static readonly int N = 877; // cells a side, 24m, a fixed grid
        internal const float Cell = 24f;
        /// <summary>
        /// The centre of cell 0. X and Z add whole cells to it, so a cell index names a cell
        /// centre, not a corner.
        /// </summary>
        internal const float Origin = -10512f;
        /// <summary>
        /// Spacing in metres of the height samples taken along a step between cells, both in
        /// Passable and in the landmark edge costs.
        /// </summary>
        internal const float Sample = 6f;
        /// <summary>
        /// Directions 0 to 3 are the axis steps and 4 to 7 the diagonals. The landmark edges store
        /// 0, 1, 4 and 5 and read each opposite direction from the neighbour, so this order must
        /// match EdgeTime.
        /// </summary>
        private static readonly int[] Dx = { 1, 0, -1, 0, 1, -1, -1, 1 };
        private static readonly int[] Dz = { 0, 1, 0, -1, 1, 1, -1, -1 };
        /// <summary>
        /// Regions never cross a sector of 8 by 8 cells (192 m). No region holds more than 64
        /// cells, so a large area of one class splits into many regions.
        /// </summary>
        internal const int SectorCells = 8;
        /// <summary>
        /// Cells added on every side of a corridor cell, so each region cell widens to a 9 by 9
        /// block, 216 m across.
        /// </summary>
        internal const int Margin = 4;

        /// <summary>
        /// Copies of the overlay arrays, taken in Tick and afterwards only read by the worker and
        /// the queries. _side is their width in texels and _pixel the metres per texel.
        /// </summary>
        private static float[] _height;
        private static byte[] _biome;
        private static Color32[] _mask;
        private static int _side;
        private static float _pixel;
        /// <summary>
        /// Height below which a point counts as wet. Classification, Passable and the edge costs
        /// all compare against it.
        /// </summary>
        private static float _water;
        /// <summary>
        /// Holds the tangent of the slope limit, not degrees. Any change of it makes Tick start a
        /// full rebuild.
        /// </summary>
        private static float _maxSlope;

        /// <summary>
        /// Region index per cell, or -1 for cells that no region holds. _cellsOf is the reverse,
        /// the cell list of each region, and is used to widen corridors.
        /// </summary>
        private static int[] _regionOf;
        private static List<Region> _regions;
        private static List<int>[] _cellsOf;
        /// <summary>
        /// Volatile because the worker writes it and the main thread reads it. The worker sets 2
        /// only after _regionOf, _regions and _cellsOf are assigned.
        /// </summary>
        private static volatile int _state; // 0 not built · 1 building · 2 ready · 3 failed
        /// <summary>
        /// The generator the current data belongs to. It is compared by reference, so a new world
        /// resets the state and a finished landmark build drops its tables.
        /// </summary>
        private static WorldGenerator _world;
        /// <summary>
        /// Message of the last failed build, cleared whenever the regions are built or read back.
        /// </summary>
        internal static string Problem;
        /// <summary>
        /// One connected area of a single ground class. Rep is the member cell nearest the centroid
        /// (SumX / Count, SumZ / Count). Links maps each touching region to the distance between
        /// the two representatives and is filled on both sides.
        /// </summary>
        private sealed class Region
        {
            internal int Type;
            internal int Rep;
            internal int Count;
            internal double SumX, SumZ;
            internal readonly Dictionary<int, float> Links = new Dictionary<int, float>();
        }

        internal static bool Ready { get { return _state == 2; } }

        /// <summary>
        /// Called each frame with the minimap. It first decides whether the current data is stale,
        /// then may start a landmark-only rebuild. Only when the state is 0 and the detail cache is
        /// available does it capture the inputs and start the full build.
        /// </summary>
        internal static void Tick(Minimap map)
        {
            if (map == null || WorldGenerator.instance == null) return;
            // The slope limit, raised to the jump slope where jumping is enabled.
            float tan = Mathf.Tan(Mathf.Max(Settings.MaxSlope.Value, Settings.JumpMeters.Value > 0f ? Settings.JumpSlope.Value : 0f) * Mathf.Deg2Rad);
            // Resets on a new world or a slope change, but never while a worker runs, so a build
            // in progress is not abandoned. The change is caught on a later tick once both flags
            // are clear. Example: a maximum slope of 35 degrees with no jumping gives a tangent of
            // about 0.700.
            if (_state != 1 && !_landmarksBuilding && (!ReferenceEquals(_world, WorldGenerator.instance) || Math.Abs(tan - _maxSlope) > 0.0001f))
            {
                _state = 0;
                _sailMarks = null; _footMarks = null;
            }
            // Once the regions are ready, the landmark key is compared every 2 s of unscaled time
            // with the current speed settings. A difference drops the tables and rebuilds only
            // them. After a failed landmark build this check stops for the session.
            if (_state == 2 && !_landmarksBuilding && !_landmarksFailed && Time.unscaledTime >= _nextKeyCheck)
            {
                _nextKeyCheck = Time.unscaledTime + 2f;
                if (_nextKeyCheck > 0f && _landmarkKey != LandmarkKey())
                {
                    _sailMarks = null; _footMarks = null;
                    _landmarksBuilding = true;
                    new Thread(BuildLandmarks) { IsBackground = true, Priority = System.Threading.ThreadPriority.BelowNormal, Name = "ValheimNavigator route landmarks" }.Start();
                }
            }
            if (_state != 0) return;
            // Without the detail cache there are no height arrays to copy, so the state stays 0
            // and the next tick tries again.
            if (!DetailOverlay.EnsureCache(map)) return;

            _world = WorldGenerator.instance;
            _maxSlope = tan;
            _height = DetailOverlay.HeightData;
            _biome = DetailOverlay.BiomeData;
            _mask = DetailOverlay.MaskData;
            _side = DetailOverlay.DataSide;
            _pixel = map.m_pixelSize;
            // Falls back to a water level of 30 when no zone system exists.
            _water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

            try
            {
                _cacheFolder = TerrainOverlay.CacheFolder();
                // The world key ties cache files to the world name, the map pixel size and the
                // water level. Round-trip formatting makes equal values give equal keys.
                _worldKey = TerrainOverlay.World() + "_" + _pixel.ToString("R") + "_" + _water.ToString("R");
            }
            catch (Exception e)
            {
                // A null folder turns off every disk read and write below, and the build still
                // runs in memory.
                _cacheFolder = null;
                Plugin.Log.LogWarning("route tables are not kept on disk: " + e.Message);
            }

            // The building flag is raised before the thread starts. This stops both the reset in
            // Tick and the key check from starting a second build while this one runs.
            // BuildLandmarks lowers the flag when it ends.
            _state = 1;
            _landmarksBuilding = true;
            new Thread(Build) { IsBackground = true, Priority = System.Threading.ThreadPriority.BelowNormal, Name = "ValheimNavigator route abstraction" }.Start();
        }

        // ------------------------------------------------------------------ classification

        private static float X(int c) { return Origin + (c % N) * Cell; }
        /// <summary>
        /// Inverse of CellAt for whole cells: the column is c % N and the row c / N, each scaled to
        /// metres from Origin.
        /// </summary>
        private static float Z(int c) { return Origin + (c / N) * Cell; }

        /// <summary>
        /// Rounds to the nearest cell centre, so a point belongs to the cell whose 24 m square
        /// holds it. Example: x = 0 gives (0 + 10512) / 24 = 438. x = 10530 gives 876.75, which
        /// rounds to 877, off the grid, so the result is -1.
        /// </summary>
        internal static int CellAt(float x, float z)
        {
            int cx = (int)Math.Round((x - Origin) / Cell);
            int cz = (int)Math.Round((z - Origin) / Cell);
            return cx < 0 || cz < 0 || cx >= N || cz >= N ? -1 : cz * N + cx;
        }

        /// <summary>
        /// Returns -1 where the step leaves the grid, so callers must test for a negative result
        /// before indexing.
        /// </summary>
        private static int Neighbour(int c, int d)
        {
            int cx = c % N + Dx[d];
            int cz = c / N + Dz[d];
            return cx < 0 || cz < 0 || cx >= N || cz >= N ? -1 : cz * N + cx;
        }

        /// <summary>
        /// The point is moved into texel space with the map centre at _side / 2. The lower corner
        /// is clamped so its +1 neighbours exist, so points past an edge take the edge values. The
        /// nearest texel comes from rounding fx and fz, with the index clamped into the array.
        /// </summary>
        private static float Height(float x, float z, out int texel)
        {
            // Bilinear height from the cached data, and the nearest texel for biome and mask.
            float fx = x / _pixel + _side / 2f, fz = z / _pixel + _side / 2f;
            int x0 = Math.Max(0, Math.Min(_side - 2, (int)Math.Floor(fx)));
            int z0 = Math.Max(0, Math.Min(_side - 2, (int)Math.Floor(fz)));
            float tx = Math.Max(0f, Math.Min(1f, fx - x0)), tz = Math.Max(0f, Math.Min(1f, fz - z0));
            int i = z0 * _side + x0;
            texel = Math.Max(0, Math.Min(_side * _side - 1, (int)(fz + 0.5f) * _side + (int)(fx + 0.5f)));
            return ((_height[i] * (1f - tx) + _height[i + 1] * tx) * (1f - tz)
                  + (_height[i + _side] * (1f - tx) + _height[i + _side + 1] * tx) * tz);
        }

        /// <summary>
        /// A texel is lava where its biome code is 5 and the blue channel of the mask exceeds 25.
        /// Wet and dry callers treat lava differently.
        /// </summary>
        private static bool Lava(int texel) { return _biome[texel] == 5 && _mask[texel].b > 25; }

        /// <summary>Ground class of a dry cell by its biome: a higher rank is a harsher biome.</summary>
        private static int Rank(int texel, float x, float z, float h)
        {
            // Biome codes 0 to 5 map to classes 1, 2, 3, 5, 6 and 7. Code 6 gives 0 below the
            // water level. Otherwise it gives 8 when the point lies more than 12,000 m from (0,
            // -4000), comparing the square, and 4 when it does not. Any other code gives 0.
            switch (_biome[texel])
            {
                case 0: return 1;
                case 1: return 2;
                case 2: return 3;
                case 3: return 5;
                case 4: return 6;
                case 5: return 7;
                case 6:
                    if (h < _water) return 0;
                    return x * x + (z + 4000f) * (z + 4000f) > 144000000f ? 8 : 4;
                default: return 0;
            }
        }

        /// <summary>Classes 0..8 are ranks; 9/10/11 are wading / deep swimming / lava crossing; -1 is off the map or dry lava.</summary>
        private static int TypeOf(int c)
        {
            // A cell whose centre lies more than 10,500 m from the origin is -1, comparing the
            // square. A wet cell is a lava crossing if its nearest texel is lava, deep water when
            // it lies at least 2 m below the water level, and wading otherwise. Dry lava is -1,
            // and any other dry cell takes its biome rank.
            float x = X(c), z = Z(c);
            if (x * x + z * z > 110250000f) return -1;
            int t;
            float h = Height(x, z, out t);
            if (h < _water)
            {
                if (Lava(t)) return 11;
                return _water - h >= 2f ? 10 : 9;
            }
            if (Lava(t)) return -1;
            return Rank(t, x, z, h);
        }

        /// <summary>
        /// Walkable between two neighbouring cells: no dry lava on the way, and no step steeper than
        /// the slope limit except where both ends are under water.
        /// </summary>
        private static bool Passable(int a, int b)
        {
            // The segment between the two centres is cut into equal runs of at most Sample metres.
            // An axis step of 24 m gives 4 runs of 6 m, and a diagonal of about 33.9 m gives 6
            // runs of about 5.66 m. Each run's rise over its length is compared with the tangent
            // limit: with a limit of 0.7, a 6 m run may rise 4.2 m.
            float x0 = X(a), z0 = Z(a), x1 = X(b), z1 = Z(b);
            float dist = (float)Math.Sqrt((x1 - x0) * (x1 - x0) + (z1 - z0) * (z1 - z0));
            int steps = (int)Math.Ceiling(dist / Sample);
            float run = dist / steps;
            int t;
            float prev = Height(x0, z0, out t);
            // The start point is checked separately because the loop only tests the later samples.
            if (prev >= _water && Lava(t)) return false;
            for (int s = 1; s <= steps; s++)
            {
                float f = (float)s / steps;
                float cur = Height(x0 + (x1 - x0) * f, z0 + (z1 - z0) * f, out t);
                bool was = prev < _water, now = cur < _water;
                if (!now && Lava(t)) return false;
                // At the surface the water level stands in for the wet side.
                if (!(was && now) && Math.Abs((now ? _water : cur) - (was ? _water : prev)) / run > _maxSlope) return false;
                prev = cur;
            }
            return true;
        }

        /// <summary>
        /// Runs on the worker thread in this order: classification, flood fill, representatives,
        /// links, publishing the arrays and state 2, then saving and the landmark tables. Any
        /// exception sets state 3 and lowers the building flag so Tick's checks resume.
        /// </summary>
        private static void Build()
        {
            try
            {
                var clock = Stopwatch.StartNew();

                // A kept abstraction only has to be read back.
                if (LoadRegions(clock))
                {
                    // A read from disk has already published the regions, so only the landmark
                    // step remains.
                    BuildLandmarks();
                    return;
                }

                // Classification is the expensive part and every cell is independent.
                int[] type = new int[N * N];
                // TypeOf only reads the shared arrays and writes its own slot, so the cells can be
                // classified in any order.
                Parallel.For(0, N * N, new ParallelOptions { MaxDegreeOfParallelism = DetailOverlay.Threads },
                    delegate (int c) { type[c] = TypeOf(c); });

                // -1 marks both unvisited cells and cells of class -1, which never get a region.
                int[] label = new int[N * N];
                for (int i = 0; i < label.Length; i++) label[i] = -1;
                var regions = new List<Region>();

                // Flood fill by class within a sector: the same terrain, connected by cells that
                // are walkable across their shared edge. Two separate lakes stay two regions.
                var queue = new Queue<int>();
                // Breadth-first fill from each unlabelled cell of a valid class. Cells are
                // labelled when queued, so none is queued twice. The region's count and sums grow
                // as cells are dequeued.
                for (int c = 0; c < N * N; c++)
                {
                    if (type[c] < 0 || label[c] >= 0) continue;
                    int sx = c % N / SectorCells, sz = c / N / SectorCells;
                    int id = regions.Count;
                    var region = new Region { Type = type[c] };
                    regions.Add(region);
                    label[c] = id;
                    queue.Enqueue(c);
                    while (queue.Count > 0)
                    {
                        int cur = queue.Dequeue();
                        region.Count++;
                        region.SumX += X(cur);
                        region.SumZ += Z(cur);
                        for (int d = 0; d < 8; d++)
                        {
                            int n = Neighbour(cur, d);
                            // A neighbour joins only if it has the same class, lies in the seed's
                            // sector and can be walked to from the cell that reached it. Diagonal
                            // steps count too, so a region can join across a corner.
                            if (n < 0 || label[n] >= 0 || type[n] != region.Type || n % N / SectorCells != sx || n / N / SectorCells != sz) continue;
                            if (!Passable(cur, n)) continue;
                            label[n] = id;
                            queue.Enqueue(n);
                        }
                    }
                }

                // Representative: the cell nearest the region's own centre.
                var best = new float[regions.Count];
                // Squared distances are measured to the mean position, which may lie outside the
                // region. Only a strictly smaller distance replaces the current best, so on a tie
                // the lowest cell index stays Rep.
                for (int i = 0; i < best.Length; i++) best[i] = float.MaxValue;
                var members = new List<int>[regions.Count];
                for (int i = 0; i < members.Length; i++) members[i] = new List<int>();
                for (int c = 0; c < N * N; c++)
                {
                    if (label[c] < 0) continue;
                    members[label[c]].Add(c);
                    Region region = regions[label[c]];
                    float dx = X(c) - (float)(region.SumX / region.Count), dz = Z(c) - (float)(region.SumZ / region.Count);
                    float d = dx * dx + dz * dz;
                    if (d < best[label[c]]) { best[label[c]] = d; region.Rep = c; }
                }

                // Links between touching regions whose shared boundary is walkable, weighted by the
                // distance between their representatives.
                for (int c = 0; c < N * N; c++)
                {
                    // Every pair of neighbouring cells in different regions is tried until one
                    // passable step links the two regions. An impassable first pair does not block
                    // a later one. A link already present skips the test, and the weight is the
                    // same in both directions.
                    int a = label[c];
                    if (a < 0) continue;
                    for (int d = 0; d < 8; d++)
                    {
                        int n = Neighbour(c, d);
                        if (n < 0) continue;
                        int b = label[n];
                        if (b < 0 || b == a || regions[a].Links.ContainsKey(b)) continue;
                        if (!Passable(c, n)) continue;
                        float w = Distance(regions[a].Rep, regions[b].Rep);
                        regions[a].Links[b] = w;
                        regions[b].Links[a] = w;
                    }
                }

                // The three arrays are assigned before the state, so a reader that sees state 2
                // finds them set.
                _regionOf = label;
                _regions = regions;
                _cellsOf = members;
                _state = 2;
                Problem = null;
                if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route abstraction ready, " + regions.Count + " regions, " + clock.Elapsed.TotalMilliseconds.ToString("F0") + " ms on a background thread");
                // Saving and the landmarks come after publishing, so region routing works while
                // the tables are still being built.
                SaveRegions();
                BuildLandmarks();
            }
            catch (Exception e)
            {
                Problem = e.Message;
                _state = 3;
                _landmarksBuilding = false;
                Plugin.Log.LogWarning("route abstraction failed: " + e);
            }
        }

        // ------------------------------------------------------- landmark tables
        //
        // Travel times, in whole seconds, from a few far-apart cells to every cell, once on foot and
        // once with sailing. By the triangle inequality they give a lower bound on any trip.
        internal const int LandmarkCount = 4;
        /// <summary>
        /// The fastest ship speed is divided by this to get the sailing speed assumed for the
        /// tables. A bound for a landmark L is |time(L, a) - time(L, b)|, and the largest over all
        /// landmarks is used.
        /// </summary>
        private const float MinSailBias = 0.6f;
        /// <summary>
        /// Factor on walking time in wading water for the landmark edges.
        /// </summary>
        private const float WadePenalty = 1.3f;
        /// <summary>
        /// Metres allowed at each end of a bounded trip for moving from the point onto its cell
        /// centre.
        /// </summary>
        private const float SnapMeters = 17f;

        /// <summary>
        /// One table per landmark, N * N entries of whole seconds from that landmark, where 65535
        /// means unreachable.
        /// </summary>
        private static ushort[][] _footMarks;
        private static ushort[][] _sailMarks;
        /// <summary>
        /// Per cell, the deepest depth class among the cell and its eight neighbours (0 walk, 1
        /// wade, 2 swim). LandmarkBound uses it to size the snap slack at each end.
        /// </summary>
        private static byte[] _rateClass;
        private static float _walkRate;
        private static float _wadeRate;
        private static float _swimRate;
        private static float _sailRate;
        /// <summary>
        /// Raised from the start of Build until BuildLandmarks ends. Tick reads it on the main
        /// thread.
        /// </summary>
        private static volatile bool _landmarksBuilding;
        /// <summary>
        /// The LandmarkKey that the current tables were built or read with.
        /// </summary>
        private static string _landmarkKey;
        private static float _nextKeyCheck;
        /// <summary>
        /// Set when a landmark build throws. It stops Tick from rebuilding the tables again this
        /// session.
        /// </summary>
        private static bool _landmarksFailed;

        internal static bool LandmarksReady { get { return _footMarks != null && _sailMarks != null; } }

        internal static string LandmarkState
        {
            get
            {
                if (LandmarksReady) return "on";
                if (_landmarksBuilding) return "building";
                return _landmarksFailed ? "failed" : "off";
            }
        }

        private static void Stage(Stopwatch clock, string what)
        {
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route landmarks: " + what + ", " + clock.Elapsed.TotalMilliseconds.ToString("F0") + " ms");
        }

        /// <summary>
        /// Parses entries of the form name=a/b separated by commas or semicolons and keeps the
        /// largest speed. Entries without exactly one '=' and values that do not parse are skipped.
        /// Example: "a=8/12;b=10" gives 12. The result is never below 9.5 or below the sail speed
        /// setting.
        /// </summary>
        private static float FastestShip()
        {
            float f = 9.5f;
            foreach (string entry in (Settings.ShipSpeedList.Value ?? "").Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = entry.Split('=');
                if (kv.Length != 2) continue;
                foreach (string s in kv[1].Split('/'))
                {
                    float v;
                    if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) f = Math.Max(f, v);
                }
            }
            return Math.Max(f, Settings.SailSpeed.Value);
        }

        /// <summary>
        /// A change in any of these settings, or in the fastest ship, gives a new key. Tick then
        /// rebuilds the tables, and the disk cache looks for a different file.
        /// </summary>
        private static string LandmarkKey() { return Settings.WalkSpeed.Value + "|" + Settings.WadeDepth.Value + "|" + Settings.SwimSpeed.Value + "|" + Settings.SwimRisk.Value + "|" + FastestShip(); }

        /// <summary>
        /// The sailing speed the tables assume, in metres per second, published together with them.
        /// </summary>
        internal static float LandmarkSailSpeed;

        /// <summary>
        /// Runs on a worker thread, called from Build or started by Tick. It sets the three travel
        /// rates and tries the disk cache. Otherwise it computes edge costs, rate classes and both
        /// table sets, and publishes them only if the world did not change meanwhile.
        /// </summary>
        private static void BuildLandmarks()
        {
            // The finally below lowers the building flag on every exit. This covers the return
            // after a disk read and the tables dropped on a world change.
            try
            {
                var clock = Stopwatch.StartNew();
                var world = _world;
                string key = LandmarkKey();
                Stage(clock, "building");
                float wade = Settings.WadeDepth.Value;

                // Seconds per metre of walking, wading and swimming.
                _walkRate = 1f / Settings.WalkSpeed.Value;
                _wadeRate = WadePenalty / Settings.WalkSpeed.Value;
                _swimRate = Settings.SwimRisk.Value / Settings.SwimSpeed.Value;

                // Sailing at the fastest ship speed with the smallest sailing bias, so the sailing
                // table never overstates a crossing.
                float slowSail = FastestShip() / MinSailBias;
                // Example: a fastest ship of 9.5 m/s divided by 0.6 is about 15.8 m/s, a rate of
                // about 0.063 s per metre. The rates are set before the cache read because
                // SlackRate also needs them for tables read from disk.
                _sailRate = 1f / slowSail;

                if (LoadLandmarks(key, world, clock)) return;

                // The four half-steps whose costs a cell stores; the other four are read from the neighbour.
                int[] half = { 0, 1, 4, 5 };

                // Per cell and half-step: the cost on foot, and the cost where sailing may be used.
                float[] foot = new float[N * N * 4];
                // Four slots per cell in the order of half: the +x step, the +z step and the two
                // diagonals with +z.
                float[] sail = new float[N * N * 4];
                byte[] rate = new byte[N * N];

                // Each cell is independent.
                Parallel.For(0, N * N, new ParallelOptions { MaxDegreeOfParallelism = DetailOverlay.Threads }, delegate (int c)
                {
                    // Each cell writes only its own four slots and rate entry, so the loop needs
                    // no locking.
                    float x = X(c), z = Z(c);
                    float h; int t;
                    h = Height(x, z, out t);
                    // The depth class of the cell: 0 walk, 1 wade, 2 swim.
                    float dep = _water - h;
                    // Example with a wade depth of 1.5 m: 3 m under water is class 2 (at least 2.5
                    // m), 1.2 m is class 1, and anything shallower than 1 m, or dry, is class 0.
                    rate[c] = (byte)(dep >= wade + 1f ? 2 : dep >= 1f ? 1 : 0);

                    for (int d = 0; d < 4; d++)
                    {
                        int n = Neighbour(c, half[d]);
                        // Math.Max keeps the index valid for the coordinate lookup. An off-grid
                        // neighbour is caught by the test that follows.
                        float ox = X(Math.Max(0, n)), oz = Z(Math.Max(0, n));
                        // Edges that leave the grid, or touch a cell centred more than 10,500 m
                        // from the origin, cost infinity, so Dijkstra never crosses them.
                        if (n < 0 || x * x + z * z > 110250000f || ox * ox + oz * oz > 110250000f)
                        {
                            foot[c * 4 + d] = sail[c * 4 + d] = float.PositiveInfinity;
                            continue;
                        }
                        float run = (float)Math.Sqrt((ox - x) * (ox - x) + (oz - z) * (oz - z));
                        int steps = (int)Math.Ceiling(run / Sample);
                        float len = run / steps, footCost = 0f, sailCost = 0f;
                        float prev = h;
                        for (int s = 1; s <= steps; s++)
                        {
                            float f = (float)s / steps, cur = Height(x + (ox - x) * f, z + (oz - z) * f, out t);
                            // Each sample step takes the depth at its shallower end, so a step is
                            // costed as swimming only when both ends are deep enough.
                            float deep = _water - Math.Max(prev, cur);
                            float r = deep >= wade + 1f ? _swimRate : deep >= 1f ? _wadeRate : _walkRate;
                            footCost += len * r;
                            // Sailing only counts where both ends are less than a metre above the water.
                            sailCost += (prev >= _water + 1f || cur >= _water + 1f) ? len * r : len * Math.Min(r, _sailRate);
                            prev = cur;
                        }
                        foot[c * 4 + d] = footCost;
                        sail[c * 4 + d] = sailCost;
                    }
                });

                // The deepest depth class around a cell, for the slack of a bound.
                byte[] rateClass = new byte[N * N];
                // The slack at a trip's end is sized for the slowest crossing among the cell and
                // its eight neighbours.
                for (int c = 0; c < N * N; c++)
                {
                    byte r = rate[c];
                    for (int d = 0; d < 8; d++) { int n = Neighbour(c, d); if (n >= 0 && rate[n] > r) r = rate[n]; }
                    rateClass[c] = r;
                }

                Stage(clock, "edges ready");

                // The two table sets run at once: their working arrays are separate.
                ushort[][] footMarks = null, sailMarks = null;
                // Each Place call allocates its own queue, slot and distance arrays, so the two
                // calls can run together. Only their edge arrays differ.
                System.Threading.Tasks.Parallel.Invoke(() => { footMarks = Place(foot); }, () => { sailMarks = Place(sail); });
                foot = null;
                Stage(clock, "foot and sailing tables ready");
                // If Tick saw a new world while this ran, the tables belong to the old one and are
                // dropped without saving.
                if (!object.ReferenceEquals(world, _world)) { Stage(clock, "world changed, tables dropped"); return; }
                // The rate classes, sail speed and key are stored first and the tables last,
                // because readers test the table fields to decide whether data is there.
                _rateClass = rateClass; LandmarkSailSpeed = slowSail; _landmarkKey = key;
                _footMarks = footMarks; _sailMarks = sailMarks;
                if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route landmarks ready, " + LandmarkCount + " on foot and " + LandmarkCount + " sailing, " + clock.Elapsed.TotalMilliseconds.ToString("F0") + " ms on a background thread");
                SaveLandmarks(key);
            }
            catch (Exception e)
            {
                _sailMarks = null; _footMarks = null;
                Plugin.Log.LogWarning("route landmarks failed, not tried again this session: " + e);
                _landmarksFailed = true;
            }
            finally { _landmarksBuilding = false; }
        }

        // ------------------------------------------------------------------ the disk cache
        //
        // The regions and the landmark tables are kept on disk, keyed on the world and on the
        // settings they were built with.
        private static string _cacheFolder, _worldKey;

        /// <summary>Files of each kind that are kept; older ones are deleted.</summary>
        private const int KeptFiles = 4;

        /// <summary>
        /// Format tags at the start of each key. A different tag changes every key, and so every
        /// file name, and old files are no longer read.
        /// </summary>
        private const string RegionsFormat = "VNA1", LandmarksFormat = "VNL1";
        /// <summary>
        /// Only the first cache problem of the session is logged.
        /// </summary>
        private static bool _cacheWarned;
        /// <summary>
        /// Counts successful reads of either kind of file.
        /// </summary>
        internal static int CacheReads;

        /// <summary>
        /// The name is the kind plus an eight-digit hex hash of the key, for example regions_
        /// followed by the hash. The full key is also stored inside the file and compared on read,
        /// so a hash clash makes the read fail rather than return wrong data.
        /// </summary>
        private static string CacheFile(string kind, string key)
        {
            // FNV-1a, not GetHashCode: the name has to be the same from one run to the next.
            uint h = 0x811c9dc5;
            foreach (char c in key) h = (h ^ c) * 0x01000193;
            return System.IO.Path.Combine(_cacheFolder, kind + "_" + h.ToString("x8") + ".bin");
        }

        /// <summary>
        /// Regions depend on the world key, the slope tangent and the grid size, but not on any
        /// speed setting.
        /// </summary>
        private static string RegionsKey() { return RegionsFormat + "|" + _worldKey + "|" + _maxSlope.ToString("R") + "|" + N; }

        private static void CacheWarning(string what, Exception e)
        {
            if (_cacheWarned) return;
            _cacheWarned = true;
            Plugin.Log.LogWarning("route tables cache, " + what + ": " + e.Message);
        }

        /// <summary>
        /// Writes to a .tmp file first and only then replaces the target, so a failed write leaves
        /// nothing half-written under the real name. Files of the same kind are then found by the
        /// name part before the first underscore. They are sorted newest first by write time, and
        /// every file beyond KeptFiles is deleted.
        /// </summary>
        private static void Write(string path, Action<BinaryWriter> write)
        {
            string tmp = path + ".tmp";
            using (var w = new BinaryWriter(File.Create(tmp))) write(w);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
            var kept = new DirectoryInfo(_cacheFolder).GetFiles(System.IO.Path.GetFileName(path).Split('_')[0] + "_*.bin");
            if (kept.Length <= KeptFiles) return;
            Array.Sort(kept, delegate (FileInfo a, FileInfo b) { return b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc); });
            for (int i = KeptFiles; i < kept.Length; i++) kept[i].Delete();
        }

        /// <summary>
        /// The layout is the key, N, the region count and one label per cell. Each region follows
        /// with its type, representative, count, the two sums, and its links as a count followed by
        /// (region, distance) pairs. LoadRegions reads the same fields in the same order.
        /// </summary>
        private static void SaveRegions()
        {
            if (_cacheFolder == null || _worldKey == null) return;
            try
            {
                var clock = Stopwatch.StartNew();
                string key = RegionsKey();
                Write(CacheFile("regions", key), delegate (BinaryWriter w)
                {
                    w.Write(key);
                    w.Write(N);
                    w.Write(_regions.Count);
                    foreach (int r in _regionOf) w.Write(r);
                    foreach (Region region in _regions)
                    {
                        w.Write(region.Type); w.Write(region.Rep); w.Write(region.Count);
                        w.Write(region.SumX); w.Write(region.SumZ);
                        w.Write(region.Links.Count);
                        foreach (KeyValuePair<int, float> link in region.Links) { w.Write(link.Key); w.Write(link.Value); }
                    }
                });
                if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route abstraction kept on disk, " + clock.Elapsed.TotalMilliseconds.ToString("F0") + " ms");
            }
            catch (Exception e) { CacheWarning("the regions were not written", e); }
        }

        /// <summary>Reads the regions back when a file was written for this world and slope limit.</summary>
        private static bool LoadRegions(Stopwatch clock)
        {
            // Counts, labels, representatives and link targets are range-checked against N and the
            // region count, so a damaged file returns false and the regions are built again. Read
            // errors are logged once and also return false. The cell lists are rebuilt from the
            // labels because they are not stored.
            if (_cacheFolder == null || _worldKey == null) return false;
            string key = RegionsKey();
            string path = CacheFile("regions", key);
            if (!File.Exists(path)) return false;
            try
            {
                int[] label; List<Region> regions; List<int>[] members;
                using (var r = new BinaryReader(File.OpenRead(path)))
                {
                    // A file whose stored key or grid size differs from the current ones is
                    // ignored.
                    if (r.ReadString() != key || r.ReadInt32() != N) return false;
                    int count = r.ReadInt32();
                    if (count < 0 || count > N * N) return false;
                    label = new int[N * N];
                    for (int i = 0; i < label.Length; i++) { int v = r.ReadInt32(); if (v < -1 || v >= count) return false; label[i] = v; }
                    regions = new List<Region>(count);
                    for (int i = 0; i < count; i++)
                    {
                        var region = new Region { Type = r.ReadInt32(), Rep = r.ReadInt32(), Count = r.ReadInt32(),
                            SumX = r.ReadDouble(), SumZ = r.ReadDouble() };
                        if (region.Rep < 0 || region.Rep >= N * N) return false;
                        int links = r.ReadInt32();
                        for (int l = 0; l < links; l++)
                        {
                            int other = r.ReadInt32(); float w = r.ReadSingle();
                            if (other < 0 || other >= count) return false;
                            region.Links[other] = w;
                        }
                        regions.Add(region);
                    }
                }
                members = new List<int>[regions.Count];
                for (int i = 0; i < members.Length; i++) members[i] = new List<int>();
                for (int c = 0; c < label.Length; c++) if (label[c] >= 0) members[label[c]].Add(c);

                // Published in the same order as a fresh build: arrays first, then state 2.
                _regionOf = label; _regions = regions; _cellsOf = members; _state = 2;
                Problem = null; CacheReads++;
                if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route abstraction read from the disk cache, " + regions.Count + " regions, " + clock.Elapsed.TotalMilliseconds.ToString("F0") + " ms");
                return true;
            }
            catch (Exception e) { CacheWarning("the regions file could not be read, they are built again", e); return false; }
        }

        /// <summary>The key of the landmark tables: the world, the speed settings and the table constants.</summary>
        private static string LandmarksKey(string key) { return LandmarksFormat + "|" + _worldKey + "|" + key + "|" + N + "|" + LandmarkCount + "|" + MinSailBias.ToString("R") + "|" + WadePenalty.ToString("R"); }

        /// <summary>
        /// The three arrays are copied into locals first, so one consistent set is written even if
        /// Tick clears the fields meanwhile. The layout is the key, N, sail speed, the two table
        /// counts and the N * N rate classes. Each table follows as 2 * N * N bytes copied straight
        /// from its ushort array.
        /// </summary>
        private static void SaveLandmarks(string key)
        {
            if (_cacheFolder == null || _worldKey == null) return;
            try
            {
                var clock = Stopwatch.StartNew();
                string full = LandmarksKey(key);
                ushort[][] foot = _footMarks, sail = _sailMarks; byte[] slow = _rateClass;
                Write(CacheFile("landmarks", full), delegate (BinaryWriter w)
                {
                    w.Write(full); w.Write(N); w.Write(LandmarkSailSpeed);
                    w.Write(foot.Length); w.Write(sail.Length);
                    w.Write(slow);
                    var tmp = new byte[N * N * 2];
                    foreach (ushort[] field in foot) { Buffer.BlockCopy(field, 0, tmp, 0, tmp.Length); w.Write(tmp); }
                    foreach (ushort[] field in sail) { Buffer.BlockCopy(field, 0, tmp, 0, tmp.Length); w.Write(tmp); }
                });
                if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route landmarks kept on disk, " + clock.Elapsed.TotalMilliseconds.ToString("F0") + " ms");
            }
            catch (Exception e) { CacheWarning("the landmarks were not written", e); }
        }

        /// <summary>Returns false unless every count and both arrays read cleanly and the world is still this one.</summary>
        private static bool LoadLandmarks(string key, WorldGenerator world, Stopwatch clock)
        {
            // Table counts must lie between 1 and LandmarkCount, and every byte run must be
            // complete. A short run throws inside Mark, and the catch turns that into a logged
            // false. The world is compared after reading because Tick may switch worlds during the
            // read.
            if (_cacheFolder == null || _worldKey == null) return false;
            string full = LandmarksKey(key);
            string path = CacheFile("landmarks", full);
            if (!File.Exists(path)) return false;
            try
            {
                float slowSail;
                ushort[][] foot, sail;
                byte[] rateClass;
                using (var r = new BinaryReader(File.OpenRead(path)))
                {
                    if (r.ReadString() != full || r.ReadInt32() != N) return false;
                    slowSail = r.ReadSingle();
                    int footN = r.ReadInt32(), sailN = r.ReadInt32();
                    if (footN < 1 || footN > LandmarkCount || sailN < 1 || sailN > LandmarkCount) return false;
                    rateClass = r.ReadBytes(N * N);
                    if (rateClass.Length != N * N) return false;
                    ushort[] Mark()
                    {
                        byte[] tmp = r.ReadBytes(N * N * 2);
                        if (tmp.Length != N * N * 2) throw new System.IO.EndOfStreamException("short landmark table");
                        var field = new ushort[N * N];
                        Buffer.BlockCopy(tmp, 0, field, 0, tmp.Length);
                        return field;
                    }
                    foot = new ushort[footN][]; for (int i = 0; i < footN; i++) foot[i] = Mark();
                    sail = new ushort[sailN][]; for (int i = 0; i < sailN; i++) sail[i] = Mark();
                }
                if (!object.ReferenceEquals(world, _world)) return false;
                _rateClass = rateClass; LandmarkSailSpeed = slowSail; _landmarkKey = key;
                _footMarks = foot; _sailMarks = sail;
                CacheReads++;
                if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route landmarks read from the disk cache, " + clock.Elapsed.TotalMilliseconds.ToString("F0") + " ms");
                return true;
            }
            catch (Exception e) { CacheWarning("the landmarks file could not be read, they are built again", e); return false; }
        }

        /// <summary>Cheapest travel times from one cell to every cell of the grid.</summary>
        private static float[] Dijkstra(float[] edges, int source, int[] queue, int[] slot)
        {
            // Dijkstra over the eight-neighbour grid with an indexed binary heap. queue holds the
            // heap and slot each cell's position in it: -1 before the cell is queued, -2 once it
            // is settled. Both arrays are reused between calls and reset here. A queued cell whose
            // time drops moves up in place rather than being pushed again. Cells never reached
            // stay at infinity.
            var dist = new float[N * N];

            // Sift-up: each parent with a larger time moves down one level until v's place is
            // found, and slot is kept in step.
            void Up(int i)
            {
                int v = queue[i];
                float f = dist[v];
                for (int parent; i > 0 && dist[queue[parent = (i - 1) / 2]] > f; i = parent)
                {
                    queue[i] = queue[parent];
                    slot[queue[i]] = i;
                }
                queue[i] = v;
                slot[v] = i;
            }

            for (int i = 0; i < dist.Length; i++) dist[i] = float.PositiveInfinity;
            for (int i = 0; i < slot.Length; i++) slot[i] = -1; // never queued
            int size = 0;
            dist[source] = 0f;
            queue[0] = source; slot[source] = 0; size = 1;
            while (size > 0)
            {
                // The root is the unsettled cell with the least time. It is settled before its
                // neighbours are relaxed, so they never lower it again.
                int c = queue[0]; slot[c] = -2; // settled
                // Peel off the minimum.
                if (--size > 0)
                {
                    // The last heap entry moves to the root and sinks below any smaller child.
                    int v = queue[size];
                    float f = dist[v];
                    int i = 0;
                    for (;;)
                    {
                        int child = 2 * i + 1;
                        if (child >= size) break;
                        if (child + 1 < size && dist[queue[child + 1]] < dist[queue[child]]) child++;
                        if (f <= dist[queue[child]]) break;
                        queue[i] = queue[child];
                        slot[queue[i]] = i;
                        i = child;
                    }
                    queue[i] = v; slot[v] = i;
                }
                float d0 = dist[c];
                for (int d = 0; d < 8; d++)
                {
                    int n = Neighbour(c, d);
                    if (n < 0 || slot[n] == -2) continue;
                    float t = EdgeTime(edges, c, d, n);
                    // Infinite edges and times that do not improve are skipped. A newly reached
                    // cell is appended to the heap, and either way the cell is then sifted up from
                    // its slot.
                    if (float.IsInfinity(t) || d0 + t >= dist[n]) continue;
                    dist[n] = d0 + t;
                    if (slot[n] < 0)
                    {
                        queue[size] = n; slot[n] = size;
                        size++;
                    }
                    Up(slot[n]);
                }
            }
            return dist;
        }

        /// <summary>
        /// The stored cost of the edge from c in direction d; the four opposite directions are read
        /// from the neighbour j.
        /// </summary>
        private static float EdgeTime(float[] edges, int c, int d, int j)
        {
            // Example: the cost from c in direction 2, the -x step, is slot 0 of its -x neighbour
            // j, whose +x step leads back to c. Directions 3, 6 and 7 pair with 1, 4 and 5 the
            // same way, so every edge is stored once and used both ways.
            switch (d)
            {
                case 0: return edges[c * 4 + 0];
                case 1: return edges[c * 4 + 1];
                case 4: return edges[c * 4 + 2];
                case 5: return edges[c * 4 + 3];
                case 2: return edges[j * 4 + 0];
                case 3: return edges[j * 4 + 1];
                case 6: return edges[j * 4 + 2];
                default: return edges[j * 4 + 3];
            }
        }

        /// <summary>
        /// Farthest-first landmarks: each next one is the reachable cell farthest, by this metric,
        /// from the world's centre and from the landmarks already placed.
        /// </summary>
        private static ushort[][] Place(float[] edges)
        {
            // Distances start from the cell at the origin. Each round picks the reachable cell
            // with the largest time in from, runs Dijkstra from it, and folds its times into from
            // with a minimum, so each new pick lies far from every landmark placed so far. If no
            // cell has a positive finite time, the array is cut to the landmarks already placed.
            var marks = new ushort[LandmarkCount][];
            var queue = new int[N * N];
            var slot = new int[N * N];

            float[] from = Dijkstra(edges, CellAt(0f, 0f), queue, slot);

            for (int mark = 0; mark < LandmarkCount; mark++)
            {
                int pick = -1; float best = 0f;
                for (int i = 0; i < from.Length; i++)
                    if (!float.IsInfinity(from[i]) && from[i] > best) { best = from[i]; pick = i; }
                if (pick < 0) { Array.Resize(ref marks, mark); break; }
                float[] to = Dijkstra(edges, pick, queue, slot);
                var table = new ushort[N * N];
                for (int i = 0; i < N * N; i++)
                {
                    // Times are floored to whole seconds and capped at 65534, so 65535 only ever
                    // means unreachable.
                    table[i] = float.IsInfinity(to[i]) ? ushort.MaxValue : (ushort)Math.Min(ushort.MaxValue - 1, Math.Floor(to[i]));
                    from[i] = Math.Min(from[i], to[i]);
                }
                marks[mark] = table;
            }
            return marks;
        }

        /// <summary>
        /// A lower bound, in seconds, on the travel time between two points, from the landmark
        /// tables; zero while they are not ready or a point is off the grid.
        /// </summary>
        internal static float LandmarkBound(float fx, float fz, float tx, float tz, bool sail)
        {
            // The fields are read once into locals. Example: landmark times of 500 s and 380 s
            // give a gap of 120. With a walking speed of 4 m/s at both ends, the slack is 17 x
            // (0.25 + 0.25) = 8.5 s, so the bound is 120 - 1 - 8.5 = 110.5 s.
            ushort[][] marks = sail ? _sailMarks : _footMarks;
            byte[] rClass = _rateClass;
            if (marks == null || rClass == null) return 0f;

            int a = CellAt(fx, fz), b = CellAt(tx, tz);
            if (a < 0 || b < 0) return 0f;

            // The largest difference of two landmark times, less the rounding and the snap onto the
            // cell centres at both ends.
            int gap = 0;
            foreach (ushort[] mark in marks)
            {
                ushort f = mark[a], t = mark[b];
                // A landmark that cannot reach either end says nothing about this pair and is
                // skipped.
                if (f == ushort.MaxValue || t == ushort.MaxValue) continue;
                gap = Math.Max(gap, Math.Abs(f - t));
            }

            // The 1 s covers the flooring of both stored times, and a negative result is clamped
            // to 0.
            return Math.Max(0f, gap - 1f - SnapMeters * (SlackRate(rClass[a]) + SlackRate(rClass[b])));
        }

        /// <summary>Seconds per metre of the slowest crossing near a cell of the given depth class.</summary>
        private static float SlackRate(byte rate)
        {
            // Reuses the rates set by BuildLandmarks, so the slack matches the speeds the tables
            // were built with.
            return rate == 2 ? _swimRate : rate == 1 ? _wadeRate : _walkRate;
        }

        /// <summary>
        /// Moves a point onto the nearest region cell when its own cell has none. Before the
        /// regions are ready it returns true and leaves the point alone, and off the grid it
        /// returns false. Otherwise it searches a 17 by 17 square, up to 8 cells (192 m) each way,
        /// for the smallest grid distance, with the first found winning ties. The point moves to
        /// that cell's centre, or false is returned if none is found.
        /// </summary>
        internal static bool Snap(ref float x, ref float z)
        {
            if (_state != 2) return true;
            int c = CellAt(x, z);
            if (c < 0) return false;
            if (_regionOf[c] >= 0) return true;
            int cx = c % N, cz = c / N, best = -1;
            float bestD = float.MaxValue;
            for (int dz = -8; dz <= 8; dz++)
                for (int dx = -8; dx <= 8; dx++)
                {
                    int nx = cx + dx, nz = cz + dz;
                    if (nx < 0 || nz < 0 || nx >= N || nz >= N) continue;
                    int n = nz * N + nx;
                    float d = dx * dx + dz * dz;
                    if (_regionOf[n] >= 0 && d < bestD) { bestD = d; best = n; }
                }
            if (best < 0) return false;
            x = X(best); z = Z(best);
            return true;
        }

        // ------------------------------------------------------------------ search

        private static float Distance(int a, int b)
        {
            // Straight-line metres between two cell centres.
            float dx = X(b) - X(a), dz = Z(b) - Z(a);
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>Seconds per metre for a region type.</summary>
        private static float Rate(NavOptions o, int type, bool sail)
        {
            // Seconds per metre of a region class. Swimming through lava costs the swimming rate
            // times the boiling penalty, and sailing on it is infinite unless heat-proof. Classes
            // above DangerRank are blocked or cost the danger penalty over the walking speed.
            // Example: with DangerRank 5 and DangerBlock off, class 7 costs DangerPenalty /
            // WalkSpeed per metre.
            if (type == 11) // lava
            {
                if (!sail) return o.SwimRisk / o.SwimSpeed * o.BoilingPenalty;
                if (!o.HeatProof) return float.PositiveInfinity;
                return o.SailBias / o.SailSpeed;
            }
            if (type == 10) // deep water
            {
                if (!sail) return o.SwimRisk / o.SwimSpeed;
                return o.SailBias / o.SailSpeed;
            }
            if (type == 9) return o.WadePenalty / o.WalkSpeed; // shallow water
            if (type > o.DangerRank) return o.DangerBlock ? float.PositiveInfinity : o.DangerPenalty / o.WalkSpeed;
            return 1f / o.WalkSpeed;
        }

        /// <summary>
        /// Classes 9, 10 and 11 are water or lava, and no biome rank reaches 9.
        /// </summary>
        private static bool Wet(int type) { return type >= 9; }

        // Lava can only be sailed where the options allow heat.
        private static bool Sailable(NavOptions o, int type) { return type == 9 || type == 10 || type == 11 && o.HeatProof; }

        /// <summary>
        /// The search state lives in statics and is reused. The arrays hold three states per
        /// region, and a stamp per search marks which entries are current, so nothing needs
        /// clearing between searches.
        /// </summary>
        private static readonly List<System.ValueTuple<float, int>> _heap = new List<System.ValueTuple<float, int>>();
        private static float[] _g;
        private static int[] _parent;
        private static int[] _seen;
        private static int[] _closed;
        private static int _stamp;

        /// <summary>
        /// Cheapest region path between two cells, by A* over (region, mode) states: state =
        /// region * 3 + mode, with 0 ashore, 1 afloat and 2 landed from a boat. startMode is the first
        /// mode when boats are used; free lets every link use the boat rates without mode changes.
        /// The regions come back from the goal to the start.
        /// </summary>
        private static List<int> Path(NavOptions o, int from, int to, bool boats, Dictionary<int, List<int>> portals, byte startMode = 0, bool free = false)
        {
            // Each link costs half its length at each region's rate: a 48 m link between two
            // walking regions at 4 m/s costs 24 x (0.25 + 0.25) = 12 s. Launching from shore needs
            // BuildBoat, or MoreBoats once landed, and adds BuildSeconds. Landing on a dry region
            // or boarding the own ship adds SwitchSeconds. Returns null when an end has no region
            // or no state reaches the goal.
            int start = from >= 0 ? _regionOf[from] : -1, goal = to >= 0 ? _regionOf[to] : -1;
            if (start < 0 || goal < 0) return null;
            int shipAt = -1;
            if (boats && o.HasShip)
            {
                int c = CellAt(o.ShipX, o.ShipZ);
                shipAt = c >= 0 ? _regionOf[c] : -1;
            }
            // The heuristic must not be slower than the fastest way of travel, or it overestimates.
            float fastest = boats ? Math.Max(o.WalkSpeed, o.Fastest) : o.WalkSpeed;
            // A portal can cover any distance in one jump, so with portals the heuristic is zero.
            if (portals != null) fastest = float.PositiveInfinity;
            int modes = _regions.Count * 3;
            // The arrays only grow. A larger region count reallocates them.
            if (_g == null || _g.Length < modes) { _g = new float[modes]; _parent = new int[modes]; _seen = new int[modes]; _closed = new int[modes]; }
            // The new stamp makes every entry from earlier searches stale at once.
            int stamp = ++_stamp;
            _heap.Clear();
            float gx = X(to), gz = Z(to);
            int state0 = start * 3 + (boats && !free ? startMode : 0);
            _g[state0] = 0f; _parent[state0] = -1; _seen[state0] = stamp; Push(0f, state0);
            int found = -1;
            while (_heap.Count > 0)
            {
                int state = Pop().Item2;
                // The heap may hold several entries for one state. Only the first one popped, the
                // cheapest, is expanded.
                if (_closed[state] == stamp) continue;
                _closed[state] = stamp;
                int region = state / 3, mode = state % 3, type = _regions[region].Type;
                // The goal test happens when a state is popped, not when it is reached, and never
                // accepts the afloat mode.
                if (region == goal && mode != 1) { found = state; break; }
                foreach (KeyValuePair<int, float> link in _regions[region].Links)
                {
                    int other = link.Key, their = _regions[other].Type;
                    // Half the representative distance is charged at this region's rate and half
                    // at the neighbour's.
                    float length = link.Value * 0.5f;
                    if (free) // boat rates on every link, no mode changes
                    {
                        Visit(state, other * 3, length * (Rate(o, type, boats) + Rate(o, their, boats)), stamp, gx, gz, fastest);
                        continue;
                    }
                    if (mode != 1) // ashore
                    {
                        Visit(state, other * 3 + mode, length * (Rate(o, type, false) + Rate(o, their, false)), stamp, gx, gz, fastest);
                        // Launching a boat from the shore onto sailable water.
                        bool can = (mode == 0 && o.BuildBoat) || (mode == 2 && o.MoreBoats);
                        if (boats && can && !Wet(type) && Sailable(o, their))
                            Visit(state, other * 3 + 1, length * (Rate(o, type, false) + o.SailBias / o.SailSpeed) + o.BuildSeconds, stamp, gx, gz, fastest);
                    }
                    else // afloat
                    {
                        // Afloat, the boat rate is charged on both halves, and only between
                        // sailable classes. Stepping onto a dry region lands the party in mode 2
                        // at that region's walking rate.
                        if (Sailable(o, type) && Sailable(o, their)) Visit(state, other * 3 + 1, length * 2f * o.SailBias / o.SailSpeed, stamp, gx, gz, fastest);
                        if (!Wet(their)) Visit(state, other * 3 + 2, length * (o.SailBias / o.SailSpeed + Rate(o, their, false)) + o.SwitchSeconds, stamp, gx, gz, fastest);
                    }
                }
                // Boarding the own ship in its region, and portal jumps while not afloat.
                if (mode == 0 && region == shipAt && !free) Visit(state, region * 3 + 1, o.SwitchSeconds, stamp, gx, gz, fastest);
                // Portal jumps keep the mode, so a landed party stays landed. They are never taken
                // afloat.
                if (mode != 1 && portals != null && portals.TryGetValue(region, out List<int> targets))
                    foreach (int target in targets) Visit(state, target * 3 + mode, o.PortalSeconds, stamp, gx, gz, fastest);
            }
            if (found < 0) return null;
            var route = new List<int>();
            // Follows parents from the goal state back to the start, whose parent is -1. Boarding
            // the ship inside one region repeats that region in the list.
            for (int i = found; i >= 0; i = _parent[i]) route.Add(i / 3);
            return route;
        }

        /// <summary>
        /// A* relaxation, sharing the search's own stamped arrays.
        /// </summary>
        private static void Visit(int r, int q, float cost, int stamp, float gx, float gz, float fastest)
        {
            // Infinite costs and closed states are ignored. A state's cost is kept only if the
            // state is new in this search or the cost is cheaper, and every improvement is pushed
            // again instead of moved within the heap.
            if (float.IsInfinity(cost) || _closed[q] == stamp) return;
            float g = _g[r] + cost;
            if (_seen[q] == stamp && g >= _g[q]) return;
            _g[q] = g;
            _parent[q] = r;
            _seen[q] = stamp;
            int rep = _regions[q / 3].Rep;
            float hx = X(rep) - gx, hz = Z(rep) - gz;
            Push(g + (float)Math.Sqrt(hx * hx + hz * hz) / fastest, q);
        }

        // A small binary min-heap of (f, region), re-pushed on relax (no position index needed).
        private static void Push(float f, int r)
        {
            // Sift-up by f that stops at an equal parent, so ties stay in place.
            _heap.Add(new System.ValueTuple<float, int>(f, r));
            int i = _heap.Count - 1;
            while (i > 0)
            {
                int parent = (i - 1) / 2;
                if (_heap[parent].Item1 <= _heap[i].Item1) break;
                var t = _heap[parent]; _heap[parent] = _heap[i]; _heap[i] = t;
                i = parent;
            }
        }

        /// <summary>
        /// Removes the root, moves the last entry to the top and sinks it below its smaller child.
        /// It needs a non-empty heap.
        /// </summary>
        private static System.ValueTuple<float, int> Pop()
        {
            System.ValueTuple<float, int> top = _heap[0];
            System.ValueTuple<float, int> last = _heap[_heap.Count - 1];
            _heap.RemoveAt(_heap.Count - 1);
            if (_heap.Count > 0)
            {
                _heap[0] = last;
                int i = 0;
                for (;;)
                {
                    int child = 2 * i + 1, sib = child + 1, best = i;
                    if (child < _heap.Count && _heap[child].Item1 < _heap[best].Item1) best = child;
                    if (sib < _heap.Count && _heap[sib].Item1 < _heap[best].Item1) best = sib;
                    if (best == i) break;
                    var t = _heap[best]; _heap[best] = _heap[i]; _heap[i] = t;
                    i = best;
                }
            }
            return top;
        }

        // ------------------------------------------------------------------ public view

        /// <summary>
        /// The cells within the margin of every region on the cheapest paths from start to goal (on
        /// foot, by boat, and with boat rates everywhere), plus the portal ends.
        /// </summary>
        /// <returns>The corridor, or null if no path was found; noWay then tells whether both ends lie in regions.</returns>
        internal static bool[] Corridor(NavOptions o, float sx, float sz, float gx, float gz, byte startMode, out int regionCount, out bool noWay)
        {
            // Returns null before the regions are ready, with noWay false. Each portal pair is
            // entered both ways in byRegion, keyed on the region of each end, and pairs with an
            // end outside the regions are left out. The regions from all the searches are merged,
            // and every cell of each is widened by Margin.
            regionCount = 0;
            noWay = false;
            if (_state != 2) return null;
            int cs = CellAt(sx, sz);
            int cg = CellAt(gx, gz);
            Dictionary<int, List<int>> byRegion = null;
            foreach (float[] p in o.Portals)
            {
                int cf = CellAt(p[0], p[1]), ct = CellAt(p[2], p[3]);
                if (cf < 0 || ct < 0 || _regionOf[cf] < 0 || _regionOf[ct] < 0) continue;
                byRegion = byRegion ?? new Dictionary<int, List<int>>();
                if (!byRegion.TryGetValue(_regionOf[cf], out List<int> inT)) byRegion[_regionOf[cf]] = inT = new List<int>();
                if (!byRegion.TryGetValue(_regionOf[ct], out List<int> outT)) byRegion[_regionOf[ct]] = outT = new List<int>();
                inT.Add(_regionOf[ct]); outT.Add(_regionOf[cf]);
            }
            var set = new HashSet<int>();
            // On foot only, when the trip starts ashore.
            if (startMode == 0)
            {
                var start = Path(o, cs, cg, false, byRegion);
                if (start != null) set.UnionWith(start);
            }
            if (o.Boats)
            {
                var free = Path(o, cs, cg, true, byRegion, startMode);
                if (free != null) set.UnionWith(free);

                var ship = Path(o, cs, cg, true, byRegion, startMode, true);
                if (ship != null) set.UnionWith(ship);
            }
            if (set.Count == 0)
            {
                // noWay is true only when both ends lie in regions but no search connected them.
                // An end outside the regions leaves it false.
                noWay = cs >= 0 && cg >= 0 && _regionOf[cs] >= 0 && _regionOf[cg] >= 0;
                return null;
            }
            regionCount = set.Count;
            var allowed = new bool[N * N];
            foreach (int region in set)
                foreach (int c in _cellsOf[region])
                {
                    int cx = c % N, cz = c / N;
                    for (int dz = -Margin; dz <= Margin; dz++)
                        for (int dx = -Margin; dx <= Margin; dx++)
                        {
                            int nx = cx + dx, nz = cz + dz;
                            if (nx >= 0 && nz >= 0 && nx < N && nz < N) allowed[nz * N + nx] = true;
                        }
                }
            // Every portal end is widened by Margin, including portals left out of the search
            // because an end lies outside the regions.
            foreach (float[] p in o.Portals) { MarkAround(allowed, p[0], p[1]); MarkAround(allowed, p[2], p[3]); }
            return allowed;
        }

        /// <summary>Marks the cells within the given distance of a point as allowed.</summary>
        internal static void Allow(bool[] allowed, float x, float z, float meters)
        {
            // Fills a disc of whole cells around the point's cell. The radius is the distance
            // rounded up to cells, and a cell counts if its grid offset lies within it. Example:
            // 50 m gives 3 cells, so offsets with dx² + dz² up to 9 are marked. A point off the
            // grid marks nothing.
            int c = CellAt(x, z);
            if (c < 0) return;
            int cx = c % N, cz = c / N, span = (int)Math.Ceiling(meters / Cell);
            for (int dz = -span; dz <= span; dz++)
                for (int dx = -span; dx <= span; dx++)
                {
                    int nx = cx + dx, nz = cz + dz;
                    if (nx < 0 || nz < 0 || nx >= N || nz >= N) continue;
                    if (dx * dx + dz * dz > span * span) continue;
                    allowed[nz * N + nx] = true;
                }
        }

        /// <summary>
        /// Marks the full 9 by 9 square around the point's cell, the same block a corridor cell
        /// gets.
        /// </summary>
        private static void MarkAround(bool[] allowed, float x, float z)
        {
            int c = CellAt(x, z);
            if (c < 0) return;
            int cx = c % N, cz = c / N;
            for (int dz = -Margin; dz <= Margin; dz++)
                for (int dx = -Margin; dx <= Margin; dx++)
                {
                    int nx = cx + dx, nz = cz + dz;
                    if (nx >= 0 && nz >= 0 && nx < N && nz < N) allowed[nz * N + nx] = true;
                }
        }

        /// <summary>
        /// False off the grid as well as outside the mask.
        /// </summary>
        internal static bool Inside(bool[] allowed, float x, float z)
        {
            int c = CellAt(x, z);
            return c >= 0 && allowed[c];
        }
    }
}
