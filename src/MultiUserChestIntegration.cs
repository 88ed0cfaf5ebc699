using BepInEx.Bootstrap;

namespace DvergerAutomation
{
    /// <summary>
    /// The Multi User Chest plug-in lets several players open one chest at once; machine stores
    /// must stay with one user. Active only when the loader has that plug-in.
    /// </summary>
    internal static class MultiUserChestIntegration
    {
        /// <summary>The plug-in's GUID as the loader reports it.</summary>
        private const string Guid = "MultiUserChest";

        private static bool Active => Chainloader.PluginInfos.ContainsKey(Guid);

        internal static void KeepExclusive(ZNetView view)
        {
            if (!Active || view == null || !view.IsValid()) return;
            // How the plug-in is told to keep this storage exclusive is not known to these sources.
        }
    }
}
