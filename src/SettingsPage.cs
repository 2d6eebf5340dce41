/*
 * Builds a settings page with two panes in the same rectangle: a scrolling list of options grouped
 * under collapsible headings, and a sub-pane of per-category auto-mark toggles. Open shows one
 * pane and hides the other. Build creates every row at the origin through Add, which files it
 * under the most recently created Section, so a Section call must come before the first Add.
 * Layout then stacks the headings and visible rows top-down and puts the status label after them,
 * and FitStatus sizes the scroll content to fit. Show re-reads every row and rewrites the status
 * text, which changes the label's height.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValheimNavigator
{
    /// Every option, grouped.
    internal sealed class SettingsPage : Page
    {
        /// <summary>
        /// Every row on the main pane in build order, so Show can refresh each one whatever section
        /// it sits in.
        /// </summary>
        private readonly List<Ui.Switch> _rows = new List<Ui.Switch>();
        /// <summary>
        /// Category toggles on the sub-pane. They belong to no section, so Layout never moves them
        /// and Show refreshes them from this list.
        /// </summary>
        private readonly List<Ui.Switch> _marks = new List<Ui.Switch>();
        /// <summary>
        /// Sections in build order. Add appends to the last entry, and Layout and FocusTerrain both
        /// walk the sections in this order.
        /// </summary>
        private readonly List<SectionData> _sections = new List<SectionData>();
        /// <summary>
        /// Vertical distance between rows, used both by Layout and by the fixed positions on the
        /// category sub-pane.
        /// </summary>
        private const float RowStep = 34f;
        /// <summary>
        /// Sibling panes under the same parent with the same rectangle. Open keeps exactly one of
        /// them active.
        /// </summary>
        private GameObject _main, _sub;
        private TMP_Text _status;
        private Ui.Scroller _options;
        private const float HeaderHeight = 34f;
        private const float Gap = 4f;
        private Ui.Switch _oreRow;
        /// <summary>
        /// Whether the individual ore-type rows are shown. It only affects rows that were added
        /// with the ore flag.
        /// </summary>
        private bool _oreOpen;
        /// <summary>
        /// Offset of the status label below the top of the content, set by Layout and read by
        /// FitStatus to size the scroll area.
        /// </summary>
        private float _statusTop;

        internal override string Title => "Settings";

        internal override void Build(Transform parent)
        {
            _main = new GameObject("Main", typeof(RectTransform));
            Ui.Place(_main, parent, 0, 0, 316f, 540f);
            _sub = new GameObject("AutoMarkCategories", typeof(RectTransform));
            Ui.Place(_sub, parent, 0, 0, 316f, 540f);

            // The main pane holds only this scroller. All option rows, headings and the status
            // label go into its content.
            var scroll = Ui.Scroll(_main.transform, "Options", 0, 0, 316f, 540f);
            _options = scroll;
            var c = scroll.Content;
            float w = scroll.Width;

            // This heading must exist before the first Add, which indexes the last section and
            // would throw on an empty list.
            Section(c, "Search and arrival");
            Add(Ui.Toggle(c, "AutoMark", "Auto mark on arrival", 0, 0, w, Settings.AutoMark));
            Add(Ui.Cycle(c, "AutoMarkMeters", "Arrival distance", 0, 0, w,
                Plugin.AutoMarkMeters, new[] { 10f, 20f, 30f, 50f, 100f }, " m"));
            // The ">" row opens the category sub-pane instead of changing a value.
            Add(Ui.Row(c, "AutoMarkCategories", "Auto mark categories", 0, 0, w,
                () => ">", () => false, () => Open(true)));
            Add(Ui.Toggle(c, "NearestPin", "Pin the nearest result", 0, 0, w, Settings.NearestPin));

            Add(Ui.Toggle(c, "IncludeUnexplored", "Find unexplored places", 0, 0, w,
                Settings.IncludeUnexplored));
            Add(Ui.Toggle(c, "SearchPins", "Search my map pins", 0, 0, w,
                Settings.SearchPins, Panel.LayersChanged));
            Add(Ui.Toggle(c, "Portals", "Search my portals", 0, 0, w,
                Settings.PortalsOn, Portals.Forget));
            Add(Ui.Cycle(c, "PortalSeconds", "Portal refresh", 0, 0, w,
                Settings.PortalSeconds, new[] { 2f, 5f, 15f, 30f, 60f }, " s"));

            Section(c, "Route");
            Add(Ui.Cycle(c, "RouteRefresh", "Route follows every", 0, 0, w,
                Settings.RouteRefresh, new[] { 1f, 2f, 5f, 10f }, " s"));
            Add(Ui.Cycle(c, "OffRoute", "Recalculate off route", 0, 0, w,
                Settings.OffRouteMeters, new[] { 25f, 50f, 100f }, " m"));
            Add(Ui.Toggle(c, "UseShip", "Use my ship", 0, 0, w, Settings.UseShip));
            Add(Ui.Toggle(c, "UseWind", "Wind in sailing", 0, 0, w, Settings.UseWind));
            Add(Ui.Toggle(c, "UsePortals", "Use my portals", 0, 0, w, Settings.RoutePortals));
            Add(Ui.Toggle(c, "CarryingOre", "Carrying ore", 0, 0, w, Settings.CarryingOre));
            Add(Ui.Toggle(c, "DetailedStructures", "Detailed reads buildings (WIP)", 0, 0, w, Settings.DetailedStructures));
            // Values below 0.9 read as more sail, values above 1.1 as more walk. The highlight
            // delegate is true when the value is more than 0.1 away from 1.
            Add(Ui.Row(c, "SailBias", "Foot or sail", 0, 0, w,
                () => Settings.SailBias.Value < 0.9f ? "More sail"
                    : Settings.SailBias.Value > 1.1f ? "More walk" : "Balanced",
                () => Mathf.Abs(Settings.SailBias.Value - 1f) > 0.1f,
                () =>
                {
                    // Cycle through the three rather than inventing a slider.
                    float[] v = { 1f, 0.6f, 1.6f };
                    // FindIndex returns -1 when the current value is not within 0.05 of any
                    // preset, and (-1 + 1) % 3 = 0 then resets it to 1. Otherwise it steps 1 → 0.6
                    // → 1.6 → 1.
                    int i = System.Array.FindIndex(v, s => Mathf.Abs(s - Settings.SailBias.Value) < 0.05f);
                    Settings.SailBias.Value = v[(i + 1) % v.Length];
                }));
            // The click advances the index into DangerNames and wraps to 0 after the last name.
            Add(Ui.Row(c, "BiomeDanger", "Harder biomes", 0, 0, w,
                () => Navigator.DangerNames[Settings.Danger.Value],
                () => Settings.Danger.Value != 0,
                () => Settings.Danger.Value = (Settings.Danger.Value + 1) % Navigator.DangerNames.Length));
            Add(Ui.Toggle(c, "MiniRoute", "Route on the minimap", 0, 0, w, Settings.MiniRoute));
            Add(Ui.Toggle(c, "CursorReadout", "Cursor height and depth", 0, 0, w, Settings.CursorTerrain));

            Section(c, "Terrain");
            Add(Ui.Row(c, "MapMode", "Map mode", 0, 0, w,
                () => ModeChoice.Name(Settings.MapMode.Value),
                () => Settings.Explorer,
                () =>
                {
                    // Alternates between 1 and 2. Any other stored value goes to 1.
                    // ModeChoice.Applied runs after the new value is set.
                    Settings.MapMode.Value = Settings.MapMode.Value == 1 ? 2 : 1;
                    ModeChoice.Applied();
                }));
            Add(Ui.Toggle(c, "MinimapTerrain", "Map view on the minimap", 0, 0, w,
                Settings.MinimapTerrain));
            Add(Ui.Toggle(c, "FogClouds", "Game clouds in the shade", 0, 0, w,
                Settings.FogClouds, TerrainOverlay.Dirty));
            // When DetailedView is set and FineTerrain is off, the label says so. Otherwise it
            // names TerrainView as an index from 0 to 4, which the click keeps in range with % 5.
            var view = Ui.Row(c, "View", "Map view", 0, 0, w,
                () => Settings.DetailedView && !Settings.FineTerrain.Value ? "Detailed (off in cfg)"
                    : new[] { "Terrain", "Biomes", "Height", "Simplified", "Detailed" }[Settings.TerrainView.Value],
                () => Settings.TerrainView.Value != 0,
                () =>
                {
                    Settings.TerrainView.Value = (Settings.TerrainView.Value + 1) % 5;
                    Panel.LayersChanged();
                });
            // The hover note is attached to the row's button with the same condition that produces
            // the "off in cfg" label.
            var hint = view.Button.gameObject.AddComponent<HoverNote>();
            hint.Note = Panel.FineNote;
            hint.When = () => Settings.DetailedView && !Settings.FineTerrain.Value;
            // The row is built first and added only after its hover note is attached.
            Add(view);
            Add(Ui.Row(c, "Structures", "Buildings", 0, 0, w,
                () => new[] { "None", "Placed by players", "All structures" }[Settings.Structures.Value],
                () => Settings.Structures.Value != 0,
                () => Settings.Structures.Value = (Settings.Structures.Value + 1) % 3));
            Add(Ui.Toggle(c, "ShowUnexplored", "Show unexplored terrain", 0, 0, w,
                Settings.ShowUnexplored, () => Reveal.Apply(Minimap.instance)));
            Add(Ui.Cycle(c, "FogTint", "Unexplored shade", 0, 0, w,
                Settings.FogTint, new[] { 0f, 0.15f, 0.25f, 0.3f, 0.4f, 0.5f, 0.6f }, "",
                Panel.LayersChanged));
            Add(Ui.Toggle(c, "Contours", "Contour lines", 0, 0, w,
                Settings.Contours, Panel.LayersChanged));
            Add(Ui.Cycle(c, "ContourMeters", "Contour interval", 0, 0, w,
                Settings.ContourMeters, new[] { 10f, 20f, 40f, 50f }, " m", Panel.LayersChanged));
            Add(Ui.Toggle(c, "ContourAuto", "Finer contours zoomed in", 0, 0, w,
                Settings.ContourAuto, Panel.LayersChanged));
            Add(Ui.Toggle(c, "Detail", "Sharp lines zoomed in", 0, 0, w,
                Settings.Detail, Panel.LayersChanged));
            Add(Ui.Toggle(c, "Mist", "Mistlands mist", 0, 0, w, Settings.Mist, Panel.LayersChanged));
            Add(Ui.Toggle(c, "Steepness", "Steep ground", 0, 0, w,
                Settings.Steepness, Panel.LayersChanged));

            Section(c, "Sailing");
            Add(Ui.Toggle(c, "Shallows", "Boat clearance", 0, 0, w,
                Settings.Shallows, Panel.LayersChanged));
            Add(Ui.Cycle(c, "DangerDepth", "Red below depth", 0, 0, w,
                Settings.BoatDangerDepth, new[] { 1f, 1.5f, 2f, 3f }, " m", Panel.LayersChanged));
            Add(Ui.Cycle(c, "WarningDepth", "Yellow below depth", 0, 0, w,
                Settings.BoatWarningDepth, new[] { 2f, 3f, 4f, 5f }, " m", Panel.LayersChanged));
            // Object-layer toggles go through ObjectsChanged, which requests a fresh known-world
            // scan and then redraws the layers.
            Add(Ui.Toggle(c, "SeaHazards", "Known sea rocks and ice", 0, 0, w,
                Settings.SeaHazards, ObjectsChanged));
            Add(Ui.Toggle(c, "AshlandsHeat", "Boiling sea and lava", 0, 0, w,
                Settings.AshlandsHeat, Panel.LayersChanged));
            Add(Ui.Toggle(c, "LavaEdge", "Lava where it heats you", 0, 0, w,
                Settings.LavaEdge, Panel.LayersChanged));

            Section(c, "Known world objects");
            Add(Ui.Toggle(c, "Ore", "Known ore deposits", 0, 0, w,
                Settings.Ore, ObjectsChanged));
            // The label counts the enabled ore types against the total, for example "3 of 5  >",
            // and shows "v" when the list is open. Clicking flips _oreOpen and re-runs Layout to
            // show or hide the ore rows.
            _oreRow = Ui.Row(c, "OreTypes", "  Ore types", 0, 0, w,
                () => Settings.OreTypes.Values.Count(e => e.Value) + " of " + Settings.OreTypes.Count
                    + (_oreOpen ? "  v" : "  >"),
                () => false,
                () => { _oreOpen = !_oreOpen; Layout(); });
            Add(_oreRow);
            // Each ore type is added with the ore flag, so Layout hides it unless _oreOpen is set.
            // A change refreshes _oreRow so its count stays current.
            foreach (var pair in Settings.OreTypes)
                Add(Ui.Toggle(c, "Ore" + pair.Key, "      " + pair.Key, 0, 0, w,
                    pair.Value, () => { _oreRow.Refresh(); Panel.LayersChanged(); }), true);
            Add(Ui.Toggle(c, "SpawnSafe", "Spawn-protected areas", 0, 0, w,
                Settings.SpawnSafe, ObjectsChanged));
            Add(Ui.Toggle(c, "Beds", "Beds and owners", 0, 0, w,
                Settings.Beds, ObjectsChanged));
            Add(Ui.Toggle(c, "Vehicles", "Ships and carts", 0, 0, w,
                Settings.Vehicles, ObjectsChanged));
            Add(Ui.Toggle(c, "Tombstones", "Player tombstones", 0, 0, w,
                Settings.Tombstones, ObjectsChanged));
            Add(Ui.Toggle(c, "Tamed", "Tamed animals", 0, 0, w,
                Settings.Tamed, ObjectsChanged));
            Add(Ui.Toggle(c, "Chests", "Player-built containers", 0, 0, w,
                Settings.Chests, ObjectsChanged));
            Add(Ui.Toggle(c, "Contents", "Search container contents", 0, 0, w,
                Settings.Contents, ObjectsChanged));

            Section(c, "Map markers");
            Add(Ui.Toggle(c, "Labels", "Location names", 0, 0, w,
                Settings.Labels, Panel.LayersChanged));
            Add(Ui.Toggle(c, "TypeIcons", "Location symbols", 0, 0, w,
                Settings.TypeIcons, Panel.LayersChanged));
            Add(Ui.Cycle(c, "DotSize", "Location marker size", 0, 0, w,
                Settings.DotSize, new[] { 4f, 5f, 6f, 8f, 10f, 12f }, " px", Panel.LayersChanged));
            Add(Ui.Cycle(c, "KnownSize", "Object marker size", 0, 0, w,
                Settings.KnownSize, new[] { 4f, 5f, 7f, 9f, 11f, 14f }, " px", Panel.LayersChanged));
            Add(Ui.Row(c, "SpawnFilter", "Location filter", 0, 0, w,
                () => new[] { "All", "Generated", "Not yet" }[Settings.SpawnFilter.Value],
                () => Settings.SpawnFilter.Value != 0,
                () => { Settings.SpawnFilter.Value = (Settings.SpawnFilter.Value + 1) % 3; Panel.LayersChanged(); }));

            Section(c, "Panel");
            // A null callback means this cycle only writes the setting.
            Add(Ui.Cycle(c, "Opacity", "Panel opacity", 0, 0, w,
                Settings.Opacity, new[] { 0.65f, 0.72f, 0.78f, 0.85f, 0.9f }, "", null));
            Add(Ui.Cycle(c, "ScrollSpeed", "Wheel speed", 0, 0, w,
                Settings.ScrollSpeed, new[] { 60f, 120f, 180f, 240f, 360f }, "", null));
            // A value of zero or less is shown as "Fit map". Other values are shown as a
            // multiplier with up to two decimals.
            Add(Ui.Row(c, "PanelScale", "Panel size", 0, 0, w,
                () => Settings.PanelScale.Value <= 0 ? "Fit map"
                    : "x " + Settings.PanelScale.Value.ToString("0.##"),
                () => false,
                () =>
                {
                    float[] v = { 0f, 1f, 1.25f, 1.5f, 2f };
                    // With a 0.01 tolerance, an unmatched value gives -1 and wraps to index 0,
                    // which is Fit map. For example, 1.25 is index 2 and steps to 1.5.
                    int i = System.Array.FindIndex(v, s => Mathf.Abs(s - Settings.PanelScale.Value) < 0.01f);
                    Settings.PanelScale.Value = v[(i + 1) % v.Length];
                }));
            Add(Ui.Toggle(c, "GameLook", "Game window look", 0, 0, w, Settings.GameLook));
            Add(Ui.Toggle(c, "ClickSounds", "Click sounds", 0, 0, w, Settings.ClickSounds));

            // The label starts at 290 high. FitStatus grows it when the text needs more room.
            _status = Ui.Label(c, "Status", 0, 0, 304f, 290f, 15,
                TextAlignmentOptions.TopLeft, Ui.Dim);
            _status.textWrappingMode = TextWrappingModes.Normal;
            // Runs once every row exists, moving each row from the origin to its slot.
            Layout();

            var f = _sub.transform;
            Ui.Label(f, "Heading", 0, 0, 316f, 28, 16, TextAlignmentOptions.Left, Ui.Accent).text
                = "Auto mark these categories";
            // Category rows sit at fixed offsets below the 28-high heading. For example, i = 2
            // lands at 32 + 2 × 34 = 100.
            for (int i = 0; i < Categories.Order.Length; i++)
            {
                string key = Categories.Order[i];
                var sw = Ui.Toggle(f, "Mark" + key, Categories.Titles[key],
                    0, 32f + i * RowStep, 316f, Settings.AutoMarkCategory[key]);
                sw.Name.color = Ui.CategoryColor(key);
                _marks.Add(sw);
            }
            // Back sits 8 below the last category row and returns to the main pane.
            Ui.Row(f, "Back", "Back", 0, 32f + Categories.Order.Length * RowStep + 8, 316f,
                () => "<", () => false, () => Open(false));
            // The sub-pane starts hidden, so Build leaves the main pane showing.
            _sub.SetActive(false);
        }

        /// Some settings change what is shown, which means looking again.
        private static void ObjectsChanged() { KnownWorld.Request(true); Panel.LayersChanged(); }

        /// Headings toggle their options, in the order they were built.
        private void Section(Transform page, string title)
        {
            // The click closure captures s, so each heading toggles its own section by title.
            var s = new SectionData { Title = title };
            // Spaces are stripped from the title to form the object name.
            s.Header = Ui.Tag(page, "Section" + title.Replace(" ", ""), "", 0, 0, _options.Width,
                HeaderHeight, 18, TextAlignmentOptions.Left, () => ToggleSection(s), out s.HeaderText);
            s.HeaderText.fontStyle = FontStyles.Bold;
            s.HeaderText.color = Ui.Accent;
            _sections.Add(s);
        }

        private void Add(Ui.Switch row, bool ore = false)
        {
            _rows.Add(row);
            // The pair's value marks rows that are hidden while the ore list is closed.
            _sections[_sections.Count - 1].Rows.Add(new KeyValuePair<Ui.Switch, bool>(row, ore));
        }

        private void ToggleSection(SectionData section)
        {
            // HashSet.Remove returns false when the title was absent, and it is added instead, so
            // each click flips the state.
            if (!OpenSections.Remove(section.Title)) OpenSections.Add(section.Title);
            Layout();
        }

        /// One row a slot, walked in order. Closed sections show only their heading.
        private void Layout()
        {
            // y grows downward and is applied negated as the anchored position. A closed section
            // advances it by only 34 + 4 = 38.
            float y = 0;
            foreach (var section in _sections)
            {
                bool open = OpenSections.Contains(section.Title);
                ((RectTransform)section.Header.transform).anchoredPosition = new Vector2(0, -y);
                section.HeaderText.text = (open ? "v  " : ">  ") + section.Title;
                Ui.Tint(section.Header, open ? Ui.Chosen : Ui.Enabled);
                y += HeaderHeight + Gap;
                foreach (var row in section.Rows)
                {
                    // A row shows only when its section is open and it is either a normal row or
                    // the ore list is open.
                    bool shown = open && (!row.Value || _oreOpen);
                    row.Key.Button.gameObject.SetActive(shown);
                    if (!shown) continue;
                    ((RectTransform)row.Key.Button.transform).anchoredPosition = new Vector2(0, -y);
                    y += RowStep;
                }
                // Open sections get 8 extra units of space after their last row.
                if (open) y += Gap + 4;
            }
            y += Gap + 4;
            ((RectTransform)_status.transform).anchoredPosition = new Vector2(0, -y);
            _statusTop = y;
            FitStatus();
        }

        private void FitStatus()
        {
            // The height is at least 290, or else the text's preferred height plus 12 of padding.
            float h = Mathf.Max(290f, _status.preferredHeight + 12);
            var rt = (RectTransform)_status.transform;
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, h);
            // Content height is the status top plus its height plus 24 of bottom margin, which
            // sets how far the list can scroll.
            _options.SetHeight(_statusTop + h + 24f);
        }

        /// Opens the page scrolled to the Terrain section.
        internal void FocusTerrain()
        {
            // Switches to the main pane, which also runs Show and refreshes every row.
            Open(false);
            // Adding to the set does nothing if Terrain is already open.
            OpenSections.Add("Terrain");
            Layout();
            // This repeats Layout's spacing to find the Terrain heading's offset, so it must
            // change whenever Layout's arithmetic changes.
            float target = 0;
            foreach (var section in _sections)
            {
                if (section.Title == "Terrain") break;
                target += HeaderHeight + Gap + (OpenSections.Contains(section.Title)
                    ? section.Rows.Count(r => !r.Value || _oreOpen) * RowStep + Gap + 4 : 0);
            }
            // Range is how far the content can scroll. In a ScrollRect, a normalized position of 1
            // is the top, hence 1 minus the fraction. For example, a target of 200 and a range of
            // 800 gives 0.75. With no range, the list stays at the top.
            float range = _options.Content.sizeDelta.y - _options.Height;
            _options.Rect.verticalNormalizedPosition = range > 0 ? 1f - Mathf.Clamp01(target / range) : 1f;
            _options.Refresh();
        }

        /// <summary>
        /// true shows the category sub-pane and false shows the option list. Either way, Show
        /// refreshes both.
        /// </summary>
        private void Open(bool categories)
        {
            _main.SetActive(!categories);
            _sub.SetActive(categories);
            Show();
        }

        internal override void Show()
        {
            // Rows are refreshed on every show so they reflect settings changed elsewhere.
            foreach (var r in _rows) r.Refresh();
            foreach (var r in _marks) r.Refresh();
            // Index statistics are shown once the session is ready. Before that, the session's own
            // status message is shown.
            _status.text = Session.Ready
                ? "The index holds " + Session.Entries.Count + " locations in " + Session.Kinds.Count
                  + " kinds. It was built in " + Session.BuildMilliseconds.ToString("F0") + " ms, at most "
                  + Session.WorstSliceMilliseconds.ToString("F1") + " ms in one frame."
                : Session.Status;
            if (Settings.UnexploredShown)
                _status.text += "\nUnexplored terrain is shown on the large map and in the overview.";
            _status.text += "\nMist uses the natural mask and loaded clearing sources. "
                + "Boat clearance uses the 2 m depth where it is built. "
                + "Known objects cover generated areas only. "
                + "Spawn protection is green where loaded, pale where remembered, "
                + "sand where the radius has not been seen loaded yet.";
            if (KnownWorld.Problem != null) _status.text += "\nKnown-object scan failed. See the log.";
            // Without a ZoneSystem instance, the boss-defeat line is left out.
            if (ZoneSystem.instance != null)
            {
                var killed = new List<string>();
                // The ordinal check matches the exact "defeated_" prefix, and Substring(9) drops
                // those nine characters before Categories.Split formats the rest.
                foreach (string key in ZoneSystem.instance.GetGlobalKeys())
                    if (key.StartsWith("defeated_", System.StringComparison.Ordinal))
                        killed.Add(Categories.Split(key.Substring(9)));
                _status.text += "\nBoss defeats recorded " + (killed.Count == 0 ? "none" : string.Join(", ", killed))
                    + ". Locations are in Layers and Find.";
            }
            // The text changed above, so the label height and the scroll range are recomputed.
            FitStatus();
        }

        /// <summary>
        /// Static, so every instance shares which sections are open by title, and the state
        /// outlives any single page object.
        /// </summary>
        private static readonly HashSet<string> OpenSections = new HashSet<string>();

        /// <summary>
        /// One collapsible heading with the rows filed under it.
        /// </summary>
        private sealed class SectionData
        {
            internal string Title;
            internal Button Header;
            internal TMP_Text HeaderText;
            /// <summary>
            /// Rows in insertion order. The bool is the ore flag passed to Add.
            /// </summary>
            internal readonly List<KeyValuePair<Ui.Switch, bool>> Rows = new List<KeyValuePair<Ui.Switch, bool>>();
        }
    }
}
