using System.Collections.Generic;
using UnityEngine;

namespace DvergerAutomation
{
    /// <summary>
    /// Moves a withdrawal out of the storage around a seeking table and
    /// into the player's inventory, from the ground first and then from
    /// chests.
    /// </summary>
    internal static class SeekingRetrieval
    {
        /// <summary>
        /// How long a pickup from the ground may wait for the drop to
        /// become pickable before it is refused.
        /// </summary>
        private const float PickupWaitSeconds = 3f;
        /// <summary>
        /// How long a retry waits for the chest's owner to change before the take is reported as
        /// busy.
        /// </summary>
        private const float RetryWaitSeconds = 3f;

        /// <summary>
        /// How many of this item still fit the player's inventory once
        /// every delivery that is already on its way has been counted.
        /// </summary>
        internal static int Room(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return 0;

            // A zero or negative stack size counts as one, so the slot arithmetic below never
            // divides by zero.
            int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
            Inventory inventory = player.GetInventory();

            // A pending delivery of the same stack costs its amount; any
            // other costs the slots it will take, counted in this item.
            int room = SlotModLimit(inventory, item, InventoryOps.FreeSpaceFor(inventory, item));

            foreach (Delivery delivery in Deliveries)
            {
                // An item that does not stack never shares a slot with a delivery, so even an
                // identical delivery is charged by the slots it fills.
                if (maxStack > 1 && ItemIdentity.SameStack(delivery.Prototype, item))
                {
                    room -= delivery.Amount;
                    continue;
                }
                int theirMax = Mathf.Max(1, delivery.Prototype.m_shared.m_maxStackSize);
                // Slots the delivery will fill, in units of this item. For example, 25 arriving of
                // an item that stacks to 20 fills 2 slots, which costs 100 of an item that stacks
                // to 50.
                room -= (delivery.Amount + theirMax - 1) / theirMax * maxStack;
            }

            // Pending deliveries can outweigh the free space, so the result is clamped to zero.
            return Mathf.Max(0, room);
        }

        /// <summary>
        /// The largest count of one item the inventory can still take,
        /// asked of the inventory itself only when the slot mod is active
        /// and the whole room does not fit.
        /// </summary>
        private static int SlotModLimit(Inventory inv, ItemDrop.ItemData item, int room)
        {
            // The binary search runs only when the full count is refused. It assumes that if a
            // count fits, every smaller count fits too.
            if (room <= 0 || !InventorySlotsIntegration.Active
                || inv.CanAddItem(item, room)) return room;

            // high starts one below room because room itself was just refused. best stays 0 when
            // not even one fits.
            int best = 0, low = 1, high = room - 1;
            while (low <= high)
            {
                // Written this way so that low + high cannot overflow.
                int mid = low + (high - low) / 2;
                if (inv.CanAddItem(item, mid)) { best = mid; low = mid + 1; continue; }
                high = mid - 1;
            }
            return best;
        }

        /// <summary>
        /// The most one take can ask for: what the index counts, limited by the room left.
        /// </summary>
        internal static int MaxTake(SeekEntry entry)
        {
            return Mathf.Min(entry.Total, Room(entry.Sample));
        }

        /// <summary>
        /// Gathers up to <paramref name="amount"/> of an entry into the
        /// player's inventory.
        ///
        /// Ground drops nearest the table are picked up first. The rest is
        /// asked of the chests, one request per chest, chests this client
        /// owns first and then by distance. Each stack is held off in the
        /// index while its request is out, so a second take cannot count
        /// on it as well.
        /// </summary>
        internal static void Take(SeekingTable table, SeekEntry entry, int amount)
        {
            Player player = Player.m_localPlayer;
            if (player == null || table == null || entry == null) return;

            // The room is worked out again here, after deliveries already on their way. A full
            // inventory is reported before anything is held off.
            int room = Room(entry.Sample);
            if (room <= 0)
            {
                player.Message(MessageHud.MessageType.Center, "$inventory_full");
                return;
            }

            amount = Mathf.Min(amount, Mathf.Min(entry.Total, room));
            if (amount <= 0) return;

            Vector3 origin = table.transform.position;
            // The ground is served first; wanted is whatever the drops could not cover.
            int wanted = TakeFromGround(table, entry, amount, origin);

            // Chests: owned ones first, then nearest first.
            ByChest.Clear();
            // These are shared static scratch, cleared before and after use. ByChest groups the
            // stacks so each chest gets a single request. ChestOrder keeps one entry per chest so
            // the chests can be sorted.
            ChestOrder.Clear();
            foreach (SeekSource source in entry.Sources)
            {
                if (source.Ground) continue;
                if (source.Chest == null) continue;
                if (!ByChest.TryGetValue(source.Chest, out List<SeekSource> stacks))
                {
                    stacks = new List<SeekSource>();
                    ByChest[source.Chest] = stacks;
                    ChestOrder.Add(source.Chest);
                }
                stacks.Add(source);
            }

            // Within each ownership group, nearer chests come first. Squared distance is enough
            // for ordering.
            ChestOrder.Sort((a, b) =>
            {
                bool aOwner = a.m_nview != null && a.m_nview.IsOwner();
                bool bOwner = b.m_nview != null && b.m_nview.IsOwner();
                if (aOwner != bOwner) return aOwner ? -1 : 1;
                return (a.transform.position - origin).sqrMagnitude
                    .CompareTo((b.transform.position - origin).sqrMagnitude);
            });

            foreach (Container chest in ChestOrder)
            {
                if (wanted <= 0) break;

                // This list belongs to the request. It is released when the reply comes back or a
                // retry gives up.
                List<SeekingIndex.InFlight> held = new List<SeekingIndex.InFlight>();
                int takeHere = 0;
                SeekSource first = default;
                foreach (SeekSource stack in ByChest[chest])
                {
                    // What a stack offers is its count less what queued takes already count on.
                    // For example, a stack of 30 with 10 held off offers 20.
                    int take = Mathf.Min(stack.Item.m_stack - SeekingIndex.InFlightOn(stack.Item), wanted - takeHere);
                    if (take <= 0) continue;
                    // The first stack that is actually used addresses the request: its chest and
                    // its grid position.
                    if (takeHere == 0) first = stack;
                    held.Add(SeekingIndex.HoldOff(stack, take));
                    takeHere += take;
                }
                if (takeHere <= 0) continue;

                // wanted drops as soon as the request is sent. A chest that later gives less is
                // not made up from another chest within this take.
                wanted -= takeHere;
                Request(table, entry.Sample, first, takeHere, held, false);
            }

            ByChest.Clear();
            ChestOrder.Clear();
        }

        /// <summary>
        /// Walks the ground drops in distance order, against whatever the
        /// queued takes are already counting on of each drop, and returns
        /// what is still wanted.
        /// </summary>
        private static int TakeFromGround(SeekingTable table, SeekEntry entry, int remaining, Vector3 origin)
        {
            // Drops without a valid network view cannot be picked up, so they are skipped.
            GroundScratch.Clear();
            foreach (SeekSource candidate in entry.Sources)
            {
                if (!candidate.Ground) continue;
                if (candidate.Drop == null) continue;
                if (candidate.Drop.m_nview == null) continue;
                if (!candidate.Drop.m_nview.IsValid()) continue;
                GroundScratch.Add(candidate);
            }

            GroundScratch.Sort((a, b) => (a.Drop.transform.position - origin).sqrMagnitude
                .CompareTo((b.Drop.transform.position - origin).sqrMagnitude));

            foreach (SeekSource ground in GroundScratch)
            {
                if (remaining <= 0) break;
                int want = Mathf.Min(ground.Item.m_stack - SeekingIndex.InFlightOn(ground.Item), remaining);
                if (want <= 0) continue;
                // remaining drops when a pickup is queued, not when it completes, so a pickup that
                // later fails is not made up from chests.
                remaining -= want;

                Pickup pickup = new Pickup
                {
                    Table = table,
                    Drop = ground.Drop,
                    Prototype = ground.Item.Clone(),
                    Amount = want,
                    Held = SeekingIndex.HoldOff(ground, want),
                    Delivery = new Delivery { Prototype = ground.Item.Clone(), Amount = want },
                    Since = Time.time,
                };
                // The delivery is registered before the first attempt, so Room charges for it
                // while the pickup waits. Settle removes it.
                Deliveries.Add(pickup.Delivery);

                // A drop that cannot be picked up yet is kept and tried again from Tick.
                if (!TryFinish(pickup)) Pickups.Add(pickup);
            }

            GroundScratch.Clear();
            return remaining;
        }

        /// <summary>
        /// True once the drop is gone, picked up or refused, and nothing
        /// of its charge remains.
        /// </summary>
        private static bool TryFinish(Pickup pickup)
        {
            ItemDrop drop = pickup.Drop;
            if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid())
            {
                Settle(pickup);
                Report(StorageRpc.Status.NotFound);
                return true;
            }

            // Ownership is asked for on every attempt until PickupWaitSeconds have passed since
            // the pickup was queued.
            if (!drop.CanPickup(false))
            {
                if (Time.time - pickup.Since > PickupWaitSeconds)
                {
                    Settle(pickup);
                    Report(StorageRpc.Status.NotOwner);
                    return true;
                }
                drop.RequestOwn();
                return false;
            }

            // m_itemData is reloaded before it is compared and counted.
            drop.Load();
            ItemDrop.ItemData onGround = drop.m_itemData;
            Player player = Player.m_localPlayer;
            // The drop may have turned into a different item since it was indexed; such a pickup
            // is refused as changed.
            if (player == null || !ItemIdentity.Interchangeable(pickup.Prototype, onGround))
            {
                Settle(pickup);
                Report(StorageRpc.Status.Changed);
                return true;
            }

            // Quest items count once however many arrive: an extra one
            // would add nothing but still destroy the drop.
            if (onGround.m_shared.m_questItem && player.HaveUniqueKey(onGround.m_shared.m_name))
            {
                Settle(pickup);
                player.Message(MessageHud.MessageType.Center, "$msg_cantpickup");
                return true;
            }

            // The drop may have shrunk. For example, with 10 held and 6 left on the ground, 6 are
            // taken and the drop is destroyed.
            int take = Mathf.Min(pickup.Amount, onGround.m_stack);
            ItemDrop.ItemData carried = onGround.Clone();
            carried.m_stack = take;
            carried.m_equipped = false;
            // The position is read before the drop may be destroyed.
            Vector3 spot = drop.transform.position;

            if (take >= onGround.m_stack)
            {
                ZNetScene.instance.Destroy(drop.gameObject);
            }
            else
            {
                drop.SetStack(onGround.m_stack - take);
            }

            // Every path that ends a pickup calls Settle exactly once, so neither the delivery nor
            // the hold is left behind.
            Settle(pickup);
            PlayerDelivery.Give(carried);
            player.ShowPickupMessage(carried, take);

            if (pickup.Table != null) pickup.Table.ShowRetrieval(spot);
            SeekingIndex.MarkDirty();
            return true;
        }

        /// <summary>
        /// This releases both the charge against the room and the hold in the index. The caller
        /// removes the pickup from Pickups.
        /// </summary>
        private static void Settle(Pickup pickup)
        {
            Deliveries.Remove(pickup.Delivery);
            SeekingIndex.Release(pickup.Held);
        }

        /// <summary>
        /// Asks one chest for an exact take of the stack and delivers what
        /// comes back.
        /// </summary>
        /// <param name="first">
        /// The stack the beam points at.
        /// </param>
        private static void Request(SeekingTable table, ItemDrop.ItemData prototype, SeekSource first, int amount, List<SeekingIndex.InFlight> held, bool retried)
        {
            Container chest = first.Chest;
            // A missing chest releases the holds before any delivery is registered.
            if (chest == null || chest.m_nview == null || !chest.m_nview.IsValid())
            {
                SeekingIndex.Release(held);
                Report(StorageRpc.Status.NotFound);
                return;
            }

            Vector2i hint = first.Item.m_gridPos;
            Delivery delivery = new Delivery { Prototype = prototype.Clone(), Amount = amount };
            Deliveries.Add(delivery);

            // The callback can run again with late set. The delivery is removed on the first run
            // only.
            bool settled = false;
            // The owner the request went to. A retry waits until the chest has a different one.
            long sentTo = chest.m_nview.GetZDO().GetOwner();
            StorageRpc.Send(chest, StorageRpc.Op.TakeExact,
                args => StorageOps.WriteTakeExact(args, prototype, hint, amount),
                (status, reply, late) =>
                {
                    if (!settled)
                    {
                        settled = true;
                        Deliveries.Remove(delivery);
                    }

                    int gained = 0;
                    bool known = true;
                    ItemDrop.ItemData shown = null;
                    // Only Ok and Partial carry items.
                    if (status == StorageRpc.Status.Ok || status == StorageRpc.Status.Partial)
                    {
                        if (reply != null)
                        {
                            foreach (ItemDrop.ItemData stack in ItemCodec.Read(reply, out known))
                            {
                                gained += stack.m_stack;
                                if (shown == null) shown = stack;
                                PlayerDelivery.Give(stack);
                            }
                        }
                    }
                    if (!known)
                    {
                        Logger.LogWarning("[Seeking Table] " + prototype.m_shared.m_name + " came back from " + (chest != null ? chest.name : "a chest") + " as something this game has no prefab for, and was lost. Is the same set of mods installed for everyone?");
                        Player p = Player.m_localPlayer;
                        if (p != null) p.Message(MessageHud.MessageType.Center, "$DA_seek_unreadable");
                    }

                    // A late reply still gives what the chest handed over,
                    // but no beam is drawn for it any more.
                    if (gained > 0)
                    {
                        Player me = Player.m_localPlayer;
                        if (me != null && shown != null) me.ShowPickupMessage(shown, gained);
                        if (!late && table != null && chest != null)
                            table.ShowRetrieval(chest.transform.position + Vector3.up * 0.5f);
                        SeekingIndex.Release(held);
                        SeekingIndex.MarkDirty();
                        return;
                    }

                    // A late reply that brought nothing returns here, before any second release.
                    if (late) return;
                    SeekingIndex.Release(held);

                    // The unreadable reply has already been reported above.
                    if (!known)
                    {
                        return;
                    }

                    // The chest changed owner underneath the request: it is
                    // repeated once, after the new owner is known.
                    if (status == StorageRpc.Status.NotOwner && !retried)
                    {
                        Retries.Add(new Retry
                        {
                            Table = table,
                            Prototype = prototype,
                            First = first,
                            Amount = amount,
                            Held = Rehold(held),
                            StaleOwner = sentTo,
                            Since = Time.time,
                        });
                        return;
                    }

                    Report(status);
                }, true);
        }

        /// <summary>
        /// Finishes waiting pickups and sends each retry once the chest's
        /// owner has changed, giving up after a short wait.
        /// </summary>
        internal static void Tick()
        {
            // Iterating backwards lets finished entries be removed in place.
            for (int i = Pickups.Count - 1; i >= 0; i--)
            {
                if (TryFinish(Pickups[i])) Pickups.RemoveAt(i);
            }

            for (int i = Retries.Count - 1; i >= 0; i--)
            {
                Retry retry = Retries[i];
                Container chest = retry.First.Chest;
                bool live = chest != null && chest.m_nview != null && chest.m_nview.IsValid();

                // The request is sent again with retried set, so a second NotOwner is reported
                // rather than queued.
                if (live && chest.m_nview.GetZDO().GetOwner() != retry.StaleOwner)
                {
                    Retries.RemoveAt(i);
                    Request(retry.Table, retry.Prototype, retry.First, retry.Amount, retry.Held, true);
                    continue;
                }

                // A chest that is gone, or whose owner did not change in time, ends the retry. Its
                // holds are released.
                if (!live || Time.time - retry.Since > RetryWaitSeconds)
                {
                    Retries.RemoveAt(i);
                    SeekingIndex.Release(retry.Held);
                    Report(live ? StorageRpc.Status.NotOwner : StorageRpc.Status.NotFound);
                }
            }
        }

        /// <summary>
        /// Holds off again, for a retry, the stacks the first request had
        /// held and released; those whose chest is gone are dropped.
        /// </summary>
        private static List<SeekingIndex.InFlight> Rehold(List<SeekingIndex.InFlight> released)
        {
            List<SeekingIndex.InFlight> held = new List<SeekingIndex.InFlight>(released.Count);
            foreach (SeekingIndex.InFlight r in released)
            {
                // A destroyed chest compares equal to null, and its stacks are not held again.
                if (r.Chest == null) continue;
                held.Add(SeekingIndex.HoldOff(new SeekSource { Chest = r.Chest, Item = r.Item }, r.Amount));
            }
            return held;
        }

        /// <summary>
        /// Turns a failed take into a message at the centre of the screen.
        /// </summary>
        private static void Report(StorageRpc.Status status)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            switch (status)
            {
                case StorageRpc.Status.NotFound:
                // A changed item gets the same message as a missing one.
                case StorageRpc.Status.Changed:
                    player.Message(MessageHud.MessageType.Center, "$DA_seek_gone");
                    break;
                case StorageRpc.Status.Lost:
                    player.Message(MessageHud.MessageType.Center, "$DA_seek_lost");
                    break;
                case StorageRpc.Status.NotOwner:
                    player.Message(MessageHud.MessageType.Center, "$DA_seek_busy");
                    break;
                default:
                    player.Message(MessageHud.MessageType.Center, "$DA_seek_refused");
                    break;
            }
        }

        internal static void Reset()
        {
            Deliveries.Clear();
            Retries.Clear();
            Pickups.Clear();
        }

        private static readonly List<Delivery> Deliveries = new List<Delivery>();
        private static readonly Dictionary<Container, List<SeekSource>> ByChest = new Dictionary<Container, List<SeekSource>>();
        private static readonly List<Container> ChestOrder = new List<Container>();
        private static readonly List<Pickup> Pickups = new List<Pickup>();
        private static readonly List<SeekSource> GroundScratch = new List<SeekSource>();
        private static readonly List<Retry> Retries = new List<Retry>();

        private sealed class Delivery
        {
            internal ItemDrop.ItemData Prototype;
            internal int Amount;
        }

        private sealed class Pickup
        {
            internal SeekingTable Table;
            internal ItemDrop Drop;
            internal ItemDrop.ItemData Prototype;
            internal int Amount;
            internal SeekingIndex.InFlight Held;
            internal Delivery Delivery;
            internal float Since;
        }

        private sealed class Retry
        {
            internal SeekingTable Table;
            internal ItemDrop.ItemData Prototype;
            internal SeekSource First;
            internal int Amount;
            internal List<SeekingIndex.InFlight> Held;
            /// <summary>
            /// The owner the first attempt was sent to.
            /// </summary>
            internal long StaleOwner;
            internal float Since;
        }
    }
}
