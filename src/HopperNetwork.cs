using UnityEngine;

namespace DvergerAutomation
{
    // Smelters fed by hoppers go through an owner handover of their own: the current owner keeps
    // a smelter while one of its own hoppers or cabinets feeds it.
    internal static class HopperNetwork
    {
        private const float RequestMaxInterval = 30f;

        internal static void RegisterRpc(ZRoutedRpc rpc) { Handover.Register(rpc); }

        // Whether an enabled hopper owned here lies within reach of this smelter.
        internal static bool FedHere(Smelter smelter)
        {
            if (smelter == null) return false;
            // Squared distances avoid a square root: a reach of 2 compares against 4.
            float max = HopperHub.Reach * HopperHub.Reach;
            Vector3 at = smelter.transform.position;
            foreach (HopperHub hub in HopperHub.All)
            {
                if (hub == null || !hub.enabled) continue;
                ZNetView view = hub.GetComponentInParent<ZNetView>();
                if (view == null || !view.IsValid() || !view.IsOwner()) continue;
                if ((hub.transform.position - at).sqrMagnitude <= max) return true;
            }
            return false;
        }

        private static bool KeepPiece(GameObject root)
        {
            Smelter smelter = root.GetComponentInChildren<Smelter>();
            // With no smelter found, the piece is kept rather than handed over.
            if (smelter == null) return true;
            return FedHere(smelter) || LighterHub.FedHere(smelter);
        }

        private static readonly OwnerHandover Handover =
            new OwnerHandover("DA_HopperPieceRequest", "Hopper", KeepPiece, RequestMaxInterval);
    }
}
