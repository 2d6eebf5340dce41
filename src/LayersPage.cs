/*
 * Builds and runs the Layers page, a scrolling list of location categories that each open into
 * their kinds, with switches that choose which kinds are drawn on the map, a pin-limit cycle, a
 * portal-lines toggle and a status text. Show rebuilds the rows only when Session.Version has
 * changed; Rebuild queues the categories, and BuildSlice creates rows a few milliseconds at a
 * time, carried on by Frame until nothing is left. Layout places the rows top-down and hides the
 * kinds of closed categories, while RefreshRows rewrites counts, labels and tints from Settings.
 * Every switch goes through Changed, and Layers.Drawn also refreshes the status while the page is
 * visible.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNavigator;

internal sealed class LayersPage : Page
{
  /// <summary>
  /// Category rows are 28 tall on a 30 step and kind rows 26 tall on a 28 step, so each row leaves
  /// a gap of 2 below it.
  /// </summary>
  private const float CategoryHeight = 28f;
  private const float CategoryStep = 30f;
  private const float KindHeight = 26f;
  private const float KindStep = 28f;
  private const float KindIndent = 24f;
  private const float ExpandWidth = 28f;
  private const float TopRowHeight = 28f;
  private const float ScrollTop = 34f;
  private const float ScrollHeight = 340f;
  private const float RowHeight = 32f;
  private Ui.Scroller _scroll;
  private TMP_Text _status;
  private TMP_Text _expandAll;
  private Ui.Switch _limit;
  private Ui.Switch _lines;
  private bool _allOpen;
  /// <summary>
  /// Rows already created, in Categories.Order; only these are laid out and refreshed, while
  /// _pending holds categories not yet started.
  /// </summary>
  private readonly List<CategoryRow> _categories = [];
  /// <summary>
  /// Starting at -1 makes the first Show rebuild unless Session.Version is itself -1.
  /// </summary>
  private int _version = -1;

  // Creating every row in one frame is a frame-spike, so rows are built in
  // time slices: one now, and the rest a slice per frame from Frame().
  private const double SliceMilliseconds = 5;
  private readonly Queue<CategoryRow> _pending = [];
  /// <summary>
  /// The category whose kind rows are still being created; _nextKind indexes its next kind.
  /// </summary>
  private CategoryRow _making;
  private int _nextKind;
  /// <summary>
  /// Totals for the single log line written when a build completes.
  /// </summary>
  private int _slices;
  private double _buildMilliseconds;
  private double _worstSlice;

  internal override string Title => "Layers";

  internal override void Build(Transform parent)
  {
    // The two top buttons split the 316 width: 154 each with a gap of 8 at x 154..162.
    Ui.Tag(parent, "HideAll", "Hide all", 0f, 0f, 154f, TopRowHeight, 15, TextAlignmentOptions.Center, HideAll, out _);
    Ui.Tag(parent, "ExpandAll", "Open all", 162f, 0f, 154f, TopRowHeight, 15, TextAlignmentOptions.Center, ToggleOpenAll,
      out _expandAll);
    _scroll = Ui.Scroll(parent, "Kinds", 0f, ScrollTop, 316f, ScrollHeight);

    // The settings start 8 below the scroll area, at 34 + 340 + 8 = 382.
    float settingsY = ScrollTop + ScrollHeight + 8f;
    // How many pins a category shows at most.
    _limit = Ui.Cycle(parent, "MaxPins", "Pins per category", 0f, settingsY, 316f, Settings.MaxPins,
      [0, 5, 15, 25, 50, 100, 250], Changed, "No limit");
    // Needs the portal search.
    _lines = Ui.Toggle(parent, "PortalLines", "Portal lines", 0f, settingsY + RowHeight + 2f, 316f, Settings.PortalLines,
      Changed);

    // The status sits under both settings rows: the toggle is at settingsY + 34, so settingsY + 70
    // leaves it one row plus 2 below.
    _status = Ui.Label(parent, "Status", 0f, settingsY + 68f + 2f, 316f, 86f, 14, TextAlignmentOptions.TopLeft, Ui.Dim);
    _status.textWrappingMode = TextWrappingModes.Normal;
    // UpdateStatus returns early while the page is hidden, so this handler costs little then.
    Layers.Drawn += UpdateStatus;
  }

  /// <summary>
  /// The single path for every settings change: the panel is told first, then the labels and status
  /// are rewritten.
  /// </summary>
  private void Changed()
  {
    Panel.LayersChanged();
    RefreshRows();
    UpdateStatus();
  }

  /// <summary>
  /// Clears every row and the build queue, then queues one CategoryRow per category that has kinds,
  /// with its kinds in ordinal order and its open state taken from _allOpen.
  /// </summary>
  private void Rebuild()
  {
    foreach (Transform child in _scroll.Content)
      UnityEngine.Object.Destroy(child.gameObject);
    _categories.Clear();
    _pending.Clear();
    _making = null;
    _slices = 0;
    _buildMilliseconds = _worstSlice = 0;
    // Without a ready session the list stays empty.
    if (!Session.Ready)
      return;
    foreach (string category in Categories.Order)
    {
      var kinds = Session.Kinds.Values.Where(k => k.Category == category)
        .OrderBy(k => k.Kind, StringComparer.Ordinal).ToList();
      if (kinds.Count == 0)
        continue;
      _pending.Enqueue(new CategoryRow { Category = category, Kinds = kinds, Open = _allOpen });
    }
    // Spend up to the time budget now too: if everything fits in it, the
    // layers are there on the frame we opened, not one frame later.
    BuildSlice();
  }

  internal override void Frame()
  {
    // Does nothing once the queue and the current category are both exhausted.
    if (_making != null || _pending.Count > 0)
      BuildSlice();
  }

  // Spend at most SliceMilliseconds on building rows and return, so a frame
  // never carries the whole list.
  private void BuildSlice()
  {
    // Each pass does one unit of work: starts a category header, creates one kind row, or closes a
    // finished category; the clock is checked before each unit, so a slice can overrun by the cost
    // of one row.
    var timer = Stopwatch.StartNew();
    while (timer.Elapsed.TotalMilliseconds < SliceMilliseconds)
    {
      if (_making == null)
      {
        if (_pending.Count == 0)
          break;
        _making = _pending.Dequeue();
        _nextKind = 0;
        MakeCategory(_making);
        _categories.Add(_making);
      }
      else if (_nextKind < _making.Kinds.Count)
        MakeKind(_making, _making.Kinds[_nextKind++]);
      else
        _making = null;
    }
    // A category whose last kind was made just as time ran out is closed here, so the build counts
    // as done this frame rather than costing one more slice.
    if (_making != null && _nextKind >= _making.Kinds.Count)
      _making = null;

    // Every slice lands on a complete list: sorted, open or not, counted.
    Layout();
    RefreshRows();

    double elapsed = timer.Elapsed.TotalMilliseconds;
    _slices++;
    _buildMilliseconds += elapsed;
    _worstSlice = Math.Max(_worstSlice, elapsed);
    // After completion Frame stops calling this method, so the line is logged once per build.
    if (_making == null && _pending.Count == 0 && Plugin.LogCounters.Value)
      Plugin.Log.LogInfo("page built, Layers rows, "
        + _categories.Count + " categories, " + _buildMilliseconds.ToString("F1")
        + " ms over " + _slices + " frames, worst slice " + _worstSlice.ToString("F1") + " ms");
  }

  private void MakeCategory(CategoryRow row)
  {
    RectTransform content = _scroll.Content;
    // The lambdas capture this row, so each arrow and name button acts on its own category.
    row.Expand = Ui.Tag(content, "Expand" + row.Category, row.Open ? "v" : ">", 0f, 0f, ExpandWidth, CategoryHeight, 15,
      TextAlignmentOptions.Center, () => Toggle(row), out TMP_Text arrow);
    row.ExpandText = arrow;
    row.Toggle = Ui.Tag(content, "Category" + row.Category, "",
      ExpandWidth + 2f, 0f, _scroll.Width - ExpandWidth - 2f, CategoryHeight, 15,
      TextAlignmentOptions.Left, () => SwitchCategory(row), out TMP_Text name);
    row.Name = name;
    name.color = Ui.CategoryColor(row.Category);
    // The state label is a child of the name button, right-aligned in its last 96 units.
    row.State = Ui.Label(row.Toggle.transform, "State", _scroll.Width - ExpandWidth - 2f - 96, 0, 88, CategoryHeight, 14,
      TextAlignmentOptions.Right, Ui.Ink);
  }

  /// <summary>
  /// The kind row joins row.Rows, which is all that Layout and RefreshRows see.
  /// </summary>
  private void MakeKind(CategoryRow row, KindData kind)
  {
    var entry = new KindRow { Kind = kind };
    entry.Button = Ui.Tag(_scroll.Content, "Kind" + kind.Key, "", KindIndent, 0f, _scroll.Width - KindIndent, KindHeight, 14,
      TextAlignmentOptions.Left, () => SwitchKind(entry), out TMP_Text name);
    entry.Name = name;
    entry.State = Ui.Label(entry.Button.transform, "State", _scroll.Width - KindIndent - 80, 0, 72, KindHeight, 13,
      TextAlignmentOptions.Right, Ui.Ink);
    row.Rows.Add(entry);
  }

  // Everything under the open rows shifts and shrinks; closed rows are
  // hidden rather than rebuilt.
  private void Layout()
  {
    // Example: an open first category with 3 kinds puts its header at 0 and kinds at 30, 58 and
    // 86, a second category at 114, and a content height of 144.
    float y = 0f;
    foreach (CategoryRow row in _categories)
    {
      Position(row.Expand, 0f, y);
      Position(row.Toggle, ExpandWidth + 2f, y);
      y += CategoryStep;
      foreach (KindRow kind in row.Rows)
      {
        // Kind rows of closed categories are deactivated and take no vertical space.
        kind.Button.gameObject.SetActive(row.Open);
        if (!row.Open)
          continue;
        Position(kind.Button, KindIndent, y);
        y += KindStep;
      }
      row.ExpandText.text = row.Open ? "v" : ">";
    }
    _scroll.SetHeight(y);
  }

  /// <summary>
  /// The y offset is negated so that increasing y moves a row down the list.
  /// </summary>
  private static void Position(Button button, float x, float y) =>
    ((RectTransform)button.transform).anchoredPosition = new Vector2(x, -y);

  private static string Count(KindData kind) => kind.Items.Count.ToString();

  private void RefreshRows()
  {
    foreach (CategoryRow row in _categories)
    {
      // Counts use the full kind list, so they are right even before every kind row has been
      // created; for example 2 of 5 kinds on reads "2 of 5".
      int on = row.Kinds.Count(Settings.KindOn);
      int total = row.Kinds.Sum(k => k.Items.Count);
      row.Name.text = Categories.Titles[row.Category] + "   " + total;
      row.State.text = on == 0 ? "Off" : on == row.Kinds.Count ? "On" : on + " of " + row.Kinds.Count;
      Ui.Tint(row.Toggle, on > 0 ? Ui.Enabled : Ui.Face);
      foreach (KindRow kind in row.Rows)
      {
        bool turnedOn = Settings.KindOn(kind.Kind);
        kind.Name.text = kind.Kind.Kind + "   " + Count(kind.Kind);
        kind.State.text = turnedOn ? "On" : "Off";
        Ui.Tint(kind.Button, turnedOn ? Ui.Enabled : Ui.Face);
      }
    }
    _limit.Refresh();
    _lines.Refresh();
    _expandAll.text = _allOpen ? "Close all" : "Open all";
  }

  /// <summary>
  /// Opening or closing changes only positions, so no settings or labels are touched.
  /// </summary>
  private void Toggle(CategoryRow row)
  {
    row.Open = !row.Open;
    Layout();
  }

  private void ToggleOpenAll()
  {
    _allOpen = !_allOpen;
    foreach (CategoryRow row in _categories)
      row.Open = _allOpen;
    Layout();
    RefreshRows();
  }

  // When any kind of the category is on, turn them all off; otherwise turn
  // all of them on.
  private void SwitchCategory(CategoryRow row)
  {
    // Example: with 1 of 5 kinds on the click turns all 5 off; with 0 on it turns all 5 on.
    bool anyOn = row.Kinds.Any(Settings.KindOn);
    Settings.SetKinds(row.Kinds, !anyOn);
    Changed();
  }

  private void SwitchKind(KindRow row)
  {
    Settings.SetKinds([row.Kind], !Settings.KindOn(row.Kind));
    Changed();
  }

  private void HideAll()
  {
    // Session.Kinds is only read once the session is ready.
    if (!Session.Ready)
      return;
    Settings.SetKinds(Session.Kinds.Values, false);
    Changed();
  }

  private void UpdateStatus()
  {
    // Also runs before Build has made the label, and on every Layers.Drawn, hence the guards.
    if (_status == null || Root == null || !Root.activeInHierarchy)
      return;
    if (!Session.Ready)
      _status.text = Session.Status;
    else if (Layers.Wanted == 0)
      _status.text = "Switch a kind on to draw its places on the large map. Hover a dot to see what it is.";
    else
      _status.text = Layers.Wanted + " places on, " + Layers.InView + " in view as " + Layers.SinglesShown
        + " pins and " + Layers.GroupsShown + " groups."
        + (Layers.SinglesHidden > 0 ? " " + Layers.SinglesHidden + " pins hidden by the limit." : "");
    // These notes are appended after whichever main message was chosen above.
    if (Layers.KnownHidden > 0)
      _status.text += " " + Layers.KnownHidden + " object markers hidden by the limit.";
    if (Settings.PortalLines.Value && !Settings.PortalsOn.Value)
      _status.text += " Portal lines need Search my portals in Settings.";
    if (Settings.Ore.Value)
      _status.text += "\n" + Legend();
  }

  /// <summary>
  /// Wraps each ore name in a rich-text colour tag using the colour's red, green and blue as two
  /// hex digits each, so 255 becomes FF; alpha is left out.
  /// </summary>
  private static string Legend()
  {
    var cells = new List<string>();
    foreach (string type in Settings.OreTypes.Keys)
    {
      Color32 colour = KnownWorld.OreColor(type);
      cells.Add("<color=#" + colour.r.ToString("X2") + colour.g.ToString("X2") + colour.b.ToString("X2") + ">" + type
        + "</color>");
    }
    return "Ore " + string.Join("  ", cells);
  }

  /// <summary>
  /// A rebuild happens only on a new session version; otherwise the existing rows just get fresh
  /// text.
  /// </summary>
  internal override void Show()
  {
    if (_version != Session.Version)
    {
      _version = Session.Version;
      Rebuild();
    }
    RefreshRows();
    UpdateStatus();
  }

  private sealed class KindRow
  {
    internal KindData Kind;
    internal Button Button;
    internal TMP_Text Name;
    internal TMP_Text State;
  }

  /// <summary>
  /// Kinds is the whole sorted list of the category, while Rows holds only the kind rows created so
  /// far.
  /// </summary>
  private sealed class CategoryRow
  {
    internal string Category;
    internal List<KindData> Kinds;
    internal Button Expand;
    internal TMP_Text ExpandText;
    internal Button Toggle;
    internal TMP_Text Name;
    internal TMP_Text State;
    internal bool Open;
    internal readonly List<KindRow> Rows = [];
  }
}
