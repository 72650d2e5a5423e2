/*
 * Tests how the plugin syncs its settings over the stub's loopback network, with one process
 * playing both the server and the player. Join creates the server and then the client, taking each
 * side's ZRoutedRpc right after its ZNet is made. Become sets the game statics to the side about
 * to run a frame. FramesUntilLogged then pumps that side's Update until a line shows up in the log
 * Host captures. SendsInOneSecond drives the stub's ZDOMan timer directly and needs no network.
 */
using System.Diagnostics;
using Xunit;

namespace GenerallyLit.Tests
{
    public class NetworkTests
    {
        private const string RpcName = "GenerallyLit_Config";

        // One process plays both sides, so whichever side runs a frame is the game's network then.
        private static void Become(ZNet net, ZRoutedRpc rpc)
        {
            ZNet.instance = net;
            ZRoutedRpc.instance = rpc;
        }

        private static void FramesUntilLogged(ZNet net, ZRoutedRpc rpc, string text)
        {
            Stopwatch waited = Stopwatch.StartNew();
            Become(net, rpc);
            // Gives up after 5 seconds of real time, so a message that never comes fails the
            // assertion below instead of hanging the run.
            while (!Host.Log.Contains(text) && waited.Elapsed.TotalSeconds < 5)
                net.Update();
            Assert.Contains(text, Host.Log);
        }

        // A server on a free port and a player that has joined it.
        private static (ZNet server, ZRoutedRpc serverRpc, ZNet client, ZRoutedRpc clientRpc) Join()
        {
            ZNet server = new ZNet(true);
            // Taken right after the constructor, because each new ZNet makes a ZRoutedRpc that
            // replaces ZRoutedRpc.instance, and the client made next would hide this one.
            ZRoutedRpc serverRpc = ZRoutedRpc.instance;
            // Port 0 lets the system pick a free port, and Listen returns it for the client to
            // join.
            int port = server.Listen(0);
            ZNet client = new ZNet(false);
            ZRoutedRpc clientRpc = ZRoutedRpc.instance;
            client.Connect(port);
            // The server's Update accepts the pending connection, and the wait lasts until the
            // plugin logs that it sent its settings.
            FramesUntilLogged(server, serverRpc, "Sent settings to all peers");
            return (server, serverRpc, client, clientRpc);
        }

        [Fact]
        public void ServerValuesReachThePlayerAndLeavingRestoresItsOwn()
        {
            Host.Reset();
            Plugin.CfgStackMultiplier.Value = 3f;
            var (server, serverRpc, client, clientRpc) = Join();
            // No frame runs between this set and the assertion, so the change is sent at once: the
            // expected line carries stacks x3 from before the join and weight x0.5 from now.
            Plugin.CfgWeightMultiplier.Value = 0.5f;
            Assert.Contains("Sent settings to all peers: day=840s night=360s stacks=x3 weight=x0.5", Host.Log);

            // The player's own file.
            Become(client, clientRpc);
            Plugin.CfgStackMultiplier.Value = 1f;
            Plugin.CfgWeightMultiplier.Value = 1f;
            FramesUntilLogged(client, clientRpc, "Applied (from server): day=840s night=360s stacks=x3 weight=x0.5");
            // The player got both packages in order, and this is the first one, sent at the join
            // with weight x1; the trailing space keeps it from matching a longer number.
            Assert.Contains("Applied (from server): day=840s night=360s stacks=x3 weight=x1 ", Host.Log);
            Assert.Contains("server: day=840s night=360s stacks=x3 weight=x0.5 sends=30/s", Host.Log);
            Assert.Contains("yours : day=840s night=360s stacks=x1 weight=x1 sends=30/s", Host.Log);
            // Wood's 50 times the server's x3 gives 150, and its weight of 2 times the server's
            // x0.5 gives 1, even though the player's own file says x1 for both.
            Assert.Equal(150, Host.Shared("Wood").m_maxStackSize);
            Assert.Equal(1f, Host.Shared("Wood").m_weight);

            Plugin.CfgDaySeconds.Value = 700;
            Assert.Contains("this server's values are in force", Host.Log);
            // A local change while joined is only logged, and the day stays at the server's 840 +
            // 360 = 1200.
            Assert.Equal(1200, EnvMan.instance.m_dayLengthSec);

            client.Shutdown();
            Assert.Contains("Applied (left server, back to local config): day=700s night=360s stacks=x1 weight=x1", Host.Log);
            Assert.Equal(50, Host.Shared("Wood").m_maxStackSize);
            // After leaving, the player's own values apply: 700 + 360 = 1060 seconds a day, and
            // Wood back to 50 × 1.
            Assert.Equal(1060, EnvMan.instance.m_dayLengthSec);
            server.Shutdown();
        }

        [Fact]
        public void PackagesOfAnotherVersionOrAnOlderServerKeepLocalValues()
        {
            Host.Reset();
            var (server, serverRpc, client, clientRpc) = Join();
            Become(client, clientRpc);
            Plugin.CfgSendRate.Value = 12;

            ZPackage other = new ZPackage();
            // The first int is the wire version; with 2 instead of 1, the player rejects the
            // package and keeps its day length.
            other.Write(2);
            other.Write(600);
            serverRpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, other);
            FramesUntilLogged(client, clientRpc, "wire version 2, expected 1");
            Assert.Equal(1200, EnvMan.instance.m_dayLengthSec);

            // Everything out of range, and no send rate.
            ZPackage older = new ZPackage();
            older.Write(1);
            older.Write(5);
            older.Write(100000);
            older.Write(0f);
            older.Write(20f);
            serverRpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, older);
            // Each value is held to its range (day 5 to 10, night 100000 to 86400, stacks 0 to x1,
            // weight 20 to x10), and the package without a send rate leaves the player's own 12.
            FramesUntilLogged(client, clientRpc, "Applied (from server): day=10s night=86400s stacks=x1 weight=x10 sends=12/s");

            client.Shutdown();
            server.Shutdown();
        }

        private static int SendsInOneSecond(ZNet net)
        {
            ZNet.instance = net;
            ZDOMan zdoMan = new ZDOMan();
            ZDOPeer peer = new ZDOPeer();
            zdoMan.m_peers.Add(peer);
            // 64 frames of 1/64 s make one second of game time; the game's own timer fires on the
            // frame after it passes 0.05 s, which is every 4th frame here (0.0625 s), so it gives
            // 16 sends.
            for (int frame = 0; frame < 64; frame++)
                zdoMan.SendZDOToPeers2(1f / 64f);
            return peer.m_sends;
        }

        [Fact]
        public void SendRateSetsPlayerSendsAndLeavesTheServer()
        {
            Host.Reset();
            ZNet client = new ZNet(false);
            ZNet server = new ZNet(true);

            Assert.InRange(SendsInOneSecond(client), 29, 30);
            // The server keeps the game's 16 sends a second whatever the setting, and a rate of 0
            // on the player falls back to those same 16.
            Assert.Equal(16, SendsInOneSecond(server));
            Plugin.CfgSendRate.Value = 0;
            Assert.Equal(16, SendsInOneSecond(client));
        }
    }
}
