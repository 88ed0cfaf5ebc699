/*
 * Tests the core cradles on the Seeking Table: inserting a Black Core from the pack into a
 * numbered cradle, taking it back, and the cases where this is refused. The installed cradles are
 * the bits of one int on the table's ZDO, stored under the hashed mask key, with bit i for cradle
 * i. Each core adds 5 m to the table's 20 m reach. When another peer owns the table, the user
 * sends _request and the owner answers with _result. A user who can no longer pay sends _revoke.
 * The tests deliver these messages by hand, as that peer would.
 */
using System.Linq;
using DvergerAutomation;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests;

public class CoreSocketTests : WorldTest
{
    private const long OtherPeer = 777L;
    private const string Key = "DA_seek_cores";
    private static readonly int MaskHash = Key.GetStableHashCode();

    private static int CoresInPack => Pack.CountItems("$item_blackcore");
    private static ZDO Zdo(GameObject piece) => piece.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// Message names are the mask key plus a suffix, so filtering on Key + "_result" picks only
    /// this cradle row's answers.
    /// </summary>
    private static ZRoutedRpc.Message[] Sent(string method) => ZRoutedRpc.instance.Outbox.Where(m => m.Method == Key + method).ToArray();

    [Fact]
    public void CoreIsInstalledThenTakenBack()
    {
        GameObject table = Place("DA_SeekingTable", 0, 2);
        GameObject visual = table.transform.Find("CoreSocket0/Core").gameObject;

        // "use 1 0" acts on cradle 0 of piece #1. Two cores are given, so one is spent and one
        // stays in the pack.
        string shown = Play("give BlackCore 2", "use 1 0", "hover 1 0");
        Assert.Equal(1, CoresInPack);
        Assert.Contains("> Insert Black Core", shown);
        Assert.Contains("Cores: 1/3 · reach 25 m", shown);
        Assert.Contains("Remove Black Core", shown.Split('\n').Last(l => l.Length > 0));
        Assert.True(visual.activeSelf);
        // The reach is 20 m plus 5 m for the one core; the later test with two cores shows 30 m.
        Assert.Equal(25f, table.GetComponent<SeekingTable>().EffectiveRadius);

        shown = Play("use 1 0", "hover 1 0");
        Assert.Equal(2, CoresInPack);
        Assert.Contains("> Remove Black Core", shown);
        Assert.Contains("Cores: 0/3 · reach 20 m", shown);
        Assert.False(visual.activeSelf);
        Assert.DoesNotContain("$DA_", shown);
    }

    [Fact]
    public void UseIsRefusedWithoutACoreOrWithoutRoomForOne()
    {
        GameObject table = Place("DA_SeekingTable", 0, 2);

        Assert.Contains("> You need a Black Core.", Play("use 1 0"));
        Assert.Equal(0, Zdo(table).GetInt(MaskHash, 0));

        // Once the 1600 wood is in, the pack has no room for the core, so the removal is refused
        // and bit 0 stays set.
        Play("give BlackCore 1", "use 1 0", "give Wood 1600");
        string shown = Play("use 1 0");
        Assert.Contains("> Inventory full", shown);
        Assert.Equal(1, Zdo(table).GetInt(MaskHash, 0));
        Assert.Equal(0, CoresInPack);
    }

    [Fact]
    public void OwnerIgnoresARequestForTheStateTheCradleHas()
    {
        GameObject table = Place("DA_SeekingTable", 0, 2);
        ZDOID id = Zdo(table).m_uid;
        Play("give BlackCore 1", "use 1 0");

        // Another player, racing for the filled cradle, asks to install: no answer, no change.
        ZRoutedRpc.instance.DeliverFrom(OtherPeer, id, Key + "_request", 0, true);
        Assert.Empty(Sent("_result"));
        Assert.Equal(1, Zdo(table).GetInt(MaskHash, 0));

        // Their removal is granted and answered to them alone.
        ZRoutedRpc.instance.DeliverFrom(OtherPeer, id, Key + "_request", 0, false);
        ZRoutedRpc.Message answer = Assert.Single(Sent("_result"));
        Assert.Equal(OtherPeer, answer.Target);
        Assert.Equal(0, Zdo(table).GetInt(MaskHash, 0));
        Assert.Contains("Cores: 0/3 · reach 20 m", Play("hover 1 0"));
    }

    [Fact]
    public void AFailedSettleRevokesTheSlot()
    {
        GameObject table = Place("DA_SeekingTable", 0, 2);
        ZDO zdo = Zdo(table);
        zdo.SetOwner(OtherPeer);
        Play("give BlackCore 1", "use 1 0");
        ZRoutedRpc.Message request = Assert.Single(Sent("_request"));
        Assert.Equal(OtherPeer, request.Target);
        Assert.Equal(1, CoresInPack); // paid only when the owner answers

        // The core leaves the pack during the round trip; the owner grants the slot.
        Pack.RemoveItem("$item_blackcore", 1);
        // The owner's side is played here by setting bit 0 and delivering a granting _result. With
        // no core left to pay, the user sends _revoke to the owner and shows no insert message.
        zdo.Set(MaskHash, 1);
        ZRoutedRpc.instance.DeliverFrom(OtherPeer, zdo.m_uid, Key + "_result", 0, true);
        ZRoutedRpc.Message revoke = Assert.Single(Sent("_revoke"));
        Assert.Equal(OtherPeer, revoke.Target);
        Assert.DoesNotContain(World.Player.Messages, m => m.Contains("Insert"));

        // The owner empties the slot it was told of.
        zdo.SetOwner(ZDOMan.GetSessionID());
        // Rewinding the revoke's parameters reads back the cradle number it carries. Delivering it
        // while this session owns the table clears bit 0.
        revoke.Parameters.SetPos(0);
        ZRoutedRpc.instance.DeliverFrom(revoke.Sender, zdo.m_uid, revoke.Method, revoke.Parameters.ReadInt());
        Assert.Equal(0, zdo.GetInt(MaskHash, 0));
    }

    [Fact]
    public void InstalledCoresDropWhenThePieceIsDestroyedAndStrayMaskBitsAreNotCounted()
    {
        GameObject table = Place("DA_SeekingTable", 0, 2);
        Play("give BlackCore 2", "use 1 0", "use 1 1");
        // Bits at or above the slot count (3) are not cores.
        Zdo(table).Set(MaskHash, Zdo(table).GetInt(MaskHash, 0) | 1 << 3 | 1 << 6);
        // With cores in cradles 0 and 1, the mask is 3 | 8 | 64 = 75. Only bits 0 to 2 count, so
        // the hover shows 2 cores and 30 m.
        Assert.Contains("Cores: 2/3 · reach 30 m", Play("hover 1 2"));

        // Destroying the table drops one Black Core item on the ground for each set cradle; none
        // of them goes into the pack.
        Play("destroy 1");
        Assert.Equal(2, ItemDrop.s_instances.Count(d => d.m_itemData.m_shared.m_name == "$item_blackcore"));
        Assert.Equal(0, CoresInPack);
    }
}
