/*
 * Acts as the plugin entry point and holds the settings snapshot everything else reads. Awake
 * binds five ranged config entries, records the stack multiplier with StackGuard, installs every
 * Harmony patch and applies the local values. Update polls the config file's write time and
 * reloads it when it changes. Each setting change goes through OnSettingChanged, which reapplies
 * and rebroadcasts unless a server's values are in force. Values carries the five settings, and
 * its static Active is the copy the other patches read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GenerallyLit
{
    // ------------------------------------------------------------------
    // Generally Lit Server Mod
    //
    // Day/night split, item stack and weight tuning, and the client send
    // rate. The server's values are sent to every player.
    // ------------------------------------------------------------------
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony instance id in Awake.
        /// </summary>
        public const string GUID = "bradedex.generallylitservermod";
        public const string NAME = "Generally Lit Server Mod";
        public const string VERSION = "1.1.0";

        internal static ManualLogSource Log;
        internal static Plugin Instance;

        // --- Day/night split ------------------------------------------------
        internal static ConfigEntry<int> CfgDaySeconds;
        internal static ConfigEntry<int> CfgNightSeconds;

        // --- Item tuning ----------------------------------------------------
        internal static ConfigEntry<float> CfgStackMultiplier;
        internal static ConfigEntry<float> CfgWeightMultiplier;

        // --- Network --------------------------------------------------------
        internal static ConfigEntry<int> CfgSendRate;

        private Harmony _harmony;

        // Set once the plugin is destroyed, so teardown at process exit
        // does not try to restore local settings.
        internal static bool ShuttingDown;

        // ------------------------------------------------------------------
        // Config hot reload by polling.
        //
        // The config file's timestamp is checked every few seconds and the
        // file is reloaded when it changes.
        // ------------------------------------------------------------------
        private const float ConfigPollSeconds = 2f;
        /// <summary>
        /// Last write time seen for the config file, or DateTime.MinValue when it could not be
        /// read.
        /// </summary>
        private DateTime _configStamp;
        /// <summary>
        /// Measured in unscaled time and starts at zero, so the first Update polls straight away.
        /// </summary>
        private float _nextConfigPoll;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // These ranges also bound values received from a server, because ConfigSync clamps
            // them against each entry's AcceptableValues. With the defaults the full cycle is 840
            // + 360 = 1200 seconds.
            CfgDaySeconds = Config.Bind(
                "Day and night", "Day length in seconds", 840,
                new ConfigDescription(
                    "How long daylight lasts, in real seconds. Vanilla is 840 (14 minutes). " +
                    "Set together with night length: the two add up to one full day, so the day counter and " +
                    "everything that runs off it stay sensible.",
                    new AcceptableValueRange<int>(10, 86400)));

            CfgNightSeconds = Config.Bind(
                "Day and night", "Night length in seconds", 360,
                new ConfigDescription(
                    "How long night lasts, in real seconds. Vanilla is 360 (6 minutes). " +
                    "Unlike the game's own day length this is set on its own, so you can have a long day " +
                    "and a short night.",
                    new AcceptableValueRange<int>(10, 86400)));

            // The floor of 1 means stacks are never shrunk below vanilla, but moving down within
            // the range, say x3 to x2, still lowers limits.
            CfgStackMultiplier = Config.Bind(
                "Items", "Stack size multiplier", 1f,
                new ConfigDescription(
                    "Multiplies the maximum stack size of things that already stack. Items that do not stack in " +
                    "vanilla are never made stackable.\n" +
                    "WARNING: LOWERING this on a world that already has bigger stacks destroys everything above " +
                    "the new limit the next time the world loads. Raising it is always safe.",
                    new AcceptableValueRange<float>(1f, 100f)));

            CfgWeightMultiplier = Config.Bind(
                "Items", "Item weight multiplier", 1.0f,
                new ConfigDescription(
                    "Multiplies the weight of every item. 0.8 makes everything 20% lighter.",
                    new AcceptableValueRange<float>(0.01f, 10f)));

            // At 30 the client's send interval is 1/30, about 0.033 seconds; 0 makes NetworkRate
            // fall through to vanilla.
            CfgSendRate = Config.Bind(
                "Network", "Updates sent per second", 30,
                new ConfigDescription(
                    "How many times a second a player's game sends what it controls - its character, a ship it " +
                    "steers, creatures near it - to the server. Vanilla aims for 20 and in practice sends about " +
                    "14, because each send waits for the next frame. Higher looks smoother to everyone else, " +
                    "especially ships, and costs a little upload. Set on the server, it is sent to every " +
                    "player. 0 = leave vanilla alone. The server's own sending is not affected.",
                    new AcceptableValueRange<int>(0, 60)));

            // All five entries share one handler, which is the path by which a reload in Update
            // reaches the game.
            CfgDaySeconds.SettingChanged += OnSettingChanged;
            CfgNightSeconds.SettingChanged += OnSettingChanged;
            CfgStackMultiplier.SettingChanged += OnSettingChanged;
            CfgWeightMultiplier.SettingChanged += OnSettingChanged;
            CfgSendRate.SettingChanged += OnSettingChanged;

            // Runs before anything is applied, so the remembered maximum is updated and the
            // warning logged on every start.
            StackGuard.WarnIfLowered(CfgStackMultiplier.Value);
            // Taking the stamp now stops the first poll from reloading a file that has not
            // changed.
            _configStamp = ConfigStamp();

            _harmony = new Harmony(GUID);
            // Installs every [HarmonyPatch] class in this assembly, including those nested in
            // ConfigSync, DayNight and ItemTuning.
            _harmony.PatchAll();

            // Sets Active early so the EnvMan and ObjectDB Awake patches find values; those
            // objects may not exist yet, in which case the item and cycle steps return without
            // changing anything.
            Values.Local().Apply("startup");

            Log.LogInfo($"{NAME} {VERSION} loaded. {Values.Local()}");
        }

        // Marks the process as shutting down.
        private void OnDestroy()
        {
            ShuttingDown = true;
        }

        /// <summary>
        /// A failed read returns DateTime.MinValue, so a file becoming unreadable also counts as a
        /// change and triggers a reload attempt.
        /// </summary>
        private DateTime ConfigStamp()
        {
            try { return File.GetLastWriteTimeUtc(Config.ConfigFilePath); }
            catch { return DateTime.MinValue; }
        }

        private void Update()
        {
            // Unscaled time keeps polling going even when the game's time scale is zero.
            if (Time.unscaledTime < _nextConfigPoll) return;
            _nextConfigPoll = Time.unscaledTime + ConfigPollSeconds;

            DateTime now = ConfigStamp();
            // Any different stamp, earlier or later, counts as a change.
            if (now == _configStamp) return;
            _configStamp = now;

            try
            {
                Config.Reload();
                Log.LogInfo("Config file change detected by timestamp, reloaded.");
            }
            catch (Exception e)
            {
                Log.LogWarning($"Could not reload config: {e.Message}");
            }
        }

        private void OnSettingChanged(object sender, EventArgs e)
        {
            // While a server's values are in force, your own file is not what
            // the players are playing on, so neither a reload nor a broadcast
            // should follow from it.
            if (ConfigSync.UsingServerValues)
            {
                Log.LogInfo("Local setting changed, but this server's values are in force. " +
                            "Your own values come back when you leave.");
                return;
            }

            // Compared with the highest multiplier ever recorded, not only the previous one.
            StackGuard.WarnIfLowered(CfgStackMultiplier.Value);
            Values.Local().Apply("local config changed");
            // Does nothing on a client, so only a server pushes a local edit to its peers.
            ConfigSync.BroadcastIfServer();
        }
    }

    // The five settings a client shares with the server. Keeping this list
    // short keeps the wire format short.
    internal class Values
    {
        /// <summary>
        /// Lengths are whole seconds; their sum becomes EnvMan.m_dayLengthSec.
        /// </summary>
        public int DaySeconds;
        public int NightSeconds;
        public float StackMultiplier;
        public float WeightMultiplier;
        public int SendRate;

        // The values in force right now, which may be the server's rather
        // than the local config file's.
        public static Values Active { get; private set; }
        /// <summary>
        /// Builds a new snapshot from the config file's entries on every call, independent of
        /// Active.
        /// </summary>
        public static Values Local()
        {
            return new Values
            {
                DaySeconds       = Plugin.CfgDaySeconds.Value,
                NightSeconds     = Plugin.CfgNightSeconds.Value,
                StackMultiplier  = Plugin.CfgStackMultiplier.Value,
                WeightMultiplier = Plugin.CfgWeightMultiplier.Value,
                SendRate         = Plugin.CfgSendRate.Value,
            };
        }

        /// <summary>
        /// Multipliers use Mathf.Approximately so float noise does not count as a difference; a
        /// null argument gives false, which makes the first Apply always log.
        /// </summary>
        public bool SameAs(Values o)
        {
            return o != null
                && DaySeconds == o.DaySeconds
                && NightSeconds == o.NightSeconds
                && Mathf.Approximately(StackMultiplier, o.StackMultiplier)
                && Mathf.Approximately(WeightMultiplier, o.WeightMultiplier)
                && SendRate == o.SendRate;
        }

        // Always applies; logs only when the values in force actually change.
        public void Apply(string reason)
        {
            // Must be worked out before Active is replaced, or it would compare the snapshot with
            // itself.
            bool changed = !SameAs(Active);
            Active = this;
            // Active is set first because ItemTuning.Apply and DayNight.ApplyCycleLength both read
            // Values.Active rather than taking this snapshot as an argument.
            ItemTuning.Apply();
            DayNight.ApplyCycleLength();

            if (changed)
            {
                Plugin.Log.LogInfo($"Applied ({reason}): {this}");
                DayNight.LogCurrentTimeOfDay();
            }
        }

        public override string ToString()
        {
            // Used in the log lines of both Plugin and ConfigSync, including the server/yours
            // comparison.
            return $"day={DaySeconds}s night={NightSeconds}s stacks=x{StackMultiplier} weight=x{WeightMultiplier} sends={SendRate}/s";
        }
    }
}
