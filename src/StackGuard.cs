using System.IO;
using BepInEx;
using UnityEngine;

namespace GenerallyLit
{
    // ------------------------------------------------------------------
    // Lowering the stack multiplier is destructive, and silently so.
    //
    // Stacks above the new limit are cut down the next time the world
    // loads, and the excess is lost.
    //
    // This remembers the highest value ever configured in a file of its
    // own and warns on every start while the current value is below it.
    // ------------------------------------------------------------------
    internal static class StackGuard
    {
        private static string StatePath =>
            Path.Combine(Paths.ConfigPath, "generallylit-laststack.txt");

        internal static void WarnIfLowered(float current)
        {
            // Zero means no file, unreadable text or a failed read, and turns the warning off.
            float remembered = Read();
            // The stored value only grows, so after lowering the warning repeats on every start
            // until the value is raised again.
            Write(Mathf.Max(remembered, current));

            if (remembered > 0f && current < remembered)
            {
                Plugin.Log.LogWarning("=======================================================================");
                Plugin.Log.LogWarning($" Stack size multiplier LOWERED: x{remembered} -> x{current}");
                Plugin.Log.LogWarning("");
                // Example: x4 lowered to x2 gives 50%, so stacks above half their old maximum are
                // cut.
                Plugin.Log.LogWarning($" Every stack holding more than {current / remembered:P0} of its old maximum");
                Plugin.Log.LogWarning(" will be CUT DOWN to the new limit the next time the world loads,");
                Plugin.Log.LogWarning(" and the excess is gone for good.");
                Plugin.Log.LogWarning("");
                Plugin.Log.LogWarning(" This does NOT happen now. It happens on the next world load, which");
                Plugin.Log.LogWarning(" on a dedicated server is the next restart - often within minutes of");
                Plugin.Log.LogWarning(" the last player leaving.");
                Plugin.Log.LogWarning("");
                Plugin.Log.LogWarning(" Back up the world, or spread over-sized stacks out first.");
                Plugin.Log.LogWarning("=======================================================================");
            }
        }

        private static float Read()
        {
            try
            {
                if (!File.Exists(StatePath)) return 0f;
                // TryParse uses the current culture, so a file written under another decimal
                // separator may read as 0.
                return float.TryParse(File.ReadAllText(StatePath).Trim(), out float v) ? v : 0f;
            }
            catch { return 0f; }
        }

        private static void Write(float v)
        {
            // "R" writes the float so it reads back as the same value, keeping the comparison
            // exact.
            try { File.WriteAllText(StatePath, v.ToString("R")); }
            catch { }
        }
    }
}
