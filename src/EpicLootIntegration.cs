using System;
using System.Collections.Generic;
using EpicLootAPI;

namespace DvergerAutomation
{
    /// <summary>
    /// What the mod asks of Epic Loot: which items are magic, what enchanting them cost, and which
    /// are protected. With Epic Loot absent every answer is false or empty.
    /// </summary>
    internal static class EpicLootIntegration
    {
        /// <summary>
        /// Set after the first failure, so a broken API is reported once and not on every item.
        /// </summary>
        private static bool warned;

        internal static bool Active
        {
            get
            {
                try { return EpicLoot.IsLoaded(); }
                catch (Exception e) { Warn("IsLoaded", e); return false; }
            }
        }

        internal static bool IsMagicItem(ItemDrop.ItemData item)
        {
            if (item == null || !Active) return false;
            try { return EpicLoot.IsMagic(item); }
            catch (Exception e) { Warn("IsMagic", e); return false; }
        }

        /// <summary>
        /// The enchanting materials of the item; an empty list when there are none or Epic Loot
        /// is not there. A fresh empty list each time, so no caller can change another's.
        /// </summary>
        internal static List<ItemAmount> EnchantCost(ItemDrop.ItemData item)
        {
            if (item == null || !Active) return new List<ItemAmount>();
            try { return EpicLoot.GetEnchantCost(item) ?? new List<ItemAmount>(); }
            catch (Exception e) { Warn("GetEnchantCost", e); return new List<ItemAmount>(); }
        }

        internal static bool IsProtectedItem(ItemDrop.ItemData item)
        {
            if (item == null || !Active) return false;
            try { return EpicLoot.IsProtected(item); }
            catch (Exception e) { Warn("IsProtected", e); return false; }
        }

        private static void Warn(string call, Exception e)
        {
            if (warned) return;
            warned = true;
            Logger.LogWarning("[Epic Loot] " + call + " failed and counts as no answer; later failures are not logged: " + e.Message);
        }
    }
}
