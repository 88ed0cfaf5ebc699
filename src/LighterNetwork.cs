using HarmonyLib;
using UnityEngine;

namespace DvergerAutomation
{
    // Requests for burners owned by another client go through an owner handover: the piece is
    // asked for, and its current owner keeps it while one of its own cabinets (or hoppers)
    // feeds it.
    internal static class LighterNetwork
    {
        private const float RequestMaxInterval = 30f;

        internal static void RegisterRpc(ZRoutedRpc rpc) { Handover.Register(rpc); }
        internal static void AskFor(ZNetView view) { Handover.Ask(view); }

        private static bool KeepPiece(GameObject root)
        {
            Component burner = FuelBurners.Find(root);
            // With no fuel burner found, the piece is kept rather than handed over.
            if (burner == null) return true;
            // The hopper check applies only to smelters.
            return LighterHub.FedHere(burner) || (burner is Smelter s && HopperNetwork.FedHere(s));
        }

        private static readonly OwnerHandover Handover =
            new OwnerHandover("DA_LighterPieceRequest", "Lighter", KeepPiece, RequestMaxInterval);
    }
}
