/*
 * Draws the World tab: the game's large map under three more full-size pictures (the terrain
 * overlay, an unexplored shade and a dot layer). The layers are built on the first Show that finds
 * a map. Draw paints searched places, pins, known marks, portal links, the route, the picked
 * result and the player into one colour buffer, then uploads it as the dot texture. Frame keeps
 * the terrain and shade current and calls Draw again only when a watched version number or the
 * visible route object changes. A click on the map becomes a world point, which the Route button
 * hands to the navigator.
 */
namespace ValheimNavigator;

using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// A built in map of the whole world on a tab of its own. It shows Valheim's
/// own map picture, with the terrain, the unexplored shade and a picture of
/// dots for searched places, pins, portals and the route laid over it.
/// </summary>
internal sealed class OverviewPage : Page
{
    /// <summary>
    /// Width and height in pixels of every layer and of the dot texture, so one dot pixel is one
    /// page unit.
    /// </summary>
    private const int Side = 316;
    private const int DotRadius = 1;
    private const int MarkRadius = 3;
    private const float Zoom = 1f;
    private const float PixelSizeBase = 200f;

    private RawImage _map;
    private RawImage _dots;
    private RawImage _terrain;
    private RawImage _fog;
    private NavSearch _route;
    /// <summary>
    /// These start at -1. A missing route also reads as -1, so with no route that comparison alone
    /// does not trigger a redraw.
    /// </summary>
    private int _overlayVersion = -1;
    private int _routeVersion = -1;
    private int _knownVersion = -1;
    private int _portalVersion = -1;
    private Vector3? _picked;
    private Texture2D _dotTexture;
    private Color32[] _buffer;
    private Material _material;
    private TMP_Text _note;
    /// <summary>
    /// Latched by any exception in Show, after which Show returns at once.
    /// </summary>
    private bool _failed;

    internal override string Title => "World";

    internal override void Build(Transform parent)
    {
        _note = Ui.Label(parent, "Note", 0, 324, 316, 130, 15, TextAlignmentOptions.TopLeft, Ui.Dim);
        _note.textWrappingMode = TextWrappingModes.Normal;

        // Does nothing until a click has stored a point. Otherwise it targets the point, switches
        // the panel to the route tab and starts navigation.
        Ui.Tag(parent, "Route", "Route to clicked point", 0, 462, 316, 30, 15, TextAlignmentOptions.Center, () =>
        {
            if (_picked == null) return;
            Navigator.SetTarget(_picked.Value, "World map point");
            Panel.OpenRoute();
            Navigator.Start();
        }, out _);

        Ui.Tag(parent, "ViewControls", "Terrain and sailing controls", 0, 500, 316, 30, 14, TextAlignmentOptions.Center, Panel.OpenSettings, out _);
    }

    internal override void Show()
    {
        if (_failed) return;
        var map = Minimap.instance;
        if (map == null) return;
        try
        {
            // Create runs once, and must come before the material settings below because it makes
            // _material.
            if (_map == null) Create(map);
            _material.SetTexture("_FogTex", Reveal.Fog(map));
            _material.SetFloat("_zoom", Zoom);
            _material.SetFloat("_pixelSize", PixelSizeBase);
            _material.SetVector("_mapCenter", Vector4.zero);

            Draw(map);
            Frame();
        }
        catch (Exception e)
        {
            _failed = true;
            _note.text = "The overview is not available.";
            Plugin.Log.LogWarning("could not build the overview: " + e.Message);
        }
    }

    private void Create(Minimap map)
    {
        _material = new Material(MapAccess.LargeShader(map));

        _map = Layer("World", 0);
        _map.material = _material;
        // Falls back to m_mapTexture when the large map image or its texture is missing.
        _map.texture = map.m_mapImageLarge != null && map.m_mapImageLarge.texture != null
            ? map.m_mapImageLarge.texture : map.m_mapTexture;
        _map.uvRect = new Rect(0, 0, 1, 1);

        // Only this layer gets clicks, since the three layers above it turn raycastTarget off.
        var click = _map.gameObject.AddComponent<OverviewClick>();
        click.Clicked = Clicked;

        // Point filtering keeps single-pixel dots sharp, and the false argument leaves out
        // mipmaps.
        _dotTexture = new Texture2D(Side, Side, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp
        };
        _buffer = new Color32[Side * Side];

        // Unexplored ground is shown blank in the game, so where the map
        // carries its own terrain picture it is drawn back in, darkened by
        // the same shade everything unvisited is under.
        _terrain = Layer("Terrain", 1);
        _terrain.raycastTarget = false;

        _fog = Layer("Shade", 2);
        _fog.raycastTarget = false;

        _dots = Layer("Dots", 3);
        _dots.texture = _dotTexture;
        _dots.raycastTarget = false;
    }

    private RawImage Layer(string name, int order)
    {
        var layer = new GameObject(name, typeof(RectTransform), typeof(RawImage));
        Ui.Place(layer, Root.transform, 0, 0, Side, Side);
        // Later siblings draw on top, so the map is at the bottom and the dots are drawn last.
        layer.transform.SetSiblingIndex(order);
        return layer.GetComponent<RawImage>();
    }

    /// <summary>
    /// Turns a world x/z into a texture pixel by dividing by the map's metres per pixel and
    /// shifting by half the texture. For example, x = 0 gives (0 + size/2) / size * 316 = 158, the
    /// middle. The int cast truncates toward zero, so a result between -1 and 0 still counts as
    /// pixel 0.
    /// </summary>
    private static bool Pixel(Minimap map, float x, float z, out int px, out int py)
    {
        float size = map.m_textureSize;
        px = (int)(((x / map.m_pixelSize + size / 2f) / size) * Side);
        py = (int)(((z / map.m_pixelSize + size / 2f) / size) * Side);
        return px >= 0 && py >= 0 && px < Side && py < Side;
    }

    /// <summary>
    /// Fills a clamped square 2r+1 pixels wide, so radius 0 is a single pixel. Later calls
    /// overwrite earlier ones, which is why the drawing order below decides what shows on top.
    /// </summary>
    private void Blob(int cx, int cy, int radius, Color32 color)
    {
        for (int y = Math.Max(0, cy - radius); y <= Math.Min(Side - 1, cy + radius); y++)
        {
            for (int x = Math.Max(0, cx - radius); x <= Math.Min(Side - 1, cx + radius); x++)
                _buffer[y * Side + x] = color;
        }
    }

    private void Draw(Minimap map)
    {
        // Cleared to all-zero colours, which are fully transparent, so only what is drawn this
        // pass shows.
        Array.Clear(_buffer, 0, _buffer.Length);
        int plotted = 0;
        if (Session.Ready)
        {
            foreach (var kind in Session.Kinds.Values)
            {
                if (!Settings.KindOn(kind)) continue;
                var color = Ui.DotColor(kind.Category);
                var soft = new Color32(color.r, color.g, color.b, 70);
                foreach (var entry in kind.Items)
                {
                    // Filter 0 shows every entry, 1 only placed ones, and any other value only
                    // entries that are not placed.
                    if (Settings.SpawnFilter.Value != 0 && entry.Placed != (Settings.SpawnFilter.Value == 1)) continue;
                    if (!Pixel(map, entry.X, entry.Z, out int px, out int py)) continue;
                    // Entries marked done keep their colour but drop to alpha 70.
                    Blob(px, py, DotRadius, entry.Done ? soft : color);
                    plotted++;
                }
            }
        }

        var found = Session.Last;

        if (Settings.SearchPins.Value && MapAccess.Pins(map) != null)
        {
            foreach (var pin in MapAccess.Pins(map))
            {
                // Pins without m_save are left out.
                if (!pin.m_save) continue;
                if (!Pixel(map, pin.m_pos.x, pin.m_pos.z, out int px, out int py)) continue;
                Blob(px, py, DotRadius, new Color32(229, 221, 197, 230));
            }
        }

        if (KnownWorld.Enabled)
        {
            foreach (var mark in KnownWorld.Marks)
            {
                if (!KnownWorld.Visible(mark)) continue;
                if (!Pixel(map, mark.X, mark.Z, out int px, out int py)) continue;
                Blob(px, py, DotRadius, KnownWorld.Color(mark));
            }
        }

        if (Settings.PortalsOn.Value && Settings.PortalLines.Value)
        {
            Portals.Refresh(Settings.PortalSeconds.Value);
            // Holds the last portal seen with each tag, so a later portal with the same tag is
            // joined to it.
            var linked = new System.Collections.Generic.Dictionary<string, PortalInfo>();
            foreach (var portal in Portals.List)
            {
                if (!Pixel(map, portal.X, portal.Z, out int px, out int py)) continue;
                if (!string.IsNullOrEmpty(portal.Tag) && linked.TryGetValue(portal.Tag, out var other)
                    && Pixel(map, other.X, other.Z, out int qx, out int qy))
                {
                    // Step count is the larger axis distance, at least 1 to avoid dividing by
                    // zero. From (10,10) to (16,13) that gives 6 steps and 7 points.
                    int steps = Math.Max(1, Math.Max(Math.Abs(px - qx), Math.Abs(py - qy)));
                    for (int step = 0; step <= steps; step++)
                    {
                        // Draws three steps and skips three, which makes the line dashed.
                        if (step % 6 >= 3) continue;
                        Blob(qx + ((px - qx) * step) / steps, qy + ((py - qy) * step) / steps,
                            0, new Color32(174, 157, 177, 88));
                    }
                }
                // Stored after the line is drawn, so a third portal with the same tag links to the
                // second, not the first.
                if (!string.IsNullOrEmpty(portal.Tag)) linked[portal.Tag] = portal;
                Blob(px, py, DotRadius, new Color32(174, 157, 177, 58));
            }
        }

        var route = Navigator.Visible;
        // Unfinished or cancelled routes draw nothing.
        if (route != null && route.Finished && !route.Cancelled)
        {
            for (int leg = 1; leg < route.Points.Count; leg++)
            {
                var a = route.Points[leg - 1];
                var b = route.Points[leg];
                // A leg is skipped when its end point has Mode 2.
                if (b.Mode == 2) continue;
                if (!Pixel(map, a.X, a.Z, out int x0, out int y0)) continue;
                if (!Pixel(map, b.X, b.Z, out int x1, out int y1)) continue;
                int steps = Math.Max(1, Math.Max(Math.Abs(x1 - x0), Math.Abs(y1 - y0)));
                var color = Layers.RouteColor(a, b);
                for (int step = 0; step <= steps; step++)
                    Blob(x0 + ((x1 - x0) * step) / steps, y0 + ((y1 - y0) * step) / steps, 0, color);
            }
        }

        if (found != null && Pixel(map, found.Entry.X, found.Entry.Z, out int fx, out int fy))
            Blob(fx, fy, MarkRadius, new Color32(255, 200, 40, 255));

        // The player last, so it is never coloured over.
        var player = Session.PlayerPosition();
        if (player != null && Pixel(map, player.Value.x, player.Value.z, out int qx2, out int qy2))
            Blob(qx2, qy2, MarkRadius, new Color32(255, 255, 255, 255));

        // The buffer only reaches the screen after SetPixels32 and Apply.
        _dotTexture.SetPixels32(_buffer);
        _dotTexture.Apply(false);

        _note.text = (plotted == 0
            ? "Switch categories on in the Layers tab to see their places here. "
            : plotted + " places shown. ")
            + "White is you, gold is the picked result. Click the map to center the large map there.";
    }

    private void Clicked(PointerEventData data)
    {
        var map = Minimap.instance;
        if (map == null || _map == null) return;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                (RectTransform)_map.transform, data.position, data.pressEventCamera, out var local)) return;

        // This assumes local x runs from 0 at the left edge and local y from -Side at the bottom
        // to 0 at the top, so both map to 0..1. A local point of (158, -158) gives u = v = 0.5.
        float u = local.x / Side;
        float v = (local.y + Side) / Side;
        if (u < 0 || u > 1 || v < 0 || v > 1) return;

        float size = map.m_textureSize;
        // This is the inverse of Pixel. u = 0.5 gives world x = 0.
        var world = new Vector3((u * size - size / 2) * map.m_pixelSize, 0, (v * size - size / 2) * map.m_pixelSize);
        _picked = world;

        // The click is passed on to the big map, which shows the point.
        map.ShowPointOnMap(world);
        _note.text = $"Picked x {world.x:F0}, z {world.z:F0}. Press Route below.";
    }

    internal override void Frame()
    {
        // Before Create has run there are no layers to update.
        if (_terrain == null) return;

        _terrain.texture = TerrainOverlay.Texture;
        _terrain.gameObject.SetActive(TerrainOverlay.Active);
        // Unexplored ground is drawn blank by the game, so the same shading
        // - and the Fog tint setting - is put over it here too.
        _fog.texture = TerrainOverlay.Shade;
        // A fixed dark tint whose alpha comes from the FogTint setting.
        _fog.color = new Color(0.13f, 0.12f, 0.10f, Settings.FogTint.Value);
        _fog.gameObject.SetActive(Settings.ShowUnexplored.Value);
        _material.SetTexture("_FogTex", Reveal.Fog(Minimap.instance));

        // Rebuilt when what is in it changes - not only when the page is
        // opened again, so what is drawn always matches the current selection.
        int routeVersion = Navigator.Visible?.Version ?? -1;
        // ReferenceEquals catches a new route object even when its version number matches the old
        // one.
        bool dirty = _overlayVersion != TerrainOverlay.Version
            || _routeVersion != routeVersion
            || _knownVersion != KnownWorld.Version
            || _portalVersion != Portals.Version
            || !ReferenceEquals(_route, Navigator.Visible);
        if (dirty)
        {
            // The versions are stored before Draw, so the next Frame skips drawing until something
            // changes again.
            _overlayVersion = TerrainOverlay.Version;
            _routeVersion = routeVersion;
            _knownVersion = KnownWorld.Version;
            _portalVersion = Portals.Version;
            _route = Navigator.Visible;
            Draw(Minimap.instance);
        }
    }
}
