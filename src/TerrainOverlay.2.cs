/*
 * Builds two full-map textures for the large minimap and shows them as layers over the map image.
 * One colours the terrain from height, biome and mask data read through DetailOverlay; the other
 * marks explored ground. Frame is polled with the map: it creates the layers once and flags a
 * rebuild when the fog texture or the settings key changes. Begin then queues a Job on the thread
 * pool, and Run fills its pixel arrays from the memory cache, a file, or BuildRow. Finish later
 * copies the results into textures on the calling thread. Only one job runs at a time, handed over
 * through _job and its volatile Done flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNavigator
{
    // Colors the open map from Valheim's own world data.
    internal static class TerrainOverlay
    {
        /// <summary>
        /// Caps the texture side; Begin takes the smaller of this and DataSide, so a 2048-cell grid
        /// is drawn at 1024 pixels by sampling every second cell.
        /// </summary>
        private const int MaxSide = 1024;

        /// <summary>
        /// Created once in Frame as children of the large map image; _fog displays _shade.
        /// </summary>
        private static RawImage _terrain;
        private static RawImage _fog;
        /// <summary>
        /// The fog texture the current picture was started for; Frame and Ready compare it with the
        /// map's fog to notice a different map.
        /// </summary>
        private static Texture2D _source;
        private static Texture2D _shade;
        private static Texture2D _texture;
        /// <summary>
        /// Side length for NewTexture, set in Finish just before the textures are created.
        /// </summary>
        private static int _side;
        /// <summary>
        /// Shared by Frame and Run so only the first failure is logged.
        /// </summary>
        private static bool _warned;
        private static string _key;
        /// <summary>
        /// Counts finished pictures; while it is 0, Frame hides both layers and Ready is false.
        /// </summary>
        internal static int Version;

        // The slow part runs on a background thread.
        private static Job _job;
        /// <summary>
        /// Starts true so the first Frame with fog data ready launches a build.
        /// </summary>
        private static bool _dirty = true;

        internal static readonly Color SteepColor = new Color(0.36f, 0.30f, 0.52f, 0.55f);
        internal static readonly Color SlopeColor = new Color(0.55f, 0.50f, 0.68f, 0.38f);

        internal static readonly Color BoilingColor = new Color(0.69f, 0.32f, 0.55f, 1f);

        // The biome pixel of swamps: (163,114,88).
        internal static bool Swamp(Color c)
        {
            // The tolerance of 0.02 per channel allows about five steps of 255 either way.
            return Math.Abs(c.r - 0.6392157f) < 0.02f && Math.Abs(c.g - 0.44705883f) < 0.02f && Math.Abs(c.b - 0.34509805f) < 0.02f;
        }

        // Finished pictures kept in memory and on disk.
        private const int MemoryPictures = 4;
        private const int DiskPictures = 16;

        /// <summary>
        /// Memory holds at most MemoryPictures finished base pictures, keyed like the disk files;
        /// MemoryOrder lists the keys newest first so Finish drops the last one.
        /// </summary>
        private static readonly Dictionary<string, Color32[]> Memory = new Dictionary<string, Color32[]>();
        private static readonly List<string> MemoryOrder = new List<string>();
        /// <summary>
        /// Cache key of the job in flight, set in Begin and read by Finish when it stores the
        /// result.
        /// </summary>
        private static string _memoryKey;

        internal static Texture Texture { get { return _texture; } }
        internal static Texture Shade { get { return _shade; } }

        internal static bool Building
        {
            // Set in Begin and cleared when Finish collects a done job or when Frame catches an
            // exception.
            get { return _job != null; }
        }

        // True only while this overlay is for this map and showing.
        internal static bool Ready(Minimap map)
        {
            // A rebuild in flight makes this false even when an older picture is on screen.
            return _source == MapAccess.Fog.Invoke(map) && _shade != null && Version > 0 && _job == null;
        }

        internal static bool Active
        {
            get
            {
                // ShowUnexplored is left out because it only drives the shade layer.
                return Settings.TerrainView.Value != 0 || Settings.Contours.Value || Settings.Mist.Value || Settings.Shallows.Value || Settings.Steepness.Value || Settings.AshlandsHeat.Value;
            }
        }

        internal static void Dirty()
        {
            // Only raises the flag; Frame starts the rebuild once no job is running.
            _dirty = true;
            DetailOverlay.Dirty();
        }

        internal static string Key()
        {
            // Any setting that changes the pixels changes this string, which both triggers a
            // rebuild in Frame and selects a different cache entry. FogTint is not part of it
            // because Frame applies it as the shade layer's colour.
            return Settings.TerrainView.Value + "/" + Settings.Contours.Value + "/" + Settings.Mist.Value + "/" + Settings.Shallows.Value + "/" + Settings.Steepness.Value + "/" + Settings.ShowUnexplored.Value + "/" + Settings.ContourMeters.Value + "/" + Settings.BoatDangerDepth.Value + "/" + Settings.BoatWarningDepth.Value + "/" + Settings.AshlandsHeat.Value + "/" + Settings.ContourAuto.Value + "/" + Settings.MaxSlope.Value;
        }

        private static RawImage Layer(RawImage map, string name, int order)
        {
            // The layer is stretched over the map image; sibling index 0 and then 1 puts the shade
            // layer just above the terrain layer, and raycasts pass through to the map.
            GameObject layer = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            layer.transform.SetParent(map.transform, false);
            Ui.Stretch((RectTransform)layer.transform, 0f);
            layer.transform.SetSiblingIndex(order);
            RawImage image = layer.GetComponent<RawImage>();
            image.raycastTarget = false;
            return image;
        }

        // A finished picture is kept in memory and as a file, keyed by the world and the settings.
        internal static string CacheFolder()
        {
            // CreateDirectory returns without error when the folder already exists, so this can be
            // called on every build.
            string folder = Path.Combine(Application.temporaryCachePath, "ValheimNavigator");
            Directory.CreateDirectory(folder);
            return folder;
        }

        // A short fingerprint of the world, taken from a sample of its height data.
        private static string World()
        {
            // Samples every 4099th height and mixes it into a 17/31 hash, prefixed with the array
            // length; a grid of 1,000,000 heights contributes 244 samples.
            float[] heights = DetailOverlay.HeightData;
            int hash = 17;
            for (int i = 0; i < heights.Length; i += 4099)
            {
                hash = hash * 31 + heights[i].GetHashCode();
            }
            return heights.Length + "_" + hash.ToString("x8");
        }

        internal static void Frame(Minimap map)
        {
            try
            {
                if (map == null || map.m_mapImageLarge == null)
                {
                    return;
                }
                // New layers get any textures left from an earlier build immediately, instead of
                // waiting for a rebuild.
                if (_terrain == null)
                {
                    _terrain = Layer(map.m_mapImageLarge, "ValheimNavigator_Terrain", 0);
                    _fog = Layer(map.m_mapImageLarge, "ValheimNavigator_Shade", 1);
                    if (_texture != null)
                    {
                        _terrain.texture = _texture;
                        _fog.texture = _shade;
                    }
                }
                Texture2D fog = MapAccess.Fog.Invoke(map);
                MistClearings.Frame();
                string key = Key();
                // A different fog texture means a different map; a different key means changed
                // settings.
                if (fog != _source || key != _key)
                {
                    _dirty = true;
                }

                // The terrain layer shows only with some overlay enabled, a finished picture, and
                // DetailOverlay not covering the map.
                bool land = Active && Version > 0 && !DetailOverlay.Covering;
                _terrain.gameObject.SetActive(land);
                _fog.gameObject.SetActive(Settings.ShowUnexplored.Value && Version > 0);
                // With nothing to show, no build is started.
                if (!Active && !Settings.ShowUnexplored.Value)
                {
                    return;
                }

                // Copying uvRect keeps both layers panned and zoomed with the map image.
                _terrain.uvRect = _fog.uvRect = map.m_mapImageLarge.uvRect;
                _fog.color = new Color(0.13f, 0.12f, 0.1f, Settings.FogTint.Value);
                // Run and BuildRow read the fog texture and DetailOverlay's cached world data, so
                // nothing starts without them.
                if (fog == null || !DetailOverlay.EnsureCache(map))
                {
                    return;
                }
                DetailOverlay.RefreshFog(fog);
                // Only one job runs at a time; a change during a build is caught on a later call
                // because _source and _key record what the running build was started with.
                if (_dirty && _job == null && DetailOverlay.FogReady)
                {
                    _dirty = false;
                    _source = fog;
                    _key = key;
                    Begin(map, key);
                }
                Finish(map);
            }
            catch (Exception ex)
            {
                // Dropping the job lets the next call start afresh; a thread still running is not
                // collected, because Finish reads only _job.
                _job = null;
                if (!_warned)
                {
                    Plugin.Log.LogWarning("terrain overlays unavailable: " + ex);
                }
                _warned = true;
            }
        }

        private static void Begin(Minimap map, string key)
        {
            // Nearest-cell sampling maps each texture pixel to one data cell.
            int side = Math.Min(MaxSide, DetailOverlay.DataSide);
            // Settings are copied into the job so the background thread works with fixed values;
            // Warning is raised to at least Danger, and Water falls back to 30 without a
            // ZoneSystem.
            Job job = new Job
            {
                Key = key, Side = side,
                View = Settings.TerrainView.Value, Pixel = map.m_pixelSize,
                Water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f,
                ContourMeters = Settings.ContourMeters.Value,
                Danger = Settings.BoatDangerDepth.Value, Warning = Math.Max(Settings.BoatWarningDepth.Value, Settings.BoatDangerDepth.Value),
                MaxSlope = Settings.MaxSlope.Value,
                Contours = Settings.Contours.Value, Mist = Settings.Mist.Value, Steep = Settings.Steepness.Value, Shallows = Settings.Shallows.Value,
                Heat = Settings.AshlandsHeat.Value, ShowUnexplored = Settings.ShowUnexplored.Value
            };
            // World fingerprint plus settings key, so the same settings in another world never
            // share a picture.
            string cacheKey = World() + "|" + key;
            // With mist on, the picture is neither looked up nor stored, so it is rebuilt every
            // time.
            if (!job.Mist)
            {
                // The file name carries a stable hash of the cache key and the side, so a
                // 1024-pixel picture lands in a file like terrain_<hash>_1024.bin.
                job.File = Path.Combine(CacheFolder(), "terrain_" + cacheKey.GetStableHashCode().ToString("x8") + "_" + side + ".bin");
                Color32[] kept;
                // A memory hit skips both the file read and BuildRow in Run.
                if (Memory.TryGetValue(cacheKey, out kept))
                {
                    job.Full = kept;
                    job.Loaded = true;
                }
            }
            _job = job;
            _memoryKey = cacheKey;
            // From here Run owns the job; the main thread only reads its arrays after Done is set.
            ThreadPool.QueueUserWorkItem(Run, job);
        }

        private static void Run(object state)
        {
            Job job = (Job)state;
            Stopwatch clock = Stopwatch.StartNew();
            try
            {
                int total = job.Side * job.Side;
                if (job.Full == null && job.File != null && File.Exists(job.File))
                {
                    byte[] kept = File.ReadAllBytes(job.File);
                    // A file is accepted only at exactly four bytes per pixel, e.g. 4,194,304
                    // bytes for a 1024 side; any other length is ignored and the picture is
                    // rebuilt, then saved over it.
                    if (kept.Length == total * 4)
                    {
                        job.Full = new Color32[total];
                        int at = 0;
                        int at4 = 0;
                        while (at < total)
                        {
                            job.Full[at] = new Color32(kept[at4], kept[at4 + 1], kept[at4 + 2], kept[at4 + 3]);
                            at++;
                            at4 += 4;
                        }
                        job.Loaded = true;
                    }
                }
                if (job.Full == null)
                {
                    job.Full = new Color32[total];
                    for (int row = 0; row < job.Side; row++)
                    {
                        BuildRow(job, row);
                    }
                    // File is null when mist is on, so those pictures are never written.
                    if (job.File != null)
                    {
                        Save(job);
                    }
                }

                // This pass runs even on cache hits because exploration is not part of the cache
                // key.
                byte[] fog = DetailOverlay.FogData;
                int side4 = DetailOverlay.DataSide;
                job.Pixels = new Color32[total];
                job.Shade = new Color32[total];
                // Pixels farther than 10500 world units from the centre keep the default
                // transparent colour.
                float cutoff = 10500f * 10500f;
                for (int row = 0; row < job.Side; row++)
                {
                    // Maps a texture row to a data row and a world coordinate centred on the grid:
                    // with 2048 cells and a 1024 side, row 10 reads cell 20 at world z (20 - 1024)
                    // * Pixel.
                    int dz = Math.Min(side4 - 1, row * side4 / job.Side);
                    float wz = (dz - side4 / 2f) * job.Pixel;
                    for (int m = 0; m < job.Side; m++)
                    {
                        int dx = Math.Min(side4 - 1, m * side4 / job.Side);
                        int p = row * job.Side + m;
                        float wx = (dx - side4 / 2f) * job.Pixel;
                        if (wx * wx + wz * wz > cutoff)
                        {
                            continue;
                        }
                        bool seen = fog != null && fog[dz * side4 + dx] != 0;
                        // Shade is opaque white where the fog byte is nonzero and transparent
                        // elsewhere; the layer's colour set in Frame tints it.
                        job.Shade[p] = new Color32(255, 255, 255, seen ? (byte)255 : (byte)0);
                        job.Pixels[p] = !job.ShowUnexplored & seen ? default(Color32) : job.Full[p];
                    }
                }
            }
            catch (Exception ex)
            {
                // A null Pixels tells Finish to discard the result; Done is still set below so
                // Finish releases the job.
                job.Pixels = null;
                if (!_warned)
                {
                    Plugin.Log.LogWarning("terrain overlay build failed: " + ex.Message);
                }
                _warned = true;
            }
            job.Milliseconds = clock.Elapsed.TotalMilliseconds;
            // Done is volatile and written last, so once Finish reads true it sees the filled
            // arrays.
            job.Done = true;
        }

        private static void Save(Job job)
        {
            // Packs RGBA as four bytes per pixel in the same order Run reads them back.
            byte[] kept = new byte[job.Full.Length * 4];
            int at = 0;
            int at4 = 0;
            while (at < job.Full.Length)
            {
                Color32 c = job.Full[at];
                kept[at4] = c.r; kept[at4 + 1] = c.g; kept[at4 + 2] = c.b; kept[at4 + 3] = c.a;
                at++;
                at4 += 4;
            }
            File.WriteAllBytes(job.File, kept);
            // After writing, only the DiskPictures newest terrain files by write time are kept;
            // the file just written is the newest and survives.
            FileInfo[] old = new DirectoryInfo(Path.GetDirectoryName(job.File)).GetFiles("terrain_*.bin");
            if (old.Length <= DiskPictures)
            {
                return;
            }
            Array.Sort(old, delegate(FileInfo a, FileInfo b) { return b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc); });
            for (int i = DiskPictures; i < old.Length; i++)
            {
                old[i].Delete();
            }
        }

        private static void Finish(Minimap map)
        {
            Job job = _job;
            if (job == null || !job.Done)
            {
                return;
            }
            // Cleared before the Pixels check so a failed build does not block the next one.
            _job = null;
            if (job.Pixels == null)
            {
                return;
            }
            // Textures are recreated only when the picture size changes; the old ones are
            // destroyed.
            if (_texture == null || _texture.width != job.Side)
            {
                if (_texture != null)
                {
                    UnityEngine.Object.Destroy(_texture);
                }
                if (_shade != null)
                {
                    UnityEngine.Object.Destroy(_shade);
                }
                _side = job.Side;
                _texture = NewTexture();
                _shade = NewTexture();
                _terrain.texture = _texture;
                _fog.texture = _shade;
            }
            _texture.SetPixels32(job.Pixels);
            _texture.Apply(false);
            _shade.SetPixels32(job.Shade);
            _shade.Apply(false);
            // Inserted newest first; a fifth entry evicts the key at the end of MemoryOrder.
            if (!job.Mist && _memoryKey != null && !Memory.ContainsKey(_memoryKey))
            {
                Memory[_memoryKey] = job.Full;
                MemoryOrder.Insert(0, _memoryKey);
                if (MemoryOrder.Count > MemoryPictures)
                {
                    Memory.Remove(MemoryOrder[MemoryOrder.Count - 1]);
                    MemoryOrder.RemoveAt(MemoryOrder.Count - 1);
                }
            }
            // The new Version lets Frame show the layers and makes Ready true.
            Version++;
            MapAccess.LargeShader.Invoke(map).SetTexture("_FogTex", Reveal.Fog(map));
            if (Plugin.LogCounters.Value)
            {
                Plugin.Log.LogInfo("terrain overlays ready, " + job.Side + " px, view " + job.View + ", contours " + job.Contours + ", mist " + job.Mist + ", shallow water " + job.Shallows + ", " + job.Milliseconds.ToString("F0") + " ms on a background thread" + (job.Loaded ? ", from the cache" : ""));
            }
        }

        private static Texture2D NewTexture()
        {
            // No mipmaps, clamped edges so border pixels do not wrap round, bilinear filtering for
            // smooth zooming.
            Texture2D t = new Texture2D(_side, _side, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            return t;
        }

        internal static Color32 DepthColor(float depth, float danger, float warning)
        {
            // With danger 2 and warning 5: depth 1 gives red, depth 3 yellow, and depth 6 or any
            // depth at or below 0 stays transparent.
            warning = Math.Max(warning, danger);
            if (depth <= 0f || depth >= warning)
            {
                return new Color32(0, 0, 0, 0);
            }
            return depth < danger ? new Color32(196, 52, 40, 165) : new Color32(232, 206, 72, 135);
        }

        // Draws one color over another.
        internal static Color Over(Color below, Color above)
        {
            // Standard non-premultiplied over blending: two colours at alpha 0.5 give alpha 0.75,
            // with the upper colour weighted 0.5 and the lower 0.25 before dividing by 0.75.
            float a = above.a + below.a * (1f - above.a);
            return a <= 0f
                ? Color.clear
                : new Color((above.r * above.a + below.r * below.a * (1f - above.a)) / a, (above.g * above.a + below.g * below.a * (1f - above.a)) / a, (above.b * above.a + below.b * below.a * (1f - above.a)) / a, a);
        }

        // Everything here comes from Valheim's own world data: the height grid for land and sea, and its
        // biome and mask data.
        private static void BuildRow(Job job, int row)
        {
            float[] height = DetailOverlay.HeightData;
            byte[] grid = DetailOverlay.BiomeData;
            Color32[] raw = DetailOverlay.MaskData;
            int side = DetailOverlay.DataSide;
            // Neighbour cells are clamped at the grid edge for central differences; the divisor is
            // the world distance between them, at least 1.
            int dz = Math.Min(side - 1, row * side / job.Side);
            int d0 = Math.Max(0, dz - 1);
            int d1 = Math.Min(side - 1, dz + 1);
            float water = job.Water;
            float pixel = job.Pixel;
            float wz = (dz - side / 2f) * pixel;
            float cutoff = 10500f * 10500f;
            for (int m = 0; m < job.Side; m++)
            {
                int dx = Math.Min(side - 1, m * side / job.Side);
                int p = row * job.Side + m;
                int o = dz * side + dx;
                float wx = (dx - side / 2f) * pixel;
                if (wx * wx + wz * wz > cutoff)
                {
                    job.Full[p] = new Color32();
                    continue;
                }
                Color c = Color.clear;
                float h = height[o];
                float depth = water - h;
                int e0 = Math.Max(0, dx - 1);
                int e1 = Math.Min(side - 1, dx + 1);
                // With Pixel 2 at an interior cell, the x slope is (right height - left height) /
                // 4, in metres per metre.
                float ex = (height[dz * side + e1] - height[dz * side + e0]) / Math.Max(1f, (e1 - e0) * pixel);
                float ez = (height[d1 * side + dx] - height[d0 * side + dx]) / Math.Max(1f, (d1 - d0) * pixel);
                float slopeness = Mathf.Sqrt(ex * ex + ez * ez);
                // Shading brightens slopes that rise along z and darkens those that rise along x,
                // within 0.55 to 1.15.
                float shade = Mathf.Clamp(0.92f - ex * 0.19f + ez * 0.16f, 0.55f, 1.15f);
                Color32 raw2 = raw[o];
                int biome = grid[o];
                if (job.View == 2)
                {
                    // Water darkens over the first 60 m of depth; land lightens over 220 m above
                    // water, curved by the power 0.8. View 1 uses biome colours and any other view
                    // starts transparent.
                    c = depth > 0f
                        ? Color.Lerp(new Color(0.32f, 0.45f, 0.48f), new Color(0.14f, 0.24f, 0.29f), Mathf.Clamp01(depth / 60f))
                        : Color.Lerp(new Color(0.48f, 0.49f, 0.4f), new Color(0.93f, 0.91f, 0.83f), Mathf.Pow(Mathf.Clamp01((h - water) / 220f), 0.8f)) * shade;
                    c.a = 0.97f;
                }
                else if (job.View == 1)
                {
                    c = DetailOverlay.BiomeColor(biome);
                    c.a = 0.86f;
                }
                if (job.Contours && depth <= 0f)
                {
                    // levels counts contour intervals above water, and across is the distance in
                    // metres to the nearest level; with interval 10 and 49.5 m above water, levels
                    // is 4.95 and across is 0.5. Every fifth level is drawn darker.
                    float interval = job.ContourMeters;
                    float levels = (h - water) / interval;
                    float across = Math.Abs(levels - (float)Math.Round(levels)) * interval;
                    // Width grows with slope but never exceeds a fifth of the interval; the slope
                    // and levels checks keep lines off flat ground and the shoreline.
                    float width = Math.Min(interval * 0.2f, slopeness * pixel * 0.55f);
                    if (slopeness > 0.015f && levels > 0.5f && across < width)
                    {
                        Color line = new Color(0.23f, 0.2f, 0.14f, (int)Math.Round(levels) % 5 == 0 ? 0.65f : 0.35f);
                        c = Over(c, line);
                    }
                }
                // The mask's green channel gives mist strength up to alpha 0.46, skipped where
                // MistClearings reports a clearing 1.8 above the ground.
                if (job.Mist && raw2.g > 12 && !MistClearings.Clear(wx, h + 1.8f, wz))
                {
                    c = Over(c, new Color(0.67f, 0.64f, 0.7f, (raw2.g / 255f) * 0.46f));
                }
                if (job.Steep && depth <= 0f)
                {
                    // With MaxSlope 40, a 25° slope gets SlopeColor and a 45° slope gets
                    // SteepColor.
                    float angle = Mathf.Atan(slopeness) * Mathf.Rad2Deg;
                    if (angle > job.MaxSlope * 0.5f)
                    {
                        c = Over(c, angle > job.MaxSlope ? SteepColor : SlopeColor);
                    }
                }
                if (job.Shallows && biome != 2)
                {
                    c = Over(c, DepthColor(depth, job.Danger, job.Warning));
                }
                // The mask's blue channel drives heat: BoilingColor over water, orange on land.
                float red = raw2.b / 255f;
                if (job.Heat && red > 0.1f)
                {
                    c = Over(c, depth > 0f
                        ? new Color(BoilingColor.r, BoilingColor.g, BoilingColor.b, red * 0.45f)
                        : new Color(0.8f, 0.29f, 0.1f, red * 0.62f));
                }
                job.Full[p] = c;
            }
        }

        // Everything the background thread needs.
        private sealed class Job
        {
            internal string Key;
            internal string File;
            internal int Side;
            internal int View;
            internal float Pixel;
            internal float Water;
            internal float ContourMeters;
            internal float Danger, Warning, MaxSlope;
            internal bool Contours, Mist, Steep, Shallows, Heat, ShowUnexplored;
            /// <summary>
            /// Full is the base picture that is cached; Pixels and Shade are rebuilt on each run
            /// from it and the fog.
            /// </summary>
            internal Color32[] Full;
            internal Color32[] Pixels;
            internal Color32[] Shade;
            internal volatile bool Done;
            internal double Milliseconds;
            /// <summary>
            /// Set when the base picture came from memory or a file; only used in the log line.
            /// </summary>
            internal bool Loaded;
        }
    }
}
