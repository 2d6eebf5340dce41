/*
 * Draws a marker overlay on the large map and answers hover and click on it. Frame runs each
 * frame. It builds the overlay under the map image once, re-collects world entries into whole-map
 * coordinates when flagged or when the session version changes, and redraws only when a flag, the
 * view window, the view size or the portal version changes. Draw sorts the visible marks into
 * screen grid cells. Cells holding several marks become merged group circles with counts, and lone
 * marks become pins, nearest the player first, capped per category; portals, known-world marks and
 * the route are added after them. Each drawn item is also stored as a Target, which Hover and
 * PickUnderMouse test against the cursor, and every kind of label comes from one reused pool
 * indexed by a running counter.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNavigator
{
    // One marker canvas over the big map. The marks are collected again only when a filter or the
    // indexed save changes; they are drawn again when the view moves.
    internal static class Layers
    {
        /// <summary>
        /// U and V place the entry across the whole map texture, each from 0 to 1. Category indexes
        /// Categories.Order, or is -1 when the kind's category is not in that order, since
        /// Array.IndexOf returns -1.
        /// </summary>
        private struct Mark
        {
            internal float U;
            internal float V;
            internal Entry Entry;
            internal int Category;
        }

        /// <summary>
        /// A hit area left by Draw for the tooltip and the click. TipText checks Group, then Known,
        /// then Portal, then Entry. A target with none of them set is a group from Draw and shows
        /// Count with its Category, where -1 means mixed.
        /// </summary>
        private struct Target
        {
            internal float X;
            internal float Y;
            internal float Radius;
            internal Entry Entry;
            internal int Count;
            internal int Category;
            internal PortalInfo Portal;
            internal KnownMark Known;
            internal string Group;
        }

        /// <summary>
        /// The number of valid entries at the front of _marks; the array itself can be longer.
        /// </summary>
        private static int _count;
        /// <summary>
        /// Set after the first failure so that Frame logs only once until Create runs again.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// The view window, rect size and portal version of the last Draw; Frame compares them to
        /// decide whether to redraw.
        /// </summary>
        private static Rect _lastUv;
        private static Vector2 _lastSize;
        private static MarkerGraphic _graphic;
        private static RectTransform _rect;
        private static Canvas _canvas;
        private static GameObject _tip;
        private static TMP_Text _tipText;
        private static TMP_Text _hidden;
        private static Mark[] _marks = new Mark[0];
        private static bool _marksDirty = true;
        private static bool _drawDirty = true;
        /// <summary>
        /// Starts at -1, so the first ready session always differs from it and causes a Collect.
        /// </summary>
        private static int _indexVersion = -1;
        /// <summary>
        /// Starts at -2 because Frame uses -1 when portal lines are off, and the first frame must
        /// still differ from the stored value.
        /// </summary>
        private static int _lastPortalVersion = -2;
        /// <summary>
        /// These are parallel per-cell arrays of the Draw grid, indexed row by row. _cellX and
        /// _cellY hold sums of local positions, which Draw later divides by the count.
        /// </summary>
        private static int[] _cellCount = new int[0];
        private static int[] _cellFirst = new int[0];
        private static int[] _cellCategory = new int[0];
        private static bool[] _cellMixed = new bool[0];
        private static float[] _cellX = new float[0];
        private static float[] _cellY = new float[0];
        private static readonly List<SingleItem> Singles = new List<SingleItem>();
        private static readonly List<Target> Targets = new List<Target>();
        private static readonly List<TMP_Text> Labels = new List<TMP_Text>();
        private static readonly Comparison<SingleItem> ByDistance = (a, b) => a.Distance.CompareTo(b.Distance);
        /// <summary>
        /// Sized to the number of categories plus one, so that a mixed or unknown category of -1
        /// uses slot 0.
        /// </summary>
        private static int[] CategoryShown = new int[0];
        private static readonly List<GroupItem> Groups = new List<GroupItem>();

        /// <summary>
        /// Raised at the end of each Draw that gets past the empty-rect check.
        /// </summary>
        internal static event Action Drawn;
        /// <summary>
        /// Forces both a re-collect and a redraw on the next Frame.
        /// </summary>
        internal static void Dirty() { _marksDirty = true; _drawDirty = true; }

        // Hides the tooltip and the look-up card.
        internal static void Close()
        {
            if (_tip != null) _tip.SetActive(false);
            MarkerMenu.Hide();
        }

        internal static void Frame(Minimap map)
        {
            // When the plugin is off, the overlay stops updating, and any tooltip already shown is
            // left untouched here.
            if (!Plugin.Enabled.Value) return;
            try
            {
                RawImage image = map.m_mapImageLarge;
                if (image == null) return;
                // The overlay is built lazily on the first frame that has a large map image.
                if (_graphic == null) Create(image);

                if (Session.Ready && Session.Version != _indexVersion)
                {
                    _indexVersion = Session.Version;
                    _marksDirty = true;
                }
                // New marks always need a redraw, even if the view has not moved.
                if (_marksDirty) { Collect(map); _drawDirty = true; }

                Rect rect = _rect.rect;
                Rect uv = image.uvRect;
                bool portalLines = Settings.PortalLines.Value && Settings.PortalsOn.Value;
                if (portalLines) Portals.Refresh(Settings.PortalSeconds.Value);
                // Portal lines that are off map to -1, so switching them on or off changes the
                // value and triggers a redraw.
                int portalVersion = portalLines ? Portals.Version : -1;
                if (_drawDirty || uv != _lastUv || rect.size != _lastSize || portalVersion != _lastPortalVersion)
                {
                    Draw(rect, uv, portalLines);
                    _lastUv = uv;
                    _lastSize = rect.size;
                    _lastPortalVersion = portalVersion;
                    _drawDirty = false;
                }
                // Hover runs every frame, even without a redraw, because the cursor moves
                // independently of the map.
                Hover(map);
                CursorReadout.Frame(map, _rect, CanvasCamera());
            }
            catch (Exception e)
            {
                // The exception is logged once and the frame is then dropped. Create resets the
                // flag, so a rebuilt overlay can log again.
                if (!_warned) Plugin.Log.LogWarning("the marker layer failed: " + e);
                _warned = true;
            }
        }

        private static void Create(RawImage image)
        {
            // RectMask2D clips the labels and other UI children of the overlay to its rect.
            GameObject go = new GameObject("ValheimNavigator_Markers", typeof(RectTransform), typeof(CanvasRenderer), typeof(RectMask2D));
            go.transform.SetParent(image.transform, false);
            _rect = (RectTransform)go.transform;
            // Old labels belonged to the previous overlay, so the pool is emptied and LabelAt
            // builds new ones under this rect.
            Labels.Clear();
            _warned = false;
            _drawDirty = true;
            // Anchors from 0 to 1 with zero offsets stretch the overlay over the whole map image.
            // The centre pivot puts local (0,0) at the middle, which is the space that Draw
            // positions use.
            _rect.anchorMin = Vector2.zero;
            _rect.anchorMax = Vector2.one;
            _rect.pivot = new Vector2(0.5f, 0.5f);
            _rect.offsetMin = Vector2.zero;
            _rect.offsetMax = Vector2.zero;
            _graphic = go.AddComponent<MarkerGraphic>();
            // Turning off raycasts lets clicks pass through the dots to the map underneath.
            _graphic.raycastTarget = false;
            _canvas = image.GetComponentInParent<Canvas>();
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("marker layer built on the large map");
        }

        private static void Collect(Minimap map)
        {
            _count = 0;
            _marksDirty = false;
            // Without a ready session there are no marks, so Draw shows nothing.
            if (!Session.Ready) { Wanted = 0; return; }
            float size = map.m_textureSize;
            float pixel = map.m_pixelSize;
            float half = size / 2f;
            foreach (KindData kind in Session.Kinds.Values)
            {
                if (!Settings.KindOn(kind)) continue;
                int category = Array.IndexOf(Categories.Order, kind.Category);
                List<Entry> items = kind.Items;
                for (int i = 0; i < items.Count; i++)
                {
                    // The array doubles when full, with at least 256 slots. It grows before the
                    // filter check, so it can end up a little larger than needed.
                    if (_count == _marks.Length) Array.Resize(ref _marks, Math.Max(256, _marks.Length * 2));
                    Entry entry = items[i];
                    // A filter of 0 keeps all entries, 1 keeps only Placed entries, and any other
                    // value keeps only unplaced ones.
                    if (Settings.SpawnFilter.Value != 0 && entry.Placed != (Settings.SpawnFilter.Value == 1)) continue;
                    // World metres become texture pixels from the centre, are shifted by half the
                    // texture, then normalised. For example, with size 2048 and pixel 12, X = 1200
                    // gives (100 + 1024) / 2048 ≈ 0.549.
                    _marks[_count++] = new Mark { U = (entry.X / pixel + half) / size, V = (entry.Z / pixel + half) / size, Entry = entry, Category = category };
                }
            }
            Wanted = _count;
        }

        private static Color32 ColorOf(int category)
        {
            // Category -1, which marks a mixed group or an unknown category, gets the light grey
            // MixedColor.
            return category >= 0 ? Ui.DotColor(Categories.Order[category]) : MixedColor;
        }

        private static void EnsureCells(int cells)
        {
            // The arrays only grow, with a floor of 1024 cells. Old contents are dropped, and Draw
            // clears the prefix it uses.
            if (_cellCount.Length >= cells) return;
            int wanted = Math.Max(cells, 1024);
            _cellCount = new int[wanted];
            _cellFirst = new int[wanted];
            _cellCategory = new int[wanted];
            _cellMixed = new bool[wanted];
            _cellX = new float[wanted];
            _cellY = new float[wanted];
        }

        // A dot with a ring.
        private static void AddDot(List<Dot> dots, float x, float y, float radius, Color32 color)
        {
            // The black ring is a second dot OutlinePixels wider, added to the list just before
            // the coloured one.
            dots.Add(new Dot { X = x, Y = y, Radius = radius + OutlinePixels, Color = Outline });
            dots.Add(new Dot { X = x, Y = y, Radius = radius, Color = color });
        }

        private static readonly Color32 Outline = new Color32(0, 0, 0, 200);
        private static TMP_Text LabelAt(int index)
        {
            // The pool grows up to the index asked for. Callers keep the index below LabelPool, so
            // at most 80 labels ever exist.
            while (Labels.Count <= index)
            {
                TMP_Text label = Ui.Label(_rect, "Count" + Labels.Count, 0f, 0f, 48f, 20f, 13f, TextAlignmentOptions.Midline, LabelColor);
                RectTransform rt = (RectTransform)label.transform;
                // The centre anchor and pivot make anchoredPosition equal to the label's centre in
                // the overlay's centred local space.
                rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                label.fontStyle = FontStyles.Bold;
                label.overflowMode = TextOverflowModes.Overflow;
                Labels.Add(label);
            }
            return Labels[index];
        }

        private static readonly Color LabelColor = new Color(0.05f, 0.05f, 0.05f, 1f);
        private static readonly Color32 PortalColor = new Color32(174, 157, 177, 58);
        private static readonly Color32 MixedColor = new Color32(235, 235, 235, 235);
        private static float GroupRadius(int count)
        {
            // The radius is 9 plus 3 times log2 of the count, capped at 24. A count of 1 gives 9,
            // 2 gives 12, 8 gives 18, and 32 or more gives 24.
            return Mathf.Min(GroupMax, GroupBase + GroupGrow * Mathf.Log(count, 2f));
        }

        // Repeats, at most four times, because a merged group can come to overlap another one.
        private static void MergeGroups()
        {
            bool changed = true;
            // Two radii sum to at most 48, so after sorting by X only groups within 48 px to the
            // right can touch.
            float window = GroupMax * 2f;
            for (int pass = 0; changed && pass < 4; pass++)
            {
                changed = false;
                // Sorting by X lets the inner loop stop at the first group beyond the window.
                // Merged centres can move out of order, and the next pass sorts again.
                Groups.Sort((a, b) => a.X.CompareTo(b.X));
                for (int i = 0; i < Groups.Count; i++)
                {
                    GroupItem g = Groups[i];
                    for (int j = i + 1; j < Groups.Count && Groups[j].X - g.X <= window; j++)
                    {
                        GroupItem o = Groups[j];
                        // Groups merge when their centres are closer than 85% of the sum of their
                        // radii. For a count 2 (r 12) and a count 6 (r ≈ 16.75) the threshold is ≈
                        // 24.4.
                        float touch = (GroupRadius(g.Count) + GroupRadius(o.Count)) * 0.85f;
                        float dx = g.X - o.X, dy = g.Y - o.Y;
                        if (dx * dx + dy * dy > touch * touch) continue;
                        int count = g.Count + o.Count;
                        // The new centre is weighted by count. Count 2 at x 0 and count 6 at x 15
                        // merge to count 8 at x 11.25. g keeps absorbing further groups with its
                        // new, larger radius.
                        g = new GroupItem
                        {
                            X = (g.X * g.Count + o.X * o.Count) / count,
                            Y = (g.Y * g.Count + o.Y * o.Count) / count,
                            Count = count,
                            Category = g.Category == o.Category ? g.Category : -1
                        };
                        // Decrementing j makes the loop revisit the index the removal shifted
                        // into.
                        Groups.RemoveAt(j--);
                        changed = true;
                    }
                    Groups[i] = g;
                }
            }
        }

        private struct KnownGroup { internal KnownMark Mark; internal int Count; internal float X; internal float Y; internal bool Mixed; }
        private struct GroupItem { internal float X; internal float Y; internal int Count; internal int Category; }

        private struct SingleItem { internal int Cell; internal float Distance; }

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
            int used = 0;
            // A degenerate view clears every list and refreshes the graphic so nothing stale stays
            // visible, and Drawn is not raised.
            if (w < 1f || h < 1f || uv.width <= 0f || uv.height <= 0f) { _graphic.Refresh(); HideLabels(0); return; }
            // This maps whole-map coordinates into the view: u = (U - uv.x) / uv.width is 0 to 1
            // across the visible part.
            float ik = 1f / uv.width, jk = 1f / uv.height;
            // The cells grow when many places are in view.
            int places = 0;
            // This first pass only counts marks strictly inside the view, which sets the cell
            // size.
            for (int i = 0; i < _count; i++)
            {
                float u = (_marks[i].U - uv.x) * ik, v = (_marks[i].V - uv.y) * jk;
                if (u >= 0f && u <= 1f && v >= 0f && v <= 1f) places++;
            }
            // The cell size scales with the square root of crowding, clamped between 1 and 2
            // times. With ClusterPixels 40 and 675 places, sqrt(2.25) = 1.5 gives 60 px; 300
            // places or fewer leave 40.
            float tile = Settings.ClusterPixels.Value * Mathf.Clamp(Mathf.Sqrt(places / CrowdedPlaces), 1f, 2f);
            // The +1 adds a partial cell at the right and top edges.
            int cols = (int)(w / tile) + 1, rows = (int)(h / tile) + 1;
            int cells = cols * rows;
            EnsureCells(cells);
            // Only the counts and position sums need clearing. The first, category and mixed
            // values are written when a cell receives its first mark.
            Array.Clear(_cellCount, 0, cells);
            Array.Clear(_cellX, 0, cells);
            Array.Clear(_cellY, 0, cells);
            float ik2 = 1f / uv.width, jk2 = 1f / uv.height;
            bool covered = Panel.CoveredArea(_rect, out Rect cover);
            for (int i = 0; i < _count; i++)
            {
                float u = (_marks[i].U - uv.x) * ik2, v = (_marks[i].V - uv.y) * jk2;
                // Marks up to 3% beyond the view still count. They are clamped into the edge
                // cells, so edge groups include them and their averages can sit slightly outside.
                if (u < -0.03f || u > 1.03f || v < -0.03f || v > 1.03f) continue;
                // Marks under the panel's covered area are left out entirely.
                if (covered && cover.Contains(new Vector2(rect.xMin + u * w, rect.yMin + v * h))) continue;
                int ci = Mathf.Clamp((int)(u * w / tile), 0, cols - 1);
                int cj = Mathf.Clamp((int)(v * h / tile), 0, rows - 1) * cols + ci;
                // The first mark sets the cell's category. Any later mark with a different
                // category marks the cell as mixed.
                if (_cellCount[cj] == 0) { _cellFirst[cj] = i; _cellCategory[cj] = _marks[i].Category; _cellMixed[cj] = false; }
                else if (_cellCategory[cj] != _marks[i].Category) _cellMixed[cj] = true;
                _cellCount[cj]++;
                _cellX[cj] += rect.xMin + u * w;
                _cellY[cj] += rect.yMin + v * h;
                // InView counts every binned mark, including those in the margin and excluding
                // those covered by the panel.
                InView++;
            }
            // The pins that fit are the ones nearest the character.
            float fromX = rect.center.x, fromY = rect.center.y;
            // Distances are measured from the player when the player is inside the view, otherwise
            // from the view centre.
            Vector3? here = Session.PlayerPosition();
            if (here.HasValue)
            {
                Minimap mm = Minimap.instance;
                float size = mm.m_textureSize * mm.m_pixelSize;
                // X / (texture × pixel) + 0.5 equals the (X / pixel + half) / size used in
                // Collect, then the view mapping is applied.
                float px = rect.xMin + ((here.Value.x / size + 0.5f - uv.x) / uv.width) * rect.width;
                float py = rect.yMin + ((here.Value.z / size + 0.5f - uv.y) / uv.height) * rect.height;
                if (rect.Contains(new Vector2(px, py))) { fromX = px; fromY = py; }
            }
            Groups.Clear();
            for (int i = 0; i < cells; i++)
            {
                int count = _cellCount[i];
                if (count == 0) continue;
                float cx = _cellX[i] / count, cy = _cellY[i] / count;
                if (count == 1)
                {
                    // Squared distance is enough, because it is only used for ordering.
                    Singles.Add(new SingleItem { Cell = i, Distance = (cx - fromX) * (cx - fromX) + (cy - fromY) * (cy - fromY) });
                    continue;
                }
                Groups.Add(new GroupItem { X = cx, Y = cy, Count = count, Category = _cellMixed[i] ? -1 : _cellCategory[i] });
            }
            MergeGroups();
            // A single place under a group's circle joins that group.
            for (int s = Singles.Count - 1; s >= 0; s--)
            {
                // Walking backwards lets RemoveAt drop the current single without skipping the
                // next. A count-1 cell's sum is its position. The single joins the first group
                // whose circle covers it, not the nearest one.
                int cell = Singles[s].Cell;
                for (int index = 0; index < Groups.Count; index++)
                {
                    GroupItem group = Groups[index];
                    float reach = GroupRadius(group.Count);
                    float gx = _cellX[cell] - group.X, gy = _cellY[cell] - group.Y;
                    if (gx * gx + gy * gy > reach * reach) continue;
                    // A single of another category turns the group mixed (-1); the radius check
                    // used the count before this increment.
                    if (group.Category != _marks[_cellFirst[cell]].Category) group.Category = -1;
                    group.Count++;
                    Groups[index] = group;
                    Singles.RemoveAt(s);
                    break;
                }
            }
            // Largest groups come first, so they claim the pool's labels first when more than 80
            // are needed.
            Groups.Sort((a, b) => b.Count.CompareTo(a.Count));
            foreach (GroupItem group in Groups)
            {
                float radius = GroupRadius(group.Count);
                AddDot(dots, group.X, group.Y, radius, ColorOf(group.Category));
                Target tg = new Target { X = group.X, Y = group.Y, Radius = radius, Count = group.Count, Category = group.Category };
                Targets.Add(tg);
                // Groups beyond the pool limit still get their circle but no count text.
                if (used < LabelPool)
                {
                    TMP_Text count = LabelAt(used++);
                    count.text = group.Count.ToString();
                    count.fontSize = 13f;
                    count.color = LabelColor;
                    ((RectTransform)count.transform).anchoredPosition = new Vector2(group.X, group.Y);
                    count.gameObject.SetActive(true);
                }
                GroupsShown++;
            }
            // Pool entries past the group labels are hidden now. Later steps may reactivate some,
            // and the final HideLabels hides whatever stays unused.
            HideLabels(used);

            // Nearest-first order means the per-category cap keeps the pins closest to the player
            // or view centre.
            Singles.Sort(ByDistance);
            int limit = Settings.MaxPins.Value;
            int shown = 0;
            if (CategoryShown.Length < Categories.Order.Length + 1) CategoryShown = new int[Categories.Order.Length + 1];
            Array.Clear(CategoryShown, 0, CategoryShown.Length);
            for (int i = 0; i < Singles.Count; i++)
            {
                int cell = Singles[i].Cell;
                Mark mark = _marks[_cellFirst[cell]];
                // A limit of 0 or less means no cap. The post-increment counts each pin, so with a
                // limit of 50 the 51st nearest pin of a category and all further ones are skipped.
                if (limit > 0 && CategoryShown[mark.Category + 1]++ >= limit) continue;
                shown++;
                float px = _cellX[cell], py = _cellY[cell];
                Color32 color = ColorOf(mark.Category);
                float size = Settings.DotSize.Value;
                // Done entries are faded to alpha 90 and drawn at DoneRadius instead of the dot
                // size setting.
                if (mark.Entry.Done) { color.a = 90; size = DoneRadius; }
                AddDot(dots, px, py, size, color);
                if (Settings.TypeIcons.Value && TypeSymbols.Code(mark.Entry) > 0)
                    _graphic.Symbols.Add(new Symbol { X = px, Y = py, Radius = size, Code = TypeSymbols.Code(mark.Entry),
                        Color = new Color32(35, 30, 23, (byte)(mark.Entry.Done ? 110 : 235)) });
                // Kind names appear only when less than 35% of the map's width is in view, and
                // they sit size + 12 px above the dot.
                if (Settings.Labels.Value && uv.width < 0.35f && used < LabelPool)
                {
                    TMP_Text label = LabelAt(used++);
                    label.text = mark.Entry.Kind;
                    label.fontSize = 12f;
                    label.color = Ui.Ink;
                    ((RectTransform)label.transform).anchoredPosition = new Vector2(px, py + size + 12f);
                    label.gameObject.SetActive(true);
                }
                Targets.Add(new Target { X = px, Y = py, Radius = size, Entry = mark.Entry, Category = mark.Category });
                SinglesShown++;
            }
            // SinglesHidden counts only the pins cut by the cap, not those merged into groups.
            SinglesHidden = Singles.Count - shown;
            // Portals, known marks and the route are added after the pins, and they keep drawing
            // labels from the same pool through used.
            if (portalLines) DrawPortals(rect, uv, dots, segs, covered, cover);
            DrawKnown(rect, uv, dots, segs, covered, cover, ref used);
            DrawRoute(rect, uv, segs, dots, ref used);
            HideLabels(used);
            // The note sums the pins hidden here and the known marks hidden in DrawKnown.
            ShowHidden(SinglesHidden + KnownHidden);
            _graphic.Refresh();
            Drawn?.Invoke();
        }

        /// <summary>
        /// Collect sets Wanted, Draw sets InView and the shown and hidden counts, and DrawKnown
        /// sets KnownHidden.
        /// </summary>
        internal static int Wanted, InView, SinglesShown, SinglesHidden, GroupsShown, KnownHidden;

        /// <summary>
        /// Indexed by a known mark's Kind, so kinds are expected to stay below 16.
        /// </summary>
        private static readonly int[] FamilyShown = new int[16];
        /// <summary>
        /// The key is the grid cell index times 16 plus Kind, so marks of different kinds in one
        /// cell form separate groups.
        /// </summary>
        private static readonly Dictionary<long, KnownGroup> KnownCells = new Dictionary<long, KnownGroup>();
        private static readonly List<KeyValuePair<float, KnownMark>> KnownSingles = new List<KeyValuePair<float, KnownMark>>();

        private static void ShowHidden(int count)
        {
            // The note is built once, centred 8 px below the top edge of the overlay.
            if (_hidden == null)
            {
                _hidden = Ui.Label(_rect, "HiddenNote", 0f, 0f, 520f, 26f, 15f, TextAlignmentOptions.Midline, Ui.Ink);
                RectTransform rt = (RectTransform)_hidden.transform;
                rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 1f);
                rt.anchoredPosition = new Vector2(0f, -8f);
                _hidden.fontStyle = FontStyles.Bold;
                _hidden.outlineWidth = 0.2f;
                _hidden.outlineColor = new Color32(0, 0, 0, 255);
            }
            bool show = count > 0;
            // The text changes only while the note is shown, and the active state is set only when
            // it differs.
            if (show) _hidden.text = count + " markers hidden by the pin limit. Zoom in or raise Most pins.";
            if (_hidden.gameObject.activeSelf != show) _hidden.gameObject.SetActive(show);
        }

        private static void HideLabels(int used)
        {
            // Only active labels are switched off, and null entries are skipped.
            for (int i = used; i < Labels.Count; i++)
                if (Labels[i] != null && Labels[i].gameObject.activeSelf) Labels[i].gameObject.SetActive(false);
        }

        private static readonly List<KeyValuePair<PortalInfo, PortalInfo>> Links = new List<KeyValuePair<PortalInfo, PortalInfo>>();

        // Portals that share a tag are joined by a dashed line.
        private static void DrawPortals(Rect rect, Rect uv, List<Dot> dots, List<Seg> segs, bool covered, Rect cover)
        {
            Minimap map = Minimap.instance;
            float size = map.m_textureSize, pixel = map.m_pixelSize, half = size / 2f;
            // Maps each tag to the latest portal seen with it. Each tagged portal links to the
            // previous one with the same tag, so three sharing a tag give the links 2→1 and 3→2.
            var seen = new Dictionary<string, PortalInfo>();
            foreach (PortalInfo portal in Portals.List)
            {
                float u = ((portal.X / pixel + half) / size - uv.x) / uv.width;
                float v = ((portal.Z / pixel + half) / size - uv.y) / uv.height;
                float px = rect.xMin + u * rect.width, py = rect.yMin + v * rect.height;
                PortalInfo peer;
                if (!string.IsNullOrEmpty(portal.Tag) && seen.TryGetValue(portal.Tag, out peer))
                {
                    float ax = rect.xMin + ((peer.X / pixel + half) / size - uv.x) / uv.width * rect.width;
                    float ay = rect.yMin + ((peer.Z / pixel + half) / size - uv.y) / uv.height * rect.height;
                    // The link is drawn even if both ends are outside the view, because DrawDashes
                    // clips it to the rect. The cover area is not applied to lines.
                    DrawDashes(rect, segs, ax, ay, px, py);
                }
                if (!string.IsNullOrEmpty(portal.Tag)) seen[portal.Tag] = portal;
                // Only portals strictly inside the view and not under the panel get a dot and a
                // target. Their target carries Portal, so it gets a tooltip, but PickUnderMouse
                // skips it.
                if (u < 0f || u > 1f || v < 0f || v > 1f) continue;
                if (covered && cover.Contains(new Vector2(px, py))) continue;
                dots.Add(new Dot { X = px, Y = py, Radius = PortalRadius, Color = PortalColor });
                Targets.Add(new Target { X = px, Y = py, Radius = PortalRadius, Portal = portal });
            }
        }

        private static void DrawDashes(Rect rect, List<Seg> segs, float x0, float y0, float x1, float y1)
        {
            // Clip shortens the line to the visible rect, and a line fully outside draws nothing.
            if (!Clip(rect, ref x0, ref y0, ref x1, ref y1)) return;
            float length = Vector2.Distance(new Vector2(x0, y0), new Vector2(x1, y1));
            if (length < 0.01f) return;
            Color32 color = PortalColor;
            color.a = 88;
            // A 10 px dash starts every 18 px, leaving an 8 px gap. A 50 px line gives the dashes
            // 0–10, 18–28 and 36–46. The count check covers every segment already in the list, not
            // just this line's.
            for (float at = 0f; at < length && segs.Count < 10000; at += 18f)
            {
                float from = at / length;
                float to = Math.Min(at + 10f, length) / length;
                segs.Add(new Seg
                {
                    X0 = Mathf.Lerp(x0, x1, from), Y0 = Mathf.Lerp(y0, y1, from),
                    X1 = Mathf.Lerp(x0, x1, to), Y1 = Mathf.Lerp(y0, y1, to), Width = LineWidth, Color = color
                });
            }
        }

        private static readonly Color32 PortalJumpColor = new Color32(170, 120, 210, 235);
        private static void DrawKnown(Rect rect, Rect uv, List<Dot> dots, List<Seg> segs, bool covered, Rect cover, ref int labels)
        {
            KnownHidden = 0;
            // KnownHidden is reset first, so the hidden note drops these marks when the feature is
            // off.
            if (!KnownWorld.Enabled) return;
            Minimap map = Minimap.instance;
            float texture = map.m_textureSize * map.m_pixelSize;
            // This grid uses the base cluster size, without Draw's crowding scale.
            float tile = Settings.ClusterPixels.Value, radius = Settings.KnownSize.Value;
            int cols = (int)(rect.width / tile) + 1;
            KnownCells.Clear();
            foreach (KnownMark mark in KnownWorld.Marks)
            {
                // Kind 1 marks and marks failing KnownWorld.Visible are never drawn here.
                if (mark.Kind == 1 || !KnownWorld.Visible(mark)) continue;
                float px = rect.xMin + ((mark.X / texture + 0.5f - uv.x) / uv.width) * rect.width;
                float py = rect.yMin + ((mark.Z / texture + 0.5f - uv.y) / uv.height) * rect.height;
                if (!rect.Contains(new Vector2(px, py))) continue;
                if (covered && cover.Contains(new Vector2(px, py))) continue;
                // For example, with tile 40 and a mark 85 px right and 130 px up from the corner,
                // the cell is (2,3), so the key is (3 × cols + 2) × 16 + Kind.
                long key = (((int)((py - rect.yMin) / tile)) * cols + (int)((px - rect.xMin) / tile)) * 16L + mark.Kind;
                KnownGroup g;
                // The first mark of a cell is kept as the representative. A different subtype
                // among later marks makes the group mixed, and a mixed group is coloured by
                // family.
                if (KnownCells.TryGetValue(key, out g)) { g.Count++; g.X += px; g.Y += py; if (g.Mark.Subtype != mark.Subtype) g.Mixed = true; KnownCells[key] = g; }
                else KnownCells[key] = new KnownGroup { Mark = mark, Count = 1, X = px, Y = py };
            }
            KnownSingles.Clear();
            float fromX = rect.center.x, fromY = rect.center.y;
            foreach (KnownGroup g in KnownCells.Values)
            {
                float px = g.X / g.Count, py = g.Y / g.Count;
                // Singles are sorted by squared distance from the view centre. The player position
                // plays no part here.
                if (g.Count == 1) { KnownSingles.Add(new KeyValuePair<float, KnownMark>((px - fromX) * (px - fromX) + (py - fromY) * (py - fromY), g.Mark)); continue; }
                Color32 color = g.Mixed ? KnownWorld.FamilyColor(g.Mark) : KnownWorld.Color(g.Mark);
                bool symbol = g.Mark.Kind == 2;
                // Kind 2 groups keep the known-mark size and get no count label. Other groups grow
                // like Draw's groups.
                float size = symbol ? radius : Mathf.Min(GroupMax, GroupBase + GroupGrow * Mathf.Log(g.Count, 2f));
                AddDot(dots, px, py, size, color);
                string name = KnownWorld.GroupName(g.Mark, g.Mixed);
                // Setting Group makes the tooltip read as a count of that group name. Known is
                // left null, so clicking a group opens nothing.
                Targets.Add(new Target { X = px, Y = py, Radius = size, Count = g.Count, Category = -1, Group = name });
                if (!symbol && labels < LabelPool) { TMP_Text count = LabelAt(labels++); count.text = g.Count.ToString(); count.fontSize = 13f; count.color = LabelColor; ((RectTransform)count.transform).anchoredPosition = new Vector2(px, py); count.gameObject.SetActive(true); }
            }
            KnownSingles.Sort((a, b) => a.Key.CompareTo(b.Key));
            int limit = Settings.MaxPins.Value;
            Array.Clear(FamilyShown, 0, FamilyShown.Length);
            foreach (KeyValuePair<float, KnownMark> pair in KnownSingles)
            {
                KnownMark mark = pair.Value;
                // The cap counts per Kind, not per category. Marks over it add to KnownHidden.
                if (limit > 0 && FamilyShown[mark.Kind]++ >= limit) { KnownHidden++; continue; }
                float px = rect.xMin + ((mark.X / texture + 0.5f - uv.x) / uv.width) * rect.width;
                float py = rect.yMin + ((mark.Z / texture + 0.5f - uv.y) / uv.height) * rect.height;
                AddDot(dots, px, py, radius, KnownWorld.Color(mark));
                // Kinds 3 and above get a symbol with the code Kind + 10.
                if (mark.Kind >= 3)
                    _graphic.Symbols.Add(new Symbol { X = px, Y = py, Radius = radius, Code = mark.Kind + 10, Color = new Color32(35, 30, 23, 235) });
                Targets.Add(new Target { X = px, Y = py, Radius = radius, Known = mark });
            }
        }

        private static readonly Color32 PortalTagColor = new Color32(225, 200, 255, 255);

        /// <summary>
        /// Uses Liang–Barsky clipping: enter and exit are fractions along the segment, and each
        /// edge narrows them. It returns false when the segment misses the rect.
        /// </summary>
        internal static bool Clip(Rect rect, ref float x0, ref float y0, ref float x1, ref float y1)
        {
            float dx = x1 - x0, dy = y1 - y0;
            float enter = 0f, exit = 1f;
            if (!Bound(-dx, x0 - rect.xMin, ref enter, ref exit)) return false;
            if (!Bound(dx, rect.xMax - x0, ref enter, ref exit)) return false;
            if (!Bound(-dy, y0 - rect.yMin, ref enter, ref exit)) return false;
            if (!Bound(dy, rect.yMax - y0, ref enter, ref exit)) return false;
            // The end point is moved first, because both updates use the original x0 and y0.
            x1 = x0 + exit * dx; y1 = y0 + exit * dy;
            x0 = x0 + enter * dx; y0 = y0 + enter * dy;
            return true;
        }

        private static bool Bound(float p, float q, ref float a, ref float b)
        {
            // A segment parallel to this edge is kept only if it lies on the inner side, where q ≥
            // 0.
            if (Math.Abs(p) < 0.00001f) return q >= 0f;
            float t = q / p;
            // With p < 0 the segment enters across this edge, so t can only raise enter. From x0 =
            // -50 to 50 with xMin 0, t = -50 / -100 = 0.5 moves x0 to 0.
            if (p < 0f) { if (t > b) return false; if (t > a) a = t; }
            else { if (t < a) return false; if (t < b) b = t; }
            return true;
        }

        // A portal step of the route is drawn dashed, with a numbered label at its start.
        private static void DrawRoute(Rect rect, Rect uv, List<Seg> segs, List<Dot> dots, ref int labels)
        {
            NavSearch s = Navigator.Visible;
            // Only a finished and not cancelled search is drawn.
            if (s == null || !s.Finished || s.Cancelled) return;
            Minimap map = Minimap.instance;
            float size = map.m_textureSize * map.m_pixelSize;
            int order = 0;
            // The check against 14000 segments is made once per step, so a single dashed step can
            // push the total a little past it.
            for (int k = 1; k < s.Points.Count && segs.Count < 14000; k++)
            {
                NavPoint a = s.Points[k - 1], b = s.Points[k];
                float ax = rect.xMin + ((a.X / size + 0.5f - uv.x) / uv.width) * rect.width;
                float ay = rect.yMin + ((a.Z / size + 0.5f - uv.y) / uv.height) * rect.height;
                float bx = rect.xMin + ((b.X / size + 0.5f - uv.x) / uv.width) * rect.width;
                float by = rect.yMin + ((b.Z / size + 0.5f - uv.y) / uv.height) * rect.height;
                // Mode 2 steps are portal jumps: each end in view gets a dot, and the dashes
                // connect the two ends.
                if (b.Mode == 2)
                {
                    if (rect.Contains(new Vector2(ax, ay))) AddDot(dots, ax, ay, PortalJump, PortalJumpColor);
                    if (rect.Contains(new Vector2(bx, by))) AddDot(dots, bx, by, PortalJump, PortalJumpColor);
                    DrawDashes(rect, segs, ax, ay, bx, by);
                    // The order number counts every portal step, even off-screen ones, so
                    // numbering stays the same as the view moves.
                    order++;
                    if (rect.Contains(new Vector2(ax, ay)) && labels < LabelPool)
                    {
                        TMP_Text count = LabelAt(labels++);
                        // Falls back to the word "portal" when no tagged pair lies near both ends.
                        string tag = PortalTag(a.X, a.Z, b.X, b.Z);
                        count.text = order + ". " + (string.IsNullOrEmpty(tag) ? "portal" : tag);
                        count.fontSize = 12f; count.color = PortalTagColor;
                        ((RectTransform)count.transform).anchoredPosition = new Vector2(ax, ay - PortalJump - 10f);
                        count.gameObject.SetActive(true);
                    }
                    continue;
                }
                // Ordinary steps are clipped to the rect and drawn solid at 3.5 px in their route
                // colour.
                if (!Clip(rect, ref ax, ref ay, ref bx, ref by)) continue;
                Color32 color = RouteColor(a, b);
                segs.Add(new Seg { X0 = ax, Y0 = ay, X1 = bx, Y1 = by, Width = 3.5f, Color = color });
            }
        }

        // The tag of the portal pair nearest both ends of the step.
        internal static string PortalTag(float ax, float az, float bx, float bz)
        {
            string tag = null;
            // Both portals must lie within two cells' width of their ends. The pair with the
            // smallest combined distance wins, and the result is null when none qualifies.
            float reach = Settings.CellMeters.Value * 2f;
            float best = float.MaxValue;
            List<PortalInfo> list = Portals.List;
            for (int i = 0; i < list.Count; i++)
            {
                PortalInfo one = list[i];
                if (string.IsNullOrEmpty(one.Tag)) continue;
                float near = NavSearch.Distance(ax, az, one.X, one.Z);
                if (near > reach) continue;
                for (int j = 0; j < list.Count; j++)
                {
                    PortalInfo two = list[j];
                    // The second portal must be a different list entry with the same tag.
                    if (j == i || two.Tag != one.Tag) continue;
                    float far = NavSearch.Distance(bx, bz, two.X, two.Z);
                    if (far > reach || near + far >= best) continue;
                    best = near + far;
                    tag = one.Tag;
                }
            }
            return tag;
        }

        // Ash water, swimming, portals and water get their own colours; on land the colour runs from
        // green to red with the slope.
        internal static Color RouteColor(NavPoint a, NavPoint b)
        {
            if (a.Surface == NavSurface.AshWater || b.Surface == NavSurface.AshWater)
            {
                Color hot = TerrainOverlay.BoilingColor;
                hot.a = 0.96f;
                return hot;
            }
            // Both ends in mode 1 give solid blue, and the check for a mode 2 end follows.
            if (a.Mode == 1 && b.Mode == 1) return new Color32(46, 92, 168, 245);
            if (b.Mode == 2) return new Color32(170, 120, 210, 110);
            if (a.Surface == NavSurface.Water || b.Surface == NavSurface.Water) return new Color32(93, 153, 179, 245);
            // The slope angle comes from the height change over the flat distance. A rise of 5
            // over 10 m gives ≈ 26.6°, and with MaxSlope 40 that is t ≈ 0.66. Equal points give
            // Atan2(0,0) = 0, which is green.
            float rise = Mathf.Atan2(Math.Abs(b.Height - a.Height), NavSearch.Distance(a.X, a.Z, b.X, b.Z)) * Mathf.Rad2Deg;
            float t = Mathf.Clamp01(rise / Settings.MaxSlope.Value);
            return Color.Lerp(new Color32(139, 174, 112, 245), new Color32(187, 103, 78, 245), t);
        }

        private static Camera CanvasCamera()
        {
            // Screen-space overlay canvases need a null camera for RectTransformUtility, while
            // other render modes use the canvas's world camera.
            return _canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay ? _canvas.worldCamera : null;
        }

        // Opens the look-up card for the marker under the cursor.
        internal static bool PickUnderMouse()
        {
            Minimap map = Minimap.instance;
            // The card is hidden and false returned when the plugin is off, there is no map or
            // overlay, the pointer is over the panel, or the cursor cannot be mapped.
            if (!Plugin.Enabled.Value || map == null || Panel.PointerOver || _rect == null ||
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(_rect, Input.mousePosition, CanvasCamera(), out Vector2 p))
            { MarkerMenu.Hide(); return false; }
            Target? best = null;
            float bestD = float.MaxValue;
            foreach (Target t in Targets)
            {
                // Only single entries and known marks open a card; groups and portals are skipped.
                if (t.Entry == null && t.Known == null) continue;
                float d = Vector2.Distance(p, new Vector2(t.X, t.Y));
                if (d <= t.Radius + HoverPixels && d < bestD)
                {
                    bestD = d;
                    best = t;
                }
            }
            // A saved pin under the cursor takes precedence, so the card stays hidden.
            if (!best.HasValue || MarkerMenu.SavedPinUnderMouse(map)) { MarkerMenu.Hide(); return false; }
            MarkerMenu.Show(map, best.Value.Entry, best.Value.Known, CanvasCamera());
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("picked map marker");
            return true;
        }

        private static void Hover(Minimap map)
        {
            // The tooltip is suppressed while the pointer is over the panel, while the card is
            // open, or while the cursor is outside the overlay.
            if (Panel.PointerOver || MarkerMenu.Open || Targets.Count == 0 ||
                !RectTransformUtility.ScreenPointToLocalPointInRectangle(_rect, Input.mousePosition, CanvasCamera(), out Vector2 p) || !_rect.rect.Contains(p))
            { if (_tip != null && _tip.activeSelf) _tip.SetActive(false); return; }
            int best = -1;
            float bestD = float.MaxValue;
            for (int i = 0; i < Targets.Count; i++)
            {
                Target t = Targets[i];
                float dx = t.X - p.x, dy = t.Y - p.y;
                float d = dx * dx + dy * dy;
                float reach = t.Radius + HoverPixels;
                // Squared distances avoid a square root, and every kind of target can show a
                // tooltip.
                if (d <= reach * reach && d < bestD) { bestD = d; best = i; }
            }
            if (best < 0) { if (_tip != null && _tip.activeSelf) _tip.SetActive(false); return; }
            ShowTip(map, TipText(Targets[best]));
        }

        private static string TipText(Target target)
        {
            if (target.Group != null) return target.Count + " " + target.Group + "\nzoom in to see them";
            // Known contents are cut to their first 90 characters.
            if (target.Known != null) return target.Known.Name + (string.IsNullOrEmpty(target.Known.Contents) ? "" : "\n" + target.Known.Contents.Substring(0, Math.Min(90, target.Known.Contents.Length)));
            if (target.Portal != null) return "Portal " + (string.IsNullOrEmpty(target.Portal.Tag) ? "(no name)" : target.Portal.Tag);
            // A target from a Draw group: a mixed group (-1) asks to zoom in, and others name the
            // category.
            if (target.Entry == null) return target.Count + " places" + (target.Category >= 0 ? ", " + Categories.Titles[Categories.Order[target.Category]] : ", zoom in to see them");
            Entry entry = target.Entry;
            string text = entry.Kind + (entry.Possible ? " (possible site)" : "") + (entry.Done ? " (done)" : "");
            Vector3? self = Session.PlayerPosition();
            if (self.HasValue)
            {
                float dx = entry.X - self.Value.x, dz = entry.Z - self.Value.z;
                // The offset is the entry's position minus the player's, so the distance and
                // direction point from the player to the entry.
                text += "\n" + Nearest.Distance(dx, dz).ToString("F0") + " m " + Nearest.Direction(dx, dz);
            }
            return text;
        }

        // A dark box beside the cursor, sized to the text.
        private static void ShowTip(Minimap map, string text)
        {
            // The tip sits under the large map root rather than the clipped overlay, so it is not
            // cut off at the image edge.
            RectTransform root = map.m_largeRoot != null ? (RectTransform)map.m_largeRoot.transform : null;
            if (root == null) return;
            if (_tip == null)
            {
                _tip = new GameObject("ValheimNavigator_Tip", typeof(RectTransform), typeof(Image));
                Image back = _tip.GetComponent<Image>();
                back.color = new Color(0f, 0f, 0f, 0.75f);
                back.raycastTarget = false;
                RectTransform rt = (RectTransform)_tip.transform;
                rt.SetParent(root, false);
                // A bottom-left anchor and pivot make anchoredPosition measure from the root's
                // bottom-left corner; subtracting root.rect.min converts the cursor into that
                // space.
                rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
                _tipText = Ui.Label(_tip.transform, "Text", 6f, 4f, 240f, 40f, 15f, TextAlignmentOptions.TopLeft, Ui.Ink);
                _tipText.textWrappingMode = TextWrappingModes.NoWrap;
                _tipText.overflowMode = TextOverflowModes.Overflow;
            }
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(root, Input.mousePosition, CanvasCamera(), out Vector2 p)) return;
            _tipText.text = text;
            RectTransform box = (RectTransform)_tip.transform;
            int lines = 1;
            foreach (char c in text)
                if (c == '\n') lines++;
            // The height is 12 px plus 19 px per line. The width is the text's preferred width
            // plus 14, and at least 60.
            box.sizeDelta = new Vector2(Mathf.Max(60f, _tipText.GetPreferredValues(text).x + TipOffset), 12f + lines * 19f);
            ((RectTransform)_tipText.transform).sizeDelta = box.sizeDelta - new Vector2(12f, 8f);
            box.anchoredPosition = p - root.rect.min + new Vector2(TipOffset, TipOffset);
            _tip.SetActive(true);
            // Moving the tip to the last sibling draws it above the other map UI under the same
            // root.
            _tip.transform.SetAsLastSibling();
        }

        private const float SingleRadius = 5f, DoneRadius = 4f, DoneAlpha = 90f, ViewMargin = 0.03f;
        private const float OutlinePixels = 1.5f, GroupBase = 9f, GroupGrow = 3f, GroupMax = 24f;
        private const float PortalRadius = 3f, LineWidth = 2f, TipOffset = 14f, HoverPixels = 5f;
        private const float PortalJump = 7f, CrowdedPlaces = 300f;
        /// <summary>
        /// A single pool limit shared by group counts, pin names, known-group counts and route
        /// labels.
        /// </summary>
        private const int LabelPool = 80;
    }
}
