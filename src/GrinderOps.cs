/*
 * Carries out grinder actions that cross the network between machines: asking for ownership of a
 * hopper, removing a hopper, and adding the grinder's status to chest hover text. RegisterRpc
 * registers both the handover request and the dispose handler on a router. DisposeFeed removes the
 * hopper itself when this machine owns it, and otherwise routes a request to the owner. The owner
 * re-checks that request in RPC_FeedDispose and acts only if it owns the hopper's ZDO and the
 * sender owns the linked grinder. All ownership asks go through the one FeedHandover instance,
 * which uses KeepFeed as its test.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace DvergerAutomation
{
    /// <summary>
    /// Everything acted on across the wire between the two halves of the grinder.
    /// </summary>
    internal static class GrinderOps
    {
        private const string FeedDisposeRpc = "DA_GrinderFeedDispose";
        private const float RequestInterval = 2f;

        internal static void RegisterRpc(ZRoutedRpc rpc)
        {
            FeedHandover.Register(rpc);
            rpc.Register<ZDOID>(FeedDisposeRpc, RPC_FeedDispose);
        }

        /// <summary>
        /// Asks nothing for a missing hopper or one that is not live.
        /// </summary>
        internal static void AskForFeed(GrinderFeed feed)
        {
            if (feed == null || !feed.IsLive)
            {
                return;
            }
            FeedHandover.Ask(feed.GetComponent<ZNetView>());
        }

        /// <summary>
        /// Returns true when the hopper has no GrinderFeed or no box, as well as when its box is
        /// busy.
        /// </summary>
        private static bool KeepFeed(GameObject root)
        {
            // Never take a hopper under a screen that is open on it.
            var feed = root.GetComponent<GrinderFeed>();
            return feed == null || feed.Box == null || StorageOwnership.IsBusy(feed.Box);
        }

        /// <summary>
        /// Removes a hopper: directly when this machine owns it, otherwise by asking its owner.
        /// </summary>
        internal static void DisposeFeed(GrinderFeed feed)
        {
            if (feed == null || !feed.IsLive)
            {
                return;
            }

            ZNetView view = feed.GetComponent<ZNetView>();
            ZDO zdo = view.GetZDO();
            // An unowned ZDO is claimed first, so the IsOwner check below can pass here instead of
            // routing an RPC to owner 0.
            if (zdo.GetOwner() == 0)
            {
                view.ClaimOwnership();
            }
            if (feed.IsOwner)
            {
                feed.Dispose();
                return;
            }
            if (ZRoutedRpc.instance == null)
            {
                return;
            }
            // Routed to the current owner with only the ZDO id, and the receiver repeats every
            // check before disposing.
            ZRoutedRpc.instance.InvokeRoutedRPC(
                zdo.GetOwner(), FeedDisposeRpc, zdo.m_uid);
        }

        private static void RPC_FeedDispose(long sender, ZDOID id)
        {
            try
            {
                if (ZDOMan.instance == null || ZNetScene.instance == null)
                {
                    return;
                }
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                // Only the hopper's owner acts, so a request that reaches a machine no longer
                // owning it is dropped.
                if (zdo == null || !zdo.IsOwner())
                {
                    return;
                }
                GameObject instance = ZNetScene.instance.FindInstance(id);
                var feed = instance != null ? instance.GetComponent<GrinderFeed>() : null;
                if (feed == null)
                {
                    return;
                }
                ZDO grinder = feed.GrinderZdo();
                // The sender must own the grinder this hopper is linked to, and if no grinder ZDO
                // is found any sender is accepted.
                if (grinder != null && grinder.GetOwner() != sender)
                {
                    return;
                }
                feed.Dispose();
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so it does not escape the RPC handler.
                Logger.LogError($"[Grinder] removing a hopper failed: {ex}");
            }
        }

        /// <summary>
        /// Shared by AskForFeed and RegisterRpc, with the request RPC name, log tag, KeepFeed test
        /// and a RequestInterval of 2.
        /// </summary>
        private static readonly OwnerHandover FeedHandover
            = new OwnerHandover("DA_GrinderFeedRequest", "Grinder", KeepFeed, RequestInterval);
    }

    /// <summary>
    /// Adds the grinder's status line to the hover text of its chests.
    /// </summary>
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    internal static class Container_GetHoverText_Grinder_Patch
    {
        /// <summary>
        /// A failure is only logged as a warning, so the chest's own hover text is still shown.
        /// </summary>
        private static void Postfix(Container __instance, ref string __result)
        {
            try
            {
                string status = GrinderHub.StatusFor(__instance);
                if (!string.IsNullOrEmpty(status))
                {
                    __result += "\n" + status;
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[Grinder] status for hover text failed: {ex.Message}");
            }
        }
    }
}
