using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace ValheimNavigator
{
    internal static class Remembered
    {
        internal const byte Floor = 1, Stair = 2, Roof = 3, Open = 4;
        private const float Buried = 0.3f;

        /// <summary>
        /// One zone's grid, stored row by row: cell (i, j) is at j * Side + i.
        /// </summary>
        internal sealed class Snapshot { 
            // the g*g heights of the zone's grid.

            internal uint Revision;
            internal float[] Height = new float[(Side) * (Side)];
           
            // the ground kind at each grid cell; 0 where there is nothing to note.
            internal byte[] Ground = new byte[((Side) * (Side))];
        }

        // A zone is 64m, and its snapshot covers it with cells 2m apart.
        internal const float ZoneSize = 64f, Step = 2f;
        /// <summary>
        /// 33 points 2m apart span exactly 64m, so neighbouring zones share their edge line.
        /// </summary>
        internal const int Side = 33;  // the grid, a side: ±32m around the zone's centre

        internal const float Knee = 0.6f, Head = 1.8f, Body = 0.3f, StepUp = 1f;

        // the side of a lookup cell boxes and hulls are filed under
        private const float BoxCell = 32f;

        internal static int BoxCount;
        internal static int Version; // bumped on every change, so an observer knows its copy has expired

        /// <summary>
        /// These volatile lookups are built whole and then swapped in, never edited after they are
        /// published, so readers take the reference once and use it unlocked.
        /// </summary>
        private static volatile Dictionary<long, List<Box>> BoxesByCell = new Dictionary<long, List<Box>>();

        private const float DeckMargin = 0.7f;

        static readonly Dictionary<long, List<Box>> BoxesByZone = new Dictionary<long, List<Box>>();
        static readonly Dictionary<long, Snapshot> Snapshots = new Dictionary<long, Snapshot>();
        static volatile Dictionary<long, float[]> Tops = new Dictionary<long, float[]>();
        static volatile Dictionary<long, int> ZoneHashes = new Dictionary<long, int>();
        static volatile Dictionary<long, ulong> WalkHashes = new Dictionary<long, ulong>();
        static readonly object Gate = new object();
        static readonly Dictionary<long, int> TopsBoxes = new Dictionary<long, int>();
        static volatile Shape[] Shapes = new Shape[0];
        static readonly Dictionary<long, List<Huge>> HugeByZone = new Dictionary<long, List<Huge>>();
        static volatile Dictionary<long, List<Huge>> HugeByCell = new Dictionary<long, List<Huge>>();
        /// <summary>
        /// The boxes-only part, kept so snapshots, hulls and tops can be joined again without
        /// rehashing every box.
        /// </summary>
        static Dictionary<long, ulong> _walkBoxHashes = new Dictionary<long, ulong>();

        /// <summary>
        /// Load also reads 2 to 4: below 3 boxes carry no Walk or Ground and stay 0, below 4 there
        /// are no tops, below 5 no shapes or hulls.
        /// </summary>
        const int FileVersion = 5; // v5 adds hull shapes and the structures atop them

        internal static int ZoneHash(int zx, int zz)
        {
            // 0 for a zone with no boxes.
            return ZoneHashes.TryGetValue(Key(zx, zz), out int h) ? h : 0;
        }

        // What a path crosses, as a number: the remembered boxes of a zone, its snapshot's ground,
        // the hulls over it and its terrain tops. A path computed last stays good while they all read the same.
        internal static ulong WalkHash(int zx, int zz)
        {
            return WalkHashes.TryGetValue(Key(zx, zz), out ulong h) ? h : 0ul;
        }

        // The zones any remembered input sits in: exactly where new input can change a route, so a
        // path avoids testing every remembered zone against itself.
        internal static System.Collections.Generic.ICollection<long> WalkKeys()
        {
            // The keys of the map as published; it isn't edited afterwards, so the collection
            // doesn't change under the caller.
            return WalkHashes.Keys;
        }

        internal static int SnapshotCount => Snapshots.Count;

        /// <summary>
        /// x fills the high 32 bits and z the low 32 as unsigned, so a negative z can't sign-extend
        /// over x: Key(1, -1) is 0x00000001_FFFFFFFF. Read back with (int)(key &gt;&gt; 32) for x
        /// and (int)(uint)key for z. Both 64m zones and 32m lookup cells use this packing, so their
        /// keys must not be mixed.
        /// </summary>
        internal static long Key(int x, int z) => ((long)x << 32) | (uint)z;

        // The zone a position is in: zones are 64m wide and centred on multiples of 64.
        internal static long ZoneOf(float x, float z)
            => Key((int)Math.Floor((x + BoxCell) / ZoneSize), (int)Math.Floor((z + BoxCell) / ZoneSize));

        // Drop everything remembered.
        internal static void Clear()
        {
            lock (Gate)
            {
                BoxesByCell = new Dictionary<long, List<Box>>();
                BoxesByZone.Clear();
                Snapshots.Clear();
                Tops = new Dictionary<long, float[]>();
                WalkHashes = new Dictionary<long, ulong>();
                TopsBoxes.Clear();
                HugeByZone.Clear();
                HugeByCell = new Dictionary<long, List<Huge>>();
                Shapes = new Shape[0];
                _walkBoxHashes = new Dictionary<long, ulong>();
                BoxCount = 0;
                Version++;
            }
        }

        // The zone is an observation: a newer one replaces its boxes rather than adding to them, so a
        // prop that's gone, or a zone rebuilt differently, doesn't still fence the route off. The lookups
        // are swapped in whole, so a read during this sees either the old copy or the new - hence no lock
        // on the read path.
        internal static void ReplaceBoxes(ICollection<long> zonesRead, List<Box> boxes)
        {
            lock (Gate)
            {
                // Every zone read loses its old boxes even if none arrive for it, so a zone seen
                // empty ends up empty. A box is filed under its own Zone, which may lie outside
                // zonesRead.
                foreach (long z in zonesRead) BoxesByZone.Remove(z);
                foreach (Box box in boxes)
                {
                    if (!BoxesByZone.TryGetValue(box.Zone, out List<Box> list))
                        BoxesByZone[box.Zone] = list = new List<Box>();
                    list.Add(box);
                }
                RebuildCells();
            }
        }

        // Fill in a zone's boxes on a worker, so the caller never waits on it.
        internal static void ReplaceBoxesLater(ICollection<long> zonesRead, List<Box> boxes)
        {
            // Copies are taken here, on the caller's thread, so the caller may reuse its lists at
            // once.
            List<long> zones = new List<long>(zonesRead);
            List<Box> copy = new List<Box>(boxes);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { ReplaceBoxes(zones, copy); } catch (Exception) { }
            });
        }

        private static void RebuildCells()
        {
            var cells = new Dictionary<long, List<Box>>();
            int count = 0;
            var hashes = new Dictionary<long, int>();
            foreach (var pair in BoxesByZone)
            {
                int h = 17;
                // Each box's term is added, not chained, so the zone hash doesn't depend on box
                // order; unchecked lets the sum wrap.
                foreach (Box b in pair.Value)
                    h = unchecked(h + (((((b.X.GetHashCode() * 31 + b.Z.GetHashCode()) * 31
                        + b.Top.GetHashCode()) * 31 + b.Walk) * 397) + 1));
                hashes[pair.Key] = h;
            }
            ZoneHashes = hashes;
            RebuildWalkHashes();
            foreach (List<Box> zone in BoxesByZone.Values)
            {
                foreach (Box b in zone)
                {
                    count++;
                    // The half-diagonal bounds the box whatever its turn, so it is filed in every
                    // 32m cell it could touch. E.g. HalfX 3, HalfZ 4 gives reach 5, and a box at
                    // X=30 lands in cells 0 and 1 (25/32 and 35/32). Any box a segment or point
                    // meets is therefore in a cell the lookup visits.
                    float reach = (float)Math.Sqrt(b.HalfX * b.HalfX + b.HalfZ * b.HalfZ);
                    int x0 = (int)Math.Floor((b.X - reach) / BoxCell);
                    int x1 = (int)Math.Floor((b.X + reach) / BoxCell);
                    int z0 = (int)Math.Floor((b.Z - reach) / BoxCell);
                    int z1 = (int)Math.Floor((b.Z + reach) / BoxCell);
                    for (int cz = z0; cz <= z1; cz++)
                        for (int cx = x0; cx <= x1; cx++)
                        {
                            long k = Key(cx, cz);
                            if (!cells.TryGetValue(k, out List<Box> list))
                                cells[k] = list = new List<Box>();
                            list.Add(b);
                        }
                }
            }
            BoxesByCell = cells;
            // Each box is counted once, however many cells it is filed in.
            BoxCount = count;
            Version++;
        }

        static ulong Mix(ulong h, ulong v)
        {
            // FNV-1a over the eight bytes of v, low byte first; 1099511628211 is its 64-bit prime
            // and 1469598103934665603 its offset basis.
            for (int i = 0; i < 8; i++) { h = (h ^ (v & 0xFF)) * 1099511628211ul; v >>= 8; }
            return h;
        }

        // The remembered geometry a path is threaded through. Unordered on purpose - coverage is
        // about presence, not order, so the same boxes read the same whatever order they came in.
        static void RebuildWalkHashes()
        {
            var hashes = new Dictionary<long, ulong>();
            foreach (var pair in BoxesByZone)
            {
                ulong h = 0;
                foreach (Box b in pair.Value)
                {
                    // Boxes with no walk kind leave the route hash alone; a zone holding only
                    // those gets no entry.
                    if (b.Walk == 0) continue;
                    h += Mix(Mix(Mix(1469598103934665603ul, (ulong)(BitConverter.DoubleToInt64Bits(b.X) ^ BitConverter.DoubleToInt64Bits(b.Z))),
                        (ulong)BitConverter.DoubleToInt64Bits(b.Top)), (ulong)((b.Walk << 8) | b.Ground));
                }
                if (h != 0) hashes[pair.Key] = h;
            }
            _walkBoxHashes = hashes;
            JoinWalkHashes();
        }

        static void JoinWalkHashes()
        {
            var hashes = new Dictionary<long, ulong>(_walkBoxHashes);
            foreach (var pair in Snapshots)
            {
                ulong h = 0;
                for (int i = 0; i < pair.Value.Ground.Length; i++)
                    if (pair.Value.Ground[i] != 0)
                    {
                        // A snapshot whose ground is all 0 adds nothing and gives its zone no
                        // entry of its own.
                        if (h == 0) h = 1469598103934665603ul;
                        h = Mix(h, (ulong)((i << 8) | pair.Value.Ground[i]));
                    }
                if (h != 0)
                    hashes[pair.Key] = hashes.TryGetValue(pair.Key, out ulong x) ? Mix(x, h) : h;
            }
            foreach (var zone in HugeByZone.Values)
                foreach (Huge hu in zone)
                {
                    ulong hh = Mix(Mix(Mix(1469598103934665603ul, (ulong)BitConverter.DoubleToInt64Bits(hu.X)),
                        (ulong)BitConverter.DoubleToInt64Bits(hu.Z)), (ulong)BitConverter.DoubleToInt64Bits(hu.Y) ^ (ulong)hu.Shape);
                    long lo = ZoneOf(hu.X - hu.Reach, hu.Z - hu.Reach), hi = ZoneOf(hu.X + hu.Reach, hu.Z + hu.Reach);
                    // The low half of a zone key is the z index and the high half the x index, so
                    // this outer loop walks z and the inner one x; Key(zz, zx) puts them back
                    // x-first. Each hull's hash is added to every zone its reach square overlaps,
                    // and since it is a sum the order of hulls doesn't matter.
                    for (int zx = (int)(uint)lo; zx <= (int)(uint)hi; zx++)
                        for (int zz = (int)(lo >> 32); zz <= (int)(hi >> 32); zz++)
                        {
                            long k = Key(zz, zx);
                            hashes[k] = hashes.TryGetValue(k, out ulong x) ? x + hh : hh;
                        }
                }
            foreach (var pr in Tops)
            {
                // Unlike snapshots, a zone with tops always gets an entry, even if every cell is
                // NaN.
                ulong h = 1469598103934665603ul;
                for (int i = 0; i < pr.Value.Length; i++)
                    if (!float.IsNaN(pr.Value[i])) h = Mix(Mix(h, (ulong)i), (ulong)BitConverter.DoubleToInt64Bits(pr.Value[i]));
                hashes[pr.Key] = hashes.TryGetValue(pr.Key, out ulong x2) ? Mix(x2, h) : h;
            }
            WalkHashes = hashes;
        }

        internal static bool TopsCurrent(long zone)
        {
            // Tops count as current only while the zone's boxes still hash as they did when the
            // tops were stored; a box replacement changes ZoneHash and marks them stale.
            return Tops.ContainsKey(zone) && TopsBoxes.TryGetValue(zone, out int h)
                && h == (ZoneHashes.TryGetValue(zone, out int x) ? x : 0);
        }

        internal static void StoreTops(long zone, float[] tops)
        {
            lock (Gate)
            {
                // The box hash is recorded even when the tops are unchanged, so TopsCurrent turns
                // true again without republishing Tops or bumping Version.
                TopsBoxes[zone] = ZoneHashes.TryGetValue(zone, out int h) ? h : 0;
                if (Tops.TryGetValue(zone, out float[] old) && Same(old, tops)) return; // nothing changed - the answer stands
                // Copied, not edited in place, so a reader holding the old Tops keeps a whole map.
                var map = new Dictionary<long, float[]>(Tops);
                map[zone] = tops;
                Tops = map;
                JoinWalkHashes();
                Version++;
            }
        }

        static bool Same(float[] a, float[] b)
        {
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i] && !(float.IsNaN(a[i]) && float.IsNaN(b[i]))) return false;
            return true;
        }

        internal static bool RockTop(float x, float z, out float top)
        {
            top = 0f;
            var tops = Tops; long zone = ZoneOf(x, z);
            // Hull tops are consulted only when the zone has no terrain tops at all; a NaN cell in
            // a zone that has them returns false.
            if (!tops.TryGetValue(zone, out float[] t)) return HugeTop(x, z, out top);
            int zx = (int)(zone >> 32), zz = (int)(uint)zone;
            // The nearest grid cell, clamped to the zone's edge. E.g. in zone 0, x = 2.9 gives
            // (2.9 + 32) / 2 = 17.45, so column 17.
            int i = Math.Max(0, Math.Min(Side - 1, (int)Math.Round((x - (zx * ZoneSize - BoxCell)) / Step)));
            int j = Math.Max(0, Math.Min(Side - 1, (int)Math.Round((z - (zz * ZoneSize - BoxCell)) / Step)));
            top = t[j * Side + i];
            return !float.IsNaN(top);
        }

        internal static int ShapeIndex(string name) { var s = Shapes; for (int i = 0; i < s.Length; i++) if (s[i].Name == name) return i; return -1; }

        internal static int AddShape(Shape shape)
        {
            lock (Gate)
            {
                // Appended on a copy, so an index handed out stays valid until Clear or Load
                // replaces the array. Names aren't checked, and ShapeIndex finds the first match.
                var s = new Shape[Shapes.Length + 1];
                Array.Copy(Shapes, s, Shapes.Length);
                s[s.Length - 1] = shape;
                Shapes = s;
                return s.Length - 1;
            }
        }

        internal static float ShapeReach(int index)
        {
            // E.g. MinX -5, W 8 gives 5; MinZ -2, H 10 gives 8; reach is √89 ≈ 9.43 grid units,
            // before any hull's scale.
            var s = Shapes[index];
            // the farthest corner of the shape's grid from its pivot
            float x = Math.Max(Math.Abs(s.MinX), Math.Abs(s.MinX + s.W));
            float z = Math.Max(Math.Abs(s.MinZ), Math.Abs(s.MinZ + s.H));
            return (float)Math.Sqrt(x * x + z * z);
        }

        // Off a worker, the way boxes are.
        internal static void ReplaceHugeLater(ICollection<long> zonesRead, List<Huge> huge)
        {
            List<long> zones = new List<long>(zonesRead);
            List<Huge> copy = new List<Huge>(huge);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    lock (Gate)
                    {
                        foreach (long z in zones) HugeByZone.Remove(z);
                        foreach (Huge x in copy)
                        {
                            if (!HugeByZone.TryGetValue(x.Zone, out List<Huge> list))
                                HugeByZone[x.Zone] = list = new List<Huge>();
                            list.Add(x);
                        }
                        RebuildHuge();
                        JoinWalkHashes(); // the hints change with the hulls, and the path with them
                        Version++;
                    }
                } catch (Exception) { }
            });
        }

        static void RebuildHuge()
        {
            var cells = new Dictionary<long, List<Huge>>();
            foreach (var zone in HugeByZone.Values)
                foreach (Huge hu in zone)
                {
                    int x0 = (int)Math.Floor((hu.X - hu.Reach) / BoxCell), x1 = (int)Math.Floor((hu.X + hu.Reach) / BoxCell);
                    int z0 = (int)Math.Floor((hu.Z - hu.Reach) / BoxCell), z1 = (int)Math.Floor((hu.Z + hu.Reach) / BoxCell);
                    for (int cz = z0; cz <= z1; cz++)
                        for (int cx = x0; cx <= x1; cx++)
                        {
                            long k = Key(cx, cz);
                            if (!cells.TryGetValue(k, out List<Huge> list)) cells[k] = list = new List<Huge>();
                            list.Add(hu);
                        }
                }
            HugeByCell = cells;
        }

        internal static int ShapeCount => Shapes.Length;

        // The hull top at a point: the point is turned into each hull's own shape grid, so nothing is
        // rasterised in the world. The highest hull there wins.
        private static bool HugeTop(float x, float z, out float top)
        {
            top = float.MinValue;
            var cells = HugeByCell; var shapes = Shapes;
            if (cells.Count == 0 || !cells.TryGetValue(Key((int)Math.Floor(x / BoxCell), (int)Math.Floor(z / BoxCell)), out List<Huge> list)) return false;
            foreach (Huge hu in list)
            {
                // A hull whose shape index isn't in the current array is passed over.
                if (hu.Shape < 0 || hu.Shape >= shapes.Length) continue;
                var sh = shapes[hu.Shape];
                float dx = x - hu.X, dz = z - hu.Z;
                // The world offset is turned into the hull's axes and divided by its scale, giving
                // a position in shape-grid units. The nearest cell is taken, and a point off the
                // grid misses this hull.
                float lx = (dx * hu.Cos + dz * hu.Sin) / hu.SX, lz = (-dx * hu.Sin + dz * hu.Cos) / hu.SZ;
                int i = (int)Math.Round(lx - sh.MinX), j = (int)Math.Round(lz - sh.MinZ);
                if (i < 0 || j < 0 || i >= sh.W || j >= sh.H) continue;
                float t = sh.Top[j * sh.W + i];
                // max over the hulls, so a tall one isn't hidden by a short one
                if (!float.IsNaN(t)) top = Math.Max(top, hu.Y + t * hu.SY);
            }
            return top > float.MinValue;
        }

        internal static bool Surface(float x, float z, float floor, bool wet, out float top, out int ground)
        {
            top = floor; ground = 0;
            var cells = BoxesByCell;
            if (BoxCount == 0 || !cells.TryGetValue(Key((int)Math.Floor(x / BoxCell), (int)Math.Floor(z / BoxCell)), out List<Box> cell)) return false;

            bool found = false, stair = false; float best = float.MaxValue;
            foreach (Box b in cell)
            {
                if (b.Walk == Open || b.Walk == 0) continue; // open framework isn't a thing to stand on, and no walkability -> not a deck
                // On water the box is widened by DeckMargin on every side.
                if (!Inside(b, x, z, wet ? DeckMargin : 0f)) continue;
                bool isStair = b.Walk == Stair;
                float mid = (b.Bottom + b.Top) / 2f;
                // A stair's deck never sits below the walker's floor, so it rises to meet them; a
                // roof counts at its mid-height, everything else at its top.
                float deck = isStair ? Math.Max(mid, floor) : b.Walk == Roof ? mid : b.Top;
                // A floor this far below is a basement's, and one this high above dry land is overhead,
                // not a deck to stand on; on the water there is no land to measure against.
                // (A stair can run any way by construction.)
                if (!isStair && (deck < floor - Body || (!wet && deck - floor >= Head + Body))) continue;
                // A stair beats any floor.
                if (stair && !isStair) continue;
                // Once a stair is held, floors are skipped; the first stair replaces a held floor
                // whatever its height; among boxes of one kind the lowest deck wins.
                if (!found || isStair != stair || deck < best) { best = deck; ground = b.Ground; found = true; stair = isStair; }
            }
            if (found) top = best;
            return found;
        }

        private static bool Inside(Box box, float x, float z, float margin = 0f)
        {
            float dx = x - box.X, dz = z - box.Z;
            return Math.Abs(dx * box.Cos + dz * box.Sin) <= box.HalfX + margin
                && Math.Abs(-dx * box.Sin + dz * box.Cos) <= box.HalfZ + margin;
        }

        // The highest box at the foot, bar what's overhead or low enough to pass under. If it's a step up,
        // that's its top, and the caller walks up it; otherwise something stands in the way.
        internal static bool Point(float x, float z, float floor, out float top, out bool blocked)
        {
            top = floor; blocked = false;
            var cells = BoxesByCell;
            if (BoxCount == 0 || !cells.TryGetValue(Key((int)Math.Floor(x / BoxCell), (int)Math.Floor(z / BoxCell)), out List<Box> cell)) return false;

            bool found = false;
            float high = float.MinValue;
            foreach (Box b in cell)
            {
                if (!Inside(b, x, z)) continue;
                // Every box counts here, whatever its Walk, as long as it isn't wholly overhead or
                // low enough to step over.
                if (b.Bottom >= floor + Head + Body) continue;           // something ABOVE your head - under a deck
                if (b.Top <= floor + Knee - Body) continue;   // low framework your legs clear - not a shelf
                found = true; if (b.Top > high) high = b.Top;
            }
            if (!found) return false;
            // Floor 0: a highest top of 0.8 is stepped onto, one of 1.5 blocks. True with blocked
            // set means something is there and can't be mounted.
            if (high - floor <= StepUp) top = high; else blocked = true;
            return true;
        }

        internal static bool Crosses(float ax, float az, float floorA, float bx, float bz, float floorB)
        {
            var cells = BoxesByCell;
            if (BoxCount == 0) return false;
            float lo = Math.Min(floorA, floorB), hi = Math.Max(floorA, floorB);
            bool onTerrain = RockTop(ax, az, out _) || RockTop(bx, bz, out _);
            int x0 = (int)Math.Floor(Math.Min(ax, bx) / BoxCell), x1 = (int)Math.Floor(Math.Max(ax, bx) / BoxCell);
            int z0 = (int)Math.Floor(Math.Min(az, bz) / BoxCell), z1 = (int)Math.Floor(Math.Max(az, bz) / BoxCell);
            // The cells covering the segment's bounding rectangle; a box filed in several of them
            // may be tested more than once, which doesn't change the answer.
            for (int cz = z0; cz <= z1; cz++)
                for (int cx = x0; cx <= x1; cx++)
                    if (cells.TryGetValue(Key(cx, cz), out List<Box> cell))
                        foreach (Box b in cell)
                        {
                            // Where either end has a terrain top, boxes with no walk kind don't
                            // block.
                            if (onTerrain && b.Walk == 0) continue;
                            if (b.Walk == Stair || b.Walk == Roof || b.Walk == Open) continue; // they're what you stand on, or climb - blocking them stranded the route on every one it touched
                            if (b.Bottom >= hi + Head) continue;                  // overhead, above the higher end of the segment
                            if (b.Top <= lo + Knee) continue;                  // low framework the legs clear
                            if (b.Top - lo <= StepUp) continue;      // a kerb or step you could mount - only what actually stops you counts
                            if (SegmentHits(b, ax, az, bx, bz)) return true;
                        }
            return false;
        }

        // Clip the segment against the box's own rectangle, in the box's own axes.
        private static bool SegmentHits(Box box, float ax, float az, float bx, float bz)
        {
            float sax = (ax - box.X) * box.Cos + (az - box.Z) * box.Sin;
            float saz = -(ax - box.X) * box.Sin + (az - box.Z) * box.Cos;
            float sbx = (bx - box.X) * box.Cos + (bz - box.Z) * box.Sin;
            float sbz = -(bx - box.X) * box.Sin + (bz - box.Z) * box.Cos;

            float t0 = 0f, t1 = 1f;
            return Clip(-box.HalfX, box.HalfX, sax, sbx - sax, ref t0, ref t1)
                && Clip(-box.HalfZ, box.HalfZ, saz, sbz - saz, ref t0, ref t1);
        }

        private static bool Clip(float min, float max, float start, float delta, ref float t0, ref float t1)
        {
            // A segment parallel to this axis hits only if it already lies within the slab.
            if (Math.Abs(delta) < 1e-6f) return start >= min && start <= max;
            float a = (min - start) / delta, b = (max - start) / delta;
            if (a > b) { float tmp = a; a = b; b = tmp; }
            t0 = Math.Max(t0, a);
            t1 = Math.Min(t1, b);
            // The parameter range inside the box narrows across both axes; a segment wholly inside
            // the box counts as a hit.
            return t0 <= t1;
        }

        internal static bool HasSnapshot(long zone, uint revision)
        {
            return Snapshots.TryGetValue(zone, out Snapshot s) && s.Revision == revision;
        }

        internal static void Store(long zone, Snapshot snapshot)
        {
            lock (Gate)
            {
                Snapshots[zone] = snapshot;
                JoinWalkHashes();
                Version++;
            }
        }

        // The remembered height at a point, interpolated between grid cells, and the ground kind of the nearest cell.
        internal static bool Ground(float x, float z, out float height, out int ground)
        {
            height = 0f; ground = 0;
            long zone = ZoneOf(x, z);
            Snapshot s;
            // Route workers read while the game thread stores, so the read takes the same lock.
            lock (Gate)
            {
                if (!Snapshots.TryGetValue(zone, out s)) return false;
            }

            // grid coordinates, 0..32 across the zone, cells 2m apart
            int zx = (int)(zone >> 32), zz = (int)(uint)zone;
            float fx = (x - (zx * ZoneSize - BoxCell)) / Step, fz = (z - (zz * ZoneSize - BoxCell)) / Step;
            // Clamped to Side - 2 so the +1 and +Side neighbours stay on the grid. E.g. in zone 0,
            // x = 5, z = -31 gives fx = 18.5 and fz = 0.5, so the height is the mean of cells
            // (18,0), (19,0), (18,1) and (19,1).
            int x0 = Math.Max(0, Math.Min(Side - 2, (int)Math.Floor(fx)));
            int z0 = Math.Max(0, Math.Min(Side - 2, (int)Math.Floor(fz)));
            float tx = Math.Max(0f, Math.Min(1f, fx - x0));
            float tz = Math.Max(0f, Math.Min(1f, fz - z0));

            int i = z0 * Side + x0;
            height = (s.Height[i] * (1 - tx) + s.Height[i + 1] * tx) * (1 - tz)
                   + (s.Height[i + Side] * (1 - tx) + s.Height[i + Side + 1] * tx) * tz;

            int nx = Math.Max(0, Math.Min(Side - 1, (int)Math.Round(fx)));
            int nz = Math.Max(0, Math.Min(Side - 1, (int)Math.Round(fz)));
            ground = s.Ground[nz * Side + nx];
            return true;
        }

        // where grid cell (i, j) of snapshot `zone` lies.
        internal static void GridPoint(long zone, int i, int j, out float x, out float z)
        {
            int zx = (int)(zone >> 32); int zz = (int)(uint)zone;
            // Cell 0 sits at the centre minus 32m and cell 32 at plus 32m, the same point as cell
            // 0 of the next zone.
            x = zx * ZoneSize - BoxCell + i * Step;
            z = zz * ZoneSize - BoxCell + j * Step;
        }

        internal static void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp"; // write aside first, so a failed write can't leave a truncated file
            lock (Gate)
            {
                using (var w = new BinaryWriter(File.Create(tmp)))
                {
                    // The sections must be written in exactly the order Load reads them.
                    w.Write(FileVersion);
                    w.Write(BoxesByZone.Count);
                    foreach (var zone in BoxesByZone)
                    {
                        w.Write(zone.Key);
                        w.Write(zone.Value.Count);
                        foreach (Box b in zone.Value)
                        {
                            w.Write(b.X); w.Write(b.Z); w.Write(b.Cos); w.Write(b.Sin);
                            w.Write(b.HalfX); w.Write(b.HalfZ);
                            w.Write(b.Bottom); w.Write(b.Top);
                            w.Write(b.Walk); w.Write(b.Ground);
                        }
                    }
                    w.Write(Snapshots.Count);
                    foreach (var s in Snapshots)
                    {
                        w.Write(s.Key);
                        w.Write(s.Value.Revision);
                        for (int i = 0; i < s.Value.Height.Length; i++) w.Write(s.Value.Height[i]);
                        // Load reads back exactly Side*Side bytes, so Ground and every tops array
                        // must keep that length.
                        w.Write(s.Value.Ground);
                    }
                    var tops = Tops;
                    w.Write(tops.Count);
                    foreach (var p in tops)
                    {
                        w.Write(p.Key);
                        foreach (float t in p.Value) w.Write(t);
                    }
                    var shapes = Shapes;
                    w.Write(shapes.Length);
                    foreach (var s in shapes)
                    {
                        w.Write(s.Name); w.Write(s.MinX); w.Write(s.MinZ); w.Write(s.W); w.Write(s.H);
                        foreach (float h in s.Top) w.Write(h);
                    }
                    w.Write(HugeByZone.Count);
                    foreach (var pair in HugeByZone)
                    {
                        w.Write(pair.Key);
                        w.Write(pair.Value.Count);
                        foreach (Huge x in pair.Value)
                        {
                            w.Write(x.X); w.Write(x.Y); w.Write(x.Z); w.Write(x.Cos); w.Write(x.Sin);
                            w.Write(x.SX); w.Write(x.SY); w.Write(x.SZ); w.Write(x.Reach); w.Write(x.Shape);
                        }
                    }
                }
            }
            // The old file goes only after the new one is fully written.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        internal static bool Load(string path)
        {
            Clear(); // a fresh cache replaces whatever was loaded before - otherwise a reload
                     // keeps the old map and can serve its gaps as obstructions
            if (!File.Exists(path)) return false;
            lock (Gate)
            {
                using (var r = new BinaryReader(File.OpenRead(path)))
                {
                    int version = r.ReadInt32();
                    // An unknown version returns false with memory already cleared.
                    if (version != FileVersion && version != 2 && version != 3 && version != 4) return false;
                    int zones = r.ReadInt32();
                    for (int i = 0; i < zones; i++)
                    {
                        long key = r.ReadInt64();
                        int count = r.ReadInt32();
                        var list = new List<Box>(count);
                        for (int j = 0; j < count; j++)
                        {
                            var b = new Box
                            {
                                X = r.ReadSingle(), Z = r.ReadSingle(), Cos = r.ReadSingle(), Sin = r.ReadSingle(),
                                HalfX = r.ReadSingle(), HalfZ = r.ReadSingle(), Bottom = r.ReadSingle(), Top = r.ReadSingle(),
                                Zone = key
                            };
                            if (version >= 3) { b.Walk = r.ReadByte(); b.Ground = r.ReadByte(); }
                            list.Add(b);
                        }
                        BoxesByZone[key] = list;
                    }
                    int snaps = r.ReadInt32();
                    for (int i = 0; i < snaps; i++)
                    {
                        long key = r.ReadInt64();
                        var s = new Snapshot() { Revision = r.ReadUInt32() };
                        for (int j = 0; j < s.Height.Length; j++) s.Height[j] = r.ReadSingle();
                        s.Ground = r.ReadBytes(Side * Side);
                        Snapshots[key] = s;
                    }
                    if (version >= 4)
                    {
                        int n = r.ReadInt32();
                        var map = new Dictionary<long, float[]>(n);
                        for (int i = 0; i < n; i++)
                        {
                            long key = r.ReadInt64();
                            float[] t = new float[Side * Side];
                            for (int j = 0; j < t.Length; j++) t[j] = r.ReadSingle();
                            map[key] = t;
                        }
                        Tops = map;
                    }
                    if (version >= 5)
                    {
                        int ns = r.ReadInt32();
                        var shapes = new Shape[ns];
                        for (int i = 0; i < ns; i++)
                        {
                            var s = new Shape { Name = r.ReadString(), MinX = r.ReadSingle(), MinZ = r.ReadSingle(), W = r.ReadInt32(), H = r.ReadInt32() };
                            s.Top = new float[s.W * s.H];
                            for (int j = 0; j < s.Top.Length; j++) s.Top[j] = r.ReadSingle();
                            shapes[i] = s;
                        }
                        Shapes = shapes;
                        int nz = r.ReadInt32();
                        for (int i = 0; i < nz; i++)
                        {
                            long zk = r.ReadInt64(); int nh = r.ReadInt32();
                            var list = new List<Huge>(nh);
                            for (int j = 0; j < nh; j++)
                                list.Add(new Huge { X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(), Cos = r.ReadSingle(), Sin = r.ReadSingle(),
                                    SX = r.ReadSingle(), SY = r.ReadSingle(), SZ = r.ReadSingle(), Reach = r.ReadSingle(), Shape = r.ReadInt32(), Zone = zk });
                            HugeByZone[zk] = list;
                        }
                        RebuildHuge();
                    }
                    // Last, because it rebuilds the walk hashes, and those read the snapshots,
                    // tops and hulls loaded above.
                    RebuildCells();
                }
            }
            return true;
        }

        internal struct Box
        {
            internal float X, Z;       // centre (world)
            /// <summary>
            /// A world offset (dx, dz) becomes dx*Cos + dz*Sin along the box's X axis and -dx*Sin +
            /// dz*Cos along its Z axis; HalfX and HalfZ are measured along those.
            /// </summary>
            internal float Cos, Sin;   // which way the box's own axes run
            internal float HalfX, HalfZ;
            internal float Bottom, Top;
            internal long Zone;        // the zone it was read in
            internal byte Walk;        // what kind of thing this one is: Floor, Stair, Roof, Open
            internal byte Ground;      // the ground kind the box reports
        }

        // One true floor of a big thing - a ship's hull. A heightfield over its own grid: cheap, and what
        // stands on it stands on the ship rather than on the sea under it. NaN cells aren't part of it.
        internal sealed class Shape { internal string Name; internal float MinX, MinZ; internal int W, H; internal float[] Top; }

        // What a hull is built from: a shape with a place and a turn in the world. Which zone holds one is only
        // where it was found, since it can overhang into its neighbour.
        internal struct Huge { internal float X, Y, Z, Cos, Sin, SX, SY, SZ, Reach; internal int Shape; internal long Zone; }
    }
}
