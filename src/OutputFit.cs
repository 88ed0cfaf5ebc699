/*
 * Checks whether a list of outputs fits an inventory before any is added, by counting free room in
 * matching partial stacks plus the empty slots the rest would need. Material builds a one-item
 * template from a prefab's ItemDrop, setting its cheated flag and world level. Fits groups outputs
 * that ItemIdentity.SameStack treats as one stack. Add then puts each output in as stacks no
 * larger than its max size.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DvergerAutomation
{
    /// <summary>
    /// Whether a list of outputs fits, counted up front rather than put in and taken back.
    /// </summary>
    internal static class OutputFit
    {
        internal struct Output
        {
            internal ItemDrop.ItemData Template;
            internal int Amount;
        }

        internal static ItemDrop.ItemData Material(GameObject prefab, bool cheated, int worldLevel)
        {
            var itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (itemDrop == null)
            {
                return null;
            }
            // The prefab's item data is cloned, so the template's stack, flags and world level
            // never touch the prefab.
            var item = itemDrop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            item.m_cheated = cheated;
            item.m_worldLevel = worldLevel;
            return item;
        }

        /// <summary>
        /// Counted before anything is put in, rather than by putting it in and taking it out.
        /// </summary>
        internal static bool Fits(Inventory inv, List<Output> outputs)
        {
            if (inv == null)
            {
                return false;
            }
            var all = inv.GetAllItems();
            int slots = 0;
            for (int o = 0; o < outputs.Count; o++)
            {
                ItemDrop.ItemData proto = outputs[o].Template;
                // A template that matches an earlier output was already counted with it.
                if (SeenBefore(outputs, o))
                {
                    continue;
                }
                // Each distinct template is counted once, with all of its amounts.
                int amount = 0;
                // For example, outputs Wood 30, Stone 5 and Wood 40 give Wood an amount of 70 at o
                // = 0.
                for (int rest = o; rest < outputs.Count; rest++)
                {
                    if (ItemIdentity.SameStack(outputs[rest].Template, proto))
                    {
                        amount += outputs[rest].Amount;
                    }
                }
                int maxStack = Mathf.Max(1, proto.m_shared.m_maxStackSize);
                int room = 0;
                // Non-stackable items never fill existing stacks and always need their own slots.
                if (maxStack > 1)
                {
                    foreach (var item in all)
                    {
                        if (item != null && item.m_stack < maxStack && ItemIdentity.SameStack(item, proto))
                        {
                            room += maxStack - item.m_stack;
                        }
                    }
                }
                int left = amount - room;
                if (left > 0)
                {
                    // This is ceiling division. With max stack 50 and a 35-stack leaving room 15,
                    // 70 wood leaves 55, which needs 2 slots.
                    slots += (left + maxStack - 1) / maxStack;
                }
            }
            // A negative empty-slot count is treated as zero.
            return slots <= Mathf.Max(0, inv.GetEmptySlots());
        }

        internal static void Add(Inventory inv, List<Output> outputs)
        {
            foreach (var output in outputs)
            {
                int maxStack = Mathf.Max(1, output.Template.m_shared.m_maxStackSize);
                int amount = output.Amount;
                while (amount > 0)
                {
                    // The amount is split into stacks of at most maxStack, each a fresh clone of
                    // the template.
                    int put = Mathf.Min(amount, maxStack);
                    var add = output.Template.Clone();
                    add.m_stack = put;
                    if (!inv.AddItem(add))
                    {
                        Logger.LogWarning($"[Grinder] {put} {add.m_shared.m_name} did not fit after all.");
                        // Stacks already added stay in the inventory, and the remaining outputs
                        // are not attempted.
                        return;
                    }
                    amount -= put;
                }
            }
        }

        private static bool SeenBefore(List<Output> outputs, int index)
        {
            for (int i = 0; i < index; i++)
            {
                if (ItemIdentity.SameStack(outputs[i].Template, outputs[index].Template))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
