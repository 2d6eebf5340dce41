/*
 * Asks the player to pick a map mode, Explorer (1) or Cartographer (2), in a centred window over
 * the large map while the MapMode setting is 0. Frame hides the window as soon as a mode is set;
 * otherwise it builds the window the first time it is needed and shows it on top. Choose stores
 * the pick and calls Applied, which pushes the new mode into map reveal, the detail overlay, the
 * panel and the route.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNavigator
{
    /// <summary>The window where the player picks Explorer or Cartographer.
    /// Shown over the map while no choice exists.</summary>
    internal static class ModeChoice
    {
        private const float Width = 560f;
        private const float Height = 250f;

        private static GameObject _root;

        internal static string Name(int mode)
        {
            // Any value other than 1 or 2 reads as Ask, which matches the 0 that makes Frame show
            // the window.
            switch (mode)
            {
                case 1: return "Explorer";
                case 2: return "Cartographer";
                default: return "Ask";
            }
        }

        internal static void Frame(Minimap map)
        {
            if (Settings.MapMode.Value != 0)
            {
                if (_root != null && _root.activeSelf) _root.SetActive(false);
                return;
            }
            if (_root == null) Build(map);
            // The window is raised to the top only when it turns on, not on every frame.
            if (!_root.activeSelf)
            {
                _root.SetActive(true);
                _root.transform.SetAsLastSibling();
            }
        }

        private static void Build(Minimap map)
        {
            _root = new GameObject("ValheimNavigator_ModeChoice", typeof(RectTransform), typeof(Image));
            RectTransform rect = (RectTransform)_root.transform;
            rect.SetParent(map.m_largeRoot.transform, false);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(Width, Height);
            // The window is at least 90% opaque even when the Opacity setting is lower.
            Ui.Window(_root.GetComponent<Image>(), Mathf.Max(0.9f, Settings.Opacity.Value));

            Transform parent = _root.transform;
            Ui.Label(parent, "Title", 16f, 12f, Width - 32f, 30f, 22f, TextAlignmentOptions.MidlineLeft, Ui.Accent)
                .text = "How should Valheim Navigator see the world?";
            TMP_Text note = Ui.Label(parent, "Note", 16f, 48f, Width - 32f, 110f, 16f,
                TextAlignmentOptions.TopLeft, Ui.Ink);
            note.textWrappingMode = TextWrappingModes.Normal;
            note.overflowMode = TextOverflowModes.Overflow;
            note.text = "Explorer: search, map markers and routes cover the land you have explored and places close to it or to you, even a little into the fog. The rest stays hidden.\n" +
                        "Cartographer: the whole world is known, also what lies in the fog.\n" +
                        "You can change it later in Settings.";
            // Two 256-wide buttons, (560 - 48) / 2, are placed at x 16 and 288, leaving 16 at each
            // side and between them.
            float col = (Width - 48f) / 2f;
            Ui.Tag(parent, "Explorer", "Explorer", 16f, 188f, col, 44f, 18f, TextAlignmentOptions.Midline,
                () => Choose(1), out _);
            Ui.Tag(parent, "Cartographer", "Cartographer", 16f + col + 16f, 188f, col, 44f, 18f,
                TextAlignmentOptions.Midline, () => Choose(2), out _);
            Ui.ApplySounds(parent);
            Ui.ApplyLook(parent);
            _root.SetActive(false);
        }

        internal static void Choose(int mode)
        {
            // Writing the setting first makes the next Frame keep the window hidden.
            Settings.MapMode.Value = mode;
            if (_root != null) _root.SetActive(false);
            Applied();
        }

        /// <summary>Applies a change of the map mode to the revealed map, the detail overlay, the panel and the route.</summary>
        internal static void Applied()
        {
            Reveal.Apply(Minimap.instance);
            DetailOverlay.Dirty();
            Panel.LayersChanged();
            Navigator.Recalculate();
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("map mode " + Name(Settings.MapMode.Value));
        }
    }
}
