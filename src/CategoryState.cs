namespace DvergerAutomation
{
    /// <summary>
    /// How a filter cell is painted: picked (lit) or ignored.
    /// </summary>
    internal enum CategoryState
    {
        AlwaysPick,
        Ignore,
    }
}
