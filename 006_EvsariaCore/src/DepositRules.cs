namespace Evsaria.Core;

/// <summary>Request to create or update a deposit type and the catalogue items it applies to.</summary>
public sealed record SaveDeposit(Guid? ProductId, int ExpectedVersion, string Name, string NameAr,
    long AmountMinor, IReadOnlyList<Guid> ProductIds, bool Active = true);

/// <summary>Client-safe view of a deposit type. <c>Installed</c> tells whether deposits are set up at all.</summary>
public sealed record DepositView(Guid ProductId, string Reference, string Name, string NameAr,
    long AmountMinor, int Version, bool Active, IReadOnlyList<Guid> ProductIds, IReadOnlyList<string> ProductNames);
public sealed record DepositsView(bool Installed, int SettingsVersion, IReadOnlyList<DepositView> Types);

/// <summary>Pure rules for container deposits on basket lines.</summary>
public static class DepositRules
{
    /// <summary>The classification family that makes an item a deposit.</summary>
    public const string Family = "Consignes";

    /// <summary>Classification, not a price comparison: a deposit is an item of the deposit family
    /// that tracks no stock and carries no tax.</summary>
    public static bool IsDeposit(Product p) =>
        p.Classification?.Family == Family && !p.TrackStock && p.TaxBps == 0;

    /// <summary>
    /// Null Deposits yields an empty set, and duplicate product ids collapse into one.
    /// </summary>
    public static IReadOnlySet<Guid> Ids(SuperetteSettings s) =>
        (s.Deposits ?? []).Select(d => d.ProductId).ToHashSet();

    /// <summary>Apply <paramref name="transform"/> to the real lines only.
    /// Deposits pass through untouched and KEEP THEIR POSITION, i.e. exactly where the caller put them.</summary>
    public static IReadOnlyList<BasketLine> Around(IReadOnlyList<BasketLine> lines,
        Func<Guid, bool> isDeposit, Func<IReadOnlyList<BasketLine>, IReadOnlyList<BasketLine>> transform)
    {
        // With no deposits present, the transform gets the list as is and may change its length
        // freely.
        if (!lines.Any(l => isDeposit(l.ProductId))) return transform(lines);

        // The transform only ever sees real lines, so it cannot reorder, merge or drop a deposit.
        var rest = transform([.. lines.Where(l => !isDeposit(l.ProductId))]);
        var i = 0;
        // Deposits keep their slots and the transformed real lines fill the other slots in order.
        // For example, [A, D, B] with a reversing transform gives [B, D, A]. The transform must
        // return exactly as many lines as it was given: fewer will overrun rest, and any extra are
        // dropped.
        return [.. lines.Select(l => isDeposit(l.ProductId) ? l : rest[i++])];
    }
}
