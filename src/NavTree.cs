/*
 * Searches backwards from a goal over a square grid of cells, so a node's G is the seconds from
 * that cell to the goal, while the heuristic is measured from a movable aim point that steers the
 * search. Nodes sit in layers: even layers walk and odd layers sail, and moving between layers
 * costs switch, build or extra-boat seconds. Portals link cells within a walking layer. Grow
 * expands nodes one neighbour step at a time under a stopwatch budget and can stop and resume
 * mid-node. Aim re-keys the open queue, and Path reads the route back from any settled node to the
 * goal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ValheimNavigator
{
    // A resumable A* search on a grid anchored at the goal, one layer per travel mode, with portals linking
    // cells. The target can be re-aimed without losing settled nodes.
    internal sealed partial class NavTree
    {
        /// <summary>
        /// Neighbour offsets read as pairs by index: 0 to 3 are the sides in the order +x, +z, -x,
        /// -z, and 4 to 7 are the diagonals. Grow visits them in this order, then uses index 8, one
        /// past the end, for ship and portal moves.
        /// </summary>
        private static readonly int[] Dx = { 1, 0, -1, 0, 1, -1, -1, 1 };
        private static readonly int[] Dz = { 0, 1, 0, -1, 1, 1, -1, -1 };

        // Search layers past NavTerrain.Walk and NavTerrain.Sail: even ones walk, odd ones sail.
        private const byte SecondWalk = 2;
        private const byte SecondSail = 3;
        private const byte ThirdWalk = 4;

        // One node's best cost so far, where it came from, and whether it is settled.
        internal sealed class Node
        {
            internal int X;
            internal int Z;
            internal byte Mode;
            /// <summary>
            /// G is the least seconds found so far from this cell, in this layer, to the goal;
            /// MaxValue marks a node that no edge has reached yet.
            /// </summary>
            internal float G = float.MaxValue;
            /// <summary>
            /// Parent is the next node toward the goal; the goal nodes point at themselves, which
            /// is where Path stops.
            /// </summary>
            internal Node Parent;
            /// <summary>
            /// Set when the node is popped for expansion; from then on Relax ignores it, so its G
            /// is no longer changed.
            /// </summary>
            internal bool Closed;
        }

        internal readonly NavTerrain Terrain;
        internal readonly float GoalX;
        internal readonly float GoalZ;
        /// <summary>
        /// Every node created so far, settled or not, keyed by cell and layer; this count is what
        /// MaxNodes limits.
        /// </summary>
        private readonly Dictionary<long, Node> _nodes = new Dictionary<long, Node>();
        /// <summary>
        /// Open queue; entries superseded by a cheaper push stay in it until Pop skips them.
        /// </summary>
        private readonly List<QueueItem> _heap = new List<QueueItem>();
        /// <summary>
        /// The owned ship's cell, in grid steps from the goal.
        /// </summary>
        private readonly int _shipX;
        private readonly int _shipZ;
        // Portal links between grid cells, both ways.
        private readonly Dictionary<long, List<long>> _portalLinks = new Dictionary<long, List<long>>();
        // Portal end positions, and for walking and for sailing the least seconds to the aim on stepping
        // into the portal at each end.
        private float[] _portalEnds;
        /// <summary>
        /// Index 0 holds the walking and index 1 the sailing bounds, one per portal end; null when
        /// there are no portals, and PortalBound then returns infinity.
        /// </summary>
        private float[][] _portalArrive;
        /// <summary>
        /// Entries Aim took out of the heap that have not yet been pushed back, and the index of
        /// the next one to re-key.
        /// </summary>
        private List<QueueItem> _reaim;
        private int _reaimAt;
        /// <summary>
        /// When set, a cell is entered only if Abstraction.Inside accepts its world position; null
        /// allows every cell within Radius.
        /// </summary>
        internal bool[] Corridor;
        internal int Expanded;
        /// <summary>
        /// Set when the queue runs dry or the node cap is reached; Grow returns false in both
        /// cases.
        /// </summary>
        internal bool Exhausted;
        /// <summary>
        /// The node being expanded and its next neighbour index, kept across calls so an expansion
        /// cut off by the clock resumes at the same step.
        /// </summary>
        private Node _current;
        private int _neighbor;

        internal NavTree(float goalX, float goalZ, NavTerrain terrain)
        {
            GoalX = goalX;
            GoalZ = goalZ;
            Terrain = terrain;
            NavOptions options = terrain.Options;
            // The ship position is rounded to a cell like any other; e.g. with Cell 4 and the ship
            // 10 units east of the goal, 2.5 rounds to 2 under Math.Round's default half-to-even
            // rule.
            _shipX = (int)Math.Round((options.ShipX - goalX) / options.Cell);
            _shipZ = (int)Math.Round((options.ShipZ - goalZ) / options.Cell);
            LinkPortals();
            // The aim must be set before PortalBounds, which measures from it, and both must come
            // before Push, since F reads the aim and the portal table.
            _tx = goalX;
            _tz = goalZ;
            PortalBounds();
            // Every walking layer the options allow starts at the goal.
            foreach (byte start in new byte[] { NavTerrain.Walk, SecondWalk, ThirdWalk })
            {
                // Walk always starts at the goal; SecondWalk needs Boats, and ThirdWalk needs both
                // Boats and MoreBoats.
                if ((start == NavTerrain.Walk || options.Boats) && (start != ThirdWalk || (options.Boats && options.MoreBoats)))
                {
                    Node source = Get(0, 0, start);
                    source.G = 0f;
                    // A start node is its own parent, which is how Path knows where to stop.
                    source.Parent = source;
                    Push(source);
                }
            }
        }

        /// <summary>
        /// World position of a node; e.g. GoalX 100, Cell 4 and node.X -3 give 88.
        /// </summary>
        internal float X(Node node) { return GoalX + node.X * Terrain.Options.Cell; }
        internal float Z(Node node) { return GoalZ + node.Z * Terrain.Options.Cell; }
        internal int NodeCount { get { return _nodes.Count; } }
        internal float Weight { get { return Terrain.Options.Weight; } }

        private Node Get(int x, int z, byte mode)
        {
            // The layer is packed into x as x * 8 + mode, which stays distinct for modes 0 to 7;
            // e.g. x = -1 in layer 2 gives -6, and x = 0 in layer 2 gives 2.
            long key = NavTerrain.Key(x * 8 + mode, z);
            Node node;
            if (!_nodes.TryGetValue(key, out node))
            {
                // A missing node is created with G at MaxValue and no parent, so merely asking for
                // a neighbour adds to the node count.
                node = new Node { X = x, Z = z, Mode = mode };
                _nodes.Add(key, node);
            }
            return node;
        }

        internal Node NodeAt(float x, float z, byte mode)
        {
            NavOptions options = Terrain.Options;
            // Rounds to the nearest cell and creates the node if needed; e.g. goal x 100, Cell 4
            // and x 93 give -1.75, which rounds to -2, the cell at 92.
            return Get((int)Math.Round((x - GoalX) / options.Cell), (int)Math.Round((z - GoalZ) / options.Cell), mode);
        }

        private float _tx;
        private float _tz;
        /// <summary>
        /// Read only by Aim, to decide whether a new aim at nearly the same point still counts as a
        /// change.
        /// </summary>
        private byte _startMode;

        // Lower bounds for routes through portals, for walking and for sailing: direct holds the least
        // seconds from each end to the aim, arrive the least on stepping into the portal there. The two
        // are relaxed against each other until nothing improves.
        private void PortalBounds()
        {
            NavOptions options = Terrain.Options;
            // Two ends per portal; with none, the table is nulled so the portal term drops out of
            // F.
            int count = options.Portals.Count * 2;
            if (count == 0)
            {
                _portalArrive = null;
                return;
            }
            // Holds x and z for each end: portal k's entry [x0, z0, x1, z1] gives ends 2k and 2k +
            // 1, so i ^ 1 is the other end of end i.
            _portalEnds = new float[count * 2];
            for (int i = 0; i < options.Portals.Count; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    _portalEnds[4 * i + j] = options.Portals[i][j];
                }
            }
            _portalArrive = new float[2][];
            // Built once for walking (mode 0) and once for sailing (mode 1), with Bound given the
            // matching boat flag.
            for (int mode = 0; mode < 2; mode++)
            {
                bool boat = mode == 1;
                float[] direct = new float[count];
                float[] arrive = new float[count];
                for (int i = 0; i < count; i++)
                {
                    // direct starts as the straight bound between the aim and each end; arrive
                    // starts unknown.
                    direct[i] = options.Bound(_portalEnds[2 * i] - _tx, _portalEnds[2 * i + 1] - _tz, boat);
                    arrive[i] = float.PositiveInfinity;
                }
                // At most count rounds, each able to add one more hop through a portal, ending
                // early once a round changes nothing.
                for (int rounds = 0; rounds < count; rounds++)
                {
                    bool changed = false;
                    // Stepping in at one end leaves from the other.
                    for (int i = 0; i < count; i++)
                    {
                        // Stepping in at end i costs the portal seconds plus the best bound from
                        // the far end; e.g. one portal whose ends have direct 30 and 200, with
                        // PortalSeconds 5, gives arrive 205 for end 0 and 35 for end 1.
                        float travel = direct[i ^ 1] + options.PortalSeconds;
                        if (travel < arrive[i])
                        {
                            arrive[i] = travel;
                            changed = true;
                        }
                    }
                    // An end may go on to another end and step in there.
                    for (int i = 0; i < count; i++)
                    {
                        for (int end = 0; end < count; end++)
                        {
                            // End i may first travel straight to any end and step in there, so a
                            // chain of several portals can lower direct[i].
                            float cost = arrive[end] + options.Bound(_portalEnds[2 * i]
                                - _portalEnds[2 * end], _portalEnds[2 * i + 1] - _portalEnds[2 * end + 1], boat);
                            if (cost < direct[i])
                            {
                                direct[i] = cost;
                                changed = true;
                            }
                        }
                    }
                    if (!changed)
                    {
                        break;
                    }
                }
                _portalArrive[mode] = arrive;
            }
        }

        // Links the cells of each portal's two ends to each other.
        private void LinkPortals()
        {
            NavOptions options = Terrain.Options;
            foreach (float[] pair in options.Portals)
            {
                // Ends are keyed with Key(x, z) and no layer, so one link serves every walking
                // layer; Grow decodes these keys as x from the high 32 bits and z from the low 32
                // bits.
                long source = NavTerrain.Key((int)Math.Round((pair[0] - GoalX) / options.Cell),
                    (int)Math.Round((pair[1] - GoalZ) / options.Cell));
                long destination = NavTerrain.Key((int)Math.Round((pair[2] - GoalX) / options.Cell),
                    (int)Math.Round((pair[3] - GoalZ) / options.Cell));
                List<long> onward;
                if (!_portalLinks.TryGetValue(source, out onward))
                {
                    _portalLinks[source] = onward = new List<long>();
                }
                List<long> arriving;
                if (!_portalLinks.TryGetValue(destination, out arriving))
                {
                    _portalLinks[destination] = arriving = new List<long>();
                }
                // Links go both ways and are appended, so two portals whose ends round to the same
                // cell give that cell two destinations.
                onward.Add(destination);
                arriving.Add(source);
            }
        }

        /// <summary>
        /// A queue entry keeps the G it was pushed with, so Pop and Reaim can tell it was
        /// superseded once the node's G has dropped.
        /// </summary>
        private struct QueueItem
        {
            internal Node Node;
            internal float F;
            internal float G;
        }

        // Binary heap ordered by F.
        private void Push(Node node)
        {
            // F is fixed at push time from the current aim; after a new aim the keys stay stale
            // until Reaim pushes the entries again.
            QueueItem item = new QueueItem { Node = node, G = node.G, F = F(node, node.G) };
            int i = _heap.Count;
            _heap.Add(item);
            // Sift up: parents with a larger F move down; an equal F stops the climb, so the older
            // entry stays above.
            while (i > 0)
            {
                int parent = (i - 1) / 2;
                if (_heap[parent].F <= item.F)
                {
                    break;
                }
                _heap[i] = _heap[parent];
                i = parent;
            }
            _heap[i] = item;
        }

        // Cheapest open node, skipping entries made stale by a later, cheaper push.
        private Node Pop()
        {
            while (_heap.Count > 0)
            {
                // The root is taken, the last entry is moved into its place and sifted down toward
                // the smaller child.
                QueueItem first = _heap[0];
                QueueItem last = _heap[_heap.Count - 1];
                _heap.RemoveAt(_heap.Count - 1);
                if (_heap.Count > 0)
                {
                    int i = 0;
                    while (2 * i + 1 < _heap.Count)
                    {
                        int child = 2 * i + 1;
                        if (child + 1 < _heap.Count && _heap[child + 1].F < _heap[child].F)
                        {
                            child++;
                        }
                        if (last.F <= _heap[child].F)
                        {
                            break;
                        }
                        _heap[i] = _heap[child];
                        i = child;
                    }
                    _heap[i] = last;
                }
                // A closed node, or a G that no longer matches the node's, marks a superseded
                // entry, so the loop goes on; an empty heap gives null.
                if (!first.Node.Closed && first.G == first.Node.G)
                {
                    return first.Node;
                }
            }
            return null;
        }

        // Points the heuristic at a new target: queued entries are kept and re-keyed by Reaim, including
        // those a previous re-aim had not reached yet, so the search resumes where it stopped.
        internal void Aim(float x, float z, byte startMode)
        {
            // A move under 0.5 units on both axes, with the same start mode, keeps the current
            // keys.
            if (Math.Abs(_tx - x) < 0.5f && Math.Abs(_tz - z) < 0.5f && _startMode == startMode)
            {
                return;
            }
            _tx = x;
            _tz = z;
            _startMode = startMode;
            // Portal bounds depend on the aim, so they are rebuilt before any entry is re-keyed.
            PortalBounds();
            // The heap and the unfinished tail of any earlier re-aim are gathered into one list
            // and the heap is emptied; Grow pushes them back through Reaim before it expands
            // anything.
            List<QueueItem> pending = new List<QueueItem>(_heap);
            if (_reaim != null)
            {
                for (int i = _reaimAt; i < _reaim.Count; i++)
                {
                    pending.Add(_reaim[i]);
                }
            }
            _heap.Clear();
            _reaim = pending;
            _reaimAt = 0;
        }

        // Re-keys deferred entries until the clock passes the budget. Returns whether all are done.
        private bool Reaim(Stopwatch clock, float milliseconds)
        {
            while (_reaim != null && _reaimAt < _reaim.Count)
            {
                QueueItem item = _reaim[_reaimAt++];
                // Superseded entries are dropped here rather than pushed again.
                if (!item.Node.Closed && item.G == item.Node.G)
                {
                    Push(item.Node);
                }
                // The clock is read only when the low eight bits of the index are zero, so once
                // per 256 entries; a false return leaves _reaimAt where the next call picks up.
                if ((_reaimAt & 255) == 0 && clock.Elapsed.TotalMilliseconds >= milliseconds)
                {
                    return false;
                }
            }
            _reaim = null;
            return true;
        }

        private bool SwimSpot(float x, float z)
        {
            return Terrain.SwimSpot(x, z);
        }

        // Offers a node a way through the node being expanded.
        private void Relax(Node from, float cost)
        {
            // Closed nodes are never reopened, and an infinite cost means the edge is blocked.
            if (from.Closed || float.IsInfinity(cost))
            {
                return;
            }
            // The offered node's seconds to the goal through _current; only a strict improvement
            // sets the parent and pushes a new entry, leaving the old one stale.
            float g = _current.G + cost;
            if (g < from.G)
            {
                from.G = g;
                from.Parent = _current;
                Push(from);
            }
        }

        // Runs until the target node settles, the search exhausts, or the clock passes milliseconds -
        // whichever is first. Returns true when the target settled.
        internal bool Grow(Node target, Stopwatch clock, float milliseconds)
        {
            NavOptions options = Terrain.Options;
            // Each pass does one step: finish any re-aim, pop a node if none is being expanded,
            // then handle one neighbour index. A node therefore takes nine passes: 0 to 7 for the
            // grid and 8 for the ship or for portals.
            while (!target.Closed)
            {
                if (!Reaim(clock, milliseconds))
                {
                    return false;
                }
                if (_current == null)
                {
                    // The cap counts every node created, not only settled ones.
                    if (_nodes.Count >= options.MaxNodes)
                    {
                        Exhausted = true;
                        return false;
                    }
                    _current = Pop();
                    if (_current == null)
                    {
                        Exhausted = true;
                        return false;
                    }
                    _current.Closed = true;
                    Expanded++;
                    _neighbor = 0;
                }
                if (_neighbor < Dx.Length)
                {
                    int x = _current.X + Dx[_neighbor];
                    int z = _current.Z + Dz[_neighbor];
                    float x1 = GoalX + x * options.Cell;
                    float z1 = GoalZ + z * options.Cell;
                    // Cells are limited to a disc of Radius around the world origin (0, 0), not
                    // around the goal, and also to the corridor when one is set.
                    if (x1 * x1 + z1 * z1 <= options.Radius * options.Radius
                        && (Corridor == null || Abstraction.Inside(Corridor, x1, z1)))
                    {
                        float x0 = X(_current);
                        float z0 = Z(_current);
                        byte mode = _current.Mode;
                        // Even layers walk. Same-layer steps onto swim spots are barred, and Edge
                        // runs from the neighbour to the current cell because the search runs
                        // backward from the goal.
                        if (mode % 2 == NavTerrain.Walk)
                        {
                            Node next = Get(x, z, mode);
                            if (!next.Closed && !SwimSpot(x1, z1))
                            {
                                float cost;
                                if (Terrain.Edge(x1, z1, x0, z0, NavTerrain.Walk, out cost))
                                {
                                    Relax(next, cost);
                                }
                            }
                            // Coming ashore from the boat layer below.
                            if (mode != NavTerrain.Walk && !NavTerrain.Water(Terrain.Read(x0, z0)) && NavTerrain.Water(Terrain.Read(x1, z1)))
                            {
                                // In layer 2 or 4, a step from land back onto a water cell means
                                // the traveller arrived by boat in layer 1 or 3 and came ashore
                                // here, at the walking edge plus SwitchSeconds.
                                Node boarding = Get(x, z, (byte)(mode - 1));
                                if (!boarding.Closed)
                                {
                                    float launched;
                                    if (Terrain.Edge(x1, z1, x0, z0, NavTerrain.Walk, out launched))
                                    {
                                        Relax(boarding, launched + options.SwitchSeconds);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Odd layers move over Edge in sailing mode.
                            Node next = Get(x, z, mode);
                            if (!next.Closed)
                            {
                                float cost;
                                if (Terrain.Edge(x1, z1, x0, z0, NavTerrain.Sail, out cost))
                                {
                                    Relax(next, cost);
                                }
                            }
                            // Only layer 1 with BuildBoat, or layer 3 with MoreBoats, lets a land
                            // cell beside water start a sail leg with a newly built boat.
                            bool strand = mode == NavTerrain.Sail && options.BuildBoat;
                            bool salvage = mode == SecondSail && options.MoreBoats;
                            if ((strand || salvage) && NavTerrain.Water(Terrain.Read(x0, z0)) && !NavTerrain.Water(Terrain.Read(x1, z1)))
                            {
                                // Launching a boat built on the shore.
                                float launched;
                                if (Terrain.Edge(x1, z1, x0, z0, NavTerrain.Walk, out launched))
                                {
                                    if (strand)
                                    {
                                        // Builders leaving for layer 1 walked in layer 0. Builders
                                        // leaving for layer 3 walked in layer 2, or in layer 4 at
                                        // ExtraBoatSeconds more.
                                        Relax(Get(x, z, NavTerrain.Walk), launched + options.BuildSeconds);
                                    }
                                    if (salvage)
                                    {
                                        Relax(Get(x, z, SecondWalk), launched + options.BuildSeconds);
                                        Relax(Get(x, z, ThirdWalk), launched + options.BuildSeconds
                                            + options.ExtraBoatSeconds);
                                    }
                                }
                            }
                        }
                    }
                }
                else if (_current.Mode == NavTerrain.Sail && options.HasShip && _current.X == _shipX && _current.Z == _shipZ)
                {
                    // Boarding the owned ship where it lies.
                    Node next = Get(_current.X, _current.Z, NavTerrain.Walk);
                    // A walker in layer 0 standing on the rounded ship cell switches to sailing in
                    // layer 1 there.
                    Relax(next, options.SwitchSeconds);
                }
                else
                {
                    List<long> portalLinks;
                    // Portal jumps are offered only to walking layers, keep the layer, and cost
                    // PortalSeconds each.
                    if (_current.Mode % 2 == NavTerrain.Walk && _portalLinks.Count > 0
                        && _portalLinks.TryGetValue(NavTerrain.Key(_current.X, _current.Z), out portalLinks))
                    {
                        foreach (long key in portalLinks)
                        {
                            Relax(Get((int)(key >> 32), (int)unchecked((uint)key), _current.Mode), options.PortalSeconds);
                        }
                    }
                }
                _neighbor++;
                // After index 8 the node is done; _neighbor reaches 9, and the next pass pops a
                // new node.
                if (_neighbor > Dx.Length)
                {
                    _current = null;
                }
                // The clock is checked after every step, so a call can end mid-node and the next
                // call resumes from the same _current and _neighbor.
                if (clock.Elapsed.TotalMilliseconds >= milliseconds)
                {
                    return target.Closed;
                }
            }
            // Reached once the target is closed, including when it was already closed on entry.
            return true;
        }

        // Walks parent pointers from a node to the start, which is the only node that is its own parent.
        internal List<NavPoint> Path(Node from)
        {
            List<NavPoint> path = new List<NavPoint>();
            for (Node node = from; ; node = node.Parent)
            {
                // Each point is read from the terrain at the cell position; its Mode folds layers
                // down to 0 walk or 1 sail. The list runs from the given node toward the goal.
                NavPoint point = Terrain.Read(X(node), Z(node));
                point.Mode = (byte)(node.Mode % 2);
                path.Add(point);
                // Stops at a start node, whose parent is itself, or once the list holds 100001
                // points.
                if (node.Parent == node || path.Count > 100000)
                {
                    break;
                }
            }
            return path;
        }
    }

    internal sealed partial class NavTree
    {
        // The A* key: seconds so far plus the weighted least seconds from the aim to the node,
        // straight, by the landmark tables or through a portal, less what paths can save.
        private float F(Node node, float g)
        {
            NavOptions options = Terrain.Options;
            float x = X(node), z = Z(node);
            // The straight bound uses options.Boats for every layer, not the node's own layer.
            float bound = options.Bound(x - _tx, z - _tz, options.Boats);
            // The landmark estimate can only raise the bound, and a route through a portal can
            // only lower it.
            if (options.Landmarks != null) bound = Math.Max(bound, options.Landmarks(_tx, _tz, x, z, options.Boats));
            bound = Math.Min(bound, PortalBound(x, z, options.Boats));
            // PathSaving is taken off and the result clamped at zero before Weight scales it; e.g.
            // g 40, bound 25, saving 5 and weight 1.2 give 40 + 24 = 64.
            return g + Weight * Math.Max(0f, bound - options.PathSaving);
        }

        // The least seconds from the aim to (x, z) that leave through a portal end.
        internal float PortalBound(float x, float z, bool boats)
        {
            if (_portalArrive == null) return float.PositiveInfinity;
            float[] arrive = _portalArrive[boats ? 1 : 0];
            float best = float.PositiveInfinity;
            // For each end, the seconds from the aim through stepping in there plus the straight
            // bound from that end to (x, z); e.g. arrive 35 and a bound of 10 give 45.
            for (int i = 0; i < arrive.Length; i++)
                best = Math.Min(best, arrive[i] + Terrain.Options.Bound(x - _portalEnds[2 * i], z - _portalEnds[2 * i + 1], boats));
            return best;
        }
    }
}
