using System.Collections.Generic;
using UnityEngine;

namespace DvergerAutomation
{
    /// <summary>
    /// What the owner of a storage does for a request: takes items out of it.
    /// </summary>
    internal static class StorageOps
    {
        internal static void Register()
        {
            StorageRpc.Register(StorageRpc.Op.TakeExact, TakeExact);
        }

        /// <summary>
        /// Arguments of TakeExact: the item, the grid cell it was seen in, and how many.
        /// </summary>
        internal static void WriteTakeExact(ZPackage args, ItemDrop.ItemData prototype, Vector2i hint, int amount)
        {
            ItemCodec.Write(args, new[] { prototype });
            args.Write(hint.x);
            args.Write(hint.y);
            args.Write(amount);
        }

        /// <summary>
        /// Takes up to the amount of stacks interchangeable with the prototype, the one in the
        /// hinted cell first and the rest in grid order, and replies the taken stacks.
        /// </summary>
        private static StorageRpc.Status TakeExact(Container container, ZPackage args, ZPackage reply)
        {
            List<ItemDrop.ItemData> read = ItemCodec.Read(args, out bool known);
            // The rest is read whatever the item, so the package is read to its end.
            int x = args.ReadInt();
            int y = args.ReadInt();
            int amount = args.ReadInt();

            List<ItemDrop.ItemData> taken = new List<ItemDrop.ItemData>();
            StorageRpc.Status status = Take(container, known && read.Count == 1 ? read[0] : null, x, y, amount, taken);
            // The reply always holds the list, empty when nothing was taken.
            ItemCodec.Write(reply, taken);
            return status;
        }

        private static StorageRpc.Status Take(Container container, ItemDrop.ItemData prototype, int x, int y, int amount,
            List<ItemDrop.ItemData> taken)
        {
            // An item this game cannot rebuild cannot be matched against anything.
            if (prototype == null) return StorageRpc.Status.Changed;
            Inventory inventory = container.GetInventory();
            if (inventory == null || amount <= 0) return StorageRpc.Status.NotFound;

            List<ItemDrop.ItemData> order = new List<ItemDrop.ItemData>();
            ItemDrop.ItemData hinted = inventory.GetItemAt(x, y);
            if (hinted != null && ItemIdentity.Interchangeable(prototype, hinted)) order.Add(hinted);
            List<ItemDrop.ItemData> rest = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (item != hinted && ItemIdentity.Interchangeable(prototype, item)) rest.Add(item);
            // Grid order: row by row, left to right within a row.
            rest.Sort((a, b) => a.m_gridPos.y != b.m_gridPos.y
                ? a.m_gridPos.y.CompareTo(b.m_gridPos.y)
                : a.m_gridPos.x.CompareTo(b.m_gridPos.x));
            order.AddRange(rest);

            int left = amount;
            foreach (ItemDrop.ItemData item in order)
            {
                if (left <= 0) break;
                int take = Mathf.Min(item.m_stack, left);
                if (take <= 0) continue;
                ItemDrop.ItemData part = item.Clone();
                part.m_stack = take;
                part.m_equipped = false;
                taken.Add(part);
                // Whole stacks leave the inventory and partial ones shrink; the list is changed
                // directly so Changed fires once, below, and not once per stack.
                if (take >= item.m_stack) inventory.m_inventory.Remove(item);
                else item.m_stack -= take;
                left -= take;
            }

            if (taken.Count == 0) return StorageRpc.Status.NotFound;
            inventory.Changed();
            return left <= 0 ? StorageRpc.Status.Ok : StorageRpc.Status.Partial;
        }
    }
}
