/*
 * Keeps route data for the whole world in tiles of sixteen zones, read from and written to a cache
 * folder, and hands each zone to route queries on demand. Tick runs on the game thread: it starts
 * and stops the map, publishes the player's position and the pause flag, and refreshes status.
 * Start resets the shared tables and launches Open on its own thread. Open checks the cache key,
 * adopts tiles already on disk, starts the workers and then stays in Check until the map stops.
 * Workers loop through Pick, zone building, WriteTile and Keep. Gate guards all shared tables, and
 * a generation number tells every thread to drop its work after a Stop or restart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using UnityEngine;

namespace ValheimNavigator
{
    /// <summary>
    /// Route zones for all of the land, each tile of sixteen zones kept in its
    /// own file in the cache folder. Built on background threads, nearest the
    /// player first, off the game's thread. A tile that was left half built
    /// when the game closed is built again, and the format carries a version.
    /// </summary>
    internal static class RouteStore
    {
        /// <summary>
        /// Route zones along each side of a tile, sixteen to a tile.
        /// </summary>
        internal const int TileZones = 4;

        /// <summary>
        /// Metres along each side of a tile.
        /// </summary>
        internal const int TileMeters = 256;

        /// <summary>
        /// Tiles from the centre of the world to each side of the map, a
        /// little beyond the world's edge.
        /// </summary>
        private const int Half = 42;

        /// <summary>
        /// 84 tiles a side, so States has 7056 slots; Index maps tile coordinates from -42 to 41
        /// onto 0 to 83 on each axis.
        /// </summary>
        private const int Side = Half * 2;

        /// <summary>
        /// Written at the head of every tile file; Decode throws on any other value, so ReadTile
        /// treats such a file as missing.
        /// </summary>
        private const int FileVersion = 1;

        /// <summary>
        /// How many tiles are kept in memory at most; the least recently used
        /// go first.
        /// </summary>
        private const int MemoryTiles = 1200;

        private const float StatusSeconds = 1f;

        /// <summary>
        /// Seconds between checks for changed ground.
        /// </summary>
        private const float CheckSeconds = 2f;

        /// <summary>
        /// Seconds between full checks when nothing seems changed.
        /// </summary>
        private const float FullCheckSeconds = 30f;

        /// <summary>
        /// Seconds an edit has stayed put before its zones are built again.
        /// </summary>
        private const float SettleSeconds = 20f;

        /// <summary>
        /// The same while the load warm-up runs.
        /// </summary>
        private const float WarmSettleSeconds = 2f;

        /// <summary>
        /// Radius in metres tested by Inside; 42 tiles of 256 m reach 10752 m from the centre, so
        /// the map fully covers this circle.
        /// </summary>
        private const float WorldEdge = 10500f;

        /// <summary>
        /// The generator the map was opened for; non-null means Running, and Tick stops the map
        /// when the game's generator is a different object.
        /// </summary>
        private static WorldGenerator _world;

        /// <summary>
        /// Set by Open once the disk scan ends; until then Pick hands out no work, Ready reports -1
        /// and the status says "reading".
        /// </summary>
        private static volatile bool _opened;

        /// <summary>
        /// Raised by every Start and Stop under Gate; each thread keeps the value it was started
        /// with and quits, or discards its result, once the two differ.
        /// </summary>
        private static int _generation;

        /// <summary>
        /// Regular worker count the map started with; Tick restarts the map when the setting
        /// changes.
        /// </summary>
        private static int _threads;

        private static string _folder;

        /// <summary>
        /// The rules key the map was started with; Tick compares it with a fresh one to restart
        /// after a settings change.
        /// </summary>
        private static string _rulesKey;

        /// <summary>
        /// Water level copied at Start; Read, Deep and DeepSample use it rather than the live zone
        /// system value.
        /// </summary>
        private static float _water;

        /// <summary>
        /// Built in Start and cleared in Stop; StepOpen reads a local copy so a concurrent Stop
        /// cannot null it mid-call.
        /// </summary>
        private static ZoneGraph.Rules _rules;

        /// <summary>
        /// Written by Tick on the game thread and read by Pick on workers; the X and Z values are
        /// separate volatile fields, so a reader may briefly pair an old X with a new Z.
        /// </summary>
        private static volatile float _focusX;

        private static volatile float _focusZ;

        /// <summary>
        /// Set once Want has been called; from then on Pick also measures distance to the last
        /// wanted corridor.
        /// </summary>
        private static volatile bool _wanted;

        private const int BoostThreads = 2; // extra workers that also build while the game is paused

        /// <summary>
        /// True while the game is paused; lets the first BoostThreads extra workers build outside
        /// the warm-up.
        /// </summary>
        private static volatile bool _boost;

        /// <summary>
        /// True for the first LoadBoostSeconds after the map opens; all extra workers build and
        /// pending edits settle faster.
        /// </summary>
        private static volatile bool _warm;

        /// <summary>
        /// Generator seen on the last Tick; a different one resets the spawn and open times so
        /// warm-up timing starts over.
        /// </summary>
        private static WorldGenerator _warmWorld;

        /// <summary>
        /// Zones built and repaired at the moment the map opened, so the warm-up log reports only
        /// what the warm-up itself built.
        /// </summary>
        private static int _warmZones;

        /// <summary>
        /// Last wanted corridor, already padded by 512 m on every side; read by Pick under Gate.
        /// </summary>
        private static float _wantX0;

        private static float _wantZ0;

        private static float _wantX1;

        private static float _wantZ1;

        /// <summary>
        /// Unscaled time the local player was first seen for this generator, -1 until then.
        /// </summary>
        private static float _spawnAt = -1f;

        private static float _openedAt = -1f; // when the map was read

        /// <summary>
        /// True during the load warm-up, when the extra workers build too.
        /// </summary>
        internal static bool WarmUp
        {
            get { return _warm; }
        }

        /// <summary>
        /// Counter stamped on tiles as they are used.
        /// </summary>
        private static long _clockUse;

        /// <summary>
        /// False when a fine terrain provider owns the ground and this mod
        /// does not track the edits itself.
        /// </summary>
        private static bool _ownTerrain;

        /// <summary>
        /// Label for the game's settings window, null when there is nothing
        /// to say.
        /// </summary>
        internal static string Status { get; private set; }

        /// <summary>
        /// Zone building in progress, zero to one, negative when nothing is
        /// being built.
        /// </summary>
        internal static float Progress { get; private set; } = -1f;

        /// <summary>
        /// Guards States, Kept, Signatures, Repairs, Own, Pending, the use clock and the build
        /// counters; every read or write of these happens inside it.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Unknown tiles may be picked for building, Working ones are claimed by a worker, Built
        /// ones have a file or have given up, and Outside ones have no zone inside WorldEdge and
        /// are never built.
        /// </summary>
        private enum State : byte
        {
            Unknown,
            Built,
            Working,
            Outside
        }

        /// <summary>
        /// One state per tile, addressed by Index; only Pick, Work, Open and Start change it, and
        /// always under Gate.
        /// </summary>
        private static readonly State[] States = new State[Side * Side];

        /// <summary>
        /// Tiles in memory, keyed by Index; Keep trims it to MemoryTiles by evicting the smallest
        /// Used stamp.
        /// </summary>
        private static readonly Dictionary<int, Tile> Kept = new Dictionary<int, Tile>();

        /// <summary>
        /// Signature each built zone had when it was built or read from disk, keyed by zone key;
        /// Check compares it with the current one to find zones that need a rebuild.
        /// </summary>
        private static readonly Dictionary<long, ulong> Signatures = new Dictionary<long, ulong>();

        /// <summary>
        /// Each entry's value holds one bit per zone, numbered like Tile.Zones, so Work rebuilds
        /// only the marked zones.
        /// </summary>
        private static readonly Dictionary<int, int> Repairs = new Dictionary<int, int>(); // tile to bits for the zones to build again

        /// <summary>
        /// Tiles a worker is repairing right now; Pick leaves their queued repairs until that
        /// pass ends.
        /// </summary>
        private static readonly HashSet<int> Repairing = new HashSet<int>();

        internal static ZoneGraph.Rules Rules
        {
            get { return _rules; }
        }

        /// <summary>
        /// Zones rebuilt for changed ground since Start.
        /// </summary>
        internal static int Repaired
        {
            get { return _repaired; }
        }

        /// <summary>
        /// A step counts as open when no rules exist yet or when the shortest-route terrain gives
        /// it a finite time; the distance passed in is the flat distance between the two points.
        /// </summary>
        internal static bool StepOpen(NavPoint a, NavPoint b)
        {
            ZoneGraph.Rules r = _rules;
            return r == null || !float.IsInfinity(r.Shortest.StepSeconds(a, b, NavSearch.Distance(a.X, a.Z, b.X, b.Z), 0, false));
        }

        /// <summary>
        /// Settled own-ground hash per zone key, filled only by Check; Cached reads it, so
        /// signatures computed from it ignore edits that are still settling.
        /// </summary>
        private static readonly Dictionary<long, ulong> Own = new Dictionary<long, ulong>();

        /// <summary>
        /// Own-ground hash of a zone that has not settled yet, with the settle clock's seconds when
        /// that hash was first seen.
        /// </summary>
        private static readonly Dictionary<long, (ulong, double)> Pending = new Dictionary<long, (ulong, double)>();

        /// <summary>
        /// One clock for all pending entries, so settle ages are differences of its seconds.
        /// </summary>
        private static readonly Stopwatch _settleClock = Stopwatch.StartNew();

        /// <summary>
        /// Tiles with at least one zone inside the world; the denominator of Progress.
        /// </summary>
        private static int _inside;

        /// <summary>
        /// Tiles marked Built, whether read from disk, built now or given up after a failure.
        /// </summary>
        private static int _built;

        /// <summary>
        /// Tiles built from scratch in this run, as opposed to read from disk.
        /// </summary>
        private static int _fresh;

        /// <summary>
        /// Tiles that Zone loaded from disk into memory.
        /// </summary>
        private static int _diskReads;

        private static int _repaired;

        // Zones built, the time they took, and failures.
        private static int _zonesBuilt;

        /// <summary>
        /// Tile writes or builds that failed.
        /// </summary>
        private static int _failed;

        private static double _buildMilliseconds;

        /// <summary>
        /// Set once UpdateStatus sees every inside tile built, so the completion line is logged
        /// only once.
        /// </summary>
        private static bool _complete;

        /// <summary>
        /// Shared by every failure path, so only the first failure of any kind is logged.
        /// </summary>
        private static bool _warned;

        private static Stopwatch _clock;

        private static float _nextStatus;

        /// <summary>
        /// Path speeds are read again every ten seconds while the map runs.
        /// </summary>
        private const float PathSeconds = 10f;

        private static float _nextPaths;

        /// <summary>
        /// True while the route map is open for a world.
        /// </summary>
        internal static bool Running
        {
            get { return _world != null; }
        }

        /// <summary>
        /// Called on the game thread; it decides warm-up, stops and starts the map, and runs the
        /// timed jobs in order. Start needs a local player, so the map opens only once one exists.
        /// </summary>
        internal static void Tick()
        {
            WorldGenerator gen = WorldGenerator.instance;
            // A new world generator means a new session; clearing both times restarts the warm-up
            // clock.
            if (!ReferenceEquals(gen, _warmWorld)) { _warmWorld = gen; _spawnAt = _openedAt = -1f; }
            // Records the first tick on which the player exists.
            if (_spawnAt < 0f && gen != null && Player.m_localPlayer != null) _spawnAt = Time.unscaledTime;
            // Records when Open finished and the zone count at that moment, for the warm-up log.
            if (_openedAt < 0f && _opened && _world != null) { _openedAt = Time.unscaledTime; _warmZones = _zonesBuilt + _repaired; }
            // Before the map opens, the warm-up clock runs from the spawn; once open, it runs from
            // the opening. Example: LoadBoostSeconds 60 and opened 45 s ago gives wait 45, so
            // warm-up is still on.
            float wait = _world == null ? _spawnAt < 0f ? 0f : Time.unscaledTime - _spawnAt : _openedAt < 0f ? 0f : Time.unscaledTime - _openedAt;
            bool warm = gen != null && Settings.LoadBoostSeconds.Value > 0f && wait < Settings.LoadBoostSeconds.Value;
            // Logs once, on the tick the warm-up ends, and only when counters are logged.
            if (_warm && !warm && Plugin.LogCounters.Value)
                Plugin.Log.LogInfo("load warm-up done " + (Time.unscaledTime - _spawnAt).ToString("F0") + " s after the spawn, " + Settings.LoadBoostSeconds.Value.ToString("F0") + " s after the route map opened: " + (_zonesBuilt + _repaired - _warmZones) + " route map zones built, " + Remembered.ShapeCount + " huge rock shapes, the background pace again");
            _warm = warm;
            // The map runs only when enabled, a world generator and zone system exist, and the
            // process is not a dedicated server.
            bool playing = Plugin.Enabled.Value && gen != null && ZoneSystem.instance != null
                && (ZNet.instance == null || !ZNet.instance.IsDedicated());
            // The rules key is built only when a status update is due, so a settings change is
            // noticed within about a second rather than on every tick.
            bool switchOff = _world != null && Time.unscaledTime >= _nextStatus && RulesKey() != _rulesKey;
            // Any of these conditions stops the map; if play continues, the next lines start it
            // again with the new generator, thread count or rules.
            if (_world != null && (!playing || !ReferenceEquals(gen, _world) || _threads != Math.Max(1, Settings.FineThreads.Value) || switchOff))
                Stop();
            if (_world == null && playing && Player.m_localPlayer != null)
                Start(gen, RulesKey());

            // With no map, the status label and progress bar are cleared.
            if (_world == null)
            {
                Status = null;
                Progress = -1f;
                return;
            }

            if (Player.m_localPlayer != null)
            {
                Vector3 p = Player.m_localPlayer.transform.position;
                _focusX = p.x;
                _focusZ = p.z;
            }

            // A near-zero time scale or the open menu counts as paused, which wakes the boost
            // workers.
            _boost = Time.timeScale < 0.01f || Menu.IsVisible();
            // When a fine terrain provider has a folder, it owns the ground, and the edit and
            // shaping trackers are not ticked here.
            _ownTerrain = FineTerrain.Folder == null;
            if (_ownTerrain)
            {
                TerrainEdits.Tick();
                LocationShaping.Tick();
            }
            if (Time.unscaledTime >= _nextPaths)
            {
                _nextPaths = Time.unscaledTime + PathSeconds;
                ReadPathSpeeds();
            }
            // Status is refreshed about once a second; this also paces the rules-key check.
            if (Time.unscaledTime >= _nextStatus)
            {
                _nextStatus = Time.unscaledTime + StatusSeconds;
                UpdateStatus();
            }
        }

        /// <summary>
        /// One tile's sixteen zones and its last-use stamp; it is replaced whole, never changed in
        /// place once kept.
        /// </summary>
        private sealed class Tile
        {
            /// <summary>
            /// Use counter for deciding what to leave out of memory.
            /// </summary>
            internal long Used;

            /// <summary>
            /// Indexed by local z times four plus local x; null where a zone lies outside the world
            /// or has not been built.
            /// </summary>
            internal ZoneGraph[] Zones = new ZoneGraph[TileZones * TileZones];
        }

        /// <summary>
        /// The ground points of one tile and a ring around it on a two-metre
        /// grid, each read once; points outside it are read every time.
        /// </summary>
        internal sealed class TileGround
        {
            /// <summary>
            /// West edge of the cached grid in metres: the tile's first zone origin moved back by
            /// the ring, two metres per ring point.
            /// </summary>
            private readonly int _x0;

            private readonly int _z0;

            /// <summary>
            /// Points per side. Example: a ring of 3 gives 256/2 + 6 = 134 points, covering the
            /// tile plus three two-metre points on every side.
            /// </summary>
            private readonly int _n;

            private readonly NavPoint[] _points;

            private readonly bool[] _read;

            /// <summary>
            /// Only Work creates these, one per tile build; a TileGround is never shared between
            /// threads, so its arrays need no locking.
            /// </summary>
            internal TileGround(int tx, int tz, ZoneGraph.Rules rules)
            {
                int ring = ZoneGraph.Ring(rules);
                _n = TileMeters / 2 + 2 * ring;
                _x0 = ZoneGraph.OriginX(tx * TileZones) - ring * 2;
                _z0 = ZoneGraph.OriginZ(tz * TileZones) - ring * 2;
                _points = new NavPoint[_n * _n];
                _read = new bool[_n * _n];
            }

            /// <summary>
            /// Returns a cached sample when the point lies in the grid, reading it the first time;
            /// any other point goes straight to Sample.
            /// </summary>
            internal NavPoint Get(int x, int z)
            {
                // Metres to grid cells; an odd coordinate shares the cell of the even coordinate
                // below it.
                int i = (x - _x0) / 2;
                int j = (z - _z0) / 2;
                // Division truncates toward zero, so a point one metre west of _x0 would give cell
                // 0; the explicit checks send such points to Sample instead.
                if (x < _x0 || z < _z0 || i >= _n || j >= _n)
                    return Sample(x, z);
                int index = j * _n + i;
                if (!_read[index])
                {
                    _points[index] = Sample(x, z);
                    _read[index] = true;
                }
                return _points[index];
            }
        }

        /// <summary>
        /// Turns the settings into search options; slopes are stored as tangents, for example 35
        /// degrees becomes about 0.70, and the jump slope is never lower than the walk slope.
        /// </summary>
        internal static NavOptions Options(bool comfort)
        {
            float slope = Settings.MaxSlope.Value;
            return new NavOptions
            {
                MaxSlope = Mathf.Tan(slope * Mathf.Deg2Rad),
                JumpSlope = Mathf.Tan(Mathf.Max(slope, Settings.JumpSlope.Value) * Mathf.Deg2Rad),
                JumpMeters = Settings.JumpMeters.Value,
                WalkSpeed = Settings.WalkSpeed.Value,
                SwimSpeed = Settings.SwimSpeed.Value,
                SwimRisk = Settings.SwimRisk.Value,
                WadeDepth = Settings.WadeDepth.Value,
                MaxSwim = Settings.MaxSwim.Value,
                SailSpeed = Settings.SailSpeed.Value,
                ShipDraft = Settings.ShipDraft.Value,
                SlopePenalty = Settings.SlopePenalty.Value,
                Comfortable = comfort,
                WaterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f,
            };
        }

        /// <summary>
        /// Joins every option that shapes the route data, written in round-trip invariant form so
        /// that any change of a value changes the key; Tick restarts on a change, and the new key
        /// makes Open clear the cache folder.
        /// </summary>
        private static string RulesKey()
        {
            NavOptions o = Options(false);
            return string.Join(" ", new[] { o.MaxSlope, o.JumpSlope, o.JumpMeters, o.WalkSpeed,
                o.SwimSpeed, o.SwimRisk, o.WadeDepth, o.MaxSwim, o.SailSpeed, o.ShipDraft, o.SlopePenalty,
                o.WaterLevel, o.BoilingPenalty,
                0.22f,
                0f }.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Resets everything for a new world on the game thread, then hands the slow disk work to a
        /// background thread. The new generation is taken before any thread starts, so threads from
        /// the last run see a mismatch and quit.
        /// </summary>
        private static void Start(WorldGenerator world, string rulesKey)
        {
            _world = world;
            // At least one regular worker, even when the setting is zero or negative.
            _threads = Math.Max(1, Settings.FineThreads.Value);
            _rulesKey = rulesKey;
            // Water level and path speeds must be set before the rules are built, because the
            // terrain samplers read them.
            _water = ZoneSystem.instance.m_waterLevel;
            ReadPathSpeeds();
            _nextPaths = Time.unscaledTime + PathSeconds;
            NavOptions on = Options(false);
            NavOptions oc = Options(true);
            // Both terrains sample through Point; Shortest uses the normal options and Comfort the
            // comfortable ones.
            _rules = new ZoneGraph.Rules
            {
                Shortest = new NavTerrain(Point, on),
                Comfort = new NavTerrain(Point, oc),
                Water = _water,
                Draft = on.ShipDraft,
                MaxSwim = on.MaxSwim,
                Wade = on.WadeDepth,
            };
            // Cleared before the new generation, so queries answer "not ready" until Open marks
            // the disk scan done.
            _opened = false;
            int generation = ++_generation;
            lock (Gate)
            {
                Kept.Clear();
                Signatures.Clear();
                Repairs.Clear();
                Own.Clear();
                Pending.Clear();
                Repairing.Clear();
                _inside = _failed = _zonesBuilt = _repaired = _diskReads = _fresh = _built = 0;
                _buildMilliseconds = 0;
                _complete = false;
                _wanted = false;
                // Marks every tile Unknown if any of its sixteen zone corners is inside the world,
                // Outside otherwise, and counts the inside ones.
                for (int tz = -Half; tz < Half; tz++)
                {
                    for (int tx = -Half; tx < Half; tx++)
                    {
                        bool inside = false;
                        for (int i = 0; i < TileZones * TileZones && !inside; i++)
                            inside = Inside(tx * TileZones + i % TileZones, tz * TileZones + i / TileZones);
                        States[Index(tx, tz)] = inside ? State.Unknown : State.Outside;
                        if (inside)
                            _inside++;
                    }
                }
            }

            // A missing world record falls back to the name "world" and zero seed and version.
            World info = world.m_world;
            string name = info != null ? info.m_name : "world";
            int seed = info != null ? info.m_seed : 0;
            int version = info != null ? info.m_worldGenVersion : 0;
            // Characters not allowed in file names become underscores, so any world name gives a
            // usable folder.
            foreach (char bad in Path.GetInvalidFileNameChars())
                name = name.Replace(bad, '_');
            _folder = Path.Combine(Paths.CachePath, "ValheimNavigator", name + "_" + seed, "routes");
            // The key covers the format, seed, world generator version, game version and rules;
            // Open compares it with key.txt, so tiles from any other combination are thrown away.
            string key = 1 + " " + 6 + " " + seed + " " + version + " " + Version.GetVersionString(false) + " " + rulesKey;
            _clock = Stopwatch.StartNew();
            // Point timing follows the counter-logging setting, and the timing counters restart
            // with each map.
            Timing = Plugin.LogCounters.Value;
            TimedTicks = TimedPoints = TimedBiomeTicks = TimedHeightTicks = TimedBaseHits = 0;
            Array.Clear(ZoneGraph.PhaseTicks, 0, ZoneGraph.PhaseTicks.Length);
            ZoneGraph.NodesTimed = ZoneGraph.ZonesTimed = 0;

            // Copied into locals so the thread lambda captures this run's values, not fields a
            // later Start could overwrite.
            int threads = _threads;
            new Thread(() => Open(generation, key, threads)) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "ValheimNavigator route map" }.Start();
        }

        /// <summary>
        /// Ends the current map from the game thread; raising the generation first tells every
        /// background thread to stop before the tables are cleared.
        /// </summary>
        internal static void Stop()
        {
            if (_world == null)
                return;
            lock (Gate)
                _generation++;
            // The summary is logged before the tables are cleared, so it still counts the tiles in
            // memory.
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo("route map stopped, " + Summary());
            lock (Gate)
            {
                Kept.Clear();
                Signatures.Clear();
                Repairs.Clear();
                Own.Clear();
                Pending.Clear();
            }
            // Edit tracking is cleared only when this map tracked it and no fine terrain provider
            // has taken over since.
            if (_ownTerrain && FineTerrain.Folder == null)
            {
                TerrainEdits.Clear(true);
                LocationShaping.Clear();
            }
            // Nulling the generator last makes Running false only after the rest is torn down.
            _world = null;
            _rules = null;
            Status = null;
            Progress = -1f;
        }

        /// <summary>
        /// Whether a zone's corner lies within the world's edge.
        /// </summary>
        private static bool Inside(int zx, int zz)
        {
            // Zones are 64 m apart, the tile's 256 m split four ways, so zone 10 starts at 640 m.
            float x = zx * 64;
            float z = zz * 64;
            return x * x + z * z < WorldEdge * WorldEdge;
        }

        /// <summary>
        /// Example: tile (-42, -42) maps to 0 and tile (41, 41) to 83 * 84 + 83 = 7055, the last
        /// slot.
        /// </summary>
        private static int Index(int tx, int tz)
        {
            return (tz + Half) * Side + tx + Half;
        }

        /// <summary>
        /// Zone coordinate to tile coordinate, four zones to a tile; positive zones 0 to 3 fall in
        /// tile 0 and 4 to 7 in tile 1.
        /// </summary>
        private static int TileOf(int zone)
        {
            return FineBuilder.FloorDiv(zone, TileZones);
        }

        /// <summary>
        /// Zone keys come from TerrainEdits, so Signatures, Own and Pending use the same keys as
        /// the edit tracker; Touched reads a key as x in the high 32 bits and z in the low 32.
        /// </summary>
        private static long Key(int zx, int zz)
        {
            return TerrainEdits.Key(zx, zz);
        }

        /// <summary>
        /// Speed and source stamped on points that stand on a remembered rock top.
        /// </summary>
        internal const float RockSpeed = 0.5f;
        internal const byte RockSource = 3;

        /// <summary>
        /// Fine terrain tiles this thread read last, by slot, with their keys
        /// and the slot used last and next.
        /// </summary>
        [ThreadStatic] private static FineTile[] _fineTiles;
        /// <summary>
        /// Slot keys match _fineTiles, int.MinValue marking an empty slot; _fineRaw is the scratch
        /// buffer each read decodes into; _fineLast is the slot hit last and _fineNext the next one
        /// to replace.
        /// </summary>
        [ThreadStatic] private static int[] _fineKeys;
        [ThreadStatic] private static byte[] _fineRaw;
        [ThreadStatic] private static int _fineLast;
        [ThreadStatic] private static int _fineNext;
        /// <summary>
        /// Thread-static, so it is false on every thread until FineStart runs; only worker threads
        /// building a tile read fine terrain tiles.
        /// </summary>
        [ThreadStatic] private static bool _fineOn;

        /// <summary>
        /// Turns off reading heights and biomes from fine terrain tiles.
        /// </summary>
        internal static bool FineOff;

        /// <summary>
        /// Each thread keeps up to eight fine tiles and replaces them round robin.
        /// </summary>
        private const int FineSlots = 8;

        /// <summary>
        /// Copied from the counter-logging setting at Start; when on, Sample and Read add their
        /// clock ticks to the counters below with Interlocked.
        /// </summary>
        internal static bool Timing;

        /// <summary>
        /// Ground points timed and the clock ticks they took.
        /// </summary>
        internal static long TimedPoints;

        internal static long TimedTicks;
        internal static long TimedBiomeTicks;
        internal static long TimedHeightTicks;
        internal static long TimedBaseHits;

        /// <summary>
        /// Hash of the current path speeds; OwnHash mixes it in, and Check reads it to notice a
        /// change.
        /// </summary>
        private static ulong _pathKey;

        /// <summary>
        /// The ground point at whole metres; it adds timing only when Timing is on, so the common
        /// path costs nothing extra.
        /// </summary>
        internal static NavPoint Sample(int x, int z)
        {
            if (!Timing)
                return Read(x, z, false);
            long start = Stopwatch.GetTimestamp();
            NavPoint p = Read(x, z, true);
            Interlocked.Add(ref TimedTicks, Stopwatch.GetTimestamp() - start);
            Interlocked.Increment(ref TimedPoints);
            return p;
        }

        /// <summary>
        /// Prepares this thread's fine-tile slots before a tile build; the arrays are made once per
        /// thread.
        /// </summary>
        private static void FineStart()
        {
            if (_fineTiles == null)
            {
                _fineTiles = new FineTile[FineSlots];
                _fineKeys = new int[FineSlots];
                _fineRaw = new byte[49152 * 2];
                for (int i = 0; i < FineSlots; i++)
                    _fineKeys[i] = int.MinValue;
            }
            // A slot whose read returned no tile is emptied, so that tile is asked for again on
            // the next build rather than skipped for good.
            for (int i = 0; i < FineSlots; i++)
                if (_fineTiles[i] == null)
                    _fineKeys[i] = int.MinValue;
            // Fine tiles are read only when FineOff is not set at the start of the build.
            _fineOn = !FineOff;
        }

        /// <summary>
        /// Height and biome from a fine terrain tile when this thread has fine reading on and the
        /// tile exists; false sends the caller to the world generator.
        /// </summary>
        internal static bool FineBase(int x, int z, out float height, out Heightmap.Biome biome)
        {
            height = 0f;
            biome = 0;
            if (!_fineOn)
                return false;
            int tx = FineBuilder.FloorDiv(x, TileMeters);
            int tz = FineBuilder.FloorDiv(z, TileMeters);
            // Packs both tile coordinates into one int for the slot search.
            int key = (tz << 12) + tx;
            // Tries the last slot first, since neighbouring points almost always fall in the same
            // tile.
            int slot = _fineLast;
            if (_fineKeys[slot] != key)
            {
                slot = -1;
                for (int i = 0; i < FineSlots; i++)
                    if (_fineKeys[i] == key)
                    {
                        slot = i;
                        break;
                    }
                // A miss replaces the oldest slot; the key is set even when the read returns null,
                // so a missing tile is not requested again for every point.
                if (slot < 0)
                {
                    slot = _fineNext;
                    _fineNext = (_fineNext + 1) % FineSlots;
                    _fineKeys[slot] = key;
                    // Every read decodes into this thread's one raw buffer.
                    _fineTiles[slot] = FineTerrain.ForRoute(tx, tz, _fineRaw);
                }
                _fineLast = slot;
            }
            FineTile t = _fineTiles[slot];
            // No fine tile there, so the caller samples the generator.
            if (t == null)
                return false;
            // Two-metre cells, 128 to a row. Example: x = -10 lies in tile -1, (-10 + 256) / 2 =
            // 123; z = 300 lies in tile 1, (300 - 256) / 2 = 22; index 22 * 128 + 123 = 2939.
            int index = ((z - tz * TileMeters) / 2) * 128 + (x - tx * TileMeters) / 2;

            height = t.Height[index] * 0.02f;
            biome = FineTerrain.BiomeOf(t.Biome[index]);
            return true;
        }

        /// <summary>
        /// Builds one ground point: biome and height, surface class, then any remembered surface,
        /// rock or path on top of that.
        /// </summary>
        private static NavPoint Read(int x, int z, bool timed)
        {
            // Falls back to the game's generator when the map is not open.
            WorldGenerator world = _world ?? WorldGenerator.instance;
            long start = timed ? Stopwatch.GetTimestamp() : 0;
            Heightmap.Biome biome;
            float forest;
            long afterBiome;
            // The biome comes from a fine tile when this thread has one, otherwise from the
            // generator.
            bool kept = FineBase(x, z, out float h, out biome);
            if (!kept)
                biome = world.GetBiome(x, z, 0.02f, false);
            forest = 0f;
            // Only Ashlands points read the biome colour; its alpha is passed on to Classify.
            if (biome == Heightmap.Biome.AshLands)
            {
                world.GetBiomeHeight(biome, x, z, out Color col, false, true);
                forest = col.a;
            }
            afterBiome = timed ? Stopwatch.GetTimestamp() : 0;
            // The height always comes from RouteGround, even when the biome came from a fine tile.
            float ground = RouteGround.Height(world, x, z);
            if (timed)
            {
                Interlocked.Add(ref TimedBiomeTicks, afterBiome - start);
                Interlocked.Add(ref TimedHeightTicks, Stopwatch.GetTimestamp() - afterBiome);
                if (kept) Interlocked.Increment(ref TimedBaseHits);
            }
            // The surface class comes from height, water level, the Ashlands flag, the alpha and
            // the ocean gradient.
            NavSurface s = NavSearch.Classify(ground, _water, biome == Heightmap.Biome.AshLands, forest,
                WorldGenerator.GetAshlandsOceanGradient(x, z));
            // A remembered surface wins over the ground under it and walks
            // like land.
            float speed = 0f;
            byte source = 0;
            // A remembered surface replaces the height and makes the point land, taking the path
            // speed of its ground type.
            if (Remembered.Surface(x, z, Math.Max(ground, _water), ground < _water, out float pathHeight, out int pathGround))
            {
                ground = pathHeight;
                s = NavSurface.Land;
                speed = PathSpeed(pathGround);
            }
            else if (Remembered.RockTop(x, z, out float rockHeight) && rockHeight > Math.Max(ground, _water))
            {
                // A remembered rock top counts only when it rises above both the ground and the
                // water; then it becomes land at RockSpeed.
                ground = rockHeight;
                s = NavSurface.Land;
                speed = RockSpeed;
                source = RockSource;
            }
            else if (Remembered.Ground(x, z, out _, out pathGround) && ground >= _water)
                speed = PathSpeed(pathGround);
            // Rank comes from the biome, and Speed stays zero when no path or rock applies.
            return new NavPoint
            {
                X = x,
                Z = z,
                Height = ground,
                Surface = s,
                Rank = (byte)Navigator.Rank(biome),
                Speed = speed,
                Source = source
            };
        }

        /// <summary>
        /// Fastest path speed, never below 1, so callers can rely on a factor of at least one.
        /// </summary>
        internal static float TopPathSpeed
        {
            get
            {
                float m = 1f;
                foreach (float v in _pathSpeeds)
                    if (v > m)
                        m = v;
                return m;
            }
        }

        /// <summary>
        /// Path speed by ground type, empty when path speeds are not read.
        /// </summary>
        private static volatile float[] _pathSpeeds = new float[0];

        /// <summary>
        /// Zero means no path bonus: a non-positive or unknown ground type, or a speed of exactly
        /// 1.
        /// </summary>
        private static float PathSpeed(int ground)
        {
            float[] s = _pathSpeeds;
            return ground <= 0 || ground >= s.Length || s[ground] == 1f ? 0f : s[ground];
        }

        /// <summary>
        /// Reads the path speeds again, with a key that changes with them.
        /// </summary>
        private static void ReadPathSpeeds()
        {
            // Reads ten speeds, indexed by ground type, when speedy paths are on and readable, and
            // none otherwise.
            float[] s = new float[0];
            if (Settings.SpeedyPaths.Value && SpeedyPaths.Read(out _))
            {
                s = new float[10];
                for (int i = 0; i < s.Length; i++)
                    s[i] = SpeedyPaths.Of(i);
            }
            // The speeds are folded into the key bit by bit, so any change of a speed changes the
            // key.
            ulong key = 1469598103934665603UL;
            foreach (float v in s)
                key = Mix(key, (ulong)BitConverter.DoubleToInt64Bits(v));
            // The array is replaced whole through the volatile field, so readers see either the
            // old table or the new one.
            _pathSpeeds = s;
            _pathKey = key;
        }

        /// <summary>
        /// The ground point at the nearest whole metre.
        /// </summary>
        private static NavPoint Point(float x, float z)
        {
            // Rounds to the nearest metre; this is the sampler the rules' terrains use outside a
            // tile build.
            return Sample(Mathf.RoundToInt(x), Mathf.RoundToInt(z));
        }

        /// <summary>
        /// Whether a zone and the ground around it all lie well below the
        /// water, so flat deep samples stand in for its ground.
        /// </summary>
        private static bool Deep(int zx, int zz)
        {
            // Checks a 13 by 13 grid, 16 m apart, running from 64 m before the zone origin to 128
            // m after it; a single point above ten metres under the water makes the zone not deep.
            float limit = _water - 10f;
            int x = ZoneGraph.OriginX(zx);
            int z = ZoneGraph.OriginZ(zz);
            for (int r = 192, i = 0; i <= r; i += 16)
                for (int j = 0; j <= r; j += 16)
                    if (_world.GetHeight(x - 64 + j, z - 64 + i) > limit)
                        return false;
            return true;
        }

        /// <summary>
        /// A flat point ten metres under the water; a negative Ashlands ocean gradient makes it
        /// Water, anything else Ocean.
        /// </summary>
        private static NavPoint DeepSample(int x, int z)
        {
            return new NavPoint { X = x, Z = z, Height = _water - 10f,
                Surface = WorldGenerator.GetAshlandsOceanGradient(x, z) < 0f ? NavSurface.Water : NavSurface.AshWater };
        }

        /// <summary>
        /// A zone's route data: from memory, else from the tile file once the
        /// tile is built, else null.
        /// </summary>
        internal static ZoneGraph Zone(int zx, int zz)
        {
            // May be called from any thread; the disk read happens outside Gate, and the
            // generation check afterwards drops a result from a map that has since stopped.
            int tx = TileOf(zx);
            int tz = TileOf(zz);
            // Zones beyond the 84-tile map have no data.
            if (tx < -Half || tz < -Half || tx >= Half || tz >= Half)
                return null;
            int index = Index(tx, tz);
            // Zone position within its tile. Example: zone (9, 6) lies in tile (2, 1) at (6 - 4) *
            // 4 + 9 - 8 = 9.
            int local = (zz - tz * TileZones) * TileZones + zx - tx * TileZones;
            int generation;
            lock (Gate)
            {
                // A hit in memory refreshes the tile's use stamp.
                if (Kept.TryGetValue(index, out Tile tile))
                {
                    tile.Used = ++_clockUse;
                    return tile.Zones[local];
                }
                // Unknown, Working and Outside tiles have no file to read yet.
                if (States[index] != State.Built)
                    return null;
                generation = _generation;
            }

            Tile read = ReadTile(tx, tz);
            lock (Gate)
            {
                // A stop or restart during the read, or an unreadable file, gives null.
                if (generation != _generation || read == null)
                    return null;
                // Another thread may have kept the tile meanwhile; its copy wins so that only one
                // object lives in memory.
                if (Kept.TryGetValue(index, out Tile now))
                    return now.Zones[local];
                _diskReads++;
                Keep(index, read);
                return read.Zones[local];
            }
        }

        /// <summary>
        /// Whether the map is ready along a query's whole corridor; missing
        /// counts the tiles still to build, negative before the map is read.
        /// </summary>
        internal static bool Ready(float x0, float z0, float x1, float z1, out int missing)
        {
            // Counts Unknown and Working tiles in the corridor padded by 512 m; Built and Outside
            // tiles count as ready.
            missing = 0;
            if (!_opened)
            {
                missing = -1;
                return false;
            }
            // The padding is added in metres before converting to zones and tiles, the same
            // padding Want uses.
            int minX = TileOf(RouteQuery.ZoneOf(Math.Min(x0, x1) - 512f));
            int maxX = TileOf(RouteQuery.ZoneOf(Math.Max(x0, x1) + 512f));
            int minZ = TileOf(RouteQuery.ZoneOf(Math.Min(z0, z1) - 512f));
            int maxZ = TileOf(RouteQuery.ZoneOf(Math.Max(z0, z1) + 512f));
            lock (Gate)
            {
                // The range is clamped to the map, so a corridor running off the world counts only
                // the tiles that exist.
                for (int tz = Math.Max(-Half, minZ); tz <= Math.Min(Half - 1, maxZ); tz++)
                    for (int tx = Math.Max(-Half, minX); tx <= Math.Min(Half - 1, maxX); tx++)
                    {
                        State s = States[Index(tx, tz)];
                        if (s == State.Unknown || s == State.Working)
                            missing++;
                    }
            }
            return missing == 0;
        }

        /// <summary>
        /// Stores a corridor that Pick favours; each call replaces the last one.
        /// </summary>
        internal static void Want(float x0, float z0, float x1, float z1)
        {
            lock (Gate)
            {
                _wantX0 = Math.Min(x0, x1) - 512f;
                _wantZ0 = Math.Min(z0, z1) - 512f;
                _wantX1 = Math.Max(x0, x1) + 512f;
                _wantZ1 = Math.Max(z0, z1) + 512f;
                _wanted = true;
            }
        }

        /// <summary>
        /// Caller holds Gate. Stamps the tile, stores it, then evicts the least recently used tiles
        /// by a linear scan until at most MemoryTiles remain.
        /// </summary>
        private static void Keep(int k, Tile tile)
        {
            tile.Used = ++_clockUse;
            Kept[k] = tile;
            while (Kept.Count > MemoryTiles)
            {
                int victim = -1;
                long oldest = long.MaxValue;
                foreach (KeyValuePair<int, Tile> e in Kept)
                    if (e.Value.Used < oldest)
                    {
                        oldest = e.Value.Used;
                        victim = e.Key;
                    }
                Kept.Remove(victim);
            }
        }

        /// <summary>
        /// Runs on its own thread: prepares the folder, adopts the files on disk, starts the
        /// workers, then becomes the change checker. Any failure while reading the folder is
        /// logged, and the map still opens.
        /// </summary>
        private static void Open(int generation, string key, int threads)
        {
            int found = 0;
            try
            {
                // The folder path depends on the world name and seed, so a new world gets a new
                // folder.
                Directory.CreateDirectory(_folder);
                // A different key, from another format, game version or
                // rules, clears the folder.
                string keyFile = Path.Combine(_folder, "key.txt");
                // A missing or different key file empties the folder before the new key is
                // written.
                if (!File.Exists(keyFile) || File.ReadAllText(keyFile).Trim() != key)
                {
                    foreach (string file in Directory.GetFiles(_folder))
                        File.Delete(file);
                    File.WriteAllText(keyFile, key);
                }
                // Temporary files left by unfinished writes are deleted before the scan.
                foreach (string part in Directory.GetFiles(_folder, "*.tmp"))
                    File.Delete(part);   // a write the game closed before finishing

                // Files are read in parallel, tiles already built are marked
                // built and their zones' signatures adopted — verifying a
                // finished map costs a read of each file, not a build of it.
                string[] files = Directory.GetFiles(_folder, "r_*.bin");
                // Uses at least as many threads as regular workers, and more on machines with
                // spare cores.
                Parallel.ForEach(files, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(threads, Environment.ProcessorCount - 2) }, (file, loop) =>
                {
                    if (generation != _generation)
                    {
                        loop.Stop();
                        return;
                    }
                    // Only names of the form r_tx_tz inside the map are used; any other file is
                    // ignored.
                    string[] parts = Path.GetFileNameWithoutExtension(file).Split('_');
                    if (parts.Length != 3
                        || !int.TryParse(parts[1], out int tx) || !int.TryParse(parts[2], out int tz)
                        || tx < -Half || tz < -Half || tx >= Half || tz >= Half)
                        return;
                    // ReadTile also checks that each zone belongs to this slot, so a renamed or
                    // damaged file is treated as missing.
                    Tile tile = ReadTile(tx, tz);
                    if (tile == null)
                        return;

                    lock (Gate)
                    {
                        if (generation != _generation)
                            return;
                        int k = Index(tx, tz);
                        // Only an Unknown tile is adopted; an Outside tile that somehow has a file
                        // stays Outside.
                        if (States[k] != State.Unknown)
                            return;   // a worker took this tile before the read finished
                        States[k] = State.Built;
                        _built++;
                        found++;
                        // Adopting the stored signatures lets Check find zones whose ground
                        // changed since they were written.
                        foreach (ZoneGraph zone in tile.Zones)
                            if (zone != null)
                                Signatures[Key(zone.Zx, zone.Zz)] = zone.Signature;
                    }
                }
                );
            }
            catch (Exception ex)
            {
                // Tiles that were not adopted stay Unknown, so the workers build them again.
                Plugin.Log.LogWarning("route map cache folder could not be read, zones are built again and may not be kept: " + ex.Message);
            }

            // A stop during the scan leaves _opened false and starts no workers.
            if (generation != _generation)
                return;
            // Set before the workers start, so their first Pick already finds work.
            _opened = true;
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo("route map started, " + found + " tiles on disk, " + _inside + " tiles in the world, " + threads + " threads");

            // The workers build the nearest tiles first; the extra ones work
            // only during the warm-up or while the game is paused.
            int extra = Math.Max(2, Environment.ProcessorCount - 2 - threads);
            // At least two extra workers, more on machines with spare cores; the regular workers
            // get the negative boost numbers.
            for (int i = 0; i < threads + extra; i++)
            {
                // Negative marks a regular worker, the rest are extra.
                int boost = i - threads;
                // Each lambda captures its own boost value, because boost is declared inside the
                // loop.
                new Thread(() => Work(generation, boost)) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "ValheimNavigator route map " + i }.Start();
            }
            // Check never returns until the generation moves on, so this thread serves as the
            // change checker for the rest of the run.
            Check(generation);
        }

        /// <summary>
        /// Builds a queued repair or the nearest unbuilt tile, again and again
        /// until the generation moves on.
        /// </summary>
        private static void Work(int generation, int boost)
        {
            // Each pass claims one tile under Gate, builds it outside Gate, then publishes it
            // under Gate; a generation change at any step drops the work.
            while (generation == _generation)
            {
                // Extra workers sleep unless the warm-up is on, or the game is paused and they are
                // among the first BoostThreads.
                if (boost >= 0 && !_warm)
                {
                    bool active = _boost && boost < BoostThreads;
                    if (!active)
                    {
                        Thread.Sleep(_warm ? 50 : 500);
                        continue;
                    }
                }
                int tile;
                int mask;
                // Negative when there is nothing to build.
                lock (Gate)
                    tile = Pick(out mask);
                // Nothing to build; a repair or a new tile will be picked up within a quarter
                // second.
                if (tile < 0)
                {
                    Thread.Sleep(250);
                    continue;
                }
                // Index reversed: slot 3570 gives 3570 % 84 - 42 = 0 and 3570 / 84 - 42 = 0, tile
                // (0, 0).
                int tx = tile % Side - Half;
                int tz = tile / Side - Half;
                try
                {
                    Stopwatch build = Stopwatch.StartNew();
                    // A repair builds only the zones in its mask and keeps the
                    // rest of the tile.
                    Tile existing = mask == 0 ? new Tile() : Peek(tile) ?? ReadTile(tx, tz) ?? new Tile();
                    // Starts from a copy of the existing zones, so the zones of a repaired tile
                    // outside its mask stay as they were.
                    Tile built = new Tile();
                    Array.Copy(existing.Zones, built.Zones, built.Zones.Length);
                    int count = 0;
                    ulong[] sigs = new ulong[built.Zones.Length];
                    // A fresh ground cache per build, so no point is shared between tiles or
                    // threads.
                    TileGround cache = new TileGround(tx, tz, _rules);
                    // Turns fine-tile reading on for this thread until the build ends.
                    FineStart();
                    for (int i = 0; i < built.Zones.Length; i++)
                    {
                        // Zone bit i of the repair mask; a full build has mask 0 and builds every
                        // zone.
                        if (mask != 0 && (mask >> i & 1) == 0)
                            continue;
                        int zx = tx * TileZones + i % TileZones;
                        int zz = tz * TileZones + i / TileZones;
                        // Zones outside the world are left null, so the file marks them missing.
                        if (!Inside(zx, zz))
                        {
                            built.Zones[i] = null;
                            continue;
                        }
                        // The signature is taken from the live own-ground hashes before the build,
                        // so an edit made during the build shows up as a change on a later check.
                        ulong signature = Signature(zx, zz);
                        // Deep zones use flat samples instead of reading the terrain; the cast
                        // gives both branches of the conditional one delegate type.
                        ZoneGraph z = ZoneGraph.Build(zx, zz, Deep(zx, zz) ? (Func<int, int, NavPoint>)DeepSample : cache.Get, _rules);
                        z.Signature = signature;
                        sigs[i] = signature;
                        built.Zones[i] = z;
                        count++;
                        // Leaves without writing or marking the tile when the map stops; the tile
                        // stays Working in a table the next Start rebuilds.
                        if (generation != _generation)
                            return;
                    }
                    // Fine tiles are not read again until the next build.
                    _fineOn = false;
                    // Build time is measured before the file write, so the per-zone average covers
                    // building only.
                    double treeMs = build.Elapsed.TotalMilliseconds;
                    // Written outside Gate; a failed write still lets the tile be marked built and
                    // kept, and it only counts as failed.
                    bool wrote = WriteTile(tx, tz, built);
                    lock (Gate)
                    {
                        if (generation != _generation)
                            return;
                        // A full build marks the tile Built; a repair leaves the state alone and
                        // counts only its zones.
                        if (mask == 0)
                        {
                            States[tile] = State.Built;
                            _built++;
                            _fresh++;
                        }
                        else
                            _repaired += count;
                        _zonesBuilt += count;
                        _buildMilliseconds += treeMs;
                        if (!wrote)
                            _failed++;
                        // Only zones built in this pass get new signatures; the kept zones keep
                        // theirs.
                        for (int i = 0; i < built.Zones.Length; i++)
                            if (built.Zones[i] != null && (mask == 0 || (mask >> i & 1) != 0))
                                Signatures[Key(built.Zones[i].Zx, built.Zones[i].Zz)] = sigs[i];
                        if (Kept.ContainsKey(tile) || mask == 0)
                            Keep(tile, built);   // a rebuilt tile that never left memory goes straight back
                    }
                }
                catch (Exception ex)
                {
                    // A failed tile is counted and, for a full build, marked Built so it is not
                    // picked again; a failed repair is simply dropped.
                    lock (Gate)
                    {
                        if (generation != _generation)
                            return;
                        if (mask == 0)
                        {
                            States[tile] = State.Built; // not tried again
                            _built++;
                        }
                        _failed++;
                    }
                    // Only the first failure in the process is logged, with the full exception.
                    if (!_warned)
                    {
                        _warned = true;
                        Plugin.Log.LogWarning("route map tile " + tx + ", " + tz + " failed: " + ex);
                    }
                }
                finally
                {
                    // The tile may be repaired again once this pass has ended.
                    if (mask != 0)
                        lock (Gate)
                            if (generation == _generation)
                                Repairing.Remove(tile);
                }
            }
        }

        /// <summary>
        /// The tile if it is kept in memory.
        /// </summary>
        private static Tile Peek(int k)
        {
            // Takes Gate itself, so Work can call it outside a locked section.
            lock (Gate)
                return Kept.TryGetValue(k, out Tile t) ? t : null;
        }

        /// <summary>
        /// Claims a repair if a tile has changed ground, otherwise the nearest
        /// unbuilt tile, or negative when there is nothing to build.
        /// </summary>
        private static int Pick(out int mask)
        {
            // Caller holds Gate. Repairs always go first, the one nearest the player; then comes
            // the nearest Unknown tile, which is marked Working so no other worker takes it.
            mask = 0;
            // Nothing is handed out before the disk scan ends.
            if (!_opened)
                return -1;

            float x = _focusX;
            float z = _focusZ;
            int chosen = -1;
            float best = float.MaxValue;
            // Repairs are ranked by distance to the player only, not to the wanted corridor.
            foreach (KeyValuePair<int, int> r in Repairs)
            {
                if (Repairing.Contains(r.Key))
                    continue;
                float d = Distance(r.Key, x, z);
                if (d < best)
                {
                    best = d;
                    chosen = r.Key;
                }
            }
            // A claimed repair is removed from the queue, so edits noticed later queue a new
            // entry.
            if (chosen >= 0)
            {
                mask = Repairs[chosen];
                Repairs.Remove(chosen);
                Repairing.Add(chosen);
                return chosen;
            }

            // A linear scan over all 7056 slots on each pick.
            for (int k = 0; k < States.Length; k++)
                if (States[k] == State.Unknown)
                {
                    // The nearer of the player and the last wanted corridor,
                    // zero inside it.
                    float d = Distance(k, x, z);
                    if (_wanted)
                    {
                        // The same reference point as Distance; dx and dz are zero when it lies
                        // inside the corridor on that axis, so a tile in the corridor gets
                        // distance zero.
                        float tx = (k % Side - Half + 0.5f) * TileMeters - 32f;
                        float tz = (k / Side - Half + 0.5f) * TileMeters - 32f;
                        float dx = Math.Max(_wantX0 - tx, Math.Max(0f, tx - _wantX1));
                        float dz = Math.Max(_wantZ0 - tz, Math.Max(0f, tz - _wantZ1));
                        d = Math.Min(d, (float)Math.Sqrt(dx * dx + dz * dz));
                    }
                    if (d < best)
                    {
                        best = d;
                        chosen = k;
                    }
                }
            // Claimed under the caller's lock, so two workers never build the same new tile.
            if (chosen >= 0)
                States[chosen] = State.Working;
            return chosen;
        }

        /// <summary>
        /// Measures to a point 32 m short of the tile's centre on both axes. Example: tile (0, 0),
        /// slot 3570, gives (0.5 * 256 - 32) = 96 on each axis.
        /// </summary>
        private static float Distance(int k, float fx, float fz)
        {
            float x = (k % Side - Half + 0.5f) * TileMeters - 32f;
            float z = (k / Side - Half + 0.5f) * TileMeters - 32f;
            return (float)Math.Sqrt((x - fx) * (x - fx) + (z - fz) * (z - fz));
        }


        /// <summary>
        /// A zone's own ground: its terrain edits, its shaped locations and
        /// its remembered surfaces; zero when it has none.
        /// </summary>
        private static ulong OwnHash(int zx, int zz)
        {
            // Hashes of the three kinds of own ground, each zero when the zone has none of that
            // kind.
            ulong terrain = TerrainEdits.ZoneHash(zx, zz);
            ulong shaped = LocationShaping.ZoneHash(zx, zz);
            ulong walk = Remembered.WalkHash(zx, zz);
            // Path speeds count only where the zone has remembered surfaces.
            if (walk != 0)
                walk = Mix(walk, _pathKey);
            // Zero when the zone has no own ground at all, so an untouched zone hashes the same
            // whether it comes from OwnHash or from Cached.
            return terrain == 0 && shaped == 0 && walk == 0 ? 0UL : Mix(Mix(Mix(1469598103934665603UL, terrain), shaped), walk);
        }

        /// <summary>
        /// Folds the eight bytes of v into h one at a time, lowest byte first, with an xor and then
        /// a multiply for each byte.
        /// </summary>
        private static ulong Mix(ulong h, ulong v)
        {
            for (int i = 0; i < 8; i++)
            {
                h = (h ^ (v & 0xff)) * 0x100000001b3UL;
                v >>= 8;
            }
            return h;
        }

        /// <summary>
        /// A zone's own ground hashed together with that of its eight
        /// neighbours.
        /// </summary>
        internal static ulong Signature(Func<int, int, ulong> own, int zx, int zz)
        {
            // Mixes the nine own hashes row by row, from the lower-left neighbour to the
            // upper-right, so the order of neighbours matters.
            ulong h = 1469598103934665603UL;
            for (int z = zz - 1; z <= zz + 1; z++)
                for (int x = zx - 1; x <= zx + 1; x++)
                    h = Mix(h, own(x, z));
            return h;
        }

        /// <summary>
        /// The live form, used by Work when a zone is built.
        /// </summary>
        private static ulong Signature(int zx, int zz)
        {
            return Signature(OwnHash, zx, zz);
        }

        /// <summary>
        /// The settled form, used by Check; zones absent from Own give zero.
        /// </summary>
        private static ulong Cached(int zx, int zz)
        {
            lock (Gate)
                return Own.TryGetValue(Key(zx, zz), out ulong h) ? h : 0;
        }

        /// <summary>
        /// Every zone whose signature involves one of the changed zones.
        /// </summary>
        internal static HashSet<long> Touched(IEnumerable<long> changed)
        {
            // Each changed zone marks itself and its eight neighbours, because a zone's signature
            // covers that three by three block.
            HashSet<long> set = new HashSet<long>();
            foreach (long key in changed)
            {
                int cx = (int)(key >> 32);
                int cz = (int)key;
                for (int z = cz - 1; z <= cz + 1; z++)
                    for (int x = cx - 1; x <= cx + 1; x++)
                        set.Add(Key(x, z));
            }
            return set;
        }

        /// <summary>
        /// Notices changes to the ground that terrain edits, shaped locations
        /// and remembered surfaces make, and queues every built zone whose
        /// signature changed for building again. A check runs every few
        /// seconds when something changed or is still settling, and every
        /// half minute otherwise.
        /// </summary>
        private static void Check(int generation)
        {
            // Loops every CheckSeconds on the Open thread until the generation changes. Each pass
            // gathers the zones with own ground, settles changed hashes into Own, and queues
            // repairs for built zones whose settled signature differs from the stored one.
            int terrain = int.MinValue;
            int pins = int.MinValue;
            ulong shaped = ulong.MaxValue;   // first pass always verifies
            ulong path = 0UL;
            // Measures the time since the last full pass; it restarts after every pass that goes
            // ahead.
            Stopwatch lastFull = Stopwatch.StartNew();
            while (generation == _generation)
            {
                Thread.Sleep((int)(CheckSeconds * 1000f));
                if (generation != _generation)
                    return;
                // A pass is skipped only when no source changed, nothing is settling, and less
                // than FullCheckSeconds have passed.
                if (TerrainEdits.Version == terrain && LocationShaping.Signature == shaped && Remembered.Version == pins && _pathKey == path && lastFull.Elapsed.TotalSeconds < FullCheckSeconds && Pending.Count == 0)
                    continue;
                terrain = TerrainEdits.Version;
                shaped = LocationShaping.Signature;
                pins = Remembered.Version;
                path = _pathKey;
                lastFull.Reset();
                lastFull.Start();
                try
                {
                    // The zones that have own ground now.
                    HashSet<long> seen = new HashSet<long>(TerrainEdits.DataKeys());
                    // The union of every zone that has terrain edits, shaped locations or
                    // remembered surfaces right now.
                    seen.UnionWith(LocationShaping.ShapedKeys());
                    seen.UnionWith(Remembered.WalkKeys());
                    // Zones in Own that no longer have own ground; adopted zones are added below,
                    // so this list becomes every zone whose settled hash changed.
                    List<long> gone = new List<long>();
                    lock (Gate)
                        foreach (long key in Own.Keys)
                            if (!seen.Contains(key))
                                gone.Add(key);
                    // Hashes are computed outside Gate; only the table updates take the lock.
                    foreach (long key in seen)
                    {
                        ulong h = OwnHash((int)(key >> 32), (int)key);
                        lock (Gate)
                        {
                            // A hash equal to the settled one drops any pending change, for
                            // example an edit undone before it settled.
                            if (Own.TryGetValue(key, out ulong stored) && stored == h)
                            {
                                Pending.Remove(key);
                                continue;
                            }
                            // A new or changed hash waits until it has
                            // settled.
                            if (!Pending.TryGetValue(key, out (ulong, double) note) || note.Item1 != h)
                            {
                                // A new hash, or one that differs from the pending one, starts the
                                // wait from now, so a zone that keeps changing never settles.
                                Pending[key] = (h, _settleClock.Elapsed.TotalSeconds);
                                continue;
                            }
                            // A shorter wait during the warm-up.
                            if (_settleClock.Elapsed.TotalSeconds - note.Item2 < (_warm ? WarmSettleSeconds : SettleSeconds))
                                continue;
                            // Settled: the hash moves from Pending to Own and the zone counts as
                            // changed.
                            Pending.Remove(key);
                            Own[key] = h;
                        }
                        gone.Add(key);
                    }
                    // Only zones without own ground are removed from Own; adopted zones stay in
                    // the list for the repair pass.
                    lock (Gate)
                        foreach (long key in gone)
                            if (!seen.Contains(key))
                                Own.Remove(key);
                    // With nothing adopted or removed, no settled signature can have changed.
                    if (gone.Count == 0)
                        continue;   // nothing settled or went away

                    int queued = 0;
                    foreach (long key in Touched(gone))
                    {
                        int zx = (int)(key >> 32);
                        int zz = (int)key;
                        // Signatures use the settled hashes, so a zone built while a neighbour's
                        // edit was still settling is queued once that edit settles.
                        ulong now = Signature(Cached, zx, zz);
                        lock (Gate)
                        {
                            if (generation != _generation)
                                return;
                            // Zones never built have no stored signature and are left for their
                            // first build.
                            if (!Signatures.TryGetValue(key, out ulong stored) || stored == now)
                                continue;
                            // Zone built before its neighbour's edits were
                            // known: built again.
                            int tx = TileOf(zx);
                            int tz = TileOf(zz);
                            int k = Index(tx, tz);
                            Repairs.TryGetValue(k, out int bits);
                            // Sets the zone's bit in its tile's repair mask, the same bit order
                            // Work uses. Example: zone (9, 6) in tile (2, 1) sets bit 9.
                            Repairs[k] = bits | 1 << (zz - tz * TileZones) * TileZones + zx - tx * TileZones;
                            queued++;
                        }
                    }
                    if (queued > 0 && Plugin.LogCounters.Value)
                        Plugin.Log.LogInfo("route map: " + gone.Count + " zones with changed ground, " + queued + " zones to build again");
                }
                catch (Exception ex)
                {
                    // A failed pass is retried on the next loop, and only the first failure
                    // anywhere is logged.
                    if (!_warned)
                    {
                        _warned = true;
                        Plugin.Log.LogWarning("route map change check failed: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// r_tx_tz.bin in the map folder, the name form Open parses back.
        /// </summary>
        private static string TilePath(int tx, int tz)
        {
            return Path.Combine(_folder, "r_" + tx + "_" + tz + ".bin");
        }

        /// <summary>
        /// The tile's sixteen zones, each behind a flag that says whether it
        /// is there, after the format version and the count, compressed
        /// whole.
        /// </summary>
        internal static byte[] Encode(ZoneGraph[] zones)
        {
            // Writes the version, the zone count and each zone behind a presence flag, all
            // compressed with the fastest Deflate level.
            using (MemoryStream stream = new MemoryStream())
            {
                // The memory stream is left open, and the compressed bytes are taken only after
                // the Deflate stream has been disposed, because disposing it flushes its last
                // block.
                using (DeflateStream deflate = new DeflateStream(stream, CompressionLevel.Fastest, true))
                using (BinaryWriter writer = new BinaryWriter(deflate))
                {
                    writer.Write(FileVersion);
                    writer.Write(zones.Length);
                    for (int i = 0; i < zones.Length; i++)
                    {
                        writer.Write(zones[i] != null);
                        if (zones[i] != null)
                            zones[i].Write(writer);
                    }
                }
                // Reached after the writer and the Deflate stream are disposed.
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reverses Encode; a different version or a zone count other than sixteen throws
        /// InvalidDataException, and damaged data throws from the readers.
        /// </summary>
        internal static ZoneGraph[] Decode(byte[] file)
        {
            using (MemoryStream stream = new MemoryStream(file))
            using (DeflateStream deflate = new DeflateStream(stream, CompressionMode.Decompress))
            using (BinaryReader reader = new BinaryReader(deflate))
            {
                if (reader.ReadInt32() != FileVersion)
                    throw new InvalidDataException("route tile version");
                int count = reader.ReadInt32();
                if (count != TileZones * TileZones)
                    throw new InvalidDataException("route tile size");
                ZoneGraph[] zones = new ZoneGraph[count];
                // A false flag leaves the zone null.
                for (int i = 0; i < count; i++)
                    if (reader.ReadBoolean())
                        zones[i] = ZoneGraph.Read(reader);
                return zones;
            }
        }

        /// <summary>
        /// Writes to a temporary file first, then replaces the real file, so a reader never sees a
        /// half-written tile under the final name.
        /// </summary>
        private static bool WriteTile(int tx, int tz, Tile tile)
        {
            try
            {
                byte[] file = Encode(tile.Zones);
                string path = TilePath(tx, tz);
                string temp = path + "." + Thread.CurrentThread.ManagedThreadId + ".tmp"; // one temporary file a thread
                // Each thread writes its own temporary file, so two workers never write the same
                // temporary file.
                File.WriteAllBytes(temp, file);
                // File.Move does not overwrite, so any old file is deleted first.
                if (File.Exists(path))
                    File.Delete(path);
                File.Move(temp, path);
                return true;
            }
            catch (Exception ex)
            {
                // Returns false, and the caller counts the failure; the tile is kept in memory but
                // is missing on disk next session.
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("route map tile could not be written, it is built again next time: " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// Null for a missing, unreadable or mismatched file, so every caller treats all three as
        /// not built.
        /// </summary>
        private static Tile ReadTile(int tx, int tz)
        {
            try
            {
                string path = TilePath(tx, tz);
                if (!File.Exists(path))
                    return null;
                ZoneGraph[] zones = Decode(File.ReadAllBytes(path));
                // Each zone must carry the coordinates of its slot, tile origin plus i % 4 across
                // and i / 4 up.
                for (int i = 0; i < zones.Length; i++)
                    if (zones[i] != null && (zones[i].Zx != tx * TileZones + i % TileZones || zones[i].Zz != tz * TileZones + i / TileZones))
                        return null;   // a file from another slot
                return new Tile { Zones = zones };
            }
            catch (Exception)
            {
                return null;   // an unreadable tile is built again
            }
        }

        /// <summary>
        /// What the settings window shows while the map is being built,
        /// roughly once a second.
        /// </summary>
        private static void UpdateStatus()
        {
            // Copies the counters under Gate and builds the label outside it.
            int built, inside;
            bool complete;
            lock (Gate)
            {
                built = _built;
                inside = _inside;
                complete = _complete;
            }
            // Before the disk scan ends, the bar shows zero and "reading".
            if (!_opened)
            {
                Status = "Route map: reading";
                Progress = 0f;
                return;
            }
            // Built tiles over inside tiles. Example: 3000 of 4000 gives 0.75 and "Route map: 75
            // %"; with no inside tiles the map counts as complete.
            float fraction = inside > 0 ? (float)built / inside : 1f;
            Progress = fraction;
            Status = fraction >= 1f ? null : "Route map: " + Mathf.FloorToInt(fraction * 100f) + " %";
            // The first time the map is full, it is marked complete and, if counters are on, the
            // summary is logged once.
            if (fraction >= 1f && !complete)
            {
                lock (Gate)
                    _complete = true;
                if (Plugin.LogCounters.Value)
                    Plugin.Log.LogInfo("route map complete, " + Summary());
            }
        }

        /// <summary>
        /// Where zone building time went, per zone, when timing was on; empty
        /// when nothing was timed.
        /// </summary>
        private static string PhaseText()
        {
            // ZoneGraph's timing counters, averaged per timed zone.
            long zones = ZoneGraph.ZonesTimed;
            if (zones == 0)
                return "";
            // Converts clock ticks to milliseconds per zone in one factor.
            double toMs = 1000.0 / Stopwatch.Frequency / zones;
            long[] p = ZoneGraph.PhaseTicks;
            return ", a zone's build ms: ground " + (p[0] * toMs).ToString("F1")
                + ", swim limit " + (p[1] * toMs).ToString("F1")
                + ", crossings " + (p[2] * toMs).ToString("F1")
                + ", shore links " + (p[3] * toMs).ToString("F1")
                + ", step prices " + (p[4] * toMs).ToString("F1")
                + ", searches " + (p[5] * toMs).ToString("F1")
                + " (" + ((double)ZoneGraph.NodesTimed / zones).ToString("F1") + " nodes a zone)";
        }

        internal static string TimedText()
        {
            // Averages per timed ground point, in microseconds, with the share answered by fine
            // tiles and the total seconds spent in points.
            long n = TimedPoints;
            if (n == 0)
                return "";
            // Microseconds per clock tick.
            double us = 1000000.0 / Stopwatch.Frequency;
            return ", ground points " + n + " at " + (TimedTicks * us / n).ToString("F1") + " us (biome " + (TimedBiomeTicks * us / n).ToString("F1") + ", height " + (TimedHeightTicks * us / n).ToString("F1") + "), " + (100.0 * TimedBaseHits / n).ToString("F0") + " % of heights and biomes from fine terrain tiles, " + (TimedTicks * us / 1000000).ToString("F0") + " s in ground points" + PhaseText();
        }

        private static string Summary()
        {
            // Read under Gate, so the counters come from one moment; the per-zone time is zero
            // when nothing was built.
            lock (Gate)
                return _built + " of " + _inside + " tiles, " + _fresh + " built now, " + _zonesBuilt + " zones built in " + (_zonesBuilt > 0 ? (_buildMilliseconds / _zonesBuilt).ToString("F1") : "0") + " ms a zone, " + _diskReads + " tiles read from disk, " + _repaired + " zones built again for changed ground, " + _failed + " failed, " + Kept.Count + " tiles in memory, " + (_clock != null ? _clock.Elapsed.TotalSeconds.ToString("F0") : "0") + " s" + TimedText();
        }
    }
}
