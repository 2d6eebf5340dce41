// Stands in for the game's saved world: reads a world file (below) and fills the game's objects from
// it (locations, ZDOs with their prefabs and scene objects, pins, keys).
//
// World file format (plain text, one item per line, words separated by spaces, '#' starts a comment).
// x and z are world metres (the world is the game's normal 10 km radius, centred on 0, 0); an object
// stands on the ground there (a ship on the water). A "name" (last field) may hold spaces.
//   name <world name>                     uid <number>        seed <number>       genversion <number>
//   water <height>                        the sea level (default 30)
//   map <texture size> <metres per pixel> the map textures (default 512 48: 24.6 km across)
//   time <seconds>                        the game clock at load (default 0)
//   wind <period s> <min> <max>           the wind's period and the environment's wind range (default: none)
//   island <Biome> <x> <z> <radius> <peak>
//       Land rises from the coast at <radius> to <peak> metres above the water in the middle, and a
//       shelf falls from the coast to the sea floor (40 m below the water). A point within an
//       island's radius has its biome (Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands,
//       AshLands, DeepNorth); else Ocean.
//       Sea near an AshLands island (within twice its radius) is hot.
//   lava <x> <z> <radius>                 lava on AshLands land: 1 in the middle, falling to 0 at the radius
//   location <prefab> <x> <z> <placed 0|1> [unique]
//       A location instance; its kind (one per prefab) takes the biome of its first instance and is
//       unique if any of its lines says so. Placed ones (and any in a zone the player loads) have a
//       LocationProxy object.
//   shaping <prefab> <level radius> <level offset> <smooth radius> <smooth power>
//       The location prefab carries a TerrainModifier (levels if level radius > 0, smooths if
//       smooth radius > 0).
//   edit <x> <z> <radius> <raise> [paved]
//       A player's terrain edit: the zone vertices (2 m apart) within radius of x, z are raised by
//       <raise> metres (lowered if negative, left if 0) and paved if so given.
//   portal <x> <z> <tag>                  prefab portal_wood
//   tombstone <x> <z> <died, game seconds> <owner>    prefab Player_tombstone
//   pin <x> <z> <saved 0|1> <name>        a map pin
//   ship <prefab> <x> <z>                 a ship (3 m beam, 10 m long, 1 m draft) on the water
//   bed <prefab> <x> <z> <creator id> <owner>
//   tamed <prefab> <x> <z> <name>         a tamed creature
//   chest <prefab> <x> <z> <creator id> [<item>:<count> ...]
//   ore <prefab> <x> <z> rock|rock5|pickable <areas mined>
//       rock: a MineRock of 4 areas, rock5: a MineRock5 of 4 areas; pickable: 1 = picked.
//   searock <prefab> <x> <z>              an 8 x 6 x 8 m rock
//   piece <prefab> <x> <z> <creator id> <Material> [size <w> <h> <d>] [base <radius>]
//       A player-built piece (default 2 x 2 x 2 m) of Wood, Stone, Iron, HardWood, Marble, Ashstone
//       or Ancient; base adds a player-base area of that radius.
//   demister <x> <z> <radius>             a mist clearing
//   explored <x> <z> <radius> [shared]    map area explored at load (shared: by others, at a cartography table)
//   key <global key>                      e.g. defeated_eikthyr
//   player <x> <z> <name>                 the local player (not on a dedicated server)
//   prefab <object line>                  only the prefab of the line's object, none placed (the game
//       knows every prefab, also of kinds that a world holds none of)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

public class WorldFile
{
    public class Island
    {
        public Heightmap.Biome Biome;
        public float X, Z, Radius, Peak;
    }

    public class Edit
    {
        public float X, Z, Radius, Raise;
        public Color? Paint;
    }

    // Containers store their items this way from this data version on.
    private const int ItemsVersion = 108;

    public string Path;
    public string Name = "";
    public long Uid;
    public int Seed, GenVersion;
    public float WaterLevel = 30f;
    public int TextureSize = 512;
    public float PixelSize = 48f;
    public double Time;
    public float WindPeriod, WindMin, WindMax;
    public Vector3? PlayerPosition;
    public string PlayerName = "";
    public readonly List<Island> Islands = new List<Island>();
    public readonly List<Edit> Edits = new List<Edit>();
    public readonly List<(float X, float Z, float Radius)> Lava = new List<(float, float, float)>();
    private readonly Dictionary<string, string[]> m_shapings = new Dictionary<string, string[]>();
    private readonly List<(int line, string[] words)> m_lines = new List<(int, string[])>();
    private static bool s_prefabOnly;

    public static WorldFile Read(string path)
    {
        var file = new WorldFile { Path = path };
        string[] lines = File.ReadAllLines(path);
        for (int i = 0; i < lines.Length; i++)
        {
            int comment = lines[i].IndexOf('#');
            string[] words = (comment >= 0 ? lines[i].Substring(0, comment) : lines[i]).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            int line = i + 1;
            if (words.Length > 0) file.Run(line, words, w => file.Header(line, w));
        }
        return file;
    }

    private void Run(int line, string[] words, Action<string[]> action)
    {
        try { action(words); }
        catch (Exception e) { throw new FormatException(Path + ":" + line + ": " + e.Message, e); }
    }

    private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static string Rest(string[] words, int from) => string.Join(" ", words, from, words.Length - from);

    private static float Ground(float x, float z) => WorldGenerator.instance.GetHeight(x, z);

    private void Header(int line, string[] w)
    {
        switch (w[0])
        {
            case "name": Name = Rest(w, 1); break;
            case "uid": Uid = long.Parse(w[1], CultureInfo.InvariantCulture); break;
            case "seed": Seed = int.Parse(w[1], CultureInfo.InvariantCulture); break;
            case "genversion": GenVersion = int.Parse(w[1], CultureInfo.InvariantCulture); break;
            case "water": WaterLevel = F(w[1]); break;
            case "map": TextureSize = int.Parse(w[1], CultureInfo.InvariantCulture); PixelSize = F(w[2]); break;
            case "time": Time = double.Parse(w[1], CultureInfo.InvariantCulture); break;
            case "wind": WindPeriod = F(w[1]); WindMin = F(w[2]); WindMax = F(w[3]); break;
            case "island":
                Islands.Add(new Island { Biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), w[1]), X = F(w[2]), Z = F(w[3]), Radius = F(w[4]), Peak = F(w[5]) });
                break;
            case "shaping": m_shapings[w[1]] = w; break;
            case "lava": Lava.Add((F(w[1]), F(w[2]), F(w[3]))); break;
            case "edit":
                Edits.Add(new Edit { X = F(w[1]), Z = F(w[2]), Radius = F(w[3]), Raise = F(w[4]), Paint = w.Length < 6 ? (Color?)null
                    : w[5] == "paved" ? new Color(0f, 0f, 1f, 0f) : throw new FormatException("an edit's paint is paved, not '" + w[5] + "'") });
                break;
            case "player": PlayerPosition = new Vector3(F(w[1]), 0f, F(w[2])); PlayerName = Rest(w, 3); break;
            default: m_lines.Add((line, w)); break;
        }
    }

    // Fills the game's objects from every line that is not a header line. The world's managers, the
    // map and the player exist by now.
    internal void Populate()
    {
        foreach ((int line, string[] words) in m_lines) Run(line, words, Build);
    }

    private void Build(string[] w)
    {
        ZDO zdo;
        switch (w[0])
        {
            case "location": Location(w[1], F(w[2]), F(w[3]), w[4] == "1", w.Length > 5 && w[5] == "unique"); break;
            case "portal":
                zdo = Place("portal_wood", F(w[1]), F(w[2]), Ground(F(w[1]), F(w[2])), go => { });
                zdo.Set("tag", Rest(w, 3));
                ZDOMan.instance.AddPortal(zdo);
                break;
            case "tombstone":
                zdo = Place("Player_tombstone", F(w[1]), F(w[2]), Ground(F(w[1]), F(w[2])), go => { Chest(go, "Tombstone", 8, 4); Box(go, new Vector3(0f, 0.5f, 0f), new Vector3(1f, 1f, 0.5f)); });
                zdo.Set(ZDOVars.s_timeOfDeath, (long)(double.Parse(w[3], CultureInfo.InvariantCulture) * TimeSpan.TicksPerSecond));
                zdo.Set(ZDOVars.s_ownerName, Rest(w, 4));
                break;
            case "pin":
                if (Minimap.instance != null) Minimap.instance.AddPin(new Vector3(F(w[1]), Ground(F(w[1]), F(w[2])), F(w[2])), Minimap.PinType.Icon0, Rest(w, 4), w[3] == "1", false);
                break;
            case "ship":
                Place(w[1], F(w[2]), F(w[3]), ZoneSystem.instance.m_waterLevel, go =>
                {
                    go.AddComponent<Ship>();
                    go.AddComponent<Rigidbody>();
                    Box(go, Vector3.zero, new Vector3(3f, 2f, 10f));
                });
                break;
            case "bed":
                zdo = Place(w[1], F(w[2]), F(w[3]), Ground(F(w[2]), F(w[3])), go => { go.AddComponent<Bed>(); Built(go, WearNTear.MaterialType.Wood, new Vector3(1f, 0.5f, 2f)); });
                zdo.Set(ZDOVars.s_creator, long.Parse(w[4], CultureInfo.InvariantCulture));
                zdo.Set(ZDOVars.s_ownerName, Rest(w, 5));
                break;
            case "tamed":
                zdo = Place(w[1], F(w[2]), F(w[3]), Ground(F(w[2]), F(w[3])), go => go.AddComponent<Character>().m_name = w[1]);
                zdo.Set("tamed", true);
                zdo.Set("TamedName", Rest(w, 4));
                break;
            case "chest":
                zdo = Place(w[1], F(w[2]), F(w[3]), Ground(F(w[2]), F(w[3])), go => { Chest(go, "Chest", 5, 2); Built(go, WearNTear.MaterialType.Wood, new Vector3(1.5f, 1f, 1f)); });
                zdo.Set(ZDOVars.s_creator, long.Parse(w[4], CultureInfo.InvariantCulture));
                zdo.Set("items", Items(w, 5));
                break;
            case "ore": Ore(w[1], F(w[2]), F(w[3]), w[4], int.Parse(w[5], CultureInfo.InvariantCulture)); break;
            case "searock":
                Place(w[1], F(w[2]), F(w[3]), Ground(F(w[2]), F(w[3])), go => Box(go, new Vector3(0f, 3f, 0f), new Vector3(8f, 6f, 8f)));
                break;
            case "piece": Piece(w); break;
            case "prefab":
                s_prefabOnly = true;
                try { Build(w[1..]); }
                finally { s_prefabOnly = false; }
                break;
            case "demister":
                Place("Demister", F(w[1]), F(w[2]), Ground(F(w[1]), F(w[2])), go =>
                {
                    Demister demister = go.AddComponent<Demister>();
                    demister.m_forceField = go.AddComponent<ParticleSystemForceField>();
                    demister.m_forceField.endRange = F(w[3]);
                });
                break;
            case "explored":
                if (Minimap.instance != null) Minimap.instance.Explore(new Vector3(F(w[1]), 0f, F(w[2])), F(w[3]), w.Length > 4 && w[4] == "shared");
                break;
            case "key": ZoneSystem.instance.m_globalKeys.Add(w[1]); break;
            default: throw new FormatException("unknown line kind '" + w[0] + "'");
        }
    }

    private void Location(string prefab, float x, float z, bool placed, bool unique)
    {
        ZoneSystem zones = ZoneSystem.instance;
        ZoneSystem.ZoneLocation kind = zones.m_locations.Find(l => l.m_prefabName == prefab);
        if (kind == null)
        {
            var asset = new GameObject(prefab);
            asset.transform.SetParent(StandInGame.s_prefabs, false);
            if (m_shapings.TryGetValue(prefab, out string[] s))
            {
                var shape = new GameObject("TerrainModifier");
                shape.transform.SetParent(asset.transform, false);
                TerrainModifier modifier = shape.AddComponent<TerrainModifier>();
                modifier.m_levelRadius = F(s[2]);
                modifier.m_level = modifier.m_levelRadius > 0f;
                modifier.m_levelOffset = F(s[3]);
                modifier.m_smoothRadius = F(s[4]);
                modifier.m_smooth = modifier.m_smoothRadius > 0f;
                modifier.m_smoothPower = F(s[5]);
            }
            kind = new ZoneSystem.ZoneLocation { m_prefabName = prefab, m_prefab = new SoftReference<GameObject>(prefab, asset), m_biome = WorldGenerator.instance.GetBiome(x, z) };
            zones.m_locations.Add(kind);
        }
        kind.m_unique |= unique;
        var instance = new ZoneSystem.LocationInstance { m_location = kind, m_position = new Vector3(x, Ground(x, z), z), m_placed = placed };
        zones.m_locationInstances.Add(instance);
        if (placed) Proxy(instance);
    }

    // The object that marks a placed location: its prefab hash under s_location. A location whose
    // prefab shapes the ground shapes the loaded ground from now on.
    internal static void Proxy(ZoneSystem.LocationInstance location)
    {
        Vector3 p = location.m_position;
        Place("LocationProxy", p.x, p.z, p.y, go => { }).Set(ZDOVars.s_location, location.m_location.m_prefabName.GetStableHashCode());
        TerrainModifier shaping = StandInGame.s_prefabs.Find(location.m_location.m_prefabName)?.gameObject.GetComponentInChildren<TerrainModifier>(true);
        if (shaping != null) Heightmap.s_shaping = new List<(Vector3, TerrainModifier)>(Heightmap.s_shaping) { (p, shaping) }.ToArray();
    }

    private static void Ore(string prefab, float x, float z, string kind, int mined)
    {
        if (kind != "rock" && kind != "rock5" && kind != "pickable") throw new FormatException("ore is rock, rock5 or pickable, not '" + kind + "'");
        ZDO zdo = Place(prefab, x, z, Ground(x, z), go =>
        {
            if (kind == "pickable") go.AddComponent<Pickable>();
            else if (kind == "rock5") { go.AddComponent<MineRock5>(); Box(go, new Vector3(0f, 1.5f, 0f), new Vector3(4f, 3f, 4f)); }
            else
            {
                MineRock rock = go.AddComponent<MineRock>();
                rock.m_health = 50f;
                rock.m_areaRoot = new GameObject("areas");
                rock.m_areaRoot.transform.SetParent(go.transform, false);
                for (int i = 0; i < 4; i++)
                {
                    var area = new GameObject("area" + i);
                    area.transform.SetParent(rock.m_areaRoot.transform, false);
                    area.transform.localPosition = new Vector3(i % 2 * 2f - 1f, 0f, i / 2 * 2f - 1f);
                    Box(area, new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 2f));
                }
            }
        });
        if (kind == "pickable") zdo.Set(ZDOVars.s_picked, mined > 0);
        else if (kind == "rock") for (int i = 0; i < mined; i++) zdo.Set("Health" + i, 0f);
        else
        {
            var health = new ZPackage();
            health.Write(4);
            for (int i = 0; i < 4; i++) health.Write(i < mined ? 0f : 50f);
            zdo.Set(ZDOVars.s_health, health.GetBase64());
        }
    }

    private static void Piece(string[] w)
    {
        var material = (WearNTear.MaterialType)Enum.Parse(typeof(WearNTear.MaterialType), w[5]);
        var size = new Vector3(2f, 2f, 2f);
        float area = 0f;
        for (int i = 6; i < w.Length; i++)
        {
            if (w[i] == "size") { size = new Vector3(F(w[i + 1]), F(w[i + 2]), F(w[i + 3])); i += 3; }
            else if (w[i] == "base") area = F(w[++i]);
            else throw new FormatException("a piece takes size or base, not '" + w[i] + "'");
        }
        ZDO zdo = Place(w[1], F(w[2]), F(w[3]), Ground(F(w[2]), F(w[3])), go =>
        {
            Built(go, material, size);
            if (area <= 0f) return;
            var playerBase = new GameObject("PlayerBase");
            playerBase.transform.SetParent(go.transform, false);
            SphereCollider sphere = playerBase.AddComponent<SphereCollider>();
            sphere.isTrigger = true;
            sphere.radius = area;
            playerBase.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
        });
        zdo.Set(ZDOVars.s_creator, long.Parse(w[4], CultureInfo.InvariantCulture));
    }

    // Container data as the game stores it: a version, the item count, then each item's name and stack.
    // Each item gets an ObjectDB prefab whose name is a $token.
    private static string Items(string[] w, int from)
    {
        var package = new ZPackage();
        package.Write(ItemsVersion);
        package.Write((ushort)(w.Length - from));
        for (int i = from; i < w.Length; i++)
        {
            string[] item = w[i].Split(':');
            if (ObjectDB.instance.GetItemPrefab(item[0]) == null)
            {
                var prefab = new GameObject(item[0]);
                prefab.transform.SetParent(StandInGame.s_prefabs, false);
                prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$" + item[0];
                ObjectDB.instance.m_itemByHash[item[0].GetStableHashCode()] = prefab;
            }
            package.Write(item[0]);
            package.Write(int.Parse(item[1], CultureInfo.InvariantCulture));
        }
        return package.GetBase64();
    }

    private static void Chest(GameObject go, string name, int width, int height)
    {
        Container container = go.AddComponent<Container>();
        container.m_name = name;
        container.m_width = width;
        container.m_height = height;
    }

    private static void Built(GameObject go, WearNTear.MaterialType material, Vector3 size)
    {
        go.AddComponent<Piece>();
        go.AddComponent<WearNTear>().m_materialType = material;
        Box(go, new Vector3(0f, size.y / 2f, 0f), size);
    }

    private static void Box(GameObject go, Vector3 centre, Vector3 size)
    {
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = centre;
        box.size = size;
    }

    // A ZDO of the prefab at the point, the prefab (built by build the first time the name is met,
    // kept inactive in ZNetScene), and its object in the scene; for a prefab line only the prefab, and a
    // ZDO that is in no world.
    private static ZDO Place(string prefab, float x, float z, float y, Action<GameObject> build)
    {
        int hash = prefab.GetStableHashCode();
        if (ZNetScene.instance.GetPrefab(hash) == null)
        {
            GameObject made = Make(prefab, build);
            made.transform.SetParent(StandInGame.s_prefabs, false);
            ZNetScene.instance.m_namedPrefabs[hash] = made;
        }
        if (s_prefabOnly) return new ZDO(default, hash, new Vector3(x, y, z), Quaternion.identity);
        ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, y, z), hash);
        GameObject instance = Make(prefab + "(Clone)", build);
        instance.transform.SetParent(StandInGame.s_world, false);
        instance.transform.position = zdo.GetPosition();
        instance.GetComponent<ZNetView>().m_zdo = zdo;
        if (instance.GetComponent<Ship>() != null) Ship.Instances.Add(instance.GetComponent<Ship>());
        EffectArea.s_placed.AddRange(instance.GetComponentsInChildren<EffectArea>(true));
        Demister.s_demisters.AddRange(instance.GetComponentsInChildren<Demister>(true));
        return zdo;
    }

    private static GameObject Make(string name, Action<GameObject> build)
    {
        var go = new GameObject(name);
        go.AddComponent<ZNetView>();
        build(go);
        return go;
    }
}
