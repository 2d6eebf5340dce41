namespace ValheimNavigator;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;


/// <summary>
/// The panel on the large map, at its left edge. Its pages are built the
/// first time each one is opened, so nothing exists that the user did not
/// ask for, and its scale is fitted to the height of the map image.
/// </summary>
internal static class Panel
{
    internal const float Width = 340;
    internal const float Height = 640;
    /// <summary>
    /// Same width as the overview's Side, which fills a page edge to edge.
    /// </summary>
    internal const float PageWidth = 316;
    internal const float PageHeight = 540;
    private const float PageLeft = 12;
    private const float PageTop = 84;
    private const float TabTop = 46;
    private const float TabHeight = 30;

    private static readonly List<Page> Pages = new();
    private static readonly List<Button> TabButtons = new();
    private static readonly List<Image> Plates = new();
    /// <summary>
    /// The longest a page took to build and show, in milliseconds.
    /// </summary>
    internal static double WorstPageMilliseconds;
    /// <summary>
    /// The frame the cached pointer test was made in; -1 forces a test on first use.
    /// </summary>
    private static int _pointerFrame = -1;
    private static bool _pointerOver;
    private static bool _failed;
    private static bool _wasLarge;
    private static bool _panelOn;
    private static GameObject _root;
    private static GameObject _toggle;
    private static float _refresh;
    private static int _tab;
    private const float FitMargin = 10;
    private static float _scale = -1;
    internal static FindPage Find;

    private static bool Shift() => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

    /// <summary>
    /// The rect this window covers, in the units of the given space, while
    /// it is shown.
    /// </summary>
    internal static bool CoveredArea(RectTransform space, out Rect area)
    {
        area = default;
        if (_root == null || !_root.activeInHierarchy) return false;
        var b = RectTransformUtility.CalculateRelativeRectTransformBounds(space, _root.transform);
        area = new Rect(b.min.x, b.min.y, b.size.x, b.size.y);
        return true;
    }

    /// <summary>
    /// True while the cursor is over the open panel, so the map's own zoom
    /// does not turn when the panel is scrolled instead.
    /// </summary>
    internal static bool PointerOver
    {
        get
        {
            // The wheel patch may ask many times a frame; only the first call pays for the
            // rectangle test.
            if (_pointerFrame == Time.frameCount) return _pointerOver;
            _pointerFrame = Time.frameCount;
            _pointerOver = false;
            if (_root != null && _root.activeInHierarchy)
            {
                // Tested against the canvas the panel is on, once per frame.
                var canvas = _root.GetComponentInParent<Canvas>();
                // An overlay canvas is tested with no camera, as RectangleContainsScreenPoint
                // expects.
                Camera camera = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay
                    ? null : canvas.worldCamera;
                _pointerOver = RectTransformUtility.RectangleContainsScreenPoint(
                    (RectTransform)_root.transform, Input.mousePosition, camera);
            }
            return _pointerOver;
        }
    }

    private static bool _wasShown;

    // Called after every Minimap.Update.
    internal static void Tick(Minimap map)
    {
        // After one exception the panel stays off for the rest of the session.
        if (_failed || !Plugin.Enabled.Value) return;
        try
        {
            MiniRoute.Frame(map);

            if (Settings.SpawnSafe.Value) SpawnAreas.Scan();

            bool large = map.m_mode == Minimap.MapMode.Large;
            // Open and close are handled before the build, so the first open sets _panelOn before
            // the panel exists.
            if (large && !_wasLarge) Opened(map);
            if (!large && _wasLarge) Closed(map);
            _wasLarge = large;

            // Nothing is created until the large map is first opened.
            if (!large && _root == null) return;
            if (_root == null) Build(map);

            bool panelShown = large && _panelOn;
            // Reshown before activation, so the page's content is current when it appears.
            if (panelShown && !_root.activeSelf) Select(_tab);
            if (_root.activeSelf != panelShown) _root.SetActive(panelShown);
            if (panelShown != _wasShown)
            {
                // The layers are rebuilt when the panel is shown or hidden.
                _wasShown = panelShown;
                Layers.Dirty();
            }
            bool toggleShown = large && !_panelOn;
            if (_toggle.activeSelf != toggleShown)
            {
                _toggle.SetActive(toggleShown);
                // Put on top of the big map's own widgets on the frame it
                // appears, not every frame it is on.
                if (toggleShown) _toggle.transform.SetAsLastSibling();
            }
            if (panelShown) Fit(map);

            // What is typed in the search goes to the mod and not to the map,
            // so an open search has to stop the game's own input. Only while
            // the panel is on show.
            Ui.Typing = panelShown && Find != null && Find.Typing;
            if (large) Layers.Frame(map);
            if (large) SpawnLayer.Frame(map);
            if (large) TerrainOverlay.Frame(map);
            if (large) DetailOverlay.Frame(map);

            if (panelShown)
            {
                Pages[_tab].Frame();
                _refresh += Time.unscaledDeltaTime;
                // Select resets _refresh, so this reshows the current page every RefreshSeconds;
                // zero or less reshows it every frame.
                if (_refresh >= Settings.RefreshSeconds.Value) Select(_tab);
            }
        }
        catch (Exception e)
        {
            _failed = true;
            // Cleared so the map's keys do not stay blocked after the panel is switched off.
            Ui.Typing = false;
            Plugin.Log.LogError("panel switched off: " + e);
        }
    }

    private static void Opened(Minimap map)
    {
        // Open empty, so the map is all there is in the way. Shift opens the
        // panel with the map.
        _panelOn = Shift();
        Session.EnsureFresh();
        Reveal.Apply(map);
        Layers.Dirty();
    }

    private static void Closed(Minimap map)
    {
        // The layers are taken off when the map closes, so the next open
        // starts with one clean rebuild.
        Layers.Close();
        Ui.Typing = false;
    }

    /// <summary>
    /// Something that decides what is drawn changed and was announced, so the
    /// picture above the map is rebuilt the next frame instead of staying as
    /// it was until the map is closed and opened again.
    /// </summary>
    internal static void LayersChanged()
    {
        Layers.Dirty();
    }

    /// <summary>The panel's current scale on screen.</summary>
    internal static float Scale => _scale;
    /// <summary>The panel's right edge on screen, so something drawn next to
    /// it is not laid over it.</summary>
    internal static float RightEdge => _root != null && _root.activeInHierarchy && _scale > 0
        ? PageLeft + Width * _scale : 0;

    private static void Fit(Minimap map)
    {
        // The height the panel is given is turned into its own units by
        // dividing by the parent's scale.
        var image = map.m_mapImageLarge != null ? (RectTransform)map.m_mapImageLarge.transform : null;
        float available = image != null
            ? image.rect.height * image.lossyScale.y / Math.Max(0.0001f, _root.transform.parent.lossyScale.y)
            : Height;
        // With no fixed PanelScale, a map image 980 units high gives (980 - 20) / 640 = 1.5;
        // anything under 404 units is held at the floor of 0.6.
        float scale = Settings.PanelScale.Value > 0 ? Settings.PanelScale.Value : Math.Max(0.6f, (available - 20) / Height);
        // Tiny changes are ignored, so the layers are not rebuilt every frame over rounding.
        if (Math.Abs(scale - _scale) < 0.001f) return;
        _scale = scale;
        _root.transform.localScale = new Vector3(scale, scale, 1);
        // The layers are rebuilt at the new scale.
        Layers.Dirty();
        if (Plugin.LogCounters.Value)
            Plugin.Log.LogInfo("panel scale " + scale.ToString("F2")
                + (Settings.PanelScale.Value > 0 ? "" : ", fitted to the map height"));
    }

    /// <summary>
    /// Puts the window frame back by the colour and opacity settings, so the
    /// change shows at once and not after the map is closed and opened.
    /// </summary>
    internal static void ApplyStyle()
    {
        if (_root == null) return;
        Ui.Window(_root.GetComponent<Image>(), Settings.Opacity.Value);
        foreach (var plate in Plates) Ui.Plate(plate);
        // Cleared, so the next frame fits the panel again.
        _scale = -1;
        foreach (var rect in _root.GetComponentsInChildren<ScrollRect>(true))
            rect.scrollSensitivity = Settings.ScrollSpeed.Value;
        // Sounds and look go to the panel and to the pin menu.
        Ui.ApplySounds(_root.transform);
        Ui.ApplySounds(MarkerMenu.Root);
        Ui.ApplyLook(_root.transform);
        Ui.ApplyLook(MarkerMenu.Root);
        MarkerMenu.ApplyLook();
        // Only a built page is reshown, so a style change never builds one.
        if (Pages.Count > 0 && Pages[_tab].Built) Select(_tab);
        if (Plugin.LogCounters.Value)
            Plugin.Log.LogInfo("panel style, opacity " + Settings.Opacity.Value
                + ", wheel " + Settings.ScrollSpeed.Value);
    }

    internal static void OpenRoute()
    {
        _panelOn = true;
        // Indices follow the order pages are added in Build: 0 FindPage, 1 LayersPage, 2
        // SettingsPage, 3 OverviewPage, 4 NavigatorPage. Select indexes Pages, so the panel must
        // already be built.
        Select(4);
    }

    internal static void OpenSettings()
    {
        Select(2);
        ((SettingsPage)Pages[2]).FocusTerrain();
    }

    internal static void Pick(Entry entry)
    {
        _panelOn = true;
        Select(0);
        // Shown at once rather than on the next Tick, so the pick runs on a live page; Tick hides
        // it again if the map is not large.
        _root.SetActive(true);
        Find.PickEntry(entry);
    }

    /// <summary>
    /// Builds the search page once the panel exists, if it was not built yet.
    /// </summary>
    internal static void EnsureFind()
    {
        if (_root == null || Pages.Count == 0 || Pages[0].Built) return;
        // Built without Select, so the open tab does not change and Show is not called.
        Pages[0].Build(Pages[0].Root.transform);
        Pages[0].Built = true;
    }

    internal static void PickKnown(KnownMark mark)
    {
        _panelOn = true;
        Select(0);
        _root.SetActive(true);
        Find.PickKnown(mark);
    }

    internal static void Close()
    {
        _panelOn = false;
    }

    private static void Select(int tab)
    {
        // Timed over both build and show, so WorstPageMilliseconds includes a first build.
        var timer = Stopwatch.StartNew();
        bool builtNow = !Pages[tab].Built;
        if (builtNow)
        {
            Pages[tab].Build(Pages[tab].Root.transform);
            Pages[tab].Built = true;
        }
        _tab = tab;
        _refresh = 0;
        for (int i = 0; i < Pages.Count; i++)
        {
            Pages[i].Root.SetActive(i == tab);
            Ui.Tint(TabButtons[i], i == tab ? Ui.Chosen : Ui.Face);
        }
        Pages[tab].Show();
        WorstPageMilliseconds = Math.Max(WorstPageMilliseconds, timer.Elapsed.TotalMilliseconds);
        if (builtNow && Plugin.LogCounters.Value)
            Plugin.Log.LogInfo("page built, " + Pages[tab].Title + ", " + timer.Elapsed.TotalMilliseconds.ToString("F2") + " ms");
    }

    private static void Build(Minimap map)
    {
        Ui.Font = map.m_biomeNameLarge != null ? map.m_biomeNameLarge.font : null;
        Ui.FindClickSound(map.m_largeRoot != null ? map.m_largeRoot.transform : null);
        Ui.FindGameLook();
        // Cleared so a rebuild does not keep pages of an earlier panel.
        Pages.Clear();
        TabButtons.Clear();
        _root = new GameObject("ValheimNavigator_Panel", typeof(RectTransform), typeof(Image));
        // On the game's root rather than the map image, so the window is not
        // pushed off to one side when the map's display is shifted.
        var root = (RectTransform)_root.transform;
        root.SetParent(map.m_largeRoot.transform, false);
        // Anchored at the left middle of the large map root, PageLeft in, so scaling grows it up
        // and down from the centre.
        root.anchorMin = root.anchorMax = new Vector2(0, 0.5f);
        root.pivot = new Vector2(0, 0.5f);
        root.anchoredPosition = new Vector2(PageLeft, 0);
        root.sizeDelta = new Vector2(Width, Height);
        Ui.Window(_root.GetComponent<Image>(), Settings.Opacity.Value);
        var place = _root.transform;

        Ui.Label(place, "Title", PageLeft, 8, 250, TabHeight, 22, TextAlignmentOptions.Left, Ui.Accent)
            .text = "Valheim Navigator";

        // The pages sit on a plate in the game's own window look.
        var bar = new GameObject("Plate", typeof(RectTransform), typeof(Image));
        Ui.Place(bar, place, PageLeft - 4, PageTop - 4, PageWidth + 8, PageHeight + 2);
        var frame = bar.GetComponent<Image>();
        // The plate takes no raycasts, so it does not catch clicks.
        frame.raycastTarget = false;
        Ui.FindPlate();
        Ui.Plate(frame);
        Plates.Clear();
        Plates.Add(frame);

        Ui.Tag(place, "Close", "X", 300, 8, TabHeight, TabHeight, 18,
            TextAlignmentOptions.Center, Close, out _);

        Find = new FindPage();
        Pages.Add(Find);
        Pages.Add(new LayersPage());
        Pages.Add(new SettingsPage());
        Pages.Add(new OverviewPage());
        Pages.Add(new NavigatorPage());

        // Five tabs with 4-unit gaps: (316 - 16) / 5 = 60 units each.
        float tabWidth = (PageWidth - 4 * (Pages.Count - 1)) / Pages.Count;
        for (int i = 0; i < Pages.Count; i++)
        {
            // A copy per pass, so each button's lambda selects its own tab and not the loop's
            // final value.
            int tab = i;
            TabButtons.Add(Ui.Tag(place, "Tab" + i, Pages[i].Title, PageLeft + i * (tabWidth + 4),
                TabTop, tabWidth, TabHeight, PageLeft, TextAlignmentOptions.Center, () => Select(tab), out _));

            var page = new GameObject("Page" + i, typeof(RectTransform));
            Ui.Place(page, place, PageLeft, PageTop, PageWidth, PageHeight);
            Pages[i].Root = page;
            page.SetActive(false);
        }
        // Hidden until Tick decides the panel is shown.
        _root.SetActive(false);

        // On the map image when there is one, at its top-left corner, FitMargin in and 10 down.
        _toggle = Ui.Tag(map.m_mapImageLarge != null ? map.m_mapImageLarge.transform : map.m_largeRoot.transform, "ValheimNavigator_Toggle", "Navigator", 0, 0, 132, 34, 18,
            TextAlignmentOptions.Center, () => _panelOn = true, out _).gameObject;
        var toggle = (RectTransform)_toggle.transform;
        toggle.pivot = new Vector2(0, 1);
        toggle.anchorMin = toggle.anchorMax = new Vector2(0, 1);
        toggle.anchoredPosition = new Vector2(FitMargin, -10);
        _toggle.SetActive(false);

        if (Plugin.LogCounters.Value)
            Plugin.Log.LogInfo("panel built on the large map, font " + (Ui.Font != null ? Ui.Font.name : "none")
                + ", opacity " + Settings.Opacity.Value + ", wheel " + Settings.ScrollSpeed.Value);
    }
}

/// <summary>
/// Registers the mod's console commands.
/// </summary>
[HarmonyPatch(typeof(Terminal), "InitTerminal")]
internal static class TerminalInitPatch
{
    private static void Postfix()
    {
        Commands.Register();
    }
}

/// <summary>
/// The search box belongs to the panel, so the map does not react to the
/// keys typed into it.
/// </summary>
[HarmonyPatch(typeof(Minimap), "InTextInput")]
internal static class MinimapTextInputPatch
{
    private static void Postfix(ref bool __result)
    {
        // Only ever forces true; when not typing, the game's own answer stands.
        if (Ui.Typing) __result = true;
    }
}

/// <summary>
/// Keeps the map from zooming while the wheel scrolls the panel.
/// </summary>
[HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
internal static class MouseWheelPatch
{
    private static void Postfix(ref float __result)
    {
        // Only a nonzero value is checked, so the pointer test is skipped on frames without
        // scrolling.
        if (__result != 0 && Panel.PointerOver) __result = 0;
    }
}

/// <summary>
/// Runs the panel after every map update.
/// </summary>
[HarmonyPatch(typeof(Minimap), "Update")]
internal static class MinimapUpdatePatch
{
    private static void Postfix(Minimap __instance)
    {
        Panel.Tick(__instance);
    }
}

/// <summary>
/// A left click on a drawn marker picks it instead of reaching the map.
/// </summary>
[HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
internal static class MinimapMarkerClickPatch
{
    private static bool Prefix()
    {
        // Returning false from a Harmony prefix skips the game's handler, so a picked marker does
        // not also act as a map click.
        return !Layers.PickUnderMouse();
    }
}

[BepInPlugin("eldero.ValheimNavigator", "ValheimNavigator", "0.1.1")]
public class Plugin : BaseUnityPlugin
{
    public const string ModGuid = "eldero.ValheimNavigator";
    public const string ModName = "ValheimNavigator";
    public const string ModVersion = "0.1.1";

    internal static ManualLogSource Log;
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> LogCounters;
    internal static ConfigEntry<float> AutoMarkMeters;

    private void Update()
    {
        // Runs before the dedicated-server check and regardless of Enabled.
        WorldSync.Tick();
        // A dedicated server draws nothing, so only the known-region data is
        // kept current there.
        if (ZNet.instance != null && ZNet.instance.IsDedicated())
        {
            if (Enabled.Value) KnownWorld.Tick();
            return;
        }
        // Session.Tick runs even when the mod is disabled.
        Session.Tick(Time.deltaTime);
        if (Enabled.Value)
        {
            KnownWorld.Tick();
            Navigator.Tick();
        }
    }

    /// <summary>
    /// Takes over the settings left by the mod's previous name, so the choices
    /// in it are not lost: one copy of the configuration, and the lists and
    /// spawn radii that were kept beside it. It runs only when there is
    /// nothing here yet, so files that already belong to this mod are kept.
    /// </summary>
    private void Migrate()
    {
        try
        {
            string folder = BepInEx.Paths.ConfigPath;
            string oldSettings = System.IO.Path.Combine(folder, "eldero.MapSearch.cfg");
            // Copied only when this mod has no config file yet; File.Copy without overwrite does
            // not replace one.
            if (!System.IO.File.Exists(Config.ConfigFilePath) && System.IO.File.Exists(oldSettings))
            {
                System.IO.File.Copy(oldSettings, Config.ConfigFilePath);
                // Reloaded so the copied values are in memory before the Bind calls in Awake read
                // them.
                Config.Reload();
                Logger.LogInfo("settings copied from eldero.MapSearch.cfg");
            }
            string oldFiles = System.IO.Path.Combine(folder, "MapSearch");
            string newFiles = System.IO.Path.Combine(folder, ModName);
            if (!System.IO.Directory.Exists(newFiles) && System.IO.Directory.Exists(oldFiles))
            {
                System.IO.Directory.CreateDirectory(newFiles);
                // Top-level files only; subfolders are not copied.
                foreach (string file in System.IO.Directory.GetFiles(oldFiles))
                    System.IO.File.Copy(file, System.IO.Path.Combine(newFiles, System.IO.Path.GetFileName(file)));
                Logger.LogInfo("done lists and spawn radii copied from config\\MapSearch");
            }
        }
        catch (Exception e)
        {
            // A failed copy is only logged; loading goes on with whatever config exists.
            Logger.LogWarning("settings from MapSearch could not be copied: " + e.Message);
        }
    }

    private void Awake()
    {
        Log = Logger;
        // Before any Bind, so the bound entries pick up the copied values instead of defaults
        // being written first.
        Migrate();
        Enabled = Config.Bind("General", "Enabled", true,
            "Search and filters on the large map. Off: the mod does nothing.");
        LogCounters = Config.Bind("Debug", "LogCounters", false,
            "Write the index counts and build times to the log.");
        AutoMarkMeters = Config.Bind("Done", "AutoMarkMeters", 25f,
            new ConfigDescription("The distance in meters at which a searched location is marked done when you arrive. Used when AutoMark is on.",
            new AcceptableValueRange<float>(5, 200)));
        Settings.Bind(Config);
        // Patched after every setting is bound, since patched methods read them as soon as they
        // run.
        new Harmony(ModGuid).PatchAll(typeof(Plugin).Assembly);
        Logger.LogInfo("ValheimNavigator 0.1.1 loaded");
    }
}
