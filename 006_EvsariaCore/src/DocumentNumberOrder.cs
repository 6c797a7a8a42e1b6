using System.Text.RegularExpressions;
namespace Evsaria.Core;

/// <summary>
/// Ordering of document references.
///
/// A sort on the literal reference puts REP-FAB-2026-10 before
/// REP-FAB-2026-9. This comparer fixes that without any persisted field.
///
/// Rule: compare by the final integer number when the reference closes
/// with one; otherwise fall back to the ordinal comparison of the
/// reference so the function stays total. Guard: a tail longer than 18
/// digits would overflow Int64, so it does not count as a number and the
/// reference falls back to the ordinal comparison.
/// </summary>
public sealed class DocumentNumberOrder : IComparer<string?>
{
    /// <summary>Final integer of the reference, or -1 when there is none
    /// (null, empty, no closing number, or a number too long for Int64).</summary>
    private static long Tail(string? s)
    {
        // Only a closing run of digits counts. "REP-FAB-2026-10" gives 10, and "A12B" gives no
        // number.
        var m = Regex.Match(s ?? "", @"(\d+)\z");
        // With at most 18 digits the value fits in a long, so Parse cannot overflow. Any value
        // without a number gives -1, which sorts before every numbered reference.
        return m.Success && m.Groups[1].Value.Length <= 18 ? long.Parse(m.Groups[1].Value) : -1L;
    }

    /// <inheritdoc />
    public int Compare(string? x, string? y)
    {
        // References with equal tails, or both without one, are ordered by ordinal comparison, so
        // the result is total and consistent.
        var c = Tail(x).CompareTo(Tail(y));
        return c != 0 ? c : StringComparer.Ordinal.Compare(x, y);
    }

    /// <summary>Shared instance - the comparer is stateless.</summary>
    public static readonly DocumentNumberOrder Instance = new();
}
