/*
 * Builds a sharper picture of the game's terrain map and draws it over the large map and,
 * optionally, over the minimap. EnsureCache first copies the height, biome and mask textures into
 * flat arrays, either on a task or a few rows per frame. Frame and MiniFrame then describe the
 * visible area as a Job, which Run renders on background threads row by row. Collect, CollectMini
 * and Show upload finished pixels to a texture on the main thread, and Place or PlaceMini shift
 * and scale that texture so it keeps matching the current view. The fog array is read in slices
 * each frame and limits rendering to explored texels when unexplored land is hidden.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNavigator
{
    /// <summary>
    /// All state is static and is touched from the main thread, except Row and Run, which read the
    /// cached arrays and fill a job's Pixels from pool threads.
    /// </summary>
    internal static class DetailOverlay
    {
        /// <summary>
        /// Classify matches the vanilla texture against these seven colours, and a colour's index
        /// here is the biome index used by every palette below.
        /// </summary>
        private static readonly Color32[] GameBiome =
        {
            new Color32(146, 167, 92, 255), new Color32(107, 116, 63, 255),
            new Color32(163, 114, 88, 255),  new Color32(231, 171, 120, 255),
            new Color32( 51,  51, 51, 255),  new Color32(123,  32, 32, 255),
            new Color32(255, 255, 255, 255),
        };
        /// <summary>
        /// Indexed by biome index, with an eighth entry (index 7) for texels that Classify could
        /// not match, so Land and Flat always cover every value Classify returns.
        /// </summary>
        private static readonly Color[] Land =
        {
            C(138,160,84), C(84,99,55), C(118,96,70), C(214,176,112),
            C(88,84,100), C(100,42,36), C(226,230,234), C(150,150,150)
        };
        private static readonly Color[] Flat =
        {
            C(146,167,92), C(92,104,56), C(163,114,88), C(231,171,120),
            C(78,76,88), C(123,32,32), C(236,238,240), C(150,150,150)
        };
        private static readonly Color North = C(212,226,240);
        private static readonly Color Sand = C(206,192,146);
        private static readonly Color Lava = C(255,122,44);
        private static readonly Color ContourColor = new Color(0.13f, 0.10f, 0.07f, 1f);
        /// <summary>
        /// Pool of reusable pixel arrays, capped at SparePictures, so that repeated renders of the
        /// same size do not allocate a new array each time.
        /// </summary>
        private static readonly List<Color32[]> Spare = new List<Color32[]>();
        /// <summary>
        /// Pixel budget for one large-map render, used by Prepare to scale the job down when the
        /// screen area is larger.
        /// </summary>
        private const int MaxPixels = 600_000;
        /// <summary>
        /// The view must stay unchanged for this long before a render starts, so panning and
        /// zooming do not queue a job every frame.
        /// </summary>
        private const float SettleSeconds = 0.08f;
        private const int RenderThreads = 6;
        private const int SparePictures = 2;
        private const float MinorWidth = 0.9f, MajorWidth = 1.4f;
        private const float MinorAlpha = 0.55f, MajorAlpha = 0.8f;
        private const float LightLength = 1.98997487f, FlatDot = 0.70352644f;
        private static RectTransform _clip;
        private static RawImage _image;
        private static Texture2D _texture;
        private static Texture2D _cacheSource;
        private static float[] _height;
        private static byte[] _biome;
        private static Color32[] _mask;
        private static int _side, _cacheRow;
        private static bool _cached;
        private static Task _cacheTask;
        private static Rect _shownUv, _lastUv;
        private static Vector2 _shownSize, _lastSize;
        private static string _shownKey;
        private static bool _dirty = true, _warned;
        /// <summary>
        /// _moved holds the unscaled time of the last view change, and _interval is the contour
        /// spacing of the picture on screen, exposed through Interval.
        /// </summary>
        private static float _moved, _interval = 20f;
        internal static bool Covering;
        internal static int Renders;
        private static Job _job;
        /// <summary>
        /// Most recently finished large-map jobs, newest first and at most RecentViews long, so
        /// returning to a recent view shows it without rendering again.
        /// </summary>
        private static readonly List<Job> Recent = new List<Job>();
        private const int RecentViews = 6;
        /// <summary>
        /// One byte per texel: 0 for texels whose red fog channel is low, 2 for texels whose red is
        /// high but green is low, and 1 otherwise. _fogRow is the next row to read, and _fogFull
        /// turns true once a complete pass has been read.
        /// </summary>
        private static byte[] _fog;
        private static int _fogRow, _fogFrame = -1;
        private static bool _fogFull, _fogChanged, _fogFormatNoted;
        private static Texture2D _fogSource;
        internal static int FogVersion, FogWrites;
        private const int MiniMaxPixels = 250_000;
        private const float MiniMargin = 0.5f;
        private static RectTransform _miniClip;
        private static RawImage _miniImage;
        private static Texture2D _miniTexture;
        private static Job _miniJob;
        private static Rect _miniShownUv;
        private static string _miniShownKey;
        private static bool _miniDirty = true, _miniWarned;
        private static int _miniRenders;
        internal static bool MiniCovering;
        /// <summary>
        /// Leaves two cores for the game and never drops below one. For example, 8 cores give 6
        /// threads, 4 give 2, and 2 give 1.
        /// </summary>
        internal static int Threads => Math.Max(1, Math.Min(RenderThreads, Environment.ProcessorCount - 2));
        private static Color C(int r, int g, int b) => new Color(r / 255f, g / 255f, b / 255f, 1);
        internal static float Interval => _interval;
        /// <summary>
        /// Forces both views to render again and drops the cached recent views, because their
        /// pixels no longer match the current settings. At most SparePictures of their arrays go
        /// back to the pool, and the rest are left to the garbage collector.
        /// </summary>
        internal static void Dirty()
        {
            _dirty = true; _miniDirty = true;
            foreach (Job job in Recent) Keep(job.Pixels);
            Recent.Clear();
        }
        /// <summary>
        /// Ignores null and drops the array once the pool is full, so the pool never holds more
        /// than SparePictures arrays.
        /// </summary>
        private static void Keep(Color32[] pixels)
        {
            if (pixels != null && Spare.Count < SparePictures) Spare.Add(pixels);
        }
        /// <summary>
        /// Reuses only an array of exactly the requested length, because the texture upload needs
        /// W×H entries. Any other request allocates a new array.
        /// </summary>
        private static Color32[] Take(int length)
        {
            int index = Spare.FindIndex(pixels => pixels.Length == length);
            if (index < 0) return new Color32[length];
            Color32[] picture = Spare[index];
            Spare.RemoveAt(index);
            return picture;
        }
        /// <summary>
        /// Only deactivates when the layer is active, which avoids a SetActive call every frame
        /// while the feature is off.
        /// </summary>
        private static void Hide()
        {
            Covering = false;
            if (_clip != null && _clip.gameObject.activeSelf) _clip.gameObject.SetActive(false);
        }
        /// <summary>
        /// Per-frame driver for the large map. The layer is created on first use, the data cache is
        /// filled, a render is started once the view has settled and differs from what is shown,
        /// finished work is collected, and the current picture is placed.
        /// </summary>
        internal static void Frame(Minimap map)
        {
            try
            {
                RawImage vanilla = map != null ? map.m_mapImageLarge : null;
                if (vanilla == null || !Settings.Detail.Value || !TerrainOverlay.Active) { Hide(); return; }
                if (_clip == null) Create(vanilla);
                if (!_clip.gameObject.activeSelf) _clip.gameObject.SetActive(true);
                Rect uv = vanilla.uvRect;
                // While the cache is still filling, the old picture, if any, is still kept aligned
                // with the view.
                if (!EnsureCache(map)) { Place(uv); return; }
                Vector2 size = _clip.rect.size;
                string key = TerrainOverlay.Key();
                // Any change to the UV rect or to the layer's size restarts the settle timer.
                if (uv != _lastUv || size != _lastSize)
                {
                    _lastUv = uv; _lastSize = size; _moved = Time.unscaledTime;
                }
                bool settled = Time.unscaledTime - _moved >= SettleSeconds;
                // The shown picture is stale when settings marked it dirty, when the overlay key
                // changed, or when it was drawn for a different view rect or size.
                bool stale = _dirty || key != _shownKey || uv != _shownUv || size != _shownSize;
                if (!Settings.UnexploredShown) RefreshFog(MapAccess.Fog(map));
                // A job already running for this exact view is left to finish rather than
                // restarted, unless Dirty was called after it began.
                bool started = _job != null && Matches(_job, uv, size, key) && !_dirty;
                // Layers smaller than 8 pixels on either side are never rendered, which also
                // guards the pixel scale in Prepare against a zero area.
                if (settled && stale && !started && size.x >= 8 && size.y >= 8)
                    Start(map, uv, size, key);
                // Collect runs every frame, even when no new job was started, so that a job
                // finished on a worker thread is shown as soon as possible.
                Collect();
                Place(uv);
            }
            catch (Exception exception)
            {
                // Any failure turns coverage off so the vanilla map stays visible, and the
                // exception is logged only the first time.
                Covering = false;
                if (!_warned) Plugin.Log.LogWarning("detailed map view unavailable: " + exception);
                _warned = true;
            }
        }
        /// <summary>
        /// Builds a full-size clipping rectangle under the vanilla map image that holds one
        /// RawImage. The picture's anchors and pivot sit at the lower left, so Place can position
        /// it in clip-local pixels.
        /// </summary>
        private static void Create(RawImage image)
        {
            GameObject clip = new GameObject("ValheimNavigator_Detail",
                typeof(RectTransform), typeof(RectMask2D));
            clip.transform.SetParent(image.transform, false);
            _clip = (RectTransform)clip.transform;
            Ui.Stretch(_clip, 0);
            // Just above the vanilla map and below every map icon.
            clip.transform.SetSiblingIndex(Math.Min(1, image.transform.childCount - 1));
            GameObject picture = new GameObject("Picture",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            picture.transform.SetParent(clip.transform, false);
            RectTransform rt = (RectTransform)picture.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
            _image = picture.GetComponent<RawImage>();
            _image.raycastTarget = false; _image.enabled = false;
            // When the layer is rebuilt and a texture already exists, the texture is reused.
            // Otherwise the shown rect is cleared, so Place hides the picture until a new render
            // arrives.
            if (_texture != null) _image.texture = _texture; else _shownUv = default;
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("detailed map view layer built");
        }
        /// <summary>
        /// Lines up the rendered picture with the current view. For example, if the picture was
        /// drawn for uv.x 0.2, width 0.4, and the view is now at uv.x 0.3, width 0.4, in an
        /// 800-pixel clip, the picture is placed at x = (0.2 − 0.3) / 0.4 × 800 = −200 and is 800
        /// pixels wide.
        /// </summary>
        private static void Place(Rect uv)
        {
            if (_texture == null || _shownUv.width <= 0 || uv.width <= 0 || uv.height <= 0)
            {
                Covering = false;
                if (_image != null) _image.enabled = false;
                return;
            }
            Rect clip = _clip.rect;
            RectTransform rt = (RectTransform)_image.transform;
            rt.anchoredPosition = new Vector2(
                (_shownUv.x - uv.x) / uv.width * clip.width,
                (_shownUv.y - uv.y) / uv.height * clip.height);
            rt.sizeDelta = new Vector2(
                _shownUv.width / uv.width * clip.width,
                _shownUv.height / uv.height * clip.height);
            _image.enabled = true;
            // Covering is true only when the overlay key matches and the drawn rect contains the
            // whole view, with 0.2% of the view width as slack. While the user pans beyond the
            // drawn area it stays false.
            float tolerance = uv.width * 0.002f;
            Covering = _shownKey == TerrainOverlay.Key()
                   && _shownUv.xMin <= uv.xMin + tolerance && _shownUv.yMin <= uv.yMin + tolerance
                   && _shownUv.xMax >= uv.xMax - tolerance && _shownUv.yMax >= uv.yMax - tolerance;
        }
        /// <summary>
        /// Returns the first table index whose three channels are each within 3 of the colour, and
        /// 7 when none matches. Alpha is ignored.
        /// </summary>
        private static int Classify(Color32 c)
        {
            for (int i = 0; i < GameBiome.Length; i++)
            {
                Color32 b = GameBiome[i];
                if (Math.Abs(c.r - b.r) < 4 && Math.Abs(c.g - b.g) < 4 && Math.Abs(c.b - b.b) < 4) return i;
            }
            return 7;
        }
        internal static bool DataReady => _cached;
        internal static float[] HeightData => _height;
        internal static byte[] BiomeData => _biome;
        internal static Color32[] MaskData => _mask;
        internal static int DataSide => _side;
        /// <summary>
        /// Fills the height, biome and mask arrays from the game's textures and returns true once
        /// all rows are in. It starts over whenever the height texture object changes. Callers must
        /// keep calling it each frame until it returns true.
        /// </summary>
        internal static bool EnsureCache(Minimap map)
        {
            Texture2D hm = MapAccess.Height(map), vanilla = map.m_mapTexture;
            if (hm == null || vanilla == null) return false;
            // A new height texture resets progress, and the arrays are reallocated only when the
            // side length changes.
            if (hm != _cacheSource)
            {
                _cacheSource = hm; _side = hm.width; _cacheRow = 0;
                _cached = false; _cacheTask = null;
                int n = _side * _side;
                if (_height == null || _height.Length != n)
                    { _height = new float[n]; _biome = new byte[n]; _mask = new Color32[n]; }
            }
            if (_cached) return true;
            Texture2D wipe = MapAccess.Mask(map);
            // The time budget below is measured from here, so the cost of getting the raw views
            // counts against it.
            Stopwatch total = Stopwatch.StartNew();
            // Heights can be read raw only as one float per texel. Other formats go through
            // GetPixels row by row and use the red channel.
            bool halfHeight = hm.format == TextureFormat.RFloat;
            var heightData = halfHeight ? hm.GetPixelData<float>(0) : default;
            int biomeStep = Layout(vanilla.format, out int biomeR, out int biomeG, out int biomeB, out int biomeA);
            // A raw layout is used only when the texture has the same width as the height map,
            // because one index p addresses all three arrays.
            if (vanilla.width != _side) biomeStep = 0;
            var biomeData = biomeStep > 0 ? vanilla.GetPixelData<byte>(0) : default;
            // When there is no mask texture, the RFloat call only gives the out variables values.
            // That format has no layout, so the step is 0.
            int maskStep = wipe != null
                ? Layout(wipe.format, out int maskR, out int maskG, out int maskB, out int maskA)
                : Layout(TextureFormat.RFloat, out maskR, out maskG, out maskB, out maskA);
            if (wipe == null || wipe.width != _side) maskStep = 0;
            var maskData = maskStep > 0 ? wipe.GetPixelData<byte>(0) : default;
            if (_cacheTask != null)
            {
                if (!_cacheTask.IsCompleted) return false;
                // A faulted task leaves _cacheRow at 0, so the row-by-row loop below takes over in
                // this same call. A completed task marks every row as done.
                bool ok = !_cacheTask.IsFaulted;
                _cacheTask = null;
                if (ok) _cacheRow = _side;
            }
            else if (_cacheRow == 0 && halfHeight && biomeStep > 0 && maskStep > 0)
            {
                // The fast path needs raw access to all three textures. The data is copied to
                // managed arrays here, and the values are captured into locals, so the task reads
                // only its own copies and the target arrays.
                float[] heights = heightData.ToArray();
                byte[] biomes = biomeData.ToArray(), masks = maskData.ToArray();
                int side = _side, biomeStride = biomeStep, maskStride = maskStep;
                int biomeR0 = biomeR, biomeG0 = biomeG, biomeB0 = biomeB;
                int maskR0 = maskR, maskG0 = maskG, maskB0 = maskB, maskA0 = maskA;
                float[] outHeight = _height; byte[] outBiome = _biome;
                Color32[] outMask = _mask;
                // The task classifies every texel in one pass. A missing alpha channel (index −1)
                // becomes 255.
                _cacheTask = Task.Run(() =>
                {
                    Array.Copy(heights, outHeight, side * side);
                    for (int p = 0; p < side * side; p++)
                    {
                        int i = p * biomeStride;
                        outBiome[p] = (byte)Classify(new Color32(
                            biomes[i + biomeR0], biomes[i + biomeG0], biomes[i + biomeB0], 255));
                        int j = p * maskStride;
                        outMask[p] = new Color32(masks[j + maskR0], masks[j + maskG0],
                            masks[j + maskB0], maskA0 >= 0 ? masks[j + maskA0] : (byte)255);
                    }
                });
                return false;
            }
            // With the map open the budget is the larger of the two settings, so the cache fills
            // faster while the user is looking at it.
            float budget = Minimap.IsOpen() ? Math.Max(Settings.DetailMilliseconds.Value,
                Settings.OpenMapMilliseconds.Value) : Settings.DetailMilliseconds.Value;
            // Processes whole rows until the budget is spent, but always at least one row per call
            // as long as rows remain.
            while (_cacheRow < _side && total.Elapsed.TotalMilliseconds < budget)
            {
                int offset = _cacheRow * _side;
                if (halfHeight)
                    for (int x = 0; x < _side; x++) _height[offset + x] = heightData[offset + x];
                else
                {
                    Color[] row = hm.GetPixels(0, _cacheRow, _side, 1);
                    for (int x = 0; x < _side; x++) _height[offset + x] = row[x].r;
                }
                // Biome and mask rows fall back to GetPixels when the format has no raw layout.
                // When the widths differ, those rows are skipped and keep their earlier contents.
                if (biomeStep > 0)
                {
                    for (int x = 0; x < _side; x++)
                    {
                        int i = (offset + x) * biomeStep;
                        _biome[offset + x] = (byte)Classify(new Color32(
                            biomeData[i + biomeR], biomeData[i + biomeG], biomeData[i + biomeB], 255));
                    }
                }
                else if (vanilla.width == _side)
                {
                    Color[] row = vanilla.GetPixels(0, _cacheRow, _side, 1);
                    for (int x = 0; x < _side; x++) _biome[offset + x] = (byte)Classify(row[x]);
                }
                if (maskStep > 0)
                {
                    for (int x = 0; x < _side; x++)
                    {
                        int i = (offset + x) * maskStep;
                        _mask[offset + x] = new Color32(
                            maskData[i + maskR], maskData[i + maskG], maskData[i + maskB],
                            maskA >= 0 ? maskData[i + maskA] : (byte)255);
                    }
                }
                else if (wipe != null && wipe.width == _side)
                {
                    Color[] row = wipe.GetPixels(0, _cacheRow, _side, 1);
                    for (int x = 0; x < _side; x++) _mask[offset + x] = row[x];
                }
                _cacheRow++;
            }
            // A partial pass returns false, and the next call resumes at _cacheRow.
            if (_cacheRow < _side) return false;
            _cached = true;
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo("detailed map view data ready, " + _side + " px");
            return true;
        }
        /// <summary>
        /// Writes twelve weights for the fraction t between the second and third of four samples.
        /// Entries 0–3 are Catmull-Rom weights, entries 4–7 are cubic B-spline weights, and entries
        /// 8–11 are the B-spline derivative. At t = 0 they are [0,1,0,0], [1/6,4/6,1/6,0] and
        /// [−0.5,0,0.5,0]. The first two sets each sum to 1 and the derivative set sums to 0.
        /// </summary>
        private static void SplineWeights(float t, float[] o, int at)
        {
            float u = t * t, v = u * t, u0 = 1f - t;
            o[at    ] =  0.5f * (2f * u - t - v);
            o[at + 1] =  0.5f * (2f - 5f * u + 3f * v);
            o[at + 2] =  0.5f * (t + 4f * u - 3f * v);
            o[at + 3] =  0.5f * (v - u);
            o[at + 4] =  u0 * u0 * u0 / 6f;
            o[at + 5] =  (3f * v - 6f * u + 4f) / 6f;
            o[at + 6] =  (3f * u + 3f * t + 1f - 3f * v) / 6f;
            o[at + 7] =  v / 6f;
            o[at + 8] = -0.5f * u0 * u0;
            o[at + 9] =  0.5f * (3f * u - 4f * t);
            o[at + 10] = 0.5f * (1f + 2f * t - 3f * u);
            o[at + 11] = 0.5f * u;
        }
        /// <summary>
        /// Clamps a texel index to the map edge, so taps beyond the border repeat the outermost row
        /// or column.
        /// </summary>
        private static int Clamp(int i) => i < 0 ? 0 : i >= _side ? _side - 1 : i;
        internal static byte[] FogData => _fog;
        internal static bool FogReady => _fogFull;
        /// <summary>
        /// Indices past the seven known colours, such as the unmatched index 7, get a fixed
        /// blue-grey.
        /// </summary>
        internal static Color BiomeColor(int index) =>
            index < GameBiome.Length ? (Color)GameBiome[index] : new Color(0.2f, 0.35f, 0.45f, 1f);
        /// <summary>
        /// Reads the fog texture into _fog a slice of rows at a time and wraps back to row 0 after
        /// the last row. This keeps the per-frame cost bounded while the array follows the game's
        /// fog.
        /// </summary>
        internal static void RefreshFog(Texture2D fog)
        {
            // Both Frame and MiniFrame call this, and the frame check limits the work to one slice
            // per frame.
            if (_fogFrame == Time.frameCount) return;
            _fogFrame = Time.frameCount;
            // A fog texture whose size differs from the height map cannot be indexed alongside it,
            // so the fog counts as not ready.
            if (fog == null || fog.width != _side || fog.height != _side)
            {
                _fogFull = false;
                return;
            }
            // A new fog texture or size restarts from an empty array, which means every texel
            // reads as state 0 until it is read again.
            if (_fog == null || _fog.Length != _side * _side || fog != _fogSource)
            {
                _fog = new byte[_side * _side];
                _fogRow = 0;
                _fogFull = false;
                _fogSource = fog;
                FogWrites++;
            }
            // 256 rows per frame until the first full pass, then 32. On a 2048-texel map that
            // takes 8 frames for the first pass, then 64 frames per refresh.
            int rows = _fogFull ? 32 : 256;
            int step = Layout(fog.format, out int r, out int g, out int b, out int a);
            var raw = step > 0 ? fog.GetPixelData<byte>(0) : default;
            if (step == 0 && !_fogFormatNoted)
            {
                _fogFormatNoted = true;
                Plugin.Log.LogWarning("fog texture format " + fog.format
                    + " is read row by row, which makes garbage");
            }
            // Each iteration reads one row and moves the cursor on, and each texel state goes
            // through Set so that real changes are counted.
            for (int iteration = 0; iteration < rows; iteration++)
            {
                int rowOffset = _fogRow * _side;
                if (step > 0)
                {
                    for (int x = 0; x < _side; x++)
                    {
                        // The raw path thresholds at 127 of 255. With one byte per texel (step 1)
                        // the green test is skipped, so high red always gives 1.
                        int p = (rowOffset + x) * step;
                        Set(rowOffset + x, raw[p + r] <= 127 ? (byte)0
                            : step > 1 && raw[p + g] <= 127 ? (byte)2 : (byte)1);
                    }
                }
                else
                {
                    Color[] row = fog.GetPixels(0, _fogRow, _side, 1);
                    for (int x = 0; x < _side; x++)
                        Set(rowOffset + x, row[x].r <= 0.5f ? (byte)0
                            : row[x].g <= 0.5f ? (byte)2 : (byte)1);
                }
                if (++_fogRow >= _side)
                {
                    _fogRow = 0;
                    // FogVersion goes up at the end of a pass only when a texel changed or when
                    // this was the first complete pass, so consumers can see when the fog has
                    // changed.
                    if (_fogChanged || !_fogFull) FogVersion++;
                    _fogFull = true;
                    _fogChanged = false;
                }
            }
        }
        /// <summary>
        /// Writes only real changes, and records that the current pass saw one.
        /// </summary>
        private static void Set(int index, byte state)
        {
            if (_fog[index] == state) return;
            _fog[index] = state;
            _fogChanged = true;
            FogWrites++;
        }
        /// <summary>
        /// Returns the bytes per texel and the byte offset of each channel for the formats handled
        /// here. An alpha of −1 means the format has none. A return of 0 means no raw layout, and
        /// callers then fall back to GetPixels.
        /// </summary>
        internal static int Layout(TextureFormat format, out int r, out int g, out int b, out int a)
        {
            switch (format)
            {
                case TextureFormat.RGBA32: r = 0; g = 1; b = 2; a = 3; return 4;
                case TextureFormat.ARGB32: a = 0; r = 1; g = 2; b = 3; return 4;
                case TextureFormat.BGRA32: b = 0; g = 1; r = 2; a = 3; return 4;
                case TextureFormat.RGB24:  r = 0; g = 1; b = 2; a = -1; return 3;
                case TextureFormat.R8:     r = g = b = 0; a = -1; return 1;
                case TextureFormat.RG16:   r = 0; g = 1; b = 1; a = -1; return 2;
                default:                   r = g = b = 0; a = -1; return 0;
            }
        }
        /// <summary>
        /// Two jobs match only if the view rect, the layer size and the overlay key are all exactly
        /// equal.
        /// </summary>
        private static bool Matches(Job job, Rect uv, Vector2 size, string key) =>
            job.Uv == uv && job.Size == size && job.Key == key;
        /// <summary>
        /// Shows a cached recent view at once if one matches. Otherwise it cancels any running job
        /// and queues a new one on the thread pool.
        /// </summary>
        private static void Start(Minimap map, Rect uv, Vector2 size, string key)
        {
            Job cached = Recent.Find(j => Matches(j, uv, size, key));
            if (cached != null)
            {
                Show(cached);
                _dirty = false;
                return;
            }
            // With unexplored land hidden, no render starts until the fog has been read in full
            // once, so the picture never shows unread texels as unexplored. _dirty stays set, so
            // Frame tries again on later frames.
            if (!Settings.UnexploredShown && !_fogFull) return;
            // The old job only sees Cancel at its next row. Its pixels go back to the pool when
            // Collect finds it done.
            if (_job != null) _job.Cancel = true;
            Job next = Prepare(map, uv, size, key, MaxPixels);
            _job = next;
            _dirty = false;
            ThreadPool.QueueUserWorkItem(Run, next);
        }
        /// <summary>
        /// Captures everything a render needs into a Job, so worker threads never read settings or
        /// Unity objects. Output resolution is scaled down to fit maxPixels.
        /// </summary>
        private static Job Prepare(Minimap map, Rect uv, Vector2 size, string key, int maxPixels)
        {
            // For example, a 1920×1080 layer with a 600 000 budget gives a scale of √(600000 /
            // 2073600) ≈ 0.538, so W = 1033 and H = 581. Smaller layers keep a scale of 1.
            float scale = Mathf.Min(1, Mathf.Sqrt(maxPixels / (size.x * size.y)));
            Job job = new Job
            {
                Uv = uv, Size = size, Key = key,
                W = Math.Max(8, Mathf.RoundToInt(size.x * scale)),
                H = Math.Max(8, Mathf.RoundToInt(size.y * scale)),
            };
            job.Pixels = Take(job.W * job.H);
            // Column taps:     Cols[x * 4 ..] = f(t -1), f(t), f(t +1), f(t +2);
            // Wx[x] = x (sample) in meters, Fx[x] = bilinear weight of the right neighbour.
            job.Cols = new int[job.W * 4]; job.ColWeights = new float[job.W * 12];
            job.Wx = new float[job.W]; job.Fx = new float[job.W];
            job.Pixel = map.m_pixelSize;
            // Each column's taps and weights are the same for every row, so they are computed once
            // here instead of once per pixel.
            for (int px = 0; px < job.W; px++)
            {
                // s is the map-texel coordinate of the output pixel's centre. For uv.x 0.25, width
                // 0.5, W 1000 and side 2048, pixel 0 gives s = 512.512, taps 511–514 and t =
                // 0.512.
                float s = (uv.x + (px + 0.5f) / job.W * uv.width) * _side;
                int col = Mathf.FloorToInt(s);
                for (int q = 0; q < 4; q++) job.Cols[px * 4 + q] = Clamp(col - 1 + q);
                SplineWeights(s - col, job.ColWeights, px * 12);
                job.Wx[px] = (s - _side / 2f) * job.Pixel;
                job.Fx[px] = s - col;
            }
            // Mpp is how many metres of ground one output pixel covers horizontally.
            job.Mpp = uv.width * _side * job.Pixel / job.W;
            float pixelsPerMeter = size.x / (uv.width * _side * job.Pixel);
            float manual = Settings.ContourMeters.Value;
            // In auto mode the interval is capped at 5 when a metre covers at least 0.9 screen
            // pixels, and at 10 from 0.35 pixels per metre. Coarser zoom keeps the manual value.
            // For example, a manual value of 20 at 1.2 pixels per metre gives 5.
            job.Interval = !Settings.ContourAuto.Value ? manual
                : pixelsPerMeter >= MinorWidth ? Math.Min(manual, 5)
                : pixelsPerMeter >= 0.35f ? Math.Min(manual, 10) : manual;
            job.Water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30;
            job.View = Settings.OverlayView;
            job.Contours = Settings.Contours.Value;
            job.Mist = Settings.Mist.Value;
            job.Steep = Settings.Steepness.Value;
            job.Shallows = Settings.Shallows.Value;
            job.Heat = Settings.AshlandsHeat.Value;
            job.Fogged = !Settings.UnexploredShown;
            job.Shared = TerrainOverlay.SharedDrawn;
            job.LavaEdge = Settings.LavaEdge.Value;
            job.Danger = Settings.BoatDangerDepth.Value;
            // The warning depth is never allowed to be smaller than the danger depth, which keeps
            // the amber band in Row from having negative width.
            job.Warning = Math.Max(Settings.BoatWarningDepth.Value, job.Danger);
            job.MaxSlope = Settings.MaxSlope.Value;
            return job;
        }
        /// <summary>
        /// Per-frame driver for the minimap. It only runs once the data cache is complete and
        /// renders an area twice as wide and tall as the view, so small moves stay covered without
        /// a new render.
        /// </summary>
        internal static void MiniFrame(Minimap map)
        {
            try
            {
                RawImage vanilla = map != null ? map.m_mapImageSmall : null;
                // Ends early, hiding the layer, when the minimap is not in small mode, when either
                // setting is off, or when EnsureCache has not yet finished.
                if (vanilla == null || !Settings.MinimapTerrain.Value || !Settings.Detail.Value
                    || map.m_mode != Minimap.MapMode.Small || !TerrainOverlay.Active || !_cached)
                {
                    MiniCovering = false;
                    if (_miniClip != null && _miniClip.gameObject.activeSelf)
                        _miniClip.gameObject.SetActive(false);
                    return;
                }
                if (_miniClip == null) CreateMini(vanilla);
                if (!_miniClip.gameObject.activeSelf) _miniClip.gameObject.SetActive(true);
                Rect uv = vanilla.uvRect;
                Vector2 size = _miniClip.rect.size;
                string key = TerrainOverlay.Key();
                if (!Settings.UnexploredShown) RefreshFog(MapAccess.Fog(map));
                // The rendered area is twice the view width, so half of it equals the current
                // width when the zoom has not changed.
                float shownWidth = _miniShownUv.width / 2f;
                // The old picture is reused while the zoom differs by at most 1% and both corners
                // of the view lie inside the rendered area.
                bool sampleMatches = _miniShownUv.width > 0
                    && Math.Abs(shownWidth - uv.width) <= uv.width * 0.01f
                    && _miniShownUv.Contains(uv.min) && _miniShownUv.Contains(uv.max);
                if ((_miniDirty || key != _miniShownKey || !sampleMatches)
                    && _miniJob == null && size.x >= 8 && size.y >= 8
                    && (Settings.UnexploredShown || _fogFull))
                {
                    // Adds half a view on every side. For a view at (0.4, 0.4) of size 0.1 this
                    // gives (0.35, 0.35) of size 0.2, and the pixel size is doubled to match.
                    Rect samples = new Rect(uv.x - uv.width * MiniMargin,
                        uv.y - uv.height * MiniMargin,
                        uv.width * (1 + 2 * MiniMargin), uv.height * (1 + 2 * MiniMargin));
                    // Only one minimap job runs at a time and it is never cancelled, so a new one
                    // starts only after CollectMini has cleared _miniJob.
                    _miniJob = Prepare(map, samples, size * (1 + 2 * MiniMargin), key, MiniMaxPixels);
                    _miniDirty = false;
                    ThreadPool.QueueUserWorkItem(Run, _miniJob);
                }
                CollectMini();
                PlaceMini(uv);
            }
            catch (Exception exception)
            {
                MiniCovering = false;
                if (!_miniWarned) Plugin.Log.LogWarning("sharp minimap view unavailable: " + exception);
                _miniWarned = true;
            }
        }
        /// <summary>
        /// Same layer structure as Create, built under the minimap image.
        /// </summary>
        private static void CreateMini(RawImage small)
        {
            GameObject clip = new GameObject("ValheimNavigator_MiniDetail",
                typeof(RectTransform), typeof(RectMask2D));
            clip.transform.SetParent(small.transform, false);
            _miniClip = (RectTransform)clip.transform;
            Ui.Stretch(_miniClip, 0);
            clip.transform.SetSiblingIndex(Math.Min(1, small.transform.childCount - 1));
            GameObject picture = new GameObject("Picture",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            picture.transform.SetParent(clip.transform, false);
            RectTransform rt = (RectTransform)picture.transform;
            rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
            _miniImage = picture.GetComponent<RawImage>();
            _miniImage.raycastTarget = false; _miniImage.enabled = false;
            if (_miniTexture != null) _miniImage.texture = _miniTexture; else _miniShownUv = default;
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo("sharp minimap view layer built on " + small.name);
        }
        /// <summary>
        /// Uploads a finished minimap job. Its pixel array always goes back to the pool, because
        /// minimap views are not kept in Recent.
        /// </summary>
        private static void CollectMini()
        {
            Job job = _miniJob;
            if (job == null || !job.Done) return;
            _miniJob = null;
            if (job.Cancel) { Keep(job.Pixels); return; }
            // The texture is recreated only when the job's size differs, which avoids a new GPU
            // allocation on every render.
            if (_miniTexture == null || _miniTexture.width != job.W || _miniTexture.height != job.H)
            {
                if (_miniTexture != null) UnityEngine.Object.Destroy(_miniTexture);
                _miniTexture = new Texture2D(job.W, job.H, TextureFormat.RGBA32, false)
                    { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            }
            _miniTexture.SetPixelData(job.Pixels, 0);
            _miniTexture.Apply(false);
            _miniImage.texture = _miniTexture;
            _miniShownUv = job.Uv;
            _miniShownKey = job.Key;
            Keep(job.Pixels);
            _miniRenders++;
            if (Plugin.LogCounters.Value && (_miniRenders <= 3 || _miniRenders % 50 == 0))
                Plugin.Log.LogInfo("sharp minimap view drawn, " + job.W + "x" + job.H + ", "
                    + job.Milliseconds.ToString("F0") + " ms on a background thread, render " + _miniRenders);
        }
        /// <summary>
        /// Same placement arithmetic as Place. Here coverage needs both corners inside the rendered
        /// area, with no tolerance.
        /// </summary>
        private static void PlaceMini(Rect uv)
        {
            if (_miniTexture == null || _miniShownUv.width <= 0 || uv.width <= 0 || uv.height <= 0)
            {
                MiniCovering = false;
                if (_miniImage != null) _miniImage.enabled = false;
                return;
            }
            Rect clip = _miniClip.rect;
            RectTransform rt = (RectTransform)_miniImage.transform;
            rt.anchoredPosition = new Vector2(
                (_miniShownUv.x - uv.x) / uv.width * clip.width,
                (_miniShownUv.y - uv.y) / uv.height * clip.height);
            rt.sizeDelta = new Vector2(
                _miniShownUv.width / uv.width * clip.width,
                _miniShownUv.height / uv.height * clip.height);
            _miniImage.enabled = true;
            MiniCovering = _miniShownKey == TerrainOverlay.Key()
                && _miniShownUv.Contains(uv.min) && _miniShownUv.Contains(uv.max);
        }
        /// <summary>
        /// Worker entry point that renders every row of the job in parallel.
        /// </summary>
        private static void Run(object state)
        {
            Job job = (Job)state;
            Stopwatch clock = Stopwatch.StartNew();
            try
            {
                // Each worker gets its own RowBuffers, so rows neither allocate scratch arrays nor
                // share them. A set Cancel stops the loop early, leaving pixels unfinished, and
                // the collectors then discard the job.
                Parallel.For(0, job.H, new ParallelOptions { MaxDegreeOfParallelism = Threads },
                    () => new RowBuffers(),
                    (py, loop, buffers) =>
                    {
                        if (job.Cancel) loop.Stop(); else Row(job, py, buffers.Weights, buffers.Offsets);
                        return buffers;
                    }, _ => { });
            }
            catch (Exception exception)
            {
                // A failed row marks the job cancelled, so its partial pixels are never shown.
                job.Cancel = true;
                if (!_warned) Plugin.Log.LogWarning("detailed map view row failed: " + (exception.InnerException ?? exception).Message);
                _warned = true;
            }
            job.Milliseconds = clock.Elapsed.TotalMilliseconds;
            // Done is set last and is volatile, so the main thread sees the timing and pixels once
            // it reads Done as true.
            job.Done = true;
        }
        /// <summary>
        /// Shows a finished job and puts it at the front of Recent. The oldest entry is dropped
        /// once there are more than RecentViews, and its pixels go back to the pool.
        /// </summary>
        private static void Collect()
        {
            Job job = _job;
            if (job == null || !job.Done) return;
            _job = null;
            if (job.Cancel) { Keep(job.Pixels); return; }
            Show(job); Recent.Insert(0, job);
            if (Recent.Count > RecentViews) { Keep(Recent[Recent.Count - 1].Pixels); Recent.RemoveAt(Recent.Count - 1); }
            Renders++;
            if (Plugin.LogCounters.Value && (Renders <= 3 || Renders % 20 == 0))
                Plugin.Log.LogInfo("detailed map view drawn, " + job.W + "x" + job.H + ", "
                    + job.Milliseconds.ToString("F0") + " ms on a background thread, render " + Renders);
        }
        /// <summary>
        /// Uploads the pixels to the large-map texture, recreating the texture only on a size
        /// change, and records which view, size, key and contour interval the picture represents.
        /// </summary>
        private static void Show(Job job)
        {
            if (_texture == null || _texture.width != job.W || _texture.height != job.H)
            {
                if (_texture != null) UnityEngine.Object.Destroy(_texture);
                _texture = new Texture2D(job.W, job.H, TextureFormat.RGBA32, false)
                    { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            }
            _texture.SetPixelData(job.Pixels, 0);
            _texture.Apply(false);
            _image.texture = _texture;
            _shownUv = job.Uv; _shownSize = job.Size; _shownKey = job.Key; _interval = job.Interval;
        }
        /// <summary>
        /// Hillshade factor from a height gradient scaled by ex. Flat ground gives 1.4 / 1.98997487
        /// / 0.70352644 ≈ 1, leaving the colour unchanged. Positive gx or negative gz brighten, and
        /// the result is held between 0.42 and 1.32.
        /// </summary>
        private static float Shade(float gx, float gz, float ex)
        {
            gx *= ex; gz *= ex;
            float lit = (gx + MajorWidth - gz)
                / (Mathf.Sqrt(gx * gx + 1 + gz * gz) * LightLength) / FlatDot;
            return Mathf.Clamp(lit, 0.42f, 1.32f);
        }
        /// <summary>
        /// Linear blend of all four channels, with no clamping of t.
        /// </summary>
        private static Color Mix(Color a, Color b, float t) => new Color(
            a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        /// <summary>
        /// Colours a single texel in the same way as view 3 in Row, but takes one biome index and
        /// one mask weight instead of blending a 4×4 neighbourhood of palette colours.
        /// </summary>
        internal static Color SimplifiedTexel(int b, float h, float water, float gx, float gz,
            float mpp, float forest, float blue, float wx, float wz)
        {
            // pitch is the height change across one output pixel, which is slope times Mpp. It is
            // kept above 0.001 so the soft edges below never divide by zero on flat ground.
            float scale = Mathf.Sqrt(gx * gx + gz * gz), pitch = Mathf.Max(0.001f, scale * mpp);
            float under = h - water, in1 = water - h;
            // For biome index 6, texels farther than 12 000 from the point (0, −4000) take the
            // North colour.
            bool north = b == 6 && wx * wx + (wz + 4000) * (wz + 4000) > 144_000_000;
            // Soft shoreline about one pixel wide: 0 in water, 1 on land. For biome index 2 the
            // edge is set 2.2 below the water level.
            float land = Mathf.Clamp01((h - (b == 2 ? water - 2.2f : water)) / pitch + 0.5f);
            Color c = north ? North : Land[Math.Min(b, Land.Length - 1)];
            if (b <= 3 && forest > 0)
            {
                float s = 1 - 0.2f * forest;
                c.r *= s * 0.94f; c.g *= s; c.b *= s * 0.88f;
            }
            switch (b)
            {
                case 2: break;
                case 5: break;
                default:
                    // Biomes 2, 5 and 6 get no sand tint. The others fade towards Sand as they
                    // come within 1.2 of the water level.
                    if (b != 6) c = Mix(c, Sand, 0.45f * Mathf.Clamp01((1.2f - under) / pitch + 0.5f));
                    break;
            }
            float lit = Shade(gx, gz, 2.6f);
            c.r *= lit; c.g *= lit; c.b *= lit;
            if (b == 5 && blue > 0) c = Mix(c, Lava, Math.Min(1, blue * 1.15f));
            // Water colour darkens with depth up to 45, following a 0.55 power curve so that
            // shallow water changes fastest.
            float depth = Mathf.Pow(Mathf.Clamp01(in1 / 45), MinorAlpha);
            Color water2 = b == 5
                ? new Color((60 - 30 * depth) / 255f, (40 - 22 * depth) / 255f, (44 - 18 * depth) / 255f, 1)
                : b == 2
                    ? new Color((76 - 22 * depth) / 255f, (84 - 24 * depth) / 255f, (60 - 12 * depth) / 255f, 1)
                    : new Color((78 - 60 * depth) / 255f, (132 - 92 * depth) / 255f, (142 - 80 * depth) / 255f, 1);
            // The shoreline weight picks between the water and land colours, and the result is
            // always opaque.
            Color result = Mix(water2, c, land); result.a = 1;
            return result;
        }
        /// <summary>
        /// Renders one output row. Heights come from a 4×4 neighbourhood: Catmull-Rom weights give
        /// the height, and B-spline weights with their derivative give a smoothed gradient. After
        /// that, the base colour for the chosen view is blended and the overlays are composited in
        /// order on top.
        /// </summary>
        private static void Row(Job job, int py, float[] rowWeights, int[] rowOffsets)
        {
            float psize = job.Pixel, water = job.Water;
            // Same centre-of-pixel mapping as the columns in Prepare. rt is the fraction between
            // rowA and rowB.
            float s = (job.Uv.y + (py + 0.5f) / job.H * job.Uv.height) * _side;
            int row = Mathf.FloorToInt(s), rowA = Clamp(row), rowB = Clamp(row + 1);
            float rt = s - row;
            SplineWeights(rt, rowWeights, 0);
            // Base offsets of the four rows around the sample, clamped at the map edge.
            rowOffsets[0] = Clamp(row - 1) * _side; rowOffsets[1] = rowA * _side;
            rowOffsets[2] = rowB * _side; rowOffsets[3] = Clamp(row + 2) * _side;
            // Pixels whose world position lies outside a radius of 10 500 from the map centre are
            // left transparent. The squared radius avoids a square root per pixel.
            float wz = (s - _side / 2f) * psize, circle = 10_500;
            circle *= circle;
            float[] cw = job.ColWeights, wx = job.Wx, fx = job.Fx;
            int[] cols = job.Cols;
            // Fog is read only when the job was set up with unexplored land hidden.
            byte[] fog = job.Fogged ? _fog : null;
            int view = job.View;
            float[] height = _height;
            byte[] biome = _biome;
            float interval = job.Interval, danger = job.Danger, warning = job.Warning, maxSlope = job.MaxSlope;
            Color32[] mask = _mask;
            int width = job.W;
            for (int px = 0, o = py * width; px < width; px++, o++)
            {
                float x = wx[px];
                int col = cols[px * 4 + 1];
                // The fog test uses the nearest texel (rowA, col). A cleared pixel stays
                // transparent, so the vanilla map shows through it.
                if (x * x + wz * wz > circle || (fog != null && !ExplorerArea.Explored(fog[rowA * _side + col], job.Shared)))
                {
                    job.Pixels[o] = default; continue;
                }
                int cx = px * 12;
                float h0 = 0, dx = 0, dz = 0;
                // h0 uses Catmull-Rom weights in both directions. dx pairs B-spline row weights
                // with derivative column weights, and dz does the reverse. Both are in height per
                // texel.
                for (int i = 0; i < 4; i++)
                {
                    int off = rowOffsets[i];
                    float hx0 = height[off + cols[px * 4]], hx1 = height[off + col],
                          hx2 = height[off + cols[px * 4 + 2]], hx3 = height[off + cols[px * 4 + 3]];
                    h0 += rowWeights[i] * (cw[cx] * hx0 + cw[cx + 1] * hx1 + cw[cx + 2] * hx2 + cw[cx + 3] * hx3);
                    dx += rowWeights[4 + i] * (cw[cx + 8] * hx0 + cw[cx + 9] * hx1 + cw[cx + 10] * hx2 + cw[cx + 11] * hx3);
                    dz += rowWeights[8 + i] * (cw[cx + 4] * hx0 + cw[cx + 5] * hx1 + cw[cx + 6] * hx2 + cw[cx + 7] * hx3);
                }
                // Dividing by the texel size turns the derivatives into rise per metre.
                float gx = dx / psize, gz = dz / psize;
                float scale = Mathf.Sqrt(gx * gx + gz * gz);
                float pitch = Mathf.Max(0.001f, scale * job.Mpp);
                float under = h0 - water, in1 = water - h0;
                int b = biome[rowA * _side + col];
                float w = fx[px];
                // Four mask texels around the sample. Their blue channels are blended bilinearly
                // into heatAmount, and the green of the first texel drives mist.
                Color32 forestPixel = mask[rowA * _side + col], blue = mask[rowA * _side + cols[px * 4 + 2]];
                Color32 heat = mask[rowB * _side + col], hot = mask[rowB * _side + cols[px * 4 + 2]];
                float heatAmount = ((forestPixel.b * (1 - w) + blue.b * w) * (1 - rt)
                    + (heat.b * (1 - w) + hot.b * w) * rt) / 255f;
                // On land with LavaEdge enabled, the amount is passed through
                // TerrainOverlay.LavaDrawn before it is used.
                if (job.LavaEdge && in1 <= 0) heatAmount = TerrainOverlay.LavaDrawn(heatAmount);
                Color result = Color.clear;
                // View 0 draws no base colour, so only the overlays below appear on a transparent
                // pixel.
                if (view != 0)
                {
                    bool north = b == 6 && x * x + (wz + 4000) * (wz + 4000) > 144_000_000;
                    float land = Mathf.Clamp01((h0 - (b == 2 ? water - 2.2f : water)) / pitch + 0.5f);
                    Color colored;
                    // View 2 is a grey ramp by height above water, rising to full at 220 with a
                    // 0.8 power curve, then hillshaded.
                    if (view == 2)
                    {
                        float gray = (58 + 197 * Mathf.Pow(Mathf.Clamp01(under / 220), MajorAlpha)) / 255;
                        gray *= Shade(gx, gz, 2.2f); colored = new Color(gray * 0.97f, gray, gray * 0.95f, 1);
                    }
                    else
                    {
                        // View 1 uses the Flat palette, and any other view uses Land. The 4×4
                        // palette colours are blended with B-spline weights, so biome borders are
                        // smooth rather than blocky.
                        Color[] palette = view == 1 ? Flat : Land;
                        float r0 = 0, g0 = 0, b0 = 0, masked = 0;
                        for (int i = 0; i < 4; i++)
                        {
                            int off = rowOffsets[i];
                            for (int j = 0; j < 4; j++)
                            {
                                int samplePixel = off + cols[px * 4 + j];
                                float sw = rowWeights[4 + i] * cw[cx + 4 + j];
                                int sample = biome[samplePixel];
                                // A texel of biome 6 below water takes the centre pixel's biome
                                // instead.
                                if (sample == 6 && height[samplePixel] < water) sample = b;
                                Color palettePixel = palette[sample];
                                r0 += palettePixel.r * sw; g0 += palettePixel.g * sw;
                                b0 += palettePixel.b * sw;
                                masked += mask[samplePixel].r * sw;
                            }
                        }
                        // masked is the B-spline-weighted red channel of the mask, scaled to 0–1.
                        colored = new Color(r0, g0, b0, 1); masked /= 255;
                        if (north) colored = view == 1 ? C(206,222,240) : North;
                        // Only view 3 adds the mask dimming, sand tint, hillshade and lava mix
                        // described for SimplifiedTexel.
                        if (view == 3)
                        {
                            if (b <= 3 && masked > 0) { float dim = 1 - 0.2f * masked; colored.r *= dim * 0.94f; colored.g *= dim; colored.b *= dim * 0.88f; }
                            switch (b) { case 2: break; case 5: break;
                                default: if (b != 6) colored = Mix(colored, Sand, 0.45f * Mathf.Clamp01((1.2f - under) / pitch + 0.5f)); break; }
                            float l = Shade(gx, gz, 2.6f); colored.r *= l; colored.g *= l; colored.b *= l;
                            if (b == 5 && heatAmount > 0) colored = Mix(colored, Lava, Math.Min(1, heatAmount * 1.15f));
                        }
                    }
                    // The sea colour depends on the view: depth-tinted out to 60 in view 2, one
                    // flat colour in view 1, and the same biome-tinted ramp as SimplifiedTexel in
                    // the other views.
                    Color sea;
                    if (view == 2)
                    {
                        float depth = Mathf.Clamp01(in1 / 60);
                        sea = C((int)(26 - 14 * depth), (int)(64 - 36 * depth), (int)(104 - 46 * depth));
                    }
                    else if (view == 1) sea = C(36, 74, 98);
                    else
                    {
                        float depth = Mathf.Pow(Mathf.Clamp01(in1 / 45), MinorAlpha);
                        sea = b == 5
                            ? new Color((60 - 30 * depth) / 255f, (40 - 22 * depth) / 255f, (44 - 18 * depth) / 255f, 1)
                            : b == 2
                                ? new Color((76 - 22 * depth) / 255f, (84 - 24 * depth) / 255f, (60 - 12 * depth) / 255f, 1)
                                : new Color((78 - 60 * depth) / 255f, (132 - 92 * depth) / 255f, (142 - 80 * depth) / 255f, 1);
                    }
                    result = Mix(sea, colored, land);
                    // View 1 is drawn slightly see-through.
                    result.a = view == 1 ? 0.92f : 1;
                }
                // Contour lines are drawn only above water. m is the nearest contour index, and
                // every fifth line is major, drawn wider and darker.
                if (job.Contours && under > 0)
                {
                    int m = Mathf.RoundToInt(under / interval);
                    if (m > 0)
                    {
                        bool major = m % 5 == 0;
                        // wave is the line spacing in output pixels. Lines fade out when they come
                        // closer than 2.5 pixels and are full strength from 5.5 pixels. For
                        // example, with interval 5, height 10.3 and pitch 0.5: m = 2, minor,
                        // strength = (0.9 − 0.6) × 0.55 × 1 = 0.165.
                        float wave = (major ? 5 * interval : interval) / pitch;
                        float sym = Mathf.Clamp01((major ? MajorWidth : MinorWidth) - Math.Abs(under - m * interval) / pitch)
                                  * (major ? MajorAlpha : MinorAlpha) * Mathf.Clamp01((wave - 2.5f) / 3);
                        if (sym > 0) result = TerrainOverlay.Over(result, new Color(ContourColor.r, ContourColor.g, ContourColor.b, sym));
                    }
                }
                // Mist is drawn where the mask green is above 12, unless MistClearings reports the
                // point as clear. Its opacity rises with the green value, up to 0.46.
                if (job.Mist && forestPixel.g > 12 && !MistClearings.Clear(x, h0 + 1.8f, wz))
                    result = TerrainOverlay.Over(result, new Color(0.67f, 0.64f, 0.70f, forestPixel.g / 255f * 0.46f));
                // Above water, slopes past half of MaxSlope get the slope colour, and slopes past
                // MaxSlope get the steep colour. With MaxSlope 40, a 25° slope gets the first and
                // a 45° slope the second.
                if (job.Steep && under > 0)
                {
                    float angle = Mathf.Atan(scale) * Mathf.Rad2Deg;
                    if (angle > maxSlope * 0.5f) result = TerrainOverlay.Over(result, angle > maxSlope
                        ? TerrainOverlay.SteepColor : TerrainOverlay.SlopeColor);
                }
                // Outside biome 2, the depth is replaced by TerrainOverlay.FineDepth before the
                // boat bands are tested.
                if (job.Shallows && b != 2) in1 = TerrainOverlay.FineDepth(x, wz, job.Water, in1);
                // Soft steps at depth 0, danger and warning mark out a red band from the shore to
                // the danger depth and an amber band from danger to warning. With danger 1.5,
                // warning 3, depth 2 and pitch 0.1, red is 0 and amber is 0.53.
                if (job.Shallows && b != 2 && in1 > -pitch && in1 < warning + pitch)
                {
                    float water1 = Mathf.Clamp01(in1 / pitch + 0.5f);
                    float danger1 = Mathf.Clamp01((in1 - danger) / pitch + 0.5f);
                    float caution1 = Mathf.Clamp01((in1 - warning) / pitch + 0.5f);
                    float red = (water1 - danger1) * 0.65f, amber = (danger1 - caution1) * 0.53f;
                    if (red > 0) result = TerrainOverlay.Over(result, new Color(0.7686275f, 0.2039216f, 0.1568627f, red));
                    if (amber > 0) result = TerrainOverlay.Over(result, new Color(0.9098039f, 0.8078431f, 0.2823530f, amber));
                }
                // Heat above 0.1 tints water with the boiling colour. On land it adds orange to
                // biome 5, except in view 3, where the lava colour was already mixed in.
                if (job.Heat && heatAmount > 0.1f)
                {
                    if (in1 > 0) result = TerrainOverlay.Over(result, new Color(
                        TerrainOverlay.BoilingColor.r, TerrainOverlay.BoilingColor.g, TerrainOverlay.BoilingColor.b,
                        heatAmount * 0.45f));
                    else if (view != 3 && b == 5)
                        result = TerrainOverlay.Over(result, new Color(0.8f, 0.29f, 0.1f, heatAmount * 0.62f));
                }
                // Stores the composited colour, which Color32 quantises to bytes.
                job.Pixels[o] = result;
            }
        }
        /// <summary>
        /// Snapshot of one render request, plus its result. Main-thread code writes it before
        /// queueing and reads it only after Done. Cancel can be set from the main thread while the
        /// job runs.
        /// </summary>
        private sealed class Job
        {
            internal Rect Uv;
            internal Vector2 Size;
            internal string Key;
            internal int W, H, View;
            internal float Interval, Mpp, Pixel, Water, Danger, Warning, MaxSlope;
            internal bool Contours, Mist, Steep, Shallows, Heat, Fogged, Shared, LavaEdge;
            internal int[] Cols;
            internal float[] ColWeights, Wx, Fx;
            internal Color32[] Pixels;
            /// <summary>
            /// Volatile so that flags written on one thread are seen by the other without locks.
            /// </summary>
            internal volatile bool Done, Cancel;
            internal double Milliseconds;
        }
        /// <summary>
        /// Per-worker scratch for Row: the twelve row spline weights and four row offsets.
        /// </summary>
        private sealed class RowBuffers
        {
            internal readonly float[] Weights = new float[12];
            internal readonly int[] Offsets = new int[4];
        }
    }
}
