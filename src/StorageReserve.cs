namespace DvergerAutomation
{
    /// <summary>
    /// Items set aside in linked storage for crafting.
    /// </summary>
    internal static class StorageReserve
    {
        internal static void Reset()
        {
            // A session hook of a part of the larger program these sources do not hold: nothing here feeds it.
        }

        internal static void Tick()
        {
            // A per-frame hook of a part of the larger program these sources do not hold: nothing here feeds it.
        }
    }
}
