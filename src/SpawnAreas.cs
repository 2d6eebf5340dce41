/*
 * Tracks spawn protection areas around player bases and remembers their radii between sessions.
 * Each Scan call, at most once a second, rebuilds Live from the game's effect area list, stores
 * each active area's radius under its object id, tallies it by prefab, and then copies the most
 * common tally for each prefab into Learned. Both maps are saved at most every five seconds after
 * a change. StateAt and Radius check Live first and fall back to the saved radii for KnownWorld
 * marks. Version is bumped whenever the set of live areas changes, and both maps are read once, on
 * first use, from two name=radius files under the config path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace ValheimNavigator
{
    // The loaded spawn protection areas, read from the game's list of effect areas. An area
    // sits on a built object and has its own radius. The radius is read from what is loaded
    // to 0.1 m and kept twice: under the object's id and under its prefab name. Points that
    // were seen before are then named from what was saved.
    internal static class SpawnAreas
    {
        /// <summary>
        /// Throttles for Scan: a full pass at most once per ScanSeconds, and a file write at most
        /// once per SaveSeconds while _changed is set.
        /// </summary>
        private const float ScanSeconds = 1f;
        private const float SaveSeconds = 5f;

        /// <summary>
        /// Read by reflection from EffectArea's static list, public or not. If the field is not
        /// found this is null and Scan leaves Live empty.
        /// </summary>
        private static readonly FieldInfo AllAreas = typeof(EffectArea).GetField("s_allAreas", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Rebuilt from scratch on every Scan that passes the throttle, so it holds only the areas
        /// active at the last scan.
        /// </summary>
        internal static readonly List<Area> Live = new List<Area>();

        // Prefab name to the radius that most of its loaded copies have.
        private static readonly Dictionary<string, float> Learned = new Dictionary<string, float>();
        /// <summary>
        /// Per prefab, the radius in tenths of a metre mapped to how many loaded copies had it in
        /// the current scan. It is cleared at the end of each scan, so the majority is taken only
        /// among copies loaded at one time.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<int, int>> Counts = new Dictionary<string, Dictionary<int, int>>();
        // Object id to the radius read off that object.
        private static readonly Dictionary<string, float> ObjectRadius = new Dictionary<string, float>();
        /// <summary>
        /// Unity instance id mapped to the active flag and radius last logged for it, used only by
        /// LogChange.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<bool, float>> Seen = new Dictionary<int, KeyValuePair<bool, float>>();

        private static bool _loaded;
        private static bool _changed;
        /// <summary>
        /// Makes a failing scan log its exception once, not every second.
        /// </summary>
        private static bool _warned;
        private static float _nextScan;
        private static float _nextSave;
        internal static int Version;
        /// <summary>
        /// Hash of the last scan's live centres and radii, compared to decide when to bump Version.
        /// </summary>
        private static int _signature;

        private static string FilePath
        {
            get
            {
                return Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimNavigator"), "spawn_protection_radius.txt");
            }
        }

        private static string ObjectFilePath
        {
            get
            {
                return Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimNavigator"), "spawn_protection_objects.txt");
            }
        }

        private static void Load()
        {
            // Set before reading, so a read that throws is not retried, and whatever lines were
            // read before the exception stay in the maps.
            _loaded = true;
            try
            {
                Read(FilePath, Learned);
                Read(ObjectFilePath, ObjectRadius);
                if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("spawn protection radii read, " + Learned.Count + " prefabs, " + ObjectRadius.Count + " objects");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("could not read the spawn protection radii: " + e.Message);
            }
        }

        // Lines of name=radius.
        private static void Read(string path, Dictionary<string, float> into)
        {
            if (!File.Exists(path)) return;
            foreach (string line in File.ReadAllLines(path))
            {
                // The last '=' splits the line, so a name may itself contain '='. A cut of 0
                // (empty name) or a value that does not parse skips the line, and a repeated name
                // keeps its later value.
                int cut = line.LastIndexOf('=');
                float value;
                if (cut > 0 && float.TryParse(line.Substring(cut + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) into[line.Substring(0, cut)] = value;
            }
        }

        private static void Save()
        {
            // Cleared before writing, so if the write throws, the data is written again only after
            // something else sets _changed.
            _changed = false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                Write(FilePath, Learned);
                Write(ObjectFilePath, ObjectRadius);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("could not save the spawn protection radii: " + e.Message);
            }
        }

        private static void Write(string path, Dictionary<string, float> from)
        {
            List<string> lines = new List<string>();
            // Two decimals in invariant culture, so object radii are kept on disk to 0.01 m.
            // Sorting by ordinal gives the same file for the same data, whatever the dictionary
            // order.
            foreach (KeyValuePair<string, float> pair in from) lines.Add(pair.Key + "=" + pair.Value.ToString("F2", CultureInfo.InvariantCulture));
            lines.Sort(StringComparer.Ordinal);
            File.WriteAllLines(path, lines.ToArray());
        }

        // The radius a named protected point provides. The radius seen on that object comes
        // first, then the learned prefab radius, then the prefab radius.
        internal static float Radius(KnownMark mark, out bool learned)
        {
            if (!_loaded) Load();
            float radius;
            if (mark.Id != null && ObjectRadius.TryGetValue(mark.Id, out radius))
            {
                learned = true;
                return radius;
            }
            // With no radius stored for this object id, the mark's Name is used as the prefab key
            // and its own Radius as the fallback.
            return Radius(mark.Name, mark.Radius, out learned);
        }

        internal static float Radius(string prefab, float prefabRadius, out bool learned)
        {
            if (!_loaded) Load();
            learned = prefab != null && Learned.ContainsKey(prefab);
            return learned ? Learned[prefab] : prefabRadius;
        }

        // 3 is inside a loaded area, 2 is inside a remembered radius, 1 is inside an
        // unlearned prefab radius, and 0 is unprotected.
        internal static int StateAt(float x, float z)
        {
            // A live area wins outright. Otherwise marks can only raise the state, so a point
            // inside one learned and one unlearned radius gets 2.
            int state = 0;
            foreach (Area area in Live) if (Inside(area.X, area.Z, area.Radius, x, z)) return 3;
            foreach (KnownMark mark in KnownWorld.Marks)
            {
                // Only area marks count. Their radius comes from Radius(mark), which sets learned
                // when a stored object or prefab radius exists.
                if (mark.Kind != KnownMark.Area) continue;
                bool learned;
                float radius = Radius(mark, out learned);
                if (Inside(mark.X, mark.Z, radius, x, z)) state = Math.Max(state, learned ? 2 : 1);
            }
            return state;
        }

        private static bool Inside(float ax, float az, float radius, float x, float z)
        {
            float dx = x - ax, dz = z - az;
            // Compares squared distances to avoid a square root, and a point exactly on the edge
            // counts as inside.
            return dx * dx + dz * dz <= radius * radius;
        }

        // The collider radius of an area, taken from the scale of the object the area sits on.
        internal static float RadiusOf(Collider collider)
        {
            // Only the horizontal scale matters, and the larger of x and z is used. For example, a
            // sphere of radius 10 under a lossy scale of (2, 1, 1.5) covers 20 m.
            Vector3 scale = collider.transform.lossyScale;
            float widest = Math.Max(Math.Abs(scale.x), Math.Abs(scale.z));
            if (collider is SphereCollider s) return s.radius * widest;
            if (collider is CapsuleCollider c) return c.radius * widest;
            // Other collider shapes use half the width of their world bounds, whichever of x or z
            // is larger.
            return Math.Max(collider.bounds.extents.x, collider.bounds.extents.z);
        }

        internal static void Scan()
        {
            if (!_loaded) Load();
            if (Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + ScanSeconds;
            try
            {
                int signature = 0;
                Live.Clear();
                // Scan only reads areas from this list and does not change it.
                if (AllAreas != null && AllAreas.GetValue(null) is List<EffectArea> all)
                {
                    foreach (EffectArea area in all)
                    {
                        // Only areas whose type includes the PlayerBase flag are spawn protection.
                        if (area == null || (area.m_type & EffectArea.Type.PlayerBase) == 0) continue;
                        Collider collider = area.GetComponent<Collider>();
                        // An inactive area is still passed to LogChange so that switching off is
                        // logged, but it is not added to Live.
                        bool active = area.isActiveAndEnabled && collider != null && collider.enabled;
                        if (Plugin.LogCounters.Value) LogChange(area, active);
                        if (!active) continue;
                        float radius = RadiusOf(collider);
                        Vector3 centre = collider.bounds.center;
                        Live.Add(new Area { X = centre.x, Z = centre.z, Radius = radius, State = 3 });
                        // Mixes each area's centre and radius in list order. Any moved, resized,
                        // added or removed area will normally change the result.
                        signature = signature * 31 + centre.x.GetHashCode() ^ centre.z.GetHashCode() ^ radius.GetHashCode();
                        // And the object it sits on, to keep the radius under that object.
                        ZNetView nview = area.GetComponentInParent<ZNetView>();
                        ZDO z = nview != null ? nview.GetZDO() : null;
                        GameObject prefab = z != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
                        if (z != null)
                        {
                            string id = z.m_uid.ToString();
                            float standing;
                            // A change under 0.05 m is ignored, so jitter in the scale does not
                            // mark the files for saving.
                            if (!ObjectRadius.TryGetValue(id, out standing) || Math.Abs(standing - radius) > 0.05f)
                            {
                                ObjectRadius[id] = radius;
                                _changed = true;
                            }
                        }
                        if (prefab != null)
                        {
                            Dictionary<int, int> counts;
                            if (!Counts.TryGetValue(prefab.name, out counts)) Counts[prefab.name] = counts = new Dictionary<int, int>();
                            // Tallied in tenths of a metre, so 9.96 m and 10.04 m both count as
                            // 100.
                            int key = Mathf.RoundToInt(radius * 10f);
                            counts.TryGetValue(key, out int n);
                            counts[key] = n + 1;
                        }
                    }
                }
                foreach (KeyValuePair<string, Dictionary<int, int>> item in Counts)
                {
                    int count = 0, bestKey = 0;
                    // The most frequent key wins, and a tie goes to the larger radius. Copies at
                    // 10.0, 10.0 and 8.0 give 10.0, while one copy each at 10.0 and 8.0 also gives
                    // 10.0.
                    foreach (KeyValuePair<int, int> c in item.Value) if (c.Value > count || (c.Value == count && c.Key > bestKey)) { bestKey = c.Key; count = c.Value; }
                    float best = bestKey / 10f;
                    // Skips a prefab with no tallies. Such a prefab would leave bestKey at 0 and
                    // best at 0 m.
                    if (count == 0) continue;
                    if (!Learned.TryGetValue(item.Key, out float known) || Math.Abs(known - best) > 0.05f)
                    {
                        Learned[item.Key] = best;
                        _changed = true;
                        if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("spawn protection radius of " + item.Key + " is " + best.ToString("F1") + " m, " + count + " of " + item.Value.Values.Sum() + " loaded have it" + (item.Value.Count > 1 ? ", others " + string.Join(", ", item.Value.Keys.Where(k => k != bestKey).Select(k => (k / 10f).ToString("F1") + " m")) : ""));
                    }
                }
                // Clearing the tallies here means that a prefab absent from later scans keeps its
                // Learned value and is never reset.
                Counts.Clear();
                if (signature != _signature)
                {
                    _signature = signature;
                    Version++;
                }
                // A change found during the throttle window stays pending in _changed and is saved
                // by the first scan after _nextSave.
                if (_changed && Time.unscaledTime >= _nextSave)
                {
                    _nextSave = Time.unscaledTime + SaveSeconds;
                    Save();
                }
            }
            catch (Exception e)
            {
                if (!_warned) Plugin.Log.LogWarning("spawn protection scan failed: " + e);
                _warned = true;
            }
        }

        // State changes only, a radius that rounds the same is not a change.
        private static void LogChange(EffectArea area, bool active)
        {
            int id = area.GetInstanceID();
            Collider collider = area.GetComponent<Collider>();
            float radius = collider != null ? RadiusOf(collider) : 0f;
            // Nothing is logged when both the active flag and the radius, within 0.05 m, match
            // what was last logged for this instance.
            if (Seen.TryGetValue(id, out KeyValuePair<bool, float> was) && was.Key == active && Math.Abs(was.Value - radius) < 0.05f) return;
            // Seen before with the same active flag, so only the radius differs. A new area, or
            // one that switched on or off, gets the full line below.
            bool changedRadius = Seen.ContainsKey(id) && was.Key == active;
            Seen[id] = new KeyValuePair<bool, float>(active, radius);
            if (changedRadius)
            {
                Plugin.Log.LogInfo("spawn protection area " + area.name + " at " + area.transform.position.x.ToString("F0") + ", " + area.transform.position.z.ToString("F0") + " radius changed " + was.Value.ToString("F1") + " to " + radius.ToString("F1") + " m");
                return;
            }
            ZNetView nview = area.GetComponentInParent<ZNetView>();
            ZDO z = nview != null ? nview.GetZDO() : null;
            GameObject prefab = z != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
            Fireplace fire = area.GetComponentInParent<Fireplace>();
            // Fuel is read from the object's synced data, and "?" is shown when the object has
            // none.
            string state = fire == null ? "no fire" : "fire " + FireState(fire) + ", fuel " + (z != null ? z.GetFloat(ZDOVars.s_fuel, 0f).ToString("F1") : "?") + (fire.m_infiniteFuel ? ", infinite" : "");
            Vector3 at = area.transform.position;
            Collider c = area.GetComponent<Collider>();
            string covered = c != null ? ", radius " + RadiusOf(c).ToString("F1") + " m" : "";
            Plugin.Log.LogInfo("spawn protection area " + (prefab != null ? prefab.name : area.name) + " at " + at.x.ToString("F0") + ", " + at.z.ToString("F0") + (active ? " active" : " inactive") + covered + ", " + state);
        }

        private static string FireState(Fireplace fire)
        {
            // IsBurning throwing a NullReferenceException is reported as the fireplace not being
            // set up, and does not end the scan.
            try { return fire.IsBurning() ? "burning" : "out"; }
            catch (NullReferenceException) { return "not set up"; }
        }

        // Empty when the point is not protected.
        internal static string Describe(int state)
        {
            switch (state)
            {
                case 3: return "Spawn-protected (loaded)";
                case 2: return "Spawn-protected (remembered)";
                case 1: return "Spawn-protected (prefab radius, not seen loaded yet)";
                default: return "";
            }
        }

        internal struct Area
        {
            internal float X;
            internal float Z;
            internal float Radius;
            // On the same scale as StateAt.
            internal byte State;
        }
    }
}
