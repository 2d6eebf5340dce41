/*
 * Builds, caches and serves a grid of 2 m heights, biomes and map colours for the world, in 256 m
 * tiles, plus an 8 m overview picture of the whole world. Tick runs on the game's main thread and
 * starts a run for each world. The run's Open thread reads or clears the disk cache and then
 * launches worker threads. Each worker asks Pick, under Gate, for the nearest tile still needed,
 * then builds it, reads it from disk, or marks it deep water and draws its overview from coarse
 * heights. Start and Stop bump generation, and a worker drops its result once generation differs
 * from the value it started with. Kept holds tiles in memory up to a byte limit and evicts the
 * tiles farthest from the map focus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNavigator
{
    internal static class FineTerrain
    {
        /// <summary>
        /// a tile is 256 m square, so at 2 m a cell it is the 128 by 128 grid that the literal 128
        /// stands for throughout; the 64 m zone is the margin Deep checks around a tile
        /// </summary>
        internal const int TileMeters = 256;
        internal const int ZoneMeters = 64;
        internal const int CellMeters = 2;
        /// <summary>
        /// heights are kept as shorts counting 0.02 m steps (see Quantize), which gives a range of
        /// about plus or minus 655 m
        /// </summary>
        internal const float HeightStep = 0.02f;                 // 16 bit heights
        /// <summary>
        /// Deep subtracts a further 3 m, so a tile is deep only where every sample lies more than 8
        /// m under the water line
        /// </summary>
        private const float DeepWater = 5f;                      // how far under the water line a deep tile stays
        /// <summary>
        /// 84 tiles a side gives 7056 tiles, with tile coordinates running from -42 to 41 and
        /// ordered as Index shows
        /// </summary>
        private const int Half = 42;                             // the world is about this many tiles out from the centre
        private const int Side = Half * 2;
        /// <summary>
        /// written into every tile header and into the cache key; a file with another value fails
        /// Decode, and another key empties the folder
        /// </summary>
        private const int FileVersion = 1;
        private const int AroundTiles = 4;                       // what the status line counts around you
        private const float StatusSeconds = 1f;
        private const float LogSeconds = 30f;

        /// <summary>
        /// Unknown is not yet decided, Water is a deep tile with no fine data, Built exists on disk
        /// or was built this run, Working has been taken by a worker, and Outside lies beyond the
        /// world circle and is never worked
        /// </summary>
        private enum State : byte { Unknown, Water, Built, Working, Outside }

        /// <summary>
        /// buffers for one worker, reused for every tile it builds, encodes or decodes; Raw holds
        /// 98304 bytes, two for the height, one for the biome and three for the mask colour of each
        /// of the 16384 cells
        /// </summary>
        private sealed class Scratch
        {
            internal readonly FineTile Tile = new FineTile();
            internal readonly byte[] Raw = new byte[128 * 128 * 2 + 128 * 128 + 128 * 128 * 3];
            internal readonly MemoryStream Output = new MemoryStream(128 * 128 * 3);
            // one overview tile of pixels
            internal readonly short[] WaterHeight = new short[OverviewPerTile * OverviewPerTile];
            internal readonly byte[] WaterMask = new byte[OverviewPerTile * OverviewPerTile * 3];
        }

        /// <summary>
        /// Gate guards States, Kept, Loading, generation and the counters; SaveGate only keeps two
        /// writers of water.bin apart
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly object SaveGate = new object();
        private static readonly State[] States = new State[Side * Side];
        /// <summary>
        /// keys are Index values, and Keep evicts entries whenever their bytes pass limit
        /// </summary>
        private static readonly Dictionary<int, FineTile> Kept = new Dictionary<int, FineTile>();   // read and built tiles in memory, possibly fewer than all tiles
        /// <summary>
        /// a tile in this set is not picked again until its read, or its water overview, removes it
        /// </summary>
        private static readonly HashSet<int> Loading = new HashSet<int>();                          // a tile is being read from the disk

        internal static string Status { get { return status; } }
        internal static string Folder
        {
            // null while no run is active, so callers never get the folder of a world that was
            // left
            get { return world != null ? folder : null; }
        }
        internal static float Progress { get { return progress; } }

        private static WorldGenerator world;
        /// <summary>
        /// set by the Open thread once the cache has been read; until then Pick hands out nothing
        /// </summary>
        private static volatile bool opened;
        /// <summary>
        /// bumped by Start and by Stop; a worker compares it against the value it was started with
        /// and quits once they differ
        /// </summary>
        private static int generation;
        private static int threads;
        /// <summary>
        /// bytes of kept tiles allowed, recomputed on every Tick from the setting in MB
        /// </summary>
        private static long limit;
        private static float water;                              // zone system water level
        private static string folder;
        /// <summary>
        /// written by the main thread in Focus and read by the workers in Pick and Keep to rank
        /// tiles by distance
        /// </summary>
        private static volatile float focusX, focusZ;
        /// <summary>
        /// -1 when no run is active, otherwise 0 to 1
        /// </summary>
        private static float progress = -1f;

        // what the status line can tell the player
        private static int inside, decided, built, fresh, waterTiles;
        /// <summary>
        /// newWater counts the water tiles found since water.bin was last saved
        /// </summary>
        private static int diskReads, newWater, failedWrites;
        private static double buildMilliseconds;
        private static System.Diagnostics.Stopwatch clock;
        /// <summary>
        /// writeWarned lets only the first failure be logged, since nothing resets it; maskFailed
        /// keeps Tick from starting again once the mask could not be read
        /// </summary>
        private static bool complete, writeWarned, maskFailed;
        private static float nextStatus, nextLog;
        private static string status;

        internal const string OffStatus = "Detailed terrain map is off, the regular map is shown";
        internal const string OffNote = "DetailedTerrain is off in the cfg (section 09 - Performance), so the map uses the game's regular 12 m data. Set it to true for the 2 m map. Files built earlier stay in BepInEx\\cache\\ValheimNavigator until you delete that folder.";

        // the game's map look, read once from Minimap.GetMaskColor
        private static Func<float, float, float, Heightmap.Biome, Color> maskOf;

        // one map pixel per 8 m for the whole world, filled from each fine tile and from the coarse
        // heights under deep water, so the map has a picture where no fine tile is kept in memory
        internal const int OverviewMeters = 8;                                                                              // 8 m
        /// <summary>
        /// the overview pixel for world x is FloorDiv(x, 8) + 42 * 32, so x = 0 lands on pixel
        /// 1344, the middle of 2688
        /// </summary>
        internal const int OverviewPerTile = FineTerrain.TileMeters / FineTerrain.OverviewMeters;                           // 32 pixels a tile edge
        internal const int OverviewSide = Half * FineTerrain.OverviewPerTile * 2;                                           // 2688 pixels a world edge
        /// <summary>
        /// allocated once and reused across worlds; the flags in overviewReady decide which pixels
        /// may be read
        /// </summary>
        internal static short[] OverviewHeight;
        internal static byte[] OverviewMask;
        /// <summary>
        /// one flag per tile, set once that tile's 32 by 32 overview pixels are written
        /// </summary>
        private static bool[] overviewReady;
        private static int overviewTiles;
        /// <summary>
        /// incremented each time a tile is kept or a tile's overview is filled
        /// </summary>
        internal static int KeptVersion;
        /// <summary>
        /// 1000 is larger than any tile distance in the 84 by 84 grid, which is about 119 at most,
        /// so any penalised tile ranks after every unpenalised one
        /// </summary>
        private const float OverviewOnlyPenalty = 1000f;         // a tile wanted only for its overview comes after the others

        /// <summary>
        /// divides by the 0.02 m step, rounds and clamps to the short range; for example, 12.345 m
        /// gives 617.25, stored as 617
        /// </summary>
        internal static short Quantize(float h) { return (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, Math.Round(h / HeightStep))); }
        /// <summary>
        /// gives one plus the index of the flag's highest set bit, so 1 gives 1, 4 gives 3 and 0
        /// gives 0; BiomeOf turns 3 back into 4, and a value with several bits set keeps only its
        /// highest bit
        /// </summary>
        internal static byte BiomeByte(Heightmap.Biome biome)
        {
            int bits = (int)biome;
            int i = 0;
            for (; bits != 0; bits >>= 1) { i++; }
            return (byte)i;
        }
        internal static Heightmap.Biome BiomeOf(byte biome) { return biome == 0 ? 0 : (Heightmap.Biome)(1 << (biome - 1)); }

        // a tile for the route map, from any thread: the kept one, else its file decoded into a
        // new tile through raw, else null
        internal static FineTile ForRoute(int tx, int tz, byte[] raw)
        {
            FineTile tile = Tile(tx, tz);
            if (tile != null || folder == null) { return tile; }
            try
            {
                string path = TilePath(tx, tz);
                if (!File.Exists(path)) { return null; }
                tile = new FineTile();
                return Decode(File.ReadAllBytes(path), tile, raw) && tile.X == tx && tile.Z == tz ? tile : null;
            }
            catch (IOException) { return null; }
        }

        // called from the map's update loop, stops when the player or the world are gone
        internal static void Tick()
        {
            WorldGenerator here = WorldGenerator.instance;
            // a run is wanted only while the plugin and the setting are on, the mask has been
            // read, and the game has a world generator and a map
            var wanted = Plugin.Enabled.Value && Settings.FineTerrain.Value && !maskFailed && here != null && Minimap.instance != null;
            // another world or a changed thread count stops the run, and the next line starts a
            // new one in the same call when a local player is present
            if (world != null && (!wanted || here != world || threads != Settings.FineThreads.Value)) { Stop(); }
            if (world == null && wanted && Player.m_localPlayer != null) { Start(here); }
            if (world == null)
            {
                // with no run active, the status text says the setting is off, but only while the
                // plugin itself is on
                status = (Plugin.Enabled.Value && !Settings.FineTerrain.Value && here != null) ? FineTerrain.OffStatus : null;
                progress = -1f;
                return;
            }
            // for example, 256 MB is 268435456 bytes, which is room for 2730 tiles of 98304 bytes
            limit = Settings.FineMemoryMB.Value * 1024L * 1024L;
            Focus();
            TerrainEdits.Tick();
            LocationShaping.Tick();
            // the status line and its logging are refreshed at most once a second
            if (Time.unscaledTime >= nextStatus) { nextStatus = Time.unscaledTime + StatusSeconds; UpdateStatus(); }
        }

        // the centre of the big map, or the player when the map is small
        private static void Focus()
        {
            var m = Minimap.instance;
            var img = m.m_mapImageLarge;
            if (m.m_mode == Minimap.MapMode.Large && img != null)
            {
                // the visible part of the map, uvRect runs 0 to 1 with the world origin in the middle
                Vector2 c = img.uvRect.center;
                float s = m.m_textureSize;
                // the offset of the centre from the texture middle in pixels, times the metres per
                // pixel; with 2048 pixels at 12 m each, a centre at 0.75 gives (1536 - 1024) * 12
                // = 6144 m
                focusX = (c.x * s - s / 2f) * m.m_pixelSize;
                focusZ = (c.y * s - s / 2f) * m.m_pixelSize;
            }
            else if (Player.m_localPlayer != null)
            {
                Vector3 p = Player.m_localPlayer.transform.position;
                focusX = p.x; focusZ = p.z;
            }
        }

        // the mask the game draws its map with, read once
        private static Func<float, float, float, Heightmap.Biome, Color> AccessMask(Minimap map)
        {
            // GetMaskColor is bound as an open instance delegate that takes the map first, then
            // closed over map by the lambda; any failure is logged and returns null
            Func<Minimap, float, float, float, Heightmap.Biome, Color> open;
            try
            {
                open = AccessTools.MethodDelegate<Func<Minimap, float, float, float, Heightmap.Biome, Color>>(
                    AccessTools.Method(typeof(Minimap), "GetMaskColor", new[] { typeof(float), typeof(float), typeof(float), typeof(Heightmap.Biome) }), null, true);
                return (x, z, height, biome) => open(map, x, z, height, biome);
            }
            catch (Exception e) { Plugin.Log.LogWarning("the detailed terrain map is off, the game's map mask could not be read: " + e.Message); return null; }
        }

        /// <summary>
        /// runs on the main thread: it reads the mask, resets the state under Gate, works out the
        /// folder and the key, then hands the disk work to a background thread
        /// </summary>
        private static void Start(WorldGenerator world)
        {
            maskOf = AccessMask(Minimap.instance);
            // maskFailed stops Tick from trying again on every frame
            if (maskOf == null) { maskFailed = true; status = null; return; }
            FineTerrain.world = world;
            threads = Settings.FineThreads.Value;
            // the water line that Deep measures against, or 30 m when there is no zone system
            water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            opened = false;
            // Open and its workers capture this value, so a later Stop or Start makes them quit
            int g = ++generation;
            // each overview buffer covers 2688 by 2688, about 7.2 million pixels, and is allocated
            // only on the first start
            if (OverviewHeight == null) { OverviewHeight = new short[OverviewSide * OverviewSide]; OverviewMask = new byte[OverviewSide * OverviewSide * 3]; }
            // anything still being read is from the world that was just left, it must not count there
            overviewReady = new bool[Side * Side];
            overviewTiles = 0;
            lock (Gate)
            {
                Kept.Clear();
                Loading.Clear();
                // the counters restart for the new world, and the cache read in Open adds its
                // tiles back
                failedWrites = newWater = diskReads = waterTiles = fresh = built = decided = inside = 0;
                buildMilliseconds = 0;
                complete = false;
                // the tiles the player can ever reach, the world circle
                float radius = 10500f;
                for (int tz = -Half; tz < Half; tz++)
                {
                    for (int tx = -Half; tx < Half; tx++)
                    {
                        // the point of the tile nearest the origin, clamped into the tile's span;
                        // tile 41 has its nearest x at 10496 and tile -42 at -10496, both under
                        // 10500, so the outermost tiles along an axis still count as inside
                        float nx = Mathf.Clamp(0f, tx * TileMeters, (tx + 1) * TileMeters);
                        float nz = Mathf.Clamp(0f, tz * TileMeters, (tz + 1) * TileMeters);
                        bool shown = nx * nx + nz * nz < radius * radius;
                        States[Index(tx, tz)] = shown ? State.Unknown : State.Outside;
                        if (shown) { inside++; }
                    }
                }
            }
            string name = world.m_world != null ? world.m_world.m_name : "world";
            int seed = world.m_world != null ? world.m_world.m_seed : 0;
            int version = world.m_world != null ? world.m_world.m_worldGenVersion : 0;
            // characters a file name cannot hold become underscores
            foreach (char c in Path.GetInvalidFileNameChars()) { name = name.Replace(c, '_'); }
            // file version, seed, world generator version and game version in the key, so a world with the same
            // name but another seed or another game version never trades tiles
            folder = Path.Combine(Paths.CachePath, "ValheimNavigator", name + "_" + seed, "fine");
            string key = FileVersion + " " + seed + " " + version + " " + Version.GetVersionString();
            clock = System.Diagnostics.Stopwatch.StartNew();
            nextLog = Time.unscaledTime + LogSeconds;
            int workers = threads;
            // copied to locals so the thread keeps this run's values even if the fields change
            // later
            var mask = maskOf;
            // reading the cache and launching the workers happen off the main thread
            var thread = new Thread(() => Open(g, key, world, workers, mask));
            thread.IsBackground = true;
            thread.Priority = System.Threading.ThreadPriority.BelowNormal;
            thread.Name = "ValheimNavigator fine terrain";
            thread.Start();
        }

        internal static void Stop()
        {
            // a second call returns at once, because world is already null
            if (world == null) { return; }
            // bumping generation under Gate makes every worker of this run stop at its next check
            // and drop what it holds
            lock (Gate) { generation++; }
            // water.bin is saved while folder still names this world
            SaveWater();
            if (Plugin.LogCounters.Value) { Plugin.Log.LogInfo("fine terrain stopped, " + Summary()); }
            // everything below is the state of the world that was left, none of it is wanted for the next
            lock (Gate) { Kept.Clear(); Loading.Clear(); }
            TerrainEdits.SaveVisited(folder);
            TerrainEdits.Clear(true);
            LocationShaping.Clear();
            // a null world marks the run as stopped, so Folder returns null and Tick may start a
            // new run
            world = null;
            status = null;
            progress = -1f;
        }

        // the tile grid lines up with the world like the game's map, tile (tx, tz) covers
        // x in [tx * 256, tx * 256 + 256) and z in [tz * 256, tz * 256 + 256), so a coordinate between 0 and
        // the world edge is at tx + Half
        private static int Index(int tx, int tz)
        {
            // for example, tile (-42, -42) gives 0 and tile (41, 41) gives 83 * 84 + 83 = 7055,
            // the last of 7056
            return (tz + Half) * Side + tx + Half;
        }

        // the overview height of the pixel a coordinate is in, pixel x is world x divided by 8, floored
        internal static bool Overview(int x, int z, out short height, out int cell)
        {
            height = 0;
            cell = -1;
            bool[] ready = overviewReady;
            if (ready == null) { return false; }
            // x = -1 floors to -1, plus 1344 gives pixel 1343, whose tile column 1343 / 32 = 41 is
            // tile -1; pixels of tiles not yet ready are refused, so leftovers from another world
            // never show
            int px = FineBuilder.FloorDiv(x, OverviewMeters) + Half * FineTerrain.OverviewPerTile;
            int pz = FineBuilder.FloorDiv(z, OverviewMeters) + Half * FineTerrain.OverviewPerTile;
            if (px < 0 || pz < 0 || px >= OverviewSide || pz >= OverviewSide) { return false; }
            if (!ready[pz / OverviewPerTile * Side + px / OverviewPerTile]) { return false; }
            cell = pz * OverviewSide + px;
            height = OverviewHeight[cell];
            return true;
        }

        // every fourth 2 m cell of a fine tile into the 8 m overview
        private static void FillOverview(int k, FineTile tile)
        {
            // k is an Index value, so tx and tz here run from 0 to 83
            int tx = k % Side, tz = k / Side;
            for (int pz = 0; pz < OverviewPerTile; pz++)
            {
                for (int px = 0; px < OverviewPerTile; px++)
                {
                    // takes the cell at every fourth column and row, which is every 8 m; pixel (1,
                    // 2) takes cell (4, 8), at index 8 * 128 + 4
                    int src = pz * 4 * 128 + px * 4;
                    int dst = (tz * OverviewPerTile + pz) * OverviewSide + tx * OverviewPerTile + px;
                    OverviewHeight[dst] = tile.Height[src];
                    OverviewMask[dst * 3] = tile.Mask[src * 3];
                    OverviewMask[dst * 3 + 1] = tile.Mask[src * 3 + 1];
                    OverviewMask[dst * 3 + 2] = tile.Mask[src * 3 + 2];
                }
            }
            // the flag is set only after all 1024 pixels of the tile are written
            overviewReady[k] = true;
            Interlocked.Increment(ref overviewTiles);
            Interlocked.Increment(ref KeptVersion);
        }

        // a deep water tile from the coarse world heights, drawn only where the overview has nothing yet
        private static void FillWaterOverview(int g, int k, int tx, int tz, FineBuilder builder, Scratch scratch)
        {
            // builder.Coarse fills the worker's scratch buffers outside the lock; only the
            // bookkeeping below needs Gate
            builder.Coarse(tx, tz, 4, scratch.WaterHeight, scratch.WaterMask);
            lock (Gate)
            {
                Loading.Remove(k);
                // a fine tile that has already drawn this overview wins, and a tile from an older
                // run draws nothing
                if (g != generation || overviewReady[k]) { return; }
            }
            int side = OverviewPerTile;
            // left and top are the tile's first pixel column and first pixel row in the overview
            int left = (tx + Half) * side, top = (tz + Half) * side;
            for (int pz = 0; pz < side; pz++)
            {
                for (int px = 0; px < side; px++)
                {
                    int src = pz * side + px;
                    int dst = (top + pz) * OverviewSide + left + px;
                    OverviewHeight[dst] = scratch.WaterHeight[src];
                    OverviewMask[dst * 3] = scratch.WaterMask[src * 3];
                    OverviewMask[dst * 3 + 1] = scratch.WaterMask[src * 3 + 1];
                    OverviewMask[dst * 3 + 2] = scratch.WaterMask[src * 3 + 2];
                }
            }
            overviewReady[k] = true;
            Interlocked.Increment(ref overviewTiles);
            Interlocked.Increment(ref KeptVersion);
        }

        // a tile kept in memory, or null
        internal static FineTile Tile(int tx, int tz)
        {
            // tiles outside the 84 by 84 grid are never kept
            if (tx < -Half || tz < -Half || tx >= Half || tz >= Half) { return null; }
            lock (Gate)
            {
                FineTile tile;
                return Kept.TryGetValue(Index(tx, tz), out tile) ? tile : null;
            }
        }

        // the height the fine tile has under a coordinate, the base the map's noise is added to
        internal static bool TryBase(int x, int z, out float height)
        {
            height = 0;
            int tx = FineBuilder.FloorDiv(x, TileMeters), tz = FineBuilder.FloorDiv(z, TileMeters);
            if (tx < -Half || tz < -Half || tx >= Half || tz >= Half) { return false; }
            FineTile tile;
            lock (Gate)
            {
                if (!Kept.TryGetValue(Index(tx, tz), out tile)) { return false; }
            }
            // the offset inside the tile is never negative because tx is floored, so x = -3 lies
            // in tile -1 at 253 m, which is cell 126
            int cx = (x - tx * TileMeters) / CellMeters, cz = (z - tz * TileMeters) / CellMeters;
            height = tile.Height[cz * 128 + cx] * HeightStep;
            return true;
        }

        // ---------------------------------------------------------------------------------------- threads

        private static void Open(int g, string key, WorldGenerator world, int threads, Func<float, float, float, Heightmap.Biome, Color> mask)
        {
            // these count only what this run takes from the cache, for the start log line
            int diskTiles = 0, diskWater = 0;
            try
            {
                Directory.CreateDirectory(folder);
                string all = Path.Combine(folder, "key.txt");
                // another key empties the folder
                if (!File.Exists(all) || File.ReadAllText(all).Trim() != key)
                {
                    foreach (string f in Directory.GetFiles(folder)) { File.Delete(f); }
                    File.WriteAllText(all, key);
                }
                foreach (string f in Directory.GetFiles(folder, "*.tile.*.tmp")) { File.Delete(f); }   // a crash in an earlier session

                var onDisk = new List<int>();
                foreach (string f in Directory.GetFiles(folder, "*.tile"))
                {
                    // tile files are named tx_tz.tile
                    string[] parts = Path.GetFileNameWithoutExtension(f).Split('_');
                    int tx, tz;
                    // |tx + 0.5| < 42 accepts -42 to 41, since both 41 and -42 give 41.5 while 42
                    // and -43 give 42.5
                    if (parts.Length == 2 && int.TryParse(parts[0], out tx) && int.TryParse(parts[1], out tz)
                        && Math.Abs(tx + 0.5f) < Half && Math.Abs(tz + 0.5f) < Half) { onDisk.Add(Index(tx, tz)); }
                }

                // visited zones are loaded only while this run is still current
                if (g == generation) { TerrainEdits.LoadVisited(folder); }

                // the lakes and deep sea cannot change, a cached answer saves checking them again
                string wet = Path.Combine(folder, "water.bin");
                byte[] cache = File.Exists(wet) ? File.ReadAllBytes(wet) : null;
                lock (Gate)
                {
                    // a Stop or a restart during the read drops everything that was found
                    if (g != generation) { return; }
                    foreach (int k in onDisk)
                    {
                        // only Unknown tiles are taken, so the file of a tile Outside the circle
                        // stays unused
                        if (States[k] != State.Unknown) { continue; }
                        States[k] = State.Built; built++; decided++; diskTiles++;
                    }
                    // water.bin is used only when it has exactly one byte per tile, 7056 in all
                    if (cache != null && cache.Length == States.Length)
                    {
                        for (int i = 0; i < cache.Length; i++)
                        {
                            if (cache[i] == 1 && States[i] == State.Unknown)
                            {
                                States[i] = State.Water; waterTiles++; decided++; diskWater++;
                            }
                        }
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("fine terrain cache folder could not be read, tiles are built again and may not be kept: " + e.Message); }
            if (g != generation) { return; }
            // only now may Pick hand out tiles, once the cache has marked what is already built or
            // water
            opened = true;
            // logged here, after the read above, so it is the state of the cache when this session began
            if (Plugin.LogCounters.Value) { Plugin.Log.LogInfo("fine terrain started, " + diskTiles + " tiles on disk, " + diskWater + " water tiles known, " + inside + " tiles in the world, " + TerrainEdits.VisitedCount + " visited zones kept, " + threads + " threads"); }

            // each worker gets its own FineBuilder and runs in the background at below normal
            // priority
            for (int n = 0; n < threads; n++)
            {
                var builder = new FineBuilder(world, mask);
                var thread = new Thread(() => Work(g, builder));
                thread.IsBackground = true;
                thread.Priority = System.Threading.ThreadPriority.BelowNormal;
                thread.Name = "ValheimNavigator fine terrain " + n;
                thread.Start();
            }
        }

        private static void Work(int g, FineBuilder builder)
        {
            // one Scratch per worker, reused for every tile it handles
            var scratch = new Scratch();
            // turns true once Stop or Start bumps generation, and is passed to Build as well
            Func<bool> older = () => generation != g;
            while (!older())
            {
                int k;
                bool load, keep, water;
                lock (Gate) { k = Pick(out load, out keep, out water); }
                // there is nothing to do, either before the cache is read or when no tile is left,
                // so the worker waits a quarter of a second and asks again
                if (k < 0) { Thread.Sleep(250); continue; }
                // undoes Index; for example, k = 0 gives tile (-42, -42)
                int tx = k % Side - Half, tz = k / Side - Half;
                try
                {
                    // a tile already known as deep water only needs its overview, drawn from
                    // coarse heights
                    if (water)
                    {
                        FillWaterOverview(g, k, tx, tz, builder, scratch);
                        continue;
                    }
                    if (load) { Load(g, k, tx, tz, scratch, keep); continue; }
                    // an Unknown tile is checked for deep water first, which skips the fine build
                    // entirely
                    if (Deep(tx, tz))
                    {
                        lock (Gate)
                        {
                            if (g != generation) { break; }
                            States[k] = State.Water; waterTiles++; decided++; newWater++;
                        }
                        // water.bin is rewritten once 64 new water tiles have been found since the
                        // last save
                        if (newWater >= ZoneMeters) { SaveWater(); }
                        FillWaterOverview(g, k, tx, tz, builder, scratch);
                        continue;
                    }
                    // a tile that is kept gets its own instance, any other is built into the worker's scratch tile
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    var tile = keep ? new FineTile() : scratch.Tile;
                    if (!builder.Build(tx, tz, tile, older)) { break; }                          // false when the world changed while building
                    double ms = clock.Elapsed.TotalMilliseconds;
                    if (older()) { break; }
                    // the overview and the file come before the state turns Built under the lock
                    FillOverview(k, tile);
                    bool wrote = Write(tile, scratch);
                    lock (Gate)
                    {
                        if (g != generation) { break; }
                        States[k] = State.Built;
                        built++; fresh++; decided++; buildMilliseconds += ms;
                        // a tile whose file failed still counts as Built for this run, but it has
                        // no file, so the next session builds it again
                        if (!wrote) { failedWrites++; }
                        // only a kept tile's own instance goes into Kept; the scratch tile is
                        // reused for the next build
                        if (keep) { Keep(k, tile); }
                    }
                }
                catch (Exception e)
                {
                    // each kind of failure is undone differently: a water overview is marked done
                    // so it is not retried, a failed read goes back to Unknown and undoes its
                    // counts, and a failed build is left Built with whatever its overview shows
                    lock (Gate)
                    {
                        if (g != generation) { break; }
                        if (water) { Loading.Remove(k); overviewReady[k] = true; }
                        else if (load) { Loading.Remove(k); States[k] = State.Unknown; built--; decided--; }
                        else { States[k] = State.Built; decided++; failedWrites++; }      // this session's own tile, keep what it has on screen
                    }
                    // only the first failure is logged, and writeWarned is shared with the file
                    // writes
                    if (!writeWarned) { writeWarned = true; Plugin.Log.LogWarning("fine terrain tile " + tx + ", " + tz + " failed: " + e.Message); }
                }
            }
        }

        // ------------------------------------------------------------------ what a worker does next

        private static int Pick(out bool load, out bool keep, out bool water)
        {
            // called under Gate; returns an Index value or -1, and reports whether to read the
            // tile from disk, keep it in memory, or only draw its water overview
            load = keep = water = false;
            if (!opened) { return -1; }
            // the focus in tile units, shifted half a tile so Distance measures to tile centres; a
            // focus at x = 128 gives fx = 0, which is distance 0 to tile 0, whose centre lies at
            // 128
            float fx = focusX / TileMeters - 0.5f, fz = focusZ / TileMeters - 0.5f;
            float half = -1f;
            // half is the distance of the farthest kept tile, or -1 when none is kept
            foreach (var kv in Kept) { half = Math.Max(half, Distance(kv.Key, fx, fz)); }
            // fits when one more tile of 98304 bytes stays within limit
            bool fits = Bytes() + 128 * 128 * 6L <= limit;
            int best = -1;
            float bestDist = float.MaxValue, bestScore = float.MaxValue;
            bool bestLoad = false, bestWater = false;
            for (int k = 0; k < States.Length; k++)
            {
                State s = States[k];
                if (s == State.Water)
                {
                    // a water tile only needs its overview, after the land tiles that are wanted
                    if (!overviewReady[k] && !Loading.Contains(k))
                    {
                        float d = Distance(k, fx, fz) + OverviewOnlyPenalty;
                        if (d < bestScore) { best = k; bestDist = d - OverviewOnlyPenalty; bestScore = d; bestLoad = false; bestWater = true; }
                    }
                    continue;
                }
                // the candidates are Unknown tiles and Built tiles that are on disk but neither
                // kept nor being read
                if (s != State.Unknown && !(s == State.Built && !Kept.ContainsKey(k) && !Loading.Contains(k))) { continue; }
                float dist = Distance(k, fx, fz);
                // a score is never below its distance, so a tile at least as far as the best score
                // cannot win
                if (dist >= bestScore) { continue; }
                // a tile nearer than the farthest kept one by more than a tile is kept even
                // without room, and Keep then evicts the farthest
                bool keepIt = fits || dist < half - 1f;
                float score = dist;
                if (s == State.Built && !keepIt)
                {
                    // no room to keep it, it is read only to fill its overview
                    if (overviewReady[k]) { continue; }
                    score = dist + OverviewOnlyPenalty;
                    if (score >= bestScore) { continue; }
                }
                best = k; bestDist = dist; bestScore = score; bestLoad = s == State.Built; bestWater = false;
            }
            if (best < 0) { return -1; }
            // a water tile goes into Loading, so no second worker draws its overview
            if (bestWater) { water = true; Loading.Add(best); return best; }
            load = bestLoad;
            keep = fits || bestDist < half - 1f;                                        // nearer than the far edge of what is kept, or there is room
            if (load) { Loading.Add(best); }
            else { States[best] = State.Working; }
            return best;
        }

        private static float Distance(int k, float fx, float fz)
        {
            // the tile coordinates of k minus the focus, measured in tiles
            float dx = k % Side - Half - fx, dz = k / Side - Half - fz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        private static long Bytes()
        {
            // heights, biomes and mask, six bytes a cell
            return Kept.Count * (128 * 128 * 6L);
        }

        /// <summary>
        /// called under Gate; adds the tile, then, while the bytes exceed limit, drops the kept
        /// tile farthest from the focus, which may be the one just added, but never the last one
        /// left
        /// </summary>
        private static void Keep(int k, FineTile tile)
        {
            Kept[k] = tile;
            KeptVersion++;
            float fx = focusX / TileMeters - 0.5f, fz = focusZ / TileMeters - 0.5f;
            while (Bytes() > limit && Kept.Count > 1)
            {
                int worst = -1;
                float d = -1f;
                foreach (var kv in Kept)
                {
                    float dist = Distance(kv.Key, fx, fz);
                    if (dist > d) { d = dist; worst = kv.Key; }
                }
                Kept.Remove(worst);
            }
        }

        // deep water when the world's height stays under the water line minus a margin over the tile
        // and a zone around it, checked every 16 metres
        private static bool Deep(int tx, int tz)
        {
            // sea lies 8 m under the water line
            float sea = water - DeepWater - 3f;
            // the sampled square starts one zone before the tile's corner and spans 384 m, with 25
            // samples a side 16 m apart, 625 heights in all; tile 0 is checked from x = -64 to x =
            // 320, and one height above sea makes the tile land
            int x = tx * TileMeters - ZoneMeters, z = tz * TileMeters - ZoneMeters;
            for (int dz = 0; dz <= TileMeters + ZoneMeters * 2; dz += TileMeters / 16)
            {
                for (int dx = 0; dx <= TileMeters + ZoneMeters * 2; dx += TileMeters / 16)
                {
                    if (world.GetHeight(x + dx, z + dz) > sea) { return false; }
                }
            }
            return true;
        }

        private static string TilePath(int tx, int tz)
        {
            // for example, tile (-3, 12) is stored as -3_12.tile
            return Path.Combine(folder, tx + "_" + tz + ".tile");
        }

        private static bool Write(FineTile tile, Scratch scratch)
        {
            try
            {
                // raw is the encoded length here, the number of bytes to write from Output's
                // buffer
                int raw = Encode(tile, scratch.Raw, scratch.Output);
                string path = TilePath(tile.X, tile.Z);
                // each thread writes its own temp file, so the tile's own name only ever gets a
                // fully written file moved onto it; Open deletes any leftover temp files
                string tmp = path + "." + Thread.CurrentThread.ManagedThreadId + ".tmp";
                using (var file = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                {
                    file.Write(scratch.Output.GetBuffer(), 0, raw);
                }
                if (File.Exists(path)) { File.Delete(path); }
                File.Move(tmp, path);
                return true;
            }
            catch (Exception e)
            {
                if (!writeWarned) { writeWarned = true; Plugin.Log.LogWarning("fine terrain tile could not be written, it is built again next time: " + e.Message); }
                return false;
            }
        }

        private static void Load(int g, int k, int tx, int tz, Scratch scratch, bool keep)
        {
            string path = TilePath(tx, tz);
            // the file is read and decoded before the lock is taken, and any exception there
            // reaches the handler in Work
            var tile = keep ? new FineTile() : scratch.Tile;
            bool fine = Decode(File.ReadAllBytes(path), tile, scratch.Raw) && tile.X == tx && tile.Z == tz;
            // the overview is filled even when the tile is not kept, which is the whole purpose of
            // an overview-only read
            if (fine && g == generation && overviewReady[k] == false) { FillOverview(k, tile); }
            lock (Gate)
            {
                if (g != generation) { return; }
                Loading.Remove(k);
                // a bad or mismatched file goes back to Unknown and undoes the counts Open gave
                // it, so the tile is built again
                if (!fine) { States[k] = State.Unknown; built--; decided--; return; }
                diskReads++;
                if (keep) { Keep(k, tile); }
            }
        }

        // ----------------------------------------------------------------------------- water cache, disk

        private static void SaveWater()
        {
            lock (SaveGate)                                           // the workers and the game's main thread both pass here
            {
                if (folder == null) { return; }
                // a snapshot of one byte per tile, 1 for Water, taken under Gate so the disk write
                // happens without holding it
                var wet = new byte[States.Length];
                lock (Gate)
                {
                    for (int i = 0; i < wet.Length; i++) { wet[i] = (byte)(States[i] == State.Water ? 1 : 0); }
                    newWater = 0;
                }
                try
                {
                    string path = Path.Combine(folder, "water.bin"), tmp = path + ".tmp";
                    // written to a temp file first, then moved onto water.bin
                    File.WriteAllBytes(tmp, wet);
                    if (File.Exists(path)) { File.Delete(path); }
                    File.Move(tmp, path);
                }
                catch (Exception e) { if (!writeWarned) { writeWarned = true; Plugin.Log.LogWarning("fine terrain water list could not be written: " + e.Message); } }
            }
        }

        // ---------------------------------------------------------------------------------- tile files

        // delta coded heights, a biome byte per cell, the mask as 128 by 128 by 3, deflated unless the deflater fails
        internal static int Encode(FineTile tile, byte[] raw, MemoryStream output)
        {
            // each row is coded from 0 as differences to the previous height, low byte first;
            // heights 500, 503 and 498 become 500, 3 and -5, and -5 is stored as FB FF
            int nraw = 0;
            for (int z = 0; z < 128; z++)
            {
                short prev = 0;
                for (int x = 0; x < 128; x++)
                {
                    short h = tile.Height[z * 128 + x];
                    short d = (short)(h - prev);
                    prev = h;
                    raw[nraw++] = (byte)d; raw[nraw++] = (byte)(d >> 8);
                }
            }
            // after the biomes and the mask, raw holds exactly 98304 bytes
            Buffer.BlockCopy(tile.Biome, 0, raw, nraw, 128 * 128); nraw += 128 * 128;
            Buffer.BlockCopy(tile.Mask, 0, raw, nraw, 128 * 128 * 3); nraw += 128 * 128 * 3;

            bool deflate = true;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // SetLength(0) drops any partial output, so the second attempt after a deflate
                // failure starts clean
                output.SetLength(0);
                var w = new BinaryWriter(output);
                // a 20-byte header of NVF, Side, FileVersion, the deflate flag, 128 as a short,
                // the tile's X and Z and the raw length, written little endian by BinaryWriter
                w.Write((byte)'N'); w.Write((byte)'V'); w.Write((byte)'F');
                w.Write((byte)Side);
                w.Write((byte)FileVersion);
                w.Write((byte)(deflate ? 1 : 0));
                w.Write((short)128);
                w.Write(tile.X); w.Write(tile.Z);
                w.Write(nraw);
                w.Flush();
                if (!deflate)
                {
                    output.Write(raw, 0, nraw);
                    break;
                }
                try
                {
                    // leaveOpen keeps output usable after the deflater is disposed, which flushes
                    // the compressed bytes into it
                    using (var deflater = new System.IO.Compression.DeflateStream(output, System.IO.Compression.CompressionMode.Compress, true))
                    {
                        deflater.Write(raw, 0, nraw);
                    }
                }
                catch (Exception) { deflate = false; continue; }     // store it raw instead
                break;
            }
            // the length of the whole file, header included
            return (int)output.Length;
        }

        internal static bool Decode(byte[] file, FineTile tile, byte[] raw)
        {
            // any header field that differs from this code's Side, FileVersion or 128 rejects the
            // file
            if (file.Length < 20 || file[0] != 'N' || file[1] != 'V' || file[2] != 'F' || file[3] != Side
                || file[4] != FileVersion || BitConverter.ToInt16(file, 6) != 128) { return false; }
            bool deflate = file[5] == 1;
            tile.X = BitConverter.ToInt32(file, 8);
            tile.Z = BitConverter.ToInt32(file, 12);
            int nraw = BitConverter.ToInt32(file, 16);
            // the payload must unpack to exactly 98304 bytes
            if (nraw != 128 * 128 * 6) { return false; }
            if (deflate)
            {
                try
                {
                    using (var inflater = new System.IO.Compression.DeflateStream(new MemoryStream(file, 20, file.Length - 20), System.IO.Compression.CompressionMode.Decompress))
                    {
                        int got = 0, n;
                        // Read may return fewer bytes than asked, so it loops until all bytes
                        // arrive or the stream ends; a short stream or an InvalidDataException
                        // rejects the file, while other exceptions reach the caller
                        while (got < nraw && (n = inflater.Read(raw, got, nraw - got)) > 0) { got += n; }
                        if (got != nraw) { return false; }
                    }
                }
                catch (InvalidDataException) { return false; }
            }
            else
            {
                if (file.Length - 20 != nraw) { return false; }
                Buffer.BlockCopy(file, 20, raw, 0, nraw);
            }
            int pos = 0;
            for (int z = 0; z < 128; z++)
            {
                short prev = 0;
                for (int x = 0; x < 128; x++)
                {
                    // the sum wraps in a short just as the subtraction in Encode did; 503 plus FB
                    // FF (65531) is 66034, which as a short is 498
                    prev = (short)(prev + (raw[pos] | (raw[pos + 1] << 8))); pos += 2;
                    tile.Height[z * 128 + x] = prev;
                }
            }
            Buffer.BlockCopy(raw, pos, tile.Biome, 0, 128 * 128); pos += 128 * 128;
            Buffer.BlockCopy(raw, pos, tile.Mask, 0, 128 * 128 * 3);
            return true;
        }

        // ------------------------------------------------------------------------------------ status line

        private static void UpdateStatus()
        {
            // the counts are copied under Gate, and the texts are built after the lock is released
            int decided, inside;
            int near = 0, nearFine = 0;
            bool complete;
            lock (Gate)
            {
                decided = FineTerrain.decided;
                inside = FineTerrain.inside;
                complete = decided >= inside;
                // around the player's tile when you are in the world, the map's middle otherwise
                int tx = Mathf.FloorToInt(focusX / TileMeters), tz = Mathf.FloorToInt(focusZ / TileMeters);
                if (Player.m_localPlayer != null)
                {
                    Vector3 p = Player.m_localPlayer.transform.position;
                    tx = Mathf.FloorToInt(p.x / TileMeters); tz = Mathf.FloorToInt(p.z / TileMeters);
                }
                // a 9 by 9 block of tiles, not counting those outside the grid or outside the
                // circle
                for (int d = -AroundTiles; d <= AroundTiles; d++)
                {
                    for (int x = -AroundTiles; x <= AroundTiles; x++)
                    {
                        int cx = tx + x, cz = tz + d;
                        if (cx < -Half || cz < -Half || cx >= Half || cz >= Half) { continue; }
                        State s = States[Index(cx, cz)];
                        if (s == State.Outside) { continue; }
                        near++;
                        if (s == State.Water || s == State.Built) { nearFine++; }
                    }
                }
            }
            // until the cache is read, the status says so and progress stays at 0
            if (!opened) { status = "Detailed terrain map: reading the cache"; progress = 0f; return; }
            if (complete)
            {
                // nothing is left to decide
                status = "Detailed terrain map ready";
                progress = 1f;
                // the first time the map is complete in a run, water.bin is saved and a single log
                // line is written
                if (!FineTerrain.complete)
                {
                    FineTerrain.complete = true;
                    // the next session knows every deep water tile from water.bin
                    SaveWater();
                    if (Plugin.LogCounters.Value) { Plugin.Log.LogInfo("fine terrain complete in " + clock.Elapsed.TotalSeconds.ToString("F0") + " s, " + Summary()); }
                }
                return;
            }
            // for example, 3000 decided of 6000 inside shows 50 %; the nearby area counts as ready
            // when every counted tile there is Built or Water
            progress = inside > 0 ? (float)decided / inside : 0f;
            status = "Detailed terrain map: " + Mathf.RoundToInt(progress * 100f) + " %, " + (nearFine >= near ? "the area around you is ready" : "building the area around you");
            if (Plugin.LogCounters.Value && Time.unscaledTime >= nextLog)
            {
                nextLog = Time.unscaledTime + LogSeconds;
                Plugin.Log.LogInfo("fine terrain " + Mathf.RoundToInt(progress * 100f) + " % after " + clock.Elapsed.TotalSeconds.ToString("F0") + " s, " + Summary());
            }
        }

        private static string Summary()
        {
            // Gate is reentrant, so Stop and UpdateStatus can call this while holding it or not
            lock (Gate)
            {
                // the average build time counts only the tiles built in this run and is left out
                // when there are none
                return decided + " of " + inside + " tiles decided, " + built + " built or on disk (" + fresh + " built now), " + waterTiles + " deep water, "
                    + (fresh > 0 ? (buildMilliseconds / fresh).ToString("F0") + " ms a built tile, " : "")
                    + diskReads + " read from disk, " + Kept.Count + " kept (" + (Bytes() / (1024 * 1024)) + " MB)"
                    + ", " + overviewTiles + " in the 8 m overview"
                    + (failedWrites > 0 ? ", " + failedWrites + " not written" : "");
            }
        }
    }
}
