namespace DvergerAutomation
{
    using BepInEx;
    using BepInEx.Configuration;
    using HarmonyLib;
    using Jotunn.Configs;
    using Jotunn.Entities;
    using Jotunn.Managers;
    using Jotunn.Utils;
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>The plug-in: binds the settings, loads the asset bundle and the strings, sets up
    /// the machines' stores and pieces, and patches the game.</summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class DvergerAutomation : BaseUnityPlugin
    {
        public const string PluginGUID = "DvergerAutomation";
        public const string PluginName = "Dverger Automation";
        public const string PluginVersion = "1.0.0";
        private const string BundleName = "dvergerautomation";
        private const string EnglishResource = "DvergerAutomation.english.json";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static AssetBundle EmbeddedResourceBundle;

        private void Awake()
        {
            Log = Logger;
            ValConfig.Bind(Config);
            global::DvergerAutomation.Logger.SetDebugLogging(ValConfig.EnableDebugMode.Value);
            ValConfig.EnableDebugMode.SettingChanged += global::DvergerAutomation.Logger.EnableDebugLogging;
            ValConfig.SeekAllowGround.SettingChanged += SeekingIndex.GroundSettingChanged;
            ValConfig.SeekGroundItems.SettingChanged += SeekingIndex.GroundSettingChanged;

            EmbeddedResourceBundle = AssetUtils.LoadAssetBundleFromResources(BundleName, typeof(DvergerAutomation).Assembly);
            AddStrings();

            GameObject sorter = LoadPrefab("DA_Autosorter");
            GameObject table = LoadPrefab("DA_SeekingTable");
            GameObject lighter = LoadPrefab("DA_Lighter");
            GameObject grinder = LoadPrefab("DA_Grinder");
            GameObject feed = LoadPrefab(GrinderFeed.PrefabName);
            GrinderStore.ConfigurePrefab(grinder);
            GrinderStore.ConfigureFeedPrefab(feed);
            MachineStore.Setup(lighter, null, LighterHub.NameToken, ValConfig.LighterStoreRows,
                LighterHub.MinStoreRows, LighterHub.MaxStoreRows, StorageRegistry.Kind.LighterTank);
            RetrievalBeam.Register(LoadPrefab(RetrievalBeam.PrefabName));

            AddPiece(sorter, "$DA_autosorter_name", "DA_Autosorter.png", new RequirementConfig("Wood", 10, 0, true), new RequirementConfig("Stone", 5, 0, true));
            AddPiece(table, "$DA_seek_name", "DA_SeekingTable.png", new RequirementConfig("Wood", 10, 0, true), new RequirementConfig("Resin", 5, 0, true));
            AddPiece(lighter, LighterHub.NameToken, "DA_Lighter.png", new RequirementConfig("Stone", 10, 0, true), new RequirementConfig("Coal", 5, 0, true));
            AddPiece(grinder, GrinderHub.NameToken, "DA_Grinder.png", new RequirementConfig("Stone", 20, 0, true), new RequirementConfig("Bronze", 5, 0, true));
            // The hopper is spawned by the Grinder, never built.
            if (feed != null)
            {
                PrefabManager.Instance.AddPrefab(new CustomPrefab(feed, true));
            }

            new Harmony(PluginGUID).PatchAll();
        }

        private static GameObject LoadPrefab(string name)
        {
            return EmbeddedResourceBundle != null ? EmbeddedResourceBundle.LoadAsset<GameObject>(name) : null;
        }

        private static void AddStrings()
        {
            using (System.IO.Stream stream = typeof(DvergerAutomation).Assembly.GetManifestResourceStream(EnglishResource))
            {
                if (stream == null)
                {
                    Log.LogWarning("The English strings are missing from the plug-in.");
                    return;
                }
                using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
                {
                    LocalizationManager.Instance.GetLocalization().AddJsonFile("English", reader.ReadToEnd());
                }
            }
        }

        private static void AddPiece(GameObject prefab, string nameToken, string icon, params RequirementConfig[] requirements)
        {
            if (prefab == null)
            {
                Log.LogWarning(nameToken + ": its prefab is missing from the asset bundle; it cannot be built.");
                return;
            }
            PieceConfig config = new PieceConfig
            {
                Name = nameToken,
                PieceTable = "Hammer",
                Category = "Misc",
                Icon = EmbeddedResourceBundle.LoadAsset<Sprite>(icon),
                Requirements = requirements,
            };
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, true, config));
        }
    }

    /// <summary>Registers the storage RPCs once per routed-RPC instance and resets the
    /// per-session request tables when a game starts.</summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class Game_Start_Session_Patch
    {
        private static ZRoutedRpc registeredOn;
        private static void Postfix()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Registration runs only once per routed-RPC instance, and the resets below sit behind
            // the same guard, so they run only when a new instance appears.
            if (rpc == null || rpc == registeredOn) { return; }
            registeredOn = rpc;
            StorageRpc.RegisterRpc(rpc);
            StorageOwnership.RegisterRpc(rpc);
            HopperNetwork.RegisterRpc(rpc);
            LighterNetwork.RegisterRpc(rpc);
            GrinderOps.RegisterRpc(rpc);
            StorageOps.Register();
            SharedChestOps.Register();
            StorageExclusion.Register();
            StorageReserve.Reset();
            SharedChestRequests.Reset();
            PlayerDelivery.Reset();
        }
    }

    [HarmonyPatch(typeof(Game), "Update")]
    internal static class Game_Update_StorageRpc_Patch
    {
        private static void Postfix()
        {
            // One failing tick skips the later ones for this frame. The error is logged instead of
            // escaping Game.Update.
            try
            {
                StorageRpc.Tick();
                StorageReserve.Tick();
                SharedChestRequests.Tick();
                PlayerDelivery.Tick();
            }
            catch (Exception e)
            {
                Logger.LogError($"[Storage] settling storage requests failed: {e}");
            }
        }
    }

    /// <summary>The one question every consumer asks of a storage: which of the real ones in
    /// reach can this player use.</summary>
    internal static class StorageScan
    {
        // One sweep of the spatial index serves every caller; each kind is handed to the list
        // the caller asked for.
        private static readonly List<Container> Nearby = new List<Container>();

        /// <summary>The local player's id - 0 when there is no player profile.</summary>
        internal static long LocalPlayerId()
        {
            if (Game.instance != null && Game.instance.GetPlayerProfile() != null)
            {
                return Game.instance.GetPlayerProfile().GetPlayerID();
            }
            return 0;
        }

        /// <summary>False when the spot lies inside somebody else's private zone.</summary>
        internal static bool Permits(Vector3 point, long playerId)
        {
            bool claimed = false;
            foreach (PrivateArea area in PrivateArea.m_allAreas)
            {
                if (area == null || !area.IsEnabled() || !area.IsInside(point, 0f))
                {
                    continue;
                }
                // One zone that belongs to or admits the player is enough, even when another zone
                // over the same spot would refuse.
                if ((area.m_piece != null && area.m_piece.GetCreator() == playerId) || area.IsPermitted(playerId))
                {
                    return true;
                }
                claimed = true;
            }
            // No zone over the spot: nothing to ask. A zone that belongs to somebody else ends it.
            if (!claimed)
            {
                return true;
            }
            // Only the local player gets the game's own access check in a claimed zone. Any other
            // id in someone else's zone is refused.
            return IsLocalPlayer(playerId) && PrivateArea.CheckAccess(point, 0f, false, false);
        }

        private static bool IsLocalPlayer(long playerId)
        {
            // Id 0, meaning no profile, never counts as the local player.
            return playerId != 0 && Player.m_localPlayer != null && playerId == LocalPlayerId();
        }

        /// <summary>Whether this player could actually put a hand into the container: a private
        /// chest refuses a stranger, and a chest in another player's zone refuses everyone. One
        /// shared rule keeps the consumers from drifting.</summary>
        internal static bool IsAccessible(Container container, long playerId)
        {
            // A container without an inventory is never usable.
            if (container.m_inventory == null)
            {
                return false;
            }
            if (!container.CheckAccess(playerId))
            {
                return false;
            }
            return Permits(container.transform.position, playerId);
        }

        /// <summary>Gathers every container in reach that this player may use, skipping each one
        /// the caller excludes. Pass null to skip a list.</summary>
        internal static void Collect(Vector3 center, float radius, long playerId,
            StorageExclusion.Use user, List<Container> chests,
            bool hopperStores, List<Container> vehicles, bool boats, bool carts)
        {
            // The shared list is cleared before filling and again after, so no container reference
            // is kept between calls.
            Nearby.Clear();
            StorageRegistry.InRange(center, radius, Nearby);
            foreach (Container container in Nearby)
            {
                if (StorageExclusion.Excludes(container, user))
                {
                    continue;
                }
                // Kinds not listed here are skipped.
                switch (StorageRegistry.KindOf(container))
                {
                    case StorageRegistry.Kind.Chest:
                    case StorageRegistry.Kind.LighterTank:
                    case StorageRegistry.Kind.GrinderStore:
                        // A null list skips the access check entirely.
                        if (chests != null && IsAccessible(container, playerId))
                        {
                            chests.Add(container);
                        }
                        break;
                    // A hopper's store lands in the chests list only when the caller asked for it.
                    case StorageRegistry.Kind.HopperStore:
                        if (chests != null && hopperStores && IsAccessible(container, playerId))
                        {
                            chests.Add(container);
                        }
                        break;
                    case StorageRegistry.Kind.Vehicle:
                        if (vehicles != null)
                        {
                            MonoBehaviour holder = StorageRegistry.HolderOf<MonoBehaviour>(container);
                            // A vehicle that is neither a Ship nor a Vagon is never added.
                            if ((holder is Ship ? boats : (holder is Vagon && carts))
                                && IsAccessible(container, playerId))
                            {
                                vehicles.Add(container);
                            }
                        }
                        break;
                }
            }
            Nearby.Clear();
        }

        private static readonly List<Container> ViewScratch = new List<Container>();

        /// <summary>Resolves a storage's Container from its root (Ship, Vagon, or Piece), the same
        /// view StorageScan uses, so a hopper and a filterer read one authoritative inventory.
        /// Placed world loot is never a storage and is refused.</summary>
        internal static bool TryResolveStorage(GameObject root, long playerId, out Container storage)
        {
            storage = null;
            if (root.GetComponent<Ship>() == null && root.GetComponent<Vagon>() == null && root.GetComponent<Piece>() == null)
            {
                return false;
            }
            // An automation machine is never a storage of its own.
            if (root.GetComponent<AutomationHub>() != null)
            {
                return false;
            }
            ZNetView nview = root.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid() || StorageRegistry.IsWorldLoot(nview))
            {
                return false;
            }
            // Inactive children are included, so a hidden container is still checked for access.
            root.GetComponentsInChildren<Container>(true, ViewScratch);
            foreach (Container candidate in ViewScratch)
            {
                // Only containers on the root's own network view count, so a child object with its
                // own view is not this storage.
                if (candidate.m_nview != nview)
                {
                    continue;
                }
                // One container on this view that refuses the player refuses the whole storage,
                // even after an earlier one was picked. Otherwise the first container that passes
                // is returned.
                if (!candidate.CheckAccess(playerId)) { storage = null; break; }
                if (storage == null)
                {
                    storage = candidate;
                }
            }
            // The scratch list is emptied so it holds no containers once the call returns.
            ViewScratch.Clear();
            return storage != null;
        }

        /// <summary>Resolves a peer's storage id to its Container on this client, or null when it is
        /// not a storage (placed world loot is refused by TryResolveStorage).</summary>
        internal static Container FindStorage(ZDOID id)
        {
            if (ZNetScene.instance == null)
            {
                return null;
            }
            GameObject go = ZNetScene.instance.FindInstance(id);
            if (go == null)
            {
                return null;
            }
            // Access is checked as the local player, or as id 0 when there is no profile.
            return TryResolveStorage(go, LocalPlayerId(), out Container container) ? container : null;
        }
    }
}
