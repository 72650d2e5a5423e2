using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace GenerallyLit
{
    // ------------------------------------------------------------------
    // Server owns the config; clients follow.
    //
    // The server sends its values to every peer, and every client adopts
    // what the server says while connected. Leaving the server restores
    // the local config.
    //
    // Wire format has a version number. A client that receives a
    // different version than it expects keeps its own values and says so.
    // ------------------------------------------------------------------
    internal static class ConfigSync
    {
        private const string RPC_NAME = "GenerallyLit_Config";

        internal static bool UsingServerValues { get; private set; }

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        private static ZPackage Pack(Values v)
        {
            ZPackage p = new ZPackage();
            // Leads every package so a receiver can reject a layout it does not know before
            // reading fields in the wrong order.
            p.Write(1);
            p.Write(v.DaySeconds);
            p.Write(v.NightSeconds);
            p.Write(v.StackMultiplier);
            p.Write(v.WeightMultiplier);
            // Written last so a receiver that stops after the weight multiplier still reads the
            // four fields before it correctly.
            p.Write(v.SendRate);
            return p;
        }

        private static Values Unpack(ZPackage pkg)
        {
            // The version is read first; a package with any other value yields null and nothing
            // after it is read.
            int version = pkg.ReadInt();
            if (version != 1)
            {
                Plugin.Log.LogWarning(
                    $"Server sent Generally Lit Server Mod wire version {version}, expected 1. " +
                    "Versions differ - keeping local values.");
                return null;
            }
            Values v = new Values();
            // Each value is clamped to the local entry's range, so a server outside that range
            // cannot push, say, a 5-second day or a stack multiplier of 0.
            v.DaySeconds        = Clamp(Plugin.CfgDaySeconds, pkg.ReadInt());
            v.NightSeconds      = Clamp(Plugin.CfgNightSeconds, pkg.ReadInt());
            v.StackMultiplier   = Clamp(Plugin.CfgStackMultiplier, pkg.ReadSingle());
            v.WeightMultiplier  = Clamp(Plugin.CfgWeightMultiplier, pkg.ReadSingle());
            // An older server writes nothing here.
            v.SendRate          = pkg.GetPos() < pkg.Size()
                ? Clamp(Plugin.CfgSendRate, pkg.ReadInt())
                : Plugin.CfgSendRate.Value;
            return v;
        }

        // Holds a received value to the same range the local config accepts.
        private static T Clamp<T>(ConfigEntry<T> entry, T value)
        {
            // An entry bound without an acceptable range returns the received value unchanged.
            AcceptableValueBase range = entry.Description?.AcceptableValues;
            return range == null ? value : (T)range.Clamp(value);
        }

        // Registers the RPC as soon as the route manager is constructed.
        [HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, new[] { typeof(bool) })]
        private static class RegisterOnRpcReady
        {
            private static void Postfix(ZRoutedRpc __instance)
            {
                // Registering in the constructor postfix means the handler exists before any peer
                // can send the config.
                Register(__instance);
            }
        }

        internal static void Register(ZRoutedRpc rpc)
        {
            if (rpc == null) return;
            rpc.Register<ZPackage>(RPC_NAME, OnReceived);
            Plugin.Log.LogInfo($"Registered RPC {RPC_NAME}.");
        }

        // Late joiners connect long after the config was broadcast once,
        // so the server sends it again whenever a peer joins.
        //
        // Sent to every peer, not just the one that joined. A peer
        // receiving an identical config applies it again, which changes
        // nothing.
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        private static class PeerJoined
        {
            private static void Postfix()
            {
                // Runs after every peer info exchange; the server check inside keeps clients from
                // broadcasting.
                BroadcastIfServer();
            }
        }

        internal static void BroadcastIfServer()
        {
            if (!IsServer || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(
                ZRoutedRpc.Everybody, RPC_NAME, Pack(Values.Local()));
            Plugin.Log.LogInfo($"Sent settings to all peers: {Values.Local()}");
        }

        private static void OnReceived(long sender, ZPackage pkg)
        {
            if (IsServer) return; // the server already has its own values in force

            Values v = Unpack(pkg);
            if (v == null) return;

            // Taken before Apply, because after it Active holds the server's values and the
            // comparison would be against itself.
            Values mine = Values.Local();
            // Set before Apply so a setting-change callback during it sees the server's values as
            // in force.
            UsingServerValues = true;
            v.Apply("from server");

            // If the server differs from the local file, say so rather than
            // letting a player wonder why their config is not being used.
            // Compared against the local FILE, not Active - Active may
            // already be the server's values by the time we get here.
            if (!v.SameAs(mine))
            {
                Plugin.Log.LogWarning(
                    "This server sets Generally Lit Server Mod differently from your own config. " +
                    "The server's values are the ones in force; yours come back when you leave.");
                Plugin.Log.LogWarning($"  server: {v}");
                Plugin.Log.LogWarning($"  yours : {mine}");
            }
        }

        // Leaving a server brings the local config back.
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class Disconnected
        {
            private static void Postfix()
            {
                // Nothing to restore while the process is exiting.
                if (Plugin.ShuttingDown) return;
                // A failure here is logged and swallowed so it cannot break the game's own
                // shutdown.
                try { RevertToLocal(); }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"Could not restore local settings on disconnect: {e.Message}");
                }
            }
        }

        private static void RevertToLocal()
        {
            // A client that never received server values has nothing to undo; a host never sets
            // this flag.
            if (!UsingServerValues) return;
            // Cleared before Apply so a local change arriving during it is not ignored.
            UsingServerValues = false;
            Values.Local().Apply("left server, back to local config");
        }
    }
}
