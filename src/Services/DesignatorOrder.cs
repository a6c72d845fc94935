using System.Linq;

namespace IxdeLor.Services;

/// <summary>
/// Restores <b>natural reading order</b> to harness designators.
///
/// Designator numbering is cosmetic — the internal Id is the real key
/// and everything selects by that. Renumbering runs per lead prefix:
/// connectors (C1, C2...) and wires (W1, W2...) keep their own
/// independent runs.
/// </summary>
public static class DesignatorOrder
{
    /// <summary>
    /// Case-insensitive natural comparer over designators ("C2" before
    /// "C12").
    /// </summary>
    public static System.Collections.Generic.IComparer<string> Natural { get; } =
        System.Collections.Generic.Comparer<string>.Create(
            CompareNatural);

    /// <summary>The leading letters of a designator ("C" in "C07");
    /// empty for all-numeric labels.</summary>
    public static string LeadPrefix(string designator)
    {
        // A null designator is treated as empty and falls into the "" prefix group.
        designator ??= "";
        int i = 0;
        while (i < designator.Length && !char.IsDigit(designator[i])) i++;
        return designator[..i];
    }

    /// <summary>Case-insensitive natural (human) string comparison:
    /// digit runs compare by numeric value, everything else by
    /// upper-cased character, with an ordinal tie-break.</summary>
    private static int CompareNatural(string a, string b)
    {
        a ??= ""; b ??= "";
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                int numEndA = i, numEndB = j;
                while (numEndA < a.Length && char.IsDigit(a[numEndA])) numEndA++;
                while (numEndB < b.Length && char.IsDigit(b[numEndB])) numEndB++;
                // Leading zeros are dropped so "C07" and "C7" compare as equal numbers. A shorter
                // digit run is then the smaller number, and equal-length runs compare digit by
                // digit. This avoids parsing, so digit runs of any length cannot overflow: "12"
                // sorts after "7" because it is longer.
                string numA = a[i..numEndA].TrimStart('0');
                string numB = b[j..numEndB].TrimStart('0');
                int lenCmp = numA.Length == numB.Length
                    ? string.CompareOrdinal(numA, numB)
                    : numA.Length.CompareTo(numB.Length);
                if (lenCmp != 0) return lenCmp;
                i = numEndA;
                j = numEndB;
            }
            else
            {
                int c = char.ToUpperInvariant(a[i]).CompareTo(
                    char.ToUpperInvariant(b[j]));
                if (c != 0) return c;
                i++;
                j++;
            }
        }
        // When one string is a prefix of the other, the shorter sorts first. The ordinal tie-break
        // keeps "C7" and "C07", or "c1" and "C1", in a fixed order, so only identical strings
        // compare as 0.
        int lenTail = (a.Length - i).CompareTo(b.Length - j);
        return lenTail != 0 ? lenTail : string.CompareOrdinal(a, b);
    }

    /// <summary>
    /// Assigns natural designators, grouped per lead prefix. <paramref
    /// name="getName"/> reads the current designator; the returned
    /// list pairs each item with its NEW designator — callers apply it.
    ///
    /// Within each group items are sorted naturally and numbered from 1.
    /// Prefix-only labels ("C") keep their current designator.
    /// </summary>
    public static System.Collections.Generic.List<(T Item, string Number)> Renumber<T>(
        System.Collections.Generic.IEnumerable<T> items, System.Func<T, string> getName)
    {
        var result = new System.Collections.Generic.List<(T, string)>();
        // Each prefix group gets its own counter, so C and W numbering never share numbers.
        foreach (var group in items.GroupBy(i => LeadPrefix(getName(i))))
        {
            int next = 1;
            foreach (var item in group.OrderBy(getName, Natural))
            {
                string raw = getName(item) ?? "";
                // The prefix holds only the leading non-digits, so a longer label has digits after
                // it. Everything after the prefix is replaced, so "C07X" becomes "C<n>". A
                // prefix-only label keeps its text and uses no number.
                string assigned = raw.Length != group.Key.Length
                    ? $"{group.Key}{next++}"
                    : raw;
                result.Add((item, assigned));
            }
        }
        return result;
    }
}
