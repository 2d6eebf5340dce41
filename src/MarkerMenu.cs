/*
 * Shows a small popup over the large map for one clicked place, either a found Entry or a
 * KnownMark, with its name, its distance and direction from the player, and three buttons. The
 * window is built on the first Show and then reused. Show stores the selection, and whether it
 * matches the active route target, in static fields that Hide clears. The button handlers copy
 * those fields, call Hide, then hand the place to the Find panel or the Navigator.
 * SavedPinUnderMouse separately asks the game's own minimap code, reached through reflection,
 * whether a saved pin lies under the cursor.
 */
using HarmonyLib;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNavigator
{
    /// <summary>The small window that opens where a marker is clicked:
    /// its name and distance, Go here when it is not the current destination, Route when it is,
    /// Open in Find when it is not the current destination, and Close.</summary>
    internal static class MarkerMenu
    {
        private const float Width = 300f;
        private const float TextHeight = 52f;
        private const float ButtonHeight = 30f;
        private const float Pad = 6f;
        private const float Offset = 12f;
        /// <summary>
        /// Horizontal distance in metres within which a place counts as the current destination.
        /// </summary>
        private const float MatchMeters = 1f;

        private static GameObject _root;
        private static TMP_Text _text;
        private static Button _find;
        private static TMP_Text _goText;
        private static Entry _entry;
        private static KnownMark _known;

        /// <summary>
        /// Set by Show from IsDestination; it chooses the first button's label and whether Find is
        /// shown, and Go copies it before Hide resets it.
        /// </summary>
        private static bool _current;

        private static Func<Minimap, Vector3, Vector3> _toWorld;
        private static Func<Minimap, float> _radius;
        private static Func<Minimap, Vector3, float, bool, Minimap.PinData> _closest;
        /// <summary>
        /// Once set, SavedPinUnderMouse stops trying and returns false from then on.
        /// </summary>
        private static bool _nativeFailed;

        internal static bool Open => _root != null && _root.activeSelf;

        /// <summary>The window's transform.</summary>
        internal static Transform Root => _root != null ? _root.transform : null;

        /// <summary>Re-tints the window to the current colour settings.</summary>
        internal static void ApplyLook()
        {
            if (_root != null) Ui.Window(_root.GetComponent<Image>(), 0.95f);
        }

        internal static bool Current => _current;

        internal static void Hide()
        {
            if (_root != null && _root.activeSelf) _root.SetActive(false);
            _entry = null;
            _known = null;
            _current = false;
        }

        /// <summary>Whether a saved pin marker sits under the mouse; false when the game's own test cannot be reached.</summary>
        internal static bool SavedPinUnderMouse(Minimap map)
        {
            if (_nativeFailed) return false;
            try
            {
                // The three private Minimap members are looked up once and kept as delegates; any
                // exception while binding or calling them lands in the catch.
                if (_closest == null)
                {
                    var toWorld = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint",
                        new[] { typeof(Vector3) });
                    var radius = AccessTools.PropertyGetter(typeof(Minimap), "PinInteractRadius");
                    var closest = AccessTools.Method(typeof(Minimap), "GetClosestPin",
                        new[] { typeof(Vector3), typeof(float), typeof(bool) });
                    _toWorld = AccessTools.MethodDelegate<Func<Minimap, Vector3, Vector3>>(toWorld);
                    _radius = AccessTools.MethodDelegate<Func<Minimap, float>>(radius);
                    _closest = AccessTools.MethodDelegate<Func<Minimap, Vector3, float, bool, Minimap.PinData>>(closest);
                }
                // Converts the mouse position to a world point and finds the nearest pin within
                // the game's interact radius. The result is true only when such a pin exists and
                // is marked saved; no pin gives false.
                return _closest(map, _toWorld(map, Input.mousePosition), _radius(map), true)?.m_save == true;
            }
            catch (Exception e)
            {
                _nativeFailed = true;
                Plugin.Log.LogWarning("saved pin check unavailable: " + e.Message);
                return false;
            }
        }

        private static Vector3 PositionOf(Entry entry, KnownMark known)
        {
            // A KnownMark carries no height, so its Y is 0; IsDestination compares only X and Z.
            return entry != null ? new Vector3(entry.X, entry.Y, entry.Z) : new Vector3(known.X, 0f, known.Z);
        }

        private static string NameOf(Entry entry, KnownMark known)
        {
            if (entry != null) return entry.Kind + (entry.Possible ? " (possible site)" : "") + (entry.Done ? " (done)" : "");
            return known.Kind == KnownMark.Area ? "Spawn-protected area" : known.Name;
        }

        /// <summary>Whether the route currently being navigated is aimed at this exact place.</summary>
        internal static bool IsDestination(Vector3 at)
        {
            // The Find panel's target wins; Navigator.Destination is used only when Find has none.
            Vector3? target = Panel.Find != null ? Panel.Find.Target : null;
            if (target == null) target = Navigator.Destination;
            if (target == null) return false;
            float dx = target.Value.x - at.x;
            float dz = target.Value.z - at.z;
            // Y is ignored. With target (100, 20, 50) and place (100.6, 0, 50.7), the sum is 0.36
            // + 0.49 = 0.85, which is within 1, so it matches.
            return dx * dx + dz * dz <= MatchMeters * MatchMeters;
        }

        internal static void Show(Minimap map, Entry entry, KnownMark known, Camera camera)
        {
            var root = map.m_largeRoot != null ? map.m_largeRoot.transform as RectTransform : null;
            // Needs the large map root and at least one of entry or known; otherwise nothing
            // changes.
            if (root == null || (entry == null && known == null)) return;
            if (_root == null) Build(root);
            _entry = entry;
            _known = known;
            Vector3 position = PositionOf(entry, known);
            _current = IsDestination(position);
            string text = (_current ? "Current destination\n" : "") + NameOf(entry, known);
            Vector3? player = Session.PlayerPosition();
            if (player != null)
            {
                float dx = position.x - player.Value.x;
                float dz = position.z - player.Value.z;
                text += "\n" + Nearest.Distance(dx, dz).ToString("F0") + " m " + Nearest.Direction(dx, dz);
            }
            _text.text = text;
            _goText.text = _current ? "Route" : "Go here";
            _find.gameObject.SetActive(!_current);
            // If the mouse cannot be mapped into the map root, the method returns after updating
            // the text but without moving or activating the window.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    root, Input.mousePosition, camera, out Vector2 mouse)) return;
            RectTransform rect = (RectTransform)_root.transform;
            float height = rect.sizeDelta.y;
            // Bottom-left anchors and a top-left pivot make anchoredPosition the window's top-left
            // corner, measured from the root's lower-left. x sits 12 right of the mouse, clamped
            // so the 300-wide window stays inside: with root xMin -960 and width 1920, mouse x 900
            // gives 1872, clamped to 1620. y sits 12 below the mouse, clamped so the top stays
            // within the root and the bottom, height lower, stays above its floor.
            float x = Mathf.Clamp(mouse.x - root.rect.xMin + Offset, 0f, root.rect.width - Width);
            float y = Mathf.Clamp(mouse.y - root.rect.yMin - Offset, height, root.rect.height);
            rect.anchoredPosition = new Vector2(x, y);
            _root.SetActive(true);
            // Keep it above the minimap content.
            _root.transform.SetAsLastSibling();
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("marker menu, " + NameOf(entry, known) + (_current ? ", current destination" : ""));
        }

        private static void Build(RectTransform root)
        {
            _root = new GameObject("ValheimNavigator_MarkerMenu", typeof(RectTransform), typeof(Image));
            RectTransform rect = (RectTransform)_root.transform;
            rect.SetParent(root, false);
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(Width, 100f);
            Ui.Window(_root.GetComponent<Image>(), 0.95f);
            _text = Ui.Label(_root.transform, "Text", 10f, Pad, Width - 20f, TextHeight, 16f,
                TextAlignmentOptions.TopLeft, Ui.Ink);
            _text.textWrappingMode = TextWrappingModes.Normal;
            // Three equal buttons, (300 - 24) / 3 = 92 wide, are placed at x 6, 104 and 202, so
            // the last ends at 294, 6 from the edge. All sit at y 64, just below the text.
            float half = (Width - 4f * Pad) / 3f;
            float by = Pad + TextHeight + Pad;
            Ui.Tag(_root.transform, "Go", "Go here", Pad, by, half, ButtonHeight, 15f,
                TextAlignmentOptions.Midline, Go, out _goText);
            _find = Ui.Tag(_root.transform, "Find", "Open in Find", Offset + half, by, half, ButtonHeight,
                14f, TextAlignmentOptions.Midline, OpenInFind, out _);
            Ui.Tag(_root.transform, "Close", "Close", Pad + Offset + half * 2f, by, half, ButtonHeight, 15f,
                TextAlignmentOptions.Midline, Hide, out _);
            _root.SetActive(false);
        }

        private static void Go()
        {
            // The selection is copied first because Hide clears the fields.
            Entry entry = _entry;
            KnownMark known = _known;
            bool current = _current;
            Hide();
            if (entry == null && known == null) return;
            // The current destination already has its route; only the other places are set as the target.
            if (!current)
            {
                Panel.EnsureFind();
                // Without a Find panel the route is not started.
                if (Panel.Find == null) return;
                if (entry != null) Panel.Find.PickEntry(entry);
                else Panel.Find.PickKnown(known);
            }
            else if (Navigator.Destination == null)
            {
                // A place that matched through the Find target while the navigator holds no
                // destination is given to the navigator before starting.
                Navigator.SetTarget(PositionOf(entry, known), NameOf(entry, known));
            }
            // Reached from both branches; the navigator starts on whatever target it now holds.
            Navigator.Start();
        }

        private static void OpenInFind()
        {
            // Copied before Hide clears them; Panel.Pick or Panel.PickKnown then shows the place
            // in Find.
            Entry entry = _entry;
            KnownMark known = _known;
            Hide();
            if (entry != null) Panel.Pick(entry);
            else if (known != null) Panel.PickKnown(known);
        }
    }
}
