namespace DvergerAutomation
{
    /// <summary>
    /// The storage ops of chests shared with other players.
    /// </summary>
    internal static class SharedChestOps
    {
        internal static void Register()
        {
            // A session hook of a part of the larger program these sources do not hold: nothing here feeds it.
        }
    }
}
