/*
 * Picks the closest unfinished entry to a position and reports its distance, its compass direction
 * and how many entries are done or still open.
 */
using System;
using System.Collections.Generic;

namespace ValheimNavigator {
internal static class Nearest {
    static readonly string[] Winds = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };

    internal static string Direction(float dx, float dz) {
        // Atan2(dx, dz) makes +z north at 0° and +x east at 90°. For dx 1 and dz 1 the angle is
        // 45, which gives NE; 359° rounds to 8, and % 8 wraps it to N.
        double degrees = Math.Atan2(dx, dz) * 180.0 / Math.PI;
        if (degrees < 0.0) degrees += 360.0;
        return Winds[(int) Math.Round(degrees / 45.0) % 8];
    }

    internal static float Distance(float dx, float dz) { return (float) Math.Sqrt(dx * dx + dz * dz); }

    internal static Found Find(IList<Entry> items, float x, float z, Func<Entry, bool> excluded) {
        Entry best = null;
        float bestDistance = float.MaxValue;
        int left = 0;
        int done = 0;
        for (int i = 0; i < items.Count; i++) {
            Entry item = items[i];
            if (item.Done) { done++; continue; }
            // Excluded entries count neither as left nor as done.
            if (excluded != null && excluded(item)) continue;
            left++;
            float dx = item.X - x;
            float dz = item.Z - z;
            float squared = dx * dx + dz * dz;
            // Squared distances are compared, and only the winner's distance is square-rooted.
            if (squared < bestDistance) { bestDistance = squared; best = item; }
        }
        if (best == null) return null;
        return new Found {
            Entry = best,
            Distance = (float) Math.Sqrt(bestDistance),
            Direction = Direction(best.X - x, best.Z - z),
            Left = left,
            Done = done
        };
    }
}

internal sealed class Found {
    internal Entry Entry;
    internal float Distance;
    internal string Direction;
    internal int Left;
    internal int Done;
}
}
