/*
 * Once a second this finds the player-base effect areas that are loaded by reading EffectArea's
 * static area list through reflection. It keeps each active one's centre and radius in Live and
 * tallies the radii by network prefab, so it can learn the usual size of each prefab's area.
 * Learned sizes are read lazily from a file of name=radius lines on first use and are written back
 * at most every five seconds after they change. Version goes up when the live areas change, so the
 * map layer knows to redraw. StateAt and Radius combine live areas with remembered marks to rate a
 * point: 3 for a loaded area, 2 for a remembered area with a learned size, 1 for one with only the
 * prefab's own size.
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
    // The size of the spawn protection areas around player bases. It is learned for each prefab
    // from the areas that are loaded and kept in a file by the prefab's name.
    internal static class SpawnAreas
    {
        /// <summary>
        /// Minimum gap between scans in seconds, measured with Time.unscaledTime so pausing or
        /// changing the time scale does not affect it.
        /// </summary>
        private const float ScanSeconds = 1f;
        /// <summary>
        /// Minimum gap between writes of the file. A change learned inside the gap is saved by the
        /// first scan after it.
        /// </summary>
        private const float SaveSeconds = 5f;
        /// <summary>
        /// Read through reflection with any visibility. If no field has this name the value is null
        /// and Scan finds no areas.
        /// </summary>
        private static readonly FieldInfo AllAreas = typeof(EffectArea).GetField("s_allAreas",
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// The areas found active by the last scan. It is cleared and rebuilt on every scan that
        /// passes the time check, and every entry has State 3.
        /// </summary>
        internal static readonly List<Area> Live = new List<Area>();
        /// <summary>
        /// Prefab name to learned radius in metres, filled from the file and from scans. Save
        /// writes this whole map back.
        /// </summary>
        private static readonly Dictionary<string, float> Learned = new Dictionary<string, float>();
        // The size each prefab's areas are drawn with, with how many of them we counted.
        private static readonly Dictionary<string, Dictionary<int, int>> Counts = new Dictionary<string, Dictionary<int, int>>();
        /// <summary>
        /// For each Unity instance id, the active flag and radius that LogChange last logged, so an
        /// area is logged again only when one of them changes.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<bool, float>> Seen = new Dictionary<int, KeyValuePair<bool, float>>();
        /// <summary>
        /// _loaded makes Load run once, _changed marks learned values that are not saved yet, and
        /// _warned limits scan failures to one warning.
        /// </summary>
        private static bool _loaded, _changed, _warned;
        /// <summary>
        /// Unscaled times before which scanning and saving are skipped. Both start at zero, so the
        /// first call to Scan does a scan.
        /// </summary>
        private static float _nextScan, _nextSave;
        // The picture is drawn again only when one of these changes, along with the zoom and the
        // place the map is looking at, which the picture checks on its own.
        internal static int Version;
        /// <summary>
        /// Hash of the live areas from the previous scan. When a scan's hash differs, Version goes
        /// up.
        /// </summary>
        private static int _signature;

        /// <summary>
        /// A ValheimNavigator folder under BepInEx's config path.
        /// </summary>
        private static string FilePath => Path.Combine(Path.Combine(Paths.ConfigPath, "ValheimNavigator"),
            "spawn_protection_radius.txt");

        /// <summary>
        /// _loaded is set first, so a missing or unreadable file is not tried again on every call.
        /// Each line is split at its last '='. A line with no name before it, no '=', or a value
        /// that does not parse in the invariant culture is skipped, and a later line for the same
        /// name wins. For example, "name=10.00" gives Learned["name"] = 10.
        /// </summary>
        private static void Load()
        {
            _loaded = true;
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int split = line.LastIndexOf('=');
                    if (split > 0 && float.TryParse(line.Substring(split + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float radius))
                        Learned[line.Substring(0, split)] = radius;
                }
                if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("spawn protection radii read, " + Learned.Count + " prefabs");
            }
            catch (Exception e) { Plugin.Log.LogWarning("could not read the spawn protection radii: " + e.Message); }
        }

        /// <summary>
        /// _changed is cleared before writing, so a failed write is only logged and is not tried
        /// again until another value changes. Values are written with two decimals in the invariant
        /// culture and the lines are sorted ordinally, so the file does not depend on dictionary
        /// order.
        /// </summary>
        private static void Save()
        {
            _changed = false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, float> l in Learned)
                    lines.Add(l.Key + "=" + l.Value.ToString("F2", CultureInfo.InvariantCulture));
                lines.Sort(StringComparer.Ordinal);
                File.WriteAllLines(FilePath, lines.ToArray());
            }
            catch (Exception e) { Plugin.Log.LogWarning("could not save the spawn protection radii: " + e.Message); }
        }

        // The learned size when there is one, the prefab's own otherwise. The flag says which.
        internal static float Radius(string prefab, float prefabRadius, out bool learned)
        {
            if (!_loaded) Load();
            // A null name counts as not learned and falls back to prefabRadius.
            learned = prefab != null && Learned.TryGetValue(prefab, out float radius);
            return learned ? Learned[prefab] : prefabRadius;
        }

        /// <summary>
        /// Horizontal radius of a collider in world units. Spheres and capsules use their own
        /// radius times the larger absolute x or z world scale; radius 5 with lossy scale (2, 1,
        /// 1.5) gives 10. Any other collider uses the larger horizontal half-extent of its
        /// world-space bounds.
        /// </summary>
        internal static float RadiusOf(Collider collider)
        {
            Vector3 scale = collider.transform.lossyScale;
            float scaleXZ = Math.Max(Math.Abs(scale.x), Math.Abs(scale.z));
            if (collider is SphereCollider sphere) return sphere.radius * scaleXZ;
            if (collider is CapsuleCollider capsule) return capsule.radius * scaleXZ;
            return Math.Max(collider.bounds.extents.x, collider.bounds.extents.z);
        }

        // Once a second, because a whole world scan before every frame would be too much.
        internal static void Scan()
        {
            // Learned values are loaded before the time check, so Radius and StateAt have them
            // even when this call scans nothing.
            if (!_loaded) Load();
            if (Time.unscaledTime < _nextScan) return;
            _nextScan = Time.unscaledTime + ScanSeconds;
            try
            {
                // Built from the areas in list order, so the hash also depends on that order.
                int hash = 0;
                Live.Clear();
                if (AllAreas != null && AllAreas.GetValue(null) is List<EffectArea> areas)
                {
                    foreach (EffectArea area in areas)
                    {
                        // Only areas whose type flags include PlayerBase are handled. Other areas
                        // are not logged either.
                        if (area == null || (area.m_type & EffectArea.Type.PlayerBase) == 0) continue;
                        Collider collider = area.GetComponent<Collider>();
                        // An area counts only while its component is active and enabled and it has
                        // an enabled collider. Inactive areas still reach LogChange so their
                        // switching off is logged.
                        bool active = area.isActiveAndEnabled && collider != null && collider.enabled;
                        if (Plugin.LogCounters.Value) LogChange(area, active);
                        if (!active) continue;
                        float radius = RadiusOf(collider);
                        // The centre of the collider's bounds, not the transform position.
                        Vector3 center = collider.bounds.center;
                        Live.Add(new Area { X = center.x, Z = center.z, Radius = radius, State = 3 });
                        // Each area's centre and radius are mixed into the hash, so moving,
                        // resizing, adding or removing areas changes it in most cases.
                        hash = hash * 31 + center.x.GetHashCode() ^ center.z.GetHashCode() ^ radius.GetHashCode();
                        ZNetView view = area.GetComponentInParent<ZNetView>();
                        ZDO zdo = view != null ? view.GetZDO() : null;
                        // The prefab is looked up from the network object's prefab id. Areas with
                        // no network object, or found before the scene exists, are still drawn but
                        // are not tallied.
                        GameObject prefab = zdo != null && ZNetScene.instance != null
                            ? ZNetScene.instance.GetPrefab(zdo.GetPrefab())
                            : null;
                        if (prefab == null) continue;
                        if (!Counts.TryGetValue(prefab.name, out Dictionary<int, int> sizes))
                        {
                            sizes = new Dictionary<int, int>();
                            Counts[prefab.name] = sizes;
                        }
                        // Radii are bucketed in tenths of a metre, so 9.96 m becomes key 100.
                        int key = Mathf.RoundToInt(radius * 10f);
                        sizes.TryGetValue(key, out int n);
                        sizes[key] = n + 1;
                    }
                }
                // The most common size each prefab is seen with is learned, the larger one on a tie.
                foreach (KeyValuePair<string, Dictionary<int, int>> prefab in Counts)
                {
                    int bestKey = 0, bestCount = 0;
                    // With counts {100: 2, 80: 2}, the tie goes to key 100, which gives a radius
                    // of 10 m.
                    foreach (KeyValuePair<int, int> size in prefab.Value)
                        if (size.Value > bestCount || (size.Value == bestCount && size.Key > bestKey))
                        {
                            bestKey = size.Key;
                            bestCount = size.Value;
                        }
                    float radius = bestKey / 10f;
                    // An empty tally leaves bestCount at 0 and the prefab is skipped.
                    if (bestCount == 0) continue;
                    // A learned value within 0.05 m of the winner is kept, so rounding noise does
                    // not mark the file as changed.
                    if (Learned.TryGetValue(prefab.Key, out float known) && Math.Abs(known - radius) <= 0.05f) continue;
                    Learned[prefab.Key] = radius;
                    _changed = true;
                    if (Plugin.LogCounters.Value)
                        Plugin.Log.LogInfo("spawn protection radius of " + prefab.Key + " is " + radius.ToString("F1")
                            + " m, " + bestCount + " of " + prefab.Value.Values.Sum() + " loaded have it"
                            + (prefab.Value.Count > 1 ? ", others " + string.Join(", ",
                                prefab.Value.Keys.Where(k => k != bestKey).Select(k => (k / 10f).ToString("F1") + " m")) : ""));
                }
                // Tallies cover one scan only, so the learned size follows the areas loaded now. A
                // prefab with nothing loaded keeps its last learned value.
                Counts.Clear();
                if (hash != _signature)
                {
                    _signature = hash;
                    Version++;
                }
                // If the save gap has not passed, _changed stays set and a later scan saves.
                if (_changed && Time.unscaledTime >= _nextSave)
                {
                    _nextSave = Time.unscaledTime + SaveSeconds;
                    Save();
                }
            }
            catch (Exception e)
            {
                // Only the first failure is logged. _nextScan has already moved on, so a failing
                // scan is tried again a second later.
                if (!_warned) Plugin.Log.LogWarning("spawn protection scan failed: " + e);
                _warned = true;
            }
        }

        // Logs an area when it is first seen, when it turns on or off, and when its radius changes.
        private static void LogChange(EffectArea area, bool active)
        {
            int id = area.GetInstanceID();
            Collider collider = area.GetComponent<Collider>();
            float radius = collider != null ? RadiusOf(collider) : 0f;
            // A known area with the same flag and a radius within 0.05 m of the logged one
            // produces no line.
            if (Seen.TryGetValue(id, out KeyValuePair<bool, float> was) && was.Key == active && Math.Abs(was.Value - radius) < 0.05f)
                return;
            // A known area with the same flag means only the radius moved, which gets a short
            // line. A first sighting or a switch on or off falls through to the full line with the
            // prefab, fire state and fuel.
            bool changed = Seen.ContainsKey(id) && was.Key == active;
            Seen[id] = new KeyValuePair<bool, float>(active, radius);
            if (changed)
            {
                Plugin.Log.LogInfo("spawn protection area " + area.name + " at " + area.transform.position.x.ToString("F0") + ", "
                    + area.transform.position.z.ToString("F0") + " radius changed " + was.Value.ToString("F1")
                    + " to " + radius.ToString("F1") + " m");
                return;
            }
            ZNetView view = area.GetComponentInParent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            GameObject prefab = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            Fireplace fire = area.GetComponentInParent<Fireplace>();
            // Fuel is read from the network data and shown as "?" when there is none.
            string state = fire == null ? "no fire" : "fire " + (fire.IsBurning() ? "burning" : "out")
                + ", fuel " + (zdo != null ? zdo.GetFloat(ZDOVars.s_fuel, 0f).ToString("F1") : "?")
                + (fire.m_infiniteFuel ? ", infinite" : "");
            Vector3 p = area.transform.position;
            Collider c = area.GetComponent<Collider>();
            string extent = c != null ? ", radius " + RadiusOf(c).ToString("F1") + " m" : "";
            Plugin.Log.LogInfo("spawn protection area " + (prefab != null ? prefab.name : area.name) + " at "
                + p.x.ToString("F0") + ", " + p.z.ToString("F0") + (active ? " active" : " inactive") + extent + ", " + state);
        }

        /// <summary>
        /// One circle on the world's x-z plane. State is the protection level 1 to 3 that indexes
        /// the layer's colours, and loaded areas use 3.
        /// </summary>
        internal struct Area
        {
            internal float X, Z, Radius;
            internal byte State;
        }

        // How protected a world position is, from the players' own bases.
        internal static int StateAt(float x, float z)
        {
            // Any live area covering the point returns 3 at once. Otherwise the result is the
            // highest level from covering marks of kind 1: 2 when the mark's prefab has a learned
            // radius, 1 when it uses its own. It is 0 when nothing covers the point.
            int state = 0;
            foreach (Area a in Live) if (Inside(a.X, a.Z, a.Radius, x, z)) return 3;
            foreach (KnownMark mark in KnownWorld.Marks)
            {
                if (mark.Kind != 1) continue;
                float radius = Radius(mark.Name, mark.Radius, out bool learned);
                if (Inside(mark.X, mark.Z, radius, x, z)) state = Math.Max(state, learned ? 2 : 1);
            }
            return state;
        }

        /// <summary>
        /// Compares squared distance with squared radius, so no root is taken and a point on the
        /// edge counts as inside. Centre (0, 0) with radius 5 contains (3, 4).
        /// </summary>
        private static bool Inside(float ax, float az, float radius, float x, float z)
        {
            float dx = x - ax, dz = z - az;
            return dx * dx + dz * dz <= radius * radius;
        }

        /// <summary>
        /// Gives an empty string for 0 or any other value.
        /// </summary>
        internal static string Describe(int state)
        {
            return state == 3 ? "Spawn-protected (loaded)"
                : state == 2 ? "Spawn-protected (remembered)"
                : state == 1 ? "Spawn-protected (prefab radius, not seen loaded yet)" : "";
        }
    }
}
