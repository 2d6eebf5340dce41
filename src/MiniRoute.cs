/*
 * Draws the finished navigation route onto the small minimap by putting a clipped MarkerGraphic
 * child over the minimap image and filling it with route segments and portal dots. Frame runs on
 * each update, decides whether the layer should show, and creates it the first time it is needed.
 * It redraws only when the route object, its Version, the image's uvRect or the layer size differ
 * from the last draw. Errors are logged once and then swallowed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNavigator
{
    /// <summary>The route on the small minimap: one line layer over the terrain image,
    /// clipped to its visible part and rebuilt only when the route or the zoom changes, colour by route layer.</summary>
    internal static class MiniRoute
    {
        private const float LineWidth = 2.5f;
        private const int MaxSegments = 6000;

        private static MarkerGraphic _graphic;
        private static RectTransform _rect;
        private static Rect _lastUv;
        private static Vector2 _lastSize;
        /// <summary>
        /// Cache key of the last draw; it is cleared when the layer is hidden, so showing it again
        /// forces a redraw.
        /// </summary>
        private static NavSearch _lastRoute;
        private static int _lastVersion;
        private static bool _warned;
        internal static int Segments;

        internal static void Frame(Minimap map)
        {
            try
            {
                RawImage image = map != null ? map.m_mapImageSmall : null;
                if (image == null) return;
                NavSearch route = Navigator.Visible;
                bool want = Plugin.Enabled.Value && Settings.MiniRoute.Value && map.m_mode == Minimap.MapMode.Small
                            && route != null && route.Finished && !route.Cancelled;
                if (_graphic == null)
                {
                    // The layer is created only the first time it is wanted.
                    if (!want) return;
                    Create(image);
                }
                if (_graphic.gameObject.activeSelf != want) _graphic.gameObject.SetActive(want);
                if (!want) { _lastRoute = null; return; }
                Rect uv = image.uvRect;
                Rect rect = _rect.rect;
                if (ReferenceEquals(route, _lastRoute) && route.Version == _lastVersion
                    && uv == _lastUv && rect.size == _lastSize) return;
                _lastRoute = route;
                _lastVersion = route.Version;
                _lastUv = uv;
                _lastSize = rect.size;
                Draw(map, rect, uv, route);
            }
            catch (System.Exception e)
            {
                // Only the first failure is logged; later failures pass silently.
                if (!_warned) Plugin.Log.LogWarning("minimap route unavailable: " + e);
                _warned = true;
            }
        }

        private static void Create(RawImage image)
        {
            // RectMask2D clips drawing to this rectangle, which is stretched over the minimap
            // image.
            var go = new GameObject("ValheimNavigator_MiniRoute",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(RectMask2D));
            go.transform.SetParent(image.transform, false);
            _rect = (RectTransform)go.transform;
            Ui.Stretch(_rect);
            _graphic = go.AddComponent<MarkerGraphic>();
            // Keeps the route layer from catching clicks meant for the minimap.
            _graphic.raycastTarget = false;
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route layer built on the minimap");
        }

        private static void Draw(Minimap map, Rect rect, Rect uv, NavSearch route)
        {
            List<Seg> segs = _graphic.Segs;
            segs.Clear();
            _graphic.Dots.Clear();
            _graphic.Symbols.Clear();
            // Map width in world units, with world coordinates centred, so X / size + 0.5 is the
            // texture position from 0 to 1. With size 2000, uv x 0.4, uv width 0.2, rect xMin -100
            // and width 200, world X 100 gives 0.55, then 0.75 of the view, then layer x 50.
            float size = map.m_textureSize * map.m_pixelSize;
            // MaxSegments caps the lines drawn; portal dots do not count toward it.
            for (int i = 1; i < route.Points.Count && segs.Count < MaxSegments; i++)
            {
                NavPoint a = route.Points[i - 1];
                NavPoint b = route.Points[i];
                float x0 = rect.xMin + (a.X / size + 0.5f - uv.x) / uv.width * rect.width;
                float y0 = rect.yMin + (a.Z / size + 0.5f - uv.y) / uv.height * rect.height;
                // A step into a portal is a jump, not a path, so it gets a dot at the point before
                // it instead of a line, and only if that point is in view.
                if (b.Mode == NavMode.Portal)
                {
                    if (!rect.Contains(new Vector2(x0, y0))) continue;
                    _graphic.Dots.Add(new Dot { X = x0, Y = y0, Radius = 5f,
                        Color = new Color32(170, 120, 210, 235) });
                    continue;
                }
                float x1 = rect.xMin + (b.X / size + 0.5f - uv.x) / uv.width * rect.width;
                float y1 = rect.yMin + (b.Z / size + 0.5f - uv.y) / uv.height * rect.height;
                // Layers.Clip trims the endpoints in place; segments it rejects are dropped.
                if (!Layers.Clip(rect, ref x0, ref y0, ref x1, ref y1)) continue;
                segs.Add(new Seg { X0 = x0, Y0 = y0, X1 = x1, Y1 = y1, Width = LineWidth,
                    Color = Layers.RouteColor(a, b) });
            }
            Segments = segs.Count;
            _graphic.Refresh();
        }
    }
}
