/*
 * Tests the plugin that Host loads once for the whole run: the file it writes at load, a reload
 * after the file is edited, and the warning when the stack multiplier is lowered. Each test except
 * the first calls Host.Reset so it starts from the default values.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace GenerallyLit.Tests
{
    public class PluginTests
    {
        private static string ConfigFile => Path.Combine(Host.ConfigDir, Plugin.GUID + ".cfg");

        [Fact]
        public void LoadWritesTheFiveEntriesAndAppliesThem()
        {
            // Read by Host before any test changed a value, so this test needs no Reset.
            string file = Host.LoadedFile;
            Assert.Contains("Day length in seconds = 840", file);
            Assert.Contains("Night length in seconds = 360", file);
            Assert.Contains("Stack size multiplier = 1", file);
            Assert.Contains("Item weight multiplier = 1", file);
            Assert.Contains("Updates sent per second = 30", file);
            Assert.Contains("## Multiplies the weight of every item.", file);
            Assert.Contains("loaded. day=840s night=360s stacks=x1 weight=x1 sends=30/s", Host.LoadLog);
            // The two items are Wood and Sword, copied into the game's ObjectDB by Host.
            Assert.Contains("Applied stack x1 and weight x1 to 2 items.", Host.LoadLog);
        }

        [Fact]
        public void EditedFileIsReloadedHeldToItsRangeAndApplied()
        {
            Host.Reset();
            string file = File.ReadAllText(ConfigFile);
            file = Regex.Replace(file, "Stack size multiplier = .*", "Stack size multiplier = 2");
            // 5 is below the allowed range, so it should come back as 10.
            file = Regex.Replace(file, "Day length in seconds = .*", "Day length in seconds = 5");
            File.WriteAllText(ConfigFile, file);

            Stopwatch waited = Stopwatch.StartNew();
            // Each Update is one frame of the plugin's change check, repeated for up to 5 seconds
            // until the edited file is noticed.
            while (!Host.Log.Contains("reloaded") && waited.Elapsed.TotalSeconds < 5)
                Host.Loader.SendMessage("Update");

            Assert.Contains("Config file change detected by timestamp, reloaded.", Host.Log);
            Assert.Equal(2f, Plugin.CfgStackMultiplier.Value);
            Assert.Equal(10, Plugin.CfgDaySeconds.Value);
            Assert.Equal(100, Host.Shared("Wood").m_maxStackSize);
            // Wood's 50 × 2 gives 100, and a day of 10 + 360 gives 370 seconds.
            Assert.Equal(370, EnvMan.instance.m_dayLengthSec);
        }

        [Fact]
        public void LoweredStackMultiplierIsWarnedAndTheHighestIsKept()
        {
            Host.Reset();
            Plugin.CfgStackMultiplier.Value = 50f;
            Assert.DoesNotContain("LOWERED", Host.Log);

            Plugin.CfgStackMultiplier.Value = 40f;
            Assert.Contains("Stack size multiplier LOWERED: x50 -> x40", Host.Log);
            // The file keeps the highest multiplier seen, 50, not the lowered 40.
            Assert.Equal("50", File.ReadAllText(Path.Combine(Host.ConfigDir, "generallylit-laststack.txt")));
        }
    }
}
