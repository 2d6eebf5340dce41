/*
 * Finds a walking, swimming and sailing route in time-limited slices and turns it into the drawn
 * point list and its totals. NavSearch first grows a shared NavTree from the goal toward the
 * start. If the tree runs out without reaching the start, it falls back to a forward A* search on
 * a grid centred on the start. Either way the raw route goes through BeginPath and is then handed
 * out one smoothed stretch per FinishStep call until Summarize fills the totals. The remaining
 * types pick the nearest unfinished entry, filter kinds by a typed query, and forward overlay
 * clicks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimNavigator;

internal sealed class NavSearch
{
    /// <summary>
    /// Grid cells hold integer offsets from the start, in units of Cell, keyed by NavTerrain.Key.
    /// </summary>
    private readonly Dictionary<long, Node> _nodes = [];
    /// <summary>
    /// Binary min-heap ordered by F. Entries are never updated in place, so a node can sit in it
    /// several times, and Pop drops the stale copies.
    /// </summary>
    private readonly List<QueueItem> _heap = [];
    private readonly NavOptions _options;
    private readonly NavTerrain _terrain;
    private readonly NavTree _tree;
    private NavTree.Node? _treeTarget;
    private readonly byte _startMode;
    private bool _forward;
    /// <summary>
    /// Eight neighbour offsets, the four axis steps first and then the diagonals, walked in this
    /// order by the _neighbor cursor.
    /// </summary>
    private static readonly int[] Dx = [1, 0, -1, 0, 1, -1, -1, 1];
    private static readonly int[] Dz = [0, 1, 0, -1, 1, 1, -1, -1];
    /// <summary>
    /// The min/max fields bound a box around start and goal that forward expansion may not leave.
    /// </summary>
    private readonly float _startX, _startZ, _goalX, _goalZ, _minX, _maxX, _minZ, _maxZ;
    private Node? _current, _closest, _goal;
    private int _neighbor;
    private float _goalScore = float.MaxValue, _closestDistance = float.MaxValue;
    private List<NavPoint>? _path;
    private int _pathIndex;
    private bool _reached;
    private float[]? _prefix;
    internal readonly List<NavPoint> Points = [];
    internal bool CorridorFailed, Finished, Reached, Cancelled, Limited;
    internal float Length, Climb, WaterLength, AshWaterLength, Seconds, SailLength, SwimLength, DangerLength, LongestSwim;
    internal int DangerTop;
    internal bool Boards, FirstBuilt;
    internal float BoardX, BoardZ;
    internal int BoatCount, Expanded, Version;
    internal float WorstSlice;
    internal int PortalJumps;
    internal int SampleCount => _terrain.SampleCount;
    internal NavTree Tree => _tree;
    internal bool UsedTree => !_forward;
    internal NavOptions Options => _options;
    /// <summary>
    /// Builds a fresh tree rooted at the goal over newly validated options, so a bad option throws
    /// before any search state exists.
    /// </summary>
    internal NavSearch(float startX, float startZ, float goalX, float goalZ,
        Func<float, float, NavPoint> sample, NavOptions options, byte startMode = 0)
        : this(startX, startZ, new NavTree(goalX, goalZ, new NavTerrain(sample, Validate(options))), startMode) { }
    /// <summary>
    /// Shortcut windows tried are 48, 24, 12, 6 and 3 points. Halving 3 gives 1, which ends the
    /// loop.
    /// </summary>
    private const int SmoothWindow = 48;
    /// <summary>
    /// A shortcut may cost at most 3% more seconds than the route points it skips.
    /// </summary>
    private const float SmoothTolerance = 1.03f;
    internal NavSearch(float startX, float startZ, NavTree tree, byte startMode = 0)
    {
        _tree = tree;
        _terrain = tree.Terrain;
        _options = _terrain.Options;
        _startX = startX;
        _startZ = startZ;
        _goalX = tree.GoalX;
        _goalZ = tree.GoalZ;
        // Without boats the start mode is forced to 0, so a boat start is ignored.
        _startMode = _options.Boats ? startMode : (byte)0;
        var distance = Distance(startX, startZ, _goalX, _goalZ);
        // The margin is half the straight distance but never below 768: at 1000 apart it stays
        // 768, at 3000 apart it is 1500.
        var marginValue = Math.Max(768f, distance * 0.5f);
        _minX = Math.Min(startX, _goalX) - marginValue;
        _maxX = Math.Max(startX, _goalX) + marginValue;
        _minZ = Math.Min(startZ, _goalZ) - marginValue;
        _maxZ = Math.Max(startZ, _goalZ) + marginValue;
        // An exhausted tree, or one with no node at the start, means forward search runs instead
        // of tree growth.
        _treeTarget = tree.Exhausted ? null : tree.NodeAt(startX, startZ, _startMode);
        if (_treeTarget is not null) tree.Aim(tree.X(_treeTarget), tree.Z(_treeTarget), _startMode);
        else StartForward();
    }

    private static NavOptions Validate(NavOptions options)
    {
        // Any cell under 1, sample under 0.5, zero node cap, non-positive speed or bias, or weight
        // under 1 throws ArgumentOutOfRangeException.
        if (options.Cell < 1f || options.Sample < 0.5f || options.MaxNodes < 1 ||
            options.WalkSpeed <= 0f || options.SwimSpeed <= 0f || options.SailSpeed <= 0f ||
            options.SailBias <= 0f || options.Weight < 1f)
            throw new ArgumentOutOfRangeException(nameof(options));
        return options;
    }

    private void StartForward()
    {
        _forward = true;
        // Grid cell (0,0) maps through X and Z back to the exact start point.
        Node start = new() { X = 0, Z = 0, G = 0f };
        _nodes.Add(NavTerrain.Key(0, 0), start);
        _closest = start;
        // Priority is travel time, so the heuristic is straight-line distance divided by walk
        // speed, matching the per-neighbour push.
        Push(start, Distance(_startX, _startZ, _goalX, _goalZ) / _options.WalkSpeed);
    }

    internal static float Distance(float x, float z, float xx, float zz)
    {
        var difference = xx - x;
        var northSouth = zz - z;
        return (float)Math.Sqrt(difference * difference + northSouth * northSouth);
    }
    internal static NavSurface Classify(float height, float water, bool ashlands, float lava, float oceanHeat)
    {
        if (height < water)
            return oceanHeat >= 0f ? NavSurface.AshWater : NavSurface.Water;
        return ashlands && lava > 0.1f ? NavSurface.Lava : NavSurface.Land;
    }
    private float X(Node node) => _startX + node.X * _options.Cell;
    private float Z(Node node) => _startZ + node.Z * _options.Cell;
    /// <summary>
    /// Sift-up: parents with a larger F move down until the new item's slot is found. Equal F stops
    /// early, so ties keep insertion order toward the root.
    /// </summary>
    private void Push(Node node, float f)
    {
        QueueItem item = new() { Node = node, G = node.G, F = f };
        var i = _heap.Count;
        _heap.Add(item);
        while (i > 0)
        {
            var parent = (i - 1) / 2;
            if (_heap[parent].F <= f) break;
            _heap[i] = _heap[parent];
            i = parent;
        }
        _heap[i] = item;
    }
    /// <summary>
    /// Removes the root and sifts the former last item down. The loop repeats while the popped
    /// entry is closed or carries an outdated G, and null means the heap is empty.
    /// </summary>
    private Node? Pop()
    {
        while (_heap.Count > 0)
        {
            var item = _heap[0];
            var last = _heap[_heap.Count - 1];
            _heap.RemoveAt(_heap.Count - 1);
            if (_heap.Count > 0)
            {
                var i = 0;
                for (; 2 * i + 1 < _heap.Count; )
                {
                    var child = 2 * i + 1;
                    if (child + 1 < _heap.Count && _heap[child + 1].F < _heap[child].F) child++;
                    if (last.F <= _heap[child].F) break;
                    _heap[i] = _heap[child];
                    i = child;
                }
                _heap[i] = last;
            }
            // A G mismatch means the node was reached more cheaply after this entry was pushed, so
            // this copy is stale.
            if (!item.Node.Closed && item.G == item.Node.G) return item.Node;
        }
        return null;
    }
    /// <summary>
    /// Clears results and search state and bumps Version so anything watching Points redraws. The
    /// search cannot resume afterwards.
    /// </summary>
    internal void Cancel()
    {
        Cancelled = Finished = true;
        Points.Clear();
        Version++;
        _heap.Clear();
        _nodes.Clear();
    }
    /// <summary>
    /// Does one time-limited slice of work. The tree phase runs first; afterwards each loop pass
    /// expands one neighbour or emits one path stretch. The clock is checked only after a pass, so
    /// at least one pass runs even with a zero budget.
    /// </summary>
    internal void Step(float milliseconds)
    {
        if (Finished) return;
        var timer = Stopwatch.StartNew();
        if (!_forward && _path is null)
        {
            // Grow returning true means the tree reached the start node. A corridor-limited tree
            // that runs out is reported as a failure rather than retried forward.
            if (_tree.Grow(_treeTarget!, timer, milliseconds)) PrepareFromTree();
            else if (_tree.Exhausted && _tree.Corridor is not null)
            {
                CorridorFailed = Finished = true;
                return;
            }
            else if (_tree.Exhausted) StartForward();
            if (_path is null && !_forward)
            {
                WorstSlice = Math.Max(WorstSlice, (float)timer.Elapsed.TotalMilliseconds);
                return;
            }
        }
        do
        {
            if (_path is not null)
            {
                FinishStep();
                goto check;
            }
            if (_current is null)
            {
                _current = Pop();
                if (_current is null)
                {
                    // An empty heap ends the search with the best goal candidate, or else the node
                    // that got closest, marked as not reached.
                    Prepare(_goal ?? _closest!, _goal is not null);
                    goto check;
                }
                _current.Closed = true;
                Expanded++;
                var toGoal = Distance(X(_current), Z(_current), _goalX, _goalZ);
                // Once a goal candidate exists, the search stops when the current node's estimated
                // total can no longer beat that candidate's score.
                if (_goal is not null && _current.G + toGoal / _options.WalkSpeed >= _goalScore)
                {
                    Prepare(_goal, true);
                    goto check;
                }
                if (toGoal < _closestDistance)
                {
                    _closest = _current;
                    _closestDistance = toGoal;
                }
                // Within 1.5 cells of the goal, a direct edge to the exact goal point is tried,
                // and its seconds complete the candidate score.
                if (toGoal <= _options.Cell * 1.5f && _terrain.Edge(X(_current), Z(_current), _goalX, _goalZ, 0, out var final))
                {
                    var candidate = _current.G + final;
                    if (candidate < _goalScore)
                    {
                        _goal = _current;
                        _goalScore = candidate;
                    }
                }
                // Hitting the node cap sets Limited and ends with the best candidate or the
                // closest node.
                if (_nodes.Count >= _options.MaxNodes)
                {
                    Limited = true;
                    Prepare(_goal ?? _closest!, _goal is not null);
                    goto check;
                }
                // A node's neighbours are spread over several passes and may span slices; _current
                // stays set until all eight are done.
                _neighbor = 0;
            }
            var xx = _current.X + Dx[_neighbor];
            var zz = _current.Z + Dz[_neighbor];
            ++_neighbor;
            var px = _startX + xx * _options.Cell;
            var pz = _startZ + zz * _options.Cell;
            // Besides the box, cells must lie inside a circle of Radius around the world origin
            // (0,0), not around the start.
            if (px >= _minX && px <= _maxX && pz >= _minZ && pz <= _maxZ &&
                px * px + pz * pz <= _options.Radius * _options.Radius)
            {
            var key = NavTerrain.Key(xx, zz);
            _nodes.TryGetValue(key, out var next);
            if (next is null || !next.Closed)
            {
                // Swim spots and cells whose edge from the current node fails are skipped without
                // creating a node.
                if (!_terrain.SwimSpot(px, pz) &&
                    _terrain.Edge(X(_current), Z(_current), px, pz, 0, out var stepSeconds))
                {
                    if (next is null)
                    {
                        next = new Node { X = xx, Z = zz };
                        _nodes.Add(key, next);
                    }
                    var next2 = _current.G + stepSeconds;
                    // Relaxation keeps only cheaper arrivals. The new heap entry makes any earlier
                    // entry for this node stale.
                    if (next2 < next.G)
                    {
                        next.G = next2;
                        next.Parent = _current;
                        Push(next, next2 + Distance(px, pz, _goalX, _goalZ) / _options.WalkSpeed);
                    }
                }
            }
            }
            if (_neighbor == Dx.Length) _current = null;
        check:
            if (Finished) break;
        } while (timer.Elapsed.TotalMilliseconds < milliseconds);
        WorstSlice = Math.Max(WorstSlice, (float)timer.Elapsed.TotalMilliseconds);
    }
    /// <summary>
    /// Uses the tree's route, which starts at the tree node found for the start. If that node is
    /// more than 0.01 away from the true start and the edge in its mode passes, the true start is
    /// prepended. The result always counts as reached.
    /// </summary>
    private void PrepareFromTree()
    {
        Expanded = _tree.Expanded;
        var route = _tree.Path(_treeTarget!);
        var first = route[0];
        if (Math.Abs(first.X - _startX) > 0.01f || Math.Abs(first.Z - _startZ) > 0.01f)
        {
            if (_terrain.Edge(_startX, _startZ, first.X, first.Z, first.Mode, out _))
            {
                var start = _terrain.Read(_startX, _startZ);
                start.Mode = first.Mode;
                route.Insert(0, start);
            }
        }
        BeginPath(route, true);
    }
    /// <summary>
    /// Walks parent links back from the end node, then reverses the list. On a reached route the
    /// exact goal point is appended unless the end cell already lies within 0.01 of it.
    /// </summary>
    private void Prepare(Node end, bool reached)
    {
        List<NavPoint> result = [];
        for (Node? node = end; node is not null; node = node.Parent) result.Add(_terrain.Read(X(node), Z(node)));
        result.Reverse();
        if (reached && Distance(X(end), Z(end), _goalX, _goalZ) > 0.01f)
            result.Add(_terrain.Read(_goalX, _goalZ));
        BeginPath(result, reached);
    }
    /// <summary>
    /// Movement is by boat only when both ends are in mode 1; any other pair is treated as on foot.
    /// </summary>
    private static byte MoveMode(NavPoint a, NavPoint b) =>
        a.Mode == 1 && b.Mode == 1 ? (byte)1 : (byte)0;
    private static bool Switch(NavPoint a, NavPoint b) => a.Mode != b.Mode && Distance(a.X, a.Z, b.X, b.Z) < 0.01f;
    /// <summary>
    /// Two non-boat points more than 1.5 cells apart cannot be one terrain edge and are treated as
    /// a portal jump.
    /// </summary>
    private bool Jump(NavPoint a, NavPoint b) =>
        a.Mode != 1 && b.Mode != 1 && Distance(a.X, a.Z, b.X, b.Z) > _options.Cell * 1.5f;
    /// <summary>
    /// Stores the route and puts only its first point into Points; FinishStep adds the rest later.
    /// _prefix[i] holds the cumulative seconds to point i, so edges costing 2 and 3 give [0, 2, 5].
    /// </summary>
    private void BeginPath(List<NavPoint> nodes, bool reached)
    {
        _reached = reached;
        _path = nodes;
        Points.Add(_path[0]);
        _pathIndex = 0;
        _prefix = new float[_path.Count];
        for (var i = 1; i < _path.Count; i++)
        {
            var seconds = Jump(_path[i - 1], _path[i]) ? _options.PortalSeconds : _options.SwitchSeconds;
            if (!Switch(_path[i - 1], _path[i]) && !Jump(_path[i - 1], _path[i]))
                _terrain.Edge(_path[i - 1].X, _path[i - 1].Z, _path[i].X, _path[i].Z,
                    MoveMode(_path[i - 1], _path[i]), out seconds);
            _prefix[i] = _prefix[i - 1] + seconds;
        }
    }
    /// <summary>
    /// Each call advances the route by one mode switch, one portal jump or one smoothed stretch.
    /// The last call finalises the flags, runs Summarize and releases the search structures.
    /// </summary>
    private void FinishStep()
    {
        if (_pathIndex >= _path!.Count - 1)
        {
            Reached = _reached;
            Finished = true;
            Summarize();
            Version++;
            _heap.Clear();
            _nodes.Clear();
            return;
        }
        var last = Math.Min(_pathIndex + 1, _path.Count - 1);
        var source = _path[_pathIndex];
        if (Switch(source, _path[last]))
        {
            Points.Add(_path[last]);
            _pathIndex = last;
            return;
        }
        if (Jump(source, _path[last]))
        {
            NavPoint jump = _path[last];
            // Mode 2 marks the arrival of a jump, which Summarize counts as a portal and Trim
            // skips as a segment.
            jump.Mode = 2;
            Points.Add(jump);
            _pathIndex = last;
            return;
        }
        // Between mode changes, jump as far as the terrain probe proves straight in one level.
        for (var window = SmoothWindow; window >= 2; window /= 2)
        {
            var candidate = Math.Min(_path.Count - 1, _pathIndex + window);
            if (candidate <= _pathIndex + 1) continue;
            var compatible = true;
            for (var i = _pathIndex + 1; i <= candidate && compatible; ++i)
                compatible = _path[i].Mode == source.Mode && !Jump(_path[i - 1], _path[i]);
            if (!compatible) continue;
            var far = _path[candidate];
            // The shortcut is accepted when the direct edge passes and is nearly as fast: if the
            // skipped points sum to 100 s, up to 103 s is allowed.
            if (_terrain.Edge(source.X, source.Z, far.X, far.Z, source.Mode, out var cost) &&
                cost <= (_prefix![candidate] - _prefix[_pathIndex]) * SmoothTolerance)
            {
                last = candidate;
                break;
            }
        }
        var next = _path[last];
        var mode = MoveMode(source, next);
        // Passing Points makes Edge append the sampled points along the edge. The final appended
        // point then takes the destination's mode.
        if (!_terrain.Edge(source.X, source.Z, next.X, next.Z, mode, out _, Points))
            throw new InvalidOperationException("a verified route edge became blocked");
        var added = Points[Points.Count - 1];
        added.Mode = next.Mode;
        Points[Points.Count - 1] = added;
        _pathIndex = last;
    }
    /// <summary>
    /// Swaps the inclusive range first..last of a finished route for finer points, then recomputes
    /// totals. Bad ranges, an empty list or an unfinished or cancelled search are ignored.
    /// </summary>
    internal void Replace(int first, int last, List<NavPoint> finer)
    {
        if (!Finished || Cancelled || first < 0 || last >= Points.Count || first > last || finer.Count == 0) return;
        Points.RemoveRange(first, last - first + 1);
        Points.InsertRange(first, finer);
        Summarize();
        Version++;
    }
    /// <summary>
    /// Projects the position onto each segment and finds the nearest, clamping the fraction to
    /// 0..1. Points before that segment are dropped and an interpolated point starts the route. It
    /// returns the distance to the route, or float.MaxValue when there is nothing to trim.
    /// </summary>
    internal float Trim(float x, float z)
    {
        if (!Finished || Cancelled || Points.Count < 2) return float.MaxValue;
        var nearest = 0;
        var nearestDistance = float.MaxValue;
        var frac = 0f;
        for (var i = 1; i < Points.Count; i++)
        {
            var a = Points[i - 1];
            var b = Points[i];
            if (b.Mode == 2) continue;
            float dx = b.X - a.X, dz = b.Z - a.Z, len2 = dx * dx + dz * dz;
            var fr = len2 < 0.0001f ? 0f : Math.Max(0f, Math.Min(1f, ((x - a.X) * dx + (z - a.Z) * dz) / len2));
            var d = Distance(x, z, a.X + dx * fr, a.Z + dz * fr);
            if (d < nearestDistance) { nearestDistance = d; nearest = i; frac = fr; }
        }
        // A position within the first 5% of the first segment leaves the route alone. For example,
        // nearest segment 3 at fraction 0.3 removes points 0 to 2 and inserts a point 30% of the
        // way from the old point 2 to point 3.
        if (nearest > 1 || frac > 0.05f)
        {
            NavPoint left = Points[nearest - 1], right = Points[nearest];
            NavPoint here = new()
            {
                X = left.X + (right.X - left.X) * frac, Z = left.Z + (right.Z - left.Z) * frac,
                Height = left.Height + (right.Height - left.Height) * frac,
                Surface = frac < 0.5f ? left.Surface : right.Surface, Rank = right.Rank, Mode = left.Mode
            };
            Points.RemoveRange(0, nearest);
            Points.Insert(0, here);
            Summarize();
            Version++;
        }
        return nearestDistance;
    }
    /// <summary>
    /// Recomputes every total from Points alone, so it stays correct after Replace and Trim.
    /// </summary>
    private void Summarize()
    {
        Length = Climb = WaterLength = AshWaterLength = Seconds = SailLength = SwimLength = DangerLength = LongestSwim = 0f;
        Boards = FirstBuilt = false;
        DangerTop = 0;
        PortalJumps = 0;
        BoatCount = 0;
        var run = 0f;
        for (var i = 1; i < Points.Count; i++)
        {
            var a = Points[i - 1];
            var b = Points[i];
            if (b.Mode == 2)
            {
                Seconds += _options.PortalSeconds;
                ++PortalJumps;
                continue;
            }
            // A switch onto a boat counts as boarding without a build, but it still raises
            // BoatCount and so counts toward the extra-boat threshold.
            if (Switch(a, b))
            {
                Seconds += _options.SwitchSeconds;
                if (b.Mode == 1)
                {
                    ++BoatCount;
                    if (!Boards) { Boards = true; BoardX = b.X; BoardZ = b.Z; }
                }
                continue;
            }
            if (a.Mode == 0 && b.Mode == 1)
            {
                ++BoatCount;
                // Walking into boat movement builds a boat. The extra cost applies from the third
                // boat on, so the first two cost only BuildSeconds.
                Seconds += _options.BuildSeconds + (BoatCount > 2 ? _options.ExtraBoatSeconds : 0f);
                if (!Boards) { Boards = true; FirstBuilt = true; BoardX = b.X; BoardZ = b.Z; }
            }
            var mode = MoveMode(a, b);
            var distance = Distance(a.X, a.Z, b.X, b.Z);
            var dz = _terrain.SurfaceHeight(b) - _terrain.SurfaceHeight(a);
            var dry = !NavTerrain.Water(a) && !NavTerrain.Water(b);
            // Dry segments count slope length from the height change; a segment touching water
            // counts flat distance only.
            var add = dry ? (float)Math.Sqrt(distance * distance + dz * dz) : distance;
            Length += add;
            if (dry) Climb += Math.Max(0f, dz);
            if (NavTerrain.Water(a) || NavTerrain.Water(b)) WaterLength += add;
            if (a.Surface == NavSurface.AshWater || b.Surface == NavSurface.AshWater) AshWaterLength += add;
            // Swimming means on foot with both ends in water deep enough to reach WadeDepth.
            // LongestSwim tracks the longest unbroken run of such segments.
            var wet = mode == 0 && NavTerrain.Water(a) && NavTerrain.Water(b) &&
                Math.Max(_terrain.Depth(a), _terrain.Depth(b)) >= _options.WadeDepth;
            if (mode == 1) SailLength += add;
            if (wet)
            {
                SwimLength += add;
                run += add;
                LongestSwim = Math.Max(LongestSwim, run);
            }
            else run = 0f;
            if (mode == 0 && dry && b.Rank > _options.DangerRank)
            {
                DangerLength += add;
                DangerTop = Math.Max(DangerTop, (int)b.Rank);
            }
            var timed = _terrain.StepSeconds(a, b, distance, mode, mode == 1);
            // When the terrain rates a step as infinitely slow, the distance at walking speed is
            // counted instead.
            Seconds += float.IsInfinity(timed) ? add / _options.WalkSpeed : timed;
        }
    }
    /// <summary>
    /// G starts at float.MaxValue, so the first finite arrival always relaxes a new node.
    /// </summary>
    private sealed class Node
    {
        internal int X, Z;
        internal float G = float.MaxValue;
        internal Node? Parent;
        internal bool Closed;
    }
    /// <summary>
    /// G is a snapshot taken at push time and lets Pop detect entries outdated by a later
    /// relaxation.
    /// </summary>
    private struct QueueItem { internal Node Node; internal float F, G; }
}

/// <summary>
/// Result of Nearest.Find. Left counts entries that were neither done nor excluded, and Done counts
/// finished entries.
/// </summary>
internal sealed class Found
{
    internal Entry? Entry;
    internal float Distance;
    internal string? Direction;
    internal int Left;
    internal int Done;
}

internal static class Nearest
{
    private static readonly string[] Winds = ["N", "NE", "E", "SE", "S", "SW", "W", "NW"];
    /// <summary>
    /// Atan2(dx, dz) gives a bearing clockwise from +Z toward +X, rounded to the nearest 45°. For
    /// example, (1,1) is 45° and gives NE, and (-1,0) is 270° and gives W. Exact midpoints round to
    /// the even index, so 22.5° gives N.
    /// </summary>
    internal static string Direction(float dx, float dz)
    {
        var bearing = Math.Atan2(dx, dz) * 180 / Math.PI;
        if (bearing < 0) bearing += 360;
        return Winds[(int)Math.Round(bearing / 45) % Winds.Length];
    }
    internal static float Distance(float dx, float dz) => (float)Math.Sqrt(dx * dx + dz * dz);
    /// <summary>
    /// Compares squared distances and takes a square root only for the winner. On ties the earlier
    /// entry wins, and the result is null when every entry is done or excluded.
    /// </summary>
    internal static Found? Find(IList<Entry> items, float x, float z, Func<Entry, bool>? excluded)
    {
        Entry? best = null;
        var score = float.MaxValue;
        var left = 0;
        var done = 0;
        for (var i = 0; i < items.Count; ++i)
        {
            var entry = items[i];
            // Done entries are counted before the exclusion check, so excluded entries can still
            // add to Done.
            if (entry.Done)
            {
                ++done;
                continue;
            }
            if (excluded is not null && excluded(entry)) continue;
            ++left;
            var dx = entry.X - x;
            var dz = entry.Z - z;
            var candidate = dx * dx + dz * dz;
            if (candidate >= score) continue;
            best = entry;
            score = candidate;
        }
        return best is null ? null : new Found
        {
            Entry = best, Distance = (float)Math.Sqrt(score), Direction = Direction(best.X - x, best.Z - z),
            Left = left, Done = done
        };
    }
}

internal static class Search
{
    /// <summary>
    /// Every space-separated, lower-cased query word must appear in a kind's Words, so an empty or
    /// null query matches every kind. Results are ordered by position in Categories.Order; a
    /// category missing there gets index -1 and sorts first. Ties are ordered by kind name.
    /// </summary>
    internal static List<KindData> Match(IEnumerable<KindData> kinds, string? query)
    {
        var words = (query ?? "").ToLowerInvariant().Split([' '], StringSplitOptions.RemoveEmptyEntries);
        var matches = kinds.Where(k => words.All(w => k.Words.Contains(w))).ToList();
        // A single match whose kind or prefab equals the query exactly is kept on its own.
        var text = (query ?? "").Trim();
        if (words.Length > 0)
        {
            // The exact check uses the trimmed query without lower-casing: kind names compare
            // ignoring case, prefab names go through Prefabs.Contains.
            var exact = matches.Where(k => string.Equals(k.Kind, text, StringComparison.OrdinalIgnoreCase)
                || k.Prefabs.Contains(text)).ToList();
            if (exact.Count == 1) matches = exact;
        }
        return matches.OrderBy(k => Array.IndexOf(Categories.Order, k.Category)).ThenBy(k => k.Kind, StringComparer.Ordinal).ToList();
    }
}

/// <summary>
/// Passes Unity pointer clicks on this object to Clicked; with no handler set, a click does
/// nothing.
/// </summary>
internal sealed class OverviewClick : MonoBehaviour, IPointerClickHandler
{
    internal Action<PointerEventData>? Clicked;
    public void OnPointerClick(PointerEventData eventData) => Clicked?.Invoke(eventData);
}
