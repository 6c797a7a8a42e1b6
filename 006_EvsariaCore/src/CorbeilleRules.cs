/*
 * Pure trash-bin rules: they validate a put request into a stored entry, derive list views with
 * expiry and a product preview, and decide visibility. Entry checks the request in a fixed order
 * (id, known space and type pair, object data, size, line count) and then trims the text fields
 * while keeping the raw data untouched. View computes expiry and days left from DeletedAt, and the
 * preview comes from the stored data. Entry, PermissionFor and Visible all go through the same
 * permission table, so an unknown pair throws 422 instead of returning false.
 */
using System.Text.Json;

namespace Evsaria.Core;

/// <summary>Corbeille, règles pures (testables sans noyau).</summary>
public static class CorbeilleRules
{
    public const string Kind = "corbeille";
    /// <summary>
    /// Retention period in days, added to DeletedAt by ExpiresAt.
    /// </summary>
    public const int Days = 30;
    /// <summary>Taille max des données (sérialisées).</summary>
    public const int MaxDataBytes = 262_144;
    public const int MaxPerUser = 200;
    /// <summary>Nombre maximal de lignes renvoyées par la liste.</summary>
    public const int MaxList = 500;

    /// <summary>Espace+type → droit qui ouvre l’écran d’origine. Pas de repli :
    /// un type inconnu n’a pas de corbeille (422).</summary>
    private static readonly Dictionary<(string Space, string Type), Permission> Perms = new()
    {
        [("ventes", "devis")] = Permission.ManageQuotes,
        [("ventes", "commande")] = Permission.ManageCustomerOrders,
        [("ventes", "bl")] = Permission.ManageCustomerOrders,
        [("ventes", "facture")] = Permission.ManageCustomerOrders,
        [("ventes", "avoir")] = Permission.CollectReceivables,
        [("achats", "da")] = Permission.ManagePurchases,
        [("achats", "commande")] = Permission.ManagePurchases,
        [("achats", "reception")] = Permission.ManagePurchases,
        [("achats", "facture")] = Permission.ManagePurchases,
        [("achats", "retour")] = Permission.ManagePurchases,
    };

    /// <summary>
    /// Null space or type is coalesced before the tuple lookup, so the lookup never receives null.
    /// Any pair missing from the table throws INVALID_KIND with status 422.
    /// </summary>
    public static Permission PermissionFor(string space, string type) =>
        Perms.TryGetValue((space ?? "", type ?? ""), out var p)
            ? p
            : throw new RuleException("INVALID_KIND", "Type de brouillon inconnu. / نوع مسودة غير معروف.", 422);

    /// <summary>
    /// For example, an entry deleted on day 0 at 10:00 expires on day 30 at 10:00.
    /// </summary>
    public static DateTimeOffset ExpiresAt(CorbeilleEntry e) => e.DeletedAt.AddDays(Days);
    /// <summary>Bord strict : à exactement 30 jours, l’entrée est expirée.</summary>
    public static bool Expired(CorbeilleEntry e, DateTimeOffset now) => ExpiresAt(e) <= now;

    /// <summary>Entrée de corbeille : données dénormalisées serveur, contenu brut
    /// gardé tel quel pour restauration.</summary>
    public static CorbeilleEntry Entry(CorbeillePut r, DateTimeOffset at, Guid user, string? userName)
    {
        // This runs before anything else, so every later step can read r without a null check.
        if (r is null || r.Id == Guid.Empty)
            throw new RuleException("INVALID_ID", "Brouillon invalide. / مسودة غير صالحة.", 422);
        // Called only for its validation, and the returned permission is discarded.
        PermissionFor(r.Space, r.Type);
        if (r.Data.ValueKind != JsonValueKind.Object)
            throw new RuleException("INVALID_REQUEST", "Brouillon incomplet. / مسودة ناقصة.", 422);
        // Compares the length of the raw JSON text against MaxDataBytes and answers 413 when it is
        // over.
        if (r.Data.GetRawText().Length > MaxDataBytes)
            throw new RuleException("TOO_LARGE", "Brouillon trop grand pour la corbeille. / المسودة كبيرة جدا على سلة المحذوفات.", 413);
        // Accepts 0 to 10,000 inclusive.
        if (r.Lines is < 0 or > 10_000)
            throw new RuleException("INVALID_LINES", "Nombre de lignes invalide. / عدد الأسطر غير صالح.", 422);
        // Label falls back to "—" when it is empty. Tiers and userName may stay null after Trunc.
        return new CorbeilleEntry(r.Id, r.Space, r.Type,
            Trunc(r.Label, 80) ?? "—", Trunc(r.Tiers, 160), r.TotalMinor, r.Lines,
            at, user, Trunc(userName, 120), r.Data, r.PurchaseDraftId);
    }

    /// <summary>Ligne de liste : jours restants arrondis au supérieur, jamais
    /// négatifs.</summary>
    public static CorbeilleView View(CorbeilleEntry e, DateTimeOffset now, Guid me)
    {
        var exp = ExpiresAt(e);
        // For example, 1.75 days left rounds up to 2. Once expired, the negative span is clamped
        // to 0.
        var left = (int)Math.Max(0, Math.Ceiling((exp - now).TotalDays));
        return new CorbeilleView(e.Id, e.Space, e.Type,
            e.Label, e.Tiers, e.TotalMinor, e.Lines,
            e.DeletedAt, exp, left, e.DeletedBy, e.DeletedByName, e.DeletedBy == me,
            Preview(e.Data));
    }

    /// <summary>
    /// Returns null when the key is missing or when its value is not a JSON string, so numbers are
    /// not converted.
    /// </summary>
    private static string? Str(JsonElement o, string k) =>
        o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>Cinquante premières lignes produit.</summary>
    public static IReadOnlyList<CorbeilleLine> Preview(JsonElement data)
    {
        // Anything other than an object with a "lines" array gives an empty preview.
        if (data.ValueKind != JsonValueKind.Object || !data.TryGetProperty("lines", out var l) || l.ValueKind != JsonValueKind.Array)
            return Array.Empty<CorbeilleLine>();
        var list = new List<CorbeilleLine>();
        foreach (var x in l.EnumerateArray())
        {
            // Non-object items are skipped and do not count toward the 50.
            if (x.ValueKind != JsonValueKind.Object) continue;
            decimal? qty = null;
            // Qty stays null for strings, missing values, or numbers that do not fit a decimal.
            if (x.TryGetProperty("qty", out var q) && q.ValueKind == JsonValueKind.Number && q.TryGetDecimal(out var d)) qty = d;
            list.Add(new CorbeilleLine(Str(x, "name"), Str(x, "nameAr"), Str(x, "code"), qty, Str(x, "unit")));
            if (list.Count == 50) break;
        }
        return list.ToArray();
    }

    /// <summary>Gestionnaire/propriétaire : droit du type, et en plus son propre
    /// brouillon pour qui n’est pas gestionnaire.</summary>
    public static bool Visible(CorbeilleEntry e, Scope scope) =>
        scope.Can(PermissionFor(e.Space, e.Type)) &&
        (scope.Role == Role.Manager || e.DeletedBy == scope.UserId);

    /// <summary>
    /// Whitespace-only input becomes null, and longer text keeps the first n characters of the
    /// trimmed value. For example, "  abc " with n = 2 gives "ab".
    /// </summary>
    internal static string? Trunc(string? s, int n) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim().Length <= n ? s.Trim() : s.Trim()[..n];
}
