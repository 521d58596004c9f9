namespace Darkroom.Core;

/// <summary>Compares names the way a person expects files to sort: "photo2" before "photo10". Plain string order puts ten before two.</summary>
public sealed class NaturalComparer : IComparer<string>
{
    public static readonly NaturalComparer Instance = new();

    public int Compare(string? a, string? b)
    {
        // Also makes two nulls equal; a null then sorts before any string.
        if (ReferenceEquals(a, b)) return 0;
        if (a is null) return -1;
        if (b is null) return 1;

        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                // a whole number, compared by its value, so two hundred sorts after ninety nine
                int start1 = i, start2 = j;
                while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && char.IsAsciiDigit(b[j])) j++;
                // skip the leading zeros so that "007" and "7" are the same number
                int s1 = start1, s2 = start2;
                while (s1 < i - 1 && a[s1] == '0') s1++;
                while (s2 < j - 1 && b[s2] == '0') s2++;
                int len1 = i - s1, len2 = j - s2;
                // With leading zeros skipped, the longer run of digits is the larger number, so
                // runs of any length compare without parsing or overflow.
                if (len1 != len2) return len1 < len2 ? -1 : 1;
                // Same length, so digit-by-digit ordinal order matches numeric order.
                int cmp = string.CompareOrdinal(a, s1, b, s2, len1);
                if (cmp != 0) return cmp < 0 ? -1 : 1;
            }
            else
            {
                // read a run of letters to the end so that the letters of a word are compared in one go
                int end1 = i;
                while (end1 < a.Length && !char.IsAsciiDigit(a[end1])) end1++;
                int end2 = j;
                while (end2 < b.Length && !char.IsAsciiDigit(b[end2])) end2++;
                // Letters compare case-insensitively, so "Photo" and "photo" sort together.
                int cmp = a.AsSpan(i, end1 - i).CompareTo(b.AsSpan(j, end2 - j), StringComparison.OrdinalIgnoreCase);
                if (cmp != 0) return cmp < 0 ? -1 : 1;
                i = end1;
                j = end2;
            }
        }
        // Whichever name still has characters left is the longer and sorts after.
        if (i < a.Length) return 1;
        if (j < b.Length) return -1;
        // Names equal by the rules above ("007" and "7", or differing only in case) still get a
        // fixed order, so the sort is stable from run to run.
        return string.CompareOrdinal(a, b);
    }
}
