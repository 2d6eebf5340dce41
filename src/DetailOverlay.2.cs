/*
 * Draws a shaded relief picture over the game's large map, built from the height, biome, mask and
 * fog textures. Frame runs the cycle. It hides the layer when it is switched off and builds the
 * clip and picture objects once. EnsureCache decodes the textures into shared arrays over several
 * calls. Once the view has been still for SettleSeconds, Start queues a background render in which
 * Run calls Row for each output row. A later Collect hands the finished Job to Show, which uploads
 * it, and Place stretches that picture to the current uvRect so it follows panning and zoom until
 * the next render. Recent keeps the last few finished jobs so a view that comes back is shown
 * without rendering again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using BepInEx.Logging;
using Unity.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNavigator
{
    /// <summary>
    ///     A shaded relief view drawn over the large map from the game's height, biome and mask textures, with
    ///     contours, slope, shallows, heat and mist on top.
    ///
    ///     Rendered per view on a background thread, cached, and placed over the map image to follow panning and zoom.
    /// </summary>
    internal static class DetailOverlay
    {
        /// <summary>
        /// Holder with a RectMask2D under the map image. It is null until Create runs, and showing
        /// or hiding the layer means activating or deactivating it.
        /// </summary>
        private static RectTransform _clip;
        /// <summary>
        /// Child image that shows _texture. Place sets its offset and size on every call.
        /// </summary>
        private static RawImage _image;
        /// <summary>
        /// Reused while renders keep the same size. Show replaces it when the width or height of a
        /// job differs.
        /// </summary>
        private static Texture2D _texture;
        /// <summary>
        /// Starts true so the first settled frame renders. Start clears it once a job is queued or
        /// a cached picture is shown.
        /// </summary>
        private static bool _dirty = true;
        /// <summary>
        /// Contour interval of the picture on screen, copied from the job in Show. Automatic
        /// contours may have narrowed it below the setting.
        /// </summary>
        private static float _interval = 20f;

        // The full resolution data, decoded over several frames and shared.
        private static Texture2D _cacheSource;
        /// <summary>
        /// One height per texel in row-major order, indexed row * _side + column. Render threads
        /// read it while it is complete.
        /// </summary>
        private static float[] _height;
        /// <summary>
        /// Index into GameBiome, Land and Flat for each texel, as returned by Classify.
        /// </summary>
        private static byte[] _biome;
        /// <summary>
        /// Raw mask texel. Row reads red for darkening in view 3, green for mist and blue for lava.
        /// </summary>
        private static Color32[] _mask;
        /// <summary>
        /// Width of the height texture. Every cache array is sized _side * _side, so the textures
        /// are taken to be square.
        /// </summary>
        private static int _side;
        /// <summary>
        /// Next row for EnsureCache to decode. It is reset to zero whenever a different height
        /// texture appears.
        /// </summary>
        private static int _cacheRow;
        /// <summary>
        /// Set only when every row has been decoded. Render and fog work wait for it.
        /// </summary>
        private static bool _cached;

        // The view last shown and the view last seen.
        private static Rect _shownUv;
        /// <summary>
        /// View from the previous frame. A change here restarts the settle timer in Frame.
        /// </summary>
        private static Rect _lastUv;
        /// <summary>
        /// View size in clip units of the picture on screen.
        /// </summary>
        private static Vector2 _shownSize;
        private static Vector2 _lastSize;
        /// <summary>
        /// Key for the picture on screen. A different current key makes the picture stale and stops
        /// Place from reporting Covering.
        /// </summary>
        private static string _shownKey;
        /// <summary>
        /// Shared by Frame and Run so that only the first failure is logged.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// Unscaled time of the last pan, zoom or resize.
        /// </summary>
        private static float _moved;

        // True while the detailed layer is drawn over the current view, so the others can be held back selectively.
        internal static bool Covering;
        /// <summary>
        /// Number of renders collected and shown. Views reused from Recent are not counted.
        /// </summary>
        internal static int Renders;

        /// <summary>
        /// The render in flight, or a finished one waiting for Collect. Start flags any job it
        /// replaces with Cancel, and nothing else refers to that job afterwards.
        /// </summary>
        private static Job _job;

        /// <summary>
        /// Start scales both sides by sqrt(MaxPixels / area). For example, a 1200x800 view gives
        /// sqrt(0.625) ≈ 0.79, which renders 949x632.
        /// </summary>
        private const int MaxPixels = 600000;
        /// <summary>
        /// Keeps a drag from queueing a render on every frame, because the view must stay unchanged
        /// this long first.
        /// </summary>
        private const float SettleSeconds = 0.15f;
        /// <summary>
        /// Contour coverage falls from full on the contour height to nothing this many output
        /// pixels away. Distance is the height difference divided by the local height change per
        /// pixel.
        /// </summary>
        private const float MinorWidth = 0.9f;
        private const float MajorWidth = 1.4f;
        /// <summary>
        /// Opacity of ordinary lines and of every fifth (major) line.
        /// </summary>
        private const float MinorAlpha = 0.55f;
        private const float MajorAlpha = 0.8f;
        private const float LightLength = 1.9899749f; // length of the light vector (1, 1.4, -1)
        /// <summary>
        /// Equals 1.4 / LightLength, the dot product with the upward normal, so Shade divides by it
        /// to give 1 on level ground.
        /// </summary>
        private const float FlatDot = 0.70352644f;    // the light on level ground

        // Indices into the biome colour tables.
        private const int BiomeSwamp = 2;
        /// <summary>
        /// The order follows GameBiome.
        /// </summary>
        private const int BiomePlains = 3;
        private const int BiomeAshlands = 5;
        private const int BiomeSnow = 6;
        /// <summary>
        /// One past the seven GameBiome entries. Classify returns it when nothing matches, and Land
        /// and Flat each have an eighth grey entry for it.
        /// </summary>
        private const int BiomeUnknown = 7;

        /// <summary>
        /// Only its rgb is used; Row supplies the alpha for each pixel.
        /// </summary>
        private static readonly Color ContourColor = new Color(0.13f, 0.1f, 0.07f);

        // The game's fixed biome colours on the map texture; an index past the end means none matched.
        private static readonly Color32[] GameBiome =
        {
            new Color32(0x92, 0xA7, 0x5C, 0xFF), new Color32(0x6B, 0x74, 0x3F, 0xFF), new Color32(0xA3, 0x72, 0x58, 0xFF),
            new Color32(0xE7, 0xAB, 0x78, 0xFF), new Color32(0x33, 0x33, 0x33, 0xFF), new Color32(0x7B, 0x20, 0x20, 0xFF),
            new Color32(0xFF, 0xFF, 0xFF, 0xFF),
        };

        // Muted biome tints for the shaded views.
        private static readonly Color[] Land =
        {
            C(0x8A, 0xA0, 0x54), C(0x54, 0x63, 0x37), C(0x76, 0x60, 0x46), C(0xD6, 0xB0, 0x70), C(0x58, 0x54, 0x64),
            C(0x64, 0x2A, 0x24), C(0xE2, 0xE6, 0xEA), C(0x96, 0x96, 0x96),
        };

        // Plain biome tints for the flat view.
        private static readonly Color[] Flat =
        {
            C(0x92, 0xA7, 0x5C), C(0x5C, 0x68, 0x38), C(0xA3, 0x72, 0x58), C(0xE7, 0xAB, 0x78), C(0x4E, 0x4C, 0x58),
            C(0x7B, 0x20, 0x20), C(0xEC, 0xEE, 0xF0), C(0x96, 0x96, 0x96),
        };

        /// <summary>
        /// Turns 0–255 channel values into an opaque Color.
        /// </summary>
        private static Color C(int r, int g, int b)
        {
            return new Color(r / 255f, g / 255f, b / 255f, 1f);
        }

        /// <summary>
        /// Land tint that Row uses for snow texels more than 12000 m from the point (0, -4000).
        /// </summary>
        private static readonly Color North = C(0xD4, 0xE2, 0xF0);
        private static readonly Color Sand = C(0xCE, 0xC0, 0x92);
        private static readonly Color Lava = C(0xFF, 0x7A, 0x2C);

        /// <summary>
        /// Contour interval of the picture on screen.
        /// </summary>
        internal static float Interval { get { return _interval; } }

        /// <summary>
        /// Dropping Recent matters because Matches compares only view, size and key. Without it, a
        /// cached picture made with other job fields would be shown again.
        /// </summary>
        internal static void Dirty()
        {
            _dirty = true;
            Recent.Clear();
        }

        /// <summary>
        /// Clearing Covering releases the other layers that are held back while this one covers the
        /// view.
        /// </summary>
        private static void Hide()
        {
            Covering = false;
            if (_clip != null && _clip.gameObject.activeSelf)
            {
                _clip.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Returns early and only places the old picture while decoding is unfinished. Any
        /// exception leaves Covering false, and only the first one is logged.
        /// </summary>
        internal static void Frame(Minimap map)
        {
            try
            {
                RawImage large = map != null ? map.m_mapImageLarge : null;
                // Shown only while the large map image exists, the Detail setting is on and
                // TerrainOverlay is active.
                if (large == null || !Settings.Detail.Value || !TerrainOverlay.Active)
                {
                    Hide();
                    return;
                }
                if (_clip == null)
                {
                    // Unity's overloaded null check also reports destroyed objects, so a layer
                    // lost with its parent is rebuilt here.
                    Create(large);
                }
                if (!_clip.gameObject.activeSelf)
                {
                    _clip.gameObject.SetActive(true);
                }

                Rect uv = large.uvRect;
                // The previous picture, if any, is kept aligned while the cache fills.
                if (!EnsureCache(map))
                {
                    Place(uv);
                    return;
                }
                Vector2 size = _clip.rect.size;
                string key = TerrainOverlay.Key();
                // Any change moves the settle clock forward, so renders wait until movement stops.
                if (uv != _lastUv || size != _lastSize)
                {
                    _lastUv = uv;
                    _lastSize = size;
                    _moved = Time.unscaledTime;
                }
                // For example, with the last move at 10.00 s the view is unsettled at 10.10 s and
                // settled from 10.15 s.
                bool settled = Time.unscaledTime - _moved >= SettleSeconds;
                // Stale when settings were dirtied, or when the key, the view or the size differs
                // from the picture on screen.
                bool stale = _dirty || key != _shownKey || uv != _shownUv || size != _shownSize;
                if (!Settings.ShowUnexplored.Value)
                {
                    // Runs before a possible Start, because Start waits for a full fog pass while
                    // unexplored ground is hidden.
                    RefreshFog(MapAccess.Fog(map));
                }
                // Prevents restarting a job that is already rendering this exact view, unless
                // settings were dirtied since it began.
                bool matches = _job != null && Matches(_job, uv, size, key) && !_dirty;
                // A view smaller than 8 units on either side never starts a render.
                if (settled && stale && !matches && size.x >= 8f && size.y >= 8f)
                {
                    Start(map, uv, size, key);
                }
                // Collects whichever job has finished, then places the picture against the latest
                // uvRect.
                Collect();
                Place(uv);
            }
            catch (Exception exc)
            {
                // Releases the other layers so they are not held back by a broken one.
                Covering = false;
                if (!_warned)
                {
                    Plugin.Log.LogWarning("detailed map view unavailable: " + exc);
                }
                _warned = true;
            }
        }

        // ---- display -------------------------------------------------------------------------

        private static void Create(RawImage image)
        {
            // The RectMask2D crops the picture, which Place may make larger than the map image, to
            // the image's own rect.
            GameObject holder = new GameObject("ValheimNavigator_Detail",
                typeof(RectTransform), typeof(RectMask2D));
            holder.transform.SetParent(image.transform, false);
            _clip = (RectTransform)holder.transform;
            Ui.Stretch(_clip, 0f);
            // Above the map image, below the series and the pins, so the game's own layers and icons stay on top.
            holder.transform.SetSiblingIndex(Math.Min(1, image.transform.childCount - 1));

            GameObject picture = new GameObject("Picture",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            picture.transform.SetParent(holder.transform, false);
            RectTransform rt = (RectTransform)picture.transform;
            // Anchors and pivot sit at the lower-left corner, so Place's anchoredPosition and
            // sizeDelta are offset and size from the map's corner.
            rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
            _image = picture.GetComponent<RawImage>();
            _image.raycastTarget = false;
            // Kept hidden until Place has a picture to align.
            _image.enabled = false;
            // A texture kept from an earlier layer is reattached. Without one, an empty shown view
            // keeps Place hiding the image.
            if (_texture != null)
            {
                _image.texture = _texture;
            }
            else
            {
                _shownUv = default(Rect);
            }
            if (Plugin.LogCounters.Value)
            {
                Plugin.Log.LogInfo("detailed map view layer built");
            }
        }

        private static void Place(Rect uv)
        {
            // Without a picture or with a degenerate view, nothing is drawn and nothing is
            // covered.
            if (_texture == null || _shownUv.width <= 0f || uv.width <= 0f || uv.height <= 0f)
            {
                Covering = false;
                if (_image != null) _image.enabled = false;
                return;
            }
            Rect clip = _clip.rect;
            RectTransform rt = (RectTransform)_image.transform;
            // Converts the shown uv rect into clip units of the current view. For example, shown x
            // 0.4 and width 0.2 against current x 0.45, width 0.1 and a clip 800 wide gives offset
            // -400 and width 1600.
            rt.anchoredPosition = new Vector2(
                (_shownUv.x - uv.x) / uv.width * clip.width,
                (_shownUv.y - uv.y) / uv.height * clip.height);
            rt.sizeDelta = new Vector2(
                _shownUv.width / uv.width * clip.width,
                _shownUv.height / uv.height * clip.height);
            _image.enabled = true;
            // For example, a view 0.5 wide tolerates a 0.001 shortfall on each edge before
            // Covering turns false.
            float tolerance = uv.width * 0.002f;
            // Covering needs the picture to come from the current key and to contain the whole
            // current view, up to the tolerance.
            Covering = _shownKey == TerrainOverlay.Key()
                && _shownUv.xMin <= uv.xMin + tolerance && _shownUv.yMin <= uv.yMin + tolerance
                && _shownUv.xMax >= uv.xMax - tolerance && _shownUv.yMax >= uv.yMax - tolerance;
        }

        // ---- data ----------------------------------------------------------------------------

        // Index of the game biome colour within a small tolerance, or the last index when none matches.
        private static int Classify(Color32 c)
        {
            // Returns the first GameBiome entry within 3 on each of red, green and blue. Alpha is
            // ignored.
            for (int i = 0; i < GameBiome.Length; i++)
            {
                if (Math.Abs(c.r - GameBiome[i].r) < 4
                    && Math.Abs(c.g - GameBiome[i].g) < 4
                    && Math.Abs(c.b - GameBiome[i].b) < 4)
                {
                    return i;
                }
            }
            return BiomeUnknown;
        }

        // The whole terrain, decoded once over many frames within a time budget per frame.
        internal static bool DataReady { get { return _cached; } }
        /// <summary>
        /// These arrays are filled in place. Their contents are complete only once DataReady is
        /// true, and a new height texture of the same size is rewritten into the same arrays.
        /// </summary>
        internal static float[] HeightData { get { return _height; } }
        internal static byte[] BiomeData { get { return _biome; } }
        internal static Color32[] MaskData { get { return _mask; } }
        internal static int DataSide { get { return _side; } }

        internal static bool EnsureCache(Minimap map)
        {
            // Both the height texture and the map texture must exist. Without them it reports not
            // ready and decodes nothing.
            Texture2D height = MapAccess.Height(map);
            Texture2D biomes = map.m_mapTexture;
            if (height == null || biomes == null)
            {
                return false;
            }
            // Compared by reference, so a new height texture restarts the decode. New arrays are
            // allocated only when the texel count changes.
            if (height != _cacheSource)
            {
                _cacheSource = height;
                _side = height.width;
                _cacheRow = 0;
                _cached = false;
                int count = _side * _side;
                if (_height == null || _height.Length != count)
                {
                    _height = new float[count];
                    _biome = new byte[count];
                    _mask = new Color32[count];
                }
            }
            if (_cached)
            {
                return true;
            }

            Texture2D mask = MapAccess.Mask(map);
            Stopwatch stopwatch = Stopwatch.StartNew();
            // RFloat heights are copied straight from the raw data. Any other format goes through
            // GetPixels one row at a time and takes red.
            bool floatFormat = height.format == TextureFormat.RFloat;
            NativeArray<float> floats = floatFormat ? height.GetPixelData<float>(0) : default(NativeArray<float>);
            // A nonzero stride means raw byte reads at the channel offsets from Layout. A texture
            // of another width gets no raw reads.
            int biomeBytes = Layout(biomes.format, out int brr, out int bgg, out int bbb, out int baa);
            if (biomes.width != _side) biomeBytes = 0;
            NativeArray<byte> biomePixels = biomeBytes > 0 ? biomes.GetPixelData<byte>(0) : default;
            // Without a mask, Layout is still called with a format it does not handle, only so the
            // out variables are assigned. That call returns zero.
            int maskBytes = mask != null ? Layout(mask.format, out int mrr, out int mgg, out int mbb, out int maa) : Layout(TextureFormat.RFloat, out mrr, out mgg, out mbb, out maa);
            if (mask == null || mask.width != _side) maskBytes = 0;
            NativeArray<byte> maskPixels = maskBytes > 0 ? mask.GetPixelData<byte>(0) : default;
            // Stops when the time budget from DetailMilliseconds runs out and resumes at _cacheRow
            // on the next call. With a zero budget no rows are decoded.
            while (_cacheRow < _side && stopwatch.Elapsed.TotalMilliseconds < Settings.DetailMilliseconds.Value)
            {
                int row = _cacheRow * _side;
                if (floatFormat)
                {
                    for (int px = 0; px < _side; px++)
                    {
                        _height[row + px] = floats[row + px];
                    }
                }
                else
                {
                    Color[] values = height.GetPixels(0, _cacheRow, _side, 1);
                    for (int px = 0; px < _side; px++)
                    {
                        _height[row + px] = values[px].r;
                    }
                }
                if (biomeBytes > 0)
                {
                    for (int px = 0; px < _side; px++)
                    {
                        int at = (row + px) * biomeBytes;
                        _biome[row + px] = (byte)Classify(new Color32(biomePixels[at + brr], biomePixels[at + bgg], biomePixels[at + bbb], 255));
                    }
                }
                else if (biomes.width == _side)
                {
                    Color[] values = biomes.GetPixels(0, _cacheRow, _side, 1);
                    for (int px = 0; px < _side; px++)
                    {
                        _biome[row + px] = (byte)Classify(values[px]);
                    }
                }
                if (maskBytes > 0)
                {
                    for (int px = 0; px < _side; px++)
                    {
                        int at = (row + px) * maskBytes;
                        // Formats without alpha report -1 from Layout, so alpha becomes 255.
                        _mask[row + px] = new Color32(maskPixels[at + mrr], maskPixels[at + mgg], maskPixels[at + mbb], maa >= 0 ? maskPixels[at + maa] : (byte)255);
                    }
                }
                else if (mask != null && mask.width == _side)
                {
                    Color[] values = mask.GetPixels(0, _cacheRow, _side, 1);
                    for (int px = 0; px < _side; px++)
                    {
                        _mask[row + px] = (Color32)values[px];
                    }
                }
                _cacheRow++;
            }
            // Partial progress returns false, and Frame keeps waiting.
            if (_cacheRow < _side)
            {
                return false;
            }

            _cached = true;
            if (Plugin.LogCounters.Value)
            {
                Plugin.Log.LogInfo("detailed map view data ready, " + _side + " px");
            }
            return true;
        }

        // Catmull-Rom weights for x - 1, x, x + 1, x + 2 from the fraction: w0 = (-t^3 + 2t^2 - t) / 2 and so on.
        // Writes by index, so there is no per-call array allocation when this runs every pixel.
        private static void SplineWeights(float t, float[] o, int at)
        {
            // For t = 0 the first four weights are 0, 1, 0, 0, so the Catmull-Rom height passes
            // through the grid values.
            float t2 = t * t;
            float t3 = t2 * t;
            float u = 1f - t;
            o[at] = 0.5f * (2f * t2 - t - t3);
            o[at + 1] = 0.5f * (2f - 5f * t2 + 3f * t3);
            o[at + 2] = 0.5f * (t + 4f * t2 - 3f * t3);
            o[at + 3] = 0.5f * (t3 - t2);
            // Then smoothing B-spline weights, and the slope weights that feed the hillshade.
            o[at + 4] = u * u * u / 6f;
            o[at + 5] = (3f * t3 - 6f * t2 + 4f) / 6f;
            o[at + 6] = (3f * t2 + 3f * t + 1f - 3f * t3) / 6f;
            o[at + 7] = t3 / 6f;
            // Derivative of the Catmull-Rom curve. At t = 0 it gives -0.5, 0, 0.5, 0, the central
            // difference (h[x+1] - h[x-1]) / 2 per texel.
            o[at + 8] = -0.5f * u * u;
            o[at + 9] = 0.5f * (3f * t2 - 4f * t);
            o[at + 10] = 0.5f * (1f + 2f * t - 3f * t2);
            o[at + 11] = 0.5f * t2;
        }

        private static int Clamp(int i)
        {
            // Samples past the edge repeat the border texel.
            return i < 0 ? 0 : (i >= _side ? _side - 1 : i);
        }

        // ---- fog of war ----------------------------------------------------------------------

        // One channel of the fog texture, one byte per texel, 1 still hidden. Rebuilt a slice of rows per frame,
        // more while it is not yet full.
        private static byte[] _fog;
        /// <summary>
        /// Next fog row to read. It wraps to zero, so the buffer is refreshed continuously after
        /// the first full pass.
        /// </summary>
        private static int _fogRow;
        private static bool _fogFull;
        /// <summary>
        /// A different fog texture restarts the rebuild from row zero.
        /// </summary>
        private static Texture2D _fogSource;

        internal static byte[] FogData { get { return _fog; } }
        /// <summary>
        /// True once every row has been read at least once since the buffer was last reset.
        /// </summary>
        internal static bool FogReady { get { return _fogFull; } }

        /// <summary>
        /// Indices past GameBiome, such as BiomeUnknown, get a fixed blue-grey.
        /// </summary>
        internal static Color BiomeColor(int index)
        {
            return index < GameBiome.Length ? (Color)GameBiome[index] : new Color(0.2f, 0.35f, 0.45f);
        }

        /// <summary>
        /// Makes the unsupported-format warning appear only once.
        /// </summary>
        private static bool _fogFormatNoted;

        // Runs at most once a frame.
        internal static void RefreshFog(Texture2D fog)
        {
            // The frame number guard makes extra calls in the same frame return at once. The fog
            // must match _side, so it is rejected until EnsureCache has set the size.
            if (_fogFrame == Time.frameCount) return;
            _fogFrame = Time.frameCount;
            if (fog == null || fog.width != _side || fog.height != _side)
            {
                _fogFull = false;
                return;
            }
            // Reallocating resets the pass, so FogReady is false until all rows have been read
            // again.
            if (_fog == null || _fog.Length != _side * _side || fog != _fogSource)
            {
                _fog = new byte[_side * _side];
                _fogRow = 0;
                _fogFull = false;
                _fogSource = fog;
            }
            // For example, with 2048 rows the first pass takes 8 calls, and after that the whole
            // buffer is refreshed every 64 calls.
            int rows = _fogFull ? 32 : 256;
            int fogBytes = Layout(fog.format, out int rr, out int gg, out int bb, out int aa);
            NativeArray<byte> pixels = fogBytes > 0 ? fog.GetPixelData<byte>(0) : default;
            if (fogBytes == 0 && !_fogFormatNoted)
            {
                _fogFormatNoted = true;
                Plugin.Log.LogWarning("fog texture format " + fog.format + " is read row by row, which makes garbage");
            }
            for (int n = 0; n < rows; n++)
            {
                int row = _fogRow * _side;
                if (fogBytes > 0)
                {
                    for (int px = 0; px < _side; px++)
                    {
                        // Only the red channel is read. Values above 127 count as hidden.
                        _fog[row + px] = (byte)(pixels[(row + px) * fogBytes + rr] > 127 ? 1 : 0);
                    }
                }
                else
                {
                    Color[] values = fog.GetPixels(0, _fogRow, _side, 1);
                    for (int px = 0; px < _side; px++) _fog[row + px] = (byte)(values[px].r > 0.5f ? 1 : 0);
                }
                // Finishing the last row marks the buffer full and starts the next pass from the
                // top.
                if (++_fogRow >= _side)
                {
                    _fogRow = 0;
                    _fogFull = true;
                }
            }
        }

        // Returns the bytes per pixel of an uncompressed format and where each channel sits in that layout, so the
        // texture can be read through GetPixelData. Zero means the format is not handled and the caller falls back
        // to row by row reads.
        internal static int Layout(TextureFormat format, out int r, out int g, out int b, out int a)
        {
            switch (format)
            {
                case TextureFormat.RGBA32:
                case TextureFormat.ARGB32:
                case TextureFormat.BGRA32:
                    // ARGB32 stores alpha first and BGRA32 stores blue first, so the offsets
                    // differ while the stride stays 4.
                    if (format == TextureFormat.RGBA32) { r = 0; g = 1; b = 2; a = 3; return 4; }
                    if (format == TextureFormat.ARGB32) { a = 0; r = 1; g = 2; b = 3; return 4; }
                    b = 0; g = 1; r = 2; a = 3; return 4;
                case TextureFormat.RGB24:
                    r = 0; g = 1; b = 2; a = -1; return 3;
                case TextureFormat.R8:
                    // The single byte stands in for all three colour channels.
                    r = g = b = 0; a = -1; return 1;
                case TextureFormat.RG16:
                    // Blue points at the green byte, so callers that read three channels still get
                    // valid offsets.
                    r = 0; g = 1; b = 1; a = -1; return 2;
                default:
                    r = g = b = 0; a = -1; return 0;
            }
        }

        // ---- render --------------------------------------------------------------------------

        private static bool Matches(Job job, Rect uv, Vector2 size, string key)
        {
            // Other job fields, such as depths and the contour interval, are not compared.
            return job.Uv == uv && job.Size == size && job.Key == key;
        }

        private static void Start(Minimap map, Rect uv, Vector2 size, string key)
        {
            // A view seen before needs no render: the grid for a fixed set of flags depends only on the view, so the
            // cached picture is exactly what the recompute would produce. Keeps panning either way from repeating work.
            Job cached = Recent.Find((Job j) => Matches(j, uv, size, key));
            if (cached != null)
            {
                Show(cached);
                _dirty = false;
                return;
            }
            // While unexplored ground is hidden and the fog pass is incomplete, it returns with
            // _dirty unchanged, so a later settled frame tries again.
            if (!Settings.ShowUnexplored.Value && !_fogFull)
            {
                return;
            }
            if (_job != null)
            {
                // The old worker stops at its next row. Since _job now points to the new job,
                // Collect never sees the old one.
                _job.Cancel = true;
            }
            // Never upscales. Only views above MaxPixels are shrunk.
            float scale = Mathf.Min(1f, Mathf.Sqrt(MaxPixels / (size.x * size.y)));
            float interval = Settings.ContourMeters.Value;
            Job job = new Job
            {
                Uv = uv,
                Size = size,
                Key = key,
                W = Math.Max(8, Mathf.RoundToInt(size.x * scale)),
                H = Math.Max(8, Mathf.RoundToInt(size.y * scale)),
                View = Settings.TerrainView.Value,
                Interval = interval,
                Pixel = map.m_pixelSize,
                Water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f,
                Danger = Settings.BoatDangerDepth.Value,
                Warning = Math.Max(Settings.BoatWarningDepth.Value, Settings.BoatDangerDepth.Value),
                MaxSlope = Settings.MaxSlope.Value,
                Contours = Settings.Contours.Value,
                Mist = Settings.Mist.Value,
                Steep = Settings.Steepness.Value,
                Shallows = Settings.Shallows.Value,
                Heat = Settings.AshlandsHeat.Value,
                Fogged = !Settings.ShowUnexplored.Value
            };
            // Each job gets its own pixel buffer. Recent keeps up to six of them alive.
            job.Pixels = new Color32[job.W * job.H];
            job.Cols = new int[job.W * 4];
            job.ColWeights = new float[job.W * 12];
            job.Wx = new float[job.W];
            job.Fx = new float[job.W];
            // Column lookups are done once per job, not once per pixel. For example, uv.x 0.25,
            // width 0.5, W 1000 and _side 2048 put px 0 at texel 512.512, which reads columns
            // 511–514 with fraction 0.512.
            for (int px = 0; px < job.W; px++)
            {
                float cx = (uv.x + (px + 0.5f) / job.W * uv.width) * _side;
                int c1 = Mathf.FloorToInt(cx);
                for (int c = 0; c < 4; c++) job.Cols[px * 4 + c] = Clamp(c1 - 1 + c);
                SplineWeights(cx - c1, job.ColWeights, px * 12);
                // World x in metres, measured from the texture centre.
                job.Wx[px] = (cx - _side / 2f) * job.Pixel;
                job.Fx[px] = cx - c1;
            }
            // Metres of world per output pixel.
            job.Mpp = uv.width * _side * job.Pixel / job.W;
            // With automatic contours the interval narrows as the view is zoomed in.
            float textures = size.x / (uv.width * _side * job.Pixel);
            job.Interval = Settings.ContourAuto.Value
                ? (textures >= 0.9f ? Math.Min(interval, 5f)
                    : textures >= 0.35f ? Math.Min(interval, 10f) : interval)
                : interval;
            _job = job;
            _dirty = false;
            // Done and Cancel are volatile because the pool thread and the main thread both touch
            // them.
            ThreadPool.QueueUserWorkItem(Run, job);
        }

        private static void Run(object state)
        {
            Job job = (Job)state;
            // Rows are rendered in order, with Cancel checked before each row. The scratch arrays
            // belong to this run, so concurrent jobs share none.
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                float[] rowWeights = new float[12];
                int[] rowOffsets = new int[4];
                for (int py = 0; py < job.H; py++)
                {
                    if (job.Cancel) break;
                    Row(job, py, rowWeights, rowOffsets);
                }
            }
            catch (Exception exc)
            {
                // A failed row marks the job cancelled, so Collect drops the partial picture.
                job.Cancel = true;
                if (!_warned)
                {
                    Plugin.Log.LogWarning("detailed map view row failed: " + exc.Message);
                }
                _warned = true;
            }
            job.Milliseconds = stopwatch.Elapsed.TotalMilliseconds;
            // Set last, after every pixel is written, even for cancelled or failed jobs. Collect
            // reads the pixels only after seeing it.
            job.Done = true;
        }

        // Hands a finished render to the display, on the main thread.
        private static void Collect()
        {
            // Only the job that _job still refers to is collected. Cancelled results are discarded
            // without being shown or cached.
            Job finished = _job;
            if (finished == null || !finished.Done)
            {
                return;
            }
            _job = null;
            if (finished.Cancel)
            {
                return;
            }
            Show(finished);
            // Newest first. Beyond RecentViews, the oldest entry is dropped.
            Recent.Insert(0, finished);
            if (Recent.Count > RecentViews)
            {
                Recent.RemoveAt(Recent.Count - 1);
            }
            Renders++;
            // Logs the first three renders and then every twentieth.
            if (Plugin.LogCounters.Value && (Renders <= 3 || Renders % 20 == 0))
            {
                Plugin.Log.LogInfo("detailed map view drawn, " + finished.W + "x" + finished.H
                    + ", " + finished.Milliseconds.ToString("F0") + " ms on a background thread, render "
                    + Renders);
            }
        }

        private static void Show(Job job)
        {
            // Destroys and recreates the texture only when the render size changes. Otherwise the
            // pixels are overwritten in place.
            if (_texture == null || _texture.width != job.W || _texture.height != job.H)
            {
                if (_texture != null)
                {
                    UnityEngine.Object.Destroy(_texture);
                }
                _texture = new Texture2D(job.W, job.H, TextureFormat.RGBA32, false);
                _texture.wrapMode = TextureWrapMode.Clamp;
                _texture.filterMode = FilterMode.Bilinear;
            }
            _texture.SetPixels32(job.Pixels);
            _texture.Apply(false);
            _image.texture = _texture;
            // The shown state recorded here is what Frame checks for staleness and what Place
            // aligns against.
            _shownUv = job.Uv;
            _shownSize = job.Size;
            _shownKey = job.Key;
            _interval = job.Interval;
        }

        // ---- render --------------------------------------------------------------------------

        // A surface normal against a light to the northwest, scaled so level ground shades to one.
        private static float Shade(float gx, float gz, float ex)
        {
            // ex exaggerates the gradient. For example, gx 1 and gz 0 after scaling give 2.4 /
            // (1.414 × 1.99) ≈ 0.853, which divided by FlatDot is ≈ 1.21. Results are clamped to
            // 0.42–1.32.
            gx *= ex;
            gz *= ex;
            float dot = (gx + 1.4f - gz) / (Mathf.Sqrt(gx * gx + 1f + gz * gz) * LightLength);
            return Mathf.Clamp(dot / FlatDot, 0.42f, 1.32f);
        }

        private static Color Mix(Color a, Color b, float t)
        {
            // Linear blend of all four channels. t is not clamped, so callers keep it within 0–1.
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        private static void Row(Job job, int py, float[] rowWeights, int[] rowOffsets)
        {
            // Reads the shared arrays and writes only this row's slice of job.Pixels, so rows
            // never overlap.
            float pixel = job.Pixel;
            float water = job.Water;
            // Texel row at the pixel centre. r0 and r2 bracket it for the bilinear mask. r0 with
            // column c1 is also the floor cell used for biome and fog.
            float cy = (job.Uv.y + (py + 0.5f) / job.H * job.Uv.height) * _side;
            int r1 = Mathf.FloorToInt(cy);
            int r0 = Clamp(r1), r2 = Clamp(r1 + 1);
            float fy = cy - r1;
            SplineWeights(fy, rowWeights, 0);
            for (int r = 0; r < 4; r++)
            {
                rowOffsets[r] = Clamp(r1 - 1 + r) * _side;
            }
            // World z in metres, measured from the texture centre like Wx.
            float wz = (cy - _side / 2f) * pixel;
            const float magnitude = 1.8f;
            // Nothing is drawn beyond the world's edge, in world metres.
            float outside = 10500f;
            float outsideSquared = outside * outside;
            byte[] fog = job.Fogged ? _fog : null;
            int view = job.View;
            float interval = job.Interval;
            float dangerDepth = job.Danger;
            float warnDepth = job.Warning;
            float maxSlope = job.MaxSlope;
            int width = job.W;
            for (int px = 0, pixelAt = py * width; px < width; px++, pixelAt++)
            {
                float wx = job.Wx[px];
                int c1 = job.Cols[px * 4 + 1], c2 = job.Cols[px * 4 + 2];
                // Pixels beyond the radius or over a hidden fog cell are left fully transparent.
                if (wx * wx + wz * wz > outsideSquared || (fog != null && fog[r0 * _side + c1] != 0))
                {
                    job.Pixels[pixelAt] = default(Color32);
                    continue;
                }
                int fxAt = px * 12;
                float ex = 0f, gx = 0f, gz = 0f;
                // Over the 4x4 cells: ex is the Catmull-Rom height. gx takes the x derivative
                // across columns, smoothed by the B-spline down rows. gz takes the derivative down
                // rows, smoothed across columns.
                for (int r = 0; r < 4; r++)
                {
                    int ro = rowOffsets[r];
                    float wa = rowWeights[r], wdy = rowWeights[4 + r], wdx = rowWeights[8 + r];
                    float n0 = _height[ro + job.Cols[px * 4]], n1 = _height[ro + c1], n2 = _height[ro + c2], n3 = _height[ro + job.Cols[px * 4 + 3]];
                    ex += wa * (job.ColWeights[fxAt] * n0 + job.ColWeights[fxAt + 1] * n1 + job.ColWeights[fxAt + 2] * n2 + job.ColWeights[fxAt + 3] * n3);
                    gx += wdy * (job.ColWeights[fxAt + 8] * n0 + job.ColWeights[fxAt + 9] * n1 + job.ColWeights[fxAt + 10] * n2 + job.ColWeights[fxAt + 11] * n3);
                    gz += wdx * (job.ColWeights[fxAt + 4] * n0 + job.ColWeights[fxAt + 5] * n1 + job.ColWeights[fxAt + 6] * n2 + job.ColWeights[fxAt + 7] * n3);
                }
                // Texel gradients become height change per world metre. unit is the height change
                // across one output pixel, floored at 0.001 so divisions stay finite; it softens
                // every edge over about one pixel.
                float slopeXPx = gx / pixel, slopeZPx = gz / pixel;
                float dzm = Mathf.Sqrt(slopeXPx * slopeXPx + slopeZPx * slopeZPx);
                float unit = Mathf.Max(0.001f, dzm * job.Mpp);
                // depth is height above water and beneath is height below it. Each is the negative
                // of the other.
                float depth = ex - water;
                float beneath = water - ex;
                int nearAt = r0 * _side + c1;
                int code = _biome[nearAt];
                float dt = job.Fx[px];
                Color32 m00 = _mask[nearAt], m01 = _mask[r0 * _side + c2], m10 = _mask[r2 * _side + c1], m11 = _mask[r2 * _side + c2];
                // Blue channel of the mask, interpolated bilinearly between the four texels around
                // the sample and scaled to 0–1.
                float lava = ((m00.b * (1 - dt) + m01.b * dt) * (1 - fy) + (m10.b * (1 - dt) + m11.b * dt) * fy) / 255f;
                Color colour = Color.clear;
                // View 0 draws no base colour, only the overlays. View 1 uses flat tints at 0.92
                // alpha, view 2 a grey boat chart, and view 3 shaded tints. Any other value takes
                // Land tints without the view 3 steps.
                bool everyDepth = view == 1;
                bool boat = view == 2;
                if (view != 0)
                {
                    // Snow more than 12000 m from world point (0, -4000). 144000000 is 12000
                    // squared.
                    bool innerCircle = code == BiomeSnow && wx * wx + (wz + 4000f) * (wz + 4000f) > 144000000f;
                    // Runs 0–1 across about one pixel at the shoreline, and swamp shores sit 2.2
                    // lower. For example, ex = water + 0.25 × unit gives 0.75.
                    float within = Mathf.Clamp01((ex - (code == BiomeSwamp ? water - 2.2f : water)) / unit + 0.5f);
                    Color land;
                    if (boat)
                    {
                        // Grey rises from 58 at the shore to 255 at 220 above water, then is
                        // multiplied by the hillshade. Below water it stays at 58.
                        float grey = (58f + 197f * Mathf.Pow(Mathf.Clamp01(depth / 220f), 0.8f)) / 255f * Shade(slopeXPx, slopeZPx, 2.2f);
                        land = new Color(grey * 0.97f, grey, grey * 0.95f);
                    }
                    else
                    {
                        Color[] palette = everyDepth ? Flat : Land;
                        float br = 0f, bgc = 0f, bb = 0f, losAcc = 0f;
                        // Blends 16 biome tints with B-spline weights. Red mask values are
                        // accumulated with the same weights.
                        for (int r = 0; r < 4; r++)
                        {
                            int ro = rowOffsets[r];
                            for (int c = 0; c < 4; c++)
                            {
                                int cell = ro + job.Cols[px * 4 + c];
                                float wt = rowWeights[4 + r] * job.ColWeights[fxAt + 4 + c];
                                int b = _biome[cell];
                                // A snow cell under water takes the centre cell's biome, so snow
                                // white does not bleed into the sea.
                                if (b == BiomeSnow && _height[cell] < water) b = code;
                                Color s = palette[b];
                                br += s.r * wt;
                                bgc += s.g * wt;
                                bb += s.b * wt;
                                losAcc += _mask[cell].r * wt;
                            }
                        }
                        land = new Color(br, bgc, bb);
                        float los = losAcc / 255f;
                        if (innerCircle)
                        {
                            land = everyDepth ? C(0xCE, 0xDE, 0xF0) : North;
                        }
                        if (view == 3)
                        {
                            // Only the biome indices up to BiomePlains are darkened.
                            if (code <= BiomePlains && los > 0f)
                            {
                                // Darker where the mask's red channel is set.
                                float blot = 1f - 0.2f * los;
                                land.r *= blot * 0.94f;
                                land.g *= blot;
                                land.b *= blot * 0.88f;
                            }
                            switch (code)
                            {
                                case BiomeSwamp:
                                case BiomeAshlands:
                                    break;
                                default:
                                    if (code != BiomeSnow)
                                    {
                                        // Sand fades in up to about 1.2 above water on every biome
                                        // except swamp, ashlands and snow.
                                        land = Mix(land, Sand, 0.45f * Mathf.Clamp01((1.2f - depth) / unit + 0.5f));
                                    }
                                    break;
                            }
                            float shade = Shade(slopeXPx, slopeZPx, 2.6f);
                            land.r *= shade;
                            land.g *= shade;
                            land.b *= shade;
                            // Lava is mixed in after shading so that it stays bright.
                            if (code == BiomeAshlands && lava > 0f)
                            {
                                land = Mix(land, Lava, Math.Min(1f, lava * 1.15f));
                            }
                        }
                    }
                    Color cove;
                    if (boat)
                    {
                        // Water darkens down to 60 below the surface.
                        float clear = Mathf.Clamp01(beneath / 60f);
                        cove = C((int)(26f - 14f * clear), (int)(64f - 36f * clear), (int)(104f - 46f * clear));
                    }
                    else if (everyDepth)
                    {
                        cove = C(36, 74, 98);
                    }
                    else
                    {
                        // The power of 0.55 makes water darken quickly just off the shore.
                        // Ashlands and swamp keep their own murkier tones.
                        float clear = Mathf.Pow(Mathf.Clamp01(beneath / 45f), 0.55f);
                        switch (code)
                        {
                            case BiomeAshlands:
                                cove = new Color((60f - 30f * clear) / 255f, (40f - 22f * clear) / 255f, (44f - 18f * clear) / 255f);
                                break;
                            case BiomeSwamp:
                                cove = new Color((76f - 22f * clear) / 255f, (84f - 24f * clear) / 255f, (60f - 12f * clear) / 255f);
                                break;
                            default:
                                cove = new Color((78f - 60f * clear) / 255f, (132f - 92f * clear) / 255f, (142f - 80f * clear) / 255f);
                                break;
                        }
                    }
                    // Water colour where within is 0, land where it is 1, blended across the
                    // shoreline.
                    colour = Mix(cove, land, within);
                    colour.a = everyDepth ? 0.92f : 1f;
                }
                if (job.Contours && depth > 0f)
                {
                    // For example, interval 10 and depth 20.4 give band 2, 0.4 m from its line.
                    // With unit 1 that gives coverage 0.5 × MinorAlpha.
                    int band = Mathf.RoundToInt(depth / interval);
                    if (band > 0)
                    {
                        bool major = band % 5 == 0;
                        // Line spacing in output pixels, five times wider for major lines. Lines
                        // closer than 2.5 pixels fade out completely and reach full strength at
                        // 5.5, so major lines outlast minor ones when zooming out.
                        float band1 = (major ? 5f * interval : interval) / unit;
                        float band2 = Mathf.Clamp01((major ? MajorWidth : MinorWidth) - Math.Abs(depth - band * interval) / unit) * (major ? MajorAlpha : MinorAlpha) * Mathf.Clamp01((band1 - 2.5f) / 3f);
                        if (band2 > 0f)
                        {
                            colour = TerrainOverlay.Over(colour, new Color(ContourColor.r, ContourColor.g, ContourColor.b, band2));
                        }
                    }
                }
                // Mist needs green above 12 and a false result from MistClearings.Clear, queried
                // 1.8 above the ground height.
                if (job.Mist && m00.g > 12 && !MistClearings.Clear(wx, ex + magnitude, wz))
                {
                    // Grey mist, up to 46% opaque, from the mask's green channel.
                    colour = TerrainOverlay.Over(colour, new Color(0.67f, 0.64f, 0.70f, m00.g / 255f * 0.46f));
                }
                if (job.Steep && depth > 0f)
                {
                    // Slope angle in degrees. It is marked above half of MaxSlope and drawn in
                    // SteepColor above MaxSlope itself, on land only.
                    float slope = Mathf.Atan(dzm) * Mathf.Rad2Deg;
                    if (slope > maxSlope * 0.5f)
                    {
                        colour = TerrainOverlay.Over(colour, slope > maxSlope ? TerrainOverlay.SteepColor : TerrainOverlay.SlopeColor);
                    }
                }
                // Red runs from the shore to the danger depth and orange from danger to warning
                // depth, each with one-pixel soft edges. For example, danger 1, warning 2, unit
                // 0.1 and beneath 1.5 give red 0 and orange 0.53.
                if (job.Shallows && code != BiomeSwamp && beneath > -unit && beneath < warnDepth + unit)
                {
                    float inside = Mathf.Clamp01(beneath / unit + 0.5f);
                    float danger = Mathf.Clamp01((beneath - dangerDepth) / unit + 0.5f);
                    float warn = Mathf.Clamp01((beneath - warnDepth) / unit + 0.5f);
                    float red = (inside - danger) * 0.65f;
                    float orange = (danger - warn) * 0.53f;
                    if (red > 0f) colour = TerrainOverlay.Over(colour, new Color(0.76862746f, 0.20392157f, 0.15686275f, red));
                    if (orange > 0f) colour = TerrainOverlay.Over(colour, new Color(0.9098039f, 0.80784315f, 0.28235295f, orange));
                }
                if (job.Heat && lava > 0.1f)
                {
                    // Lava under water is drawn as boiling water. On ashlands land it gets an
                    // orange glow, except in view 3, which has already mixed in lava.
                    if (beneath > 0f)
                    {
                        colour = TerrainOverlay.Over(colour, new Color(TerrainOverlay.BoilingColor.r, TerrainOverlay.BoilingColor.g, TerrainOverlay.BoilingColor.b, lava * 0.45f));
                    }
                    else if (view != 3 && code == BiomeAshlands)
                    {
                        colour = TerrainOverlay.Over(colour, new Color(0.8f, 0.29f, 0.1f, lava * 0.62f));
                    }
                }
                job.Pixels[pixelAt] = colour;
            }
        }

        // ---- state ---------------------------------------------------------------------------

        // Frame of the last fog refresh.
        private static int _fogFrame = -1;

        // Finished renders kept for quick reuse. A view's grid for a fixed set of settings is a pure function of the
        // view, so a cached picture is exactly what the recompute would produce; this only skips the repeat work when
        // a view comes around again, which is what makes switching between a few views free.
        private const int RecentViews = 6;
        /// <summary>
        /// Used only on the main thread by Start, Collect and Dirty, so the list needs no locking.
        /// </summary>
        private static readonly List<Job> Recent = new List<Job>();

        /// <summary>
        /// Snapshot of the view and settings for one render, so the worker never reads Settings.
        /// Cols holds four clamped columns per pixel, ColWeights holds twelve SplineWeights values
        /// per pixel, and Fx holds the column fraction.
        /// </summary>
        private sealed class Job
        {
            internal Rect Uv;
            internal Vector2 Size;
            internal string Key;
            internal int W;
            internal int H;
            internal int View;
            internal float Interval;
            internal float Mpp;
            internal float Pixel;
            internal float Water;
            internal float Danger;
            internal float Warning;
            internal float MaxSlope;
            internal bool Contours;
            internal bool Mist;
            internal bool Steep;
            internal bool Shallows;
            internal bool Heat;
            internal bool Fogged;
            internal int[] Cols;
            internal float[] ColWeights;
            internal float[] Wx;
            internal float[] Fx;
            internal Color32[] Pixels;
            /// <summary>
            /// Written by the worker only after every pixel is in place.
            /// </summary>
            internal volatile bool Done;
            /// <summary>
            /// Set by the main thread to stop a render, or by the worker on failure.
            /// </summary>
            internal volatile bool Cancel;
            internal double Milliseconds;
        }
    }
}
