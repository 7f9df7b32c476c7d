/*
 * Two lookups turn a short material code into a grade string; each rebuilds its table on every
 * call and returns a fallback when the code is not found.
 */
using System;
using System.Collections.Generic;

namespace TelsaTro.AppCore
{
    public static partial class ZjBomCore
    {
        private static String MatByCode6(String code)
        {
            Dictionary<String, String> m6 = new Dictionary<String, String>
            {
                {"L", "Q345E"}, {"C1", "Q235B"}, {"C2", "20"}, {"A1", "15CrMoG"}, {"A2", "12Cr1MoVG"}, {"S", "06Cr19Ni10"}
            };
            String res;
            // A null code or an unknown one such as "X" gives "Q235B".
            return m6.TryGetValue(code ?? "", out res) ? res : "Q235B";
        }

        private static String MatByCodeS1(String code, String def)
        {
            Dictionary<String, String> map = new Dictionary<String, String>
            {
                {"L", "Q345R"}, {"C1", "Q235B"}, {"C2", "Q345R"}, {"A1", "15CrMoR"}, {"A2", "12Cr1MoVR"}, {"S", "06Cr19Ni10"}, {"S1", "06Cr19Ni10"}
            };
            String res;
            // Unlike the first lookup, a miss returns the caller's def, and "S1" is also
            // recognised.
            return map.TryGetValue(code ?? "", out res) ? res : def;
        }
    }
}
