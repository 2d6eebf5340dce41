// Stands in for the game's object components and small services that the plug-in reads: Character,
// Player, SEMan, StatusEffect, Ship, IMonoUpdater, EnvMan, EnvSetup, WearNTear, EffectArea,
// Demister, ItemDrop, Inventory, ObjectDB, Localization, Container, MineRock, MineRock5, Pickable,
// Piece, Bed, Door, Vagon, TreeBase, Fireplace, Floating, WaterVolume, Menu, InventoryGui, ButtonSfx,
// Utils and Version.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class Character : MonoBehaviour
{
    public string m_name = "";
    private readonly SEMan m_seman = new SEMan();

    public SEMan GetSEMan() => m_seman;

    // Nobody stands on a ship in the stand-in.
    public Ship GetStandingOnShip() => null;

    public bool InWater()
    {
        Vector3 p = transform.position;
        return WorldGenerator.instance.GetHeight(p.x, p.z) < ZoneSystem.instance.m_waterLevel;
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
}

// No status effects act on anyone in the stand-in.
public class SEMan
{
    public bool HaveStatusAttribute(StatusEffect.StatusAttribute value) => false;
}

public class StatusEffect
{
    public enum StatusAttribute { SailingPower }
}

public interface IMonoUpdater { }

public class Ship : MonoBehaviour, IMonoUpdater
{
    public static readonly List<IMonoUpdater> Instances = new List<IMonoUpdater>();
    // Read by the plug-in by name; no ship here is made ready for the Ashlands' hot sea.
    internal bool m_ashlandsReady;

    // Nobody steers a ship in the stand-in.
    public static Ship GetLocalShip() => null;
}

public class EnvSetup
{
    public float m_windMin;
    public float m_windMax;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_windPeriodDuration;
    public EnvSetup m_environment = new EnvSetup();
    public EnvSetup GetCurrentEnvironment() => m_environment;
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }
    public MaterialType m_materialType;
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { PlayerBase = 1 }

    // The areas of the objects in loaded zones (ZoneSystem keeps the list up to date).
    public static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    // The areas of all the world's objects.
    internal static readonly List<EffectArea> s_placed = new List<EffectArea>();
    public Type m_type;
}

public class Demister : MonoBehaviour
{
    internal static readonly List<Demister> s_demisters = new List<Demister>();
    public ParticleSystemForceField m_forceField;
    public static List<Demister> GetDemisters() => s_demisters;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;

        // One item as a container stores it: its prefab name, then its stack.
        public static (string, ItemData) Load(ZPackage pkg, Version.Item version)
        {
            string name = pkg.ReadString();
            var item = new ItemData { m_stack = pkg.ReadInt() };
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (prefab != null) item.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            return (name, item);
        }
    }

    public ItemData m_itemData = new ItemData();
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    // A version, an item count, then the items as ItemData.Load reads them; at most width x height.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int version = pkg.ReadInt(), count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ItemDrop.ItemData item = ItemDrop.ItemData.Load(pkg, (Version.Item)version).Item2;
            if (m_inventory.Count < m_width * m_height) m_inventory.Add(item);
        }
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    internal readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();
    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject item) ? item : null;
}

// No translations: a $token comes back as the token.
public class Localization
{
    public static readonly Localization instance = new Localization();
    public string Localize(string text) => text.Replace("$", "");
}

public class Container : MonoBehaviour
{
    public string m_name = "";
    public int m_width = 3;
    public int m_height = 2;
}

public class MineRock : MonoBehaviour
{
    public float m_health = 2f;
    public GameObject m_areaRoot;
}

public class MineRock5 : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
public class Piece : MonoBehaviour { }
public class Bed : MonoBehaviour { }
public class Door : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class WaterVolume : MonoBehaviour { }

public class Fireplace : MonoBehaviour
{
    public bool m_infiniteFuel;
    public bool IsBurning() => m_infiniteFuel || GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f;
}

// The sea is flat at the world's water level.
public class Floating : MonoBehaviour
{
    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut) => ZoneSystem.instance.m_waterLevel;
}

public class Menu : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    public RectTransform m_container;
    public Button m_craftButton;
    public Button m_takeAllButton;
}

public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public class Version
{
    public enum Item { }

    public static string GetVersionString(bool includeMergeInfo = false) => "0.1.0-standin";
}
