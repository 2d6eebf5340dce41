/*
 * Each frame while the large map is up and the setting is on, Frame keeps a clipping object over
 * the map picture, lets SpawnAreas scan, and decides whether to redraw. Draw paints every
 * remembered and live area as a disc into a per-pixel level mask at a capped resolution. It turns
 * the mask into colours, with an edge colour wherever a level borders a lower one, and uploads the
 * result to a texture. Between redraws Place moves and stretches that texture from the uv it was
 * drawn at to the current uv, so panning and zooming follow the map until it settles.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNavigator
{
    // Draws the spawn protection areas over the large map. The picture is redrawn only after the
    // map has stopped moving for a moment, and is shifted to follow it in between.
    internal static class SpawnLayer
    {
        /// <summary>
        /// Cap on texture pixels. Larger clip rects are drawn at a lower resolution and stretched.
        /// </summary>
        private const int MaxPixels = 500000;
        /// <summary>
        /// How long the map's uv must stay unchanged before a redraw.
        /// </summary>
        private const float SettleSeconds = 0.08f;
        /// <summary>
        /// Number of non-empty pixels in the last drawn picture.
        /// </summary>
        internal static int Covered;
        private static RectTransform _clip;
        private static RawImage _image;
        private static Texture2D _texture;
        /// <summary>
        /// Indexed by protection level 0 to 3, with level 0 transparent.
        /// </summary>
        private static readonly Color32[] Fill = { new Color32(0, 0, 0, 0), new Color32(206, 190, 116, 48),
            new Color32(132, 178, 146, 52), new Color32(96, 186, 110, 72) };
        /// <summary>
        /// Same indexing as Fill, but more opaque.
        /// </summary>
        private static readonly Color32[] Edge = { new Color32(0, 0, 0, 0), new Color32(226, 208, 132, 175),
            new Color32(170, 214, 184, 185), new Color32(140, 235, 150, 235) };
        private static Color32[] _pixels;
        /// <summary>
        /// One level byte per pixel, with row y starting at index y * _w, in the same layout as
        /// _pixels.
        /// </summary>
        private static byte[] _mask;
        /// <summary>
        /// _shownUv is the uv the current texture was drawn for. _lastUv is the uv seen on the
        /// previous frame and is used to notice movement.
        /// </summary>
        private static Rect _shownUv, _lastUv;
        private static Vector2 _shownSize;
        /// <summary>
        /// These start at -1 so the first eligible frame always draws.
        /// </summary>
        private static int _w, _h, _shownVersion = -1, _shownKnown = -1;
        /// <summary>
        /// Unscaled time at which the uv last changed.
        /// </summary>
        private static float _moved;
        private static bool _warned;

        // The uv rect of the map picture gives the part of the world shown, from which the circles
        // are placed.
        internal static void Frame(Minimap map)
        {
            try
            {
                RawImage source = map != null ? map.m_mapImageLarge : null;
                // When there is no map image or the setting is off, the layer is hidden but kept
                // for later.
                if (source == null || !Settings.SpawnSafe.Value)
                {
                    if (_clip != null && _clip.gameObject.activeSelf) _clip.gameObject.SetActive(false);
                    return;
                }
                if (_clip == null) Create(source);
                if (!_clip.gameObject.activeSelf) _clip.gameObject.SetActive(true);
                SpawnAreas.Scan();
                Rect uv = source.uvRect;
                Vector2 size = _clip.rect.size;
                if (uv != _lastUv)
                {
                    _lastUv = uv;
                    _moved = Time.unscaledTime;
                }
                // A redraw happens only when the uv has been still for SettleSeconds, the clip is
                // at least 8 by 8, and something differs from what was drawn. While the map is
                // dragged the uv changes every frame, so only Place runs.
                if (Time.unscaledTime - _moved >= SettleSeconds && size.x >= 8f && size.y >= 8f
                    && (uv != _shownUv || size != _shownSize || SpawnAreas.Version != _shownVersion || KnownWorld.Version != _shownKnown))
                    Draw(map, uv, size);
                // Runs every frame. Right after a draw it lays the picture exactly over the clip.
                Place(uv);
            }
            catch (Exception e)
            {
                if (!_warned) Plugin.Log.LogWarning("spawn protection layer failed: " + e);
                _warned = true;
            }
        }

        private static void Create(RawImage image)
        {
            // The RectMask2D cuts the stretched picture off at the edges of the map.
            GameObject clip = new GameObject("ValheimNavigator_SpawnAreas", typeof(RectTransform), typeof(RectMask2D));
            clip.transform.SetParent(image.transform, false);
            _clip = (RectTransform)clip.transform;
            Ui.Stretch(_clip, 0f);
            // Between the map picture and the markers, so discoveries still show over the discs.
            Transform markers = image.transform.Find("ValheimNavigator_Markers");
            // Taking the markers' index puts the clip just before them. Without them the clip
            // stays last among its siblings.
            if (markers != null) clip.transform.SetSiblingIndex(markers.GetSiblingIndex());
            GameObject child = new GameObject("Picture", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            child.transform.SetParent(clip.transform, false);
            RectTransform rt = (RectTransform)child.transform;
            // Anchored at the bottom-left corner, so anchoredPosition and sizeDelta are an offset
            // and a size in clip units.
            rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
            _image = child.GetComponent<RawImage>();
            _image.raycastTarget = false;
            // Hidden until Place finds a texture.
            _image.enabled = false;
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("spawn protection layer built");
        }

        // The picture is shifted and scaled from the uv it was drawn at to the one the map shows now.
        private static void Place(Rect uv)
        {
            // If the picture was drawn at uv x 0.4 with width 0.2 and the map now shows x 0.3 with
            // width 0.4, the picture starts (0.4 - 0.3) / 0.4, a quarter of the clip width, in and
            // is half the clip wide.
            if (_texture == null || _shownUv.width <= 0f || uv.width <= 0f)
            {
                _image.enabled = false;
                return;
            }
            Rect clip = _clip.rect;
            RectTransform rt = (RectTransform)_image.transform;
            rt.anchoredPosition = new Vector2((_shownUv.x - uv.x) / uv.width * clip.width,
                (_shownUv.y - uv.y) / uv.height * clip.height);
            rt.sizeDelta = new Vector2(_shownUv.width / uv.width * clip.width, _shownUv.height / uv.height * clip.height);
            _image.enabled = true;
        }

        // A circle, in the world, in the place the map shows a point there.
        private static void Disc(float span, Rect uv, float x, float z, float radius, byte state)
        {
            // World x becomes a fraction of the map texture with the world centred at 0.5, then a
            // position in the uv window, then pixels. With span 1000, x 250, uv x 0.5, uv width
            // 0.25 and _w 400, cx is (0.25 + 0.5 - 0.5) / 0.25 * 400 = 400.
            float cx = (x / span + 0.5f - uv.x) / uv.width * _w;
            float cy = (z / span + 0.5f - uv.y) / uv.height * _h;
            float rx = radius / span / uv.width * _w;
            float ry = radius / span / uv.height * _h;
            // Discs lying wholly off the picture, or with no size, are skipped.
            if (cx + rx < 0f || cx - rx > _w || cy + ry < 0f || cy - ry > _h || rx <= 0f || ry <= 0f) return;
            int y0 = Math.Max(0, (int)(cy - ry)), y1 = Math.Min(_h - 1, (int)(cy + ry) + 1);
            for (int y = y0; y <= y1; y++)
            {
                // t is the row centre's offset from the disc centre in radii. The half-width then
                // follows from the ellipse equation.
                float t = (y + 0.5f - cy) / ry;
                if (t * t > 1f) continue;
                float half = rx * Mathf.Sqrt(1f - t * t);
                // Only pixels whose centres lie within the row's chord are filled.
                int x0 = Math.Max(0, Mathf.CeilToInt(cx - half - 0.5f));
                int x1 = Math.Min(_w - 1, Mathf.FloorToInt(cx + half - 0.5f));
                int row = y * _w;
                // Each pixel keeps the highest level of the discs over it, so drawing order does
                // not matter.
                for (int u = x0; u <= x1; u++) if (_mask[row + u] < state) _mask[row + u] = state;
            }
        }

        /// <summary>
        /// Rebuilds the whole picture for this uv and clip size and records what it drew, so Frame
        /// can tell when the picture is out of date.
        /// </summary>
        private static void Draw(Minimap map, Rect uv, Vector2 size)
        {
            // Scaled down from the clip rect so the whole picture has few enough pixels to fill.
            float scale = Mathf.Min(1f, Mathf.Sqrt(MaxPixels / (size.x * size.y)));
            // A 1000 by 800 clip gives a scale of sqrt(500000 / 800000), about 0.79, and a 791 by
            // 632 texture.
            _w = Math.Max(8, Mathf.RoundToInt(size.x * scale));
            _h = Math.Max(8, Mathf.RoundToInt(size.y * scale));
            // The buffers are reused while the pixel count stays the same.
            if (_mask == null || _mask.Length != _w * _h)
            {
                _mask = new byte[_w * _h];
                _pixels = new Color32[_w * _h];
            }
            else Array.Clear(_mask, 0, _mask.Length);
            // The world width the map texture covers.
            float span = map.m_textureSize * map.m_pixelSize;
            foreach (KnownMark mark in KnownWorld.Marks)
            {
                if (mark.Kind != KnownMark.Area) continue;
                float radius = SpawnAreas.Radius(mark.Name, mark.Radius, out bool learned);
                Disc(span, uv, mark.X, mark.Z, radius, (byte)(learned ? 2 : 1));
            }
            foreach (SpawnAreas.Area area in SpawnAreas.Live) Disc(span, uv, area.X, area.Z, area.Radius, 3);
            int covered = 0;
            for (int y = 0; y < _h; y++)
            {
                for (int x = 0; x < _w; x++)
                {
                    byte s = _mask[y * _w + x];
                    if (s == 0) { _pixels[y * _w + x] = default; continue; }
                    covered++;
                    // A pixel is an edge when any of its four neighbours has a lower level. The
                    // picture's own border does not count as a neighbour.
                    bool edge = (x > 0 && _mask[y * _w + x - 1] < s) || (x < _w - 1 && _mask[y * _w + x + 1] < s)
                        || (y > 0 && _mask[(y - 1) * _w + x] < s) || (y < _h - 1 && _mask[(y + 1) * _w + x] < s);
                    _pixels[y * _w + x] = edge ? Edge[s] : Fill[s];
                }
            }
            // The texture is remade only when its size changes, and the old one is destroyed.
            if (_texture == null || _texture.width != _w || _texture.height != _h)
            {
                if (_texture != null) UnityEngine.Object.Destroy(_texture);
                _texture = new Texture2D(_w, _h, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
            }
            _texture.SetPixels32(_pixels);
            // Uploads the pixels to the GPU without mipmaps.
            _texture.Apply(false);
            _image.texture = _texture;
            _shownUv = uv;
            _shownSize = size;
            _shownVersion = SpawnAreas.Version;
            _shownKnown = KnownWorld.Version;
            Covered = covered;
        }
    }
}
