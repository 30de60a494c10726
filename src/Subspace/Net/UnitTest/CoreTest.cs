/*
 * These xUnit tests drive a client Core and a server Core directly, with no sockets. Pump and
 * Exchange move NextOut datagrams into the peer's NewMessage until both ends are quiet, Connect
 * builds a pair from one EncryptionType, Drain empties a Core's outgoing queue, and Feed injects
 * raw bytes. The asserted bytes pin down wire formats: a reliable packet is 0x00 0x03, a 4-byte
 * little-endian sequence number, then the payload; an ack is 0x00 0x04 with that number. Other
 * tests cover reordering, duplicates, resend timing, streams, chunks, clusters, sync and
 * disconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Subspace.Net2;
using Xunit;

namespace Subspace.Net.UnitTest
{
    public class CoreTest
    {
        /// <summary>Hands every datagram one Core queued to the other, as a caller's loop would.</summary>
        private static bool Pump(Core from, Core to)
        {
            List<Message> sent = Drain(from);
            foreach (Message m in sent)
                to.NewMessage(new Message(m.ToArray()));
            return sent.Count > 0;
        }

        private static void Exchange(Core client, Core server)
        {
            // Both directions are pumped every round because of the |. The loop ends only when one
            // round moves nothing either way, so it would spin forever if the Cores kept producing
            // datagrams.
            while (Pump(client, server) | Pump(server, client)) { }
        }

        private static (Core client, Core server) Connect(EncryptionType type)
        {
            Core client = new Core();
            Core server = new Core(ConnectionMode.SERVER, type);
            client.SendConnection(type);
            // Connect does not check the states itself; each test asserts READY or relies on it.
            Exchange(client, server);
            return (client, server);
        }

        private static List<Message> Drain(Core core)
        {
            List<Message> all = new List<Message>();
            for (Message m; (m = core.NextOut()) != null;)
                all.Add(m);
            return all;
        }

        private static void Feed(Core core, params byte[] bytes)
        {
            core.NewMessage(new Message(bytes));
        }

        [Theory]
        [InlineData(EncryptionType.NONE)]
        [InlineData(EncryptionType.NONE_CTM)]
        [InlineData(EncryptionType.VIE)]
        [InlineData(EncryptionType.VIE_CTM)]
        public void ConnectThenReliableArrives(EncryptionType type)
        {
            var (client, server) = Connect(type);
            using (client)
            using (server)
            {
                Assert.Equal(ConnectionState.READY, client.State);
                Assert.Equal(ConnectionState.READY, server.State);

                client.SendReliable(new Message(new byte[] { 0x09, 0x08, 0x07, 0x06, 0x05 }));
                byte[] wire = client.NextOut().ToArray();
                // This is the expected unencrypted wire form: header 0x00 0x03, sequence 0 as the
                // first reliable after connect, then the five payload bytes. The assertion
                // requires an exact match for the NONE types and a difference for the VIE types.
                byte[] plain = { 0x00, 0x03, 0, 0, 0, 0, 0x09, 0x08, 0x07, 0x06, 0x05 };
                Assert.Equal(type == EncryptionType.NONE || type == EncryptionType.NONE_CTM, wire.SequenceEqual(plain));

                // The wire bytes are fed directly instead of pumped, so the server decrypts
                // exactly what was checked above.
                Feed(server, wire);
                Assert.Equal(new byte[] { 0x09, 0x08, 0x07, 0x06, 0x05 }, server.NextIn().ToArray());
            }
        }

        [Fact]
        public void ConnectionErrorPaths()
        {
            using Core server = new Core(ConnectionMode.SERVER, EncryptionType.NONE);
            // A server-mode Core must reject SendConnection with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => server.SendConnection(EncryptionType.NONE));

            using Core client = new Core();
            // This client never connected, so the test expects SendMsg to queue nothing.
            client.SendMsg(new Message(new byte[] { 0x01 }));
            Assert.Null(client.NextOut());
        }

        [Fact]
        public void ReliableOutOfOrderIsDeliveredInOrder()
        {
            var (client, server) = Connect(EncryptionType.VIE);
            using (client)
            using (server)
            {
                for (byte i = 1; i <= 3; i++)
                    client.SendReliable(new Message(new byte[] { i }));
                List<Message> sent = Drain(client);

                // The server gets sequences 2, 1, 0 and must hold the later ones back so NextIn
                // still yields payloads 1, 2, 3.
                foreach (Message m in Enumerable.Reverse(sent))
                    Feed(server, m.ToArray());

                for (byte i = 1; i <= 3; i++)
                    Assert.Equal(new byte[] { i }, server.NextIn().ToArray());
                Assert.Null(server.NextIn());
            }
        }

        [Fact]
        public void RepeatedReliableIsAckedAgainNotDeliveredTwice()
        {
            var (client, server) = Connect(EncryptionType.NONE);
            using (client)
            using (server)
            {
                client.SendReliable(new Message(new byte[] { 0x42 }));
                byte[] wire = client.NextOut().ToArray();
                Feed(server, wire);
                Feed(server, wire);

                Assert.Equal(new byte[] { 0x42 }, server.NextIn().ToArray());
                Assert.Null(server.NextIn());
                // Each copy of the duplicate gets its own ack with sequence 0, so two identical
                // acks are expected while the payload is delivered once.
                byte[] ack = { 0x00, 0x04, 0, 0, 0, 0 };
                Assert.Equal(new[] { ack, ack }, Drain(server).Select(m => m.ToArray()));
            }
        }

        [Fact]
        public void UnackedReliableIsResentUntilAcked()
        {
            var (client, server) = Connect(EncryptionType.NONE);
            using (client)
            using (server)
            {
                client.SendReliable(new Message(new byte[] { 0x42 }));
                byte[] wire = client.NextOut().ToArray();

                Message resent = null;
                // Polls every 50 ms for up to 5000 ms, which is 100 tries, and the resent packet
                // must match the first send byte for byte.
                for (int waited = 0; resent == null && waited < 5000; waited += 50)
                {
                    Thread.Sleep(50);
                    resent = client.NextOut();
                }
                Assert.NotNull(resent);
                Assert.Equal(wire, resent.ToArray());

                Feed(server, wire);
                Pump(server, client);
                // Draining clears anything the client queued before the ack arrived. After that,
                // 1.5 s of silence shows the ack stopped the resends.
                Drain(client);
                Thread.Sleep(1500);
                Assert.Null(client.NextOut());
            }
        }

        /// <summary>A message longer than one packet, sent by a client, reaches the server as one message.</summary>
        private static void LongMessageArrivesWhole(Action<Core, Message> send)
        {
            var (client, server) = Connect(EncryptionType.VIE);
            using (client)
            using (server)
            {
                // The length is two full packets plus 100 bytes, so at least three packets are
                // needed. i % 251 + 1 keeps every byte between 1 and 251: i = 250 gives 251 and i
                // = 251 gives 1.
                byte[] data = Enumerable.Range(0, Core.MAX_STREAM_PACKET_SIZE * 2 + 100).Select(i => (byte)(i % 251 + 1)).ToArray();
                send(client, new Message(data));
                Exchange(client, server);

                Assert.Equal(data, server.NextIn().ToArray());
                Assert.Null(server.NextIn());
            }
        }

        [Fact]
        public void LongStreamArrivesWhole()
        {
            LongMessageArrivesWhole((client, msg) => client.SendStream(msg));
        }

        [Fact]
        public void StreamCancelDropsHalfStreamAndIsAcked()
        {
            var (client, server) = Connect(EncryptionType.NONE);
            using (client)
            using (server)
            {
                // A raw stream packet with header 0x00 0x0A announces a total of 10 bytes
                // (little-endian) but carries only 4. The cancel 0x00 0x0B must then be answered
                // with a reliable packet, sequence 0, that carries 0x00 0x0C.
                Feed(server, 0x00, 0x0A, 10, 0, 0, 0, 0x61, 0x62, 0x63, 0x64);
                Feed(server, 0x00, 0x0B);
                Assert.Equal(new byte[] { 0x00, 0x03, 0, 0, 0, 0, 0x00, 0x0C }, server.NextOut().ToArray());

                // A new stream of length 3 that arrives whole proves the 4 cancelled bytes were
                // dropped; otherwise they would be prefixed.
                Feed(server, 0x00, 0x0A, 3, 0, 0, 0, 0x78, 0x79, 0x7A);
                Assert.Equal(new byte[] { 0x78, 0x79, 0x7A }, server.NextIn().ToArray());
            }
        }

        [Fact]
        public void TwoChunkedMessagesQueuedBothIntact()
        {
            using Core core = new Core();
            // A fresh Core that never connected is used, and 0x08 body parts are closed by a 0x09
            // tail: 01 02 plus 03, then 07 plus 08 09. The second message must not inherit bytes
            // from the first.
            Feed(core, 0x00, 0x08, 0x01, 0x02);
            Feed(core, 0x00, 0x09, 0x03);
            Feed(core, 0x00, 0x08, 0x07);
            Feed(core, 0x00, 0x09, 0x08, 0x09);

            Assert.Equal(new byte[] { 0x01, 0x02, 0x03 }, core.NextIn().ToArray());
            Assert.Equal(new byte[] { 0x07, 0x08, 0x09 }, core.NextIn().ToArray());
        }

        [Fact]
        public void LongChunkArrivesAsOneMessage()
        {
            LongMessageArrivesWhole((client, msg) => client.SendChunk(msg));
        }

        [Fact]
        public void ClusterGivesEachEntry()
        {
            using Core core = new Core();
            // After the 0x00 0x0E header, each cluster entry is a length byte followed by that
            // many bytes: 2 gives AA BB and 3 gives CC DD EE.
            Feed(core, 0x00, 0x0E, 2, 0xAA, 0xBB, 3, 0xCC, 0xDD, 0xEE);

            Assert.Equal(new byte[] { 0xAA, 0xBB }, core.NextIn().ToArray());
            Assert.Equal(new byte[] { 0xCC, 0xDD, 0xEE }, core.NextIn().ToArray());
            Assert.Null(core.NextIn());
        }

        [Fact]
        public void SyncSetsServerTimeOffset()
        {
            var (client, server) = Connect(EncryptionType.NONE);
            using (client)
            using (server)
            {
                // A server whose clock runs ten seconds ahead.
                Message ahead = new Message(new byte[] { 0x00, 0x06 });
                // The first dword is the client's own time and the second is the server's time,
                // both in ticks divided by 10.
                ahead.PushDWord(TimerAccurate.GetTickCount() / 10);
                ahead.PushDWord(TimerAccurate.GetTickCount() / 10 + 1000);
                client.NewMessage(ahead);
                // A gap of 1000 units must give an offset of about 10000 ms, so one unit is 10 ms.
                Assert.InRange((int)client.ServerTimeOffset, 9900, 10100);

                client.SendSync();
                Exchange(client, server);
                // Both Cores share one process clock, so a real sync must bring the offset back
                // near zero.
                Assert.InRange((int)client.ServerTimeOffset, -100, 100);
            }
        }

        [Fact]
        public void DisconnectClosesBothEnds()
        {
            var (client, server) = Connect(EncryptionType.VIE);
            using (client)
            using (server)
            {
                client.SendDisconnect();
                Exchange(client, server);

                Assert.Equal(ConnectionState.CLOSE, client.State);
                Assert.Equal(ConnectionState.CLOSE, server.State);
            }
        }
    }
}
