/*
 * Compares strings by ordinal rules, ignoring case. It hashes the upper-invariant form so strings
 * that compare equal hash alike, and null hashes to 0.
 */
using System;
using System.Collections.Generic;

namespace KRResources
{
    internal class CaseInsensitiveComparer : IEqualityComparer<string>
    {
        public bool Equals(string x, string y)
        {
            return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(string obj)
        {
            return obj?.ToUpperInvariant().GetHashCode() ?? 0;
        }
    }
}
