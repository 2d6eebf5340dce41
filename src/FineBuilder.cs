/*
 * Fills 128 by 128 cell terrain tiles from the world generator, with cells 2 metres apart over 256
 * metres. The biomes at zone corners, spaced 64 apart and offset by 32, are read once per tile
 * into a 6 by 6 grid. Each cell's height is then a smoothstep-weighted bilinear blend of the
 * heights of its four corner biomes at that point. Build fills a whole FineTile and can be
 * cancelled between rows, Coarse fills caller arrays at every step-th cell, and PointHeight
 * answers single points through a per-thread corner cache. Build and Coarse both overwrite the
 * instance's corner grid, so one instance must not run them concurrently.
 */
using System;
using UnityEngine;

namespace ValheimNavigator
{
    // Builds terrain tiles from the world generator, blending the biome heights
    // of the four surrounding 64 metre zone corners the way the game does.
    internal sealed class FineBuilder
    {
        /// <summary>
        /// A tile reaches cx = cornerX + 4, and each cell also reads the next corner east and
        /// north, so six corners per side are needed. For x0 = 0, cornerX is 0, and the last cell,
        /// x = 254, gives cx = FloorDiv(286, 64) = 4, which reads corners 4 and 5.
        /// </summary>
        const int Corners = 6;

        readonly WorldGenerator _world;
        /// <summary>
        /// Called once per sample with x, z, the blended height and the cell's biome; only the r, g
        /// and b of the colour it returns are stored.
        /// </summary>
        readonly Func<float, float, float, Heightmap.Biome, Color> _mask;

        /// <summary>
        /// A per-thread, direct-mapped cache used by PointHeight. It holds the key of each slot,
        /// the four corner biomes of each slot, and the world they were read from.
        /// </summary>
        [ThreadStatic]
        static long[] _cornerKeys;
        [ThreadStatic]
        static Heightmap.Biome[] _cornerBiomes;
        [ThreadStatic]
        static WorldGenerator _cornerWorld;
        const int CornerSlots = 1024;

        /// <summary>
        /// The corner grid is row-major: the row follows z and the column follows x.
        /// </summary>
        readonly Heightmap.Biome[] _corner = new Heightmap.Biome[Corners * Corners];
        /// <summary>
        /// Holds smoothstep weights indexed by half of a sample's even offset from its west or
        /// south corner. Offsets run from 0 to 62, so 32 entries are enough.
        /// </summary>
        readonly float[] _weight = new float[32];

        internal FineBuilder(WorldGenerator world, Func<float, float, float, Heightmap.Biome, Color> mask)
        {
            _world = world;
            _mask = mask;
            // Entry i is SmoothStep(0, 1, i / 32). An offset of 32 gives i = 16 and a weight of
            // 0.5.
            for (int i = 0; i < _weight.Length; i++)
                _weight[i] = DUtils.SmoothStep(0f, 1f, (float)(i * 2 / 64d));
        }

        /// <summary>
        /// Returns false when cancelled reports true at the start of a row. In that case the tile
        /// keeps its new X and Z but is only partly written.
        /// </summary>
        internal bool Build(int tx, int tz, FineTile tile, Func<bool> cancelled)
        {
            tile.X = tx;
            tile.Z = tz;
            int x0 = tx * 256;
            int z0 = tz * 256;
            // Corner cx sits at x = cx * 64 - 32, so FloorDiv(x + 32, 64) picks the corner at or
            // west of x. For x = -40 that is -1, the corner at -96, with the next one at -32.
            int cornerX = FloorDiv(x0 + 32, 64);
            int cornerZ = FloorDiv(z0 + 32, 64);
            for (int row = 0; row < Corners; row++)
                for (int col = 0; col < Corners; col++)
                    _corner[row * Corners + col] = _world.GetBiome(
                        (cornerX + col) * 64 - 32, (cornerZ + row) * 64 - 32, 0.02f, false);

            for (int row = 0; row < FineTile.Cells; row++)
            {
                if (cancelled())
                    return false;
                int z = z0 + row * 2;
                int cz = FloorDiv(z + 32, 64);
                // The offset from the corner is even because z0 is a multiple of 256 and rows step
                // by 2, so halving it indexes the table exactly.
                float weightZ = _weight[(z + 32 - cz * 64) / 2];
                int rowBase = (cz - cornerZ) * Corners;
                for (int col = 0; col < FineTile.Cells; col++)
                {
                    int x = x0 + col * 2;
                    int cx = FloorDiv(x + 32, 64);
                    float weightX = _weight[(x + 32 - cx * 64) / 2];
                    // This is the index of the south-west corner in the 6 by 6 grid. Adding 1
                    // gives the east neighbour, and adding Corners gives the corner one row north.
                    int corner = rowBase + cx - cornerX;
                    float height = Height(_corner[corner], _corner[corner + 1],
                        _corner[corner + Corners], _corner[corner + Corners + 1],
                        x, z, weightX, weightZ);
                    // The cell's own biome is used for the mask and the stored biome byte,
                    // separately from the corner biomes that shape the height.
                    Heightmap.Biome biome = _world.GetBiome(x, z, 0.02f, false);
                    Color mask = _mask(x, z, height, biome);
                    int cell = row * FineTile.Cells + col;
                    tile.Height[cell] = FineTerrain.Quantize(height);
                    tile.Biome[cell] = FineTerrain.BiomeByte(biome);
                    tile.Mask[cell * 3] = Byte(mask.r);
                    tile.Mask[cell * 3 + 1] = Byte(mask.g);
                    tile.Mask[cell * 3 + 2] = Byte(mask.b);
                }
            }
            return true;
        }

        // A tile sampled every step cells, into caller-owned arrays.
        internal void Coarse(int tx, int tz, int step, short[] height, byte[] mask)
        {
            // cells is 128 / step. The height array needs cells * cells entries and the mask array
            // three times that, so step 4 gives 32 by 32 samples 8 apart. Unlike Build, there is
            // no cancel check and no biome is stored.
            int cells = FineTile.Cells / step;
            int x0 = tx * 256;
            int z0 = tz * 256;
            int cornerX = FloorDiv(x0 + 32, 64);
            int cornerZ = FloorDiv(z0 + 32, 64);
            for (int row = 0; row < Corners; row++)
                for (int col = 0; col < Corners; col++)
                    _corner[row * Corners + col] = _world.GetBiome(
                        (cornerX + col) * 64 - 32, (cornerZ + row) * 64 - 32, 0.02f, false);

            for (int row = 0; row < cells; row++)
            {
                int z = z0 + row * step * 2;
                int cz = FloorDiv(z + 32, 64);
                float weightZ = _weight[(z + 32 - cz * 64) / 2];
                int rowBase = (cz - cornerZ) * Corners;
                for (int col = 0; col < cells; col++)
                {
                    int x = x0 + col * step * 2;
                    int cx = FloorDiv(x + 32, 64);
                    float weightX = _weight[(x + 32 - cx * 64) / 2];
                    int corner = rowBase + cx - cornerX;
                    float level = Height(_corner[corner], _corner[corner + 1],
                        _corner[corner + Corners], _corner[corner + Corners + 1],
                        x, z, weightX, weightZ);
                    Color colour = _mask(x, z, level, _world.GetBiome(x, z, 0.02f, false));
                    int cell = row * cells + col;
                    height[cell] = FineTerrain.Quantize(level);
                    mask[cell * 3] = Byte(colour.r);
                    mask[cell * 3 + 1] = Byte(colour.g);
                    mask[cell * 3 + 2] = Byte(colour.b);
                }
            }
        }

        float Height(Heightmap.Biome b0, Heightmap.Biome b1, Heightmap.Biome b2, Heightmap.Biome b3,
            float x, float z, float tx, float tz)
        {
            // Passes the instance's world to the static blend.
            return Blend(_world, b0, b1, b2, b3, x, z, tx, tz);
        }

        // Each distinct biome's height is asked for once.
        static float Blend(WorldGenerator world, Heightmap.Biome b0, Heightmap.Biome b1,
            Heightmap.Biome b2, Heightmap.Biome b3, float x, float z, float tx, float tz)
        {
            Color unused;
            float h0 = world.GetBiomeHeight(b0, x, z, out unused, false, true);
            // When all four corners share one biome, one height call is enough and no blending is
            // done.
            if (b2 == b0 && b1 == b0 && b3 == b0)
                return h0;
            float h1 = b1 == b0 ? h0 : world.GetBiomeHeight(b1, x, z, out unused, false, true);
            float h2 = b2 == b0 ? h0
                : b2 == b1 ? h1
                : world.GetBiomeHeight(b2, x, z, out unused, false, true);
            float h3 = b3 == b0 ? h0
                : b3 == b1 ? h1
                : b3 == b2 ? h2
                : world.GetBiomeHeight(b3, x, z, out unused, false, true);
            // tx blends west to east within each row, b0 to b1 and b2 to b3, and tz then blends
            // the two rows. With both weights at 0 the result is h0.
            return DUtils.Lerp(DUtils.Lerp(h0, h1, tx), DUtils.Lerp(h2, h3, tx), tz);
        }

        // The height at one point, with the zone corner biomes kept in a small
        // per-thread cache.
        internal static float PointHeight(WorldGenerator world, int x, int z)
        {
            int cx = FloorDiv(x + 32, 64);
            int cz = FloorDiv(z + 32, 64);
            // ThreadStatic fields start null on every thread, so each thread builds its own cache
            // here, and builds it again when asked about a different world.
            if (_cornerKeys == null || !ReferenceEquals(_cornerWorld, world))
            {
                _cornerKeys = new long[CornerSlots];
                _cornerBiomes = new Heightmap.Biome[CornerSlots * 4];
                for (int i = 0; i < CornerSlots; i++)
                    _cornerKeys[i] = long.MinValue;
                _cornerWorld = world;
            }

            // The key packs cx into the high 32 bits and cz, as unsigned, into the low bits, so
            // different corner pairs never share a key.
            long key = (long)cx << 32 ^ (uint)cz;
            // Hashes the corner pair to one of 1024 slots. A pair that lands on an occupied slot
            // replaces its old entry.
            int slot = (int)((uint)(cx * 73856093 ^ cz * 19349663) % CornerSlots);
            if (_cornerKeys[slot] != key)
            {
                _cornerKeys[slot] = key;
                _cornerBiomes[slot * 4] = world.GetBiome(cx * 64 - 32, cz * 64 - 32, 0.02f, false);
                _cornerBiomes[slot * 4 + 1] = world.GetBiome((cx + 1) * 64 - 32, cz * 64 - 32, 0.02f, false);
                _cornerBiomes[slot * 4 + 2] = world.GetBiome(cx * 64 - 32, (cz + 1) * 64 - 32, 0.02f, false);
                _cornerBiomes[slot * 4 + 3] = world.GetBiome((cx + 1) * 64 - 32, (cz + 1) * 64 - 32, 0.02f, false);
            }

            // The weights are computed directly rather than from the table, so odd coordinates
            // work too. For x = 0, cx is 0, the offset is 32 and tx is 0.5.
            float tx = DUtils.SmoothStep(0f, 1f, (float)((x + 32 - cx * 64) / 64d));
            float tz = DUtils.SmoothStep(0f, 1f, (float)((z + 32 - cz * 64) / 64d));
            return Blend(world, _cornerBiomes[slot * 4], _cornerBiomes[slot * 4 + 1],
                _cornerBiomes[slot * 4 + 2], _cornerBiomes[slot * 4 + 3], x, z, tx, tz);
        }

        static byte Byte(float v)
        {
            // Clamps to 0..1 and rounds, so 0.5 becomes 128.
            return (byte)(Mathf.Clamp01(v) * 255f + 0.5f);
        }

        internal static int FloorDiv(int a, int b)
        {
            // Rounds toward negative infinity for positive b, where C# division rounds toward
            // zero: -8 / 64 gives -1 here rather than 0.
            if (a < 0)
                return -((-a + b - 1) / b);
            return a / b;
        }
    }
}
