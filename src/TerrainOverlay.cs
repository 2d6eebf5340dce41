/*
 * Draws the terrain overlay and the shades over unexplored and shared land as extra image layers
 * on the large map and the minimap. Each frame, Frame compares the explored-state texture and a
 * settings key with those of the last build; when either has changed it queues a Job on the thread
 * pool. The job takes the full terrain picture from a four-entry memory cache or a disk file, or
 * builds it row by row from the height, biome and mask data, and then masks it with the explored
 * state. On a later frame, Finish uploads the result into textures on the main thread and keeps
 * the arrays as spares for the next job. Shade colours follow the map shader's fog colour, its
 * shared fade and the scene light, read at most once per frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNavigator
{
    internal static class TerrainOverlay
    {
        /// <summary>
        /// Upper bound on the overlay side in texels. Begin takes the smaller of this and the data
        /// side, so 2048 data texels give 1024 and 512 give 512.
        /// </summary>
        private const int MaxSide = 1024;
        /// <summary>
        /// Large-map layers, made by Layer on the first Frame at sibling indices 0, 1 and 2:
        /// terrain picture, unexplored shade and shared shade.
        /// </summary>
        private static RawImage _terrain;
        private static RawImage _fog;
        private static RawImage _shared;
        /// <summary>
        /// Explored-state texture the last build started from. Ready and Frame compare it by
        /// reference with the map's present one.
        /// </summary>
        private static Texture2D _source;
        /// <summary>
        /// Textures filled by Finish. All three are recreated together when a job's side differs
        /// from the current width.
        /// </summary>
        private static Texture2D _shade;
        private static Texture2D _sharedShade;
        private static Texture2D _texture;
        /// <summary>
        /// Side read by NewTexture; Finish sets it before recreating the textures.
        /// </summary>
        private static int _side;
        /// <summary>
        /// Keeps the build and frame warnings to one log entry.
        /// </summary>
        private static bool _warned;
        private static string _key;
        /// <summary>
        /// Counts finished uploads. While it is zero, every layer stays hidden.
        /// </summary>
        internal static int Version;
        /// <summary>
        /// Starts true, so the first Frame that has data begins a build.
        /// </summary>
        private static bool _dirty = true;
        /// <summary>
        /// The lava mask value that LavaDrawn maps to half strength; LavaSoft is the width of the
        /// ramp around it.
        /// </summary>
        internal const float LavaBurns = 0.22f;
        internal const float LavaSoft = 0.06f;
        internal static readonly Color SteepColor = new Color(0.36f, 0.30f, 0.52f, 0.55f);
        internal static readonly Color SlopeColor = new Color(0.55f, 0.50f, 0.68f, 0.38f);
        internal static readonly Color BoilingColor = new Color(0.69f, 0.32f, 0.55f, 1f);
        /// <summary>
        /// The one build in flight. Begin sets it and only runs while it is null; Finish or a
        /// caught failure clears it.
        /// </summary>
        private static Job _job;
        /// <summary>
        /// Full terrain pictures keyed by world and FullKey. MemoryOrder lists the keys newest
        /// first, and Finish drops the last one once more than MemoryPictures are held.
        /// </summary>
        private static readonly Dictionary<string, Color32[]> Memory = new Dictionary<string, Color32[]>();
        private static readonly List<string> MemoryOrder = new List<string>();
        private const int MemoryPictures = 4;

        /// <summary>
        /// True when each channel lies within 0.02, about 5 of 255, of the fixed RGB colour checked
        /// here.
        /// </summary>
        internal static bool Swamp(Color c)
        {
            return Math.Abs(c.r - 163f / 255f) < 0.02f && Math.Abs(c.g - 114f / 255f) < 0.02f && Math.Abs(c.b - 88f / 255f) < 0.02f;
        }
        /// <summary>
        /// Number of terrain_*.bin files Save keeps; older files by write time are deleted.
        /// </summary>
        private const int DiskPictures = 16;
        private static RawImage _miniTerrain;
        private static RawImage _miniFog;
        private static RawImage _miniShared;
        /// <summary>
        /// Unscaled time before which MiniFrame does not call Frame again.
        /// </summary>
        private static float _nextMiniBuild;
        private const float MiniBuildSeconds = 1f;
        private static bool _miniWarned;
        /// <summary>
        /// Last logged minimap state, so that line is written only when the state changes.
        /// </summary>
        private static string _miniState;
        /// <summary>
        /// Shared fade read from the map shader. Until it is read it stays at 0.5, which is the
        /// least SharedDrawn accepts.
        /// </summary>
        private static float _sharedFade = 0.5f;
        /// <summary>
        /// Memory-cache key of the running job; Finish stores the job's full picture under it.
        /// </summary>
        private static string _memoryKey;
        /// <summary>
        /// Shade key of the last uploaded shades. A job with the same key skips rebuilding them.
        /// </summary>
        private static string _shadeKey;
        internal static int ShadeUploads;
        /// <summary>
        /// Arrays from the last finished job. Begin hands them to the next job and nulls these
        /// fields, so only one job holds them at a time.
        /// </summary>
        private static Color32[] _sparePixels;
        private static Color32[] _spareShade;
        private static Color32[] _spareShared;
        /// <summary>
        /// Cloud pixels read once by ReadClouds, a square of _cloudSide texels per side.
        /// </summary>
        private static Color32[] _clouds;
        private static int _cloudSide;
        /// <summary>
        /// The cloud picture repeats every this many data texels. With 512 cloud texels, data row
        /// 300 samples cloud row (300/256*512)%512 = 88.
        /// </summary>
        private const float CloudTexels = 256f;
        /// <summary>
        /// Alpha factor for the shared shade at full fade; see SharedColor.
        /// </summary>
        private const float SharedTint = 0.35f;
        /// <summary>
        /// Reused by Run for reading the cache file, and reallocated when the expected byte count
        /// changes.
        /// </summary>
        private static byte[] _readBuffer;
        private static Color _fogColor = new Color(0.13f, 0.12f, 0.1f, 1f);
        /// <summary>
        /// Scene light that multiplies the shade tint. ReadLight sets it; it is white until read.
        /// </summary>
        private static Color _light = Color.white;
        /// <summary>
        /// Last logged values, starting at -1 so the first value reached is logged.
        /// </summary>
        private static float _loggedLight = -1f;
        private static int _sharedLogged = -1;
        private static float _loggedFade = -1f;
        internal static Texture Texture => _texture;
        internal static Texture Shade => _shade;
        internal static bool Building => _job != null;

        /// <summary>
        /// Compares texture references, so a new texture object from MapAccess.Fog makes this false
        /// until the next build finishes.
        /// </summary>
        internal static bool Ready(Minimap map)
        {
            // Built for this explored-state picture, in the current configuration.
            return _source == MapAccess.Fog(map) && _shade != null && Version > 0 && _job == null;
        }

        /// <summary>
        /// True when any terrain layer is asked for. With all of them off, Frame keeps only the
        /// unexplored shade.
        /// </summary>
        internal static bool Active => Settings.OverlayView != 0 || Settings.Contours.Value || Settings.Mist.Value
            || Settings.Shallows.Value || Settings.Steepness.Value || Settings.AshlandsHeat.Value;

        /// <summary>
        /// Marks the overlay for a rebuild on the next Frame and passes the same mark on to
        /// DetailOverlay.
        /// </summary>
        internal static void Dirty()
        {
            _dirty = true;
            DetailOverlay.Dirty();
        }

        /// <summary>
        /// Ramps lava strength around LavaBurns: 0.19 gives 0, 0.22 gives 0.5, 0.25 gives 1.
        /// </summary>
        internal static float LavaDrawn(float lava)
        {
            return Mathf.Clamp01((lava - LavaBurns) / LavaSoft + 0.5f);
        }

        /// <summary>
        /// Every setting that changes the shown picture, joined with slashes; Frame starts a
        /// rebuild whenever the string differs from the last build's. It includes SharedDrawn, so a
        /// shared fade crossing 0.5 also triggers a rebuild.
        /// </summary>
        internal static string Key()
        {
            return Settings.OverlayView + "/" + Settings.Contours.Value + "/" + Settings.Mist.Value + "/" + Settings.Shallows.Value + "/" + Settings.Steepness.Value + "/" + Settings.UnexploredShown
                + "/" + Settings.ContourMeters.Value + "/" + Settings.BoatDangerDepth.Value + "/" + Settings.BoatWarningDepth.Value + "/" + Settings.AshlandsHeat.Value + "/" + Settings.ContourAuto.Value + "/" + Settings.MaxSlope.Value
                + "/" + SharedDrawn + "/" + Settings.LavaEdge.Value + "/" + LavaBurns;
        }

        /// <summary>
        /// Only the settings that shape the full terrain picture before explored-state masking.
        /// Mist, unexplored and shared settings are left out, so changing them reuses the cached
        /// picture from memory or disk.
        /// </summary>
        internal static string FullKey()
        {
            return Settings.OverlayView + "/" + Settings.Contours.Value + "/" + Settings.Shallows.Value + "/" + Settings.Steepness.Value
                + "/" + Settings.ContourMeters.Value + "/" + Settings.BoatDangerDepth.Value + "/" + Settings.BoatWarningDepth.Value + "/" + Settings.AshlandsHeat.Value + "/" + Settings.MaxSlope.Value + "/" + Settings.LavaEdge.Value;
        }

        /// <summary>
        /// Adds a full-size RawImage child to the given map image at the given sibling index. Lower
        /// indices draw first, so index 0 sits under the image's other children. raycastTarget is
        /// off so clicks reach the map.
        /// </summary>
        private static RawImage Layer(RawImage map, string name, int order)
        {
            // No layout element, so the panel's layout group never resizes the terrain copy.
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage));
            // false keeps local values instead of world position, so Stretch can fit the layer to
            // its parent.
            go.transform.SetParent(map.transform, false);
            Ui.Stretch((RectTransform)go.transform, 0f);
            go.transform.SetSiblingIndex(order);
            RawImage r = go.GetComponent<RawImage>();
            r.raycastTarget = false;
            return r;
        }

        internal static string CacheFolder()
        {
            // Sits under Unity's temporary cache path. CreateDirectory leaves an existing folder
            // as it is.
            string folder = Path.Combine(Application.temporaryCachePath, "ValheimNavigator");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Samples every 4099th height: 1,000,000 heights give 244 samples (0 to 996057). The
        /// length plus the hex hash goes into both the cache file name and the shade key.
        /// </summary>
        internal static string World()
        {
            // Identifies the world, the heightmap changes with the seed and the world version.
            float[] h = DetailOverlay.HeightData;
            int hash = 17;
            for (int step = 0; step < h.Length; step += 4099)
            {
                hash = hash * 31 + h[step].GetHashCode();
            }
            return h.Length + "_" + hash.ToString("x8");
        }

        /// <summary>
        /// Mirrors the large-map layers on the small map image using the same textures. It may
        /// start builds through Frame at most once per MiniBuildSeconds, and catches every
        /// exception with a single warning.
        /// </summary>
        internal static void MiniFrame(Minimap map)
        {
            try
            {
                RawImage image = map != null ? map.m_mapImageSmall : null;
                if (image == null)
                {
                    return;
                }
                // Built on demand with the overlay on, or with unexplored land shown.
                bool config = Settings.MinimapTerrain.Value && map.m_mode == Minimap.MapMode.Small;
                // Calling Frame here lets the textures be built and refreshed while only the
                // minimap is open.
                if (config && Time.unscaledTime >= _nextMiniBuild && (Active || Settings.UnexploredShown))
                {
                    _nextMiniBuild = Time.unscaledTime + MiniBuildSeconds;
                    Frame(map);
                }
                // Created only when the pictures could be drawn.
                if (_miniTerrain == null)
                {
                    if (!config)
                    {
                        return;
                    }
                    _miniTerrain = Layer(image, "ValheimNavigator_MiniTerrain", 0);
                    _miniFog = Layer(image, "ValheimNavigator_MiniShade", 1);
                    _miniShared = Layer(image, "ValheimNavigator_MiniSharedShade", 2);
                    if (Plugin.LogCounters.Value)
                    {
                        Plugin.Log.LogInfo("minimap view layers built on " + image.name + ", " + image.transform.childCount + " children");
                    }
                }
                // The terrain layer gives way while DetailOverlay covers the minimap. The shade
                // layers need only a finished build and their textures.
                bool terrain = config && Active && Version > 0 && _texture != null && !DetailOverlay.MiniCovering;
                bool fog = config && Settings.UnexploredShown && Version > 0 && _shade != null;
                bool shared = config && SharedShown && (Active || Settings.UnexploredShown) && Version > 0 && _sharedShade != null;
                if (Plugin.LogCounters.Value && map.m_mode == Minimap.MapMode.Small)
                {
                    string state = Settings.MinimapTerrain.Value
                        ? (Version > 0 ? "view " + Settings.OverlayView + " " + (Active && _texture != null ? "shown" : "off (native view, no overlay)")
                            + (Settings.Detail.Value ? " sharp" : " coarse")
                            + ", shade " + fog + ", cartography shade " + shared : "waiting for the first picture")
                        : "hidden, MinimapTerrain off";
                    if (state != _miniState)
                    {
                        _miniState = state;
                        Plugin.Log.LogInfo("minimap view " + state + ", uv " + image.uvRect.width.ToString("F3"));
                    }
                }
                // SetActive is called only when visibility changes.
                if (_miniTerrain.gameObject.activeSelf != terrain)
                {
                    _miniTerrain.gameObject.SetActive(terrain);
                }
                if (_miniFog.gameObject.activeSelf != fog)
                {
                    _miniFog.gameObject.SetActive(fog);
                }
                if (_miniShared.gameObject.activeSelf != shared)
                {
                    _miniShared.gameObject.SetActive(shared);
                }
                if (!terrain && !fog && !shared)
                {
                    return;
                }
                // Refreshes light and fade before ShadeColor and SharedColor are read below.
                ReadFade(map);
                _miniTerrain.texture = _texture;
                _miniFog.texture = _shade;
                _miniShared.texture = _sharedShade;
                // Copies the minimap's current uvRect, so the layers pan and zoom with it.
                _miniTerrain.uvRect = _miniFog.uvRect = _miniShared.uvRect = image.uvRect;
                _miniFog.color = ShadeColor;
                _miniShared.color = SharedColor;
            }
            catch (Exception exception)
            {
                if (!_miniWarned)
                {
                    Plugin.Log.LogWarning("minimap terrain unavailable: " + exception.Message);
                }
                _miniWarned = true;
            }
        }

        /// <summary>
        /// Runs each frame for the large map. It creates the layers, sets their visibility, uv and
        /// colour, starts a build when something changed, and collects a finished build through
        /// Finish.
        /// </summary>
        internal static void Frame(Minimap map)
        {
            try
            {
                if (map == null || map.m_mapImageLarge == null)
                {
                    return;
                }
                // Behind the original surface, the team and pin layers stay on top.
                if (_terrain == null)
                {
                    _terrain = Layer(map.m_mapImageLarge, "ValheimNavigator_Terrain", 0);
                    _fog = Layer(map.m_mapImageLarge, "ValheimNavigator_Shade", 1);
                    _shared = Layer(map.m_mapImageLarge, "ValheimNavigator_SharedShade", 2);
                    if (_texture != null)
                    {
                        _terrain.texture = _texture;
                        _fog.texture = _shade;
                        _shared.texture = _sharedShade;
                    }
                }
                Texture2D fogTex = MapAccess.Fog(map);
                MistClearings.Frame();
                ReadFade(map);
                string key = Key();
                // A different texture object or a changed settings key marks a rebuild; Dirty can
                // also set the flag.
                if (fogTex != _source || key != _key)
                {
                    _dirty = true;
                }
                // Terrain hides while DetailOverlay covers the map. All layers stay hidden until
                // the first upload.
                _terrain.gameObject.SetActive(Active && Version > 0 && !DetailOverlay.Covering);
                _fog.gameObject.SetActive(Settings.UnexploredShown && Version > 0);
                _shared.gameObject.SetActive(SharedShown && (Active || Settings.UnexploredShown) && Version > 0);
                // With nothing to draw, returns before touching uv or starting any build.
                if (!Active && !Settings.UnexploredShown)
                {
                    return;
                }
                _fog.uvRect = _shared.uvRect = _terrain.uvRect = map.m_mapImageLarge.uvRect;
                _fog.color = ShadeColor;
                _shared.color = SharedColor;
                // Waits until the fog texture exists and DetailOverlay has its data cache.
                if (fogTex == null || !DetailOverlay.EnsureCache(map))
                {
                    return;
                }
                DetailOverlay.RefreshFog(fogTex);
                // Built on the background thread from our explored-state picture.
                if (_dirty && _job == null && DetailOverlay.FogReady)
                {
                    // Source and key are recorded at the start. A change during the build marks
                    // the overlay dirty again, and another build starts once this one is
                    // collected.
                    _dirty = false;
                    _source = fogTex;
                    _key = key;
                    Begin(map, key);
                }
                // Runs every frame but only uploads once the worker has set Done.
                Finish(map);
            }
            catch (Exception exception)
            {
                // Clearing the job lets the next dirty frame begin a new build.
                _job = null;
                if (!_warned)
                {
                    Plugin.Log.LogWarning("terrain overlays unavailable: " + exception);
                }
                _warned = true;
            }
        }

        /// <summary>
        /// Snapshots every setting into a Job, so the worker reads only the job. Warning is raised
        /// to at least Danger: danger 3 with warning 2 gives warning 3.
        /// </summary>
        private static void Begin(Minimap map, string key)
        {
            int side = Math.Min(MaxSide, DetailOverlay.DataSide);
            Job job = new Job
            {
                Key = key,
                Side = side,
                View = Settings.OverlayView,
                Pixel = map.m_pixelSize,
                Water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f,
                ContourMeters = Settings.ContourMeters.Value,
                Danger = Settings.BoatDangerDepth.Value,
                Warning = Math.Max(Settings.BoatWarningDepth.Value, Settings.BoatDangerDepth.Value),
                MaxSlope = Settings.MaxSlope.Value,
                Contours = Settings.Contours.Value,
                Mist = Settings.Mist.Value,
                Steep = Settings.Steepness.Value,
                Shallows = Settings.Shallows.Value,
                Heat = Settings.AshlandsHeat.Value,
                ShowUnexplored = Settings.UnexploredShown,
                Shared = SharedDrawn,
                LavaEdge = Settings.LavaEdge.Value,
            };
            // The full picture depends on the world and the settings that shape the terrain only.
            string full = World() + "|" + FullKey();
            // The file name holds the stable hash of the world and FullKey plus the side, so each
            // world, setting set and size has its own file.
            job.File = Path.Combine(CacheFolder(), "terrain_" + StringExtensionMethods.GetStableHashCode(full).ToString("x8") + "_" + side + ".bin");
            // A memory hit sets Full and Loaded, so Run skips both the disk and the rebuild.
            if (Memory.TryGetValue(full, out Color32[] shaded))
            {
                job.Full = shaded;
                job.Loaded = true;
            }
            if (Settings.FogClouds.Value)
            {
                ReadClouds(map);
            }
            job.Clouds = Settings.FogClouds.Value ? _clouds : null;
            job.CloudSide = _cloudSide;
            // The shades depend only on the fog write counter, cloud use, side and world. If the
            // key is unchanged and the shade is already this size, the job leaves the shades
            // alone.
            job.ShadeKey = DetailOverlay.FogWrites + "|" + (job.Clouds != null) + "|" + side + "|" + World();
            job.ShadeSame = job.ShadeKey == _shadeKey && _shade != null && _shade.width == side;
            // Hands the spare arrays to the job; the fields are nulled next so the main thread no
            // longer holds them.
            job.Pixels = _sparePixels;
            job.Shade = _spareShade;
            job.SharedShade = _spareShared;
            _spareShared = null;
            _spareShade = null;
            _sparePixels = null;
            _job = job;
            _memoryKey = full;
            ThreadPool.QueueUserWorkItem(Run, job);
        }

        private static bool _cloudsRead;

        /// <summary>
        /// Reads the shader's fade, fog colour and cloud texture once. _cloudsRead is set before
        /// the try, so a failure is not retried and _clouds stays null.
        /// </summary>
        private static void ReadClouds(Minimap map)
        {
            if (_cloudsRead)
            {
                return;
            }
            _cloudsRead = true;
            try
            {
                Material mat = MapAccess.LargeShader(map);
                if (mat == null)
                {
                    return;
                }
                if (mat.HasProperty("_SharedFade"))
                {
                    _sharedFade = Mathf.Clamp01(mat.GetFloat("_SharedFade"));
                }
                if (mat.HasProperty("_FogColor"))
                {
                    Color color = mat.GetColor("_FogColor");
                    _fogColor = new Color(Mathf.Clamp01(color.r), Mathf.Clamp01(color.g), Mathf.Clamp01(color.b), 1f);
                }
                Texture image = mat.HasProperty("_FogLayerTex") ? mat.GetTexture("_FogLayerTex") : null;
                if (image == null && mat.HasProperty("_CloudTex"))
                {
                    image = mat.GetTexture("_CloudTex");
                }
                if (image == null)
                {
                    return;
                }
                // Clamps the copy between 16 and 512 texels per side, using the shorter side:
                // 1024x2048 gives 512, 8x8 gives 16.
                int edge = Math.Min(512, Math.Max(16, Math.Min(image.width, image.height)));
                // Blitting into a temporary render texture and reading it back gives CPU pixels.
                // The previously active render texture is restored before the temporary one is
                // released.
                RenderTexture temp = RenderTexture.GetTemporary(edge, edge, 0, RenderTextureFormat.ARGB32);
                RenderTexture previous = RenderTexture.active;
                Graphics.Blit(image, temp);
                RenderTexture.active = temp;
                Texture2D copy = new Texture2D(edge, edge, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0, 0, edge, edge), 0, 0, false);
                copy.Apply(false);
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temp);
                _clouds = copy.GetPixels32();
                _cloudSide = edge;
                // Only the pixel array is kept, so the copy texture is destroyed.
                UnityEngine.Object.Destroy(copy);
                if (Plugin.LogCounters.Value)
                {
                    Plugin.Log.LogInfo("map clouds read, " + image.name + " " + image.width + "x" + image.height
                        + ", shared fade " + _sharedFade.ToString("F2") + ", fog color " + _fogColor);
                }
            }
            catch (Exception exception)
            {
                _clouds = null;
                Plugin.Log.LogWarning("the game's map clouds could not be read, the plain shade stays: " + exception.Message);
            }
        }

        /// <summary>
        /// FogTint scaled by 1.3 and capped at 0.95: 0.5 gives 0.65, 0.8 gives 0.95, and 0 or less
        /// gives 0.
        /// </summary>
        internal static float Strength => Settings.FogTint.Value > 0f ? Mathf.Min(0.95f, Settings.FogTint.Value * 1.3f) : 0f;

        /// <summary>
        /// Uses the shader's fog colour only when clouds are on and were read, and multiplies it by
        /// the scene light.
        /// </summary>
        private static Color Tint
        {
            get
            {
                Color color = Settings.FogClouds.Value && _clouds != null ? _fogColor : new Color(0.13f, 0.12f, 0.1f, 1f);
                return new Color(color.r * _light.r, color.g * _light.g, color.b * _light.b, 1f);
            }
        }

        private static int _ambientId = -1;
        private static int _sunId = -1;

        /// <summary>
        /// Adds the global ambient and sun colours per channel and clamps each: ambient 0.3 plus
        /// sun 0.9 gives 1.
        /// </summary>
        private static void ReadLight()
        {
            if (_ambientId < 0)
            {
                _ambientId = Shader.PropertyToID("_AmbientColor");
                _sunId = Shader.PropertyToID("_SunColor");
            }
            Color ambient = Shader.GetGlobalColor(_ambientId);
            Color sun = Shader.GetGlobalColor(_sunId);
            Color light = new Color(Mathf.Clamp01(ambient.r + sun.r), Mathf.Clamp01(ambient.g + sun.g), Mathf.Clamp01(ambient.b + sun.b), 1f);
            // Nothing lit yet, the shade keeps its own colour.
            if (Mathf.Max(light.r, Mathf.Max(light.g, light.b)) < 0.05f)
            {
                light = Color.white;
            }
            _light = light;
            // Logs only when the average level moves by 0.2 or more from the last logged value.
            float level = (light.r + light.g + light.b) / 3f;
            if (Plugin.LogCounters.Value && Math.Abs(level - _loggedLight) >= 0.2f)
            {
                _loggedLight = level;
                Color tint = Tint;
                Plugin.Log.LogInfo("map shade light, ambient " + ambient + ", sun " + sun + ", shade color RGB("
                    + tint.r.ToString("F2") + ", " + tint.g.ToString("F2") + ", " + tint.b.ToString("F2") + ")");
            }
        }

        /// <summary>
        /// Tint with Strength as alpha, used for the unexplored shade.
        /// </summary>
        internal static Color ShadeColor
        {
            get
            {
                Color color = Tint;
                color.a = Strength;
                return color;
            }
        }

        /// <summary>
        /// Alpha shrinks as the fade rises: Strength 0.65 at fade 1 gives 0.65*0.35 = 0.23, and at
        /// fade 0 it stays 0.65.
        /// </summary>
        internal static Color SharedColor
        {
            get
            {
                Color color = Tint;
                color.a = Strength * Mathf.Lerp(1f, SharedTint, _sharedFade);
                return color;
            }
        }

        /// <summary>
        /// SharedDrawn needs ExplorerShared and a shader fade of at least 0.5. SharedShown adds the
        /// case of unexplored land being shown.
        /// </summary>
        internal static bool SharedShown => Settings.UnexploredShown || (SharedDrawn && Settings.OverlayView != 0);
        internal static bool SharedDrawn => Settings.ExplorerShared.Value && _sharedFade >= 0.5f;
        internal static Texture SharedShade => _sharedShade;

        private static int _fadeFrame = -1;
        private static int _fadeId = -1;

        /// <summary>
        /// Called by both Frame and MiniFrame, and the frame-count guard keeps it to one run per
        /// frame. It also refreshes the light before reading the fade.
        /// </summary>
        private static void ReadFade(Minimap map)
        {
            // Once per frame, the shade is refreshed whenever it is shown.
            if (_fadeFrame == Time.frameCount)
            {
                return;
            }
            _fadeFrame = Time.frameCount;
            ReadLight();
            if (_fadeId < 0)
            {
                _fadeId = Shader.PropertyToID("_SharedFade");
            }
            Material mat = MapAccess.LargeShader(map);
            if (mat == null || !mat.HasProperty(_fadeId))
            {
                return;
            }
            _sharedFade = Mathf.Clamp01(mat.GetFloat(_fadeId));
            int drawn = SharedDrawn ? 1 : 0;
            if (drawn != _sharedLogged)
            {
                _sharedLogged = drawn;
                if (Plugin.LogCounters.Value)
                {
                    Plugin.Log.LogInfo("cartography land " + (drawn == 1 ? "drawn in our view" : "left to the game's fog (table map off or ExplorerShared off)"));
                }
            }
            // 0 and 1 are the game's own draws, logged when reached.
            float stage = _sharedFade <= 0.001f ? 0f : _sharedFade >= 0.999f ? 1f : -1f;
            if (stage >= 0f && stage != _loggedFade)
            {
                _loggedFade = stage;
                if (Plugin.LogCounters.Value)
                {
                    Plugin.Log.LogInfo("shared map fade " + stage.ToString("F0") + ", cartography shade alpha " + SharedColor.a.ToString("F2")
                        + ", unexplored shade alpha " + Strength.ToString("F2"));
                }
            }
        }

        /// <summary>
        /// Worker body on the thread pool. It fills Full, then builds Pixels and, unless ShadeSame,
        /// both shade arrays, and sets Done last, even after a failure.
        /// </summary>
        private static void Run(object state)
        {
            Job job = (Job)state;
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                int count = job.Side * job.Side;
                // The full picture comes from memory, the disk cache, or is built anew.
                if (job.Full == null && job.File != null && File.Exists(job.File) && new FileInfo(job.File).Length == count * 4L)
                {
                    if (_readBuffer == null || _readBuffer.Length != count * 4)
                    {
                        _readBuffer = new byte[count * 4];
                    }
                    byte[] buffer = _readBuffer;
                    int read = 0;
                    using (FileStream stream = File.OpenRead(job.File))
                    {
                        // Stream.Read can return fewer bytes than asked, so it loops until the
                        // buffer is full or the stream ends.
                        while (read < buffer.Length)
                        {
                            int got = stream.Read(buffer, read, buffer.Length - read);
                            if (got <= 0)
                            {
                                break;
                            }
                            read += got;
                        }
                    }
                    // Only a complete read is used; otherwise Full stays null and the picture is
                    // rebuilt.
                    if (read == count * 4)
                    {
                        job.Full = new Color32[count];
                        int at = 0;
                        int r = 0;
                        while (at < count)
                        {
                            // Bytes are taken in R, G, B, A order, the same order Save writes.
                            job.Full[at] = new Color32(buffer[r], buffer[r + 1], buffer[r + 2], buffer[r + 3]);
                            at++;
                            r = r + 4;
                        }
                        job.Loaded = true;
                    }
                }
                if (job.Full == null)
                {
                    job.Full = new Color32[count];
                    // Each row writes only its own slice of Full, so rows run in parallel without
                    // locks. A freshly built picture is written to disk for later runs.
                    Parallel.For(0, job.Side, new ParallelOptions { MaxDegreeOfParallelism = DetailOverlay.Threads }, row => BuildRow(job, row));
                    if (job.File != null)
                    {
                        Save(job);
                    }
                }
                double built = watch.Elapsed.TotalMilliseconds;
                byte[] fog = DetailOverlay.FogData;
                int side = DetailOverlay.DataSide;
                // Reuses the spare array when its size fits; cleared texels default to
                // transparent.
                if (job.Pixels == null || job.Pixels.Length != count)
                {
                    job.Pixels = new Color32[count];
                }
                else
                {
                    Array.Clear(job.Pixels, 0, count);
                }
                // With ShadeSame the shade arrays are left as they are and Finish does not upload
                // them.
                if (!job.ShadeSame)
                {
                    if (job.Shade == null || job.Shade.Length != count)
                    {
                        job.Shade = new Color32[count];
                    }
                    else
                    {
                        Array.Clear(job.Shade, 0, count);
                    }
                    if (job.SharedShade == null || job.SharedShade.Length != count)
                    {
                        job.SharedShade = new Color32[count];
                    }
                    else
                    {
                        Array.Clear(job.SharedShade, 0, count);
                    }
                }
                // Texels whose squared distance from the centre exceeds this, a radius of 10500,
                // are skipped and stay transparent.
                float edge = 1.1025e+08f;
                float[] heights = DetailOverlay.HeightData;
                Color32[] masks = DetailOverlay.MaskData;
                // The explored state picks the shown part of the full picture and the shades.
                Parallel.For(0, job.Side, new ParallelOptions { MaxDegreeOfParallelism = DetailOverlay.Threads }, row =>
                {
                    // Maps overlay rows to data rows: with 2048 data texels and side 1024, row 10
                    // reads data row 20.
                    int dataRow = Math.Min(side - 1, row * side / job.Side);
                    float z = (dataRow - side / 2f) * job.Pixel;
                    for (int column = 0; column < job.Side; column++)
                    {
                        int dataColumn = Math.Min(side - 1, column * side / job.Side);
                        int index = row * job.Side + column;
                        float x = (dataColumn - side / 2f) * job.Pixel;
                        if (x * x + z * z > edge)
                        {
                            continue;
                        }
                        // Without fog data every texel counts as unexplored.
                        byte explored = fog != null ? fog[dataRow * side + dataColumn] : (byte)0;
                        if (!job.ShadeSame)
                        {
                            // Shade texels start as transparent white, so unexplored land shows no
                            // shade here.
                            job.Shade[index] = job.SharedShade[index] = new Color32(255, 255, 255, 0);
                        }
                        if (explored != 0 && !job.ShadeSame)
                        {
                            byte cloud = 255;
                            if (job.Clouds != null)
                            {
                                // Cloud brightness is the brightest channel of the tiled cloud
                                // sample. Without clouds it is 255.
                                Color32 sample = job.Clouds[(int)(dataRow / CloudTexels * job.CloudSide) % job.CloudSide * job.CloudSide + (int)(dataColumn / CloudTexels * job.CloudSide) % job.CloudSide];
                                cloud = Math.Max(sample.r, Math.Max(sample.g, sample.b));
                            }
                            // Value 2 goes to the shared shade; any other nonzero value goes to
                            // the unexplored shade.
                            if (explored == 2)
                            {
                                job.SharedShade[index] = new Color32(cloud, cloud, cloud, 255);
                            }
                            else
                            {
                                job.Shade[index] = new Color32(cloud, cloud, cloud, 255);
                            }
                        }
                        // Hidden land is left transparent unless unexplored land is shown.
                        if (!job.ShowUnexplored && !ExplorerArea.Explored(explored, job.Shared))
                        {
                            job.Pixels[index] = default(Color32);
                        }
                        else
                        {
                            Color32 pixel = job.Full[index];
                            int data = dataRow * side + dataColumn;
                            // Mist needs a mask green above 12 and a point 1.8 above the ground
                            // outside MistClearings. Green 255 gives a tint alpha of 0.46.
                            if (job.Mist && masks[data].g > 12 && !MistClearings.Clear(x, heights[data] + 1.8f, z))
                            {
                                pixel = Over(pixel, new Color(0.67f, 0.64f, 0.7f, masks[data].g / 255f * 0.46f));
                            }
                            job.Pixels[index] = pixel;
                        }
                    }
                });
                // Time spent on the explored-state pass, separate from loading or building.
                job.FogMilliseconds = watch.Elapsed.TotalMilliseconds - built;
            }
            catch (Exception exception)
            {
                // Null Pixels tells Finish to drop this job without uploading.
                job.Pixels = null;
                if (!_warned)
                {
                    Plugin.Log.LogWarning("terrain overlay build failed: " + exception.Message);
                }
                _warned = true;
            }
            job.Milliseconds = watch.Elapsed.TotalMilliseconds;
            // Done is volatile and written last, so Finish sees the finished arrays once it reads
            // true.
            job.Done = true;
        }

        /// <summary>
        /// Colours one row of the full picture: a base from the chosen view, then contours,
        /// steepness, shallow water and heat laid over it with Over.
        /// </summary>
        private static void BuildRow(Job job, int row)
        {
            float[] h = DetailOverlay.HeightData;
            byte[] b = DetailOverlay.BiomeData;
            Color32[] m = DetailOverlay.MaskData;
            int side = DetailOverlay.DataSide;
            int dataRow = Math.Min(side - 1, row * side / job.Side);
            // Neighbour rows and columns are clamped at the data edge, which gives one-sided
            // slopes there.
            int north = Math.Max(0, dataRow - 1);
            int south = Math.Min(side - 1, dataRow + 1);
            float water = job.Water;
            float pixel = job.Pixel;
            // World size of one overlay texel, passed to SimplifiedTexel.
            float step = pixel * side / job.Side;
            float z = (dataRow - side / 2f) * pixel;
            float limit = 1.1025e+08f;
            for (int column = 0; column < job.Side; column++)
            {
                int dataColumn = Math.Min(side - 1, column * side / job.Side);
                int index = row * job.Side + column;
                int data = dataRow * side + dataColumn;
                float x = (dataColumn - side / 2f) * pixel;
                if (x * x + z * z > limit)
                {
                    job.Full[index] = default(Color32);
                    continue;
                }
                Color color = Color.clear;
                float height = h[data];
                float depth = water - height;
                int west = Math.Max(0, dataColumn - 1);
                int east = Math.Min(side - 1, dataColumn + 1);
                // Central difference: east height 12, west 8, pixel 4 gives (12-8)/(2*4) = 0.5
                // metres per metre.
                float dx = (h[dataRow * side + east] - h[dataRow * side + west]) / Math.Max(1f, (east - west) * pixel);
                float dz = (h[south * side + dataColumn] - h[north * side + dataColumn]) / Math.Max(1f, (south - north) * pixel);
                float steep = Mathf.Sqrt(dx * dx + dz * dz);
                // Hill shading: dx 0.5 and dz 0 give 0.92-0.095 = 0.825, clamped to 0.55..1.15.
                float light = Mathf.Clamp(0.92f - dx * 0.19f + dz * 0.16f, 0.55f, 1.15f);
                Color32 mask = m[data];
                int biome = b[data];
                // View 2 shades water from light to dark over 60 of depth, and land from low to
                // high over 220 of height, scaled by the hill shading. View 0 starts clear and
                // shows only the overlays.
                if (job.View == 2)
                {
                    color = depth > 0f
                        ? Color.Lerp(new Color(0.32f, 0.45f, 0.48f), new Color(0.14f, 0.24f, 0.29f), Mathf.Clamp01(depth / 60f))
                        : Color.Lerp(new Color(0.48f, 0.49f, 0.4f), new Color(0.93f, 0.91f, 0.83f), Mathf.Pow(Mathf.Clamp01((height - water) / 220f), 0.8f)) * light;
                    color.a = 0.97f;
                }
                else if (job.View == 1)
                {
                    color = DetailOverlay.BiomeColor(biome);
                    color.a = 0.86f;
                }
                else if (job.View == 3)
                {
                    color = DetailOverlay.SimplifiedTexel(biome, height, water, dx, dz, step, mask.r / 255f, job.LavaEdge && height >= water ? LavaDrawn(mask.b / 255f) : mask.b / 255f, x, z);
                }
                if (job.Contours && depth <= 0f)
                {
                    // Every fifth line is drawn darker.
                    float interval = job.ContourMeters;
                    // Interval 10 and 49.8 above water give along 4.98 and ledge 0.2. That draws a
                    // line if the ledge is under the margin, and a dark one because round(4.98) =
                    // 5.
                    float along = (height - water) / interval;
                    float ledge = Math.Abs(along - (float)Math.Round(along)) * interval;
                    float margin = Math.Min(interval * 0.2f, steep * pixel * 0.55f);
                    // Flat ground and anything within half an interval of the water are left
                    // unlined.
                    if (steep > 0.015f && along > 0.5f && ledge < margin)
                    {
                        color = Over(color, new Color(0.23f, 0.2f, 0.14f, (int)Math.Round(along) % 5 == 0 ? 0.65f : 0.35f));
                    }
                }
                if (job.Steep && depth <= 0f)
                {
                    // With MaxSlope 40, 25 degrees gets SlopeColor and 45 degrees gets SteepColor.
                    float degrees = Mathf.Atan(steep) * Mathf.Rad2Deg;
                    if (degrees > job.MaxSlope * 0.5f)
                    {
                        color = Over(color, degrees > job.MaxSlope ? SteepColor : SlopeColor);
                    }
                }
                if (job.Shallows && biome != 2)
                {
                    // Depth comes from FineTerrain when it has a value near this point, and
                    // otherwise from the coarse heights.
                    color = Over(color, DepthColor(FineDepth(x, z, water, depth), job.Danger, job.Warning));
                }
                // Mask blue holds the lava strength. On land it is sharpened by LavaDrawn when
                // LavaEdge is on.
                float boil = mask.b / 255f;
                if (job.LavaEdge && depth <= 0f)
                {
                    boil = LavaDrawn(boil);
                }
                if (job.Heat && boil > 0.1f)
                {
                    // In view 3, land lava reaches the picture only through SimplifiedTexel's
                    // argument, so the tint is laid only over water there.
                    if (depth > 0f || job.View != 3)
                    {
                        color = Over(color, depth > 0f ? new Color(BoilingColor.r, BoilingColor.g, BoilingColor.b, boil * 0.45f) : new Color(0.8f, 0.29f, 0.1f, boil * 0.62f));
                    }
                }
                job.Full[index] = color;
            }
        }

        /// <summary>
        /// Main-thread half of a build. It takes a finished job, uploads its arrays, keeps them as
        /// spares, stores its full picture in memory and raises Version.
        /// </summary>
        private static void Finish(Minimap map)
        {
            Job job = _job;
            if (job == null || !job.Done)
            {
                return;
            }
            _job = null;
            if (job.Pixels == null)
            {
                return;
            }
            // Textures are recreated at the new side, and the large-map layers are pointed at them
            // again.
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
                if (_sharedShade != null)
                {
                    UnityEngine.Object.Destroy(_sharedShade);
                }
                _side = job.Side;
                _texture = NewTexture();
                _shade = NewTexture();
                _sharedShade = NewTexture();
                _terrain.texture = _texture;
                _fog.texture = _shade;
                _shared.texture = _sharedShade;
            }
            // Uploads raw pixel data without mipmaps; the array length must equal side squared.
            _texture.SetPixelData(job.Pixels, 0, 0);
            _texture.Apply(false);
            if (!job.ShadeSame)
            {
                _shade.SetPixelData(job.Shade, 0, 0);
                _shade.Apply(false);
                _sharedShade.SetPixelData(job.SharedShade, 0, 0);
                _sharedShade.Apply(false);
                _shadeKey = job.ShadeKey;
                ShadeUploads++;
            }
            // The uploaded arrays become spares for the next Begin.
            _sparePixels = job.Pixels;
            _spareShade = job.Shade;
            _spareShared = job.SharedShade;
            // The newest full pictures stay in memory, the oldest is dropped.
            if (_memoryKey != null && !Memory.ContainsKey(_memoryKey))
            {
                // Entries are ordered by insertion, not by later hits.
                Memory[_memoryKey] = job.Full;
                MemoryOrder.Insert(0, _memoryKey);
                if (MemoryOrder.Count > MemoryPictures)
                {
                    Memory.Remove(MemoryOrder[MemoryOrder.Count - 1]);
                    MemoryOrder.RemoveAt(MemoryOrder.Count - 1);
                }
            }
            // Raising Version lets the layers show and Ready report the build.
            Version++;
            // Reassigns the large map shader's _FogTex from Reveal.Fog after each upload.
            MapAccess.LargeShader.Invoke(map).SetTexture("_FogTex", Reveal.Fog(map));
            if (Plugin.LogCounters.Value)
            {
                Plugin.Log.LogInfo("terrain overlays ready, " + job.Side + " px, view " + job.View + ", contours " + job.Contours + ", mist " + job.Mist
                    + ", shallow water " + job.Shallows + ", " + job.Milliseconds.ToString("F0") + " ms on a background thread (explored state "
                    + job.FogMilliseconds.ToString("F0") + " ms)" + (job.Loaded ? ", from the cache" : "")
                    + (job.ShadeSame ? ", shade unchanged" : ""));
            }
        }

        /// <summary>
        /// Writes Full as RGBA bytes, then keeps only the DiskPictures newest terrain files by last
        /// write time.
        /// </summary>
        private static void Save(Job job)
        {
            byte[] buffer = new byte[job.Full.Length * 4];
            int at = 0;
            int w = 0;
            while (at < job.Full.Length)
            {
                Color32 c = job.Full[at];
                buffer[w] = c.r;
                buffer[w + 1] = c.g;
                buffer[w + 2] = c.b;
                buffer[w + 3] = c.a;
                at++;
                w = w + 4;
            }
            File.WriteAllBytes(job.File, buffer);
            FileInfo[] files = new DirectoryInfo(Path.GetDirectoryName(job.File)).GetFiles("terrain_*.bin");
            if (files.Length <= DiskPictures)
            {
                return;
            }
            // Sorts newest first, so indices from DiskPictures on are the oldest files.
            Array.Sort(files, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
            for (int old = DiskPictures; old < files.Length; old++)
            {
                files[old].Delete();
            }
        }

        private static Texture2D NewTexture()
        {
            Texture2D t = new Texture2D(_side, _side, TextureFormat.RGBA32, false);
            // Clamp keeps bilinear filtering from blending opposite edges.
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            return t;
        }

        /// <summary>
        /// Rounds to the nearest even coordinate: x 3.1 gives round(1.55) = 2, so 4. Falls back to
        /// the given depth when FineTerrain has no value.
        /// </summary>
        internal static float FineDepth(float x, float z, float water, float depth)
        {
            int xx = 2 * (int)Math.Round(x / 2f);
            int zz = 2 * (int)Math.Round(z / 2f);
            float surface;
            if (!FineTerrain.TryBase(xx, zz, out surface))
            {
                return depth;
            }
            return water - surface;
        }

        /// <summary>
        /// With danger 2 and warning 4, depth 1 gives red, 3 gives yellow, and 0 or 5 gives
        /// transparent.
        /// </summary>
        internal static Color32 DepthColor(float depth, float danger, float warning)
        {
            warning = Math.Max(warning, danger);
            if (depth <= 0 || depth >= warning)
            {
                return new Color32((byte)0, (byte)0, (byte)0, (byte)0);
            }
            return depth < danger ? new Color32((byte)196, (byte)52, (byte)40, (byte)165) : new Color32((byte)232, (byte)206, (byte)72, (byte)135);
        }

        /// <summary>
        /// Standard alpha compositing: black at alpha 0.5 over opaque white gives alpha 1 and grey
        /// 0.5. Two transparent colours give clear.
        /// </summary>
        internal static Color Over(Color below, Color above)
        {
            float alpha = above.a + below.a * (1f - above.a);
            if (alpha <= 0f)
            {
                return Color.clear;
            }
            return new Color((above.r * above.a + below.r * below.a * (1f - above.a)) / alpha, (above.g * above.a + below.g * below.a * (1f - above.a)) / alpha, (above.b * above.a + below.b * below.a * (1f - above.a)) / alpha, alpha);
        }

        /// <summary>
        /// Settings snapshot, buffers and results for one build. It is written by Begin, then by
        /// the worker, and read by Finish after Done.
        /// </summary>
        private sealed class Job
        {
            internal string Key;
            internal string File;
            internal int Side;
            internal int View;
            internal float Pixel;
            internal float Water;
            internal float ContourMeters;
            internal float Danger;
            internal float Warning;
            internal float MaxSlope;
            internal bool Contours;
            internal bool Mist;
            internal bool Steep;
            internal bool Shallows;
            internal bool Heat;
            internal bool ShowUnexplored;
            internal bool Shared;
            internal bool LavaEdge;
            internal Color32[] Full;
            internal Color32[] Pixels;
            internal Color32[] Shade;
            internal Color32[] SharedShade;
            internal Color32[] Clouds;
            internal string ShadeKey;
            internal bool ShadeSame;
            internal int CloudSide;
            /// <summary>
            /// Volatile, so the main thread sees the flag only after the worker's writes before it.
            /// </summary>
            internal volatile bool Done;
            internal double Milliseconds;
            internal double FogMilliseconds;
            internal bool Loaded;
        }
    }
}
