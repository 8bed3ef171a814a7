/*
 * Crew sync: a guest's hello readies the host, and the host's snapshot shows its chapter on
 * a guest. Then the rules: versions checked at most once a second, the four- and ten-second
 * freshness, the locked session and rising sequence, invalid snapshots, bounded text and a
 * conflicting handler. Host and guest run one after the other in this process.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Level2Casino.Example;
using Mirror;
using Xunit;

namespace Level2Casino.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// The status every unready check in this class expects, whether the host lacks a fresh
        /// guest hello or a guest lacks a fresh snapshot.
        /// </summary>
        private const string Waiting = "Waiting for LEVEL 2 CASINO 0.1.7 and Chaos Night 0.6.4 on the whole crew";
        /// <summary>
        /// Two 32-character session ids: A is the session each guest test locks onto first, and B
        /// is another host's session.
        /// </summary>
        private static readonly string A = new string('a', 32), B = new string('b', 32);

        /// <summary>
        /// Frames a message the way Deliver takes it, with the message id as an unsigned short and
        /// then the body from Mirror's generated writer, so a test can inject bytes without a
        /// transport.
        /// </summary>
        private static byte[] Pack<T>(T message) where T : struct, NetworkMessage
        {
            var writer = new NetworkWriter();
            writer.WriteUShort(NetworkMessages.GetId<T>());
            Writer<T>.write(writer, message);
            return writer.ToArray();
        }

        private static byte[] Hello(string chaos) { return Pack(new L2Hello { Version = "0.1.7", ChaosVersion = chaos }); }

        /// <summary>
        /// The defaults make a valid phase 1 snapshot, unlocked on day 2 with layout revision 1;
        /// each test changes one field to hit a single rule.
        /// </summary>
        private static L2Snapshot State(string session, long sequence, byte phase = 1, int day = 2, int layout = 1,
            string status = "", bool coin = false)
        {
            return new L2Snapshot { Session = session, Sequence = sequence, Ready = true, Phase = phase, UnlockDay = day,
                LayoutRevision = layout, Status = status, CoinWon = coin };
        }

        /// <summary>
        /// Puts the plugin in the host role with one guest connection (id 1, steam id 2), then runs
        /// one 0.1 s frame so the connection is seen before any hello arrives.
        /// </summary>
        private static NetworkConnectionToClient Host()
        {
            Fixture.Start();
            NetworkConnectionToClient peer = NetworkServer.AddConnection(1, true, true, StandInHost.Player("Guest", 2));
            Fixture.Run(1);
            return peer;
        }

        /// <summary>
        /// Stops the server the fixture started and connects as a client, so the same plugin
        /// instance acts as a guest.
        /// </summary>
        private static Plugin Guest()
        {
            Plugin plugin = Fixture.Start();
            NetworkServer.Shutdown();
            NetworkClient.Connect();
            Fixture.Run(1);
            return plugin;
        }

        [Fact]
        public void AGuestsHelloReadiesTheHostWhoseChapterTheGuestShows()
        {
            Plugin plugin = Guest();
            // On connecting, the guest sends only its hello, which is kept so it can be replayed
            // on the host later in the same process.
            byte[] hello = NetworkClient.connection.Sent.Single();
            NetworkClient.Shutdown();
            NetworkServer.StartHost(StandInHost.Player("Host", StandInHost.HostSteamId));
            NetworkConnectionToClient peer = NetworkServer.AddConnection(1, true, true, StandInHost.Player("Guest", 2));
            Fixture.Run();
            Assert.Equal(Waiting, plugin.Status);
            NetworkServer.Deliver(peer, hello);
            Fixture.Run(1);
            Assert.Equal("", plugin.Status);
            // The host unlocks and activates, and the last message to the peer is the snapshot
            // that results.
            Assert.True(plugin.TryUnlockLevel2(true, Level2Bridge.Manager));
            plugin.ActivateLevel2();
            byte[] snapshot = peer.Sent.Last();
            NetworkServer.Shutdown();
            NetworkClient.Connect();
            Fixture.Run(1);
            // Back in the guest role, the chapter is expected to stay inactive until the host's
            // snapshot arrives.
            Assert.False(plugin.ActiveLevel2);
            NetworkClient.Deliver(snapshot);
            Assert.True(plugin.ActiveLevel2 && plugin.CoinWon && plugin.BonusReady);
            Assert.Equal("", plugin.Status);
        }

        [Fact]
        public void AVersionMismatchIsRefusedAndHellosCountOnceASecond()
        {
            NetworkConnectionToClient peer = Host();
            // A 0.6.3 hello is refused, and 11 frames (1.1 s) later the host still waits and has
            // sent the peer nothing.
            NetworkServer.Deliver(peer, Hello("0.6.3"));
            Fixture.Run(11);
            Assert.Equal(Waiting, Plugin.Instance.Status);
            Assert.Empty(peer.Sent);
            NetworkServer.Deliver(peer, Hello("0.6.4"));
            Fixture.Run(1);
            // A mismatched hello 0.1 s after the good one is expected to be ignored, because only
            // one hello counts per second, so the host is still ready 0.5 s later.
            NetworkServer.Deliver(peer, Hello("0.6.3"));
            Fixture.Run(5);
            Assert.Equal("", Plugin.Instance.Status);
            Assert.NotEmpty(peer.Sent);
        }

        [Fact]
        public void AStaleGuestAndASilentPeerAreNoLongerReady()
        {
            NetworkConnectionToClient peer = Host();
            NetworkServer.Deliver(peer, Hello("0.6.4"));
            // 97 frames is 9.7 s after the hello, inside ten seconds; 5 more frames make 10.2 s,
            // and readiness lapses.
            Fixture.Run(97);
            Assert.Equal("", Plugin.Instance.Status);
            Fixture.Run(5);
            Assert.Equal(Waiting, Plugin.Instance.Status);

            Plugin guest = Guest();
            NetworkClient.Deliver(Pack(State(A, 1)));
            // After the snapshot, 38 frames (3.8 s) keep the guest ready, and 3 more reach 4.1 s,
            // past the four-second freshness.
            Fixture.Run(38);
            Assert.Equal("", guest.Status);
            Fixture.Run(3);
            Assert.Equal(Waiting, guest.Status);
        }

        [Fact]
        public void AnotherSessionOrAnOldSequenceIsRefusedUntilANewConnection()
        {
            Plugin plugin = Guest();
            // Sequence 5 locks the guest onto session A. The next two snapshots are expected to be
            // refused, one for session B and one for sequence 4, so their phase 2 is not applied.
            NetworkClient.Deliver(Pack(State(A, 5)));
            NetworkClient.Deliver(Pack(State(B, 6, 2)));
            NetworkClient.Deliver(Pack(State(A, 4, 2)));
            Assert.True(plugin.Level2Unlocked && !plugin.ActiveLevel2);
            // Sequence 6 on A rises past 5 and is taken. A new connection clears the lock, so B
            // with sequence 1 is accepted and its phase 3 completes the chapter.
            NetworkClient.Deliver(Pack(State(A, 6, 2)));
            Assert.True(plugin.ActiveLevel2);
            NetworkClient.Connect();
            Fixture.Run(1);
            NetworkClient.Deliver(Pack(State(B, 1, 3)));
            Assert.True(plugin.CompletedLevel2);
        }

        [Fact]
        public void InvalidSnapshotsAreRefused()
        {
            Plugin plugin = Guest();
            // Each snapshot changes one field from the valid default: a session of 'g's, sequence
            // 0, phase 4, phase 0, phase 0 with day 0 and the coin won, phase 1 with day 0, layout
            // 2, and a 257-character status. None may leave the guest ready.
            foreach (L2Snapshot state in new[] { State(new string('g', 32), 1), State(A, 0), State(A, 1, 4),
                State(A, 1, 0), State(A, 1, 0, 0, coin: true), State(A, 1, 1, 0), State(A, 1, layout: 2),
                State(A, 1, status: new string('x', 257)) })
            {
                NetworkClient.Deliver(Pack(state));
                Assert.Equal(Waiting, plugin.Status);
            }
            // The valid default is still accepted afterwards, so no refusal left the guest stuck.
            NetworkClient.Deliver(Pack(State(A, 1)));
            Assert.True(plugin.Level2Unlocked);
        }

        [Fact]
        public void TextOverItsBoundFailsToSerialiseOrRead()
        {
            Fixture.Start();
            // Writing is expected to throw for a 17-character Chaos version and for a status of
            // 385 'é' characters.
            Assert.Throws<ArgumentException>(() => Hello(new string('1', 17)));
            Assert.Throws<ArgumentException>(() => Pack(State(A, 1, status: new string('é', 385))));
            var writer = new NetworkWriter();
            writer.WriteUShort(17);
            writer.WriteBytes(new byte[17], 0, 17);
            // Reading is expected to throw InvalidDataException for a 17 length prefix followed by
            // 17 bytes, and for the three-byte input.
            Assert.Throws<InvalidDataException>(() => Reader<L2Hello>.read(new NetworkReader(writer.ToArray())));
            Assert.Throws<InvalidDataException>(() => Reader<L2Hello>.read(new NetworkReader(new byte[] { 16, 0, 1 })));
        }

        [Fact]
        public void AConflictingHandlerHoldsTheNetworkAndSendsNothing()
        {
            Plugin plugin = Fixture.Start();
            NetworkServer.Shutdown();
            NetworkClient.Connect();
            // A foreign snapshot handler registered before the plugin's frames run makes the
            // plugin's own registration collide, and while the conflict lasts the guest sends no
            // hello.
            NetworkClient.RegisterHandler<L2Snapshot>(state => { });
            Fixture.Run();
            Assert.Equal("LEVEL 2 network handler conflict", plugin.Status);
            Assert.Empty(NetworkClient.connection.Sent);
            // Destroying the plugin must leave the foreign handler in place, read here from
            // Mirror's private handler table.
            UnityEngine.Object.Destroy(Chainloader.ManagerObject);
            Fixture.Run(1);
            var table = (System.Collections.IDictionary)AccessTools.Field(typeof(NetworkClient), "handlers").GetValue(null);
            Assert.True(table.Contains(NetworkMessages.GetId<L2Snapshot>()));
        }
    }
}
