using System.Collections.Generic;
using System.Linq;
using DvergerAutomation;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests;

public class GrinderTests : WorldTest
{
    // Each test places the Grinder as #1; after the grace period its hopper is #2.
    private static GrinderHub Hub => GrinderHub.All.Single();
    private static ZDO Zdo => Hub.GetComponent<ZNetView>().GetZDO();
    private static Inventory Hopper => Hub.Feed.Box.GetInventory();

    private static string Ground => string.Join(", ", ItemDrop.s_instances
        .Select(d => $"{d.m_itemData.m_dropPrefab.name} x{d.m_itemData.m_stack}").OrderBy(s => s));

    private void PlaceWithHopper() => Assert.Contains("#2 DA_GrinderFeed", Play("place DA_Grinder 0 0", "wait 12", "list"));

    [Fact]
    public void LeverLoadsTheHopperAndTheGrinderFillsItsStore()
    {
        // The hopper comes after a grace period of about 10 s.
        Assert.DoesNotContain("DA_GrinderFeed", Play("place DA_Grinder 0 0", "wait 5", "list"));
        Assert.Contains("#2 DA_GrinderFeed (Grinder Hopper) at (1.6, 0)", Play("wait 7", "list"));
        Assert.Contains("Pull the lever to start grinding.", Play("put 2 SwordBronze 1", "put 2 ArrowWood 50", "put 2 Wood 10", "hover 1 0"));

        string pulled = Play("use 1 0", "hover 1 0", "show 2");
        Assert.Contains("Grinding 61 items: next in 10 s", pulled);
        Assert.Contains("Grinder Hopper (8x4): empty", pulled);

        // The sword at 50 %, then one craft unit (20 arrows of 8 Wood) a batch; the rest queued.
        string first = Play("wait 21", "show 1", "hover 1 0");
        Assert.Contains("Grinder Store (8x4): Bronze x4, Wood x5", first);
        Assert.Contains("Grinding 40 items", first);

        // 20 and 10 more arrows, then the Wood passes through whole.
        string done = Play("wait 25", "show 1", "hover 1 0");
        Assert.Contains("Grinder Store (8x4): Bronze x4, Wood x21", done);
        Assert.Contains("Idle: put items in the hopper.", done);
    }

    [Fact]
    public void CoresRaiseYieldAndSpeedAndFractionsAreOwedToLaterBatches()
    {
        PlaceWithHopper();
        Assert.Contains("Cores: 1/3 · yield 60% · speed +25%", Play("give BlackCore 1", "use 1 1", "hover 1 1"));
        string working = Play("put 2 SwordBronze 1", "put 2 SwordBronze 1", "use 1 0", "hover 1 0");
        Assert.Contains("Grinding 2 items: next in 8 s", working);

        // Each sword owes 4.8 Bronze and 1.2 Wood: 9 and 2 paid out, the fractions kept.
        Assert.Contains("Bronze x9, Wood x2", Play("wait 17", "show 1"));
        Dictionary<string, long> owed = GrinderRemainders.Load(Zdo);
        Assert.Equal(600, owed["Bronze"]);
        Assert.Equal(400, owed["Wood"]);

        // The third sword's 4.8 + 0.6 Bronze pays 5, its 1.2 + 0.4 Wood pays 1.
        Assert.Contains("Bronze x14, Wood x3", Play("put 2 SwordBronze 1", "use 1 0", "wait 9", "show 1"));
        Assert.Equal(400, GrinderRemainders.Load(Zdo)["Bronze"]);
    }

    [Fact]
    public void WhatHasNoRecipeOrIsBlacklistedPassesThroughWithoutWaiting()
    {
        PlaceWithHopper();
        Set("GrinderBlacklist", "Stone, SwordBronze");
        Play("put 2 SwordBronze 1", "put 2 Wood 10", "use 1 0", "wait 1");
        Assert.Contains("Grinder Store (8x4): Bronze sword x1, Wood x10", Play("show 1"));
        Assert.Empty(GrinderRemainders.Load(Zdo));
    }

    [Fact]
    public void WhatATraderSellsIsNotGround()
    {
        PlaceWithHopper();
        Play("put 2 Hammer 1", "put 2 SwordBronze 1", "use 1 0", "wait 11");
        Assert.Contains("Grinder Store (8x4): Hammer x1, Bronze x4, Wood x1", Play("show 1"));
    }

    [Fact]
    public void FullStoreHoldsTheFinishedBatchUntilThereIsRoom()
    {
        PlaceWithHopper();
        Play("put 1 Stone 1600", "put 2 SwordBronze 1", "use 1 0", "wait 12");
        Assert.Contains("The store is full: make room to go on.", Play("hover 1 0"));
        Assert.Contains("The store is full", Play("hover 2"));
        Assert.Equal(1, Zdo.GetInt(GrinderQueue.CountKey));

        // A fifth row makes room: the held batch lands without waiting another batch time.
        string after = Play("set GrinderStoreRows 5", "wait 1", "show 1", "hover 1 0");
        Assert.Contains("Stone x50, Bronze x4, Wood x1", after);
        Assert.Contains("Idle", after);
    }

    [Fact]
    public void LeverRefusesWhenEmptyDisabledOrQueueFull()
    {
        PlaceWithHopper();
        Assert.Contains("> The hopper is empty.", Play("use 1 0"));

        // The world key that makes crafting free also stops it, and the message says which.
        ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoCraftCost);
        Assert.Contains("> The Grinder does not work while crafting is free.", Play("put 2 Wood 5", "use 1 0"));
        ZoneSystem.instance.RemoveGlobalKey(GlobalKeys.NoCraftCost);

        Set("GrinderEnabled", false);
        string off = Play("use 1 0", "hover 1 0");
        Assert.Contains("> The Grinder is switched off.", off);
        Assert.Contains("Grinder\nThe Grinder is switched off.", off);
        Assert.Equal(5, Hopper.CountItems("$item_wood"));

        // The owner takes only as many stacks as the queue has room for.
        Set("GrinderEnabled", true);
        Set("GrinderQueueSize", 1);
        Play("put 2 SwordBronze 1", "use 1 0");
        Assert.Equal(1, Hopper.NrOfItems());
        Assert.Contains("> The Grinder's queue is full.", Play("use 1 0"));
    }

    [Fact]
    public void QueueSurvivesBeingSavedAndParsedAgain()
    {
        PlaceWithHopper();
        ItemDrop.ItemData sword = ObjectDB.instance.GetItemPrefab("SwordBronze").GetComponent<ItemDrop>().m_itemData.Clone();
        sword.m_dropPrefab = ObjectDB.instance.GetItemPrefab("SwordBronze");
        sword.m_quality = 3;
        sword.m_crafterName = "Brokk";
        sword.m_crafterID = 7;
        sword.m_durability = 42f;
        sword.m_customData["rune"] = "ansuz";
        Hopper.AddItem(sword);
        Play("put 2 ArrowWood 30", "use 1 0");

        // As if the world had been loaded again: the Grinder reads its queue from the bytes.
        byte[] raw = Zdo.GetByteArray(GrinderQueue.QueueKey);
        List<GrinderQueue.Entry> parsed = GrinderQueue.Parse(raw);
        Assert.Equal(new[] { "$item_sword_bronze 1", "$item_arrow_wood 30" }, parsed.Select(e => $"{e.Name} {e.Stack}"));
        Assert.True(ItemIdentity.SameExact(sword, GrinderQueue.Decode(parsed[0])));
        Assert.Equal("$item_sword_bronze", Zdo.GetString(GrinderQueue.HeadKey));
        Zdo.Set(GrinderQueue.QueueKey, (byte[])raw.Clone());

        // Quality 3 costs 8 + 4 + 8 Bronze and 2 + 1 + 2 Wood; half comes back.
        Assert.Contains("Bronze x10, Wood x2", Play("wait 11", "show 1"));
        Assert.Equal(500, GrinderRemainders.Load(Zdo)["Wood"]);

        // A queued item this game cannot rebuild leaves the machine stuck, not crashed.
        sword.m_dropPrefab = new GameObject("SwordFromAnotherMod");
        var unknown = GrinderQueue.NewEntry(sword);
        unknown.Decoded = null;
        Zdo.Set(GrinderQueue.QueueKey, GrinderQueue.Save(Zdo, [unknown]));
        Assert.Contains("Stuck: the queued items are unknown to this game.", Play("wait 2", "hover 1 0"));
    }

    [Fact]
    public void GrinderKeepsOneHopperAndAnOrphanedHopperSpillsItsItems()
    {
        PlaceWithHopper();
        Play("put 2 Wood 5");
        Container extra = Place(GrinderFeed.PrefabName, 1.6f, 0f).GetComponent<Container>();
        extra.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 3);
        extra.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coal"), 2);

        // The next survey keeps the fuller hopper and spills the other.
        Play("wait 31");
        Assert.Single(GrinderFeed.All);
        Assert.Same(extra, Hub.Feed.Box);
        Assert.Equal("Wood x5", Ground);

        // The Grinder leaves without its destruction hook: the hopper times out on its own.
        ZNetScene.instance.Destroy(Hub.gameObject);
        Play("wait 20");
        Assert.Single(GrinderFeed.All);
        Play("wait 25");
        Assert.Empty(GrinderFeed.All);
        Assert.Equal("Coal x2, Stone x3, Wood x5", Ground);
    }

    [Fact]
    public void DestroyingTheGrinderDropsItsQueueAndHopperAndRemovesTheHopper()
    {
        PlaceWithHopper();
        Play("put 2 SwordBronze 1", "put 2 ArrowWood 50", "use 1 0", "put 2 Stone 7", "put 1 Coal 4");
        Assert.Contains("DA_Grinder (Grinder) is destroyed.", Play("destroy 1"));
        Play("wait 1");
        Assert.Empty(GrinderFeed.All);
        Assert.Equal("ArrowWood x50, Coal x4, Stone x7, SwordBronze x1", Ground);
    }
}
