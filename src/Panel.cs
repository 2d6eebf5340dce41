using System;
using System.Diagnostics;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValheimNavigator
{
    /// <summary>
    /// The panel on the large map and the small toggle button. The panel is one window with a
    /// title bar, tabs and pages. Holding shift while the large map opens brings the panel up
    /// with it; otherwise the toggle button opens it.
    /// </summary>
    internal static class Panel
    {
        internal const float Width = 340f;
        internal const float Height = 640f;
        internal const float PageWidth = 316f;
        internal const float PageHeight = 540f;
        private const float PageLeft = 12f;
        private const float PageTop = 84f;
        private const float TabTop = 46f;
        private const float TabHeight = 30f;
        private const float FitMargin = 10f;

        private static readonly List<Page> Pages = new List<Page>();
        private static readonly List<Button> TabButtons = new List<Button>();
        private static readonly List<Image> Plates = new List<Image>();

        private static bool _failed;
        private static bool _wasLarge;
        private static int _pointerFrame = -1;
        private static bool _pointerOver;
        private static float _scale = -1f;
        private static bool _panelOn;
        private static bool _wasShown;
        private static GameObject _root;
        private static GameObject _toggle;
        private static float _refresh;
        private static int _tab;
        // the bottom line of the panel, showing the progress of work on background threads
        private const float FineTop = 623f;
        private const float FineHeight = 16f;
        private static TMP_Text _fineText;
        private static RectTransform _fineBar;
        // why detailed terrain is off, named here because this is where the settings are
        private static GameObject _fineNote;
        private static TMP_Text _fineNoteText;
        private static string _fineShown;

        // Both mods draw on the large map, so where Navigator draws its overlay it covers
        // LivingMap's bases and roads. Checked once against the loaded plugin list.
        private const string LivingMapNote =
            "LivingMap is installed too. Both mods draw on the large map, so where a Navigator map view is " +
            "drawn it covers LivingMap's bases and roads.";

        private static bool? _livingMap;

        internal static GameObject FineNote
        {
            get { return _fineNote; }
        }

        private static bool LivingMapInstalled
        {
            get
            {
                if (_livingMap == null)
                {
                    _livingMap = Chainloader.PluginInfos.ContainsKey("j1ga.livingmap");
                    if (_livingMap.Value) Plugin.Log.LogInfo("LivingMap is installed, the panel's bottom line explains how the two maps overlap");
                }
                return _livingMap.Value;
            }
        }

        // Holding shift while the large map opens brings the panel up with it.
        private static bool Shift()
        {
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        /// <summary>
        /// Rough rectangle the panel covers on screen, in the space layer highlights are drawn in,
        /// for <see cref="Layers"/> to place the target rings and chips outside of. Empty while
        /// the panel is closed or before it is built.
        /// </summary>
        internal static bool CoveredArea(RectTransform space, out Rect area)
        {
            area = default(Rect);
            if (_root == null || !_root.activeInHierarchy) return false;
            Bounds b = RectTransformUtility.CalculateRelativeRectTransformBounds(space, _root.transform);
            area = new Rect(b.min.x, b.min.y, b.size.x, b.size.y);
            return true;
        }

        /// <summary>
        /// True while the cursor is over the panel itself. The patch on <see cref="ZInput"/>
        /// answers the mouse wheel from this, so scrolling the panel does not also zoom the map.
        /// Worked out once per frame.
        /// </summary>
        internal static bool PointerOver
        {
            get
            {
                if (_pointerFrame == Time.frameCount) return _pointerOver;
                _pointerFrame = Time.frameCount;
                _pointerOver = false;
                if (_root != null && _root.activeInHierarchy)
                {
                    // The canvas decides where the panel is drawn, so its camera is the one
                    // the cursor is tested against.
                    Canvas canvas = _root.GetComponentInParent<Canvas>();
                    Camera camera = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay
                        ? null : canvas.worldCamera;
                    _pointerOver = RectTransformUtility.RectangleContainsScreenPoint(
                        (RectTransform)_root.transform, Input.mousePosition, camera);
                }
                return _pointerOver;
            }
        }

        internal static void Tick(Minimap map)
        {
            if (_failed || !Plugin.Enabled.Value) return;
            bool timed = Plugin.LogCounters.Value;
            // Started before the first part so that part 0 measures from the top of Tick.
            if (timed) _mark = Stopwatch.GetTimestamp();
            try
            {
                TerrainOverlay.MiniFrame(map);
                if (timed) Mark(0);
                DetailOverlay.MiniFrame(map);
                if (timed) Mark(1);
                FineMapView.Frame(map);
                if (timed) Mark(2);
                Buildings.Frame(map);
                if (timed) Mark(3);
                MiniRoute.Frame(map);
                if (timed) Mark(4);
                if (Settings.SpawnSafe.Value) SpawnAreas.Scan();
                if (timed) Mark(5);

                bool large = map.m_mode == Minimap.MapMode.Large;
                // Before the first time the large map opens, nothing is built, so the minimap-only
                // frames stop here.
                _timedLarge = large;   // EndTick reads this on every return path of the try block
                if (large && !_wasLarge) Opened(map);
                if (!large && _wasLarge) Closed(map);
                _wasLarge = large;
                if (timed) Mark(6);
                // Once the panel exists, Tick carries on with the map closed so the panel and the
                // toggle get hidden.
                if (!large && _root == null) return;
                if (_root == null) Build(map);

                bool shown = large && _panelOn;
                if (shown && !_root.activeSelf) Select(_tab); // the panel came back, so run its show
                if (_root.activeSelf != shown) _root.SetActive(shown);
                // The area the panel covers has changed, so the layer highlights are placed again.
                if (shown != _wasShown) { _wasShown = shown; Layers.Dirty(); }
                bool showToggle = large && !_panelOn;
                if (_toggle.activeSelf != showToggle)
                {
                    _toggle.SetActive(showToggle);
                    // Brought to the front whenever it comes back, so nothing on the map covers it.
                    if (showToggle) _toggle.transform.SetAsLastSibling();
                }
                if (shown) Fit(map);
                // Find stays null until Build, and our text boxes (Find's and Tombs') only block
                // the map keys while the panel is shown.
                Ui.Typing = shown && Find != null && (Find.Typing || ((TombstonesPage)Pages[5]).Typing);
                if (timed) { Mark(7); }

                // Drawn while the map is open whatever the panel and its tabs are showing, so
                // the icons keep updating on the rest of the map when the panel is closed.
                if (large) ModeChoice.Frame(map);
                if (timed) Mark(8);
                if (large) Layers.Frame(map);
                if (timed) Mark(9);
                if (large) SpawnLayer.Frame(map);
                if (timed) { Mark(10); }
                if (large) TerrainOverlay.Frame(map);
                if (timed) { Mark(11); }
                if (large) DetailOverlay.Frame(map);
                if (timed) { Mark(12); }

                if (shown)
                {
                    FineFrame();
                    Pages[_tab].Frame();
                    _refresh += Time.unscaledDeltaTime;
                    // Select sets _refresh back to 0 and runs the page's Show again, so the page
                    // is refreshed every RefreshSeconds while it is in view.
                    if (_refresh >= Settings.RefreshSeconds.Value) Select(_tab);
                }
                if (timed) { Mark(13); }
                return;
            }
            catch (Exception e)
            {
                // _failed makes every later Tick return at once, so one exception switches the
                // panel off for the rest of the session. Ui.Typing is cleared so the game's map
                // keys are not left blocked.
                _failed = true;
                Ui.Typing = false;
                Plugin.Log.LogError("panel switched off: " + e);
            }
            finally
            {
                // This also runs on the early return above and after an exception, so PartNow is
                // cleared on every timed frame.
                if (timed) EndTick();
            }
        }

        // Time spent per part of the frame, for the frames that come in slow.
        private static readonly string[] PartNames = { "minimap terrain view", "minimap detail view", "detailed map", "buildings",
            "minimap route", "spawn areas", "map open or close", "panel and layout", "mode choice",
            "markers and layers", "spawn layer", "large map terrain view", "large map detail view", "panel page" };
        /// <summary>
        /// PartNow holds one frame, PartSum and PartMax the current summary window. All three are
        /// indexed like PartNames.
        /// </summary>
        private static readonly long[] PartNow = new long[PartNames.Length];
        private static readonly long[] PartSum = new long[PartNames.Length];
        private static readonly long[] PartMax = new long[PartNames.Length];
        private const double SlowTickMs = 15;   // above this a frame is counted in the slow summary line
        private const double PartShownMs = 0.5; // a part under this is left out of a slow-frame line
        private const float SummarySeconds = 60;
        private const int SlowLogLimit = 80;    // individual slow-frame lines, so one bad minute cannot fill the log
        private static long _mark;
        private static int _timedFrames;
        private static int _slowFrames;
        private static int _slowLogs;
        private static float _nextSummary;
        private static bool _timedLarge;

        private static void Mark(int part)
        {
            long now = Stopwatch.GetTimestamp();
            PartNow[part] += now - _mark;
            _mark = now;
        }

        private static double Ms(long ticks)
        {
            // With a frequency of 10,000,000 ticks a second, 150,000 ticks is 15 ms.
            return ticks * 1000d / Stopwatch.Frequency;
        }

        private static void EndTick()
        {
            long total = 0;
            for (int i = 0; i < PartNow.Length; i++)
            {
                total += PartNow[i];
                PartSum[i] += PartNow[i];
                if (PartNow[i] > PartMax[i]) PartMax[i] = PartNow[i];
            }
            _timedFrames++;
            // Parts skipped by the early return stay at zero, so a minimap frame is the sum of
            // parts 0 to 6 only.
            if (Ms(total) >= SlowTickMs)
            {
                _slowFrames++;
                // _slowLogs is not cleared with the summary, so the limit counts every slow line
                // written since load.
                if (_slowLogs < SlowLogLimit)
                {
                    _slowLogs++;
                    System.Text.StringBuilder line = new System.Text.StringBuilder("slow map frame ")
                        .Append(DateTime.Now.ToString("HH:mm:ss")).Append(' ')
                        .Append(Ms(total).ToString("F1")).Append(" ms (")
                        .Append(_timedLarge ? "large map" : "minimap").Append("):");
                    for (int i = 0; i < PartNow.Length; i++)
                        if (Ms(PartNow[i]) >= PartShownMs)
                            line.Append(' ').Append(PartNames[i]).Append(' ').Append(Ms(PartNow[i]).ToString("F1")).Append(',');
                    Plugin.Log.LogInfo(line.ToString().TrimEnd(','));
                }
            }
            Array.Clear(PartNow, 0, PartNow.Length);
            // The summary is written at most once per SummarySeconds of unscaled time.
            if (Time.unscaledTime < _nextSummary) return;
            // _nextSummary starts at 0, so the first call only clears the counters and opens the
            // first window without writing a line.
            if (_nextSummary > 0 && _timedFrames > 0)
            {
                System.Text.StringBuilder summary = new System.Text.StringBuilder("map frame parts over ")
                    .Append(_timedFrames).Append(" frames, ").Append(_slowFrames).Append(" over ")
                    .Append(SlowTickMs.ToString("F0")).Append(" ms (mean / longest ms):");
                for (int i = 0; i < PartSum.Length; i++)
                    if (PartMax[i] > 0)
                        summary.Append(' ').Append(PartNames[i])
                            .Append(' ').Append((Ms(PartSum[i]) / _timedFrames).ToString("F3"))
                            .Append(" / ").Append(Ms(PartMax[i]).ToString("F1")).Append(',');
                Plugin.Log.LogInfo(summary.ToString().TrimEnd(','));
            }
            Array.Clear(PartSum, 0, PartSum.Length);
            Array.Clear(PartMax, 0, PartMax.Length);
            _timedFrames = _slowFrames = 0;
            _nextSummary = Time.unscaledTime + SummarySeconds;
        }

        // Detailed terrain and the route file are prepared on worker threads. Their
        // status shows on the panel's bottom line, both joined when both are running,
        // with a bar for the progress. Redrawn only when the status text changes.
        private static void FineFrame()
        {
            string terrain = FineTerrain.Status;
            string routes = RouteStore.Status;
            // Terrain "A" and routes "B Ready" give "A, b ready". The route text is lowercased
            // because it follows a comma.
            string shown = routes == null ? terrain
                : terrain == null ? routes : terrain + ", " + routes.ToLowerInvariant();
            // Two null statuses also return here. Build sets _fineShown to "" so the first frame
            // still hides the line.
            if (shown == _fineShown) return;
            _fineShown = shown;
            bool visible = shown != null;
            // Terrain progress wins while it is inside [0, 1). Otherwise the route store's is
            // used, and a value outside that range hides the bar.
            float p = FineTerrain.Progress >= 0f && FineTerrain.Progress < 1f ? FineTerrain.Progress : RouteStore.Progress;
            _fineText.gameObject.SetActive(visible);
            _fineBar.gameObject.SetActive(visible && p >= 0f && p < 1f);
            // When detailed terrain is off, hovering the line says which setting turns it on.
            string whyOff = terrain == "Detailed terrain map is off, the regular map is shown"
                ? "DetailedTerrain is off in the cfg (section 09 - Performance), so the map uses the game's regular 12 m data. "
                  + "Set it to true for the 2 m map. Files built earlier stay in BepInEx\\cache\\" + Plugin.ModName + " until you delete that folder."
                : null;
            // The LivingMap note is added whatever the status, but it can only be hovered while
            // the line is visible.
            if (LivingMapInstalled) whyOff = (whyOff != null ? whyOff + "\n" : "") + LivingMapNote;
            // HoverNote needs the text to take pointer events. With no note, the line lets clicks
            // through.
            _fineText.raycastTarget = whyOff != null;
            if (whyOff == null) _fineNote.SetActive(false);
            else
            {
                _fineNoteText.text = whyOff;
                // Measured at the note's text width with no height limit. A height of 40 puts the
                // note's top at 623 - 40 - 12 = 571, 48 tall, just above the bottom line.
                float height = Mathf.Ceil(_fineNoteText.GetPreferredValues(whyOff, Width - 36f, 0f).y) + 2f;
                Ui.Place(_fineNote, _fineNote.transform.parent, PageLeft, FineTop - height - PageLeft, PageWidth, height + 8f);
                _fineNoteText.rectTransform.sizeDelta = new Vector2(Width - 36f, height);
            }
            if (!visible) return;
            _fineText.text = whyOff != null ? shown + " (hover)" : shown;
            _fineBar.sizeDelta = new Vector2(PageWidth * Mathf.Clamp01(p), FineHeight);
        }

        private static void Opened(Minimap map)
        {
            // Each opening of the large map sets this again, so the panel comes back only with
            // shift held or through the toggle.
            _panelOn = Shift();
            Session.EnsureFresh();
            Reveal.Apply(map);
            Layers.Dirty();
        }

        private static void Closed(Minimap map)
        {
            Layers.Close();
            Ui.Typing = false;
        }

        internal static void LayersChanged()
        {
            Layers.Dirty();
        }

        /// <summary>
        /// The scale Fit chose for the panel. -1 until the panel has been fitted, and again
        /// after the style changes so the next frame fits it anew.
        /// </summary>
        internal static float Scale
        {
            get { return _scale; }
        }

        /// <summary>
        /// The x of the panel's right edge, or 0 while the panel is down or not yet fitted.
        /// </summary>
        internal static float RightEdge
        {
            get
            {
                if (_root == null || !_root.activeInHierarchy || _scale <= 0f) return 0f;
                // The root is pivoted on its left edge, so at scale 1.5 the right edge is 12 + 340
                // * 1.5 = 522.
                return PageLeft + Width * _scale;
            }
        }

        // The panel is laid out in the large map's own units and drawn with its own scale, so
        // it lines up with the map at every setting and moves with it when the window is big.
        private static void Fit(Minimap map)
        {
            RectTransform mapImage = map.m_mapImageLarge != null ? (RectTransform)map.m_mapImageLarge.transform : null;
            // The map's drawn height is converted into the panel parent's units. With no map
            // image, Height is used, which fits to (640 - 20) / 640 = 0.97. The 0.0001 keeps a
            // zero parent scale from dividing by zero.
            float mapHeight = mapImage != null ? mapImage.rect.height * mapImage.lossyScale.y / Math.Max(0.0001f, _root.transform.parent.lossyScale.y) : Height;
            // A set PanelScale wins; 0 fits the panel to the map's height.
            float depth = Settings.PanelScale.Value > 0f ? Settings.PanelScale.Value
                : Math.Max(0.6f, (mapHeight - 20f) / Height);
            // Changes under 0.001 are ignored, so the layers are not marked dirty every frame.
            if (Math.Abs(depth - _scale) < 0.001f) return;
            _scale = depth;
            _root.transform.localScale = new Vector3(depth, depth, 1f);
            Layers.Dirty();
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("panel scale " + depth.ToString("F2") + (Settings.PanelScale.Value > 0f ? "" : ", fitted to the map height"));
        }

        // The panel settings take effect the moment they change.
        internal static void ApplyStyle()
        {
            if (_root == null) return;
            Ui.Window(_root.GetComponent<Image>(), Settings.Opacity.Value);
            foreach (Image plate in Plates) Ui.Plate(plate);
            // -1 never equals a fitted scale, so the next shown frame runs Fit fully again and
            // marks the layers dirty.
            _scale = -1f;
            foreach (ScrollRect scroll in _root.GetComponentsInChildren<ScrollRect>(true)) scroll.scrollSensitivity = Settings.ScrollSpeed.Value;
            Ui.ApplySounds(_root.transform);
            Ui.ApplySounds(MarkerMenu.Root);
            Ui.ApplyLook(_root.transform);
            Ui.ApplyLook(MarkerMenu.Root);
            MarkerMenu.ApplyLook();
            // Showing the current page again lets it pick up the new look. An unbuilt page is left
            // for its first Select.
            if (Pages.Count > 0 && Pages[_tab].Built) Select(_tab);
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("panel style, opacity " + Settings.Opacity.Value + ", wheel " + Settings.ScrollSpeed.Value);
        }

        internal static void OpenRoute()
        {
            _panelOn = true;
            // The indexes follow the order pages are added in Build: 0 search, 1 layers, 2
            // settings, 3 overview, 4 navigator, 5 tombstones.
            Select(4);
        }

        // The settings tab, scrolled to the terrain settings.
        internal static void OpenSettings()
        {
            // The cast holds only while index 2 is the SettingsPage added in Build. This does not
            // set _panelOn.
            Select(2);
            ((SettingsPage)Pages[2]).FocusTerrain();
        }

        internal static void Pick(Entry entry)
        {
            _panelOn = true;
            Select(0);
            // The root is switched on at once, so the pick lands on a live page without waiting
            // for the next Tick. This needs Build to have run.
            _root.SetActive(true);
            Find.PickEntry(entry);
        }

        internal static void PickKnown(KnownMark mark)
        {
            _panelOn = true;
            Select(0);
            _root.SetActive(true);
            Find.PickKnown(mark);
        }

        /// <summary>
        /// Builds the search page now instead of at first click. <see cref="MarkerMenu"/> calls
        /// this before it picks a mark, because building the page selects it and that second
        /// Select reads the menu's target before the caller gets around to setting it.
        /// </summary>
        internal static void EnsureFind()
        {
            // This does nothing before Build or when the page is already built, so the page is
            // never built twice.
            if (_root == null || Pages.Count == 0 || Pages[0].Built) return;
            Pages[0].Build(Pages[0].Root.transform);
            Pages[0].Built = true;
        }

        internal static void Close()
        {
            _panelOn = false;
        }

        private static void Select(int tab)
        {
            // Every page that is opened costs its first build and its first show, so the time
            // is logged (LogCounters) to find a page that is slow to build.
            Stopwatch sw = Stopwatch.StartNew();
            // True when this call builds the page, which is the only case the build time is logged
            // for.
            bool built = !Pages[tab].Built;
            if (built)
            {
                Pages[tab].Build(Pages[tab].Root.transform);
                Pages[tab].Built = true;
            }
            _tab = tab;
            _refresh = 0f;
            for (int i = 0; i < Pages.Count; i++)
            {
                Pages[i].Root.SetActive(i == tab);
                Ui.Tint(TabButtons[i], i == tab ? Ui.Chosen : Ui.Face);
            }
            Pages[tab].Show();
            // Every Select counts here, including style changes and timed refreshes, not only
            // first builds.
            WorstPageMilliseconds = Math.Max(WorstPageMilliseconds, sw.Elapsed.TotalMilliseconds);
            if (built && Plugin.LogCounters.Value) Plugin.Log.LogInfo("page built, " + Pages[tab].Title + ", " + sw.Elapsed.TotalMilliseconds.ToString("F2") + " ms");
        }

        internal static FindPage Find;
        internal static double WorstPageMilliseconds;

        private static void Build(Minimap map)
        {
            // The game's own map font is taken from its biome label. It is null when the label is
            // missing.
            Ui.Font = map.m_biomeNameLarge != null ? map.m_biomeNameLarge.font : null;
            Ui.FindClickSound(map.m_largeRoot != null ? map.m_largeRoot.transform : null);
            Ui.FindGameLook();
            Pages.Clear();
            TabButtons.Clear();
            _scale = -1f;
            _root = new GameObject(Plugin.ModName + "_Panel", typeof(RectTransform), typeof(Image));
            RectTransform r = (RectTransform)_root.transform;
            // m_largeRoot is dereferenced here and below without a check, so it must exist when
            // the large map first opens.
            r.SetParent(map.m_largeRoot.transform, false);
            // Anchored and pivoted on the left middle, so scaling grows the panel rightwards from
            // PageLeft. RightEdge relies on this.
            r.anchorMin = r.anchorMax = new Vector2(0f, 0.5f);
            r.pivot = new Vector2(0f, 0.5f);
            r.anchoredPosition = new Vector2(PageLeft, 0f);
            r.sizeDelta = new Vector2(Width, Height);
            Ui.Window(_root.GetComponent<Image>(), Settings.Opacity.Value);
            // The pages sit on a bright parchment plate inside the window, with the tabs across
            // its top and the input boxes on dark fields, so the panel does not read as one block.
            Transform t = _root.transform;
            Ui.Label(t, "Title", PageLeft, 8f, Width - 90f, TabHeight, 22f, TextAlignmentOptions.MidlineLeft, Ui.Accent).text = "Valheim Navigator";
            GameObject plate = new GameObject("Plate", typeof(RectTransform), typeof(Image));
            // The plate is 8 in from the left, 80 down and 324 by 542, so it spans from under the
            // tabs to just above the bottom line.
            Ui.Place(plate, t, PageLeft - 4f, TabTop + TabHeight + 4f, Width - (PageLeft - 4f) * 2f, Height - (TabTop + TabHeight + 4f) - 18f);
            Image plateImage = plate.GetComponent<Image>();
            plateImage.raycastTarget = false;
            Ui.FindPlate();
            Ui.Plate(plateImage);
            Plates.Clear();
            Plates.Add(plateImage);
            // Closing only clears _panelOn. Tick hides the root and brings the toggle back on the
            // next frame.
            Ui.Tag(t, "Close", "X", Width - 40f, 8f, TabHeight, TabHeight, 18f, TextAlignmentOptions.Midline, Close, out _);

            GameObject fineBarGo = new GameObject("DetailedTerrainBar", typeof(RectTransform), typeof(Image));
            // The bar starts 0 wide. FineFrame sets its width from the progress.
            _fineBar = Ui.Place(fineBarGo, t, PageLeft, FineTop, 0f, FineHeight);
            Image fineFill = fineBarGo.GetComponent<Image>();
            fineFill.color = new Color(Ui.Accent.r, Ui.Accent.g, Ui.Accent.b, 0.25f);
            fineFill.raycastTarget = false;
            _fineText = Ui.Label(t, "DetailedTerrain", PageLeft + 4f, FineTop, PageWidth - 4f, FineHeight,
                PageLeft, TextAlignmentOptions.MidlineLeft, Ui.Dim);
            _fineText.raycastTarget = false;
            _fineNote = new GameObject("DetailedTerrainNote", typeof(RectTransform), typeof(Image));
            Ui.Place(_fineNote, t, PageLeft, FineTop - 130f - 4f, PageWidth, 130f);
            Image noteBack = _fineNote.GetComponent<Image>();
            noteBack.color = new Color(0.08f, 0.06f, 0.04f, 1f);
            noteBack.raycastTarget = false;
            _fineNoteText = Ui.Label(_fineNote.transform, "Text", PageLeft / 2f, PageLeft / 3f,
                Width - 36f, 130f - 8f, PageLeft, TextAlignmentOptions.TopLeft, Ui.Dim);
            _fineNoteText.textWrappingMode = TextWrappingModes.Normal;
            _fineNoteText.raycastTarget = false;
            // Long status lines shrink to fit the bottom line.
            _fineText.enableAutoSizing = true;
            _fineText.fontSizeMin = 9;
            // PageLeft doubles as the font size here, 12.
            _fineText.fontSizeMax = PageLeft;
            // Hovering the line shows the note.
            _fineText.gameObject.AddComponent<HoverNote>().Note = _fineNote;
            // This is "" rather than null so the first FineFrame, with no status, still runs and
            // hides the line.
            _fineShown = "";
            fineBarGo.SetActive(false);
            _fineText.gameObject.SetActive(false);
            _fineNote.SetActive(false);

            Find = new FindPage();
            Pages.Add(Find);
            Pages.Add(new LayersPage());
            Pages.Add(new SettingsPage());
            Pages.Add(new OverviewPage());
            Pages.Add(new NavigatorPage());
            Pages.Add(new TombstonesPage());

            // The tabs share the width by the length of their titles, and each page gets its
            // own root below them.
            float weight = 0f;
            // Each tab weighs its title length plus 2, so short titles still get some room.
            foreach (Page p in Pages) weight += p.Title.Length + 2;
            float x = PageLeft;
            // Five gaps of 4 between six tabs leave 296 to share. A title of 6 letters gets 8
            // units of that.
            float unit = (PageWidth - (Pages.Count - 1f) * 4f) / weight;
            for (int i = 0; i < Pages.Count; i++)
            {
                // The loop variable is copied so each tab's handler keeps its own index instead of
                // the value after the loop.
                int tab = i;
                float width = (Pages[i].Title.Length + 2) * unit;
                TabButtons.Add(Ui.Tag(t, "Tab" + i, Pages[i].Title, x, TabTop, width, TabHeight, PageLeft, TextAlignmentOptions.Midline, () => Select(tab), out _));
                // The label is spread over the whole tag, so it is centred on it rather than
                // sitting at its left edge.
                RectTransform label = (RectTransform)TabButtons[i].transform.Find("Text");
                label.anchoredPosition = new Vector2(2f, 0f);
                label.sizeDelta = new Vector2(width - 4f, TabHeight);
                x += width + 4f;
                GameObject page = new GameObject("Page" + i, typeof(RectTransform));
                Ui.Place(page, t, PageLeft, PageTop, PageWidth, PageHeight);
                Pages[i].Root = page;
                page.SetActive(false);
            }
            // Built hidden. Tick decides on the same frame whether the panel or the toggle shows.
            _root.SetActive(false);
            // Hung on the map image when there is one, top left, 10 in from each edge.
            _toggle = Ui.Tag(map.m_mapImageLarge != null ? map.m_mapImageLarge.transform : map.m_largeRoot.transform,
                Plugin.ModName + "_Toggle", "Navigator", 0f, 0f, 132f, 34f, 18f, TextAlignmentOptions.Midline, () => { _panelOn = true; }, out _).gameObject;
            RectTransform tb = (RectTransform)_toggle.transform;
            tb.pivot = new Vector2(0f, 1f);
            tb.anchorMin = tb.anchorMax = new Vector2(0f, 1f);
            tb.anchoredPosition = new Vector2(10f, -10f);
            _toggle.SetActive(false);
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("panel built on the large map, font " + (Ui.Font != null ? Ui.Font.name : "none") + ", opacity " + Settings.Opacity.Value + ", wheel " + Settings.ScrollSpeed.Value);
        }
    }
}
