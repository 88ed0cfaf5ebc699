namespace DvergerAutomation
{
    /// <summary>
    /// One place an item of a seek entry lies: a stack in a chest, or a drop on the ground.
    /// </summary>
    internal struct SeekSource
    {
        /// <summary>The chest holding the stack; null for a ground drop.</summary>
        internal Container Chest;
        /// <summary>The drop on the ground; null for a chest stack.</summary>
        internal ItemDrop Drop;
        internal bool Ground;
        /// <summary>The stack itself, in the chest's inventory or the drop's item data.</summary>
        internal ItemDrop.ItemData Item;
    }
}
