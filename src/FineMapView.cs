/*
 * Each frame, Frame calls Draw for the large map and for the minimap, and each map gets a View. A
 * View holds a RawImage layer under the game's image, a material made from the lazily loaded
 * shader, and height, mask and paint textures. When the shown centre or scale drifts far enough,
 * or the terrain, edit or lava edge state changes, Draw starts Fill on the thread pool to build a
 * Window of plain arrays. A later frame passes the finished Window to Upload on the main thread,
 * which only then adopts its origin and texel. Every frame, Draw also copies the game material's
 * properties and the shared ground copies into the layer material.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.UI;

namespace ValheimNavigator
{
    // Detailed, textured map. A 1024 by 1024 window of the terrain's own
    // heights, mask colours and edit paint around the shown part of the map,
    // filled on a background thread and drawn as a layer under the game's map
    // image, with the game's map material properties copied over each frame.
    // Ground tint rides in the layer shader as small blurred copies of the
    // game's terrain diffuse layers.
    //
    // Skipped when the layer shader is not available on this computer.
    internal static class FineMapView
    {
        const string BundleResource = "ValheimNavigator.navigator_finemap";
        /// <summary>
        /// The window is Side by Side texels, so Fill allocates three arrays of 1,048,576 entries
        /// on every redraw.
        /// </summary>
        const int Side = 1024;
        /// <summary>
        /// This is the largest texel size. At 24 the window spans 1024 * 24 = 24,576.
        /// </summary>
        const int MaxTexel = 24;
        /// <summary>
        /// The window is drawn 1.5 times as wide as the shown part, so the view can pan for a while
        /// before a new window is needed.
        /// </summary>
        const float WindowFactor = 1.5f;
        /// <summary>
        /// Sets the shortest gap between redraws caused by terrain, edit or lava edge changes;
        /// moving the view is not held back by it.
        /// </summary>
        const float RedrawSeconds = 1f;
        /// <summary>
        /// Names the direct child of the game's map image that Order looks for.
        /// </summary>
        const string LivingMapRoot = "LivingMap detail";

        internal const int GroundPixels = 16;  // what the shader receives
        const float GroundTile = 14f;
        const float PaintSoft = 1f;
        /// <summary>
        /// While no terrain has been found, GroundTextures searches for it at most once per this
        /// many seconds.
        /// </summary>
        const float GroundLookSeconds = 2f;

        /// <summary>
        /// The biome byte, compared with tile.Biome in Fill, that limits the lava edge adjustment
        /// wherever an exact tile exists.
        /// </summary>
        const byte AshlandsBit = 6;

        /// <summary>
        /// Diffuse array layers, paired by position with GroundNames. GroundTextures checks the
        /// array depth only against GroundLayers[2], so that entry must be the highest.
        /// </summary>
        static readonly int[] GroundLayers = { 3, 10, 12 };
        static readonly string[] GroundNames = { "_GroundDirt", "_GroundSoil", "_GroundStone" };
        /// <summary>
        /// Shared by both views. The copies are rebuilt only when the first one reports it is no
        /// longer created.
        /// </summary>
        static RenderTexture[] _ground;
        static float _nextGroundLook;

        // The properties copied from the game's map material each frame.
        static readonly string[] Textures =
        {
            "_MainTex", "_BackgroundTex", "_FogLayerTex", "_FogTex",
            "_WaterTex", "_lavaTex", "_MountainTex", "_CloudTex", "_ForestTex",
        };

        static readonly string[] Colors =
        {
            "_ForestColor", "_WaterColor", "_WaterColorDeep", "_WaterColorAshlands",
            "_WaterColorAshlandsDeep", "_lightColor", "_ambientLightColor",
            "_lavaColor1", "_lavaColor2"
        };

        static readonly string[] Floats =
        {
            "_pixelSize", "_zoom", "_normalWidth", "_normalIntensity", "_SharedFade"
        };

        static readonly string[] Vectors = { "_mapCenter", "_CloudOffset" };

        static Shader _shader;
        /// <summary>
        /// Makes the bundle load run only once, even when it failed and _shader stayed null.
        /// </summary>
        static bool _loaded;
        /// <summary>
        /// Each view is created the first time Draw shows its map.
        /// </summary>
        static View _large;
        static View _small;

        /// <summary>
        /// Per-map state kept between frames. OriginX, OriginZ and Texel describe the uploaded
        /// textures, not the fill that is still pending.
        /// </summary>
        sealed class View
        {
            internal string Name;
            internal RawImage Image;
            internal Material Material;
            internal Texture2D Height;     // filtered bilinear, the heights at a texel's scale
            internal Texture2D Mask;       // filtered bilinear, the mask colours
            internal Texture2D Paint;      // the terrain paint
            internal int OriginX;          // the corner the window was drawn from
            internal int OriginZ;
            /// <summary>
            /// Stays zero until the first Upload, and Draw keeps the layer hidden and returns early
            /// while it is zero.
            /// </summary>
            internal int Texel;
            internal bool LavaEdge;        // the lava edge setting changes the mask, so a change redraws
            /// <summary>
            /// The earliest unscaled time at which a change-driven redraw may start.
            /// </summary>
            internal float NextDraw;
            /// <summary>
            /// The pending background fill. There is at most one per view, and it is cleared once
            /// its result has been uploaded.
            /// </summary>
            internal Task<Window> Drawing;
            /// <summary>
            /// Only the large view's flag is read, so that a drawing failure is logged once.
            /// </summary>
            internal bool Logged;
            internal int KeptVersion = -1; // FineTerrain.KeptVersion
            internal int EditVersion = -1; // TerrainEdits.Version
        }

        /// <summary>
        /// The result of one Fill, built on a worker thread and handed to Upload. Covered counts
        /// the texels that received data; all other texels stay zero.
        /// </summary>
        sealed class Window
        {
            internal int OriginX;
            internal int OriginZ;
            internal int Texel;
            internal int Covered;
            internal float[] Heights;
            internal Color32[] Masks;
            internal Color32[] Paints;
            internal double Milliseconds;
        }

        internal static bool Wanted
        {
            get
            {
                // Shader is read last, so the one-time bundle load only happens once the settings
                // and the terrain status already allow the feature.
                return Settings.FineTerrain.Value && Settings.DetailedView
                       && FineTerrain.Status != null && Shader != null;
            }
        }

        // The shader comes from the embedded asset bundle. Returns null when this
        // computer's renderer cannot run it, logged once, and the plugin carries on
        // without the feature.
        static Shader Shader
        {
            get
            {
                if (_loaded) return _shader;
                _loaded = true;
                try
                {
                    using (Stream s = typeof(FineMapView).Assembly
                        .GetManifestResourceStream(BundleResource))
                    {
                        if (s != null)
                        {
                            // Read may return fewer bytes than asked for, so it is called until
                            // the buffer is full.
                            byte[] b = new byte[s.Length];
                            int off = 0;
                            while (off < b.Length)
                                off += s.Read(b, off, b.Length - off);
                            AssetBundle ab = AssetBundle.LoadFromMemory(b);
                            if (ab != null)
                            {
                                _shader = ab.LoadAsset<Shader>("NavigatorFineMap");
                                // Unload(false) releases the bundle but keeps the shader already
                                // loaded from it.
                                ab.Unload(false);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("the detailed map shader did not load: " + e.Message);
                }

                // A shader that loads but that the renderer cannot run is treated the same as no
                // shader.
                if (_shader != null && !_shader.isSupported) _shader = null;
                if (_shader == null)
                    Plugin.Log.LogWarning(
                        "the detailed map is off, its shader is not available on this computer");
                else if (Plugin.LogCounters.Value)
                    Plugin.Log.LogInfo(
                        "detailed map shader loaded");
                return _shader;
            }
        }

        /// <summary>
        /// Called with the game's minimap each frame. Any exception hides both layers and is logged
        /// once, through the large view's flag and only after that view exists; the next frame
        /// simply tries again.
        /// </summary>
        internal static void Frame(Minimap map)
        {
            try
            {
                Draw(map, map.m_mapImageLarge, MapAccess.LargeShader(map), ref _large, "large map",
                    map.m_mode == Minimap.MapMode.Large);
                // The minimap layer uses its image's own material and is also gated on the
                // MinimapTerrain setting.
                Draw(map, map.m_mapImageSmall,
                    map.m_mapImageSmall != null ? map.m_mapImageSmall.material : null,
                    ref _small, "minimap", map.m_mode == Minimap.MapMode.Small
                    && Settings.MinimapTerrain.Value);
            }
            catch (Exception e)
            {
                if (_large != null && !_large.Logged)
                {
                    _large.Logged = true;
                    Plugin.Log.LogWarning("the detailed map could not be drawn: " + e);
                }
                Hide(_large);
                Hide(_small);
            }
        }

        static void Hide(View view)
        {
            // Only deactivates the layer. The view, its textures and any pending fill are kept for
            // when the map is shown again.
            if (view != null && view.Image != null && view.Image.gameObject.activeSelf)
                view.Image.gameObject.SetActive(false);
        }

        static void Draw(Minimap map, RawImage game, Material gameMaterial, ref View view,
            string name, bool shown)
        {
            // Any pending fill keeps running, and its result is uploaded the next time this view
            // is drawn.
            if (game == null || gameMaterial == null || !shown || !Wanted)
            {
                Hide(view);
                return;
            }

            Rect uv = game.uvRect;
            // This is the world width of the whole map texture, so uv distances times world give
            // world distances. For example, with 4000 shown across, the texel is 4000 * 1.5 / 1024
            // / 2 = 2.93, rounded up to 3 and doubled to 6, which gives a 6144 wide window.
            float world = map.m_textureSize * map.m_pixelSize;
            // Whole even game texels, wide enough for the shown part of the map
            int texel = Math.Min(MaxTexel, Math.Max(2,
                (int)Math.Ceiling(uv.width * world * WindowFactor / Side / 2f) * 2));
            if (view == null) view = Create(game, name);

            // The uv centre's offset from 0.5, times world, gives the shown centre in world
            // coordinates, with the map texture centred on the origin.
            float centerX = (uv.center.x - 0.5f) * world;
            float centerZ = (uv.center.y - 0.5f) * world;
            float span = Side * texel;

            // The finished window is uploaded before the move test, so the test compares against
            // the window actually in the textures.
            if (view.Drawing != null && view.Drawing.IsCompleted)
            {
                Upload(view, view.Drawing.Result);
                view.Drawing = null;
            }

            // A new window when the texel changes or the shown centre strays more
            // than a sixth of the window from the drawn one, a terrain or edit
            // change redraws at most once every RedrawSeconds.
            bool moved = view.Texel != texel
                || Math.Abs(centerX - (view.OriginX + span / 2f)) > span / 6f
                || Math.Abs(centerZ - (view.OriginZ + span / 2f)) > span / 6f;
            bool edge = Settings.LavaEdge.Value;
            bool changed = view.KeptVersion != FineTerrain.KeptVersion
                || view.EditVersion != TerrainEdits.Version
                || view.LavaEdge != edge;
            // Only one fill runs at a time. Being moved starts a fill at once, while a change
            // waits for NextDraw. With texel 6 the span is 6144, so the centre may drift 1024
            // before it counts as moved.
            if (view.Drawing == null
                && (moved || changed && Time.unscaledTime >= view.NextDraw))
            {
                view.NextDraw = Time.unscaledTime + RedrawSeconds;
                // The versions are recorded when a fill starts, so changes made while it runs
                // trigger one more redraw later.
                view.KeptVersion = FineTerrain.KeptVersion;
                view.EditVersion = TerrainEdits.Version;
                view.LavaEdge = edge;
                // The origin is snapped to a multiple of texel. A centre of 1000 with texel 6
                // gives (1000 - 3072) / 6 = -345.3, floored to -346, so ox = -2076.
                int ox = (int)Math.Floor((centerX - span / 2f) / texel) * texel;
                int oz = (int)Math.Floor((centerZ - span / 2f) / texel) * texel;
                // Fill gets its own copies of ox, oz, texel and edge and runs on the thread pool,
                // leaving the view untouched until Upload.
                view.Drawing = Task.Run(() => Fill(ox, oz, texel, edge));
            }

            RawImage layer = view.Image;
            if (!layer.gameObject.activeSelf)
                layer.gameObject.SetActive((view.Texel > 0));
            if (view.Texel == 0)
                return;

            // Uses the game material's main texture, falling back to the image's texture and then
            // to the map texture.
            Texture main = gameMaterial.GetTexture("_MainTex") ?? game.texture ?? map.m_mapTexture;
            layer.texture = main;
            layer.uvRect = uv;
            // Sibling order is checked every frame, not only when the layer is created.
            Order(game, layer);

            // Only properties that the game material has are copied. Any other property keeps
            // whatever value the layer material already had.
            foreach (string property in Textures)
                if (gameMaterial.HasProperty(property))
                    view.Material.SetTexture(property,
                        property == "_MainTex" ? main : gameMaterial.GetTexture(property));
            foreach (string property in Colors)
                if (gameMaterial.HasProperty(property))
                    view.Material.SetColor(property, gameMaterial.GetColor(property));
            foreach (string property in Floats)
                if (gameMaterial.HasProperty(property))
                    view.Material.SetFloat(property, gameMaterial.GetFloat(property));
            foreach (string property in Vectors)
                if (gameMaterial.HasProperty(property))
                    view.Material.SetVector(property, gameMaterial.GetVector(property));
            // Gives the shader the same world width that Draw used to find the centre.
            view.Material.SetFloat("_World", world);

            RenderTexture[] tiles = GroundTextures();
            if (tiles != null)
            {
                for (int i = 0; i < GroundNames.Length; i++)
                    view.Material.SetTexture(GroundNames[i], tiles[i]);
            }
            // Stays at 0 until GroundTextures has found a terrain to copy from.
            view.Material.SetFloat("_GroundReady", tiles != null ? 1f : 0f);
            view.Material.SetFloat("_GroundTile", GroundTile);
            view.Material.SetFloat("_PaintSoft", PaintSoft);
            // Follows the current texel size but never goes below 4.
            view.Material.SetFloat("_NormalStep", Math.Max(4f, (float)view.Texel));
            // The origin is moved back half a texel. Fill samples at ox + col * texel, and this
            // places each sample at the centre of its texel in the bilinear textures.
            view.Material.SetVector("_Window", new Vector4(
                view.OriginX - view.Texel / 2f, view.OriginZ - view.Texel / 2f,
                Side * view.Texel, 0f));
        }

        // Small blurred copies of the ground layers of the game's terrain diffuse
        // array, looked for again every GroundLookSeconds until a terrain exists.
        static RenderTexture[] GroundTextures()
        {
            // The cached copies are returned for as long as the first one is still created.
            if (_ground != null && _ground[0] != null && _ground[0].IsCreated())
                return _ground;
            // Between searches null is returned, and Draw then sets _GroundReady to 0.
            if (Time.unscaledTime < _nextGroundLook)
                return null;
            _nextGroundLook = Time.unscaledTime + GroundLookSeconds;
            foreach (Heightmap heightmap in Heightmap.GetAllHeightmaps())
            {
                MeshRenderer renderer = heightmap != null ? heightmap.GetComponent<MeshRenderer>() : null;
                Material material = renderer != null ? renderer.sharedMaterial : null;
                if (material == null || !material.HasProperty("_DiffuseArrayTex"))
                    continue;
                Texture2DArray array = material.GetTexture("_DiffuseArrayTex") as Texture2DArray;
                // Skips arrays too shallow to hold the highest wanted layer.
                if (array == null || array.depth <= GroundLayers[2])
                    continue;
                _ground = Shrink(array, GroundLayers);
                if (Plugin.LogCounters.Value)
                    Plugin.Log.LogInfo("detailed map ground textures from the game's terrain, "
                        + array.name + " " + array.width + " px, layers "
                        + string.Join(", ", GroundLayers) + " as " + GroundPixels
                        + " px blurred copies");
                // The first suitable heightmap is enough; later ones are not examined.
                break;
            }
            return _ground;
        }

        /// <summary>
        /// Blits each wanted layer into a half-size temporary, halves it until the next step would
        /// reach GroundPixels, then blits into a mipmapped render texture of GroundPixels that
        /// repeats. A 2048 array goes 1024, 512, 256, 128, 64, 32 and then 16. The array's filter
        /// mode is set to bilinear for the blits and restored in finally. The returned textures are
        /// kept by the caller.
        /// </summary>
        internal static RenderTexture[] Shrink(Texture2DArray array, int[] layers)
        {
            RenderTexture[] result = new RenderTexture[layers.Length];
            FilterMode filter = array.filterMode;
            array.filterMode = FilterMode.Bilinear;
            try
            {
                for (int i = 0; i < layers.Length; i++)
                {
                    int size = array.width / 2;
                    RenderTexture current = RenderTexture.GetTemporary(size, size, 0,
                        RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                    current.filterMode = FilterMode.Bilinear;
                    // Reads slice layers[i] of the array into slice 0 of the temporary.
                    Graphics.Blit(array, current, layers[i], 0);
                    // Halving steps, so every source texel counts towards the blur
                    while (size / 2 > GroundPixels)
                    {
                        size /= 2;
                        RenderTexture smaller = RenderTexture.GetTemporary(size, size, 0,
                            RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                        smaller.filterMode = FilterMode.Bilinear;
                        Graphics.Blit(current, smaller);
                        RenderTexture.ReleaseTemporary(current);
                        current = smaller;
                    }
                    RenderTexture copy = new RenderTexture(GroundPixels, GroundPixels, 0,
                        RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
                    {
                        useMipMap = true,
                        autoGenerateMips = true
                    };
                    copy.wrapMode = TextureWrapMode.Repeat;
                    copy.filterMode = FilterMode.Trilinear;
                    copy.name = "ValheimNavigator ground " + layers[i];
                    copy.Create();
                    Graphics.Blit(current, copy);
                    // Each temporary is released once it has been copied onward, so only the small
                    // copies outlive the call.
                    RenderTexture.ReleaseTemporary(current);
                    result[i] = copy;
                }
            }
            finally
            {
                array.filterMode = filter;
            }
            return result;
        }

        /// <summary>
        /// Makes the layer as the first child of the game's map image, with its own material and
        /// three Side by Side textures bound to _FineHeight, _FineMask and _FinePaint. The layer
        /// starts inactive and is shown by Draw after the first upload.
        /// </summary>
        static View Create(RawImage game, string name)
        {
            GameObject layer = new GameObject("ValheimNavigator_DetailedMap",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            layer.transform.SetParent(game.transform, false);
            Ui.Stretch((RectTransform)layer.transform, 0f);
            layer.transform.SetSiblingIndex(0);
            RawImage image = layer.GetComponent<RawImage>();
            // Raycasts are disabled so the layer does not take pointer events meant for the map.
            image.raycastTarget = false;

            View view = new View { Name = name, Image = image };
            Material material = new Material(Shader);
            material.name = "ValheimNavigator detailed map";
            view.Material = material;
            image.material = view.Material;

            // The mask is read the way the game reads its own
            Texture gameMask = MapAccess.LargeShader(Minimap.instance)?.GetTexture("_MaskTex");
            // The large map material's mask decides the colour space even for the minimap. When no
            // mask is found, the mask texture is made linear.
            bool srgb = gameMask != null && GraphicsFormatUtility.IsSRGBFormat(gameMask.graphicsFormat);

            // RFloat, without mipmaps, holds the float heights that Fill computes as they are.
            Texture2D height = new Texture2D(Side, Side, TextureFormat.RFloat, false, true);
            height.wrapMode = TextureWrapMode.Clamp;
            height.filterMode = FilterMode.Bilinear;
            height.name = "ValheimNavigator fine height";
            view.Height = height;

            Texture2D mask = new Texture2D(Side, Side, TextureFormat.RGBA32, false, !srgb);
            mask.wrapMode = TextureWrapMode.Clamp;
            mask.filterMode = FilterMode.Bilinear;
            mask.name = "ValheimNavigator fine mask";
            view.Mask = mask;

            view.Material.SetTexture("_FineHeight", view.Height);
            view.Material.SetTexture("_FineMask", view.Mask);

            Texture2D paint = new Texture2D(Side, Side, TextureFormat.RGBA32, false, true);
            paint.wrapMode = TextureWrapMode.Clamp;
            paint.filterMode = FilterMode.Bilinear;
            paint.name = "ValheimNavigator fine paint";
            view.Paint = paint;
            view.Material.SetTexture("_FinePaint", view.Paint);

            layer.SetActive(false);
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo("detailed map layer made on the " + name + ", mask "
                    + (srgb ? "srgb" : "linear") + " like the game's");
            return view;
        }

        // The layer stays first under the game's map image, and below it the
        // living map's own layer when that is in its default mode.
        static void Order(RawImage game, RawImage layer)
        {
            Transform parent = game.transform;
            if (layer.transform.GetSiblingIndex() != 0)
                layer.transform.SetSiblingIndex(0);
            // Setting the living map root to index 0 after our layer moves ours to index 1, so the
            // living layer is drawn first. With any LivingMapMode other than 0, only our layer is
            // moved.
            if (Settings.LivingMapMode.Value != 0)
                return;
            Transform living = parent.Find(LivingMapRoot);
            if (living != null && living.GetSiblingIndex() != 0)
                living.SetSiblingIndex(0);
        }

        // Runs on a background thread. Exact tiles where the terrain cache has
        // them, else the coarse overview, with the kept edits, location shaping
        // and terrain edits of each zone applied on top.
        static Window Fill(int ox, int oz, int texel, bool edge)
        {
            Stopwatch timer = Stopwatch.StartNew();
            Window w = new Window
            {
                OriginX = ox,
                OriginZ = oz,
                Texel = texel,
                Heights = new float[Side * Side],
                Masks = new Color32[Side * Side],
                Paints = new Color32[Side * Side]
            };

            // The last tile and the last zone looked up are remembered, so neighbouring texels in
            // the same 256 tile or 64 zone skip the lookups. int.MinValue forces the first lookup.
            FineTile tile = null;
            int tileX = int.MinValue;
            int tileZ = int.MinValue;
            short[] kept = null;
            TerrainEdits.Zone zone = null;
            LocationShaping.Mod[] mods = null;
            int zoneX = int.MinValue;
            int zoneZ = int.MinValue;

            for (int row = 0; row < Side; row++)
            {
                // z is always even, because oz is a multiple of the even texel. Halving the
                // offsets below therefore lands exactly on cells and vertices.
                int z = oz + row * texel;
                int tz = FineBuilder.FloorDiv(z, 256);
                int zz = FineBuilder.FloorDiv(z + 32, 64);
                for (int col = 0; col < Side; col++)
                {
                    int x = ox + col * texel;
                    int tx = FineBuilder.FloorDiv(x, 256);
                    if (tx != tileX || tz != tileZ)
                    {
                        tileX = tx;
                        tileZ = tz;
                        tile = FineTerrain.Tile(tx, tz);
                    }

                    int index = row * Side + col;
                    short height;
                    byte r, g, b;
                    if (tile != null)
                    {
                        // Finds the cell within the tile. For x = 300, tx is 1 and the column is
                        // (300 - 256) / 2 = 22.
                        int cell = (z - tz * 256) / 2 * FineTile.Cells + (x - tx * 256) / 2;
                        height = tile.Height[cell];
                        r = tile.Mask[cell * 3];
                        g = tile.Mask[cell * 3 + 1];
                        b = tile.Mask[cell * 3 + 2];
                    }
                    else
                    {
                        int cell;
                        // Where the overview has no data, the texel is skipped: its three entries
                        // stay zero and it does not count towards Covered.
                        if (!FineTerrain.Overview(x, z, out height, out cell))
                            continue;
                        r = FineTerrain.OverviewMask[cell * 3];
                        g = FineTerrain.OverviewMask[cell * 3 + 1];
                        b = FineTerrain.OverviewMask[cell * 3 + 2];
                    }

                    int zx = FineBuilder.FloorDiv(x + 32, 64);
                    if (zx != zoneX || zz != zoneZ)
                    {
                        zoneX = zx;
                        zoneZ = zz;
                        // Loads kept heights and the zone's edits from TerrainEdits, and shaping
                        // mods from LocationShaping, for the 64 zone around the texel.
                        TerrainEdits.ZoneData(zx, zz, out kept, out zone);
                        mods = LocationShaping.ZoneMods(zx, zz);
                    }
                    // Gives the vertex in the zone's 33 by 33 grid, spaced 2 apart. For x = 0 and
                    // z = -32 the zone is 0, 0, and the vertex is 0 * 33 + 16 = 16.
                    int vertex = ((z + 32 - zz * 64) >> 1) * 33 + ((x + 32 - zx * 64) >> 1);

                    // Kept heights replace everything else. Otherwise, location shaping is applied
                    // to the base height and the zone's height is added on top. All stored shorts
                    // are scaled by 0.02.
                    float level = kept != null
                        ? kept[vertex] * 0.02f
                        : (mods != null ? LocationShaping.Apply(mods, x, z, height * 0.02f) : height * 0.02f)
                          + (zone != null ? zone.Height[vertex] * 0.02f : 0f);
                    w.Heights[index] = level;

                    // Blue is passed through LavaDrawn only when the setting is on, blue is
                    // nonzero and the level is at least 30. It also requires either an exact tile
                    // whose biome byte is AshlandsBit, or the overview, where no biome is known.
                    if (edge && b > 0 && level >= 30f
                        && (tile == null
                            || tile.Biome[(z - tz * 256) / 2 * FineTile.Cells + (x - tx * 256) / 2] == AshlandsBit))
                        b = (byte)(TerrainOverlay.LavaDrawn(b / 255f) * 255f + 0.5f);
                    w.Masks[index] = new Color32(r, g, b, 255);

                    // Paint values 1 to 4 each light one channel, while 0 or any other value
                    // leaves the texel transparent black.
                    byte paint = zone != null ? zone.Paint[vertex] : (byte)0;
                    if (paint != 0)
                        w.Paints[index] = new Color32(
                            paint == 1 ? (byte)255 : (byte)0,
                            paint == 2 ? (byte)255 : (byte)0,
                            paint == 3 ? (byte)255 : (byte)0,
                            paint == 4 ? (byte)255 : (byte)0);
                    w.Covered++;
                }
            }

            w.Milliseconds = timer.Elapsed.TotalMilliseconds;
            return w;
        }

        /// <summary>
        /// Runs on the main thread. It copies the three arrays into their textures without mipmaps,
        /// with float and Color32 matching the RFloat and RGBA32 formats, and only then takes the
        /// window's origin and texel. This way the shader's _Window matches the new data in the
        /// same frame.
        /// </summary>
        static void Upload(View view, Window w)
        {
            Stopwatch timer = Stopwatch.StartNew();
            view.Height.SetPixelData(w.Heights, 0);
            view.Height.Apply(false);
            view.Mask.SetPixelData(w.Masks, 0);
            view.Mask.Apply(false);
            view.Paint.SetPixelData(w.Paints, 0);
            view.Paint.Apply(false);
            view.OriginX = w.OriginX;
            view.OriginZ = w.OriginZ;
            view.Texel = w.Texel;
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo("detailed map window on the " + view.Name + ": "
                    + (Side * w.Texel) + " m at "
                    + w.Texel + " m a texel around " + (w.OriginX + Side * w.Texel / 2) + ", "
                    + (w.OriginZ + Side * w.Texel / 2) + ", "
                    + (100.0 * w.Covered / (Side * Side)).ToString("F0") + " % covered, filled in "
                    + w.Milliseconds.ToString("F0") + " ms on a background thread, uploaded in "
                    + timer.Elapsed.TotalMilliseconds.ToString("F1") + " ms");
        }
    }
}
