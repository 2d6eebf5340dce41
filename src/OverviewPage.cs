using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimNavigator
{
    // The whole world, drawn by the game's own overview shader with the world centered and a fixed
    // pixel size. On top of it go the terrain overlay, the unexplored and shared shades, and the mod's
    // own layer: the index's places, the saved pins, the known marks, the portals, the route, the
    // picked result and the player. A click picks a point that can be routed to.
    internal sealed class OverviewPage : Page
    {
        private const int Side = 316;       // the map's size on the panel, in pixels
        private const int DotRadius = 1;    // one place
        private const int MarkRadius = 3;   // the picked result and the player
        private const float Zoom = 1f;      // the whole texture, which is the stock overview's zoom
        private const float PixelSizeBase = 200f;

        private RawImage _map;              // the overview image
        private RawImage _dots;             // the mod's own: places, pins, portals and the route
        private RawImage _terrain;          // the terrain overlay
        private RawImage _fog;              // the unexplored-world shade
        private RawImage _shared;           // the shared map's shade
        private Texture2D _dotTexture;      // Side x Side
        private Color32[] _buffer;
        private Material _material;         // the overview shader, with the world's textures looked up off the game's own
        private NavSearch _route;           // so the route is drawn again when it changes
        private Vector3? _picked;           // where the player clicked
        private TMP_Text _note;
        private bool _failed;

        internal override string Title { get => "World"; }

        internal override void Build(Transform parent)
        {
            // Wraps, because the note holds both the count and the hints.
            _note = Ui.Label(parent, "Note", 0f, 324f, 316f, 130f, 15f, TextAlignmentOptions.TopLeft, Ui.Dim);
            _note.textWrappingMode = TextWrappingModes.Normal;

            // What the note promises below is one press, so it has to be there.
            TMP_Text label;
            Ui.Tag(parent, "Route", "Route to clicked point", 0f, 462f, 316f, 30f, 15f, TextAlignmentOptions.CenterGeoAligned, () =>
            {
                // Does nothing until a point has been clicked.
                if (!_picked.HasValue) return;
                Navigator.SetTarget(_picked.Value, "World map point");
                Panel.OpenRoute();
                Navigator.Start();
            }, out label);
            Ui.Tag(parent, "ViewControls", "Terrain and sailing controls", 0f, 500f, 316f, 30f, 14f, TextAlignmentOptions.CenterGeoAligned, Panel.OpenSettings, out label);
        }

        internal override void Show()
        {
            if (_failed) return;
            Minimap map = Minimap.instance;
            if (map == null) return;
            try
            {
                // Built once, on the first show. Later shows only refresh the textures and
                // settings.
                if (_map == null) Create(map);
                _material.SetTexture("_FogTex", Reveal.Fog(map));
                Material game = MapAccess.LargeShader(map);
                if (game != null)
                {
                    // Only these textures are taken over, and only where both materials have them.
                    string[] keep = { "_MainTex", "_MaskTex", "_HeightTex" };
                    foreach (string name in keep)
                        if (game.HasProperty(name) && _material.HasProperty(name))
                            _material.SetTexture(name, game.GetTexture(name));
                }
                // Zoom 1 and a zero center show the whole texture. Pixel and Clicked both assume
                // the full world spans the 316 pixels, so dots and clicks stay in line only while
                // this holds.
                _material.SetFloat("_zoom", Zoom);
                _material.SetFloat("_pixelSize", PixelSizeBase);
                _material.SetVector("_mapCenter", Vector4.zero);
                Draw(map);
                Frame();
            }
            catch (Exception ex)
            {
                // Once set, every later Show returns at once and the note keeps this message.
                _failed = true;
                _note.text = "The overview is not available.";
                Plugin.Log.LogWarning("could not build the overview: " + ex.Message);
            }
        }

        private void Create(Minimap map)
        {
            // A copy of the game's material, so setting its zoom, center and textures leaves the
            // game's own large map as it was.
            _material = new Material(MapAccess.LargeShader(map));
            _map = Layer("World", 0);
            _map.material = _material;
            // Prefers the large map image's texture and falls back to the map texture when there
            // is none.
            _map.texture = map.m_mapImageLarge != null && map.m_mapImageLarge.texture != null ? map.m_mapImageLarge.texture : map.m_mapTexture;
            _map.uvRect = new Rect(0f, 0f, 1f, 1f);
            // Clicks are caught on the bottom layer, so every layer above has to let rays through.
            _map.gameObject.AddComponent<OverviewClick>().Clicked = Clicked;

            _dotTexture = new Texture2D(Side, Side, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            _buffer = new Color32[Side * Side];
            _terrain = Layer("Terrain", 1);
            // Off so the click reaches the World layer beneath.
            _terrain.raycastTarget = false;
            _fog = Layer("Shade", 2);
            _fog.raycastTarget = false;
            _shared = Layer("SharedShade", 3);
            _shared.raycastTarget = false;
            _dots = Layer("Dots", 4);               // then the places, on top
            _dots.texture = _dotTexture;
            _dots.raycastTarget = false;
        }

        private RawImage Layer(string name, int order)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(RawImage));
            Ui.Place(go, Root.transform, 0f, 0f, Side, Side);
            // The order sets stacking: the world at 0 is at the bottom and the dots at 4 are on
            // top.
            go.transform.SetSiblingIndex(order);
            return go.GetComponent<RawImage>();
        }

        // A point in world units to a pixel on the 316x316 map, with +z north; false if it's
        // off the world.
        private static bool Pixel(Minimap map, float x, float z, out int px, out int py)
        {
            // The world's origin lands in the middle: x = 0 gives (0 + t/2) / t * 316 = 158. Rows
            // count up from the texture's bottom, so +z is drawn upward.
            float t = map.m_textureSize;
            px = (int)(((x / map.m_pixelSize) + t / 2f) / t * Side);
            py = (int)(((z / map.m_pixelSize) + t / 2f) / t * Side);
            // Points outside the world's texture give false, so callers skip them rather than
            // clamp them to the edge.
            return px >= 0 && py >= 0 && px < Side && py < Side;
        }

        // One radius of square to a pixel. Fine for these.
        private void Blob(int cx, int cy, int radius, Color32 color)
        {
            // The square is clipped to the map. Radius 0 is one pixel, 1 is 3x3 and 3 is 7x7. It
            // overwrites rather than blends, so whatever is drawn later ends up on top.
            for (int y = Math.Max(0, cy - radius); y <= Math.Min(Side - 1, cy + radius); y++)
                for (int x = Math.Max(0, cx - radius); x <= Math.Min(Side - 1, cx + radius); x++)
                    _buffer[y * Side + x] = color;
        }

        private void Draw(Minimap map)
        {
            // Clears to transparent, so places, pins or a route no longer wanted vanish instead of
            // lingering from the last draw.
            Array.Clear(_buffer, 0, _buffer.Length);

            int placed = 0;
            // The index, as the category's own color, fainter once it's been done, where it's visible.
            if (Session.Ready)
                foreach (KindData kind in Session.Kinds.Values)
                {
                    if (!Settings.KindOn(kind)) continue;
                    Color32 on = Ui.DotColor(kind.Category);
                    Color32 off = new Color32(on.r, on.g, on.b, 70);
                    foreach (Entry item in kind.Items)
                    {
                        // A filter of 0 shows everything, 1 only placed items and any other value
                        // only unplaced ones.
                        if (Settings.SpawnFilter.Value != 0 && item.Placed != (Settings.SpawnFilter.Value == 1)) continue;
                        if (!ExplorerArea.Visible(item.X, item.Z)) continue;
                        if (!Pixel(map, item.X, item.Z, out int px, out int py)) continue;
                        Blob(px, py, DotRadius, item.Done ? off : on);
                        placed++;
                    }
                }

            // The large map's saved pins.
            Found last = Session.Last;
            if (Settings.SearchPins.Value && MapAccess.Pins(map) != null)
            {
                foreach (Minimap.PinData pin in MapAccess.Pins(map))
                {
                    // Only pins saved with the map are drawn.
                    if (!pin.m_save || !Pixel(map, pin.m_pos.x, pin.m_pos.z, out int px, out int py)) continue;
                    Blob(px, py, DotRadius, new Color32(229, 221, 197, 230));
                }
            }

            if (KnownWorld.Enabled)
                foreach (KnownMark mark in KnownWorld.Marks)
                {
                    if (!KnownWorld.Visible(mark) || !Pixel(map, mark.X, mark.Z, out int px, out int py)) continue;
                    Blob(px, py, DotRadius, KnownWorld.Color(mark));
                }

            if (Settings.PortalsOn.Value && Settings.PortalLines.Value)
            {
                Portals.Refresh(Settings.PortalSeconds.Value);
                Dictionary<string, PortalInfo> seen = new Dictionary<string, PortalInfo>();
                foreach (PortalInfo portal in Portals.List)
                {
                    if (!Pixel(map, portal.X, portal.Z, out int px, out int py)) continue;
                    // A tagged portal is joined to the latest earlier portal with the same tag, so
                    // three with one tag draw two lines, first to second and second to third.
                    if (!string.IsNullOrEmpty(portal.Tag) && seen.TryGetValue(portal.Tag, out PortalInfo other) && Pixel(map, other.X, other.Z, out int tx, out int ty))
                    {
                        // One step per pixel of the longer axis. The floor of 1 avoids dividing by
                        // zero when both ends fall on the same pixel.
                        int n = Math.Max(1, Math.Max(Math.Abs(px - tx), Math.Abs(py - ty)));
                        for (int i = 0; i <= n; i++)
                            if (i % 6 < 3) Blob(tx + (px - tx) * i / n, ty + (py - ty) * i / n, 0,
                                new Color32(0xAE, 0x9D, 0xB1, 88));
                    }
                    if (!string.IsNullOrEmpty(portal.Tag)) seen[portal.Tag] = portal;
                    Blob(px, py, DotRadius, new Color32(0xAE, 0x9D, 0xB1, 58));
                }
            }

            // The route as lines, leaving out the jumps through portals.
            NavSearch route = Navigator.Visible;
            if (route != null && route.Finished && !route.Cancelled)
                for (int i = 1; i < route.Points.Count; i++)
                {
                    NavPoint from = route.Points[i - 1];
                    NavPoint to = route.Points[i];
                    // A step into a portal is the jump itself, so no line is drawn across the map
                    // for it.
                    if (to.Mode == NavMode.Portal) continue;
                    if (!Pixel(map, from.X, from.Z, out int ax, out int ay) || !Pixel(map, to.X, to.Z, out int bx, out int by)) continue;
                    int n = Math.Max(1, Math.Max(Math.Abs(bx - ax), Math.Abs(by - ay)));
                    Color32 color = Layers.RouteColor(from, to);
                    for (int j = 0; j <= n; j++) Blob(ax + (bx - ax) * j / n, ay + (by - ay) * j / n, 0, color);
                }

            // The picked result and the player come last, so nothing covers them.
            if (last != null && Pixel(map, last.Entry.X, last.Entry.Z, out int ex, out int ey))
                Blob(ex, ey, MarkRadius, new Color32(255, 200, 40, 255));
            Vector3? me = Session.PlayerPosition();
            if (me.HasValue && Pixel(map, me.Value.x, me.Value.z, out int x2, out int y2))
                Blob(x2, y2, MarkRadius, new Color32(255, 255, 255, 255));

            _dotTexture.SetPixelData(_buffer, 0);
            _dotTexture.Apply(false);
            _note.text = (placed == 0 ? "Switch categories on in the Layers tab to see their places here. " : placed + " places shown. ")
                + "White is you, gold is the picked result. Click the map to center the large map there.";
        }

        // Screen to a point in the world, with +z north, which is what the navigator's targets are in,
        // and then to the map ShowPointOnMap moves, so what it's left on is the point itself.
        private void Clicked(PointerEventData data)
        {
            Minimap map = Minimap.instance;
            if (map == null || _map == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_map.transform as RectTransform, data.position, data.pressEventCamera, out Vector2 local)) return;
            // The formula takes local y to run from -316 at the bottom to 0 at the top. A click at
            // local (158, -158) gives 0.5, 0.5 and so the world origin.
            float x = local.x / Side;
            float z = (local.y + Side) / Side;
            if (x < 0f || x > 1f || z < 0f || z > 1f) return;
            float t = map.m_textureSize;
            // The inverse of Pixel: 0.5 gives (t/2 - t/2) * pixelSize = 0.
            _picked = new Vector3((x * t - t / 2f) * map.m_pixelSize, 0f, (z * t - t / 2f) * map.m_pixelSize);
            map.ShowPointOnMap(_picked.Value);
            _note.text = "Picked x " + _picked.Value.x.ToString("F0") + ", z " + _picked.Value.z.ToString("F0") + ". Press Route below.";
        }

        // The overlays the terrain toggle and unexplored fog want, looked at again each time, and the
        // places drawn again when the overlay, the route, the known marks or the portals have changed.
        internal override void Frame()
        {
            // Null until Create has run.
            if (_terrain == null) return;
            _terrain.texture = TerrainOverlay.Texture;
            _terrain.gameObject.SetActive(TerrainOverlay.Active);
            _fog.texture = TerrainOverlay.Shade;
            _fog.color = TerrainOverlay.ShadeColor;
            _fog.gameObject.SetActive(Settings.UnexploredShown);
            _shared.texture = TerrainOverlay.SharedShade;
            _shared.color = TerrainOverlay.SharedColor;
            // The shared shade is shown only when it has a texture and the terrain overlay or the
            // unexplored shade is up too.
            _shared.gameObject.SetActive(TerrainOverlay.SharedShown && (TerrainOverlay.Active || Settings.UnexploredShown) && TerrainOverlay.SharedShade != null);
            _material.SetTexture("_FogTex", Reveal.Fog(Minimap.instance));
            // The shared map's fade, as the game's own material has it.
            Material game = MapAccess.LargeShader(Minimap.instance);
            if (game != null && game.HasProperty("_SharedFade")) _material.SetFloat("_SharedFade", game.GetFloat("_SharedFade"));
            int routeVersion = Navigator.Visible?.Version ?? -1;
            // The reference check catches a different search replacing the visible one even when
            // its version number matches.
            if (_overlayVersion != TerrainOverlay.Version || _routeVersion != routeVersion || _knownVersion != KnownWorld.Version || _portalVersion != Portals.Version || _route != Navigator.Visible)
            {
                _overlayVersion = TerrainOverlay.Version;
                _routeVersion = routeVersion;
                _knownVersion = KnownWorld.Version;
                _portalVersion = Portals.Version;
                _route = Navigator.Visible;
                Draw(Minimap.instance);
            }
        }

        // What the page's places were last drawn for, so the frame draws them again when any of it
        // has changed.
        private int _overlayVersion = -1;
        private int _routeVersion = -1;
        private int _knownVersion = -1;
        private int _portalVersion = -1;
    }
}
