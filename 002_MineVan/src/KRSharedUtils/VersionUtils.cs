/*
 * Validates dotted version strings and orders them by comparing each numeric part in turn.
 */
using System;
using System.Linq;

namespace KRSharedUtils
{
    public class VersionUtils
    {

        public static bool Verify(string versionString)
        {
            return Version.TryParse(versionString, out _);
        }

        // < 0   v1 is lower than v2
        // = 0   v1 is equal to v2
        // > 0   v1 is greater than v2
        public static int Compare(string v1, string v2)
        {
            // A null or empty version sorts below any non-empty one, and two empty ones are equal.
            if (string.IsNullOrEmpty(v1) || string.IsNullOrEmpty(v2))
            {
                if (!string.IsNullOrEmpty(v1))
                {
                    return 1;
                }
                else if (!string.IsNullOrEmpty(v2))
                {
                    return -1;
                }
                else
                {
                    return 0;
                }
            }

            var partArray1 = v1.Split('.');
            var partArray2 = v2.Split(".");

            var length = Math.Min(partArray1.Length, partArray2.Length);
            for (int i = 0; i < length; i++)
            {
                // Parts are compared as integers, so "1.10" is above "1.9"; a non-numeric part
                // makes int.Parse throw.
                var p1 = int.Parse(partArray1[i]);
                var p2 = int.Parse(partArray2[i]);
                if (p1 != p2)
                {
                    return p1.CompareTo(p2);
                }
            }
            // When all shared parts match, the one with more parts is greater: "1.2" is below
            // "1.2.0".
            return partArray1.Length.CompareTo(partArray2.Length);
        }
    }
}
