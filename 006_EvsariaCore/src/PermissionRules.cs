namespace Evsaria.Core;

/// <summary>Grantable permissions a manager assigns to a seller.</summary>
public static class PermissionRules
{
    /// <summary>The permissions a manager may assign to a seller; anything else stays reserved to managers.</summary>
    public static readonly Permission[] Grantable =
    [
        // Sales: cancelling and discounting.
        Permission.CancelSale, Permission.ApplyDiscount,
        // Customers, receivables and collections.
        Permission.ManageCustomers, Permission.CollectReceivables,
        // Quotes, customer orders and the catalog.
        Permission.ManageQuotes, Permission.ManageCustomerOrders, Permission.ManageCatalog,
        // Stock.
        Permission.ManageStock,
        // Purchases, costs, treasury and fiscal documents.
        Permission.ManagePurchases, Permission.ReadCosts, Permission.ManageTreasury, Permission.ManageFiscal,
        // Paying workers.
        Permission.PayWorkers,
    ];

    /// <summary>Named preconfigurations: applying one fills in its rights in one click (the UI offers each as a button) — or the
    /// responsable composes their own in the matrix.</summary>
    public static readonly IReadOnlyDictionary<string, Permission[]> Profiles = new Dictionary<string, Permission[]>
    {
        ["Caissier"] = [Permission.CollectReceivables],
        ["Vendeur confirmé"] =
        [
            Permission.CancelSale, Permission.ApplyDiscount, Permission.ManageCustomers,
            Permission.CollectReceivables, Permission.ManageQuotes, Permission.ManageCustomerOrders,
        ],
        ["Magasinier"] = [Permission.ManageStock, Permission.ManageCatalog],
        ["Acheteur"] = [Permission.ManagePurchases, Permission.ManageStock, Permission.ReadCosts],
        ["Trésorier"] = [Permission.ManageTreasury, Permission.CollectReceivables, Permission.ReadCosts],
    };

    /// <summary>Validates a request’s permission names and returns the canonical list: only the <see cref="Grantable"/> names are
    /// accepted — anything else, an unknown name or one reserved to the responsable alone, is refused outright.
    /// A manager stores none: their role already carries every right.</summary>
    public static IReadOnlyList<string> Normalize(IReadOnlyList<string>? names, string role)
    {
        names ??= [];
        // At most 32 names; a null entry rejects the whole list rather than being skipped.
        if (names.Count > 32 || names.Any(n => n is null))
        {
            throw new RuleException("INVALID_PERMISSION",
                "Liste de droits invalide. / قائمة الصلاحيات غير صالحة.", 422);
        }
        var parsed = new SortedSet<Permission>();
        foreach (var n in names)
        {
            // ignoreCase false plus the round-trip check rejects numeric strings like "3", comma
            // lists and case variants, so only canonical names pass.
            if (!Enum.TryParse<Permission>(n, ignoreCase: false, out var p) || !Enum.IsDefined(p) || p.ToString() != n)
            {
                throw new RuleException("INVALID_PERMISSION",
                    $"Droit inconnu : {n}. / صلاحية غير معروفة: {n}.", 422);
            }
            // A valid enum name that is not in Grantable is reserved to managers and refused, even
            // when the role is Manager.
            if (!Grantable.Contains(p))
            {
                throw new RuleException("INVALID_PERMISSION",
                    $"Ce droit reste réservé au responsable : {n}. / هذه الصلاحية تبقى خاصة بالمسؤول: {n}.", 422);
            }
            // SortedSet drops duplicates and orders by enum value, so the same rights always store
            // as the same list.
            parsed.Add(p);
        }
        // Validation runs before this, so a Manager request with bad names still throws.
        return role == "Manager"
            ? Array.Empty<string>() // the role carries everything — no pointless list stored
            : parsed.Select(p => p.ToString()).ToArray();
    }

    /// <summary>Reads back the stored names as permissions; unknown or no-longer-grantable names are ignored.</summary>
    public static IReadOnlyList<Permission> Parse(IEnumerable<string>? names) =>
        (names ?? []).Select(n => Enum.TryParse<Permission>(n, out var p) && Grantable.Contains(p) ? p : (Permission?)null)
            .Where(p => p.HasValue).Select(p => p!.Value).Distinct().ToArray();
}
