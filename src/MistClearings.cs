/*
 * Keeps a spatial index of the demisters currently loaded, each treated as a sphere of its force
 * field's end range, and answers whether a point lies inside any of them. Frame rebuilds the index
 * on a timer into a new dictionary of 128-unit XZ buckets and swaps it in whole. It marks the
 * terrain overlay dirty only when a summary of the sources has changed. Clear checks only the
 * point's own bucket, which holds every area whose bounding square reaches it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimNavigator
{
    /// <summary>Finds mist-clearing area sources loaded in the world (demisters) and exposes
    /// their footprints so the terrain overlay can shade the cleared land.</summary>
    internal static class MistClearings
    {
        private struct Area { internal Vector3 Position; internal float Radius; }

        private const float Bucket = 128f;
        private static Dictionary<long, List<Area>> Areas = new Dictionary<long, List<Area>>();
        private static float _next;
        private static int _signature;
        private static WorldGenerator _world;

        /// <summary>
        /// x fills the high 32 bits and z the low 32. The uint cast stops a negative z from
        /// sign-extending over x, so (3, -1) and (-1, -1) get different keys.
        /// </summary>
        private static long Key(int x, int z) { return ((long)x << 32) | (uint)z; }

        internal static void Frame()
        {
            // While the setting is off, the last grid stays in place and is not rescanned.
            if (!Settings.Mist.Value) return;
            // Rescanned only every few seconds, or at once when the world changes.
            if (Time.unscaledTime < _next && _world == WorldGenerator.instance) return;
            _world = WorldGenerator.instance;
            // Rescans are at least 5 seconds apart, or RouteRefresh seconds when that is larger.
            _next = Time.unscaledTime + Mathf.Max(5f, Settings.RouteRefresh.Value);

            var grid = new Dictionary<long, List<Area>>();
            int signature = 0;
            int sources = 0;
            foreach (Demister d in Demister.GetDemisters())
            {
                if (d == null || d.m_forceField == null) continue;
                var area = new Area
                {
                    Position = d.transform.position,
                    Radius = d.m_forceField.endRange
                };
                if (area.Radius <= 0f) continue;
                sources++;
                // Addition makes the signature independent of the order in which GetDemisters
                // returns sources.
                signature = unchecked(signature + (area.Position.GetHashCode() ^ area.Radius.GetHashCode()));
                // Register the source into every grid bucket its radius spans, so lookup is O(1).
                int minX = Mathf.FloorToInt((area.Position.x - area.Radius) / Bucket);
                int maxX = Mathf.FloorToInt((area.Position.x + area.Radius) / Bucket);
                int minZ = Mathf.FloorToInt((area.Position.z - area.Radius) / Bucket);
                int maxZ = Mathf.FloorToInt((area.Position.z + area.Radius) / Bucket);
                for (int z = minZ; z <= maxZ; z++)
                {
                    for (int x = minX; x <= maxX; x++)
                    {
                        long key = Key(x, z);
                        if (!grid.TryGetValue(key, out List<Area> list))
                        {
                            list = new List<Area>();
                            grid[key] = list;
                        }
                        list.Add(area);
                    }
                }
            }
            // Replacing the reference rather than the contents means Clear always reads a complete
            // grid.
            Areas = grid;

            // Only rebuild the overlay when the sources really changed.
            if (_signature != signature)
            {
                _signature = signature;
                TerrainOverlay.Dirty();
                if (Plugin.LogCounters.Value)
                    Plugin.Log.LogInfo($"mist clearing sources updated, {sources} loaded sources");
            }
        }

        /// <summary>True when a cleared area covers this point.</summary>
        internal static bool Clear(float x, float y, float z)
        {
            if (!Areas.TryGetValue(Key(Mathf.FloorToInt(x / Bucket), Mathf.FloorToInt(z / Bucket)), out List<Area> areas)) return false;
            var at = new Vector3(x, y, z);
            foreach (Area area in areas)
            {
                // Distance is full 3D and the test is strict, so a point exactly on the radius is
                // not cleared.
                if ((area.Position - at).sqrMagnitude < area.Radius * area.Radius) return true;
            }
            return false;
        }
    }
}
