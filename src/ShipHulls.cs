using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;

namespace ValheimNavigator
{
    // How deep and how wide a boat of each prefab floats. The figures are averaged from
    // samples of the boats near the player. Each sample takes the lowest collider corner
    // against the water under the boat, and the width across the boat.
    internal static class ShipHulls
    {
        // Sampled on upright boats within this range of the player.
        private const int MaxSamples = 200;
        /// <summary>
        /// Also the trust threshold: a measured hull is used from 20 samples on, and it is saved at
        /// every 20th sample.
        /// </summary>
        private const int SaveEvery = 20;
        private const float MeasureMeters = 60f;
        // How upright a boat must be to be measured.
        private const float Level = 0.985f;
        private const float SampleSeconds = 1f;
        private const float MinBeam = 1f;
        private const float MaxBeam = 12f;
        private static float _last;
        private static string _file;
        private static bool _loaded;
        /// <summary>
        /// Goes up when the file is read and on every save.
        /// </summary>
        internal static int Version;

        internal struct Hull
        {
            internal float Draft;
            internal float Beam;
            internal int Samples;
        }

        private static readonly Dictionary<string, Hull> Measured = new Dictionary<string, Hull>();

        // Figures used until a prefab has been measured often enough.
        private static readonly Dictionary<string, Hull> Estimates = new Dictionary<string, Hull>()
        {
            { "Raft", new Hull { Draft = 0.6f, Beam = 3.0f } },
            { "Karve", new Hull { Draft = 0.9f, Beam = 3.5f } },
            { "VikingShip", new Hull { Draft = 1.3f, Beam = 5.0f } },
            { "VikingShip_Ashlands", new Hull { Draft = 1.6f, Beam = 6.0f } },
        };

        // The measured hull once it has enough samples, otherwise the estimate, and a
        // longship for anything else.
        internal static Hull Of(string prefab)
        {
            Load();
            Hull hull;
            // Fewer than SaveEvery samples are ignored here, even when present.
            if (prefab != null && Measured.TryGetValue(prefab, out hull) && hull.Samples >= SaveEvery) return hull;
            if (prefab != null && Estimates.TryGetValue(prefab, out hull)) return hull;
            // A null or unknown prefab gets the longship figures.
            return Estimates["VikingShip"];
        }

        // A boat with no estimate that has not yet been measured often enough.
        internal static bool Untested(string prefab)
        {
            Load();
            Hull hull;
            return prefab != null && !Estimates.ContainsKey(prefab) && (!Measured.TryGetValue(prefab, out hull) || hull.Samples < SaveEvery);
        }

        // The deepest draft of any known boat, and never less than the configured draft.
        internal static float Deepest
        {
            get
            {
                Load();
                float deepest = Settings.ShipDraft.Value;
                // Of may return measured figures for these prefabs, which can be deeper than the
                // estimate.
                foreach (string prefab in Estimates.Keys) deepest = Math.Max(deepest, Of(prefab).Draft);
                foreach (KeyValuePair<string, Hull> item in Measured)
                    if (item.Value.Samples >= SaveEvery) deepest = Math.Max(deepest, item.Value.Draft);
                return deepest;
            }
        }

        internal static void Tick()
        {
            if (Time.unscaledTime - _last < SampleSeconds || Player.m_localPlayer == null || Ship.Instances == null) return;
            _last = Time.unscaledTime;
            Load();
            Vector3 at = Player.m_localPlayer.transform.position;
            foreach (IMonoUpdater item in Ship.Instances)
            {
                // Instances holds updaters of any kind. Anything that is not a Ship gets a null
                // body and is skipped.
                Ship ship = item as Ship;
                Rigidbody body = ship != null ? ship.GetComponent<Rigidbody>() : null;
                // Kinematic or capsized boats are not measured.
                if (body == null || body.isKinematic || ship.transform.up.y < Level) continue;
                // A 3D distance, compared squared against 3600.
                if ((ship.transform.position - at).sqrMagnitude > MeasureMeters * MeasureMeters) continue;
                try { Sample(ship); }
                catch (Exception e) { Plugin.Log.LogWarning("ship hull measure failed: " + e.Message); }
            }
        }

        private static void Sample(Ship ship)
        {
            string prefab = Utils.GetPrefabName(ship.gameObject);
            WaterVolume volume = null;
            float water = Floating.GetWaterLevel(ship.transform.position, ref volume);
            // With no usable collider, right - left is negative infinity and the beam check
            // rejects the sample.
            float lowest = float.MaxValue;
            float left = float.MaxValue;
            float right = float.MinValue;
            foreach (Collider col in ship.GetComponentsInChildren<Collider>())
            {
                // Only solid colliders count. Triggers are skipped.
                if (col.isTrigger || !col.enabled) continue;
                // A mesh collider counts as the bounds of its mesh.
                Vector3 centre;
                Vector3 size;
                switch (col)
                {
                    // Centre and size are in the collider's local space and are moved to world
                    // space through its transform below.
                    case BoxCollider box: centre = box.center; size = box.size; break;
                    // A mesh collider with no shared mesh falls through to default and is skipped.
                    case MeshCollider mesh when mesh.sharedMesh != null: centre = mesh.sharedMesh.bounds.center; size = mesh.sharedMesh.bounds.size; break;
                    case SphereCollider sphere: centre = sphere.center; size = Vector3.one * 2 * sphere.radius; break;
                    case CapsuleCollider capsule:
                        centre = capsule.center;
                        float across = 2 * capsule.radius;
                        // Direction 0, 1 and 2 put the height along the local x, y and z axes.
                        size = capsule.direction == 0 ? new Vector3(capsule.height, across, across)
                             : capsule.direction == 1 ? new Vector3(across, capsule.height, across)
                             : new Vector3(across, across, capsule.height);
                        break;
                    default: continue;
                }
                // Bits 0, 1 and 2 pick the sign on x, y and z, so corner 5 is (+, -, +).
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 world = col.transform.TransformPoint(centre + Vector3.Scale(size * 0.5f, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                    lowest = Math.Min(lowest, world.y);
                    // Taken along the ship's own x axis, so the heading does not change the beam.
                    float across = ship.transform.InverseTransformPoint(world).x;
                    left = Math.Min(left, across);
                    right = Math.Max(right, across);
                }
            }
            // A beam outside 1 to 12 m is a mesh collider at the wrong scale, not a boat.
            if (right - left < MinBeam || right - left > MaxBeam) return;
            // Only a lowest point below the water by at most 6 m is sampled.
            if (lowest == float.MaxValue || water - lowest <= 0f || water - lowest > 6f) return;
            // A boat whose lowest point is close to the ground may be resting on it, so it
            // is not sampled.
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(ship.transform.position) : float.MinValue;
            if (lowest - ground < 0.5f) return;
            // A new prefab starts from an all-zero hull, so its first sample is taken as it is.
            Measured.TryGetValue(prefab, out Hull was);
            // The count is capped so the mean keeps moving. At 200 samples with draft 1.0, a new
            // 1.2 gives (1.0 * 199 + 1.2) / 200 = 1.001.
            int n = Math.Min(was.Samples, MaxSamples - 1);
            was.Draft = (was.Draft * n + (water - lowest)) / (n + 1);
            was.Beam = (was.Beam * n + (right - left)) / (n + 1);
            was.Samples = n + 1;
            Measured[prefab] = was;
            if (was.Samples % SaveEvery == 0)
            {
                Version++;
                Save();
                if (Plugin.LogCounters.Value) Plugin.Log.LogInfo("ship hull " + prefab + ": draft " + was.Draft.ToString("F2") + " m, beam " + was.Beam.ToString("F1") + " m over " + was.Samples + " samples");
            }
        }

        private static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                // Unlike the spawn radii, this file lives under the cache path.
                _file = Path.Combine(Paths.CachePath, "ValheimNavigator", "ship_hulls.txt");
                if (!File.Exists(_file)) return;
                foreach (string line in File.ReadAllLines(_file))
                {
                    // Split on spaces, so a line that does not give exactly four parts is skipped.
                    string[] value = line.Split(' ');
                    // Each line holds the prefab, the draft, the beam and the sample count.
                    if (value.Length == 4)
                    {
                        // A value that does not parse ends the read. Lines before it are kept, and
                        // Version is not bumped.
                        Hull hull = new Hull { Draft = float.Parse(value[1], CultureInfo.InvariantCulture), Beam = float.Parse(value[2], CultureInfo.InvariantCulture), Samples = int.Parse(value[3], CultureInfo.InvariantCulture) };
                        // Saved hulls outside the 1 to 12 m beam range are dropped, the same range
                        // used when sampling.
                        if (hull.Beam >= MinBeam && hull.Beam <= MaxBeam) Measured[value[0]] = hull;
                    }
                }
                Version++;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("ship hulls not read: " + e.Message);
            }
        }

        private static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file));
                List<string> content = new List<string>();
                // "R" writes floats so they read back to the same value.
                foreach (KeyValuePair<string, Hull> item in Measured) content.Add(item.Key + " " + item.Value.Draft.ToString("R", CultureInfo.InvariantCulture) + " " + item.Value.Beam.ToString("R", CultureInfo.InvariantCulture) + " " + item.Value.Samples.ToString(CultureInfo.InvariantCulture));
                File.WriteAllLines(_file, content);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("ship hulls not saved: " + e.Message);
            }
        }
    }
}
