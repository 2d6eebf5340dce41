/*
 * Gives the planner one walking height per point, snapped to an even-metre grid. Detail reports
 * whether terrain data or location shaping exists there.
 */
using UnityEngine;

namespace ValheimNavigator
{
    /// <summary>
    /// Shared ground-height lookup for the route planner, sampled on a ~2 m grid.
    /// Recorded heights are used first; otherwise the stored base height, the
    /// forward-modelled <see cref="FineTerrain"/> or the replayed builder is used,
    /// shaped by locations and then adjusted by terrain edits.
    /// </summary>
    internal static class RouteGround
    {
        internal const float SampleMeters = 2f;

        /// <summary>True if terrain data exists here, or a location created ground here.</summary>
        internal static bool Detail(float x, float z)
        {
            // Zones are 64 m wide and centred on multiples of 64, so x = 40 gives 72/64 floored =
            // 1, and x = -40 gives -1.
            return TerrainEdits.HasData(x, z)
                || LocationShaping.ZoneMods(
                       Mathf.FloorToInt((x + 32f) / 64f),
                       Mathf.FloorToInt((z + 32f) / 64f)) != null;
        }

        /// <summary>
        /// Walking height at a point: a recorded height if there is one; otherwise
        /// the base height, shaped by locations first and then raised or lowered
        /// by the terrain edit at that point.
        /// </summary>
        internal static float Height(WorldGenerator world, float x, float z)
        {
            // Halving, rounding and doubling snaps to the nearest even metre: x = 3.2 gives 1.6,
            // rounded 2, so nx = 4.
            int nx = Mathf.RoundToInt(x * 0.5f) * 2, nz = Mathf.RoundToInt(z * 0.5f) * 2;
            // A recorded height is returned as is, skipping shaping and edits.
            if (TerrainEdits.VisitedAt(nx, nz, out float vh))
                return vh;
            // Stored base first, then the modelled terrain, then the replayed builder.
            float h;
            if (!RouteStore.FineBase(nx, nz, out h, out _)
                && !FineTerrain.TryBase(nx, nz, out h))
                h = FineBuilder.PointHeight(world, nx, nz);
            // Shaping applies to every base source, and the edit offset is added afterwards.
            h = LocationShaping.Shape(nx, nz, h);
            if (TerrainEdits.At(nx, nz, out float d, out _))
                h += d;
            return h;
        }
    }
}
