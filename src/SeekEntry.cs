using System.Collections.Generic;

namespace DvergerAutomation
{
    // One item kind found while seeking: a sample, how many there are, and where they lie.
    internal sealed class SeekEntry
    {
        internal ItemDrop.ItemData Sample;
        internal int Total;
        internal int Chests;
        internal int GroundDrops;
        internal DepositCategory Category;
        internal int CategoryOrder;
        internal bool Magic;
        internal IReadOnlyList<string> EnchantmentNames;
        internal readonly List<SeekSource> Sources = new List<SeekSource>();
        /// <summary>
        /// Name and Description start empty rather than null, so readers can use them without a
        /// null check.
        /// </summary>
        internal string Name = "";
        internal string Description = "";
    }
}
