using BepInEx.Bootstrap;

namespace DvergerAutomation
{
    /// <summary>
    /// The Inventory Slots plug-in changes what the player's inventory can take, so the room for
    /// an item is asked of the inventory itself while it is there. Active only when the loader has
    /// that plug-in.
    /// </summary>
    internal static class InventorySlotsIntegration
    {
        /// <summary>The plug-in's GUID as the loader reports it.</summary>
        private const string Guid = "InventorySlots";

        internal static bool Active => Chainloader.PluginInfos.ContainsKey(Guid);
    }
}
