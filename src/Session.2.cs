/*
 * Keeps the navigator's per-world state. Remembered stores obstacle boxes and terrain samples for
 * each 64 metre zone. It answers point and segment blocking queries through a 32 metre spatial
 * hash and saves and loads everything in one binary file. Session is driven by Tick: once a second
 * it checks whether the world changed, builds the location index a time-limited slice per call,
 * and keeps done marks in a DoneStore. On a client the location list comes from WorldSync. On a
 * host it is read from the game once the zone locations exist.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValheimNavigator
{
    internal sealed class PortalInfo
    {
        internal string Tag;
        internal string Id;
        internal float X;
        internal float Y;
        internal float Z;
    }

    // Obstacle boxes and ground samples per 64 metre zone, kept in a file between sessions. Each zone snapshot holds a lattice of 33 by 33 posts two metres apart.
    internal static class Remembered
    {
        /// <summary>
        /// 64 divided by Step gives 32 intervals, hence Side posts, and the last post of a zone
        /// lies on the first post of the next one.
        /// </summary>
        internal const float ZoneSize = 64f;
        internal const float Step = 2f;
        internal const int Side = 33;
        /// <summary>
        /// Vertical clearances used by Point and Crosses. Head and Knee bound the body's vertical
        /// reach, Body pads that reach by 0.3 m, and a box top at most StepUp above the floor can
        /// be stepped onto.
        /// </summary>
        internal const float Knee = 0.6f;
        internal const float Head = 1.8f;
        internal const float Body = 0.3f;
        internal const float StepUp = 1f;
        /// <summary>
        /// Edge of the spatial hash cells in BoxesByCell. It is independent of ZoneSize.
        /// </summary>
        private const float BoxCell = 32f;
        /// <summary>
        /// Written first by Save. Load refuses any other value.
        /// </summary>
        private const int FileVersion = 1;

        /// <summary>
        /// Derived from BoxesByZone by RebuildCells and never edited directly. A box is listed in
        /// every cell its bounding circle touches, so one box can sit in several lists.
        /// </summary>
        private static readonly Dictionary<long, List<Box>> BoxesByCell = new Dictionary<long, List<Box>>();
        /// <summary>
        /// The authoritative box set, grouped by Box.Zone. It is what Save writes.
        /// </summary>
        private static readonly Dictionary<long, List<Box>> BoxesByZone = new Dictionary<long, List<Box>>();
        private static readonly Dictionary<long, Snapshot> Snapshots = new Dictionary<long, Snapshot>();
        internal static int BoxCount;
        /// <summary>
        /// Incremented by Clear, RebuildCells and Store, so any change to boxes or snapshots raises
        /// it.
        /// </summary>
        internal static int Version;

        /// <summary>
        /// Height and Ground are row-major with index j * Side + i, i along X and j along Z.
        /// Revision is only compared for equality by HasSnapshot.
        /// </summary>
        internal sealed class Snapshot
        {
            internal uint Revision;
            internal float[] Height = new float[Side * Side];
            internal byte[] Ground = new byte[Side * Side];
        }

        /// <summary>
        /// A rectangle rotated in the XZ plane. Cos and Sin give its rotation, HalfX and HalfZ its
        /// half extents in its own frame, and Bottom to Top its vertical span.
        /// </summary>
        internal struct Box
        {
            internal float X;
            internal float Z;
            internal float Cos;
            internal float Sin;
            internal float HalfX;
            internal float HalfZ;
            internal float Bottom;
            internal float Top;
            internal long Zone;
        }

        internal static int SnapshotCount => Snapshots.Count;

        /// <summary>
        /// X goes into the high 32 bits. Z is cast to uint so a negative Z does not sign-extend
        /// over X. Key(1, -1) is 0x1_FFFFFFFF, and Ground and GridPoint undo it with (int)(key
        /// &gt;&gt; 32) and (int)(uint)key.
        /// </summary>
        internal static long Key(int x, int z)
        {
            return (long)x << 32 | (uint)z;
        }

        /// <summary>
        /// The half-zone offset centres zone 0 on the origin, so it spans [-32, 32). For example, x
        /// = 31.9 gives floor(63.9 / 64) = 0, x = 32 gives 1, and x = -32.1 gives -1.
        /// </summary>
        internal static long ZoneOf(float x, float z)
        {
            return Key((int)Math.Floor((x + ZoneSize / 2f) / ZoneSize), (int)Math.Floor((z + ZoneSize / 2f) / ZoneSize));
        }

        internal static void Clear()
        {
            BoxesByCell.Clear();
            BoxesByZone.Clear();
            Snapshots.Clear();
            BoxCount = 0;
            Version++;
        }

        /// <summary>
        /// Every zone in zonesRead is emptied first, so a zone that was read but yielded no boxes
        /// ends up with none. Each new box is then appended to the list of its own Zone field, and
        /// the whole cell index is rebuilt from scratch.
        /// </summary>
        internal static void ReplaceBoxes(ICollection<long> zonesRead, List<Box> boxes)
        {
            foreach (long zone in zonesRead)
            {
                BoxesByZone.Remove(zone);
            }
            foreach (Box box in boxes)
            {
                if (!BoxesByZone.TryGetValue(box.Zone, out List<Box> list))
                {
                    BoxesByZone[box.Zone] = list = new List<Box>();
                }
                list.Add(box);
            }
            RebuildCells();
        }

        /// <summary>
        /// Covers each box by the circle of its half-diagonal. For a box at X=30, Z=5 with HalfX=3
        /// and HalfZ=4, the radius is 5. That gives X cells floor(25/32)=0 to floor(35/32)=1 and Z
        /// cells 0 to 0, so the box goes into cells (0,0) and (1,0).
        /// </summary>
        private static void RebuildCells()
        {
            BoxesByCell.Clear();
            BoxCount = 0;
            foreach (List<Box> zone in BoxesByZone.Values)
            {
                foreach (Box box in zone)
                {
                    BoxCount++;
                    float radius = (float)Math.Sqrt(box.HalfX * box.HalfX + box.HalfZ * box.HalfZ);
                    int minX = (int)Math.Floor((box.X - radius) / BoxCell);
                    int maxX = (int)Math.Floor((box.X + radius) / BoxCell);
                    int minZ = (int)Math.Floor((box.Z - radius) / BoxCell);
                    int maxZ = (int)Math.Floor((box.Z + radius) / BoxCell);
                    for (int cz = minZ; cz <= maxZ; cz++)
                    {
                        for (int cx = minX; cx <= maxX; cx++)
                        {
                            long key = Key(cx, cz);
                            if (!BoxesByCell.TryGetValue(key, out List<Box> cell))
                            {
                                BoxesByCell[key] = cell = new List<Box>();
                            }
                            cell.Add(box);
                        }
                    }
                }
            }
            Version++;
        }

        /// <summary>
        /// Rotates the offset into the box frame and then does an axis-aligned half-extent test.
        /// Points exactly on an edge count as inside.
        /// </summary>
        private static bool Inside(Box box, float x, float z)
        {
            float dx = x - box.X;
            float dz = z - box.Z;
            return Math.Abs(dx * box.Cos + dz * box.Sin) <= box.HalfX && Math.Abs(-dx * box.Sin + dz * box.Cos) <= box.HalfZ;
        }

        /// <summary>
        /// Only the single cell holding the point is searched; every box that could contain it is
        /// registered there. With floor 10, only boxes with Bottom below 12.1 and Top above 10.3
        /// count. If the highest such top is 10.8, top becomes 10.8 and the point is walkable. If
        /// it is 12, blocked is set. The method returns false when no relevant box covers the
        /// point, leaving top at floor.
        /// </summary>
        internal static bool Point(float x, float z, float floor, out float top, out bool blocked)
        {
            top = floor;
            blocked = false;
            if (BoxCount == 0 || !BoxesByCell.TryGetValue(Key((int)Math.Floor(x / BoxCell), (int)Math.Floor(z / BoxCell)), out List<Box> cell))
            {
                return false;
            }
            bool hit = false;
            float highest = float.MinValue;
            foreach (Box box in cell)
            {
                if (Inside(box, x, z) && box.Bottom < floor + Head + Body && box.Top > floor + Knee - Body)
                {
                    hit = true;
                    highest = Math.Max(highest, box.Top);
                }
            }
            if (!hit)
            {
                return false;
            }
            if (highest - floor <= StepUp)
            {
                top = highest;
            }
            else
            {
                blocked = true;
            }
            return true;
        }

        /// <summary>
        /// Scans every cell of the segment's bounding rectangle. A box spanning several cells may
        /// be tested more than once, which does not change the result. The vertical filter is built
        /// from the lower and higher of the two floors. Boxes a walker could step onto, with a top
        /// no more than StepUp above the lower floor, never block.
        /// </summary>
        internal static bool Crosses(float ax, float az, float floorA, float bx, float bz, float floorB)
        {
            if (BoxCount == 0)
            {
                return false;
            }
            float low = Math.Min(floorA, floorB);
            float high = Math.Max(floorA, floorB);
            int minX = (int)Math.Floor(Math.Min(ax, bx) / BoxCell);
            int maxX = (int)Math.Floor(Math.Max(ax, bx) / BoxCell);
            int minZ = (int)Math.Floor(Math.Min(az, bz) / BoxCell);
            int maxZ = (int)Math.Floor(Math.Max(az, bz) / BoxCell);
            for (int cz = minZ; cz <= maxZ; cz++)
            {
                for (int cx = minX; cx <= maxX; cx++)
                {
                    if (!BoxesByCell.TryGetValue(Key(cx, cz), out List<Box> cell))
                    {
                        continue;
                    }
                    foreach (Box box in cell)
                    {
                        if (box.Bottom < high + Head && box.Top > low + Knee && box.Top - low > StepUp && SegmentHits(box, ax, az, bx, bz))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Moves both endpoints into the box frame, then clips the segment parameter t from [0, 1]
        /// against the X slab and then the Z slab. The second Clip starts from the range the first
        /// one left, and &amp;&amp; skips it once the first has emptied the range.
        /// </summary>
        private static bool SegmentHits(Box box, float ax, float az, float bx, float bz)
        {
            float startX = (ax - box.X) * box.Cos + (az - box.Z) * box.Sin;
            float startZ = -(ax - box.X) * box.Sin + (az - box.Z) * box.Cos;
            float endX = (bx - box.X) * box.Cos + (bz - box.Z) * box.Sin;
            float endZ = -(bx - box.X) * box.Sin + (bz - box.Z) * box.Cos;
            float t0 = 0f;
            float t1 = 1f;
            return Clip(-box.HalfX, box.HalfX, startX, endX - startX, ref t0, ref t1) && Clip(-box.HalfZ, box.HalfZ, startZ, endZ - startZ, ref t0, ref t1);
        }

        /// <summary>
        /// A segment parallel to the slab, with delta near zero, hits only if it already lies
        /// between min and max. Otherwise enter and leave are the t values at the two slab faces,
        /// swapped when delta is negative. For min -1, max 1, start -3 and delta 4, enter is 0.5
        /// and leave is 1, so the range becomes [0.5, 1] and the result is true.
        /// </summary>
        private static bool Clip(float min, float max, float start, float delta, ref float t0, ref float t1)
        {
            if (Math.Abs(delta) < 1e-06f)
            {
                return start >= min && start <= max;
            }
            float enter = (min - start) / delta;
            float leave = (max - start) / delta;
            if (enter > leave)
            {
                float swap = enter;
                enter = leave;
                leave = swap;
            }
            t0 = Math.Max(t0, enter);
            t1 = Math.Min(t1, leave);
            return t0 <= t1;
        }

        /// <summary>
        /// True only when the stored snapshot carries the same revision, letting a caller skip
        /// re-sampling an unchanged zone.
        /// </summary>
        internal static bool HasSnapshot(long zone, uint revision)
        {
            return Snapshots.TryGetValue(zone, out Snapshot snapshot) && snapshot.Revision == revision;
        }

        /// <summary>
        /// Replaces any existing snapshot for the zone and keeps the caller's object by reference.
        /// </summary>
        internal static void Store(long zone, Snapshot snapshot)
        {
            Snapshots[zone] = snapshot;
            Version++;
        }

        /// <summary>
        /// fx and fz count posts from the zone's low corner, zoneX * 64 - 32. ix is clamped to Side
        /// - 2 so that at + 1 and at + Side stay inside the array, and height is bilinear over the
        /// four posts. Ground comes from the nearest post. Math.Round rounds halves to even, so x =
        /// 5 in zone 0 gives fx = 18.5, ix = 18 with tx = 0.5, and nx = 18. It returns false with
        /// zeros when the zone has no snapshot.
        /// </summary>
        internal static bool Ground(float x, float z, out float height, out int ground)
        {
            height = 0f;
            ground = 0;
            long zone = ZoneOf(x, z);
            if (!Snapshots.TryGetValue(zone, out Snapshot snapshot))
            {
                return false;
            }
            int zoneX = (int)(zone >> 32);
            int zoneZ = (int)(uint)zone;
            float fx = (x - (zoneX * ZoneSize - ZoneSize / 2f)) / Step;
            float fz = (z - (zoneZ * ZoneSize - ZoneSize / 2f)) / Step;
            int ix = Math.Max(0, Math.Min(Side - 2, (int)Math.Floor(fx)));
            int iz = Math.Max(0, Math.Min(Side - 2, (int)Math.Floor(fz)));
            float tx = Math.Max(0f, Math.Min(1f, fx - ix));
            float tz = Math.Max(0f, Math.Min(1f, fz - iz));
            int at = iz * Side + ix;
            height = (snapshot.Height[at] * (1f - tx) + snapshot.Height[at + 1] * tx) * (1f - tz)
                + (snapshot.Height[at + Side] * (1f - tx) + snapshot.Height[at + Side + 1] * tx) * tz;
            int nx = Math.Max(0, Math.Min(Side - 1, (int)Math.Round(fx)));
            int nz = Math.Max(0, Math.Min(Side - 1, (int)Math.Round(fz)));
            ground = snapshot.Ground[nz * Side + nx];
            return true;
        }

        /// <summary>
        /// The inverse of Ground's indexing. Post (0, 0) is the zone's low corner, and post 32
        /// lands exactly on the next zone's post 0.
        /// </summary>
        internal static void GridPoint(long zone, int i, int j, out float x, out float z)
        {
            int zoneX = (int)(zone >> 32);
            int zoneZ = (int)(uint)zone;
            x = zoneX * ZoneSize - ZoneSize / 2f + i * Step;
            z = zoneZ * ZoneSize - ZoneSize / 2f + j * Step;
        }

        /// <summary>
        /// The whole file is written to a .tmp sibling first, and the old file is only deleted
        /// after the writer is closed. A failure while writing therefore leaves the previous file
        /// in place. Box.Zone is not written, because Load restores it from the enclosing zone key.
        /// </summary>
        internal static void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            using (BinaryWriter writer = new BinaryWriter(File.Create(temp)))
            {
                writer.Write(FileVersion);
                writer.Write(BoxesByZone.Count);
                foreach (KeyValuePair<long, List<Box>> zone in BoxesByZone)
                {
                    writer.Write(zone.Key);
                    writer.Write(zone.Value.Count);
                    foreach (Box box in zone.Value)
                    {
                        writer.Write(box.X);
                        writer.Write(box.Z);
                        writer.Write(box.Cos);
                        writer.Write(box.Sin);
                        writer.Write(box.HalfX);
                        writer.Write(box.HalfZ);
                        writer.Write(box.Bottom);
                        writer.Write(box.Top);
                    }
                }
                writer.Write(Snapshots.Count);
                foreach (KeyValuePair<long, Snapshot> pair in Snapshots)
                {
                    writer.Write(pair.Key);
                    writer.Write(pair.Value.Revision);
                    foreach (float value in pair.Value.Height)
                    {
                        writer.Write(value);
                    }
                    // Writes the raw Side * Side bytes without a length prefix, matching the fixed
                    // ReadBytes in Load.
                    writer.Write(pair.Value.Ground);
                }
            }
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(temp, path);
        }

        /// <summary>
        /// Clear runs before any check, so a missing file or a file of another version leaves
        /// everything empty and returns false. The read order must mirror Save field for field.
        /// </summary>
        internal static bool Load(string path)
        {
            Clear();
            if (!File.Exists(path))
            {
                return false;
            }
            using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
            {
                if (reader.ReadInt32() != FileVersion)
                {
                    return false;
                }
                int zones = reader.ReadInt32();
                for (int z = 0; z < zones; z++)
                {
                    long zone = reader.ReadInt64();
                    int count = reader.ReadInt32();
                    List<Box> boxes = new List<Box>(count);
                    for (int i = 0; i < count; i++)
                    {
                        boxes.Add(new Box
                        {
                            X = reader.ReadSingle(),
                            Z = reader.ReadSingle(),
                            Cos = reader.ReadSingle(),
                            Sin = reader.ReadSingle(),
                            HalfX = reader.ReadSingle(),
                            HalfZ = reader.ReadSingle(),
                            Bottom = reader.ReadSingle(),
                            Top = reader.ReadSingle(),
                            Zone = zone
                        });
                    }
                    BoxesByZone[zone] = boxes;
                }
                int snapshots = reader.ReadInt32();
                for (int s = 0; s < snapshots; s++)
                {
                    long zone = reader.ReadInt64();
                    Snapshot snapshot = new Snapshot { Revision = reader.ReadUInt32() };
                    for (int i = 0; i < snapshot.Height.Length; i++)
                    {
                        snapshot.Height[i] = reader.ReadSingle();
                    }
                    snapshot.Ground = reader.ReadBytes(Side * Side);
                    Snapshots[zone] = snapshot;
                }
            }
            // Boxes were loaded straight into BoxesByZone, so the cell index and BoxCount only
            // exist after this rebuild.
            RebuildCells();
            return true;
        }
    }

    internal static class Session
    {
        /// <summary>
        /// Non-null exactly while an index build is in progress. Building reads it and Slice
        /// advances it.
        /// </summary>
        private static IndexBuilder _builder;
        private static string _world;
        /// <summary>
        /// Compared by reference in Poll, so a new ZoneSystem instance counts as a world change
        /// even when name and UID match.
        /// </summary>
        private static ZoneSystem _zone;
        private static long _uid;
        /// <summary>
        /// Path of a done file keyed by world name only. It is set only when the UID is nonzero,
        /// the UID-keyed file is missing and the name-keyed file exists, and it is consumed once by
        /// Finish.
        /// </summary>
        private static string _legacy;
        private const float PollSeconds = 1f;
        private static float _poll;
        private static float _arrival;
        private static int _slices;
        /// <summary>
        /// Stays null until a build finishes, and Ready is defined by it.
        /// </summary>
        internal static List<Entry> Entries;
        internal static double BuildMilliseconds;
        internal static double WorstSliceMilliseconds;
        internal static Dictionary<string, KindData> Kinds = new Dictionary<string, KindData>();
        internal static List<string> Unclassified = new List<string>();
        internal static DoneStore Store;
        internal static Found Last;
        internal static Entry LastDone;
        internal static string Problem;
        /// <summary>
        /// Raised on world change, on a finished build, after a legacy import and when a client
        /// drops its index.
        /// </summary>
        internal static int Version;
        /// <summary>
        /// Keys of kinds the player has searched with Find. AutoMark only looks at these kinds.
        /// </summary>
        internal static readonly HashSet<string> Tracked = new HashSet<string>();
        /// <summary>
        /// LocationIndex.Signature taken when a host build starts. EnsureFresh rebuilds when the
        /// live signature differs.
        /// </summary>
        private static string _signature = "";
        /// <summary>
        /// Set to -1 by Reset, so the first client poll acts on any other WorldSync.Version.
        /// </summary>
        private static int _remoteVersion = -1;
        /// <summary>
        /// Bound lazily through AccessTools to Minimap.IsExplored and cached after the first
        /// lookup.
        /// </summary>
        private static System.Func<Minimap, Vector3, bool> _explored;

        internal static bool Ready => Entries != null;
        internal static bool Active => _zone != null;
        /// <summary>
        /// Readiness wins over building, which wins over Problem; the last text is the fallback.
        /// </summary>
        internal static string Status => Ready ? "World search is ready." : Building ? "Building the location list." : (Problem ?? "Load a world first.");

        internal static bool Building => _builder != null;

        /// <summary>
        /// Nothing runs and no timer advances while the plugin is disabled. A pending build
        /// advances one slice per call, Poll runs once per PollSeconds, and auto-marking runs at
        /// the ArrivalSeconds interval. Timers reset to zero instead of carrying the remainder.
        /// </summary>
        internal static void Tick(float dt)
        {
            if (!Plugin.Enabled.Value)
            {
                return;
            }
            if (_builder != null)
            {
                Slice();
            }
            _poll += dt;
            if (_poll >= PollSeconds)
            {
                _poll = 0f;
                Poll();
            }
            _arrival += dt;
            if (_arrival >= Settings.ArrivalSeconds.Value)
            {
                _arrival = 0f;
                if (Settings.AutoMark.Value)
                {
                    int marked = AutoMark(Plugin.AutoMarkMeters.Value);
                    if (marked > 0 && Plugin.LogCounters.Value)
                    {
                        Plugin.Log.LogInfo("auto mark, " + string.Format("{0} locations done", marked));
                    }
                }
            }
        }

        private static void Poll()
        {
            ZoneSystem zone = ZoneSystem.instance;
            if (zone == null)
            {
                // Returning to the main menu does not reload the plugin, so the next world would otherwise inherit the previous world's state.
                if (Ready || Building || _world != null)
                {
                    Panel.Find?.WorldChanged();
                    Reset();
                    Navigator.Clear();
                    Portals.Forget();
                    KnownWorld.Forget();
                }
                return;
            }
            if (Player.m_localPlayer == null)
            {
                return;
            }
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "";
            long uid = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            // A world is identified by ZoneSystem instance, UID and name together. When a previous
            // world existed its dependents are cleared first, and a fresh DoneStore is opened for
            // the new UID.
            if (!ReferenceEquals(zone, _zone) || uid != _uid || world != _world)
            {
                if (_zone != null)
                {
                    Panel.Find?.WorldChanged();
                    Navigator.Clear();
                    Portals.Forget();
                    KnownWorld.Forget();
                }
                Reset();
                _zone = zone;
                _world = world;
                _uid = uid;
                string folder = Path.Combine(Paths.ConfigPath, "ValheimNavigator");
                string file = DoneStore.FileFor(folder, world, uid);
                Store = new DoneStore(file);
                _legacy = uid != 0L && !File.Exists(file) && File.Exists(DoneStore.FileFor(folder, world)) ? DoneStore.FileFor(folder, world) : null;
                Version++;
            }
            // Clients never build from their own game data. They rebuild only when the sync
            // version changes. They use the synced list if it belongs to this world's UID and
            // otherwise drop any index. Problem always mirrors WorldSync.Status.
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                if (WorldSync.Version != _remoteVersion)
                {
                    _remoteVersion = WorldSync.Version;
                    if (WorldSync.World == uid && WorldSync.Locations != null)
                    {
                        Begin(WorldSync.Locations);
                    }
                    else if (Ready || Building)
                    {
                        Entries = null;
                        Kinds = new Dictionary<string, KindData>();
                        _builder = null;
                        Version++;
                    }
                }
                Problem = WorldSync.Status;
                return;
            }
            // A host builds once per world. Later rebuilds come through EnsureFresh.
            if (Ready || Building)
            {
                return;
            }
            if (!zone.LocationsGenerated)
            {
                Problem = "World locations are still being generated. Pins and manual routes are available.";
                return;
            }
            // Reached only when neither Ready nor Building holds. If Start fails, the next poll, a
            // second later, tries again.
            Start(world, zone);
        }

        /// <summary>
        /// Clearing _world, _zone and _uid makes the next Poll treat the current world as new.
        /// </summary>
        private static void Reset()
        {
            Entries = null;
            Kinds = new Dictionary<string, KindData>();
            _builder = null;
            _signature = "";
            _world = null;
            _zone = null;
            _uid = 0L;
            _remoteVersion = -1;
            Store = null;
            Last = null;
            LastDone = null;
            Tracked.Clear();
            Problem = null;
        }

        private static void Start(string world, ZoneSystem zone)
        {
            // A null list sets Problem and leaves no builder, so Poll keeps retrying.
            List<Raw> raw = LocationIndex.FromGame();
            if (raw == null)
            {
                Problem = "World locations are not available. Pins and manual routes are available.";
                return;
            }
            _world = world;
            _zone = zone;
            _signature = LocationIndex.Signature();
            Begin(raw);
        }

        /// <summary>
        /// Existing Entries stay usable until Finish replaces them. Only the timing counters start
        /// over.
        /// </summary>
        private static void Begin(List<Raw> raw)
        {
            _builder = new IndexBuilder(raw);
            BuildMilliseconds = 0;
            WorstSliceMilliseconds = 0;
            _slices = 0;
        }

        /// <summary>
        /// One Step per call with the configured budget. The measured time feeds the total and
        /// worst-slice figures logged by Finish.
        /// </summary>
        private static void Slice()
        {
            Stopwatch watch = Stopwatch.StartNew();
            _builder.Step(Settings.SliceMilliseconds.Value);
            double ms = watch.Elapsed.TotalMilliseconds;
            BuildMilliseconds += ms;
            _slices++;
            if (ms > WorstSliceMilliseconds)
            {
                WorstSliceMilliseconds = ms;
            }
            if (_builder.Finished)
            {
                Finish();
            }
        }

        private static void Finish()
        {
            List<Entry> entries = _builder.Entries;
            // The legacy import runs before done flags are copied, so the imported marks show up
            // in this same pass.
            if (_legacy != null)
            {
                int took = Store.ImportLegacy(_legacy, entries);
                if (took > 0)
                {
                    Plugin.Log.LogInfo("done marks taken over from the old world name file, " + took + " locations");
                }
                _legacy = null;
            }
            foreach (Entry entry in entries)
            {
                // Each entry's flag is taken from the store, and each done entry adds one to its
                // Group's Done count.
                entry.Done = Store.Contains(entry);
                if (entry.Done)
                {
                    entry.Group.Done++;
                }
            }
            Unclassified = new List<string>(_builder.Other);
            Unclassified.Sort(StringComparer.Ordinal);
            Kinds = _builder.Kinds;
            Settings.BindKinds(Kinds.Values);
            Entries = entries;
            _builder = null;
            Problem = null;
            // Last and LastDone are cleared because they point at entries of the replaced index.
            Last = null;
            LastDone = null;
            Version++;
            if (Plugin.LogCounters.Value)
            {
                Plugin.Log.LogInfo("index ready, " + string.Format("{0} locations in {1} kinds, {2} slices, {3:F1} ms in all, worst slice {4:F2} ms, {5} prefabs without a category", entries.Count, Kinds.Count, _slices, BuildMilliseconds, WorstSliceMilliseconds, Unclassified.Count));
            }
        }

        // The world can gain or lose locations while it is loaded.
        internal static void EnsureFresh()
        {
            // On clients, freshness is whatever the synced data says, so only a poll is needed.
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                Poll();
                return;
            }
            if (Building)
            {
                return;
            }
            if (!Ready)
            {
                Poll();
                return;
            }
            ZoneSystem zone = ZoneSystem.instance;
            // A changed signature starts a new build while the current Entries keep serving until
            // it finishes.
            if (zone != null && LocationIndex.Signature() != _signature)
            {
                Start(_world, zone);
            }
        }

        /// <summary>
        /// Finish always clears _builder, so the loop body runs once. It steps with an unlimited
        /// budget and then finishes. Timing figures are not updated on this path.
        /// </summary>
        internal static bool BuildNow()
        {
            EnsureFresh();
            if (Building)
            {
                while (_builder != null)
                {
                    _builder.Step(double.MaxValue);
                    Finish();
                }
            }
            return Ready;
        }

        /// <summary>
        /// Needs a ready index, a store and a nonzero UID. After importing it recounts Done for
        /// every kind from the store, so counts match even for entries the import did not touch.
        /// </summary>
        internal static int ImportLegacy()
        {
            if (!Ready || Store == null || _uid == 0L)
            {
                return 0;
            }
            string file = DoneStore.FileFor(Path.Combine(Paths.ConfigPath, "ValheimNavigator"), _world);
            int took = Store.ImportLegacy(file, Entries);
            foreach (KindData kind in Kinds.Values)
            {
                kind.Done = 0;
                foreach (Entry entry in kind.Items)
                {
                    entry.Done = Store.Contains(entry);
                    if (entry.Done)
                    {
                        kind.Done++;
                    }
                }
            }
            Version++;
            Layers.Dirty();
            return took;
        }

        internal static Vector3? PlayerPosition()
        {
            Player player = Player.m_localPlayer;
            return player != null ? new Vector3?(player.transform.position) : null;
        }

        /// <summary>
        /// Without a minimap every location counts as explored, so nothing is filtered out.
        /// </summary>
        private static bool Explored(Entry entry)
        {
            Minimap map = Minimap.instance;
            if (map == null)
            {
                return true;
            }
            if (_explored == null)
            {
                _explored = AccessTools.MethodDelegate<System.Func<Minimap, Vector3, bool>>(AccessTools.Method(typeof(Minimap), "IsExplored"));
            }
            return _explored(map, new Vector3(entry.X, entry.Y, entry.Z));
        }

        /// <summary>
        /// With no local player, Last is cleared and nothing is tracked. Otherwise the kind joins
        /// Tracked for auto-marking. Unexplored entries are excluded only when the setting does not
        /// include them, and the result is remembered in Last.
        /// </summary>
        internal static Found Find(KindData kind)
        {
            Vector3? player = PlayerPosition();
            if (player == null)
            {
                Last = null;
                return null;
            }
            Tracked.Add(kind.Key);
            Func<Entry, bool> excluded = Settings.IncludeUnexplored.Value ? null : (Func<Entry, bool>)(entry => !Explored(entry));
            Last = Nearest.Find(kind.Items, player.Value.x, player.Value.z, excluded);
            return Last;
        }

        /// <summary>
        /// The store decides whether the mark takes. Flags, layers and the group count change only
        /// when it reports success, which keeps the counts in step with the store.
        /// </summary>
        internal static bool Mark(Entry entry)
        {
            if (Store == null || !Store.Mark(entry))
            {
                return false;
            }
            entry.Done = true;
            Layers.Dirty();
            entry.Group.Done++;
            return true;
        }

        internal static bool Unmark(Entry entry)
        {
            if (Store == null || !Store.Unmark(entry))
            {
                return false;
            }
            entry.Done = false;
            Layers.Dirty();
            entry.Group.Done--;
            return true;
        }

        /// <summary>
        /// LastDone is set only when the mark succeeded, but the next search in the same group runs
        /// either way.
        /// </summary>
        internal static Found MarkDoneAndNext()
        {
            if (Last == null)
            {
                return null;
            }
            Entry done = Last.Entry;
            if (Mark(done))
            {
                LastDone = done;
            }
            return Find(done.Group);
        }

        /// <summary>
        /// Holds a single step of undo. LastDone is cleared even if the store refuses the unmark,
        /// and true means only that something was remembered.
        /// </summary>
        internal static bool Undo()
        {
            if (LastDone == null)
            {
                return false;
            }
            Unmark(LastDone);
            LastDone = null;
            return true;
        }

        // The current location is cleared too, so the caption never shows a done location as target.
        internal static int Reset(KindData kind)
        {
            // Store is used without a null check, so this needs a world to be loaded. Every entry
            // of the kind is cleared locally whatever count the store reports.
            Last = null;
            int cleared = Store.Reset(kind.Items);
            foreach (Entry entry in kind.Items)
            {
                entry.Done = false;
            }
            kind.Done = 0;
            Layers.Dirty();
            return cleared;
        }

        // Marks done everything of the enabled kinds within a given distance of a point.
        internal static int MarkNear(float x, float z, float meters)
        {
            if (!Ready || Store == null || meters <= 0f)
            {
                return 0;
            }
            // Squared distances avoid a square root, and the bound is inclusive. With 10 metres,
            // an entry 6 by 8 metres away has 100 <= 100 and is marked.
            float limit = meters * meters;
            int marked = 0;
            foreach (KindData kind in Kinds.Values)
            {
                if (!Settings.AutoMarkFor(kind.Category))
                {
                    continue;
                }
                foreach (Entry entry in kind.Items)
                {
                    if (entry.Done)
                    {
                        continue;
                    }
                    float dx = entry.X - x;
                    float dz = entry.Z - z;
                    if (dx * dx + dz * dz <= limit && Mark(entry))
                    {
                        marked++;
                    }
                }
            }
            return marked;
        }

        /// <summary>
        /// Works like MarkNear around the player but only over Tracked kinds. Tracked keys missing
        /// from the current Kinds, for example after a rebuild, are skipped.
        /// </summary>
        internal static int AutoMark(float meters)
        {
            Vector3? player = PlayerPosition();
            if (player == null || !Ready || Store == null || meters <= 0f || Tracked.Count == 0)
            {
                return 0;
            }
            float limit = meters * meters;
            int marked = 0;
            foreach (string key in Tracked)
            {
                if (!Kinds.TryGetValue(key, out KindData kind) || !Settings.AutoMarkFor(kind.Category))
                {
                    continue;
                }
                List<Entry> items = kind.Items;
                for (int i = 0; i < items.Count; i++)
                {
                    Entry entry = items[i];
                    if (entry.Done)
                    {
                        continue;
                    }
                    float dx = entry.X - player.Value.x;
                    float dz = entry.Z - player.Value.z;
                    if (dx * dx + dz * dz <= limit && Mark(entry))
                    {
                        marked++;
                    }
                }
            }
            return marked;
        }
    }
}
