using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace ValheimNavigator
{
    /// <summary>
    /// The players' terrain edits and the recorded ground of visited zones, per 64 m zone on a grid
    /// of 33 x 33 vertices 2 m apart (both edges included, row by row from the zone's -x, -z
    /// corner). Tick reads the loaded zones on the game thread; every other member may be called
    /// from any thread.
    /// </summary>
    internal static class TerrainEdits
    {
        /// <summary>
        /// The edits of one zone: Changed and Painted count the edited vertices, Height holds the
        /// height changes in 0.02 m and Paint the paint classes 1 to 4 (0 unpainted).
        /// </summary>
        internal sealed class Zone
        {
            internal int Changed;
            internal int Painted;
            internal readonly short[] Height = new short[Points * Points];
            internal readonly byte[] Paint = new byte[Points * Points];
        }
        private const int Points = 33;
        private const float TickSeconds = 1f;
        private const int ZonesPerTick = 8;
        private const string VisitedFile = "visited.bin";
        private static readonly AccessTools.FieldRef<TerrainComp, uint> Revision =
            AccessTools.FieldRefAccess<TerrainComp, uint>("m_lastDataRevision");
        private static readonly ConcurrentDictionary<long, Zone> Zones = new ConcurrentDictionary<long, Zone>();
        private static readonly ConcurrentDictionary<long, short[]> Visited = new ConcurrentDictionary<long, short[]>();
        // The revision each zone was last read at; game thread only.
        private static readonly Dictionary<long, uint> Read = new Dictionary<long, uint>();
        // The host's data on a guest, each replaced whole and never changed afterwards.
        private static volatile Dictionary<long, Zone> _sharedZones;
        private static volatile Dictionary<long, short[]> _sharedVisited;
        private static int _version;
        private static float _nextTick;
        private static bool _warned;
        internal static int Version { get { return Volatile.Read(ref _version); } }
        internal static int VisitedCount { get { return Visited.Count; } }
        internal static long Key(int zx, int zz)
        {
            return ((long)zx << 32) ^ (uint)zz;
        }
        internal static void Changed()
        {
            Interlocked.Increment(ref _version);
        }
        internal static void Tick()
        {
            if (ZoneSystem.instance == null || Time.unscaledTime < _nextTick)
                return;
            _nextTick = Time.unscaledTime + TickSeconds;
            try
            {
                // A zone is read again only when its terrain revision changed, at most
                // ZonesPerTick zones a tick.
                int read = 0;
                foreach (Heightmap map in Heightmap.GetAllHeightmaps())
                {
                    Vector2i at = ZoneSystem.GetZone(map.transform.position);
                    long key = Key(at.x, at.y);
                    TerrainComp comp = TerrainComp.FindTerrainCompiler(map.transform.position);
                    uint revision = comp != null ? Revision(comp) : 0u;
                    if (Read.TryGetValue(key, out uint seen) && seen == revision)
                        continue;
                    Read[key] = revision;
                    Record(at.x, at.y, key, comp);
                    if (++read == ZonesPerTick)
                        break;
                }
                if (read > 0)
                    Changed();
            }
            catch (Exception ex)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("terrain edits could not be read, the map shows the ground without them: " + ex.Message);
                }
            }
        }
        // The loaded ground of the zone is recorded as its visited heights, and the edits its
        // terrain compiler holds as its Zone.
        private static void Record(int zx, int zz, long key, TerrainComp comp)
        {
            Zone zone = new Zone();
            short[] heights = new short[Points * Points];
            for (int i = 0; i < heights.Length; i++)
            {
                float x = zx * 64 - 32 + i % Points * 2, z = zz * 64 - 32 + i / Points * 2;
                heights[i] = FineTerrain.Quantize(Heightmap.GetHeight(new Vector3(x, 0f, z), out float h) ? h : WorldGenerator.instance.GetHeight(x, z));
                if (comp == null)
                    continue;
                if (comp.m_heightEdited[i])
                {
                    zone.Changed++;
                    zone.Height[i] = FineTerrain.Quantize(comp.m_heightDelta[i]);
                }
                if (comp.m_paintEdited[i])
                {
                    zone.Painted++;
                    zone.Paint[i] = PaintClass(comp.m_paint[i]);
                }
            }
            Visited[key] = heights;
            if (zone.Changed + zone.Painted > 0)
                Zones[key] = zone;
            else
                Zones.TryRemove(key, out _);
        }
        // The strongest channel of the paint colour: r 1, g 2, b 3, a 4.
        private static byte PaintClass(Color paint)
        {
            byte best = 1;
            float most = paint.r;
            if (paint.g > most) { best = 2; most = paint.g; }
            if (paint.b > most) { best = 3; most = paint.b; }
            if (paint.a > most) best = 4;
            return best;
        }
        /// <summary>
        /// Drops the edits, the host's data and, with visited, the recorded heights.
        /// </summary>
        internal static void Clear(bool visited)
        {
            Zones.Clear();
            Read.Clear();
            _sharedZones = null;
            _sharedVisited = null;
            if (visited)
                Visited.Clear();
            Changed();
        }
        internal static void SetShared(Dictionary<long, Zone> zones, Dictionary<long, short[]> visited)
        {
            _sharedZones = zones;
            _sharedVisited = visited;
            Changed();
        }
        internal static void Snapshot(List<KeyValuePair<long, Zone>> zones, List<KeyValuePair<long, short[]>> visited)
        {
            zones.AddRange(Zones);
            visited.AddRange(Visited);
        }
        /// <summary>
        /// The zone's own data, else the host's; either may be null.
        /// </summary>
        internal static void ZoneData(int zx, int zz, out short[] visited, out Zone zone)
        {
            long key = Key(zx, zz);
            Dictionary<long, short[]> sharedVisited = _sharedVisited;
            Dictionary<long, Zone> sharedZones = _sharedZones;
            if (!Visited.TryGetValue(key, out visited) && sharedVisited != null)
                sharedVisited.TryGetValue(key, out visited);
            if (!Zones.TryGetValue(key, out zone) && sharedZones != null)
                sharedZones.TryGetValue(key, out zone);
        }
        internal static IEnumerable<long> DataKeys()
        {
            foreach (IEnumerable<long> keys in new IEnumerable<long>[] { Zones.Keys, Visited.Keys, _sharedZones?.Keys, _sharedVisited?.Keys })
                if (keys != null)
                    foreach (long key in keys)
                        yield return key;
        }
        internal static bool HasData(float x, float z)
        {
            ZoneData(Mathf.FloorToInt((x + 32f) / 64f), Mathf.FloorToInt((z + 32f) / 64f), out short[] visited, out Zone zone);
            return visited != null || zone != null;
        }
        // The zone of a vertex and its index there.
        private static int Vertex(int x, int z, out short[] visited, out Zone zone)
        {
            int zx = FineBuilder.FloorDiv(x + 32, 64), zz = FineBuilder.FloorDiv(z + 32, 64);
            ZoneData(zx, zz, out visited, out zone);
            return ((z + 32 - zz * 64) >> 1) * Points + ((x + 32 - zx * 64) >> 1);
        }
        internal static bool VisitedAt(int x, int z, out float height)
        {
            int vertex = Vertex(x, z, out short[] visited, out _);
            height = visited != null ? visited[vertex] * FineTerrain.HeightStep : 0f;
            return visited != null;
        }
        internal static bool At(int x, int z, out float delta, out byte paint)
        {
            int vertex = Vertex(x, z, out _, out Zone zone);
            delta = zone != null ? zone.Height[vertex] * FineTerrain.HeightStep : 0f;
            paint = zone != null ? zone.Paint[vertex] : (byte)0;
            return zone != null;
        }
        // A hash of the zone's edits and recorded heights, 0 when it has neither.
        internal static ulong ZoneHash(int zx, int zz)
        {
            ZoneData(zx, zz, out short[] visited, out Zone zone);
            if (visited == null && zone == null)
                return 0;
            // FNV-1a, as LocationShaping.ZoneHash.
            ulong h = 1469598103934665603UL;
            void Mix(int v)
            {
                h = unchecked((h ^ (uint)v) * 1099511628211UL);
            }
            if (visited != null)
                foreach (short v in visited)
                    Mix(v);
            if (zone != null)
                for (int i = 0; i < Points * Points; i++)
                    Mix(zone.Height[i] << 8 | zone.Paint[i]);
            return h;
        }
        // Heights recorded in this session are newer than the file's, so they are kept.
        internal static void LoadVisited(string folder)
        {
            try
            {
                string file = Path.Combine(folder, VisitedFile);
                if (!File.Exists(file))
                    return;
                using (BinaryReader reader = new BinaryReader(File.OpenRead(file)))
                    for (int n = reader.ReadInt32(); n > 0; n--)
                    {
                        long key = reader.ReadInt64();
                        short[] heights = new short[Points * Points];
                        for (int i = 0; i < heights.Length; i++)
                            heights[i] = reader.ReadInt16();
                        Visited.TryAdd(key, heights);
                    }
                Changed();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("visited zones could not be read, they are recorded again: " + ex.Message);
            }
        }
        internal static void SaveVisited(string folder)
        {
            try
            {
                string file = Path.Combine(folder, VisitedFile);
                // Written to a temporary file first, so a failed write never leaves a half-written
                // file under the real name.
                using (BinaryWriter writer = new BinaryWriter(File.Create(file + ".tmp")))
                {
                    KeyValuePair<long, short[]>[] all = Visited.ToArray();
                    writer.Write(all.Length);
                    foreach (KeyValuePair<long, short[]> zone in all)
                    {
                        writer.Write(zone.Key);
                        foreach (short height in zone.Value)
                            writer.Write(height);
                    }
                }
                if (File.Exists(file))
                    File.Delete(file);
                File.Move(file + ".tmp", file);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("visited zones could not be written, they are recorded again next time: " + ex.Message);
            }
        }
    }
}
