/*
 * Shares the host's map data with guests over two named RPC channels, so a guest's map can show
 * the host's world instead of only its own local data. Tick runs every frame, registers both
 * channels on each connection, and dispatches to the host or guest path. The host walks its ZDO
 * sectors in short time slices and encodes a snapshot on a worker task. It then streams the
 * snapshot in fixed chunks to guests that asked for it. The guest asks again periodically,
 * reassembles and hash-checks the chunks, decodes on a worker task and hands the result to the map
 * layers through Apply.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using HarmonyLib;
using UnityEngine;

namespace ValheimNavigator
{
    // The host's map data, sent to guests: terrain edits, the visited zones, the player-built pieces
    // found in the host's own world, the placed location centers and the tombstones.
    internal static class MapShare
    {
        /// <summary>
        /// Channel names are registered on every connection, so host and guest must use the same
        /// two strings for requests and answers to reach each other.
        /// </summary>
        private const string RequestName = "ValheimNavigator.MapRequest1";
        private const string DataName = "ValheimNavigator.MapData1";
        internal const int Protocol = 1;
        /// <summary>
        /// Marks the start of the deflated snapshot only; Decode rejects a stream whose first int
        /// differs. RPC packets start with Protocol instead.
        /// </summary>
        private const int Magic = 0x4E564D31; // "NVM1"

        /// <summary>
        /// Side length of a zone's grid: each zone carries Points * Points = 1089 heights and, for
        /// edited zones, as many paint bytes.
        /// </summary>
        private const int Points = 33;

        // Hard limits: the walk stops collecting pieces at MaxPieces, and decoding rejects any count
        // above these.
        internal const int MaxZones = 20000;
        /// <summary>
        /// Used twice: Walk stops adding pieces at this count, and Decode throws on a larger piece
        /// count.
        /// </summary>
        internal const int MaxPieces = 500000;
        internal const int MaxPlaced = 100000;   // every placed location of the world
        internal const int MaxGraves = 10000;
        private const float WalkSeconds = 30f;
        private const float EncodeSeconds = 30f;  // minimum age of a snapshot before a new one
        private const float PlacedWaitSeconds = 15f; // wait once for the host's placed centers
        private const float CleanupSeconds = 30f;
        private const float MinimumRequestSeconds = 3f;
        /// <summary>
        /// Time slice for one Walk call. The stopwatch is read only every 16th loop step, so a
        /// slice can run slightly past this.
        /// </summary>
        private const double SliceMilliseconds = 0.5;
        /// <summary>
        /// After this many requests in a row that time out with no answer of any kind, the guest
        /// stops asking until Reset.
        /// </summary>
        private const int UnansweredLimit = 3;

        // Answer kinds.
        private const int Chunk = 0;
        /// <summary>
        /// Host replies: Same means the guest's hash already matches, Accepted means the request is
        /// queued, None is a decline, Refusal a protocol or world mismatch, and Chunk carries data.
        /// </summary>
        private const int Same = 1;
        private const int Accepted = 2;
        private const int None = -1;
        private const int Refusal = -3;

        /// <summary>
        /// Bytes of blob per data packet. Data accepts packets of up to ChunkSize + 128 bytes,
        /// which covers the 104-byte chunk header.
        /// </summary>
        private const int ChunkSize = 24576;

        // Host side.

        private static readonly HashSet<ZRpc> Registered = new HashSet<ZRpc>();
        /// <summary>
        /// Scratch list shared by the cleanup in Tick and by Host. Both clear it first, so it never
        /// carries entries between uses.
        /// </summary>
        private static readonly List<ZRpc> Remove = new List<ZRpc>();
        /// <summary>
        /// One entry per guest waiting for a reply or in the middle of a transfer, keyed by its
        /// connection.
        /// </summary>
        private static readonly Dictionary<ZRpc, Pending> PendingPeers = new Dictionary<ZRpc, Pending>();
        /// <summary>
        /// Time of each connection's last accepted request, used to drop requests that come too
        /// quickly.
        /// </summary>
        private static readonly Dictionary<ZRpc, float> RequestedAt = new Dictionary<ZRpc, float>();

        private static ZNet _net;
        private static long _world;
        /// <summary>
        /// World generation version, checked in requests and snapshots next to the world uid.
        /// </summary>
        private static int _generation;
        /// <summary>
        /// Next time Tick prunes closed or signed-out connections. Reset sets it to 0, so the first
        /// tick after a world change prunes at once.
        /// </summary>
        private static float _cleanupAt;
        /// <summary>
        /// Nothing shown sets this back, so Warn logs only the first failure it is given.
        /// </summary>
        private static bool _warned;

        private static FieldInfo _sectorsField;
        /// <summary>
        /// Sector lists read from ZDOMan by reflection, iterated in place across many frames.
        /// </summary>
        private static List<ZDO>[] _sectors;
        /// <summary>
        /// -1 means no walk is running. Otherwise it is the sector index the current walk has
        /// reached, with _inSector as the position inside it.
        /// </summary>
        private static int _sector = -1;
        private static int _inSector;
        /// <summary>
        /// _walking fills during a pass; _walked holds the last finished pass. The two lists are
        /// swapped when a pass completes.
        /// </summary>
        private static List<Buildings.SharedPiece> _walking = new List<Buildings.SharedPiece>();
        private static List<Buildings.SharedPiece> _walked;
        /// <summary>
        /// _walkHash accumulates during a pass; _piecesHash is the finished pass's value;
        /// _blobSignature is the signature the current blob was encoded from.
        /// </summary>
        private static ulong _walkHash;
        private static ulong _piecesHash;
        private static ulong _blobSignature;
        private static float _walkAt;
        private static float _encodedAt;
        private static float _placedWaitFrom;
        /// <summary>
        /// Latest encoded snapshot and its hash. _encoding is the running encode task, and null
        /// when none is running.
        /// </summary>
        private static byte[] _blob;
        private static string _blobHash;
        private static Task<byte[]> _encoding;

        // Guest side.

        private static long _nonce;
        /// <summary>
        /// Earliest time for the next request. _deadline is when the current transfer is given up.
        /// </summary>
        private static float _next;
        private static float _deadline;
        /// <summary>
        /// Requests in a row that timed out with no answer, compared against UnansweredLimit.
        /// </summary>
        private static int _unanswered;
        /// <summary>
        /// Set by any valid answer to the current request, so a timeout after an answer is not
        /// counted as silence.
        /// </summary>
        private static bool _answered;
        /// <summary>
        /// True while host data is installed in the map layers, so Reset and a None answer know to
        /// clear it with Apply(null).
        /// </summary>
        private static bool _applied;
        /// <summary>
        /// Reassembly of the current request's chunks, non-null while a request is outstanding.
        /// </summary>
        private static WorldTransfer _transfer;
        private static Task<MapData> _decoding;
        /// <summary>
        /// Hash of the data now applied, sent with each request so the host can answer Same.
        /// _incoming holds the hash of the data still being decoded until it is applied.
        /// </summary>
        private static string _hash;
        private static string _incoming;

        /// <summary>
        /// Entry point called each frame. Any exception is passed to Warn, so a failure stops only
        /// this tick's sharing work.
        /// </summary>
        internal static void Tick()
        {
            try
            {
                ZNet net = ZNet.instance;
                World world = net != null ? net.GetWorld() : null;
                long id = world != null ? world.m_uid : 0;
                // A new ZNet instance or another world uid means a new session, so all host and
                // guest state is reset before the new values are stored.
                if (net != _net || id != _world)
                {
                    Reset();
                    _net = net;
                    _world = id;
                    _generation = world != null ? world.m_worldGenVersion : 0;
                }
                if (_net == null || _world == 0 || !Plugin.Enabled.Value)
                    return;

                // Register the channels on every open connection; only signed in peers get answers.
                foreach (ZNetPeer peer in _net.GetPeers())
                {
                    // HashSet.Add returns false for a connection already in the set, so each
                    // connection gets its handlers registered only once.
                    if (peer.m_rpc != null && Registered.Add(peer.m_rpc))
                    {
                        peer.m_rpc.Register<ZPackage>(RequestName, Request);
                        peer.m_rpc.Register<ZPackage>(DataName, Data);
                    }
                }

                float now = Time.unscaledTime;
                // Every CleanupSeconds, forgets connections that Peer no longer finds, either gone
                // or not signed in (uid 0). This also drops their pending transfers and rate-limit
                // times.
                if (now >= _cleanupAt)
                {
                    Remove.Clear();
                    foreach (ZRpc rpc in Registered)
                        if (Peer(rpc) == null)
                            Remove.Add(rpc);
                    foreach (ZRpc rpc in Remove)
                    {
                        Registered.Remove(rpc);
                        RequestedAt.Remove(rpc);
                        PendingPeers.Remove(rpc);
                    }
                    _cleanupAt = now + CleanupSeconds;
                }

                // The same Tick drives both roles; only the host answers requests, and only a
                // guest asks.
                if (_net.IsServer())
                    Host();
                else
                    Guest();
            }
            catch (Exception error)
            {
                Warn(error);
            }
        }

        /// <summary>
        /// Unregisters the handlers and clears every host and guest field, then removes any applied
        /// host data from the map layers.
        /// </summary>
        private static void Reset()
        {
            foreach (ZRpc rpc in Registered)
            {
                rpc.Unregister(RequestName);
                rpc.Unregister(DataName);
            }
            Registered.Clear();
            PendingPeers.Clear();
            RequestedAt.Clear();
            _sector = -1;
            _walking.Clear();
            _walked = null;
            _walkHash = _piecesHash = _blobSignature = 0;
            _walkAt = _encodedAt = _placedWaitFrom = 0;
            _blob = null;
            _blobHash = null;
            _encoding = null;
            _next = _deadline = 0;
            _unanswered = 0;
            _answered = false;
            _transfer = null;
            _decoding = null;
            _incoming = null;
            _hash = null;
            if (_applied)
                Apply(null);
            _cleanupAt = 0;
        }

        /// <summary>
        /// Informational log, written only when LogCounters is on.
        /// </summary>
        private static void Note(string message)
        {
            if (Plugin.LogCounters.Value && Plugin.Log != null)
                Plugin.Log.LogInfo(message);
        }

        private static void Warn(Exception error)
        {
            if (_warned || Plugin.Log == null)
                return;
            _warned = true;
            Plugin.Log.LogWarning("map data could not be shared (" + error.GetType().Name + ": " + error.Message + "). The map uses this game's own world data.");
        }

        /// <summary>
        /// Finds the peer for a connection, but only one with a nonzero uid. Request and Host use
        /// this to ignore connections that have not signed in.
        /// </summary>
        private static ZNetPeer Peer(ZRpc rpc)
        {
            if (_net == null)
                return null;
            foreach (ZNetPeer peer in _net.GetPeers())
                if (peer.m_rpc == rpc && peer.m_uid != 0)
                    return peer;
            return null;
        }

        // Host side. A guest request names the world's uid and generation plus the hash of the map
        // data it already holds: if that still matches, nothing more goes over the net.
        private static void Request(ZRpc rpc, ZPackage package)
        {
            // Requests are answered only by a server, and only from connections that belong to a
            // signed-in peer.
            if (_net == null || !_net.IsServer() || Peer(rpc) == null)
                return;
            try
            {
                byte[] bytes = package.GetArray();
                // Layout: protocol int, world long, generation int, nonce long, has-hash bool = 25
                // bytes, plus 64 ASCII hash bytes = 89. Any other size is dropped without a reply.
                if (bytes.Length != 25 && bytes.Length != 89)
                    return; // without a hash (25) or with one (89)
                using (var reader = new BinaryReader(new MemoryStream(bytes, false)))
                {
                    int magic = reader.ReadInt32();
                    long world = reader.ReadInt64();
                    int generation = reader.ReadInt32();
                    long nonce = reader.ReadInt64();

                    // The hash is read only when the flag is set and the 64 bytes are present. A
                    // set flag on a 25-byte packet counts as no hash.
                    string hash = reader.ReadBoolean() && bytes.Length == 89
                        ? Encoding.ASCII.GetString(reader.ReadBytes(64))
                        : null;

                    // The first int is compared with Protocol. A mismatch still gets a Refusal
                    // carrying the guest's nonce, so the guest stops at once instead of timing
                    // out.
                    if (magic != Protocol || world != _world || generation != _generation)
                    {
                        Send(rpc, nonce, Refusal, null, null, 0); // another version or a world this host is not running
                        return;
                    }

                    // A malformed hash is dropped silently, before the rate limit is recorded.
                    if (hash != null && !WorldCodec.ValidHash(hash))
                        return;

                    float now = Time.unscaledTime;
                    // Requests from one connection closer than MinimumRequestSeconds apart are
                    // dropped with no answer. For example, a request at 10.0 then at 12.5 loses
                    // the second.
                    if (RequestedAt.TryGetValue(rpc, out float last) && now - last < MinimumRequestSeconds)
                        return;
                    RequestedAt[rpc] = now;

                    // Off or ShareMap off still answers with a decline: the guest falls back at once,
                    // not after a timeout.
                    if (!Plugin.Enabled.Value || !Settings.ShareMap.Value)
                    {
                        Send(rpc, nonce, None, null, null, 0);
                        return;
                    }
                    // Replaces any earlier entry for this connection, so a new request restarts
                    // the transfer at chunk 0 with the new nonce.
                    PendingPeers[rpc] = new Pending { Nonce = nonce, Hash = hash };
                    Send(rpc, nonce, Accepted, null, null, 0);
                }
            }
            catch (Exception error)
            {
                Warn(error);
            }
        }

        // Host side: walks the pieces, encodes a snapshot off the main thread and sends it to the
        // waiting guests, one chunk per guest and tick while the budget lasts.
        private static void Host()
        {
            // If sharing is turned off while guests wait, each gets a None answer and its entry is
            // dropped.
            if (!Settings.ShareMap.Value)
            {
                foreach (KeyValuePair<ZRpc, Pending> waiting in PendingPeers)
                    Send(waiting.Key, waiting.Value.Nonce, None, null, null, 0);
                PendingPeers.Clear();
                return;
            }
            // With no peers there is no one to send to, so neither the walk nor the encoding runs.
            if (_net.GetPeers().Count == 0)
                return;

            // The walk runs every host tick, even with no guest waiting, so a finished piece list
            // is usually ready when the first request arrives.
            Walk();

            // GetResult rethrows an encoding failure, and Tick catches it. The task reference is
            // cleared first, so a failed encoding can be started again.
            if (_encoding != null && _encoding.IsCompleted)
            {
                Task<byte[]> finished = _encoding;
                _encoding = null;
                _blob = finished.GetAwaiter().GetResult();
                _blobHash = WorldCodec.Hash(_blob);
                Note("host map data ready for guests, " + _blob.Length + " bytes");
            }

            if (PendingPeers.Count == 0)
                return;
            float now = Time.unscaledTime;
            // Combines the piece hash and the change counters of the other data sources. Any
            // change in one of them gives a new signature and makes the blob stale.
            ulong signature = _piecesHash * 0x9E3779B97F4A7C15UL
                ^ (ulong)TerrainEdits.Version * 14029467366897019727UL
                ^ LocationShaping.Signature * 1609587929392839161UL
                ^ (ulong)Tombstones.Version * 2870177450012600261UL;
            // Encoding needs one finished walk. It starts when there is no blob yet, or when the
            // signature changed and the blob is at least EncodeSeconds old. This limits encodes to
            // one per 30 seconds however often data changes.
            if (_encoding == null && _walked != null
                && (_blob == null || (signature != _blobSignature && now - _encodedAt >= EncodeSeconds)))
                Encode(now, signature);
            if (_blob == null)
                return;

            // Byte budget for this tick across all guests. For example, SyncKilobytes 96 gives
            // 98304 bytes, which is four full chunks.
            int budget = Settings.SyncKilobytes.Value * 1024;
            Remove.Clear();
            foreach (KeyValuePair<ZRpc, Pending> waiting in PendingPeers)
            {
                ZNetPeer peer = Peer(waiting.Key);
                if (peer == null)
                {
                    Remove.Add(waiting.Key);
                    continue;
                }
                Pending entry = waiting.Value;
                // The first chunk binds the guest to the current blob and hash. A newer blob
                // encoded mid-transfer does not change the bytes this guest is receiving.
                if (entry.Bytes == null)
                {
                    // The guest already holds exactly this blob, so it gets Same and no data.
                    if (entry.Hash == _blobHash)
                    {
                        Send(waiting.Key, entry.Nonce, Same, null, null, 0);
                        Remove.Add(waiting.Key);
                        continue;
                    }
                    entry.Bytes = _blob;
                    entry.BlobHash = _blobHash;
                }
                // Skips a guest whose socket already has more than four chunks queued. It keeps
                // its place and tries again next tick.
                if (peer.m_socket != null && peer.m_socket.GetSendQueueSize() > 4 * ChunkSize)
                    continue;
                // The loop stops once the remaining budget cannot cover a full chunk, even if the
                // last chunk would be smaller.
                if (budget < ChunkSize)
                    break;
                Send(waiting.Key, entry.Nonce, Chunk, entry.BlobHash, entry.Bytes, entry.Index++);
                budget -= ChunkSize;
                // For example, a 60000-byte blob sends indices 0 to 2. After the third send, Index
                // is 3 and 3 * 24576 = 73728 ≥ 60000, so the entry is finished.
                if (entry.Index * ChunkSize >= entry.Bytes.Length)
                    Remove.Add(waiting.Key);
            }
            foreach (ZRpc rpc in Remove)
                PendingPeers.Remove(rpc);
        }

        // One bite of the host's own ZDO walk, at most about half a millisecond of work per call (the
        // frame budget is for everything on the main thread).
        private static void Walk()
        {
            // Continues the current pass where the last call stopped. A new pass starts only
            // WalkSeconds after the previous one ended.
            float now = Time.unscaledTime;
            if (ZDOMan.instance == null || ZNetScene.instance == null)
                return;

            if (_sector < 0)
            {
                if (now < _walkAt)
                    return;
                if (_sectorsField == null)
                    _sectorsField = AccessTools.Field(typeof(ZDOMan), "m_objectsBySector");
                // The sector array is read by reflection. If the field is missing or has another
                // type, the walk retries after WalkSeconds instead of every tick.
                _sectors = _sectorsField?.GetValue(ZDOMan.instance) as List<ZDO>[];
                if (_sectors == null)
                {
                    _walkAt = now + WalkSeconds;
                    return;
                }
                _sector = 0;
                _inSector = 0;
                _walking.Clear();
                _walkHash = 0;
            }

            var clock = Stopwatch.StartNew();
            int tick = 0;
            while (_sector < _sectors.Length)
            {
                // The stopwatch is checked every 16th step. On return, _sector and _inSector keep
                // the position for the next call.
                if ((++tick & 15) == 0 && clock.Elapsed.TotalMilliseconds > SliceMilliseconds)
                    return;

                List<ZDO> sector = _sectors[_sector];
                if (sector == null || _inSector >= sector.Count)
                {
                    _sector++;
                    _inSector = 0;
                    continue;
                }
                ZDO zdo = sector[_inSector++];
                if (zdo == null || !zdo.IsValid())
                    continue;
                int prefab = zdo.GetPrefab();
                // Only building pieces with a nonzero creator are collected, so pieces without a
                // creator are left out.
                if (!Buildings.IsPiece(prefab) || zdo.GetLong(ZDOVars.s_creator, 0) == 0)
                    continue;
                // Past the cap, the loop goes on to the end of the pass, but extra pieces are
                // neither listed nor hashed.
                if (_walking.Count >= MaxPieces)
                    continue;
                Vector3 position = zdo.GetPosition();
                float angle = zdo.GetRotation().eulerAngles.y * Mathf.Deg2Rad;
                _walking.Add(new Buildings.SharedPiece
                {
                    Prefab = prefab,
                    X = position.x,
                    Y = position.y,
                    Z = position.z,
                    Angle = angle,
                });

                // Hashes prefab, position and the angle rounded to hundredths of a radian, so a
                // tiny float jitter in rotation does not change the hash.
                ulong entry = Buildings.PieceKey(prefab, position)
                    ^ unchecked((ulong)Mathf.RoundToInt(angle * 100f) * 18397679294719823053UL);
                // Entries are added, not chained, so the hash does not depend on sector or piece
                // order; only the set of pieces counts.
                _walkHash += entry ^ (entry >> 29);
            }

            (_walked, _walking) = (_walking, _walked ?? new List<Buildings.SharedPiece>());
            // Mixing in the count helps tell apart piece sets whose sums happen to match.
            _piecesHash = _walkHash ^ (ulong)_walked.Count;
            _sector = -1;
            _walkAt = now + WalkSeconds;
        }

        // The encoding runs off the main thread. The snapshot is taken here, on the main thread, so
        // the encoding thread never reads lists that change meanwhile. While the placed location
        // centers are not ready yet, the encoding waits for them, at most PlacedWaitSeconds.
        private static void Encode(float now, ulong signature)
        {
            // Builds the MapData that the worker thread will encode; the worker reads nothing
            // else.
            var data = new MapData { World = _world, Generation = _generation };
            // Not Ready (no proxy scan finished yet) or Snapshot returning false means the centers
            // are not ready. The wait starts at the first failure, and after PlacedWaitSeconds the
            // data is encoded without them. A value of 0 means no wait is running.
            if (!LocationShaping.Ready || !LocationShaping.Snapshot(data.Placed))
            {
                if (_placedWaitFrom <= 0)
                    _placedWaitFrom = now;
                if (now - _placedWaitFrom < PlacedWaitSeconds)
                    return;
            }
            // Reached when the centers are ready or the wait has run out, so the next wait starts
            // over.
            _placedWaitFrom = 0;
            TerrainEdits.Snapshot(data.Zones, data.Visited);
            // Pieces and graves are copied into the snapshot's own lists, so later walks or grave
            // changes do not reach the running task.
            data.Pieces.AddRange(_walked);
            data.Graves.AddRange(Tombstones.Own);
            // Signature and time are stored when the task starts, not when it ends, so Host does
            // not start a second encode of the same state.
            _blobSignature = signature;
            _encodedAt = now;
            _encoding = Task.Run(() => Encode(data));
        }

        private static void Send(ZRpc rpc, long nonce, int kind, string hash, byte[] bytes, int index)
        {
            // Every answer repeats protocol, world, generation and nonce, so the guest can match
            // it to its request. Only Chunk adds a body.
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Protocol);
                writer.Write(_world);
                writer.Write(_generation);
                writer.Write(nonce);
                writer.Write(kind);
                if (kind == Chunk)
                {
                    // For example, index 2 of a 60000-byte blob starts at offset 49152 and carries
                    // min(24576, 10848) = 10848 bytes.
                    int offset = index * ChunkSize;
                    int length = Math.Min(ChunkSize, bytes.Length - offset);
                    writer.Write(Encoding.ASCII.GetBytes(hash));
                    writer.Write(bytes.Length);
                    writer.Write(index);
                    writer.Write(length);
                    writer.Write(bytes, offset, length);
                }
                writer.Flush();
                rpc.Invoke(DataName, new ZPackage(stream.ToArray()));
            }
        }

        // Guest side: applies finished map data, and asks the host again once the last request is
        // answered or timed out, as long as the host keeps answering.
        private static void Guest()
        {
            // A finished decode is applied before anything else. On failure Warn is called, and
            // the applied data and _hash stay as they were.
            float now = Time.unscaledTime;
            if (_decoding != null && _decoding.IsCompleted)
            {
                Task<MapData> finished = _decoding;
                _decoding = null;
                try
                {
                    MapData data = finished.GetAwaiter().GetResult();
                    // The hash becomes current only once its data is applied, so the next request
                    // names data this guest really shows.
                    _hash = _incoming;
                    Apply(data);
                }
                catch (Exception error)
                {
                    Warn(error);
                }
            }

            ZNetPeer server = _net.GetServerPeer();
            // Asking needs a signed-in server whose connection has the handlers registered and a
            // local player in the game.
            if (server == null || server.m_uid == 0 || server.m_rpc == null || !Registered.Contains(server.m_rpc) || Player.m_localPlayer == null)
                return;

            // Once the deadline passes, the transfer is abandoned. It counts as unanswered only if
            // no valid reply came at all.
            if (_transfer != null && now >= _deadline)
            {
                _transfer = null;
                if (!_answered && ++_unanswered >= UnansweredLimit)
                    Note("this host does not share map data (no answer), the map uses this game's own world data");
            }

            // A new request goes out only when nothing is in flight or being decoded, the interval
            // has passed and the host has not been written off.
            if (_transfer == null && _decoding == null && now >= _next && _unanswered < UnansweredLimit)
                Ask(server);
        }

        private static void Ask(ZNetPeer server)
        {
            // Each request gets a fresh nonce, and Data ignores replies carrying any other nonce.
            // The request interval counts from when this request is sent.
            float now = Time.unscaledTime;
            long nonce = ++_nonce;
            _answered = false;
            _transfer = new WorldTransfer(_world, _generation, nonce);
            _deadline = now + Settings.SyncTimeout.Value;
            _next = now + Settings.SyncSeconds.Value;
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Protocol);
                writer.Write(_world);
                writer.Write(_generation);
                writer.Write(nonce);
                // Sends the hash of the data now applied, if there is one, so an unchanged host
                // can answer Same.
                writer.Write(_hash != null);
                if (_hash != null)
                    writer.Write(Encoding.ASCII.GetBytes(_hash));
                writer.Flush();
                server.m_rpc.Invoke(RequestName, new ZPackage(stream.ToArray()));
            }
        }

        private static void Data(ZRpc rpc, ZPackage package)
        {
            // Only a guest handles answers, and only from the server's own connection.
            if (_net == null || _net.IsServer() || _net.GetServerPeer()?.m_rpc != rpc)
                return;
            try
            {
                byte[] bytes = package.GetArray();
                // 28 bytes is the bare answer header: protocol, world, generation, nonce and kind.
                // Anything above a full chunk plus header is dropped.
                if (bytes.Length < 28 || bytes.Length > ChunkSize + 128)
                    return; // nothing real is that small or that large
                using (var reader = new BinaryReader(new MemoryStream(bytes, false)))
                {
                    int magic = reader.ReadInt32();
                    long world = reader.ReadInt64();
                    int generation = reader.ReadInt32();
                    long nonce = reader.ReadInt64();
                    int outcome = reader.ReadInt32();
                    // An answer to an earlier request: nothing was asked for this one.
                    if (nonce != _nonce || _transfer == null)
                        return;

                    float now = Time.unscaledTime;
                    // A different protocol or a Refusal writes the host off at once by setting the
                    // count to the limit. Only a Reset makes the guest ask again.
                    if (magic != Protocol || outcome == Refusal)
                    {
                        _transfer = null;
                        _unanswered = UnansweredLimit;
                        Note("this host uses a different Navigator map data version, the map uses this game's own world data");
                        return;
                    }
                    // Replies for another world or generation are dropped silently and do not
                    // count as an answer.
                    if (world != _world || generation != _generation)
                        return;
                    _answered = true;
                    _unanswered = 0;
                    // The host declines: any applied host data is removed, and the next request
                    // carries no hash.
                    if (outcome == None)
                    {
                        _transfer = null;
                        _hash = null;
                        if (_applied)
                            Apply(null);
                        Note("this host does not share map data (ShareMap off)");
                        return;
                    }
                    if (outcome == Same)
                    {
                        _transfer = null;
                        return;
                    }
                    if (outcome == Accepted)
                    {
                        // The host may still be walking and waiting for placed centers, so the
                        // deadline is extended by WalkSeconds + PlacedWaitSeconds on top of the
                        // timeout, which is 45 seconds more.
                        _deadline = now + Settings.SyncTimeout.Value + WalkSeconds + PlacedWaitSeconds;
                        return;
                    }
                    if (outcome != Chunk)
                        return;
                    string hash = Encoding.ASCII.GetString(reader.ReadBytes(64));
                    if (!WorldCodec.ValidHash(hash))
                        return;
                    int total = reader.ReadInt32();
                    int index = reader.ReadInt32();
                    int length = reader.ReadInt32();
                    // The declared length must match exactly the bytes left in the packet and be
                    // at most one chunk.
                    if (length < 0 || length > ChunkSize || length != bytes.Length - reader.BaseStream.Position)
                        return;
                    // The transfer checks each chunk against the request and its earlier chunks; a
                    // chunk it rejects is dropped.
                    if (!_transfer.Add(world, generation, nonce, hash, total, index, reader.ReadBytes(length)))
                        return;
                    // Each accepted chunk pushes the deadline forward, so a slow but steady
                    // transfer is not cut off.
                    _deadline = now + Settings.SyncTimeout.Value;
                    if (!_transfer.Complete)
                        return;
                    byte[] data = _transfer.Bytes;
                    _transfer = null;
                    // The reassembled bytes must hash to the announced value. Otherwise they are
                    // dropped and the next request starts again.
                    if (WorldCodec.Hash(data) != hash)
                        return;
                    _incoming = hash;
                    // World and generation are copied to locals so the decode task does not read
                    // fields that a Reset could change.
                    long id = _world;
                    int version = _generation;
                    _decoding = Task.Run(() => Decode(data, id, version));
                }
            }
            catch (Exception error)
            {
                Warn(error);
            }
        }

        private static void Apply(MapData data)
        {
            // With null, clears host data from all four layers, so the map falls back to this
            // game's own world data.
            _applied = data != null;
            if (data == null)
            {
                TerrainEdits.SetShared(null, null);
                Buildings.SetShared(null);
                LocationShaping.SetShared(null);
                Tombstones.SetShared(null);
                return;
            }
            // Copies the lists into dictionaries. A key that appears twice keeps the later value.
            var zones = new Dictionary<long, TerrainEdits.Zone>(data.Zones.Count);
            foreach (KeyValuePair<long, TerrainEdits.Zone> pair in data.Zones)
                zones[pair.Key] = pair.Value;
            var visited = new Dictionary<long, short[]>(data.Visited.Count);
            foreach (KeyValuePair<long, short[]> pair in data.Visited)
                visited[pair.Key] = pair.Value;
            TerrainEdits.SetShared(zones, visited);
            Buildings.SetShared(data.Pieces.ToArray());
            LocationShaping.SetShared(data.Placed.ToArray());
            Tombstones.SetShared(data.Graves.ToArray());
            Note("map data from the host: " + zones.Count + " edited zones, " + visited.Count + " visited zones, "
                + data.Pieces.Count + " player pieces, " + data.Placed.Count + " placed locations, "
                + data.Graves.Count + " tombstones");
        }

        // Codec: one deflated stream.

        internal static byte[] Encode(MapData data)
        {
            // The snapshot format: header, then zones, visited zones, pieces, placed centers and
            // graves. Each list is a count followed by its records, all in one deflate stream.
            using (var bytes = new MemoryStream())
            {
                // The deflate stream leaves the memory stream open. Disposing the writer flushes
                // the buffer and finishes compression, which must happen before ToArray below.
                using (var writer = new BinaryWriter(new BufferedStream(new DeflateStream(bytes, CompressionMode.Compress, true), 65536)))
                {
                    writer.Write(Magic);
                    writer.Write(Protocol);
                    writer.Write(data.World);
                    writer.Write(data.Generation);
                    writer.Write(data.Zones.Count);
                    foreach (KeyValuePair<long, TerrainEdits.Zone> pair in data.Zones)
                    {
                        writer.Write(pair.Key);
                        writer.Write(pair.Value.Changed);
                        writer.Write(pair.Value.Painted);
                        foreach (short height in pair.Value.Height)
                            writer.Write(height);
                        writer.Write(pair.Value.Paint);
                    }
                    writer.Write(data.Visited.Count);
                    foreach (KeyValuePair<long, short[]> pair in data.Visited)
                    {
                        writer.Write(pair.Key);
                        foreach (short height in pair.Value)
                            writer.Write(height);
                    }
                    writer.Write(data.Pieces.Count);
                    foreach (Buildings.SharedPiece piece in data.Pieces)
                    {
                        writer.Write(piece.Prefab);
                        writer.Write(piece.X);
                        writer.Write(piece.Y);
                        writer.Write(piece.Z);
                        writer.Write(piece.Angle);
                    }
                    writer.Write(data.Placed.Count);
                    foreach (LocationShaping.Placed placed in data.Placed)
                    {
                        writer.Write(placed.Location);
                        writer.Write(placed.X);
                        writer.Write(placed.Y);
                        writer.Write(placed.Z);
                        writer.Write(placed.Angle);
                    }
                    writer.Write(data.Graves.Count);
                    foreach (Tombstones.Grave grave in data.Graves)
                    {
                        writer.Write(grave.Owner ?? "");
                        writer.Write(grave.X);
                        writer.Write(grave.Y);
                        writer.Write(grave.Z);
                        writer.Write(grave.Died);
                    }
                }
                // Reached only after the inner using has closed the deflate stream, so the array
                // holds the complete compressed data.
                return bytes.ToArray();
            }
        }

        // Guest decode and checks. Everything a peer could abuse is verified here, a bad count or
        // paint value rejects the whole package, positions outside the bounds are dropped.

        internal static MapData Decode(byte[] bytes, long world, int generation)
        {
            // Runs on a worker task. Every error is thrown and shows up in Guest when it reads the
            // task's result.
            using (var reader = new BinaryReader(new BufferedStream(new DeflateStream(new MemoryStream(bytes, false), CompressionMode.Decompress), 65536)))
            {
                // Checks the stream's own header and world against the request, so data for
                // another world is never applied.
                if (reader.ReadInt32() != Magic || reader.ReadInt32() != Protocol)
                    throw new InvalidDataException("not Navigator map data");
                var data = new MapData { World = reader.ReadInt64(), Generation = reader.ReadInt32() };
                if (data.World != world || data.Generation != generation)
                    throw new InvalidDataException("map data of another world");

                // Count throws on a negative or oversized count before any allocation or read
                // loop.
                int zones = Count(reader, MaxZones);
                for (int zone = 0; zone < zones; zone++)
                {
                    long key = reader.ReadInt64();
                    var edit = new TerrainEdits.Zone { Changed = reader.ReadInt32(), Painted = reader.ReadInt32() };
                    for (int i = 0; i < Points * Points; i++)
                        edit.Height[i] = reader.ReadInt16();
                    // Paint is read as Points * Points raw bytes. A short read means the stream
                    // ended early and rejects the whole package.
                    byte[] paint = reader.ReadBytes(Points * Points);
                    if (paint.Length != Points * Points)
                        throw new EndOfStreamException();
                    for (int i = 0; i < paint.Length; i++)
                    {
                        // Only paint classes 0 to 4 are allowed, and one bad byte rejects the
                        // whole package.
                        if (paint[i] > 4)
                            throw new InvalidDataException("paint class");
                        edit.Paint[i] = paint[i];
                    }
                    data.Zones.Add(new KeyValuePair<long, TerrainEdits.Zone>(key, edit));
                }
                int visited = Count(reader, MaxZones);
                for (int zone = 0; zone < visited; zone++)
                {
                    long key = reader.ReadInt64();
                    var heights = new short[Points * Points];
                    for (int i = 0; i < heights.Length; i++)
                        heights[i] = reader.ReadInt16();
                    data.Visited.Add(new KeyValuePair<long, short[]>(key, heights));
                }
                int pieces = Count(reader, MaxPieces);
                for (int piece = 0; piece < pieces; piece++)
                {
                    var built = new Buildings.SharedPiece
                    {
                        Prefab = reader.ReadInt32(),
                        X = reader.ReadSingle(),
                        Y = reader.ReadSingle(),
                        Z = reader.ReadSingle(),
                        Angle = reader.ReadSingle(),
                    };
                    // Records with a position outside Inside, or an angle that is NaN or infinite,
                    // are skipped, and the rest of the list is still read.
                    if (Inside(built.X, built.Y, built.Z) && !float.IsNaN(built.Angle) && !float.IsInfinity(built.Angle))
                        data.Pieces.Add(built);
                }
                int placed = Count(reader, MaxPlaced);
                for (int location = 0; location < placed; location++)
                {
                    var where = new LocationShaping.Placed
                    {
                        Location = reader.ReadInt32(),
                        X = reader.ReadSingle(),
                        Y = reader.ReadSingle(),
                        Z = reader.ReadSingle(),
                        Angle = reader.ReadSingle(),
                    };
                    if (Inside(where.X, where.Y, where.Z) && !float.IsNaN(where.Angle) && !float.IsInfinity(where.Angle))
                        data.Placed.Add(where);
                }
                // Data without the grave list ends right here.
                int graves;
                // Streams that end before the grave count are accepted and decode with an empty
                // grave list.
                try { graves = Count(reader, MaxGraves); }
                catch (EndOfStreamException) { return data; }
                for (int grave = 0; grave < graves; grave++)
                {
                    string owner = reader.ReadString();
                    // Owner names are cut to 64 characters; each grave is read in full before its
                    // position is checked.
                    var tomb = new Tombstones.Grave { Owner = owner.Length > 64 ? owner.Substring(0, 64) : owner, X = reader.ReadSingle(), Y = reader.ReadSingle(), Z = reader.ReadSingle(), Died = reader.ReadInt64() };
                    if (Inside(tomb.X, tomb.Y, tomb.Z))
                        data.Graves.Add(tomb);
                }
                return data;
            }
        }

        private static int Count(BinaryReader reader, int limit)
        {
            // The count read from the stream must lie within 0 to limit; outside it, Decode fails
            // with the count in the message.
            int count = reader.ReadInt32();
            if (count < 0 || count > limit)
                throw new InvalidDataException("count " + count);
            return count;
        }

        // A sanity bound, well beyond the world's edge.
        private static bool Inside(float x, float y, float z)
        {
            // Each coordinate must be within ±20000 on its own axis, including height.
            return Math.Abs(x) <= 20000 && Math.Abs(z) <= 20000 && Math.Abs(y) <= 20000;
        }

        internal sealed class MapData
        {
            /// <summary>
            /// World and generation, compared by Decode with the request. The lists keep stream
            /// order for encoding and decoding.
            /// </summary>
            internal long World;
            internal int Generation;
            internal readonly List<KeyValuePair<long, TerrainEdits.Zone>> Zones = new List<KeyValuePair<long, TerrainEdits.Zone>>();
            internal readonly List<KeyValuePair<long, short[]>> Visited = new List<KeyValuePair<long, short[]>>();
            internal readonly List<Buildings.SharedPiece> Pieces = new List<Buildings.SharedPiece>();
            internal readonly List<LocationShaping.Placed> Placed = new List<LocationShaping.Placed>();
            internal readonly List<Tombstones.Grave> Graves = new List<Tombstones.Grave>();
        }

        // Host state for a guest's request: its nonce and the hash it already holds, and once sending
        // started the blob, its hash and the index of the next chunk.
        private sealed class Pending
        {
            /// <summary>
            /// Nonce to echo and the hash the guest already holds, which Host compares with the
            /// blob hash.
            /// </summary>
            internal long Nonce;
            internal string Hash;
            /// <summary>
            /// Set together at the first chunk, so a transfer stays on one blob even if a newer one
            /// is encoded meanwhile.
            /// </summary>
            internal string BlobHash;
            internal byte[] Bytes;
            /// <summary>
            /// Next chunk to send; after each send, Host checks Index * ChunkSize against the blob
            /// length to see whether the transfer is done.
            /// </summary>
            internal int Index;
        }
    }
}
