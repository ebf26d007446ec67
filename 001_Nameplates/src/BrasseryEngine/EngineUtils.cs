using System;
using System.Text.RegularExpressions;

namespace BrasseryEngine
{
    public static class EngineUtils
    {
        /// <summary>
        /// Returns the text with its size markers taken out: each "@" or "!" followed by digits,
        /// e.g. "Brass@14" gives "Brass".
        /// </summary>
        public static string StripSizeMarkers(string text)
        {
            return Regex.Replace(text, @"[@!]\d+", "");
        }

        public static class LevenshteinDistance
        {
            /// <summary>
            /// The number of single-character insertions, deletions and substitutions that turn
            /// s into t.
            /// </summary>
            public static int Compute(string s, string t)
            {
                // previous[j] holds the distance from the first i - 1 characters of s to the first
                // j characters of t.
                var previous = new int[t.Length + 1];
                var current = new int[t.Length + 1];
                for (int j = 0; j <= t.Length; j++)
                {
                    previous[j] = j;
                }

                for (int i = 1; i <= s.Length; i++)
                {
                    current[0] = i;
                    for (int j = 1; j <= t.Length; j++)
                    {
                        int cost = s[i - 1] == t[j - 1] ? 0 : 1;
                        current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                    }
                    var swap = previous;
                    previous = current;
                    current = swap;
                }
                return previous[t.Length];
            }
        }
    }
}
