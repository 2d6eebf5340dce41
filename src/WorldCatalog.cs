/*
 * Turns a world catalog of locations, portals and ships into a bounded binary blob identified by
 * an uppercase SHA-256 hex string. Decoding applies strict validation and rejects any trailing
 * data. Encode writes a header (magic, protocol, world, generation), then the locations, then the
 * portal and ship lists, and Decode reads them back in the same order. Blobs can be cached on disk
 * per world and generation. WorldTransfer rebuilds a blob from fixed-size chunks and only exposes
 * the bytes once every chunk has arrived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ValheimNavigator
{
    internal sealed class WorldObject
    {
        internal string Id, Name;
        internal float X, Y, Z;
    }

    internal sealed class WorldCatalog
    {
        internal long World;
        internal int Generation;
        internal readonly List<Raw> Locations = new List<Raw>();
        internal readonly List<WorldObject> Portals = new List<WorldObject>();
        internal readonly List<WorldObject> Ships = new List<WorldObject>();
    }

    internal sealed class WorldBlob
    {
        internal byte[] Bytes;
        internal string Hash;
        internal WorldCatalog Catalog;
    }

    internal static class WorldCodec
    {
        /// <summary>
        /// With 24 KiB chunks, a maximum-size 16 MiB blob needs 683 chunks.
        /// </summary>
        internal const int Protocol = 1, MaxBytes = 16 * 1024 * 1024, MaxRecords = 100000, MaxObjects = 20000, MaxString = 512, ChunkBytes = 24 * 1024;
        internal const float CoordinateLimit = 20000;
        const int Magic = 0x564E4331;
        /// <summary>
        /// throwOnInvalid is true, so invalid UTF-8 met while decoding raises an exception instead
        /// of being replaced.
        /// </summary>
        static readonly Encoding Utf8 = new UTF8Encoding(false, true);

        internal static string Hash(byte[] bytes)
        {
            // This produces 64 uppercase hex characters with no dashes, which is the only form
            // ValidHash accepts.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        }

        internal static bool ValidHash(string hash)
        {
            // Lowercase hex is rejected, so hashes must keep the exact form that Hash produces.
            if (hash == null || hash.Length != 64) return false;
            foreach (char c in hash)
                if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F'))) return false;
            return true;
        }

        static void Text(BinaryWriter w, string value)
        {
            // A null string is written as empty. The 512 limit counts encoded bytes, not
            // characters.
            byte[] b = Utf8.GetBytes(value ?? "");
            if (b.Length > MaxString) throw new InvalidDataException("World text is too long.");
            w.Write((ushort)b.Length);
            w.Write(b);
        }

        static string Text(BinaryReader r)
        {
            int n = r.ReadUInt16();
            // Checking the remaining length first makes a truncated stream throw here, rather than
            // letting ReadBytes return fewer bytes than asked.
            if (n > MaxString || n > r.BaseStream.Length - r.BaseStream.Position) throw new InvalidDataException("Invalid world text.");
            return Utf8.GetString(r.ReadBytes(n));
        }

        /// <summary>
        /// Besides rejecting NaN and infinity, this keeps every coordinate within ±20000.
        /// </summary>
        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= CoordinateLimit; }

        static void Point(BinaryWriter w, float x, float y, float z)
        {
            if (!Finite(x) || !Finite(y) || !Finite(z)) throw new InvalidDataException("Invalid world coordinate.");
            w.Write(x); w.Write(y); w.Write(z);
        }

        static void Objects(BinaryWriter w, List<WorldObject> objects)
        {
            if (objects.Count > MaxObjects) throw new InvalidDataException("Too many navigation objects.");
            w.Write(objects.Count);
            foreach (WorldObject o in objects) { Text(w, o.Id); Text(w, o.Name); Point(w, o.X, o.Y, o.Z); }
        }

        static void Objects(BinaryReader r, List<WorldObject> objects)
        {
            int n = r.ReadInt32();
            // Each object takes at least 16 bytes (two 2-byte length prefixes plus three floats),
            // so a count the remaining data cannot hold is refused before the loop starts.
            if (n < 0 || n > MaxObjects || n > (r.BaseStream.Length - r.BaseStream.Position) / 16) throw new InvalidDataException("Invalid navigation object count.");
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < n; i++)
            {
                WorldObject o = new WorldObject { Id = Text(r), Name = Text(r), X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle() };
                // Ids must be non-empty and unique, compared ordinally, within each list.
                if (o.Id.Length == 0 || !ids.Add(o.Id) || !Finite(o.X) || !Finite(o.Y) || !Finite(o.Z)) throw new InvalidDataException("Invalid navigation object.");
                objects.Add(o);
            }
        }

        internal static WorldBlob Encode(WorldCatalog catalog)
        {
            if (catalog.Locations.Count > MaxRecords) throw new InvalidDataException("Too many world locations.");
            byte[] bytes;
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen is true so that disposing the writer leaves ms to the outer using.
                using (BinaryWriter w = new BinaryWriter(ms, Utf8, true))
                {
                    // This field order is the format; Decode reads it back in exactly this
                    // sequence.
                    w.Write(Magic); w.Write(Protocol); w.Write(catalog.World); w.Write(catalog.Generation);
                    w.Write(catalog.Locations.Count);
                    foreach (Raw r in catalog.Locations)
                    {
                        if (string.IsNullOrEmpty(r.Prefab)) throw new InvalidDataException("Missing location prefab.");
                        Text(w, r.Prefab); Text(w, r.Biome);
                        Point(w, r.X, r.Y, r.Z);
                        // Bit 1 is Unique and bit 2 is Placed; Decode rejects any flag byte above
                        // 3.
                        w.Write((byte)((r.Unique ? 1 : 0) | (r.Placed ? 2 : 0)));
                        // Checking after each record stops an oversized catalog early. The check
                        // after Flush also covers the object lists.
                        if (ms.Length > MaxBytes) throw new InvalidDataException("World catalog is too large.");
                    }
                    Objects(w, catalog.Portals);
                    Objects(w, catalog.Ships);
                    w.Flush();
                    if (ms.Length > MaxBytes) throw new InvalidDataException("World catalog is too large.");
                    bytes = ms.ToArray();
                }
            }
            return new WorldBlob { Bytes = bytes, Hash = Hash(bytes), Catalog = catalog };
        }

        internal static WorldBlob Decode(byte[] bytes, long world, int generation, string hash = null)
        {
            // 32 bytes is the empty catalog: a 24-byte header, then zero-valued location, portal
            // and ship counts of 4 bytes each.
            if (bytes == null || bytes.Length < 32 || bytes.Length > MaxBytes) throw new InvalidDataException("Invalid world catalog size.");
            string computed = Hash(bytes);
            // The hash is optional. Cache reads pass none, but the computed hash is still returned
            // in the blob.
            if (hash != null && (!ValidHash(hash) || !string.Equals(hash, computed, StringComparison.Ordinal))) throw new InvalidDataException("World catalog checksum differs.");
            WorldCatalog result = new WorldCatalog();
            using (MemoryStream ms = new MemoryStream(bytes, false))
            using (BinaryReader r = new BinaryReader(ms, Utf8))
            {
                if (r.ReadInt32() != Magic || r.ReadInt32() != Protocol) throw new InvalidDataException("Unsupported world catalog.");
                result.World = r.ReadInt64(); result.Generation = r.ReadInt32();
                // A blob from a different world or generation is refused even when its checksum is
                // intact.
                if (result.World != world || result.Generation != generation) throw new InvalidDataException("World catalog belongs to another world.");
                int n = r.ReadInt32();
                // Each location takes at least 17 bytes: two 2-byte length prefixes, 12 bytes of
                // coordinates and one flag byte.
                if (n < 0 || n > MaxRecords || n > (ms.Length - ms.Position) / 17) throw new InvalidDataException("Invalid location count.");
                for (int i = 0; i < n; i++)
                {
                    Raw raw = new Raw { Prefab = Text(r), Biome = Text(r), X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle() };
                    byte flags = r.ReadByte();
                    if (raw.Prefab.Length == 0 || flags > 3 || !Finite(raw.X) || !Finite(raw.Y) || !Finite(raw.Z)) throw new InvalidDataException("Invalid world location.");
                    raw.Unique = (flags & 1) != 0; raw.Placed = (flags & 2) != 0;
                    result.Locations.Add(raw);
                }
                Objects(r, result.Portals); Objects(r, result.Ships);
                // Leftover bytes make the blob invalid, so a blob decodes only if it matches the
                // format exactly.
                if (ms.Position != ms.Length) throw new InvalidDataException("Unexpected catalog data.");
            }
            return new WorldBlob { Bytes = bytes, Hash = computed, Catalog = result };
        }

        internal static string CachePath(string folder, long world, int generation)
        {
            // For example, world 255 at generation 3 gives "world_00000000000000FF_3_1.catalog".
            // Including the protocol keeps caches of different protocols apart.
            return Path.Combine(folder, "world_" + world.ToString("X16") + "_" + generation + "_" + Protocol + ".catalog");
        }

        internal static WorldBlob ReadCache(string path, long world, int generation)
        {
            // A missing or oversized file yields null, but a corrupt file makes Decode throw to
            // the caller.
            if (!File.Exists(path) || new FileInfo(path).Length > MaxBytes) return null;
            byte[] bytes = File.ReadAllBytes(path);
            return Decode(bytes, world, generation);
        }

        internal static void SaveCache(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writing to a side file first means a write that fails partway never truncates the
            // existing cache.
            string temporary = path + ".pending";
            File.WriteAllBytes(temporary, bytes);
            // File.Replace needs an existing destination and File.Move needs an absent one, hence
            // the branch.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
    }

    internal sealed class WorldTransfer
    {
        /// <summary>
        /// Add ignores chunks whose world, generation or nonce differ from these.
        /// </summary>
        internal readonly long World, Nonce;
        internal readonly int Generation;
        byte[] _bytes;
        bool[] _received;
        int _count;
        string _hash;
        internal int Received { get { return _count; } }
        internal bool Complete { get { return _received != null && _count == _received.Length; } }
        internal string Hash { get { return _hash; } }
        /// <summary>
        /// This stays null until every chunk index has been received.
        /// </summary>
        internal byte[] Bytes { get { return Complete ? _bytes : null; } }

        internal WorldTransfer(long world, int generation, long nonce) { World = world; Generation = generation; Nonce = nonce; }

        internal bool Add(long world, int generation, long nonce, string hash, int length, int index, byte[] chunk)
        {
            // Bad input is reported by returning false; nothing is thrown.
            if (world != World || generation != Generation || nonce != Nonce || !WorldCodec.ValidHash(hash) || length < 32 || length > WorldCodec.MaxBytes || chunk == null) return false;
            // This is ceiling division: length 50000 gives 3 chunks of 24576, 24576 and 848 bytes.
            int chunks = (length + WorldCodec.ChunkBytes - 1) / WorldCodec.ChunkBytes;
            if (index < 0 || index >= chunks || chunk.Length != Math.Min(WorldCodec.ChunkBytes, length - index * WorldCodec.ChunkBytes)) return false;
            // The first accepted chunk fixes the length and hash, and every later chunk must agree
            // with both.
            if (_bytes == null) { _bytes = new byte[length]; _received = new bool[chunks]; _hash = hash; }
            if (_bytes.Length != length || _hash != hash) return false;
            int offset = index * WorldCodec.ChunkBytes;
            // A repeated chunk is accepted only if its bytes are identical, and it is not counted
            // twice.
            if (_received[index])
            {
                for (int i = 0; i < chunk.Length; i++) if (_bytes[offset + i] != chunk[i]) return false;
                return true;
            }
            Buffer.BlockCopy(chunk, 0, _bytes, offset, chunk.Length);
            _received[index] = true; _count++;
            return true;
        }
    }
}
