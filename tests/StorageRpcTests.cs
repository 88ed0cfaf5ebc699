/*
 * Checks StorageRpc take-exact requests against a chest, with results reported through a callback
 * as status, item count and lateness. A chest this peer owns is served at once. When another peer
 * owns it, nothing happens until Relay passes on the request and then the reply. If no reply comes
 * in time, Lost is reported, and a reply that arrives afterwards is still delivered as late. The
 * last test round-trips items through ItemCodec.
 */
using System.Collections.Generic;
using System.Linq;
using DvergerAutomation;
using UnityEngine;
using Xunit;
using Status = DvergerAutomation.StorageRpc.Status;

namespace Tests;

public class StorageRpcTests : WorldTest
{
    /// <summary>
    /// This list keeps each callback in arrival order as (status, total items in the reply, late
    /// flag).
    /// </summary>
    private readonly List<(Status Status, int Items, bool Late)> done = new List<(Status, int, bool)>();
    private readonly Container chest;

    public StorageRpcTests() { chest = Place("piece_chest_wood", 3, 0).GetComponent<Container>(); }

    private static ItemDrop.ItemData Item(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData;

    /// <summary>
    /// The reply is decoded only for Ok or Partial. Statuses ranked above Partial are recorded with
    /// 0 items.
    /// </summary>
    private void Take(int amount, int x = 0, int y = 0)
        => StorageRpc.Send(chest, StorageRpc.Op.TakeExact, a => StorageOps.WriteTakeExact(a, Item("Wood"), new Vector2i(x, y), amount),
            (status, reply, late) => done.Add((status, status > Status.Partial ? 0 : ItemCodec.Read(reply, out _).Sum(i => i.m_stack), late)), true);

    private int Wood => chest.GetInventory().CountItems("$item_wood");

    [Fact]
    public void TakeExactOnALocalChestTakesAllSomeOrNothing()
    {
        // 60 wood lands as a stack of 50 and a stack of 10.
        chest.GetInventory().AddItem(Item("Wood").m_dropPrefab, 60);
        // The hinted cell (the stack of 10) is emptied first, the rest comes from the stack of 50.
        Take(55, 1, 0);
        // Only 5 wood remain, so asking for 10 gives Partial with 5. The next request for 1 then
        // finds nothing.
        Take(10);
        Take(1);
        Assert.Equal(new[] { (Status.Ok, 55, false), (Status.Partial, 5, false), (Status.NotFound, 0, false) }, done);
        Assert.Equal(0, Wood);
    }

    [Fact]
    public void RequestToAnotherPeersChestGoesOutAndItsReplyReachesDone()
    {
        chest.GetInventory().AddItem(Item("Wood").m_dropPrefab, 30);
        // Peer 2 owns the chest, so Send cannot serve it locally, and the chest stays untouched
        // until the request is relayed.
        chest.m_nview.GetZDO().SetOwner(2);
        Take(10);
        Assert.Empty(done);
        Assert.Equal(30, Wood);

        // This peer plays the owner: it serves the request and its reply goes back to peer 2.
        chest.m_nview.GetZDO().SetOwner(ZDOMan.GetSessionID());
        Relay("DA_StorageRequest");
        Assert.Equal(20, Wood);
        Relay("DA_StorageReply");
        Assert.Equal(new[] { (Status.Ok, 10, false) }, done);
    }

    [Fact]
    public void PeerThatNoLongerOwnsTheChestAnswersNotOwner()
    {
        chest.GetInventory().AddItem(Item("Wood").m_dropPrefab, 30);
        chest.m_nview.GetZDO().SetOwner(2);
        Take(10);
        // Ownership moves to peer 3 before the request arrives, so the serving side refuses and
        // the wood stays at 30.
        chest.m_nview.GetZDO().SetOwner(3);
        Relay("DA_StorageRequest");
        Relay("DA_StorageReply");
        Assert.Equal(new[] { (Status.NotOwner, 0, false) }, done);
        Assert.Equal(30, Wood);
    }

    [Fact]
    public void WithNoReplyTickReportsLostAndALateReplyStillArrives()
    {
        chest.GetInventory().AddItem(Item("Wood").m_dropPrefab, 30);
        chest.m_nview.GetZDO().SetOwner(2);
        Take(10);
        // No result after 4 s but Lost by 6 s, so the reply timeout falls between the two.
        Play("wait 4");
        Assert.Empty(done);
        Play("wait 2");
        Assert.Equal(new[] { (Status.Lost, 0, false) }, done);

        chest.m_nview.GetZDO().SetOwner(ZDOMan.GetSessionID());
        Relay("DA_StorageRequest");
        Relay("DA_StorageReply");
        // The reply comes after Lost was already reported, so it is marked late.
        Assert.Equal((Status.Ok, 10, true), done.Last());
    }

    [Fact]
    public void ItemCodecReadsBackTheSameItemAndSkipsUnknownPrefabs()
    {
        ItemDrop.ItemData sword = Item("SwordBronze").Clone();
        (sword.m_quality, sword.m_variant, sword.m_durability, sword.m_worldLevel) = (3, 1, 42.5f, 2);
        (sword.m_crafterID, sword.m_crafterName, sword.m_gridPos) = (77L, "Ragnar", new Vector2i(4, 1));
        sword.m_customData["rune"] = "fire";
        ItemDrop.ItemData stranger = Item("Wood").Clone();
        // A drop prefab that matches no known item makes Read skip this item and report known as
        // false.
        stranger.m_dropPrefab = new GameObject("NoSuchItem");

        ZPackage package = new ZPackage();
        ItemCodec.Write(package, new[] { stranger, sword });
        package.Write(123);
        package.SetPos(0);
        List<ItemDrop.ItemData> read = ItemCodec.Read(package, out bool known);

        Assert.False(known);
        ItemDrop.ItemData back = Assert.Single(read);
        Assert.True(ItemIdentity.SameExact(sword, back));
        // The grid position is checked on its own and comes back as written.
        Assert.Equal(new Vector2i(4, 1), back.m_gridPos);
        Assert.Equal(123, package.ReadInt());
        // A package holding only known items reads back one item and reports known as true.
        Assert.True(ItemCodec.Read(Written(sword), out known).Count == 1 && known);
    }

    private static ZPackage Written(ItemDrop.ItemData item)
    {
        ZPackage package = new ZPackage();
        ItemCodec.Write(package, new[] { item });
        package.SetPos(0);
        return package;
    }
}
