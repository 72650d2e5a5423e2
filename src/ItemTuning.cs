using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GenerallyLit
{
    // ------------------------------------------------------------------
    // Item stack size and weight.
    //
    // Both live on ItemDrop.ItemData.SharedData, one per item for the
    // whole game, so they are set once after items load.
    //
    // The original stack size and weight are cached per item, so repeated
    // passes multiply from the true original rather than compounding.
    //
    // Items that do not stack in vanilla are left alone. Making armour or
    // a sword stackable is not what a tuning mod should do.
    // ------------------------------------------------------------------
    internal static class ItemTuning
    {
        // Cached per item rather than as two parallel structures, so an
        // item can never be in one and not the other.
        private struct Original
        {
            public int MaxStack;
            public float Weight;
        }

        /// <summary>
        /// Keyed by the shared data object, so two prefabs sharing one SharedData are cached once.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Original> Originals =
            new Dictionary<ItemDrop.ItemData.SharedData, Original>();

        internal static void Apply()
        {
            ObjectDB db = ObjectDB.instance;
            Values v = Values.Active;
            if (db == null || db.m_items == null || v == null) return;

            int touched = 0;
            foreach (GameObject prefab in db.m_items)
            {
                if (prefab == null) continue;
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null) continue;
                ItemDrop.ItemData.SharedData data = drop.m_itemData.m_shared;
                if (data == null) continue;

                // Only the first sighting is cached; later passes, including after a multiplier
                // change, start from that value. Example: 50 at x1.5 gives 75, and a pass at x2
                // gives 100, not 150.
                if (!Originals.TryGetValue(data, out Original o))
                {
                    o.MaxStack = data.m_maxStackSize;
                    o.Weight = data.m_weight;
                    Originals[data] = o;
                }

                // A vanilla maximum of 1 means the item does not stack and it is left at 1.
                if (o.MaxStack > 1)
                    data.m_maxStackSize = Mathf.Max(1, Mathf.RoundToInt(o.MaxStack * v.StackMultiplier));

                // Weight applies to every item, stacking or not.
                data.m_weight = o.Weight * v.WeightMultiplier;
                touched++;
            }

            if (touched > 0)
                Plugin.Log.LogInfo(
                    $"Applied stack x{v.StackMultiplier} and weight x{v.WeightMultiplier} to {touched} items.");
        }

        // Applied again whenever the item table is copied in.
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class AwakePatch { private static void Postfix() => Apply(); }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class CopyPatch { private static void Postfix() => Apply(); }
    }
}
