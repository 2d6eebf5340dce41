/*
 * Plans a route from a start point to a goal in time-boxed slices, one per Step call, using one of
 * three sources. A RouteQuery delegate can answer the whole request in a single call. Otherwise a
 * NavTree grown from the goal is used until it holds a node for the start. If the tree has no such
 * node, a forward A* runs over square cells anchored at the start point. Whatever the source,
 * BeginPath prices the raw point list into prefix sums, FinishStep emits one checked and possibly
 * straightened edge per pass into Points, and Summarize recomputes the totals. Version rises
 * whenever Points changes, and Trim and Replace edit a finished route later.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ValheimNavigator {
internal sealed class NavSearch {
    /// <summary>
    /// Cell offsets count from the start point; G is seconds from the start, and float.MaxValue
    /// marks a cell not reached yet. Closed is set once the cell has been popped and expanded.
    /// </summary>
    sealed class Node { internal int X; internal int Z; internal float G = float.MaxValue; internal Node Parent; internal bool Closed; }
    /// <summary>
    /// G is copied at push time, so Pop can recognise an entry made stale by a later, cheaper push
    /// of the same node.
    /// </summary>
    struct QueueItem { internal Node Node; internal float F; internal float G; }
    /// <summary>
    /// The first four offsets are the straight neighbours and the last four are the diagonals,
    /// indexed together with Dz by _neighbor.
    /// </summary>
    static readonly int[] Dx = { 1, 0, -1, 0, 1, -1, -1, 1 };
    static readonly int[] Dz = { 0, 1, 0, -1, 1, 1, -1, -1 };

    // Movement modes a route point carries.
    const byte Land = 0;
    const byte Sailing = 1;
    const byte Portal = 2;

    readonly NavOptions _options;
    readonly NavTerrain _terrain;
    readonly NavTree _tree;
    /// <summary>
    /// Cells are keyed by NavTerrain.Key of their offsets and are created only once an edge into
    /// them proved passable, so MaxNodes counts only reachable cells.
    /// </summary>
    readonly Dictionary<long, Node> _nodes = new Dictionary<long, Node>();
    /// <summary>
    /// A binary min-heap on F with lazy deletion: superseded entries stay in it and are skipped
    /// when popped.
    /// </summary>
    readonly List<QueueItem> _heap = new List<QueueItem>();
    readonly byte _startMode;
    NavTree.Node _treeTarget;
    bool _forward;
    readonly float _startX, _startZ, _goalX, _goalZ;
    readonly float _minX, _maxX, _minZ, _maxZ;
    Node _current, _closest, _goal;
    /// <summary>
    /// Index of the next neighbour offset to try, so that expanding one node can span several time
    /// slices.
    /// </summary>
    int _neighbor;
    /// <summary>
    /// Best total seconds of any node that can step straight onto the exact goal point; it stays at
    /// MaxValue until one is found.
    /// </summary>
    float _goalScore = float.MaxValue;
    float _closestDistance = float.MaxValue;
    List<NavPoint> _path;
    int _pathIndex;
    bool _reached;
    /// <summary>
    /// _prefix[i] holds the seconds from _path[0] to _path[i], so the cost of any stretch is one
    /// subtraction.
    /// </summary>
    float[] _prefix;
    internal readonly List<NavPoint> Points = new List<NavPoint>();
    internal bool CorridorFailed;
    internal bool Finished;
    internal bool Reached;
    internal bool Cancelled;
    internal bool Limited;
    internal float Length;
    internal float Climb;
    internal float WaterLength;
    internal float AshWaterLength;
    internal float Seconds;
    internal float Summed;
    internal float SailLength;
    internal float SwimLength;
    internal float DangerLength;
    internal float LongestSwim;
    internal int DangerTop;
    internal bool Boards;
    internal bool FirstBuilt;
    internal float BoardX, BoardZ;
    internal int BoatCount;
    internal int Expanded;
    internal int Version;
    internal float WorstSlice;
    internal int PortalJumps;
    internal int SampleCount { get { return _terrain.SampleCount; } }
    internal NavTree Tree { get { return _tree; } }
    internal bool UsedTree { get { return !_forward; } }
    internal NavOptions Options { get { return _options; } }
    // Callers that have no tree build one for the goal on the way in.
    internal NavSearch(float startX, float startZ, float goalX, float goalZ, Func<float, float, NavPoint> sample,
                       NavOptions options, byte startMode = Land) :
        this(startX, startZ, new NavTree(goalX, goalZ, new NavTerrain(sample, Validate(options))), startMode) {}

    // Points come out of the tree. Only when the tree has no node for the start does the
    // search run forward itself.
    internal NavSearch(float startX, float startZ, NavTree tree, byte startMode = Land) {
        _tree = tree;
        _terrain = tree.Terrain;
        _options = _terrain.Options;
        _startX = startX; _startZ = startZ; _goalX = tree.GoalX; _goalZ = tree.GoalZ;
        // With boats turned off, the search ignores the requested mode and always starts on land.
        _startMode = _options.Boats ? startMode : Land;
        float direct = Distance(startX, startZ, _goalX, _goalZ);
        // The forward search is boxed to the start/goal rectangle plus a margin. For start (0,0)
        // and goal (1000,0), direct is 1000, the margin is max(768, 500) = 768, and x runs from
        // -768 to 1768 and z from -768 to 768.
        float margin = Math.Max(768f, direct * 0.5f);
        _minX = Math.Min(startX, _goalX) - margin; _maxX = Math.Max(startX, _goalX) + margin;
        _minZ = Math.Min(startZ, _goalZ) - margin; _maxZ = Math.Max(startZ, _goalZ) + margin;
        // An exhausted tree is not asked for a node, and a null target makes the search run
        // forward at once.
        _treeTarget = tree.Exhausted ? null : tree.NodeAt(startX, startZ, _startMode);
        // The tree is given the coordinates and mode of the start's node, and Step then grows it
        // until Grow reports that node is ready.
        if (_treeTarget != null) tree.Aim(tree.X(_treeTarget), tree.Z(_treeTarget), _startMode);
        else StartForward();
    }

    /// <summary>
    /// Seeds A* with the start cell at offset (0,0) and G 0. Its F is the straight-line walking
    /// time to the goal, the same heuristic used for every push. _closest starts here so that a
    /// one-point route exists even if nothing expands.
    /// </summary>
    void StartForward() {
        _forward = true;
        Node start = new Node { X = 0, Z = 0, G = 0f };
        _nodes.Add(NavTerrain.Key(0, 0), start);
        _closest = start;
        Push(start, Distance(_startX, _startZ, _goalX, _goalZ) / _options.WalkSpeed);
    }

    internal static float Distance(float x, float z, float xx, float zz) {
        float dx = xx - x, dz = zz - z;
        return (float) Math.Sqrt(dx * dx + dz * dz);
    }

    internal const float LavaHeat = 0.22f;

    /// <summary>
    /// Below the water line, a non-negative oceanHeat marks ash water. Above it, lava counts only
    /// in the ashlands and only above LavaHeat; for example, lava 0.3 there gives Lava, while 0.2
    /// gives Land.
    /// </summary>
    internal static NavSurface Classify(float height, float water, bool ashlands, float lava, float oceanHeat) {
        if (height < water) return oceanHeat >= 0f ? NavSurface.AshWater : NavSurface.Water;
        return ashlands && lava > LavaHeat ? NavSurface.Lava : NavSurface.Land;
    }

    internal bool FromGraph { get { return _query != null; } }

    /// <summary>
    /// A graph-backed search has no tree and no bounding box. _forward is set only so that UsedTree
    /// reports false, and the first Step runs the query.
    /// </summary>
    internal NavSearch(Func<RouteQuery.Result> query, Func<float, float, NavPoint> sample, NavOptions options) {
        _query = query;
        _options = options;
        _terrain = new NavTerrain(sample, options);
        _forward = true;
    }

    readonly Func<global::ValheimNavigator.RouteQuery.Result> _query;
    internal bool GraphFailed;
    internal int ShutIn;
    internal string GraphNote;
    internal bool GraphPlain;
    internal int GraphWalls;

    /// <summary>
    /// Runs the whole query in one call, whatever time budget Step was given. A stop cancels the
    /// search, and fewer than two points counts as a failure.
    /// </summary>
    void RunQuery() {
        Stopwatch timer = Stopwatch.StartNew();
        RouteQuery.Result result = _query();
        if (result.Stopped) { Cancel(); return; }
        Expanded = result.Expanded;
        GraphNote = "route map " + result.Expanded + " nodes, " + result.Zones + " zones, " +
                    timer.Elapsed.TotalMilliseconds.ToString("F0") + " ms" +
                    (result.Repairs > 0 ? ", " + result.Repairs + " repair rounds" : "") +
                    (result.PlainHops > 0 ? ", " + result.PlainHops + " hops past rocks or solids" : "") +
                    (result.Plain ? ", rocks, solids and danger left out" : "") +
                    (result.Walls > 0 ? ", " + result.Walls + " steps through walls" : "") +
                    (result.Parts != null ? " (" + result.Parts + ")" : "");
        if (!result.Reached || result.Points.Count < 2) {
            GraphFailed = true;
            ShutIn = result.ShutIn;
            Finished = true;
            return;
        }
        GraphPlain = result.Plain || result.PlainHops > 0;
        GraphWalls = result.Walls;
        Points.AddRange(result.Points);
        Summarize();
        // Summarize has already stored its own estimate in Summed, so after this line Seconds
        // holds the query's figure and Summed keeps the local one.
        Seconds = result.Seconds;
        Reached = true;
        Finished = true;
        Version++;
    }

    /// <summary>
    /// Rejects the whole option set if any size, count, speed, bias or weight is out of range,
    /// before any terrain is built from it.
    /// </summary>
    static NavOptions Validate(NavOptions options) {
        if (options.Cell < 1f || options.Sample < 0.5f || options.MaxNodes < 1 || options.WalkSpeed <= 0f ||
            options.SwimSpeed <= 0f || options.SailSpeed <= 0f || options.SailBias <= 0f || options.Weight < 1f)
            throw new ArgumentOutOfRangeException("options");
        return options;
    }

    /// <summary>
    /// Turns cell offsets into world coordinates; with Cell 4 and node.X 3, the result is _startX +
    /// 12.
    /// </summary>
    float X(Node node) { return _startX + node.X * _options.Cell; }
    float Z(Node node) { return _startZ + node.Z * _options.Cell; }

    /// <summary>
    /// Sifts the new entry up from the end of the heap. A parent with equal F stops it, so ties
    /// keep their order.
    /// </summary>
    void Push(Node node, float f) {
        QueueItem item = new QueueItem { Node = node, G = node.G, F = f };
        int index = _heap.Count;
        _heap.Add(item);
        while (index > 0) {
            int parent = (index - 1) / 2;
            if (_heap[parent].F <= f) break;
            _heap[index] = _heap[parent];
            index = parent;
        }
        _heap[index] = item;
    }

    /// <summary>
    /// Moves the last entry to the root and sifts it down. Popped entries whose node is already
    /// closed, or whose G no longer matches the node, are discarded and the loop tries again.
    /// Returns null only when the heap is empty.
    /// </summary>
    Node Pop() {
        while (_heap.Count > 0) {
            QueueItem best = _heap[0];
            QueueItem last = _heap[_heap.Count - 1];
            _heap.RemoveAt(_heap.Count - 1);
            if (_heap.Count > 0) {
                int index = 0;
                while (2 * index + 1 < _heap.Count) {
                    int child = 2 * index + 1;
                    if (child + 1 < _heap.Count && _heap[child + 1].F < _heap[child].F) child++;
                    if (last.F <= _heap[child].F) break;
                    _heap[index] = _heap[child];
                    index = child;
                }
                _heap[index] = last;
            }
            if (!best.Node.Closed && best.G == best.Node.G) return best.Node;
        }
        return null;
    }

    /// <summary>
    /// Drops the route and the working sets; Finished makes every later Step return at once.
    /// </summary>
    internal void Cancel() {
        Cancelled = true;
        Finished = true;
        Points.Clear();
        Version++;
        _heap.Clear();
        _nodes.Clear();
    }

    internal void Step(float milliseconds) {
        if (Finished) return;
        if (_query != null) { RunQuery(); return; }
        Stopwatch timer = Stopwatch.StartNew();
        // In the tree phase, Grow works within the same budget. A ready path switches to
        // FinishStep, and an exhausted tree either fails the corridor or falls back to the forward
        // search.
        if (!_forward && _path == null) {
            if (_tree.Grow(_treeTarget, timer, milliseconds)) PrepareFromTree();
            else {
                if (_tree.Exhausted && _tree.Corridor != null) { CorridorFailed = true; Finished = true; return; }
                if (_tree.Exhausted) StartForward();
            }
            // The tree still needs time, so only the slice length is recorded.
            if (_path == null && !_forward) {
                WorstSlice = Math.Max(WorstSlice, (float) timer.Elapsed.TotalMilliseconds);
                return;
            }
        }
        // The loop body always runs at least once, even when the budget is zero, so every call
        // makes progress.
        do {
            if (_path != null) { FinishStep(); continue; }
            if (_current == null) {
                _current = Pop();
                if (_current == null) {
                    // With the heap empty, the route goes to the goal if one was found, otherwise
                    // to the cell closest to it.
                    Prepare(_goal ?? _closest, _goal != null);
                    continue;
                }
                _current.Closed = true;
                Expanded++;
                float currentDistance = Distance(X(_current), Z(_current), _goalX, _goalZ);
                // F equals G plus the walking-time estimate, so once a popped node reaches
                // _goalScore, no later node can beat the goal found.
                if (_goal != null && _current.G + currentDistance / _options.WalkSpeed >= _goalScore) {
                    Prepare(_goal, true);
                    continue;
                }
                if (currentDistance < _closestDistance) { _closest = _current; _closestDistance = currentDistance; }
                float directFirst;
                // The goal seldom lies on a cell, so any node within 1.5 cells that has a passable
                // land edge to the exact goal point becomes a goal candidate, priced through that
                // edge.
                if (currentDistance <= _options.Cell * 1.5f && _terrain.Edge(X(_current), Z(_current), _goalX, _goalZ, Land, out directFirst)) {
                    float totalFirst = _current.G + directFirst;
                    if (totalFirst < _goalScore) { _goal = _current; _goalScore = totalFirst; }
                }
                // At the cell cap, the best route found so far is kept and Limited is set.
                if (_nodes.Count >= _options.MaxNodes) {
                    Limited = true;
                    Prepare(_goal ?? _closest, _goal != null);
                    continue;
                }
                _neighbor = 0;
            }
            // Only one neighbour is examined per pass, so the time check runs between neighbours.
            int cx = _current.X + Dx[_neighbor], cz = _current.Z + Dz[_neighbor];
            _neighbor++;
            float x = _startX + cx * _options.Cell, z = _startZ + cz * _options.Cell;
            // Besides the box, cells must lie within Radius of the world origin. Rejected cells
            // still advance _neighbor.
            if (x < _minX || x > _maxX || z < _minZ || z > _maxZ || x * x + z * z > _options.Radius * _options.Radius) {
                if (_neighbor == Dx.Length) _current = null;
                continue;
            }
            long key = NavTerrain.Key(cx, cz);
            Node next;
            _nodes.TryGetValue(key, out next);
            if (next == null || !next.Closed) {
                float stepSeconds;
                // Swim spots are never entered, and forward steps use land movement only.
                if (!_terrain.SwimSpot(x, z) &&
                    _terrain.Edge(X(_current), Z(_current), x, z, Land, out stepSeconds)) {
                    if (next == null) { next = new Node { X = cx, Z = cz }; _nodes.Add(key, next); }
                    float g = _current.G + stepSeconds;
                    // This relaxation only improves a cell's cost. The new heap entry makes the
                    // older one stale for Pop.
                    if (g < next.G) {
                        next.G = g; next.Parent = _current;
                        Push(next, g + Distance(x, z, _goalX, _goalZ) / _options.WalkSpeed);
                    }
                }
            }
            if (_neighbor == Dx.Length) _current = null;
        } while (!Finished && timer.Elapsed.TotalMilliseconds < milliseconds);
        WorstSlice = Math.Max(WorstSlice, (float) timer.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// The tree's path starts at the tree node for the start, which can be off the exact start
    /// point. When the start can reach that node in the node's own mode, the start point is put in
    /// front with that mode; otherwise the route begins at the node.
    /// </summary>
    void PrepareFromTree() {
        Expanded = _tree.Expanded;
        List<NavPoint> nodes = _tree.Path(_treeTarget);
        NavPoint start = nodes[0];
        if (Math.Abs(start.X - _startX) > 0.01f || Math.Abs(start.Z - _startZ) > 0.01f) {
            if (_terrain.Edge(_startX, _startZ, start.X, start.Z, start.Mode, out _)) {
                NavPoint station = _terrain.Read(_startX, _startZ);
                station.Mode = start.Mode;
                nodes.Insert(0, station);
            }
        }
        BeginPath(nodes, true);
    }

    /// <summary>
    /// Walks Parent links back from the end, reverses them, and adds the exact goal point when the
    /// route reached a goal cell more than 0.01 away from it.
    /// </summary>
    void Prepare(Node end, bool reached) {
        List<NavPoint> nodes = new List<NavPoint>();
        for (Node node = end; node != null; node = node.Parent) nodes.Add(_terrain.Read(X(node), Z(node)));
        nodes.Reverse();
        if (reached && Distance(X(end), Z(end), _goalX, _goalZ) > 0.01f) nodes.Add(_terrain.Read(_goalX, _goalZ));
        BeginPath(nodes, reached);
    }

    /// <summary>
    /// A leg counts as sailing only when both ends are sailing.
    /// </summary>
    static byte MoveMode(NavPoint a, NavPoint b) {
        return a.Mode == Sailing && b.Mode == Sailing ? Sailing : Land;
    }

    /// <summary>
    /// A mode change at the same spot, such as boarding, has a time cost but no travel.
    /// </summary>
    static bool Switch(NavPoint a, NavPoint b) {
        return a.Mode != b.Mode && Distance(a.X, a.Z, b.X, b.Z) < 0.01f;
    }

    /// <summary>
    /// Grid neighbours are at most about 1.414 cells apart, so two non-sailing points more than 1.5
    /// cells apart are treated as a portal hop.
    /// </summary>
    bool Jump(NavPoint a, NavPoint b) {
        return a.Mode != Sailing && b.Mode != Sailing &&
               Distance(a.X, a.Z, b.X, b.Z) > _options.Cell * 1.5f;
    }

    // How many path points one straight shortcut may skip at most.
    const int SmoothWindow = 48;
    // How much dearer a straight shortcut may be than the path points it replaces.
    const float SmoothTolerance = 1.03f;

    void BeginPath(List<NavPoint> nodes, bool reached) {
        _reached = reached;
        _path = nodes;
        Points.Add(_path[0]);
        _pathIndex = 0;
        _prefix = new float[_path.Count];
        for (int index = 1; index < _path.Count; index++) {
            // Switches and jumps keep their fixed cost; every other leg takes its cost from Edge
            // in the leg's movement mode.
            float cost = Jump(_path[index - 1], _path[index]) ? _options.PortalSeconds : _options.SwitchSeconds;
            if (!Switch(_path[index - 1], _path[index]) && !Jump(_path[index - 1], _path[index]))
                _terrain.Edge(_path[index - 1].X, _path[index - 1].Z, _path[index].X, _path[index].Z,
                              MoveMode(_path[index - 1], _path[index]), out cost);
            _prefix[index] = _prefix[index - 1] + cost;
        }
    }

    // Each call adds one checked edge of the path to the drawn points.
    void FinishStep() {
        if (_pathIndex >= _path.Count - 1) {
            Reached = _reached;
            Finished = true;
            Summarize();
            Version++;
            _heap.Clear();
            _nodes.Clear();
            return;
        }
        int candidate = _pathIndex + 1;
        int limit = _path.Count - 1;
        NavPoint current = _path[_pathIndex];
        // A mode switch and a portal hop are each passed on as a single point. The hop's exit is
        // marked Portal so that Summarize and Trim treat it as a jump, not a walk.
        if (Switch(current, _path[candidate])) { Points.Add(_path[candidate]); _pathIndex = candidate; return; }
        if (Jump(current, _path[candidate])) {
            NavPoint exit = _path[candidate];
            exit.Mode = Portal;
            Points.Add(exit);
            _pathIndex = candidate;
            return;
        }
        // Tries windows of 48, 24, 12, 6 and 3 points, because integer halving stops below 2. A
        // window is used only if every point in it keeps the current mode without a jump. The
        // direct edge may cost up to 3% more than the path it replaces: a stretch of 100 s accepts
        // a shortcut of up to 103 s.
        for (int window = SmoothWindow; window >= 2; window /= 2) {
            int target = Math.Min(limit, _pathIndex + window);
            if (target <= _pathIndex + 1) continue;
            bool straight = true;
            for (int between = _pathIndex + 1; between <= target && straight; between++)
                straight = _path[between].Mode == current.Mode && !Jump(_path[between - 1], _path[between]);
            if (!straight) continue;
            NavPoint far = _path[target];
            float directCost;
            if (_terrain.Edge(current.X, current.Z, far.X, far.Z, current.Mode, out directCost) &&
                directCost <= (_prefix[target] - _prefix[_pathIndex]) * SmoothTolerance) { candidate = target; break; }
        }
        NavPoint next = _path[candidate];
        byte mode = MoveMode(current, next);
        float seconds;
        // This Edge overload is handed Points and adds the drawn samples of the leg to it.
        if (!_terrain.Edge(current.X, current.Z, next.X, next.Z, mode, out seconds, Points))
            throw new InvalidOperationException("a verified route edge became blocked");
        // The newly appended end point takes the next path point's mode, so mode changes appear at
        // the right place.
        NavPoint last = Points[Points.Count - 1]; last.Mode = next.Mode; Points[Points.Count - 1] = last;
        _pathIndex = candidate;
    }

    internal void Replace(int first, int last, List<NavPoint> finer) {
        // Only a finished, live route with a valid inclusive range and a non-empty replacement is
        // changed; first 2 and last 4 swap out three points.
        if (!Finished || Cancelled || first < 0 || last >= Points.Count || first > last || finer.Count == 0) return;
        Points.RemoveRange(first, last - first + 1);
        Points.InsertRange(first, finer);
        Summarize();
        Version++;
    }

    // Distance from the player to the drawn route; the part already walked is cut off.
    // Portal jumps are not walked, so they are never the nearest part.
    internal float Trim(float x, float z) {
        if (!Finished || Cancelled || Points.Count < 2) return float.MaxValue;
        int best = 0;
        float nearest = float.MaxValue, at = 0f;
        for (int index = 1; index < Points.Count; index++) {
            NavPoint a = Points[index - 1], b = Points[index];
            if (b.Mode == Portal) continue;
            float dx = b.X - a.X, dz = b.Z - a.Z, span = dx * dx + dz * dz;
            // t is the projection of the player onto the segment, clamped to 0..1, and a segment
            // of near-zero length uses its start point.
            float t = span < 0.0001f ? 0f : Math.Max(0f, Math.Min(1f, ((x - a.X) * dx + (z - a.Z) * dz) / span));
            float d = Distance(x, z, a.X + dx * t, a.Z + dz * t);
            if (d < nearest) { nearest = d; best = index; at = t; }
        }
        // A player still at the start of the first segment leaves the route untouched.
        if (best <= 1 && at <= 0.05f) return nearest;
        NavPoint p = Points[best - 1], q = Points[best];
        // The new head is the projected point. It takes its surface from the nearer end, its rank
        // from q and its mode from p.
        NavPoint here = new NavPoint { X = p.X + (q.X - p.X) * at, Z = p.Z + (q.Z - p.Z) * at,
                                       Height = p.Height + (q.Height - p.Height) * at, Surface = at < 0.5f ? p.Surface : q.Surface,
                                       Rank = q.Rank, Mode = p.Mode };
        // Every point before q is removed; with best 3, points 0 to 2 go, and the projected point
        // becomes index 0 with q at index 1.
        Points.RemoveRange(0, best);
        Points.Insert(0, here);
        Summarize();
        Version++;
        return nearest;
    }

    void Summarize() {
        Length = Climb = WaterLength = AshWaterLength = Seconds = SailLength = SwimLength = DangerLength = LongestSwim = 0f;
        Boards = FirstBuilt = false;
        DangerTop = 0;
        PortalJumps = 0;
        BoatCount = 0;
        float swimNow = 0f;
        for (int index = 1; index < Points.Count; index++) {
            NavPoint a = Points[index - 1], b = Points[index];
            // Portal hops add fixed time but no length.
            if (b.Mode == Portal) { Seconds += _options.PortalSeconds; PortalJumps++; continue; }
            if (Switch(a, b)) {
                Seconds += _options.SwitchSeconds;
                if (b.Mode == Sailing) { BoatCount++; if (!Boards) { Boards = true; BoardX = b.X; BoardZ = b.Z; } }
                continue;
            }
            // Going from land to sailing without a switch at the same spot means a boat is built.
            // From the third boat on, extra build time is added as well.
            if (a.Mode == Land && b.Mode == Sailing) {
                BoatCount++;
                Seconds += _options.BuildSeconds + (BoatCount > 2 ? _options.ExtraBoatSeconds : 0f);
                if (!Boards) { Boards = true; FirstBuilt = true; BoardX = b.X; BoardZ = b.Z; }
            }
            byte mode = MoveMode(a, b);
            float distance = Distance(a.X, a.Z, b.X, b.Z);
            float rise = _terrain.SurfaceHeight(b) - _terrain.SurfaceHeight(a);
            bool water = NavTerrain.Water(a) || NavTerrain.Water(b);
            // Water legs are measured flat, while land legs include the rise: a distance of 4 with
            // a rise of 3 gives a length of 5.
            float length = water ? distance : (float) Math.Sqrt(distance * distance + rise * rise);
            Length += length;
            if (!water) Climb += Math.Max(0f, rise);
            if (water) WaterLength += length;
            if (a.Surface == NavSurface.AshWater || b.Surface == NavSurface.AshWater) AshWaterLength += length;
            // Walking legs whose both ends are water at least WadeDepth deep count as swimming.
            // LongestSwim tracks the longest unbroken run of such legs.
            bool deep = mode == Land && NavTerrain.Water(a) && NavTerrain.Water(b) &&
                        Math.Max(_terrain.Depth(a), _terrain.Depth(b)) >= _options.WadeDepth;
            if (mode == Sailing) SailLength += length;
            if (deep) { SwimLength += length; swimNow += length; LongestSwim = Math.Max(LongestSwim, swimNow); }
            else swimNow = 0f;
            if (mode == Land && !water && b.Rank > _options.DangerRank) {
                DangerLength += length;
                DangerTop = Math.Max(DangerTop, (int) b.Rank);
            }
            float seconds = _terrain.StepSeconds(a, b, distance, mode, mode == Sailing);
            // A step that reports infinite time is priced at plain walking speed, so the total
            // stays finite.
            Seconds += float.IsInfinity(seconds) ? length / _options.WalkSpeed : seconds;
        }
        Summed = Seconds;
    }
}
}
