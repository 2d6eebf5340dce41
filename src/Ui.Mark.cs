/*
 * Shows one popup on the large map for a marker, which is either an Entry or a KnownMark. It lists
 * the marker's name, distance and direction and offers Go, Open in Find and Close buttons. The
 * popup is built once under the map's large root and reused. Show stores the marker in static
 * fields; each button handler copies them, calls Hide (which clears them) and then acts on the
 * copy. A marker counts as the current destination when it lies within one metre horizontally of
 * the Find panel's target or, failing that, of Navigator.Destination. In that case the Go label
 * changes and the Find button is hidden. SavedPinUnderMouse binds private Minimap members through
 * Harmony and stops trying after its first failure.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace ValheimNavigator
{
    // short menu for a world map marker: go, or open in Find
    internal static class MarkerMenu
    {
        private const float Width = 300f;
        private const float TextHeight = 52f;   // room for a two-line name plus distance
        private const float ButtonHeight = 30f;
        private const float Pad = 6f;
        private const float Offset = 12f;
        /// <summary>
        /// Only x and z are compared, so height never affects the destination match.
        /// </summary>
        private const float MatchMeters = 1f;

        private static GameObject _root;
        private static TMPro.TMP_Text _text;
        private static UnityEngine.UI.Button _find;
        private static TMPro.TMP_Text _goText;
        /// <summary>
        /// _entry, _known and _current hold the marker set by Show and are reset by Hide.
        /// </summary>
        private static Entry _entry;
        private static KnownMark _known;
        private static bool _current;

        private static Func<Minimap, Vector3, Vector3> _toWorld;
        private static Func<Minimap, float> _radius;
        private static Func<Minimap, Vector3, float, bool, Minimap.PinData> _closest;
        /// <summary>
        /// Set after any failure to bind or call; from then on SavedPinUnderMouse returns false
        /// without retrying.
        /// </summary>
        private static bool _nativeFailed;

        internal static bool Open { get { return _root != null && _root.activeSelf; } }
        internal static Transform Root { get { return _root != null ? _root.transform : null; } }

        internal static void ApplyLook()
        {
            // Does nothing before Build has created the popup.
            if (_root != null) Ui.Window(_root.GetComponent<UnityEngine.UI.Image>(), 0.95f);
        }

        // true when the marker under the cursor is already the destination
        internal static bool Current { get { return _current; } }

        internal static void Hide()
        {
            if (_root != null && _root.activeSelf) _root.SetActive(false);
            // The state is cleared even when the popup was already hidden, so nothing from a past
            // marker survives.
            _entry = null; _known = null; _current = false;
        }

        // true when the cursor is on a pin the game's native marker menu will handle
        internal static bool SavedPinUnderMouse(Minimap map)
        {
            if (_nativeFailed) return false;
            try
            {
                // The three delegates are bound together on the first call and reused on later
                // calls.
                if (_closest == null)
                {
                    _toWorld = AccessTools.MethodDelegate<Func<Minimap, Vector3, Vector3>>(
                        AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint", new[] { typeof(Vector3) }));
                    _radius = AccessTools.MethodDelegate<Func<Minimap, float>>(
                        AccessTools.PropertyGetter(typeof(Minimap), "PinInteractRadius"));
                    _closest = AccessTools.MethodDelegate<Func<Minimap, Vector3, float, bool, Minimap.PinData>>(
                        AccessTools.Method(typeof(Minimap), "GetClosestPin", new[] { typeof(Vector3), typeof(float), typeof(bool) }));
                }
                // Converts the mouse's screen point to a world point and asks Minimap for the
                // closest pin within its interact radius; any non-null result means a pin is
                // there.
                return _closest(map, _toWorld(map, Input.mousePosition), _radius(map), true) != null;
            }
            catch (Exception ex)
            {
                _nativeFailed = true;
                Plugin.Log.LogWarning("saved pin check unavailable: " + ex.Message);
                return false;
            }
        }

        private static Vector3 PositionOf(Entry entry, KnownMark known)
        {
            // A KnownMark has no height here, so y is 0; IsDestination ignores y anyway.
            return entry != null ? new Vector3(entry.X, entry.Y, entry.Z) : new Vector3(known.X, 0f, known.Z);
        }

        private static string NameOf(Entry entry, KnownMark known)
        {
            // For example, a possible, unfinished entry reads as its Kind followed by " (possible
            // site)".
            if (entry != null) return entry.Kind + (entry.Possible ? " (possible site)" : "") + (entry.Done ? " (done)" : "");
            return known.Kind == 1 ? "Spawn-protected area" : known.Name;
        }

        internal static bool IsDestination(Vector3 at)
        {
            // The Find panel's target wins. The navigator's destination is used only when there is
            // no Find panel or it has no target.
            Vector3? destination = Panel.Find != null ? Panel.Find.Target : null;
            if (destination == null) destination = Navigator.Destination;
            if (destination == null) return false;
            float x = destination.Value.x - at.x, z = destination.Value.z - at.z;
            // Compares squared distances to avoid a square root: offsets of 0.6 and 0.7 give
            // 0.36+0.49=0.85, which is within 1 and so a match.
            return x * x + z * z <= MatchMeters * MatchMeters;
        }

        // entry is null when mark is a known place
        internal static void Show(Minimap map, Entry entry, KnownMark known, Camera camera)
        {
            RectTransform parent = map.m_largeRoot != null ? (RectTransform)map.m_largeRoot.transform : null;
            // Without a large-map root or a marker, the method returns and the previous menu state
            // is left as it was.
            if (parent == null || (entry == null && known == null)) return;
            // Built once, under the first large root seen.
            if (_root == null) Build(parent);
            _entry = entry; _known = known;
            Vector3 dest = PositionOf(entry, known);
            _current = IsDestination(dest);
            string title = (_current ? "Current destination\n" : "") + NameOf(entry, known);
            Vector3? player = Session.PlayerPosition();
            if (player != null)
            {
                float dx = dest.x - player.Value.x, dz = dest.z - player.Value.z;
                // Distance and direction use only the horizontal offset, and F0 rounds the
                // distance to whole metres.
                title += "\n" + Nearest.Distance(dx, dz).ToString("F0") + " m " + Nearest.Direction(dx, dz);
            }
            _text.text = title;
            _goText.text = _current ? "Route" : "Go here";
            // For the current destination only the Route and Close buttons remain.
            _find.gameObject.SetActive(!_current);
            Vector2 local;
            // If the cursor can't be mapped, the new texts and state are kept but the popup is
            // neither moved nor shown.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, Input.mousePosition, camera, out local)) return;
            // cursor lands on the title; the buttons sit below it
            RectTransform rect = (RectTransform)_root.transform;
            float height = rect.sizeDelta.y;
            // The anchor is the parent's bottom-left corner and the pivot is the popup's top-left,
            // so subtracting xMin and yMin moves local into that frame. The clamps keep the full
            // width inside and the bottom edge above the parent's floor. For example, in a
            // 1000×800 parent with a cursor at (990, 20), x becomes 1002 and clamps to 700, and y
            // becomes 8 and clamps up to 100.
            float x = Mathf.Clamp(local.x - parent.rect.xMin + Offset, 0f, parent.rect.width - Width);
            float y = Mathf.Clamp(local.y - parent.rect.yMin - Offset, height, parent.rect.height);
            rect.anchoredPosition = new Vector2(x, y);
            _root.SetActive(true);
            // Moving to the last sibling draws the popup above the map's other children.
            _root.transform.SetAsLastSibling();
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("marker menu, " + NameOf(entry, known) + (_current ? ", current destination" : ""));
        }

        private static void Build(RectTransform root)
        {
            _root = new GameObject("ValheimNavigator_MarkerMenu", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            RectTransform rect = (RectTransform)_root.transform;
            rect.SetParent(root, false);
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0f, 1f);
            // The height stays fixed at 100, which fits the 6 + 52 + 6 + 30 = 94 of content;
            // Show's clamp reads it back.
            rect.sizeDelta = new Vector2(Width, 100f);
            Ui.Window(_root.GetComponent<UnityEngine.UI.Image>(), 0.95f);
            _text = Ui.Label(_root.transform, "Text", 10f, Pad, Width - 20f, TextHeight, 16f, TMPro.TextAlignmentOptions.TopLeft, Ui.Ink);
            _text.textWrappingMode = TMPro.TextWrappingModes.Normal;
            float buttonY = Pad * 2f + TextHeight;
            // Three equal buttons of (300 - 24) / 3 = 92 each start at x 6, 104 and 202, which
            // leaves 6 at the right edge.
            float buttonWidth = (Width - 24f) / 3f;
            TMPro.TMP_Text findUnused;
            TMPro.TMP_Text closeUnused;
            // The Go label is kept so Show can switch it between "Go here" and "Route".
            Ui.Tag(_root.transform, "Go", "Go here", Pad, buttonY, buttonWidth, ButtonHeight, 15f, TMPro.TextAlignmentOptions.Midline, Go, out _goText);
            _find = Ui.Tag(_root.transform, "Find", "Open in Find", Offset + buttonWidth, buttonY, buttonWidth, ButtonHeight, 14f, TMPro.TextAlignmentOptions.Midline, OpenInFind, out findUnused);
            Ui.Tag(_root.transform, "Close", "Close", Pad * 3f + buttonWidth * 2f, buttonY, buttonWidth, ButtonHeight, 15f, TMPro.TextAlignmentOptions.Midline, Hide, out closeUnused);
            _root.SetActive(false);
        }

        private static void Go()
        {
            // Copies the state first because Hide resets these fields.
            Entry e = _entry; KnownMark k = _known; bool current = _current;
            Hide();
            if (e == null && k == null) return;
            if (!current)
            {
                // If no Find panel can be made, the method returns before Navigator.Start, so no
                // route begins.
                Panel.EnsureFind();
                if (Panel.Find == null) return;
                if (e != null) Panel.Find.PickEntry(e); else Panel.Find.PickKnown(k);
            }
            // current destination: just take the running route
            else if (Navigator.Destination == null)
            {
                // This covers a match found through the Find panel's target while the navigator
                // has no destination of its own.
                Navigator.SetTarget(PositionOf(e, k), NameOf(e, k));
            }
            // Runs in both branches once a target is in place.
            Navigator.Start();
        }

        private static void OpenInFind()
        {
            Entry e = _entry; KnownMark k = _known;
            Hide();
            // Hide has already cleared the fields, so this acts only on the local copies.
            if (e != null) Panel.Pick(e); else if (k != null) Panel.PickKnown(k);
        }
    }
}
