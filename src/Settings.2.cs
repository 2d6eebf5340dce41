/*
 * Declares the mod's BepInEx settings as static fields and binds them to one ConfigFile, grouped
 * by section, each with a default, a description and, for most numbers, an accepted range. Bind
 * must run first. It fills the fixed entries, builds the per-ore and per-category auto-mark
 * switches, stores the file, and hooks five panel entries so that later changes call
 * Panel.ApplyStyle. Layer-kind switches are added afterwards by BindKinds, which needs that stored
 * file, and SetKinds changes many of them with one save. MapBudget picks a per-frame time budget
 * from the map mode, and the two lookups treat a missing entry as off.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimNavigator;

/// <summary>
/// All members are static, so there is one shared set of entries. The entry fields stay null until
/// Bind, or BindKinds for the layer kinds, has run, and reading a Value earlier throws a
/// NullReferenceException.
/// </summary>
internal static class Settings
{
    /// <summary>
    /// Each field gets its entry in Bind. The field name often differs from the key written to the
    /// file, and the Bind call for the field shows the real section and key.
    /// </summary>
    internal static ConfigEntry<bool> AutoMark;
    internal static ConfigEntry<bool> NearestPin;
    internal static ConfigEntry<bool> IncludeUnexplored;
    internal static ConfigEntry<bool> PortalsOn;
    internal static ConfigEntry<bool> SearchPins;
    internal static ConfigEntry<bool> ShareLocations;
    internal static ConfigEntry<bool> ShareNavigation;
    /// <summary>
    /// Stored under section Multiplayer, key RefreshSeconds. Four other entries use the same key in
    /// the Portals, Performance, Known world and Navigator sections, and only the section keeps
    /// them apart in the file.
    /// </summary>
    internal static ConfigEntry<float> SyncSeconds;
    internal static ConfigEntry<float> SyncTimeout;
    internal static ConfigEntry<int> SyncKilobytes;
    internal static ConfigEntry<bool> Beds;
    internal static ConfigEntry<bool> Vehicles;
    internal static ConfigEntry<bool> Tombstones;
    internal static ConfigEntry<bool> Tamed;
    internal static ConfigEntry<bool> Chests;
    internal static ConfigEntry<bool> Contents;
    internal static ConfigEntry<bool> CursorTerrain;
    /// <summary>
    /// Stored as Navigator/RefreshSeconds, clamped to 0.5 to 60 seconds.
    /// </summary>
    internal static ConfigEntry<float> RouteRefresh;
    internal static ConfigEntry<float> OffRouteMeters;
    internal static ConfigEntry<float> TeleportMeters;
    internal static ConfigEntry<float> RouteRebuildSeconds;
    internal static ConfigEntry<float> SearchWeight;
    internal static ConfigEntry<bool> MiniRoute;
    internal static ConfigEntry<bool> PortalLines;
    /// <summary>
    /// Stored as Portals/RefreshSeconds, with its range of 2 to 120 seconds given inline rather
    /// than through Number.
    /// </summary>
    internal static ConfigEntry<float> PortalSeconds;
    /// <summary>
    /// An int in 0 to 5000, default 25, where 0 is the special value that switches the per-category
    /// marker limit off.
    /// </summary>
    internal static ConfigEntry<int> MaxPins;
    internal static ConfigEntry<int> ClusterPixels;
    internal static ConfigEntry<bool> ShowUnexplored;
    /// <summary>
    /// The default per-frame budget. MapBudget returns it whenever the large map is not open.
    /// </summary>
    internal static ConfigEntry<float> SliceMilliseconds;
    internal static ConfigEntry<float> ArrivalSeconds;
    internal static ConfigEntry<float> RefreshSeconds;
    internal static ConfigEntry<float> ScrollSpeed;
    internal static ConfigEntry<float> Opacity;
    internal static ConfigEntry<bool> ClickSounds;
    internal static ConfigEntry<bool> GameLook;
    internal static ConfigEntry<float> PanelScale;
    internal static ConfigEntry<float> DotOpacity;
    internal static ConfigEntry<float> DotSize;
    internal static ConfigEntry<float> KnownSize;
    internal static ConfigEntry<bool> TypeIcons;
    internal static ConfigEntry<bool> Labels;
    /// <summary>
    /// An int code kept to 0, 1 or 2 by its range. A stored 5 is clamped to 2.
    /// </summary>
    internal static ConfigEntry<int> SpawnFilter;
    internal static ConfigEntry<float> FogTint;
    /// <summary>
    /// An int code kept to 0 through 3 by its range, default 0.
    /// </summary>
    internal static ConfigEntry<int> TerrainView;
    internal static ConfigEntry<bool> Detail;
    internal static ConfigEntry<float> DetailMilliseconds;
    internal static ConfigEntry<bool> Contours;
    internal static ConfigEntry<float> ContourMeters;
    internal static ConfigEntry<bool> ContourAuto;
    internal static ConfigEntry<bool> Mist;
    internal static ConfigEntry<bool> Shallows;
    internal static ConfigEntry<bool> Steepness;
    internal static ConfigEntry<bool> AshlandsHeat;
    internal static ConfigEntry<float> BoatDangerDepth;
    internal static ConfigEntry<float> BoatWarningDepth;
    internal static ConfigEntry<float> CellMeters;
    internal static ConfigEntry<float> SampleMeters;
    /// <summary>
    /// Stored as Navigator/SliceMilliseconds, a separate entry from Performance/SliceMilliseconds,
    /// which the SliceMilliseconds field holds.
    /// </summary>
    internal static ConfigEntry<float> RouteBudget;
    internal static ConfigEntry<float> MaxSlope;
    internal static ConfigEntry<float> SlopePenalty;
    internal static ConfigEntry<float> WalkSpeed;
    internal static ConfigEntry<float> SwimSpeed;
    internal static ConfigEntry<float> SwimRisk;
    internal static ConfigEntry<float> WadeDepth;
    internal static ConfigEntry<float> SailSpeed;
    internal static ConfigEntry<float> ShipDraft;
    internal static ConfigEntry<float> ShipMeters;
    internal static ConfigEntry<float> SailBias;
    internal static ConfigEntry<float> DangerPenalty;
    internal static ConfigEntry<bool> UseShip;
    internal static ConfigEntry<bool> RoutePortals;
    internal static ConfigEntry<bool> CarryingOre;
    internal static ConfigEntry<bool> UseWind;
    internal static ConfigEntry<bool> MoreBoats;
    internal static ConfigEntry<bool> LoadedTerrain;
    internal static ConfigEntry<bool> SpeedyPaths;
    internal static ConfigEntry<bool> RememberedWorld;
    internal static ConfigEntry<bool> DetailedStructures;
    /// <summary>
    /// Stored under key BiomeDanger as an int from 0 to 3, default 1.
    /// </summary>
    internal static ConfigEntry<int> Danger;
    /// <summary>
    /// Only 1 or 2 are accepted, default 1. There is no zero value, so a stored 0 is clamped to 1.
    /// </summary>
    internal static ConfigEntry<int> BoatSource;
    /// <summary>
    /// Free text under key ShipSpeeds, default empty. Bind sets no range or format check on it, so
    /// the string is kept exactly as written in the file.
    /// </summary>
    internal static ConfigEntry<string> ShipSpeedList;
    internal static ConfigEntry<string> BuildShip;
    internal static ConfigEntry<float> BuildSeconds;
    internal static ConfigEntry<float> ExtraBoatSeconds;
    internal static ConfigEntry<float> LandmarkWeight;
    internal static ConfigEntry<float> CorridorWeight;
    internal static ConfigEntry<float> MaxSwim;
    internal static ConfigEntry<float> JumpSlope;
    internal static ConfigEntry<float> JumpMeters;
    /// <summary>
    /// Returned by MapBudget in place of SliceMilliseconds while the large map is open.
    /// </summary>
    internal static ConfigEntry<float> MapMilliseconds;
    /// <summary>
    /// An int node limit from 5000 to 500000, default 160000.
    /// </summary>
    internal static ConfigEntry<int> MaxNodes;
    internal static ConfigEntry<bool> SeaHazards;
    internal static ConfigEntry<bool> Ore;
    internal static ConfigEntry<bool> SpawnSafe;
    internal static ConfigEntry<float> KnownRefresh;
    internal static ConfigEntry<float> HazardClearance;
    /// <summary>
    /// Filled by Bind with one entry per ore name, keyed by that name as written, for example
    /// OreTypes["Iron"].
    /// </summary>
    internal static readonly Dictionary<string, ConfigEntry<bool>> OreTypes = new();
    /// <summary>
    /// The dictionary key is the category, but the file key is the category's title. Read through
    /// AutoMarkFor, so a category that was never bound counts as off.
    /// </summary>
    internal static readonly Dictionary<string, ConfigEntry<bool>> AutoMarkCategory = new();
    /// <summary>
    /// Keyed by KindData.Key and filled only by BindKinds. KindOn reads it and SetKinds writes it.
    /// It stays empty until BindKinds runs after Bind.
    /// </summary>
    internal static readonly Dictionary<string, ConfigEntry<bool>> LayerKind = new();

    /// <summary>
    /// The file passed to Bind, kept so BindKinds and SetKinds can add entries and control saving
    /// later. It is null until Bind runs.
    /// </summary>
    private static ConfigFile _config;

    /// <summary>
    /// Call this once with the plugin's config file before reading any field. A key already present
    /// in the file keeps its stored value and the default here applies only to new keys. Numbers
    /// outside an AcceptableValueRange are clamped into it.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        // Stored before any binding. While it is null, BindKinds returns at once, and SetKinds
        // finds no layer entries to change.
        _config = config;
        ShareLocations = config.Bind("Multiplayer", "ShareLocations", true,
            "When hosting, share the world's location list with requesting Navigator players. Does not share personal pins, exploration or completion marks.");
        ShareNavigation = config.Bind("Multiplayer", "ShareNavigation", true,
            "When hosting, also share portal endpoints and ship positions with requesting Navigator players. Does not share inventories.");
        // Number wraps the float range in a ConfigDescription. A value outside 10 to 600 seconds
        // is clamped, so 5 becomes 10 and 900 becomes 600.
        SyncSeconds = Number(config, "Multiplayer", "RefreshSeconds", 60f, 10f, 600f,
            "How often a supported host is asked for changed locations and navigation objects.");
        SyncTimeout = Number(config, "Multiplayer", "TimeoutSeconds", 15f, 5f, 120f,
            "How long a guest waits without data before showing limited mode. Local routes remain usable.");
        // Int entries build their range directly, because Number handles only floats. A stored 300
        // is clamped to 240.
        SyncKilobytes = config.Bind("Multiplayer", "KilobytesPerFrame", 48,
            new ConfigDescription("Host transfer budget shared by all requesting players, in kilobytes per frame.", new AcceptableValueRange<int>(24, 240)));

        AutoMark = config.Bind("Done", "AutoMark", true,
            "Mark a location done when you arrive at it. Only kinds you searched are marked, and only the categories switched on under Auto mark.");
        NearestPin = config.Bind("Pins", "NearestPin", true,
            "Drop a temporary pin on the nearest result and center the map on it.");
        IncludeUnexplored = config.Bind("Search", "IncludeUnexplored", true,
            "The nearest search also finds places you have not found yet. Off: only places in explored parts of the map.");
        PortalsOn = config.Bind("Portals", "Enabled", true,
            "Search your portals by their name. Off by default, nothing is read while it is off.");
        SearchPins = config.Bind("Pins", "SearchPins", false,
            "Include saved personal map pins in Find and the World overview. The game's existing pin display stays available.");
        PortalLines = config.Bind("Portals", "Lines", false,
            "Draw your portals and a line between portals that share a name on the large map. Needs Enabled.");
        // The range is written inline here and does the same as a Number call with 2 and 120.
        PortalSeconds = config.Bind("Portals", "RefreshSeconds", 5f,
            new ConfigDescription("How often the portal list is read while the panel is open.", new AcceptableValueRange<float>(2f, 120f)));
        // The range starts at 0 so that the switch-off value stays allowed. Values above 5000 are
        // clamped.
        MaxPins = config.Bind("Layers", "MaxPins", 25,
            new ConfigDescription("The most single markers drawn per category (and per known object family) on the large map, the ones nearest to you are kept. Groups of places are drawn as numbered circles and are not counted. 0 switches the limit off.", new AcceptableValueRange<int>(0, 5000)));
        ClusterPixels = config.Bind("Layers", "ClusterPixels", 30,
            new ConfigDescription("Places closer together than this many screen pixels are drawn as one numbered circle. Zoom in to see them apart.", new AcceptableValueRange<int>(12, 120)));
        ShowUnexplored = config.Bind("Overview", "ShowUnexplored", false,
            "Show the terrain of unexplored parts on the large map and in the overview. It does not change your explored map. It spoils exploring.");
        SliceMilliseconds = config.Bind("Performance", "SliceMilliseconds", 1f,
            new ConfigDescription("The most time a frame spends building the world index when a world loads.", new AcceptableValueRange<float>(0.2f, 5f)));
        // Read indirectly through MapBudget, which chooses between this entry and
        // SliceMilliseconds.
        MapMilliseconds = Number(config, "Performance", "MapMilliseconds", 4f, 1f, 10f,
            "The most time a frame spends building map overlays and reading known objects while the large map is open.");

        ArrivalSeconds = config.Bind("Performance", "ArrivalSeconds", 2f,
            new ConfigDescription("How often the arrival check for auto mark runs.", new AcceptableValueRange<float>(0.5f, 10f)));
        RefreshSeconds = config.Bind("Performance", "RefreshSeconds", 5f,
            new ConfigDescription("How often the open panel refreshes its numbers and the overview dots.", new AcceptableValueRange<float>(1f, 30f)));
        ScrollSpeed = Number(config, "Panel", "ScrollSpeed", 120f, 20f, 400f, "List scroll distance per mouse wheel step.");
        Opacity = Number(config, "Panel", "Opacity", 0.78f, 0.3f, 0.95f, "Panel cover opacity. The map remains visible through it.");
        DotOpacity = Number(config, "Layers", "DotOpacity", 0.88f, 0.4f, 1f,
            "Opacity of the muted map markers.");
        DotSize = Number(config, "Layers", "DotSize", 5f, 3f, 14f,
            "Radius of single map markers in screen pixels.");
        KnownSize = Number(config, "Layers", "ObjectSize", 7f, 3f, 14f,
            "Radius of known object markers (ore, sea rocks, beds, ships, tombstones, tamed animals, containers) in screen pixels.");
        TypeIcons = config.Bind("Layers", "TypeIcons", true,
            "Use small type symbols instead of plain dots. Groups remain numbered.");
        Labels = config.Bind("Layers", "Labels", false,
            "Show names next to individual location markers when zoomed in.");
        // The int code is clamped to 0 through 2, default 0 for all locations.
        SpawnFilter = config.Bind("Layers", "SpawnFilter", 0,
            new ConfigDescription("0 all locations, 1 generated locations, 2 not yet generated. This is separate from explored terrain.", new AcceptableValueRange<int>(0, 2)));
        FogTint = Number(config, "Overview", "FogTint", 0.3f, 0.05f, 0.65f,
            "Transparent shade over personally unexplored terrain when ShowUnexplored is on.");
        // The view code is clamped to 0 through 3, default 0.
        TerrainView = config.Bind("Terrain", "View", 0,
            new ConfigDescription("0 native terrain, 1 biome colors, 2 shaded height above sea level, 3 detailed terrain with hillshade, forests and shores.", new AcceptableValueRange<int>(0, 3)));
        Detail = config.Bind("Terrain", "Detail", true,
            "Draw the large map's current view at screen resolution with smooth heights, so contours are continuous lines and views stay sharp when zoomed in.");
        DetailMilliseconds = Number(config, "Terrain", "DetailMilliseconds", 3f, 1f, 10f,
            "Time per frame spent drawing the detailed view after the map stops moving.");
        Contours = config.Bind("Terrain", "Contours", true,
            "Draw elevation contours on land. Zoom in for detail.");
        ContourMeters = Number(config, "Terrain", "ContourMeters", 20f, 5f, 100f,
            "Vertical interval between contour lines. Every fifth line is stronger.");
        ContourAuto = config.Bind("Terrain", "ContourAuto", true,
            "Use 10 m and then 5 m contours when zoomed in, never coarser than ContourMeters.");
        Mist = config.Bind("Terrain", "Mist", false,
            "Show natural Mistlands mist, reduced around loaded clearing sources at ground level. Distant sources and mist particles are unavailable. Map resolution limits small clearings.");
        Shallows = config.Bind("Sailing", "Shallows", false,
            "Mark shallow water red below DangerDepth and yellow below WarningDepth. Uses base terrain, not waves or constructed obstacles.");
        Steepness = config.Bind("Terrain", "Steepness", false,
            "Shade steep terrain light or dark violet using the map height texture.");
        AshlandsHeat = config.Bind("Sailing", "AshlandsHeat", true,
            "Tint boiling Ashlands water magenta and lava orange, inside the world's edge only.");
        BoatDangerDepth = Number(config, "Sailing", "DangerDepth", 1.5f, 0.2f, 10f,
            "Depth in meters below which shallow water is red.");
        BoatWarningDepth = Number(config, "Sailing", "WarningDepth", 3f, 0.5f, 15f,
            "Depth in meters below which shallow water is yellow.");
        CellMeters = Number(config, "Navigator", "CellMeters", 24f, 12f, 64f,
            "Route search grid spacing in meters. Smaller grids take longer.");
        SampleMeters = Number(config, "Navigator", "SampleMeters", 6f, 2f, 8f,
            "Maximum distance between terrain checks along a route edge.");
        // Same key name as the Performance entry, but in section Navigator, so it is a separate
        // value with its own 0.5 to 5 range.
        RouteBudget = Number(config, "Navigator", "SliceMilliseconds", 2f, 0.5f, 5f,
            "Route calculation time budget per frame. One terrain check may exceed it.");
        MaxSlope = Number(config, "Navigator", "MaxSlopeDegrees", 38f, 20f, 60f,
            "Maximum sampled ground slope in either route mode. The player slides on ground steeper than 38 degrees.");
        SlopePenalty = Number(config, "Navigator", "SlopePenalty", 5f, 0f, 20f,
            "Comfortable mode penalty for steep ground.");
        WalkSpeed = Number(config, "Navigator", "WalkMetersPerSecond", 4f, 0.5f, 12f,
            "Assumed ground travel speed for the approximate time.");
        SwimSpeed = Number(config, "Navigator", "SwimMetersPerSecond", 2f, 0.5f, 6f,
            "Swimming speed. The game swims only where water is deeper than WadeDepth.");
        SwimRisk = Number(config, "Navigator", "SwimPenalty", 5f, 1f, 20f,
            "Swimming time is multiplied by this, because swimming drains stamina. Long swims are warned about.");
        WadeDepth = Number(config, "Navigator", "WadeDepth", 2f, 0.5f, 4f,
            "Water shallower than this is waded at walking pace with a small penalty.");
        SailSpeed = Number(config, "Navigator", "SailMetersPerSecond", 7f, 1f, 20f,
            "Assumed sailing speed of a ship. A raft is capped at 3. An estimate, wind is ignored.");
        ShipDraft = Number(config, "Navigator", "ShipDraft", 1f, 0.3f, 4f,
            "Water depth a ship needs. Shallower water is avoided when sailing.");
        UseShip = config.Bind("Navigator", "UseShip", true,
            "Routes may sail. BoatSource chooses a boat built at the shore or your nearest known ship.");
        // The range of 1 to 2 leaves no value for "no boat". Whether sailing happens at all is a
        // separate switch, UseShip.
        BoatSource = config.Bind("Navigator", "BoatSource", 1,
            new ConfigDescription("1 a boat is built at the best shore (you can build one anywhere), 2 the route walks to your nearest known ship within ShipMeters and sails from there. Aboard a ship, that ship is used.", new AcceptableValueRange<int>(1, 2)));
        MoreBoats = config.Bind("Navigator", "MoreBoats", false,
            "Off: one sailing leg a trip. On: more legs, each with a boat built at a shore. The second boat costs only its build time, every later one ExtraBoatSeconds more.");
        BuildSeconds = Number(config, "Navigator", "BuildBoatSeconds", 60f, 0f, 600f,
            "Time counted for building a boat at the shore, including fetching materials.");
        ExtraBoatSeconds = Number(config, "Navigator", "ExtraBoatSeconds", 120f, 0f, 1800f,
            "Extra time counted for every boat after the second when MoreBoats is on.");
        LoadedTerrain = config.Bind("Navigator", "LoadedTerrain", false,
            "Work in progress. In loaded areas the route reads the real ground (your terraforming included) and avoids rocks and trees, and searches again when a zone on the route loads. Off uses only the generated world.");
        DetailedStructures = config.Bind("Navigator", "DetailedStructures", false,
            "Work in progress. Detailed routes also read your buildings: floors, walls, stairs and doors, with the fine way through a base. It may fail inside buildings.");
        RememberedWorld = config.Bind("Navigator", "RememberedWorld", false,
            "Detailed routes also use remembered buildings, rocks and terraforming outside the loaded area. Off: outside the loaded area routes work like Fast. Experimental, slower.");
        SpeedyPaths = config.Bind("Navigator", "SpeedyPaths", true,
            "With the SpeedyPaths mod installed, Detailed routes count its faster walking on paths and built floors in the loaded area.");
        // A plain string with no accepted-value list, so any name, including one that matches
        // nothing, is stored unchanged.
        BuildShip = config.Bind("Navigator", "BuildShip", "Karve",
            "The kind of boat you build at the shore (Raft, Karve, VikingShip, or a name from ShipSpeeds). A known ship of yours nearby sets the kind instead.");
        ShipSpeedList = config.Bind("Navigator", "ShipSpeeds", "",
            "Speeds of ships from other mods as Name=paddle/low/high in m/s, separated by commas, for example WarShip=3/5/10. Low is full sail in a light wind, high in a full wind. Unlisted ships sail like a longship.");
        UseWind = config.Bind("Navigator", "UseWind", true,
            "Routes plan sailing with the predicted wind, from the game's own wind clock.");
        MaxSwim = Number(config, "Navigator", "MaxSwimMeters", 35f, 0f, 1000f,
            "The longest unbroken swim a route may hold. 0 is no limit.");
        JumpSlope = Number(config, "Navigator", "JumpSlopeDegrees", 50f, 20f, 70f,
            "A bank steeper than MaxSlopeDegrees but at most this steep is jump-run up or slid down when it is short (JumpMeters).");
        JumpMeters = Number(config, "Navigator", "JumpMeters", 12f, 0f, 30f,
            "The longest unbroken steep stretch a route may jump-run, at three times the walking time. 0 turns jumping off.");
        RoutePortals = config.Bind("Navigator", "UsePortals", true,
            "Routes may use your known portal pairs (portals with the same name).");
        CarryingOre = config.Bind("Navigator", "CarryingOre", false,
            "You carry ore or other items that cannot go through portals, so routes do not use portals.");
        ShipMeters = Number(config, "Navigator", "ShipMeters", 3000f, 200f, 10000f,
            "A ship farther than this from you is not used for the route.");
        SailBias = Number(config, "Navigator", "SailBias", 1f, 0.6f, 1.6f,
            "Foot or sail. Below 1 prefers sailing, above 1 prefers walking.");
        // The int code is clamped to 0 through 3. BiomeDangerPenalty is documented as applying at
        // level 1.
        Danger = config.Bind("Navigator", "BiomeDanger", 1,
            new ConfigDescription("0 off, 1 avoid biomes harder than the destination's, 2 never walk through them, 3 avoid biomes past your progress (bosses beaten). Sailing past them is fine.", new AcceptableValueRange<int>(0, 3)));
        DangerPenalty = Number(config, "Navigator", "BiomeDangerPenalty", 4f, 1f, 20f,
            "Walking time in a harder biome is multiplied by this when BiomeDanger is 1.");
        // The node limit is clamped to 5000 through 500000.
        MaxNodes = config.Bind("Navigator", "MaxNodes", 160000,
            new ConfigDescription("Search node limit. An incomplete search is reported as a partial route, never as arrival.", new AcceptableValueRange<int>(5000, 500000)));
        SeaHazards = config.Bind("Sailing", "SeaHazards", false,
            "Show known offshore rocks and ice from generated areas. Undiscovered objects outside the client's world data are unavailable.");
        Ore = config.Bind("Known world", "Ore", false,
            "Show known ore deposits from generated areas. This does not predict deposits in ungenerated areas.");
        SpawnSafe = config.Bind("Known world", "SpawnSafe", false,
            "Show where enemies cannot spawn, from the game's PlayerBase areas. Loaded areas are read live with any mod changes, others use the radius last seen on a loaded object of the same kind.");
        KnownRefresh = Number(config, "Known world", "RefreshSeconds", 60f, 5f, 300f,
            "Minimum interval between sliced scans of the world's objects while the large map is open and known-object layers are on. Each scan spends up to SliceMilliseconds a frame.");
        HazardClearance = Number(config, "Navigator", "HazardClearance", 12f, 3f, 60f,
            "Extra clearance around known sea rocks and ice. Unknown offshore spires still require attention.");
        // Attached only after ScrollSpeed has been bound, because subscribing on the still-null
        // field would throw. The value loaded from the file during Bind does not raise the
        // handler; only later changes do.
        ScrollSpeed.SettingChanged += (_, _) => Panel.ApplyStyle();
        Beds = config.Bind("Known world", "Beds", false, "Show known beds and their owners.");
        Vehicles = config.Bind("Known world", "Vehicles", false,
            "Show known ships and carts. Leave off if another mod already shows them.");
        Tombstones = config.Bind("Known world", "Tombstones", false, "Show known player tombstones and their owners.");
        Tamed = config.Bind("Known world", "Tamed", false,
            "Show known tamed creatures and their names. Distant positions can be stale.");
        Chests = config.Bind("Known world", "Chests", false,
            "Show known player-built containers. This does not open or modify inventories.");
        Contents = config.Bind("Known world", "Contents", false,
            "Read available container contents for Find search and inspection. Only data already available to this client is used.");
        // Binds a fixed list of six ore names in section Ore types, each switched on by default.
        foreach (string ore in new[] { "Copper", "Tin", "Silver", "Obsidian", "Iron", "Flametal" })
        {
            // The file key is the ore name as written, while the description uses the lower-case
            // form, for example "Include known iron deposits…".
            OreTypes[ore] = config.Bind("Ore types", ore, true,
                "Include known " + ore.ToLowerInvariant() + " deposits when the ore layer is on.");
        }
        CursorTerrain = config.Bind("Terrain", "CursorReadout", true,
            "Show map cursor coordinates, ground height above sea level and water depth.");
        // Clamped to 0.5 through 60 seconds, default 1 second.
        RouteRefresh = Number(config, "Navigator", "RefreshSeconds", 1f, 0.5f, 60f,
            "How often the route follows you. Each update only trims the line behind you, a new search runs only off the route or after a teleport. No world generation is requested.");
        MiniRoute = config.Bind("Navigator", "MinimapRoute", true,
            "Draw the route on the small map in the corner as well as on the large map.");
        OffRouteMeters = Number(config, "Navigator", "OffRouteMeters", 25f, 10f, 300f,
            "Distance from the route line that makes the route recalculate from where you are.");
        TeleportMeters = Number(config, "Navigator", "TeleportMeters", 100f, 30f, 1000f,
            "A jump this far between two route updates counts as a teleport and recalculates the route.");
        RouteRebuildSeconds = Number(config, "Navigator", "RebuildSeconds", 180f, 30f, 1800f,
            "The kept search behind the route is rebuilt from scratch after this many seconds, in case the world changed.");
        // Clamped to 1 through 3. 1 is the exact search and larger values head more directly for
        // the goal.
        SearchWeight = Number(config, "Navigator", "SearchWeight", 1.5f, 1f, 3f,
            "How strongly the route search heads straight for the goal before the landmark tables are ready. 1 is the exact best route, 1.5 measured at most 4.6 percent longer.");
        LandmarkWeight = Number(config, "Navigator", "LandmarkWeight", 1.2f, 1f, 3f,
            "The search weight once the landmark tables are built (a few seconds after a world loads). 1.2 measured at most 1.9 percent longer with half the work of 1.5.");
        CorridorWeight = Number(config, "Navigator", "CorridorWeight", 1f, 1f, 3f,
            "The search weight inside the corridor of a long route. 1 finds the best route the corridor holds.");
        // Opacity, ClickSounds, GameLook and PanelScale get the same handler as ScrollSpeed, each
        // attached right after its own Bind, so five entries in all re-run Panel.ApplyStyle on
        // change.
        Opacity.SettingChanged += (_, _) => Panel.ApplyStyle();
        ClickSounds = config.Bind("Panel", "ClickSounds", true,
            "Play the game's menu click sound on ValheimNavigator buttons.");
        ClickSounds.SettingChanged += (_, _) => Panel.ApplyStyle();
        GameLook = config.Bind("Panel", "GameLook", true,
            "Use the game's own inventory window and button images for the panel. Off gives the flat dark look.");
        GameLook.SettingChanged += (_, _) => Panel.ApplyStyle();
        // 0 is the special value in a 0 to 3 range. Any other value is used as a scale factor, so
        // 1.5 scales the panel by one and a half.
        PanelScale = Number(config, "Panel", "Scale", 0f, 0f, 3f,
            "Panel size. 0 fits the panel to the height of the map window, other values scale the panel by that factor.");
        PanelScale.SettingChanged += (_, _) => Panel.ApplyStyle();
        // Runs last in Bind. Categories.Titles must hold every name in Categories.Order, otherwise
        // the indexer throws and this loop stops, with all earlier entries already bound.
        foreach (string category in Categories.Order)
        {
            string title = Categories.Titles[category];
            // Each switch is stored under its title in section Auto mark, default on, but the
            // dictionary is keyed by the category name that AutoMarkFor receives.
            AutoMarkCategory[category] = config.Bind("Auto mark", title, true,
                "Auto mark searched " + title + " when you arrive.");
        }
    }

    /// <summary>
    /// Evaluated on each read. With Minimap.instance present and in Large mode it returns
    /// MapMilliseconds (default 4); otherwise, including before any minimap exists, it returns
    /// SliceMilliseconds (default 1).
    /// </summary>
    internal static float MapBudget =>
        Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large
            ? MapMilliseconds.Value
            : SliceMilliseconds.Value;

    /// <summary>
    /// Binds a float with a clamping range so every numeric setting is declared in one line. For
    /// example, min 10 and max 600 turn a stored 5 into 10.
    /// </summary>
    private static ConfigEntry<float> Number(ConfigFile config, string section, string key, float value,
        float min, float max, string description)
    {
        return config.Bind(section, key, value,
            new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
    }

    /// <summary>
    /// Builds the file key for a layer kind as the category title, a dash and the kind. Characters
    /// that a BepInEx config key cannot hold are replaced with spaces.
    /// </summary>
    private static string KeyName(KindData kind)
    {
        // Categories.Titles must contain kind.Category, otherwise the indexer throws
        // KeyNotFoundException.
        string title = Categories.Titles[kind.Category] + " - " + kind.Kind;
        // Each listed character becomes a space, so a kind named "Tar=Pit" ends its key in "Tar
        // Pit", and "Camp[2]" becomes "Camp 2 ".
        foreach (char c in new[] { '=', '\n', '\t', '"', '\'', '[', ']' }) title = title.Replace(c, ' ');
        return title;
    }

    /// <summary>
    /// Adds an off-by-default switch in section Layer kinds for each kind not yet known. It can be
    /// called again with more kinds, and existing entries are left as they are.
    /// </summary>
    internal static void BindKinds(System.Collections.Generic.IEnumerable<KindData> kinds)
    {
        // Without Bind there is no file, so nothing is added and KindOn keeps returning false for
        // every kind.
        if (_config == null) return;
        // With SaveOnConfigSet on, BepInEx writes the file whenever a new entry is bound. Turning
        // it off for the loop and saving once afterwards writes the file one time for the whole
        // batch.
        bool save = _config.SaveOnConfigSet;
        _config.SaveOnConfigSet = false;
        foreach (KindData kind in kinds)
        {
            // Skips duplicate keys, both within one call and across calls, so a kind listed twice
            // gets a single entry.
            if (LayerKind.ContainsKey(kind.Key)) continue;
            // Stored under a readable KeyName key but indexed by kind.Key, so lookups never depend
            // on the title text.
            LayerKind[kind.Key] = _config.Bind("Layer kinds", KeyName(kind), false,
                "Show every " + kind.Kind + " on the large map.");
        }
        // Restores the flag as it was before. If saving was already off, the new entries are not
        // written here.
        _config.SaveOnConfigSet = save;
        if (save) _config.Save();
    }

    /// <summary>
    /// Returns false both for an unknown category and for a switched-off one. A category is only
    /// marked when Bind created its entry and that entry is on.
    /// </summary>
    internal static bool AutoMarkFor(string category)
    {
        return AutoMarkCategory.TryGetValue(category, out ConfigEntry<bool> entry) && entry.Value;
    }

    /// <summary>
    /// A kind that BindKinds has not registered reads as off. Registered kinds start off, so this
    /// returns true only after the switch is set.
    /// </summary>
    internal static bool KindOn(KindData kind)
    {
        return LayerKind.TryGetValue(kind.Key, out ConfigEntry<bool> entry) && entry.Value;
    }

    // Write a batch of switches to the file once, not once per switch.
    internal static void SetKinds(IEnumerable<KindData> kinds, bool on)
    {
        // When Bind has not run, saving counts as off and the flag is left alone. LayerKind is
        // also empty in that case, so the loop changes nothing.
        bool save = _config != null && _config.SaveOnConfigSet;
        if (_config != null) _config.SaveOnConfigSet = false;
        foreach (KindData kind in kinds)
        {
            // Kinds without an entry are skipped rather than created. Entries already at the
            // requested value are not assigned, so only real changes are set.
            if (LayerKind.TryGetValue(kind.Key, out ConfigEntry<bool> entry) && entry.Value != on) entry.Value = on;
        }
        // Restores the earlier flag and, if it was on, writes all changed switches in a single
        // save.
        if (_config != null)
        {
            _config.SaveOnConfigSet = save;
            if (save) _config.Save();
        }
    }
}
