/*
 * Shares the host's catalog of world locations, and optionally its portals and ships, with guests
 * over two RPCs registered on every peer connection. Tick drives both sides: it resets all state
 * when the connection or world changes, registers the handlers, prunes connections whose peer
 * left, then runs Host or Guest. A guest sends a request with a fresh nonce and the hash of the
 * catalog it holds. The host queues the request in PendingPeers and answers with Same, None,
 * Refusal or a series of chunks, limited by a byte budget each tick. The guest rebuilds the chunks
 * in a WorldTransfer, decodes them, caches them on disk and publishes the result through its
 * internal static fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ValheimNavigator
{
    // The host's world catalog, sent to guests that ask: its locations and, with ShareNavigation, its
    // portals and ships. The guest keeps the last one in its cache and reads it at the next start.
    internal static class WorldSync
    {
        /// <summary>
        /// Each side registers handlers under these names on every connection, so host and guest
        /// must use the same names.
        /// </summary>
        private const string RequestName = "ValheimNavigator.WorldRequest1";
        private const string DataName = "ValheimNavigator.WorldData1";
        /// <summary>
        /// The host drops, without an answer, any request that comes sooner than this after the
        /// last accepted one on the same connection; Retry waits the same time.
        /// </summary>
        private const float MinimumRequestSeconds = 3f;
        private const float BuildSeconds = 10f;   // minimum age of a catalog before a new one
        /// <summary>
        /// How often connections without a signed-in peer are pruned from Registered and
        /// RequestedAt.
        /// </summary>
        private const float CleanupSeconds = 30f;

        // Answer kinds, as in MapShare.
        private const int Chunk = 0;
        private const int Same = 1;
        private const int None = -1;
        private const int Refusal = -3;

        /// <summary>
        /// Connections that have both handlers; Guest asks only over a registered server
        /// connection, so the Data handler is in place before any answer can arrive.
        /// </summary>
        private static readonly HashSet<ZRpc> Registered = new HashSet<ZRpc>();
        /// <summary>
        /// Scratch list reused by the cleanup in Tick and by Host, because a collection can't be
        /// changed while it is enumerated.
        /// </summary>
        private static readonly List<ZRpc> Remove = new List<ZRpc>();
        /// <summary>
        /// One request per connection. A newer request from the same connection replaces the entry,
        /// which restarts its transfer from chunk 0 under the new nonce.
        /// </summary>
        private static readonly Dictionary<ZRpc, Pending> PendingPeers = new Dictionary<ZRpc, Pending>();
        /// <summary>
        /// Time of the last accepted request per connection, checked against MinimumRequestSeconds.
        /// </summary>
        private static readonly Dictionary<ZRpc, float> RequestedAt = new Dictionary<ZRpc, float>();

        private static ZNet _net;
        /// <summary>
        /// The world uid and generation; a request or answer that names another world or generation
        /// is refused or ignored.
        /// </summary>
        private static long _world;
        private static int _generation;
        private static float _cleanupAt;
        /// <summary>
        /// Only set, never cleared here, so only the first failure is logged, while Status still
        /// shows each one.
        /// </summary>
        private static bool _warned;
        // The host's last catalog, or the one the guest holds.
        private static WorldBlob _blob;
        private static float _builtAt;

        // Guest side.
        private static long _nonce;
        /// <summary>
        /// Time of the last request; Retry counts from it.
        /// </summary>
        private static float _asked;
        private static float _next;
        /// <summary>
        /// The point where a request with no further answers is given up; _transfer is the rebuild
        /// in progress, null when no request is outstanding.
        /// </summary>
        private static float _deadline;
        private static WorldTransfer _transfer;

        // What the guest holds; Version moves with every change.
        internal static int Version;
        internal static long World;
        internal static List<Raw> Locations;
        internal static List<WorldObject> SharedPortals = new List<WorldObject>();
        internal static List<WorldObject> SharedShips = new List<WorldObject>();
        internal static string Status = NotGuest;
        private const string NotGuest = "This game is not a guest of a multiplayer host, it reads its own world.";

        internal static void Tick()
        {
            try
            {
                ZNet net = ZNet.instance;
                World world = net != null ? net.GetWorld() : null;
                long id = world != null ? world.m_uid : 0;
                // A new connection or another world starts from scratch; a guest starts from its cache.
                if (net != _net || id != _world)
                {
                    Reset();
                    _net = net;
                    _world = id;
                    _generation = world != null ? world.m_worldGenVersion : 0;
                    // Only a guest reads the cache; the host builds its own catalog in Host.
                    if (_net != null && _world != 0 && !_net.IsServer())
                    {
                        Status = "Asking the host for its world locations.";
                        WorldBlob cached = WorldCodec.ReadCache(CachePath(), _world, _generation);
                        if (cached != null)
                        {
                            Publish(cached);
                            Status = "Read " + Counts() + " from the cache, asking the host for changes.";
                        }
                    }
                }
                // Handlers registered earlier stay in place while the plug-in is disabled, so
                // Request can still answer None.
                if (_net == null || _world == 0 || !Plugin.Enabled.Value)
                    return;

                foreach (ZNetPeer peer in _net.GetPeers())
                {
                    // HashSet.Add returns false for a known connection, so each connection gets
                    // its handlers once.
                    if (peer.m_rpc != null && Registered.Add(peer.m_rpc))
                    {
                        peer.m_rpc.Register<ZPackage>(RequestName, Request);
                        peer.m_rpc.Register<ZPackage>(DataName, Data);
                    }
                }

                float now = Time.unscaledTime;
                // Connections without a signed-in peer are dropped every CleanupSeconds.
                if (now >= _cleanupAt)
                {
                    // Peer returns null for a connection without a signed-in peer, and its
                    // request-time entry goes in the loop below.
                    Registered.RemoveWhere(rpc => Peer(rpc) == null);
                    Remove.Clear();
                    Remove.AddRange(RequestedAt.Keys);
                    foreach (ZRpc rpc in Remove)
                        if (!Registered.Contains(rpc))
                            RequestedAt.Remove(rpc);
                    _cleanupAt = now + CleanupSeconds;
                }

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

        // `navigator sync`: the next request goes out as soon as the host takes one again.
        internal static void Retry()
        {
            // Example: a request sent at 100 s with SyncSeconds 60 sets the next one for 160 s.
            // Retry moves it to 103 s, the first moment the host's rate limit accepts it. A
            // request still in progress keeps blocking it until it is answered or times out.
            _next = _asked + MinimumRequestSeconds;
        }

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
            _transfer = null;
            // _nonce is kept, so an answer meant for the earlier connection can never match a new
            // request.
            _asked = _next = _builtAt = _cleanupAt = 0;
            // Publishing null empties the lists and moves Version, so readers drop the old world's
            // data.
            Publish(null);
            Status = NotGuest;
        }

        private static void Publish(WorldBlob blob)
        {
            _blob = blob;
            World = blob != null ? blob.Catalog.World : 0;
            Locations = blob != null ? blob.Catalog.Locations : null;
            SharedPortals = blob != null ? blob.Catalog.Portals : new List<WorldObject>();
            SharedShips = blob != null ? blob.Catalog.Ships : new List<WorldObject>();
            // Version moves on every publish, even of an equal catalog.
            Version++;
        }

        private static string Counts()
        {
            return Locations.Count + " locations, " + SharedPortals.Count + " portals and " + SharedShips.Count + " ships";
        }

        private static string CachePath()
        {
            return WorldCodec.CachePath(Path.Combine(BepInEx.Paths.CachePath, "ValheimNavigator"), _world, _generation);
        }

        private static void Note(string message)
        {
            if (Plugin.LogCounters.Value && Plugin.Log != null)
                Plugin.Log.LogInfo(message);
        }

        private static void Warn(Exception error)
        {
            Status = "World sync failed: " + error.Message;
            if (_warned || Plugin.Log == null)
                return;
            _warned = true;
            Plugin.Log.LogWarning("world locations could not be shared (" + error.GetType().Name + ": " + error.Message + ").");
        }

        private static ZNetPeer Peer(ZRpc rpc)
        {
            if (_net == null)
                return null;
            // A connection counts only once its peer has a nonzero uid, which both sides treat as
            // signed in.
            foreach (ZNetPeer peer in _net.GetPeers())
                if (peer.m_rpc == rpc && peer.m_uid != 0)
                    return peer;
            return null;
        }

        // Host side. A request names the protocol, world, generation and nonce, and the hash of the
        // catalog the guest holds ("" for none).
        private static void Request(ZRpc rpc, ZPackage package)
        {
            // Only the host answers, and only to signed-in peers.
            if (_net == null || !_net.IsServer() || Peer(rpc) == null)
                return;
            try
            {
                // Fields are read in the order Guest writes them.
                int protocol = package.ReadInt();
                long world = package.ReadLong();
                int generation = package.ReadInt();
                long nonce = package.ReadLong();
                string hash = package.ReadString();
                // A mismatch is refused before the rate limit, so the guest learns of it at once.
                if (protocol != WorldCodec.Protocol || world != _world || generation != _generation)
                {
                    Send(rpc, nonce, Refusal);
                    return;
                }
                float now = Time.unscaledTime;
                // A request too soon after the last accepted one gets no answer, and the guest's
                // request ends at its deadline.
                if (RequestedAt.TryGetValue(rpc, out float last) && now - last < MinimumRequestSeconds)
                    return;
                RequestedAt[rpc] = now;
                if (!Plugin.Enabled.Value || !Settings.ShareLocations.Value)
                {
                    Send(rpc, nonce, None);
                    return;
                }
                // Host sends the answer later, once a catalog is ready.
                PendingPeers[rpc] = new Pending { Nonce = nonce, Hash = hash };
            }
            catch (Exception error)
            {
                Warn(error);
            }
        }

        // Host side: builds the catalog when guests wait and the last one is old, then sends one chunk
        // per waiting guest and tick while the budget lasts.
        private static void Host()
        {
            // Nothing is built until a guest is waiting and the game has placed its locations.
            if (PendingPeers.Count == 0 || ZoneSystem.instance == null || !ZoneSystem.instance.LocationsGenerated)
                return;
            float now = Time.unscaledTime;
            // Example: a catalog built at 100 s serves every request until 110 s; a guest still
            // waiting at 112 s causes a new one to be built.
            if (_blob == null || now - _builtAt >= BuildSeconds)
            {
                // The ships come from a known-world scan, which this starts when due and waits for.
                if (Settings.ShareNavigation.Value)
                {
                    KnownWorld.Request();
                    // While the scan is busy nothing is sent; the guests stay pending and the next
                    // tick tries again.
                    if (KnownWorld.Busy)
                        return;
                }
                var catalog = new WorldCatalog { World = _world, Generation = _generation };
                catalog.Locations.AddRange(LocationIndex.FromGame());
                if (Settings.ShareNavigation.Value)
                {
                    Portals.Refresh(Settings.PortalSeconds.Value);
                    foreach (PortalInfo portal in Portals.List)
                        catalog.Portals.Add(new WorldObject { Id = portal.Id, Name = portal.Tag, X = portal.X, Y = portal.Y, Z = portal.Z });
                    foreach (KnownMark ship in KnownWorld.Ships)
                        if (!ship.Shared)
                            catalog.Ships.Add(new WorldObject { Id = ship.Id, Name = ship.Name, X = ship.X, Z = ship.Z });
                }
                _blob = WorldCodec.Encode(catalog);
                _builtAt = now;
                Note("host world catalog ready for guests, " + _blob.Bytes.Length + " bytes");
            }

            // All waiting guests share one budget per tick. Guests that come after it runs out, in
            // the dictionary's order, wait for the next tick.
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
                if (entry.Blob == null)
                {
                    // A guest that already holds this catalog's hash gets Same and nothing more.
                    if (entry.Hash == _blob.Hash)
                    {
                        Send(waiting.Key, entry.Nonce, Same);
                        Remove.Add(waiting.Key);
                        continue;
                    }
                    // The entry keeps its own blob, so a newer catalog never mixes into a transfer.
                    entry.Blob = _blob;
                }
                // A connection whose send queue holds more than four chunks is skipped before the
                // budget check, so it doesn't hold back the others.
                if (peer.m_socket != null && peer.m_socket.GetSendQueueSize() > 4 * WorldCodec.ChunkBytes)
                    continue;
                if (budget < WorldCodec.ChunkBytes)
                    break;
                Send(waiting.Key, entry.Nonce, Chunk, entry.Blob, entry.Index++);
                budget -= WorldCodec.ChunkBytes;
                // Example: for a blob 2.5 chunks long, the third chunk is sent with index 2; Index
                // is then 3, and three chunks cover the length, so the entry ends.
                if (entry.Index * WorldCodec.ChunkBytes >= entry.Blob.Bytes.Length)
                    Remove.Add(waiting.Key);
            }
            foreach (ZRpc rpc in Remove)
                PendingPeers.Remove(rpc);
        }

        /// <summary>
        /// Writes the header in the order Data reads it; a chunk adds the blob's hash, the total
        /// length, the chunk index and the bytes.
        /// </summary>
        private static void Send(ZRpc rpc, long nonce, int kind, WorldBlob blob = null, int index = 0)
        {
            var package = new ZPackage();
            package.Write(WorldCodec.Protocol);
            package.Write(_world);
            package.Write(_generation);
            package.Write(nonce);
            package.Write(kind);
            if (kind == Chunk)
            {
                int offset = index * WorldCodec.ChunkBytes;
                // The last chunk is shorter. With 4096-byte chunks and a 10000-byte blob, index 2
                // starts at 8192 and carries 1808 bytes.
                var chunk = new byte[Math.Min(WorldCodec.ChunkBytes, blob.Bytes.Length - offset)];
                Buffer.BlockCopy(blob.Bytes, offset, chunk, 0, chunk.Length);
                package.Write(blob.Hash);
                package.Write(blob.Bytes.Length);
                package.Write(index);
                package.Write(chunk);
            }
            rpc.Invoke(DataName, package);
        }

        // Guest side: asks once signed in and again every SyncSeconds; a request without an answer
        // gives up after SyncTimeout.
        private static void Guest()
        {
            ZNetPeer server = _net.GetServerPeer();
            // The server connection must be signed in and carry the registered Data handler before
            // anything is asked.
            if (server == null || server.m_uid == 0 || server.m_rpc == null || !Registered.Contains(server.m_rpc))
                return;
            float now = Time.unscaledTime;
            // A timed-out request is dropped; a new one goes out in the same tick if _next has
            // passed.
            if (_transfer != null && now >= _deadline)
            {
                _transfer = null;
                Status = "No answer from the host within " + Settings.SyncTimeout.Value + " s, it may not run Valheim Navigator.";
            }
            if (_transfer != null || now < _next)
                return;
            // Each request gets a new nonce, so Data ignores answers to any earlier one.
            _transfer = new WorldTransfer(_world, _generation, ++_nonce);
            _asked = now;
            _deadline = now + Settings.SyncTimeout.Value;
            // The request repeats every SyncSeconds even after a success; the hash it carries lets
            // the host answer Same when nothing changed.
            _next = now + Settings.SyncSeconds.Value;
            var package = new ZPackage();
            package.Write(WorldCodec.Protocol);
            package.Write(_world);
            package.Write(_generation);
            package.Write(_nonce);
            package.Write(_blob != null ? _blob.Hash : "");
            server.m_rpc.Invoke(RequestName, package);
        }

        private static void Data(ZRpc rpc, ZPackage package)
        {
            // Data is accepted only from the server's own connection, and only for the last request.
            if (_net == null || _net.IsServer() || _net.GetServerPeer()?.m_rpc != rpc)
                return;
            try
            {
                int protocol = package.ReadInt();
                long world = package.ReadLong();
                int generation = package.ReadInt();
                long nonce = package.ReadLong();
                int kind = package.ReadInt();
                // A stale nonce is ignored before any other check, even a refusal.
                if (nonce != _nonce || _transfer == null)
                    return;
                if (protocol != WorldCodec.Protocol || kind == Refusal)
                {
                    _transfer = null;
                    Status = "The host runs another Valheim Navigator world sync version or world.";
                    return;
                }
                // An answer for another world or generation is ignored, and the transfer is left
                // to time out.
                if (world != _world || generation != _generation)
                    return;
                if (kind == None)
                {
                    _transfer = null;
                    // A host that shares nothing clears whatever catalog the guest held; the cache
                    // file isn't touched here.
                    Publish(null);
                    Status = "The host does not share its world locations (ShareLocations is off there). Pins and manual routes are available.";
                    return;
                }
                if (kind == Same)
                {
                    _transfer = null;
                    Status = "Received " + Counts() + " from the host.";
                    return;
                }
                // C# evaluates arguments left to right, so hash, total length, index and bytes are
                // read in Send's order. A chunk that Add rejects is ignored.
                if (kind != Chunk || !_transfer.Add(world, generation, nonce, package.ReadString(), package.ReadInt(), package.ReadInt(), package.ReadByteArray()))
                    return;
                // Each chunk renews the deadline, so only a stalled transfer times out.
                _deadline = Time.unscaledTime + Settings.SyncTimeout.Value;
                if (!_transfer.Complete)
                    return;
                WorldTransfer done = _transfer;
                _transfer = null;
                // Decode gets the expected world, generation and hash. If it throws, Warn records
                // it, and because the transfer is already gone the next scheduled request starts
                // over.
                WorldBlob blob = WorldCodec.Decode(done.Bytes, _world, _generation, done.Hash);
                // Only a decoded catalog is cached; ReadCache offers it at the next start of this
                // world and generation.
                WorldCodec.SaveCache(CachePath(), blob.Bytes);
                Publish(blob);
                Status = "Received " + Counts() + " from the host.";
                Note("world catalog from the host: " + Counts());
            }
            catch (Exception error)
            {
                Warn(error);
            }
        }

        // Host state for a guest's request: its nonce and the hash it holds, and once sending started
        // the blob and the index of the next chunk.
        private sealed class Pending
        {
            internal long Nonce;
            internal string Hash;
            internal WorldBlob Blob;
            internal int Index;
        }
    }
}
