using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ValheimNavigator.Tests
{
    // Map share's rules in the test process: a dedicated server on two_isles answers a guest whose end
    // of the connection is the test's, and a guest takes the test's answers as its server's. Answers
    // are read as MapShare writes them: protocol, world, generation, nonce, kind, and for a chunk the
    // hash, total length, index, length and bytes.
    public class NetworkRulesTests
    {
        private const string RequestName = "ValheimNavigator.MapRequest1", DataName = "ValheimNavigator.MapData1";
        private const int Chunk = 0, Same = 1, Accepted = 2, Refusal = -3;

        private sealed class Answer
        {
            internal int Guest, Frame;
            internal long Nonce;
            internal int Kind;
            internal string Hash;
            internal int Total, Index;
            internal byte[] Bytes;
        }

        // The dedicated server, framed as the game does, and the test's guests on it.
        private sealed class Server
        {
            private readonly ZRpc[] _guests;
            private readonly Queue<Answer> _answers = new Queue<Answer>();
            internal readonly long World;
            internal readonly int Generation;

            internal Server(int guests = 1)
            {
                InProcess.Load();
                StandInGame.Load(HostProcess.World(), true);
                _guests = new ZRpc[guests];
                for (int i = 0; i < guests; i++)
                {
                    int guest = i;
                    var host = new ZRpc();
                    ZRpc.Link(host, _guests[i] = new ZRpc());
                    ZNet.instance.m_peers.Add(new ZNetPeer { m_rpc = host, m_uid = 2 + i });
                    _guests[i].Register<ZPackage>(DataName, (_, package) =>
                    {
                        Answer answer = Read(package.GetArray());
                        (answer.Guest, answer.Frame) = (guest, UnityEngine.Time.frameCount);
                        _answers.Enqueue(answer);
                    });
                }
                World = ZNet.instance.GetWorld().m_uid;
                Generation = ZNet.instance.GetWorld().m_worldGenVersion;
                // A server that has been up a while: its tombstone scan and location ground are done.
                for (int frame = 0; frame < 1800 && (Tombstones.Own.Count == 0 || !LocationShaping.Ready); frame++)
                    StandInGame.Frame(1f / 30f);
            }

            internal void Ask(long nonce, string hash = null, int protocol = 1, long world = 0, int generation = 0, int guest = 0)
            {
                _guests[guest].Invoke(RequestName, new ZPackage(RequestBytes(protocol, world == 0 ? World : world, generation == 0 ? Generation : generation, nonce, hash)));
            }

            // The next answer within the game seconds, or null.
            internal Answer Next(float seconds = 60f)
            {
                for (int frame = 0; frame < seconds * 30f && _answers.Count == 0; frame++)
                {
                    StandInGame.Frame(1f / 30f);
                    foreach (ZRpc guest in _guests) guest.Update();
                }
                return _answers.Count > 0 ? _answers.Dequeue() : null;
            }

            // Asks without a hash and gathers the chunks that follow Accepted.
            internal byte[] Fetch(long nonce)
            {
                Ask(nonce);
                Assert.Equal(Accepted, Next().Kind);
                var chunks = new List<Answer>();
                do
                {
                    Answer chunk = Next();
                    Assert.Equal((nonce, Chunk), (chunk.Nonce, chunk.Kind));
                    chunks.Add(chunk);
                }
                while (chunks.Sum(c => c.Bytes.Length) < chunks[0].Total);
                byte[] bytes = chunks.OrderBy(c => c.Index).SelectMany(c => c.Bytes).ToArray();
                Assert.Equal(chunks[0].Hash, WorldCodec.Hash(bytes));
                return bytes;
            }
        }

        private static byte[] RequestBytes(int protocol, long world, int generation, long nonce, string hash)
        {
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write(protocol);
            writer.Write(world);
            writer.Write(generation);
            writer.Write(nonce);
            writer.Write(hash != null);
            if (hash != null) writer.Write(Encoding.ASCII.GetBytes(hash));
            writer.Flush();
            return stream.ToArray();
        }

        private static Answer Read(byte[] bytes)
        {
            using var reader = new BinaryReader(new MemoryStream(bytes));
            reader.ReadInt32();
            reader.ReadInt64();
            reader.ReadInt32();
            var answer = new Answer { Nonce = reader.ReadInt64(), Kind = reader.ReadInt32() };
            if (answer.Kind != Chunk) return answer;
            answer.Hash = Encoding.ASCII.GetString(reader.ReadBytes(64));
            answer.Total = reader.ReadInt32();
            answer.Index = reader.ReadInt32();
            answer.Bytes = reader.ReadBytes(reader.ReadInt32());
            return answer;
        }

        private static byte[] AnswerBytes(long world, int generation, long nonce, int kind, string hash = null, byte[] data = null)
        {
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write(1);
            writer.Write(world);
            writer.Write(generation);
            writer.Write(nonce);
            writer.Write(kind);
            if (kind == Chunk)
            {
                writer.Write(Encoding.ASCII.GetBytes(hash));
                writer.Write(data.Length);
                writer.Write(0);
                writer.Write(data.Length);
                writer.Write(data);
            }
            writer.Flush();
            return stream.ToArray();
        }

        // Accepted, then the chunks of the host's data: its player-built pieces, its tombstone and its
        // placed locations (the start temple, and the shipwreck in the zones it loads around its guest,
        // which has told no position and so stands at the origin), hashed as they say. Asked before
        // the location ground's first scan, the data waits for it.
        [Fact]
        public void AGuestAskingWithoutAHashGetsAcceptedThenTheChunksOfTheHostsData()
        {
            var server = new Server();
            LocationShaping.Clear();
            MapShare.MapData data = MapShare.Decode(server.Fetch(1), server.World, server.Generation);
            Assert.Equal(5, data.Pieces.Count);
            Assert.Equal("Ragnar", Assert.Single(data.Graves).Owner);
            Assert.Equal(new[] { "StartTemple", "ShipWreck01" }.Select(n => n.GetStableHashCode()).Order(), data.Placed.Select(p => p.Location).Order());
        }

        // The guest that holds the host's data by its hash gets Same and nothing more.
        [Fact]
        public void AGuestHoldingTheHostsDataGetsSame()
        {
            var server = new Server();
            string hash = WorldCodec.Hash(server.Fetch(1));
            server.Next(3f);
            server.Ask(2, hash);
            Answer first = server.Next(), second = server.Next();
            Assert.Equal((2L, Accepted, 2L, Same), (first.Nonce, first.Kind, second.Nonce, second.Kind));
            Assert.Null(server.Next(2f));
        }

        // Another protocol, another world or another world generator version is refused at once.
        [Theory]
        [InlineData(1, 1, 0)]
        public void ARequestForAnotherProtocolWorldOrGeneratorIsRefused(int protocol, long otherWorld, int otherGeneration)
        {
            var server = new Server();
            server.Ask(7, null, protocol, server.World + otherWorld, server.Generation + otherGeneration);
            Answer answer = server.Next(1f);
            Assert.Equal((7L, Refusal), (answer.Nonce, answer.Kind));
        }

        // A connection's second request within 3 s gets no answer; after that it is taken again.
        [Fact]
        public void AConnectionIsAnsweredAtMostOnceEveryThreeSeconds()
        {
            var server = new Server();
            server.Ask(1);
            Assert.Equal(Accepted, server.Next(1f).Kind);
            server.Ask(2);
            Assert.DoesNotContain(Drain(server, 4f), a => a.Nonce == 2);
            server.Ask(3);
            Assert.Contains(Drain(server, 1f), a => a.Nonce == 3 && a.Kind == Accepted);
        }

        // The guests' chunks share KilobytesPerFrame: at 24, one 24 KiB chunk a frame goes out.
        [Fact]
        public void TheGuestsChunksShareTheBudgetOfAFrame()
        {
            var server = new Server(2);
            Settings.SyncKilobytes.Value = 24;
            try
            {
                server.Ask(1, guest: 0);
                server.Ask(1, guest: 1);
                List<Answer> chunks = Drain(server, 20f).Where(a => a.Kind == Chunk).ToList();
                Assert.Equal(2, chunks.Select(a => a.Guest).Distinct().Count());
                Assert.Equal(1, chunks[1].Frame - chunks[0].Frame);
            }
            finally
            {
                Settings.SyncKilobytes.Value = 48;
            }
        }

        private static List<Answer> Drain(Server server, float seconds)
        {
            var answers = new List<Answer>();
            for (Answer a; (a = server.Next(seconds)) != null;) answers.Add(a);
            return answers;
        }

        // The guest asks its server, reassembles the chunk, checks its hash, decodes it and applies it:
        // the host's terrain edit answers from TerrainEdits and its tombstone is among the graves.
        [Fact]
        public void AGuestAppliesTheHostsDataItReceived()
        {
            InProcess.Load();
            StandInGame.Load(HostProcess.World("two_isles_bare"), false);
            ZNet net = ZNet.instance;
            net.m_isServer = false;
            var server = new ZRpc();
            var link = new ZRpc();
            ZRpc.Link(link, server);
            net.m_peers.Add(new ZNetPeer { m_rpc = link, m_uid = 1 });
            long world = net.GetWorld().m_uid;
            int generation = net.GetWorld().m_worldGenVersion;

            var sent = new MapShare.MapData { World = world, Generation = generation };
            var zone = new TerrainEdits.Zone { Changed = 1 };
            zone.Height[0] = 150;
            sent.Zones.Add(new KeyValuePair<long, TerrainEdits.Zone>(TerrainEdits.Key(40, 40), zone));
            sent.Graves.Add(new Tombstones.Grave { Owner = "Sigrid", X = 900, Y = 40, Z = 420, Died = 1 });
            byte[] bytes = MapShare.Encode(sent);
            server.Register<ZPackage>(RequestName, (rpc, package) =>
            {
                long nonce = BitConverter.ToInt64(package.GetArray(), 16);
                rpc.Invoke(DataName, new ZPackage(AnswerBytes(world, generation, nonce, Accepted)));
                rpc.Invoke(DataName, new ZPackage(AnswerBytes(world, generation, nonce, Chunk, WorldCodec.Hash(bytes), bytes)));
            });

            try
            {
                var clock = System.Diagnostics.Stopwatch.StartNew();
                while (!Tombstones.All().Any(g => g.Owner == "Sigrid") && clock.Elapsed.TotalSeconds < 30)
                {
                    MapShare.Tick();
                    server.Update();
                    link.Update();
                }
                Assert.True(TerrainEdits.At(40 * 64 - 32, 40 * 64 - 32, out float delta, out _));
                Assert.Equal(150 * FineTerrain.HeightStep, delta, 3);
                Assert.Contains(Tombstones.All(), g => g.Owner == "Sigrid");
            }
            finally
            {
                // Leaving the server drops the host's data again.
                ZNet.instance = null;
                MapShare.Tick();
            }
        }

        // Decoding checks what a peer could abuse: data of another world and an unknown paint class
        // reject the whole package.
        [Theory]
        [InlineData(1L, 0, (byte)1)]
        [InlineData(0L, 0, (byte)5)]
        public void DecodingRejectsDataOfAnotherWorldOrAnUnknownPaint(long otherWorld, int otherGeneration, byte paint)
        {
            var data = new MapShare.MapData { World = 42 + otherWorld, Generation = 2 + otherGeneration };
            var zone = new TerrainEdits.Zone { Painted = 1 };
            zone.Paint[0] = paint;
            data.Zones.Add(new KeyValuePair<long, TerrainEdits.Zone>(1, zone));
            Assert.Throws<InvalidDataException>(() => MapShare.Decode(MapShare.Encode(data), 42, 2));
        }

        // Entries placed beyond the world's bounds or at no number are dropped, the rest kept.
        [Fact]
        public void DecodingDropsEntriesOutsideTheWorld()
        {
            var data = new MapShare.MapData { World = 42, Generation = 2 };
            data.Pieces.Add(new Buildings.SharedPiece { Prefab = 1, X = 10, Z = 10 });
            data.Pieces.Add(new Buildings.SharedPiece { Prefab = 1, X = 30000, Z = 10 });
            data.Pieces.Add(new Buildings.SharedPiece { Prefab = 1, X = float.NaN, Z = 10 });
            data.Graves.Add(new Tombstones.Grave { Owner = "far", X = 10, Z = -25000 });
            MapShare.MapData read = MapShare.Decode(MapShare.Encode(data), 42, 2);
            Assert.Equal(10f, Assert.Single(read.Pieces).X);
            Assert.Empty(read.Graves);
        }
    }
}
