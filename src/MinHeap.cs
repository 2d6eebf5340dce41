/*
 * Keeps the cheapest pending node at index 0 for a shortest-path search. Push places a pair by
 * moving it up past costlier parents, and Pop takes the root and refills it by sifting the last
 * pair down. Costs and node ids sit in two parallel arrays that always move together, so slot i of
 * each describes one entry.
 */
using System;

namespace ValheimNavigator
{
    /// <summary>Array-backed binary min-heap of (cost, node) pairs.</summary>
    internal sealed class MinHeap
    {
        private float[] _f = new float[256];
        private int[] _c = new int[256];
        private int _count;

        internal int Count
        {
            get { return _count; }
        }

        internal void Clear()
        {
            _count = 0;
        }

        internal void Push(float f, int c)
        {
            // Both arrays double together when full, so a push onto 256 entries grows them to 512.
            if (_count == _f.Length)
            {
                Array.Resize(ref _f, _count * 2);
                Array.Resize(ref _c, _count * 2);
            }
            var hf = _f;
            var hc = _c;
            var i = _count++;
            while (i > 0)
            {
                var parent = (i - 1) / 2;
                // Equal cost stops the climb, so a new entry never moves above an older one of the
                // same cost.
                if (hf[parent] <= f)
                    break;
                hf[i] = hf[parent];
                hc[i] = hc[parent];
                i = parent;
            }
            hf[i] = f;
            hc[i] = c;
        }

        internal (float cost, int node) Pop()
        {
            var hf = _f;
            var hc = _c;
            var top = (hf[0], hc[0]);
            // Slot last now lies outside the heap, which is why the child tests below use < last.
            var last = --_count;
            if (last > 0)
            {
                // Sift the former last element down from the root.
                var lastF = hf[last];
                var lastC = hc[last];
                var i = 0;
                while (true)
                {
                    var left = 2 * i + 1;
                    var right = left + 1;
                    var smallest = i;
                    var smallestF = lastF;
                    if (left < last && hf[left] < smallestF)
                    {
                        smallest = left;
                        smallestF = hf[left];
                    }
                    if (right < last && hf[right] < smallestF)
                    {
                        smallest = right;
                    }
                    if (smallest == i)
                        break;
                    hf[i] = hf[smallest];
                    hc[i] = hc[smallest];
                    i = smallest;
                }
                hf[i] = lastF;
                hc[i] = lastC;
            }
            return top;
        }
    }
}
