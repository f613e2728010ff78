/*
 * Orders two version strings such as "1,2,0,5" by turning commas into dots and comparing them as
 * Version values.
 */
using System;

namespace TSPrintDynamicRedirection
{
    class VersionUtil
    {
        public static int CompareVersions(string strA, string strB)
        {

            Version A = new Version(strA.Replace(",", "."));
            Version B = new Version(strB.Replace(",", "."));

            return A.CompareTo(B);
        }
    }
}
