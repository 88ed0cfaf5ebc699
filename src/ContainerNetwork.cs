using System.Collections.Generic;

namespace DvergerAutomation
{
    /// <summary>
    /// The live Autosorters and a count of changes to what they link. Whatever works from the
    /// links reads the count to tell when its view of them is stale.
    /// </summary>
    internal static class ContainerNetwork
    {
        private static readonly List<AutomationHub> Live = new List<AutomationHub>();

        internal static IReadOnlyList<AutomationHub> Hubs => Live;

        /// <summary>
        /// Goes up when an Autosorter joins or leaves, and whenever one's links change.
        /// </summary>
        internal static int Changes { get; private set; }

        internal static void Register(AutomationHub hub)
        {
            // Registering the same hub twice does nothing.
            if (hub == null || Live.Contains(hub)) return;
            Live.Add(hub);
            Changes++;
        }

        internal static void Unregister(AutomationHub hub)
        {
            // Removal is by reference, so a hub being destroyed is still found.
            if (Live.Remove(hub)) Changes++;
        }

        internal static void LinksChanged()
        {
            Changes++;
        }
    }
}
