using HarmonyLib;
using UnityEngine;

namespace GenerallyLit
{
    // ------------------------------------------------------------------
    // Day/night split.
    //
    // The game keeps one cycle and one number for it: EnvMan.m_dayLengthSec.
    // Time of day lives as a fraction in [0,1] against that length. The
    // split remaps the raw fraction so that the configured day seconds
    // cover vanilla's daylight range [0.25, 0.75] and the night seconds
    // cover the rest.
    // ------------------------------------------------------------------
    internal static class DayNight
    {
        // The raw fractions this scales onto, computed from the day and
        // night lengths in force.
        private static float _dawn;     // end of night
        private static float _dusk;     // start of night
        private static bool _usable;

        private static void RecomputeBoundaries(Values v)
        {
            // Example: 840 day and 360 night give total 1200, dawn 360/2400 = 0.15 and dusk 0.15 +
            // 0.7 = 0.85.
            float day   = v.DaySeconds;
            float night = v.NightSeconds;
            float total = day + night;

            // Lengths that cannot form a split leave vanilla alone.
            if (day < 1f || night < 1f || total <= 0f)
            {
                _usable = false;
                return;
            }

            // Half the night falls before dawn and half after dusk, so midnight stays at raw 0 and
            // noon at raw 0.5.
            _dawn = night / (2f * total);
            _dusk = _dawn + day / total;

            // For the raw fraction to stay in [0,1] with day between them,
            // both boundaries have to be strictly inside that.
            _usable = _dawn > 0.0001f && _dusk < 0.9999f && _dusk > _dawn;
        }

        // ------------------------------------------------------------------
        // Day and night lengths are one split.
        //
        // m_dayLengthSec is set to exactly day + night, so the full cycle
        // the game counts days by matches the configured lengths.
        // ------------------------------------------------------------------
        internal static void ApplyCycleLength()
        {
            Values v = Values.Active;
            // Nothing applied yet; boundaries and cycle length are left as they are.
            if (v == null) return;

            // Boundaries are recomputed even when EnvMan is missing, so the patch is ready once it
            // exists.
            RecomputeBoundaries(v);

            EnvMan env = EnvMan.instance;
            if (env == null) return;

            long total = v.DaySeconds + v.NightSeconds;
            // Compared first so an unchanged length neither writes nor logs.
            if (env.m_dayLengthSec != total)
            {
                env.m_dayLengthSec = total;
                Plugin.Log.LogInfo(
                    $"Cycle length set to {total}s ({v.DaySeconds}s day + {v.NightSeconds}s night). " +
                    $"Dawn at raw {_dawn:F4}, dusk at raw {_dusk:F4} (vanilla is 0.1500 / 0.8500).");
            }
        }

        [HarmonyPatch(typeof(EnvMan), "RescaleDayFraction")]
        private static class RescalePatch
        {
            // Replaces the method outright while the split is usable.
            private static bool Prefix(float fraction, ref float __result)
            {
                // While unusable the game's own rescale runs.
                if (!_usable) return true;

                if (fraction >= _dawn && fraction <= _dusk)
                {
                    // Day: raw [dawn, dusk] -> vanilla [0.25, 0.75].
                    __result = 0.25f + (fraction - _dawn) / (_dusk - _dawn) * 0.5f;
                }
                else if (fraction < _dawn)
                {
                    // Night, early part: [0, dawn] -> vanilla [0, 0.25].
                    __result = fraction / _dawn * 0.25f;
                }
                else
                {
                    // Night, late part: [dusk, 1] -> vanilla [0.75, 1].
                    __result = 0.75f + (fraction - _dusk) / (1f - _dusk) * 0.25f;
                }
                // Skips the original so its own remapping is not applied on top.
                return false;
            }
        }

        [HarmonyPatch(typeof(EnvMan), "Awake")]
        private static class AwakePatch
        {
            private static void Postfix()
            {
                // EnvMan may be created after Apply ran at startup, so the length is set again
                // here.
                ApplyCycleLength();
                LogCurrentTimeOfDay();
            }
        }

        // Logs where the day stands, so a setting change is visible in the
        // log even when no boundary is crossed.
        internal static void LogCurrentTimeOfDay()
        {
            EnvMan env = EnvMan.instance;
            if (env == null) return;

            float f = env.GetDayFraction();
            // Uses vanilla's 0.25 to 0.75 daylight range, which the rescale maps the configured
            // day onto.
            string which = (f >= 0.25f && f <= 0.75f) ? "DAYLIGHT" : "NIGHT";
            Plugin.Log.LogInfo($"Time of day is now {f:F3} ({which}). 0.50 is noon, 0.00 is midnight.");
        }
    }
}
