/*
 * Orders strings naturally: each string is cut into alternating runs of digits and non-digits, and
 * matching runs are compared pairwise. Two digit runs compare by numeric value and any other pair
 * compares as strings. The first unequal pair decides the result. If every pair compared is equal,
 * the shorter string sorts first.
 */
using System.Collections.Generic;
using System.Numerics;

namespace DalriVio.RevitUtils;

public class AlphaNumericComparer : IComparer<string>
{
    // Compares elements until differing numeric in both, which is then compared
    // via BigInteger.CompareTo()
    public int Compare(string lhs, string rhs)
    {
        // A null on either side reports the pair as equal rather than throwing.
        if (lhs == null) return 0;
        if (rhs == null) return 0;
        int lhsLength = lhs.Length;
        int rhsLength = rhs.Length;

        int lhsIndex = 0;
        int rhsIndex = 0;

        while ((lhsIndex < lhsLength) && (rhsIndex < rhsLength))
        {
            // read to next switch between digit/non-digit
            char lhsChar = lhs[lhsIndex];
            char rhsChar = rhs[rhsIndex];

            // Each buffer is as long as its whole string, so a chunk can never outgrow it.
            char[] lhsChunkChars = new char[lhsLength];
            int lhsChunkLength = 0;
            char[] rhsChunkChars = new char[rhsLength];
            int rhsChunkLength = 0;
            // At least one character is always taken, and the loop then continues while each
            // character's digit status matches the chunk's first character.
            do
            {
                lhsChunkChars[lhsChunkLength++] = lhsChar;
                lhsIndex++;
                if (lhsIndex >= lhsLength) break;
                lhsChar = lhs[lhsIndex];
            } while (char.IsDigit(lhsChar) == char.IsDigit(lhsChunkChars[0]));

            do
            {
                rhsChunkChars[rhsChunkLength++] = rhsChar;
                rhsIndex++;
                if (rhsIndex >= rhsLength) break;
                rhsChar = rhs[rhsIndex];
            } while (char.IsDigit(rhsChar) == char.IsDigit(rhsChunkChars[0]));

            string lhsChunk = new string(lhsChunkChars);
            string rhsChunk = new string(rhsChunkChars);

            int cmpVal;

            // Only two digit runs compare by number. For example, "10" against "9" gives 10 > 9,
            // where a character comparison would put "10" first.
            if (char.IsDigit(lhsChunkChars[0]) && char.IsDigit(rhsChunkChars[0]))
            {
                // Digit runs of any length compare by value.
                BigInteger lhsNumber = BigInteger.Parse(lhsChunk);
                BigInteger rhsNumber = BigInteger.Parse(rhsChunk);
                cmpVal = lhsNumber.CompareTo(rhsNumber);
            }
            else
                cmpVal = lhsChunk.CompareTo(rhsChunk);

            if (cmpVal != 0)
                return cmpVal;
        }

        // Reached when one string runs out with all chunks so far equal, so a prefix sorts before
        // the longer string.
        return lhsLength - rhsLength;
    }
}
