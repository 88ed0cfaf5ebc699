/*
 * Exercises the Seeking Table's panel in a scripted world. It checks what the panel lists from
 * chests in reach and from the ground, how takes are served and held back, the search and tab
 * filters, and when the window closes. Cells turns the last panel printout into cell texts, and At
 * finds a chest by its placed position. Chests owned by another peer are served through
 * DA_StorageRequest and DA_StorageReply. The tests switch a chest's ownership so they can answer
 * those messages themselves.
 */
using System.Linq;
using DvergerAutomation;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests;

public class SeekingTests : WorldTest
{
    // #1 table, #2 and #3 chests in reach, #4 a chest beyond the radius.
    private string Setup() => Play("place DA_SeekingTable 0 2", "place piece_chest_wood 3 0", "place piece_chest_wood -3 0",
        "place piece_chest_wood 40 0", "put 2 Wood 30", "put 2 Stone 20", "put 3 Wood 10", "put 3 SwordBronze 1", "put 4 Wood 99");

    /// <summary>
    /// Takes the text after the last "== " header and keeps the part after the colon of each "
    /// cell" line. For example, "  cell 1: Wood x40" gives "Wood x40".
    /// </summary>
    internal static string[] Cells(string printed)
        => printed.Split("== ").Last().Split('\n').Where(l => l.StartsWith("  cell ")).Select(l => l.Substring(l.IndexOf(':') + 2).TrimEnd()).ToArray();

    /// <summary>
    /// Finds the chest placed at (x, 0, z) by an exact match on its position.
    /// </summary>
    private static Container At(float x, float z) => ZNetScene.instance.Instances()
        .Select(v => v.GetComponent<Container>()).First(c => c != null && c.transform.position == new Vector3(x, 0f, z));
    private static Inventory Chest(int x) => At(x, 0).GetInventory();
    private static int Wood(float x, float z) => At(x, z).GetInventory().CountItems("$item_wood");

    [Fact]
    public void TableListsStorageAroundItAndTakesIntoThePack()
    {
        Setup();
        string shown = Play("use 1", "panel");
        // The chest at x 40 is outside the 20 m reach, so its 99 wood is left out. The 30 + 10
        // wood in reach make Wood x40.
        Assert.Contains("== Chests: 2 · on the ground: 0 · within 20 m", shown);
        Assert.Equal(new[] { "Stone x20", "Wood x40", "Bronze sword" }, Cells(shown));

        // The take of 3 from cell 1 and then all of cell 0 empties the stone cell, so the
        // remaining cells move up.
        shown = Play("click 1 split 3", "click 0");
        Assert.Equal(new[] { "Wood x37", "Bronze sword" }, Cells(shown));
        Assert.Equal(3, Pack.CountItems("$item_wood"));
        Assert.Equal(20, Pack.CountItems("$item_stone"));
        Assert.Equal(0, Chest(3).CountItems("$item_stone"));
        // The test does not fix which chest gave the 3 wood, only that 37 remain across both
        // chests.
        Assert.Equal(27 + 10, Chest(3).CountItems("$item_wood") + Chest(-3).CountItems("$item_wood"));
    }

    [Fact]
    public void ListingGroupsKindsAndHoldsBackAmountsOnTheirWay()
    {
        Setup();
        var sword = ObjectDB.instance.GetItemPrefab("SwordBronze").GetComponent<ItemDrop>().m_itemData.Clone();
        Chest(3).AddItem(sword.Clone());
        sword.m_quality = 2;
        Chest(3).AddItem(sword);
        // The 5 dropped wood lie on the ground while the player's ground switch is off, so the
        // Wood cell counts chests only.
        Play("give Wood 5", "drop Wood 5", "set SeekGroundItems false", "use 1");
        // The higher quality sword comes first; two alike from two chests make one cell.
        Assert.Equal(new[] { "Stone x20", "Wood x40", "Bronze sword", "Bronze sword x2" }, Cells(Play("panel")));
        SeekEntry wood = SeekingIndex.Entries.Single(e => e.Name == "Wood");
        Assert.Equal((2, 0), (wood.Chests, wood.GroundDrops));
        // The ground is listed only while both the server's and the player's switch are on.
        Assert.Equal("Wood x45", Cells(Play("set SeekGroundItems true", "panel"))[1]);
        Assert.Equal("Wood x40", Cells(Play("set SeekAllowGround false", "panel"))[1]);

        // A take from a chest owned by another peer holds its amount off until it settles.
        Play("close");
        At(-3, 0).m_nview.GetZDO().SetOwner(2);
        // The 35 come first from chest #2's own 30 wood, which go into the pack at once. The other
        // 5 are asked of peer 2's chest. That leaves 40 - 30 - 5 = 5 listed while the request is
        // open.
        Play("use 1", "click 1 split 35");
        Assert.Equal("DA_StorageRequest", ZRoutedRpc.instance.Outbox.Single().Method);
        Assert.Equal(30, Pack.CountItems("$item_wood"));
        Assert.Equal("Wood x5", Cells(Play("panel"))[1]);
        string later = Play("wait 6", "panel");
        Assert.Contains("> The chest's owner did not answer in time.", later);
        // With no reply, the hold is dropped and chest #3's 10 wood shows again.
        Assert.Equal("Wood x10", Cells(later)[1]);
    }

    [Fact]
    public void AFullTakeFromAnotherPeersChestReleasesItsHoldWhenTheReplyComes()
    {
        Play("place DA_SeekingTable 0 2", "place piece_chest_wood 3 0", "put 2 Wood 10");
        ZDO chest = At(3, 0).m_nview.GetZDO();
        chest.SetOwner(2);
        // Chest #2 holds 10 wood and belongs to peer 2, so the first take of 4 goes out as a
        // request.
        Play("use 1", "click 0 split 4");
        // Peer 2 serves the take, and its reply comes in the frame the player clicks for the rest.
        chest.SetOwner(ZDOMan.GetSessionID());
        // While this session owns the chest, relaying the request lets it serve the take as the
        // owner. Peer 2 gets the chest back before the reply is relayed.
        Relay("DA_StorageRequest");
        chest.SetOwner(2);
        Relay("DA_StorageReply");
        // If the 4 stayed held after the reply, only 2 of the remaining 6 would be listed and this
        // take of 6 would fall short. The final check shows that all 10 reached the pack.
        Play("click 0 split 6");
        chest.SetOwner(ZDOMan.GetSessionID());
        Relay("DA_StorageRequest");
        Relay("DA_StorageReply");
        Assert.Equal((10, 0), (Pack.CountItems("$item_wood"), Wood(3, 0)));
    }

    [Fact]
    public void SearchMatchesAnyNameWordOrTheWholeDescriptionAndTabsFilter()
    {
        Setup();
        Play("put 2 ArrowWood 20", "use 1");
        // A term matches any word of an item's name, so "wood" finds both Wood and Wood arrow.
        Assert.Equal(new[] { "Wood x40", "Wood arrow x20" }, Cells(Play("search wood")));
        // Commas split the query into terms, and a match on any term counts. "sword" and "stone"
        // match; "iron" matches nothing.
        Assert.Equal(new[] { "Stone x20", "Bronze sword" }, Cells(Play("search iron sword, stone")));
        // A term of several words must appear whole in a description, as "grey rock" does in
        // Stone's. The doubled space is closed up, but the words in swapped order match nothing.
        Assert.Equal(new[] { "Stone x20" }, Cells(Play("search grey  rock")));
        string none = Play("search rock grey");
        Assert.Empty(Cells(none));
        Assert.Contains("| Nothing matches.", none);
        // A query of only spaces and commas filters nothing, so all 4 cells stay.
        Assert.Equal(4, Cells(Play("search  , ")).Length);

        // The empty search clears the filter, and tab 2 (marked *) keeps the material items. Each
        // tab counts its kinds, and Tools shows 0 because no Hammer is stored.
        string materials = Play("search", "tab 2");
        Assert.Contains("tab 2* Materials [Wood.png]: Kinds of items: 2", materials);
        Assert.Contains("tab 7  Tools [Hammer.png]: Kinds of items: 0", materials);
        Assert.Equal(new[] { "Stone x20", "Wood x40" }, Cells(materials));
        // Choosing the open tab again turns its filter off.
        Assert.Equal(4, Cells(Play("tab 2")).Length);
    }

    [Fact]
    public void GroundComesFirstThenOwnedChestsNearestFirst()
    {
        // Measured from the table at (0, 2), the chest at (2, 2) is 2 m away, the one at (0, 6) 4
        // m, and the one at (0, 9) 7 m. The 30 wood in chests plus the 5 dropped make the 35
        // listed.
        Play("place DA_SeekingTable 0 2", "place piece_chest_wood 2 2", "place piece_chest_wood 0 9", "place piece_chest_wood 0 6",
            "put 2 Wood 10", "put 3 Wood 10", "put 4 Wood 10", "give Wood 5", "drop Wood 5");
        At(2, 2).m_nview.GetZDO().SetOwner(2);
        Assert.Equal(new[] { "Wood x35" }, Cells(Play("use 1", "panel")));

        // The take of 20 uses the 5 on the ground first, then 10 from (0, 6) and 5 from (0, 9). It
        // skips the nearer chest owned by peer 2, so no message goes out.
        Play("click 0 split 20");
        Assert.Equal(20, Pack.CountItems("$item_wood"));
        Assert.DoesNotContain(ItemDrop.s_instances, d => d != null && d.m_nview.IsValid());
        // Ground 5, the nearer own chest 10, the farther own chest 5; the nearest, owned elsewhere, is not asked.
        Assert.Equal((0, 5, 10), (Wood(0, 6), Wood(0, 9), Wood(2, 2)));
        Assert.Empty(ZRoutedRpc.instance.Outbox);
    }

    [Fact]
    public void WindowClosesAwayFromTheTableOnAChestOrAsleep()
    {
        Setup();
        // At (0, 8) the player is 6 m from the table, and the window closes.
        Play("use 1", "goto 0 8");
        Assert.False(SeekingTablePanel.IsOpen);
        // Opening a chest replaces the table's window with the chest's own.
        Play("goto 0 0", "use 1", "use 2");
        Assert.False(SeekingTablePanel.IsOpen);
        Assert.Contains("== Wood chest", Play("panel"));
        Play("close", "use 1", "close");
        Assert.False(SeekingTablePanel.IsOpen);
        // Requiring cores while the table has none closes the open window. Using the table again
        // then shows the dormant notice.
        Play("use 1", "set SeekRequireCores true");
        Assert.False(SeekingTablePanel.IsOpen);
        Assert.Contains("> Dormant: insert a Black Core", Play("use 1"));
        Assert.False(SeekingTablePanel.IsOpen);
    }
}
