/*
 * Finds a walking path from a start point to an end point, without blocking a frame. The caller
 * builds a plan with two callbacks, one listing floor heights at an x,z and one testing a straight
 * move, then calls Step with a time budget until it returns true, and finally reads Found and
 * Path. Floors are fetched once per cell and cached; search nodes are created on demand for each
 * cell and floor. The open set is a binary min-heap that holds stale entries rather than updating
 * them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ValheimNavigator
{
    // A* over a grid of cells around the start, each cell holding its floors, one node per floor.
    // A step may go to any floor of a neighbouring cell that is within the allowed rise, and costs
    // the time it takes at walking speed. Runs a few milliseconds at a time.
    sealed class LocalPlan
    {
        /// <summary>
        /// Grid spacing in world units; cell i lies at _sx + 2i, so i = 3 is 6 units from the
        /// start.
        /// </summary>
        internal const float Cell = 2f;

        readonly Func<float, float, float[]> _floors;
        readonly Func<float, float, float, float, float, float, bool> _clear;
        /// <summary>
        /// _maxRise holds the maxSlope argument: the allowed height change per unit of horizontal
        /// step. With slope 1, a straight step of 2 may rise 2 and a diagonal may rise about 2.83.
        /// </summary>
        readonly float _sx, _sy, _sz, _ex, _ey, _ez, _radius, _walk, _maxRise;
        readonly int _maxNodes;
        readonly Dictionary<long, float[]> _cells = new Dictionary<long, float[]>();
        readonly Dictionary<long, Node> _nodes = new Dictionary<long, Node>();
        /// <summary>
        /// Entries pair a node with the F it had when pushed; a node can appear more than once
        /// after its cost drops.
        /// </summary>
        readonly List<(float F, Node N)> _heap = new List<(float, Node)>();
        int _endI, _endJ;
        bool _started;

        internal readonly List<(float X, float Y, float Z)> Path = new List<(float, float, float)>();
        internal bool Finished, Found;
        internal int Expanded;
        internal int CellsRead;

        internal LocalPlan(float sx, float sy, float sz, float ex, float ey, float ez, float radius,
            float walkSpeed, float maxSlope, Func<float, float, float[]> floors, Func<float, float, float, float, float, float, bool> clear, int maxNodes = 20000)
        {
            _sx = sx; _sy = sy; _sz = sz; _ex = ex; _ey = ey; _ez = ez;
            _radius = radius; _walk = walkSpeed; _maxRise = maxSlope;
            _floors = floors; _clear = clear; _maxNodes = maxNodes;
        }

        float X(int i) => _sx + i * Cell;
        float Z(int j) => _sz + j * Cell;
        /// <summary>
        /// i fills the high 32 bits and j the low; the uint cast keeps a negative j from
        /// sign-extending over i, so (1, -1) gives 0x00000001FFFFFFFF.
        /// </summary>
        static long Key(int i, int j) => ((long)i << 32) | (uint)j;
        /// <summary>
        /// The floor index is folded into the high half as i*16 + level, so keys stay distinct for
        /// floor indices 0 to 15.
        /// </summary>
        static long Key(int i, int j, int level) => ((long)(i * 16 + level) << 32) | (uint)j;

        float[] Floors(int i, int j)
        {
            long key = Key(i, j);
            if (_cells.TryGetValue(key, out float[] floors)) return floors;
            // A null reply is stored as an empty array, so a cell with no floors is cached and
            // counted once, and has no nodes.
            floors = _floors(X(i), Z(j)) ?? Array.Empty<float>();
            _cells[key] = floors;
            CellsRead++;
            return floors;
        }

        /// <summary>
        /// Returns -1 for no floors; on a tie the first floor is kept, because an equal distance is
        /// skipped.
        /// </summary>
        static int Nearest(float[] floors, float y)
        {
            int at = -1;
            float best = float.MaxValue;
            for (int i = 0; i < floors.Length; i++)
            {
                if (Math.Abs(floors[i] - y) >= best) continue;
                best = Math.Abs(floors[i] - y);
                at = i;
            }
            return at;
        }

        /// <summary>
        /// The node's height is fixed at its first creation; later calls return it unchanged.
        /// </summary>
        Node Get(int i, int j, int level, float y)
        {
            long key = Key(i, j, level);
            if (!_nodes.TryGetValue(key, out Node node))
            {
                node = new Node { I = i, J = j, Level = level, Y = y };
                _nodes[key] = node;
            }
            return node;
        }

        float H(Node n)      // time at walking speed
        {
            float dx = X(n.I) - _ex, dz = Z(n.J) - _ez;
            // Uses horizontal distance only, which is never more than the horizontal length of a
            // path, and each step costs at least its horizontal length over _walk.
            return (float)Math.Sqrt(dx * dx + dz * dz) / _walk;
        }

        void Push(Node n)
        {
            _heap.Add((n.G + H(n), n));
            int at = _heap.Count - 1;
            while (at > 0)
            {
                int parent = (at - 1) / 2;
                if (_heap[parent].F <= _heap[at].F) break;
                (_heap[at], _heap[parent]) = (_heap[parent], _heap[at]);
                at = parent;
            }
        }

        /// <summary>
        /// Skips closed nodes and stale entries, whose stored F no longer matches the node's G + H
        /// after a cheaper route lowered G. Returns null once the heap is empty.
        /// </summary>
        Node Pop()
        {
            while (_heap.Count > 0)
            {
                var top = _heap[0];
                var last = _heap[_heap.Count - 1];
                _heap.RemoveAt(_heap.Count - 1);
                if (_heap.Count > 0)
                {
                    _heap[0] = last;
                    int at = 0;
                    while (true)
                    {
                        int left = 2 * at + 1, right = left + 1, best = at;
                        if (left < _heap.Count && _heap[left].F < _heap[best].F) best = left;
                        if (right < _heap.Count && _heap[right].F < _heap[best].F) best = right;
                        if (best == at) break;
                        (_heap[at], _heap[best]) = (_heap[best], _heap[at]);
                        at = best;
                    }
                }
                if (!top.N.Closed && Math.Abs(top.F - (top.N.G + H(top.N))) < 0.001f) return top.N;
            }
            return null;
        }

        /// <summary>
        /// Returns true when the search has ended, found or not; the first call also sets up the
        /// end cell and the start node.
        /// </summary>
        internal bool Step(float milliseconds)
        {
            if (Finished) return true;
            var clock = Stopwatch.StartNew();
            if (!_started)
            {
                _started = true;
                // Rounds to the nearest cell; an end 7 units east gives 3.5, which rounds to 4.
                _endI = (int)Math.Round((_ex - _sx) / Cell);
                _endJ = (int)Math.Round((_ez - _sz) / Cell);
                float[] floors = Floors(0, 0);
                int level = Nearest(floors, _sy);
                // A start cell with no floors ends the search with Found left false.
                if (level < 0) { Finished = true; return true; }   // nothing here to walk out on
                Node start = Get(0, 0, level, floors[level]);
                start.G = 0f;
                Push(start);
            }

            while (clock.Elapsed.TotalMilliseconds < milliseconds)
            {
                Node n = Pop();
                // The search also ends, unfound, once more nodes exist than the limit allows.
                if (n == null || _nodes.Count > _maxNodes) { Finished = true; break; }
                n.Closed = true;
                Expanded++;

                // The goal is any node within one cell of the end cell on both axes and within 2.5
                // in height of the end.
                if (Math.Abs(n.I - _endI) <= 1 && Math.Abs(n.J - _endJ) <= 1 && Math.Abs(n.Y - _ey) <= 2.5f)
                {
                    // Walks the parent links back to the start, reverses them, and then adds the
                    // exact end point after the last cell centre.
                    for (Node c = n; c != null; c = c.Parent) Path.Add((X(c.I), c.Y, Z(c.J)));
                    Path.Reverse();
                    Path.Add((_ex, _ey, _ez));
                    Found = true;
                    Finished = true;
                    break;
                }

                for (int d = 0; d < 8; d++)
                {
                    int i = n.I + Di[d], j = n.J + Dj[d];
                    float wx = X(i), wz = Z(j);
                    // Neighbours outside the radius around the start are skipped, except those
                    // next to the end cell, so an end just beyond the radius stays reachable.
                    if ((wx - _sx) * (wx - _sx) + (wz - _sz) * (wz - _sz) > _radius * _radius
                        && !(Math.Abs(i - _endI) <= 1 && Math.Abs(j - _endJ) <= 1)) continue;
                    // Indices 0 to 3 are straight steps and 4 to 7 diagonal, following the order
                    // of Di and Dj.
                    float step = d < 4 ? Cell : Cell * 1.4142135f;
                    float[] floors = Floors(i, j);
                    for (int l = 0; l < floors.Length; l++)
                    {
                        float dy = floors[l] - n.Y;
                        if (Math.Abs(dy) > _maxRise * step) continue;
                        Node next = Get(i, j, l, floors[l]);
                        if (next.Closed) continue;
                        float cost = n.G + (float)Math.Sqrt(step * step + dy * dy) / _walk;
                        if (cost >= next.G) continue;
                        // The move test runs only for moves that would improve the node, after the
                        // cheaper checks have passed.
                        if (!_clear(X(n.I), n.Y, Z(n.J), wx, floors[l], wz)) continue;
                        next.G = cost;
                        next.Parent = n;
                        Push(next);
                    }
                }
            }
            return Finished;
        }

        static readonly int[] Di = { 1, 0, -1, 0, 1, -1, -1, 1 };   // four straight, four diagonal
        static readonly int[] Dj = { 0, 1, 0, -1, 1, 1, -1, -1 };

        sealed class Node
        {
            internal int I, J, Level;
            internal float Y;
            /// <summary>
            /// Starts at MaxValue, so the first route found to a node always counts as cheaper.
            /// </summary>
            internal float G = float.MaxValue;
            internal Node Parent;
            internal bool Closed;
        }
    }
}
