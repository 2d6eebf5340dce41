/*
 * Plans and follows one route at a time from the local player to a chosen destination. SetTarget
 * stores the goal, and Start or Recalculate call Calculate, which builds NavOptions from settings,
 * the nearest ship, wind, portal pairs and an optional corridor, then gives a NavSearch a closure
 * that samples terrain from loaded zones, a remembered cache or the world generator. Tick runs
 * every frame in a fixed order. It advances the search in budgeted slices and publishes a finished
 * route as the displayed one. It refines the route's ends near buildings with local plans, keeps
 * the remembered cache updated, and on a timer calls Follow, which trims the route, detects
 * arrival or starts a new search. All state is shared in static fields, and Summary and
 * ShortSummary turn that state into text for the panel.
 */
namespace ValheimNavigator;

using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Every member is static, so there is one target, one running search and one displayed route for
/// the whole game session.
/// </summary>
internal static class Navigator
{
    /// <summary>
    /// The newest search, which may still be running or may have been cancelled, and which Summary
    /// describes.
    /// </summary>
    internal static NavSearch Search;
    /// <summary>
    /// The last finished search that produced points, which is drawn and followed; it stays in
    /// place while a newer Search runs, so the old route remains visible until the new one replaces
    /// it.
    /// </summary>
    static NavSearch _display;
    /// <summary>
    /// Feeds NavOptions.Comfortable and is part of RouteKey, so toggling it makes the kept tree
    /// unusable and forces a full search.
    /// </summary>
    internal static bool Comfortable;
    /// <summary>
    /// Null means no target: Start and Calculate then only set Problem. A y above 0.1 is used as
    /// the floor height by the destination local plan.
    /// </summary>
    internal static Vector3? Destination;
    internal static string Name = "Pick a place in Find, or click the World map.";
    /// <summary>
    /// When set, Summary returns this text alone and nothing else.
    /// </summary>
    internal static string Problem;
    /// <summary>
    /// The generator captured by Calculate; Tick clears everything once the game's instance differs
    /// from it or the player is gone.
    /// </summary>
    static WorldGenerator _world;
    /// <summary>
    /// Makes the finish log line in Tick appear once per Calculate, since Search.Finished stays
    /// true on later ticks.
    /// </summary>
    static bool _reported;
    /// <summary>
    /// True while KnownWorld is busy reading hazards; Tick then runs Calculate(true) as soon as it
    /// is idle.
    /// </summary>
    static bool _waiting;
    /// <summary>
    /// True while following; Tick calls Follow every RouteRefresh seconds once the search has
    /// finished.
    /// </summary>
    static bool _running;
    /// <summary>
    /// Marks a search started by Follow rather than by the player, which only changes Summary's
    /// wording.
    /// </summary>
    static bool _automatic;
    static float _next;
    /// <summary>
    /// The KnownWorld.HazardVersion the kept tree was built with; a different version forces a
    /// fresh search.
    /// </summary>
    static int _hazards;
    /// <summary>
    /// The tree of the last full search, reused by Calculate(false) to reroute from a new start
    /// without searching again.
    /// </summary>
    static NavTree _tree;
    static float _treeBuilt;
    /// <summary>
    /// The player position at the last Calculate or Follow; a move longer than TeleportMeters
    /// between two Follow calls counts as a teleport.
    /// </summary>
    static Vector3? _last;
    internal static int Reroutes;
    internal static int Trims;
    internal static NavSearch Visible => _display;
    /// <summary>
    /// How many searches were started because a zone on the route finished loading.
    /// </summary>
    internal static int ZoneReroutes;
    /// <summary>
    /// Earliest time the zone check in Follow may trigger again, so loading zones cause at most one
    /// search every ZoneRerouteSeconds.
    /// </summary>
    static float _zoneNext;
    const float ZoneRerouteSeconds = 5f;
    /// <summary>
    /// Zones already settled when the displayed route was published; only zones outside this set
    /// count as newly loaded.
    /// </summary>
    static HashSet<long> _zonesSeen = new HashSet<long>();
    /// <summary>
    /// First time each zone was seen loaded, keyed by ZoneKey; the entry is dropped when the zone
    /// unloads, so a reload restarts the settle clock.
    /// </summary>
    static readonly Dictionary<long, float> _zoneLoadedAt = new Dictionary<long, float>();
    const float ZoneSettleSeconds = 3f;

    /// <summary>
    /// Knee and Head bound the body capsule tested above a floor, and Body is its radius and also
    /// the height a solid must rise above the floor before it is checked.
    /// </summary>
    const float Knee = 0.6f;
    const float Head = 1.8f;
    const float Body = 0.3f;
    /// <summary>
    /// A solid whose top is at most this far above the floor is stood on, and a taller one blocks
    /// the sample.
    /// </summary>
    const float StepUp = 1f;
    /// <summary>
    /// Radius around the start that Abstraction.Allow opens inside the corridor when loaded terrain
    /// is read.
    /// </summary>
    const float LoadedMeters = 192f;
    /// <summary>
    /// Radius around the start, the goal and each portal end inside which solids neither block
    /// samples nor count as walls, so those points cannot end up inside an obstacle.
    /// </summary>
    const float KeepOpen = 26f;
    /// <summary>
    /// Radius around the start, and the goal when remembered data is on, inside which path speed
    /// bonuses are applied.
    /// </summary>
    const float PathMeters = 260f;
    /// <summary>
    /// Sample counters for the log line; Calculate resets them for each full search.
    /// </summary>
    internal static int LoadedSamples;
    internal static int SolidSamples;
    internal static int BlockedSamples;
    internal static int PathSamples;
    internal static long LoadedTicks;
    /// <summary>
    /// Set when a sample that the generator places more than 0.5 m under water turns out to be dry
    /// in loaded or remembered data; while it is set the landmark bound returns 0.
    /// </summary>
    internal static bool DryWater;
    internal static int RememberedSamples;
    internal static int WallSteps;
    /// <summary>
    /// How far along the route from the player the start local plan reaches, and how far back from
    /// the route's end the destination plan starts.
    /// </summary>
    const float LocalMeters = 60f;
    /// <summary>
    /// Built counts pieces within BuiltRadius and needs BuiltPieces of them before a local plan is
    /// made.
    /// </summary>
    const float BuiltRadius = 30f;
    const int BuiltPieces = 4;
    /// <summary>
    /// The route the queued local plans will edit; they are dropped if the displayed route changes.
    /// </summary>
    static NavSearch _localFor;
    internal static int LocalRefines;
    /// <summary>
    /// Earliest times for the next zone snapshot and the next cache save.
    /// </summary>
    static float _snapshotNext;
    static float _saveNext;
    /// <summary>
    /// Set when boxes or snapshots changed, so RememberTick knows a save is due.
    /// </summary>
    static bool _rememberedDirty;
    const float SnapshotSeconds = 1f;
    const float SaveSeconds = 30f;
    /// <summary>
    /// Snapshots cover zones up to this many steps from the player's zone, a 5 by 5 block.
    /// </summary>
    const int SnapshotReach = 2;
    /// <summary>
    /// Ship details kept for Summary: the prefab used, whether no owned ship was found nearby,
    /// whether this trip's boat has been left, and whether ShipSpeeds knew the prefab.
    /// </summary>
    internal static string ShipName;
    internal static bool NoShipNear;
    internal static bool BoatUsed;
    internal static bool ShipKnown = true;
    /// <summary>
    /// Straight-line distance from which Calculate searches inside an abstraction corridor instead
    /// of the whole grid.
    /// </summary>
    const float CorridorMeters = 1500f;
    /// <summary>
    /// Wind direction used for the kept tree, compared in Follow every WindCheckSeconds when
    /// _windUsed is set.
    /// </summary>
    static float _windX;
    static float _windZ;
    static float _windNext;
    static bool _windUsed;
    const float WindCheckSeconds = 10f;
    /// <summary>
    /// A swim longer than this adds a stamina warning to Summary.
    /// </summary>
    const float LongSwim = 150f;
    /// <summary>
    /// The RouteKey of the kept tree; a different key means the settings changed and the tree
    /// cannot be reused.
    /// </summary>
    static string _treeKey;
    /// <summary>
    /// Whether the player was on a ship at the last Calculate, so Follow can see boarding and
    /// leaving.
    /// </summary>
    static bool _wasAboard;

    /// <summary>
    /// A zone counts as really loaded only once it has been up for a few
    /// seconds.
    /// </summary>
    static bool Settled(float x, float z, long key)
    {
        // An unloaded zone loses its timestamp, so when it reloads it has to wait the full settle
        // time again.
        if (!(ZoneSystem.instance.IsZoneLoaded(new Vector3(x, 0f, z))))
        {
            _zoneLoadedAt.Remove(key);
            return false;
        }
        // The first sighting stores the current time: a zone first seen at 10.0 s returns false
        // until 13.0 s.
        if (!_zoneLoadedAt.TryGetValue(key, out float since))
            _zoneLoadedAt[key] = since = Time.unscaledTime;
        return Time.unscaledTime - since >= ZoneSettleSeconds;
    }

    /// <summary>The packed id of the zone at a place.</summary>
    static long ZoneKey(float x, float z)
    {
        Vector2s zone = ZoneSystem.GetZone(new Vector3(x, 0f, z));
        // x goes to the high 32 bits and y to the low 16; y is cast to ushort first so a negative
        // y does not sign-extend over x, for example zone (-2, -1) keeps -2 above and 0xFFFF
        // below.
        return ((long)zone.x << 32) | (ushort)zone.y;
    }

    /// <summary>Every zone the route passes through that is loaded right now.</summary>
    static HashSet<long> LoadedZones(NavSearch route)
    {
        // Checks every route point, so this also starts the settle clock for each zone the route
        // touches.
        HashSet<long> set = new HashSet<long>();
        // Without a ZoneSystem the set is empty, so every zone later counts as new.
        if (ZoneSystem.instance == null) return set;
        foreach (NavPoint point in route.Points)
        {
            long key = ZoneKey(point.X, point.Z);
            if (Settled(point.X, point.Z, key)) set.Add(key);
        }
        return set;
    }

    /// <summary>
    /// Whether a zone on the route has loaded since the route was last
    /// searched.
    /// </summary>
    static bool ZoneLoadedOnRoute(NavSearch route)
    {
        if (ZoneSystem.instance == null) return false;
        // Consecutive points in the same zone are checked once; a zone the route re-enters later
        // is checked again.
        long last = long.MinValue;
        foreach (NavPoint point in route.Points)
        {
            long key = ZoneKey(point.X, point.Z);
            if (key == last) continue;
            last = key;
            // Returns on the first settled zone that was not settled when the route was published.
            if (Settled(point.X, point.Z, key) && !_zonesSeen.Contains(key)) return true;
        }
        return false;
    }

    /// <summary>
    /// Clear also drops Destination and resets Name, so the new values are set after it; no search
    /// starts until Start is called.
    /// </summary>
    internal static void SetTarget(Vector3 point, string name)
    {
        Clear();
        Destination = point;
        Name = name;
        // A new target gets a corridor search again even if the previous one fell back to the
        // whole map.
        _skipCorridor = false;
        if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route target " + name + ", " + point.x.ToString("F0") + ", " + point.z.ToString("F0"));
    }

    /// <summary>
    /// Set by Tick when a corridor search found nothing, so Calculate searches the whole map until
    /// the next SetTarget.
    /// </summary>
    static bool _skipCorridor;

    /// <summary>
    /// Player-started calculation: it cancels any running search, forgets an earlier boat use and
    /// asks KnownWorld for fresh hazards if needed.
    /// </summary>
    internal static void Start()
    {
        if (Destination == null) { Problem = "Pick a destination first."; return; }
        if (Search != null && !Search.Finished) Search.Cancel();
        Search = null; Problem = null; _running = true; _automatic = false; BoatUsed = false;
        _next = Time.unscaledTime + Settings.RouteRefresh.Value; _tree = null;
        if (!KnownWorld.RouteFresh) KnownWorld.Request(true);
        // While KnownWorld reads, the search is deferred and Tick starts it once reading is done.
        _waiting = KnownWorld.Busy;
        if (!_waiting) Calculate(true);
    }

    /// <summary>
    /// With fresh false the kept tree is reused for a new start point when the settings, the
    /// hazards and the tree's age still allow it; otherwise a new NavSearch and tree are built.
    /// </summary>
    static void Calculate(bool fresh)
    {
        if (Destination == null) { Problem = "Pick a destination first."; return; }
        Vector3? start = Session.PlayerPosition();
        _world = WorldGenerator.instance;
        if (start == null || _world == null) { Problem = "Load a world and character first."; return; }
        if (Search != null && !Search.Finished) Search.Cancel();
        Problem = null; _reported = false;
        Vector3 end = Destination.Value; _last = start;
        Ship aboard = Aboard();
        // Stored so Follow can tell later whether the player has boarded or left a ship.
        _wasAboard = aboard != null;
        bool atSea = aboard == null && AtSea(start.Value);

        // The start mode handed to NavSearch: 1 when on a ship or swimming in deep water, 0 on
        // foot.
        byte landZone = aboard != null || atSea ? (byte)1 : (byte)0;

        string key = RouteKey();
        // A start outside the corridor the tree was built in cannot use that tree.
        if (!fresh && _tree != null && _tree.Corridor != null
            && !Abstraction.Inside(_tree.Corridor, start.Value.x, start.Value.z))
            fresh = true; // out of the built corridor, the whole tree goes
        // Reuse needs the same RouteKey, the same hazard version and a tree younger than
        // RouteRebuildSeconds; _treeBuilt is not reset here, so repeated reroutes do not extend
        // the tree's life.
        if (!fresh && _tree != null && _treeKey == key && _hazards == KnownWorld.HazardVersion
            && Time.unscaledTime - _treeBuilt < Settings.RouteRebuildSeconds.Value)
        {
            Search = new NavSearch(start.Value.x, start.Value.z, _tree, landZone);
            Reroutes++; Layers.Dirty();
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route rerouted on the kept tree, " + _tree.Expanded.ToString() + " nodes known");
            return;
        }
        _hazards = KnownWorld.HazardVersion;

        // Slopes are given in degrees and stored as tangents, so 30 degrees becomes about 0.577 m
        // of rise per metre; JumpSlope takes the larger of the two angles.
        NavOptions options = new NavOptions
        {
            Cell = Settings.CellMeters.Value,
            Sample = Settings.SampleMeters.Value,
            MaxSlope = Mathf.Tan(Settings.MaxSlope.Value * Mathf.Deg2Rad),
            Comfortable = Comfortable,
            SlopePenalty = Settings.SlopePenalty.Value,
            WalkSpeed = Settings.WalkSpeed.Value,
            SwimSpeed = Settings.SwimSpeed.Value,
            SwimRisk = Settings.SwimRisk.Value,
            WadeDepth = Settings.WadeDepth.Value,
            MaxSwim = Settings.MaxSwim.Value,
            JumpSlope = Mathf.Tan(Mathf.Max(Settings.MaxSlope.Value, Settings.JumpSlope.Value) * Mathf.Deg2Rad),
            JumpMeters = Settings.JumpMeters.Value,
            SailSpeed = Settings.SailSpeed.Value,
            ShipDraft = Settings.ShipDraft.Value,
            SailBias = Settings.SailBias.Value,
            DangerPenalty = Settings.DangerPenalty.Value,
            DangerBlock = Settings.Danger.Value == 2,
            MaxNodes = Settings.MaxNodes.Value,
            WaterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f,
            Weight = Settings.SearchWeight.Value,
        };
        // destRank is 0 when the destination lies in a biome Rank does not list, such as the
        // ocean.
        int destRank = Rank(_world.GetBiome(end.x, end.z, 0.02f, false));
        // Mode 3 uses the player's progress, while mode 0 or a rank-0 destination gives 99, above
        // every rank, so nothing counts as danger; otherwise a Swamp destination (3) makes rank 4
        // and up dangerous.
        options.DangerRank = Settings.Danger.Value == 3 ? ProgressRank()
                           : Settings.Danger.Value == 0 || destRank == 0 ? 99 : destRank;
        // Ship fields are reset each search, since Summary reads them for the route it describes.
        ShipName = null; ShipKnown = true; _windUsed = false; NoShipNear = false;
        bool found = PickShip(start.Value, aboard, out Vector3 ship, out string shipPrefab);
        if (Settings.UseShip.Value)
        {
            // A found ship sets the boarding point; swimming at sea without one treats the
            // player's own spot as the ship, using the BuildShip prefab.
            if (found)
            { options.HasShip = true; options.ShipX = ship.x; options.ShipZ = ship.z; }
            else if (atSea)
            { options.HasShip = true; options.ShipX = start.Value.x; options.ShipZ = start.Value.z; shipPrefab = Settings.BuildShip.Value; }
            // Building a boat is planned only on foot on land, when the settings ask for it or no
            // ship was found, and not again after this trip's boat was left unless MoreBoats is
            // on.
            options.BuildBoat = aboard == null && !atSea && (Settings.BoatSource.Value == 1 || !found)
                && (!BoatUsed || Settings.MoreBoats.Value);
            NoShipNear = Settings.BoatSource.Value == 2 && !found && !atSea;
            if (!found && !atSea) shipPrefab = Settings.BuildShip.Value;
            options.MoreBoats = Settings.MoreBoats.Value;
            options.BuildSeconds = Settings.BuildSeconds.Value;
            options.ExtraBoatSeconds = Settings.ExtraBoatSeconds.Value;
            // Whether the prefab name contains Ashlands decides whether boiling water may be
            // sailed.
            options.HeatProof = shipPrefab.IndexOf("Ashlands", StringComparison.OrdinalIgnoreCase) >= 0;
            ShipKnown = ShipSpeeds.Of(shipPrefab, out options.ShipPaddle, out options.ShipLow, out options.ShipHigh);
            // Planned sail speed is 47 percent of the way from low to high: low 4 and high 10 give
            // 4 + 6 * 0.47 = 6.82.
            options.SailSpeed = options.ShipLow + (options.ShipHigh - options.ShipLow) * 0.47f;
            ShipName = shipPrefab;
            if (Settings.UseWind.Value)
            {
                // The wind is averaged over the expected sail time, the straight distance over
                // SailSpeed, capped at 1800 s: 6000 m at 6.82 gives about 880 s.
                Wind.Sample wind = Wind.Mean(Mathf.Min(1800f,
                    NavSearch.Distance(start.Value.x, start.Value.z, end.x, end.z) / options.SailSpeed));
                options.Wind = true; options.WindX = wind.X; options.WindZ = wind.Z; options.WindIntensity = wind.Intensity;
                // Kept so Follow can tell when the wind has turned far enough to make this tree's
                // sailing costs stale.
                _windX = wind.X; _windZ = wind.Z; _windUsed = true;
            }
        }
        if (Settings.RoutePortals.Value && !Settings.CarryingOre.Value)
        {
            // Only pairs of portals at least 100 m apart count.
            Portals.Refresh(0f);
            // Portals with no tag are grouped under an empty tag; a tag with one portal or with
            // three or more is skipped.
            foreach (IGrouping<string, PortalInfo> group in Portals.List.GroupBy(p => p.Tag ?? ""))
            {
                List<PortalInfo> pair = group.ToList();
                if (pair.Count != 2) continue;
                if (NavSearch.Distance(pair[0].X, pair[0].Z, pair[1].X, pair[1].Z) < 100f) continue;
                options.Portals.Add(new[] { pair[0].X, pair[0].Z, pair[1].X, pair[1].Z });
            }
        }
        float lx = end.x, lz = end.z;
        // The destination is moved only when Snap succeeds and the shift exceeds half a metre on
        // an axis.
        if (Abstraction.Snap(ref lx, ref lz))
        {
            if (Math.Abs(lx - end.x) > 0.5f || Math.Abs(lz - end.z) > 0.5f)
            {
                if (Plugin.LogCounters.Value)
                    Plugin.Log.LogInfo("route destination moved " + NavSearch.Distance(lx, lz, end.x, end.z).ToString("F0") + " m to walkable ground");
                end.x = lx; end.z = lz;
            }
        }

        // A long trip searches inside a corridor taken from the abstraction
        // instead of the whole dense grid.
        bool corridor = !_skipCorridor && Abstraction.Ready
            && NavSearch.Distance(start.Value.x, start.Value.z, end.x, end.z) >= CorridorMeters;
        if (Abstraction.LandmarksReady)
        {
            // LandmarkSailSpeed is the ship the table was computed for, and
            // it is used only while the ship beats that ship, otherwise the
            // landmarks would be inadmissible and the search could miss.
            bool sailTables = Math.Max(options.SailSpeed, options.ShipHigh) / options.SailBias
                              <= Abstraction.LandmarkSailSpeed + 0.001f;
            // Sail legs get a bound of 0 when the tables no longer hold for this ship, and every
            // leg gets 0 once DryWater is set, which is read at call time and so takes effect
            // during the search.
            options.Landmarks = (fx, fz, tx2, tz2, sail) =>
                sail && !sailTables || DryWater ? 0f : Abstraction.LandmarkBound(fx, fz, tx2, tz2, sail);
        }
        // The search weight comes from the corridor setting first, then the landmark setting, then
        // the plain search setting.
        options.Weight = corridor ? Settings.CorridorWeight.Value
                       : Abstraction.LandmarksReady ? Settings.LandmarkWeight.Value : Settings.SearchWeight.Value;

        float water = options.WaterLevel;
        WorldGenerator generator = _world;
        bool loadedTerrain = Settings.LoadedTerrain.Value && ZoneSystem.instance != null;
        float px = start.Value.x, pz = start.Value.z, gx = end.x, gz = end.z;
        float maxSpeed = 1f;
        // Path bonuses are used only when SpeedyPaths reports a top speed factor above 1.
        bool paths = loadedTerrain && Settings.SpeedyPaths.Value &&
                     SpeedyPaths.Read(out maxSpeed) && maxSpeed > 1f;
        bool remembered = loadedTerrain && Settings.RememberedWorld.Value;
        // The points kept open: start, goal and both ends of every portal pair counted above.
        List<Vector2> open = new List<Vector2> { new Vector2(px, pz), new Vector2(gx, gz) };
        foreach (float[] pair in options.Portals)
        {
            open.Add(new Vector2(pair[0], pair[1]));
            open.Add(new Vector2(pair[2], pair[3]));
        }
        // Bonuses apply within PathMeters of the start, and of the goal too when remembered data
        // may supply path paint there.
        if (paths)
        {
            options.PathSpeed = maxSpeed;
            options.PathX = px;
            options.PathZ = pz;
            options.PathRadius = PathMeters;
            if (remembered)
            {
                options.PathX2 = gx;
                options.PathZ2 = gz;
                options.PathRadius2 = PathMeters;
            }
        }
        // Each sample starts from generator height and biome, then loaded terrain replaces it, or
        // remembered data when the zone is not loaded; Source records 1 for loaded, 2 for
        // remembered and 0 for generated.
        Func<float, float, NavPoint> sample = (x, z) =>
        {
            long t0 = Stopwatch.GetTimestamp();
            Heightmap.Biome biome = generator.GetBiome(x, z, 0.02f, false);
            float height = generator.GetBiomeHeight(biome, x, z, out Color color, false, true);
            bool ashlands = biome == Heightmap.Biome.AshLands;
            bool blocked = false, onTop = false;
            float speed = 0f;
            bool real = loadedTerrain && Real(x, z, water, paths, ref height, out blocked, out onTop, out speed);
            // Remember runs only when Real found no loaded heightmap at this spot.
            byte source = real ? (byte)1 : remembered ? Remember(x, z, water, paths, px, pz, gx, gz, ref height, ref blocked, ref onTop, ref speed) : (byte)0;
            NavSurface surface = NavSearch.Classify(height, water, ashlands, color.a, WorldGenerator.GetAshlandsOceanGradient(x, z));
            // Standing on top of a solid makes the sample land even where the ground below is
            // water.
            if (onTop) surface = NavSurface.Land;
            // A blocked sample becomes an obstacle unless it lies within KeepOpen of an open
            // point.
            if (blocked)
            {
                bool safe = false;
                foreach (Vector2 point in open)
                    if ((point.x - x) * (point.x - x) + (point.y - z) * (point.y - z) <= KeepOpen * KeepOpen) { safe = true; break; }
                if (!safe) surface = NavSurface.Obstacle;
            }
            // Known water hazards from KnownWorld are obstacles whether or not they lie near an
            // open point.
            if ((surface == NavSurface.Water || surface == NavSurface.AshWater) && KnownWorld.Blocked(x, z))
                surface = NavSurface.Obstacle;
            // Only loaded samples are timed, for the milliseconds figure in the finish log.
            if (real) LoadedTicks += Stopwatch.GetTimestamp() - t0;
            return new NavPoint { Height = height, Surface = surface, Rank = (byte)Rank(biome), Speed = speed, Source = source };
        };

        if (loadedTerrain)
        {
            // A step touching an open point never counts as crossing a wall; both heights are
            // raised to the water level so the test rays over water start at the surface.
            options.Crosses = (a, b) =>
            {
                if (open.Any(point => (point.x - a.X) * (point.x - a.X) + (point.y - a.Z) * (point.y - a.Z) <= KeepOpen * KeepOpen)) return false;
                if (open.Any(point => (point.x - b.X) * (point.x - b.X) + (point.y - b.Z) * (point.y - b.Z) <= KeepOpen * KeepOpen)) return false;
                float ha = Math.Max(a.Height, water), hb = Math.Max(b.Height, water);
                // Loaded geometry is ray tested when either end was sampled from a loaded zone,
                // and the remembered boxes are tested when no wall was found and at least one end
                // was not loaded.
                bool wall = (a.Source == 1 || b.Source == 1) && Navigator.LoadedCrosses(a.X, ha, a.Z, b.X, hb, b.Z);
                if (!wall && remembered && (a.Source != 1 || b.Source != 1))
                    wall = Remembered.Crosses(a.X, a.Z, ha, b.X, b.Z, hb);
                if (wall) WallSteps++;
                return wall;
            };
        }

        Search = new NavSearch(start.Value.x, start.Value.z, end.x, end.z, sample, options, landZone);
        // The counters restart here so the log line reports this search only.
        WallSteps = RememberedSamples = PathSamples = BlockedSamples = SolidSamples = LoadedSamples = 0;
        LoadedTicks = 0; DryWater = false;
        string corridorNote = "off";
        if (corridor)
        {
            // A corridor that is dark, with no way through, ends the attempt before any search
            // runs.
            Search.Tree.Corridor = Abstraction.Corridor(options, start.Value.x, start.Value.z, end.x, end.z, landZone, out int regions, out bool dark);
            if (Search.Tree.Corridor != null && loadedTerrain)
                Abstraction.Allow(Search.Tree.Corridor, start.Value.x, start.Value.z, LoadedMeters);
            corridorNote = Search.Tree.Corridor != null ? regions + " regions" : "none found";
            if (dark)
            {
                // Cut off by water, cliffs, heat or lava, so the route is
                // dropped with a reason instead.
                Search.Cancel(); Search = null; _tree = null; _running = false;
                // Rank 7 is the Ashlands, so a destination there without a heat-proof ship gets
                // the ship advice.
                Problem = (destRank == 7 && !options.HeatProof)
                    ? "No way there is known. The Ashlands need a heat-proof ship (a drakkar) or a portal there."
                    : "No way there is known. Lava, cliffs or boiling water cut it off. Try a nearer place.";
                if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route not searched, the abstraction holds no way there");
                Layers.Dirty();
                return;
            }
        }
        // The tree is kept with its key and time so later reroutes can reuse it.
        _tree = Search.Tree; _treeKey = key; _treeBuilt = Time.unscaledTime;
        Layers.Dirty();
        if (Plugin.LogCounters.Value) Plugin.Log.LogInfo(
            "route started, " + (Comfortable ? "comfortable" : "shortest") + ", grid " + options.Cell.ToString() + " m, weight "
            + options.Weight.ToString("0.0") + ", ship "
            + (ShipName == null ? "none" : ShipName + (aboard != null ? " aboard" : options.BuildBoat ? " built at a shore" : " at " + options.ShipX.ToString("F0") + ", " + options.ShipZ.ToString("F0")))
            + (options.MoreBoats ? ", more boats" : "")
            + ", landmarks " + (options.Landmarks != null ? "on" : Abstraction.LandmarkState)
            + ", danger above rank " + options.DangerRank.ToString() + ", portals " + options.Portals.Count.ToString()
            + ", wind " + (options.Wind ? options.WindIntensity.ToString("0.00") : "off") + ", corridor " + corridorNote
            + ", detail " + (loadedTerrain ? "detailed" : "fast") + (paths ? ", SpeedyPaths up to " + options.PathSpeed.ToString("0.00") : ""));
    }

    /// <summary>
    /// Lazily filled bit mask of the piece layers, which SolidMask removes when DetailedStructures
    /// is off.
    /// </summary>
    static int _pieceLayers = -1;

    /// <summary>
    /// Reads the ZoneSystem's private solid ray mask, used by Real, Floors and LoadedCrosses.
    /// </summary>
    static readonly AccessTools.FieldRef<ZoneSystem, int> StaticSolidMask = AccessTools.FieldRefAccess<ZoneSystem, int>("m_staticSolidRayMask");
    /// <summary>
    /// Overlap buffer shared by Real and Floors; at most eight colliders are seen per test.
    /// </summary>
    static readonly Collider[] Hits = new Collider[8];

    static int SolidMask(ZoneSystem zones)
    {
        if (_pieceLayers == -1) _pieceLayers = LayerMask.GetMask("piece", "piece_nonsolid");
        int mask = StaticSolidMask(zones);
        return Settings.DetailedStructures.Value ? mask : mask & ~_pieceLayers;
    }

    /// <summary>
    /// Returns false when no loaded heightmap covers the point, leaving the generator height in
    /// place; otherwise it replaces the height with real ground and checks for a solid above it.
    /// </summary>
    static bool Real(float x, float z, float water, bool paths, ref float height, out bool blocked, out bool onTop, out float speed)
    {
        blocked = onTop = false; speed = 0f;
        Vector3 point = new Vector3(x, 0f, z);
        if (!Heightmap.GetHeight(point, out float ground)) return false;
        LoadedSamples++;
        // The generator put this point more than 0.5 m under water, so dry real ground here sets
        // DryWater.
        bool walkedOnWater = height < water - 0.5f;
        height = ground;
        if (walkedOnWater && ground >= water) DryWater = true;
        int mask = SolidMask(ZoneSystem.instance);
        float floor = Mathf.Max(ground, water);
        Collider stand = null;
        // Solids carrying a rigidbody are skipped.
        bool hit = Physics.Raycast(new Vector3(x, 1000f, z), Vector3.down, out RaycastHit ray, 2000f, mask) && ray.collider.attachedRigidbody == null;
        if (hit && ray.point.y > floor + Body)
        {
            SolidSamples++;
            int got = Physics.OverlapCapsuleNonAlloc(new Vector3(x, floor + Knee, z), new Vector3(x, floor + Head, z), Body, Hits, mask, QueryTriggerInteraction.Ignore);
            bool block = false;
            for (int i = 0; i < got && !block; i++) block = Hits[i] != null && Hits[i].attachedRigidbody == null;
            // With the floor at 30 m, a rock top at 30.8 m is stood on, while one at 31.5 m blocks
            // the sample.
            if (block && ray.point.y - floor <= StepUp) { height = ray.point.y; onTop = true; stand = ray.collider; if (walkedOnWater) DryWater = true; }
            else if (block) { blocked = true; BlockedSamples++; }
        }
        else if (hit) stand = ray.collider;
        // A path speed is read only for an unblocked sample on dry ground or on top of a solid.
        if (paths && !blocked && (onTop || ground >= water)) speed = PathSpeed(stand, point);
        return true;
    }

    /// <summary>
    /// Returns 2 when remembered ground or a remembered solid covers the point and 0 otherwise,
    /// adjusting the height and flags in place.
    /// </summary>
    static byte Remember(float x, float z, float water, bool paths, float px, float pz, float gx, float gz, ref float height, ref bool blocked, ref bool onTop, ref float speed)
    {
        byte source = 0;
        if (Remembered.Ground(x, z, out float stored, out int material))
        {
            bool walked = height < water - 0.5f;
            height = stored;
            source = 2;
            if (walked && stored >= water) DryWater = true;
            // A remembered path counts only near the start or the destination.
            if (paths && stored >= water && (NavSearch.Distance(x, z, px, pz) <= PathMeters
                || NavSearch.Distance(x, z, gx, gz) <= PathMeters))
            {
                float value = SpeedyPaths.Of(material);
                if (!Mathf.Approximately(value, 1f)) { speed = value; PathSamples++; }
            }
        }
        // Solids are looked up at the ground height just read, or at the water level if that is
        // higher.
        if (Remembered.Point(x, z, Mathf.Max(height, water), out float top, out bool wall))
        {
            source = 2;
            if (wall) { blocked = true; BlockedSamples++; }
            else { height = top; onTop = true; }
        }
        if (source == 2) RememberedSamples++;
        return source;
    }

    /// <summary>
    /// Tests the straight step between two points with rays at 0.8 m and 1.6 m above each end;
    /// terrain is excluded from the mask, and moving bodies and doors are passed through.
    /// </summary>
    internal static bool LoadedCrosses(float ax, float ay, float az, float bx, float by, float bz)
    {
        if (ZoneSystem.instance == null) return false;
        // One level from the ground, at step and shoulder height, anything
        // taller is dealt with by the climb limit.
        if (_wallMask == -1) _wallMask = ~(1 << LayerMask.NameToLayer("terrain"));
        int mask = SolidMask(ZoneSystem.instance) & _wallMask;
        for (int i = 0; i < 2; i++)
        {
            float height = i == 0 ? 0.8f : 1.6f;
            Vector3 from = new Vector3(ax, ay + height, az);
            Vector3 delta = new Vector3(bx, by + height, bz) - from;
            float length = delta.magnitude;
            // Two points at almost the same spot give no direction, so that ray is skipped.
            if (length < 0.01f) continue;
            int got = Physics.RaycastNonAlloc(from, delta / length, LineHits, length, mask, QueryTriggerInteraction.Ignore);
            for (int j = 0; j < got; j++)
            {
                Collider collider = LineHits[j].collider;
                if (collider == null || collider.attachedRigidbody != null) continue;
                // Doors are no walls, they can be opened.
                if (collider.GetComponentInParent<Door>() != null) continue;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Hit buffers for the wall rays and for Floors' column rays; hits beyond their sizes are not
    /// seen.
    /// </summary>
    static readonly RaycastHit[] LineHits = new RaycastHit[16];
    static int _wallMask = -1;

    static readonly RaycastHit[] DownHits = new RaycastHit[24];
    /// <summary>
    /// Queue of local plans, each with whether it joins at the route's start and when it was
    /// queued; LocalTick works only on the first.
    /// </summary>
    static readonly List<(LocalPlan Plan, bool First, float Started)> _local = new List<(LocalPlan, bool, float)>();

    /// <summary>
    /// The clearance test LocalPlan uses, true where no wall stands between the two points.
    /// </summary>
    static bool StepClear(float ax, float ay, float az, float bx, float by, float bz)
        => !LoadedCrosses(ax, ay, az, bx, by, bz);

    /// <summary>The ship you are standing on, if any.</summary>
    static Ship Aboard()
    {
        // The controlled ship is checked first, then the ship the player stands on.
        Ship ship = Ship.GetLocalShip();
        if (ship == null && Player.m_localPlayer != null) ship = Player.m_localPlayer.GetStandingOnShip();
        return ship;
    }

    /// <summary>Swimming in genuinely deep water, not wading the shore.</summary>
    static bool AtSea(Vector3 at)
    {
        // Only swimming counts, and only where the water is at least WadeDepth plus 1 m deep:
        // water at 30, floor at 27 and WadeDepth 1.5 give 3 against 2.5, which is at sea.
        if (ZoneSystem.instance == null || Player.m_localPlayer == null || !Player.m_localPlayer.InWater()) return false;
        float floor;
        // The floor comes from the loaded heightmap, else the generator, else the water level,
        // which reads as zero depth.
        if (Heightmap.GetHeight(at, out float y)) floor = y;
        else if (WorldGenerator.instance != null) floor = WorldGenerator.instance.GetHeight(at.x, at.z);
        else floor = ZoneSystem.instance.m_waterLevel;
        return ZoneSystem.instance.m_waterLevel - floor >= Settings.WadeDepth.Value + 1f;
    }

    /// <summary>Every standable floor in a column, bottom first.</summary>
    static float[] Floors(float x, float z)
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null) return null;
        int mask = StaticSolidMask(zones);
        float water = zones.m_waterLevel;
        // Ray hits come back in no fixed order, which is why the floors are sorted before merging.
        int count = Physics.RaycastNonAlloc(new Vector3(x, 1000f, z), Vector3.down, DownHits, 2000f, mask, QueryTriggerInteraction.Ignore);
        List<float> found = new List<float>(4);
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = DownHits[i];
            if (hit.collider == null || hit.collider.attachedRigidbody != null) continue;
            // Steep surfaces are no floor.
            if (hit.normal.y < 0.6f) continue;
            // Only floors above the water.
            if (hit.point.y < water - 0.3f) continue;
            float floor = hit.point.y;
            // A floor needs head room above it, doors do not count.
            int got = Physics.OverlapCapsuleNonAlloc(new Vector3(x, floor + 0.6f, z), new Vector3(x, floor + 1.8f, z), 0.3f, Hits, mask, QueryTriggerInteraction.Ignore);
            bool clear = true;
            for (int j = 0; j < got && clear; j++)
                clear = Hits[j] == null || Hits[j].attachedRigidbody != null || Hits[j].GetComponentInParent<Door>() != null;
            if (clear) found.Add(floor);
        }
        // Floors closer than 0.3 m are one.
        found.Sort();
        // Walking down from the top removes the upper floor of each close pair, so 30.0, 30.2 and
        // 30.4 merge into 30.0.
        for (int i = found.Count - 1; i > 0; i--)
            if (found[i] - found[i - 1] < 0.3f) found.RemoveAt(i);
        return found.ToArray();
    }

    /// <summary>
    /// The speed factor of a path at a point, from the piece stood on or the
    /// terrain paint, or 0 on plain ground.
    /// </summary>
    static float PathSpeed(Collider stand, Vector3 point)
    {
        int material = 0;
        WearNTear wear = stand != null ? stand.GetComponentInParent<WearNTear>() : null;
        if (wear != null) material = SpeedyPaths.FromMaterial((int)wear.m_materialType);
        else
        {
            Heightmap heightmap = stand != null ? stand.GetComponent<Heightmap>() : null;
            if (heightmap == null) heightmap = Heightmap.FindHeightmap(point);
            if (heightmap != null) material = SpeedyPaths.FromPaint(heightmap.GetPaintMask(point));
        }
        float value = SpeedyPaths.Of(material);
        if (Mathf.Approximately(value, 1f)) return 0f;
        PathSamples++;
        return value;
    }

    static readonly Collider[] Near = new Collider[8];
    static int _pieceMask = -1;
    /// <summary>At least four pieces within 30 m.</summary>
    static bool Built(Vector3 at)
    {
        if (_pieceMask == -1) _pieceMask = LayerMask.GetMask("piece");
        // The count is limited by the eight-slot buffer, so the threshold is capped at the
        // buffer's length.
        return Physics.OverlapSphereNonAlloc(at, BuiltRadius, Near, _pieceMask, QueryTriggerInteraction.Ignore) >= Math.Min(BuiltPieces, Near.Length);
    }

    /// <summary>
    /// Queues up to two local plans for the new route, one from the player when they are among
    /// buildings and one into a built destination; it needs detailed structures, the player on foot
    /// and a route of at least two points.
    /// </summary>
    static void StartLocal(NavSearch route)
    {
        _local.Clear(); _localFor = null;
        if (!Settings.LoadedTerrain.Value || !Settings.DetailedStructures.Value
            || ZoneSystem.instance == null || route.Points.Count < 2 || Aboard() != null
            || Player.m_localPlayer == null) return;
        Vector3 at = Player.m_localPlayer.transform.position;
        float slope = Mathf.Tan(Settings.MaxSlope.Value * Mathf.Deg2Rad);
        List<NavPoint> points = route.Points;
        if (Built(at))
        {
            // End of the nearby walked part, never in the middle of a boat leg.
            int join = points.Count - 1;
            // The join is the first point more than LocalMeters away or whose Mode is not 0,
            // taking the point before such a Mode change but at least index 1; with none, the last
            // point is used.
            for (int i = 1; i < points.Count; i++)
                if (points[i].Mode != 0 || NavSearch.Distance(points[i].X, points[i].Z, at.x, at.z) > LocalMeters)
                { join = points[i].Mode != 0 ? Math.Max(1, i - 1) : i; break; }
            NavPoint target = points[join];
            _local.Add((new LocalPlan(at.x, at.y, at.z, target.X, target.Height, target.Z, 68f,
                        Settings.WalkSpeed.Value, slope, Floors, StepClear, 20000), true, Time.unscaledTime));
        }
        // The destination plan runs only for a route end more than 120 m away, in a loaded zone,
        // with buildings around it.
        NavPoint last = points[points.Count - 1];
        // The destination has to be loaded too, since its floors are read.
        if (Destination != null && NavSearch.Distance(last.X, last.Z, at.x, at.z) > 120f
            && ZoneSystem.instance.IsZoneLoaded(new Vector3(last.X, 0f, last.Z))
            && Built(new Vector3(last.X, last.Height, last.Z)))
        {
            int from = 0;
            // The same search backwards from the end picks where the plan starts, one point after
            // a Mode change and at most the second-to-last point.
            for (int i = points.Count - 2; i > 0; i--)
                if (points[i].Mode != 0 || NavSearch.Distance(points[i].X, points[i].Z, last.X, last.Z) > LocalMeters)
                { from = points[i].Mode != 0 ? Math.Min(points.Count - 2, i + 1) : i; break; }
            // A destination with its own height is planned to that height, otherwise to the
            // route's last height.
            float height = Destination.Value.y > 0.1f ? Destination.Value.y : last.Height;
            NavPoint start = points[from];
            _local.Add((new LocalPlan(start.X, start.Height, start.Z, last.X, height, last.Z, 68f,
                        Settings.WalkSpeed.Value, slope, Floors, StepClear, 20000), false, Time.unscaledTime));
        }
        // Queued plans are tied to this route; LocalTick drops them if another route is shown.
        if (_local.Count > 0) _localFor = route;
    }

    /// <summary>
    /// One budgeted slice of the first local plan, and a way it finds
    /// replaces the same stretch of the route.
    /// </summary>
    static void LocalTick()
    {
        if (_local.Count == 0) return;
        // Plans for a route that is no longer shown, or was cancelled, are dropped.
        if (_localFor == null || !ReferenceEquals(_localFor, _display) || _localFor.Cancelled)
        {
            _local.Clear(); _localFor = null; return;
        }
        var (plan, first, started) = _local[0];
        // Step runs one budgeted slice; a true result ends the plan, which is then removed whether
        // or not it found a way.
        if (!plan.Step(Settings.RouteBudget.Value)) return;
        _local.RemoveAt(0);
        List<NavPoint> points = _localFor.Points;
        if (plan.Found && plan.Path.Count >= 2 && points.Count >= 2)
        {
            // The planned stretch is walked, only its joining point is kept
            // from the route.
            List<NavPoint> replacement = new List<NavPoint>(plan.Path.Count);
            foreach ((float px, float py, float pz) in plan.Path)
                replacement.Add(new NavPoint { X = px, Z = pz, Height = py, Surface = NavSurface.Land, Mode = 0, Source = 1 });
            // The plan's end is matched to the nearest route point, and that original point
            // replaces the plan's last point so the join keeps the route's own data.
            if (first)
            {
                int join = NearestPoint(points, plan.Path[plan.Path.Count - 1].Item1, plan.Path[plan.Path.Count - 1].Item3, true);
                replacement[replacement.Count - 1] = points[join];
                _localFor.Replace(0, join, replacement);
            }
            else
            {
                // For the destination plan the join is the route point nearest the plan's start,
                // and everything from there to the end is replaced.
                int join = NearestPoint(points, plan.Path[0].Item1, plan.Path[0].Item3, false);
                replacement[0] = points[join];
                _localFor.Replace(join, points.Count - 1, replacement);
            }
            LocalRefines++;
            Layers.Dirty();
        }
        if (Plugin.LogCounters.Value) Plugin.Log.LogInfo(
            "route base planner " + (first ? "at the start" : "at the destination") + ", "
            + (plan.Found ? "way found" : "no way, coarse route kept") + ", "
            + plan.CellsRead.ToString() + " cells read, " + plan.Expanded.ToString() + " nodes, "
            + ((Time.unscaledTime - started) * 1000f).ToString("F0") + " ms over frames");
    }

    /// <summary>
    /// Scans every point, so the flag only picks the fallback when the list is empty; ties keep the
    /// earlier index.
    /// </summary>
    static int NearestPoint(List<NavPoint> points, float x, float z, bool first)
    {
        int best = first ? 0 : points.Count - 1;
        float score = float.MaxValue;
        for (int i = 0; i < points.Count; i++)
        {
            float d = NavSearch.Distance(points[i].X, points[i].Z, x, z);
            if (d < score) { score = d; best = i; }
        }
        return best;
    }

    /// <summary>
    /// A world UID no world has, so the first tick always loads the cache.
    /// </summary>
    static long _worldUid = long.MinValue;

    /// <summary>
    /// Reads the terrain compiler's private revision counter, which tells whether a snapshot is out
    /// of date.
    /// </summary>
    static readonly AccessTools.FieldRef<TerrainComp, uint> TerrainRevision = AccessTools.FieldRefAccess<TerrainComp, uint>("m_lastDataRevision");

    /// <summary>
    /// One cache file per world UID, under the application's temporary cache folder.
    /// </summary>
    static string CachePath(long uid)
        => Path.Combine(Application.temporaryCachePath, "ValheimNavigator", "remembered_" + uid + ".bin");

    /// <summary>
    /// Remembered world: loads the per world boxes and zone snapshots, keeps
    /// snapshots up to date as zones load, and writes them out every 30 s.
    /// </summary>
    static void RememberTick()
    {
        if (ZNet.instance == null || !Settings.LoadedTerrain.Value || !Settings.RememberedWorld.Value) return;
        long uid = ZNet.instance.GetWorldUID();
        // A change of world reloads the cache; a read failure empties it instead of stopping the
        // tick.
        if (uid != _worldUid)
        {
            _worldUid = uid; _rememberedDirty = false;
            try
            {
                bool loaded = Remembered.Load(CachePath(uid));
                if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("remembered world " + (loaded
                    ? "loaded, " + Remembered.BoxCount.ToString() + " solids and " + Remembered.SnapshotCount.ToString() + " terraformed zones"
                    : "empty for this world"));
            }
            catch (Exception e) { Remembered.Clear(); Plugin.Log.LogWarning("remembered world could not be read, starting empty: " + e.Message); }
        }
        if (KnownWorld.BoxesChanged) { KnownWorld.BoxesChanged = false; _rememberedDirty = true; }
        // At most one zone per second is snapshot, scanning outward from the player's zone; zones
        // still settling, without terrain edits, or already stored at this revision are skipped.
        if (Time.unscaledTime >= _snapshotNext && ZoneSystem.instance != null && Player.m_localPlayer != null)
        {
            _snapshotNext = Time.unscaledTime + SnapshotSeconds;
            Vector2s centre = ZoneSystem.GetZone(Player.m_localPlayer.transform.position);
            for (int dz = -SnapshotReach; dz <= SnapshotReach; dz++)
                for (int dx = -SnapshotReach; dx <= SnapshotReach; dx++)
                {
                    Vector3 origin = ZoneSystem.GetZonePos(new Vector2s(centre.x + dx, centre.y + dz));
                    // The cache uses its own zone key from Remembered.ZoneOf, while the settle
                    // clock uses ZoneKey.
                    long zone = Remembered.ZoneOf(origin.x, origin.z);
                    if (!Settled(origin.x, origin.z, ZoneKey(origin.x, origin.z))) continue;
                    TerrainComp comp = TerrainComp.FindTerrainCompiler(origin);
                    if (comp == null) continue;
                    uint revision = TerrainRevision(comp);
                    if (Remembered.HasSnapshot(zone, revision)) continue;
                    TakeSnapshot(zone, revision);
                    _rememberedDirty = true;
                    return; // one zone per second
                }
        }
        // Saving happens at most every SaveSeconds and only after something changed; the first
        // change saves at once since _saveNext starts at 0.
        if (_rememberedDirty && Time.unscaledTime >= _saveNext)
        {
            _saveNext = Time.unscaledTime + SaveSeconds;
            _rememberedDirty = false;
            try { Remembered.Save(CachePath(_worldUid)); }
            catch (Exception e) { Plugin.Log.LogWarning("remembered world could not be saved: " + e.Message); }
        }
    }

    /// <summary>
    /// Samples a 33 by 33 grid for the zone, stored row by row as i * 33 + n, so row 2, column 5 is
    /// index 71.
    /// </summary>
    static void TakeSnapshot(long key, uint revision)
    {
        Remembered.Snapshot snapshot = new Remembered.Snapshot { Revision = revision };
        // The height and the path paint at every grid point.
        float fallback = ZoneSystem.instance.m_waterLevel;
        for (int i = 0; i < 33; i++)
        {
            int n = 0;
            for (n = 0; n < 33; n++)
            {
                Remembered.GridPoint(key, n, i, out float gx, out float gz);
                Vector3 at = new Vector3(gx, 0f, gz);
                int k = i * 33 + n;
                // Height comes from the loaded heightmap, else the generator, else the water
                // level.
                snapshot.Height[k] = Heightmap.GetHeight(at, out float h) ? h
                    : WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(gx, gz) : fallback;
                Heightmap heightmap = Heightmap.FindHeightmap(at);
                snapshot.Ground[k] = heightmap != null ? (byte)SpeedyPaths.FromPaint(heightmap.GetPaintMask(at)) : (byte)0;
            }
        }
        Remembered.Store(key, snapshot);
        if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("remembered the terrain of zone " + ((int)(key >> 32)).ToString() + ", " + ((int)(uint)key).ToString() + " (" + Remembered.SnapshotCount.ToString() + " zones)");
    }

    // 45 degree rounding rather than 22.5, since the test only asks whether
    // the wind points roughly along a leg.
    const float WindTurnDegrees = 45f;

    static string Compass(float x, float z)
    {
        string[] names = { "north", "northeast", "east", "southeast", "south", "southwest", "west", "northwest" };
        // The angle is taken from the +z axis, which the table names north; it is divided by 45
        // and rounded, and the double modulo wraps negatives, so x -1, z 0 gives -90 degrees,
        // index -2, then 6, west.
        float angle = Mathf.Atan2(x, z) * Mathf.Rad2Deg;
        int index = (int)Mathf.Round(angle / WindTurnDegrees);
        return names[((index % 8) + 8) % 8];
    }

    static string ShipLabel()
    {
        // Name parts are tried in order, so the first match decides the label.
        string prefab = ShipName ?? "";
        if (prefab.IndexOf("Raft", StringComparison.OrdinalIgnoreCase) >= 0) return "raft";
        if (prefab.IndexOf("Karve", StringComparison.OrdinalIgnoreCase) >= 0) return "karve";
        if (prefab.IndexOf("Ashlands", StringComparison.OrdinalIgnoreCase) >= 0) return "drakkar";
        if (prefab.IndexOf("Viking", StringComparison.OrdinalIgnoreCase) >= 0) return "longship";
        return "ship";
    }

    static string RouteKey()
    {
        // Every setting that changes the tree's costs or options is joined here; any change yields
        // a different key, and Calculate then cannot reuse the kept tree.
        return Comfortable + "|" + Settings.UseShip.Value + "|" + Settings.SailBias.Value + "|" + Settings.Danger.Value + "|" + Settings.MaxSlope.Value + "|" + Settings.SearchWeight.Value + "|" + Settings.UseWind.Value + "|" + Settings.RoutePortals.Value + "|" + Settings.CarryingOre.Value + "|" + Settings.ShipSpeedList.Value + "|" + Settings.BoatSource.Value + "|" + Settings.MoreBoats.Value + "|" + Settings.BuildSeconds.Value + "|" + Settings.ExtraBoatSeconds.Value + "|" + Settings.BuildShip.Value + "|" + Settings.LandmarkWeight.Value + "|" + Settings.CorridorWeight.Value + "|" + Abstraction.LandmarksReady + "|" + Settings.LoadedTerrain.Value + "|" + Settings.DetailedStructures.Value + "|" + Settings.SpeedyPaths.Value + "|" + Settings.MaxSwim.Value + "|" + Settings.JumpSlope.Value + "|" + Settings.JumpMeters.Value;
    }

    /// <summary>
    /// Boss keys in order, the last one defeated gives the highest biome
    /// rank the player has reached.
    /// </summary>
    static readonly string[] Bosses = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };
    static readonly string[] BiomeNames = { "the ocean", "the Meadows", "the Black Forest", "the Swamp", "the Mountains", "the Plains", "the Mistlands", "the Ashlands", "the Deep North" };

    static int ProgressRank()
    {
        // Each key found sets the rank to its index plus 2, so the last key found wins: only the
        // third key present gives rank 4.
        int rank = 1; // Meadows, always reachable
        if (ZoneSystem.instance == null) return rank;
        List<string> keys = ZoneSystem.instance.GetGlobalKeys();
        for (int i = 0; i < Bosses.Length; i++)
            if (keys.Contains(Bosses[i])) rank = i + 2;
        return rank;
    }

    /// <summary>
    /// Indexed by the Danger setting: 0 ignores danger, 2 blocks it and 3 uses progress in
    /// Calculate.
    /// </summary>
    internal static readonly string[] DangerNames = { "Ignore", "Avoid", "Never walk", "My progress" };

    /// <summary>
    /// The rank doubles as the index into BiomeNames; biomes not listed, such as the ocean, get 0.
    /// </summary>
    internal static int Rank(Heightmap.Biome biome)
    {
        switch (biome)
        {
            case Heightmap.Biome.Meadows: return 1;
            case Heightmap.Biome.BlackForest: return 2;
            case Heightmap.Biome.Swamp: return 3;
            case Heightmap.Biome.Mountain: return 4;
            case Heightmap.Biome.Plains: return 5;
            case Heightmap.Biome.Mistlands: return 6;
            case Heightmap.Biome.AshLands: return 7;
            case Heightmap.Biome.DeepNorth: return 8;
            default: return 0;
        }
    }

    /// <summary>The aboard ship, else the nearest of yours in sight or remembered.</summary>
    static bool PickShip(Vector3 player, Ship aboard, out Vector3 position, out string prefab)
    {
        // A ship the player is aboard wins; otherwise the nearest of the live ships and the
        // KnownWorld ship marks within ShipMeters is chosen, with live ships checked first so they
        // win ties.
        position = Vector3.zero; prefab = null;
        if (aboard != null)
        {
            position = aboard.transform.position;
            prefab = Utils.GetPrefabName(aboard.gameObject);
            return true;
        }
        float best = Settings.ShipMeters.Value;
        foreach (IMonoUpdater update in Ship.Instances)
        {
            Ship ship = update as Ship;
            if (ship == null) continue;
            float distance = NavSearch.Distance(player.x, player.z, ship.transform.position.x, ship.transform.position.z);
            if (distance < best)
            {
                best = distance;
                position = ship.transform.position;
                prefab = Utils.GetPrefabName(ship.gameObject);
            }
        }
        foreach (KnownMark mark in KnownWorld.Ships)
        {
            float distance = NavSearch.Distance(player.x, player.z, mark.X, mark.Z);
            // A remembered ship has no known height, so its position is set at y 0.
            if (distance < best) { best = distance; position = new Vector3(mark.X, 0f, mark.Z); prefab = mark.Name; }
        }
        // True when any ship was chosen.
        return prefab != null;
    }

    /// <summary>
    /// Ignored while nothing is being followed or a hazard read is pending.
    /// </summary>
    internal static void Recalculate()
    {
        if (_running && Destination != null && !_waiting)
            Calculate(true);
    }

    /// <summary>
    /// Forgets the target as well as the route, unlike Cancel, which keeps both and only stops.
    /// </summary>
    internal static void Clear()
    {
        KnownWorld.CancelRoute();
        if (Search != null && !Search.Finished) Search.Cancel();
        Search = null; Destination = null; Problem = null; _waiting = false;
        _display = null; _running = false; _tree = null; _last = null;
        Name = "Pick a place in Find, or click the World map."; _world = null; Layers.Dirty();
    }

    /// <summary>
    /// The destination and the displayed route stay, so Summary shows the cancel message and Start
    /// can be used again.
    /// </summary>
    internal static void Cancel()
    {
        _waiting = false; _running = false; KnownWorld.CancelRoute();
        if (Search != null && !Search.Finished) Search.Cancel();
        Problem = "Calculation canceled."; Layers.Dirty();
    }

    /// <summary>
    /// Order matters: a world change clears first, then the abstraction, cache and local plans get
    /// their turn, a pending hazard read may start the search, and the follow timer runs before the
    /// search step.
    /// </summary>
    internal static void Tick()
    {
        if (_world != null && (!ReferenceEquals(WorldGenerator.instance, _world) || Player.m_localPlayer == null))
        { Clear(); return; }
        if (Destination != null) Abstraction.Tick(Minimap.instance);
        RememberTick();
        LocalTick();
        if (_waiting)
        {
            if (KnownWorld.Busy) return;
            _waiting = false; Calculate(true);
        }
        // Follow runs only between searches; if it starts one, that search first steps on the next
        // frame.
        if (_running && !_waiting && (Search == null || Search.Finished) && Time.unscaledTime >= _next)
        { _next = Time.unscaledTime + Settings.RouteRefresh.Value; _automatic = true; Follow(); return; }
        if (Search == null || Search.Finished) return;
        try
        {
            Search.Step(Settings.RouteBudget.Value);
            // A corridor search that finished without a route triggers a whole-map search.
            if (Search.Finished && Search.CorridorFailed)
            {
                // The corridor held no route, so the whole map is searched.
                _skipCorridor = true;
                if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route corridor held no route, searching the whole map");
                Calculate(true); return;
            }
            if (Search.Finished)
            {
                // Only a non-cancelled search with points is shown; it also sets the baseline of
                // settled zones and queues its local plans.
                if (!Search.Cancelled && Search.Points.Count > 0)
                {
                    _display = Search; _zonesSeen = LoadedZones(Search);
                    StartLocal(Search);
                }
                _next = Time.unscaledTime + Settings.RouteRefresh.Value;
                Layers.Dirty();
                if (!_reported && Plugin.LogCounters.Value)
                    Plugin.Log.LogInfo("route " + (Search.Reached ? "ready" : "partial") + ", "
                        + Search.Length.ToString("F0") + " m, water " + Search.WaterLength.ToString("F0") + " m, nodes " + Search.Expanded.ToString()
                        + ", samples " + Search.SampleCount.ToString() + ", worst slice " + Search.WorstSlice.ToString("F2") + " ms, "
                        + Search.Seconds.ToString("F0") + " s, portal pairs " + Search.Options.Portals.Count.ToString()
                        + ", jumps " + Search.PortalJumps.ToString() + ", portal bound "
                        + Search.Tree.PortalBound(Search.Tree.GoalX, Search.Tree.GoalZ, Search.Options.Boats).ToString("F0")
                        + " s, loaded samples " + LoadedSamples.ToString() + " (" + SolidSamples.ToString() + " under a solid, "
                        + BlockedSamples.ToString() + " blocked, " + PathSamples.ToString() + " on a path, "
                        + RememberedSamples.ToString() + " remembered, " + WallSteps.ToString() + " wall steps, "
                        + (LoadedTicks * 1000.0 / Stopwatch.Frequency).ToString("F1") + " ms)");
                _reported = true;
            }
        }
        catch (Exception e)
        {
            Search.Cancel(); _running = false; Problem = "Route calculation failed. See the log.";
            Plugin.Log.LogWarning("route failed: " + e);
        }
    }

    static void Follow()
    {
        Vector3? position = Session.PlayerPosition();
        if (position == null || Destination == null) return;
        Vector3 player = position.Value;
        // The teleport test uses the position from the previous Follow, so it is checked before
        // _last moves on.
        bool jumped = _last != null && NavSearch.Distance(_last.Value.x, _last.Value.z, player.x, player.z) > Settings.TeleportMeters.Value;
        _last = player;
        // Leaving a ship marks this trip's boat as used and forces a fresh search, so no later
        // boat is planned unless MoreBoats allows it.
        bool left = _wasAboard && Aboard() == null;
        if (left) BoatUsed = true;
        // Changed hazards, leaving a ship, or a tree older than RouteRebuildSeconds each force a
        // full search.
        if (KnownWorld.HazardVersion != _hazards || left || Time.unscaledTime - _treeBuilt >= Settings.RouteRebuildSeconds.Value)
        { Calculate(true); return; }
        // Boarding reroutes on the kept tree, starting now in the ship mode.
        if (!_wasAboard && Aboard() != null) { _wasAboard = true; Calculate(false); return; }
        // The kept tree ages with the wind it was built in, and a shift past
        // 45 degrees makes its sailing numbers stale, so all of it goes. A
        // check every 10 s, the weather changes far more slowly than that.
        if (_windUsed && Time.unscaledTime >= _windNext && _display != null && _display.SailLength > 0f)
        {
            _windNext = Time.unscaledTime + WindCheckSeconds;
            Wind.Sample now = Wind.Mean(Mathf.Min(1800f, _display.SailLength / Mathf.Max(1f, _display.Options.SailSpeed)));
            // The dot of the old and new wind is compared with cos 45 degrees, about 0.707; for
            // unit directions a 60 degree turn gives 0.5 and forces a fresh search.
            if (now.X * _windX + now.Z * _windZ < Mathf.Cos(WindTurnDegrees * Mathf.Deg2Rad)) { Calculate(true); return; }
        }
        // A route searched before its zone was loaded assumes ground that
        // may not be there. A zone that has since loaded triggers one fresh
        // search, on its own shorter clock.
        if (Settings.LoadedTerrain.Value && _display != null && _display.Finished
            && Time.unscaledTime >= _zoneNext && ZoneLoadedOnRoute(_display))
        {
            _zoneNext = Time.unscaledTime + ZoneRerouteSeconds;
            ZoneReroutes++;
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route searched again, a zone on it loaded (" + ZoneReroutes.ToString() + " so far)");
            Calculate(true); return;
        }
        // Arrival, by the player's distance to the destination.
        if (Destination != null && NavSearch.Distance(player.x, player.z, Destination.Value.x, Destination.Value.z) <= Plugin.AutoMarkMeters.Value)
        {
            string destination = Name; Vector3 pole = Destination.Value;
            int near = Settings.AutoMark.Value ? Session.MarkNear(pole.x, pole.z, Plugin.AutoMarkMeters.Value) : 0;
            Panel.Find?.Arrived(destination, near);
            Clear(); Problem = "Arrived at " + destination + "." + (near > 0 ? " Marked done." : "");
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route arrived at " + destination + ", " + near.ToString() + " marked done");
            return;
        }
        // With no displayed route, or after a teleport, the route is searched again, reusing the
        // kept tree where allowed.
        if (_display == null || jumped) { Calculate(false); return; }

        // Trim drops passed points and returns how far the player is from the route; a version
        // change means points went, so the layers redraw.
        int before = _display.Version;
        float off = _display.Trim(player.x, player.z);
        if (_display.Version != before) { Trims++; Layers.Dirty(); }
        // Straying more than OffRouteMeters from the route reroutes it from the player's position.
        if (off > Settings.OffRouteMeters.Value) Calculate(false);
    }

    /// <summary>Short status line for the panel and the tracker.</summary>
    internal static string ShortSummary()
    {
        // Null means there is nothing to show: no target, or no route and no search under way.
        if (Destination == null) return null;
        if (_display == null)
        {
            if ((Search == null || Search.Finished) && !_waiting) return null;
            return "Route calculating";
        }
        // Under a minute shows seconds; longer rounds minutes up, so 61 s reads 2 min.
        string time = _display.Seconds < 60f
            ? _display.Seconds.ToString("F0") + " s"
            : ((int)Math.Ceiling(_display.Seconds / 60f)).ToString() + " min";
        return "Route " + _display.Length.ToString("N0") + " m, about " + time
            + (_display.Reached ? "" : ", partial")
            + (Search != null && !Search.Finished ? ", updating" : "");
    }

    /// <summary>Where the route got to and why, or how far off it still is.</summary>
    internal static string Summary()
    {
        // The checks go from problems, to waiting, to a missing search, to cancelled, to running;
        // only a finished search gets the full text.
        if (Problem != null) return Problem;
        if (_waiting && !_automatic) return "Reading known sea hazards before routing.";
        if (Search == null) return "Choose a mode, then Calculate.";
        if (Search.Cancelled) return "Calculation canceled.";
        if (!Search.Finished)
            return (_automatic ? "Updating route" : "Calculating") + ", " + Search.Expanded.ToString("N0") + " nodes checked.\nYou can close the map while it runs.";

        // An unreached goal is explained by the node limit if it was hit, otherwise as the closest
        // point inside the search area.
        string verdict = Search.Reached ? "Route ready"
                       : (Search.Limited ? "Search limit reached. Partial route only" : "No route within the search area. Closest point found");
        string time = Search.Seconds < 60f
            ? Search.Seconds.ToString("F0") + " s"
            : ((int)Math.Ceiling(Search.Seconds / 60f)).ToString() + " min";
        // The walked figure is what is left once sailed and swum legs are
        // taken away.
        float walked = Search.Length - Search.SailLength - Search.SwimLength;
        string text = verdict + "\n" + Search.Length.ToString("N0") + " m, about " + time + ", climb " + Search.Climb.ToString("N0") + " m";
        text += "\nWalk " + walked.ToString("N0") + " m"
            + (Search.SailLength > 0f ? ", sail " + Search.SailLength.ToString("N0") + " m" : "")
            + (Search.SwimLength > 0f ? ", swim " + Search.SwimLength.ToString("N0") + " m" : "");
        if (!Search.Reached && Search.Points.Count > 0)
        {
            NavPoint stopped = Search.Points[Search.Points.Count - 1];
            text += "\nEndpoint x " + stopped.X.ToString("F0") + ", z " + stopped.Z.ToString("F0");
        }
        // A first boat that must be built asks for a build at the boarding point; otherwise it
        // asks the player to board there.
        if (Search.Boards && Search.FirstBuilt)
            text += "\nBuild a " + ShipLabel() + " at the shore at x " + Search.BoardX.ToString("F0") + ", z " + Search.BoardZ.ToString("F0") + ".";
        else if (Search.Boards)
            text += "\nBoard your " + ShipLabel() + " at x " + Search.BoardX.ToString("F0") + ", z " + Search.BoardZ.ToString("F0") + ".";
        if (Search.BoatCount > 1)
            text += "\nUses " + Search.BoatCount.ToString() + " boats, each later one built where the route reaches the sea again (More boats is on).";
        // Explains the walk-only route after the single boat of this trip was left, when the route
        // still crosses more than 100 m of water.
        if (BoatUsed && Settings.BoatSource.Value == 1 && !Settings.MoreBoats.Value
            && !Search.Boards && Search.WaterLength > 100f)
            text += "\nThis trip's boat is used, the rest is on foot. More boats lets the route build another.";
        if (Search.Boards && NoShipNear) text += "\nNo ship of yours is known within " + Settings.ShipMeters.Value.ToString("N0") + " m, so the route builds one.";
        if (Search.Boards && !ShipKnown) text += "\n" + ShipName + " is from another mod, longship speeds are assumed (ShipSpeeds in the cfg).";
        if (Search.PortalJumps > 0)
            text += "\nUses " + Search.PortalJumps.ToString() + (Search.PortalJumps == 1 ? " portal." : " portals.") + " Set Portals to Don't use when you carry ore.";
        // The wind vector is negated so the compass names where the wind comes from.
        if (Search.Options.Wind && Search.SailLength > 0f)
            text += "\nPlanned with wind from the " + Compass(-Search.Options.WindX, -Search.Options.WindZ) + ", " + (Search.Options.WindIntensity * 100f).ToString("F0") + " %.";
        if (Settings.LoadedTerrain.Value)
            text += Settings.DetailedStructures.Value
                ? "\nDetailed is a work in progress. Buildings are read and may fail inside them."
                : "\nDetailed is a work in progress. It reads the nearby terrain, rocks and trees, not buildings.";
        if (Search.LongestSwim > LongSwim)
            text += "\nA " + Search.LongestSwim.ToString("N0") + " m swim. Stamina may run out.";
        // In progress mode the hardest biome crossed is named, its index clamped to the table.
        if (Search.DangerLength > 0f)
            text += Settings.Danger.Value == 3
                ? "\nCareful, your gear may be too weak for " + BiomeNames[Math.Min(Search.DangerTop, BiomeNames.Length - 1)] + " (" + Search.DangerLength.ToString("N0") + " m)."
                : "\nCrosses " + Search.DangerLength.ToString("N0") + " m of biomes harder than the destination.";
        if (Search.AshWaterLength > 0f)
            text += "\nMagenta legs are boiling Ashlands water. A suitable ship is required.";
        if (_running)
            text += "\nFollows you every " + Settings.RouteRefresh.Value.ToString("0.#") + " s and recalculates when you are "
                + Settings.OffRouteMeters.Value.ToString("F0") + " m off the route or teleport.";
        return text;
    }
}
