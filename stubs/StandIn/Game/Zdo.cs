// Stands in for the game's networked-object store: ZDO (one object's prefab, place and typed values),
// ZDOID, ZDOMan (every ZDO by 64 m sector, the portal registry, the resumable prefab search),
// ZDOVars (value keys), ZNetScene (the prefab registry) and ZNetView (a scene object's ZDO).
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID
{
    public long m_userID;
    public uint m_id;
    public ZDOID(long userID, uint id) { m_userID = userID; m_id = id; }
    public override string ToString() => m_userID + ":" + m_id;
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly int m_prefab;
    private readonly Vector3 m_position;
    private readonly Quaternion m_rotation;
    // Values by key hash; a name key is its GetStableHashCode.
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID uid, int prefab, Vector3 position, Quaternion rotation)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_position = position;
        m_rotation = rotation;
    }

    public bool IsValid() => m_uid.m_id != 0;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;

    public void Set(int hash, object value) => m_values[hash] = value;
    public void Set(string name, object value) => Set(name.GetStableHashCode(), value);

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;

    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name.GetStableHashCode(), defaultValue);
}

public class ZDOMan
{
    // Sectors are the 64 m zones, from -Half to Half on each axis: past the world's 10 km edge.
    private const int Half = 164, Width = 2 * Half + 1;
    private const int SectorsPerStep = 4096;

    public static ZDOMan instance;
    private readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[Width * Width];
    private readonly Dictionary<ZoneSystem.SectorIndex, List<ZDO>> m_portalObjects = new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>();
    private readonly long m_sessionID;
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID) => m_sessionID = sessionID;

    internal ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), prefab, position, Quaternion.identity);
        Vector2i zone = ZoneSystem.GetZone(position);
        int sector = (Mathf.Clamp(zone.y, -Half, Half) + Half) * Width + Mathf.Clamp(zone.x, -Half, Half) + Half;
        (m_objectsBySector[sector] ??= new List<ZDO>()).Add(zdo);
        return zdo;
    }

    internal void AddPortal(ZDO zdo)
    {
        Vector2i zone = ZoneSystem.GetZone(zdo.GetPosition());
        var key = new ZoneSystem.SectorIndex(zone.x, zone.y);
        if (!m_portalObjects.TryGetValue(key, out List<ZDO> list)) m_portalObjects[key] = list = new List<ZDO>();
        list.Add(zdo);
    }

    // Adds the ZDOs of the prefab in the next SectorsPerStep sectors from index; true once every
    // sector has been searched.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        for (int end = Mathf.Min(index + SectorsPerStep, m_objectsBySector.Length); index < end; index++)
            if (m_objectsBySector[index] != null)
                foreach (ZDO zdo in m_objectsBySector[index])
                    if (zdo.GetPrefab() == hash) zdos.Add(zdo);
        return index >= m_objectsBySector.Length;
    }
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_timeOfDeath = "timeOfDeath".GetStableHashCode();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
}

public class ZNetView : MonoBehaviour
{
    internal ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
}
