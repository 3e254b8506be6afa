using System;

namespace DRAVETIA
{
    internal static class VersionUtils
    {
        /// <summary>
        /// -1, 0 or 1 as a is lower than, equal to or higher than b, comparing dotted numbers part
        /// by part; a missing part counts as 0, so "1.2" equals "1.2.0".
        /// </summary>
        internal static int CompareVersion(string a, string b)
        {
            string[] partsA = a.Split('.');
            string[] partsB = b.Split('.');
            for (int i = 0; i < Math.Max(partsA.Length, partsB.Length); i++)
            {
                int partA = i < partsA.Length ? int.Parse(partsA[i]) : 0;
                int partB = i < partsB.Length ? int.Parse(partsB[i]) : 0;
                if (partA != partB)
                {
                    return partA < partB ? -1 : 1;
                }
            }
            return 0;
        }
    }
}
