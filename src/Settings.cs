/*
 * Holds every user setting as static BepInEx config entries, plus a few fixed values, all filled
 * by one call to Bind with the plugin's config file. Until that call the entry fields are null.
 * Bind registers each entry with its section, default, range and help text, and hooks some entries
 * so the panel style or the map layers refresh when they change. It then runs one-time upgrades of
 * older cfg files, keyed by a stored version number. Bind keeps the config file so BindKinds can
 * later add one map toggle per location kind; KindOn and AutoMarkFor read those toggles, SetKinds
 * flips many with a single save, and read-only properties combine raw entries into the answers
 * other code asks for.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimNavigator;

internal static class Settings {
    /// <summary>
    /// The null! initializers only silence nullable warnings. Each entry stays null until Bind
    /// assigns it, so reading Value before Bind has run throws a NullReferenceException.
    /// </summary>
    internal static ConfigEntry<bool> AutoMark = null!;
    internal static ConfigEntry<bool> NearestPin = null!;
    internal static ConfigEntry<bool> IncludeUnexplored = null!;
    internal static ConfigEntry<bool> PortalsOn = null!;
    internal static ConfigEntry<bool> SearchPins = null!;
    internal static ConfigEntry<bool> ShareLocations = null!;
    internal static ConfigEntry<bool> ShareNavigation = null!;
    internal static ConfigEntry<bool> ShareMap = null!;
    /// <summary>
    /// Field names need not match cfg keys: this one is stored as RefreshSeconds in the multiplayer
    /// section. BepInEx tells the several RefreshSeconds keys in this class apart by their
    /// sections.
    /// </summary>
    internal static ConfigEntry<float> SyncSeconds = null!;
    internal static ConfigEntry<float> SyncTimeout = null!;
    internal static ConfigEntry<int> SyncKilobytes = null!;
    internal static ConfigEntry<bool> Beds = null!;
    internal static ConfigEntry<bool> Vehicles = null!;
    internal static ConfigEntry<bool> Tombstones = null!;
    internal static ConfigEntry<bool> Tamed = null!;
    internal static ConfigEntry<bool> Chests = null!;
    internal static ConfigEntry<bool> Contents = null!;
    internal static ConfigEntry<bool> CursorTerrain = null!;
    internal static ConfigEntry<float> RouteRefresh = null!;
    internal static ConfigEntry<float> OffRouteMeters = null!;
    internal static ConfigEntry<float> TeleportMeters = null!;
    /// <summary>
    /// The Fixed values never reach the cfg file. Bind creates each with a constant and its
    /// readonly Value cannot change afterwards, so players cannot adjust them and changing one
    /// means editing Bind.
    /// </summary>
    internal static Fixed<float> RouteRebuildSeconds = null!;
    internal static Fixed<float> SearchWeight = null!;
    internal static Fixed<float> CellMeters = null!;
    internal static Fixed<float> SampleMeters = null!;
    internal static Fixed<float> RouteBudget = null!;
    internal static Fixed<float> LandmarkWeight = null!;
    internal static Fixed<float> CorridorWeight = null!;
    internal static Fixed<bool> SpeedyPaths = null!;
    internal static Fixed<bool> RememberedWorld = null!;
    internal static Fixed<int> MaxNodes = null!;
    internal static ConfigEntry<bool> MiniRoute = null!;
    internal static ConfigEntry<bool> PortalLines = null!;
    internal static ConfigEntry<float> PortalSeconds = null!;
    internal static ConfigEntry<int> MaxPins = null!;
    internal static ConfigEntry<int> ClusterPixels = null!;
    /// <summary>
    /// UnexploredShown below gates this toggle with Explorer mode, so in Explorer it has no effect
    /// through that property.
    /// </summary>
    internal static ConfigEntry<bool> ShowUnexplored = null!;
    // 0 ask at the next opening, 1 Explorer, 2 Cartographer.
    internal static ConfigEntry<int> MapMode = null!;
    internal static ConfigEntry<bool> MinimapTerrain = null!;
    internal static ConfigEntry<bool> FogClouds = null!;
    /// <summary>
    /// The property pattern also gives false while MapMode is still null, so this can be asked
    /// before Bind. Both 0 (not chosen yet) and 2 count as not Explorer.
    /// </summary>
    internal static bool Explorer => MapMode is { Value: 1 };
    // 0 none, 1 player-placed only, 2 everything.
    internal static ConfigEntry<int> Structures = null!;
    internal static ConfigEntry<int> StructureLimit = null!;
    internal static ConfigEntry<int> AllStructureLimit = null!;
    internal static ConfigEntry<float> ExplorerSenseMeters = null!;
    internal static ConfigEntry<float> ExplorerEdgeMeters = null!;
    internal static ConfigEntry<bool> ExplorerShared = null!;
    /// <summary>
    /// False in Explorer mode whatever the toggle says; for example MapMode 1 with ShowUnexplored
    /// on still gives false. Unlike Explorer, this and FindsUnexplored read their toggle directly
    /// and need Bind to have run.
    /// </summary>
    internal static bool UnexploredShown => !Explorer && ShowUnexplored.Value;
    internal static bool FindsUnexplored => !Explorer && IncludeUnexplored.Value;
    internal static ConfigEntry<float> SliceMilliseconds = null!;
    internal static ConfigEntry<float> ArrivalSeconds = null!;
    internal static ConfigEntry<float> RefreshSeconds = null!;
    internal static ConfigEntry<float> ScrollSpeed = null!;
    internal static ConfigEntry<float> Opacity = null!;
    internal static ConfigEntry<bool> ClickSounds = null!;
    internal static ConfigEntry<bool> GameLook = null!;
    internal static ConfigEntry<float> PanelScale = null!;
    internal static ConfigEntry<float> DotOpacity = null!;
    internal static ConfigEntry<float> DotSize = null!;
    internal static ConfigEntry<float> KnownSize = null!;
    internal static ConfigEntry<bool> TypeIcons = null!;
    /// <summary>
    /// Bind fills this with one entry per ore name, keyed by the name exactly as written there. The
    /// default comparer is case-sensitive, so a lookup must use Iron, not iron.
    /// </summary>
    internal static readonly Dictionary<string, ConfigEntry<bool>> OreTypes = [];
    internal static ConfigEntry<bool> Labels = null!;
    internal static ConfigEntry<int> SpawnFilter = null!;
    internal static ConfigEntry<float> FogTint = null!;
    internal static ConfigEntry<int> TerrainView = null!;
    // 4 is the detailed view, which overlays treat as the native terrain.
    internal static bool DetailedView => TerrainView is { Value: 4 };
    /// <summary>
    /// Overlays get 0 for the detailed view and the raw value otherwise: View 3 gives 3 and View 4
    /// gives 0, so overlay code never has to handle 4 itself.
    /// </summary>
    internal static int OverlayView => DetailedView ? 0 : TerrainView.Value;
    // Detail draws the large map's current view at screen resolution.
    internal static ConfigEntry<bool> Detail = null!;
    internal static ConfigEntry<float> DetailMilliseconds = null!;
    internal static ConfigEntry<float> OpenMapMilliseconds = null!;
    /// <summary>
    /// A fixed per-frame budget used during RouteStore's warm-up. It is well above the 1 ms default
    /// of SliceMilliseconds.
    /// </summary>
    internal const float WarmMilliseconds = 25f;
    /// <summary>
    /// Picks the per-frame millisecond budget in order: warm-up wins, then an open large map uses
    /// MapMilliseconds, and every other case, minimap or no map at all, uses SliceMilliseconds.
    /// Example: not warming up, large map open, MapMilliseconds 4 gives 4; closing the map drops it
    /// to SliceMilliseconds, 1 by default. The null check keeps this usable before the game's
    /// Minimap exists.
    /// </summary>
    internal static float MapBudget => RouteStore.WarmUp ? WarmMilliseconds
                                     : Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large ? MapMilliseconds.Value
                                     : SliceMilliseconds.Value;
    internal static ConfigEntry<bool> Contours = null!;
    internal static ConfigEntry<float> ContourMeters = null!;
    internal static ConfigEntry<bool> ContourAuto = null!;
    internal static ConfigEntry<bool> Mist = null!;
    internal static ConfigEntry<bool> Shallows = null!;
    internal static ConfigEntry<bool> Steepness = null!;
    internal static ConfigEntry<bool> AshlandsHeat = null!;
    internal static ConfigEntry<bool> LavaEdge = null!;
    internal static ConfigEntry<float> BoatDangerDepth = null!;
    internal static ConfigEntry<float> BoatWarningDepth = null!;
    internal static ConfigEntry<float> MaxSlope = null!;
    internal static ConfigEntry<float> SlopePenalty = null!;
    internal static ConfigEntry<float> WalkSpeed = null!;
    internal static ConfigEntry<float> SwimSpeed = null!;
    internal static ConfigEntry<float> SwimRisk = null!;
    internal static ConfigEntry<float> WadeDepth = null!;
    internal static ConfigEntry<float> SailSpeed = null!;
    internal static ConfigEntry<float> ShipDraft = null!;
    internal static ConfigEntry<float> ShipMeters = null!;
    internal static ConfigEntry<float> SailBias = null!;
    internal static ConfigEntry<float> DangerPenalty = null!;
    internal static ConfigEntry<bool> UseShip = null!;
    internal static ConfigEntry<bool> RoutePortals = null!;
    internal static ConfigEntry<bool> CarryingOre = null!;
    internal static ConfigEntry<bool> UseWind = null!;
    internal static ConfigEntry<bool> MoreBoats = null!;
    internal static ConfigEntry<bool> LoadedTerrain = null!;
    internal static ConfigEntry<bool> DetailedStructures = null!;
    internal static ConfigEntry<int> Danger = null!;
    internal static ConfigEntry<int> BoatSource = null!;
    internal static ConfigEntry<string> ShipSpeedList = null!;
    internal static ConfigEntry<string> BuildShip = null!;
    internal static ConfigEntry<float> BuildSeconds = null!;
    internal static ConfigEntry<float> ExtraBoatSeconds = null!;
    internal static ConfigEntry<float> MaxSwim = null!;
    internal static ConfigEntry<float> JumpSlope = null!;
    internal static ConfigEntry<float> JumpMeters = null!;
    internal static ConfigEntry<float> MapMilliseconds = null!;
    internal static ConfigEntry<bool> FineTerrain = null!;
    internal static ConfigEntry<int> FineThreads = null!;
    internal static ConfigEntry<int> FineMemoryMB = null!;
    internal static ConfigEntry<int> LivingMapMode = null!;
    internal static ConfigEntry<float> LoadBoostSeconds = null!;
    internal static ConfigEntry<bool> SeaHazards = null!;
    internal static ConfigEntry<bool> Ore = null!;
    internal static ConfigEntry<bool> SpawnSafe = null!;
    internal static ConfigEntry<float> KnownRefresh = null!;
    internal static ConfigEntry<float> HazardClearance = null!;
    /// <summary>
    /// Kept by Bind so that BindKinds and SetKinds, which run later, can add entries and pause
    /// saving. It is null until Bind has run.
    /// </summary>
    private static ConfigFile? _config;

    internal static void Bind(ConfigFile config) {
        // Stored before anything else, because BindKinds returns at once without it.
        _config = config;
        ShareLocations = config.Bind("08 - Multiplayer", "ShareLocations", true, "When hosting, share the world's location list with requesting Navigator players. Does not share personal pins, exploration or completion marks.");
        ShareNavigation = config.Bind("08 - Multiplayer", "ShareNavigation", true, "When hosting, also share portal endpoints and ship positions with requesting Navigator players. Does not share inventories.");
        ShareMap = config.Bind("08 - Multiplayer", "ShareMap", true, "When hosting, also share the terraforming, paths, player buildings and location ground of the whole world with requesting Navigator players, so their detailed map matches yours. Each player still sees only their own explored land in Explorer mode.");
        // Number binds a float with an inclusive range, and BepInEx clamps values outside it. A
        // cfg value of 5 here reads back as 10.
        SyncSeconds = Number(config, "08 - Multiplayer", "RefreshSeconds", 60, 10, 600, "How often a supported host is asked for changed locations and navigation objects.");
        SyncTimeout = Number(config, "08 - Multiplayer", "TimeoutSeconds", 15, 5, 120, "How long a guest waits without data before showing limited mode. Local routes remain usable.");
        // Integer settings are bound directly with an int range; the default 48 lies inside 24 to
        // 240.
        SyncKilobytes = config.Bind("08 - Multiplayer", "KilobytesPerFrame", 48, new ConfigDescription("Host transfer budget shared by all requesting players, in kilobytes per frame.", new AcceptableValueRange<int>(24, 240)));
        AutoMark = config.Bind("04 - Markers", "AutoMark", true, "Mark a location done when you arrive at it. Only kinds you searched are marked, and only the categories switched on under Auto mark.");
        NearestPin = config.Bind("04 - Markers", "NearestPin", true, "Drop a temporary pin on the nearest result and center the map on it.");
        IncludeUnexplored = config.Bind("02 - Map mode", "IncludeUnexplored", true, "The nearest search also finds places you have not found yet. Off: only places in explored parts of the map.");
        PortalsOn = config.Bind("06 - Portals", "Enabled", true, "Search your portals by their name. Off by default, nothing is read while it is off.");
        SearchPins = config.Bind("04 - Markers", "SearchPins", false, "Include saved personal map pins in Find and the World overview. The game's existing pin display stays available.");
        PortalLines = config.Bind("06 - Portals", "Lines", false, "Draw your portals and a line between portals that share a name on the large map. Needs Enabled.");
        PortalSeconds = config.Bind("06 - Portals", "RefreshSeconds", 5f, new ConfigDescription("How often the portal list is read while the panel is open.", new AcceptableValueRange<float>(2f, 120f)));
        MaxPins = config.Bind("04 - Markers", "MaxPins", 25, new ConfigDescription("The most single markers drawn per category (and per known object family) on the large map, the ones nearest to you are kept. Groups of places are drawn as numbered circles and are not counted. 0 switches the limit off.", new AcceptableValueRange<int>(0, 5000)));
        ClusterPixels = config.Bind("04 - Markers", "ClusterPixels", 30, new ConfigDescription("Places closer together than this many screen pixels are drawn as one numbered circle. Zoom in to see them apart.", new AcceptableValueRange<int>(12, 120)));
        ShowUnexplored = config.Bind("02 - Map mode", "ShowUnexplored", false, "Show the terrain of unexplored parts on the large map and in the overview. It does not change your explored map. It spoils exploring.");
        MapMode = config.Bind("02 - Map mode", "MapMode", 0, new ConfigDescription("0 ask at the next large map opening, 1 Explorer: search, markers and routes cover the land you have explored and places close to it or to you, even a little into the fog (ExplorerSenseMeters, ExplorerEdgeMeters), the rest stays hidden, 2 Cartographer: the whole world is known, also what lies in the fog.", new AcceptableValueRange<int>(0, 2)));
        ExplorerSenseMeters = Number(config, "02 - Map mode", "ExplorerSenseMeters", 1367, 0, 5000, "Explorer: places, markers and known objects this close to you show even in the fog.");
        ExplorerEdgeMeters = Number(config, "02 - Map mode", "ExplorerEdgeMeters", 367, 0, 2000, "Explorer: places, markers and known objects this far past the edge of explored land show. Routes may walk this far past it, and sail on any open sea.");
        ExplorerShared = config.Bind("02 - Map mode", "ExplorerShared", true, "Land explored by others at a cartography table counts as explored: Explorer shows places there, and the map view is drawn on it.");
        // Changing either Explorer distance marks the map layers dirty, so they are built again
        // with the new reach.
        ExplorerSenseMeters.SettingChanged += (_, _) => Layers.Dirty();
        ExplorerEdgeMeters.SettingChanged += (_, _) => Layers.Dirty();
        MinimapTerrain = config.Bind("03 - Map view", "MinimapTerrain", true, "The minimap shows the same map view, contours and unexplored shade as the large map. Off: the game's own minimap.");
        Structures = config.Bind("03 - Map view", "Structures", 1, new ConfigDescription("Buildings on the large map and the minimap, top down and colored by material, only the highest layer: 0 none (terrain only), 1 the buildings players placed, 2 every structure in the world (also ruins, villages, altars). Only explored land. Paths, fields and paved ground show in the Detailed map view either way.", new AcceptableValueRange<int>(0, 2)));
        StructureLimit = config.Bind("09 - Performance", "StructureLimit", 100000, new ConfigDescription("The most player-placed building pieces drawn on the map (Structures 1).", new AcceptableValueRange<int>(1000, 1000000)));
        AllStructureLimit = config.Bind("09 - Performance", "AllStructureLimit", 500000, new ConfigDescription("The most structure pieces drawn on the map when every structure is shown (Structures 2).", new AcceptableValueRange<int>(1000, 1000000)));
        FogClouds = config.Bind("02 - Map mode", "FogClouds", false, "Experimental: the unexplored shade uses the game's own map clouds and fog color and follows day and night. Its look does not match the game's fog yet. Off: a plain dark shade.");
        // Bound with config.Bind and a float range, which has the same effect as the Number
        // helper.
        SliceMilliseconds = config.Bind("09 - Performance", "SliceMilliseconds", 1f, new ConfigDescription("The most time a frame spends building the world index when a world loads.", new AcceptableValueRange<float>(0.2f, 5f)));
        MapMilliseconds = Number(config, "09 - Performance", "MapMilliseconds", 4, 1, 10, "The most time a frame spends building map overlays and reading known objects while the large map is open.");
        FineTerrain = config.Bind("09 - Performance", "DetailedTerrain", true, "Build a 2 m terrain map from the game's world generator in the background, nearest to you first, and keep it on disk per world (BepInEx\\cache\\ValheimNavigator). Sea deeper than 5 m is left out. The panel shows the progress.");
        FineThreads = config.Bind("09 - Performance", "DetailedTerrainThreads", 3, new ConfigDescription("Background threads that build the detailed terrain map. The game's generator gains little beyond 4.", new AcceptableValueRange<int>(1, 8)));
        FineMemoryMB = config.Bind("09 - Performance", "DetailedTerrainMemoryMB", 64, new ConfigDescription("Memory for detailed terrain tiles near you. Farther tiles stay on disk.", new AcceptableValueRange<int>(16, 1024)));
        LoadBoostSeconds = config.Bind("09 - Performance", "LoadBoostSeconds", 20f, new ConfigDescription("For this long after you enter a world the route map, the world scan and the rock measuring run at full speed (more threads, longer frame slices), so the work is done while you look around. 0 turns it off.", new AcceptableValueRange<float>(0f, 120f)));
        LivingMapMode = config.Bind("03 - Map view", "LivingMapMode", 0, new ConfigDescription("With LivingMap installed: 0 Navigator's detailed map is drawn over LivingMap's close-up view, 1 LivingMap's close-up view stays on top.", new AcceptableValueRange<int>(0, 1)));
        ArrivalSeconds = config.Bind("09 - Performance", "ArrivalSeconds", 2f, new ConfigDescription("How often the arrival check for auto mark runs.", new AcceptableValueRange<float>(0.5f, 10f)));
        RefreshSeconds = config.Bind("09 - Performance", "RefreshSeconds", 5f, new ConfigDescription("How often the open panel refreshes its numbers and the overview dots.", new AcceptableValueRange<float>(1f, 30f)));
        ScrollSpeed = Number(config, "01 - General", "ScrollSpeed", 120, 20, 400, "List scroll distance per mouse wheel step.");
        Opacity = Number(config, "01 - General", "Opacity", 0.78f, 0.3f, 0.95f, "Panel cover opacity. The map remains visible through it.");
        DotOpacity = Number(config, "04 - Markers", "DotOpacity", 0.88f, 0.4f, 1f, "Opacity of the muted map markers.");
        DotSize = Number(config, "04 - Markers", "DotSize", 5, 3, 14, "Radius of single map markers in screen pixels.");
        KnownSize = Number(config, "04 - Markers", "ObjectSize", 7, 3, 14, "Radius of known object markers (ore, sea rocks, beds, ships, tombstones, tamed animals, containers) in screen pixels.");
        TypeIcons = config.Bind("04 - Markers", "TypeIcons", true, "Use small type symbols instead of plain dots. Groups remain numbered.");
        Labels = config.Bind("04 - Markers", "Labels", true, "Show names next to individual location markers when zoomed in.");
        SpawnFilter = config.Bind("04 - Markers", "SpawnFilter", 0, new ConfigDescription("0 all locations, 1 generated locations, 2 not yet generated. This is separate from explored terrain.", new AcceptableValueRange<int>(0, 2)));
        FogTint = Number(config, "02 - Map mode", "FogTint", 0.30f, 0f, 0.65f, "Strength of the shade over personally unexplored terrain when ShowUnexplored is on. 0 is no shade at all, 0.5 a clear fog with the terrain visible through it, the shade is never fully opaque.");
        // The default 4 here is also the value that the version 2 upgrade at the end of Bind moves
        // old 0 values to.
        TerrainView = config.Bind("03 - Map view", "View", 4, new ConfigDescription("0 native terrain, 1 biome colors, 2 shaded height above sea level, 3 simplified terrain with hillshade, forests and shores, 4 detailed: the game's own look drawn from the 2 m terrain when zoomed in (needs DetailedTerrain, otherwise the native map).", new AcceptableValueRange<int>(0, 4)));
        Detail = config.Bind("03 - Map view", "Detail", true, "Draw the large map's current view at screen resolution with smooth heights, so contours are continuous lines and views stay sharp when zoomed in.");
        DetailMilliseconds = Number(config, "03 - Map view", "DetailMilliseconds", 3f, 1f, 10f, "Time per frame spent drawing the detailed view after the map stops moving.");
        OpenMapMilliseconds = Number(config, "03 - Map view", "OpenMapMilliseconds", 10f, 1f, 30f, "Time per frame for reading the game's map pictures while the large map is open, when it is more than DetailMilliseconds. The game keeps running behind the map, so keep it modest.");
        Contours = config.Bind("03 - Map view", "Contours", true, "Draw elevation contours on land. Zoom in for detail.");
        ContourMeters = Number(config, "03 - Map view", "ContourMeters", 20, 5, 100, "Vertical interval between contour lines. Every fifth line is stronger.");
        ContourAuto = config.Bind("03 - Map view", "ContourAuto", true, "Use 10 m and then 5 m contours when zoomed in, never coarser than ContourMeters.");
        Mist = config.Bind("03 - Map view", "Mist", false, "Show natural Mistlands mist, reduced around loaded clearing sources at ground level. Distant sources and mist particles are unavailable. Map resolution limits small clearings.");
        Shallows = config.Bind("03 - Map view", "Shallows", false, "Mark shallow water red below DangerDepth and yellow below WarningDepth. Uses the 2 m terrain where it is built, the base terrain elsewhere, not waves or constructed obstacles.");
        Steepness = config.Bind("03 - Map view", "Steepness", false, "Shade steep terrain light or dark violet using the map height texture.");
        AshlandsHeat = config.Bind("03 - Map view", "AshlandsHeat", true, "Tint boiling Ashlands water magenta and lava orange, inside the world's edge only.");
        LavaEdge = config.Bind("03 - Map view", "LavaEdge", true, "Draw lava where it heats and burns you (the game's lava value about 0.22, the edge routes keep away from). Off draws the game's own lava look.");
        BoatDangerDepth = Number(config, "03 - Map view", "DangerDepth", 1.5f, 0.2f, 10f, "Depth in meters below which shallow water is red.");
        BoatWarningDepth = Number(config, "03 - Map view", "WarningDepth", 3f, 0.5f, 15f, "Depth in meters below which shallow water is yellow.");
        // These Fixed values are created here rather than at their declarations, so like the cfg
        // entries they are null until Bind runs.
        CellMeters = new(24);
        SampleMeters = new(6);
        RouteBudget = new(2f);
        MaxSlope = Number(config, "07 - Routes", "MaxSlopeDegrees", 38f, 20f, 60f, "Maximum sampled ground slope in either route mode. The player slides on ground steeper than 38 degrees.");
        SlopePenalty = Number(config, "07 - Routes", "SlopePenalty", 5, 0, 20, "Comfortable mode penalty for steep ground.");
        WalkSpeed = Number(config, "07 - Routes", "WalkMetersPerSecond", 4, 0.5f, 12, "Assumed ground travel speed for the approximate time.");
        SwimSpeed = Number(config, "07 - Routes", "SwimMetersPerSecond", 2, 0.5f, 6, "Swimming speed. The game swims only where water is deeper than WadeDepth.");
        SwimRisk = Number(config, "07 - Routes", "SwimPenalty", 5, 1, 20, "Swimming time is multiplied by this, because swimming drains stamina. Long swims are warned about.");
        WadeDepth = Number(config, "07 - Routes", "WadeDepth", 2, 0.5f, 4, "Water shallower than this is waded at walking pace with a small penalty.");
        SailSpeed = Number(config, "07 - Routes", "SailMetersPerSecond", 7, 1, 20, "Assumed sailing speed of a ship. A raft is capped at 3. An estimate, wind is ignored.");
        ShipDraft = Number(config, "07 - Routes", "ShipDraft", 1, 0.3f, 4, "Water depth a ship needs. Shallower water is avoided when sailing.");
        UseShip = config.Bind("07 - Routes", "UseShip", true, "Routes may sail. BoatSource chooses a boat built at the shore or your nearest known ship.");
        // The range starts at 1, so a cfg value of 0 is clamped to 1, which builds a boat at the
        // shore.
        BoatSource = config.Bind("07 - Routes", "BoatSource", 1, new ConfigDescription("1 a boat is built at the best shore (you can build one anywhere), 2 the route walks to your nearest known ship within ShipMeters and sails from there. Aboard a ship, that ship is used.", new AcceptableValueRange<int>(1, 2)));
        MoreBoats = config.Bind("07 - Routes", "MoreBoats", false, "Off: one sailing leg a trip. On: more legs, each with a boat built at a shore. The second boat costs only its build time, every later one ExtraBoatSeconds more.");
        BuildSeconds = Number(config, "07 - Routes", "BuildBoatSeconds", 60f, 0f, 600f, "Time counted for building a boat at the shore, including fetching materials.");
        ExtraBoatSeconds = Number(config, "07 - Routes", "ExtraBoatSeconds", 120f, 0f, 1800f, "Extra time counted for every boat after the second when MoreBoats is on.");
        LoadedTerrain = config.Bind("07 - Routes", "LoadedTerrain", false, "Work in progress. In loaded areas the route reads the real ground (your terraforming included) and avoids rocks and trees, and searches again when a zone on the route loads. Off uses only the generated world.");
        DetailedStructures = config.Bind("07 - Routes", "DetailedStructures", false, "Work in progress. Detailed routes also read your buildings: floors, walls, stairs and doors, with the fine way through a base. It may fail inside buildings.");
        RememberedWorld = new(true);
        SpeedyPaths = new(true);
        BuildShip = config.Bind("07 - Routes", "BuildShip", "Karve", "The kind of boat you build at the shore (Raft, Karve, VikingShip, or a name from ShipSpeeds). A known ship of yours nearby sets the kind instead.");
        ShipSpeedList = config.Bind("07 - Routes", "ShipSpeeds", "", "Speeds of ships from other mods as Name=paddle/low/high in m/s, separated by commas, for example WarShip=3/5/10. Low is full sail in a light wind, high in a full wind. Unlisted ships sail like a longship.");
        UseWind = config.Bind("07 - Routes", "UseWind", true, "Routes plan sailing with the predicted wind, from the game's own wind clock.");
        MaxSwim = Number(config, "07 - Routes", "MaxSwimMeters", 35, 0, 1000, "The longest unbroken swim a route may hold. 0 is no limit.");
        JumpSlope = Number(config, "07 - Routes", "JumpSlopeDegrees", 50, 20, 70, "A bank steeper than MaxSlopeDegrees but at most this steep is jump-run up or slid down when it is short (JumpMeters).");
        JumpMeters = Number(config, "07 - Routes", "JumpMeters", 12, 0, 30, "The longest unbroken steep stretch a route may jump-run, at three times the walking time. 0 turns jumping off.");
        RoutePortals = config.Bind("07 - Routes", "UsePortals", true, "Routes may use your known portal pairs (portals with the same name).");
        CarryingOre = config.Bind("07 - Routes", "CarryingOre", false, "You carry ore or other items that cannot go through portals, so routes do not use portals.");
        ShipMeters = Number(config, "07 - Routes", "ShipMeters", 3000, 200, 10000, "A ship farther than this from you is not used for the route.");
        SailBias = Number(config, "07 - Routes", "SailBias", 1, 0.6f, 1.6f, "Foot or sail. Below 1 prefers sailing, above 1 prefers walking.");
        Danger = config.Bind("07 - Routes", "BiomeDanger", 1, new ConfigDescription("0 off, 1 avoid biomes harder than the destination's, 2 never walk through them, 3 avoid biomes past your progress (bosses beaten). Sailing past them is fine.", new AcceptableValueRange<int>(0, 3)));
        DangerPenalty = Number(config, "07 - Routes", "BiomeDangerPenalty", 4, 1, 20, "Walking time in a harder biome is multiplied by this when BiomeDanger is 1.");
        MaxNodes = new(160000);
        SeaHazards = config.Bind("05 - Known world", "SeaHazards", false, "Show known offshore rocks and ice from generated areas. Undiscovered objects outside the client's world data are unavailable.");
        Ore = config.Bind("05 - Known world", "Ore", false, "Show known ore deposits from generated areas. This does not predict deposits in ungenerated areas.");
        SpawnSafe = config.Bind("05 - Known world", "SpawnSafe", false, "Show where enemies cannot spawn, from the game's PlayerBase areas. Loaded areas are read live with any mod changes, others use the radius last seen on a loaded object of the same kind.");
        KnownRefresh = Number(config, "05 - Known world", "RefreshSeconds", 60f, 5f, 300f, "Minimum interval between sliced scans of the world's objects while the large map is open and known-object layers are on. Each scan spends up to SliceMilliseconds a frame.");
        HazardClearance = Number(config, "07 - Routes", "HazardClearance", 12, 3, 60, "Extra clearance around known sea rocks and ice. Unknown offshore spires still require attention.");
        // Panel look settings restyle the open panel at once. Scroll speed, opacity, click sounds,
        // game look and scale each call Panel.ApplyStyle when changed.
        ScrollSpeed.SettingChanged += (_, _) => Panel.ApplyStyle();
        Beds = config.Bind("05 - Known world", "Beds", false, "Show known beds and their owners.");
        Vehicles = config.Bind("05 - Known world", "Vehicles", false, "Show known ships and carts. Leave off if another mod already shows them. With ShipPins installed its pins show them and Navigator draws none.");
        Tombstones = config.Bind("05 - Known world", "Tombstones", true, "Show known player tombstones and their owners.");
        Tamed = config.Bind("05 - Known world", "Tamed", false, "Show known tamed creatures and their names. Distant positions can be stale.");
        Chests = config.Bind("05 - Known world", "Chests", false, "Show known player-built containers. This does not open or modify inventories.");
        Contents = config.Bind("05 - Known world", "Contents", false, "Read available container contents for Find search and inspection. Only data already available to this client is used.");
        // Six ore toggles, each under its own name in section 11 and all on by default. The help
        // text lowercases the name, so Copper is described as copper deposits.
        foreach (string ore in new[] { "Copper", "Tin", "Silver", "Obsidian", "Iron", "Flametal" }) {
            OreTypes[ore] = config.Bind("11 - Ore types", ore, true,
                "Include known " + ore.ToLowerInvariant() + " deposits when the ore layer is on.");
        }
        CursorTerrain = config.Bind("03 - Map view", "CursorReadout", true, "Show map cursor coordinates, ground height above sea level and water depth.");
        // Values from 0.5 s are accepted, but the version 3 upgrade at the end of Bind lifts an
        // old value under 5 s once. Values under 5 set after that upgrade are kept.
        RouteRefresh = Number(config, "07 - Routes", "RefreshSeconds", 5f, 0.5f, 60f, "How often the route follows you. Each update only trims the line behind you, a new search runs only off the route or after a teleport. Under 5 s may slow the game.");
        MiniRoute = config.Bind("07 - Routes", "MinimapRoute", true, "Draw the route on the small map in the corner as well as on the large map.");
        OffRouteMeters = Number(config, "07 - Routes", "OffRouteMeters", WarmMilliseconds, 10, 300, "Distance from the route line that makes the route recalculate from where you are.");
        TeleportMeters = Number(config, "07 - Routes", "TeleportMeters", 100, 30, 1000, "A jump this far between two route updates counts as a teleport and recalculates the route.");
        // Route tuning numbers that never reach the cfg; their Value stays as given here.
        RouteRebuildSeconds = new(180);
        SearchWeight = new(1.5f);
        LandmarkWeight = new(1.2f);
        CorridorWeight = new(1f);
        Opacity.SettingChanged += (_, _) => Panel.ApplyStyle();
        ClickSounds = config.Bind("01 - General", "ClickSounds", true, "Play the game's menu click sound on ValheimNavigator buttons.");
        ClickSounds.SettingChanged += (_, _) => Panel.ApplyStyle();
        GameLook = config.Bind("01 - General", "GameLook", true, "Use the game's own inventory window and button images for the panel. Off gives the flat dark look.");
        GameLook.SettingChanged += (_, _) => Panel.ApplyStyle();
        PanelScale = Number(config, "01 - General", "Scale", 0f, 0f, 3f, "Panel size. 0 fits the panel to the height of the map window, other values scale the panel by that factor.");
        PanelScale.SettingChanged += (_, _) => Panel.ApplyStyle();
        // One auto mark toggle per category, in Categories.Order. The dictionary is keyed by
        // category while the cfg key is the title. AutoMarkCategory is already a valid dictionary
        // here because static field initializers run before this static method, even though the
        // field is declared further down.
        foreach (string category in Categories.Order) {
            string title = Categories.Titles[category];
            AutoMarkCategory[category] = config.Bind("12 - Auto mark", title, true,
                "Auto mark searched " + title + " when you arrive.");
        }
        // Records which one-time upgrades this cfg has had. A new cfg starts at 0 and so passes
        // through every step below, in ascending order.
        ConfigEntry<int> version = config.Bind("10 - Debug", "SettingsVersion", 0,
            "Changes to settings already done for this cfg after an update. Leave it as it is.");
        // Upgrade to 2 moves a cfg still on View 0 to the detailed view 4, once. Because version
        // is written right after, a player who sets 0 again later keeps it. A fresh cfg already
        // defaults to 4, so nothing changes there.
        if (version.Value < 2) {
            if (TerrainView.Value == 0) {
                TerrainView.Value = 4;
                Plugin.Log?.LogInfo("map view set to Detailed, the new default (once after the update)");
            }
            version.Value = 2;
        }
        // Upgrade to 3 raises a RouteRefresh below 5 s to 5 s, once. Example: an old cfg at
        // version 0 with View 0 and RefreshSeconds 2 ends with View 4, RefreshSeconds 5 and
        // version 3. A fresh cfg at the default 5 s only gets its version bumped.
        if (version.Value < 3) {
            if (RouteRefresh.Value < 5f) {
                RouteRefresh.Value = 5f;
                Plugin.Log?.LogInfo("route follows every 5 s, the new default (once after the update)");
            }
            version.Value = 3;
        }
    }

    /// <summary>
    /// Shorthand for a float entry whose ConfigDescription carries an inclusive min to max range.
    /// Integer literals passed by callers convert to float.
    /// </summary>
    private static ConfigEntry<float> Number(ConfigFile config, string section, string key, float value, float min, float max, string description) =>
        config.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));


    /// <summary>
    /// Keyed by category, not by title. Declared after Bind but initialized with the class, so it
    /// exists when Bind fills it.
    /// </summary>
    internal static readonly Dictionary<string, ConfigEntry<bool>> AutoMarkCategory = [];
    /// <summary>
    /// Keyed by KindData.Key and filled only by BindKinds. A kind missing here reads as off in
    /// KindOn.
    /// </summary>
    internal static readonly Dictionary<string, ConfigEntry<bool>> LayerKind = [];

    /// <summary>
    /// Builds the cfg key from the category title and the kind. Quotes, brackets, equals signs,
    /// tabs and newlines become spaces, since BepInEx config keys cannot hold them. Example: a kind
    /// Troll's cave in a category titled Caves becomes Caves - Troll s cave.
    /// </summary>
    private static string KeyName(KindData kind) {
        string name = Categories.Titles[kind.Category] + " - " + kind.Kind;
        foreach (char bad in "=\n\t\"'[]") name = name.Replace(bad, ' ');
        return name;
    }

    // One toggle per kind, grouped by category, so the map can show any kind.
    internal static void BindKinds(System.Collections.Generic.IEnumerable<KindData> kinds) {
        // Does nothing before Bind has stored the config file. Kinds offered before then get no
        // toggles, and KindOn reports them off.
        if (_config is null) return;
        // Autosave is paused so binding many kinds writes the file once at the end, not once per
        // new entry. The earlier setting is restored afterwards.
        bool autoSave = _config.SaveOnConfigSet;
        _config.SaveOnConfigSet = false;
        foreach (KindData kind in kinds) {
            // Kinds already bound, whether in an earlier call or earlier in the same list, are
            // skipped. Calling again with a longer list therefore adds only the new ones, each
            // defaulting to off.
            if (LayerKind.ContainsKey(kind.Key)) continue;
            LayerKind[kind.Key] = _config.Bind("13 - Layer kinds", KeyName(kind), false,
                "Show every " + kind.Kind + " on the large map.");
        }
        _config.SaveOnConfigSet = autoSave;
        // Saved only when autosave was on before, matching what the separate binds would have
        // done.
        if (autoSave) _config.Save();
    }

    /// <summary>
    /// Unknown categories and categories whose toggle is off both give false.
    /// </summary>
    internal static bool AutoMarkFor(string category)
        => AutoMarkCategory.TryGetValue(category, out ConfigEntry<bool>? c) && c.Value;
    /// <summary>
    /// A kind without a toggle, such as one never passed to BindKinds, counts as hidden.
    /// </summary>
    internal static bool KindOn(KindData kind)
        => LayerKind.TryGetValue(kind.Key, out ConfigEntry<bool>? c) && c.Value;

    // Turn many kinds on and off with one config write.
    internal static void SetKinds(System.Collections.Generic.IEnumerable<KindData> kinds, bool on) {
        // Same batching as BindKinds. With autosave paused, each changed entry still raises its
        // SettingChanged event at once, but the file is written only once after the loop. If Bind
        // never ran, no toggles exist and the loop changes nothing.
        bool autoSave = _config is not null && _config.SaveOnConfigSet;
        if (_config is not null) _config.SaveOnConfigSet = false;
        foreach (KindData kind in kinds) {
            // Only entries whose value differs are written, and kinds without a toggle are
            // ignored. Turning on a list that is already half on touches only the other half.
            if (LayerKind.TryGetValue(kind.Key, out ConfigEntry<bool>? c) && c.Value != on)
                c.Value = on;
        }
        if (_config is not null) {
            _config.SaveOnConfigSet = autoSave;
            if (autoSave) _config.Save();
        }
    }

    /// <summary>
    /// A read-only holder for a value with no cfg entry. The primary constructor sets the readonly
    /// field once, and callers read it through .Value just as they read a ConfigEntry.
    /// </summary>
    internal sealed class Fixed<T>(T value) {
        internal readonly T Value = value;
    }
}
