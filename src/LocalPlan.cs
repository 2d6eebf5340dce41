/*
 * Plans a walking route by an incremental A* search over a grid of 2-unit cells indexed from the
 * start point, where each cell may hold several floor heights from _floors. Step runs the search
 * for a given wall-time budget and returns true once Finished is set; Found and Path then hold the
 * result. Costs are travel time, the 3D segment length divided by walk speed, and the estimate is
 * the flat distance to the end divided by the same speed. Floor lists are cached per cell and
 * nodes per cell and level, and a move is taken only within the slope limit and when _clear
 * accepts the segment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ValheimNavigator;

internal sealed class LocalPlan
{
  /// <summary>
  /// The first four directions are straight and the last four diagonal; Step picks the step length
  /// by this order.
  /// </summary>
  private static readonly int[] Di = [1, 0, -1, 0, 1, -1, -1, 1];
  private static readonly int[] Dj = [0, 1, 0, -1, 1, 1, -1, -1];
  internal const float Cell = 2f;

  /// <summary>
  /// Returns the floor heights at a world x and z; a null answer is treated as no floors.
  /// </summary>
  private readonly Func<float, float, float[]> _floors;
  /// <summary>
  /// Gets the start and end points of a move as x, y, z each; false rejects the move.
  /// </summary>
  private readonly Func<float, float, float, float, float, float, bool> _clear;
  private readonly float _sx;
  private readonly float _sy;
  private readonly float _sz;
  private readonly float _ex;
  private readonly float _ey;
  private readonly float _ez;
  private readonly float _radius;
  private readonly float _walk;
  /// <summary>
  /// Used as allowed rise per unit of horizontal length: with 1, a straight step may climb 2 and a
  /// diagonal about 2.83.
  /// </summary>
  private readonly float _maxRise;
  private readonly int _maxNodes;
  private int _endI;
  private int _endJ;
  private bool _started;
  /// <summary>
  /// The heap is a binary min-heap of (estimated total, node) and can hold stale entries for nodes
  /// pushed again at a lower cost.
  /// </summary>
  private readonly Dictionary<long, float[]> _cells = [];
  private readonly Dictionary<long, Node> _nodes = [];
  private readonly List<(float, Node)> _heap = [];

  internal bool Finished;
  internal bool Found;
  /// <summary>
  /// Points as (x, y, z), from the start cell to the exact end point.
  /// </summary>
  internal readonly List<(float, float, float)> Path = [];
  internal int Expanded;
  internal int CellsRead;

  internal LocalPlan(float sx, float sy, float sz, float ex, float ey, float ez, float radius, float walkSpeed,
    float maxSlope, Func<float, float, float[]> floors, Func<float, float, float, float, float, float, bool> clear,
    int maxNodes = 20000)
  {
    _sx = sx;
    _sy = sy;
    _sz = sz;
    _ex = ex;
    _ey = ey;
    _ez = ez;
    _radius = radius;
    _walk = walkSpeed;
    _maxRise = maxSlope;
    _floors = floors;
    _clear = clear;
    _maxNodes = maxNodes;
  }

  /// <summary>
  /// Cell (0, 0) is the start position.
  /// </summary>
  private float X(int i) => _sx + i * Cell;
  private float Z(int j) => _sz + j * Cell;
  /// <summary>
  /// j is cast to uint so a negative j fills only the low 32 bits and cannot overwrite i in the
  /// high bits.
  /// </summary>
  private static long Key(int i, int j) => (long)i << 32 | (uint)j;
  /// <summary>
  /// Folds the level into the high half as i * 16 + level, keeping keys distinct while a cell has
  /// at most 16 levels.
  /// </summary>
  private static long Key(int i, int j, int level) => ((long)i * 16 + level) << 32 | (uint)j;

  private float[] Floors(int i, int j)
  {
    long key = Key(i, j);
    if (_cells.TryGetValue(key, out float[] levels))
      return levels;
    levels = _floors(X(i), Z(j)) ?? [];
    _cells[key] = levels;
    CellsRead++;
    return levels;
  }

  // A cell can hold terrain and floors or decks above it; the route starts
  // on the one closest to the given height.
  private static int Nearest(float[] floors, float y)
  {
    int best = -1;
    float bestGap = float.MaxValue;
    for (int i = 0; i < floors.Length; i++)
    {
      if (Math.Abs(floors[i] - y) >= bestGap)
        continue;
      bestGap = Math.Abs(floors[i] - y);
      best = i;
    }
    return best;
  }

  /// <summary>
  /// A new node starts with G at float.MaxValue, so any real cost improves it.
  /// </summary>
  private Node Get(int i, int j, int level, float y)
  {
    long key = Key(i, j, level);
    if (!_nodes.TryGetValue(key, out Node node))
    {
      node = new Node { I = i, J = j, Level = level, Y = y };
      _nodes[key] = node;
    }
    return node;
  }

  private float H(Node n)
  {
    float dx = X(n.I) - _ex;
    float dz = Z(n.J) - _ez;
    return (float)Math.Sqrt(dx * dx + dz * dz) / _walk;
  }

  private void Push(Node n)
  {
    _heap.Add((n.G + H(n), n));
    int i = _heap.Count - 1;
    while (i > 0)
    {
      int parent = (i - 1) / 2;
      if (_heap[parent].Item1 <= _heap[i].Item1)
        break;
      (_heap[i], _heap[parent]) = (_heap[parent], _heap[i]);
      i = parent;
    }
  }

  /// <summary>
  /// Removes the root, moves the last entry to the top and sifts it down, repeating until a live
  /// entry appears or the heap is empty.
  /// </summary>
  private Node Pop()
  {
    while (_heap.Count > 0)
    {
      (float score, Node n) = _heap[0];
      _heap[0] = _heap[_heap.Count - 1];
      _heap.RemoveAt(_heap.Count - 1);
      if (_heap.Count > 0)
      {
        int i = 0;
        while (true)
        {
          int smallest = i;
          int left = 2 * i + 1;
          int right = left + 1;
          if (left < _heap.Count && _heap[left].Item1 < _heap[smallest].Item1)
            smallest = left;
          if (right < _heap.Count && _heap[right].Item1 < _heap[smallest].Item1)
            smallest = right;
          if (smallest == i)
            break;
          (_heap[i], _heap[smallest]) = (_heap[smallest], _heap[i]);
          i = smallest;
        }
      }
      // An entry whose score no longer matches its node was overtaken by a
      // cheaper push: skip it.
      if (!n.Closed && Math.Abs(score - (n.G + H(n))) < 0.001f)
        return n;
    }
    return null;
  }

  // Expand until `milliseconds` of wall time is spent, then stop. Returns
  // true when the answer is ready.
  internal bool Step(float milliseconds)
  {
    if (Finished)
      return true;
    var timer = Stopwatch.StartNew();
    if (!_started)
    {
      _started = true;
      // Rounds to even, so an end 5 units away gives 2.5 and then cell 2.
      _endI = (int)Math.Round((_ex - _sx) / Cell);
      _endJ = (int)Math.Round((_ez - _sz) / Cell);
      float[] start = Floors(0, 0);
      int level = Nearest(start, _sy);
      // No floor at the start cell means no route.
      if (level < 0)
      {
        Finished = true;
        return true;
      }
      Node n = Get(0, 0, level, start[level]);
      n.G = 0f;
      Push(n);
    }
    while (timer.Elapsed.TotalMilliseconds < milliseconds)
    {
      Node node = Pop();
      // The node limit is checked before each expansion, so memory stays bounded even if the queue
      // never empties.
      if (node == null || _nodes.Count > _maxNodes)
      {
        Finished = true;
        return true;
      }
      node.Closed = true;
      Expanded++;
      // The goal is any node within one cell of the end and within 2.5 in height of it.
      if (Math.Abs(node.I - _endI) <= 1 && Math.Abs(node.J - _endJ) <= 1 && Math.Abs(node.Y - _ey) <= 2.5f)
      {
        for (Node end = node; end != null; end = end.Parent)
          Path.Add((X(end.I), end.Y, Z(end.J)));
        Path.Reverse();
        Path.Add((_ex, _ey, _ez));
        Found = Finished = true;
        return true;
      }
      // Every floor over a neighbouring cell; a level is reached when it is
      // not much higher or lower than the one we stand at, and the line
      // between the two points is clear.
      for (int direction = 0; direction < 8; direction++)
      {
        int i = node.I + Di[direction];
        int j = node.J + Dj[direction];
        float x = X(i);
        float z = Z(j);
        float dxr = x - _sx;
        float dzr = z - _sz;
        // Cells beyond the radius from the start are skipped, except those next to the end cell.
        if (dxr * dxr + dzr * dzr > _radius * _radius
          && !(Math.Abs(i - _endI) <= 1 && Math.Abs(j - _endJ) <= 1))
          continue;
        float length = direction < 4 ? Cell : Cell * 1.4142135f;
        float[] levels = Floors(i, j);
        for (int k = 0; k < levels.Length; k++)
        {
          float rise = levels[k] - node.Y;
          if (Math.Abs(rise) > _maxRise * length)
            continue;
          Node n = Get(i, j, k, levels[k]);
          if (n.Closed)
            continue;
          // Reaching the same floor by another route is kept only when the new time is lower.
          float g = node.G + (float)Math.Sqrt(length * length + rise * rise) / _walk;
          if (g >= n.G)
            continue;
          // The clear test runs only for moves that would improve the target node.
          if (!_clear(X(node.I), node.Y, Z(node.J), x, levels[k], z))
            continue;
          n.G = g;
          n.Parent = node;
          Push(n);
        }
      }
    }
    return false;
  }

  private sealed class Node
  {
    internal int I;
    internal int J;
    internal int Level;
    internal float Y;
    internal float G = float.MaxValue;
    internal Node Parent;
    internal bool Closed;
  }
}
