/*
 * Caches the parsed entries of one comma-separated list. It reparses only when the list string
 * differs from the one last parsed, trimming each entry and dropping empty ones. Parsed returns
 * the shared internal set, which is refilled when a different list comes in.
 */
using System;
using System.Collections.Generic;

namespace DvergerAutomation
{
    /// <summary>One place that reads a comma separated list.</summary>
    internal sealed class NameSet
    {
        readonly HashSet<string> names;
        string parsedFrom;

        internal NameSet(StringComparer comparer = null)
        {
            names = new HashSet<string>(comparer ?? StringComparer.Ordinal);
        }

        internal bool Contains(string list, string name)
        {
            return Parsed(list).Contains(name);
        }

        internal HashSet<string> Parsed(string list)
        {
            // Null and an empty string are treated alike, so alternating between them does not
            // trigger a reparse.
            list = list ?? "";
            if (list != parsedFrom)
            {
                names.Clear();
                foreach (string name in Split(list)) names.Add(name);
                parsedFrom = list;
            }
            return names;
        }

        internal static IEnumerable<string> Split(string list)
        {
            if (string.IsNullOrEmpty(list)) yield break;
            foreach (string part in list.Split(','))
            {
                string name = part.Trim();
                // For example, " a, ,b " yields "a" and "b".
                if (name.Length > 0) yield return name;
            }
        }
    }
}
