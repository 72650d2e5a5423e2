using System;
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

// The plugin keeps its state in statics and each Awake patches the game again, so tests share one
// loaded plugin and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GenerallyLit.Tests
{
    // Loads the plugin once for the whole run as the example host does, and captures its log.
    internal static class Host
    {
        internal static readonly string ConfigDir;
        internal static readonly GameObject Loader;
        internal static readonly string LoadLog;
        internal static readonly string LoadedFile;
        private static readonly StringWriter Output = new StringWriter();

        static Host()
        {
            Console.SetOut(Output);
            ConfigDir = Directory.CreateTempSubdirectory("generallylit-").FullName;
            Paths.ConfigPath = ConfigDir;
            Loader = new GameObject("BepInEx_Manager");
            Loader.AddComponent<Plugin>();
            LoadedFile = File.ReadAllText(Path.Combine(ConfigDir, Plugin.GUID + ".cfg"));

            ObjectDB table = new GameObject("ObjectDB prefab").AddComponent<ObjectDB>();
            table.m_items.Add(Item("Wood", 50, 2f));
            table.m_items.Add(Item("Sword", 1, 1.5f));
            GameObject game = new GameObject("_GameMain");
            game.AddComponent<ObjectDB>().CopyOtherDB(table);
            game.AddComponent<EnvMan>();
            LoadLog = Log;
        }

        internal static string Log => Output.ToString();

        internal static GameObject Item(string name, int maxStack, float weight)
        {
            GameObject item = new GameObject(name);
            ItemDrop.ItemData.SharedData shared = item.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_maxStackSize = maxStack;
            shared.m_weight = weight;
            return item;
        }

        internal static ItemDrop.ItemData.SharedData Shared(string name) =>
            ObjectDB.instance.m_items.Find(i => i.name == name).GetComponent<ItemDrop>().m_itemData.m_shared;

        // Back to the defaults with no game network, and an empty log.
        internal static void Reset()
        {
            ZNet.instance = null;
            ZRoutedRpc.instance = null;
            Plugin.CfgDaySeconds.Value = 840;
            Plugin.CfgNightSeconds.Value = 360;
            Plugin.CfgStackMultiplier.Value = 1f;
            Plugin.CfgWeightMultiplier.Value = 1f;
            Plugin.CfgSendRate.Value = 30;
            Output.GetStringBuilder().Clear();
        }
    }
}
