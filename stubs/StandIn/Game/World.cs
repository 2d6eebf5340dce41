// Stands in for the game's world and zone classes: World, WorldGenerator (ground of the world file's
// islands), Heightmap (the loaded zones around the player and a server's peers, their ground shaped
// by placed locations), ZoneSystem (water, zones, locations, global keys, objects loaded with their
// zone), TerrainModifier, SoftReference<T>, Vector2i/Vector2s and the small helpers DUtils and
// StringExtensionMethods.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class World
{
    public string m_name = "";
    public long m_uid;
    public int m_seed;
    public int m_worldGenVersion;
}

// Heights and biomes from immutable data only, so worker threads may call it at any time.
public class WorldGenerator
{
    public static WorldGenerator instance;

    public World m_world;
    private readonly WorldFile.Island[] m_islands;
    private readonly (float X, float Z, float Radius)[] m_lava;
    private readonly float m_water, m_floor;
    private readonly uint m_seed;

    public WorldGenerator(World world, WorldFile file)
    {
        m_world = world;
        m_islands = file.Islands.ToArray();
        m_lava = file.Lava.ToArray();
        m_water = file.WaterLevel;
        m_floor = file.WaterLevel - 40f;
        m_seed = (uint)world.m_seed;
    }

    public float GetHeight(float wx, float wz) => Ground(wx, wz, out _);

    public Heightmap.Biome GetBiome(float wx, float wz, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        Ground(wx, wz, out WorldFile.Island island);
        return island != null && Distance(island, wx, wz) <= island.Radius ? island.Biome : Heightmap.Biome.Ocean;
    }

    // The ground does not depend on the biome asked for: every biome of a point gives its one ground.
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wz, out Color mask, bool preGeneration = false, bool shoreMask = false)
    {
        mask = Mask(wx, wz, biome);
        return GetHeight(wx, wz);
    }

    // At or above zero near an Ashlands island (within twice its radius), negative everywhere else.
    public static float GetAshlandsOceanGradient(float x, float z)
    {
        float best = -1f;
        if (instance != null)
            foreach (WorldFile.Island island in instance.m_islands)
                if (island.Biome == Heightmap.Biome.AshLands)
                    best = Math.Max(best, 1f - Distance(island, x, z) / (2f * island.Radius));
        return best;
    }

    // r: forest, g: mist, b: lava on AshLands land (also in a) and heat on the sea near it.
    public Color Mask(float wx, float wz, Heightmap.Biome biome)
    {
        float forest = biome == Heightmap.Biome.BlackForest ? Mathf.Clamp01(0.65f + 0.35f * Noise(wx / 40f, wz / 40f))
            : biome == Heightmap.Biome.Meadows || biome == Heightmap.Biome.Swamp ? Mathf.Clamp01(Noise(wx / 90f, wz / 90f) * 1.5f - 0.2f) : 0f;
        float lava = 0f;
        if (biome == Heightmap.Biome.AshLands)
            foreach ((float x, float z, float radius) in m_lava)
                lava = Math.Max(lava, 1f - Mathf.Sqrt((wx - x) * (wx - x) + (wz - z) * (wz - z)) / radius);
        float heat = biome == Heightmap.Biome.Ocean ? Mathf.Clamp01(GetAshlandsOceanGradient(wx, wz)) : lava;
        return new Color(forest, biome == Heightmap.Biome.Mistlands ? 1f : 0f, heat, lava);
    }

    // Each island rises from the sea floor to its peak: water + peak * (1 - t^2) inside its radius
    // (t = distance / radius), then a shelf that falls with the same slope to the floor and levels
    // out. The highest island wins; a little seeded noise roughens the land but not the coast.
    private float Ground(float wx, float wz, out WorldFile.Island top)
    {
        float best = m_floor;
        top = null;
        float depth = m_water - m_floor;
        foreach (WorldFile.Island island in m_islands)
        {
            float d = Distance(island, wx, wz), h;
            if (d <= island.Radius) h = m_water + island.Peak * (1f - d * d / (island.Radius * island.Radius));
            else
            {
                float s = Mathf.Clamp01((d - island.Radius) * island.Peak / (depth * island.Radius));
                h = m_water - depth * (1f - (1f - s) * (1f - s));
            }
            if (h > best) { best = h; top = island; }
        }
        return best + 2f * Noise(wx / 64f, wz / 64f) * Mathf.Clamp01((best - m_water) / 4f);
    }

    private static float Distance(WorldFile.Island island, float x, float z) => Mathf.Sqrt((x - island.X) * (x - island.X) + (z - island.Z) * (z - island.Z));

    // Smooth value noise in -1..1 on a unit grid.
    private float Noise(float x, float z)
    {
        int ix = Mathf.FloorToInt(x), iz = Mathf.FloorToInt(z);
        float fx = x - ix, fz = z - iz;
        fx = fx * fx * (3f - 2f * fx);
        fz = fz * fz * (3f - 2f * fz);
        float a = Mathf.Lerp(Hash(ix, iz), Hash(ix + 1, iz), fx), b = Mathf.Lerp(Hash(ix, iz + 1), Hash(ix + 1, iz + 1), fx);
        return Mathf.Lerp(a, b, fz);
    }

    private float Hash(int x, int z)
    {
        uint h = unchecked((uint)x * 374761393u + (uint)z * 668265263u + m_seed * 2246822519u);
        h = unchecked((h ^ (h >> 13)) * 1274126177u);
        h ^= h >> 16;
        return h / (float)uint.MaxValue * 2f - 1f;
    }
}

// One per loaded zone; the statics answer only where a zone is loaded.
public class Heightmap : MonoBehaviour
{
    public enum Biome
    {
        Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512,
    }

    // Replaced whole when the loaded zones change, so a reader always sees one consistent set.
    internal static Dictionary<long, Heightmap> s_loaded = new Dictionary<long, Heightmap>();

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        if (FindHeightmap(worldPos) == null) return false;
        height = Shaped(worldPos.x, worldPos.z, WorldGenerator.instance.GetHeight(worldPos.x, worldPos.z)) + TerrainComp.FindTerrainCompiler(worldPos).Delta(worldPos);
        return true;
    }

    // The placed locations whose prefab carries a TerrainModifier, with where each stands; replaced
    // whole when one is placed.
    internal static (Vector3 at, TerrainModifier modifier)[] s_shaping = new (Vector3, TerrainModifier)[0];

    // The loaded ground around placed locations, in the order they were placed: each levels the
    // ground within its level radius to its own height plus the level offset, then pulls it towards
    // that height within its smooth radius, wholly at the centre and not at all at the edge, with
    // the smooth power shaping the fall.
    private static float Shaped(float x, float z, float height)
    {
        foreach ((Vector3 at, TerrainModifier m) in s_shaping)
        {
            float dx = x - at.x, dz = z - at.z, d = Mathf.Sqrt(dx * dx + dz * dz), level = at.y + m.m_levelOffset;
            if (m.m_level && d <= m.m_levelRadius) height = level;
            if (m.m_smooth && d < m.m_smoothRadius) height = Mathf.Lerp(height, level, 1f - Mathf.Pow(d / m.m_smoothRadius, m.m_smoothPower));
        }
        return height;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        s_loaded.TryGetValue(ZoneSystem.ZoneKey(ZoneSystem.GetZone(point)), out Heightmap found);
        return found;
    }

    // The paint of the zone's players' edits at the point.
    public Color GetPaintMask(Vector3 point) => GetComponent<TerrainComp>().Paint(point);

    public static List<Heightmap> GetAllHeightmaps() => new List<Heightmap>(s_loaded.Values);
}

public class TerrainModifier : MonoBehaviour
{
    public int m_sortOrder;
    public bool m_useTerrainCompiler;
    public bool m_playerModifiction;
    public bool m_level;
    public float m_levelRadius;
    public float m_levelOffset;
    public bool m_square;
    public bool m_smooth;
    public float m_smoothRadius;
    public float m_smoothPower;
}

public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName;
        public SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome;
        public bool m_unique;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public struct SectorIndex
    {
        public int x, y;
        public SectorIndex(int x, int y) { this.x = x; this.y = y; }
    }

    private const float ZoneSize = 64f;
    private const int ActiveArea = 3;

    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    private int m_staticSolidRayMask;
    internal readonly List<LocationInstance> m_locationInstances = new List<LocationInstance>();
    internal readonly List<string> m_globalKeys = new List<string>();
    private long[] m_centres = new long[0];

    public bool LocationsGenerated { get; internal set; }

    // The layers a ray down to the ground stops at: plain objects, built pieces and the ground.
    internal void Init() => m_staticSolidRayMask = LayerMask.GetMask("Default", "piece", "terrain");

    public ICollection<LocationInstance> GetLocationList() => m_locationInstances;

    public List<string> GetGlobalKeys() => m_globalKeys;

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));

    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * ZoneSize, 0f, zone.y * ZoneSize);

    public bool IsZoneLoaded(Vector3 point) => Heightmap.FindHeightmap(point) != null;

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance.GetHeight(p.x, p.z);

    // Per frame: zones load around the player and, on a server, around each signed-in peer's
    // reference position.
    private void Update()
    {
        var centres = new List<Vector3>();
        if (Player.m_localPlayer != null) centres.Add(Player.m_localPlayer.transform.position);
        if (ZNet.instance.IsServer())
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (peer.m_uid != 0) centres.Add(peer.m_refPos);
        if (centres.Count > 0) LoadAround(centres.ToArray());
    }

    internal static long ZoneKey(Vector2i zone) => (long)zone.x << 32 | (uint)zone.y;

    // The zones within ActiveArea of a centre are loaded (each a Heightmap with its TerrainComp),
    // others are dropped; locations in a newly loaded zone are placed, each with its proxy object.
    internal void LoadAround(params Vector3[] centres)
    {
        long[] keys = Array.ConvertAll(centres, centre => ZoneKey(GetZone(centre)));
        if (keys.SequenceEqual(m_centres)) return;
        m_centres = keys;
        var loaded = new Dictionary<long, Heightmap>();
        foreach (Vector3 centre in centres)
            for (int dz = -ActiveArea; dz <= ActiveArea; dz++)
                for (int dx = -ActiveArea; dx <= ActiveArea; dx++)
                {
                    Vector2i at = GetZone(centre), zone = new Vector2i(at.x + dx, at.y + dz);
                    if (loaded.ContainsKey(ZoneKey(zone))) continue;
                    if (!Heightmap.s_loaded.TryGetValue(ZoneKey(zone), out Heightmap heightmap))
                    {
                        var go = new GameObject("Zone " + zone.x + "," + zone.y);
                        go.transform.SetParent(transform, false);
                        go.transform.position = GetZonePos(new Vector2s(zone.x, zone.y));
                        heightmap = go.AddComponent<Heightmap>();
                        go.AddComponent<TerrainComp>();
                    }
                    loaded[ZoneKey(zone)] = heightmap;
                }
        foreach (KeyValuePair<long, Heightmap> old in Heightmap.s_loaded)
            if (!loaded.ContainsKey(old.Key)) Destroy(old.Value.gameObject);
        Heightmap.s_loaded = loaded;
        // An object's effect areas are there while its zone is loaded.
        EffectArea.s_allAreas.Clear();
        foreach (EffectArea area in EffectArea.s_placed)
            if (loaded.ContainsKey(ZoneKey(GetZone(area.transform.position)))) EffectArea.s_allAreas.Add(area);
        for (int i = 0; i < m_locationInstances.Count; i++)
        {
            LocationInstance location = m_locationInstances[i];
            if (location.m_placed || !loaded.ContainsKey(ZoneKey(GetZone(location.m_position)))) continue;
            location.m_placed = true;
            m_locationInstances[i] = location;
            WorldFile.Proxy(location);
        }
    }
}

// A reference to an asset that is loaded on demand; here the asset is built at world load and
// counts as loaded between LoadAsync and Release.
public struct SoftReference<T> where T : UnityEngine.Object
{
    private readonly string m_name;
    private readonly T m_asset;
    private int m_loads;

    public SoftReference(string name, T asset) { m_name = name; m_asset = asset; m_loads = 0; }

    public bool IsValid => !string.IsNullOrEmpty(m_name);
    public string Name => m_name;
    public bool IsLoaded => m_loads > 0;
    public T Asset => IsLoaded ? m_asset : null;
    public void LoadAsync() => m_loads++;
    public void Release() => m_loads = Math.Max(0, m_loads - 1);
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public struct Vector2s
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
}

public static class DUtils
{
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;

    public static float SmoothStep(float edge0, float edge1, float x)
    {
        float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
        return t * t * (3f - 2f * t);
    }
}

public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: the same string gives the same number in every run.
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261u;
        foreach (char c in str) hash = unchecked((hash ^ c) * 16777619u);
        return unchecked((int)hash);
    }
}
