/*
 * Drives a scripted world to check the per-storage switches that keep the Autosorter or the
 * Seeking Table away from one chest, cart or boat. Each switch sets a StorageExclusion flag on the
 * storage's network object. The hub's linked set and the table's listing then leave that storage
 * out, and a second click clears the flag. The settings decide which switches a storage shows. On
 * a storage owned by another peer, a click goes out as a routed request, and a request nobody
 * answers ends in a failure message.
 */
using System.Linq;
using DvergerAutomation;
using StandIn;
using Xunit;

namespace Tests;

public class ChestToggleTests : WorldTest
{
    const string Failed = "Could not change this storage's setting. Try again.";

    [Fact]
    public void ClickSetsTheFlagAndBothFeaturesSkipTheChest()
    {
        // Placement order numbers the pieces: #1 the hub, #2 the table, #3 and #4 the chests at x
        // 3 and x -3. The five-second wait comes before the hub's link count is read.
        Play("place DA_Autosorter 0 0", "place DA_SeekingTable 0 2", "place piece_chest_wood 3 0",
             "place piece_chest_wood -3 0", "put 3 Wood 30", "put 4 Stone 10", "wait 5");
        AutomationHub hub = ZNetScene.instance.Instances().Select(v => v.GetComponent<AutomationHub>()).First(h => h != null);
        Assert.Equal(2, hub.LinkedContainers.Count);

        string shown = Play("use 3", "toggle seeker", "toggle sorter");
        Assert.Contains("DA_ChestToggleSeeker: Seeking Table - The Seeking Table ignores this storage. / Click to switch. [struck]", shown);
        Assert.Contains("DA_ChestToggleSorter: Autosorter - The Autosorter ignores this storage. / Click to switch. [struck]", shown);
        Container chest = World.Gui.m_currentContainer;
        // The two switches are separate bits, so after both clicks the flag reads Sorter | Seeker.
        Assert.Equal(StorageExclusion.Use.Sorter | StorageExclusion.Use.Seeker, StorageExclusion.Read(chest.m_nview));

        // The three-second wait comes before the table's panel is printed, and only chest #4's
        // stone is left in the listing.
        shown = Play("wait 3", "close", "use 2", "panel");
        Assert.DoesNotContain(chest, hub.LinkedContainers);
        Assert.Single(hub.LinkedContainers);
        Assert.Contains("cell 0: Stone x10", shown);
        Assert.DoesNotContain("Wood x30", shown);

        // A second click brings the chest back.
        shown = Play("close", "use 3", "toggle seeker", "toggle sorter", "wait 3", "close", "use 2", "panel");
        Assert.Equal(2, hub.LinkedContainers.Count);
        Assert.Contains("Wood x30", shown);
    }

    [Fact]
    public void EachStorageGetsOnlyTheButtonsItsSettingsAllow()
    {
        Set("SeekEnabled", false);
        Set("SeekFromCarts", false);
        Set("CraftFromBoats", false);
        string chest = Play("place piece_chest_wood 3 0", "use 1", "panel", "close");
        Assert.Contains("DA_ChestToggleSorter: Autosorter", chest);
        Assert.Contains("DA_ChestToggleSeeker: hidden", chest);

        Set("SeekEnabled", true);
        string cart = Play("place Cart 0 3", "use 2", "panel", "close");
        Assert.Contains("DA_ChestToggleSorter: Autosorter", cart);
        Assert.Contains("DA_ChestToggleSeeker: hidden", cart);

        string boat = Play("place Karve 0 -3", "use 3", "panel", "toggle sorter", "close");
        Assert.Contains("DA_ChestToggleSorter: hidden", boat);
        Assert.Contains("DA_ChestToggleSeeker: Seeking Table", boat);
        // Clicking a switch that the storage does not show gets a notice and changes nothing.
        Assert.Contains("? that button is not shown", boat);

        // The Autosorter's own deposit chest gets neither.
        string deposit = Play("place DA_Autosorter 2 2", "use 4", "panel");
        Assert.Contains("DA_ChestToggleSorter: hidden", deposit);
        Assert.Contains("DA_ChestToggleSeeker: hidden", deposit);
    }

    [Fact]
    public void ARequestTheOwnerNeverAnswersShowsTheFailure()
    {
        Play("place piece_chest_wood 3 0", "use 1");
        Container chest = World.Gui.m_currentContainer;
        // Giving the chest's network object to peer 2002 makes this session a non-owner, so the
        // click has to be sent to that peer.
        chest.m_nview.GetZDO().SetOwner(2002);

        Assert.Contains("The Autosorter uses this storage.", Play("toggle sorter"));
        Assert.Contains(ZRoutedRpc.instance.Outbox, m => m.Target == 2002 && m.Method == "DA_StorageRequest");
        Assert.DoesNotContain(Failed, LastMessage);
        Play("wait 6");
        // No one answers as peer 2002, so after six seconds the request counts as failed and the
        // flag stays None.
        Assert.Equal(Failed, LastMessage);
        Assert.Equal(StorageExclusion.Use.None, StorageExclusion.Read(chest.m_nview));
    }
}
