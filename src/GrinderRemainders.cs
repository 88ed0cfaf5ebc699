/*
 * Keeps owed material fractions as thousandths in a versioned byte array on a ZDO. Keys are prefab
 * names, and a leading '!' marks amounts owed for cheated items so they never merge with the rest.
 * KeyFor and PrefabOf convert between a prefab name and its key in both directions. Save writes
 * only positive values, so an entry settled down to zero or below is gone after the next Load.
 */
using System.Collections.Generic;

namespace DvergerAutomation
{
    /// <summary>
    /// Owed fractions, kept as whole thousandths so they survive <c>ZPackage</c> intact.
    /// </summary>
    internal static class GrinderRemainders
    {
        private const int Version = 1;
        private static readonly int Key = "DA_grinder_rem".GetStableHashCode();
        private const char CheatedMark = '!';

        // Cheated items keep their remainders apart from the rest.
        internal static string KeyFor(string prefab, bool cheated)
            => cheated ? CheatedMark + prefab : prefab;

        internal static string PrefabOf(string key, out bool cheated)
        {
            // An empty key is treated as not cheated.
            cheated = key.Length > 0 && key[0] == CheatedMark;
            return cheated ? key.Substring(1) : key;
        }

        internal static Dictionary<string, long> Load(ZDO zdo)
        {
            var map = new Dictionary<string, long>();
            byte[] raw = zdo.GetByteArray(Key);
            if (raw == null || raw.Length == 0)
            {
                return map;
            }
            var package = new ZPackage(raw);
            // A missing array or any other version gives an empty map, and every owed amount
            // starts again from nothing.
            if (package.ReadInt() != Version)
            {
                return map;
            }
            int count = package.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string name = package.ReadString();
                map[name] = package.ReadLong();
            }
            return map;
        }

        internal static void Save(ZDO zdo, Dictionary<string, long> milli)
        {
            var package = new ZPackage();
            package.Write(Version);
            // The count is written before the pairs, so the positive values are counted in a
            // separate pass and the header matches what follows.
            int live = 0;
            foreach (var pair in milli)
            {
                if (pair.Value > 0)
                {
                    live++;
                }
            }
            package.Write(live);
            foreach (var pair in milli)
            {
                if (pair.Value <= 0)
                {
                    continue;
                }
                package.Write(pair.Key);
                package.Write(pair.Value);
            }
            zdo.Set(Key, package.GetArray());
        }
    }
}
