/*
 * String helpers: a substring test that takes a chosen comparison and returns false on null, and
 * removal of a known prefix.
 */
using System;

namespace CysaTia
{
    public static class StringExtensions
    {
        public static bool Contains(this string source, string toCheck, StringComparison comp)
        {
            if (source == null || toCheck==null)
                return false;
            return source.IndexOf(toCheck, comp) >= 0;
        }

        public static string CutStart(this string s, string what, bool ignoreCase=false)
        {
            bool bCut=false;
            if (ignoreCase)
              bCut = s.StartsWith(what, StringComparison.OrdinalIgnoreCase);
            else
              bCut = s.StartsWith(what);
            // Example: "abcdef".CutStart("ABC", true) gives "def", while without ignoreCase the
            // same call returns the input unchanged.
            if (!bCut) return s;
            return s.Substring(what.Length);
        }

    }
}
