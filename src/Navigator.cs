/*
 * Plans a route from the player to a chosen destination, follows the player along it, and keeps
 * all routing state in static fields driven from the game's update. SetTarget and Start choose the
 * goal. Calculate builds a NavSearch, either on the route map through GraphRoute or as a grid
 * search whose local Sample function reads generated, loaded and remembered ground. Tick steps
 * that search or hands it to a background thread, handles the failure fallbacks, and decides
 * whether a finished search replaces the shown plan in _display. Once idle, Follow runs every
 * RouteRefresh seconds and decides when to search again: leaving the plan, teleports, new hazards,
 * wind changes, zones loading, boarding, or arrival. RememberTick records nearby terrain and rock
 * tops into a per-world cache, LocalTick refines built places at the plan's ends, and Summary and
 * ShortSummary turn the search into text.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimNavigator
{
  /// <summary>
  /// Everything here is static and runs on the game thread, except NavSearch.Step while a worker
  /// thread holds a search. The only state that thread shares with the game thread is the volatile
  /// done and stop flags, _workerError and the search object handed to StartWorker.
  /// </summary>
  static class Navigator
  {
    /// <summary>
    /// The calculation that is running or has just finished. It differs from _display while a check
    /// runs, while a rejoin fragment is searched, or while a faster result waits in _better.
    /// </summary>
    internal static NavSearch Search;
    static NavSearch _display; // The plan the player is walking, which may be older than a finished check that has not taken over.
    /// <summary>
    /// Read-only access to the plan being walked, for other classes; it can be null while the first
    /// search of a trip is still running.
    /// </summary>
    internal static NavSearch Visible => _display;
    /// <summary>
    /// The comfortable mode goes into NavOptions and into RouteKey. On the route map it also turns
    /// on the per-zone danger factor whenever Danger is not 0.
    /// </summary>
    internal static bool Comfortable;
    /// <summary>
    /// Null when no place is chosen. Start and Calculate set Problem and return while it is null,
    /// and Clear sets it back to null.
    /// </summary>
    internal static Vector3? Destination;
    internal static string Name = "Pick a place in Find, or click the World map.";
    /// <summary>
    /// When set, Summary shows this text in place of all route details. Start and Calculate clear
    /// it before a new run.
    /// </summary>
    internal static string Problem;
    static WorldGenerator _world;
    /// <summary>
    /// Set once the finish of the current search has been logged, or when its result is
    /// deliberately not reported, so the finish log is written at most once per search.
    /// </summary>
    static bool _reported;
    /// <summary>
    /// True after Start found KnownWorld busy reading hazards. Tick runs the first whole-route
    /// Calculate as soon as KnownWorld is no longer busy.
    /// </summary>
    static bool _waiting;
    /// <summary>
    /// Following mode: Tick calls Follow only while this is true. Cancel, Clear and every refused
    /// or failed route turn it off.
    /// </summary>
    static bool _running;
    /// <summary>
    /// Chooses Summary's wording: "Updating route" once Follow has triggered a search,
    /// "Calculating" for one the player asked for.
    /// </summary>
    static bool _automatic;
    /// <summary>
    /// The unscaled time of the next Follow. It is pushed one RouteRefresh ahead each time a search
    /// finishes or a plan is adopted.
    /// </summary>
    static float _next;
    /// <summary>
    /// KnownWorld.HazardVersion at the last full build. A kept tree is reused only while it still
    /// matches, and Follow compares against it to notice new hazards.
    /// </summary>
    static int _hazards;
    /// <summary>
    /// The grid search tree kept for cheap reroutes from the player's new position. It is null
    /// after route-map searches and after Start, Clear or a corridor refusal.
    /// </summary>
    static NavTree _tree;
    static float _treeBuilt;
    /// <summary>
    /// The player position at the last Calculate or Follow. A jump larger than TeleportMeters
    /// between two readings counts as a teleport.
    /// </summary>
    static Vector3? _last;
    /// <summary>
    /// Counters that are only reported in logs.
    /// </summary>
    internal static int Reroutes;
    internal static int Trims;
    internal static int ZoneReroutes; // A zone on the plan finished loading after the plan was read.
    /// <summary>
    /// The earliest time another zone-loaded reroute may run, so such reroutes happen at most once
    /// every ZoneRerouteSeconds.
    /// </summary>
    static float _zoneNext;
    /// <summary>
    /// The settled zones under the plan when it was adopted. ZoneLoadedOnRoute reports a settled
    /// zone that is not in this set.
    /// </summary>
    static HashSet<long> _zonesSeen = new HashSet<long>();
    /// <summary>
    /// The first unscaled time each zone key was seen loaded. Settled drops the entry when the zone
    /// is found unloaded, so a zone that reloads waits the full settle time again.
    /// </summary>
    static readonly Dictionary<long, float> _zoneLoadedAt = new Dictionary<long, float>();
    const float ZoneRerouteSeconds = 5f;
    // The next calculation takes over only when it gains real time. Exact ties and sub-sample
    // noise otherwise make the shown arrival jump around.
    const float KeepGainSeconds = 15f;
    /// <summary>
    /// The gain needed to take over is the smaller of KeepGainSeconds and this share of the shown
    /// time. Shown 100 s gives min(15, 10) = 10 s, so a check saving 8 s is kept out and one saving
    /// 12 s replaces the plan; for a shown 400 s the limit is 15 s.
    /// </summary>
    const float KeepGainShare = 0.1f;
    // The next calculation stays off the screen until it has clearly beaten the one being shown.
    static bool _hold;
    /// <summary>
    /// Counts checks that were dropped because they did not beat the shown plan by enough.
    /// </summary>
    internal static int Kept;

    // How often a route from the route map is checked with a full search.
    const float CheckSeconds = 60f;

    /// <summary>
    /// How far along the plan's first walking stretch RejoinPoint looks for the place to rejoin at.
    /// </summary>
    const float RejoinMeters = 200f;
    /// <summary>
    /// Past this distance off a route-map plan no rejoin is tried; Follow instead runs a
    /// whole-route search with all set.
    /// </summary>
    const float RejoinMaxOff = 150f;
    /// <summary>
    /// A portal leg of the plan counts as taking a pair when its two points lie within this
    /// distance of the pair's two ends.
    /// </summary>
    const float PlanPortalMeters = 30f;

    /// <summary>
    /// Set by Follow just before it calls Calculate. Calculate consumes it once and aims the search
    /// at _rejoinAt instead of the destination.
    /// </summary>
    static bool _rejoin;
    /// <summary>
    /// The arguments of a Calculate that arrived while an old thread was still stopping; Tick
    /// replays them with _again.
    /// </summary>
    static bool _againAll;
    /// <summary>
    /// Set when hazards or the route store's repairs change under a route-map plan. The next Follow
    /// then runs HazardOnRoute instead of searching again at once.
    /// </summary>
    static bool _hazardCheck;
    static Vector3 _rejoinAt;
    /// <summary>
    /// The index in _display.Points the rejoin fragment leads to. Tick replaces points 0 to this
    /// index with the fragment.
    /// </summary>
    static int _rejoinIndex;
    /// <summary>
    /// The number of remembered wall crossings on the plan when it was adopted. HazardOnRoute
    /// searches again only when the count rises above it.
    /// </summary>
    static int _planCrosses;
    /// <summary>
    /// The last RouteStore.Repaired value seen. A change schedules a hazard check for route-map
    /// plans when loaded terrain is on.
    /// </summary>
    static int _repairedSeen;
    /// <summary>
    /// The search started for a rejoin. Tick recognises it by reference and splices it into the
    /// shown plan instead of adopting it as a plan of its own.
    /// </summary>
    static NavSearch _rejoinSearch;
    /// <summary>
    /// A finished check that beat the shown plan by enough. Follow swaps it in at its next run.
    /// </summary>
    static NavSearch _better;
    /// <summary>
    /// When the next full check of a route-map plan is due. Every Calculate that is not a rejoin
    /// pushes it one CheckSeconds ahead.
    /// </summary>
    static float _checkNext;
    internal static int Rejoins;
    internal static int Checks;
    internal static int Held;
    // A zone's terrain is there the instant it loads, which is not when it has finished arriving:
    // vegetation and structures follow it over the next second or two. Building and re-planning
    // wait until a zone on the route has been loaded this long.
    const float ZoneSettleSeconds = 3f;

    // The search runs here, not on the game thread, so its reads of terrain must be safe to make
    // off it. The route-map search is: it leaves the world alone.
    static bool _threaded;
    /// <summary>
    /// The thread running the current search. StopWorker hands it over to _stopping, and Tick sets
    /// it to null once it has read the result.
    /// </summary>
    static Thread _worker;
    static NavSearch _workerSearch;
    /// <summary>
    /// Written by the worker thread in its finally block and read on the game thread, hence
    /// volatile.
    /// </summary>
    static volatile bool _workerDone;
    /// <summary>
    /// Also read by the route-map query's Stop callback, so one flag ends both kinds of background
    /// search between slices.
    /// </summary>
    static volatile bool _stopWorker;
    /// <summary>
    /// Written on the worker before _workerDone is set, and read only after Tick or Stopping has
    /// seen the thread end.
    /// </summary>
    static Exception _workerError;
    /// <summary>
    /// True while a thread exists that has not yet set its done flag.
    /// </summary>
    static bool Working => _worker != null && !_workerDone;
    /// <summary>
    /// Finished alone is not enough, because Step can finish the search on the worker before the
    /// thread has exited; until that thread is done, Done stays false for its search.
    /// </summary>
    internal static bool Done(NavSearch search) => search != null && search.Finished && (!Working || !ReferenceEquals(_workerSearch, search));
    /// <summary>
    /// Idle also waits until Tick has cleared _worker after reading the result, so the finish
    /// branch in Tick has run before a search counts as idle.
    /// </summary>
    internal static bool Idle(NavSearch search) => Done(search) && _worker == null;

    // How much time one slice of the background search takes before it checks whether to stop.
    const float WorkerSliceMilliseconds = 4f;

    /// <summary>
    /// Resets the error and the flags, then runs the search in slices of WorkerSliceMilliseconds
    /// until it finishes or a stop is asked for. Tick reads the result after _workerDone is set.
    /// </summary>
    static void StartWorker(NavSearch search)
    {
      _workerSearch = search;
      _workerError = null;
      _workerDone = false;
      _stopWorker = false;
      // The loop uses the search parameter, not the field, so StopWorker clearing _workerSearch
      // does not change which search the thread runs.
      _worker = new Thread(() =>
      {
        try
        {
          while (!search.Finished && !_stopWorker) search.Step(WorkerSliceMilliseconds);
        }
        catch (Exception error)
        {
          // The exception is kept rather than thrown on the worker; Tick rethrows it wrapped on
          // the game thread, or Stopping logs it.
          _workerError = error;
        }
        finally
        {
          // Set in finally, so Working turns false even after an exception and Tick never waits on
          // a dead thread.
          _workerDone = true;
        }
      })
      {
        // A background thread does not keep the process alive at exit, and below-normal priority
        // leaves the game's frames ahead of it.
        IsBackground = true,
        Priority = System.Threading.ThreadPriority.BelowNormal,
        Name = "ValheimNavigator route search"
      };
      _worker.Start();
    }

    /// <summary>
    /// Does not wait for the thread. It raises the stop flag and moves the thread and its search
    /// into the stopping fields, which Stopping watches.
    /// </summary>
    static void StopWorker()
    {
      if (_worker == null) return;
      // The thread carries on until its current slice returns, and Stopping holds the next search
      // until it has, so several never run at once.
      _stopWorker = true;
      // Only one stopping thread is tracked. Calculate calls StopWorker and then returns while
      // Stopping is true, so a second thread is never started behind it.
      _stopping = _worker;
      _stoppingSearch = _workerSearch;
      _worker = null;
      _workerSearch = null;
    }

    static Thread _stopping;
    static NavSearch _stoppingSearch;
    static bool _again;
    static bool _againFresh;
    // Start runs from immediate map events and the ordinary update, so one click target
    // can reach it several times in one frame. The same target within one Unity frame is
    // coalesced rather than restarted.
    static int _startFrame = -1;
    static Vector3 _startTarget;

    // True while a stopped search thread is still running.
    static bool Stopping()
    {
      // Polls the old thread without blocking. While it lives, Calculate defers and Tick waits;
      // once it is dead the shared state is reset.
      if (_stopping == null) return false;
      if (_stopping.IsAlive) return true;
      _stopping = null;
      // The stop flag is shared by every worker, so it is cleared only after the old thread has
      // exited; clearing it earlier would let that thread keep stepping.
      _stopWorker = false;
      // The stopped search is cancelled only now, on the game thread after its thread ended.
      // Start, Clear and Cancel skip cancelling it for that reason.
      if (_stoppingSearch != null && !_stoppingSearch.Finished) _stoppingSearch.Cancel();
      _stoppingSearch = null;
      if (_workerError != null)
      {
        Plugin.Log.LogWarning("background route search failed: " + _workerError);
        _workerError = null;
      }
      return false;
    }

    // A zone counts as settled once ZoneSystem has had it for ZoneSettleSeconds.
    static bool Settled(float x, float z, long key)
    {
      // An unloaded zone loses its timestamp, so a zone that unloads and loads again must settle
      // again.
      if (!ZoneSystem.instance.IsZoneLoaded(new Vector3(x, 0f, z)))
      {
        _zoneLoadedAt.Remove(key);
        return false;
      }
      // The first call for a newly loaded zone records the time and returns false. A zone seen
      // loaded at 10 s counts as settled from 13 s on.
      if (!_zoneLoadedAt.TryGetValue(key, out float since)) _zoneLoadedAt[key] = since = Time.unscaledTime;
      return Time.unscaledTime - since >= ZoneSettleSeconds;
    }

    /// <summary>
    /// Packs the zone's x into the high 32 bits and y, read as an unsigned 16-bit value, into the
    /// low bits, so a negative y does not spread its sign into x's half. Zone (3, -1) gives 3
    /// &lt;&lt; 32 | 65535.
    /// </summary>
    static long ZoneKey(float x, float z)
    {
      var zone = ZoneSystem.GetZone(new Vector3(x, 0f, z));
      return (long)zone.x << 32 | (ushort)zone.y;
    }

    /// <summary>
    /// Collects the settled zones under every point of the plan. Calling Settled also starts the
    /// settle timer for zones that have only just loaded.
    /// </summary>
    static HashSet<long> LoadedZones(NavSearch route)
    {
      var zones = new HashSet<long>();
      if (ZoneSystem.instance == null) return zones;
      // Returns an empty set when ZoneSystem is missing, so an adopted plan then treats no zone as
      // seen.
      foreach (var point in route.Points)
      {
        long key = ZoneKey(point.X, point.Z);
        if (Settled(point.X, point.Z, key)) zones.Add(key);
      }
      return zones;
    }

    /// <summary>
    /// Reports whether any settled zone under the plan is not in _zonesSeen. Runs of consecutive
    /// points in the same zone are tested once; a zone the plan returns to later is tested again.
    /// </summary>
    static bool ZoneLoadedOnRoute(NavSearch route)
    {
      if (ZoneSystem.instance == null) return false;
      long previous = long.MinValue;
      foreach (var point in route.Points)
      {
        long key = ZoneKey(point.X, point.Z);
        if (key == previous) continue;
        previous = key;
        if (Settled(point.X, point.Z, key) && !_zonesSeen.Contains(key)) return true;
      }
      return false;
    }

    /// <summary>
    /// Clear wipes the old plan, search and destination first. The skip flags are then reset, so a
    /// new target tries the corridor and the route map again. Nothing is calculated until Start.
    /// </summary>
    internal static void SetTarget(Vector3 point, string name)
    {
      Clear();
      Destination = point;
      Name = name;
      _skipCorridor = false;
      _skipGraph = false;
      _graphPending = false;
      if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route target " + name + ", " + point.x.ToString("F0") + ", " + point.z.ToString("F0"));
    }

    /// <summary>
    /// The player-facing start. Repeated calls for the same target within one frame are ignored,
    /// and any running search is stopped before a whole-route calculation begins, either now or
    /// once KnownWorld has finished reading.
    /// </summary>
    internal static void Start()
    {
      if (!Destination.HasValue)
      {
        Problem = "Pick a destination first.";
        return;
      }
      if (_startFrame == Time.frameCount && _startTarget == Destination.Value) return;
      _startFrame = Time.frameCount;
      _startTarget = Destination.Value;
      StopWorker();
      // The search being stopped is left alone here, because Stopping cancels it once its thread
      // has ended.
      if (Search != null && !Search.Finished && !ReferenceEquals(Search, _stoppingSearch)) Search.Cancel();
      Search = null;
      Problem = null;
      _running = true;
      _automatic = false;
      BoatUsed = false;
      // The first Follow waits a full RouteRefresh, so the search has a chance to finish before
      // the player is followed.
      _next = Time.unscaledTime + Settings.RouteRefresh.Value;
      _tree = null; // A new route starts from nothing, the kept trees were for the old one.
      // Sea hazards are read before routing; if KnownWorld is busy, Tick runs the first Calculate
      // once it is done.
      if (!KnownWorld.RouteFresh) KnownWorld.Request(route: true);
      _waiting = KnownWorld.Busy;
      if (!_waiting) Calculate(fresh: true, all: true);
    }

    /// <summary>
    /// Builds the next search. fresh forces new nodes instead of the kept tree; all marks a
    /// whole-route search, while a check with all false keeps only the portals the shown route-map
    /// plan already uses. The order is: stop old work, pick the target (rejoin point or
    /// destination), try reusing the tree, build options, try the route map, then fall back to a
    /// grid search.
    /// </summary>
    static void Calculate(bool fresh, bool all = false)
    {
      if (!Destination.HasValue)
      {
        Problem = "Pick a destination first.";
        return;
      }
      // With no player position or no world generator nothing can be planned, and Problem says so.
      var start = Session.PlayerPosition();
      if (!start.HasValue || WorldGenerator.instance == null)
      {
        Problem = "Load a world and character first.";
        return;
      }
      _world = WorldGenerator.instance;
      // A still-running thread defers this call. The OR keeps a fresh or whole-route request from
      // being lost when several calls arrive before Tick replays the deferred one.
      StopWorker();
      if (Stopping())
      {
        _again = true;
        _againFresh |= fresh;
        _againAll |= all;
        return;
      }
      if (Search != null && !Search.Finished) Search.Cancel();
      Problem = null;
      _reported = false;
      // Hold and a pending better plan are cleared here; Follow sets _hold again right after
      // calling Calculate for a check.
      _hold = false;
      _better = null;
      _rejoinSearch = null;
      // The rejoin flag is consumed here. The check timer is pushed ahead only for a real plan,
      // not for a rejoin fragment.
      bool rejoin = _rejoin;
      _rejoin = false;
      if (!rejoin) _checkNext = Time.unscaledTime + CheckSeconds;
      var target = rejoin ? _rejoinAt : Destination.Value;
      // Outside the explored area the route would already head for that ground, so it is refused
      // here, where it is chosen, rather than left to the search drifting through.
      if (!ExplorerArea.Visible(target.x, target.z))
      {
        Problem = "Explorer mode: the destination is farther than ExplorerEdgeMeters from explored land and farther than ExplorerSenseMeters from you.";
        return;
      }
      _last = start.Value;
      var at = Aboard();
      // Remembered so Follow can tell when the player gets off or onto a boat.
      _wasAboard = at != null;
      // The player starts at sea, so the plan begins with a boat even before the cursor is on one.
      bool floating = at == null && AtSea(start.Value);
      // One flag value covers both cases: the search starts with the player already on water
      // transport.
      byte aboardFlags = (at != null || floating) ? (byte)1 : (byte)0;
      // The settings key the kept tree must match before it is reused.
      string key = RouteKey();
      // A corridor is only this trip's map while the player stays near it.
      if (!fresh && _tree != null && _tree.Corridor != null && !Abstraction.Inside(_tree.Corridor, start.Value.x, start.Value.z)) fresh = true;
      // The nodes kept from the last search stay valid while the conditions they were judged under
      // do not change; the heuristic is a lower bound either way, so keeping them never loses a route.
      if (!fresh && _tree != null && _treeKey == key && _hazards == KnownWorld.HazardVersion && Time.unscaledTime - _treeBuilt < Settings.RouteRebuildSeconds.Value)
      {
        // A reroute only starts a new search from the player's position on the old tree and
        // returns before any options are built, so it keeps the old tree's settings and worker
        // choice.
        Search = new NavSearch(start.Value.x, start.Value.z, _tree, aboardFlags);
        Reroutes++;
        Layers.Dirty();
        if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route rerouted on the kept tree, " + _tree.Expanded + " nodes known");
        return;
      }
      _hazards = KnownWorld.HazardVersion;
      // The options are read from Settings at this moment; a settings change reaches the next full
      // build through RouteKey.
      var options = new NavOptions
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
        Weight = Settings.SearchWeight.Value
      };
      int destinationRank = Rank(_world.GetBiome(target.x, target.z, 0.02f, false));
      // "My progress" uses ProgressRank. Ignore, or a destination of rank 0, gives 99, above every
      // rank, so no biome counts as dangerous. Otherwise the destination's rank is the limit: a
      // Swamp destination (3) marks ranks 4 and up.
      options.DangerRank = Settings.Danger.Value == 3 ? ProgressRank() : Settings.Danger.Value == 0 || destinationRank == 0 ? 99 : destinationRank;
      // The ship report is reset only for a real plan, so a rejoin fragment keeps the ship details
      // of the plan it joins.
      if (!rejoin)
      {
        ShipName = null;
        ShipKnown = true;
        _windUsed = false;
        NoShipNear = false;
      }
      var source = Vector3.zero;
      string chosenPrefab = null;
      // A rejoin looks for no ship: the fragment is a walk back to the plan.
      bool haveSource = !rejoin && PickShip(start.Value, at, out source, out chosenPrefab);
      if (Settings.UseShip.Value && !rejoin)
      {
        string build = Settings.BuildShip.Value;
        // The whole Ashlands sea is hot, so a route into it needs a ship that does not burn.
        if (((destinationRank == 7 || WorldGenerator.GetAshlandsOceanGradient(target.x, target.z) >= 0f) && at == null && !floating) && !HeatProofShip(haveSource ? chosenPrefab : build))
        {
          // Only heat-proof hulls are eligible then, and the one built is a drakkar.
          haveSource = PickShip(start.Value, null, out source, out chosenPrefab, heatProof: true);
          build = DrakkarPrefab;
        }
        // A player afloat is treated as having a ship right where they are; its prefab name falls
        // back to the build setting when no ship was picked.
        if (floating)
        {
          options.HasShip = true;
          options.ShipX = start.Value.x;
          options.ShipZ = start.Value.z;
          if (!haveSource) chosenPrefab = build;
        }
        else if (haveSource)
        {
          options.HasShip = true;
          options.ShipX = source.x;
          options.ShipZ = source.z;
        }
        // A boat is built only from land. BoatSource 1 forces building even when a ship is known;
        // otherwise building happens only without a known ship, and after the trip's first boat
        // only with MoreBoats on.
        options.BuildBoat = at == null && !floating && (Settings.BoatSource.Value == 1 || !haveSource) && (!BoatUsed || Settings.MoreBoats.Value);
        // BoatSource 2 with no ship found and no water underfoot is reported to the player by
        // Summary.
        NoShipNear = Settings.BoatSource.Value == 2 && !haveSource && !floating;
        // Without a known ship the route's ship is the one that would be built, so speeds and
        // heat-proofing come from that prefab.
        if (!haveSource && !floating) chosenPrefab = build;
        options.MoreBoats = Settings.MoreBoats.Value;
        options.BuildSeconds = Settings.BuildSeconds.Value;
        options.ExtraBoatSeconds = Settings.ExtraBoatSeconds.Value;
        options.HeatProof = HeatProofShip(chosenPrefab);
        options.ShipPrefab = chosenPrefab;
        // A ship of unknown speed gets a longship's.
        ShipKnown = ShipSpeeds.Of(chosenPrefab, out options.ShipPaddle, out options.ShipLow, out options.ShipHigh);
        // The planned sail speed sits 47% of the way from low to high: low 4 and high 10 give 4 +
        // 6 × 0.47 = 6.82 m/s.
        options.SailSpeed = options.ShipLow + (options.ShipHigh - options.ShipLow) * 0.47f;
        ShipName = chosenPrefab;
        if (Settings.UseWind.Value)
        {
          // The wind is averaged over the expected sailing time, capped at 1800 s: 3000 m at 6.82
          // m/s averages about 440 s.
          var wind = Wind.Mean(Mathf.Min(1800f, NavSearch.Distance(start.Value.x, start.Value.z, target.x, target.z) / options.SailSpeed));
          options.Wind = true;
          options.WindX = wind.X;
          options.WindZ = wind.Z;
          options.WindIntensity = wind.Intensity;
          // Kept so Follow can tell how far the wind has turned since this plan.
          _windX = wind.X;
          _windZ = wind.Z;
          _windUsed = true;
        }
        // Moder's power is planned for as long as it is active.
        options.Moder = options.Wind && ModerActive();
        // Kept so Follow can notice Moder's power starting or ending.
        _moderUsed = options.Moder;
      }
      // A check of a route from the route map keeps only the portals the shown plan already takes.
      bool choosingCheck = !all && _display != null && _display.Reached && _display.FromGraph;
      if (Settings.RoutePortals.Value && !Settings.CarryingOre.Value && !rejoin)
      {
        Portals.Refresh(0f);
        // Portals are grouped by tag, with a null tag as empty. Only tags with exactly two portals
        // form a pair, and pairs closer together than SkipGraphMeters are left out.
        foreach (var pair in Portals.List.GroupBy(p => p.Tag ?? "").Select(g => g.ToList()))
        {
          if (pair.Count != 2 || NavSearch.Distance(pair[0].X, pair[0].Z, pair[1].X, pair[1].Z) < SkipGraphMeters) continue;
          var a = pair[0];
          var b = pair[1];
          // Pair layout is first x, first z, second x, second z; PlanTakes, the open list and the
          // route-map request all read it in that order.
          var ends = new[]
          {
            a.X,
            a.Z,
            b.X,
            b.Z
          };
          if (choosingCheck && !PlanTakes(_display, ends)) continue;
          options.Portals.Add(ends);
        }
      }
      // A destination between the measured points is carried back to the nearest walkable ground
      // rather than refused, because it is usually just a marker on a hill's slope.
      float sx = target.x, sz = target.z;
      // The target is moved only when Snap moves it by more than half a metre on either axis.
      if (Abstraction.Snap(ref sx, ref sz) && (Math.Abs(sx - target.x) > 0.5f || Math.Abs(sz - target.z) > 0.5f))
      {
        if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route destination moved " + NavSearch.Distance(sx, sz, target.x, target.z).ToString("F0") + " m to walkable ground");
        target.x = sx;
        target.z = sz;
      }
      // Describes the ship situation: aboard flag, ship availability, its rounded position and
      // boat building. A failed route map stays skipped only while this stays the same.
      string graphKey = aboardFlags + " " + options.HasShip + " " + options.ShipX.ToString("F0") + " " + options.ShipZ.ToString("F0") + " " + options.BuildBoat;
      // A route map that failed is skipped while its key is current. Once the player has moved
      // away or the key no longer matches, the route map is tried again.
      if (_skipGraph && ((start.Value - _skipAt).sqrMagnitude > 100f * 100f || graphKey != _skipKey))
      {
        _skipGraph = false;
      }
      _graphKey = graphKey;
      // GraphRoute returns true only after it has created a route-map search in Search.
      if (!_skipGraph && GraphRoute(start.Value, target, options))
      {
        // A rejoin's joined plan is read back on Done rather than kept as the fresh one.
        if (rejoin) _rejoinSearch = Search;
        return;
      }
      // A route rejoining the plan is only worth anything on the route map.
      if (rejoin)
      {
        Calculate(fresh: true);
        return;
      }
      // Ashlands destinations do not run a grid search; they wait for the route map.
      if (!_skipGraph && Ashlands(target))
      {
        StopWorker();
        Search = null;
        _display = null;
        _running = true;
        _graphPending = true;
        Problem = _graphMissing < 0
          ? "The route map is starting. Routes to the Ashlands wait for it, the quick search can lead through lava."
          : "The route map is being built around this route (" + _graphMissing + " tiles left, nearest first). Routes to the Ashlands wait for it, the quick search can lead through lava.";
        Layers.Dirty();
        return;
      }
      // The abstraction narrows the grid search to the route's corridor on long trips.
      bool useCorridor = !_skipCorridor && Abstraction.Ready && NavSearch.Distance(start.Value.x, start.Value.z, target.x, target.z) >= CorridorMeters;
      if (Abstraction.LandmarksReady)
      {
        // The tables store walking times only, so a journey that could sail faster is left
        // uninformed rather than steered by the best of a walk and a sail.
        bool sailTables = Math.Max(options.SailSpeed, options.ShipHigh) / options.SailBias <= Abstraction.LandmarkSailSpeed + 0.001f;
        // A bound of 0 is always a valid lower bound. DryWater is read when the bound is asked
        // for, so landmarks stop steering a search as soon as a sample finds dry ground where the
        // generated map had water.
        options.Landmarks = (fromX, fromZ, toX, toZ, sail) =>
          ((!sail || sailTables) && !DryWater)
            ? Abstraction.LandmarkBound(fromX, fromZ, toX, toZ, sail)
            : 0f;
      }
      // The corridor weight wins over the landmark weight, which wins over the plain search
      // weight.
      options.Weight = useCorridor ? Settings.CorridorWeight.Value : Abstraction.LandmarksReady ? Settings.LandmarkWeight.Value : Settings.SearchWeight.Value;
      // The world is captured here on the game thread, and the search gets everything it needs
      // from these locals.
      float water = options.WaterLevel;
      var generator = _world;
      // Loaded terrain makes Sample use physics and the heightmaps, so such a search stays on the
      // game thread.
      bool loadedTerrain = Settings.LoadedTerrain.Value && ZoneSystem.instance != null;
      if (loadedTerrain)
      {
        // Height alone can accept a vertical rock side or the gap below a ledge. The tilt refuses
        // that, and it can only look where ground was measured.
        options.FineSample = 2f;
        // Sampled at 2 m where the ground is rough or detailed.
        options.Fine = RouteGround.Detail;
      }
      bool explorer = Settings.Explorer;
      float explorerEdge = Settings.ExplorerEdgeMeters.Value;
      // Taken here, for the same reason the world is captured here.
      var obstacles = KnownWorld.ObstacleCopy();
      // In explorer mode a near test, when available, replaces ExplorerArea.Blocks in Sample, and
      // only then may the search run on a thread.
      var nearTest = explorer ? ExplorerArea.NearTest(explorerEdge) : null;
      _threaded = !loadedTerrain && (!explorer || nearTest != null);
      float px = start.Value.x, pz = start.Value.z, gx = target.x, gz = target.z;
      float pathSpeed = 1f;
      // SpeedyPaths only counts when Read succeeds and the speed is above 1.
      bool paths = loadedTerrain && Settings.SpeedyPaths.Value && SpeedyPaths.Read(out pathSpeed) && pathSpeed > 1f;
      // Remembered ground is read wherever the loaded world is not, under the same setting.
      bool remembered = loadedTerrain;
      // The points the search must be allowed to leave hazards at: both ends, and every portal.
      var open = new List<Vector2> { new Vector2(px, pz), new Vector2(gx, gz) };
      foreach (var pair in options.Portals)
      {
        open.Add(new Vector2(pair[0], pair[1]));
        open.Add(new Vector2(pair[2], pair[3]));
      }
      // The second path circle around the goal exists only when remembered ground can supply paint
      // there.
      if (paths)
      {
        // Paths are used near the start and, on remembered ground, near the goal.
        options.PathSpeed = pathSpeed;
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

      // Squares are compared: a point 20 m away gives 400, within 26² = 676, so it is open.
      bool Open(float x, float z)
      {
        foreach (var point in open)
          if ((point.x - x) * (point.x - x) + (point.y - z) * (point.y - z) <= KeepOpen * KeepOpen) return true;
        return false;
      }

      // No crossing is reported near an open point. Heights below the water are raised to it. A
      // step with a loaded end is tested by raycast, and a step with any end not loaded is also
      // tested against remembered walls, so a mixed step gets both tests.
      bool GroundCrosses(NavPoint a, NavPoint b)
      {
        if (Open(a.X, a.Z) || Open(b.X, b.Z)) return false;
        float ah = Mathf.Max(a.Height, water);
        float bh = Mathf.Max(b.Height, water);
        bool crosses;
        if ((a.Source == 1 || b.Source == 1) && LoadedCrosses(a.X, ah, a.Z, b.X, bh, b.Z)) crosses = true;
        else crosses = remembered && (a.Source != 1 || b.Source != 1) && Remembered.Crosses(a.X, a.Z, ah, b.X, b.Z, bh);
        if (crosses) WallSteps++;
        return crosses;
      }

      // Reads one point in layers: generated biome and height, the detailed height with loaded
      // terrain on, then the loaded world or else remembered data. Later overrides win: standing
      // on a top makes land, a block makes an obstacle outside open points, a known sea obstacle
      // blocks water, and explorer mode can block anything.
      NavPoint Sample(float x, float z)
      {
        long began = Stopwatch.GetTimestamp();
        var biome = generator.GetBiome(x, z, 0.02f, false);
        float height = generator.GetBiomeHeight(biome, x, z, out Color mask, false, true);
        if (loadedTerrain) height = RouteGround.Height(generator, x, z);
        bool ashlands = biome == Heightmap.Biome.AshLands;
        bool blocked = false, onTop = false;
        float speed = 0f;
        bool real = loadedTerrain && Real(x, z, water, paths, ref height, out blocked, out onTop, out speed);
        // Source 1 means loaded, 2 remembered, 0 generated; GroundCrosses relies on these values.
        byte read = real ? (byte)1 : remembered ? Remember(x, z, water, paths, px, pz, gx, gz, ref height, ref blocked, ref onTop, ref speed) : (byte)0;
        var surface = NavSearch.Classify(height, water, ashlands, mask.a, WorldGenerator.GetAshlandsOceanGradient(x, z));
        if (onTop) surface = NavSurface.Land;
        if (blocked && !Open(x, z)) surface = NavSurface.Obstacle;
        if ((surface == NavSurface.Water || surface == NavSurface.AshWater) && KnownWorld.BlockedIn(obstacles, x, z)) surface = NavSurface.Obstacle;
        if (explorer && (nearTest != null ? ExplorerArea.BlocksWith(surface, Open(x, z), x, z, nearTest) : ExplorerArea.Blocks(surface, Open(x, z), x, z, explorerEdge))) surface = NavSurface.Obstacle;
        // Only loaded reads add to the timing shown in the log.
        if (real) LoadedTicks += Stopwatch.GetTimestamp() - began;
        return new NavPoint { Height = height, Surface = surface, Rank = (byte)Rank(biome), Speed = speed, Source = read };
      }

      // The wall test between points exists only with loaded terrain.
      if (loadedTerrain) options.Crosses = (a, b) => GroundCrosses(a, b);
      Search = new NavSearch(start.Value.x, start.Value.z, target.x, target.z, (x, z) => Sample(x, z), options, aboardFlags);
      // Each search starts its own count.
      WallSteps = RememberedSamples = PathSamples = BlockedSamples = SolidSamples = LoadedSamples = 0;
      LoadedTicks = 0;
      DryWater = false;
      // Built once the search is running, so the corridor is walked with the same Sample function.
      string corridorMode = "off";
      if (useCorridor)
      {
        // The corridor is built with options and the current sampler state; a null result means
        // the abstraction found no corridor, and the search then runs unrestricted.
        Search.Tree.Corridor = Abstraction.Corridor(options, start.Value.x, start.Value.z, target.x, target.z, aboardFlags, out int corridorRegions, out bool wallBudget);
        if (Search.Tree.Corridor != null && loadedTerrain) Abstraction.Allow(Search.Tree.Corridor, start.Value.x, start.Value.z, LoadedMeters);
        corridorMode = Search.Tree.Corridor != null ? corridorRegions + " regions" : "none found";
        // A wall budget result cancels the search outright instead of falling back to the whole
        // map.
        if (wallBudget)
        {
          // The map really has no way around, so neither does the slower search that would only
          // time out the same way and leave the player with nothing at all.
          Search.Cancel();
          Search = null;
          _tree = null;
          _running = false;
          Problem = destinationRank == 7 && !options.HeatProof
            ? "No way there is known. The Ashlands need a heat-proof ship (a drakkar) or a portal there."
            : "No way there is known. Lava, cliffs or boiling water cut it off. Try a nearer place.";
          if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route not searched, the abstraction holds no way there");
          Layers.Dirty();
          return;
        }
      }
      // The tree is kept with its key and build time for reroutes.
      _tree = Search.Tree;
      _treeKey = key;
      _treeBuilt = Time.unscaledTime;
      Layers.Dirty();
      if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route started, " + (Comfortable ? "comfortable" : "shortest") + ", grid " + options.Cell + " m, weight " + options.Weight.ToString("0.0") + ", ship " + (ShipName == null ? "none" : ShipName + (at != null ? " aboard" : options.BuildBoat ? " built at a shore" : " at " + options.ShipX.ToString("F0") + ", " + options.ShipZ.ToString("F0"))) + (options.MoreBoats ? ", more boats" : "") + (_threaded ? ", background thread" : ", game thread") + ", landmarks " + (options.Landmarks != null ? "on" : Abstraction.LandmarkState) + ", danger above rank " + options.DangerRank + ", portals " + options.Portals.Count + ", wind " + (options.Wind ? options.WindIntensity.ToString("0.00") : "off") + ", corridor " + corridorMode + ", detail " + (loadedTerrain ? "detailed on the 2 m ground, checked every " + options.Sample.ToString("0.#") + " m, " + options.FineSample.ToString("0.#") + " m where rough or detailed" : "fast") + (paths ? ", SpeedyPaths up to " + options.PathSpeed.ToString("0.00") : ""));
    }

    // The game's own raycast mask, which includes the static structures.
    static readonly AccessTools.FieldRef<ZoneSystem, int> StaticSolidMask =
      AccessTools.FieldRefAccess<ZoneSystem, int>("m_staticSolidRayMask");
    /// <summary>
    /// Shared buffers for the non-allocating physics queries. Real fills them and only runs with
    /// loaded terrain, which keeps the search on the game thread, so nothing else uses them at the
    /// same time.
    /// </summary>
    static readonly Collider[] Hits = new Collider[8];
    // Built pieces, left out of the mask unless detailed structures are on. Masks are cached.
    static int _pieceLayers = -1;
    static readonly RaycastHit[] LineHits = new RaycastHit[16];
    /// <summary>
    /// Every layer but terrain, cached on first use; wall and rock tests use it so the ground
    /// itself never counts as a wall.
    /// </summary>
    static int _wallMask = -1;
    static readonly RaycastHit[] DownHits = new RaycastHit[24];
    // The local planners around built places at either end of the plan. The flag says which end
    // of the plan they start from.
    static readonly List<(LocalPlan plan, bool start, float began)> _local = new List<(LocalPlan, bool, float)>();
    static readonly Collider[] Near = new Collider[8];
    static int _pieceMask = -1;
    static readonly AccessTools.FieldRef<TerrainComp, uint> TerrainRevision =
      AccessTools.FieldRefAccess<TerrainComp, uint>("m_lastDataRevision");
    static long _worldUid = long.MinValue;
    static readonly RaycastHit[] TopHits = new RaycastHit[8];
    static readonly RaycastHit[] ShapeHits = new RaycastHit[32];

    /// <summary>
    /// A standing body is tested as a capsule from Knee to Head above the surface with radius Body.
    /// </summary>
    const float Knee = 0.6f;
    const float Head = 1.8f;
    const float Body = 0.3f;
    /// <summary>
    /// A solid top at most this far above the surface is stood on; a higher one blocks.
    /// </summary>
    const float StepUp = 1f;
    const float LoadedMeters = 192f;
    const float KeepOpen = 26f;
    const float PathMeters = 260f;
    /// <summary>
    /// The route map's open radius around the ends, used in the request and in GroundHit.
    /// </summary>
    const float RouteOpen = 8f;
    internal static int LoadedSamples;
    internal static int SolidSamples;
    internal static int BlockedSamples;
    internal static int PathSamples;
    internal static long LoadedTicks;
    internal static bool DryWater;
    internal static int RememberedSamples;
    internal static int WallSteps;
    const float AtSeaShipMeters = 20f;
    /// <summary>
    /// How far from the built place along the plan's walking points the local plan reaches.
    /// </summary>
    const float LocalMeters = 60f;
    /// <summary>
    /// Built counts a place as built when at least BuiltPieces pieces lie within BuiltRadius.
    /// </summary>
    const float BuiltRadius = 30f;
    const int BuiltPieces = 4;
    static NavSearch _localFor;
    internal static int LocalRefines;
    static float _snapshotNext;
    static float _saveNext;
    static bool _rememberedDirty;
    /// <summary>
    /// One zone is remembered per second within two zones of the player, a 5 by 5 block.
    /// </summary>
    const float SnapshotSeconds = 1f;
    const float SaveSeconds = 30f;
    const int SnapshotReach = 2;
    /// <summary>
    /// How far above the ground a hit must be to count as a rock: the smaller height in the
    /// Ashlands, the larger elsewhere.
    /// </summary>
    const float RockAbove = 0.3f;
    const float BigRockAbove = 1.5f;
    const float ShapeDepth = -6000f;
    /// <summary>
    /// A measured shape is capped at 160 one-metre cells on each side.
    /// </summary>
    const int ShapeMaxCells = 160;

    /// <summary>
    /// Piece layers are cut from the game's static mask unless detailed structures are on; the
    /// piece mask is cached on first use.
    /// </summary>
    static int SolidMask(ZoneSystem zones)
    {
      if (_pieceLayers == -1) _pieceLayers = LayerMask.GetMask("piece", "piece_nonsolid");
      int mask = StaticSolidMask(zones);
      return Settings.DetailedStructures.Value ? mask : mask & ~_pieceLayers;
    }

    // The loaded world at one point: its ground, a solid standing on it, and a path painted there.
    static bool Real(float x, float z, float water, bool paths, ref float height, out bool blocked, out bool onTop, out float speed)
    {
      blocked = onTop = false;
      speed = 0f;
      var at = new Vector3(x, 0f, z);
      if (!Heightmap.GetHeight(at, out float ground)) return false;
      LoadedSamples++;
      // Generated water found dry in the loaded world sets DryWater, which turns off landmark
      // bounds.
      bool wasWater = height < water - 0.5f;
      height = ground;
      if (wasWater && ground >= water) DryWater = true;
      int mask = SolidMask(ZoneSystem.instance);
      float surface = Mathf.Max(ground, water);
      Collider stand = null;
      // The ray starts at 1000 m and runs 2000 m down; hits on rigidbodies such as ships are
      // ignored.
      bool hit = Physics.Raycast(new Vector3(x, 1000f, z), Vector3.down, out RaycastHit down, 2000f, mask) && down.collider.attachedRigidbody == null;
      // Only a hit more than RockAbove over the ground or water counts as something standing
      // there.
      if (hit && down.point.y > surface + RockAbove)
      {
        SolidSamples++;
        // With surface 40, a top at 40.8 inside the capsule is stood on at 40.8, while a top at 42
        // blocks. A top at 40.5 is counted but misses the capsule from 40.6, so the point stays as
        // it was.
        int count = Physics.OverlapCapsuleNonAlloc(new Vector3(x, surface + Knee, z), new Vector3(x, surface + Head, z), Body, Hits, mask, QueryTriggerInteraction.Ignore);
        bool solid = false;
        for (int i = 0; i < count && !solid; i++) solid = Hits[i] != null && Hits[i].attachedRigidbody == null;
        if (solid && down.point.y - surface <= StepUp)
        {
          height = down.point.y;
          onTop = true;
          stand = down.collider;
          if (wasWater) DryWater = true;
        }
        else if (solid)
        {
          blocked = true;
          BlockedSamples++;
        }
      }
      else if (hit) stand = down.collider;
      // Path speed is read only where the player stands, on a top or on dry ground, never on a
      // blocked point.
      if (paths && !blocked && (onTop || ground >= water)) speed = PathSpeed(stand, at);
      return true;
    }

    // The remembered world at one point, for zones that are not loaded.
    static byte Remember(float x, float z, float water, bool paths, float px, float pz, float gx, float gz, ref float height, ref bool blocked, ref bool onTop, ref float speed)
    {
      byte source = 0;
      if (Remembered.Ground(x, z, out float ground, out int paint))
      {
        bool wasWater = height < water - 0.5f;
        height = ground;
        source = 2;
        if (wasWater && ground >= water) DryWater = true;
        if (paths && ground >= water && (NavSearch.Distance(x, z, px, pz) <= PathMeters || NavSearch.Distance(x, z, gx, gz) <= PathMeters))
        {
          float pathSpeed = SpeedyPaths.Of(paint);
          if (!Mathf.Approximately(pathSpeed, 1f))
          {
            speed = pathSpeed;
            PathSamples++;
          }
        }
      }
      if (Remembered.Point(x, z, Mathf.Max(height, water), out float top, out bool wall))
      {
        source = 2;
        if (wall)
        {
          blocked = true;
          BlockedSamples++;
        }
        else
        {
          height = top;
          onTop = true;
        }
      }
      if (source == 2) RememberedSamples++;
      return source;
    }

    // Whether a wall stands between two points at knee and chest height. Doors do not count.
    internal static bool LoadedCrosses(float ax, float ay, float az, float bx, float by, float bz)
    {
      // Casts two rays between the points, one at 0.8 m and one at 1.6 m above each end, through
      // everything but terrain. Any static collider that is not part of a door counts as a wall. A
      // pass whose points nearly coincide is skipped.
      if (ZoneSystem.instance == null) return false;
      if (_wallMask == -1) _wallMask = ~(1 << LayerMask.NameToLayer("terrain"));
      int mask = SolidMask(ZoneSystem.instance) & _wallMask;
      for (int pass = 0; pass < 2; pass++)
      {
        float lift = pass == 0 ? 0.8f : 1.6f;
        var from = new Vector3(ax, ay + lift, az);
        var line = new Vector3(bx, by + lift, bz) - from;
        float length = line.magnitude;
        if (length < 0.01f) continue;
        int count = Physics.RaycastNonAlloc(from, line / length, LineHits, length, mask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
          var collider = LineHits[i].collider;
          if (collider != null && collider.attachedRigidbody == null && collider.GetComponentInParent<Door>() == null) return true;
        }
      }
      return false;
    }

    /// <summary>
    /// The negation LocalPlan is given as its step test.
    /// </summary>
    static bool StepClear(float ax, float ay, float az, float bx, float by, float bz) => !LoadedCrosses(ax, ay, az, bx, by, bz);

    /// <summary>
    /// The ship the game reports as local is taken first, then the one the player stands on.
    /// </summary>
    static Ship Aboard()
    {
      var ship = Ship.GetLocalShip();
      if (ship == null && Player.m_localPlayer != null) ship = Player.m_localPlayer.GetStandingOnShip();
      return ship;
    }

    // The player is in deep water, either beside a ship or too far from shore to wade out.
    static bool AtSea(Vector3 at)
    {
      if (ZoneSystem.instance == null || Player.m_localPlayer == null) return false;
      bool shipNear = false;
      if (Ship.Instances != null)
      {
        foreach (var updater in Ship.Instances)
        {
          if (updater is Ship ship && ship != null && (ship.transform.position - at).sqrMagnitude <= AtSeaShipMeters * AtSeaShipMeters)
          {
            shipNear = true;
            break;
          }
        }
      }
      if (!shipNear && !Player.m_localPlayer.InWater()) return false;
      float water = ZoneSystem.instance.m_waterLevel;
      // The loaded heightmap is read first, then the generated height, then the water level
      // itself.
      float Ground(Vector3 p)
      {
        if (Heightmap.GetHeight(p, out float height)) return height;
        return WorldGenerator.instance == null ? water : WorldGenerator.instance.GetHeight(p.x, p.z);
      }
      if (water - Ground(at) < Settings.WadeDepth.Value + 1f) return false;
      if (shipNear) return true;
      if (Settings.MaxSwim.Value <= 0f) return false;
      float reach = Settings.MaxSwim.Value / 2f;
      for (int i = 0; i < 8; i++)
      {
        float angle = i * Mathf.PI / 4f;
        if (water - Ground(at + new Vector3(Mathf.Cos(angle) * reach, 0f, Mathf.Sin(angle) * reach)) < Settings.WadeDepth.Value) return false;
      }
      return true;
    }

    // Every floor at a point a player can stand on, from the ground up.
    static float[] Floors(float x, float z)
    {
      var zones = ZoneSystem.instance;
      if (zones == null) return null;
      int mask = StaticSolidMask(zones);
      float water = zones.m_waterLevel;
      int count = Physics.RaycastNonAlloc(new Vector3(x, 1000f, z), Vector3.down, DownHits, 2000f, mask, QueryTriggerInteraction.Ignore);
      var floors = new List<float>(4);
      for (int i = 0; i < count; i++)
      {
        var hit = DownHits[i];
        if (hit.collider == null || hit.collider.attachedRigidbody != null || hit.normal.y < 0.6f || hit.point.y < water - 0.3f) continue;
        float y = hit.point.y;
        int inside = Physics.OverlapCapsuleNonAlloc(new Vector3(x, y + Knee, z), new Vector3(x, y + Head, z), Body, Hits, mask, QueryTriggerInteraction.Ignore);
        bool clear = true;
        for (int j = 0; j < inside && clear; j++) clear = Hits[j] == null || Hits[j].attachedRigidbody != null || Hits[j].GetComponentInParent<Door>() != null;
        if (clear) floors.Add(y);
      }
      floors.Sort();
      for (int i = floors.Count - 1; i > 0; i--)
        if (floors[i] - floors[i - 1] < 0.3f) floors.RemoveAt(i);
      return floors.ToArray();
    }

    /// <summary>
    /// A built piece gives the speed of its material, otherwise the terrain paint under the point
    /// is used. Returns 0 for ordinary speed, so only real path speeds are counted and used.
    /// </summary>
    static float PathSpeed(Collider stand, Vector3 point)
    {
      int ground = 0;
      var piece = stand != null ? stand.GetComponentInParent<WearNTear>() : null;
      if (piece != null) ground = SpeedyPaths.FromMaterial((int)piece.m_materialType);
      else
      {
        var heightmap = stand != null ? stand.GetComponent<Heightmap>() : null;
        if (heightmap == null) heightmap = Heightmap.FindHeightmap(point);
        if (heightmap != null) ground = SpeedyPaths.FromPaint(heightmap.GetPaintMask(point));
      }
      float speed = SpeedyPaths.Of(ground);
      if (Mathf.Approximately(speed, 1f)) return 0f;
      PathSamples++;
      return speed;
    }

    /// <summary>
    /// The count returned is capped by the eight-slot buffer, so the threshold is capped at that
    /// size too.
    /// </summary>
    static bool Built(Vector3 at)
    {
      if (_pieceMask == -1) _pieceMask = LayerMask.GetMask("piece");
      return Physics.OverlapSphereNonAlloc(at, BuiltRadius, Near, _pieceMask, QueryTriggerInteraction.Ignore) >= Math.Min(BuiltPieces, Near.Length);
    }

    // Built places at either end of the plan get a fine local plan through their floors and doors.
    static void StartLocal(NavSearch route)
    {
      _local.Clear();
      _localFor = null;
      if (!Settings.LoadedTerrain.Value || !Settings.DetailedStructures.Value || ZoneSystem.instance == null || route.Points.Count < 2 || Aboard() != null || Player.m_localPlayer == null) return;
      var player = Player.m_localPlayer.transform.position;
      float maxSlope = Mathf.Tan(Settings.MaxSlope.Value * Mathf.Deg2Rad);
      var points = route.Points;
      if (Built(player))
      {
        int end = points.Count - 1;
        // The start plan ends at the first point that leaves the land or lies beyond LocalMeters.
        // A non-land point ends it one point earlier, but never before point 1; with no such point
        // it runs to the last point.
        for (int i = 1; i < points.Count; i++)
        {
          if (points[i].Mode != NavMode.Land || NavSearch.Distance(points[i].X, points[i].Z, player.x, player.z) > LocalMeters)
          {
            end = points[i].Mode != NavMode.Land ? Math.Max(1, i - 1) : i;
            break;
          }
        }
        var to = points[end];
        _local.Add((new LocalPlan(player.x, player.y, player.z, to.X, to.Height, to.Z, 68f, Settings.WalkSpeed.Value, maxSlope, Floors, StepClear, 20000), true, Time.unscaledTime));
      }
      var last = points[points.Count - 1];
      if (Destination.HasValue && NavSearch.Distance(last.X, last.Z, player.x, player.z) > 120f && ZoneSystem.instance.IsZoneLoaded(new Vector3(last.X, 0f, last.Z)) && Built(new Vector3(last.X, last.Height, last.Z)))
      {
        int begin = 0;
        // Mirrors the start: the plan begins at the first point, counted back from the end, that
        // is not land or lies beyond LocalMeters, never past the second-to-last point.
        for (int i = points.Count - 2; i > 0; i--)
        {
          if (points[i].Mode != NavMode.Land || NavSearch.Distance(points[i].X, points[i].Z, last.X, last.Z) > LocalMeters)
          {
            begin = points[i].Mode != NavMode.Land ? Math.Min(points.Count - 2, i + 1) : i;
            break;
          }
        }
        // A destination with a real height above 0.1 is used as the goal floor, otherwise the
        // plan's own height.
        float goalHeight = Destination.Value.y > 0.1f ? Destination.Value.y : last.Height;
        var from = points[begin];
        _local.Add((new LocalPlan(from.X, from.Height, from.Z, last.X, goalHeight, last.Z, 68f, Settings.WalkSpeed.Value, maxSlope, Floors, StepClear, 20000), false, Time.unscaledTime));
      }
      if (_local.Count > 0) _localFor = route;
    }

    /// <summary>
    /// Local plans are dropped when the shown plan changed or was cancelled. The first plan is
    /// stepped within RouteBudget each tick; once done, its path is spliced into the plan. The
    /// joining end is swapped for the nearest plan point, so the splice meets the plan exactly.
    /// </summary>
    static void LocalTick()
    {
      if (_local.Count == 0) return;
      if (_localFor == null || !ReferenceEquals(_localFor, _display) || _localFor.Cancelled)
      {
        _local.Clear();
        _localFor = null;
        return;
      }
      var (plan, start, began) = _local[0];
      if (!plan.Step(Settings.RouteBudget.Value)) return;
      _local.RemoveAt(0);
      var points = _localFor.Points;
      if (plan.Found && plan.Path.Count >= 2 && points.Count >= 2)
      {
        var refined = new List<NavPoint>(plan.Path.Count);
        foreach (var (x, height, z) in plan.Path)
          refined.Add(new NavPoint { X = x, Z = z, Height = height, Surface = NavSurface.Land, Mode = NavMode.Land, Source = 1 });
        if (start)
        {
          var end = plan.Path[plan.Path.Count - 1];
          int index = NearestPoint(points, end.Item1, end.Item3, true);
          refined[refined.Count - 1] = points[index];
          // The plan's points from 0 up to the joining point are replaced by the refined start.
          _localFor.Replace(0, index, refined);
        }
        else
        {
          int index = NearestPoint(points, plan.Path[0].Item1, plan.Path[0].Item3, false);
          refined[0] = points[index];
          // The plan's points from the joining point to the end are replaced by the refined end.
          _localFor.Replace(index, points.Count - 1, refined);
        }
        LocalRefines++;
        Layers.Dirty();
      }
      if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route base planner " + (start ? "at the start" : "at the destination") + ", " + (plan.Found ? "way found" : "no way, coarse route kept") + ", " + plan.CellsRead + " cells read, " + plan.Expanded + " nodes, " + ((Time.unscaledTime - began) * 1000f).ToString("F0") + " ms over frames");
    }

    /// <summary>
    /// The strict comparison keeps the earliest of equally near points; first only chooses the
    /// default returned when no distance compares lower.
    /// </summary>
    static int NearestPoint(List<NavPoint> points, float x, float z, bool first)
    {
      int nearest = first ? 0 : points.Count - 1;
      float best = float.MaxValue;
      for (int i = 0; i < points.Count; i++)
      {
        float d = NavSearch.Distance(points[i].X, points[i].Z, x, z);
        if (d < best)
        {
          best = d;
          nearest = i;
        }
      }
      return nearest;
    }

    /// <summary>
    /// One cache file per world uid, under Unity's temporary cache folder.
    /// </summary>
    static string CachePath(long uid) => Path.Combine(Application.temporaryCachePath, "ValheimNavigator", "remembered_" + uid + ".bin");

    /// <summary>
    /// Loads only when the world uid changes, so each world is read once per change. Resetting the
    /// dirty flag means nothing is saved until something new is remembered for this world. A read
    /// error clears the data and carries on empty.
    /// </summary>
    internal static void LoadRemembered()
    {
      if (ZNet.instance == null) return;
      long uid = ZNet.instance.GetWorldUID();
      if (uid == _worldUid) return;
      _worldUid = uid;
      _rememberedDirty = false;
      try
      {
        bool loaded = Remembered.Load(CachePath(uid));
        if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("remembered world " + (loaded ? "loaded, " + Remembered.BoxCount + " solids and " + Remembered.SnapshotCount + " terraformed zones" : "empty for this world"));
      }
      catch (Exception error)
      {
        Remembered.Clear();
        Plugin.Log.LogWarning("remembered world could not be read, starting empty: " + error.Message);
      }
    }

    // The terrain and rocks of settled zones around the player are remembered, one zone per tick,
    // and saved every SaveSeconds when they changed.
    static void RememberTick()
    {
      if (ZNet.instance == null) return;
      LoadRemembered();
      // Changes to the known solids also make the remembered data worth saving.
      if (KnownWorld.BoxesChanged)
      {
        KnownWorld.BoxesChanged = false;
        _rememberedDirty = true;
      }
      if (Time.unscaledTime >= _snapshotNext && ZoneSystem.instance != null && Player.m_localPlayer != null)
      {
        _snapshotNext = Time.unscaledTime + SnapshotSeconds;
        var zone = ZoneSystem.GetZone(Player.m_localPlayer.transform.position);
        for (int dz = -SnapshotReach; dz <= SnapshotReach; dz++)
        {
          for (int dx = -SnapshotReach; dx <= SnapshotReach; dx++)
          {
            var center = ZoneSystem.GetZonePos(new Vector2s(zone.x + dx, zone.y + dz));
            long key = Remembered.ZoneOf(center.x, center.z);
            if (!Settled(center.x, center.z, ZoneKey(center.x, center.z))) continue;
            var terrain = TerrainComp.FindTerrainCompiler(center);
            if (terrain == null) continue;
            uint revision = TerrainRevision(terrain);
            // A snapshot is retaken only when the zone's terrain revision differs from the one
            // stored.
            if (!Remembered.HasSnapshot(key, revision))
            {
              TakeSnapshot(key, revision);
              _rememberedDirty = true;
              return;
            }
          }
        }
        for (int dz = -SnapshotReach; dz <= SnapshotReach; dz++)
        {
          for (int dx = -SnapshotReach; dx <= SnapshotReach; dx++)
          {
            var center = ZoneSystem.GetZonePos(new Vector2s(zone.x + dx, zone.y + dz));
            long key = Remembered.ZoneOf(center.x, center.z);
            if (!Remembered.TopsCurrent(key) && Settled(center.x, center.z, ZoneKey(center.x, center.z)))
            {
              TakeTops(key);
              _rememberedDirty = true;
              if (!RouteStore.WarmUp) return;
            }
          }
        }
      }
      if (_rememberedDirty && Time.unscaledTime >= _saveNext)
      {
        _saveNext = Time.unscaledTime + SaveSeconds;
        _rememberedDirty = false;
        string path = CachePath(_worldUid);
        // The save runs on a pool thread with the path taken now, so a world change meanwhile
        // cannot redirect it.
        ThreadPool.QueueUserWorkItem(_ =>
        {
          try
          {
            Remembered.Save(path);
          }
          catch (Exception error)
          {
            Plugin.Log.LogWarning("remembered world could not be saved: " + error.Message);
          }
        });
      }
    }

    /// <summary>
    /// Samples the zone on a Side by Side grid: the loaded height, else the generated height, else
    /// the water level, and the path code of the terrain paint at each point.
    /// </summary>
    static void TakeSnapshot(long key, uint revision)
    {
      var snapshot = new Remembered.Snapshot { Revision = revision };
      float water = ZoneSystem.instance.m_waterLevel;
      for (int row = 0; row < Remembered.Side; row++)
      {
        for (int column = 0; column < Remembered.Side; column++)
        {
          Remembered.GridPoint(key, column, row, out float x, out float z);
          var at = new Vector3(x, 0f, z);
          int index = row * Remembered.Side + column;
          // The index is row-major: row × Side + column.
          snapshot.Height[index] = Heightmap.GetHeight(at, out float height) ? height : WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : water;
          var heightmap = Heightmap.FindHeightmap(at);
          snapshot.Ground[index] = heightmap != null ? (byte)SpeedyPaths.FromPaint(heightmap.GetPaintMask(at)) : (byte)0;
        }
      }
      Remembered.Store(key, snapshot);
      if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("remembered the terrain of zone " + (int)(key >> 32) + ", " + (int)(uint)key + " (" + Remembered.SnapshotCount + " zones)");
    }

    // The tops of rocks standing on the ground, trees, creatures and built pieces left out.
    static void TakeTops(long key)
    {
      var tops = new float[Remembered.Side * Remembered.Side];
      if (_wallMask == -1) _wallMask = ~(1 << LayerMask.NameToLayer("terrain"));
      // Terrain and pieces are removed from the static solid mask.
      int mask = SolidMask(ZoneSystem.instance) & _wallMask & ~_pieceLayers;
      int onRock = 0;
      for (int row = 0; row < Remembered.Side; row++)
      {
        for (int column = 0; column < Remembered.Side; column++)
        {
          Remembered.GridPoint(key, column, row, out float x, out float z);
          int index = row * Remembered.Side + column;
          tops[index] = float.NaN;
          if (!Heightmap.GetHeight(new Vector3(x, 0f, z), out float ground)) continue;
          float above = WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(x, z, 0.02f, false) == Heightmap.Biome.AshLands ? RockAbove : BigRockAbove;
          int count = Physics.RaycastNonAlloc(new Vector3(x, ground + 80f, z), Vector3.down, TopHits, 80f, mask, QueryTriggerInteraction.Ignore);
          float top = float.NaN;
          for (int i = 0; i < count; i++)
          {
            var collider = TopHits[i].collider;
            if (collider == null || collider.attachedRigidbody != null || collider.GetComponentInParent<TreeBase>() != null || collider.GetComponentInParent<Character>() != null || collider.GetComponentInParent<Piece>() != null) continue;
            float y = TopHits[i].point.y;
            if (y > ground + above && (float.IsNaN(top) || y > top)) top = y;
          }
          if (!float.IsNaN(top))
          {
            tops[index] = top;
            onRock++;
          }
        }
      }
      Remembered.StoreTops(key, tops);
      if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("remembered the rocks of zone " + (int)(key >> 32) + ", " + (int)(uint)key + ": " + onRock + " of " + tops.Length + " points on a rock");
    }

    // The top surface of a huge rock prefab, measured on an inert copy placed far below the world.
    internal static int MeasureShape(GameObject prefab)
    {
      GameObject holder = null;
      try
      {
        holder = new GameObject("ValheimNavigator_shape");
        holder.SetActive(false);
        holder.transform.position = new Vector3(0f, ShapeDepth, 0f);
        var copy = UnityEngine.Object.Instantiate(prefab, holder.transform);
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        copy.transform.localScale = Vector3.one;
        foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
          if (behaviour != null) UnityEngine.Object.DestroyImmediate(behaviour);
        foreach (var body in copy.GetComponentsInChildren<Rigidbody>(true))
          if (body != null) UnityEngine.Object.DestroyImmediate(body);
        holder.SetActive(true);
        // Without syncing, the raycasts below would not see the newly activated colliders.
        Physics.SyncTransforms();
        bool any = false;
        var bounds = default(Bounds);
        foreach (var collider in copy.GetComponentsInChildren<Collider>())
        {
          if (collider.isTrigger) continue;
          if (!any)
          {
            bounds = collider.bounds;
            any = true;
          }
          else bounds.Encapsulate(collider.bounds);
        }
        if (!any) return -1;
        var origin = holder.transform.position;
        // The grid starts at the whole metre below the bounds: x from -3.4 to 5.2 gives minX -4
        // and width ceil(9.2) + 1 = 11.
        float minX = Mathf.Floor(bounds.min.x - origin.x);
        float minZ = Mathf.Floor(bounds.min.z - origin.z);
        int width = Mathf.Min(ShapeMaxCells, Mathf.CeilToInt(bounds.max.x - origin.x - minX) + 1);
        int depth = Mathf.Min(ShapeMaxCells, Mathf.CeilToInt(bounds.max.z - origin.z - minZ) + 1);
        var top = new float[width * depth];
        float rayFrom = bounds.max.y + 2f;
        float rayLength = bounds.size.y + 4f;
        int points = 0;
        for (int row = 0; row < depth; row++)
        {
          for (int column = 0; column < width; column++)
          {
            float highest = float.NaN;
            // Every layer is hit, but only hits on the copy count, and heights are stored relative
            // to the holder.
            int count = Physics.RaycastNonAlloc(new Vector3(origin.x + minX + column, rayFrom, origin.z + minZ + row), Vector3.down, ShapeHits, rayLength, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
              var collider = ShapeHits[i].collider;
              if (collider == null || !collider.transform.IsChildOf(copy.transform)) continue;
              float y = ShapeHits[i].point.y - origin.y;
              if (float.IsNaN(highest) || y > highest) highest = y;
            }
            top[row * width + column] = highest;
            if (!float.IsNaN(highest)) points++;
          }
        }
        if (points == 0) return -1;
        int index = Remembered.AddShape(new Remembered.Shape { Name = prefab.name, MinX = minX, MinZ = minZ, W = width, H = depth, Top = top });
        if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("huge rock shape " + prefab.name + ": " + width + " x " + depth + " m, " + points + " points on it");
        return index;
      }
      catch (Exception error)
      {
        Plugin.Log.LogWarning("huge rock shape " + prefab.name + " could not be measured: " + error.Message);
        return -1;
      }
      finally
      {
        if (holder != null) UnityEngine.Object.DestroyImmediate(holder);
      }
    }

    /// <summary>
    /// True for a destination of rank 7 or on the Ashlands sea gradient.
    /// </summary>
    static bool Ashlands(Vector3 target) =>
      Rank(WorldGenerator.instance.GetBiome(target.x, target.z, 0.02f, false)) == 7 || WorldGenerator.GetAshlandsOceanGradient(target.x, target.z) >= 0f;

    /// <summary>
    /// The ship prefab of the current plan, shown in Summary and the logs.
    /// </summary>
    internal static string ShipName;
    internal static bool ShipKnown = true;
    /// <summary>
    /// The distance to a ship beyond ShipMeters, set by PickShip for Summary's explanation.
    /// </summary>
    internal static float FarShipMeters;
    internal static bool FarShipUsed;
    static string _treeKey;
    static bool _wasAboard;
    const string DrakkarPrefab = "VikingShip_Ashlands";
    const float LongSwim = 150f;

    /// <summary>
    /// -1 until GraphRoute learns how many tiles are still missing.
    /// </summary>
    static int _graphMissing = -1;

    /// <summary>
    /// Indexed by Settings.Danger: 0 ignore, 1 avoid, 2 block, 3 by progress.
    /// </summary>
    internal static readonly string[] DangerNames = { "Ignore", "Avoid", "Never walk", "My progress" };
    /// <summary>
    /// Order matters: ProgressRank turns the index of a found key into a rank.
    /// </summary>
    static readonly string[] Bosses =
    {
      "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
      "defeated_goblinking", "defeated_queen", "defeated_fader"
    };
    /// <summary>
    /// Indexed by biome rank, 0 for the ocean to 8.
    /// </summary>
    static readonly string[] BiomeNames =
    {
      "the ocean", "the Meadows", "the Black Forest", "the Swamp", "the Mountains",
      "the Plains", "the Mistlands", "the Ashlands", "the Deep North"
    };
    /// <summary>
    /// Null when the field cannot be found; HeatProofShip then relies on the name alone.
    /// </summary>
    static readonly AccessTools.FieldRef<Ship, bool> AshlandsReady = ReadyField();

    static AccessTools.FieldRef<Ship, bool> ReadyField()
    {
      try { return AccessTools.FieldRefAccess<Ship, bool>("m_ashlandsReady"); }
      catch (Exception) { return null; }
    }

    internal static bool NoShipNear;
    internal static bool BoatUsed;

    // ────────────────────────────────────────────────────────────── corridors

    // The abstraction only pays off when it costs less than the search it narrows.
    const float CorridorMeters = 1500f;

    /// <summary>
    /// Set after a corridor held no route; only SetTarget clears it.
    /// </summary>
    static bool _skipCorridor;
    static bool _skipGraph;
    static Vector3 _skipAt;
    static string _skipKey;
    static string _graphKey;

    const float SkipGraphMeters = 100f;
    internal static int GraphRoutes;
    internal static int GraphFallbacks;
    static bool _graphPending; // A destination the route map does not cover yet; a search runs once it is built.
    /// <summary>
    /// The route engine kept across routes; it is rebuilt when RouteStore's rules object changes.
    /// </summary>
    static RouteQuery _query;
    static ZoneGraph.Rules _queryRules;
    /// <summary>
    /// The seconds charged for a remembered wall on the route map.
    /// </summary>
    const float WallSeconds = 180f;

    /// <summary>
    /// Returns false when the route store is not running, when the area around the route is not
    /// built yet (marking the route as pending), or in explorer mode before the near test exists.
    /// Otherwise it builds a route-map request from the options and puts a search in Search that
    /// runs on a thread.
    /// </summary>
    static bool GraphRoute(Vector3 player, Vector3 target, NavOptions options)
    {
      var rules = RouteStore.Rules;
      if (!RouteStore.Running || rules == null) return false;
      float fromX = player.x, fromZ = player.z, toX = target.x, toZ = target.z;
      // Want is called before Ready, so an unbuilt area is queued for building either way.
      RouteStore.Want(fromX, fromZ, toX, toZ);
      _graphPending = false;
      if (!RouteStore.Ready(fromX, fromZ, toX, toZ, out int reachMissing))
      {
        GraphFallbacks++;
        _graphPending = true;
        _graphMissing = reachMissing;
        if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route map not built around this route yet (" + (reachMissing < 0 ? "reading" : reachMissing + " tiles to build") + "), the grid search is used");
        return false;
      }
      var request = new RouteQuery.Request
      {
        StartX = fromX, StartZ = fromZ, GoalX = toX, GoalZ = toZ,
        Comfort = options.Comfortable, PortalSeconds = options.PortalSeconds, SwitchSeconds = options.SwitchSeconds,
        BuildSeconds = options.BuildSeconds, OpenMeters = RouteOpen, BuildBoat = options.BuildBoat,
        MoreBoats = options.BuildBoat && options.MoreBoats, ExtraBoatSeconds = options.ExtraBoatSeconds,
        HasShip = options.HasShip, ShipX = options.ShipX, ShipZ = options.ShipZ, HeatProof = options.HeatProof,
        Stop = () => _stopWorker // F1 or a new route abandons the search between slices
      };
      request.Portals.AddRange(options.Portals);
      var rocks = KnownWorld.ObstacleCopy();
      // A rock test is attached only when obstacles are known.
      if (rocks.Count > 0) request.Rock = (x, z) => KnownWorld.BlockedIn(rocks, x, z);
      // Walls remembered on the ground, paid for with WallSeconds.
      if (Settings.LoadedTerrain.Value)
      {
        float water = rules.Water;
        request.Crosses = (a, b) => Remembered.Crosses(a.X, a.Z, Math.Max(a.Height, water), b.X, b.Z, Math.Max(b.Height, water));
        request.WallSeconds = WallSeconds;
      }
      if (request.BuildBoat || request.HasShip)
      {
        // The route's own hull, not the widest anything is known to be.
        var hull = ShipHulls.Of(options.ShipPrefab);
        request.ShipDraft = hull.Draft;
        request.ShipBeam = hull.Beam;
      }
      // Changes with the rock version, which a cached result can be compared against.
      request.SolidsVersion = KnownWorld.RockVersion * 31;
      if (Settings.LoadedTerrain.Value) request.AreaSolids = Remembered.ZoneHash;
      if (options.Boats)
      {
        // Sailing speeds are divided by SailBias, as for the grid search.
        request.Sail = (dx, dz) => options.SailSpeedAlong(dx, dz) / options.SailBias;
        request.FastestSail = (options.Wind ? Math.Max(options.SailSpeed, options.ShipHigh) : options.SailSpeed) / options.SailBias;
      }
      if (Settings.Explorer)
      {
        var near = ExplorerArea.NearTest(Settings.ExplorerEdgeMeters.Value + 45.44f);
        if (near == null) return false; // The explored map is read first, then the graph.
        // The zone is the query's search space, so any part of it near explored land keeps it open.
        request.Allowed = (zx, zz) => near(zx * 64, zz * 64);
      }
      if (options.Comfortable && Settings.Danger.Value != 0)
      {
        // Distances become zone coordinates for the start and goal exceptions.
        int limit = options.DangerRank;
        int szx = RouteQuery.ZoneOf(fromX), szz = RouteQuery.ZoneOf(fromZ), gzx = RouteQuery.ZoneOf(toX), gzz = RouteQuery.ZoneOf(toZ);
        // Blocking makes the penalty infinite; otherwise it is at least 1, so a zone is never
        // cheaper than open ground.
        float penalty = options.DangerBlock ? float.PositiveInfinity : Math.Max(1f, options.DangerPenalty);
        request.FootFactor = (zx, zz) =>
        {
          // The player's own zone and the destination stay open.
          if ((zx == szx && zz == szz) || (zx == gzx && zz == gzz)) return 1f;
          var zone = RouteStore.Zone(zx, zz);
          if (zone == null || zone.Rank <= limit) return 1f;
          // A zone without per-rank areas weighs as a whole by its rank.
          if (zone.RankShare == null) return penalty;
          float overLimit = 0f;
          // Shares are stored as bytes out of 255. With penalty 3 and 102/255 = 40% of a zone over
          // the limit, the factor is 1 + 2 × 0.4 = 1.8; with blocking, a zone is closed only when
          // over half of it is over the limit.
          for (int rank = limit + 1; rank < zone.RankShare.Length; rank++) overLimit += zone.RankShare[rank] / 255f;
          if (!float.IsInfinity(penalty)) return 1f + (penalty - 1f) * overLimit;
          return overLimit > 0.5f ? penalty : 1f;
        };
        request.DangerRank = limit;
        request.DangerPenalty = penalty;
      }
      // One engine serves every route while the rules it was built with stay the same.
      var query = _query != null && ReferenceEquals(_queryRules, rules) ? _query : (_query = new RouteQuery(RouteStore.Zone, RouteStore.Sample, rules));
      _queryRules = rules;
      // The sampler rounds to the store's even-metre grid: x 13.2 gives round(6.6) = 7, so 14.
      Search = new NavSearch(() => query.Find(request),
        (x, z) => RouteStore.Sample(Mathf.RoundToInt(x * 0.5f) * 2, Mathf.RoundToInt(z * 0.5f) * 2),
        options);
      // A route-map query reads only the store, so it runs on a thread.
      _threaded = true;
      // Route-map searches keep no tree, so the next reroute builds anew.
      _tree = null;
      _treeBuilt = Time.unscaledTime;
      GraphRoutes++;
      Layers.Dirty();
      if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route started on the route map, " + (Comfortable ? "comfortable" : "shortest") + ", ship " + (ShipName == null ? "none" : ShipName + (options.HasShip ? " at " + options.ShipX.ToString("F0") + ", " + options.ShipZ.ToString("F0") : "") + (request.BuildBoat ? ", built at a shore" : "") + (request.MoreBoats ? ", more boats" : "")) + (request.HeatProof ? ", heat-proof" : "") + ", portals " + request.Portals.Count + ", wind " + (options.Wind ? options.WindIntensity.ToString("0.00") : "off") + (request.FootFactor != null ? ", danger above rank " + options.DangerRank : "") + (request.Allowed != null ? ", explorer" : ""));
      return true;
    }

    // ────────────────────────────────────────────────────────────── wind

    // Moder's power puts the wind behind the ship on every heading.
    internal static bool ModerActive()
    {
      var player = Player.m_localPlayer;
      return player != null && player.GetSEMan() != null && player.GetSEMan().HaveStatusAttribute(StatusEffect.StatusAttribute.SailingPower);
    }

    /// <summary>
    /// Atan2 of x over z gives degrees clockwise from north toward east, rounded to 45° sectors;
    /// the double modulo handles negative angles. x -1, z 0 gives -90°, sector -2, then (-2 % 8 +
    /// 8) % 8 = 6, west.
    /// </summary>
    static string Compass(float x, float z)
    {
      string[] directions = { "north", "northeast", "east", "southeast", "south", "southwest", "west", "northwest" };
      float angle = Mathf.Atan2(x, z) * Mathf.Rad2Deg;
      return directions[((int)Mathf.Round(angle / 45f) % 8 + 8) % 8];
    }

    /// <summary>
    /// The Ashlands test comes before Viking because the drakkar prefab contains both words.
    /// </summary>
    static string ShipLabel()
    {
      string name = ShipName ?? "";
      if (name.IndexOf("Raft", StringComparison.OrdinalIgnoreCase) >= 0) return "raft";
      if (name.IndexOf("Karve", StringComparison.OrdinalIgnoreCase) >= 0) return "karve";
      if (name.IndexOf("Ashlands", StringComparison.OrdinalIgnoreCase) >= 0) return "drakkar";
      if (name.IndexOf("Viking", StringComparison.OrdinalIgnoreCase) >= 0) return "longship";
      return "ship";
    }

    /// <summary>
    /// The wind direction the plan was made with.
    /// </summary>
    static float _windX, _windZ;
    /// <summary>
    /// The wind is checked every 10 s and counts as turned past 45° only at a strength of at least
    /// 0.15.
    /// </summary>
    const float WindCheckSeconds = 10f;
    const float WindTurnDegrees = 45f;
    const float WindTurnMinStrength = 0.15f;
    static float _windNext;
    static bool _windUsed;
    static bool _moderUsed;

    // ────────────────────────────────────────────────────────────── settings helpers

    static string RouteKey() =>
      Comfortable + "|" + Settings.UseShip.Value + "|" + Settings.SailBias.Value + "|" +
      Settings.Danger.Value + "|" + Settings.MaxSlope.Value + "|" + Settings.SearchWeight.Value + "|" +
      Settings.UseWind.Value + "|" + Settings.RoutePortals.Value + "|" + Settings.CarryingOre.Value + "|" +
      Settings.ShipSpeedList.Value + "|" + Settings.BoatSource.Value + "|" + Settings.MoreBoats.Value + "|" +
      Settings.BuildSeconds.Value + "|" + Settings.ExtraBoatSeconds.Value + "|" + Settings.BuildShip.Value + "|" +
      Settings.LandmarkWeight.Value + "|" + Settings.CorridorWeight.Value + "|" + Abstraction.LandmarksReady + "|" +
      Settings.LoadedTerrain.Value + "|" + Settings.DetailedStructures.Value + "|" + Settings.SpeedyPaths.Value + "|" +
      Settings.MaxSwim.Value + "|" + Settings.JumpSlope.Value + "|" + Settings.JumpMeters.Value + "|" +
      Settings.MapMode.Value + "|" + Settings.ExplorerEdgeMeters.Value + "|" + Settings.ExplorerShared.Value;

    /// <summary>
    /// Starts at 1 with no bosses. Each key found sets the rank to its index + 2, so the last key
    /// in list order wins: the first and third keys give rank 4.
    /// </summary>
    static int ProgressRank()
    {
      int rank = 1;
      if (ZoneSystem.instance == null) return rank;
      var keys = ZoneSystem.instance.GetGlobalKeys();
      for (int i = 0; i < Bosses.Length; i++) if (keys.Contains(Bosses[i])) rank = i + 2;
      return rank;
    }

    /// <summary>
    /// Ranks follow progression order; anything else, the ocean included, is 0.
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

    /// <summary>
    /// An empty or null name is never heat-proof. Without a name match the loaded prefab's ship
    /// flag decides, and false is returned when the prefab or field is missing.
    /// </summary>
    internal static bool HeatProofShip(string prefab)
    {
      if (string.IsNullOrEmpty(prefab)) return false;
      // The name is checked first; the component flag decides when the prefab is loaded.
      if (prefab.IndexOf("Ashlands", StringComparison.OrdinalIgnoreCase) >= 0) return true;
      var matched = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab)?.GetComponent<Ship>() : null;
      return matched != null && AshlandsReady != null && AshlandsReady(matched);
    }

    /// <summary>
    /// The ship underfoot wins. Otherwise the nearest live or known ship within ShipMeters is used;
    /// beyond that, only the nearest one on the explored map. The nearest ship anywhere is kept for
    /// Summary's explanation, and with heatProof other hulls are skipped.
    /// </summary>
    static bool PickShip(Vector3 player, Ship aboard, out Vector3 position, out string prefab, bool heatProof = false)
    {
      position = Vector3.zero;
      prefab = null;
      FarShipMeters = 0f;
      FarShipUsed = false;
      // The boat underfoot is the route's ship.
      if (aboard != null)
      {
        position = aboard.transform.position;
        prefab = Utils.GetPrefabName(aboard.gameObject);
        return true;
      }
      float best = Settings.ShipMeters.Value;
      // The nearest ship anywhere, only for telling the player why a ship is built.
      float nearestBeyond = float.MaxValue;
      float nearestExplored = float.MaxValue;
      Vector3 nearestExploredPosition = Vector3.zero;
      string nearestExploredName = null;
      foreach (var updater in Ship.Instances)
      {
        if (!(updater is Ship ship) || ship == null) continue;
        if (heatProof && !HeatProofShip(Utils.GetPrefabName(ship.gameObject))) continue;
        float d = NavSearch.Distance(player.x, player.z, ship.transform.position.x, ship.transform.position.z);
        if (d < nearestBeyond) nearestBeyond = d;
        if (d < best)
        {
          best = d;
          position = ship.transform.position;
          prefab = Utils.GetPrefabName(ship.gameObject);
        }
        else if (d < nearestExplored && ExplorerArea.OnExploredMap(ship.transform.position.x, ship.transform.position.z))
        {
          nearestExplored = d;
          nearestExploredPosition = ship.transform.position;
          nearestExploredName = Utils.GetPrefabName(ship.gameObject);
        }
      }
      // Ships known from earlier reads; beyond ShipMeters only one on the explored map is used.
      foreach (var known in KnownWorld.Ships)
      {
        if (heatProof && !HeatProofShip(known.Name)) continue;
        float d = NavSearch.Distance(player.x, player.z, known.X, known.Z);
        if (d < nearestBeyond) nearestBeyond = d;
        if (d < best)
        {
          best = d;
          position = new Vector3(known.X, 0f, known.Z);
          prefab = known.Name;
        }
        else if (d < nearestExplored && ExplorerArea.OnExploredMap(known.X, known.Z))
        {
          nearestExplored = d;
          nearestExploredPosition = new Vector3(known.X, 0f, known.Z);
          nearestExploredName = known.Name;
        }
      }
      // A far ship is used only when none was found within ShipMeters.
      if (prefab == null && nearestExploredName != null)
      {
        position = nearestExploredPosition;
        prefab = nearestExploredName;
        FarShipUsed = true;
        FarShipMeters = nearestExplored;
        if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route uses a far ship, " + nearestExploredName + " at " + nearestExploredPosition.x.ToString("F0") + ", " + nearestExploredPosition.z.ToString("F0") + ", " + nearestExplored.ToString("F0") + " m away, on the explored map");
        return true;
      }
      if (prefab == null && nearestBeyond < float.MaxValue) FarShipMeters = nearestBeyond;
      return prefab != null;
    }

    /// <summary>
    /// Reruns a whole search with the current settings, but only while following a destination and
    /// not waiting on hazards.
    /// </summary>
    internal static void Recalculate()
    {
      if (_running && Destination.HasValue && !_waiting) Calculate(fresh: true, all: true);
    }

    /// <summary>
    /// Resets to no destination: stops and cancels the search, drops the plans, rejoin and hazard
    /// state, and marks the map layers for redraw.
    /// </summary>
    internal static void Clear()
    {
      KnownWorld.CancelRoute();
      StopWorker();
      _again = false; // A restart queued behind a stopping search is dropped too.
      if (Search != null && !Search.Finished && !ReferenceEquals(Search, _stoppingSearch)) Search.Cancel();
      Search = null;
      Destination = null;
      Problem = null;
      _waiting = false;
      _display = null;
      _running = false;
      _tree = null;
      _last = null;
      _better = null;
      _rejoin = false;
      _rejoinSearch = null;
      _hazardCheck = false;
      Name = "Pick a place in Find, or click the World map.";
      _world = null;
      Layers.Dirty();
    }

    /// <summary>
    /// Keeps the destination and the shown plan and stops following. A search being stopped is
    /// cancelled later by Stopping.
    /// </summary>
    internal static void Cancel()
    {
      _waiting = false;
      _running = false;
      KnownWorld.CancelRoute();
      StopWorker();
      _again = false; // Starting again last is the opposite of what was asked for here.
      if (Search != null && !Search.Finished && !ReferenceEquals(Search, _stoppingSearch)) Search.Cancel();
      Problem = "Calculation canceled.";
      Layers.Dirty();
    }

    /// <summary>
    /// Runs once per update: it resets when the world or player changes, ticks the abstraction,
    /// remembered data and local plans, waits for a stopping thread, replays a deferred Calculate,
    /// starts the first search after waiting, runs Follow when idle, then steps, threads or reads
    /// the search.
    /// </summary>
    internal static void Tick()
    {
      // A different world generator or a missing player ends the route.
      if (_world != null && (WorldGenerator.instance != _world || Player.m_localPlayer == null)) { Clear(); return; }
      if (Destination.HasValue) Abstraction.Tick(Minimap.instance);
      RememberTick();
      LocalTick();
      if (Stopping()) return; // Wait until that search has actually finished before anything else is asked of it.
      if (_again)
      {
        _again = false;
        bool fresh = _againFresh, all = _againAll;
        _againFresh = _againAll = false;
        Calculate(fresh, all);
        return;
      }
      if (_waiting)
      {
        if (KnownWorld.Busy) return;
        _waiting = false;
        Calculate(fresh: true, all: true); // Still a whole route the first time.
      }
      // Follow runs only when no search is in progress, and at most once per RouteRefresh.
      if (_running && !_waiting && (Search == null || Idle(Search)))
      {
        if (Time.unscaledTime >= _next)
        {
          _next = Time.unscaledTime + Settings.RouteRefresh.Value;
          _automatic = true;
          Follow();
          return;
        }
      }
      if (Search == null) return;
      // A background search is read once its thread has finished.
      if (Working) return;
      // True means a thread has just finished, so the finish branch below runs once for its
      // result. A search that finished on this thread and was already read returns here.
      bool walked = _worker != null;
      if (walked)
      {
        _worker = null;
        _workerSearch = null;
      }
      if (Search.Finished && !walked) return;
      try
      {
        // A worker's exception is rethrown here so the catch below reports the failure.
        if (_workerError != null)
        {
          var error = _workerError;
          _workerError = null;
          throw new InvalidOperationException("background route search failed", error);
        }
        // A threaded search is handed to a worker on its first unfinished tick, while a
        // game-thread search is stepped within RouteBudget.
        if (!Search.Finished)
        {
          if (_threaded)
          {
            // The rest of the search runs on its own thread, and Done is read again on a later tick.
            StartWorker(Search);
            return;
          }
          Search.Step(Settings.RouteBudget.Value);
        }
        // A rejoin is a fragment, not a replacement plan: its points replace the part of the plan
        // before the point it rejoins at.
        if (Search.Finished && ReferenceEquals(Search, _rejoinSearch) && !Search.Cancelled)
        {
          _rejoinSearch = null;
          var fragment = Search;
          // The fragment is spliced in only when it reached the plan and has at least two points
          // and the rejoin index still fits; otherwise a full search follows.
          if (fragment.Reached && fragment.Points.Count > 1 && _display != null && _rejoinIndex < _display.Points.Count)
          {
            _display.Replace(0, _rejoinIndex, fragment.Points);
            Search = _display;
            _reported = true; // No report for the joined plan; the rejoin is the news.
            Rejoins++;
            _planCrosses = CrossCount(_display);
            _zonesSeen = LoadedZones(_display);
            StartLocal(_display);
            _next = Time.unscaledTime + Settings.RouteRefresh.Value;
            Layers.Dirty();
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route rejoined the plan, " + fragment.Length.ToString("F0") + " m back to it, " + fragment.GraphNote + " (" + Rejoins + " so far)");
            return;
          }
          if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route rejoin found no way (" + fragment.GraphNote + "), a full search");
          Calculate(fresh: true);
          return;
        }
        // Without a heat-proof ship the route map's failure to reach the Ashlands is final; no
        // grid search is tried.
        if (Search.Finished && Search.GraphFailed && Destination.HasValue && Ashlands(Destination.Value) && !Search.Options.HeatProof)
        {
          if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route map found no way to the Ashlands without a heat-proof ship (" + Search.GraphNote + ")");
          Search = null;
          _running = false;
          Problem = "No way there is known. The Ashlands need a heat-proof ship (a drakkar) or a portal there.";
          Layers.Dirty();
          return;
        }
        // Shut in: the route map found one end closed off on all sides.
        if (Search.Finished && Search.GraphFailed && Search.ShutIn != 0)
        {
          if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route map: the " + (Search.ShutIn == 1 ? "destination" : "start") + " is shut in, no way out (" + Search.GraphNote + ")");
          var shut = Search.ShutIn;
          // ShutIn 1 is the destination, so lava is judged there; otherwise at the player, or at
          // the destination when there is no player.
          bool lava = Ashlands(shut == 1 || Player.m_localPlayer == null ? Destination.Value : Player.m_localPlayer.transform.position);
          Search = null;
          _running = false;
          Problem = (lava ? "Cut off by lava. " : "Cut off. ")
            + (shut == 1 ? "No way there" : "No way out of here")
            + (lava ? " without crossing lava: jump a narrow stream or cool it." : " on foot: cliffs or water all around it.");
          Layers.Dirty();
          return;
        }
        // A route map that found nothing falls back to the grid search.
        if (Search.Finished && Search.GraphFailed)
        {
          // The route map is skipped under this key and place until the player moves 100 m or the
          // ship situation changes.
          _skipGraph = true;
          GraphFallbacks++;
          _skipKey = _graphKey;
          _skipAt = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
          if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route map found no way (" + Search.GraphNote + "), the grid search is used");
          Calculate(fresh: true);
          return;
        }
        // A corridor that held no route falls back to the whole map.
        if (Search.Finished && Search.CorridorFailed)
        {
          // Only SetTarget clears this flag, so later searches for the same target skip the
          // corridor.
          _skipCorridor = true;
          if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route corridor held no route, searching the whole map");
          Calculate(fresh: true);
          return;
        }
        if (Search.Finished)
        {
          // A check that did not beat the shown route by enough never takes over.
          NavSearch better = null;
          // A cancelled or empty result leaves the shown plan in place.
          if (!Search.Cancelled && Search.Points.Count > 0)
          {
            if (_hold && Keep(Search))
            {
              Kept++;
              if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route kept, the new search saves " + (_display.Summed - Search.Summed).ToString("F0") + " s of " + _display.Summed.ToString("F0") + " s (" + Kept + " kept so far)");
              Search = _display;
              _reported = true;
            }
            else if (_hold && _display != null && !ReferenceEquals(_display, Search))
            {
              // Swapped in at the next update.
              better = Search;
            }
            else
            {
              _display = Search;
              _planCrosses = CrossCount(Search);
              _zonesSeen = LoadedZones(Search);
              StartLocal(Search);
            }
          }
          // The hold lasts for one finished search only.
          _hold = false;
          _next = Time.unscaledTime + Settings.RouteRefresh.Value;
          Layers.Dirty();
          if (!_reported && Plugin.LogCounters.Value)
          {
            Plugin.Log.LogInfo("route " + (Search.Reached ? "ready" : "partial") + ", " + Search.Length.ToString("F0") + " m, water " + Search.WaterLength.ToString("F0") + " m, nodes " + Search.Expanded + ", samples " + Search.SampleCount
              + (walked ? ", on a background thread" : ", worst slice " + Search.WorstSlice.ToString("F2") + " ms")
              + ", " + Search.Seconds.ToString("F0") + " s, portal pairs " + Search.Options.Portals.Count + ", jumps " + Search.PortalJumps
              + (Search.FromGraph ? ", " + Search.GraphNote : ", portal bound " + Search.Tree.PortalBound(Search.Tree.GoalX, Search.Tree.GoalZ, Search.Options.Boats).ToString("F0") + " s")
              + ", loaded samples " + LoadedSamples + " (" + SolidSamples + " under a solid, " + BlockedSamples + " blocked, " + PathSamples + " on a path, " + RememberedSamples + " remembered, " + WallSteps + " wall steps, " + (LoadedTicks * 1000.0 / Stopwatch.Frequency).ToString("F1") + " ms)");
          }
          _reported = true;
          if (better != null)
          {
            _better = better; // Swapped in on one of the normal updates, never mid-frame.
            Search = _display; // The refresh watches the shown plan again.
            if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route check found a faster route, " + (_display.Summed - better.Summed).ToString("F0") + " s saved, shown at the next update");
          }
        }
      }
      catch (Exception e)
      {
        Search.Cancel();
        _running = false;
        Problem = "Route calculation failed. See the log.";
        Plugin.Log.LogWarning("route failed: " + e);
      }
    }

    /// <summary>
    /// Returns true when the fresh result should be dropped: the shown plan has reached the goal,
    /// the player is within OffRouteMeters of it, and the fresh one saves less than the smaller of
    /// KeepGainSeconds and KeepGainShare of the shown time. Any missing condition lets the fresh
    /// result in.
    /// </summary>
    static bool Keep(NavSearch fresh)
    {
      var shown = _display;
      var player = Session.PlayerPosition();
      if (shown == null || ReferenceEquals(shown, fresh) || !shown.Finished || shown.Cancelled || !shown.Reached || shown.Points.Count < 2 || !fresh.Reached || !player.HasValue) return false;
      if (shown.Trim(player.Value.x, player.Value.z) > Settings.OffRouteMeters.Value) return false;
      return shown.Summed - fresh.Summed < Mathf.Min(KeepGainSeconds, shown.Summed * KeepGainShare);
    }

    /// <summary>
    /// Decides, in order, whether the player's situation needs a new search: swap in a waiting
    /// better plan, leaving a boat, hazards, scheduled checks, a built route map, boarding, wind,
    /// zones loading, arrival, a missing plan or teleport, then the distance off the plan.
    /// </summary>
    static void Follow()
    {
      var now = Session.PlayerPosition();
      if (!now.HasValue || !Destination.HasValue) return;
      var player = now.Value;
      // Measured before _last is overwritten with the current position.
      bool teleported = _last.HasValue && NavSearch.Distance(_last.Value.x, _last.Value.z, player.x, player.z) > Settings.TeleportMeters.Value;
      _last = player;
      // A check may have found a faster route than the one being walked. Checked first, so the
      // new route is also the one every test below compares against.
      if (_better != null)
      {
        var swap = _better;
        _better = null;
        if (swap.Finished && !swap.Cancelled)
        {
          _display = swap;
          Search = swap;
          Held++;
          _planCrosses = CrossCount(swap);
          _zonesSeen = LoadedZones(swap);
          StartLocal(swap);
          Layers.Dirty();
          if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route switched to the faster route of the check (" + Held + " so far)");
        }
      }
      // Getting out of the boat is the one player move a route has to follow on its own.
      bool disembarked = _wasAboard && Aboard() == null;
      if (disembarked) BoatUsed = true;
      // The shown plan came from the route map and reaches the destination.
      bool graphRejoined = _display != null && _display.FromGraph && _display.Reached;
      // The && binds first: leaving the boat always searches again, and a hazard change does only
      // for grid plans.
      if (disembarked || KnownWorld.HazardVersion != _hazards && !graphRejoined)
      {
        Calculate(fresh: true);
        return;
      }
      // For a route-map plan a hazard change only schedules HazardOnRoute for the next run.
      if (KnownWorld.HazardVersion != _hazards)
      {
        _hazards = KnownWorld.HazardVersion;
        _hazardCheck = true;
      }
      else if (graphRejoined && Settings.LoadedTerrain.Value && RouteStore.Repaired != _repairedSeen)
      {
        _repairedSeen = RouteStore.Repaired;
        _hazardCheck = true;
      }
      else if (_hazardCheck)
      {
        _hazardCheck = false;
        if (HazardOnRoute())
        {
          if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route searched again, new hazards on the rest of the route");
          Calculate(fresh: true, all: true);
          return;
        }
      }
      // A route from the route map is checked with a full search every CheckSeconds; a grid route
      // is rebuilt once its tree is old.
      if (graphRejoined ? Time.unscaledTime >= _checkNext : Time.unscaledTime - _treeBuilt >= Settings.RouteRebuildSeconds.Value)
      {
        if (graphRejoined)
        {
          Checks++;
          if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route check, a full search in the background (" + Checks + " so far)");
        }
        Calculate(fresh: true, all: graphRejoined);
        // Set after Calculate, which clears it, so the new result must beat the shown plan to
        // replace it.
        _hold = _display != null;
        return;
      }
      if (_graphPending && !_skipGraph && Destination.HasValue && RouteStore.Ready(player.x, player.z, Destination.Value.x, Destination.Value.z, out _))
      {
        if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route map built around the route, the route is searched on it");
        Calculate(fresh: true, all: true);
        return;
      }
      // A route that set out without a boat comes back for one as soon as one is underfoot.
      if (!_wasAboard && Aboard() != null)
      {
        _wasAboard = true;
        Calculate(fresh: false);
        return;
      }
      // A sailing route is searched again when Moder's power starts or ends, or the wind turns.
      if (_windUsed && Time.unscaledTime >= _windNext && _display != null && _display.SailLength > 0f)
      {
        _windNext = Time.unscaledTime + WindCheckSeconds;
        if (ModerActive() != _moderUsed)
        {
          if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route searched again, Moder's power " + (_moderUsed ? "ended" : "started"));
          Calculate(fresh: true);
          return;
        }
        var now_wind = Wind.Mean(Mathf.Min(1800f, _display.SailLength / Mathf.Max(1f, _display.Options.SailSpeed)));
        // A dot product under cos 45° ≈ 0.707 means the wind has turned more than 45°: planned (0,
        // 1) against now (1, 0) gives 0. With Moder's power the wind is always behind, so no turn
        // is checked.
        if (!_moderUsed && now_wind.Intensity >= WindTurnMinStrength && now_wind.X * _windX + now_wind.Z * _windZ < Mathf.Cos(WindTurnDegrees * Mathf.Deg2Rad))
        {
          Calculate(fresh: true);
          return;
        }
      }
      // A zone across the route may have loaded since it was read, with trees, structures and
      // cliffs that were not there.
      if (Settings.LoadedTerrain.Value && _display != null && _display.Finished && !_display.FromGraph
        && Time.unscaledTime >= _zoneNext && ZoneLoadedOnRoute(_display))
      {
        _zoneNext = Time.unscaledTime + ZoneRerouteSeconds;
        ZoneReroutes++;
        if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route searched again, a zone on it loaded (" + ZoneReroutes + " so far)");
        Calculate(fresh: true);
        return;
      }
      // Within AutoMarkMeters the trip ends: nearby places may be marked done, the Find panel is
      // told, and Clear resets everything before the arrival message is set.
      if (Destination.HasValue && NavSearch.Distance(player.x, player.z, Destination.Value.x, Destination.Value.z) <= Plugin.AutoMarkMeters.Value)
      {
        string reachedName = Name;
        Vector3 reachedAt = Destination.Value;
        int marked = Settings.AutoMark.Value ? Session.MarkNear(reachedAt.x, reachedAt.z, Plugin.AutoMarkMeters.Value) : 0;
        Panel.Find?.Arrived(reachedName, marked);
        Clear();
        Problem = "Arrived at " + reachedName + "." + (marked > 0 ? " Marked done." : "");
        if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route arrived at " + reachedName + ", " + marked + " marked done");
        return;
      }
      // A teleport off a route-map plan is not searched here; it goes on to the distance test
      // below.
      if (_display == null || (teleported && !graphRejoined))
      {
        Calculate(fresh: false);
        return;
      }
      // Measured on the plan the player is walking, so a better one waiting in _better is never
      // mistaken for having been reached.
      int version = _display.Version;
      // Trim returns the player's distance from the plan; a changed Version means the plan was
      // shortened.
      float off = _display.Trim(player.x, player.z);
      if (_display.Version != version)
      {
        Trims++;
        Layers.Dirty();
      }
      // A teleport back onto the plan goes on without a search.
      if (teleported && off <= Settings.OffRouteMeters.Value)
      {
        StartLocal(_display);
        if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route teleport onto the plan, it goes on without a search");
        return;
      }
      if (off <= Settings.OffRouteMeters.Value) return;
      // A player on foot a little off a route-map plan is led back to it rather than searched for anew.
      if (!teleported && graphRejoined && off <= RejoinMaxOff && !_skipGraph
        && Aboard() == null && !AtSea(player)
        && RejoinPoint(_display, out _rejoinIndex))
      {
        var back = _display.Points[_rejoinIndex];
        _rejoinAt = new Vector3(back.X, back.Height, back.Z);
        _rejoin = true;
        // Whatever was planned locally for the old plan is off the line now.
        _local.Clear();
        _localFor = null;
        if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("route " + off.ToString("F0") + " m off the plan, rejoining it at " + back.X.ToString("F0") + ", " + back.Z.ToString("F0"));
        Calculate(fresh: true);
        return;
      }
      // Otherwise a reroute, which may reuse the kept tree, and counts as a whole route after a
      // teleport or when far off.
      Calculate(fresh: false, all: teleported || off > RejoinMaxOff);
    }

    // The point on the plan to rejoin at: RejoinMeters along its first walking stretch, or the
    // end of that stretch if it is shorter.
    static bool RejoinPoint(NavSearch route, out int index)
    {
      index = -1;
      var points = route.Points;
      if (points.Count < 2 || points[0].Mode != NavMode.Land) return false;
      float span = 0f;
      for (int i = 1; i < points.Count; i++)
      {
        var a = points[i - 1];
        var b = points[i];
        if (b.Mode != NavMode.Land || a.Mode != NavMode.Land) break;
        span += NavSearch.Distance(a.X, a.Z, b.X, b.Z);
        index = i;
        if (span >= RejoinMeters) break;
      }
      return index > 0;
    }

    // Whether the plan already takes this portal pair, in either direction.
    internal static bool Beside(NavPoint point, float x, float z) => NavSearch.Distance(point.X, point.Z, x, z) <= PlanPortalMeters;
    /// <summary>
    /// A portal leg matches the pair in either direction.
    /// </summary>
    static bool PlanTakes(NavSearch route, float[] pair)
    {
      var points = route.Points;
      for (int i = 1; i < points.Count; i++)
      {
        if (points[i].Mode != NavMode.Portal) continue;
        var a = points[i - 1];
        var b = points[i];
        if ((Beside(a, pair[0], pair[1]) && Beside(b, pair[2], pair[3])) || (Beside(a, pair[2], pair[3]) && Beside(b, pair[0], pair[1]))) return true;
      }
      return false;
    }

    /// <summary>
    /// Counts walking legs that cross a remembered wall, with heights raised to the water; 0
    /// without loaded terrain.
    /// </summary>
    static int CrossCount(NavSearch route)
    {
      if (!Settings.LoadedTerrain.Value || route == null) return 0;
      float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
      int crosses = 0;
      var points = route.Points;
      for (int i = 1; i < points.Count; i++)
      {
        var a = points[i - 1];
        var b = points[i];
        if (a.Mode == NavMode.Land && b.Mode == NavMode.Land && Remembered.Crosses(a.X, a.Z, Math.Max(a.Height, water), b.X, b.Z, Math.Max(b.Height, water))) crosses++;
      }
      return crosses;
    }

    /// <summary>
    /// Sail legs are sampled every 8 m against known sea obstacles: a 20 m leg is tested at 0, 8
    /// and 16 m. A rise in wall crossings also counts, and then, with loaded terrain, GroundHit.
    /// </summary>
    static bool HazardOnRoute()
    {
      var plan = _display;
      if (plan == null || plan.Points.Count < 2) return false;
      var obstacles = KnownWorld.ObstacleCopy();
      var points = plan.Points;
      if (obstacles.Count > 0)
      {
        for (int i = 1; i < points.Count; i++)
        {
          var a = points[i - 1];
          var b = points[i];
          // Only sailing legs are checked against the known sea hazards.
          if (a.Mode != NavMode.Sail || b.Mode != NavMode.Sail) continue;
          float span = NavSearch.Distance(a.X, a.Z, b.X, b.Z);
          for (float s = 0f; s <= span; s += 8f)
          {
            float u = span < 0.01f ? 0f : s / span;
            if (KnownWorld.BlockedIn(obstacles, a.X + (b.X - a.X) * u, a.Z + (b.Z - a.Z) * u)) return true;
          }
        }
      }
      int crosses = CrossCount(plan);
      if (crosses > _planCrosses) return true;
      // A count that stayed the same or fell becomes the new baseline.
      _planCrosses = crosses;
      return Settings.LoadedTerrain.Value && GroundHit(plan);
    }

    // Whether a walking leg of the plan no longer passes on the route map's ground. Legs near
    // either end, a portal or a change of mode are left out.
    static bool GroundHit(NavSearch route)
    {
      // The store is read on its even-metre grid, but the exact position is kept for the step
      // test.
      NavPoint At(NavPoint point)
      {
        var sample = RouteStore.Sample(2 * Mathf.RoundToInt(point.X * 0.5f), 2 * Mathf.RoundToInt(point.Z * 0.5f));
        sample.X = point.X;
        sample.Z = point.Z;
        return sample;
      }
      var track = route.Points;
      if (track.Count < 2 || !Destination.HasValue) return false;
      var open = new List<Vector2> { new Vector2(track[0].X, track[0].Z), new Vector2(Destination.Value.x, Destination.Value.z) };
      bool Open(NavPoint point)
      {
        foreach (var spot in open)
          if (NavSearch.Distance(point.X, point.Z, spot.x, spot.y) <= RouteOpen) return true;
        return false;
      }
      for (int i = 1; i < track.Count; i++)
      {
        if (track[i].Mode == NavMode.Portal)
        {
          open.Add(new Vector2(track[i - 1].X, track[i - 1].Z));
          open.Add(new Vector2(track[i].X, track[i].Z));
        }
        else if (track[i].Mode != track[i - 1].Mode) open.Add(new Vector2(track[i].X, track[i].Z));
      }
      for (int i = 1; i < track.Count; i++)
      {
        var a = track[i - 1];
        var b = track[i];
        if (a.Mode != NavMode.Land || b.Mode != NavMode.Land || Open(a) || Open(b)) continue;
        if (!RouteStore.StepOpen(At(a), At(b))) return true;
      }
      return false;
    }

    // ────────────────────────────────────────────────────────────── display

    internal static string ShortSummary()
    {
      if (!Destination.HasValue) return null;
      if (_display == null) return Search == null || Idle(Search) ? (_waiting ? "Route calculating" : null) : "Route calculating";
      // Under a minute shows seconds; otherwise minutes rounded up, so 61 s shows as 2 min.
      string time = _display.Seconds < 60 ? _display.Seconds.ToString("F0") + " s" : Mathf.CeilToInt(_display.Seconds / 60f) + " min";
      return "Route " + _display.Length.ToString("N0") + " m, about " + time + (_display.Reached ? "" : ", partial") + (Search != null && !Idle(Search) ? ", updating" : "");
    }

    /// <summary>
    /// Problem comes first, then waiting, no search, cancelled, running; only an idle finished
    /// search gets the full text.
    /// </summary>
    internal static string Summary()
    {
      if (Problem != null) return Problem;
      if (_waiting && !_automatic) return "Reading known sea hazards before routing.";
      if (Search == null) return "Choose a mode, then Calculate.";
      if (Search.Cancelled) return "Calculation canceled.";
      if (!Idle(Search)) return (_automatic ? "Updating route" : "Calculating") + ", " + Search.Expanded.ToString("N0") + " nodes checked.\nYou can close the map while it runs.";
      string result = Search.Reached ? "Route ready" : Search.Limited ? "Search limit reached. Partial route only" : "No route within the search area. Closest point found";
      string time = Search.Seconds < 60 ? Search.Seconds.ToString("F0") + " s" : Mathf.CeilToInt(Search.Seconds / 60f) + " min";
      // Walking is what remains of the length after sailing and swimming.
      float walking = Search.Length - Search.SailLength - Search.SwimLength;
      result += "\n" + Search.Length.ToString("N0") + " m, about " + time + ", climb " + Search.Climb.ToString("N0") + " m";
      result += "\nWalk " + walking.ToString("N0") + " m" + (Search.SailLength > 0f ? ", sail " + Search.SailLength.ToString("N0") + " m" : "") + (Search.SwimLength > 0f ? ", swim " + Search.SwimLength.ToString("N0") + " m" : "");
      if (!Search.Reached && Search.Points.Count > 0)
      {
        var endpoint = Search.Points[Search.Points.Count - 1];
        result += "\nEndpoint x " + endpoint.X.ToString("F0") + ", z " + endpoint.Z.ToString("F0");
      }
      if (Search.Boards && Search.FirstBuilt) result += "\nBuild a " + ShipLabel() + " at the shore at x " + Search.BoardX.ToString("F0") + ", z " + Search.BoardZ.ToString("F0") + ".";
      else if (Search.Boards) result += "\nBoard your " + ShipLabel() + " at x " + Search.BoardX.ToString("F0") + ", z " + Search.BoardZ.ToString("F0") + ".";
      if (Search.BoatCount > 1) result += "\nUses " + Search.BoatCount + " boats, each later one built where the route reaches the sea again (More boats is on).";
      if (BoatUsed && Settings.BoatSource.Value == 1 && !Settings.MoreBoats.Value && !Search.Boards && Search.WaterLength > SkipGraphMeters) result += "\nThis trip's boat is used, the rest is on foot. More boats lets the route build another.";
      if (Search.Boards && NoShipNear) result += "\nNo ship of yours is known within " + Settings.ShipMeters.Value.ToString("N0") + " m, so the route builds one.";
      if (FarShipUsed && Search.Boards && !Search.FirstBuilt) result += "\nThe ship is " + FarShipMeters.ToString("N0") + " m away, beyond ShipMeters (" + Settings.ShipMeters.Value.ToString("N0") + " m), and known on your explored or shared map.";
      else if (FarShipMeters > 0f && !FarShipUsed && Search.WaterLength > SkipGraphMeters) result += "\nThe nearest known ship is " + FarShipMeters.ToString("N0") + " m away, beyond ShipMeters (" + Settings.ShipMeters.Value.ToString("N0") + " m), and not on your explored map, so it is not used.";
      if (Search.Options.Moder && Search.SailLength > 0f) result += "\nPlanned with Moder's power, the wind is behind the ship on every heading.";
      if (Search.Boards && ShipHulls.Untested(Search.Options.ShipPrefab)) result += "\n" + (ShipName ?? Search.Options.ShipPrefab) + " is untested: its depth and width are not measured yet, a longship's are assumed. Sail it near you for a while and they are measured.";
      if (Search.Boards && !ShipKnown) result += "\n" + ShipName + " is from another mod, longship speeds are assumed (ShipSpeeds in the cfg).";
      if (Search.PortalJumps > 0) result += "\nUses " + Search.PortalJumps + (Search.PortalJumps == 1 ? " portal." : " portals.") + " Set Portals to Don't use when you carry ore.";
      // The wind vector is negated because the text names where the wind comes from.
      if (Search.Options.Wind && Search.SailLength > 0f) result += "\nPlanned with wind from the " + Compass(-Search.Options.WindX, -Search.Options.WindZ) + ", " + (Search.Options.WindIntensity * 100f).ToString("F0") + " %.";
      if (Search.GraphPlain) result += "\nNo way kept clear of known rocks, trees, walls and harder biomes, so they were left out. Watch for them on the way.";
      if (Search.GraphWalls > 0) result += "\nNo gate or door was found on the way, the line goes through a wall, rock or tree. Find your way through there.";
      if (Settings.LoadedTerrain.Value) result += Settings.DetailedStructures.Value
        ? "\nDetailed is a work in progress. Buildings are read and may fail inside them."
        : "\nDetailed is a work in progress. It reads the terrain, rocks and trees, and walks your floors, bridges and stairs around your walls.";
      if (Search.LongestSwim > LongSwim) result += "\nA " + Search.LongestSwim.ToString("N0") + " m swim. Stamina may run out.";
      // The danger biome's rank is capped at the last name, so a rank past the list still finds a
      // name.
      if (Search.DangerLength > 0f)
        result += Settings.Danger.Value == 3
          ? "\nCareful, your gear may be too weak for " + BiomeNames[Math.Min(Search.DangerTop, BiomeNames.Length - 1)] + " (" + Search.DangerLength.ToString("N0") + " m)."
          : "\nCrosses " + Search.DangerLength.ToString("N0") + " m of biomes harder than the destination.";
      if (Search.AshWaterLength > 0f) result += "\nMagenta legs are boiling Ashlands water. A suitable ship is required.";
      if (_running) result += "\nFollows you every " + Settings.RouteRefresh.Value.ToString("0.#") + " s and recalculates when you are " + Settings.OffRouteMeters.Value.ToString("F0") + " m off the route or teleport.";
      return result;
    }
  }
}
