/*
 * Orders strings naturally by cutting each one into alternating runs of digits and non-digits and
 * comparing the runs pair by pair, so the first unequal pair decides. Digit runs compare as whole
 * numbers and other runs compare as text.
 */
namespace DalriVio.RevitUI;

public class AlphaNumericComparer : System.Collections.Generic.IComparer<string>
{
    public int Compare(string lhs, string rhs)
    {
        // https://stackoverflow.com/questions/16844849/how-to-sort-a-string-that-contains-an-alphabetical-text-and-also-a-number

        if (lhs is null) return 0;
        if (rhs is null) return 0;

        int lhsLen = lhs.Length;
        int rhsLen = rhs.Length;
        int lhsIdx = 0;
        int rhsIdx = 0;

        // Each pass takes one run from each string, and the loop stops when either string is used
        // up.
        while (lhsIdx < lhsLen && rhsIdx < rhsLen)
        {
            char lhsChar = lhs[lhsIdx];
            char rhsChar = rhs[rhsIdx];

            // Fresh buffers are made on each pass and sized to the whole string, so a run of any
            // length fits.
            char[] lhsSubstr = new char[lhsLen];
            int lhsSubstrIdx = 0;
            char[] rhsSubstr = new char[rhsLen];
            int rhsSubstrIdx = 0;

            // Collects characters while their digit-ness matches the run's first character, so
            // "ab12" yields "ab" and then "12".
            do
            {
                lhsSubstr[lhsSubstrIdx++] = lhsChar;
                if (++lhsIdx >= lhsLen) break;
                lhsChar = lhs[lhsIdx];
            } while (char.IsDigit(lhsChar) == char.IsDigit(lhsSubstr[0]));

            do
            {
                rhsSubstr[rhsSubstrIdx++] = rhsChar;
                if (++rhsIdx >= rhsLen) break;
                rhsChar = rhs[rhsIdx];
            } while (char.IsDigit(rhsChar) == char.IsDigit(rhsSubstr[0]));

            // The arrays are sized to the whole string, so the built strings keep trailing '\0'
            // characters. Those pad the text comparison; the number parse ignores them.
            string lhsStr = new(lhsSubstr);
            string rhsStr = new(rhsSubstr);

            int result;
            // Two digit runs compare by value, so "9" sorts before "10", whatever their length.
            if (char.IsDigit(lhsSubstr[0]) && char.IsDigit(rhsSubstr[0]))
            {
                // BigInteger keeps digit runs longer than any fixed-size integer from overflowing.
                var lhsNumberValue = System.Numerics.BigInteger.Parse(lhsStr);
                var rhsNumberValue = System.Numerics.BigInteger.Parse(rhsStr);
                result = lhsNumberValue.CompareTo(rhsNumberValue);
            }
            else
            {
                result = lhsStr.CompareTo(rhsStr);
            }
            if (result != 0) return result;
        }

        // Every compared run was equal, so the shorter string sorts first.
        return lhsLen - rhsLen;
    }
}
