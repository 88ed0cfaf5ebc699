using UnityEngine;

namespace DvergerAutomation
{
    /// <summary>
    /// The fixed set of item categories the Seeking Table's tabs filter by.
    /// </summary>
    internal static class DepositCategories
    {
        /// <summary>
        /// In tab order. Each item type belongs to one category at most; the first that covers an
        /// item wins.
        /// </summary>
        internal static readonly DepositCategory[] All =
        {
            new DepositCategory("$DA_cat_materials", "Wood",
                ItemDrop.ItemData.ItemType.Material),
            new DepositCategory("$DA_cat_consumables", "CookedMeat",
                ItemDrop.ItemData.ItemType.Consumable),
            new DepositCategory("$DA_cat_weapons", "SwordBronze",
                ItemDrop.ItemData.ItemType.OneHandedWeapon, ItemDrop.ItemData.ItemType.TwoHandedWeapon,
                ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft, ItemDrop.ItemData.ItemType.Bow,
                ItemDrop.ItemData.ItemType.Attach_Atgeir),
            // Everything worn, shields included.
            new DepositCategory("$DA_cat_armor", "HelmetBronze",
                ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest,
                ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Hands,
                ItemDrop.ItemData.ItemType.Shoulder, ItemDrop.ItemData.ItemType.Shield,
                ItemDrop.ItemData.ItemType.Utility, ItemDrop.ItemData.ItemType.Trinket),
            new DepositCategory("$DA_cat_ammo", "ArrowWood",
                ItemDrop.ItemData.ItemType.Ammo, ItemDrop.ItemData.ItemType.AmmoNonEquipable),
            new DepositCategory("$DA_cat_tools", "Hammer",
                ItemDrop.ItemData.ItemType.Tool, ItemDrop.ItemData.ItemType.Torch),
            new DepositCategory("$DA_cat_trophies", "TrophyDeer",
                ItemDrop.ItemData.ItemType.Trophy),
            // What is left: loose odds and ends, fish and items of no type.
            new DepositCategory("$DA_cat_misc", "Coins",
                ItemDrop.ItemData.ItemType.Misc, ItemDrop.ItemData.ItemType.Fish,
                ItemDrop.ItemData.ItemType.Customization, ItemDrop.ItemData.ItemType.None),
        };

        internal static bool Covers(DepositCategory category, ItemDrop.ItemData item)
        {
            if (category == null || item == null || item.m_shared == null) return false;
            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            foreach (ItemDrop.ItemData.ItemType covered in category.Types)
                if (covered == type) return true;
            return false;
        }

        /// <summary>
        /// The icon of the category's vanilla item, or null when ObjectDB does not have it.
        /// </summary>
        internal static Sprite IconOf(DepositCategory category)
        {
            if (category == null || ObjectDB.instance == null) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(category.IconItem);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return null;
            // An item without icons has nothing to show.
            Sprite[] icons = drop.m_itemData.m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return drop.m_itemData.GetIcon();
        }
    }
}
