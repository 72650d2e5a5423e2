using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GenerallyLit
{
    // ------------------------------------------------------------------
    // Send rate for this player's objects.
    //
    // Vanilla aims for 20 sends a second and in practice sends about 14,
    // because each send waits for the next frame. The prefix below runs
    // the send timer at the configured rate and sends to every peer once
    // it allows. Only clients are affected; the server's own sending is
    // left alone.
    // ------------------------------------------------------------------
    [HarmonyPatch(typeof(ZDOMan), "SendZDOToPeers2")]
    internal static class NetworkRate
    {
        private static readonly AccessTools.FieldRef<ZDOMan, float> SendTimer =
            AccessTools.FieldRefAccess<ZDOMan, float>("m_sendTimer");
        private static readonly FieldInfo PeersField = AccessTools.Field(typeof(ZDOMan), "m_peers");
        private static readonly MethodInfo SendZDOs =
            AccessTools.Method(typeof(ZDOMan), "SendZDOs");
        private static readonly object[] Args = new object[2];
        /// <summary>
        /// Set on the first exception and never cleared, so vanilla sending is used for the rest of
        /// the session.
        /// </summary>
        private static bool _failed;

        private static bool Prefix(ZDOMan __instance, float dt)
        {
            if (_failed) return true;

            ZNet net = ZNet.instance;
            if (net == null || net.IsServer()) return true; // the server's own sending is left alone

            // Falls back to the local config before any values have been applied.
            int rate = Values.Active?.SendRate ?? Plugin.CfgSendRate.Value;
            // Zero means vanilla; negatives cannot come from the config range but are treated the
            // same.
            if (rate <= 0) return true;

            try
            {
                ref float t = ref SendTimer(__instance);
                t += dt;
                float interval = 1f / rate;
                // Returning false also skips vanilla sending until the interval has passed.
                if (t < interval) return false;
                // Keeps the remainder so the rate stays even across frames. Example: at 30,
                // interval 0.0333s; a timer of 0.04 sends and keeps 0.0067.
                t -= interval;
                // After a long stall the backlog is dropped rather than sent as a burst over
                // following frames.
                if (t > interval) t = 0f;

                var peers = (System.Collections.IList)PeersField.GetValue(__instance);
                for (int i = 0; i < peers.Count; i++)
                {
                    // One shared argument array is reused for every call, so this must only run on
                    // one thread.
                    Args[0] = peers[i];
                    Args[1] = false;
                    SendZDOs.Invoke(__instance, Args);
                }
                return false;
            }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogWarning($"Send rate control disabled, using vanilla sending: {e.GetBaseException().Message}");
                return true;
            }
        }
    }
}
