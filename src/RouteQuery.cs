/*
 * The route search on the route map. Find runs an A* over the nodes of the 64 m zone graphs that
 * RouteStore keeps: the edges inside a zone, the crossings into the next zone, the shore links
 * where a boat is built or left, the owned ship and the portal pairs. The start, the goal, the ship
 * and each portal end are joined to the nodes of their own zone by a search over its 2 m cells, and
 * the route found is drawn out over the same cells. Zone graphs know no sea rocks, walls or the
 * route's hull: a zone where the drawn route meets one is priced again with them and the search
 * runs once more (a repair round). Find runs on the route worker thread, one search at a time.
 */
using System;
using System.Collections.Generic;

namespace ValheimNavigator
{
    internal sealed class RouteQuery
    {
        internal sealed class Request
        {
            internal float StartX, StartZ, GoalX, GoalZ;
            internal bool Comfort;
            internal float PortalSeconds, SwitchSeconds, BuildSeconds, ExtraBoatSeconds;
            // This close to an end (start, goal, ship or portal) only the ground counts: not rocks,
            // walls, danger, the hull or the swim limit.
            internal float OpenMeters;
            internal bool BuildBoat, MoreBoats, HasShip, HeatProof;
            internal float ShipX, ShipZ;
            internal Func<bool> Stop;
            // x, z of one end and x, z of the other.
            internal readonly List<float[]> Portals = new List<float[]>();
            internal Func<float, float, bool> Rock;
            internal Func<NavPoint, NavPoint, bool> Crosses;
            internal float WallSeconds;
            internal float ShipDraft, ShipBeam;
            // With AreaSolids, tells whether a zone priced again still fits the rocks and walls.
            internal int SolidsVersion;
            internal Func<int, int, int> AreaSolids;
            // Sail speed along a heading; null when no boat may be used.
            internal Func<float, float, float> Sail;
            internal float FastestSail;
            internal Func<int, int, bool> Allowed;
            internal Func<int, int, float> FootFactor;
            internal int DangerRank;
            internal float DangerPenalty;
        }

        internal sealed class Result
        {
            internal bool Reached, Stopped, Plain;
            internal List<NavPoint> Points = new List<NavPoint>();
            internal float Seconds;
            // 0 none, 1 the destination is shut in, 2 the start is.
            internal int ShutIn;
            internal string Parts;
            internal int Expanded, Zones, Repairs, PlainHops, Walls;
        }

        // A zone as this search sees it: its graph, priced again or not, and its danger weight.
        sealed class Area
        {
            internal int Zx, Zz;
            internal ZoneGraph Base, Graph;
            internal bool Repaired;
            internal float Foot = 1f;
        }

        // A point joined to its zone's nodes: arrived at over layer In, left over layer Out.
        sealed class End
        {
            internal float X, Z;
            internal Area Area;
            internal int Cell, Index;
            internal byte In = None, Out = None;
            // Boat phases it may be reached in: the walking ones, or only before any boat (the ship).
            internal int Phases = 0b10101;
            internal bool Board, Joined;
            internal End Partner;
            internal float[] InCost, OutCost;
            internal int[] InFrom, OutFrom;
        }

        // Phase: 0 walking before any boat, 1 on the first boat, 2 walking after it, 3 on a later
        // boat, 4 walking after that.
        sealed class State
        {
            internal Area Area;
            internal int Node, Phase; // a node of the zone graph, or ~ an end's index
            internal float G = float.PositiveInfinity;
            internal State Parent;
            internal bool Closed;
        }

        // How a step between cells is priced. Zone prices are kept with the zone, so they sail at
        // the rules' speed and keep nothing open around the ends.
        struct Leg
        {
            internal byte Layer;
            internal NavTerrain Terrain;
            internal bool Heat, Zone, Hazards, Danger;
        }

        const int Size = ZoneGraph.Size;
        const byte None = 255;
        // Repair rounds before the rocks and walls left on a route are hopped past.
        const int Rounds = 4;
        // How many points of a walk one straight line may replace at most.
        const int Window = 256;

        readonly Func<int, int, ZoneGraph> _zone;
        readonly Func<int, int, NavPoint> _sample;
        readonly ZoneGraph.Rules _rules;
        // Zones priced again, kept for later routes while their graph and solids stay the same.
        readonly Dictionary<(int, int), (ZoneGraph Base, int Key, ZoneGraph Graph)> _repaired = new Dictionary<(int, int), (ZoneGraph, int, ZoneGraph)>();

        Request _r;
        Result _res;
        NavTerrain _walk;
        bool _plain, _stopped, _exhausted;
        float _fastest, _portalBound;
        End _target;
        int _seen, _hops;
        // The drawn route's parts, their seconds and the point each starts from.
        readonly List<string> _parts = new List<string>();
        readonly List<float> _partSeconds = new List<float>();
        readonly List<int> _partFrom = new List<int>();
        readonly Dictionary<long, NavPoint> _samples = new Dictionary<long, NavPoint>();
        readonly Dictionary<(int, int), Area> _areas = new Dictionary<(int, int), Area>();
        readonly List<End> _ends = new List<End>();
        readonly List<State> _states = new List<State>();
        readonly Dictionary<(int, int, int, int), int> _stateAt = new Dictionary<(int, int, int, int), int>();
        readonly MinHeap _open = new MinHeap(), _cells = new MinHeap();
        readonly float[] _cost = new float[Size * Size];
        readonly int[] _from = new int[Size * Size];
        readonly bool[] _done = new bool[Size * Size];

        internal RouteQuery(Func<int, int, ZoneGraph> zone, Func<int, int, NavPoint> sample, ZoneGraph.Rules rules)
        {
            _zone = zone;
            _sample = sample;
            _rules = rules;
        }

        // Zones are 64 m wide with their edges at -32, 32, 96 and so on: x 31.9 lies in zone 0, 32 in zone 1.
        internal static int ZoneOf(float metres) => (int)Math.Floor((metres + 32f) / 64f);

        internal Result Find(Request r)
        {
            _r = r;
            _res = new Result();
            _stopped = false;
            _samples.Clear();
            _walk = r.Comfort ? _rules.Comfort : _rules.Shortest;
            _fastest = Math.Max(_walk.Options.WalkSpeed, r.Sail != null ? r.FastestSail : 0f);
            // A plain search leaves out rocks, walls, the hull and danger; with none of them it
            // would only repeat the first.
            bool hazards = r.Rock != null || r.Crosses != null || r.FootFactor != null || r.Sail != null && r.ShipDraft > _rules.Draft;
            var dirty = new HashSet<Area>();
            for (int pass = 0; pass < (hazards ? 2 : 1); pass++)
            {
                _plain = pass == 1;
                var (start, goal) = Prepare(r.StartX, r.StartZ, r.GoalX, r.GoalZ);
                for (int round = 0; ; round++)
                {
                    State end = Search(start, goal, int.MaxValue);
                    if (_stopped) return new Result { Stopped = true };
                    if (end == null) break;
                    dirty.Clear();
                    List<NavPoint> points = Draw(end, dirty);
                    if (dirty.Count > 0 && round < Rounds)
                    {
                        foreach (Area a in dirty) Reprice(a);
                        _res.Repairs++;
                        continue;
                    }
                    float seconds = end.G;
                    for (int k = _parts.Count - 1; k >= 0; k--)
                    {
                        float saved = _parts[k] == "walk" ? Straighten(points, _partFrom[k], k + 1 < _parts.Count ? _partFrom[k + 1] : points.Count - 2) : 0f;
                        seconds -= saved;
                        _parts[k] += " " + (_partSeconds[k] - saved).ToString("F0") + " s";
                    }
                    _res.Parts = string.Join(", ", _parts);
                    if (r.Crosses != null)
                        for (int k = 1; k < points.Count; k++)
                        {
                            NavPoint p = points[k - 1], q = points[k];
                            if (p.Mode == NavMode.Land && q.Mode == NavMode.Land && !Open(p) && !Open(q) && r.Crosses(p, q)) _res.Walls++;
                        }
                    _res.Reached = true;
                    _res.Plain = _plain;
                    _res.Points = points;
                    _res.Seconds = seconds;
                    _res.PlainHops = _hops;
                    _res.Zones = _areas.Count;
                    return _res;
                }
            }
            // No way: searched from the goal for as many nodes, the side that runs out first is
            // the one shut in.
            var (back, toStart) = Prepare(r.GoalX, r.GoalZ, r.StartX, r.StartZ);
            Search(back, toStart, _seen);
            if (_stopped) return new Result { Stopped = true };
            _res.ShutIn = _exhausted ? 1 : 2;
            _res.Zones = _areas.Count;
            return _res;
        }

        (End, End) Prepare(float sx, float sz, float gx, float gz)
        {
            _areas.Clear();
            _ends.Clear();
            End start = EndAt(sx, sz, None, Navigation.Foot), goal = EndAt(gx, gz, Navigation.Foot, None);
            // The owned ship is reached on foot and left by sea, and only before any boat.
            if (_r.HasShip)
            {
                End ship = EndAt(_r.ShipX, _r.ShipZ, Navigation.Foot, Navigation.Sea);
                ship.Board = true;
                ship.Phases = 1;
            }
            foreach (float[] pair in _r.Portals)
            {
                End a = EndAt(pair[0], pair[1], Navigation.Foot, Navigation.Foot), b = EndAt(pair[2], pair[3], Navigation.Foot, Navigation.Foot);
                a.Partner = b;
                b.Partner = a;
            }
            return (start, goal);
        }

        End EndAt(float x, float z, byte into, byte away)
        {
            int zx = ZoneOf(x), zz = ZoneOf(z);
            int i = Math.Min(Size - 1, (int)Math.Round((x - ZoneGraph.OriginX(zx)) / ZoneGraph.Step));
            int j = Math.Min(Size - 1, (int)Math.Round((z - ZoneGraph.OriginZ(zz)) / ZoneGraph.Step));
            var e = new End { X = x, Z = z, In = into, Out = away, Index = _ends.Count, Area = Zone(zx, zz, true), Cell = j * Size + i };
            _ends.Add(e);
            return e;
        }

        // The cell searches joining an end to its zone run once the route first needs them.
        void Join(End e)
        {
            if (e.Joined) return;
            e.Joined = true;
            var leg = new Leg { Terrain = _walk, Heat = _r.HeatProof, Hazards = !_plain };
            if (e.In != None) { leg.Layer = e.In; Local(e.Area, e.Cell, -1, leg, true, e.InCost = new float[Size * Size], e.InFrom = new int[Size * Size]); }
            if (e.Out != None) { leg.Layer = e.Out; Local(e.Area, e.Cell, -1, leg, false, e.OutCost = new float[Size * Size], e.OutFrom = new int[Size * Size]); }
        }

        Area Zone(int zx, int zz, bool end = false)
        {
            if (_areas.TryGetValue((zx, zz), out Area a)) return a;
            // Explorer mode keeps the search to zones near explored land; the ends' own zones stay open.
            ZoneGraph g = end || _r.Allowed == null || _r.Allowed(zx, zz) ? _zone(zx, zz) : null;
            if (g != null)
            {
                a = new Area { Zx = zx, Zz = zz, Base = g, Graph = g, Foot = _plain || _r.FootFactor == null ? 1f : _r.FootFactor(zx, zz) };
                if (!_plain && _repaired.TryGetValue((zx, zz), out var kept) && kept.Base == g && kept.Key == Key(a))
                {
                    a.Graph = kept.Graph;
                    a.Repaired = true;
                }
                // Where solids are remembered, walls are priced in before the search reaches them.
                else if (!_plain && _r.Crosses != null && _r.AreaSolids != null && _r.AreaSolids(zx, zz) != 0) Reprice(a);
            }
            _areas[(zx, zz)] = a;
            return a;
        }

        int Key(Area a) => HashCode.Combine(_r.SolidsVersion, _r.AreaSolids != null ? _r.AreaSolids(a.Zx, a.Zz) : 0, _r.ShipDraft, _r.ShipBeam, _r.WallSeconds);

        State Search(End from, End to, int limit)
        {
            _states.Clear();
            _stateAt.Clear();
            _open.Clear();
            _exhausted = false;
            _target = to;
            // Through a portal the route still has to reach an end, jump and go on from an end to
            // the target: in metres at the fastest speed, at least this much past the first end.
            _portalBound = float.PositiveInfinity;
            foreach (End e in _ends)
                if (e.Partner != null) _portalBound = Math.Min(_portalBound, _r.PortalSeconds * _fastest + NavSearch.Distance(e.X, e.Z, to.X, to.Z));
            Relax(null, from.Area, ~from.Index, 0, 0f);
            int expanded = 0;
            for (int pops = 1; _open.Count > 0; pops++)
            {
                if ((pops & 255) == 0 && _r.Stop != null && _r.Stop()) { _stopped = true; return null; }
                State s = _states[_open.Pop().node];
                if (s.Closed) continue;
                s.Closed = true;
                _res.Expanded++;
                if (s.Node == ~to.Index) return s;
                if (++expanded > limit) return null;
                Expand(s);
            }
            _seen = expanded;
            _exhausted = true;
            return null;
        }

        void Expand(State s)
        {
            Area a = s.Area;
            ZoneGraph g = a.Graph;
            if (s.Node < 0)
            {
                End e = _ends[~s.Node];
                if (e.Out != None)
                {
                    Join(e);
                    int phase = e.Board ? 1 : s.Phase;
                    float add = e.Board ? _r.SwitchSeconds : 0f;
                    for (int n = 0; n < g.Cells.Length; n++)
                        if (g.Layers[n] == e.Out) Relax(s, a, n, phase, add + e.OutCost[g.Cells[n]]);
                    foreach (End q in _ends)
                        if (q != e && q.Area == a && q.In == e.Out && (q.Phases >> phase & 1) != 0) Relax(s, a, ~q.Index, phase, add + e.OutCost[q.Cell]);
                }
                if (e.Partner != null) Relax(s, e.Partner.Area, ~e.Partner.Index, s.Phase, _r.PortalSeconds);
                return;
            }
            int node = s.Node, cell = g.Cells[node];
            byte layer = g.Layers[node];
            bool foot = layer == Navigation.Foot;
            // Sea prices: Shortest keeps to open water, Comfort also sails hot water.
            float[] prices = (foot ? _r.Comfort : _r.HeatProof) ? g.Comfort : g.Shortest;
            foreach (int e in g.Out(node))
            {
                int to = g.Cells[g.To[e]];
                Relax(s, a, g.To[e], s.Phase, foot ? prices[e] * a.Foot : Sail(prices[e], to % Size - cell % Size, to / Size - cell / Size));
            }
            foreach (int c in g.Crossings(node))
            {
                int side = g.CrossSide[c];
                ZoneGraph.Next(a.Zx, a.Zz, side, out int nx, out int nz);
                Area b = Zone(nx, nz);
                int m = b == null ? -1 : b.Graph.NodeAt(ZoneGraph.Across(cell, side), layer);
                if (m < 0) continue;
                float price = (foot ? _r.Comfort : _r.HeatProof) ? g.CrossOutComfort[c] : g.CrossOut[c];
                Relax(s, b, m, s.Phase, foot ? price : Sail(price, nx - a.Zx, nz - a.Zz));
            }
            int link = foot ? g.ShoreOfFoot(node) : g.ShoreOfSea(node);
            if (link >= 0 && !foot) Relax(s, a, g.ShoreFoot[link], s.Phase + 1, _r.SwitchSeconds);
            // A boat is built at the shore: the first with BuildBoat, more with MoreBoats, and from
            // the third on each costs ExtraBoatSeconds too.
            else if (link >= 0 && (s.Phase == 0 ? _r.BuildBoat : _r.MoreBoats))
                Relax(s, a, g.ShoreSea[link], s.Phase == 4 ? 3 : s.Phase + 1, _r.BuildSeconds + (s.Phase == 4 ? _r.ExtraBoatSeconds : 0f));
            foreach (End q in _ends)
                if (q.Area == a && q.In == layer && (q.Phases >> s.Phase & 1) != 0)
                {
                    Join(q);
                    Relax(s, a, ~q.Index, s.Phase, q.InCost[cell]);
                }
        }

        // Zone prices sail at the rules' speed; the route's boat goes at its speed on the heading.
        float Sail(float seconds, float dx, float dz) => seconds * _rules.Shortest.Options.SailSpeed / _r.Sail(dx, dz);

        void Relax(State from, Area a, int node, int phase, float cost)
        {
            if (a == null || !(cost < float.PositiveInfinity)) return;
            var key = (a.Zx, a.Zz, node, phase);
            if (!_stateAt.TryGetValue(key, out int k))
            {
                _stateAt[key] = k = _states.Count;
                _states.Add(new State { Area = a, Node = node, Phase = phase });
            }
            State s = _states[k];
            float g = (from != null ? from.G : 0f) + cost;
            if (s.Closed || g >= s.G) return;
            s.G = g;
            s.Parent = from;
            _open.Push(g + Guess(s), k);
        }

        // Seconds at the fastest speed to the target, straight or through the nearest portal end.
        float Guess(State s)
        {
            float x, z;
            if (s.Node < 0) { x = _ends[~s.Node].X; z = _ends[~s.Node].Z; }
            else { x = X(s.Area, s.Area.Graph.Cells[s.Node]); z = Z(s.Area, s.Area.Graph.Cells[s.Node]); }
            float d = NavSearch.Distance(x, z, _target.X, _target.Z);
            foreach (End e in _ends)
                if (e.Partner != null) d = Math.Min(d, NavSearch.Distance(x, z, e.X, e.Z) + _portalBound);
            return d / _fastest;
        }

        // The route as 2 m points: mode 0 walking, 1 sailing, 2 the exit of a portal jump.
        List<NavPoint> Draw(State end, HashSet<Area> dirty)
        {
            var path = new List<State>();
            for (State s = end; s != null; s = s.Parent) path.Add(s);
            path.Reverse();
            var points = new List<NavPoint>();
            End first = _ends[~path[0].Node], last = _ends[~end.Node];
            Add(points, first.Area, first.Cell, NavMode.Land, first);
            _hops = 0;
            _parts.Clear();
            _partSeconds.Clear();
            _partFrom.Clear();
            for (int k = 1; k < path.Count; k++)
            {
                State s = path[k - 1], t = path[k];
                Area a = s.Area;
                End e = s.Node < 0 ? _ends[~s.Node] : null, q = t.Node < 0 ? _ends[~t.Node] : null;
                int cell = e != null ? e.Cell : a.Graph.Cells[s.Node], next = q != null ? q.Cell : t.Area.Graph.Cells[t.Node];
                byte layer = q != null ? Navigation.Foot : t.Area.Graph.Layers[t.Node];
                bool jump = e != null && e.Partner == q && q != null;
                string kind = jump ? "portal" : layer == Navigation.Sea ? "sail" : "walk";
                if (_parts.Count == 0 || _parts[_parts.Count - 1] != kind) { _parts.Add(kind); _partSeconds.Add(0f); _partFrom.Add(points.Count - 1); }
                _partSeconds[_partSeconds.Count - 1] += t.G - s.G;
                if (jump) Add(points, q.Area, q.Cell, NavMode.Portal, q);
                else if (e != null)
                {
                    // The ship is boarded where the walk ended: a change of mode on one spot.
                    if (e.Board) { NavPoint board = points[points.Count - 1]; board.Mode = NavMode.Sail; points.Add(board); }
                    Add(points, a, Trace(e.OutFrom, next, e.Cell, false), e.Out);
                }
                else if (q != null) Add(points, a, Trace(q.InFrom, cell, q.Cell, true), q.In);
                else if (t.Area != a || a.Graph.Layers[s.Node] != layer) Add(points, t.Area, next, layer, null);
                else Edge(points, a, cell, next, layer, dirty);
            }
            Add(points, last.Area, last.Cell, NavMode.Land, last);
            return points;
        }

        // An edge inside a zone drawn over its cells: with rocks and walls where the zone was priced
        // with them, else as the graph priced it, which then shows whether the zone needs them.
        void Edge(List<NavPoint> points, Area a, int from, int to, byte layer, HashSet<Area> dirty)
        {
            var leg = new Leg { Layer = layer, Terrain = _walk, Heat = _r.HeatProof, Hazards = a.Repaired && !_plain, Danger = !_plain };
            if (float.IsInfinity(Local(a, from, to, leg, false, _cost, _from)))
            {
                // Danger that blocks can close it: then it is drawn as the graph has it, a hop.
                _hops++;
                leg.Hazards = leg.Danger = false;
                if (float.IsInfinity(Local(a, from, to, leg, false, _cost, _from))) { Add(points, a, to, layer, null); return; }
            }
            List<int> run = Trace(_from, to, from, false);
            bool hit = false;
            for (int k = 1; k < run.Count && !_plain && !a.Repaired; k++)
            {
                var clean = leg;
                clean.Hazards = true;
                hit |= Step(a, run[k - 1], run[k], clean) != Step(a, run[k - 1], run[k], leg);
            }
            if (hit) { dirty.Add(a); _hops++; }
            Add(points, a, run, layer);
        }

        // The graph crosses a zone edge only at the ends of a run of open edge cells, so a walk drawn
        // over it turns at zone corners: from each point of the walk between points from and to, it
        // is drawn straight over the cells as far as that is no dearer. Gives the seconds saved.
        float Straighten(List<NavPoint> points, int from, int to)
        {
            var leg = new Leg { Layer = Navigation.Foot, Terrain = _walk, Heat = _r.HeatProof, Hazards = !_plain, Danger = !_plain };
            float saved = 0f;
            for (int k = from; k < to - 1; k++)
            {
                if (points[k].Mode != NavMode.Land) continue;
                List<NavPoint> best = null;
                float drawn = 0f, gain = 0f;
                int far = k, last = Math.Min(to, k + Window);
                for (int m = k + 1; m <= last; m++)
                {
                    drawn += Line(points[m - 1], points[m], leg, new List<NavPoint>());
                    // Lines are tried to the points 1, 2, 4, 8 and so on ahead, and to the last.
                    if ((m - k & m - k - 1) != 0 && m < last) continue;
                    var line = new List<NavPoint>();
                    float cost = Line(points[k], points[m], leg, line);
                    if (!float.IsInfinity(cost) && cost <= drawn) (far, best, gain) = (m, line, drawn - cost);
                }
                if (best == null) continue;
                points.RemoveRange(k + 1, far - k);
                points.InsertRange(k + 1, best);
                to += best.Count - (far - k);
                k += best.Count - 1;
                saved += gain;
            }
            return saved;
        }

        // Seconds over the cells on the straight line from p's cell to q's, infinite where a step is
        // closed; line gets the walk's points after p.
        float Line(NavPoint p, NavPoint q, Leg leg, List<NavPoint> line)
        {
            int x = (int)Math.Round(p.X / ZoneGraph.Step), z = (int)Math.Round(p.Z / ZoneGraph.Step);
            int dx = (int)Math.Round(q.X / ZoneGraph.Step) - x, dz = (int)Math.Round(q.Z / ZoneGraph.Step) - z, n = Math.Max(Math.Abs(dx), Math.Abs(dz));
            Area a = At(x, z, out int u);
            float seconds = 0f;
            for (int k = 1; k <= n && a != null; k++)
            {
                Area b = At(x + (int)Math.Round((double)dx * k / n), z + (int)Math.Round((double)dz * k / n), out int v);
                if (b == null) return float.PositiveInfinity;
                seconds += Step(a, u, v, leg, b);
                Add(line, b, v, NavMode.Land, null);
                (a, u) = (b, v);
            }
            return a == null ? float.PositiveInfinity : seconds;
        }

        // The zone, null where the search may not go, and the cell at cell coordinates x, z (metres / Step).
        Area At(int x, int z, out int cell)
        {
            Area a = Zone(ZoneOf(x * ZoneGraph.Step), ZoneOf(z * ZoneGraph.Step));
            cell = a == null ? 0 : (z - ZoneGraph.OriginZ(a.Zz) / ZoneGraph.Step) * Size + x - ZoneGraph.OriginX(a.Zx) / ZoneGraph.Step;
            return a;
        }

        // Cells from cell along a finished cell search's parents to its source, in travel order.
        static List<int> Trace(int[] parent, int cell, int source, bool ahead)
        {
            var run = new List<int> { cell };
            while (cell != source) run.Add(cell = parent[cell]);
            if (!ahead) run.Reverse();
            return run;
        }

        void Add(List<NavPoint> points, Area a, List<int> run, byte mode)
        {
            for (int k = 1; k < run.Count; k++) Add(points, a, run[k], mode, null);
        }

        void Add(List<NavPoint> points, Area a, int cell, byte mode, End exact)
        {
            NavPoint p = Point(a, cell);
            p.Mode = mode;
            if (exact != null) { p.X = exact.X; p.Z = exact.Z; }
            points.Add(p);
        }

        // Prices a zone's edges again with rocks, the hull and walls, the way ZoneGraph prices
        // them: foot edges under both rule sets, sea edges over open water and over any sailable water.
        void Reprice(Area a)
        {
            ZoneGraph g = a.Base;
            var shortest = new float[g.From.Length];
            var comfort = new float[g.From.Length];
            for (int n = 0; n < g.Cells.Length; n++)
            {
                List<int> outs = g.Out(n);
                if (outs.Count == 0) continue;
                var leg = new Leg { Layer = g.Layers[n], Terrain = _rules.Shortest, Zone = true, Hazards = true };
                Local(a, g.Cells[n], -1, leg, false, _cost, _from);
                foreach (int e in outs) shortest[e] = _cost[g.Cells[g.To[e]]];
                if (leg.Layer == Navigation.Foot) leg.Terrain = _rules.Comfort; else leg.Heat = true;
                Local(a, g.Cells[n], -1, leg, false, _cost, _from);
                foreach (int e in outs) comfort[e] = _cost[g.Cells[g.To[e]]];
            }
            a.Graph = g.Repriced(shortest, comfort);
            a.Repaired = true;
            _repaired[(a.Zx, a.Zz)] = (g, Key(a), a.Graph);
        }

        // Dijkstra over one zone's cells from cell from, or A* when to names the one cell wanted.
        // Back prices each step the other way, so cost then holds the seconds from a cell to from.
        float Local(Area a, int from, int to, Leg leg, bool back, float[] cost, int[] parent)
        {
            for (int k = 0; k < cost.Length; k++) { cost[k] = float.PositiveInfinity; _done[k] = false; }
            float fastest = leg.Layer == Navigation.Foot ? leg.Terrain.Options.WalkSpeed : leg.Zone ? _rules.Shortest.Options.SailSpeed : _r.FastestSail;
            cost[from] = 0f;
            parent[from] = from;
            _cells.Clear();
            _cells.Push(0f, from);
            while (_cells.Count > 0)
            {
                int u = _cells.Pop().node;
                if (_done[u]) continue;
                _done[u] = true;
                if (u == to) break;
                for (int d = 0; d < 8; d++)
                {
                    int i = u % Size + ZoneGraph.Di[d], j = u / Size + ZoneGraph.Dj[d];
                    if (i < 0 || j < 0 || i >= Size || j >= Size || _done[j * Size + i]) continue;
                    int v = j * Size + i;
                    float c = cost[u] + (back ? Step(a, v, u, leg) : Step(a, u, v, leg));
                    if (!(c < cost[v])) continue;
                    cost[v] = c;
                    parent[v] = u;
                    _cells.Push(to < 0 ? c : c + NavSearch.Distance(i, j, to % Size, to / Size) * ZoneGraph.Step / fastest, v);
                }
            }
            return to < 0 ? 0f : cost[to];
        }

        // Seconds for one step between neighbouring cells, of zone a or from a into zone b,
        // infinite where it is closed.
        float Step(Area a, int u, int v, Leg leg, Area b = null)
        {
            NavPoint p = Point(a, u), q = Point(b = b ?? a, v);
            float dx = q.X - p.X, dz = q.Z - p.Z;
            float length = dx != 0 && dz != 0 ? 2.828427f : 2f;
            // Near an end only the ground counts: the ship may lie in shallows or past a swim, a portal
            // beside a wall.
            bool open = !leg.Zone && (Open(p) || Open(q));
            if (leg.Layer == Navigation.Sea)
            {
                bool water = q.Surface == NavSurface.Water || leg.Heat && q.Surface == NavSurface.AshWater;
                float draft = leg.Hazards && !Shore(a, q) ? Math.Max(_rules.Draft, _r.ShipDraft) : _rules.Draft;
                if (!water || !open && (_rules.Water - q.Height < draft || leg.Hazards && Rock(q.X, q.Z))) return float.PositiveInfinity;
                return length / (leg.Zone ? _rules.Shortest.Options.SailSpeed : _r.Sail(dx, dz));
            }
            if (!open && (a.Graph.Blocked(u) || b.Graph.Blocked(v))) return float.PositiveInfinity;
            float seconds = leg.Terrain.StepSeconds(p, q, length, NavTerrain.Walk, false);
            if (leg.Hazards && !open && _r.Crosses != null && _r.Crosses(p, q)) seconds += _r.WallSeconds;
            if (leg.Danger && !open && _r.FootFactor != null && q.Rank > _r.DangerRank) seconds *= _r.DangerPenalty;
            return seconds;
        }

        // The hull's beam keeps it off a rock beside its line too.
        bool Rock(float x, float z)
        {
            if (_r.Rock == null) return false;
            float h = _r.ShipBeam / 2f;
            return _r.Rock(x, z) || h > 0f && (_r.Rock(x + h, z) || _r.Rock(x - h, z) || _r.Rock(x, z + h) || _r.Rock(x, z - h));
        }

        // A boat is built or left at a shore link, so there the hull may touch the shallows.
        bool Shore(Area a, NavPoint p)
        {
            foreach (int node in a.Graph.ShoreSea)
                if (NavSearch.Distance(p.X, p.Z, X(a, a.Graph.Cells[node]), Z(a, a.Graph.Cells[node])) <= _r.OpenMeters) return true;
            return false;
        }

        bool Open(NavPoint p)
        {
            foreach (End e in _ends)
                if (NavSearch.Distance(p.X, p.Z, e.X, e.Z) <= _r.OpenMeters) return true;
            return false;
        }

        // World metres of a zone cell.
        static int X(Area a, int cell) => ZoneGraph.OriginX(a.Zx) + cell % Size * ZoneGraph.Step;
        static int Z(Area a, int cell) => ZoneGraph.OriginZ(a.Zz) + cell / Size * ZoneGraph.Step;

        // A cell's ground, read once per Find.
        NavPoint Point(Area a, int cell)
        {
            int x = X(a, cell), z = Z(a, cell);
            long key = NavTerrain.Key(x, z);
            if (!_samples.TryGetValue(key, out NavPoint p))
            {
                p = _sample(x, z);
                p.X = x;
                p.Z = z;
                _samples[key] = p;
            }
            return p;
        }
    }
}
