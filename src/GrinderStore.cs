/*
 * Sets up the grinder body's store, at a child path, and the hopper's store, with no path, through
 * MachineStore.Setup. Each gets its own name token, configured row count, row bounds of 1 and 8,
 * and registry kind.
 */
using UnityEngine;

namespace DvergerAutomation
{
    /// <summary>
    /// The grinder's filing cabinets.
    /// </summary>
    internal static class GrinderStore
    {
        private const string StorePath = "Grinder_Body/GrinderStore";
        internal const int MinRows = 1;
        internal const int MaxRows = 8;
        internal const int DefaultRows = 4;

        internal static void ConfigurePrefab(GameObject prefab)
        {
            MachineStore.Setup(prefab, StorePath, "$DA_grinder_store_name",
                ValConfig.GrinderStoreRows, MinRows, MaxRows, StorageRegistry.Kind.GrinderStore);
        }

        internal static void ConfigureFeedPrefab(GameObject prefab)
        {
            MachineStore.Setup(prefab, null, "$DA_grinder_feed_name",
                ValConfig.GrinderFeedRows, MinRows, MaxRows, StorageRegistry.Kind.GrinderFeed);
        }
    }
}
