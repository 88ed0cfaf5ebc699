namespace DvergerAutomation
{
    /// <summary>
    /// One kind of item, by the game's item types: its name token, the types it covers and the
    /// vanilla item whose icon it shows.
    /// </summary>
    internal sealed class DepositCategory
    {
        internal readonly string NameKey;
        internal readonly ItemDrop.ItemData.ItemType[] Types;
        /// <summary>The prefab name of the vanilla item whose icon stands for the category.</summary>
        internal readonly string IconItem;

        internal DepositCategory(string nameKey, string iconItem, params ItemDrop.ItemData.ItemType[] types)
        {
            NameKey = nameKey;
            IconItem = iconItem;
            Types = types;
        }
    }
}
