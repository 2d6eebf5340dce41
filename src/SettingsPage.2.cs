/*
 * Builds a settings page whose options sit in collapsible sections inside one scroll view, plus a
 * separate panel of auto-mark category switches, and shows one of the two at a time. Build creates
 * every row and files it with Add under the section most recently created by Section, so a Section
 * call must come before its rows. Layout stacks the headers and visible rows from the top and puts
 * the status notice under them. FitStatus then sizes the notice and the scroll content to fit.
 * Show re-reads every switch from its setting and rewrites the notice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNavigator
{
  /// Editable settings grouped under one page.
  internal sealed class SettingsPage : Page
  {
    internal override string Title => "Settings";

    /// <summary>
    /// Vertical spacing per row, used both by Layout for the options list and for the fixed
    /// positions in the category panel.
    /// </summary>
    private const float RowStep = 34f;
    private readonly List<Ui.Switch> _rows = new List<Ui.Switch>();
    /// <summary>
    /// Switches of the category panel, kept apart from _rows because they belong to no section and
    /// Layout never moves them.
    /// </summary>
    private readonly List<Ui.Switch> _marks = new List<Ui.Switch>();
    private GameObject _main, _sub;
    private TMPro.TMP_Text _status;
    private Ui.Scroller _options;
    private Ui.Switch _oreRow;
    /// <summary>
    /// Whether the ore type rows are expanded; they only appear when this is set and their section
    /// is also open.
    /// </summary>
    private bool _oreOpen;
    /// <summary>
    /// One collapsible group; each entry in Rows pairs a switch with true when it is an ore type
    /// row that needs _oreOpen to be visible.
    /// </summary>
    private sealed class SectionData
    {
      internal string Title;
      internal UnityEngine.UI.Button Header;
      internal TMPro.TMP_Text HeaderText;
      internal readonly List<KeyValuePair<Ui.Switch, bool>> Rows =
        new List<KeyValuePair<Ui.Switch, bool>>();
    }
    private readonly List<SectionData> _sections = new List<SectionData>();
    /// <summary>
    /// Static and keyed by title, so which sections are open survives a rebuild of the page, and
    /// two sections sharing a title would open and close together.
    /// </summary>
    private static readonly HashSet<string> OpenSections = new HashSet<string>();
    private const float HeaderHeight = 34f, Gap = 4f;

    internal override void Build(Transform parent)
    {
      // Both panels get the same rectangle; Open activates exactly one of them.
      _main = new GameObject("Main", typeof(RectTransform));
      Ui.Place(_main, parent, 0, 0, 316, 540);
      _sub = new GameObject("AutoMarkCategories", typeof(RectTransform));
      Ui.Place(_sub, parent, 0, 0, 316, 540);

      // Rows are created at position 0,0 because Layout sets their real positions once every
      // section exists.
      var options = Ui.Scroll(_main.transform, "Options", 0, 0, 316, 540);
      _options = options;
      var body = options.Content;
      var width = options.Width;
      Section(body, "Search and arrival");
      Add(Ui.Toggle(body, "AutoMark", "Auto mark on arrival", 0, 0, width, Settings.AutoMark));
      Add(Ui.Cycle(body, "AutoMarkMeters", "Arrival distance", 0, 0, width, Plugin.AutoMarkMeters,
        new float[] { 10, 20, 30, 50, 100 }, " m"));
      Add(Ui.Row(body, "AutoMarkCategories", "Auto mark categories", 0, 0, width, () => ">",
        () => false, () => Open(true)));
      Add(Ui.Toggle(body, "NearestPin", "Pin the nearest result", 0, 0, width, Settings.NearestPin));
      Add(Ui.Toggle(body, "IncludeUnexplored", "Find unexplored places", 0, 0, width, Settings.IncludeUnexplored));
      Add(Ui.Toggle(body, "SearchPins", "Search my map pins", 0, 0, width, Settings.SearchPins, Panel.LayersChanged));
      Add(Ui.Toggle(body, "Portals", "Search my portals", 0, 0, width, Settings.PortalsOn, Portals.Forget));
      Add(Ui.Cycle(body, "PortalSeconds", "Portal refresh", 0, 0, width, Settings.PortalSeconds,
        new float[] { 2, 5, 15, 30, 60 }, " s"));
      Section(body, "Route");
      Add(Ui.Cycle(body, "RouteRefresh", "Route follows every", 0, 0, width, Settings.RouteRefresh,
        new float[] { 0.5f, 1, 2, 5 }, " s"));
      Add(Ui.Cycle(body, "OffRoute", "Recalculate off route", 0, 0, width, Settings.OffRouteMeters,
        new float[] { 25, 50, 100 }, " m"));
      Add(Ui.Toggle(body, "UseShip", "Use my ship", 0, 0, width, Settings.UseShip));
      Add(Ui.Toggle(body, "UseWind", "Wind in sailing", 0, 0, width, Settings.UseWind));
      Add(Ui.Toggle(body, "UsePortals", "Use my portals", 0, 0, width, Settings.RoutePortals));
      Add(Ui.Toggle(body, "CarryingOre", "Carrying ore", 0, 0, width, Settings.CarryingOre));
      // SailBias cycles 1, then 0.6, then 1.6, then back to 1; below 0.9 reads "More sail" and
      // above 1.1 reads "More walk".
      var bias = new float[] { 1, 0.6f, 1.6f };
      Add(Ui.Row(body, "SailBias", "Foot or sail", 0, 0, width,
        () => Settings.SailBias.Value < 0.9f ? "More sail"
              : Settings.SailBias.Value > 1.1f ? "More walk" : "Balanced",
        () => Mathf.Abs(Settings.SailBias.Value - 1) > 0.1f,
        () =>
        {
          // The match allows 0.05 of drift; a value matching none gives index -1, so the next
          // value is bias[0], which is 1.
          var i = Array.FindIndex(bias, s => Mathf.Abs(s - Settings.SailBias.Value) < 0.05f);
          Settings.SailBias.Value = bias[(i + 1) % bias.Length];
        }));
      // The value indexes DangerNames directly and the click wraps it modulo that array's length,
      // so it stays within range.
      Add(Ui.Row(body, "BiomeDanger", "Harder biomes", 0, 0, width,
        () => Navigator.DangerNames[Settings.Danger.Value],
        () => Settings.Danger.Value != 0,
        () => Settings.Danger.Value = (Settings.Danger.Value + 1) % Navigator.DangerNames.Length));
      Add(Ui.Toggle(body, "MiniRoute", "Route on the minimap", 0, 0, width, Settings.MiniRoute));
      Add(Ui.Toggle(body, "CursorReadout", "Cursor height and depth", 0, 0, width,
        Settings.CursorTerrain));
      Section(body, "Terrain");
      // The modulo 4 in the click has to match the four names here, or the label lookup would go
      // out of range.
      Add(Ui.Row(body, "View", "Map view", 0, 0, width,
        () => new[] { "Terrain", "Biomes", "Height", "Detailed" }[Settings.TerrainView.Value],
        () => Settings.TerrainView.Value != 0,
        () => { Settings.TerrainView.Value = (Settings.TerrainView.Value + 1) % 4; Panel.LayersChanged(); }));
      Add(Ui.Toggle(body, "ShowUnexplored", "Show unexplored terrain", 0, 0, width,
        Settings.ShowUnexplored, () => Reveal.Apply(Minimap.instance)));
      Add(Ui.Cycle(body, "FogTint", "Unexplored shade", 0, 0, width, Settings.FogTint,
        new float[] { 0.15f, 0.25f, 0.3f, 0.4f, 0.5f }, "", Panel.LayersChanged));
      Add(Ui.Toggle(body, "Contours", "Contour lines", 0, 0, width, Settings.Contours,
        Panel.LayersChanged));
      Add(Ui.Cycle(body, "ContourMeters", "Contour interval", 0, 0, width,
        Settings.ContourMeters, new float[] { 10, 20, 40, 50 }, " m", Panel.LayersChanged));
      Add(Ui.Toggle(body, "ContourAuto", "Finer contours zoomed in", 0, 0, width,
        Settings.ContourAuto, Panel.LayersChanged));
      Add(Ui.Toggle(body, "Detail", "Sharp lines zoomed in", 0, 0, width,
        Settings.Detail, Panel.LayersChanged));
      Add(Ui.Toggle(body, "Mist", "Mistlands mist", 0, 0, width, Settings.Mist, Panel.LayersChanged));
      Add(Ui.Toggle(body, "Steepness", "Steep ground", 0, 0, width, Settings.Steepness, Panel.LayersChanged));
      Section(body, "Sailing");
      Add(Ui.Toggle(body, "Shallows", "Boat clearance", 0, 0, width, Settings.Shallows, Panel.LayersChanged));
      Add(Ui.Cycle(body, "DangerDepth", "Red below depth", 0, 0, width, Settings.BoatDangerDepth,
        new float[] { 1, 1.5f, 2, 3 }, " m", Panel.LayersChanged));
      Add(Ui.Cycle(body, "WarningDepth", "Yellow below depth", 0, 0, width, Settings.BoatWarningDepth,
        new float[] { 2, 3, 4, 5 }, " m", Panel.LayersChanged));
      Add(Ui.Toggle(body, "SeaHazards", "Known sea rocks and ice", 0, 0, width,
        Settings.SeaHazards, ObjectsChanged));
      Add(Ui.Toggle(body, "AshlandsHeat", "Boiling sea and lava", 0, 0, width,
        Settings.AshlandsHeat, Panel.LayersChanged));
      Section(body, "Known world objects");
      Add(Ui.Toggle(body, "Ore", "Known ore deposits", 0, 0, width, Settings.Ore, ObjectsChanged));
      // The label counts enabled ore types, for example "3 of 5  >", and clicking flips _oreOpen
      // and lays the list out again.
      _oreRow = Ui.Row(body, "OreTypes", "  Ore types", 0, 0, width,
        () => Settings.OreTypes.Values.Count(e => e.Value) + " of " + Settings.OreTypes.Count
          + (_oreOpen ? "  v" : "  >"),
        () => false,
        () => { _oreOpen = !_oreOpen; Layout(); });
      Add(_oreRow);
      // Each ore type is added with the ore flag so Layout can hide it; toggling one also
      // refreshes the count shown on _oreRow.
      foreach (var pair in Settings.OreTypes)
        Add(Ui.Toggle(body, "Ore" + pair.Key, "      " + pair.Key, 0, 0, width, pair.Value,
          () => { _oreRow.Refresh(); Panel.LayersChanged(); }), true);
      Add(Ui.Toggle(body, "SpawnSafe", "Spawn-protected areas", 0, 0, width,
        Settings.SpawnSafe, ObjectsChanged));
      Add(Ui.Toggle(body, "Beds", "Beds and owners", 0, 0, width, Settings.Beds, ObjectsChanged));
      Add(Ui.Toggle(body, "Vehicles", "Ships and carts", 0, 0, width, Settings.Vehicles, ObjectsChanged));
      Add(Ui.Toggle(body, "Tombstones", "Player tombstones", 0, 0, width, Settings.Tombstones, ObjectsChanged));
      Add(Ui.Toggle(body, "Tamed", "Tamed animals", 0, 0, width, Settings.Tamed, ObjectsChanged));
      Add(Ui.Toggle(body, "Chests", "Player-built containers", 0, 0, width, Settings.Chests, ObjectsChanged));
      Add(Ui.Toggle(body, "Contents", "Search container contents", 0, 0, width,
        Settings.Contents, ObjectsChanged));
      Section(body, "Map markers");
      Add(Ui.Toggle(body, "Labels", "Location names", 0, 0, width, Settings.Labels, Panel.LayersChanged));
      Add(Ui.Toggle(body, "TypeIcons", "Location symbols", 0, 0, width, Settings.TypeIcons, Panel.LayersChanged));
      Add(Ui.Cycle(body, "DotSize", "Location marker size", 0, 0, width, Settings.DotSize,
        new float[] { 4, 5, 6, 8, 10, 12 }, " px", Panel.LayersChanged));
      Add(Ui.Cycle(body, "KnownSize", "Object marker size", 0, 0, width, Settings.KnownSize,
        new float[] { 4, 5, 7, 9, 11, 14 }, " px", Panel.LayersChanged));
      Add(Ui.Row(body, "SpawnFilter", "Location filter", 0, 0, width,
        () => new[] { "All", "Generated", "Not yet" }[Settings.SpawnFilter.Value],
        () => Settings.SpawnFilter.Value != 0,
        () => { Settings.SpawnFilter.Value = (Settings.SpawnFilter.Value + 1) % 3; Panel.LayersChanged(); }));
      Section(body, "Panel");
      Add(Ui.Cycle(body, "Opacity", "Panel opacity", 0, 0, width, Settings.Opacity,
        new float[] { 0.65f, 0.72f, 0.78f, 0.85f, 0.9f }, ""));
      Add(Ui.Cycle(body, "ScrollSpeed", "Wheel speed", 0, 0, width, Settings.ScrollSpeed,
        new float[] { 60, 120, 180, 240, 360 }, ""));
      // Scale 0 or below reads "Fit map"; any other value is shown with up to two decimals.
      Add(Ui.Row(body, "PanelScale", "Panel size", 0, 0, width,
        () => Settings.PanelScale.Value <= 0 ? "Fit map"
          : "x " + Settings.PanelScale.Value.ToString("0.##"),
        () => false,
        () => { var s = new float[] { 0, 1, 1.25f, 1.5f, 2 }; int i = Array.FindIndex(s,
          v => Mathf.Abs(v - Settings.PanelScale.Value) < 0.01f);
          Settings.PanelScale.Value = s[(i + 1) % s.Length]; }));
      Add(Ui.Toggle(body, "GameLook", "Game window look", 0, 0, width,
        Settings.GameLook));
      Add(Ui.Toggle(body, "ClickSounds", "Click sounds", 0, 0, width, Settings.ClickSounds));
      // The notice is not passed to Add, so it belongs to no section; Layout places it below the
      // last section instead.
      _status = Ui.Label(body, "Status", 0, 0,
        304, 290, 15, TMPro.TextAlignmentOptions.TopLeft, Ui.Dim);
      _status.textWrappingMode = TMPro.TextWrappingModes.Normal;

      // This has to run after every Section and Add call, because it works from the full list of
      // sections.
      Layout();

      // The submenu: a heading, then one switch per category, then Back.
      var subBody = _sub.transform;
      Ui.Label(subBody, "Heading", 0, 0, 316, 28, 16f,
        TMPro.TextAlignmentOptions.MidlineLeft, Ui.Accent).text = "Auto mark these categories";
      // Category switches sit at fixed heights below the 28-high heading, for example the third at
      // 32 + 2 × 34 = 100.
      for (int c = 0; c < Categories.Order.Length; c++)
      {
        var cat = Categories.Order[c];
        var sw = Ui.Toggle(subBody, "Mark" + cat, Categories.Titles[cat],
          0, 32 + c * RowStep, 316, Settings.AutoMarkCategory[cat]);
        sw.Name.color = Ui.CategoryColor(cat);
        _marks.Add(sw);
      }
      // Back goes one row below the last category with 8 extra units of gap.
      Ui.Row(subBody, "Back", "Back", 0, 32 + Categories.Order.Length * RowStep + 8, 316,
        () => "<", () => false, () => Open(false));
      // The page opens on the main options; the category panel is reached through the "Auto mark
      // categories" row.
      _sub.SetActive(false);
    }

    /// <summary>
    /// Callback for toggles that change scanned objects, such as sea hazards, ores, beds and
    /// containers.
    /// </summary>
    private static void ObjectsChanged()
    {
      // A toggle changes what is scanned, so request a new scan and redraw.
      KnownWorld.Request(true);
      Panel.LayersChanged();
    }

    /// A header that opens or closes its own settings.
    private void Section(Transform page, string title)
    {
      var data = new SectionData { Title = title };
      // The object name drops spaces from the title, and the click lambda captures this section's
      // data so each header toggles only itself.
      data.Header = Ui.Tag(page, "Section" + title.Replace(" ", ""), "",
        0, 0, _options.Width, HeaderHeight, 18f,
        TMPro.TextAlignmentOptions.MidlineLeft, () => ToggleSection(data), out data.HeaderText);
      data.HeaderText.fontStyle = TMPro.FontStyles.Bold;
      data.HeaderText.color = Ui.Accent;
      _sections.Add(data);
    }
    /// Adds a row to the most recent section, marked if it is an ore type.
    private void Add(Ui.Switch row, bool ore = false)
    {
      _rows.Add(row);
      // Appends to the last section, so calling this before any Section call would index -1 and
      // throw.
      _sections[_sections.Count - 1].Rows.Add(new KeyValuePair<Ui.Switch, bool>(row, ore));
    }

    private void ToggleSection(SectionData section)
    {
      // Remove returns false when the title is absent, so one line both closes an open section and
      // opens a closed one.
      if (!OpenSections.Remove(section.Title)) OpenSections.Add(section.Title);
      Layout();
    }

    private void Layout()
    {
      // Running offset downward from the top of the content; positions use its negative because y
      // grows upward.
      float heights = 0;
      foreach (var section in _sections)
      {
        bool open = OpenSections.Contains(section.Title);
        ((RectTransform)section.Header.transform).anchoredPosition = new Vector2(0, -heights);
        section.HeaderText.text = (open ? "v  " : ">  ") + section.Title;
        Ui.Tint(section.Header, open ? Ui.Chosen : Ui.Enabled);
        // Each header takes its height plus a 4-unit gap, whether its section is open or not.
        heights += HeaderHeight + 4;
        foreach (var row in section.Rows)
        {
          // Hidden rows are deactivated and take no space, so the rows after them close the gap.
          bool visible = open && (!row.Value || _oreOpen);
          row.Key.Button.gameObject.SetActive(visible);
          if (!visible) continue;
          ((RectTransform)row.Key.Button.transform).anchoredPosition = new Vector2(0, -heights);
          heights += RowStep;
        }
        // An open section gets 8 units after its last row; for example one open section with three
        // rows puts them at 38, 72 and 106 and ends at 148.
        if (open) heights += 8;
      }
      heights += 8;
      ((RectTransform)_status.transform).anchoredPosition = new Vector2(0, -heights);
      // Kept so FitStatus can resize the content later, when only the text changes, without
      // running Layout again.
      _statusTop = heights;
      FitStatus();
    }

    private float _statusTop;

    /// The notice is the only text that can wrap to any count of lines,
    /// so its panel fits the words instead of being cut off.
    private void FitStatus()
    {
      // The notice is at least 290 high, and grows to its wrapped text height plus 12.
      float height = Mathf.Max(290f, _status.preferredHeight + 12);
      ((RectTransform)_status.transform).sizeDelta = new Vector2(
        ((RectTransform)_status.transform).sizeDelta.x, height);
      // Content height is the notice's top, its height and a 24-unit bottom margin.
      _options.SetHeight(_statusTop + height + 24);
    }

    /// Open on the terrain choices, where the view is picked, and scroll
    /// to them.
    internal void FocusTerrain()
    {
      // Switches back to the main options, which also refreshes the switches through Show.
      Open(false);
      OpenSections.Add("Terrain");
      Layout();
      // Offset of the Terrain heading, its settings open right under it.
      float top = 0;
      foreach (var section in _sections)
      {
        if (section.Title == "Terrain") break;
        top += HeaderHeight + 4
          + (OpenSections.Contains(section.Title) ? section.Rows.Count(r => !r.Value || _oreOpen) * RowStep + 8 : 0);
      }
      // Range is how far the content can scroll; 1 is the top, so a heading at 200 in a range of
      // 800 gives 0.75, and content that fits stays at the top.
      float range = _options.Content.sizeDelta.y - _options.Height;
      _options.Rect.verticalNormalizedPosition = range > 0
        ? 1 - Mathf.Clamp01(top / range) : 1;
      _options.Refresh();
    }

    private void Open(bool categories)
    {
      // Show runs after the swap so the panel that is now visible has current values.
      _main.SetActive(!categories);
      _sub.SetActive(categories);
      Show();
    }

    internal override void Show()
    {
      // Re-read every switch from its setting.
      foreach (var row in _rows) row.Refresh();
      foreach (var mark in _marks) mark.Refresh();
      // A ready session gets index statistics; otherwise the notice shows the session's status
      // text instead.
      if (Session.Ready)
        _status.text = "The index holds " + Session.Entries.Count + " locations in "
          + Session.Kinds.Count + " kinds. It was built in "
          + Session.BuildMilliseconds.ToString("F0") + " ms, at most "
          + Session.WorstSliceMilliseconds.ToString("F1") + " ms in one frame.";
      else
        _status.text = Session.Status;
      if (Settings.ShowUnexplored.Value)
        _status.text += "\nUnexplored terrain is shown on the large map and in the overview.";
      _status.text += "\nMist uses the natural mask and loaded clearing sources. Boat clearance uses base depth. Known objects cover generated areas only. Spawn protection is green where loaded, pale where remembered, sand where the radius has not been seen loaded yet.";
      if (KnownWorld.Problem != null) _status.text += "\nKnown-object scan failed. See the log.";
      if (ZoneSystem.instance != null)
      {
        var bosses = new List<string>();
        // Keys beginning with "defeated_" are kept; Substring(9) removes that 9-character prefix
        // before Categories.Split is applied to the rest.
        foreach (var key in ZoneSystem.instance.GetGlobalKeys())
          if (key.StartsWith("defeated_", StringComparison.Ordinal)) bosses.Add(Categories.Split(key.Substring(9)));
        _status.text += "\nBoss defeats recorded " + (bosses.Count == 0 ? "none" : string.Join(", ", bosses))
          + ". Locations are in Layers and Find.";
      }
      // The notice's length changes with each call, so its box and the scroll height are fitted
      // again.
      FitStatus();
    }
  }
}
