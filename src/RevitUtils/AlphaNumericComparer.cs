using System.Collections.Generic;
using System.Numerics;

namespace DalriVio.RevitUtils;

public class AlphaNumericComparer : IComparer<string>
{
    // Compares elements until differing numeric in both, which is then compared
    // via int.CompareTo()
    public int Compare(string lhs, string rhs)
    {
        // A null on either side compares as equal.
        if (lhs == null) return 0;
        if (rhs == null) return 0;
        int sdx1 = lhs.Length;
        int sdx2 = rhs.Length;

        int idx1 = 0;
        int idx2 = 0;

        while ((idx1 < sdx1) && (idx2 < sdx2))
        {
            // read to next switch between digit/non-digit
            char ch = lhs[idx1];
            char ch2 = rhs[idx2];

            // Buffers are sized to the whole string, so each chunk string carries trailing '\0'
            // characters that take part in the text comparison.
            char[] removed = new char[sdx1];
            int removedCount = 0;
            char[] removed2 = new char[sdx2];
            int removedCount2 = 0;
            do
            {
                removed[removedCount++] = ch;
                idx1++;
                if (idx1 >= sdx1) break;
                ch = lhs[idx1];
            } while (char.IsDigit(ch) == char.IsDigit(removed[0]));

            do
            {
                removed2[removedCount2++] = ch2;
                idx2++;
                if (idx2 >= sdx2) break;
                ch2 = rhs[idx2];
            } while (char.IsDigit(ch2) == char.IsDigit(removed2[0]));

            string str3 = new string(removed);
            string str4 = new string(removed2);

            int cmpVal;

            if (char.IsDigit(removed[0]) && char.IsDigit(removed2[0]))
            {
                // Digit runs of any length compare by value.
                BigInteger int32_1 = BigInteger.Parse(str3);
                BigInteger int32_2 = BigInteger.Parse(str4);
                cmpVal = int32_1.CompareTo(int32_2);
            }
            else
                cmpVal = str3.CompareTo(str4);

            if (cmpVal != 0)
                return cmpVal;
        }

        // When all chunks match, the shorter string sorts first.
        return sdx1 - sdx2;
    }
}
