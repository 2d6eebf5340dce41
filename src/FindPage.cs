/*
 * Lets the player find a place by searching, or by browsing categories of structure kinds,
 * portals, saved map pins and known marks, eight rows per page. The player picks a row, and the
 * card then shows distance, direction and coordinates. Depending on settings it can also drop a
 * map pin and point the navigator at the place. Build must run first, because Show, Rows and the
 * pick handlers all write to the widgets it creates. Show, typing and the category arrows rebuild
 * _hits through List and redraw through Rows. A pick sets _selected and _picked and calls Refind,
 * which fills the card and may call Point, then FollowSelection. Frame keeps the navigator's
 * summary as the card's last line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNavigator
{
    // Pick a kind of place from a searchable list and walk to it.
    internal sealed class FindPage : Page
    {
        /// <summary>
        /// Rows per page. Build makes this many row buttons, and Rows, Turn and Choose slice _hits
        /// into pages of this size.
        /// </summary>
        private const int PageSize = 8;
        /// <summary>
        /// Cap on portals, pins and known marks added to one list. Structure kinds are never
        /// capped.
        /// </summary>
        private const int PortalLimit = 200;
        private const string PortalCategory = "portals";
        private const string PinCategory = "pins";
        private const string KnownCategory = "known";
        /// <summary>
        /// Put before the pin name only when the entry came from a nearest-first search (_nearest),
        /// not from an explicit pick.
        /// </summary>
        private const string PinNamePrefix = "Nearest ";
        private TMP_InputField _box;
        private TMP_Text _categoryText;
        private TMP_Text _pageText;
        private TMP_Text _card;
        private GameObject _previous;
        private GameObject _next;
        /// <summary>
        /// Kept parallel to _rowTexts: index i in both is the button and label of row i.
        /// </summary>
        private readonly List<Button> _rowButtons = new List<Button>();
        private readonly List<TMP_Text> _rowTexts = new List<TMP_Text>();
        /// <summary>
        /// Categories offered while browsing, rebuilt by List when not searching. _categoryIndex
        /// points into it.
        /// </summary>
        private List<string> _categories = new List<string>();
        /// <summary>
        /// Current results in display order. Rows shows the slice for _page.
        /// </summary>
        private readonly List<Hit> _hits = new List<Hit>();
        private string _query = "";
        private int _categoryIndex;
        private int _page;
        /// <summary>
        /// Starts at -1 and is set back to -1 by WorldChanged. Show compares it with
        /// Session.Version and remaps a kind selection when they differ.
        /// </summary>
        private int _version = -1;
        /// <summary>
        /// The chosen result. Exactly one of Kind, Known, Pin or Portal is set on each Hit this
        /// page creates.
        /// </summary>
        private Hit _selected;
        /// <summary>
        /// The specific entry of the selected kind that the card and Target use. It stays null for
        /// non-kind selections and when no entry was found.
        /// </summary>
        private Entry _picked;
        /// <summary>
        /// The one map pin this page placed. Point replaces it and RemovePin drops it.
        /// </summary>
        private Minimap.PinData _pin;
        private bool _pinWarned;
        /// <summary>
        /// True when _picked came from Session.Find or MarkDoneAndNext, so the pin name gets
        /// PinNamePrefix.
        /// </summary>
        private bool _nearest;
        /// <summary>
        /// Exactly what Frame last appended to the card, so it can recognise and replace that
        /// suffix.
        /// </summary>
        private string _routeLine;

        internal override string Title { get { return "Find"; } }
        internal bool Typing { get { return _box != null && _box.isFocused; } }
        /// <summary>
        /// A query of only spaces counts as browsing. The untrimmed _query is still what the
        /// matchers receive.
        /// </summary>
        private bool Searching { get { return _query.Trim().Length > 0; } }

        internal override void Build(Transform parent)
        {
            // OnChanged runs on every edit and OnSubmit on Enter, which picks the first hit.
            _box = Ui.Input(parent, "Search", "search a place, pin or portal", 0, 0, 316, 30,
                OnChanged, OnSubmit);

            // Takes the label out-parameter of buttons whose text never changes.
            TMP_Text ignore;
            _previous = Ui.Tag(parent, "PreviousCategory", "<", 0, 36, 34, 30, 18, TextAlignmentOptions.Center,
                () => Step(-1), out ignore).gameObject;
            _categoryText = Ui.Label(parent, "Category", 38, 36, 240, 30, 18, TextAlignmentOptions.Center, Ui.Accent);
            _next = Ui.Tag(parent, "NextCategory", ">", 282, 36, 34, 30, 18, TextAlignmentOptions.Center,
                () => Step(1), out ignore).gameObject;

            // Rows sit at y = 72 + i * 32, so row 7 ends at 326, just above the page controls at
            // 332.
            for (var i = 0; i < PageSize; i++)
            {
                // Copied per iteration because the for variable is shared across iterations.
                // Without the copy, every lambda would see PageSize.
                var row = i;
                TMP_Text text;
                var button = Ui.Tag(parent, "Kind" + i, "", 0, 72 + i * 32, 316, 30, 16,
                    TextAlignmentOptions.Left, () => Choose(row), out text);
                _rowButtons.Add(button);
                _rowTexts.Add(text);
            }

            Ui.Tag(parent, "PreviousPage", "<", 0, 332, 34, 28, 16, TextAlignmentOptions.Center, () => Turn(-1), out ignore);
            _pageText = Ui.Label(parent, "Page", 38, 332, 240, 28, 15, TextAlignmentOptions.Center, Ui.Dim);
            Ui.Tag(parent, "NextPage", ">", 282, 332, 34, 28, 16, TextAlignmentOptions.Center, () => Turn(1), out ignore);

            _card = Ui.Label(parent, "Card", 0, 366, 316, 100, 16, TextAlignmentOptions.TopLeft, Ui.Ink);
            _card.textWrappingMode = TextWrappingModes.Normal;

            Ui.Tag(parent, "Route", "Route", 0, 472, 100, 28, 15, TextAlignmentOptions.Center, Route, out ignore);
            Ui.Tag(parent, "Copy", "Copy X,Z", 106, 472, 100, 28, 15, TextAlignmentOptions.Center, Copy, out ignore);
            Ui.Tag(parent, "OtherEnd", "Other end", 212, 472, 104, 28, 15, TextAlignmentOptions.Center, OtherEnd, out ignore);
            Ui.Tag(parent, "Show", "Show", 0, 506, 56, 30, 14, TextAlignmentOptions.Center, ShowAgain, out ignore);
            Ui.Tag(parent, "Done", "Done, next", 59, 506, 84, 30, 14, TextAlignmentOptions.Center, MarkDone, out ignore);
            Ui.Tag(parent, "Undo", "Undo", 146, 506, 56, 30, 14, TextAlignmentOptions.Center, UndoDone, out ignore);
            Ui.Tag(parent, "Reset", "Reset", 205, 506, 54, 30, 14, TextAlignmentOptions.Center, ResetKind, out ignore);
            Ui.Tag(parent, "Clear", "Clear", 262, 506, 54, 30, 14, TextAlignmentOptions.Center, ClearAll, out ignore);
        }

        /// <summary>
        /// Priority is _picked, then known mark, pin and portal. Known marks carry no height, so Y
        /// is 0. A kind selection with no picked entry yields null.
        /// </summary>
        internal Vector3? Target
        {
            get
            {
                if (_selected == null) return null;
                if (_picked != null) return new Vector3(_picked.X, _picked.Y, _picked.Z);
                if (_selected.Known != null) return new Vector3(_selected.Known.X, 0, _selected.Known.Z);
                if (_selected.Pin != null) return _selected.Pin.m_pos;
                if (_selected.Portal != null) return new Vector3(_selected.Portal.X, _selected.Portal.Y, _selected.Portal.Z);
                return null;
            }
        }

        // A structure chosen elsewhere, shown at one place.
        internal void PickEntry(Entry entry)
        {
            // The Hit holds only the kind, and the entry becomes _picked. Picked(true) then builds
            // Session.Last from it and places the pin.
            _selected = new Hit { Kind = entry.Group };
            _picked = entry;
            _nearest = false;
            Session.Tracked.Add(entry.Group.Key);
            Picked(true);
            FollowSelection();
        }

        // A known object chosen on the map.
        internal void PickKnown(KnownMark mark)
        {
            _selected = new Hit { Known = mark };
            _picked = null;
            _nearest = false;
            Refind(true);
            FollowSelection();
        }

        // While the line is being followed, switching objects draws the new
        // one at once. Nothing appears unless it is already showing.
        private void FollowSelection()
        {
            // Returns before the name is built when Target is null. So the final branch is reached
            // only when a portal is the selection.
            var target = Target;
            if (target == null) return;
            var name = _picked != null ? _picked.Kind
                     : _selected.Known != null ? _selected.Known.Name
                     : _selected.Pin != null ? _selected.Pin.m_name
                     : "Portal " + _selected.Portal.Tag;
            // Following continues only if it was already on.
            var followed = Navigator.Visible != null || Navigator.Search != null;
            // Whether following was on is read before SetTarget is called. Start runs only in that
            // case.
            Navigator.SetTarget(target.Value, name);
            if (followed) Navigator.Start();
        }

        // Put the current choice on the map and set the line from this place.
        private void Route()
        {
            // Checks known, pin and portal before Session.Last. Session.Last holds the current
            // entry for kind selections via Picked or Find. With none of these it returns before
            // opening the route panel.
            if (_selected == null) return;
            if (_selected.Known != null) Navigator.SetTarget(new Vector3(_selected.Known.X, 0, _selected.Known.Z), _selected.Known.Name);
            else if (_selected.Pin != null) Navigator.SetTarget(_selected.Pin.m_pos, _selected.Pin.m_name);
            else if (_selected.Portal != null)
            {
                var portal = _selected.Portal;
                Navigator.SetTarget(new Vector3(portal.X, portal.Y, portal.Z), "Portal " + portal.Tag);
            }
            else if (Session.Last != null)
            {
                var entry = Session.Last.Entry;
                Navigator.SetTarget(new Vector3(entry.X, entry.Y, entry.Z), entry.Kind);
            }
            else return;
            Panel.OpenRoute();
            Navigator.Start();
        }

        // The place as map coordinates, to the clipboard.
        private void Copy()
        {
            // Height is dropped and both axes are rounded with "F0". For example x 1234.6 and z
            // -87.2 copy as "1235, -87".
            Vector3? at;
            if (_selected?.Known != null) at = new Vector3(_selected.Known.X, 0, _selected.Known.Z);
            else if (_selected?.Pin != null) at = _selected.Pin.m_pos;
            else if (_selected?.Portal != null) at = new Vector3(_selected.Portal.X, 0, _selected.Portal.Z);
            else at = Session.Last == null ? (Vector3?)null : new Vector3(Session.Last.Entry.X, 0, Session.Last.Entry.Z);
            if (at == null) return;
            GUIUtility.systemCopyBuffer = at.Value.x.ToString("F0") + ", " + at.Value.z.ToString("F0");
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("map coordinates copied");
        }

        // Portals with the same tag are paired. This jumps between the two.
        private void OtherEnd()
        {
            // Untagged portals are skipped. The partner is the first portal in Portals.List order
            // with the same tag at a different X or Z. With no partner the selection stays.
            var portal = _selected?.Portal;
            if (portal == null || string.IsNullOrEmpty(portal.Tag)) return;
            var partner = Portals.List.FirstOrDefault(p => p.Tag == portal.Tag && (p.X != portal.X || p.Z != portal.Z));
            if (partner == null) return;
            _selected = new Hit { Portal = partner };
            Refind(true);
            FollowSelection();
        }

        /// <summary>
        /// Keeps the navigator summary as the card's trailing line. It checks whether the card
        /// still ends with the last appended suffix. If Refind or Present rewrote the card, the
        /// suffix is gone and the current summary is simply appended. If the suffix is still there
        /// and the summary changed, the old suffix is cut off and the new one appended. A null
        /// addition appends nothing. For example "…\n&lt;size=13&gt;120 m&lt;/size&gt;" becomes
        /// "…\n&lt;size=13&gt;110 m&lt;/size&gt;".
        /// </summary>
        internal override void Frame()
        {
            // Frame can run before Build, when the card does not exist yet.
            if (_card == null) return;
            var line = _selected == null ? null : Navigator.ShortSummary();
            var addition = line == null ? null : "\n<size=13>" + line + "</size>";
            var text = _card.text ?? "";
            var shown = _routeLine != null && text.EndsWith(_routeLine, StringComparison.Ordinal);
            if (shown && addition == _routeLine) return;
            if (!shown && addition == null) { _routeLine = null; return; }
            if (shown) text = text.Substring(0, text.Length - _routeLine.Length);
            _routeLine = addition;
            _card.text = text + addition;
        }

        /// <summary>
        /// With no active or ready session it empties the list and shows the build status or
        /// problem. Otherwise it refreshes the list and card without moving the pin.
        /// </summary>
        internal override void Show()
        {
            if (!Session.Active && !Session.Ready)
            {
                _hits.Clear();
                _categories = new List<string>();
                _card.text = Session.Building ? "Building the location list, it takes a few seconds." : (Session.Problem ?? "Load a world first.");
                Rows();
                return;
            }
            // After a version change only kind selections are remapped. The kind is found again by
            // key and the picked entry by prefab and X/Z. If the kind is gone, the selection is
            // cleared.
            if (_version != Session.Version)
            {
                _version = Session.Version;
                if (_selected != null && _selected.Kind != null)
                {
                    KindData kind;
                    _selected = Session.Kinds.TryGetValue(_selected.Kind.Key, out kind) ? new Hit { Kind = kind } : null;
                    var old = _picked;
                    _picked = old != null && _selected != null
                        ? _selected.Kind.Items.FirstOrDefault(e => e.Prefab == old.Prefab && e.X == old.X && e.Z == old.Z)
                        : null;
                }
            }
            if (Settings.PortalsOn.Value) Portals.Refresh(Settings.PortalSeconds.Value);
            List();
            Rows();
            // If the player has no position, the old card text is left as it is.
            if (_selected != null && Session.PlayerPosition() != null) Refind(false);
            else if (_selected == null) _card.text = Session.Ready ? "Pick a kind of place." : Session.Status;
        }

        /// <summary>
        /// The page's own categories are titled here. Every other title is looked up in
        /// Categories.Titles.
        /// </summary>
        private static string TitleOf(string category)
        {
            if (category == PortalCategory) return "Portals";
            if (category == "pins") return "My map pins";
            if (category == KnownCategory) return "Known objects";
            return Categories.Titles[category];
        }

        /// <summary>
        /// Search mode merges matching kinds, portals, pins and known marks, in that order. Browse
        /// mode lists only the current category.
        /// </summary>
        private void List()
        {
            _hits.Clear();
            var kinds = Session.Kinds.Values;
            var position = Session.PlayerPosition();
            // Without a player position, portal, pin and mark ordering is by distance from 0,0.
            var x = position == null ? 0 : position.Value.x;
            var z = position == null ? 0 : position.Value.z;
            if (Searching)
            {
                _hits.AddRange(Search.Match(kinds, _query).Select(k => new Hit { Kind = k }));
                if (Settings.PortalsOn.Value) _hits.AddRange(Portals.Match(_query, x, z, PortalLimit).Select(p => new Hit { Portal = p }));
                if (Settings.SearchPins.Value) AddPins(_query, x, z);
                AddKnown(_query, x, z);
                return;
            }
            // Only categories that have at least one kind, in Categories.Order, then the extra
            // categories in a fixed order.
            _categories = Categories.Order.Where(c => kinds.Any(k => k.Category == c)).ToList();
            if (Settings.PortalsOn.Value) _categories.Add(PortalCategory);
            if (Settings.SearchPins.Value) _categories.Add("pins");
            if (KnownWorld.Enabled) _categories.Add(KnownCategory);
            // Falls back to the first category when the list has shrunk below the saved index.
            if (_categoryIndex >= _categories.Count) _categoryIndex = 0;
            if (_categories.Count == 0) return;
            var category = _categories[_categoryIndex];
            if (category == "pins") { AddPins("", x, z); return; }
            if (category == KnownCategory) { AddKnown("", x, z); return; }
            if (category == PortalCategory)
            {
                _hits.AddRange(Portals.Match("", x, z, PortalLimit).Select(p => new Hit { Portal = p }));
                return;
            }
            // Kinds in a category are sorted by name with ordinal comparison.
            foreach (var kind in kinds.Where(k => k.Category == category).OrderBy(k => k.Kind, StringComparer.Ordinal))
                _hits.Add(new Hit { Kind = kind });
        }

        // Saved map pins, nearest first.
        private void AddPins(string query, float x, float z)
        {
            var map = Minimap.instance;
            if (map == null) return;
            var all = MapAccess.Pins(map);
            if (all == null) return;
            // Every word must appear in the pin name, case-insensitively. The words "pin" and
            // "pins" match every pin, so typing "pins" lists them all.
            var words = (query ?? "").ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Only pins with m_save set are listed. Squared distance gives the same order as true
            // distance without a square root.
            _hits.AddRange(all
                .Where(p => p.m_save && words.All(w => w == "pin" || w == "pins" || (p.m_name ?? "").ToLowerInvariant().Contains(w)))
                .OrderBy(p => (p.m_pos.x - x) * (p.m_pos.x - x) + (p.m_pos.z - z) * (p.m_pos.z - z))
                .Take(PortalLimit)
                .Select(p => new Hit { Pin = p }));
        }

        // Known objects the mod adds, nearest first.
        private void AddKnown(string query, float x, float z)
        {
            // Known marks are ordered by squared distance and limited to PortalLimit, like pins.
            var words = (query ?? "").ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Area marks are never listed. Words are matched against the name and contents
            // together.
            _hits.AddRange(KnownWorld.Marks
                .Where(m => m.Kind != KnownMark.Area && KnownWorld.Visible(m)
                       && words.All(w => (m.Name + " " + m.Contents).ToLowerInvariant().Contains(w)))
                .OrderBy(m => (m.X - x) * (m.X - x) + (m.Z - z) * (m.Z - z))
                .Take(PortalLimit)
                .Select(m => new Hit { Known = m }));
        }

        private void Rows()
        {
            // Ceiling division with at least one page. For example 17 hits gives (17 + 7) / 8 = 3
            // pages, and page 3 shows only index 16 with the other seven rows hidden.
            var pages = Math.Max(1, (_hits.Count + PageSize - 1) / PageSize);
            // Pulls _page back when the list has shrunk.
            if (_page >= pages) _page = pages - 1;
            // Category arrows are hidden while searching, because search results span all
            // categories.
            _previous.SetActive(!Searching);
            _next.SetActive(!Searching);
            _categoryText.text = Searching ? _hits.Count + (_hits.Count == 1 ? " result" : " results")
                : _categories.Count == 0 ? "" : TitleOf(_categories[_categoryIndex]);
            _pageText.text = "page " + (_page + 1) + " of " + pages;
            var position = Session.PlayerPosition();
            for (var i = 0; i < PageSize; i++)
            {
                var index = _page * PageSize + i;
                var some = index < _hits.Count;
                _rowButtons[i].gameObject.SetActive(some);
                if (some)
                {
                    var hit = _hits[index];
                    if (hit.Kind != null)
                    {
                        // A kind row reads "name   done/total" and is dimmed once done reaches the
                        // total.
                        _rowTexts[i].text = hit.Kind.Kind + "   " + hit.Kind.Done + "/" + hit.Kind.Items.Count;
                        _rowTexts[i].color = hit.Kind.Done >= hit.Kind.Items.Count ? Ui.Dim : Ui.Ink;
                    }
                    else if (hit.Known != null)
                    {
                        _rowTexts[i].text = hit.Known.Name;
                        _rowTexts[i].color = KnownWorld.Color(hit.Known);
                    }
                    else if (hit.Portal != null)
                    {
                        var tag = string.IsNullOrEmpty(hit.Portal.Tag) ? "(no name)" : hit.Portal.Tag;
                        // The distance is shown only when the player position is known.
                        var distance = position == null ? "" : "   " + Nearest.Distance(hit.Portal.X - position.Value.x, hit.Portal.Z - position.Value.z).ToString("F0") + " m";
                        _rowTexts[i].text = "Portal  " + tag + distance;
                        _rowTexts[i].color = Ui.Ink;
                    }
                    else
                    {
                        _rowTexts[i].text = "Pin  " + (string.IsNullOrEmpty(hit.Pin.m_name) ? "(no name)" : hit.Pin.m_name);
                        _rowTexts[i].color = Ui.Ink;
                    }
                    // Highlights the row whose hit matches the current selection.
                    Ui.Tint(_rowButtons[i], hit.Is(_selected) ? Ui.Chosen : Ui.Face);
                }
            }
        }

        private void OnChanged(string text)
        {
            // The page is reset even with no session, so the query is kept for the next Show.
            _query = text ?? "";
            _page = 0;
            if (!Session.Active && !Session.Ready) return;
            List();
            Rows();
        }

        /// <summary>
        /// Enter always takes the first hit in the whole list, whatever page is shown.
        /// </summary>
        private void OnSubmit(string text) { if (_hits.Count > 0) Pick(0); }

        private void Step(int by)
        {
            if (_categories.Count == 0) return;
            // Wraps both ways because C# % keeps the dividend's sign. For example index 0, step
            // -1, 5 categories gives (-1 + 5) % 5 = 4.
            _categoryIndex = ((_categoryIndex + by) % _categories.Count + _categories.Count) % _categories.Count;
            _page = 0;
            List();
            Rows();
        }

        private void Turn(int by)
        {
            var pages = Math.Max(1, (_hits.Count + PageSize - 1) / PageSize);
            // Wraps like Step. With a single page it stays at 0.
            _page = ((_page + by) % pages + pages) % pages;
            Rows();
        }

        /// <summary>
        /// Turns a visible row into an index in _hits for the current page.
        /// </summary>
        private void Choose(int row) { Pick(_page * PageSize + row); }

        private void Pick(int index)
        {
            // _picked is cleared so Refind asks Session.Find for the nearest entry of a chosen
            // kind.
            if (index < 0 || index >= _hits.Count) return;
            _selected = _hits[index];
            _picked = null;
            Refind(true);
            FollowSelection();
        }

        /// <summary>
        /// Rebuilds the card and places the pin again for the current selection.
        /// </summary>
        private void ShowAgain() { if (_selected != null) Refind(true); }

        /// <summary>
        /// Only for kind selections. An explicitly picked entry is first written to Session.Last by
        /// Picked(false), which is what MarkDoneAndNext then works from. The next entry becomes
        /// _picked with _nearest set, and the view moves to it.
        /// </summary>
        private void MarkDone()
        {
            if (_selected == null || _selected.Kind == null) return;
            if (_picked != null) Picked(false);
            if (Session.Last == null) return;
            var next = Session.MarkDoneAndNext();
            _picked = next == null ? null : next.Entry;
            _nearest = true;
            Present(next, true);
            FollowSelection();
            Panel.LayersChanged();
        }

        /// <summary>
        /// LastDone is captured before Undo runs. If the undone entry belongs to the selected kind,
        /// it is picked again. Otherwise Refind searches the kind anew. A failed Undo changes
        /// nothing here.
        /// </summary>
        private void UndoDone()
        {
            var undone = Session.LastDone;
            if (!Session.Undo() || _selected == null) return;
            if (undone != null && _selected.Kind != null && undone.Group == _selected.Kind) _picked = undone;
            Refind(true);
            FollowSelection();
            Panel.LayersChanged();
        }

        /// <summary>
        /// After the kind's progress is reset, the card is rebuilt from a fresh search without
        /// placing a pin, and the navigator is cleared.
        /// </summary>
        private void ResetKind()
        {
            if (_selected == null || _selected.Kind == null) return;
            Session.Reset(_selected.Kind);
            RemovePin();
            _picked = null;
            Refind(false);
            Navigator.Clear();
            Panel.LayersChanged();
        }

        private void ClearAll()
        {
            Navigator.Clear();
            RemovePin();
            _selected = null;
            _picked = null;
            // Clearing Session.Last as well leaves Route and Copy nothing to fall back on.
            Session.Last = null;
            _card.text = "Pick a kind of place.";
            Rows();
        }

        /// <summary>
        /// Drops everything tied to the old world. Card and rows are left for the next Show to
        /// rewrite.
        /// </summary>
        internal void WorldChanged()
        {
            RemovePin();
            _selected = null;
            _picked = null;
            _routeLine = null;
            _hits.Clear();
            _categories.Clear();
            _version = -1;
        }

        /// <summary>
        /// Keeps _selected but drops _picked and Session.Last, so the card's message stays until
        /// the next pick. A positive marked count adds a line.
        /// </summary>
        internal void Arrived(string name, int marked)
        {
            RemovePin();
            _picked = null;
            Session.Last = null;
            _card.text = "Arrived at " + name + "." + (marked > 0 ? "\nMarked done." : "");
            Rows();
            Panel.LayersChanged();
        }

        /// <summary>
        /// _pin is cleared even when removal throws, so a failed removal is not retried.
        /// </summary>
        private void RemovePin()
        {
            if (_pin == null) return;
            var map = Minimap.instance;
            try { if (map != null) map.RemovePin(_pin); }
            catch (Exception e) { Plugin.Log.LogWarning("could not remove the map pin: " + e.Message); }
            _pin = null;
        }

        /// <summary>
        /// Requires _selected to be set. Order: a picked entry, then the nearest entry of a kind,
        /// then pin, known mark and finally portal. Pin and mark selections clear Session.Last so
        /// Route and Copy do not fall back to a stale kind entry. move decides whether a pin is
        /// placed.
        /// </summary>
        private void Refind(bool move)
        {
            if (_picked != null) { Picked(move); return; }
            if (_selected.Kind != null)
            {
                var found = Session.Find(_selected.Kind);
                _picked = found == null ? null : found.Entry;
                _nearest = true;
                Present(found, move);
                return;
            }
            if (_selected.Pin != null)
            {
                Session.Last = null;
                var pin = _selected.Pin;
                var at = Session.PlayerPosition();
                // Without a position both offsets are 0, so the card shows 0 m.
                var dx = at == null ? 0 : pin.m_pos.x - at.Value.x;
                var dz = at == null ? 0 : pin.m_pos.z - at.Value.z;
                _card.text = (string.IsNullOrEmpty(pin.m_name) ? "Map pin" : pin.m_name)
                    + "\n" + Nearest.Distance(dx, dz).ToString("F0") + " m " + Nearest.Direction(dx, dz)
                    + "\nx " + pin.m_pos.x.ToString("F0") + ", z " + pin.m_pos.z.ToString("F0");
                if (move) Point(pin.m_pos, pin.m_name);
            }
            else if (_selected.Known != null)
            {
                Session.Last = null;
                var mark = _selected.Known;
                // Contents are cut to their first 160 characters.
                _card.text = mark.Name + "\nx " + mark.X.ToString("F0") + ", z " + mark.Z.ToString("F0")
                    + (string.IsNullOrEmpty(mark.Contents) ? "" : "\n" + mark.Contents.Substring(0, Math.Min(160, mark.Contents.Length)));
                if (move) Point(new Vector3(mark.X, 0, mark.Z), mark.Name);
            }
            else PresentPortal(_selected.Portal, move);
        }

        /// <summary>
        /// Needs _picked to be set. Left is items minus done: for example 12 items with 5 done
        /// gives 7 left.
        /// </summary>
        private void Picked(bool move)
        {
            var position = Session.PlayerPosition();
            var dx = position == null ? 0 : _picked.X - position.Value.x;
            var dz = position == null ? 0 : _picked.Z - position.Value.z;
            Session.Last = new Found { Entry = _picked, Distance = Nearest.Distance(dx, dz), Direction = Nearest.Direction(dx, dz),
                Left = _picked.Group.Items.Count - _picked.Group.Done, Done = _picked.Group.Done };
            Present(Session.Last, move);
        }

        private void Present(Found found, bool move)
        {
            // Rows runs first, so the highlight updates even when the card returns early below.
            Rows();
            // Only kind selections have a card here, so other selections return after the rows are
            // redrawn.
            if (_selected == null || _selected.Kind == null) return;
            var kind = _selected.Kind;
            if (Session.PlayerPosition() == null) { _card.text = "Your character is not in the world."; return; }
            if (found == null)
            {
                // The hint depends on the unexplored setting: Reset when it is on, Settings when
                // it is off.
                _card.text = kind.Kind + "\nNothing left to find." + (Settings.IncludeUnexplored.Value ? "\nReset starts again." : "\nUnexplored places are off in Settings.");
                return;
            }
            var entry = found.Entry;
            // A possible site adds a line giving its number of candidates.
            var possible = entry.Possible ? "\npossible site, 1 of " + entry.Candidates : "";
            _card.text = entry.Kind + "\n" + found.Distance.ToString("F0") + " m " + found.Direction + "   x " + entry.X.ToString("F0") + "  z " + entry.Z.ToString("F0")
                + "\n" + Categories.Split(entry.Biome) + possible + "\n" + found.Left + " left, " + found.Done + " done";
            if (move) Point(new Vector3(entry.X, entry.Y, entry.Z), (_nearest ? PinNamePrefix : "") + entry.Kind);
        }

        private void PresentPortal(PortalInfo portal, bool move)
        {
            var position = Session.PlayerPosition();
            // Unlike the pin card, a portal card needs the player position and does not fall back
            // to 0.
            if (position == null) { _card.text = "Your character is not in the world."; return; }
            var dx = portal.X - position.Value.x;
            var dz = portal.Z - position.Value.z;
            var tag = string.IsNullOrEmpty(portal.Tag) ? "(no name)" : portal.Tag;
            _card.text = "Portal " + tag + "\n" + Nearest.Distance(dx, dz).ToString("F0") + " m " + Nearest.Direction(dx, dz)
                + "   x " + portal.X.ToString("F0") + "  z " + portal.Z.ToString("F0");
            if (move) Point(new Vector3(portal.X, portal.Y, portal.Z), "Portal " + tag);
        }

        private void Point(Vector3 at, string name)
        {
            // Nothing is placed unless the nearest-pin setting is on. The previous pin is removed
            // first so only one exists.
            if (!Settings.NearestPin.Value) return;
            var map = Minimap.instance;
            if (map == null) return;
            try
            {
                RemovePin();
                _pin = map.AddPin(at, Minimap.PinType.Icon3, name, false, false);
                map.ShowPointOnMap(at);
            }
            catch (Exception e)
            {
                // On failure no pin is kept. The warning is logged once per page, because
                // _pinWarned is never reset.
                _pin = null;
                if (!_pinWarned) Plugin.Log.LogWarning("could not add the map pin: " + e.Message);
                _pinWarned = true;
            }
        }
    }
}
