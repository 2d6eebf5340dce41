/*
 * Turns a square of terrain samples into a compact travel graph for one zone, which can be written
 * to and read back from a binary cache. Build samples the zone plus a surrounding ring and marks
 * water too far from wadeable ground. It places crossing nodes along each zone edge and spaced
 * shore links at water beside landing cells. It then runs one Dijkstra search per node to price
 * edges between every pair of nodes in the same layer. Read and Write share one field order. The
 * lookup tables that NodeAt, Out, Crossings and the shore accessors rely on are built lazily on
 * first use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ValheimNavigator
{
    // Zone-local navigation graph. "Foot" nodes are cells a walker can use; "Sea" nodes
    // are water deep enough to sail. Edges within a layer carry travel seconds under two
    // rule sets, Shortest and Comfort. Crossings connect nodes on a zone edge to the next
    // zone, and shore links join a sea node to a neighboring landing cell.
    // Zones are cached on disk together with the signature of the samples they were built from.
    internal sealed class ZoneGraph
    {
        internal const int Size = 32;                  // cells per side
        internal const int Meters = 64;                // meters per zone side
        internal const int Step = 2;                   // meters between samples
        /// <summary>
        /// Written first in every cache record; Read also accepts version 5, which lacks RankShare.
        /// </summary>
        internal const int Version = 6;
        // Most shore links per zone.
        internal const int ShoreLinks = 16;
        /// <summary>
        /// Number of rank buckets in RankShare; sample ranks above 8 are counted in the last
        /// bucket.
        /// </summary>
        internal const int RankCount = 9;
        internal const float ShoreSpacing = 16f;       // least meters between shore links

        // Row-major (i + j*Size): i east-west, j north-south. World z increases north.
        internal int Zx;
        internal int Zz;
        internal ulong Signature;     // hash of the samples it was built from
        // Shape of this coast: the most rugged sample rank, and per rank the share of
        // dry samples at that rank (0 to 255 each, 9 shares). Caches of version 5 have none.
        internal byte Rank;
        /// <summary>
        /// Null for a graph read from a version 5 cache; Write then stores nine zero bytes instead.
        /// </summary>
        internal byte[] RankShare;

        // Nodes: zone-local cell and layer (foot or sea).
        internal int[] Cells = new int[0];
        /// <summary>
        /// Parallel to Cells; a node's index is its position in both arrays.
        /// </summary>
        internal byte[] Layers = new byte[0];
        // Edges within one layer, directed, grouped by From.
        internal int[] From = new int[0];
        internal int[] To = new int[0];
        internal float[] Shortest = new float[0];
        internal float[] Comfort = new float[0];
        // Crossings: node on a zone edge, the side it sits on, and seconds for the step
        // out of the zone and back in, per rule set.
        internal int[] CrossNode = new int[0];
        internal byte[] CrossSide = new byte[0];
        internal float[] CrossOut = new float[0];
        internal float[] CrossIn = new float[0];
        internal float[] CrossOutComfort = new float[0];
        internal float[] CrossInComfort = new float[0];
        // Shore links: a sea node in sailable water paired with a foot node on the
        // neighboring landing cell, spaced apart, at most ShoreLinks per zone.
        internal int[] ShoreFoot = new int[0];
        internal int[] ShoreSea = new int[0];
        // One bit per cell: swimming ashore is too far for a traveler.
        internal ulong[] NoSwim = new ulong[Size * Size / 64];
        /// <summary>
        /// Word local&gt;&gt;6, bit local&amp;63; for example, local 70 is bit 6 of word 1.
        /// </summary>
        internal bool Blocked(int local)
        {
            return (NoSwim[local >> 6] >> (local & 63) & 1UL) != 0;
        }

        // Same topology and signature with new edge costs.
        internal ZoneGraph Repriced(float[] shortest, float[] comfort)
        {
            // MemberwiseClone is shallow, so the copy shares Cells, crossings, shore links, NoSwim
            // and any index already built with the original; only the two cost arrays are
            // replaced.
            var copy = (ZoneGraph)MemberwiseClone();
            copy.Shortest = shortest;
            copy.Comfort = comfort;
            return copy;
        }

        // Node on a cell in a layer, or -1; the index is built on first use.
        internal int NodeAt(int local, int layer)
        {
            // The caller passes a layer that is either Foot or anything else, which is treated as
            // sea.
            if (_footAt == null) Index();
            var dict = layer == Navigation.Foot ? _footAt : _seaAt;
            return dict.TryGetValue(local, out var node) ? node : -1;
        }

        /// <summary>
        /// The index is built in one pass by Index and reused until the object is discarded.
        /// </summary>
        Dictionary<int, int> _footAt, _seaAt;
        // Lazy adjacency: outgoing edge indices (into From/To/Shortest/Comfort) and incident
        // crossing indices; ShoreOfFoot/ShoreOfSea per foot/sea node, -1 if none.
        List<int>[] _out, _cross;
        int[] _shoreOfFoot, _shoreOfSea;

        internal List<int> Out(int node) { if (_out == null) Index(); return _out[node]; }
        internal List<int> Crossings(int node) { if (_out == null) Index(); return _cross[node]; }
        internal int ShoreOfFoot(int node) { if (_out == null) Index(); return _shoreOfFoot[node]; }
        internal int ShoreOfSea(int node) { if (_out == null) Index(); return _shoreOfSea[node]; }

        /// <summary>
        /// Builds every lookup at once from the node, edge, crossing and shore arrays; these arrays
        /// must not change afterwards, or the index goes stale.
        /// </summary>
        void Index()
        {
            var footAt = new Dictionary<int, int>();
            var seaAt = new Dictionary<int, int>();
            var outs = new List<int>[Cells.Length];
            var crosses = new List<int>[Cells.Length];
            for (var n = 0; n < Cells.Length; n++)
            {
                var dict = Layers[n] == Navigation.Foot ? footAt : seaAt;
                // Build creates at most one node per cell and layer, so each key maps to a single
                // node.
                dict[Cells[n]] = n;
                outs[n] = new List<int>();
                crosses[n] = new List<int>();
            }
            for (var e = 0; e < From.Length; e++) outs[From[e]].Add(e);
            for (var c = 0; c < CrossNode.Length; c++) crosses[CrossNode[c]].Add(c);
            var shoreOfFoot = new int[Cells.Length];
            var shoreOfSea = new int[Cells.Length];
            // -1 marks nodes with no shore link; a node named in several links keeps the last link
            // index.
            for (var n = 0; n < Cells.Length; n++) shoreOfFoot[n] = shoreOfSea[n] = -1;
            for (var s = 0; s < ShoreFoot.Length; s++)
            {
                shoreOfFoot[ShoreFoot[s]] = s;
                shoreOfSea[ShoreSea[s]] = s;
            }
            // _footAt is assigned last, so NodeAt's null check finds every other index field
            // already set once it sees a value.
            _shoreOfFoot = shoreOfFoot;
            _shoreOfSea = shoreOfSea;
            _out = outs;
            _cross = crosses;
            _seaAt = seaAt;
            _footAt = footAt;
        }

        // Cell on the opposite edge of the neighboring zone reached over the given side.
        // Local indices run west to east (i) and south to north (j).
        internal static int Across(int local, int side)
        {
            // For example, local 37 (i=5, j=1) across East gives 32 (i=0, j=1), and across South
            // gives 31*32+5 = 997.
            var i = local % Size;
            var j = local / Size;
            switch (side)
            {
                case Navigation.East: return j * Size;
                case Navigation.North: return i;
                case Navigation.West: return j * Size + Size - 1;
                default: return (Size - 1) * Size + i;
            }
        }

        // Zone reached over a zone edge.
        internal static void Next(int zx, int zz, int side, out int nx, out int nz)
        {
            // Only one coordinate changes; East and West move zx, North and South move zz.
            nx = zx + (side == Navigation.West ? -1 : side == Navigation.East ? 1 : 0);
            nz = zz + (side == Navigation.South ? -1 : side == Navigation.North ? 1 : 0);
        }

        /// <summary>
        /// Sample x of zone cell 0; with Size 32 and Step 2 this is zx*64 - 32, so zone 0 spans x =
        /// -32 to 30 and its cells straddle the zone's center line.
        /// </summary>
        internal static int OriginX(int zx) { return zx * Meters - Step * (Size / 2); }
        internal static int OriginZ(int zz) { return zz * Meters - Step * (Size / 2); }

        /// <summary>
        /// Cost models for the two rule sets plus water limits. Water is the surface height that
        /// sample heights are measured against. Draft is the least depth a boat needs, Wade is the
        /// least depth counted as swimming, and MaxSwim is in meters.
        /// </summary>
        internal sealed class Rules
        {
            internal NavTerrain Shortest, Comfort;
            internal float Water = 30f, Draft = 1f;
            internal float MaxSwim = 35f, Wade = 2f;
        }

        /// <summary>
        /// Accumulated Stopwatch ticks per build phase (sampling, swim limits, edge seams, shore
        /// spacing, step tables, searches); Interlocked keeps concurrent builds from losing counts.
        /// </summary>
        internal static readonly long[] PhaseTicks = new long[6];
        internal static long NodesTimed, ZonesTimed;

        /// <summary>
        /// The first four offsets are the axis neighbors (east, west, north, south in i/j); the
        /// last four are the diagonals, so code using d &lt; 4 stays on axis steps.
        /// </summary>
        internal static readonly int[] Di = { 1, -1, 0, 0, 1, 1, -1, -1 };
        internal static readonly int[] Dj = { 0, 0, 1, -1, 1, -1, 1, -1 };
        /// <summary>
        /// At most one foot and one sea node per cell: 2 * 32 * 32.
        /// </summary>
        const int MaxNodes = 2048;

        internal static int Ring(Rules rules)
        {
            // With MaxSwim 35: ceil(35/2/2) + 1 = 10 cells, two more than the 8 cells
            // BlockLongSwims allows. Ground within swimming reach outside the zone is therefore
            // sampled. The minimum of 1 keeps the cell just outside each edge that crossings need.
            return Math.Max(1, (int)Math.Ceiling(rules.MaxSwim / Step / 2) + 1);
        }

        // Sample a zone (plus ring) and connect it into a zone-local graph.
        // sample(x, z) gives input for a point.
        internal static ZoneGraph Build(int zx, int zz, Func<int, int, NavPoint> sample, Rules rules)
        {
            var timed = RouteStore.Timing; var mark = timed ? Stopwatch.GetTimestamp() : 0L;
            var g = new ZoneGraph { Zx = zx, Zz = zz };
            var ring = Ring(rules);
            // With a ring of 10, the sampled grid is 52 x 52 points.
            var n = Size + 2 * ring;
            var originX = OriginX(zx) - ring * Step;
            var originZ = OriginZ(zz) - ring * Step;
            var points = new NavPoint[n * n];

            // Outer i walks rows (z) and inner j walks columns (x), so a sampled index k has x = k
            // % n and z = k / n.
            for (var i = 0; i < n; i++)
            {
                for (var j = 0; j < n; j++)
                {
                    var p = sample(originX + j * Step, originZ + i * Step);
                    // Coordinates are overwritten with the exact sample position, whatever sample
                    // returned.
                    p.X = originX + j * Step;
                    p.Z = originZ + i * Step;
                    points[i * n + j] = p;
                }
            }

            var stepTicks = timed ? Stopwatch.GetTimestamp() : 0L;
            if (timed) Interlocked.Add(ref PhaseTicks[0], stepTicks - mark);

            // Water too far from wadeable ground is closed to walkers.
            var noSwim = BlockLongSwims(points, n, rules);
            var noSwimTicks = timed ? Stopwatch.GetTimestamp() : 0L;
            if (timed) Interlocked.Add(ref PhaseTicks[1], noSwimTicks - stepTicks);

            // Sampled-grid index of zone cell (i, j); the ring lies outside 0..Size-1.
            int Grid(int i, int j) { return (j + ring) * n + i + ring; }
            // Sailable includes ash water; OpenWater excludes it. Both require depth Water -
            // Height of at least Draft.
            bool Sailable(int k) { return (points[k].Surface == NavSurface.Water || points[k].Surface == NavSurface.AshWater) && rules.Water - points[k].Height >= rules.Draft; }
            bool OpenWater(int k) { return points[k].Surface == NavSurface.Water && rules.Water - points[k].Height >= rules.Draft; }
            float StepCost(NavTerrain t, int a, int b)
            {
                // A step touching a blocked swim cell is impassable under both rule sets.
                if (noSwim[a] || noSwim[b]) return float.PositiveInfinity;
                int ax = a % n, az = a / n, bx = b % n, bz = b / n;
                // Distance between sampled points in meters: 2 for an axis step and 2*sqrt(2),
                // about 2.83, for a diagonal.
                var length = (float)Math.Sqrt((ax - bx) * (ax - bx) + (az - bz) * (az - bz)) * Step;
                return t.StepSeconds(points[a], points[b], length, 0, false);
            }

            // node lists (zone-local cells) and their layers
            var nodes = new List<int>();
            var layers = new List<byte>();
            var footAt = new Dictionary<int, int>();         // local cell → node
            var seaAt = new Dictionary<int, int>();
            // node, side, seconds from inside to outside, seconds back in, and the same pair under
            // the comfort rules.
            var cross = new List<(int node, byte side, float outward, float inward, float outwardComfort, float inwardComfort)>();
            var seaCross = new List<(int node, byte side, float outward, float inward, float outwardComfort, float inwardComfort)>();
            var seaCrossAt = new HashSet<int>();          // one sea crossing per cell and side
            int footNodes = 0, seaNodes = 0;

            // Returns the existing node for the cell or appends a new one, so repeated calls never
            // duplicate a node.
            int FootNode(int local) { int k; if (!footAt.TryGetValue(local, out k)) { k = nodes.Count; nodes.Add(local); layers.Add(Navigation.Foot); footAt[local] = k; } return k; }
            int SeaNode(int local) { int k; if (!seaAt.TryGetValue(local, out k)) { k = nodes.Count; nodes.Add(local); layers.Add(Navigation.Sea); seaAt[local] = k; } return k; }

            // Each run of passable boundary cells becomes a foot crossing at its middle
            // cell, or at both ends when the run is longer than six cells.
            void EmitCrossing(List<(int i, int j)> run, byte side)
            {
                if (run.Count <= 0) return;
                // For example, a run of 5 picks index 2 and a run of 4 picks index 2, while a run
                // of 9 picks indices 0 and 8. In run tuples, i is the sampled index inside the
                // zone and j is the one just outside.
                var picks = run.Count <= 6
                    ? (IList<(int i, int j)>)new[] { run[run.Count / 2] }
                    : new[] { run[0], run[run.Count - 1] };
                foreach (var b in picks)
                {
                    cross.Add((FootNode(Local(b.i, n, ring)), side,
                        StepCost(rules.Shortest, b.i, b.j), StepCost(rules.Shortest, b.j, b.i),
                        StepCost(rules.Comfort, b.i, b.j), StepCost(rules.Comfort, b.j, b.i)));
                }
                run.Clear();
            }
            // Runs of sailable boundary water become sea crossings at the middle cell,
            // or at both ends and the middle of a longer run.
            void EmitSea(List<(int i, int j)> run, byte side)
            {
                if (run.Count <= 0) return;
                // Seconds to sail one axis step of 2 meters.
                var sailStep = Step / rules.Shortest.Options.SailSpeed;
                foreach (var b in run.Count <= 6
                    ? (IList<(int i, int j)>)new[] { run[run.Count / 2] }
                    : new[] { run[0], run[run.Count / 2], run[run.Count - 1] })
                {
                    // Key side*1024 + local stops a cell from getting two sea crossings on one
                    // side when it ends both a sailable run and an open-water run.
                    if (!seaCrossAt.Add(side * Size * Size + Local(b.i, n, ring))) continue;
                    // Ash water is closed to the shortest rule set but sailable under comfort,
                    // which always uses sailStep.
                    var open = OpenWater(b.i) && OpenWater(b.j) ? sailStep : float.PositiveInfinity;
                    seaCross.Add((SeaNode(Local(b.i, n, ring)), side, open, open, sailStep, sailStep));
                }
                run.Clear();
            }
            // Walk each zone edge, pairing the cell inside with the one just outside.
            for (byte side = 0; side < 4; side++)
            {
                // Foot runs, runs of any sailable water, and runs of open water are tracked
                // separately; each ends where its own condition fails.
                var run = new List<(int, int)>();
                var sea = new List<(int, int)>();
                var seaRun = new List<(int, int)>();
                for (var k = 0; k < Size; k++)
                {
                    // i is the edge cell inside the zone and j its neighbor in the ring beyond
                    // that side.
                    int i, j;
                    switch (side)
                    {
                        case Navigation.East: i = Grid(31, k); j = Grid(Size, k); break;
                        case Navigation.West: i = Grid(0, k); j = Grid(-1, k); break;
                        case Navigation.North: i = Grid(k, 31); j = Grid(k, Size); break;
                        default: i = Grid(k, 0); j = Grid(k, -1); break;
                    }
                    // Foot passability is judged only by the shortest rules in both directions;
                    // comfort costs may still be infinite.
                    if (float.IsInfinity(StepCost(rules.Shortest, i, j)) || float.IsInfinity(StepCost(rules.Shortest, j, i))) EmitCrossing(run, side);
                    else run.Add((i, j));
                    if (Sailable(i) && Sailable(j)) sea.Add((i, j)); else EmitSea(sea, side);
                    if (OpenWater(i) && OpenWater(j)) seaRun.Add((i, j)); else EmitSea(seaRun, side);
                }
                // Flushes the runs still open at the end of the edge.
                EmitCrossing(run, side);
                EmitSea(sea, side);
                EmitSea(seaRun, side);
            }

            var seamTicks = timed ? Stopwatch.GetTimestamp() : 0L;
            if (timed) Interlocked.Add(ref PhaseTicks[2], seamTicks - noSwimTicks);

            // Sailable cells beside a landing cell (dry ground at or above the water line,
            // or water too shallow to sail that a walker may enter) are shore candidates.
            var shoreFoot = new List<int>();
            var shoreSea = new List<int>();
            {
                // Candidates are gathered south to north and west to east, so the first taken is
                // the lowest, then westernmost, sailable cell with a landing neighbor.
                var candidates = new List<(int sea, int land)>();
                for (var j = 0; j < Size; j++)
                for (var i = 0; i < Size; i++)
                {
                    var k = Grid(i, j);
                    if (!Sailable(k)) continue;
                    var other = -1;
                    // Only neighbors inside the zone count, tried in Di/Dj order; the first match
                    // becomes the landing cell.
                    for (var d = 0; d < 8; d++)
                    {
                        var a = i + Di[d];
                        var b = j + Dj[d];
                        if (a < 0 || b < 0 || a >= Size || b >= Size) continue;
                        var m = Grid(a, b);
                        var wet = points[m].Surface == NavSurface.Water || points[m].Surface == NavSurface.AshWater;
                        // A landing cell is dry ground at or above Water, or water too shallow to
                        // sail, and never a blocked swim cell.
                        if ((points[m].Surface == NavSurface.Land && points[m].Height >= rules.Water || wet && !Sailable(m)) && !noSwim[m]) { other = m; break; }
                    }
                    if (other < 0) continue;
                    candidates.Add((k, other));
                }
                // Take the first candidate, then each time the one farthest from all taken
                // ones, as long as it lies at least ShoreSpacing away.
                var spacing = new float[candidates.Count];
                for (var c = 0; c < spacing.Length; c++) spacing[c] = float.MaxValue;
                // No candidates means no shore links.
                var pick = candidates.Count > 0 ? 0 : -1;
                while (pick >= 0 && shoreFoot.Count < ShoreLinks)
                {
                    var taken = candidates[pick];
                    // Taking a link also creates its sea and foot nodes, so these nodes exist
                    // before nodeMark and the searches below.
                    shoreSea.Add(SeaNode(Local(taken.sea, n, ring)));
                    shoreFoot.Add(FootNode(Local(taken.land, n, ring)));
                    pick = -1;
                    // Only candidates at least 16 meters from every taken one qualify. With >=, a
                    // later candidate wins a tie. A taken candidate drops to 0 and is never picked
                    // again.
                    float best = ShoreSpacing;
                    for (var c = 0; c < candidates.Count; c++)
                    {
                        spacing[c] = Math.Min(spacing[c], Distance(candidates[c].sea, taken.sea, n));
                        if (spacing[c] >= best) { best = spacing[c]; pick = c; }
                    }
                }
            }

            var spaceTicks = timed ? Stopwatch.GetTimestamp() : 0L;
            if (timed) Interlocked.Add(ref PhaseTicks[3], spaceTicks - seamTicks);

            var from = new List<int>();
            var to = new List<int>();
            var shortest = new List<float>();
            var comfort = new List<float>();
            // Reused by every shortest-rule search; Solve resets it first.
            var horizon = new float[Size * Size];            // shortest seconds from the current node
            var heap = new MinHeap();
            // Per cell and direction, the seconds for one step under each rule set (32*32*8
            // entries). Steps that leave the zone are infinite, which keeps searches inside the
            // zone.
            var sl8 = new float[Size * Size * 8];
            var sc8 = new float[Size * Size * 8];
            for (var k = 0; k < Size * Size; k++)
            {
                for (var d = 0; d < 8; d++)
                {
                    var i = k % Size + Di[d];
                    var j = k / Size + Dj[d];
                    var inside = i >= 0 && j >= 0 && i < Size && j < Size;
                    sl8[k * 8 + d] = inside ? StepCost(rules.Shortest, Grid(k % Size, k / Size), Grid(i, j)) : float.PositiveInfinity;
                    sc8[k * 8 + d] = inside ? StepCost(rules.Comfort, Grid(k % Size, k / Size), Grid(i, j)) : float.PositiveInfinity;
                }
            }

            var zoneTicks = timed ? Stopwatch.GetTimestamp() : 0L;
            if (timed) Interlocked.Add(ref PhaseTicks[4], zoneTicks - spaceTicks);

            // One bit per layer for each cell holding a node of that layer, so a search can
            // stop once it has settled every node of its own layer.
            var nodeMark = new byte[Size * Size];
            // Counts each layer's nodes; Solve uses these totals to stop early.
            for (var x = 0; x < nodes.Count; x++)
            {
                nodeMark[nodes[x]] |= (byte)(1 << layers[x]);
                if (layers[x] == Navigation.Foot) footNodes++; else seaNodes++;
            }

            // Dijkstra over the zone's cells from start within one layer. Foot steps come from
            // the precomputed step costs; sea steps sail over open water, or over any sailable
            // water when hot.
            void Solve(int start, int layer, NavTerrain t, float[] steps, float[] result, bool hot = false)
            {
                // Nodes still to settle; only node cells are read back, so other cells may keep
                // tentative times when the search stops.
                var remaining = layer == Navigation.Foot ? footNodes : seaNodes;
                var bit = 1 << layer;
                for (var k = 0; k < result.Length; k++) result[k] = float.PositiveInfinity;
                // A non-hot sea search from a cell that is not open water leaves every time
                // infinite.
                if (layer == Navigation.Sea && !hot && !OpenWater(Grid(start % Size, start / Size))) return;
                result[start] = 0; heap.Clear(); heap.Push(0, start);
                while (heap.Count > 0)
                {
                    // Skips stale heap entries, so each cell is settled and counted at most once.
                    var item = heap.Pop(); var d = item.Item1; var v = item.Item2; if (d > result[v]) continue;
                    if ((nodeMark[v] & bit) != 0 && --remaining == 0) break;
                    var i = v % Size; var j = v / Size;
                    for (var k = 0; k < 8; k++)
                    {
                        var a = i + Di[k]; var b = j + Dj[k]; if (a < 0 || b < 0 || a >= Size || b >= Size) continue; var w = b * Size + a;
                        float s;
                        if (layer == Navigation.Sea)
                        {
                            if (!(hot ? Sailable(Grid(a, b)) : OpenWater(Grid(a, b)))) continue;
                            // Sailing cost ignores terrain: 2 meters per axis step and 2.828 per
                            // diagonal, divided by the shortest rules' sail speed, in both sea
                            // searches.
                            s = (k < 4 ? 2 : 2.828427f) / t.Options.SailSpeed;
                        }
                        else s = steps[v * 8 + k];
                        if (float.IsInfinity(s)) continue;
                        var e = d + s; if (e < result[w]) { result[w] = e; heap.Push(e, w); }
                    }
                }
            }

            // Foot edges carry shortest and comfort seconds; sea edges carry open-water seconds,
            // with sailing through any sailable water as the comfort time.
            var sl = new float[Size * Size];
            // Two searches per start node: foot nodes use the shortest and comfort step tables,
            // and sea nodes use open water and then any sailable water. Edges come out grouped by
            // From because st is the outer loop.
            for (var st = 0; st < nodes.Count; st++)
            {
                Solve(nodes[st], layers[st], rules.Shortest, sl8, horizon, false);
                if (layers[st] == Navigation.Foot) Solve(nodes[st], Navigation.Foot, rules.Comfort, sc8, sl, false);
                else Solve(nodes[st], Navigation.Sea, rules.Shortest, null, sl, true);
                for (var et = 0; et < nodes.Count; et++)
                {
                    // Edges only join distinct nodes of one layer.
                    if (et == st || layers[et] != layers[st]) continue;
                    // A foot edge needs a finite shortest time. A sea edge also counts when only
                    // the ash-water route reaches it, so its Shortest may be infinite.
                    if (!float.IsInfinity(horizon[nodes[et]]) || layers[st] != Navigation.Foot && !float.IsInfinity(sl[nodes[et]]))
                    {
                        from.Add(st);
                        to.Add(et);
                        shortest.Add(horizon[nodes[et]]);
                        comfort.Add(sl[nodes[et]]);
                    }
                }
            }

            var asTicks = timed ? Stopwatch.GetTimestamp() : 0L;
            if (timed) Interlocked.Add(ref PhaseTicks[5], asTicks - zoneTicks);
            if (timed)
            {
                Interlocked.Add(ref NodesTimed, nodes.Count);
                Interlocked.Increment(ref ZonesTimed);
            }

            g.Cells = nodes.ToArray(); g.Layers = layers.ToArray();
            g.From = from.ToArray(); g.To = to.ToArray();
            g.Shortest = shortest.ToArray(); g.Comfort = comfort.ToArray();
            // Foot crossings fill the first indices and sea crossings follow.
            var crossN = cross.Count + seaCross.Count;
            g.CrossNode = new int[crossN]; g.CrossSide = new byte[crossN];
            g.CrossOut = new float[crossN]; g.CrossIn = new float[crossN];
            g.CrossOutComfort = new float[crossN]; g.CrossInComfort = new float[crossN];
            for (var c = 0; c < cross.Count; c++)
            {
                var e = cross[c];
                g.CrossNode[c] = e.node; g.CrossSide[c] = e.side;
                g.CrossOut[c] = e.outward; g.CrossIn[c] = e.inward;
                g.CrossOutComfort[c] = e.outwardComfort; g.CrossInComfort[c] = e.inwardComfort;
            }
            for (var c = 0; c < seaCross.Count; c++)
            {
                var e = seaCross[c];
                var index = cross.Count + c;
                g.CrossNode[index] = e.node; g.CrossSide[index] = e.side;
                g.CrossOut[index] = e.outward; g.CrossIn[index] = e.inward;
                g.CrossOutComfort[index] = e.outwardComfort; g.CrossInComfort[index] = e.inwardComfort;
            }
            g.ShoreFoot = shoreFoot.ToArray(); g.ShoreSea = shoreSea.ToArray();
            // Rank is the most rugged sample inside the zone; the ring is ignored.
            for (var j = 0; j < Size; j++) for (var i = 0; i < Size; i++) g.Rank = Math.Max(g.Rank, points[Grid(i, j)].Rank);
            var counts = new int[RankCount];
            var total = 0;
            for (var j = 0; j < Size; j++) for (var i = 0; i < Size; i++)
            {
                var p = points[Grid(i, j)];
                if (p.Surface == NavSurface.Water || p.Surface == NavSurface.AshWater) continue;
                // Water samples are left out, so shares describe dry samples only.
                counts[Math.Min(RankCount - 1, (int)p.Rank)]++;
                total++;
            }
            g.RankShare = new byte[RankCount];
            for (var k = 0; k < RankCount; k++)
            {
                // For example, 64 of 256 dry samples gives round(64*255/256) = round(63.75) = 64.
                // An all-water zone gets all zeros.
                g.RankShare[k] = total == 0 ? (byte)0 : (byte)Math.Round(counts[k] * 255d / total);
            }
            // Copies the swim limits for zone cells into the bit set; the ring's values are
            // dropped.
            for (var j = 0; j < Size; j++) for (var i = 0; i < Size; i++)
            {
                var k = Grid(i, j);
                if (!noSwim[k]) continue;
                var local = j * Size + i;
                g.NoSwim[local >> 6] |= 1UL << (local & 63);
            }
            return g;
        }

        /// <summary>
        /// Sampled-grid index to zone-local cell; valid only for zone cells. With n 52 and ring 10,
        /// k = 587 is row 11, column 15, giving (11-10)*32 + 5 = 37.
        /// </summary>
        static int Local(int k, int n, int ring) { return (k / n - ring) * Size + k % n - ring; }
        // Meters between two sampled-grid indices.
        static float Distance(int a, int b, int n) { int x = a % n - b % n, z = a / n - b / n; return (float)Math.Sqrt(x * x + z * z) * Step; }

        // Marks water deeper than Wade whose four-neighbor step count to wadeable ground
        // exceeds half of MaxSwim in meters.
        static bool[] BlockLongSwims(NavPoint[] points, int n, Rules rules)
        {
            var near = new bool[points.Length];
            // A MaxSwim of zero or less blocks nothing.
            if (rules.MaxSwim <= 0) return near;
            var distance = new int[points.Length];
            var queue = new Queue<int>();
            // Every point that is not water at least Wade deep seeds the search at distance 0.
            for (var k = 0; k < points.Length; k++)
            {
                var wet = (points[k].Surface == NavSurface.Water || points[k].Surface == NavSurface.AshWater) && rules.Water - points[k].Height >= rules.Wade;
                distance[k] = wet ? int.MaxValue : 0;
                if (!wet) queue.Enqueue(k);
            }
            // Breadth-first search over axis steps across the whole sampled grid, ring included,
            // gives each wet point its step count to the nearest wadeable point.
            while (queue.Count > 0)
            {
                var k = queue.Dequeue();
                var i = k % n;
                var j = k / n;
                for (var d = 0; d < 4; d++)
                {
                    var a = i + Di[d];
                    var b = j + Dj[d];
                    if (a < 0 || b < 0 || a >= n || b >= n) continue;
                    var m = b * n + a;
                    // int.MaxValue means unvisited; wet points no search reaches keep it and end
                    // up blocked.
                    if (distance[m] != int.MaxValue) continue;
                    distance[m] = distance[k] + 1;
                    queue.Enqueue(m);
                }
            }
            // Allowed steps: floor(35/2/2) = 8 cells, or 16 meters, for the default MaxSwim of 35.
            var allowed = (int)Math.Floor(rules.MaxSwim / Step / 2);
            // True means blocked: wet points more than the allowed steps from wadeable ground.
            for (var k = 0; k < points.Length; k++) near[k] = distance[k] > allowed;
            return near;
        }

        // ---- disk cache ----

        internal void Write(BinaryWriter w)
        {
            // Always writes the current version layout, so a graph loaded from a version 5 cache
            // is saved as version 6.
            w.Write(Version); w.Write(Zx); w.Write(Zz); w.Write(Signature); w.Write(Rank);
            w.Write(RankShare ?? new byte[RankCount]);
            w.Write(Cells.Length);
            // Cells (below 1024) and node indices (below 2048) fit in a short.
            for (var n = 0; n < Cells.Length; n++) { w.Write((short)Cells[n]); w.Write(Layers[n]); }
            w.Write(From.Length);
            for (var e = 0; e < From.Length; e++)
            {
                w.Write((short)From[e]); w.Write((short)To[e]); w.Write(Shortest[e]); w.Write(Comfort[e]);
            }
            w.Write(CrossNode.Length);
            for (var c = 0; c < CrossNode.Length; c++)
            {
                w.Write((short)CrossNode[c]); w.Write(CrossSide[c]);
                w.Write(CrossOut[c]); w.Write(CrossIn[c]); w.Write(CrossOutComfort[c]); w.Write(CrossInComfort[c]);
            }
            w.Write(ShoreFoot.Length);
            for (var s = 0; s < ShoreFoot.Length; s++) { w.Write((short)ShoreFoot[s]); w.Write((short)ShoreSea[s]); }
            // Always exactly 16 words, with no count before them.
            foreach (var bit in NoSwim) w.Write(bit);
        }

        /// <summary>
        /// Reads one zone in Write's field order and rejects a wrong version, out-of-range counts,
        /// cells, layers, sides or node indices with InvalidDataException; the lookup index is
        /// built later, on first use.
        /// </summary>
        internal static ZoneGraph Read(BinaryReader r)
        {
            var version = r.ReadInt32();
            if (version != Version && version != 5) throw new InvalidDataException("route zone version");
            var g = new ZoneGraph { Zx = r.ReadInt32(), Zz = r.ReadInt32(), Signature = r.ReadUInt64(), Rank = r.ReadByte() };
            // Version 5 records carry no shares, so RankShare stays null.
            if (version >= 6) g.RankShare = r.ReadBytes(RankCount);
            // Each count is checked before any array is allocated from it.
            var nodes = Count(r, MaxNodes);
            g.Cells = new int[nodes]; g.Layers = new byte[nodes];
            for (var n = 0; n < nodes; n++)
            {
                g.Cells[n] = r.ReadInt16(); g.Layers[n] = r.ReadByte();
                // Layers above Sea and cells outside 0..1023 are rejected.
                if (g.Cells[n] < 0 || g.Cells[n] >= Size * Size || g.Layers[n] > Navigation.Sea) throw new InvalidDataException("route zone node");
            }
            // Build emits at most nodes*(nodes-1) edges, so nodes squared is a safe bound.
            var edges = Count(r, nodes * nodes);
            g.From = new int[edges]; g.To = new int[edges]; g.Shortest = new float[edges]; g.Comfort = new float[edges];
            for (var e = 0; e < edges; e++)
            {
                g.From[e] = Node(r, nodes); g.To[e] = Node(r, nodes);
                g.Shortest[e] = r.ReadSingle(); g.Comfort[e] = r.ReadSingle();
            }
            var crossings = Count(r, MaxNodes);
            g.CrossNode = new int[crossings]; g.CrossSide = new byte[crossings];
            g.CrossOut = new float[crossings]; g.CrossIn = new float[crossings];
            g.CrossOutComfort = new float[crossings]; g.CrossInComfort = new float[crossings];
            for (var c = 0; c < crossings; c++)
            {
                g.CrossNode[c] = Node(r, nodes); g.CrossSide[c] = r.ReadByte();
                g.CrossOut[c] = r.ReadSingle(); g.CrossIn[c] = r.ReadSingle();
                g.CrossOutComfort[c] = r.ReadSingle(); g.CrossInComfort[c] = r.ReadSingle();
                if (g.CrossSide[c] > Navigation.South) throw new InvalidDataException("route zone side");
            }
            var shores = Count(r, ShoreLinks);
            g.ShoreFoot = new int[shores]; g.ShoreSea = new int[shores];
            for (var s = 0; s < shores; s++) { g.ShoreFoot[s] = Node(r, nodes); g.ShoreSea[s] = Node(r, nodes); }
            // The final 16 words of swim limits fill the preallocated NoSwim array.
            for (var n = 0; n < g.NoSwim.Length; n++) g.NoSwim[n] = r.ReadUInt64();
            return g;
        }

        /// <summary>
        /// Reads an int count and rejects negatives or values above limit.
        /// </summary>
        static int Count(BinaryReader r, int limit)
        {
            var n = r.ReadInt32();
            if (n < 0 || n > limit) throw new InvalidDataException("route zone count " + n);
            return n;
        }

        /// <summary>
        /// Reads a short node index and requires 0 &lt;= index &lt; nodes.
        /// </summary>
        static int Node(BinaryReader r, int nodes)
        {
            var n = r.ReadInt16();
            if (n < 0 || n >= nodes) throw new InvalidDataException("route zone node index");
            return n;
        }
    }
}
