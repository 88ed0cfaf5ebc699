namespace DvergerAutomation
{
    /// <summary>
    /// Whether a storage can be worked on now, and bringing its inventory up to date first.
    /// </summary>
    internal static class StorageOwnership
    {
        /// <summary>
        /// Reloads the inventory when the ZDO's data revision moved since the last load. The
        /// registry's load patch may still skip it when the stored bytes did not change.
        /// </summary>
        internal static void Sync(Container container)
        {
            if (container == null) return;
            ZNetView view = container.m_nview;
            if (view == null || !view.IsValid()) return;
            if (view.GetZDO().DataRevision != container.m_lastRevision) container.Load();
        }

        /// <summary>
        /// True while a player has the storage open, on this client or another, or rides or
        /// pulls the vehicle it is on.
        /// </summary>
        internal static bool IsBusy(Container container)
        {
            if (container == null) return false;
            if (InventoryGui.instance != null && InventoryGui.instance.m_currentContainer == container) return true;
            if (container.IsInUse()) return true;
            return VehicleStorage.InUse(container);
        }

        internal static void RegisterRpc(ZRoutedRpc rpc)
        {
            // A session hook of a part of the larger program these sources do not hold.
        }
    }
}
