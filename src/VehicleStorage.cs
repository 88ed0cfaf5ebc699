/*
 * Reports whether a container on a vehicle is in use by checking its Ship or Vagon carrier.
 */
using Jotunn.Managers;
using UnityEngine;

namespace DvergerAutomation
{
    internal static class VehicleStorage
    {
        internal static bool InUse(Container container)
        {
            if (StorageRegistry.KindOf(container) != StorageRegistry.Kind.Vehicle) return false;
            // Non-vehicle containers and containers owned by this client count as not in use; a
            // missing holder counts as in use.
            if (container.m_nview.IsOwner()) return false;

            MonoBehaviour holder = StorageRegistry.HolderOf<MonoBehaviour>(container);
            return holder == null || CarrierInUse(holder);
        }

        internal static bool CarrierInUse(MonoBehaviour carrier)
        {
            if (carrier is Ship ship) return ship.HasPlayerOnboard();
            if (carrier is Vagon wagon) return wagon.IsAttached() || (wagon.m_chair != null && wagon.m_chair.IsInUse());
            return false;
        }
    }
}
