/*
 * Keeps a spatial index of the spheres that loaded Demister objects clear, bucketed into 128-unit
 * square cells of x and z. Frame rebuilds the whole index at most once per RouteRefresh seconds
 * (at least 5), or at once when WorldGenerator.instance changes. It then swaps in the new
 * dictionary and marks TerrainOverlay dirty only when a summed hash of positions and radii
 * changes. Clear answers a point query by testing only the areas stored in that point's cell.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimNavigator
{
    internal static class MistClearings
    {
        private struct Area
        {
            internal Vector3 Position;
            internal float Radius;
        }

        /// <summary>
        /// Each area is listed in every cell its bounding square overlaps, so a query needs to read
        /// only one cell.
        /// </summary>
        private static Dictionary<long, List<Area>> Areas = new Dictionary<long, List<Area>>();

        private static float _next;

        /// <summary>
        /// Holds the sum of position and radius hashes from the last rebuild; an order change alone
        /// leaves it unchanged.
        /// </summary>
        private static int _signature;

        private static WorldGenerator _world;

        /// <summary>
        /// Puts x in the high 32 bits and z, cast to uint, in the low bits, so a negative z doesn't
        /// sign-extend over x. For example, Key(1, -1) is 0x1_FFFFFFFF.
        /// </summary>
        private static long Key(int x, int z) { return ((long)x << 32) | (uint)z; }

        internal static void Frame()
        {
            // With the setting off, the last index stays in place and Clear keeps answering from
            // it.
            if (!Settings.Mist.Value || (Time.unscaledTime < _next && ReferenceEquals(_world, WorldGenerator.instance))) return;
            _world = WorldGenerator.instance;
            _next = Time.unscaledTime + Mathf.Max(5f, Settings.RouteRefresh.Value);
            Dictionary<long, List<Area>> found = new Dictionary<long, List<Area>>();
            int signature = 0;
            int sources = 0;
            foreach (Demister smoke in Demister.GetDemisters())
            {
                if (smoke == null || smoke.m_forceField == null) continue;
                Area area = new Area { Position = smoke.transform.position, Radius = smoke.m_forceField.endRange };
                if (area.Radius <= 0f) continue;
                sources++;
                signature += area.Position.GetHashCode() ^ area.Radius.GetHashCode();
                // For example, a source at x 200 with radius 60 spans 140..260, so
                // floor(140/128)=1 and floor(260/128)=2, covering cells 1 and 2.
                int left = Mathf.FloorToInt((area.Position.x - area.Radius) / 128f), right = Mathf.FloorToInt((area.Position.x + area.Radius) / 128f);
                int bottom = Mathf.FloorToInt((area.Position.z - area.Radius) / 128f), top = Mathf.FloorToInt((area.Position.z + area.Radius) / 128f);
                for (int z = bottom; z <= top; z++)
                    for (int x = left; x <= right; x++)
                    {
                        long key = Key(x, z);
                        List<Area> list;
                        if (!found.TryGetValue(key, out list))
                        {
                            list = new List<Area>();
                            found.Add(key, list);
                        }
                        list.Add(area);
                    }
            }
            // The new dictionary is swapped in only after it is fully built, even when the
            // signature then turns out unchanged.
            Areas = found;
            if (_signature == signature) return;
            _signature = signature;
            TerrainOverlay.Dirty();
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("mist clearing sources updated, " + sources + " loaded sources");
        }

        internal static bool Clear(float x, float y, float z)
        {
            List<Area> list;
            if (!Areas.TryGetValue(Key(Mathf.FloorToInt(x / 128f), Mathf.FloorToInt(z / 128f)), out list)) return false;
            Vector3 at = new Vector3(x, y, z);
            foreach (Area area in list)
                if ((area.Position - at).sqrMagnitude < area.Radius * area.Radius) return true;
            return false;
        }
    }
}
