using UnityEngine;

namespace DvergerAutomation
{
    /// <summary>
    /// Putting items into an inventory and measuring the room for them.
    /// </summary>
    internal static class InventoryOps
    {
        /// <summary>
        /// Puts up to amount of the item in, as clones, so the given item is never kept: first into
        /// matching stacks with room, then into empty slots from the top. Returns how many went
        /// in; the inventory reports one change when any did.
        /// </summary>
        internal static int AddMeasured(Inventory inventory, ItemDrop.ItemData item, int amount)
        {
            if (inventory == null || item == null || item.m_shared == null || amount <= 0) return 0;
            // A zero or negative stack size counts as one.
            int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
            int left = amount;

            // Items that do not stack never merge, whatever they match.
            if (maxStack > 1)
            {
                foreach (ItemDrop.ItemData stack in inventory.GetAllItems())
                {
                    if (left <= 0) break;
                    if (!ItemIdentity.SameStack(stack, item) || stack.m_stack >= maxStack) continue;
                    int put = Mathf.Min(maxStack - stack.m_stack, left);
                    stack.m_stack += put;
                    left -= put;
                }
            }

            while (left > 0)
            {
                Vector2i slot = inventory.FindEmptySlot(true);
                if (slot.x < 0) break;
                int put = Mathf.Min(maxStack, left);
                ItemDrop.ItemData copy = item.Clone();
                copy.m_stack = put;
                copy.m_equipped = false;
                copy.m_gridPos = new Vector2i(slot.x, slot.y);
                // Added to the list directly, so Changed fires once below and not once per stack.
                // The next FindEmptySlot sees it.
                inventory.m_inventory.Add(copy);
                left -= put;
            }

            int added = amount - left;
            if (added > 0) inventory.Changed();
            return added;
        }

        /// <summary>
        /// How many of the item still fit: the room in matching stacks that are not full, plus a
        /// full stack for every empty slot.
        /// </summary>
        internal static int FreeSpaceFor(Inventory inventory, ItemDrop.ItemData item)
        {
            if (inventory == null || item == null || item.m_shared == null) return 0;
            int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
            int room = 0;
            // Only stackable items count room in partial stacks, as AddMeasured merges only those.
            if (maxStack > 1)
            {
                foreach (ItemDrop.ItemData stack in inventory.GetAllItems())
                    if (ItemIdentity.SameStack(stack, item) && stack.m_stack < maxStack) room += maxStack - stack.m_stack;
            }
            // For example, 3 empty slots of an item that stacks to 50 add 150.
            return room + inventory.GetEmptySlots() * maxStack;
        }
    }
}
