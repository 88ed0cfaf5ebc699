/*
 * Checks that an autosorter hub links the crafting stations, chests and vehicles around it and
 * keeps those links current as settings, cores, exclusions, wards and positions change. Each test
 * places pieces by prefab name at x/z spots and advances the world with Play commands. Settings
 * change through Set. It then checks the hub's linked lists, radius, dormancy, log output and
 * deposit chest.
 */
using System.Linq;
using BepInEx.Logging;
using DvergerAutomation;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests;

public class SorterTests : WorldTest
{
    static AutomationHub Hub(GameObject go) => go.GetComponent<AutomationHub>();
    /// <summary>
    /// includeInactive is true, so the container is found on a child object even if that child is
    /// inactive.
    /// </summary>
    static Container Box(GameObject go) => go.GetComponentInChildren<Container>(true);

    [Fact]
    public void ScanLinksWhatIsInRangeAndTellsTheNetwork()
    {
        Set("EnableDebugMode", true);
        // These counters are read before anything is placed, so the checks below see only network
        // changes and log lines caused by this test.
        int changes = ContainerNetwork.Changes, logged = ManualLogSource.Lines.Count;
        AutomationHub hub = Hub(Place("DA_Autosorter", 0, 0));
        CraftingStation bench = Place("piece_workbench", 3, 0).GetComponent<CraftingStation>();
        Container a = Box(Place("piece_chest_wood", 5, 0)), b = Box(Place("piece_chest_wood", -5, 0));
        // This chest is 23 m away, beyond the 20 m the log line reports, so the expected count is
        // 2 chests, not 3.
        Place("piece_chest_wood", 23, 0);

        Play("wait 5");
        Assert.Contains(ManualLogSource.Lines.Skip(logged), l => l.EndsWith("[Autosorter] scan linked 1 stations, 2 chests, 0 boats/carts within 20m."));
        Assert.Equal([bench], hub.LinkedStations);
        // Sorting by -x puts a (x=5) before b (x=-5), so the check does not depend on link order.
        Assert.Equal([a, b], hub.LinkedContainers.OrderBy(c => -c.transform.position.x));
        Assert.Contains(hub, ContainerNetwork.Hubs);
        Assert.True(ContainerNetwork.Changes >= changes + 2);

        // The deposit chest opens, is 8 wide, and follows its rows setting without losing items.
        string shown = Play("put 1 Wood 200", "set AutosorterRows 1", "show 1", "use 1", "panel", "close", "set AutosorterRows 5");
        // 200 wood in stacks of 50 fills four cells of the 8x1 grid that one row gives.
        Assert.Contains("Autosorter (8x1): Wood x50, Wood x50, Wood x50, Wood x50", shown);
        Assert.Contains("== Autosorter", shown);
        // Going back to 5 rows enlarges the inventory, and the next check confirms all 200 wood is
        // still there.
        Assert.Equal(5, hub.DepositBox.GetInventory().GetHeight());
        Assert.Equal(200, hub.DepositBox.GetInventory().CountItems("$item_wood"));
    }

    [Fact]
    public void DormantWithoutCoresAndEachCoreWidensTheRadiusAtOnce()
    {
        Set("RequireCores", true);
        AutomationHub hub = Hub(Place("DA_Autosorter", 0, 0));
        Place("piece_workbench", 3, 0);
        Place("piece_chest_wood", 5, 0);
        Container far = Box(Place("piece_chest_wood", 23, 0));

        Play("wait 5");
        Assert.True(hub.IsDormant);
        Assert.Empty(hub.LinkedStations);
        Assert.Empty(hub.LinkedContainers);

        Play("give BlackCore 1", "use 1 0");
        // One core raises the radius to 25, which reaches the chest at x=23 with no wait in
        // between, so relinking happens as soon as the core goes in.
        Assert.Equal(25f, hub.EffectiveRadius);
        Assert.Single(hub.LinkedStations);
        Assert.Equal(2, hub.LinkedContainers.Count);
        Assert.Contains(far, hub.LinkedContainers);
    }

    [Fact]
    public void ExcludedAndForeignWardedChestsAreSkipped()
    {
        AutomationHub hub = Hub(Place("DA_Autosorter", 0, 0));
        Container kept = Box(Place("piece_chest_wood", 5, 0));
        Container seekerOnly = Box(Place("piece_chest_wood", 6, 0));
        Container excluded = Box(Place("piece_chest_wood", -5, 0));
        Container warded = Box(Place("piece_chest_wood", 0, 15));
        PrivateArea ward = Place("guard_stone", 0, 16).GetComponent<PrivateArea>();
        // A 3 m ward at z=16 covers the chest at z=15 but not the hub at the origin, and creator
        // 2002 is not the player.
        ward.m_radius = 3f;
        ward.m_piece.SetCreator(2002);

        StorageExclusion.Request(excluded, StorageExclusion.Use.Sorter, true);
        StorageExclusion.Request(seekerOnly, StorageExclusion.Use.Seeker, true);
        Play("wait 5");
        // seekerOnly is excluded only for Seeker use, so the sorter still links it, while the
        // Sorter-excluded and warded chests are left out.
        Assert.Equal([kept, seekerOnly], hub.LinkedContainers.OrderBy(c => c.transform.position.x));
        Assert.DoesNotContain(warded, hub.LinkedContainers);

        // The ward lets the player in: the chest is linked again.
        ward.m_permitted.Add(World.PlayerId);
        StorageExclusion.Request(excluded, StorageExclusion.Use.Sorter, false);
        Play("wait 2");
        // All four chests are linked: kept, seekerOnly, the chest released from exclusion and the
        // chest the ward now permits.
        Assert.Equal(4, hub.LinkedContainers.Count);
    }

    [Fact]
    public void VehiclesRelinkAsTheyMoveAndFollowTheChests()
    {
        // With boats turned off, the karve at z=-6 is never linked, so the cart is the only
        // vehicle expected.
        Set("CraftFromBoats", false);
        AutomationHub hub = Hub(Place("DA_Autosorter", 0, 0));
        Place("Karve", 0, -6);
        GameObject cart = Place("Cart", 0, 4);
        Play("wait 5");
        Container chest = Box(Place("piece_chest_wood", 5, 0));
        Play("wait 2");
        Assert.Equal([chest, Box(cart)], hub.LinkedContainers);

        // At x=40 the cart is outside the radius, and a 2.5 s wait is enough for the hub to drop
        // it.
        cart.transform.position = new Vector3(40f, 0f, 0f);
        Play("wait 2.5");
        Assert.Equal([chest], hub.LinkedContainers);

        cart.transform.position = new Vector3(0f, 0f, 8f);
        Play("wait 2.5");
        Assert.Equal([chest, Box(cart)], hub.LinkedContainers);

        // Turning carts off drops the cart even though it is still in range.
        Set("CraftFromCarts", false);
        Play("wait 2.5");
        Assert.Equal([chest], hub.LinkedContainers);
    }
}
