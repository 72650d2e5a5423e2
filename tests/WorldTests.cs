/*
 * Tests that the plugin's config values reshape the game's day cycle and item stats, after
 * Host.Reset for each test. Each test sets config values and asserts on cycle length, day
 * fraction, or item stacks and weights.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace GenerallyLit.Tests
{
    public class WorldTests
    {
        /// <summary>
        /// Sets the static world clock, then reads the fraction from the live EnvMan.
        /// </summary>
        private static float FractionAt(double worldTime)
        {
            EnvMan.m_worldTime = worldTime;
            return EnvMan.instance.GetDayFraction();
        }

        [Fact]
        public void DayAndNightSplitTheCycle()
        {
            Host.Reset();
            Plugin.CfgDaySeconds.Value = 600;
            Plugin.CfgNightSeconds.Value = 300;

            // With 600 s of day and 300 s of night, night is split 150 s on each side: 0–150 s
            // maps to 0–0.25, 150–750 s to 0.25–0.75, and 750–900 s to 0.75–1.
            Assert.Equal(900, EnvMan.instance.m_dayLengthSec);
            Assert.Equal(0.25f, FractionAt(150), 3);
            Assert.Equal(0.5f, FractionAt(450), 3);
            Assert.Equal(0.75f, FractionAt(750), 3);
            Assert.Equal(0.125f, FractionAt(75), 3);
            Assert.Equal(0.875f, FractionAt(825), 3);
        }

        [Fact]
        public void SplitThatCannotBeFormedLeavesTheGamesRescale()
        {
            Host.Reset();
            Plugin.CfgDaySeconds.Value = 86400;
            Plugin.CfgNightSeconds.Value = 10;

            Assert.Equal(86410, EnvMan.instance.m_dayLengthSec);
            // The time 8641 is a tenth of the 86410 s cycle, and the expected fraction is 0.1
            // scaled by 0.25/0.15, about 0.167.
            Assert.Equal(0.1f / 0.15f * 0.25f, FractionAt(8641), 3);
        }

        [Fact]
        public void StackAndWeightMultiplyFromTheOriginals()
        {
            Host.Reset();
            Plugin.CfgStackMultiplier.Value = 2f;
            Plugin.CfgWeightMultiplier.Value = 0.5f;
            Assert.Equal(100, Host.Shared("Wood").m_maxStackSize);
            Assert.Equal(1f, Host.Shared("Wood").m_weight);
            Assert.Equal(1, Host.Shared("Sword").m_maxStackSize);
            Assert.Equal(0.75f, Host.Shared("Sword").m_weight);

            Plugin.CfgStackMultiplier.Value = 3f;
            // The expected 150 is the original 50 times 3, not the earlier 100 multiplied again.
            Assert.Equal(150, Host.Shared("Wood").m_maxStackSize);

            // A prefab's table, which never wakes, copied into the live one.
            ObjectDB table = new ObjectDB { m_items = new List<GameObject>(ObjectDB.instance.m_items) };
            table.m_items.Add(Host.Item("Arrow", 100, 0.1f));
            ObjectDB.instance.CopyOtherDB(table);
            // The arrow's base values of 100 and 0.1 become 300 and 0.05 under the current
            // multipliers.
            Assert.Equal(300, Host.Shared("Arrow").m_maxStackSize);
            Assert.Equal(0.05f, Host.Shared("Arrow").m_weight, 5);
        }
    }
}
