using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UnityEngine;

namespace ValheimNavigator
{
    /// <summary>
    /// A coarse picture of the world, read off the same data the detail map uses, so a route is
    /// first chosen between large regions and the fine search only looks inside that corridor.
    ///
    /// Every cell is given a terrain type. Cells of one type inside one sector that can be walked
    /// between are joined into a region with a representative cell and a list of the regions it
    /// touches. A search over those regions, on foot, by boat and through portals, picks the
    /// regions a route may use.
    ///
    /// Landmark tables of travel seconds, on foot and sailing, give a lower bound on what a
    /// stretch between two points can cost.
    /// </summary>
    internal static class Abstraction
    {
        internal static readonly int N = 877;
        internal const float Cell = 24f;
        internal const float Origin = -10512f;
        internal const float Sample = 6f; // height samples along a step, one terrain quad apart
        internal const int SectorCells = 8; // a region never leaves its sector of 8 x 8 cells
        internal const int Margin = 4;      // how far around a corridor still counts as it
        static float[] _height;
        static byte[] _biome;
        static Color32[] _mask;
        static int _side;
        static float _pixel, _water;
        static float _maxSlope;
        static int[] _regionOf;
        static List<Region> _regions;
        static List<int>[] _cellsOf;
        static volatile int _state; // 0 not started, 1 building, 2 ready, 3 gave up
        static WorldGenerator _world;
        internal static string Problem;

        internal const int LandmarkCount = 4;
        const float MinSailBias = 0.6f;
        const float WadePenalty = 1.3f;
        const float SnapMeters = 17f;
        private static ushort[][] _footMarks, _sailMarks;
        static byte[] _rateClass; // 0 dry, 1 wading, 2 swimming, the deepest of a cell and its neighbours
        internal static float LandmarkSailSpeed;
        static volatile bool _landmarksBuilding;

        static string _landmarkKey;
        static float _nextKeyCheck, _walkRate, _wadeRate, _swimRate, _sailRate;
        static bool _landmarksFailed;

        internal static bool Ready { get { return _state == 2; } }

        /// <summary>
        /// Starts the build once the map data is there, starts it again when the world or the
        /// slope limit changes, and rebuilds the landmarks when the settings they depend on change.
        /// </summary>
        internal static void Tick(Minimap map)
        {
            if (map == null || WorldGenerator.instance == null)
                return; // map not built yet
            // Tangent of the steeper of the two limits. The jump slope only counts when a jump
            // height is set. For example, a 40 degree limit gives a rise of about 0.84 per metre.
            float slope = Mathf.Tan(Mathf.Max(Settings.MaxSlope.Value, Settings.JumpMeters.Value > 0f ? Settings.JumpSlope.Value : 0f) * (Mathf.Deg2Rad));
            // Never resets while a build runs, because the build thread reads these fields. A
            // world or slope change during a build is picked up by the first tick after it ends.
            if (_state != 1 && !_landmarksBuilding && (!ReferenceEquals(_world, WorldGenerator.instance) || Math.Abs(slope - _maxSlope) > 0.0001f))
            {
                // Dropping the landmarks here keeps tables from the old world or slope from being
                // read during the rebuild.
                _state = 0; _sailMarks = null; _footMarks = null;
            }
            if (_state == 2 && !_landmarksBuilding && !_landmarksFailed && Time.unscaledTime >= _nextKeyCheck)
            {
                // The assignment always yields a positive time, so the test only sets the next
                // check about two seconds ahead. The key comparison is what decides.
                if ((_nextKeyCheck = Time.unscaledTime + 2f) > 0f && _landmarkKey != LandmarkKey())
                {
                    // The old tables are cleared before the new thread starts, so the bound reads
                    // 0 rather than stale values meanwhile.
                    _sailMarks = null; _footMarks = null; _landmarksBuilding = true;
                    new Thread(BuildLandmarks) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "ValheimNavigator route landmarks" }.Start();
                }
            }
            if (_state != 0)
                return;
            // Waits until the detail map has cached its data, because the build reads those arrays
            // directly.
            if (!DetailOverlay.EnsureCache(map))
                return;
            _world = WorldGenerator.instance;
            _maxSlope = slope;
            _height = DetailOverlay.HeightData; _biome = DetailOverlay.BiomeData; _mask = DetailOverlay.MaskData;
            _side = DetailOverlay.DataSide; _pixel = map.m_pixelSize;
            _water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            _state = 1;
            // Set before the thread starts so the landmark check above cannot start a second
            // landmark build while this one is running.
            _landmarksBuilding = true; // Build finishes with the landmarks
            new Thread(Build) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "ValheimNavigator route abstraction" }.Start();
        }

        // --- the coarse world ----------------------------------------------

        static float X(int c) => Origin + c % N * Cell;
        static float Z(int c) => Origin + c / N * Cell;

        internal static int CellAt(float x, float z)
        {
            // Cell c is centred at Origin + c * Cell, so rounding picks the nearest centre. A
            // point exactly halfway rounds to the even index (Math.Round). Anything outside 0 to
            // N-1 on either axis gives -1.
            int cx = (int)Math.Round((x - Origin) / Cell), cz = (int)Math.Round((z - Origin) / Cell);
            return cx >= 0 && cz >= 0 && cx < N && cz < N ? cz * N + cx : -1;
        }

        static readonly int[] Dx = { 1, 0, -1, 0, 1, -1, -1, 1 }, Dz = { 0, 1, 0, -1, 1, 1, -1, -1 };

        /// <summary>
        /// Returns -1 past the grid edge. Every caller has to test for it before indexing.
        /// </summary>
        static int Neighbour(int c, int d) // d 0-3 are the sides, 4-7 the diagonals
        {
            int x = c % N + Dx[d], z = c / N + Dz[d];
            return x >= 0 && z >= 0 && x < N && z < N ? z * N + x : -1;
        }

        /// <summary>
        /// Bilinear height from the map's own data, clamped to its edges, with the texel nearest
        /// the point for the biome and mask lookups.
        /// </summary>
        static float Height(float x, float z, out int texel)
        {
            float u = x / _pixel + _side / 2f, v = z / _pixel + _side / 2f;
            // Clamped to _side - 2 so that i + 1 and i + _side + 1 stay inside the height array at
            // the far edges.
            int x0 = Math.Max(0, Math.Min(_side - 2, (int)Math.Floor(u))), z0 = Math.Max(0, Math.Min(_side - 2, (int)Math.Floor(v)));
            float fu = Math.Max(0, Math.Min(1, u - x0)), fz = Math.Max(0, Math.Min(1, v - z0));
            int i = z0 * _side + x0;
            // Rounds to the nearest texel rather than the lower corner, and is clamped so that
            // points off the map still index a valid texel.
            texel = Math.Max(0, Math.Min(_side * _side - 1, (int)(v + .5f) * _side + (int)(u + .5f)));
            return (_height[i] * (1 - fu) + _height[i + 1] * fu) * (1 - fz) + (_height[i + _side] * (1 - fu) + _height[i + _side + 1] * fu) * fz;
        }

        static bool Lava(int texel) => _biome[texel] == 5 && _mask[texel].b > 25;

        static int Rank(int texel, float x, float z, float h)
        {
            switch (_biome[texel])
            {
                case 0: return 1;
                case 1: return 2;
                case 2: return 3;
                case 3: return 5;
                case 4: return 6;
                case 5: return 7;
                case 6: return h >= _water ? (x * x + (z + 4000) * (z + 4000) > 144000000f ? 8 : 4) : 0;
                default: return 0;
            }
        }

        static int TypeOf(int c)
        {
            float x = X(c), z = Z(c);
            if (x * x + z * z > 110250000f) return -1; // beyond the edge of the world
            float h = Height(x, z, out int texel);
            // Submerged cells are 11 where the lava test holds, 10 at two metres deep or more, and
            // 9 otherwise. Dry lava is never a region.
            if (h < _water)
                return Lava(texel) ? 11 : _water - h >= 2f ? 10 : 9;
            return Lava(texel) ? -1 : Rank(texel, x, z, h);
        }

        static bool Passable(int a, int b)
        {
            float ax = X(a), az = Z(a), bx = X(b), bz = Z(b);
            float q = (float)Math.Sqrt((bx - ax) * (bx - ax) + (bz - az) * (bz - az));
            // A 24 m side step takes 4 samples 6 m apart. A diagonal of about 33.9 m takes 6
            // samples about 5.66 m apart.
            int n = (int)Math.Ceiling(q / 6f); float q2 = q / n; // a terrain quad is 6 m across, so no step crosses one unmeasured
            float za = Height(ax, az, out int ta);
            // Only dry lava blocks. Lava under water is handled as its own water type instead.
            if (za >= _water && Lava(ta)) return false;
            for (int i = 1; i <= n; i++)
            {
                float t = (float)i / n;
                float zb = Height(ax + (bx - ax) * t, az + (bz - az) * t, out int tb);
                bool wa = za < _water, wb = zb < _water;
                if (!wb && Lava(tb)) return false;
                // An end below water is measured at the water surface, so climbing out is judged
                // from the surface. A stretch with both ends wet never fails on slope.
                if (!(wa && wb) && Math.Abs((wb ? _water : zb) - (wa ? _water : za)) / q2 > _maxSlope) return false;
                za = zb;
            }
            return true;
        }

        /// <summary>
        /// Runs on a background thread. It fills local arrays and publishes them only at the end.
        /// </summary>
        static void Build()
        {
            try
            {
                var clock = Stopwatch.StartNew();
                var types = new int[N * N];
                for (int i = 0; i < N * N; i++) types[i] = TypeOf(i);

                // 8-connected regions of one type, kept inside one sector, joined only where a step is passable
                var regionOf = new int[N * N];
                for (int i = 0; i < regionOf.Length; i++) regionOf[i] = -1;
                var regions = new List<Region>();
                var open = new Queue<int>();
                for (int c = 0; c < N * N; c++)
                {
                    // Cells already claimed and cells with no type (-1) start no region.
                    if (types[c] < 0 || regionOf[c] >= 0) continue;
                    int sx = c % N / SectorCells, sz = c / N / SectorCells;
                    int id = regions.Count;
                    var region = new Region { Type = types[c] };
                    regions.Add(region);
                    regionOf[c] = id;
                    open.Enqueue(c);
                    while (open.Count > 0)
                    {
                        int p = open.Dequeue();
                        // Sums are kept as doubles because they add up many coordinates of ten
                        // thousand metres or more.
                        region.Count++; region.SumX += X(p); region.SumZ += Z(p);
                        for (int d = 0; d < 8; d++)
                        {
                            int n = Neighbour(p, d);
                            // A region grows only within its own 8 x 8 sector, within one type,
                            // and across passable steps. So one type can split into several
                            // regions inside a sector.
                            if (n >= 0 && regionOf[n] < 0 && types[n] == region.Type && n % N / SectorCells == sx && n / N / SectorCells == sz && Passable(p, n))
                            {
                                regionOf[n] = id;
                                open.Enqueue(n);
                            }
                        }
                    }
                }

                // each region's representative is its cell nearest the centre
                var nearest = new float[regions.Count];
                for (int i = 0; i < nearest.Length; i++) nearest[i] = float.MaxValue;
                var cellsOf = new List<int>[regions.Count];
                for (int i = 0; i < cellsOf.Length; i++) cellsOf[i] = new List<int>();
                for (int c = 0; c < N * N; c++)
                {
                    int r = regionOf[c];
                    if (r < 0) continue;
                    cellsOf[r].Add(c);
                    var region = regions[r];
                    // The centroid can fall outside a curved region. Picking the nearest cell that
                    // belongs to the region keeps Rep always on a cell of the region.
                    float dx = X(c) - (float)(region.SumX / region.Count), dz = Z(c) - (float)(region.SumZ / region.Count);
                    float d2 = dx * dx + dz * dz;
                    if (d2 < nearest[r]) { nearest[r] = d2; region.Rep = c; }
                }

                // links between touching regions, as long as the distance between their representatives
                for (int c = 0; c < N * N; c++)
                {
                    int r = regionOf[c];
                    if (r < 0) continue;
                    for (int d = 0; d < 8; d++)
                    {
                        int n = Neighbour(c, d);
                        if (n < 0) continue;
                        int r2 = regionOf[n];
                        // The ContainsKey check runs first, so each pair of regions is tested with
                        // Passable only until one link is found. The link is then stored on both
                        // sides.
                        if (r2 >= 0 && r2 != r && !regions[r].Links.ContainsKey(r2) && Passable(c, n))
                        {
                            // The link length is the distance between representatives, not the
                            // length of the shared border.
                            float length = Distance(regions[r].Rep, regions[r2].Rep);
                            regions[r].Links[r2] = length;
                            regions[r2].Links[r] = length;
                        }
                    }
                }

                // The arrays are set before _state becomes 2. The volatile write then makes them
                // visible to anyone who sees Ready.
                _regionOf = regionOf; _regions = regions; _cellsOf = cellsOf;
                _state = 2;
                Problem = null;
                if (Plugin.LogCounters.Value)
                    Plugin.Log.LogInfo("route abstraction ready, " + regions.Count + " regions, " + clock.Elapsed.TotalMilliseconds.ToString("F0") + " ms on a background thread");
                // Landmarks are built on this same thread. _landmarksBuilding, set in Tick, is
                // cleared in BuildLandmarks' finally.
                BuildLandmarks();
            }
            catch (Exception ex) { Problem = ex.Message; _state = 3; _landmarksBuilding = false; Plugin.Log.LogWarning("route abstraction failed: " + ex); }
        }
        internal static bool LandmarksReady { get { return _footMarks != null && _sailMarks != null; } }

        /// <summary>How the Places page should say what it knows about the landmarks.</summary>
        internal static string LandmarkState { get { return LandmarksReady ? "on" : _landmarksBuilding ? "building" : _landmarksFailed ? "failed" : "off"; } }

        static void Stage(Stopwatch clock, string what)
        {
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo("route landmarks: " + what + ", " + clock.Elapsed.TotalMilliseconds.ToString("F0") + " ms");
        }

        /// <summary>
        /// The fastest boat the configured speed list names, and never slower than the configured
        /// sail speed.
        /// </summary>
        static float FastestShip()
        {
            // The 9.5 floor means a speed list with no usable entries still gives a sail speed.
            float fastest = 9.5f;
            foreach (string item in (Settings.ShipSpeedList.Value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] half = item.Split('=');
                // Only entries of the form name=a/b/... count. Every number after the = is a
                // candidate, and unparsable parts are skipped.
                if (half.Length == 2) foreach (string number in half[1].Split('/'))
                    if (float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) fastest = Math.Max(fastest, value);
            }
            return Math.Max(fastest, Settings.SailSpeed.Value);
        }

        /// <summary>
        /// Every setting the landmarks depend on, so a config edit builds a fresh set and never reuses
        /// the landmarks of the one it replaced.
        /// </summary>
        static string LandmarkKey() => Settings.WalkSpeed.Value + "|" + Settings.WadeDepth.Value + "|" + Settings.SwimSpeed.Value + "|" + Settings.SwimRisk.Value + "|" + FastestShip();

        /// <summary>
        /// Works out the travel seconds of every cell edge, on foot and sailing, and places the
        /// landmarks from them. The tables are only published once both are complete and the world
        /// is still the one they were built for.
        /// </summary>
        static void BuildLandmarks()
        {
            try
            {
                var clock = Stopwatch.StartNew();
                // Captured at the start so the world can be compared again before the tables are
                // published.
                var world = _world;
                string key = LandmarkKey();
                Stage(clock, "building");
                float wade = Settings.WadeDepth.Value;
                // Rates are seconds per metre. Wading costs WadePenalty times walking, for example
                // 1.3 / 4 = 0.325 s/m at 4 m/s.
                _walkRate = 1f / Settings.WalkSpeed.Value; _wadeRate = WadePenalty / Settings.WalkSpeed.Value;
                _swimRate = Settings.SwimRisk.Value / Settings.SwimSpeed.Value;
                // Dividing by MinSailBias makes sailing look faster than any configured ship,
                // which keeps the bound low. For example, 9.5 / 0.6 gives about 15.8 m/s.
                float sail = FastestShip() / MinSailBias; _sailRate = 1f / sail;

                int[] dirs = { 0, 1, 4, 5 }; // east, north and the two northern diagonals; the other four are the same edges read the other way
                var onFoot = new float[N * N * 4]; var sailing = new float[N * N * 4];
                var rate = new byte[N * N];

                for (int c = 0; c < N * N; c++)
                {
                    float x = X(c), z = Z(c); int t; float h = Height(x, z, out t);
                    float depth = _water - h;
                    // Class 2 is at least a metre deeper than the wade depth, class 1 is at least
                    // one metre deep, and class 0 is anything shallower.
                    rate[c] = (byte)(depth >= wade + 1f ? 2 : depth >= 1f ? 1 : 0);

                    for (int L = 0; L < 4; L++)
                    {
                        // Math.Max(0, c2) only keeps X and Z from being called with -1. An edge
                        // off the grid is caught on the next line.
                        int d = dirs[L], c2 = Neighbour(c, d); float tx = X(Math.Max(0, c2)), tz = Z(Math.Max(0, c2));
                        // Edges that leave the grid or the world's edge cost infinity, so Dijkstra
                        // never crosses them.
                        if (c2 < 0 || x * x + z * z > 110250000f || tx * tx + tz * tz > 110250000f) { onFoot[c * 4 + L] = sailing[c * 4 + L] = float.PositiveInfinity; continue; }

                        float q = (float)Math.Sqrt((tx - x) * (tx - x) + (tz - z) * (tz - z));
                        int n = (int)Math.Ceiling(q / 6f); float q2 = q / n; // same sampling Passable uses
                        float za = h, onBoat = 0f, boating = 0f;
                        for (int i = 1; i <= n; i++)
                        {
                            float t0 = (float)i / n; float zb = Height(x + (tx - x) * t0, z + (tz - z) * t0, out t);
                            // Each stretch is judged by the higher of its two samples, that is the
                            // shallower water.
                            float depth2 = _water - Math.Max(za, zb);
                            float r = depth2 >= wade + 1f ? _swimRate : depth2 >= 1f ? _wadeRate : _walkRate;
                            // A boat helps only where both samples lie below water + 1 m. Even
                            // there it takes the lower of the two rates, so a boat never makes a
                            // stretch slower than going on foot.
                            onBoat += q2 * r; boating += za < _water + 1f && zb < _water + 1f ? q2 * Math.Min(r, _sailRate) : q2 * r;
                            za = zb;
                        }
                        onFoot[c * 4 + L] = onBoat; sailing[c * 4 + L] = boating;
                    }
                }
                // the slowest way of moving found in a cell or any of its neighbours
                var swimming = new byte[N * N];
                for (int c = 0; c < N * N; c++)
                {
                    byte best = rate[c];
                    for (int d = 0; d < 8; d++) { int n = Neighbour(c, d); if (n >= 0 && rate[n] > best) best = rate[n]; }
                    swimming[c] = best;
                }
                Stage(clock, "edges ready");

                // The foot edges are released before the second table is placed, so both full edge
                // arrays are not held through both passes.
                var foot = Place(onFoot); onFoot = null; Stage(clock, "foot tables ready");
                var marks = Place(sailing); Stage(clock, "sailing tables ready");
                // Tables built for a world that has since been replaced are thrown away rather
                // than published.
                if (!ReferenceEquals(world, _world)) { Stage(clock, "world changed, tables dropped"); return; }
                // The feet and sail tables are assigned last, and LandmarksReady tests only those
                // two. So the rate classes and speed are in place before anyone can use them.
                _rateClass = swimming; LandmarkSailSpeed = sail; _landmarkKey = key; _footMarks = foot; _sailMarks = marks;
                // The scratch heap arrays are dropped to free memory. Dijkstra reallocates them if
                // it needs them again.
                _slot = null; _queue = null;
                if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route landmarks ready, " + LandmarkCount + " on foot and " + LandmarkCount + " sailing, " + clock.Elapsed.TotalMilliseconds.ToString("F0") + " ms on a background thread");
            }
            catch (Exception ex) { _sailMarks = null; _footMarks = null; Plugin.Log.LogWarning("route landmarks failed, not tried again this session: " + ex); _slot = null; _queue = null; _landmarksFailed = true; }
            finally { _landmarksBuilding = false; }
        }

        /// <summary>
        /// Seconds for the step from cell <paramref name="c"/> in direction <paramref name="d"/> to
        /// cell <paramref name="t"/>, read from whichever end stores that edge.
        /// </summary>
        static float EdgeTime(float[] edges, int c, int d, int t)
        {
            // East, north, north-east and north-west are stored at c. Their reverses (west, south,
            // south-west, south-east) are read from the slot of the same edge at t. The default
            // branch is only ever reached for d = 5.
            switch (d)
            {
                case 0: return edges[c * 4 + 0]; // to the East
                case 1: return edges[c * 4 + 1]; // to the North
                case 4: return edges[c * 4 + 2]; // to the North-East
                default: return edges[c * 4 + 3]; // to the North-West
                case 2: return edges[t * 4 + 0]; // from the West
                case 3: return edges[t * 4 + 1]; // from the South
                case 6: return edges[t * 4 + 2];
                case 7: return edges[t * 4 + 3];
            }
        }

        // Reused by every landmark sweep instead of allocated each time, and dropped once the tables are built.
        static int[] _queue, _slot;
        /// <summary>
        /// Shared statics with no locking. Dijkstra is only used by the landmark builds, and Path
        /// and Visit by the region search.
        /// </summary>
        static float[] _g; static int[] _parent, _seen, _closed; static int _stamp;
        // The frontier of the region search, reused every call.
        static readonly List<System.ValueTuple<float, int>> _heap = new List<System.ValueTuple<float, int>>();

        /// <summary>Minimum seconds from <paramref name="source"/>, <see cref="float.PositiveInfinity"/> where not reached.</summary>
        static float[] Dijkstra(float[] edges, int source)
        {
            var dist = new float[N * N];
            for (int i = 0; i < dist.Length; i++) dist[i] = float.PositiveInfinity;
            if (_queue == null) { _queue = new int[N * N]; _slot = new int[N * N]; }
            var queue = _queue; var slot = _slot;

            // A binary heap over cells, keyed by distance, with each cell remembering its own slot so
            // an improvement sifts it up instead of queueing a duplicate.
            void up(int i) { int c = queue[i]; float d = dist[c]; while (i > 0) { int p = (i - 1) / 2; if (dist[queue[p]] <= d) break; queue[i] = queue[p]; slot[queue[i]] = i; i = p; } queue[i] = c; slot[c] = i; }

            for (int i = 0; i < slot.Length; i++) slot[i] = -1; // -1 never queued, 0..qn-1 in the heap, -2 settled
            int qn = 0;
            // Each cell sits in the heap at most once. An improvement moves its existing entry up
            // through its slot instead of adding a copy.
            dist[source] = 0f; queue[0] = source; slot[source] = 0; qn = 1; while (qn > 0)
            {
                int c = queue[0]; slot[c] = -2;
                // Sift-down of the former last element into the freed root.
                if (--qn > 0) { int last = queue[qn]; float ld = dist[last]; int i = 0; for (;;) { int l = 2 * i + 1; if (l >= qn) break; if (l + 1 < qn && dist[queue[l + 1]] < dist[queue[l]]) l++; if (ld <= dist[queue[l]]) break; queue[i] = queue[l]; slot[queue[i]] = i; i = l; } queue[i] = last; slot[last] = i; }

                float base_ = dist[c];
                for (int d = 0; d < 8; d++)
                {
                    int n = Neighbour(c, d); if (n < 0 || slot[n] == -2) continue;
                    float q = EdgeTime(edges, c, d, n);
                    // Infinite edges never relax a neighbour, so cells across them stay at
                    // infinity, which means unreachable.
                    if (float.IsInfinity(q) || base_ + q >= dist[n]) continue;
                    dist[n] = base_ + q;
                    if (slot[n] < 0) { queue[qn] = n; slot[n] = qn; qn++; }
                    up(slot[n]);
                }
            }
            return dist;
        }

        /// <summary>
        /// Places the landmarks farthest-first: each one is the reachable cell farthest in seconds from
        /// the centre and from every landmark before it, and its table holds whole seconds to every
        /// cell, <see cref="ushort.MaxValue"/> where unreachable.
        /// </summary>
        static ushort[][] Place(float[] edges)
        {
            var result = new ushort[LandmarkCount][];
            // The sweep from the centre only seeds the choice of the first landmark. After that,
            // dist holds the minimum over the centre and every landmark placed so far.
            float[] dist = Dijkstra(edges, CellAt(0, 0));
            for (int k = 0; k < LandmarkCount; k++)
            {
                int np = -1; float bestD = 0f;
                // Cells at 0 seconds, such as the centre and earlier landmarks, can never be
                // chosen. If nothing reachable is further than 0, fewer landmarks are kept.
                for (int i = 0; i < dist.Length; i++) if (!float.IsInfinity(dist[i]) && dist[i] > bestD) { bestD = dist[i]; np = i; }
                if (np < 0) { Array.Resize(ref result, k); break; } // nothing left to reach
                float[] field = Dijkstra(edges, np);
                var marks = new ushort[N * N];
                // Capped at 65534 so that ushort.MaxValue keeps meaning unreachable. Flooring
                // makes each stored value up to one second low.
                for (int i = 0; i < N * N; i++) { marks[i] = float.IsInfinity(field[i]) ? ushort.MaxValue : (ushort)Math.Min(65534, Math.Floor(field[i])); dist[i] = Math.Min(dist[i], field[i]); }
                result[k] = marks;
            }
            return result;
        }

        /// <summary>
        /// A lower bound, in seconds, on travelling between the two points: the largest difference any
        /// landmark that reaches both sees, less the rounding and the slack of snapping each point to
        /// its cell. 0 when the landmarks are not ready or a point is off the grid.
        /// </summary>
        internal static float LandmarkBound(float fx, float fz, float tx, float tz, bool sail)
        {
            var marks = sail ? _sailMarks : _footMarks; var rate = _rateClass;
            if (marks == null || rate == null)
                return 0f;
            int from = CellAt(fx, fz), to = CellAt(tx, tz);
            if (from < 0 || to < 0) return 0f;
            int excess = 0;
            foreach (var mark in marks)
            {
                int a = mark[from], b = mark[to];
                // A landmark that cannot reach both cells is skipped, because its difference would
                // mean nothing.
                if (a != ushort.MaxValue && b != ushort.MaxValue)
                    excess = Math.Max(excess, Math.Abs(a - b));
            }
            // The 1 covers the flooring in both tables. The snap slack is SnapMeters at each end's
            // slowest rate. At 4 m/s walking, a difference of 100 gives 100 - 1 - 17 * (0.25 +
            // 0.25) = 90.5.
            return Math.Max(0f, excess - 1f - SnapMeters * (SlackRate(rate[from]) + SlackRate(rate[to])));
        }

        static float SlackRate(byte rate) => rate == 2 ? _swimRate : rate == 1 ? _wadeRate : _walkRate;

        static float Distance(int a, int b)
        {
            float dx = X(b) - X(a), dz = Z(b) - Z(a);
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        // --- what a step costs, in seconds ---------------------------------

        /// <summary>Seconds per metre over a region of this type.</summary>
        static float Rate(NavOptions o, int type, bool sail)
        {
            // Sailing over type 11 is infinite unless HeatProof. Swimming there costs
            // BoilingPenalty extra.
            if (type == 11) // boiling, checked before the plain water cases
                return sail ? (o.HeatProof ? o.SailBias / o.SailSpeed : float.PositiveInfinity) : o.SwimRisk / o.SwimSpeed * o.BoilingPenalty;
            if (type == 10) return sail ? o.SailBias / o.SailSpeed : o.SwimRisk / o.SwimSpeed;
            if (type == 9) return o.WadePenalty / o.WalkSpeed;
            // Dry types up to DangerRank cost plain walking. Above it they either block or take
            // DangerPenalty.
            return type <= o.DangerRank ? 1 / o.WalkSpeed : o.DangerBlock ? float.PositiveInfinity : o.DangerPenalty / o.WalkSpeed;
        }

        static bool Wet(int type) => type >= 9;
        static bool Sailable(NavOptions o, int type) => type == 9 || type == 10 || type == 11 && o.HeatProof;

        /// <summary>
        /// Fewest seconds from <paramref name="from"/> to <paramref name="to"/> over the regions, with
        /// each region in three modes (0 on foot, 1 aboard, 2 on foot after a boat), as the list of
        /// regions from the goal back to the start, or null when there is no way to do it.
        /// </summary>
        static List<int> Path(NavOptions o, int from, int to, bool boats, Dictionary<int, List<int>> portals, byte startMode = 0, bool free = false)
        {
            // States are region * 3 + mode. A start or goal off every region gives null.
            int a = from >= 0 ? _regionOf[from] : -1, b = to >= 0 ? _regionOf[to] : -1;
            if (a < 0 || b < 0) return null;
            int homeRegion = -1;
            if (boats && o.HasShip) { int h = CellAt(o.ShipX, o.ShipZ); homeRegion = h >= 0 ? _regionOf[h] : -1; }
            // The estimate divides straight-line distance by the fastest speed available, so it
            // never exceeds what a leg can really take.
            float fastest = boats ? Math.Max(o.WalkSpeed, o.Fastest) : o.WalkSpeed; // keeps the distance estimate from overrating any leg
            int nMode = _regions.Count * 3;
            if (_g == null || _g.Length < nMode) { _g = new float[nMode]; _parent = new int[nMode]; _seen = new int[nMode]; _closed = new int[nMode]; }
            // The stamp marks which entries belong to this call, so the state arrays never need
            // clearing between searches.
            int stamp = _stamp = _stamp + 1;
            _heap.Clear();
            float gx = X(to), gz = Z(to);
            // The free search ignores startMode and keeps every state in mode 0, with rates chosen
            // by the boats flag alone.
            int start = a * 3 + (boats && !free ? startMode : 0);
            _g[start] = 0f;
            _parent[start] = -1; _seen[start] = stamp;
            Push(0f, start);
            int end = -1;

            while (_heap.Count > 0)
            {
                int r = Pop().Item2;
                if (_closed[r] == stamp) continue; _closed[r] = stamp;
                int p = r / 3, mode = r % 3; int tp = _regions[p].Type;

                // Only modes 0 and 2 can end the search. Aboard (1), the ship still has to land.
                if (p == b && mode != 1) { end = r; break; } // the goal is only reached on foot
                foreach (var item in _regions[p].Links)
                {
                    // Each region pays for half the link at its own rate, so a link between two
                    // types averages their rates.
                    int n = item.Key, tn2 = _regions[n].Type; float half = item.Value * .5f;
                    if (free)
                        Visit(r, n * 3, half * (Rate(o, tp, boats) + Rate(o, tn2, boats)), stamp, gx, gz, fastest);
                    else if (mode != 1)
                    {
                        Visit(r, n * 3 + mode, half * (Rate(o, tp, false) + Rate(o, tn2, false)), stamp, gx, gz, fastest);
                        // building a boat on the shore and launching it into the next region
                        bool build = mode == 0 && o.BuildBoat || mode == 2 && o.MoreBoats;
                        // A boat can be built only on a dry region next to sailable water.
                        // BuildSeconds is added on top of the crossing.
                        if (boats && build && !Wet(tp) && Sailable(o, tn2)) Visit(r, n * 3 + 1, half * (Rate(o, tp, false) + o.SailBias / o.SailSpeed) + o.BuildSeconds, stamp, gx, gz, fastest);
                    }
                    else
                    {
                        if (Sailable(o, tp) && Sailable(o, tn2)) Visit(r, n * 3 + 1, half * 2f * o.SailBias / o.SailSpeed, stamp, gx, gz, fastest); // aboard
                        // Stepping ashore is only onto dry regions, and it costs SwitchSeconds.
                        if (!Wet(tn2)) Visit(r, n * 3 + 2, half * (o.SailBias / o.SailSpeed + Rate(o, tn2, false)) + o.SwitchSeconds, stamp, gx, gz, fastest); // stepped ashore
                    }
                }
                // The parked ship can be boarded only from the region it lies in, and only by
                // someone still on foot.
                if (mode == 0 && p == homeRegion && !free) Visit(r, p * 3 + 1, o.SwitchSeconds, stamp, gx, gz, fastest); // boarding the ship where it lies
                // Portals keep the current mode, and cannot be used while aboard.
                if (mode != 1 && portals != null && portals.TryGetValue(p, out var far)) foreach (int n in far) Visit(r, n * 3 + mode, o.PortalSeconds, stamp, gx, gz, fastest); // wherever the portal carries from here
            }
            if (end < 0) return null;
            var regions = new List<int>();
            // The list runs goal to start and can name one region more than once, once for each
            // mode passed through it.
            for (int s = end; s >= 0; s = _parent[s]) regions.Add(s / 3); return regions;
        }

        /// <summary>
        /// Relaxes the step from state <paramref name="r"/> to state <paramref name="q"/> and queues it
        /// with the straight-line time to the goal at the fastest speed as its estimate.
        /// </summary>
        static void Visit(int r, int q, float cost, int stamp, float gx, float gz, float fastest)
        {
            if (float.IsInfinity(cost) || _closed[q] == stamp) return;
            float g = _g[r] + cost;
            if (_seen[q] == stamp && g >= _g[q]) return;
            _g[q] = g; _parent[q] = r; _seen[q] = stamp;
            int rep = _regions[q / 3].Rep;
            float dx = X(rep) - gx, dz = Z(rep) - gz;
            Push(g + (float)Math.Sqrt(dx * dx + dz * dz) / fastest, q);
        }

        static void Push(float f, int region)
        {
            _heap.Add(new System.ValueTuple<float, int>(f, region));
            int i = _heap.Count - 1; while (i > 0) { int p = (i - 1) / 2; if (_heap[p].Item1 <= _heap[i].Item1) break; var t = _heap[i]; _heap[i] = _heap[p]; _heap[p] = t; i = p; }
        }

        static System.ValueTuple<float, int> Pop()
        {
            var top = _heap[0]; var last = _heap[_heap.Count - 1]; _heap.RemoveAt(_heap.Count - 1);
            if (_heap.Count > 0)
            {
                _heap[0] = last; int i = 0;
                for (;;)
                {
                    int l = 2 * i + 1, r = l + 1, s = i;
                    if (l < _heap.Count && _heap[l].Item1 < _heap[s].Item1) s = l;
                    if (r < _heap.Count && _heap[r].Item1 < _heap[s].Item1) s = r;
                    if (s == i) break; var t = _heap[i]; _heap[i] = _heap[s]; _heap[s] = t; i = s;
                }
            }
            return top;
        }

        /// <summary>
        /// Moves the point onto the nearest cell that belongs to a region, searching up to eight cells
        /// away, or reports that it cannot. Before the build is ready the point is left alone.
        /// </summary>
        internal static bool Snap(ref float x, ref float z)
        {
            // Before the build is ready every point is accepted unchanged.
            if (_state != 2) return true; // not built yet, and nothing to judge against
            int at = CellAt(x, z);
            if (at < 0) return false;
            if (_regionOf[at] >= 0) return true;

            int cx = at % N, cz = at / N;
            int best = -1; float bestD = float.MaxValue;
            // The search covers a 17 x 17 window and picks the cell with the smallest squared cell
            // offset. Ties go to the first one met, scanning rows from the lowest z.
            for (int dz = -8; dz <= 8; dz++)
                for (int dx = -8; dx <= 8; dx++)
                {
                    int px = cx + dx, pz = cz + dz;
                    if (px < 0 || pz < 0 || px >= N || pz >= N) continue;
                    int n = pz * N + px;
                    float d = dx * dx + dz * dz;
                    if (_regionOf[n] >= 0 && d < bestD) { bestD = d; best = n; }
                }
            if (best < 0) return false;
            x = X(best); z = Z(best);
            return true;
        }

        // --- the whole thing ------------------------------------------------

        /// <summary>
        /// The cells a route from the start to the goal may use: every region on the best path on
        /// foot, by boat and with free mixing of the two, widened by <see cref="Margin"/> cells, plus
        /// the ground around every portal. Null when the build is not ready or no path was found;
        /// <paramref name="noWay"/> then says whether both ends were on known regions.
        /// </summary>
        internal static bool[] Corridor(NavOptions o, float sx, float sz, float gx, float gz, byte startMode, out int regionCount, out bool noWay)
        {
            regionCount = 0;
            noWay = false;
            if (_state != 2) return null;
            int from = CellAt(sx, sz), to = CellAt(gx, gz);

            Dictionary<int, List<int>> portals = null;
            foreach (float[] pair in o.Portals)
            {
                int a = CellAt(pair[0], pair[1]), b = CellAt(pair[2], pair[3]);
                if (a < 0 || b < 0 || _regionOf[a] < 0 || _regionOf[b] < 0) continue;
                if (portals == null) portals = new Dictionary<int, List<int>>();
                if (!portals.TryGetValue(_regionOf[a], out var fromA)) portals[_regionOf[a]] = fromA = new List<int>();
                if (!portals.TryGetValue(_regionOf[b], out var fromB)) portals[_regionOf[b]] = fromB = new List<int>();
                fromA.Add(_regionOf[b]);
                fromB.Add(_regionOf[a]);
            }

            var used = new HashSet<int>();
            // The on-foot search is tried only when the route starts on foot.
            if (startMode == 0)
            {
                var walk = Path(o, from, to, false, portals, 0, false);
                if (walk != null) used.UnionWith(walk);
            }
            if (o.Boats)
            {
                var boat = Path(o, from, to, true, portals, startMode, false);
                if (boat != null) used.UnionWith(boat);
                var mixed = Path(o, from, to, true, portals, startMode, true);
                if (mixed != null) used.UnionWith(mixed);
            }
            if (used.Count == 0)
            {
                // No way only when both ends lie on regions yet every search failed. A start or
                // goal off the regions leaves it false.
                noWay = from >= 0 && to >= 0 && _regionOf[from] >= 0 && _regionOf[to] >= 0;
                return null;
            }
            regionCount = used.Count;

            // Each cell of a used region also allows every cell within Margin in a square, clipped
            // to the grid.
            var allowed = new bool[N * N];
            foreach (int r in used)
                foreach (int c in _cellsOf[r])
                {
                    int cx = c % N, cz = c / N;
                    for (int dz = -Margin; dz <= Margin; dz++)
                        for (int dx = -Margin; dx <= Margin; dx++)
                        {
                            int px = cx + dx, pz = cz + dz;
                            if (px >= 0 && pz >= 0 && px < N && pz < N) allowed[pz * N + px] = true;
                        }
                }
            // The ground around portals is added even for portals the route does not use, and even
            // where a portal end lies off every region.
            foreach (float[] pair in o.Portals)
            {
                MarkAround(allowed, pair[0], pair[1]);
                MarkAround(allowed, pair[2], pair[3]);
            }
            return allowed;
        }

        /// <summary>Adds every cell within <paramref name="meters"/> of the point to the corridor.</summary>
        internal static void Allow(bool[] allowed, float x, float z, float meters)
        {
            int at = CellAt(x, z);
            if (at < 0) return;
            int cx = at % N, cz = at / N;
            // Reach is rounded up to whole cells and applied as a circle of cell offsets. For
            // example, 50 m gives 3 cells.
            int reach = (int)Math.Ceiling(meters / Cell);
            for (int dz = -reach; dz <= reach; dz++)
                for (int dx = -reach; dx <= reach; dx++)
                {
                    int px = cx + dx, pz = cz + dz;
                    if (px >= 0 && pz >= 0 && px < N && pz < N && dx * dx + dz * dz <= reach * reach) allowed[pz * N + px] = true;
                }
        }

        static void MarkAround(bool[] allowed, float x, float z)
        {
            int at = CellAt(x, z);
            if (at < 0) return;
            int cx = at % N, cz = at / N;
            for (int dz = -Margin; dz <= Margin; dz++)
                for (int dx = -Margin; dx <= Margin; dx++)
                {
                    int px = cx + dx, pz = cz + dz;
                    if (px >= 0 && pz >= 0 && px < N && pz < N) allowed[pz * N + px] = true;
                }
        }

        internal static bool Inside(bool[] allowed, float x, float z)
        {
            int at = CellAt(x, z);
            return at >= 0 && allowed[at];
        }

        /// <summary>
        /// Links maps a neighbouring region index to the distance between the two representatives.
        /// </summary>
        sealed class Region
        {
            internal int Type;
            internal int Rep;
            internal int Count;
            internal double SumX, SumZ;
            internal readonly Dictionary<int, float> Links = new Dictionary<int, float>();
        }
    }
}
