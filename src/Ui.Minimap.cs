/*
 * Draws the navigator's visible route on the small minimap. It adds a MarkerGraphic inside a
 * RectMask2D child stretched over the minimap's RawImage. Frame shows or hides that layer, and it
 * rebuilds the geometry only when the route object, its Version, the image's uvRect or the layer's
 * size has changed since the last draw. Draw maps world X/Z into layer coordinates through the
 * map's world extent and the visible uvRect, and clips segments to the layer. Points whose Mode is
 * 2 become dots instead of segments. Exceptions are swallowed, and only the first is logged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNavigator
{
    // the route drawn on the vanilla small minimap
    internal static class MiniRoute
    {
        private const float LineWidth = 2.5f;
        private const int MaxSegments = 6000;

        /// <summary>
        /// Holds the segment count from the most recent Draw.
        /// </summary>
        internal static int Segments;

        private static MarkerGraphic _graphic;
        private static RectTransform _rect;
        private static Rect _lastUv;
        private static Vector2 _lastSize;
        private static NavSearch _lastRoute;
        private static int _lastVersion;
        private static bool _warned;

        internal static void Frame(Minimap map)
        {
            try
            {
                RawImage image = map != null ? map.m_mapImageSmall : null;
                if (image == null) return;
                NavSearch route = Navigator.Visible;
                bool show = Plugin.Enabled.Value && Settings.MiniRoute.Value && map.m_mode == Minimap.MapMode.Small
                    && route != null && route.Finished && !route.Cancelled;
                if (_graphic == null)
                {
                    // The layer is created only once there is a route to show.
                    if (!show) return;
                    Create(image);
                }
                if (_graphic.gameObject.activeSelf != show) _graphic.gameObject.SetActive(show);
                // Forgetting the last route forces a full redraw when the layer is shown again,
                // even if nothing changed meanwhile.
                if (!show) { _lastRoute = null; return; }
                Rect uv = image.uvRect;
                Rect r = _rect.rect;
                // When the route, its Version, the view window and the size all match the last
                // draw, the existing mesh is kept.
                if (ReferenceEquals(route, _lastRoute) && route.Version == _lastVersion && uv == _lastUv && r.size == _lastSize) return;
                _lastRoute = route;
                _lastVersion = route.Version;
                _lastUv = uv;
                _lastSize = r.size;
                Draw(map, r, uv, route);
            }
            catch (Exception ex)
            {
                if (!_warned) Plugin.Log.LogWarning("minimap route unavailable: " + ex);
                _warned = true;
            }
        }

        private static void Create(RawImage image)
        {
            GameObject obj = new GameObject("ValheimNavigator_MiniRoute", typeof(RectTransform), typeof(CanvasRenderer), typeof(RectMask2D));
            obj.transform.SetParent(image.transform, false);
            _rect = (RectTransform)obj.transform;
            Ui.Stretch(_rect, 0f);
            _graphic = obj.AddComponent<MarkerGraphic>();
            _graphic.raycastTarget = false;
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route layer built on the minimap");
        }

        private static void Draw(Minimap map, Rect rect, Rect uv, NavSearch route)
        {
            MarkerGraphic g = _graphic;
            List<Seg> segs = g.Segs;
            segs.Clear();
            g.Dots.Clear();
            g.Symbols.Clear();
            // This is the world width covered by the whole map texture, used to turn metres into
            // texture UV.
            float extent = map.m_textureSize * map.m_pixelSize;
            // The cap limits segments only; dots added along the way don't count toward it.
            for (int i = 1; i < route.Points.Count && segs.Count < MaxSegments; i++)
            {
                NavPoint a = route.Points[i - 1];
                NavPoint b = route.Points[i];
                // a.X/extent + 0.5 is the point's texture UV, with world 0 at the centre;
                // subtracting uv.x and dividing by uv.width places it inside the visible window.
                // For example, with extent 2000 and X 100 the UV is 0.55; with uv.x 0.45 and width
                // 0.2 that is 0.5, halfway across the rect.
                float ax = rect.xMin + (a.X / extent + 0.5f - uv.x) / uv.width * rect.width;
                float ay = rect.yMin + (a.Z / extent + 0.5f - uv.y) / uv.height * rect.height;
                // For a Mode 2 point, a dot is placed at the previous point a if it lies inside
                // the layer, and no line is drawn to b.
                if (b.Mode == 2)
                {
                    if (rect.Contains(new Vector2(ax, ay))) g.Dots.Add(new Dot { X = ax, Y = ay, Radius = 5f, Color = new Color32(170, 120, 210, 235) });
                    continue;
                }
                float bx = rect.xMin + (b.X / extent + 0.5f - uv.x) / uv.width * rect.width;
                float by = rect.yMin + (b.Z / extent + 0.5f - uv.y) / uv.height * rect.height;
                // Clip may move the endpoints through ref; a segment is added only when Clip
                // returns true.
                if (Layers.Clip(rect, ref ax, ref ay, ref bx, ref by))
                    segs.Add(new Seg { X0 = ax, Y0 = ay, X1 = bx, Y1 = by, Width = LineWidth, Color = Layers.RouteColor(a, b) });
            }
            Segments = segs.Count;
            g.Refresh();
        }
    }
}
