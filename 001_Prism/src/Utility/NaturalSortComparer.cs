/*
 * Compares strings so that digit runs order first by their length and then digit by digit, while
 * other characters order by character code; for example, Layer2 sorts before Layer10.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Prism.Utility
{
    public class NaturalSortComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            // A null on either side counts as equal to anything.
            if (x == null || y == null) return 0;
            int index1 = 0;
            int index2 = 0;
            while (index1 < x.Length && index2 < y.Length)
            {
                if (Char.IsDigit(x[index1]) && Char.IsDigit(y[index2]))
                {
                    int diff;
                    int len1 = index1, len2 = index2;
                    while (++len1 < x.Length && Char.IsDigit(x[len1]))
                    {
                    }
                    while (++len2 < y.Length && Char.IsDigit(y[len2]))
                    {
                    }
                    // The longer digit run sorts later, so 10 follows 9, but leading zeros also
                    // count toward length, so 007 follows 8.
                    if ((diff = len1 - index1 - len2 + index2) != 0)
                    {
                        return diff;
                    }
                    for (int k = 0; k < len1 - index1; ++k)
                    {
                        if ((diff = x[index1 + k] - y[index2 + k]) != 0)
                        {
                            return diff;
                        }
                    }
                    index1 = len1;
                    index2 = len2;
                }
                else
                {
                    if (x[index1] != y[index2])
                    {
                        return x[index1] - y[index2];
                    }
                    ++index1;
                    ++index2;
                }
            }
            // If all compared parts match, the shorter string sorts first. The method returns raw
            // differences rather than only -1, 0 or 1.
            return x.Length - y.Length;
        }
    }
}
