/*
 * Turns the session's places, tagged portals, world-map marks and the finished route into coloured
 * dots, dashed and solid segments, symbols and count labels on a child of the large map image.
 * Frame drives everything: it builds the layer once, reruns Collect when the session version
 * changes or Dirty was called, and reruns Draw only when the marks, the view rectangle, the map
 * size or the portal version differ from the last draw. Collect stores each wanted place as a
 * fraction of the whole map texture. Draw converts these fractions into layer pixels, applies the
 * per-family pin limit, gathers nearby places into grid cells and count rings, and appends
 * portals, world marks and the route. Each pass of Draw rebuilds the Targets list, which Hover and
 * PickUnderMouse then search every frame to find what is under the pointer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNavigator
{
    /// <summary>
    /// Draws the places from the file as dots on the large map, together with
    /// portal links, known world marks and the current route.
    /// Nothing is saved by this class, and it never moves the original pins.
    ///
    /// The markers are redrawn only when something they depend on changes: the
    /// places, the map view, the map size or the portals. Every other frame only
    /// the hover tip is updated.
    ///
    /// Places close together are gathered into one count circle by a grid in
    /// map pixels. Zooming in splits the groups.
    ///
    /// Every list here is reused between frames.
    /// </summary>
    internal static class Layers
    {
        // Marker sizes, in pixels of the map at 1:1 zoom.
        private const float SingleRadius = 5f;
        /// <summary>
        /// Radius used for a finished place in place of the configured dot size, so completed sites
        /// shrink as well as fade.
        /// </summary>
        private const float DoneRadius = 4f;
        private const float OutlinePixels = 1.5f;
        /// <summary>
        /// Ring radius for a count of 1; GroupRadius adds GroupGrow per doubling of the count and
        /// stops at GroupMax.
        /// </summary>
        private const float GroupBase = 9f;
        private const float GroupGrow = 3f;
        private const float GroupMax = 24f;

        /// <summary>
        /// Fixed dot radius for a portal, drawn with no outline ring, unlike places.
        /// </summary>
        private const float PortalRadius = 3f;
        private const float LineWidth = 2f;
        /// <summary>
        /// Extra slack around a target's radius within which hover and click still count as hitting
        /// it.
        /// </summary>
        private const float HoverPixels = 5f;
        private const float DoneAlpha = 90f; // out of 255
        /// <summary>
        /// Fraction of the view width or height a place may lie outside the view and still be
        /// ranked and binned, so dots at the edge do not pop in and out.
        /// </summary>
        private const float ViewMargin = 0.03f;
        /// <summary>
        /// Cap on the shared TMP label pool; group counts, place kind names, world-mark counts and
        /// route jump tags all draw from these 80 labels in that order.
        /// </summary>
        private const int LabelPool = 80;
        private const float TipOffset = 14f;

        // How many markers passed the filters.
        internal static int Wanted;

        // Markers that matched the filters and are inside the map view, before
        // they are ranked, gathered or dropped by the pin limit.
        internal static int InView;

        internal static int SinglesShown;    // dots drawn
        internal static int SinglesHidden;   // left out by the pin limit
        internal static int GroupsShown;     // count circles drawn

        // Known world marks left out by the pin limit.
        internal static int KnownHidden;

        /// <summary>
        /// Number of valid entries at the front of _marks; slots beyond it are stale and must not
        /// be read.
        /// </summary>
        private static int _count;
        /// <summary>
        /// _marksDirty forces Collect on the next Frame; _drawDirty forces Draw even when view,
        /// size and portals are unchanged.
        /// </summary>
        private static bool _marksDirty = true;
        private static bool _drawDirty = true;
        /// <summary>
        /// Starts at -1 so the first ready session version that differs from it triggers a Collect.
        /// </summary>
        private static int _indexVersion = -1;
        /// <summary>
        /// Starts at -2, which cannot equal the -1 used when portal lines are off, so the first
        /// Frame always sees a portal change.
        /// </summary>
        private static int _lastPortalVersion = -2;
        /// <summary>
        /// Set after the first caught exception so the warning is logged once; Create resets it.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// View rectangle and layer size at the last Draw; Frame compares against them to skip
        /// redraws.
        /// </summary>
        private static Rect _lastUv;
        private static Vector2 _lastSize;
        private static MarkerGraphic _graphic;
        private static RectTransform _rect;
        private static Canvas _canvas;
        private static GameObject _tip;
        private static TMPro.TMP_Text _tipText;
        private static TMPro.TMP_Text _hidden;

        private static readonly Color32 Outline = new Color32(0, 0, 0, 200);
        private static readonly Color32 PortalColor = new Color32(174, 157, 177, 58);
        private static readonly Color32 MixedColor = new Color32(235, 235, 235, 235);
        private static readonly Color LabelColor = new Color(0.05f, 0.05f, 0.05f);

        /// <summary>
        /// Collected places, grown by doubling and never shrunk; only the first _count are current.
        /// </summary>
        private static Mark[] _marks = new Mark[0];
        /// <summary>
        /// Radius of the dots marking both ends of a portal jump on the route.
        /// </summary>
        private const float PortalJump = 7f;
        /// <summary>
        /// Number of in-view places at which the cluster grid starts to widen; at four times this
        /// number the cells reach their largest size.
        /// </summary>
        private const float CrowdedPlaces = 300f;

        private static readonly List<SingleItem> Singles = new List<SingleItem>();
        /// <summary>
        /// Rebuilt by every Draw in drawing order: groups, lone places, portals, world-mark groups
        /// and world-mark singles. Hover and picking depend on this order, because on an exact tie
        /// the earlier entry wins.
        /// </summary>
        private static readonly List<Target> Targets = new List<Target>();
        /// <summary>
        /// Label pool parented to _rect; LabelAt grows it on demand and HideLabels switches off the
        /// unused tail.
        /// </summary>
        private static readonly List<TMPro.TMP_Text> Labels = new List<TMPro.TMP_Text>();
        private static readonly List<KeyValuePair<PortalInfo, PortalInfo>> Links =
                new List<KeyValuePair<PortalInfo, PortalInfo>>();

        private static readonly Comparison<SingleItem> ByDistance =
            (a, b) => a.Distance.CompareTo(b.Distance);

        /// <summary>
        /// Places inside the view margin and not under the panel, with their squared distance in
        /// map-texture fractions, ready for per-family ranking.
        /// </summary>
        private static readonly List<RankItem> Ranked = new List<RankItem>();
        /// <summary>
        /// Sorts by family index first and distance second, so each family forms one contiguous run
        /// ordered nearest first; the rank loop in Draw relies on this.
        /// </summary>
        private static readonly Comparison<RankItem> ByCategoryDistance =
            (a, b) => a.Category != b.Category
                ? a.Category.CompareTo(b.Category) : a.Distance.CompareTo(b.Distance);

        /// <summary>
        /// Per-mark flag set by the ranking pass; only marks left true are binned into grid cells.
        /// </summary>
        private static bool[] _keep = new bool[0];

        // Known marks gathered by grid cell and kind.
        private static readonly Dictionary<long, KnownGroup> KnownCells =
                new Dictionary<long, KnownGroup>();

        /// <summary>
        /// World marks that ended up alone in their cell, keyed by squared pixel distance from the
        /// view centre.
        /// </summary>
        private static readonly List<KeyValuePair<float, KnownMark>> KnownSingles =
                new List<KeyValuePair<float, KnownMark>>();

        /// <summary>
        /// Per-kind counter for world-mark singles under the pin limit, indexed directly by
        /// KnownMark.Kind and cleared at each DrawKnown.
        /// </summary>
        private static readonly int[] FamilyShown = new int[16];
        /// <summary>
        /// Per-family counter for lone places, with index 0 standing for the mixed value -1; it is
        /// resized whenever Categories.Order grows.
        /// </summary>
        private static int[] CategoryShown = new int[0];
        private static readonly Color32 PortalJumpColor = new Color32(170, 120, 210, 235);
        /// <summary>
        /// Count rings built from grid cells, then merged and grown by absorbed lone places before
        /// they are drawn.
        /// </summary>
        private static readonly List<GroupItem> Groups = new List<GroupItem>();

        /// <summary>
        /// Running totals for one world-map cell and kind: X and Y add up pixel positions until
        /// they are divided by Count, and Mark is the first mark that arrived.
        /// </summary>
        private struct KnownGroup
        {
            internal KnownMark Mark;
            internal int Count;
            internal float X;
            internal float Y;
            /// <summary>
            /// Set when a later mark in the cell has a different Subtype from the first, which
            /// switches the fill to the family colour and changes the group name.
            /// </summary>
            internal bool Mixed;
        }

        private static readonly Color32 PortalTagColor = new Color32(225, 200, 255, 255);

        /// <summary>
        /// Raised at the end of each full Draw, after the graphic has been refreshed; it is not
        /// raised on the early return for an empty view.
        /// </summary>
        internal static event Action Drawn;

        // One place to draw: its place and its kind, so the mark can take the
        // kind's display colour and icon.
        private struct Mark
        {
            internal float U;
            internal float V;
            internal Entry Entry;
            internal int Category;
        }

        // A draw slot the pointer can reach every frame, holding either a
        // place or a portal. Only places have an Entry, only portals a Portal.
        private struct Target
        {
            internal float X;
            internal float Y;
            internal float Radius;
            internal Entry Entry;
            internal int Count;
            internal int Category;
            internal PortalInfo Portal;
            internal KnownMark Known;   // a place from the world map, or null
            internal string Group;      // what a group circle gathers, e.g. "Iron deposits"
        }

        /// <summary>
        /// A grid cell that holds exactly one place, with its squared pixel distance from the
        /// player or the view centre.
        /// </summary>
        private struct SingleItem
        {
            internal int Cell;
            internal float Distance;
        }

        /// <summary>
        /// One ranked place: its index into _marks, its family and its squared distance in
        /// map-texture fractions.
        /// </summary>
        private struct RankItem
        {
            internal int Index;
            internal int Category;
            internal float Distance;
        }

        /// <summary>
        /// A count ring in layer pixels, placed at the mean position of the places it gathers.
        /// </summary>
        private struct GroupItem
        {
            internal float X;
            internal float Y;
            internal int Count;
            internal int Category;  // -1 once more than one family is gathered
        }

        /// <summary>
        /// Per-cell arrays indexed by row * cols + col. Draw clears only _cellCount, _cellX and
        /// _cellY, while first index, family and mixed flag are rewritten whenever a cell receives
        /// its first place.
        /// </summary>
        private static int[] _cellCount = new int[0];
        /// <summary>
        /// Index into _marks of the first place binned into the cell; for a lone cell it identifies
        /// the place itself.
        /// </summary>
        private static int[] _cellFirst = new int[0];
        private static int[] _cellCategory = new int[0];
        /// <summary>
        /// True once a place of a different family lands in the cell, which turns the ring colour
        /// to MixedColor.
        /// </summary>
        private static bool[] _cellMixed = new bool[0];
        /// <summary>
        /// Sums of layer-pixel positions; dividing by _cellCount gives the ring centre, and for a
        /// one-place cell the sum is already the place's position.
        /// </summary>
        private static float[] _cellX = new float[0];
        private static float[] _cellY = new float[0];

        /// <summary>
        /// Call after filters or settings change; the next Frame recollects the places and redraws.
        /// </summary>
        internal static void Dirty()
        {
            _marksDirty = true;
            _drawDirty = true;
        }

        /// <summary>
        /// Hides the hover tip and the marker menu; the drawn markers stay in place.
        /// </summary>
        internal static void Close()
        {
            if (_tip != null) _tip.SetActive(false);
            MarkerMenu.Hide();
        }

        /// <summary>
        /// Runs every frame while the large map is shown. A full redraw happens only on a change,
        /// but Hover and the cursor readout run every time. Any exception is caught and logged
        /// once, so a failure leaves the layer stale instead of breaking the map.
        /// </summary>
        internal static void Frame(Minimap map)
        {
            if (!Plugin.Enabled.Value) return;

            try
            {
                RawImage image = map.m_mapImageLarge;
                if (image == null) return;

                // The layer object is built lazily on the first frame with a map image, because
                // _rect and _graphic must exist before Draw or Hover use them.
                if (_graphic == null) Create(image);

                // A new session version means the place data changed, so the marks are recollected
                // even if Dirty was not called.
                if (Session.Ready && Session.Version != _indexVersion)
                {
                    _indexVersion = Session.Version;
                    _marksDirty = true;
                }
                // New marks always force a redraw, even when the view is unchanged.
                if (_marksDirty) { Collect(map); _drawDirty = true; }

                // Portal lines need both settings on; when they are off, -1 takes the place of the
                // portal version so that toggling them still triggers a redraw.
                bool portalLines = Settings.PortalLines.Value && Settings.PortalsOn.Value;
                if (portalLines) Portals.Refresh(Settings.PortalSeconds.Value);
                int portalVersion = portalLines ? Portals.Version : -1;

                Rect area = _rect.rect;
                Rect uv = image.uvRect;
                // The uv rectangle changes on pan and zoom and the area size changes on resize;
                // any of these, or new portal data, makes the cached geometry wrong.
                if (_drawDirty || uv != _lastUv || area.size != _lastSize
                        || portalVersion != _lastPortalVersion)
                {
                    Draw(area, uv, portalLines);
                    _lastUv = uv;
                    _lastSize = area.size;
                    _lastPortalVersion = portalVersion;
                    _drawDirty = false;
                }

                // Hover runs after any redraw so it searches this frame's Targets.
                Hover(map);
                CursorReadout.Frame(map, _rect, CanvasCamera());
            }
            catch (Exception ex)
            {
                // The warning is written on the first failure only, and _warned stays set until
                // Create runs again.
                if (!_warned) Plugin.Log.LogWarning("the marker layer failed: " + ex);
                _warned = true;
            }
        }

        /// <summary>
        /// Builds the marker layer as a child of the map image, with a RectMask2D so dots and lines
        /// outside the map area are clipped.
        /// </summary>
        private static void Create(RawImage image)
        {
            GameObject go = new GameObject("ValheimNavigator_Markers",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(RectMask2D));
            // Passing false keeps the local layout, so the anchors set below stretch the layer
            // exactly over the image.
            go.transform.SetParent(image.transform, false);
            _rect = (RectTransform)go.transform;
            // The pool restarts empty because labels are parented to _rect, and this is a new
            // layer object.
            Labels.Clear();
            _warned = false;
            _drawDirty = true;

            // Fill the map area and clip anything outside it.
            _rect.anchorMin = Vector2.zero;
            _rect.anchorMax = Vector2.one;
            _rect.pivot = new Vector2(0.5f, 0.5f);
            _rect.offsetMin = Vector2.zero;
            _rect.offsetMax = Vector2.zero;

            _graphic = go.AddComponent<MarkerGraphic>();
            // Raycasts are turned off so mouse input still reaches the map underneath; hits are
            // found by hand from Targets.
            _graphic.raycastTarget = false;
            _canvas = image.GetComponentInParent<Canvas>();

            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("marker layer built on the large map");
        }

        /// <summary>
        /// Rebuilds _marks from every enabled kind. Each place that passes the spawn filter and the
        /// explorer-area check becomes a position in map-texture fractions. Wanted ends up equal to
        /// the number kept.
        /// </summary>
        private static void Collect(Minimap map)
        {
            _count = 0;
            _marksDirty = false;

            // With no session the marks stay empty and Draw shows nothing.
            if (!Session.Ready) { Wanted = 0; return; }

            float ts = map.m_textureSize;
            float ps = map.m_pixelSize;
            float half = ts / 2f;

            // The family index is looked up once per kind; a kind whose category is missing from
            // Categories.Order gets -1, which is drawn in MixedColor.
            foreach (KindData kind in Session.Kinds.Values)
            {
                if (!Settings.KindOn(kind)) continue;
                int category = Array.IndexOf(Categories.Order, kind.Category);

                List<Entry> items = kind.Items;
                for (int i = 0; i < items.Count; i++)
                {
                    // Grows by doubling with at least 256 slots. The check runs before the
                    // filters, so a slot may be reserved for a place that is skipped.
                    if (_count == _marks.Length)
                        Array.Resize(ref _marks, Math.Max(256, _marks.Length * 2));

                    Entry entry = items[i];
                    // SpawnFilter 0 keeps everything, 1 keeps only placed entries, and any other
                    // value keeps only unplaced ones.
                    if (Settings.SpawnFilter.Value != 0
                            && entry.Placed != (Settings.SpawnFilter.Value == 1)) continue;
                    if (!ExplorerArea.Visible(entry.X, entry.Z)) continue;

                    // World metres become texture fractions: divide by metres per pixel, shift by
                    // half the texture, then divide by the texture size. For example, with a
                    // texture of 2048 and 12 m per pixel, X = 0 gives 0.5 and X = 1200 gives (100
                    // + 1024) / 2048 ≈ 0.549.
                    _marks[_count++] = new Mark
                    {
                        U = (entry.X / ps + half) / ts,
                        V = (entry.Z / ps + half) / ts,
                        Entry = entry,
                        Category = category, // -1 when the kind's category is not listed
                    };
                }
            }

            Wanted = _count;
        }

        /// <summary>
        /// Family index -1, which means mixed or unlisted, uses the fixed light grey; every other
        /// index takes the dot colour of its category.
        /// </summary>
        private static Color32 ColorOf(int category)
        {
            return category < 0 ? MixedColor : Ui.DotColor(Categories.Order[category]);
        }

        /// <summary>
        /// Grows all six cell arrays together to at least 1024 slots and never shrinks them;
        /// growing discards their contents, which is harmless because Draw clears or rewrites what
        /// it reads.
        /// </summary>
        private static void EnsureCells(int cells)
        {
            if (_cellCount.Length >= cells) return;
            int size = Math.Max(cells, 1024);
            _cellCount = new int[size];
            _cellFirst = new int[size];
            _cellCategory = new int[size];
            _cellMixed = new bool[size];
            _cellX = new float[size];
            _cellY = new float[size];
        }

        /// <summary>
        /// Each marker is two dots: a dark disc OutlinePixels wider, followed by the coloured disc,
        /// so the outline is drawn first and shows as a rim.
        /// </summary>
        private static void AddDot(List<Dot> dots, float x, float y, float radius, Color32 color)
        {
            dots.Add(new Dot { X = x, Y = y, Radius = radius + OutlinePixels, Color = Outline });
            dots.Add(new Dot { X = x, Y = y, Radius = radius, Color = color });
        }

        /// <summary>
        /// Returns the pooled label at index, creating centred, bold, non-wrapping labels until the
        /// pool is large enough; the caller sets text, size, colour and position each time.
        /// </summary>
        private static TMPro.TMP_Text LabelAt(int index)
        {
            while (Labels.Count <= index)
            {
                TMPro.TMP_Text label = Ui.Label(_rect, "Count" + Labels.Count,
                        0f, 0f, 48f, 20f, 13f,
                        TMPro.TextAlignmentOptions.Center, LabelColor);
                RectTransform r = (RectTransform)label.transform;
                r.pivot = r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
                label.fontStyle = TMPro.FontStyles.Bold;
                label.overflowMode = TMPro.TextOverflowModes.Overflow;
                Labels.Add(label);
            }
            return Labels[index];
        }

        // The ring as it is drawn, growing with the log of the count.
        private static float GroupRadius(int count)
        {
            // Worked values: a count of 2 gives 9 + 3 × 1 = 12 px, 8 gives 18 px, 32 gives 24 px,
            // and 64 would give 27 px but is held at GroupMax, 24.
            return Mathf.Min(GroupMax, GroupBase
                + GroupGrow * Mathf.Log(count, 2f));
        }

        // Joins rings that overlap once they are drawn.
        private static void MergeGroups()
        {
            // Repeats up to four passes while anything merged, because a merged ring is larger and
            // sits in a new centre, so it can reach rings it missed before.
            bool changed = true;
            float reach = 48f; // wider than two rings at the largest size

            // The pass cap bounds the work on a crowded view; rings still overlapping after four
            // passes are drawn as they are.
            for (int pass = 0; changed && pass < 4; pass++)
            {
                changed = false;
                // Sorting by X lets the inner loop stop as soon as a ring lies more than reach
                // pixels to the right.
                Groups.Sort((a, b) => a.X.CompareTo(b.X));

                for (int i = 0; i < Groups.Count; i++)
                {
                    GroupItem a = Groups[i];
                    // Only rings to the right within reach are tested; j is stepped back after
                    // each removal so the next ring is not skipped.
                    for (int j = i + 1; j < Groups.Count && Groups[j].X - a.X <= reach; j++)
                    {
                        GroupItem b = Groups[j];
                        // Rings merge once their centres are closer than 85% of the sum of their
                        // radii, which allows a slight overlap before they join.
                        float limit = (GroupRadius(a.Count) + GroupRadius(b.Count)) * 0.85f;
                        float dx = a.X - b.X, dy = a.Y - b.Y;
                        if (dx * dx + dy * dy > limit * limit) continue;

                        int total = a.Count + b.Count;
                        // The merged ring sits at the count-weighted mean position; for example, 2
                        // places at x = 100 and 6 at x = 140 give (200 + 840) / 8 = 130. Families
                        // that differ make the ring mixed.
                        Groups[i] = a = new GroupItem
                        {
                            X = (a.X * a.Count + b.X * b.Count) / total,
                            Y = (a.Y * a.Count + b.Y * b.Count) / total,
                            Count = total,
                            Category = (a.Category == b.Category) ? a.Category : -1,
                        };
                        // The absorbed ring is removed; a keeps its new values, so later rings in
                        // the same pass are measured against the grown ring.
                        Groups.RemoveAt(j--);
                        changed = true;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds every dot, segment, symbol, label and Target for the current view. In order, it
        /// ranks in-view places within each family under the pin limit, bins the survivors into a
        /// pixel grid, turns cells with several places into count rings, merges nearby rings, and
        /// lets rings absorb lone places. It then draws the rings, the nearest lone places within
        /// the per-family limit, and finally portals, world marks and the route.
        /// </summary>
        private static void Draw(Rect rect, Rect uv, bool portalLines)
        {
            float w = rect.width, h = rect.height;
            List<Dot> dots = _graphic.Dots;
            List<Seg> segs = _graphic.Segs;
            dots.Clear();
            segs.Clear();
            _graphic.Symbols.Clear();
            Targets.Clear();
            Singles.Clear();
            InView = 0;
            SinglesShown = 0;
            GroupsShown = 0;
            int textUsed = 0;

            // A zero-sized layer or an empty uv rectangle would cause division by zero below, so
            // the method stops here with everything cleared.
            if (w < 1f || h < 1f || uv.width <= 0f || uv.height <= 0f)
            {
                // Still clear the graphic: the map may be hidden, and old
                // marks would stay drawn when it comes back.
                _graphic.Refresh();
                HideLabels(0);
                return;
            }

            // Configured cell size in layer pixels; the lines below may widen it.
            float cs = Settings.ClusterPixels.Value;
            float uvW = 1f / uv.width;
            float uvH = 1f / uv.height;

            // The grid cells grow slowly with how many places are in view,
            // up to twice the set cluster size.
            int inView = 0;
            for (int i = 0; i < _count; i++)
            {
                float eu = (_marks[i].U - uv.x) * uvW;
                float ev = (_marks[i].V - uv.y) * uvH;
                if (eu >= 0f && eu <= 1f && ev >= 0f && ev <= 1f) inView++;
            }
            // The cell size grows with the square root of the crowding. With 30 px cells, 300
            // places in view keep 30 px, 1200 give 30 × √4 = 60 px, and 100 stay at 30 px because
            // of the lower clamp.
            float radius = cs * Mathf.Clamp(
                Mathf.Sqrt(inView / CrowdedPlaces), 1f, 2f);
            // One extra column and row cover the partial cell at the right and top edges; for
            // example, an 800 px wide layer with 30 px cells gives 26 + 1 = 27 columns.
            int cols = (int)(w / radius) + 1;
            int rows = (int)(h / radius) + 1;
            int cells = cols * rows;
            EnsureCells(cells);

            // Only the cells used by this grid are cleared; the arrays may be larger from an
            // earlier, finer grid.
            Array.Clear(_cellCount, 0, cells);
            Array.Clear(_cellX, 0, cells);
            Array.Clear(_cellY, 0, cells);

            float pu = 1f / uv.width, pv = 1f / uv.height;
            // Places under the side panel are dropped from ranking entirely, so they neither draw
            // nor use up a family's pin allowance.
            bool covered = Panel.CoveredArea(_rect, out Rect cover);
            int maxPins = Settings.MaxPins.Value;
            int droppedForCategory = 0;

            // Resized to the full capacity of _marks, so it keeps up with the array's doubling.
            if (_keep.Length < _count) _keep = new bool[_marks.Length];
            Ranked.Clear();
            // The ranking centre is the player's position in texture fractions, or the middle of
            // the view when the player is unknown. For example, with a span of 24576 m, x = 2457.6
            // becomes 0.1 + 0.5 = 0.6.
            Vector3? placeKeep = Session.PlayerPosition();
            float viewX = uv.center.x, viewY = uv.center.y;
            if (placeKeep.HasValue)
            {
                Minimap placeMap = Minimap.instance;
                float placeSpan = placeMap.m_textureSize * placeMap.m_pixelSize;
                viewX = placeKeep.Value.x / placeSpan + 0.5f;
                viewY = placeKeep.Value.z / placeSpan + 0.5f;
            }
            for (int i = 0; i < _count; i++)
            {
                _keep[i] = false;
                float eu = (_marks[i].U - uv.x) * pu, ev = (_marks[i].V - uv.y) * pv;
                // Unlike the crowding count above, this test allows the ViewMargin band around the
                // view.
                if (eu < -ViewMargin || eu > 1f + ViewMargin) continue;
                if (ev < -ViewMargin || ev > 1f + ViewMargin) continue;
                if (covered && cover.Contains(new Vector2(
                    rect.xMin + eu * w, rect.yMin + ev * h))) continue;
                // Distances are in texture fractions, so ranking ignores the zoom level; only
                // their order matters.
                float dx = _marks[i].U - viewX, dy = _marks[i].V - viewY;
                Ranked.Add(new RankItem
                {
                    Index = i,
                    Category = _marks[i].Category,
                    Distance = dx * dx + dy * dy,
                });
            }

            // Every family keeps its nearest places, so one family cannot fill
            // the view and hide the other families' marks.
            Ranked.Sort(ByCategoryDistance);
            // run counts how far each place sits into its family's nearest-first run. With a pin
            // limit of 3, runs 0, 1 and 2 are kept and the fourth and later are counted in
            // droppedForCategory. A limit of 0 or less keeps everything.
            for (int a = 0, run = 0; a < Ranked.Count; a++)
            {
                // The run restarts at 0 wherever the family changes, which works because the sort
                // put each family's places together.
                run = (a > 0 && Ranked[a].Category == Ranked[a - 1].Category) ? run + 1 : 0;
                if (maxPins > 0 && run >= maxPins) { droppedForCategory++; continue; }
                _keep[Ranked[a].Index] = true;
            }
            // InView counts the ranked places before the pin limit, including those in the margin
            // band.
            InView = Ranked.Count;

            for (int i = 0; i < _count; i++)
            {
                if (!_keep[i]) continue;

                float eu = (_marks[i].U - uv.x) * pu, ev = (_marks[i].V - uv.y) * pv;
                float x = eu * w, y = ev * h;

                // Clamping keeps places in the margin band, whose pixel coordinates are slightly
                // negative or past the edge, inside the edge cells.
                int col = Mathf.Clamp((int)(x / radius), 0, cols - 1);
                int row = Mathf.Clamp((int)(y / radius), 0, rows - 1);
                int cell = row * cols + col;

                // The first place in an empty cell records its index and family; later places only
                // mark the cell mixed if their family differs.
                if (_cellCount[cell] == 0)
                {
                    _cellFirst[cell] = i;
                    _cellCategory[cell] = _marks[i].Category;
                    _cellMixed[cell] = false;
                }
                else if (_cellCategory[cell] != _marks[i].Category)
                    _cellMixed[cell] = true;
                _cellCount[cell]++;
                // A count circle sits where its places are.
                _cellX[cell] += rect.xMin + eu * w;
                // The sums are divided by the count when the cell is read, so rings sit at the
                // mean of their places, not at the cell's corner.
                _cellY[cell] += rect.yMin + ev * h;
            }

            // Lone places are ranked by their distance from the player when the
            // player is in view, otherwise from the middle of the view.
            float viewCenterX = rect.center.x, viewCenterY = rect.center.y;
            // The player is converted to layer pixels, as the places were; it replaces the view
            // centre only when it falls inside the layer.
            Vector3? keepTarget = Session.PlayerPosition();
            if (keepTarget.HasValue)
            {
                Minimap keepMap = Minimap.instance;
                float keepSpan = keepMap.m_textureSize * keepMap.m_pixelSize;
                // Texture fraction to layer pixel: subtract the view origin, divide by the view
                // width, then scale to the layer width.
                float keepX = rect.xMin + (keepTarget.Value.x / keepSpan + 0.5f - uv.x)
                        / uv.width * rect.width;
                float keepY = rect.yMin + (keepTarget.Value.z / keepSpan + 0.5f - uv.y)
                        / uv.height * rect.height;
                if (rect.Contains(new Vector2(keepX, keepY)))
                { viewCenterX = keepX; viewCenterY = keepY; }
            }

            Groups.Clear();
            for (int cell = 0; cell < cells; cell++)
            {
                int count = _cellCount[cell];
                if (count == 0) continue;

                // For a one-place cell this division leaves the sum unchanged, so sx and sy are
                // the place's exact position.
                float sx = _cellX[cell] / count, sy = _cellY[cell] / count;
                // A cell with one place stays a lone dot; two or more become a ring whose family
                // is -1 if mixed.
                if (count == 1)
                {
                    float dx = sx - viewCenterX, dy = sy - viewCenterY;
                    Singles.Add(new SingleItem { Cell = cell, Distance = dx * dx + dy * dy });
                }
                else
                {
                    Groups.Add(new GroupItem
                    {
                        X = sx, Y = sy, Count = count,
                        Category = _cellMixed[cell] ? -1 : _cellCategory[cell],
                    });
                }
            }

            // Cells touch back to back. A ring chosen by count can then overlap
            // the one next to it, so two close rings are drawn as one.
            MergeGroups();

            // A lone place inside a ring joins that ring's count.
            for (int i = Singles.Count - 1; i >= 0; i--)
            {
                // The walk runs backwards so RemoveAt does not shift the entries still to be
                // visited. Each lone place joins the first ring it falls inside, which is not
                // necessarily the nearest.
                int cell = Singles[i].Cell;
                for (int j = 0; j < Groups.Count; j++)
                {
                    GroupItem group = Groups[j];
                    // The reach is the ring's drawn radius, so a place joins only when its dot
                    // centre lies under the ring.
                    float reach = GroupRadius(group.Count);
                    float dx = _cellX[cell] - group.X, dy = _cellY[cell] - group.Y;
                    if (dx * dx + dy * dy > reach * reach) continue;

                    // A mark off the ring's family should not be given the same
                    // count and then look like part of it.
                    if (group.Category != _marks[_cellFirst[cell]].Category)
                        group.Category = -1;
                    // The ring's radius is not recomputed after absorbing, and its centre stays
                    // where it was.
                    group.Count++;
                    Groups[j] = group;
                    // Once removed here, the place is drawn only as part of the ring count; it
                    // gets no Target of its own.
                    Singles.RemoveAt(i);
                    break;
                }
            }
            // Larger rings are drawn and listed first; the dots that follow are drawn over them.
            Groups.Sort((a, b) => b.Count.CompareTo(a.Count));

            foreach (GroupItem group in Groups)
            {
                // Each ring gets one Target with no Entry, so hovering shows a count and picking
                // ignores it.
                float ring = GroupRadius(group.Count);
                AddDot(dots, group.X, group.Y, ring, ColorOf(group.Category));
                Targets.Add(new Target { X = group.X, Y = group.Y, Radius = ring,
                        Count = group.Count, Category = group.Category });
                // Count labels take the front of the pool; once 80 labels are used, further rings
                // are still drawn but without numbers.
                if (textUsed < LabelPool)
                {
                    TMPro.TMP_Text label = LabelAt(textUsed++);
                    label.text = group.Count.ToString();
                    label.fontSize = 13f;
                    label.color = LabelColor;
                    label.rectTransform.anchoredPosition = new Vector2(group.X, group.Y);
                    label.gameObject.SetActive(true);
                }
                GroupsShown++;
            }
            HideLabels(textUsed);

            // Nearest lone places first. Under the pin limit the nearest of each
            // family are taken first, so a family never vanishes while another's
            // places are still being drawn.
            Singles.Sort(ByDistance);
            // CategoryShown.Length must cover every family plus slot 0 for -1, which the index
            // mark.Category + 1 relies on.
            int taken = 0;
            if (CategoryShown.Length < Categories.Order.Length + 1)
                CategoryShown = new int[Categories.Order.Length + 1];
            // Index 0 is the Mixed family (category -1), the rest follow Order.
            Array.Clear(CategoryShown, 0, CategoryShown.Length);

            for (int k = 0; k < Singles.Count; k++)
            {
                int cell = Singles[k].Cell;
                Mark mark = _marks[_cellFirst[cell]];
                // The post-increment counts every candidate. With a limit of 3, the first three of
                // a family see 0, 1 and 2 and are drawn, and the fourth sees 3 and is skipped.
                // Candidates are visited nearest first, so the nearest ones win.
                if (maxPins > 0 && CategoryShown[mark.Category + 1]++ >= maxPins) continue;
                taken++;
                float x = _cellX[cell], y = _cellY[cell];

                Color32 color = ColorOf(mark.Category);
                float dotRadius = Settings.DotSize.Value;
                // Finished places keep their family colour at an alpha of 90 and are drawn at
                // DoneRadius.
                if (mark.Entry.Done)
                {
                    color.a = (byte)DoneAlpha;
                    dotRadius = DoneRadius;
                }
                AddDot(dots, x, y, dotRadius, color);

                // The type symbol is drawn over the dot only for entries that have a positive
                // symbol code; finished entries get a fainter symbol.
                if (Settings.TypeIcons.Value && TypeSymbols.Code(mark.Entry) > 0)
                    _graphic.Symbols.Add(new Symbol { X = x, Y = y, Radius = dotRadius,
                        Code = TypeSymbols.Code(mark.Entry),
                        Color = new Color32(35, 30, 23, (byte)(mark.Entry.Done ? 110 : 235)) });

                // Kind names appear only when the view covers less than 35% of the map's width,
                // and only while the shared pool has labels left. They sit 12 px above the dot's
                // edge.
                if (Settings.Labels.Value && uv.width < 0.35f && textUsed < LabelPool)
                {
                    TMPro.TMP_Text label = LabelAt(textUsed++);
                    label.text = mark.Entry.Kind;
                    label.fontSize = 12f;
                    label.color = Ui.Ink;
                    label.rectTransform.anchoredPosition = new Vector2(x, y + dotRadius + 12f);
                    label.gameObject.SetActive(true);
                }

                // The Target keeps the Entry, which makes this dot the kind of marker that hover
                // details and clicks open.
                Targets.Add(new Target { X = x, Y = y, Radius = dotRadius, Entry = mark.Entry, Category = mark.Category });
                SinglesShown++;
            }
            // The hidden total counts lone places cut here and places cut during ranking; for
            // example, 40 lone places with 25 taken and 10 cut earlier give 25.
            SinglesHidden = Singles.Count - taken + droppedForCategory;

            // Portals, world marks and the route are added after the places, so they draw over
            // them and come later in Targets.
            if (portalLines)
                DrawPortals(rect, uv, dots, segs, covered, cover);

            // textUsed is passed by reference, so world-mark counts and route tags continue from
            // the next free label.
            DrawKnown(rect, uv, dots, segs, covered, cover, ref textUsed);
            DrawRoute(rect, uv, segs, dots, ref textUsed);

            HideLabels(textUsed);
            // A single banner reports places and world marks hidden by the pin limit together.
            ShowHidden(SinglesHidden + KnownHidden);
            // The graphic is rebuilt once, after all dots, segments and symbols are in its lists.
            _graphic.Refresh();
            Drawn?.Invoke();
        }

        /// <summary>
        /// Creates on first use a bold, outlined banner anchored to the top centre, 8 px below the
        /// edge. The banner is visible only when count is positive, and its text is not rewritten
        /// while it is hidden.
        /// </summary>
        private static void ShowHidden(int count)
        {
            if (_hidden == null)
            {
                _hidden = Ui.Label(_rect, "HiddenNote", 0f, 0f, 520f, 26f, 15f,
                    TMPro.TextAlignmentOptions.Center, Ui.Ink);
                _hidden.rectTransform.pivot = new Vector2(0.5f, 1f);
                RectTransform r = _hidden.rectTransform;
                r.anchorMin = r.anchorMax = new Vector2(0.5f, 1f);
                _hidden.rectTransform.anchoredPosition = new Vector2(0f, -8f);
                _hidden.fontStyle = TMPro.FontStyles.Bold;
                _hidden.outlineWidth = 0.2f;
                _hidden.outlineColor = new Color32(0, 0, 0, 255);
            }

            bool show = count > 0;
            if (show)
                _hidden.text = count + " markers hidden by the pin limit."
                    + " Zoom in or raise Most pins.";
            // SetActive is called only when visibility changes, since Draw calls this method on
            // every redraw.
            if (_hidden.gameObject.activeSelf != show)
                _hidden.gameObject.SetActive(show);
        }

        /// <summary>
        /// Turns off every pooled label from index used onward. The null test skips entries whose
        /// objects no longer exist.
        /// </summary>
        private static void HideLabels(int used)
        {
            for (int i = used; i < Labels.Count; i++)
                if (Labels[i] != null && Labels[i].gameObject.activeSelf)
                    Labels[i].gameObject.SetActive(false);
        }

        /// <summary>
        /// Draws a dot for each visible portal and a dashed line between portals that share a tag.
        /// Lines are drawn even when one or both ends are off view, because DrawDashes clips them
        /// to the map area.
        /// </summary>
        private static void DrawPortals(Rect rect, Rect uv, List<Dot> dots, List<Seg> segs,
                bool covered, Rect cover)
        {
            Minimap map = Minimap.instance;
            float ts = map.m_textureSize, ps = map.m_pixelSize, half = ts / 2f;

            // Maps each tag to the most recent portal seen with it, so three portals with one tag
            // draw two lines, chained in list order.
            var byTag = new Dictionary<string, PortalInfo>();

            foreach (PortalInfo pin in Portals.List)
            {
                float eu = ((pin.X / ps + half) / ts - uv.x) / uv.width;
                float ev = ((pin.Z / ps + half) / ts - uv.y) / uv.height;
                float x = rect.xMin + eu * rect.width;
                float y = rect.yMin + ev * rect.height;

                // The line is drawn before the visibility test below, so a link to an off-screen
                // portal still shows its visible part.
                if (!string.IsNullOrEmpty(pin.Tag) && byTag.TryGetValue(pin.Tag, out PortalInfo a))
                {
                    float ax = rect.xMin + ((a.X / ps + half) / ts - uv.x) / uv.width * rect.width;
                    float ay = rect.yMin + ((a.Z / ps + half) / ts - uv.y) / uv.height * rect.height;
                    DrawDashes(rect, segs, ax, ay, x, y);
                }
                // Portals with an empty tag never link and never enter the dictionary.
                if (!string.IsNullOrEmpty(pin.Tag)) byTag[pin.Tag] = pin;

                // The dot and its Target are added only for portals inside the view and not under
                // the panel; portals use the strict 0 to 1 range, without ViewMargin.
                if (eu < 0f || eu > 1f || ev < 0f || ev > 1f) continue;
                if (covered && cover.Contains(new Vector2(x, y))) continue;

                dots.Add(new Dot { X = x, Y = y, Radius = PortalRadius, Color = PortalColor });
                Targets.Add(new Target { X = x, Y = y, Radius = PortalRadius, Portal = pin });
            }
        }

        /// <summary>
        /// Splits the segment, once clipped to the layer, into 10 px dashes with 8 px gaps. For
        /// example, a 100 px line gives dashes starting at 0, 18, 36, 54, 72 and 90, and the last
        /// is cut short to end at 100.
        /// </summary>
        private static void DrawDashes(Rect rect, List<Seg> segs, float x0, float y0, float x1, float y1)
        {
            // A segment wholly outside the layer produces nothing.
            if (!Clip(rect, ref x0, ref y0, ref x1, ref y1)) return;

            float len = Vector2.Distance(new Vector2(x0, y0), new Vector2(x1, y1));
            // Ends that coincide would make the division by len below meaningless.
            if (len < 0.01f) return;

            Color32 c = PortalColor;
            // The dash alpha is set here, separately from the alpha of the portal dot.
            c.a = 88;
            const float dash = 10f, gap = 8f;
            // Dashing stops once the shared segment list reaches 10000 entries, so a very long or
            // zoomed-in line cannot grow it without bound.
            for (float d = 0f; d < len && segs.Count < 10000; d += dash + gap)
            {
                float t0 = d / len, t1 = Math.Min(d + dash, len) / len;
                segs.Add(new Seg { X0 = Mathf.Lerp(x0, x1, t0), Y0 = Mathf.Lerp(y0, y1, t0),
                                   X1 = Mathf.Lerp(x0, x1, t1), Y1 = Mathf.Lerp(y0, y1, t1),
                                   Width = LineWidth, Color = c });
            }
        }

        /// <summary>
        /// Draws world-map marks with their own grid, which uses the configured cell size without
        /// the crowding growth. Each cell keeps one group per kind, so rings of different kinds may
        /// overlap. Marks alone in their cell are drawn as dots, nearest to the view centre first,
        /// capped separately per kind.
        /// </summary>
        private static void DrawKnown(Rect rect, Rect uv, List<Dot> dots, List<Seg> segs,
                bool covered, Rect cover, ref int labels)
        {
            KnownHidden = 0;
            // KnownHidden is reset before the early return, so turning the feature off clears its
            // share of the hidden banner.
            if (!KnownWorld.Enabled) return;

            Minimap map = Minimap.instance;
            float span = map.m_textureSize * map.m_pixelSize;
            float cs = Settings.ClusterPixels.Value;
            float size = Settings.KnownSize.Value;

            // The column count turns a row and column into one cell number, and the cell key below
            // is built from it.
            int cols = (int)(rect.width / cs) + 1;

            // Groups by place and kind, so a count circle says what it is.
            KnownCells.Clear();
            foreach (KnownMark mark in KnownWorld.Marks)
            {
                if (mark.Kind == KnownMark.Area) continue; // names only, no pins
                if (!KnownWorld.Visible(mark)) continue;
                float x = rect.xMin + (mark.X / span + 0.5f - uv.x) / uv.width * rect.width;
                float y = rect.yMin + (mark.Z / span + 0.5f - uv.y) / uv.height * rect.height;
                if (!rect.Contains(new Vector2(x, y))) continue;
                if (covered && cover.Contains(new Vector2(x, y))) continue;

                // The cell key is the cell number times 16 plus the kind, so different kinds in
                // one cell never share a group. For example, row 2 and column 5 with 27 columns
                // give cell 59, and kind 3 gives key 59 × 16 + 3 = 947.
                long cell = ((long)((int)((y - rect.yMin) / cs) * cols
                        + (int)((x - rect.xMin) / cs))) * 16 + mark.Kind;
                if (KnownCells.TryGetValue(cell, out KnownGroup g))
                {
                    g.Count++; g.X += x; g.Y += y;
                    // Only the first mark's subtype is compared, so one differing mark is enough
                    // to make the group mixed.
                    if (g.Mark.Subtype != mark.Subtype) g.Mixed = true;
                    KnownCells[cell] = g;
                }
                else
                    KnownCells[cell] = new KnownGroup
                    {
                        Mark = mark, Count = 1, X = x, Y = y,
                    };
            }

            KnownSingles.Clear();
            // World-mark singles are ranked from the layer's centre, never from the player.
            float viewX = rect.center.x, viewY = rect.center.y;
            foreach (KnownGroup g in KnownCells.Values)
            {
                float x = g.X / g.Count, y = g.Y / g.Count;
                if (g.Count == 1)
                    KnownSingles.Add(new KeyValuePair<float, KnownMark>(
                        (x - viewX) * (x - viewX)
                        + (y - viewY) * (y - viewY), g.Mark));
                else
                {
                    // Mixed groups use the family colour; groups of a single subtype use the
                    // colour of their first mark.
                    Color32 fill = g.Mixed
                            ? KnownWorld.FamilyColor(g.Mark)
                            : KnownWorld.Color(g.Mark);
                    // Hazard groups keep the set mark size and get no count label.
                    bool hazard = g.Mark.Kind == KnownMark.Hazard;
                    // Other groups use the same logarithmic ring size as place rings.
                    float r = hazard ? size : Mathf.Min(GroupMax,
                            GroupBase + GroupGrow * Mathf.Log(g.Count, 2f));
                    AddDot(dots, x, y, r, fill);
                    string what = KnownWorld.GroupName(g.Mark, g.Mixed);
                    Targets.Add(new Target { X = x, Y = y, Radius = r, Count = g.Count,
                        Category = -1, Group = what });
                    if (!hazard && labels < LabelPool)
                    {
                        TMPro.TMP_Text label = LabelAt(labels++);
                        label.text = g.Count.ToString();
                        label.fontSize = 13f;
                        label.color = LabelColor;
                        label.rectTransform.anchoredPosition = new Vector2(x, y);
                        label.gameObject.SetActive(true);
                    }
                }
            }

            // Nearest first, so under the pin limit the marks closest to the view centre are the
            // ones kept.
            KnownSingles.Sort((a, b) => a.Key.CompareTo(b.Key));
            int maxPins = Settings.MaxPins.Value;
            // Every counter is cleared, not just those used, since the kinds present may differ
            // from the last draw.
            Array.Clear(FamilyShown, 0, FamilyShown.Length);
            foreach (KeyValuePair<float, KnownMark> pair in KnownSingles)
            {
                KnownMark mark = pair.Value;
                // Capped per kind, not overall.
                if (maxPins > 0 && FamilyShown[mark.Kind]++ >= maxPins)
                { KnownHidden++; continue; }
                // The position is recomputed from world coordinates, because KnownSingles stores
                // only the mark and its distance.
                float x = rect.xMin + (mark.X / span + 0.5f - uv.x) / uv.width * rect.width;
                float y = rect.yMin + (mark.Z / span + 0.5f - uv.y) / uv.height * rect.height;

                AddDot(dots, x, y, size, KnownWorld.Color(mark));
                // Kinds numbered 3 and above also get a symbol on top of their dot.
                if (mark.Kind >= 3)
                    _graphic.Symbols.Add(new Symbol { X = x, Y = y, Radius = size,
                        Code = mark.Kind + 10,
                        Color = new Color32(35, 30, 23, 235) });

                Targets.Add(new Target { X = x, Y = y, Radius = size, Known = mark });
            }
        }

        /// <summary>Clips one screen segment to the map area.</summary>
        internal static bool Clip(Rect rect, ref float x0, ref float y0,
                ref float x1, ref float y1)
        {
            // This is the Liang–Barsky line clipping algorithm, with the segment parameterised
            // from 0 at the first end to 1 at the second. Each edge of the rectangle narrows the
            // range [u0, u1], and an empty range means the segment misses the rectangle.
            float dx = x1 - x0, dy = y1 - y0;
            float u0 = 0f, u1 = 1f;
            // The four calls test the left, right, bottom and top edges in that order, and stop at
            // the first one that empties the range.
            if (!Bound(-dx, x0 - rect.xMin, ref u0, ref u1)) return false;
            if (!Bound(dx, rect.xMax - x0, ref u0, ref u1)) return false;
            if (!Bound(-dy, y0 - rect.yMin, ref u0, ref u1)) return false;
            if (!Bound(dy, rect.yMax - y0, ref u0, ref u1)) return false;
            // The far end is moved first, because the near end's new value would change x0 and y0,
            // which the far end's calculation still needs.
            x1 = x0 + u1 * dx; y1 = y0 + u1 * dy;
            x0 = x0 + u0 * dx; y0 = y0 + u0 * dy;
            return true;
        }

        /// <summary>
        /// Narrows [u0, u1] for one edge, where p is the direction of the segment toward the
        /// outside of that edge and q is how far the start lies inside it. Returns false when no
        /// part of the segment remains.
        /// </summary>
        private static bool Bound(float p, float q, ref float u0, ref float u1)
        {
            // A near-zero p means the segment runs parallel to this edge; it survives only if the
            // start lies on the inside, that is, q is not negative.
            if (Math.Abs(p) < 1e-5f) return q >= 0f;
            float u = q / p;
            // With a negative p the segment enters through this edge, so u can only raise u0; with
            // a positive p it leaves, so u can only lower u1. A crossing outside the current range
            // rejects the segment.
            if (p < 0f) { if (u > u1) return false; if (u > u0) u0 = u; }
            else        { if (u < u0) return false; if (u < u1) u1 = u; }
            return true;
        }

        /// <summary>
        /// Draws the visible route search as solid coloured segments, with portal jumps drawn as
        /// dashes between two dots and a numbered tag label at the jump's start. Segments are
        /// clipped to the layer before they are added.
        /// </summary>
        private static void DrawRoute(Rect rect, Rect uv, List<Seg> segs, List<Dot> dots,
                ref int labels)
        {
            NavSearch search = Navigator.Visible;
            // Nothing is drawn while the search is still running or after it was cancelled.
            if (search == null || !search.Finished || search.Cancelled) return;

            Minimap map = Minimap.instance;
            float span = map.m_textureSize * map.m_pixelSize;

            int jump = 0;
            // The loop stops once the shared segment list holds 14000 entries, which also stops
            // further route drawing.
            for (int i = 1; i < search.Points.Count && segs.Count < 14000; i++)
            {
                NavPoint a = search.Points[i - 1];
                NavPoint b = search.Points[i];
                float ax = rect.xMin + (a.X / span + 0.5f - uv.x) / uv.width * rect.width;
                float ay = rect.yMin + (a.Z / span + 0.5f - uv.y) / uv.height * rect.height;
                float bx = rect.xMin + (b.X / span + 0.5f - uv.x) / uv.width * rect.width;
                float by = rect.yMin + (b.Z / span + 0.5f - uv.y) / uv.height * rect.height;

                // A step whose end point has Portal mode is a jump: it gets endpoint dots, a
                // dashed link and a label instead of a solid segment.
                if (b.Mode == NavMode.Portal)
                {
                    if (rect.Contains(new Vector2(ax, ay)))
                        AddDot(dots, ax, ay, PortalJump, PortalJumpColor);
                    if (rect.Contains(new Vector2(bx, by)))
                        AddDot(dots, bx, by, PortalJump, PortalJumpColor);
                    DrawDashes(rect, segs, ax, ay, bx, by);
                    jump++;
                    // Jumps are numbered in route order. The label is placed under the start dot
                    // and needs a free label from the shared pool.
                    if (rect.Contains(new Vector2(ax, ay)) && labels < LabelPool)
                    {
                        TMPro.TMP_Text label = LabelAt(labels++);
                        string tag = PortalTag(a.X, a.Z, b.X, b.Z);
                        label.text = jump + ". " + (string.IsNullOrEmpty(tag) ? "portal" : tag);
                        label.fontSize = 12f;
                        label.color = PortalTagColor;
                        label.rectTransform.anchoredPosition = new Vector2(ax, ay - (PortalJump + 10f));
                        label.gameObject.SetActive(true);
                    }
                    continue;
                }

                // Clip changes ax..by in place, so the segment added below is its visible part
                // only.
                if (!Clip(rect, ref ax, ref ay, ref bx, ref by)) continue;

                Color32 color = RouteColor(a, b);
                segs.Add(new Seg { X0 = ax, Y0 = ay, X1 = bx, Y1 = by,
                        Width = 3.5f, Color = color });
            }
        }

        // The tag of the portal pair nearest each end of a route jump, or null
        // when no tagged pair lies within two search cells of both ends.
        internal static string PortalTag(float ax, float az, float bx, float bz)
        {
            // For each tagged portal within the limit of the jump's start, it checks every other
            // portal with the same tag within the limit of the jump's end. It keeps the tag with
            // the smallest sum of the two distances, so this search is quadratic in the number of
            // portals.
            string tag = null;
            // Two search cells of tolerance; for example, 16 m cells allow each end to be up to 32
            // m from a portal.
            float limit = Settings.CellMeters.Value * 2f;
            float best = float.MaxValue;
            List<PortalInfo> list = Portals.List;

            for (int i = 0; i < list.Count; i++)
            {
                PortalInfo a = list[i];
                if (string.IsNullOrEmpty(a.Tag)) continue;
                float da = NavSearch.Distance(ax, az, a.X, a.Z);
                if (da > limit) continue;

                for (int k = 0; k < list.Count; k++)
                {
                    PortalInfo b = list[k];
                    // The partner must be a different portal with exactly the same tag.
                    if (k == i || b.Tag != a.Tag) continue;
                    float db = NavSearch.Distance(bx, bz, b.X, b.Z);
                    if (db > limit) continue;

                    float total = da + db;
                    // A tie keeps the pair found first.
                    if (total >= best) continue;
                    best = total;
                    tag = a.Tag;
                }
            }
            return tag;
        }

        /// <summary>
        /// Colours a route step by the first rule that applies: ash water, then sailing on both
        /// ends, then a portal jump, then water at either end, then a rock source. All other steps
        /// fall back to a slope shade between green and reddish brown.
        /// </summary>
        internal static Color RouteColor(NavPoint a, NavPoint b)
        {
            // Boiling ash water takes priority over every other rule and uses the terrain
            // overlay's colour, drawn almost opaque.
            if (a.Surface == NavSurface.AshWater || b.Surface == NavSurface.AshWater)
            {
                Color c = TerrainOverlay.BoilingColor;
                c.a = 0.96f;
                return c;
            }
            if (a.Mode == NavMode.Sail && b.Mode == NavMode.Sail)
                return new Color32(46, 92, 168, 245);
            if (b.Mode == NavMode.Portal)
                return new Color32(170, 120, 210, 110);
            if (a.Surface == NavSurface.Water || b.Surface == NavSurface.Water)
                return new Color32(93, 153, 179, 245);
            if (a.Source == RouteStore.RockSource || b.Source == RouteStore.RockSource)
                return new Color32(205, 45, 40, 245);

            // The slope angle comes from the height difference over the horizontal distance. For
            // example, a 5 m rise over 10 m gives atan(0.5) ≈ 26.6°, which with a 30° MaxSlope is
            // about 89% of the way to the steep colour.
            float rise = Mathf.Atan2(Math.Abs(b.Height - a.Height),
                    NavSearch.Distance(a.X, a.Z, b.X, b.Z)) * Mathf.Rad2Deg;
            return Color.Lerp(new Color32(139, 174, 112, 245),
                    new Color32(187, 103, 78, 245),
                    Mathf.Clamp01(rise / Settings.MaxSlope.Value));
        }

        // --- clicks and hover ---------------------------------------------

        private static Camera CanvasCamera()
        {
            // Screen-space overlay canvases need a null camera for the RectTransformUtility
            // conversions; other render modes use the canvas's world camera.
            return _canvas == null || _canvas.renderMode == RenderMode.ScreenSpaceOverlay
                    ? null : _canvas.worldCamera;
        }

        /// <summary>
        /// Opens the marker menu for the nearest place or world mark under the pointer and returns
        /// true only when it did. In every other case it hides the menu and returns false, for
        /// example when the pointer is over the panel, over no pickable marker, or over a saved
        /// pin.
        /// </summary>
        internal static bool PickUnderMouse()
        {
            Minimap map = Minimap.instance;
            if (!Plugin.Enabled.Value || map == null || Panel.PointerOver || _rect == null)
            { MarkerMenu.Hide(); return false; }
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    _rect, Input.mousePosition, CanvasCamera(), out Vector2 local))
            { MarkerMenu.Hide(); return false; }

            Target? hit = null;
            float best = float.MaxValue;
            foreach (Target candidate in Targets)
            {
                // Only targets with an Entry or a Known mark can be picked; rings, world-mark
                // groups and portals are ignored.
                if (candidate.Entry == null && candidate.Known == null) continue;
                float d = Vector2.Distance(local, new Vector2(candidate.X, candidate.Y));
                // The pointer must be within the target's radius plus HoverPixels. With the strict
                // comparison against best, the earlier target in Targets wins an exact tie.
                if (d > candidate.Radius + HoverPixels || d >= best) continue;
                best = d; hit = candidate;
            }
            // A saved pin under the pointer takes the click instead.
            if (!hit.HasValue || MarkerMenu.SavedPinUnderMouse(map)) { MarkerMenu.Hide(); return false; }

            MarkerMenu.Show(map, hit.Value.Entry, hit.Value.Known, CanvasCamera());
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("picked map marker");
            return true;
        }

        /// <summary>
        /// Shows a tip for the nearest target of any type under the pointer, and hides it when
        /// there is none or when the panel or marker menu has the pointer.
        /// </summary>
        private static void Hover(Minimap map)
        {
            if (Panel.PointerOver || MarkerMenu.Open || Targets.Count == 0
                    || !RectTransformUtility.ScreenPointToLocalPointInRectangle(
                            _rect, Input.mousePosition, CanvasCamera(), out Vector2 local)
                    || !_rect.rect.Contains(local))
            {
                if (_tip != null && _tip.activeSelf) _tip.SetActive(false);
                return;
            }

            // Squared distances are compared, which avoids a square root per target; the reach is
            // squared to match.
            int found = -1;
            float best = float.MaxValue;
            for (int i = 0; i < Targets.Count; i++)
            {
                float dx = Targets[i].X - local.x, dy = Targets[i].Y - local.y;
                float distance = dx * dx + dy * dy;
                float reach = Targets[i].Radius + HoverPixels;
                // Ties keep the earlier target, so a ring drawn before a dot at the same spot
                // wins.
                if (distance > reach * reach || distance >= best) continue;
                best = distance; found = i;
            }

            // The tip is hidden rather than left showing stale text whenever nothing is in reach.
            if (found < 0) { if (_tip != null && _tip.activeSelf) _tip.SetActive(false); return; }
            ShowTip(map, TipText(Targets[found]));
        }

        /// <summary>
        /// Builds the tip text, checking target types in this order: world-mark group, world mark,
        /// portal, place ring and single place. Only the first match is used.
        /// </summary>
        private static string TipText(Target target)
        {
            // Only world-mark groups set Group, so this branch never applies to place rings.
            if (target.Group != null)
                return target.Count + " " + target.Group + "\nzoom in to see them";
            if (target.Known != null)
                return target.Known.Name + (string.IsNullOrEmpty(target.Known.Contents)
                    ? "" : "\n" + target.Known.Contents.Substring(
                        0, Math.Min(90, target.Known.Contents.Length)));
            if (target.Portal != null)
                return "Portal " + (string.IsNullOrEmpty(target.Portal.Tag)
                        ? "(no name)" : target.Portal.Tag);
            // A target with none of these fields set is a place ring; it shows its family title,
            // or a hint to zoom in when the ring is mixed.
            if (target.Entry == null)
                return target.Count + " places"
                        + (target.Category >= 0 ? ", " + Categories.Titles[Categories.Order[target.Category]]
                            : ", zoom in to see them");

            Entry entry = target.Entry;
            // A single place lists its kind, possible and done flags and, when the player's
            // position is known, the distance and direction to it.
            string text = entry.Kind + (entry.Possible ? " (possible site)" : "")
                    + (entry.Done ? " (done)" : "");
            // The distance and direction are measured from the player in world metres, not in map
            // pixels.
            Vector3? from = Session.PlayerPosition();
            if (from.HasValue)
            {
                float dx = entry.X - from.Value.x, dz = entry.Z - from.Value.z;
                text += "\n" + Nearest.Distance(dx, dz).ToString("F0") + " m "
                        + Nearest.Direction(dx, dz);
            }
            return text;
        }

        /// <summary>
        /// Places the tip box 14 px up and right of the pointer inside the large map root. The box
        /// is created on first use and sized from the text each time it is shown.
        /// </summary>
        private static void ShowTip(Minimap map, string text)
        {
            RectTransform parent = map.m_largeRoot != null
                    ? (RectTransform)map.m_largeRoot.transform : null;
            if (parent == null) return;

            // The box is a semi-transparent black Image with its text as a child; it ignores
            // raycasts so it never blocks clicks on the map.
            if (_tip == null)
            {
                _tip = new GameObject("ValheimNavigator_Tip",
                    typeof(RectTransform), typeof(Image));
                _tip.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.75f);
                _tip.GetComponent<Image>().raycastTarget = false;
                RectTransform background = (RectTransform)_tip.transform;
                background.SetParent(parent, false);
                // Anchor and pivot sit at the bottom-left corner, so anchoredPosition counts from
                // the parent's bottom-left corner.
                background.anchorMin = background.anchorMax = background.pivot = Vector2.zero;
                _tipText = Ui.Label(_tip.transform, "Text", 6f, 4f, 240f, 40f, 15f,
                    TMPro.TextAlignmentOptions.TopLeft, Ui.Ink);
                _tipText.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
                _tipText.overflowMode = TMPro.TextOverflowModes.Overflow;
            }
            // If the pointer cannot be converted into the parent's space, the tip keeps its old
            // text and position.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    parent, Input.mousePosition, CanvasCamera(), out Vector2 local)) return;

            _tipText.text = text;
            RectTransform box = (RectTransform)_tip.transform;
            // Lines are counted by newlines to set the height. For example, two lines give 12 + 2
            // × 19 = 50 px.
            int lines = 1;
            foreach (char c in text) if (c == '\n') lines++;
            // The width is the text's preferred width plus 14 px padding, with a minimum of 60 px;
            // the text area is then 12 px narrower and 8 px shorter than the box.
            box.sizeDelta = new Vector2(Mathf.Max(60f, _tipText.GetPreferredValues(text).x + 14f),
                    12f + lines * 19f);
            ((RectTransform)_tipText.transform).sizeDelta = box.sizeDelta - new Vector2(12f, 8f);
            // local is measured from the parent's pivot, so subtracting rect.min turns it into an
            // offset from the bottom-left corner, which matches the box's anchor.
            box.anchoredPosition = local - parent.rect.min
                    + new Vector2(TipOffset, TipOffset);
            _tip.SetActive(true);
            // Moving the tip to the last sibling draws it above the rest of the map's UI.
            _tip.transform.SetAsLastSibling();
        }
    }
}
