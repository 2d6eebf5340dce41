/*
 * Shows the map-layer switches as a scrolling tree, with each category row above its kind rows,
 * plus a pin limit, a portal-lines toggle and a status text. Show rebuilds the tree only when
 * Session.Version has changed since the last build, and otherwise just refreshes the labels. Every
 * switch goes through Settings.SetKinds and then Changed, which tells the panel and refreshes the
 * rows and status. The status is also redrawn on each Layers.Drawn event, but only while the page
 * is active. Opening or closing rows calls Layout alone, which restacks the visible buttons and
 * resizes the scroll content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValheimNavigator
{
    sealed class LayersPage : Page
    {
        const float CategoryHeight = 28f;
        const float CategoryStep = 30f;   // 28 plus the card's 2 padding, or rows overlap
        const float KindHeight = 26f;
        const float KindStep = 28f;       // 26 plus 2
        const float KindIndent = 24f;
        const float ExpandWidth = 28f;
        const float TopRowHeight = 28f;
        const float ScrollTop = 34f;
        const float ScrollHeight = 340f;
        const float RowHeight = 32f;
        readonly List<CategoryRow> _categories = new List<CategoryRow>();
        Ui.Scroller _scroll;
        TMP_Text _status;
        TMP_Text _expandAll;
        Ui.Switch _limit;
        Ui.Switch _lines;
        /// <summary>
        /// Open state given to newly built category rows, and the choice between "Open all" and
        /// "Close all" on the top button.
        /// </summary>
        bool _allOpen;
        /// <summary>
        /// Session.Version of the last build; -1 makes the first Show rebuild for any other session
        /// version.
        /// </summary>
        int _version = -1;

        // One kind under a category.
        sealed class KindRow
        {
            public KindData Kind;
            public Button Button;
            public TMP_Text Name;
            public TMP_Text State;
        }

        sealed class CategoryRow
        {
            public string Category;
            public List<KindData> Kinds;
            public Button Expand;
            public TMP_Text ExpandText;
            public Button Toggle;     // the button that switches them
            public TMP_Text Name;
            public TMP_Text State;
            public bool Open;
            public readonly List<KindRow> Rows = new List<KindRow>();
        }

        internal override string Title => "Layers";

        /// <summary>
        /// Controls stack downward from y 0: the top buttons, the scroller from 34 to 374, the
        /// limit cycle at 382, portal lines at 416 (382 + 32 + 2), and the status at 452. The
        /// Layers.Drawn subscription lets the status follow each redraw of the map.
        /// </summary>
        internal override void Build(Transform parent)
        {
            Ui.Tag(parent, "HideAll", "Hide all", 0f, 0f, 154f, TopRowHeight, 15f,
                TextAlignmentOptions.Center, HideAll, out _);
            Ui.Tag(parent, "ExpandAll", "Open all", 162f, 0f, 154f, TopRowHeight, 15f,
                TextAlignmentOptions.Center, ToggleOpenAll, out _expandAll);

            _scroll = Ui.Scroll(parent, "Kinds", 0f, ScrollTop, 316f, ScrollHeight);

            _limit = Ui.Cycle(parent, "MaxPins", "Pins per category", 0f, 382f, 316f,
                Settings.MaxPins, new[] { 0, 5, 15, 25, 50, 100, 250 }, Changed, "No limit");

            _lines = Ui.Toggle(parent, "PortalLines", "Portal lines", 0f, 382f + RowHeight + 2f, 316f,
                Settings.PortalLines, Changed);

            _status = Ui.Label(parent, "Status", 0f, 382f + 68f + 2f, 316f, 86f, 14f,
                TextAlignmentOptions.TopLeft, Ui.Dim);
            _status.textWrappingMode = TextWrappingModes.Normal;

            Layers.Drawn += UpdateStatus;
        }

        /// <summary>
        /// Order matters: the panel learns of the new settings first, then the row tints and
        /// counts, then the status text read from Layers.
        /// </summary>
        void Changed()
        {
            Panel.LayersChanged();
            RefreshRows();
            UpdateStatus();
        }

        /// <summary>
        /// Destroys the old rows and rebuilds them from Session.Kinds; if the session is not ready,
        /// the tree is left empty.
        /// </summary>
        void Rebuild()
        {
            foreach (Transform child in _scroll.Content)
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }
            _categories.Clear();
            if (!Session.Ready) return;

            // Categories appear in Categories.Order, each with its kinds sorted ordinally; a
            // category with no kinds gets no row.
            foreach (string category in Categories.Order)
            {
                List<KindData> kinds = Session.Kinds.Values
                    .Where(k => k.Category == category)
                    .OrderBy(k => k.Kind, StringComparer.Ordinal).ToList();
                if (kinds.Count == 0) continue;
                var row = new CategoryRow { Category = category, Kinds = kinds, Open = _allOpen };

                RectTransform content = _scroll.Content;
                // The expand button's callback captures this iteration's row, so each arrow
                // toggles only its own category.
                row.Expand = Ui.Tag(content, "Expand" + category, row.Open ? "v" : ">", 0f, 0f,
                    ExpandWidth, TopRowHeight, 15f, TextAlignmentOptions.Center, () => Toggle(row), out TMP_Text expand);
                row.ExpandText = expand;

                row.Toggle = Ui.Tag(content, "Category" + category, "", CategoryStep, 0f,
                    _scroll.Width - ExpandWidth - 2f, TopRowHeight, 15f, TextAlignmentOptions.Left,
                    () => SwitchCategory(row), out TMP_Text name);
                row.Name = name;
                name.color = Ui.CategoryColor(category);

                // The state label is a child of the category button, so it moves with the button
                // when Layout repositions it.
                row.State = Ui.Label(row.Toggle.transform, "State", _scroll.Width - ExpandWidth - 2f - 96f, 0f,
                    88f, 28f, 14f, TextAlignmentOptions.Right, Ui.Ink);

                foreach (KindData kind in kinds)
                {
                    var k = new KindRow { Kind = kind };
                    KindRow captured = k;
                    // Kind buttons are created at y 0; Layout places them, and hides the ones
                    // under closed categories.
                    k.Button = Ui.Tag(content, "Kind" + kind.Key, "", KindIndent, 0f,
                        _scroll.Width - KindIndent, KindHeight, 14f, TextAlignmentOptions.Left,
                        () => SwitchKind(captured), out TMP_Text text);
                    k.Name = text;
                    k.State = Ui.Label(k.Button.transform, "State", _scroll.Width - KindIndent - 80f, 0f,
                        72f, KindHeight, 13f, TextAlignmentOptions.Right, Ui.Ink);
                    row.Rows.Add(k);
                }
                _categories.Add(row);
            }
            Layout();
            RefreshRows();
        }

        // Walks the tree laying out everything that is currently open.
        void Layout()
        {
            // y is the running top offset: a category takes 30 and each visible kind 28. Example:
            // an open category of 3 kinds then a closed one gives 0, 30, 58, 86 for the kinds, 114
            // for the second category, and 144 for the content height.
            float y = 0f;
            foreach (CategoryRow category in _categories)
            {
                Position(category.Expand, 0f, y);
                Position(category.Toggle, CategoryStep, y);
                y += CategoryStep;
                foreach (KindRow row in category.Rows)
                {
                    row.Button.gameObject.SetActive(category.Open);
                    if (!category.Open) continue;
                    Position(row.Button, KindIndent, y);
                    y += KindStep;
                }
                // The arrow text is reset here, so Toggle and ToggleOpenAll need not touch it.
                category.ExpandText.text = category.Open ? "v" : ">";
            }
            _scroll.SetHeight(y);
        }

        /// <summary>
        /// y is negated because the rows are positioned downward from the top of the content.
        /// </summary>
        static void Position(Button button, float x, float y) =>
            ((RectTransform)button.transform).anchoredPosition = new Vector2(x, -y);

        static string Count(KindData kind) => kind.Items.Count.ToString();

        /// <summary>
        /// Recomputes every label and tint from Settings, without touching layout. The category
        /// label shows the sum of its kinds' item counts. Its state reads "Off", "On" or "N of M";
        /// for example, 2 of 5 kinds on gives "2 of 5".
        /// </summary>
        void RefreshRows()
        {
            foreach (CategoryRow category in _categories)
            {
                int on = category.Kinds.Count(Settings.KindOn);
                int total = category.Kinds.Sum(k => k.Items.Count);
                category.Name.text = Categories.Titles[category.Category] + "   " + total;
                category.State.text = on == 0 ? "Off" : on == category.Kinds.Count ? "On" : on + " of " + category.Kinds.Count;
                Ui.Tint(category.Toggle, on > 0 ? Ui.Enabled : Ui.Face);
                foreach (KindRow row in category.Rows)
                {
                    bool shown = Settings.KindOn(row.Kind);
                    row.Name.text = row.Kind.Kind + "   " + Count(row.Kind);
                    row.State.text = shown ? "On" : "Off";
                    Ui.Tint(row.Button, shown ? Ui.Enabled : Ui.Face);
                }
            }
            _limit.Refresh();
            _lines.Refresh();
            _expandAll.text = _allOpen ? "Close all" : "Open all";
        }

        /// <summary>
        /// Flips only this category's rows; _allOpen and the top button's label keep their values.
        /// </summary>
        void Toggle(CategoryRow row)
        {
            row.Open = !row.Open;
            Layout();
        }

        /// <summary>
        /// Forces every category to the new _allOpen value, then refreshes so the top button's
        /// label follows.
        /// </summary>
        void ToggleOpenAll()
        {
            _allOpen = !_allOpen;
            foreach (CategoryRow row in _categories) row.Open = _allOpen;
            Layout();
            RefreshRows();
        }

        /// <summary>
        /// If any kind in the category is on, the click turns them all off; only a fully off
        /// category is turned all on. Example: 1 of 3 on goes to 0 of 3.
        /// </summary>
        void SwitchCategory(CategoryRow row)
        {
            bool any = row.Kinds.Any(Settings.KindOn);
            Settings.SetKinds(row.Kinds, !any);
            Changed();
        }

        void SwitchKind(KindRow row)
        {
            Settings.SetKinds(new[] { row.Kind }, !Settings.KindOn(row.Kind));
            Changed();
        }

        /// <summary>
        /// Does nothing before the session is ready, since Session.Kinds is then not used.
        /// </summary>
        void HideAll()
        {
            if (!Session.Ready) return;
            Settings.SetKinds(Session.Kinds.Values, false);
            Changed();
        }

        /// <summary>
        /// Skipped while the page is hidden, because Layers.Drawn also fires then. The base
        /// sentence depends on readiness and Layers.Wanted; notes on limits, portal lines and the
        /// ore legend are then appended in that order.
        /// </summary>
        void UpdateStatus()
        {
            if (_status == null || Root == null || !Root.activeInHierarchy) return;
            if (!Session.Ready)
            {
                _status.text = Session.Status;
            }
            else if (Layers.Wanted == 0)
            {
                _status.text = "Switch a kind on to draw its places on the large map. Hover a dot to see what it is.";
            }
            else
            {
                _status.text = Layers.Wanted + " places on, " + Layers.InView + " in view as "
                    + Layers.SinglesShown + " pins and " + Layers.GroupsShown + " groups."
                    + (Layers.SinglesHidden > 0 ? " " + Layers.SinglesHidden + " pins hidden by the limit." : "");
            }
            if (Layers.KnownHidden > 0) _status.text += " " + Layers.KnownHidden + " object markers hidden by the limit.";
            if (Settings.PortalLines.Value && !Settings.PortalsOn.Value) _status.text += " Portal lines need Search my portals in Settings.";
            if (Settings.Ore.Value) _status.text += "\n" + Legend();
        }

        // The same colours the points are drawn in, which is why this reads them out of KnownWorld and does
        // not keep a copy of them.
        static string Legend()
        {
            // Each colour becomes six hex digits, two per channel; for example, r 255, g 128, b 0
            // gives "#FF8000", and alpha is dropped.
            var parts = new List<string>();
            foreach (string type in Settings.OreTypes.Keys)
            {
                Color32 c = KnownWorld.OreColor(type);
                parts.Add("<color=#" + c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2") + ">" + type + "</color>");
            }
            return "Ore " + string.Join("  ", parts.ToArray());
        }

        /// <summary>
        /// Rebuilds only after the session has changed, but always refreshes, because settings may
        /// have changed while the page was hidden.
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
    }
}
