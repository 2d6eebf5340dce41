/*
 * Works out how location prefabs level and smooth the ground, so heights around placed locations
 * can be corrected. Tick drives the work: it loads each location prefab once, copies its level and
 * smooth terrain modifiers into a cache file tied to the game version, then every minute scans the
 * world's location proxies. Build merges those proxies with any list the host published through
 * SetShared and turns each placed location into world-space modifiers grouped by 64-unit zones.
 * Readers go through ZoneMods, Shape, Apply, ZoneHash and ShapedKeys, which take one reference to
 * the published zone map; Build replaces that map whole rather than editing it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace ValheimNavigator
{
    internal static class LocationShaping
    {
        /// <summary>
        /// One modifier placed in the world. Cx and Cz are its centre rounded to whole units, and Y
        /// is the height it levels or smooths toward, offset included. Order is its squared
        /// distance from the world origin, used only to order modifiers with equal Sort.
        /// </summary>
        internal struct Mod
        {
            internal int Cx;
            internal int Cz;
            internal int Sort;
            internal float Y;
            internal float LevelRadius;
            internal float SmoothRadius;
            internal float Power;
            internal float Order;
            internal bool Level;
            internal bool Square;
            internal bool Smooth;
        }
        /// <summary>
        /// A location as published or snapshotted. Location is the stable hash that Names turns
        /// back into a prefab name, and Angle is the yaw in degrees, rebuilt with Quaternion.Euler
        /// around Y.
        /// </summary>
        internal struct Placed
        {
            internal int Location;
            internal float X;
            internal float Y;
            internal float Z;
            internal float Angle;
        }
        /// <summary>
        /// One terrain modifier of a location prefab. Local is measured from the prefab root, so
        /// Place can rotate and move it onto each placed copy.
        /// </summary>
        private struct Kind
        {
            internal int Sort;
            internal Vector3 Local;
            internal bool Level;
            internal bool Square;
            internal bool Smooth;
            internal float LevelRadius;
            internal float LevelOffset;
            internal float SmoothRadius;
            internal float Power;
        }
        /// <summary>
        /// All work except taking a loaded prefab runs at most once per this many seconds, so at
        /// most one prefab load starts per second.
        /// </summary>
        private const float TickSeconds = 1f;
        /// <summary>
        /// Gap between the end of one proxy scan and the start of the next.
        /// </summary>
        private const float ProxySeconds = 60f;
        /// <summary>
        /// Iterative scan calls per tick, which spreads a full scan of the world's proxies over
        /// several ticks.
        /// </summary>
        private const int ProxyStepsPerTick = 8;
        private const string ProxyPrefab = "LocationProxy";
        /// <summary>
        /// Modifier lists keyed by location prefab name. An empty array records a prefab that was
        /// read and has nothing that moves ground, so it is neither queued again nor placed.
        /// </summary>
        private static Dictionary<string, Kind[]> _kinds;
        /// <summary>
        /// The prefab whose async load is in flight, or null when none is.
        /// </summary>
        private static ZoneSystem.ZoneLocation _loading;
        private static string _file;
        private static string _gameVersion;
        /// <summary>
        /// Set when Read stores a prefab, so Save only writes when something new was read.
        /// </summary>
        private static bool _kindsChanged;
        /// <summary>
        /// Becomes true once the queue is empty and nothing is loading, or after a failure. Proxy
        /// scanning waits for it.
        /// </summary>
        private static bool _kindsReady;
        private static float _nextTick;
        /// <summary>
        /// Stays zero after Clear until the first scan finishes. Tick uses this to tell whether a
        /// host list can be merged at once.
        /// </summary>
        private static float _nextProxies;
        /// <summary>
        /// Signature of the placements behind the current zone map. Build skips rebuilding when it
        /// repeats.
        /// </summary>
        private static ulong _lastKey;
        /// <summary>
        /// Published zone map, keyed by zone x in the high 32 bits and zone z in the low 32 bits.
        /// Build swaps in a fully built dictionary, and readers copy the reference once before use.
        /// </summary>
        private static volatile Dictionary<long, Mod[]> _byZone;
        /// <summary>
        /// Set by the first failure in Tick. It also makes Ready true, so callers stop waiting for
        /// shaping.
        /// </summary>
        private static bool _warned;
        private static Placed[] _shared;
        private static bool _sharedChanged;
        /// <summary>
        /// Maps the stable hash of a location prefab name, or of its asset name, to the prefab name
        /// that keys _kinds.
        /// </summary>
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        private static readonly Queue<ZoneSystem.ZoneLocation> Pending = new Queue<ZoneSystem.ZoneLocation>();
        private static readonly List<ZDO> Proxies = new List<ZDO>();
        /// <summary>
        /// Cursor of the running proxy scan. -1 means no scan is running and Proxies holds the last
        /// complete result.
        /// </summary>
        private static int _proxyIndex = -1;
        internal static int Count { get; private set; }
        internal static bool Ready { get { return _byZone != null || _warned; } }
        /// <summary>
        /// Drops the per-world placements but keeps the prefab kinds and Names. With _nextProxies
        /// at zero, a new scan starts on the first tick after the kinds are ready.
        /// </summary>
        internal static void Clear()
        {
            _byZone = null;
            Proxies.Clear();
            _proxyIndex = -1;
            _lastKey = 0;
            Count = 0;
            _nextProxies = 0f;
            _shared = null;
            _sharedChanged = false;
        }
        /// <summary>
        /// Takes the host's list as given. Tick rebuilds with it at once only if a scan has already
        /// finished; otherwise the scan's own Build picks it up.
        /// </summary>
        internal static void SetShared(Placed[] placed)
        {
            _shared = placed;
            _sharedChanged = true;
        }
        /// <summary>
        /// Appends the last complete proxy scan to the caller's list and returns true. While a scan
        /// is running, Proxies is only partly filled, so it adds nothing and returns false.
        /// </summary>
        internal static bool Snapshot(List<Placed> placed)
        {
            if (_proxyIndex >= 0)
                return false;
            foreach (ZDO proxy in Proxies)
            {
                if (proxy == null || !proxy.IsValid())
                    continue;
                Vector3 at = proxy.GetPosition();
                placed.Add(new Placed
                {
                    Location = proxy.GetInt(ZDOVars.s_location, 0),
                    X = at.x,
                    Y = at.y,
                    Z = at.z,
                    Angle = proxy.GetRotation().eulerAngles.y,
                });
            }
            return true;
        }
        /// <summary>
        /// Value of the last built signature. It stays 0 when nothing placed has modifiers.
        /// </summary>
        internal static ulong Signature { get { return _lastKey; } }
        internal static void Tick()
        {
            // Nothing runs until both game systems exist, so no state changes outside a loaded
            // world.
            if (ZoneSystem.instance == null || ZDOMan.instance == null)
                return;
            try
            {
                // A loaded prefab is taken on every call, outside the one-second limit, so its
                // asset is released promptly.
                if (_loading != null)
                    Read();
                if (Time.unscaledTime < _nextTick)
                    return;
                _nextTick = Time.unscaledTime + TickSeconds;
                // Open runs once, and it fills Pending with the prefabs the cache file lacked.
                if (_kinds == null)
                    Open();
                // Only one prefab loads at a time. The next load starts only after Read has
                // cleared _loading.
                if (_loading == null && Pending.Count > 0)
                    Next();
                // With the queue empty and no load in flight, every known prefab is now in _kinds,
                // so the cache is written once if anything new was read.
                if (Pending.Count == 0 && _loading == null && !_kindsReady)
                {
                    _kindsReady = true;
                    if (_kindsChanged)
                        Save();
                }
                if (!_kindsReady)
                    return;
                // When the host's list arrives after a finished proxy scan, rebuild now
                // rather than waiting for the next scan.
                if (_sharedChanged && _proxyIndex < 0 && _nextProxies > 0f)
                {
                    _sharedChanged = false;
                    Build();
                }
                // Starting a scan clears Proxies, so Snapshot and Build must not use it until the
                // scan ends.
                if (_proxyIndex < 0 && Time.unscaledTime >= _nextProxies)
                {
                    Proxies.Clear();
                    _proxyIndex = 0;
                }
                if (_proxyIndex >= 0)
                {
                    for (int step = 0; step < ProxyStepsPerTick; step++)
                    {
                        // The code treats a true return as the end of the scan: the cursor goes
                        // back to -1 and the next scan is set for a minute later.
                        if (ZDOMan.instance.GetAllZDOsWithPrefabIterative(ProxyPrefab, Proxies, ref _proxyIndex))
                        {
                            _proxyIndex = -1;
                            _nextProxies = Time.unscaledTime + ProxySeconds;
                            Build();
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure turns prefab reading off for the session with a single warning. The
                // queue is emptied and _kindsReady is forced, so later ticks skip loading.
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("location ground shaping unavailable, the map uses the plain generated ground there: "
                        + ex.Message);
                }
                _loading = null;
                Pending.Clear();
                _kindsReady = true;
            }
        }
        /// <summary>
        /// Uses the cache file only if its first line matches the running game's version, so a game
        /// update makes every prefab be read again. It then queues each enabled location whose
        /// kinds are not known.
        /// </summary>
        private static void Open()
        {
            _kinds = new Dictionary<string, Kind[]>();
            _gameVersion = Version.GetVersionString();
            _file = Path.Combine(BepInEx.Paths.CachePath, "ValheimNavigator", "location_terrain.txt");
            try
            {
                if (File.Exists(_file))
                {
                    string[] lines = File.ReadAllLines(_file);
                    if (lines.Length > 0 && lines[0] == "version " + _gameVersion)
                        for (int i = 1; i < lines.Length; i++)
                            Parse(lines[i]);
                    else
                        _kinds.Clear();
                }
            }
            catch (Exception ex)
            {
                // A parse error thrown by Parse also lands here and empties _kinds, so every
                // prefab is read afresh.
                Plugin.Log.LogWarning("location ground shaping file could not be read, it is made again: " + ex.Message);
                _kinds.Clear();
            }
            foreach (ZoneSystem.ZoneLocation location in ZoneSystem.instance.m_locations)
            {
                if (location == null || string.IsNullOrEmpty(location.m_prefabName))
                    continue;
                // The location's name hash and its asset's name hash both map to the same prefab
                // name, so a stored location hash of either form resolves.
                Names[location.m_prefabName.GetStableHashCode()] = location.m_prefabName;
                if (location.m_prefab.IsValid && !string.IsNullOrEmpty(location.m_prefab.Name))
                    Names[location.m_prefab.Name.GetStableHashCode()] = location.m_prefabName;
                if (location.m_enable && !_kinds.ContainsKey(location.m_prefabName) && location.m_prefab.IsValid)
                    Pending.Enqueue(location);
            }
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo("location ground shaping: " + _kinds.Count + " location kinds from the file, "
                    + Pending.Count + " to read from the game");
        }
        /// <summary>
        /// Starts loading one prefab. Read polls it on later calls until it is loaded.
        /// </summary>
        private static void Next()
        {
            _loading = Pending.Dequeue();
            _loading.m_prefab.LoadAsync();
        }
        /// <summary>
        /// Copies each level or smooth modifier of the loaded prefab, inactive children included,
        /// into prefab-local form, then releases the asset. An empty result is still stored so the
        /// prefab is not read again.
        /// </summary>
        private static void Read()
        {
            ZoneSystem.ZoneLocation location = _loading;
            if (!location.m_prefab.IsLoaded)
                return;
            _loading = null;
            GameObject root = location.m_prefab.Asset;
            List<Kind> kinds = new List<Kind>();
            if (root != null)
            {
                foreach (TerrainModifier modifier in root.GetComponentsInChildren<TerrainModifier>(true))
                {
                    // Compiled and player modifiers are skipped, and one that neither
                    // levels nor smooths moves no ground.
                    if (modifier.m_useTerrainCompiler || modifier.m_playerModifiction)
                        continue;
                    if (!modifier.m_level && !modifier.m_smooth)
                        continue;
                    // The position comes from the root's InverseTransformPoint, so Place can apply
                    // each placement's rotation and position to it.
                    kinds.Add(new Kind
                    {
                        Sort = modifier.m_sortOrder,
                        Local = root.transform.InverseTransformPoint(modifier.transform.position),
                        Level = modifier.m_level,
                        Square = modifier.m_square,
                        Smooth = modifier.m_smooth,
                        LevelRadius = modifier.m_levelRadius,
                        LevelOffset = modifier.m_levelOffset,
                        SmoothRadius = modifier.m_smoothRadius,
                        Power = modifier.m_smoothPower,
                    });
                }
            }
            location.m_prefab.Release();
            _kinds[location.m_prefabName] = kinds.ToArray();
            _kindsChanged = true;
        }
        /// <summary>
        /// Reads one cache line: the prefab name, then one '|'-separated group of 11 ';' fields per
        /// modifier, in the order Save writes them. A group with any other count drops the whole
        /// line, so Open queues that prefab to be read from the game. A bare name stores an empty
        /// array.
        /// </summary>
        private static void Parse(string line)
        {
            string[] rows = line.Split('|');
            if (rows.Length < 1 || rows[0].Length == 0)
                return;
            List<Kind> kinds = new List<Kind>();
            for (int i = 1; i < rows.Length; i++)
            {
                string[] f = rows[i].Split(';');
                if (f.Length != 11)
                    return;
                // Invariant culture matches Save, so a comma-decimal system culture cannot misread
                // the file. A bad number throws up to Open.
                float F(int k)
                {
                    return float.Parse(f[k], CultureInfo.InvariantCulture);
                }
                kinds.Add(new Kind
                {
                    Sort = int.Parse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture),
                    Local = new Vector3(F(1), F(2), F(3)),
                    Level = f[4] == "1",
                    LevelRadius = F(5),
                    LevelOffset = F(6),
                    Square = f[7] == "1",
                    Smooth = f[8] == "1",
                    SmoothRadius = F(9),
                    Power = F(10),
                });
            }
            _kinds[rows[0]] = kinds.ToArray();
        }
        /// <summary>
        /// Writes the version line, then one line per prefab. Floats use the round-trip format, so
        /// Parse gets the exact values back.
        /// </summary>
        private static void Save()
        {
            try
            {
                StringBuilder text = new StringBuilder("version " + _gameVersion + "\n");
                CultureInfo n = CultureInfo.InvariantCulture;
                foreach (KeyValuePair<string, Kind[]> kind in _kinds)
                {
                    text.Append(kind.Key);
                    foreach (Kind k in kind.Value)
                    {
                        text.Append('|').Append(k.Sort.ToString(n)).Append(';')
                            .Append(k.Local.x.ToString("R", n)).Append(';')
                            .Append(k.Local.y.ToString("R", n)).Append(';')
                            .Append(k.Local.z.ToString("R", n)).Append(';')
                            .Append(k.Level ? '1' : '0').Append(';')
                            .Append(k.LevelRadius.ToString("R", n)).Append(';')
                            .Append(k.LevelOffset.ToString("R", n)).Append(';')
                            .Append(k.Square ? '1' : '0').Append(';')
                            .Append(k.Smooth ? '1' : '0').Append(';')
                            .Append(k.SmoothRadius.ToString("R", n)).Append(';')
                            .Append(k.Power.ToString("R", n));
                    }
                    text.Append('\n');
                }
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                // The text goes to a temporary file first, and the old cache is deleted only after
                // that write succeeds.
                File.WriteAllText(_file + ".tmp", text.ToString());
                if (File.Exists(_file))
                    File.Delete(_file);
                File.Move(_file + ".tmp", _file);
                _kindsChanged = false;
                if (Plugin.LogCounters.Value)
                    Plugin.Log.LogInfo("location ground shaping: " + _kinds.Count + " location kinds read and kept in " + _file);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("location ground shaping file could not be written, it is read again next time: " + ex.Message);
            }
        }
        /// <summary>
        /// Turns every placed location, proxies first and then the host's list, into world-space
        /// Mods. It stops early when the placement signature matches the current map. Otherwise it
        /// sorts the Mods, puts each into every zone its reach touches, and publishes the result.
        /// </summary>
        private static void Build()
        {
            // Key for a spot in quarter-unit steps: x 10.3 gives round(41.2) = 41 in the high
            // half. Positions that round to different steps count as different spots.
            static long Spot(float bx, float by)
            {
                return ((long)Mathf.RoundToInt(bx * 4f) << 32) ^ (uint)Mathf.RoundToInt(by * 4f);
            }
            // One location can arrive both as a proxy here and in the host's list,
            // and counting both would double its ground change.
            List<Mod> mods = new List<Mod>();
            // Sum of one hash per location that has modifiers, so the order in which proxies
            // arrive does not change it.
            ulong sig = 0;
            void Place(int location, Vector3 position, Quaternion rotation)
            {
                // A hash missing from Names, a prefab never read, or a prefab without modifiers
                // adds neither Mods nor signature.
                if (!Names.TryGetValue(location, out string prefabName) || !_kinds.TryGetValue(prefabName, out Kind[] kinds)
                    || kinds.Length == 0)
                    return;
                // The whole ground this adds is determined by its prefab and where it
                // stands, so its prefab and spot together say it.
                unchecked
                {
                    sig += (ulong)prefabName.GetStableHashCode() * 0x9E3779B97F4A7C15UL
                        ^ (ulong)Mathf.RoundToInt(position.x * 4f) * 0xC2B2AE3D27D4EB4FUL
                        ^ (ulong)Mathf.RoundToInt(position.z * 4f);
                }
                foreach (Kind k in kinds)
                {
                    // The prefab-local offset is rotated by the placement's rotation and added to
                    // its position to give the modifier's world spot.
                    Vector3 spot = position + rotation * k.Local;
                    // FloorToInt(x + 0.5) rounds the centre to the nearest whole unit with halves
                    // going up: 12.5 gives 13 and -12.5 gives -12.
                    mods.Add(new Mod
                    {
                        Cx = Mathf.FloorToInt(spot.x + 0.5f),
                        Cz = Mathf.FloorToInt(spot.z + 0.5f),
                        Sort = k.Sort,
                        Y = spot.y + k.LevelOffset,
                        Level = k.Level,
                        Square = k.Square,
                        LevelRadius = k.LevelRadius,
                        Smooth = k.Smooth,
                        SmoothRadius = k.SmoothRadius,
                        Power = k.Power,
                        Order = spot.x * spot.x + spot.y * spot.y + spot.z * spot.z,
                    });
                }
            }
            // Spots taken by proxies in this world, used to drop host entries for the same
            // locations.
            HashSet<long> own = new HashSet<long>();
            foreach (ZDO proxy in Proxies)
            {
                if (proxy == null || !proxy.IsValid())
                    continue;
                Vector3 at = proxy.GetPosition();
                own.Add(Spot(at.x, at.z));
                Place(proxy.GetInt(ZDOVars.s_location, 0), at, proxy.GetRotation());
            }
            // The host's published locations are added unless a proxy here already
            // stands on the same spot.
            Placed[] shared = _shared;
            if (shared != null)
                foreach (Placed p in shared)
                    if (!own.Contains(Spot(p.X, p.Z)))
                        Place(p.Location, new Vector3(p.X, p.Y, p.Z),
                            Quaternion.Euler(0f, p.Angle, 0f));
            // An unchanged signature with a map already published means the same placements, so
            // nothing is rebuilt. After Clear the map is null, so a build always runs.
            if (sig == _lastKey && _byZone != null)
                return;
            _lastKey = sig;
            // Lower Sort applies first, and ties go to the Mod nearer the world origin, so Apply
            // sees the same order whatever order the locations came in.
            mods.Sort((a, b) => a.Sort != b.Sort ? a.Sort.CompareTo(b.Sort) : a.Order.CompareTo(b.Order));
            Dictionary<long, List<Mod>> byZone = new Dictionary<long, List<Mod>>();
            foreach (Mod mod in mods)
            {
                // A square level reaches about sqrt(2) times its radius into the corners,
                // and smoothing reaches its own radius, which may be the larger.
                float reach = Math.Max(mod.Level ? mod.LevelRadius * (mod.Square ? 1.4143f : 1f) : 0f,
                    mod.Smooth ? mod.SmoothRadius : 0f) + 1f;
                // Zones are 64 units wide and centred on multiples of 64, so adding 32 before
                // dividing puts -32..31 in zone 0. A round level of radius 10 at Cx 100 has reach
                // 11, giving x zones FloorDiv(121, 64) = 1 through FloorDiv(143, 64) = 2.
                int z0 = FineBuilder.FloorDiv((int)Math.Floor(mod.Cz - reach) + 32, 64);
                int z1 = FineBuilder.FloorDiv((int)Math.Ceiling(mod.Cz + reach) + 32, 64);
                int x0 = FineBuilder.FloorDiv((int)Math.Floor(mod.Cx - reach) + 32, 64);
                int x1 = FineBuilder.FloorDiv((int)Math.Ceiling(mod.Cx + reach) + 32, 64);
                for (int zz = z0; zz <= z1; zz++)
                    for (int zx = x0; zx <= x1; zx++)
                    {
                        // Same key layout that ZoneMods reads: zone x high, zone z low.
                        long key = ((long)zx << 32) ^ (uint)zz;
                        if (!byZone.TryGetValue(key, out List<Mod> list))
                            byZone[key] = list = new List<Mod>();
                        list.Add(mod);
                    }
            }
            // The lists become arrays in a fresh dictionary that is published only once it is
            // complete.
            Dictionary<long, Mod[]> frozen = new Dictionary<long, Mod[]>(byZone.Count);
            foreach (KeyValuePair<long, List<Mod>> zone in byZone)
                frozen[zone.Key] = zone.Value.ToArray();
            _byZone = frozen;
            Count = mods.Count;
            // TerrainEdits is told only after the new map is in place.
            TerrainEdits.Changed();
            if (Plugin.LogCounters.Value)
                Plugin.Log.LogInfo("location ground shaping: " + Proxies.Count + " placed locations"
                    + (shared == null ? "" : " and " + shared.Length + " from the host")
                    + ", " + mods.Count + " ground modifiers over " + frozen.Count + " zones");
        }
        // A hash of the shaping that falls in one zone.
        internal static ulong ZoneHash(int zx, int zz)
        {
            // FNV-1a over each Mod's fields, with floats taken by their raw bits, in the order the
            // zone's array holds them. A zone without shaping gives 0, and a change in the list or
            // its order changes the hash.
            Mod[] mods = ZoneMods(zx, zz);
            if (mods == null)
                return 0;
            ulong h = 1469598103934665603UL;
            void Mix(int v)
            {
                h = unchecked((h ^ (uint)v) * 1099511628211UL);
            }
            foreach (Mod m in mods)
            {
                Mix(m.Cx);
                Mix(m.Cz);
                Mix(m.Sort);
                Mix(BitConverter.ToInt32(BitConverter.GetBytes(m.Y), 0));
                Mix(BitConverter.ToInt32(BitConverter.GetBytes(m.LevelRadius), 0));
                Mix(BitConverter.ToInt32(BitConverter.GetBytes(m.SmoothRadius), 0));
                Mix(BitConverter.ToInt32(BitConverter.GetBytes(m.Power), 0));
                Mix((m.Level ? 1 : 0) | (m.Square ? 2 : 0) | (m.Smooth ? 4 : 0));
            }
            return h;
        }
        /// <summary>
        /// Copy of the zone keys of the current map, or an empty list before any build.
        /// </summary>
        internal static List<long> ShapedKeys()
        {
            Dictionary<long, Mod[]> map = _byZone;
            return map == null ? new List<long>() : new List<long>(map.Keys);
        }
        /// <summary>
        /// Returns the zone's shared array, or null. The map reference is read once, so a Build
        /// swap cannot change it midway.
        /// </summary>
        internal static Mod[] ZoneMods(int zx, int zz)
        {
            Dictionary<long, Mod[]> map = _byZone;
            return map != null && map.TryGetValue(((long)zx << 32) ^ (uint)zz, out Mod[] shaping) ? shaping : null;
        }
        /// <summary>
        /// Picks the point's zone with the same +32 centring Build uses, and returns height
        /// unchanged where no location shapes it.
        /// </summary>
        internal static float Shape(int x, int z, float height)
        {
            Mod[] mods = ZoneMods(FineBuilder.FloorDiv(x + 32, 64), FineBuilder.FloorDiv(z + 32, 64));
            return mods == null ? height : Apply(mods, x, z, height);
        }
        /// <summary>
        /// Runs the Mods in their sorted order, each working on the height left by the ones before
        /// it.
        /// </summary>
        internal static float Apply(Mod[] mods, int x, int z, float height)
        {
            foreach (Mod mod in mods)
            {
                float dx = x - mod.Cx;
                float dz = z - mod.Cz;
                if (mod.Level)
                {
                    // A square level tests whole-unit offsets against the radius rounded up, so
                    // radius 2.5 covers offsets -3..3. A round level uses the exact radius.
                    int radius = Mathf.CeilToInt(mod.LevelRadius);
                    if (mod.Square ? Math.Abs(dx) <= radius && Math.Abs(dz) <= radius
                            : Math.Sqrt(dx * dx + dz * dz) <= mod.LevelRadius)
                        height = mod.Y;
                }
                if (mod.Smooth)
                {
                    float dist = (float)Math.Sqrt(dx * dx + dz * dz);
                    // A zero radius is skipped, which also keeps the division below from dividing
                    // by zero.
                    if (dist <= mod.SmoothRadius && mod.SmoothRadius > 0f)
                    {
                        // The weight 1 - (dist/radius)^Power falls from 1 at the centre to 0 at
                        // the edge. For example, dist 5, radius 10 and Power 3 give 0.125, so
                        // 0.875 is passed as the blend toward Y.
                        float fraction = dist / mod.SmoothRadius;
                        fraction = mod.Power == 3f ? fraction * fraction * fraction : Mathf.Pow(fraction, mod.Power);
                        height = DUtils.Lerp(height, mod.Y, 1f - fraction);
                    }
                }
            }
            return height;
        }
    }
}
