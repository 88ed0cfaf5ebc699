/*
 * Stores the grinder's waiting items on its ZDO as a versioned byte array, along with the entry
 * count, total item count and the name of the first readable entry. Each Entry keeps a name, a
 * stack and an ItemCodec blob, and it caches its decoded item. A failed decode marks the entry
 * Unreadable, so the decode is not tried again. NewEntry and SetStack keep Stack and Blob in step
 * with the item. Parse rebuilds entries from the bytes without decoding them, so Decode runs only
 * when an entry's item is first asked for.
 */
using System;
using System.Collections.Generic;

namespace DvergerAutomation
{
    /// <summary>
    /// The grinder's queue of items waiting to be ground, stored on its ZDO.
    /// </summary>
    internal static class GrinderQueue
    {
        internal const int MaxBytes = 16384;

        /// <summary>
        /// Parse returns an empty list for any other leading number, so a change here drops queues
        /// saved under the old one.
        /// </summary>
        private const int Version = 1;

        internal static readonly int QueueKey = "DA_grinder_queue".GetStableHashCode();
        internal static readonly int CountKey = "DA_grinder_qcount".GetStableHashCode();
        internal static readonly int HeadKey = "DA_grinder_head".GetStableHashCode();
        internal static readonly int ItemsKey = "DA_grinder_qitems".GetStableHashCode();

        internal sealed class Entry
        {
            internal string Name;
            internal int Stack;
            internal byte[] Blob;

            /// <summary>The decoded item, set when the entry is created or first decoded.</summary>
            internal ItemDrop.ItemData Decoded;

            /// <summary><see cref="ItemCodec"/> refused it.</summary>
            internal bool Unreadable;
        }

        /// <summary>
        /// Clones the item and encodes the clone; the clone is kept as the decoded copy.
        /// </summary>
        internal static Entry NewEntry(ItemDrop.ItemData item)
        {
            // The item is cloned, so the entry is not tied to the caller's instance. The same
            // clone serves as Decoded, so a new entry never needs a decode.
            var whole = item.Clone();
            return new Entry { Name = whole.m_shared.m_name, Stack = whole.m_stack, Blob = Encode(whole), Decoded = whole };
        }

        private static byte[] Encode(ItemDrop.ItemData item)
        {
            var package = new ZPackage();
            ItemCodec.Write(package, new[] { item });
            return package.GetArray();
        }

        /// <summary>
        /// The item an entry stands for. Null means it cannot.
        /// </summary>
        internal static ItemDrop.ItemData Decode(Entry entry)
        {
            if (entry.Decoded != null)
            {
                return entry.Decoded;
            }
            if (entry.Unreadable || entry.Blob == null)
            {
                return null;
            }
            // Exactly one item is expected. A failed read, or a blob that holds zero or several
            // items, is flagged, so later calls return null at once.
            var read = ItemCodec.Read(new ZPackage(entry.Blob), out bool ok);
            if (!ok || read.Count != 1)
            {
                entry.Unreadable = true;
                return null;
            }
            entry.Decoded = read[0];
            return entry.Decoded;
        }

        /// <summary>
        /// Sets the stack on the item and the entry, and encodes the blob again.
        /// </summary>
        internal static void SetStack(Entry entry, ItemDrop.ItemData item, int stack)
        {
            // All three are set together, because changing only the item would leave Blob holding
            // the old count for the next Save.
            item.m_stack = stack;
            entry.Stack = stack;
            entry.Blob = Encode(item);
        }

        internal static int Bytes(List<Entry> entries)
        {
            int total = 0;
            foreach (var entry in entries)
            {
                // A null blob counts as zero bytes.
                total += entry.Blob != null ? entry.Blob.Length : 0;
            }
            return total;
        }

        internal static List<Entry> Parse(byte[] raw)
        {
            var entries = new List<Entry>();
            if (raw == null || raw.Length == 0)
            {
                return entries;
            }
            var package = new ZPackage(raw);
            // Entries from Parse carry no Decoded item, and Decode fills it on its first call.
            if (package.ReadInt() != Version)
            {
                return entries;
            }
            int count = package.ReadInt();
            for (int i = 0; i < count; i++)
            {
                entries.Add(new Entry
                {
                    Name = package.ReadString(),
                    Stack = package.ReadInt(),
                    Blob = package.ReadByteArray()
                });
            }
            return entries;
        }

        internal static byte[] Save(ZDO zdo, List<Entry> entries)
        {
            var package = new ZPackage();
            package.Write(Version);
            package.Write(entries.Count);
            // A null name or blob is written as an empty string or array, so every entry keeps the
            // layout Parse reads.
            foreach (var entry in entries)
            {
                package.Write(entry.Name ?? "");
                package.Write(entry.Stack);
                package.Write(entry.Blob ?? new byte[0]);
            }

            byte[] bytes = package.GetArray();
            int items = 0;
            foreach (var entry in entries)
            {
                // The item total is the sum of the stacks, so entries of 3 and 20 store 23 under
                // ItemsKey.
                items += entry.Stack;
            }
            zdo.Set(QueueKey, bytes);
            zdo.Set(CountKey, entries.Count);
            zdo.Set(ItemsKey, items);
            // The head skips entries already flagged Unreadable, but entries that were never
            // decoded still count as readable. If no entry qualifies, the head is an empty string.
            var head = entries.Find(e => !e.Unreadable);
            zdo.Set(HeadKey, head != null ? head.Name ?? "" : "");
            return bytes;
        }
    }
}
