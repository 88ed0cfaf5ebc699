using System.Collections.Generic;
using UnityEngine;

namespace DvergerAutomation
{
    /// What leaves a machine that you open.
    internal static class PlayerDelivery
    {
        static bool packChanged;
        /// <summary>
        /// Items that arrived while there was no local player, kept with how they should be
        /// dropped and whether they go to your feet rather than the pack.
        /// </summary>
        struct Parked { internal ItemDrop.ItemData Item; internal bool AsIfDropped; internal bool AtFeet; }
        static readonly List<Parked> Waiting = new List<Parked>();
        static readonly List<Parked> Scratch = new List<Parked>();

        /// Forgets anything still parked.
        internal static void Reset()
        {
            // Parked items are discarded, not delivered.
            Waiting.Clear();
            packChanged = false;
        }

        /// What the pack cannot keep is dropped at your feet; AddMeasured says how many went in.
        internal static void Give(ItemDrop.ItemData item, Inventory preferred = null, bool asIfDropped = false)
        {
            // Null items and stacks of zero or less are ignored.
            if (item == null || item.m_stack <= 0) return;
            Player player = Player.m_localPlayer;
            // With no local player, the item waits for Tick.
            if (player == null) { Waiting.Add(new Parked { Item = item, AsIfDropped = asIfDropped }); return; }
            Inventory pack = player.GetInventory();
            Inventory target = preferred != null ? preferred : pack;
            int missing = item.m_stack - InventoryOps.AddMeasured(target, item, item.m_stack);
            // Falls back to the pack only when the preferred inventory is not the pack. For a
            // stack of 20 where the preferred takes 12 and the pack takes 5, the other 3 are
            // dropped.
            if (missing > 0 && target != pack) missing -= InventoryOps.AddMeasured(pack, item, missing);
            if (missing > 0) Drop(player, item, missing, asIfDropped);
            PackChanged();
        }

        internal static void DropAtFeet(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            if (player == null) { Waiting.Add(new Parked { Item = item, AsIfDropped = true, AtFeet = true }); return; }
            Drop(player, item, item.m_stack, true);
        }

        static void Drop(Player player, ItemDrop.ItemData item, int amount, bool asIfDropped)
        {
            if (amount <= 0) return;
            // Without a drop prefab nothing can be spawned, so the amount is only logged and is
            // not delivered.
            if (!ItemIdentity.CanTravel(item))
            { Logger.LogWarning(string.Format("[Storage] {0} {1} had nowhere to go and could not be dropped.", amount, item.m_shared.m_name)); return; }
            // A plain drop lands one unit ahead and up, with no animation, effect or message.
            if (!asIfDropped)
            { ItemDrop.DropItem(item, amount, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity); return; }

            Transform spot = player.transform;
            // This path copies a player's own drop: it throws the item, plays the interact
            // animation and the drop effect, and shows a message.
            ItemDrop dropped = ItemDrop.DropItem(item, amount, spot.position + spot.forward + spot.up, spot.rotation);
            dropped.OnPlayerDrop();
            Rigidbody body = dropped.GetComponent<Rigidbody>();
            // Items under 300 weight are thrown at speed 5, heavier ones at 0.5.
            if (body != null) body.linearVelocity = (spot.forward + Vector3.up) * (item.GetWeight() < 300f ? 5f : 0.5f);
            player.m_zanim.SetTrigger("interact");
            player.m_dropEffects.Create(spot.position, Quaternion.identity, null, 1f, -1, player.GetZDOID());
            player.Message(MessageHud.MessageType.TopLeft, "$msg_dropped " + dropped.m_itemData.m_shared.m_name, dropped.m_itemData.m_stack, dropped.m_itemData.GetIcon(), false);
        }

        internal static void PackChanged() { packChanged = true; }

        /// Gives anything parked once a player is there, and refreshes the crafting
        /// panel when the inventory screen is open and the pack changed.
        internal static void Tick()
        {
            if (Waiting.Count > 0 && Player.m_localPlayer != null)
            {
                // Waiting is copied and cleared first, so Give can add to it without disturbing
                // the loop.
                Scratch.Clear(); Scratch.AddRange(Waiting); Waiting.Clear();
                foreach (Parked parked in Scratch)
                {
                    if (parked.AtFeet) DropAtFeet(parked.Item);
                    else Give(parked.Item, null, parked.AsIfDropped);
                }
                Scratch.Clear();
            }

            if (packChanged)
            {
                // The flag clears even when the screen is hidden, so no refresh is owed later.
                packChanged = false;
                InventoryGui gui = InventoryGui.m_instance;
                if (gui != null && Player.m_localPlayer != null && InventoryGui.IsVisible())
                    gui.UpdateCraftingPanel(false);
            }
        }
    }
}
