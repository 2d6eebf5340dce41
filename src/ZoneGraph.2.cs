/*
 * Builds and stores the travel graph of one 32 by 32 tile. Build samples a padded grid and blocks
 * water too far from footing. It places foot (layer 0) and sea (layer 1) nodes where runs of
 * passable cells cross the four edges, links sea and bank nodes along the shore, and runs Dijkstra
 * from every node to price same-layer pairs under two terrains. The results are flat parallel
 * arrays, which Write and Read serialize, with range checks on load. Index builds the per-node
 * lookups on the first query.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ValheimNavigator
{
    // Zone-local walk and sail graph over one tile, one layer per node, sharing the sample.
    internal sealed class ZoneGraph
    {
        /// <summary>
        /// A tile is 32 by 32 cells spaced Step = 2 m apart, so it spans Meters = 64 m per side.
        /// </summary>
        internal const int Size = 32, Meters = Size * Step;
        internal const int Step = 2;
        /// <summary>
        /// Write always emits Version 6; Read also accepts 5, which lacks RankShare. ShoreLinks
        /// caps the shore pairs and RankCount is the number of rank buckets.
        /// </summary>
        internal const int Version = 6, ShoreLinks = 16, RankCount = 9;
        internal const float ShoreSpacing = 16f;
        /// <summary>
        /// These arrays run in parallel, one entry per node. Cells holds the tile-local cell j *
        /// Size + i (0 to 1023), and Layers holds 0 for a foot node or 1 for a sea node. A node's
        /// index is its position here.
        /// </summary>
        internal int[] Cells = new int[0];
        internal byte[] Layers = new byte[0];
        /// <summary>
        /// These arrays run in parallel, one entry per directed edge between two nodes of one
        /// layer. From and To are node indices, and Shortest and Comfort are the seconds under each
        /// terrain; either price may be infinite.
        /// </summary>
        internal int[] From = new int[0], To = new int[0];
        internal float[] Shortest = new float[0], Comfort = new float[0];
        /// <summary>
        /// These arrays run in parallel, one entry per crossing into a neighbouring tile: the node,
        /// its side 0 to 3, and the seconds outward into the neighbour and inward, for each
        /// terrain. Foot crossings come before sea crossings.
        /// </summary>
        internal int[] CrossNode = new int[0];
        internal byte[] CrossSide = new byte[0];
        internal float[] CrossOut = new float[0], CrossIn = new float[0];
        internal float[] CrossOutComfort = new float[0], CrossInComfort = new float[0];
        /// <summary>
        /// Parallel pairs linking a foot node on a bank cell to a sea node on the neighbouring
        /// Crossable water cell.
        /// </summary>
        internal int[] ShoreFoot = new int[0], ShoreSea = new int[0];
        /// <summary>
        /// 16 words of 64 bits give one bit per cell of the 1024-cell tile.
        /// </summary>
        internal ulong[] NoSwim = new ulong[16];
        internal int Zx, Zz;
        internal ulong Signature;
        /// <summary>
        /// Rank is the highest point rank in the tile, and RankShare holds each rank's share of the
        /// dry cells, scaled to 255. RankShare stays null after a version 5 load.
        /// </summary>
        internal byte Rank;
        internal byte[] RankShare;
        // Same structure with new prices; the original stays intact.
        internal ZoneGraph Repriced(float[] shortest, float[] comfort)
        {
            var g = (ZoneGraph)MemberwiseClone();
            g.Shortest = shortest;
            g.Comfort = comfort;
            return g;
        }
        /// <summary>
        /// The bit sits in word local &gt;&gt; 6 at position local &amp; 63; for example, cell 70
        /// is bit 6 of word 1.
        /// </summary>
        internal bool Blocked(int local) => (NoSwim[local >> 6] >> (local & 63) & 1UL) != 0UL;
        /// <summary>
        /// Returns the node of that cell on the given layer (0 for foot, any other value for sea),
        /// or -1 when the cell has none.
        /// </summary>
        internal int NodeAt(int local, int layer)
        {
            if (_footAt == null) Index();
            return (layer == 0 ? _footAt : _seaAt).TryGetValue(local, out var n) ? n : -1;
        }
        /// <summary>
        /// Out lists the edge indices leaving a node and Crossings lists its crossing indices. The
        /// ShoreOf methods give the shore link index of a node, or -1.
        /// </summary>
        internal List<int> Out(int node) { if (_out == null) Index(); return _out[node]; }
        internal List<int> Crossings(int node) { if (_out == null) Index(); return _cross[node]; }
        internal int ShoreOfFoot(int node) { if (_out == null) Index(); return _shoreOfFoot[node]; }
        internal int ShoreOfSea(int node) { if (_out == null) Index(); return _shoreOfSea[node]; }
        // Lookup shape, rebuilt on first use.
        private Dictionary<int, int> _footAt, _seaAt;
        private List<int>[] _out, _cross;
        private int[] _shoreOfFoot, _shoreOfSea;
        private void Index()
        {
            var f = new Dictionary<int, int>();
            var s = new Dictionary<int, int>();
            var o = new List<int>[Cells.Length];
            var x = new List<int>[Cells.Length];
            for (var n = 0; n < Cells.Length; n++)
            {
                (Layers[n] == 0 ? f : s)[Cells[n]] = n;
                o[n] = new List<int>();
                x[n] = new List<int>();
            }
            for (var e = 0; e < From.Length; e++) o[From[e]].Add(e);
            for (var c = 0; c < CrossNode.Length; c++) x[CrossNode[c]].Add(c);
            var sf = new int[Cells.Length];
            var ss = new int[Cells.Length];
            // Nodes on no shore link keep -1; if two links share a node, the later link index
            // wins.
            for (var n = 0; n < Cells.Length; n++) sf[n] = ss[n] = -1;
            for (var l = 0; l < ShoreFoot.Length; l++)
            {
                sf[ShoreFoot[l]] = l;
                ss[ShoreSea[l]] = l;
            }
            _shoreOfFoot = sf;
            _shoreOfSea = ss;
            _out = o;
            _cross = x;
            _seaAt = s;
            _footAt = f;
        }
        // The matching boundary cell in the neighbouring tile.
        internal static int Across(int local, int side) => side switch
        {
            0 => (local / Size) * Size,
            1 => local % Size,
            2 => (local / Size) * Size + Size - 1,
            _ => (Size - 1) * Size + local % Size,
        };
        /// <summary>
        /// Side 0 is +x, 1 is +z, 2 is -x and 3 is -z, matching the boundary rows Build scans for
        /// each side. For example, Across maps side 0 cell (i 31, j 5) = 191 to cell (0, 5) = 160
        /// in that neighbour.
        /// </summary>
        internal static void Next(int zx, int zz, int side, out int nx, out int nz)
        {
            nx = zx + (side == 0 ? 1 : side == 2 ? -1 : 0);
            nz = zz + (side == 1 ? 1 : side == 3 ? -1 : 0);
        }
        /// <summary>
        /// Size (32) is half of Meters, so tile zx covers x from zx * 64 - 32 to zx * 64 + 30 in 2
        /// m steps.
        /// </summary>
        internal static int OriginX(int zx) => zx * Meters - Size;
        internal static int OriginZ(int zz) => zz * Meters - Size;
        /// <summary>
        /// Water is the water surface height. Crossable needs a depth (Water - Height) of at least
        /// Draft. BlockLongSwims treats water shallower than Wade as footing and limits how far a
        /// swim may reach from it by MaxSwim.
        /// </summary>
        internal sealed class Rules
        {
            internal NavTerrain Shortest;
            internal NavTerrain Comfort;
            internal float Water = 30f, Draft = 1f, MaxSwim = 35f, Wade = 2f;
        }
        /// <summary>
        /// The first four offsets are the axis neighbours and the last four are the diagonals;
        /// BlockLongSwims uses only the first four, and Dijkstra prices d &lt; 4 as 2 m.
        /// </summary>
        internal static readonly int[] Di = { 1, -1, 0, 0, 1, 1, -1, -1 }, Dj = { 0, 0, 1, -1, 1, -1, 1, -1 };
        // Margin of sampled cells around the tile.
        internal static int Ring(Rules rules) => Math.Max(1, (int)Math.Ceiling(rules.MaxSwim / 2f / 2f) + 1);
        /// <summary>
        /// Everything is computed from one sample per cell of the padded grid. The sample function
        /// is called with world x and z, and the X and Z of the point it returns are then
        /// overwritten.
        /// </summary>
        internal static ZoneGraph Build(int zx, int zz, Func<int, int, NavPoint> sample, Rules rules)
        {
            var graph = new ZoneGraph { Zx = zx, Zz = zz };
            // With MaxSwim 35 the ring is ceil(35 / 4) + 1 = 10 cells, so n = 52 and the padded
            // grid starts 20 m before the tile origin on each axis.
            var ring = Ring(rules);
            var n = Size + 2 * ring;
            var x0 = OriginX(zx) - ring * Step;
            var z0 = OriginZ(zz) - ring * Step;
            // Sampled once, ring included.
            var points = new NavPoint[n * n];
            for (var j = 0; j < n; j++)
            for (var i = 0; i < n; i++)
            {
                var point = sample(x0 + i * Step, z0 + j * Step);
                point.X = x0 + i * Step;
                point.Z = z0 + j * Step;
                points[j * n + i] = point;
            }
            // Blocked flags are kept per padded cell, and any Weight touching a blocked cell is
            // infinite.
            var noSwim = BlockLongSwims(points, n, rules);
            var nodes = new List<int>();
            var layers = new List<byte>();
            var footAt = new Dictionary<int, int>();
            var seaAt = new Dictionary<int, int>();
            // Each crossing is stored as (node, side, out and in seconds for Shortest, then for
            // Comfort). seaCrossAt keys a sea crossing by side * 1024 + cell, so a cell picked
            // from two runs yields one crossing.
            var cross = new List<(int Node, byte Side, float OutS, float InS, float OutC, float InC)>();
            var seaCross = new List<(int Node, byte Side, float OutS, float InS, float OutC, float InC)>();
            var seaCrossAt = new HashSet<int>();
            // Along each side, the 32 boundary cells pair with the cell just outside. Consecutive
            // pairs form a foot run while walkable both ways, a sea run while both ends are
            // Crossable, and a shallow run while both ends are ShallowWater. Each break flushes
            // the run into crossings.
            for (byte side = 0; side < 4; side++)
            {
                var run = new List<(int, int)>();
                var seaRun = new List<(int, int)>();
                var shallow = new List<(int, int)>();
                for (var k = 0; k < Size; k++)
                {
                    int local, far;
                    switch (side)
                    {
                        case 0: local = Padded(Size - 1, k, ring); far = Padded(Size, k, ring); break;
                        case 1: local = Padded(k, Size - 1, ring); far = Padded(k, Size, ring); break;
                        case 2: local = Padded(0, k, ring); far = Padded(-1, k, ring); break;
                        default: local = Padded(k, 0, ring); far = Padded(k, -1, ring); break;
                    }
                    if (float.IsInfinity(Weight(rules.Shortest, local, far, points, n, noSwim, ring)) ||
                        float.IsInfinity(Weight(rules.Shortest, far, local, points, n, noSwim, ring)))
                    {
                        Flush(run, side, points, n, rules, ring, noSwim, cross, footAt, nodes, layers);
                    }
                    else run.Add((local, far));
                    if (Crossable(local, points, n, rules) && Crossable(far, points, n, rules)) seaRun.Add((local, far));
                    else FlushSea(seaRun, side, points, n, rules, ring, seaCross, seaCrossAt, seaAt, nodes, layers);
                    if (ShallowWater(local, points, n, rules) && ShallowWater(far, points, n, rules)) shallow.Add((local, far));
                    else FlushSea(shallow, side, points, n, rules, ring, seaCross, seaCrossAt, seaAt, nodes, layers);
                }
                Flush(run, side, points, n, rules, ring, noSwim, cross, footAt, nodes, layers);
                FlushSea(seaRun, side, points, n, rules, ring, seaCross, seaCrossAt, seaAt, nodes, layers);
                FlushSea(shallow, side, points, n, rules, ring, seaCross, seaCrossAt, seaAt, nodes, layers);
            }
            // Shore candidates are Crossable tile cells that have a bank. The bank is the first
            // in-tile neighbour, of the eight, that is not blocked and is either default-surface
            // ground at or above Water, or water too shallow to be Crossable.
            var footShore = new List<int>();
            var seaShore = new List<int>();
            var candidates = new List<(int Water, int Bank)>();
            for (var j = 0; j < Size; j++)
            for (var i = 0; i < Size; i++)
            {
                var local = Padded(i, j, ring);
                if (!Crossable(local, points, n, rules)) continue;
                var bank = -1;
                for (var d = 0; d < 8 && bank < 0; d++)
                {
                    var ii = i + Di[d];
                    var jj = j + Dj[d];
                    if (jj < 0 || ii < 0 || jj >= Size || ii >= Size) continue;
                    var neighbor = Padded(ii, jj, ring);
                    if (((points[neighbor].Surface == default(NavSurface) && points[neighbor].Height >= rules.Water) ||
                        ((points[neighbor].Surface == NavSurface.Water || points[neighbor].Surface == NavSurface.AshWater) && !Crossable(neighbor, points, n, rules)))
                        && !noSwim[neighbor])
                        bank = neighbor;
                }
                if (bank >= 0) candidates.Add((local, bank));
            }
            var reps = new List<int>();
            var minDistance = new float[candidates.Count];
            for (var i = 0; i < minDistance.Length; i++) minDistance[i] = float.MaxValue;
            // Selection starts from candidate 0, the first in row-major scan order.
            var chosen = candidates.Count > 0 ? 0 : -1;
            // Each next shore link is the candidate farthest from those taken, at least ShoreSpacing away.
            while (chosen >= 0 && reps.Count < ShoreLinks)
            {
                var (water, bank) = candidates[chosen];
                reps.Add(water);
                // NodeIn reuses a node already created for that cell and layer, such as a crossing
                // node; otherwise it appends one.
                seaShore.Add(NodeIn(sea: 1, Local(water, n, ring), footAt, seaAt, nodes, layers));
                footShore.Add(NodeIn(sea: 0, Local(bank, n, ring), footAt, seaAt, nodes, layers));
                chosen = -1;
                // minDistance holds each candidate's distance to its nearest chosen one, so chosen
                // candidates drop to 0 and are never retaken. With candidates at 0, 10 and 20 m
                // along a line, 0 and then 20 are taken, and 10 (10 m from both) ends the loop. On
                // equal distances the later index wins.
                var best = ShoreSpacing;
                for (var i = 0; i < candidates.Count; i++)
                {
                    minDistance[i] = Math.Min(minDistance[i], Distance(candidates[i].Water, water, n));
                    if (minDistance[i] >= best)
                    {
                        best = minDistance[i];
                        chosen = i;
                    }
                }
            }
            // Directed pairs of nodes on one layer that reach each other inside this tile.
            var from = new List<int>();
            var to = new List<int>();
            var shortest = new List<float>();
            var comfort = new List<float>();
            var dist = new float[Size * Size];
            var heap = new MinHeap();
            // Foot step costs are stored 8 per cell, one per direction, for both terrains. They
            // are computed once and reused by every foot search, and steps leaving the tile are
            // infinite.
            var shortestSteps = new float[Size * Size * 8];
            var comfortSteps = new float[Size * Size * 8];
            for (var j = 0; j < Size; j++)
            for (var i = 0; i < Size; i++)
            {
                var local = Padded(i, j, ring);
                var cell = j * Size + i;
                for (var d = 0; d < 8; d++)
                {
                    var ni = i + Di[d];
                    var nj = j + Dj[d];
                    var open = ni >= 0 && nj >= 0 && ni < Size && nj < Size;
                    var peer = open ? Padded(ni, nj, ring) : 0;
                    shortestSteps[cell * 8 + d] = open ? Weight(rules.Shortest, local, peer, points, n, noSwim, ring) : float.PositiveInfinity;
                    comfortSteps[cell * 8 + d] = open ? Weight(rules.Comfort, local, peer, points, n, noSwim, ring) : float.PositiveInfinity;
                }
            }
            var comfortDist = new float[Size * Size];
            for (var start = 0; start < nodes.Count; start++)
            {
                // Shortest prices each node's own layer. For layer 1 the step table is ignored,
                // and only ShallowWater cells are sailed.
                Dijkstra(nodes[start], layers[start], rules.Shortest, shortestSteps, dist,
                    hot: false, points, n, rules, ring, heap);
                // The comfort figure for a foot node walks the Comfort table. For a sea node it
                // sails with hot set, over any Crossable water including AshWater, at the Shortest
                // terrain's SailSpeed.
                if (layers[start] == 0)
                {
                    Dijkstra(nodes[start], 0, rules.Comfort, comfortSteps, comfortDist,
                        hot: false, points, n, rules, ring, heap);
                }
                else
                {
                    Dijkstra(nodes[start], 1, rules.Shortest, null, comfortDist,
                        hot: true, points, n, rules, ring, heap);
                }
                for (var other = 0; other < nodes.Count; other++)
                {
                    // Only other nodes of the same layer get an edge. A foot pair needs a finite
                    // shortest time, while a sea pair needs either time to be finite, so stored
                    // values can be infinite.
                    if (other == start || layers[other] != layers[start]) continue;
                    if (float.IsInfinity(dist[nodes[other]]) &&
                        (layers[start] == 0 || float.IsInfinity(comfortDist[nodes[other]]))) continue;
                    from.Add(start);
                    to.Add(other);
                    shortest.Add(dist[nodes[other]]);
                    comfort.Add(comfortDist[nodes[other]]);
                }
            }
            graph.Cells = nodes.ToArray();
            graph.Layers = layers.ToArray();
            graph.From = from.ToArray();
            graph.To = to.ToArray();
            graph.Shortest = shortest.ToArray();
            graph.Comfort = comfort.ToArray();
            var crossings = cross.Count + seaCross.Count;
            graph.CrossNode = new int[crossings];
            graph.CrossSide = new byte[crossings];
            graph.CrossOut = new float[crossings];
            graph.CrossIn = new float[crossings];
            graph.CrossOutComfort = new float[crossings];
            graph.CrossInComfort = new float[crossings];
            for (var c = 0; c < cross.Count; c++)
            {
                var item = cross[c];
                graph.CrossNode[c] = item.Node;
                graph.CrossSide[c] = item.Side;
                graph.CrossOut[c] = item.OutS;
                graph.CrossIn[c] = item.InS;
                graph.CrossOutComfort[c] = item.OutC;
                graph.CrossInComfort[c] = item.InC;
            }
            for (var c = 0; c < seaCross.Count; c++)
            {
                var item = seaCross[c];
                var index = cross.Count + c;
                graph.CrossNode[index] = item.Node;
                graph.CrossSide[index] = item.Side;
                graph.CrossOut[index] = item.OutS;
                graph.CrossIn[index] = item.InS;
                graph.CrossOutComfort[index] = item.OutC;
                graph.CrossInComfort[index] = item.InC;
            }
            graph.ShoreFoot = footShore.ToArray();
            graph.ShoreSea = seaShore.ToArray();
            // Highest rank inside the tile.
            for (var j = 0; j < Size; j++)
            for (var i = 0; i < Size; i++)
            {
                var point = points[Padded(i, j, ring)];
                if (point.Rank > graph.Rank) graph.Rank = point.Rank;
            }
            // Share of each rank among the dry cells, out of 255.
            var ranks = new int[RankCount];
            // Dry means any surface but Water or AshWater, whatever the height, and ranks of 8 or
            // more count in the last bucket. For example, with 32 dry cells of which 8 have rank
            // 2, that share is 8 * 255 / 32 = 63.75, stored as 64.
            var land = 0;
            for (var j = 0; j < Size; j++)
            for (var i = 0; i < Size; i++)
            {
                var point = points[Padded(i, j, ring)];
                if (point.Surface != NavSurface.Water && point.Surface != NavSurface.AshWater)
                {
                    ranks[Math.Min(RankCount - 1, (int)point.Rank)]++;
                    land++;
                }
            }
            // An all-water tile gets all zeros. Because each share is rounded separately, the
            // shares need not sum to exactly 255.
            graph.RankShare = new byte[RankCount];
            for (var r = 0; r < RankCount; r++)
                graph.RankShare[r] = land == 0 ? (byte)0 : (byte)Math.Round(ranks[r] * 255.0 / land);
            // One bit per tile cell.
            for (var j = 0; j < Size; j++)
            for (var i = 0; i < Size; i++)
            {
                if (noSwim[Padded(i, j, ring)])
                {
                    var local = j * Size + i;
                    graph.NoSwim[local >> 6] |= 1UL << (local & 63);
                }
            }
            return graph;
        }
        /// <summary>
        /// Converts tile cell (i, j) to a padded index; -1 or Size reach into the ring. With ring
        /// 10, (0, 0) is 10 * 52 + 10 = 530.
        /// </summary>
        private static int Padded(int i, int j, int ring) => (j + ring) * (Size + 2 * ring) + i + ring;
        /// <summary>
        /// Inverts Padded for cells inside the tile, giving j * Size + i; with ring 10, 530 maps
        /// back to 0.
        /// </summary>
        private static int Local(int k, int n, int ring) => (k / n - ring) * Size + k % n - ring;
        /// <summary>
        /// Straight-line metres between two padded cells; diagonal neighbours are sqrt(2) * 2 ≈
        /// 2.83 m apart.
        /// </summary>
        private static float Distance(int a, int b, int n) => (float)Math.Sqrt(
            (a % n - b % n) * (a % n - b % n) + (a / n - b / n) * (a / n - b / n)) * Step;
        // Water deep enough for the draft.
        private static bool Crossable(int local, NavPoint[] points, int n, Rules rules)
        {
            // The cell must be Water or AshWater at least Draft deep. With Water 30 and Draft 1,
            // height 29 passes and 29.5 does not.
            var p = points[(local / n) * n + local % n];
            return (p.Surface == NavSurface.Water || p.Surface == NavSurface.AshWater) && rules.Water - p.Height >= rules.Draft;
        }
        private static bool ShallowWater(int local, NavPoint[] points, int n, Rules rules)
        {
            // Uses the same depth test as Crossable, but AshWater never counts.
            var p = points[(local / n) * n + local % n];
            return p.Surface == NavSurface.Water && rules.Water - p.Height >= rules.Draft;
        }
        private static float Weight(NavTerrain terrain, int a, int b, NavPoint[] points, int n, bool[] noSwim, int ring)
        {
            // A blocked end costs infinity before the terrain is asked. Otherwise the grid
            // distance in metres goes to StepSeconds with the two points.
            if (noSwim[a] || noSwim[b]) return float.PositiveInfinity;
            int ai = a % n, aj = a / n, bi = b % n, bj = b / n;
            var metres = (float)Math.Sqrt((ai - bi) * (ai - bi) + (aj - bj) * (aj - bj)) * Step;
            return terrain.StepSeconds(points[a], points[b], metres, 0, false);
        }
        /// <summary>
        /// sea selects both the map and the layer byte, and a new node's index is the current node
        /// count.
        /// </summary>
        private static int NodeIn(int sea, int local, Dictionary<int, int> footAt, Dictionary<int, int> seaAt, List<int> nodes, List<byte> layers)
        {
            if (!(sea == 0 ? footAt : seaAt).TryGetValue(local, out var node))
            {
                node = nodes.Count;
                nodes.Add(local);
                layers.Add((byte)sea);
                (sea == 0 ? footAt : seaAt)[local] = node;
            }
            return node;
        }
        // Foot crossings of a walkable run: its middle when short, else both ends.
        private static void Flush(List<(int, int)> run, byte side, NavPoint[] points, int n, Rules rules, int ring, bool[] noSwim, List<(int, byte, float, float, float, float)> cross, Dictionary<int, int> footAt, List<int> nodes, List<byte> layers)
        {
            if (run.Count == 0) return;
            // A run of up to 6 pairs gives one crossing at index Count / 2 (index 2 for 4 pairs);
            // a longer run gives one at each end.
            var picks = run.Count <= 6 ? new[] { run[run.Count / 2] } : new[] { run[0], run[run.Count - 1] };
            foreach (var (local, far) in picks)
            {
                // Foot nodes go through footAt, so a corner cell flushed from two sides is one
                // node with two crossings. The new empty map is never read for layer 0.
                var node = NodeIn(0, Local(local, n, ring), footAt, new Dictionary<int, int>(), nodes, layers);
                cross.Add((node, side,
                    Weight(rules.Shortest, local, far, points, n, noSwim, ring), Weight(rules.Shortest, far, local, points, n, noSwim, ring),
                    Weight(rules.Comfort, local, far, points, n, noSwim, ring), Weight(rules.Comfort, far, local, points, n, noSwim, ring)));
            }
            run.Clear();
        }
        private static void FlushSea(List<(int, int)> run, byte side, NavPoint[] points, int n, Rules rules, int ring, List<(int, byte, float, float, float, float)> cross, HashSet<int> crossed, Dictionary<int, int> seaAt, List<int> nodes, List<byte> layers)
        {
            if (run.Count == 0) return;
            // Seconds to sail one 2 m axis step; for example, SailSpeed 4 gives 0.5 s.
            var step = 2f / rules.Shortest.Options.SailSpeed;
            // A sea run longer than 6 gives three crossings: first, middle and last (0, 3 and 6
            // for 7 pairs).
            var picks = run.Count <= 6 ? new[] { run[run.Count / 2] } : new[] { run[0], run[run.Count / 2], run[run.Count - 1] };
            foreach (var (local, far) in picks)
            {
                // Skips a cell that the other run kind has already given a crossing on this side.
                if (!crossed.Add(side * Size * Size + Local(local, n, ring))) continue;
                // The shortest price is finite only when both ends are ShallowWater, so an
                // AshWater pair from the sea run is sailable for Comfort only.
                var link = ShallowWater(local, points, n, rules) && ShallowWater(far, points, n, rules) ? step : float.PositiveInfinity;
                cross.Add((NodeIn(1, Local(local, n, ring), new Dictionary<int, int>(), seaAt, nodes, layers),
                    side, link, link, step, step));
            }
            run.Clear();
        }
        // Cheapest seconds from one tile cell to every other, on foot by the step table or by sail.
        private static void Dijkstra(int start, int layer, NavTerrain terrain, float[] steps, float[] result, bool hot, NavPoint[] points, int n, Rules rules, int ring, MinHeap heap)
        {
            // Cells never reached stay infinite. A non-hot sea search that starts from a cell that
            // is not ShallowWater reaches nothing.
            for (var k = 0; k < result.Length; k++) result[k] = float.PositiveInfinity;
            if (layer == 1 && !hot && !ShallowWater(Padded(start % Size, start / Size, ring), points, n, rules)) return;
            result[start] = 0f;
            heap.Clear();
            heap.Push(0f, start);
            while (heap.Count > 0)
            {
                var (seconds, cell) = heap.Pop();
                // Stale heap entries, whose cell has since been reached more cheaply, are skipped
                // instead of removed.
                if (seconds > result[cell]) continue;
                int i = cell % Size, j = cell / Size;
                for (var d = 0; d < 8; d++)
                {
                    var ii = i + Di[d];
                    var jj = j + Dj[d];
                    if (ii < 0 || jj < 0 || ii >= Size || jj >= Size) continue;
                    var next = jj * Size + ii;
                    float cost;
                    if (layer == 1)
                    {
                        var peer = Padded(ii, jj, ring);
                        // A sea move needs its target cell to be Crossable when hot and
                        // ShallowWater otherwise.
                        if (!(hot ? Crossable(peer, points, n, rules) : ShallowWater(peer, points, n, rules))) continue;
                        // An axis move is 2 m and a diagonal 2.828 m, each divided by SailSpeed.
                        cost = (d < 4 ? 2f : 2.828427f) / terrain.Options.SailSpeed;
                    }
                    else cost = steps[cell * 8 + d];
                    if (float.IsInfinity(cost)) continue;
                    var total = seconds + cost;
                    if (total >= result[next]) continue;
                    result[next] = total;
                    heap.Push(total, next);
                }
            }
        }
        // Deep water farther from footing than the swim budget allows is blocked.
        private static bool[] BlockLongSwims(NavPoint[] points, int n, Rules rules)
        {
            var blocked = new bool[points.Length];
            if (rules.MaxSwim <= 0f) return blocked;
            var ends = new int[points.Length];
            var queue = new Queue<int>();
            // Runs a multi-source breadth-first search over axis neighbours. Every cell that is
            // not water at least Wade deep starts at 0, and each water cell takes one more step
            // than the neighbour it is first reached from.
            for (var k = 0; k < points.Length; k++)
            {
                var water = (points[k].Surface == NavSurface.Water || points[k].Surface == NavSurface.AshWater) && rules.Water - points[k].Height >= rules.Wade;
                ends[k] = water ? int.MaxValue : 0;
                if (!water)
                    queue.Enqueue(k);
            }
            while (queue.Count > 0)
            {
                var k = queue.Dequeue();
                int i = k % n, j = k / n;
                for (var d = 0; d < 4; d++)
                {
                    var ii = i + Di[d];
                    var jj = j + Dj[d];
                    if (ii < 0 || jj < 0 || ii >= n || jj >= n)
                        continue;
                    var next = jj * n + ii;
                    if (ends[next] == int.MaxValue)
                    {
                        ends[next] = ends[k] + 1;
                        queue.Enqueue(next);
                    }
                }
            }
            // With MaxSwim 35 the limit is floor(35 / 4) = 8 steps. Water 9 or more axis steps
            // from footing is blocked, as is water that no footing reaches at all.
            var end = (int)Math.Floor(rules.MaxSwim / 2f / 2f);
            for (var k = 0; k < points.Length; k++)
                blocked[k] = ends[k] > end;
            return blocked;
        }
        private const int MaxNodes = 2048;
        /// <summary>
        /// The layout is version, Zx, Zz, Signature, Rank and 9 RankShare bytes (zeros when null).
        /// Then come counted lists: nodes (short cell, layer byte), edges (two short node indices,
        /// two floats), crossings (short node, side byte, four floats) and shore pairs (two
        /// shorts). The 16 NoSwim words close the record.
        /// </summary>
        internal void Write(BinaryWriter w)
        {
            w.Write(Version);
            w.Write(Zx);
            w.Write(Zz);
            w.Write(Signature);
            w.Write(Rank);
            w.Write(RankShare ?? new byte[RankCount]);
            w.Write(Cells.Length);
            for (var k = 0; k < Cells.Length; k++)
            {
                w.Write((short)Cells[k]);
                w.Write(Layers[k]);
            }
            w.Write(From.Length);
            for (var k = 0; k < From.Length; k++)
            {
                w.Write((short)From[k]);
                w.Write((short)To[k]);
                w.Write(Shortest[k]);
                w.Write(Comfort[k]);
            }
            w.Write(CrossNode.Length);
            for (var k = 0; k < CrossNode.Length; k++)
            {
                w.Write((short)CrossNode[k]);
                w.Write(CrossSide[k]);
                w.Write(CrossOut[k]);
                w.Write(CrossIn[k]);
                w.Write(CrossOutComfort[k]);
                w.Write(CrossInComfort[k]);
            }
            w.Write(ShoreFoot.Length);
            for (var k = 0; k < ShoreFoot.Length; k++)
            {
                w.Write((short)ShoreFoot[k]);
                w.Write((short)ShoreSea[k]);
            }
            foreach (var word in NoSwim) w.Write(word);
        }
        internal static ZoneGraph Read(BinaryReader r)
        {
            var version = r.ReadInt32();
            // Version 5 data reads the same, except that it has no RankShare bytes.
            if (version != Version && version != 5) throw new InvalidDataException("route zone version");
            var graph = new ZoneGraph
            {
                Zx = r.ReadInt32(),
                Zz = r.ReadInt32(),
                Signature = r.ReadUInt64(),
                Rank = r.ReadByte(),
            };
            if (version >= 6) graph.RankShare = r.ReadBytes(RankCount);
            // Each count is checked against a cap before its arrays are allocated: nodes and
            // crossings at MaxNodes, edges at the node count squared, and shore pairs at
            // ShoreLinks.
            int count = Count(r, MaxNodes);
            graph.Cells = new int[count];
            graph.Layers = new byte[count];
            for (var i = 0; i < count; i++)
            {
                graph.Cells[i] = r.ReadInt16();
                graph.Layers[i] = r.ReadByte();
                // Cells must lie inside the 1024-cell tile, and layers must be 0 or 1.
                if (graph.Cells[i] is < 0 or >= 1024 || graph.Layers[i] > 1)
                    throw new InvalidDataException("route zone node");
            }
            int edges = Count(r, count * count);
            graph.From = new int[edges];
            graph.To = new int[edges];
            graph.Shortest = new float[edges];
            graph.Comfort = new float[edges];
            for (var i = 0; i < edges; i++)
            {
                // Node reads each index and rejects any outside the nodes just read; prices are
                // taken as stored.
                graph.From[i] = Node(r, count);
                graph.To[i] = Node(r, count);
                graph.Shortest[i] = r.ReadSingle();
                graph.Comfort[i] = r.ReadSingle();
            }
            int crossings = Count(r, MaxNodes);
            graph.CrossNode = new int[crossings];
            graph.CrossSide = new byte[crossings];
            graph.CrossOut = new float[crossings];
            graph.CrossIn = new float[crossings];
            graph.CrossOutComfort = new float[crossings];
            graph.CrossInComfort = new float[crossings];
            for (var i = 0; i < crossings; i++)
            {
                graph.CrossNode[i] = Node(r, count);
                graph.CrossSide[i] = r.ReadByte();
                graph.CrossOut[i] = r.ReadSingle();
                graph.CrossIn[i] = r.ReadSingle();
                graph.CrossOutComfort[i] = r.ReadSingle();
                graph.CrossInComfort[i] = r.ReadSingle();
                if (graph.CrossSide[i] > 3) throw new InvalidDataException("route zone side");
            }
            int links = Count(r, ShoreLinks);
            graph.ShoreFoot = new int[links];
            graph.ShoreSea = new int[links];
            for (var i = 0; i < links; i++)
            {
                graph.ShoreFoot[i] = Node(r, count);
                graph.ShoreSea[i] = Node(r, count);
            }
            for (var i = 0; i < graph.NoSwim.Length; i++) graph.NoSwim[i] = r.ReadUInt64();
            return graph;
        }
        /// <summary>
        /// A negative or over-limit count throws InvalidDataException naming the value.
        /// </summary>
        private static int Count(BinaryReader r, int limit)
        {
            int value = r.ReadInt32();
            if (value < 0 || value > limit) throw new InvalidDataException("route zone count " + value);
            return value;
        }
        private static int Node(BinaryReader r, int nodes)
        {
            int value = r.ReadInt16();
            if (value < 0 || value >= nodes) throw new InvalidDataException("route zone node index");
            return value;
        }
    }
}
