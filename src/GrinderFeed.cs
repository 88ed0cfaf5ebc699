/*
 * Watches a chest placed against a Grinder and, once no Grinder ZDO has been found at the expected
 * spot for more than 30 seconds, drops the chest's contents and destroys it. Check runs every 5
 * seconds and acts only on the owning client. The Grinder property finds the live hub instance by
 * matching its feed position. Instances list themselves in All while enabled.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace DvergerAutomation
{
    // An ordinary chest stationed beside a Grinder.
    // A chest that outlives the Grinder it was placed against is emptied into the world and removed.
    public class GrinderFeed : MonoBehaviour
    {
        internal const string PrefabName = "DA_GrinderFeed";

        /// <summary>
        /// The Grinder must stay missing longer than this many seconds before the chest is
        /// disposed.
        /// </summary>
        const float OrphanSeconds = 30f;

        private ZNetView nview;
        private GrinderHub grinder;
        private readonly List<ZDO> grinderScratch = new List<ZDO>();
        /// <summary>
        /// Time.time when the Grinder was first seen missing; -1 means it was present at the last
        /// check.
        /// </summary>
        private float missingSince = -1f;

        internal Container Box { get; private set; }
        internal bool IsLive => nview != null && nview.IsValid();
        internal bool IsOwner => IsLive && nview.IsOwner();

        internal GrinderHub Grinder
        {
            get
            {
                // The cached hub is reused while it is live and its feed position is still near
                // this chest; otherwise All is scanned for the first match.
                if (IsMine(grinder)) return grinder;
                grinder = null;
                foreach (GrinderHub hub in GrinderHub.All)
                {
                    if (IsMine(hub)) { grinder = hub; break; }
                }
                return grinder;
            }
        }

        private bool IsMine(GrinderHub hub) => hub != null && hub.IsLive && GrinderLink.Near(hub.FeedPosition, transform.position);

        internal ZDO GrinderZdo()
        {
            if (!GrinderLink.GrinderPosition(transform, out Vector3 at)) return null;
            grinderScratch.Clear();
            GrinderLink.ZdosAt(at, GrinderLink.GrinderHash, grinderScratch);

            // Only the first ZDO found is used, and the scratch list is cleared so it keeps no ZDO
            // references between calls.
            ZDO zdo = grinderScratch.Count > 0 ? grinderScratch[0] : null;
            grinderScratch.Clear();
            return zdo;
        }

        internal static readonly List<GrinderFeed> All = new List<GrinderFeed>();

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            Box = GetComponent<Container>();

            // Without a ZDO no check is scheduled; otherwise the first check runs after 5 seconds,
            // then every 5.
            if (nview != null && nview.GetZDO() != null)
            {
                InvokeRepeating(nameof(Check), 5f, 5f);
            }
        }

        private void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        private void OnDisable() => All.Remove(this);

        private void Check()
        {
            if (!IsOwner || ZDOMan.instance == null) return;
            MultiUserChestIntegration.KeepExclusive(nview);

            // Without a computable position the orphan timer is neither started nor reset.
            if (!GrinderLink.GrinderPosition(transform, out Vector3 at)) return;

            if (GrinderZdo() != null) { missingSince = -1f; return; }
            // Example: first seen missing at t=100; the check at 130 has 30 elapsed and returns,
            // and the check at 135 has 35 and disposes.
            if (missingSince < 0f) missingSince = Time.time;
            if (Time.time - missingSince <= OrphanSeconds) return;

            if (ValConfig.EnableDebugMode.Value)
            {
                Logger.LogInfo("[Grinder] a hopper outlived its Grinder; dropping what was in it.");
            }

            Dispose();
        }

        internal void Dispose()
        {
            if (!IsOwner || ZNetScene.instance == null) return;

            // Items are dropped into the world before the chest object is destroyed.
            if (Box != null && Box.GetInventory() != null)
            {
                StorageOwnership.Sync(Box);
                Box.DropAllItems();
            }

            ZNetScene.instance.Destroy(gameObject);
        }
    }
}
