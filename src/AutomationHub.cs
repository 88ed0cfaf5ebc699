using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DvergerAutomation;

// One Autosorter = one network:
//   - its own deposit chest;
//   - the crafting stations and the storage within Scan Radius + Range Per Core for
//     each installed Core (boats and carts where enabled).
// Vehicles move, so they are relinked on a shorter cadence than the full scan. Every
// change of the links is reported to ContainerNetwork.
public class AutomationHub : MonoBehaviour
{
    private const string NameToken = "$DA_autosorter_name";

    private ZNetView nview;
    private CoreSockets sockets;

    internal Container DepositBox { get; private set; }

    /// <summary>
    /// A hub without a ZDO never registers, scans or runs KeepExclusive.
    /// </summary>
    private bool IsLive => nview != null && nview.GetZDO() != null;

    private void Awake()
    {
        nview = GetComponent<ZNetView>();
        // true also finds the deposit chest while its object is inactive.
        DepositBox = GetComponentInChildren<Container>(true);
        sockets = GetComponent<CoreSockets>();
        if (sockets != null)
        {
            sockets.SetHoverName(NameToken);
            sockets.Changed += OnCoresChanged;
        }

        if (IsLive)
        {
            AutoStore.ApplySize(DepositBox);
            InvokeRepeating(nameof(KeepExclusive), 1f, 4f);
        }
    }

    internal readonly HashSet<CraftingStation> LinkedStations = [];
    internal readonly List<Container> LinkedContainers = [];
    private readonly HashSet<Container> linkedVehicles = [];

    private Coroutine scanLoop;
    private Coroutine vehicleLoop;
    private bool registered;

    // Rescans reuse one set and one list: the two loops run every second or two, per hub.
    private readonly HashSet<CraftingStation> stationScratch = [];
    private readonly List<Container> chestScratch = [];
    private readonly List<Container> vehicleScratch = [];
    private int scannedContainers = -1;
    private int scannedStations = -1;
    private int scannedExclusions = -1;

    private void OnEnable()
    {
        if (!IsLive)
        {
            return;
        }

        // OnDisable only undoes registration and coroutines when this flag shows that OnEnable
        // started them.
        registered = true;
        ContainerNetwork.Register(this);
        scanLoop = StartCoroutine(ScanLoopRoutine());
        vehicleLoop = StartCoroutine(VehicleLoopRoutine());
    }

    private void OnDisable()
    {
        if (!registered)
        {
            return;
        }

        registered = false;
        if (scanLoop != null)
        {
            StopCoroutine(scanLoop);
            scanLoop = null;
        }

        if (vehicleLoop != null)
        {
            StopCoroutine(vehicleLoop);
            vehicleLoop = null;
        }

        LinkedStations.Clear();
        LinkedContainers.Clear();
        linkedVehicles.Clear();
        // The stored count no longer matches, so the first ScanIfChanged after re-enabling
        // rescans.
        scannedContainers = -1;
        ContainerNetwork.Unregister(this);
        AutoStore.HubDisabled(this);
    }

    private void OnDestroy()
    {
        if (sockets != null)
        {
            sockets.Changed -= OnCoresChanged;
        }
    }

    private static readonly WaitForSeconds InitialScanWait = new(InitialScanInterval);
    private static readonly WaitForSeconds VehicleRelinkWait = new(VehicleRelinkInterval);

    /// <summary>
    /// InitialScanWait waits this long, and every window pass adds this much time to the elapsed
    /// count.
    /// </summary>
    private const float InitialScanInterval = 1f;

    // Length of the fast startup window, in seconds.
    private const float InitialScanWindow = 60f;

    // Vehicles move around, so they are relinked every couple of seconds instead of
    // waiting for the full scan interval.
    private const float VehicleRelinkInterval = 2f;

    private static readonly WaitForSeconds SettleWait = new(2f);

    private IEnumerator ScanLoopRoutine()
    {
        yield return SettleWait;
        float initialElapsed = 0f;
        while (true)
        {
            // With FastInitialScan off the loop goes straight to full scans at the configured
            // interval.
            bool initialWindow = ValConfig.FastInitialScan.Value && initialElapsed < InitialScanWindow;
            if (ValConfig.AutomationEnabled.Value && Player.m_localPlayer != null)
            {
                if (!initialWindow)
                {
                    Scan();   // full rescan once the startup window is over
                }
                else
                {
                    // Startup rescan: same cheap registry-gated check, sub-second cadence.
                    ScanIfChanged();
                    // Passes spent teleporting, with automation off or with no local player don't
                    // use up the startup window.
                    if (!Player.m_localPlayer.IsTeleporting())
                    {
                        initialElapsed += InitialScanInterval;
                    }
                }
            }

            // A new wait is built each pass so a changed ScanInterval applies at once. It is
            // clamped to at least 1 s.
            yield return initialWindow
            ? InitialScanWait
            : new WaitForSeconds(Mathf.Max(1f, ValConfig.ScanInterval.Value));
        }
    }

    private IEnumerator VehicleLoopRoutine()
    {
        yield return SettleWait;
        while (true)
        {
            // The wait comes first, so the first relink happens about 4 s after enable (2 s settle
            // plus 2 s).
            yield return VehicleRelinkWait;
            if (ValConfig.AutomationEnabled.Value && Player.m_localPlayer != null)
            {
                RelinkVehicles();
            }
        }
    }

    // Called from the startup rescan window: rescans only when containers, stations or
    // exclusions actually changed since the last scan, so the fast startup cadence
    // costs little.
    internal void ScanIfChanged()
    {
        if (StorageRegistry.Changes != scannedContainers
            || CraftingStation.m_allStations.Count != scannedStations
            || StorageRegistry.ExclusionChanges != scannedExclusions)
        {
            Scan();
        }
    }

    private void Scan()
    {
        scannedStations = CraftingStation.m_allStations.Count;
        scannedExclusions = StorageRegistry.ExclusionChanges;
        stationScratch.Clear();
        chestScratch.Clear();
        vehicleScratch.Clear();
        // A dormant Autosorter keeps its deposit chest but links nothing beyond it.
        if (!IsDormant)
        {
            float radius = EffectiveRadius;
            Vector3 center = transform.position;
            foreach (CraftingStation station in CraftingStation.m_allStations)
            {
                if (station != null && Vector3.Distance(center, station.transform.position) <= radius)
                {
                    stationScratch.Add(station);
                }
            }

            // Chests in range and, where enabled, boats and carts, skipping storage
            // excluded from the Autosorter.
            StorageScan.Collect(center, radius, StorageScan.LocalPlayerId(),
                StorageExclusion.Use.Sorter, chestScratch, hopperStores: true,
                vehicleScratch,
                ValConfig.CraftFromBoats.Value, ValConfig.CraftFromCarts.Value);
        }

        scannedContainers = StorageRegistry.Changes;
        // Vehicles always follow the chests. RelinkVehicles relies on this when it swaps only the
        // vehicle share.
        chestScratch.AddRange(vehicleScratch);

        // Skip the rebuild when the network is unchanged.
        if (LinkedStations.SetEquals(stationScratch) && SameOrder(LinkedContainers, chestScratch))
        {
            return;
        }

        LinkedStations.Clear();
        LinkedStations.UnionWith(stationScratch);
        LinkedContainers.Clear();
        LinkedContainers.AddRange(chestScratch);
        linkedVehicles.Clear();
        // Records which entries of LinkedContainers are vehicles. The chest count in the log is
        // the difference.
        linkedVehicles.UnionWith(vehicleScratch);
        if (ValConfig.EnableDebugMode.Value)
        {
            Logger.LogInfo($"[Autosorter] scan linked {LinkedStations.Count} stations, " +
                           $"{LinkedContainers.Count - linkedVehicles.Count} chests, {linkedVehicles.Count} boats/carts " +
                           $"within {EffectiveRadius}m.");
        }

        ContainerNetwork.LinksChanged();
    }

    // Vehicles move: re-read only their share of the list, and only tell the network
    // about them when that share differs.
    private void RelinkVehicles()
    {
        vehicleScratch.Clear();
        // A dormant hub collects no vehicles, so any linked vehicles are dropped below.
        if (!IsDormant)
        {
            StorageScan.Collect(transform.position, EffectiveRadius,
                StorageScan.LocalPlayerId(), StorageExclusion.Use.Sorter, null,
                hopperStores: false, vehicleScratch,
                ValConfig.CraftFromBoats.Value, ValConfig.CraftFromCarts.Value);
        }

        if (linkedVehicles.SetEquals(vehicleScratch))
        {
            return;
        }

        // Removes the old vehicles, keeps the chests in place, then appends the new vehicles,
        // keeping chests first.
        LinkedContainers.RemoveAll(linkedVehicles.Contains);
        linkedVehicles.Clear();
        linkedVehicles.UnionWith(vehicleScratch);
        LinkedContainers.AddRange(vehicleScratch);
        if (ValConfig.EnableDebugMode.Value)
        {
            Logger.LogInfo($"[Autosorter] relinked {linkedVehicles.Count} boats/carts.");
        }

        ContainerNetwork.LinksChanged();
    }

    // Same elements in the same order.
    private static bool SameOrder(List<Container> a, List<Container> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }

        for (int i = 0; i < a.Count; i++)
        {
            // Compares references, not equality.
            if (!ReferenceEquals(a[i], b[i]))
            {
                return false;
            }
        }

        return true;
    }

    internal int CoreCount => sockets != null ? sockets.Count : 0;

    /// <summary>
    /// Dormant only when cores are required and none is installed. Otherwise a hub without cores
    /// still scans the base radius.
    /// </summary>
    internal bool IsDormant => ValConfig.RequireCores.Value && CoreCount == 0;

    // Base radius, plus one step per installed Core.
    internal float EffectiveRadius => ValConfig.ScanRadius.Value + CoreCount * ValConfig.RangePerCore.Value;

    private void OnCoresChanged()
    {
        // A Core change rescans at once so the new radius applies without waiting for the next
        // loop pass.
        if (IsLive && ValConfig.AutomationEnabled.Value && Player.m_localPlayer != null)
        {
            Scan();
        }
    }

    private void KeepExclusive()
    {
        MultiUserChestIntegration.KeepExclusive(nview);
    }
}
