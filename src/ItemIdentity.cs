/*
 * Decides whether two inventory items count as the same for planning moves. SameStack is the loose
 * test, on name, quality, world level and cheat flag. SameExact is the strict test and adds
 * variant, crafter, drop prefab, durability within a tolerance, and custom data. Interchangeable
 * uses the strict test only for items that cannot stack. Matches tests an item against a requested
 * name and optional quality, and AppendCustomData writes custom data in a fixed key order so that
 * equal data gives equal text.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DvergerAutomation
{
    /// <summary>Comparisons for inventory planning.</summary>
    internal static class ItemIdentity
    {
        /// <summary>
        /// Durabilities that differ by no more than this still match in SameExact; for example
        /// 99.99 and 100 match, while 99.9 and 100 do not.
        /// </summary>
        const float DurabilityTolerance = 0.02f;

        internal static bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            if (a == null || b == null || a.m_shared == null || b.m_shared == null) return false;
            return a.m_shared.m_name == b.m_shared.m_name
                && a.m_quality == b.m_quality
                && a.m_worldLevel == b.m_worldLevel
                && a.m_cheated == b.m_cheated;
        }

        internal static bool SameExact(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            if (!SameStack(a, b)) return false;
            if (a.m_variant != b.m_variant) return false;
            if (a.m_crafterID != b.m_crafterID || (a.m_crafterName ?? "") != (b.m_crafterName ?? "")) return false;
            if (PrefabName(a) != PrefabName(b)) return false;
            if (Mathf.Abs(a.m_durability - b.m_durability) > DurabilityTolerance) return false;
            return SameCustomData(a.m_customData, b.m_customData);
        }

        internal static bool Interchangeable(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            if (a == null || a.m_shared == null) return false;
            // Items with a max stack of one or less must match exactly, with durability, crafter
            // and custom data included. Stackable items only need to share a stack.
            return a.m_shared.m_maxStackSize <= 1 ? SameExact(a, b) : SameStack(a, b);
        }

        internal static bool Matches(ItemDrop.ItemData item, string name, int quality)
        {
            if (item == null || item.m_shared == null) return false;
            if (item.m_shared.m_name != name) return false;
            // A negative quality accepts any quality.
            if (quality >= 0 && item.m_quality != quality) return false;
            // Items from a world level below the current game's never match, and neither do items
            // that EpicLootIntegration reports as protected.
            if (item.m_worldLevel < Game.m_worldLevel) return false;
            return !EpicLootIntegration.IsProtectedItem(item);
        }

        internal static bool CanTravel(ItemDrop.ItemData item)
            => item != null && item.m_dropPrefab != null;

        internal static void AppendCustomData(StringBuilder into, ItemDrop.ItemData item)
        {
            var data = item.m_customData;
            if (data == null || data.Count == 0) return;
            var keys = new List<string>(data.Keys);
            // The ordinal sort makes the text independent of dictionary order, so keys added as b
            // then a still append "|a=...|b=...".
            keys.Sort(System.StringComparer.Ordinal);
            foreach (string key in keys) into.Append('|').Append(key).Append('=').Append(data[key]);
        }

        static string PrefabName(ItemDrop.ItemData item)
            => item.m_dropPrefab != null ? item.m_dropPrefab.name : "";

        static bool SameCustomData(Dictionary<string, string> a, Dictionary<string, string> b)
        {
            // A null dictionary counts as empty, so null and an empty dictionary compare equal.
            int aCount = a != null ? a.Count : 0;
            int bCount = b != null ? b.Count : 0;
            if (aCount != bCount) return false;
            if (aCount == 0) return true;
            // The counts are already equal here, so finding every key of a in b with the same
            // value proves the two dictionaries are equal.
            foreach (var pair in a) if (!b.TryGetValue(pair.Key, out string other) || other != pair.Value) return false;
            return true;
        }
    }
}
