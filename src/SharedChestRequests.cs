namespace DvergerAutomation
{
    /// <summary>
    /// Requests to chests shared with other players.
    /// </summary>
    internal static class SharedChestRequests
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
