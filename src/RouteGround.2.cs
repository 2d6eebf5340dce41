using UnityEngine;
namespace ValheimNavigator
{
    // The ground the walked route stays on, sampled on a two-metre grid.
    internal static class RouteGround
    {
        internal const float SampleMeters = 2f;

        // Whether this point has detailed ground to read: terrain edits there,
        // or location shaping in its zone.
        internal static bool Detail(float x, float z)
        {
            // Zones are 64 m wide and centred on multiples of 64, so x = 33 falls in zone 1 and x
            // = 31 in zone 0.
            return TerrainEdits.HasData(x, z) || LocationShaping.ZoneMods(Mathf.FloorToInt((x + 32f) / 64f), Mathf.FloorToInt((z + 32f) / 64f)) != null;
        }

        // Visited ground first; otherwise the base height (cached or from the
        // generator), shaped by locations, plus any terrain edit there.
        internal static float Height(WorldGenerator world, float x, float z)
        {
            // Snaps to the nearest even metre: 3.2 becomes 4. Ties round to even, so 1 becomes 0
            // and 3 becomes 4.
            int sx = Mathf.RoundToInt(x * 0.5f) * 2;
            int sz = Mathf.RoundToInt(z * 0.5f) * 2;
            float visited;
            if(TerrainEdits.VisitedAt(sx, sz, out visited)) return visited;
            float baseHeight;
            if(!FineTerrain.TryBase(sx, sz, out baseHeight)) baseHeight = FineBuilder.PointHeight(world, sx, sz);
            baseHeight = LocationShaping.Shape(sx, sz, baseHeight);
            float mod;
            byte paint;
            // The edit is added after location shaping.
            if(TerrainEdits.At(sx, sz, out mod, out paint)) baseHeight += mod;
            return baseHeight;
        }
    }
}
