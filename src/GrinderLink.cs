using System.Collections.Generic;
using UnityEngine;

namespace DvergerAutomation
{
    /// <summary>
    /// The two halves of the grinder address each other by where they are, which is
    /// also why a hopper placed over an existing grinder hooks to it.
    /// </summary>
    internal static class GrinderLink
    {
        /// <summary>
        /// The hopper is found from the grinder's position and the grinder from the hopper's, so
        /// these prefab names and hashes must match the registered prefabs.
        /// </summary>
        internal const string GrinderPrefab = "DA_Grinder";
        internal static readonly int GrinderHash = GrinderPrefab.GetStableHashCode();
        internal static readonly int FeedHash = GrinderFeed.PrefabName.GetStableHashCode();

        /// <summary>
        /// Near compares squared distances, so a quarter unit becomes 0.0625 and no square root is
        /// taken.
        /// </summary>
        private const float Tolerance = 0.25f;

        internal static bool Near(Vector3 a, Vector3 b)
            => (a - b).sqrMagnitude < Tolerance * Tolerance;

        /// <summary>
        /// The ZDOs of <paramref name="prefabHash"/> at <paramref name="at"/>, keeping only
        /// those that are really there.
        /// </summary>
        internal static void ZdosAt(Vector3 at, int prefabHash, List<ZDO> into)
        {
            if (ZDOMan.instance == null)
            {
                return;
            }

            // The search lists are static and shared between calls, so they are emptied before
            // each search. Matches are appended to the caller's list, which is not cleared here.
            _scratch.Clear();
            _visited.Clear();
            // Only the zone containing the given position is searched, and every object in it is
            // returned; the prefab and position filter below narrows that down.
            ZDOMan.instance.FindObjects(ZoneSystem.GetZone(at), _scratch, _visited);

            foreach (var z in _scratch)
            {
                if (z != null && z.GetPrefab() == prefabHash && Near(z.GetPosition(), at))
                {
                    into.Add(z);
                }
            }
            // Emptied again afterwards so the shared list does not keep ZDO references between
            // calls.
            _scratch.Clear();
        }

        /// <summary>
        /// Where the box a hopper at <paramref name="hopper"/> belongs over is, from the
        /// geometry the two prefabs were authored in rather than from a reference one
        /// of them holds.
        /// </summary>
        internal static bool GrinderPosition(Transform hopper, out Vector3 at)
        {
            at = Vector3.zero;
            // The offset is taken once from the grinder prefab and cached. If the prefab is not
            // loaded yet, nothing is cached and the next call tries again.
            if (!_haveOffset)
            {
                GameObject prefab = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(GrinderHash) : null;
                var hub = prefab != null ? prefab.GetComponent<GrinderHub>() : null;
                if (hub == null || hub.FeedPoint == null)
                {
                    return false;
                }
                _feedOffset = prefab.transform.InverseTransformPoint(hub.FeedPoint.position);
                _haveOffset = true;
            }
            // The offset is in grinder-local space, so turning it by the hopper's rotation assumes
            // both share one rotation. With an offset of (0, 2, 0) and an unrotated hopper at (10,
            // 5, 3), the grinder is at (10, 3, 3).
            at = hopper.position - hopper.rotation * _feedOffset;
            return true;
        }

        private static readonly List<ZDO> _scratch = new List<ZDO>();
        private static readonly HashSet<ZoneSystem.SectorIndex> _visited = new HashSet<ZoneSystem.SectorIndex>();

        private static bool _haveOffset;
        private static Vector3 _feedOffset;
    }
}
