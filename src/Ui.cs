/*
 * Shared look and widget factory for the mod's menus. FindGameLook, FindPlate and FindClickSound
 * borrow sprites and a click sound from the game's inventory window or its loaded assets and cache
 * them in static fields. Window, Plate, ApplyLook and the colour properties read those fields,
 * together with the Game look setting, each time they are called, so a menu can be re-skinned
 * after the look changes. Place and Stretch do the layout, and Label, Tag, Input and Scroll build
 * widgets from them. Row, Toggle and Cycle wrap Tag into Switch rows that redraw their state text
 * after every click.
 */
using System;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNavigator
{
    internal static class Ui
    {
        /// <summary>
        /// Cached art from the game. Each stays null until a Find method locates it, and the looks
        /// below fall back to plain colours while it is null.
        /// </summary>
        internal static Sprite PanelSprite;
        internal static Sprite ButtonSprite;
        internal static TMP_FontAsset Font;
        /// <summary>
        /// A shared static flag. No code in this class reads or writes it.
        /// </summary>
        internal static bool Typing;
        /// <summary>
        /// The sound prefab handed to each ButtonSfx that Tag creates. It is set once by
        /// FindClickSound and is null until then.
        /// </summary>
        internal static GameObject ClickSfx;

        // The sprite of the game's own sunken search box
        internal static Sprite PlateSprite;

        /// <summary>
        /// Height and font size of every Switch row built by Row.
        /// </summary>
        internal const float RowHeight = 32f;
        internal const float RowText = 17f;

        internal static readonly Color Box = new Color(0f, 0f, 0f, 0.3f);
        /// <summary>
        /// Slicing modes for the borrowed art. FindGameLook overwrites these defaults when it finds
        /// a sprite.
        /// </summary>
        internal static Image.Type PanelType = Image.Type.Sliced;
        internal static Image.Type ButtonType = Image.Type.Sliced;

        /// <summary>
        /// Text colours: Ink is normal text and the fallback for unknown categories, Dim is input
        /// hints, and Accent is a highlight.
        /// </summary>
        internal static readonly Color Ink = new Color(0.97f, 0.91f, 0.79f);
        internal static readonly Color Dim = new Color(0.80f, 0.74f, 0.64f);
        internal static readonly Color Accent = new Color(1f, 0.63f, 0.24f);

        // The panel's wood tone, at the opacity setting you chose
        internal static Color Back => new Color(0.035f, 0.03f, 0.022f, Settings.Opacity?.Value ?? 0.78f);

        // Category colours, one for each category
        private static readonly Color[] CategoryColors = new[]
        {
            new Color(0.95f, 0.95f, 0.95f),
            new Color(0.90f, 0.25f, 0.22f),
            new Color(0.95f, 0.80f, 0.25f),
            new Color(0.98f, 0.60f, 0.20f),
            new Color(0.70f, 0.40f, 0.90f),
            new Color(0.55f, 0.75f, 0.35f),
            new Color(0.90f, 0.40f, 0.65f),
            new Color(0.35f, 0.70f, 0.95f),
            new Color(0.40f, 0.85f, 0.85f),
            new Color(0.65f, 0.50f, 0.35f),
            new Color(0.60f, 0.60f, 0.95f),
            new Color(0.95f, 0.90f, 0.55f),
            new Color(0.85f, 0.55f, 0.45f),
            new Color(0.55f, 0.55f, 0.55f),
            new Color(0.75f, 0.75f, 0.75f)
        };

        // The chip behind a pin held on the map. Muted to match the map
        private static readonly Color32[] DotColors = new[]
        {
            new Color32(229, 221, 197, 255),
            new Color32(172, 088, 065, 255),
            new Color32(211, 180, 105, 255),
            new Color32(179, 148, 092, 255),
            new Color32(162, 150, 165, 255),
            new Color32(154, 164, 113, 255),
            new Color32(169, 119, 112, 255),
            new Color32(127, 155, 164, 255),
            new Color32(132, 162, 151, 255),
            new Color32(169, 142, 103, 255),
            new Color32(155, 163, 176, 255),
            new Color32(207, 196, 148, 255),
            new Color32(173, 137, 113, 255),
            new Color32(157, 151, 137, 255),
            new Color32(188, 183, 168, 255)
        };

        // The chip behind a pin held on the map. Its opacity is its own setting
        internal static Color32 DotColor(string category)
        {
            // Unknown categories give -1 and take the last chip, and indexes past the table wrap
            // with the modulo. The alpha comes from the dot opacity setting, scaled to a byte: 0.5
            // gives 127.5, which the cast truncates to 127.
            int i = Array.IndexOf(Categories.Order, category);
            Color32 colour = DotColors[i < 0 ? DotColors.Length - 1 : i % DotColors.Length];
            colour.a = (byte)(255f * Settings.DotOpacity.Value);
            return colour;
        }

        /// <summary>
        /// Colours of a Switch's state text when it reads "On" or "Off".
        /// </summary>
        internal static readonly Color OnInk = new Color(0.55f, 0.90f, 0.45f);
        internal static readonly Color OffInk = new Color(0.62f, 0.58f, 0.52f);
        /// <summary>
        /// Shadow material built lazily by Outline and then shared by every Label.
        /// </summary>
        private static Material _outline;

        internal static Color CategoryColor(string category)
        {
            // Array.IndexOf returns -1 for a category not in Categories.Order, which falls through
            // to Ink; known categories wrap round the 15 colours.
            int i = Array.IndexOf(Categories.Order, category);
            return i >= 0 ? CategoryColors[i % CategoryColors.Length] : Ink;
        }

        // The game's own buttons when their art was found, plain boxes otherwise
        internal static Color Face =>
            ButtonLook ? new Color(1f, 1f, 1f, 0.92f)
            : Box;

        /// <summary>
        /// With the game's button sprite these colours are near-white multipliers, so the sprite's
        /// own colour shows through. Without it they are translucent brown fills on a plain box.
        /// </summary>
        internal static Color Hover =>
            ButtonLook ? new Color(1f, 0.90f, 0.70f, 1f)
            : new Color(0.30f, 0.19f, 0.06f, 0.60f);

        internal static Color Press =>
            ButtonLook ? new Color(0.85f, 0.70f, 0.50f, 1f)
            : new Color(0.50f, 0.31f, 0.09f, 0.75f);

        internal static Color Chosen =>
            ButtonLook ? new Color(1f, 0.74f, 0.42f, 1f)
            : new Color(0.55f, 0.33f, 0.10f, 0.60f);

        internal static Color Enabled =>
            ButtonLook ? new Color(0.96f, 0.84f, 0.62f, 1f)
            : new Color(0.36f, 0.22f, 0.06f, 0.55f);

        /// <summary>
        /// Both checks are needed: Game look can be on with a panel found but no button art, and
        /// then buttons stay plain boxes while windows use the game frame.
        /// </summary>
        private static bool ButtonLook => GameLook && ButtonSprite != null;

        /// <summary>
        /// The ?. and ?? guard against the setting not being bound yet, which reads as off. Game
        /// look counts only once a panel sprite exists, so Window never assigns a null sprite in
        /// this branch.
        /// </summary>
        internal static bool GameLook => (Settings.GameLook?.Value ?? false) && PanelSprite != null;

        // The game's own window and its own button pieces, so the menus read as
        // part of the game instead of a mod pasted on top
        internal static void FindGameLook()
        {
            // Returns early only when both sprites are cached. If either is missing the whole
            // search runs again, so calling this each time a menu opens can pick up art that was
            // absent before.
            if (PanelSprite != null && ButtonSprite != null) { return; }

            InventoryGui inv = InventoryGui.instance;
            Image source = null;
            float best = 0f;

            // The game keeps several backgrounds. Prefer the named frame, else
            // the largest panel, never a mask
            foreach (RectTransform root in new[] { inv != null ? inv.m_container : null, inv != null ? inv.m_player : null })
            {
                // Skipping once source is set means the player panel is searched only when the
                // container gave nothing.
                if (root == null || source != null) { continue; }
                Transform named = root.Find("Bkg");
                Image framed = named != null ? named.GetComponent<Image>() : null;
                // A "Bkg" child with a sprite wins outright and stops both loops.
                if (framed != null && framed.sprite != null) { source = framed; break; }

                foreach (Image image in root.GetComponentsInChildren<Image>(true))
                {
                    if (image.sprite == null) { continue; }
                    string n = image.sprite.name.ToLowerInvariant();
                    if (n.Contains("mask")) { continue; }
                    // The name filter keeps background-like sprites, and among them the one with
                    // the largest on-screen area wins. For example, a 400x300 image (120000) beats
                    // a 200x500 one (100000).
                    if (!n.Contains("woodpanel") && !n.Contains("bkg") && !n.Contains("panel")) { continue; }
                    Vector2 rect = image.rectTransform.rect.size;
                    if (rect.x * rect.y > best) { best = rect.x * rect.y; source = image; }
                }
            }

            if (source != null)
            {
                PanelSprite = source.sprite;
                // Simple is turned into Sliced, so the frame's borders stay crisp when it is
                // stretched over a window of another size.
                PanelType = source.type == Image.Type.Simple ? Image.Type.Sliced : source.type;
            }
            else
            {
                // No frame on screen, the inventory is shut. Ask the loaded
                // assets for the sprite by name
                Sprite[] all = Resources.FindObjectsOfTypeAll<Sprite>();
                // Names are tried in order and the first loaded sprite that matches is used. A
                // sprite with border data is drawn sliced, one without is drawn whole.
                string[] wanted = { "woodpanel_container", "inv_bkg", "woodpanel_512x512", "woodpanel_400_tileable", "panel_bkg_256", "panel_bkg" };
                foreach (string name in wanted)
                {
                    Sprite found = Array.Find(all, s => s != null && s.name == name);
                    if (found != null)
                    {
                        PanelSprite = found;
                        PanelType = found.border.sqrMagnitude > 0f ? Image.Type.Sliced : Image.Type.Simple;
                        break;
                    }
                }
            }

            // The button art comes from the craft button, or from the take all
            // button when the craft button has none
            Button btn = inv != null && inv.m_craftButton != null && inv.m_craftButton.image != null && inv.m_craftButton.image.sprite != null
                ? inv.m_craftButton
                : (inv != null ? inv.m_takeAllButton : null);

            // ButtonType copies the source button's image type as it is, with no Simple-to-Sliced
            // change.
            if (btn != null && btn.image != null && btn.image.sprite != null)
            {
                ButtonSprite = btn.image.sprite;
                ButtonType = btn.image.type;
            }
            // Diagnostic line, only when the counters setting is on.
            if (Plugin.LogCounters.Value) { Plugin.Log.LogInfo($"game window look, panel {(PanelSprite != null ? PanelSprite.name : "not found")}, button {(ButtonSprite != null ? ButtonSprite.name : "not found")}"); }
        }

        // The panel behind a window. The game's art in Game look, otherwise a
        // plain panel in the wood tone
        internal static void Window(Image image, float alpha)
        {
            // In Game look the borrowed frame is drawn with its own colours, and the requested
            // alpha is raised to at least 0.94: a call with 0.5 still gets 0.94, so the frame
            // stays almost opaque.
            if (GameLook)
            {
                image.sprite = PanelSprite;
                image.type = PanelSprite.border.sqrMagnitude > 0f ? Image.Type.Sliced : PanelType;
                image.color = new Color(1f, 1f, 1f, Math.Max(alpha, 0.94f));
            }
            else if (Settings.GameLook != null && Settings.GameLook.Value)
            {
                // Game look asked for, but no frame found to take it from.
                // A plain dark panel instead
                image.sprite = null;
                // Fixed colour here: the alpha argument is ignored in this branch.
                image.color = new Color(0.10f, 0.08f, 0.06f, 0.96f);
            }
            else
            {
                image.sprite = null;
                // Only Back's RGB is used; the alpha passed in replaces the opacity setting.
                image.color = new Color(Back.r, Back.g, Back.b, alpha);
            }
        }

        /// <summary>
        /// Re-skins every button under root, inactive ones included, to the current look. This lets
        /// a menu follow a Game look toggle without being rebuilt. Buttons whose target graphic is
        /// not an Image are left alone.
        /// </summary>
        internal static void ApplyLook(Transform root)
        {
            if (root == null) { return; }
            foreach (Button button in root.GetComponentsInChildren<Button>(true))
            {
                Image image = button.targetGraphic as Image;
                if (image == null) { continue; }
                image.sprite = GameLook ? ButtonSprite : null;
                // When Game look is on but no button art was found, the sprite is null and the
                // type is Simple, giving a flat box.
                image.type = GameLook && ButtonSprite != null ? ButtonType : Image.Type.Simple;
                Tint(button, Face);
            }
        }

        // The grey recessed box of the game's own search box, found on screen
        // or among the loaded sprites
        internal static void FindPlate()
        {
            // Cached after the first success. If neither search finds the sprite it stays null and
            // the next call searches again.
            if (PlateSprite != null) { return; }
            InventoryGui inv = InventoryGui.instance;
            Transform plate = inv != null && inv.m_container != null ? inv.m_container.Find("sunken") : null;
            Image piece = plate != null ? plate.GetComponent<Image>() : null;
            PlateSprite = piece != null ? piece.sprite : Array.Find(Resources.FindObjectsOfTypeAll<Sprite>(), s => s != null && s.name == "sunken");
        }

        // The search box takes the game's recess when it has one, a dark box
        // in Game look otherwise, and nothing outside Game look
        internal static void Plate(Image image)
        {
            // Three outcomes: the game's recess sprite, a dark fill in Game look without the
            // sprite, or a fully transparent image outside Game look.
            if (GameLook && PlateSprite != null)
            {
                image.sprite = PlateSprite;
                image.type = Image.Type.Sliced;
                image.color = new Color(1f, 1f, 1f, 0.95f);
            }
            else if (GameLook)
            {
                image.sprite = null;
                image.color = new Color(0.07f, 0.055f, 0.04f, 0.88f);
            }
            else
            {
                image.sprite = null;
                image.color = new Color(0f, 0f, 0f, 0f);
            }
        }

        /// <summary>
        /// ColorBlock is a struct, so it is edited as a copy and written back; changing
        /// button.colors fields in place would not compile. Hover and Press follow the current
        /// look, and selected matches normal, so a button that keeps focus after a click does not
        /// stay tinted.
        /// </summary>
        internal static void Tint(Button button, Color normal)
        {
            ColorBlock colors = button.colors;
            colors.normalColor = normal;
            colors.highlightedColor = Hover;
            colors.pressedColor = Press;
            colors.selectedColor = normal;
            colors.colorMultiplier = 1f; // The art carries its own colour
            colors.fadeDuration = 0.08f;
            button.colors = colors;
        }

        // The drop shadow underneath every label. Built once, reused
        private static Material Outline()
        {
            // Returns null until a font with a material is set, and callers then keep
            // TextMeshPro's default material. Once built, the same instance is returned on every
            // call.
            if (_outline != null || Font == null || Font.material == null) { return _outline; }
            _outline = new Material(Font.material) { name = "ValheimNavigator shadowed text" };
            // The copy turns the outline off and the underlay on. A positive X and negative Y
            // offset put a soft dark shadow below and to the right of each glyph.
            _outline.DisableKeyword("OUTLINE_ON");
            _outline.EnableKeyword("UNDERLAY_ON");
            _outline.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0.6f));
            _outline.SetFloat("_UnderlayOffsetX", 0.45f);
            _outline.SetFloat("_UnderlayOffsetY", -0.45f);
            _outline.SetFloat("_UnderlayDilate", 0.1f);
            _outline.SetFloat("_UnderlaySoftness", 0.55f);
            return _outline;
        }

        /// <summary>
        /// Positions go from the parent's top-left corner with y counted downward, so y = 40 puts
        /// the top edge 40 units below the parent's top. Pivot and anchors both at the top-left
        /// make sizeDelta the literal width and height.
        /// </summary>
        internal static RectTransform Place(GameObject go, Transform parent, float x, float y, float w, float h)
        {
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
            return rect;
        }

        /// <summary>
        /// Fills the parent with a gap of pad on every side: pad 6 in a 200x30 parent gives a
        /// 188x18 rectangle.
        /// </summary>
        internal static void Stretch(RectTransform rect, float pad = 0f)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = new Vector2(pad, pad);
            rect.offsetMax = new Vector2(-pad, -pad);
        }

        /// <summary>
        /// Labels are single-line and cut with an ellipsis. They ignore raycasts, so a label on a
        /// button never takes its clicks.
        /// </summary>
        internal static TMP_Text Label(Transform parent, string name, float x, float y, float w, float h, float size, TextAlignmentOptions align, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            Place(go, parent, x, y, w, h);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            if (Font != null) { text.font = Font; }
            Material outline = Outline();
            if (outline != null) { text.fontSharedMaterial = outline; }
            text.fontSize = size;
            text.alignment = align;
            text.color = color;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Builds a clickable box with a text label and hands the label back through text, so
        /// callers can change its wording later.
        /// </summary>
        internal static Button Tag(Transform parent, string name, string label, float x, float y, float w, float h, float size, TextAlignmentOptions align, UnityEngine.Events.UnityAction click, out TMP_Text text)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            Place(go, parent, x, y, w, h);
            Image image = go.GetComponent<Image>();
            // White keeps the sprite's colour; the visible fill comes from the ColorBlock set by
            // Tint.
            image.color = Color.white; // The art carries its own colour
            if (GameLook && ButtonSprite != null)
            {
                image.sprite = ButtonSprite;
                image.type = ButtonType;
            }
            Button button = go.GetComponent<Button>();
            button.targetGraphic = image;
            Tint(button, Face);
            button.onClick.AddListener(click);
            // The game's own click sound, when it has been found
            if (ClickSfx != null) { go.AddComponent<ButtonSfx>().m_sfxPrefab = Settings.ClickSounds.Value ? ClickSfx : null; }
            // The label is inset 8 units on each side, so its width is w - 16.
            text = Label(go.transform, "Text", 8f, 0f, w - 16f, h, size, align, Ink);
            text.text = label;
            return button;
        }

        // The game's own click sound, found once on something that makes it
        internal static void FindClickSound(Transform root)
        {
            // Looks under root first, then in every loaded ButtonSfx, and keeps the first one that
            // has a prefab. Once found, later calls return at once.
            if (ClickSfx != null) { return; }
            if (root != null)
            {
                foreach (ButtonSfx sfx in root.GetComponentsInChildren<ButtonSfx>(true))
                {
                    if (sfx.m_sfxPrefab != null) { ClickSfx = sfx.m_sfxPrefab; break; }
                }
            }
            if (ClickSfx == null)
            {
                foreach (ButtonSfx sfx in Resources.FindObjectsOfTypeAll<ButtonSfx>())
                {
                    if (sfx.m_sfxPrefab != null) { ClickSfx = sfx.m_sfxPrefab; break; }
                }
            }
            if (Plugin.LogCounters.Value) { Plugin.Log.LogInfo($"menu click sound {(ClickSfx != null ? ClickSfx.name : "not found")}"); }
        }

        // Sets the click sound on every button under root, as the setting says
        internal static void ApplySounds(Transform root)
        {
            if (root == null) { return; }
            foreach (ButtonSfx sfx in root.GetComponentsInChildren<ButtonSfx>(true))
            {
                // Turning the setting off clears the prefab rather than removing the component, so
                // turning it back on only has to assign ClickSfx again.
                sfx.m_sfxPrefab = Settings.ClickSounds.Value ? ClickSfx : null;
            }
        }

        internal static TMP_InputField Input(Transform parent, string name, string hint, float x, float y, float w, float h, UnityEngine.Events.UnityAction<string> changed, UnityEngine.Events.UnityAction<string> submitted)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(TMP_InputField));
            Place(go, parent, x, y, w, h);
            Image image = go.GetComponent<Image>();
            image.color = Box;

            // The viewport is inset 6 units and has a RectMask2D, so long input is clipped inside
            // the box's border. The text and the hint both fill the viewport and share the font
            // settings below.
            GameObject viewport = new GameObject("Area", typeof(RectTransform), typeof(RectMask2D));
            viewport.transform.SetParent(go.transform, false);
            Stretch((RectTransform)viewport.transform, 6f);

            TextMeshProUGUI text = new GameObject("Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            text.transform.SetParent(viewport.transform, false);
            Stretch((RectTransform)text.transform, 0f);
            TextMeshProUGUI placeholder = new GameObject("Hint", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            placeholder.transform.SetParent(viewport.transform, false);
            Stretch((RectTransform)placeholder.transform, 0f);

            foreach (TextMeshProUGUI t in new[] { text, placeholder })
            {
                if (Font != null) { t.font = Font; }
                t.fontSize = 16f;
                t.alignment = TextAlignmentOptions.MidlineLeft;
                t.textWrappingMode = TextWrappingModes.NoWrap;
            }
            text.color = Ink;
            placeholder.color = Dim;
            placeholder.text = hint;

            TMP_InputField field = go.GetComponent<TMP_InputField>();
            field.textViewport = (RectTransform)viewport.transform;
            field.textComponent = text;
            field.placeholder = placeholder;
            // Single-line keeps Enter from adding a new line. The changed listener fires on each
            // edit and submitted fires when the entry is confirmed.
            field.lineType = TMP_InputField.LineType.SingleLine;
            field.onValueChanged.AddListener(changed);
            field.onSubmit.AddListener(submitted);
            return field;
        }

        // A clipped vertical list with a thin bar along its right edge
        internal static Scroller Scroll(Transform parent, string name, float x, float y, float w, float h)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            Place(go, parent, x, y, w, h);
            // A barely visible image gives raycasts something to hit, so wheel and drag input over
            // empty rows still reaches the ScrollRect.
            go.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f);

            RectTransform content = (RectTransform)new GameObject("Content", typeof(RectTransform)).transform;
            content.SetParent(go.transform, false);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0f, 1f);
            content.anchoredPosition = Vector2.zero;
            // Anchored across the full width with sizeDelta.x of -10, the content is 10 units
            // narrower than the view. That leaves room for the 6-unit bar plus a 4-unit gap, which
            // matches Width below.
            content.sizeDelta = new Vector2(-10f, h);

            ScrollRect scroll = go.GetComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = (RectTransform)go.transform;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = Settings.ScrollSpeed.Value;
            // Clamped movement without inertia stops the list exactly at its ends. The wheel step
            // comes from the scroll speed setting, read once when the list is built.
            scroll.inertia = false;

            GameObject bar = new GameObject("Bar", typeof(RectTransform), typeof(Image));
            Place(bar, go.transform, w - 6f, 0f, 6f, h);
            Image track = bar.GetComponent<Image>();
            track.color = new Color(0f, 0f, 0f, 0.25f);
            track.raycastTarget = false;

            GameObject handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            Place(handle, bar.transform, 0f, 0f, 6f, 24f);
            Image thumb = handle.GetComponent<Image>();
            thumb.color = new Color(Ink.r, Ink.g, Ink.b, 0.6f);
            thumb.raycastTarget = false;

            Scroller result = new Scroller { Rect = scroll, Content = content, Width = w - 6f - 4f, Height = h, Handle = thumb };
            // Each scroll moves the thumb through Refresh. The result is captured by the lambda
            // before it is returned, which works because the listener runs only later.
            scroll.onValueChanged.AddListener(_ => result.Refresh());
            return result;
        }

        /// <summary>
        /// Owns the parts of one list built by Scroll. Callers lay rows into Content, then call
        /// SetHeight with their total height.
        /// </summary>
        internal sealed class Scroller
        {
            private const float BarWidth = 6f;

            internal ScrollRect Rect;
            internal RectTransform Content;
            internal float Width;
            internal float Height;
            internal Image Handle;

            internal void SetHeight(float total)
            {
                // The content is never shorter than the view, so a short list sits at the top and
                // cannot scroll.
                Content.sizeDelta = new Vector2(Content.sizeDelta.x, Math.Max(total, Height));
                Refresh();
            }

            internal void Refresh()
            {
                float total = Content.sizeDelta.y;
                // The half-unit margin stops the bar from showing over rounding differences.
                // Without overflow the whole bar is hidden and nothing else is computed.
                bool overflow = total > Height + 0.5f;
                Handle.transform.parent.gameObject.SetActive(overflow);
                if (!overflow) { return; }

                // The thumb is as tall as the visible share of the list, but never under 24 units.
                // With a view of 200 and content of 800 it is 50. A normalized position of 1 is
                // the top, giving travel 0; at 0 it travels the full 150.
                float thumb = Math.Max(24f, Height * Height / total);
                float travel = (1f - Rect.verticalNormalizedPosition) * (Height - thumb);
                RectTransform rect = (RectTransform)Handle.transform;
                rect.sizeDelta = new Vector2(BarWidth, thumb);
                rect.anchoredPosition = new Vector2(0f, -travel);
            }
        }

        /// <summary>
        /// One settings row: a button with its name on the left and a state label on the right.
        /// Read supplies the state text; On is stored but not used by Refresh.
        /// </summary>
        internal sealed class Switch
        {
            internal Button Button;
            internal TMP_Text Name;
            internal TMP_Text State;
            internal Func<string> Read;
            internal Func<bool> On;

            internal void Refresh()
            {
                State.text = Read();
                Tint(Button, Face);
                // Only the exact texts "On" and "Off" get the on and off colours, and "On" alone
                // is bold; numeric states from Cycle stay in Ink.
                State.color = State.text == "On" ? OnInk : State.text == "Off" ? OffInk : Ink;
                State.fontStyle = State.text == "On" ? TMPro.FontStyles.Bold : TMPro.FontStyles.Normal;
            }
        }

        internal static Switch Row(Transform parent, string name, string label, float x, float y, float w, Func<string> read, Func<bool> on, Action click)
        {
            Switch row = new Switch { Read = read, On = on };
            // The listener runs the caller's click first and then Refresh, so the state label
            // always shows the value just written. It refers to row, whose Button is set here,
            // before any click can happen.
            row.Button = Tag(parent, name, label, x, y, w, RowHeight, RowText, TextAlignmentOptions.MidlineLeft, () => { click(); row.Refresh(); }, out TMP_Text text);
            row.Name = text;
            // The state label sits inside the button's right end, 92 units wide and ending 8 units
            // from the edge, on top of the name label.
            row.State = Label(row.Button.transform, "State", w - 100f, 0f, 92f, RowHeight, RowText, TextAlignmentOptions.MidlineRight, Ink);
            row.Refresh();
            return row;
        }

        internal static Switch Toggle(Transform parent, string name, string label, float x, float y, float w, ConfigEntry<bool> entry, Action changed = null)
        {
            // Each click flips the entry and then calls changed, so the callback sees the new
            // value.
            return Row(parent, name, label, x, y, w,
                () => entry.Value ? "On" : "Off",
                () => entry.Value,
                () => { entry.Value = !entry.Value; changed?.Invoke(); });
        }

        internal static Switch Cycle(Transform parent, string name, string label, float x, float y, float w, ConfigEntry<float> entry, float[] choices, string unit, Action changed = null)
        {
            return Row(parent, name, label, x, y, w,
                () => entry.Value.ToString("0.##") + unit,
                () => false,
                () =>
                {
                    // Steps to the first choice above the current value, and wraps to the first
                    // choice when none is higher. With choices {0.5, 1, 2}, a value of 1 goes to 2
                    // and 2 goes back to 0.5. The 0.001 margin counts a stored value just under a
                    // choice as that choice, so the click moves past it.
                    int next = 0;
                    for (int i = 0; i < choices.Length; i++)
                    {
                        if (choices[i] > entry.Value + 0.001f) { next = i; break; }
                    }
                    entry.Value = choices[next];
                    changed?.Invoke();
                });
        }

        internal static Switch Cycle(Transform parent, string name, string label, float x, float y, float w, ConfigEntry<int> entry, int[] choices, Action changed = null, string zeroLabel = null)
        {
            return Row(parent, name, label, x, y, w,
                () => entry.Value == 0 && zeroLabel != null ? zeroLabel : entry.Value.ToString(),
                () => false,
                () =>
                {
                    // Same stepping as the float version, but the comparison is exact. With
                    // choices {0, 5, 10}, a value of 10 wraps to 0, which shows zeroLabel. A value
                    // that is not in the list goes to the next higher choice.
                    int next = 0;
                    for (int i = 0; i < choices.Length; i++)
                    {
                        if (choices[i] > entry.Value) { next = i; break; }
                    }
                    entry.Value = choices[next];
                    changed?.Invoke();
                });
        }
    }
}
