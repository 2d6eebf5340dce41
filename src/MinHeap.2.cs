/*
 * Keeps (F, C) pairs in an array-backed binary min-heap ordered by F alone. Push sifts the new
 * pair up, and Pop moves the last pair to the root and sifts it down, so both take logarithmic
 * time in Count. ZoneGraph's Dijkstra pushes (seconds, cell) pairs and clears the heap before each
 * search.
 */
using System.Collections.Generic;

namespace ValheimNavigator
{
    // Binary min-heap, seconds first.
    internal sealed class MinHeap
    {
        /// <summary>
        /// Slot k's children sit at 2k+1 and 2k+2, and every parent's F is at most its children's
        /// F.
        /// </summary>
        private readonly List<(float F, int C)> _items = new List<(float F, int C)>();

        internal int Count => _items.Count;

        internal void Clear() => _items.Clear();

        internal void Push(float f, int c)
        {
            _items.Add((f, c));
            var i = _items.Count - 1;
            while (i > 0)
            {
                int parent = (i - 1) / 2;
                // Equal F stops the climb, so pairs with equal F come out in no set order.
                if (_items[parent].F <= _items[i].F) break;
                (_items[parent], _items[i]) = (_items[i], _items[parent]);
                i = parent;
            }
        }

        internal (float F, int C) Pop()
        {
            // Popping an empty heap fails on this index; Dijkstra checks Count before each Pop.
            var top = _items[0];
            var last = _items[_items.Count - 1];
            _items.RemoveAt(_items.Count - 1);
            if (_items.Count > 0)
            {
                _items[0] = last;
                int i = 0;
                while (true)
                {
                    int left = 2 * i + 1, right = left + 1, smallest = i;
                    if (left < _items.Count && _items[left].F < _items[smallest].F) smallest = left;
                    if (right < _items.Count && _items[right].F < _items[smallest].F) smallest = right;
                    if (smallest == i) break;
                    (_items[smallest], _items[i]) = (_items[i], _items[smallest]);
                    i = smallest;
                }
            }
            return top;
        }
    }
}
