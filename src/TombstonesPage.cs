/*
 * Shows the merged tombstone list as a searchable list with twelve buttons per page, sorted by
 * horizontal distance from the player. Build creates the widgets once. Fill then rebuilds _shown
 * and rewrites the visible rows. It is called from Show, from the search box and page buttons, and
 * from Frame when Tombstones.Version changes or two seconds pass. Clicking a row maps it through
 * the current page back into _shown and starts navigation to that grave.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValheimNavigator
{
    /// <summary>Tombstones by owner name, nearest first, with the world time since the death.</summary>
    internal sealed class TombstonesPage : Page
    {
        private const int PageSize = 12;
        private readonly List<Button> _rows = new List<Button>();
        private readonly List<TMP_Text> _texts = new List<TMP_Text>();

        /// <summary>
        /// The filtered, sorted list that both the row labels and Route index into, so a click
        /// always matches the text shown.
        /// </summary>
        private readonly List<Tombstones.Grave> _shown = new List<Tombstones.Grave>();
        /// <summary>
        /// Starts at -1 so the first Frame always fills, since Version begins at 0 or higher.
        /// </summary>
        private int _version = -1;
        private string _filter = "";

        private TMP_InputField _box;
        private TMP_Text _count;
        private TMP_Text _pageText;
        private int _page;
        private float _refreshed;

        internal override string Title => "Tombs";
        internal bool Typing => _box != null && _box.isFocused;

        internal override void Build(UnityEngine.Transform parent)
        {
            // Any edit resets to the first page, because the old page number may exceed the new,
            // shorter result.
            _box = Ui.Input(parent, "Search", "search a player name", 0, 0, 316, 30, value => { _filter = value ?? ""; _page = 0; Fill(); }, _ => { });
            _count = Ui.Label(parent, "Count", 0, 36, 316, 24, 15, TextAlignmentOptions.MidlineLeft, Ui.Dim);

            for (int i = 0; i < PageSize; i++)
            {
                // The loop variable is copied so that each button's lambda keeps its own row
                // number instead of sharing the final value of i.
                int row = i;
                _rows.Add(Ui.Tag(parent, "Grave" + i, "", 0, 64 + i * 32, 316, 30, 15, TextAlignmentOptions.MidlineLeft, () => Route(row), out TMP_Text label));
                _texts.Add(label);
            }

            // The twelve rows span y 64 to 64 + 11 × 32 + 30 = 446, so the navigation bar starts
            // just below at 452.
            const int navY = 452;
            Ui.Tag(parent, "PreviousPage", "<", 0, navY, 34, 28, 16, TextAlignmentOptions.Midline, () => { _page = Math.Max(0, _page - 1); Fill(); }, out _);
            _pageText = Ui.Label(parent, "Page", 38, navY, 240, 28, 15, TextAlignmentOptions.Midline, Ui.Dim);
            // _page is not capped here; Fill clamps it to the last page.
            Ui.Tag(parent, "NextPage", ">", 282, navY, 34, 28, 16, TextAlignmentOptions.Midline, () => { _page++; Fill(); }, out _);

            TMP_Text note = Ui.Label(parent, "Note", 0, navY + 34, 316, 40, 12, TextAlignmentOptions.TopLeft, Ui.Dim);
            note.textWrappingMode = TextWrappingModes.Normal;
            note.text = "Tombstones of all players in this world, nearest first, with the world time since the death. " +
                        "Click one for a route. Guests see the host's list when the host shares map data.";
        }

        internal override void Show()
        {
            Fill();
        }

        internal override void Frame()
        {
            // The two-second refresh keeps distances and ages current while the player moves, even
            // when no grave changes.
            if (Tombstones.Version != _version || UnityEngine.Time.unscaledTime - _refreshed > 2)
            {
                Fill();
            }
        }

        private void Fill()
        {
            // Fill can be triggered before Build has created the widgets; nothing is drawn until
            // then.
            if (_box == null)
            {
                return;
            }

            _version = Tombstones.Version;
            _refreshed = UnityEngine.Time.unscaledTime;

            // Without a player position, distances are measured from the world origin.
            UnityEngine.Vector3 at = Session.PlayerPosition() ?? UnityEngine.Vector3.zero;

            _shown.Clear();
            foreach (Tombstones.Grave grave in Tombstones.All())
            {
                // Case-insensitive substring match; a null owner is treated as empty and so only
                // passes an empty filter.
                if (_filter.Length > 0 && (grave.Owner ?? "").IndexOf(_filter, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                _shown.Add(grave);
            }

            _shown.Sort((a, b) => Distance(a, at).CompareTo(Distance(b, at)));

            // Ceiling division with at least one page: 25 graves give (25 + 11) / 12 = 3 pages,
            // and 0 graves still give page "1 / 1".
            int pages = Math.Max(1, (_shown.Count + PageSize - 1) / PageSize);
            _page = Math.Min(_page, pages - 1);

            _count.text = _shown.Count == 0 ? "No tombstones known" : _shown.Count + (_shown.Count == 1 ? " tombstone" : " tombstones");
            _pageText.text = (_page + 1) + " / " + pages;

            for (int i = 0; i < PageSize; i++)
            {
                // With 25 graves on the third page, row 0 maps to index 24 and rows 1 to 11 are
                // hidden.
                int index = _page * PageSize + i;
                bool visible = index < _shown.Count;
                _rows[i].gameObject.SetActive(visible);
                if (visible)
                {
                    Tombstones.Grave grave = _shown[index];
                    _texts[i].text = (string.IsNullOrEmpty(grave.Owner) ? "Unknown" : grave.Owner) + "   " + Meters(Distance(grave, at)) + Ago(grave.Died);
                }
            }
        }

        private static float Distance(Tombstones.Grave grave, UnityEngine.Vector3 at)
        {
            return NavSearch.Distance(grave.X, grave.Z, at.x, at.z);
        }

        /// <summary>How long ago the grave was made, in world time.</summary>
        private static string Ago(long died)
        {
            if (died <= 0 || ZNet.instance == null)
            {
                return "";
            }

            // Death time and world time are compared in ticks of 100 ns, so 600,000,000 ticks make
            // one minute.
            double minutes = (ZNet.instance.GetTime().Ticks - died) / 600000000.0;
            if (minutes < 0)
            {
                return "";
            }

            // Whole units are truncated: 90 minutes gives "1 h ago" and 2,000 minutes gives "1 d
            // ago".
            string when = minutes < 1 ? "just now"
                : minutes < 60 ? ((int)minutes) + " min ago"
                : minutes < 1440 ? ((int)(minutes / 60)) + " h ago"
                : ((int)(minutes / 1440)) + " d ago";

            return "   died " + when;
        }

        private static string Meters(float d)
        {
            // 1234 gives "1.2 km" and 999.6 stays below the threshold, showing "1000 m".
            return d >= 1000 ? (d / 1000).ToString("0.0") + " km" : d.ToString("F0") + " m";
        }

        private void Route(int row)
        {
            // The same page arithmetic as Fill, checked again in case the list shrank after the
            // row was drawn.
            int index = _page * PageSize + row;
            if (index >= _shown.Count)
            {
                return;
            }

            Tombstones.Grave grave = _shown[index];
            Navigator.SetTarget(new UnityEngine.Vector3(grave.X, grave.Y, grave.Z), "Tombstone of " + (string.IsNullOrEmpty(grave.Owner) ? "unknown" : grave.Owner));
            Panel.OpenRoute();
            Navigator.Start();
        }
    }
}
