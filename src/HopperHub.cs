using System.Collections.Generic;
using UnityEngine;

namespace DvergerAutomation
{
    // The hopper: the type StorageRegistry classifies hopper stores by, and what HopperNetwork
    // counts as feeding a smelter. The hopper machine itself is not in these sources; this holds
    // only what they ask of it.
    public class HopperHub : MonoBehaviour
    {
        /// <summary>
        /// How far from a smelter, in metres, a hopper feeds it.
        /// </summary>
        internal const float Reach = 2f;

        /// <summary>
        /// Only enabled hoppers. The Contains check keeps a re-enable from adding a duplicate.
        /// </summary>
        internal static readonly List<HopperHub> All = new List<HopperHub>();

        private void OnEnable() { if (!All.Contains(this)) All.Add(this); }
        private void OnDisable() { All.Remove(this); }
    }
}
