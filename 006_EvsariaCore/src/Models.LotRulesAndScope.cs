/*
 * Validates lot numbers and expiry dates, labels a lot's expiry status, and plans how a quantity
 * is drawn from an unassigned pool and from lots, earliest expiry first. Expired lots are mixed
 * in, drawn after the pool, or skipped. Failures surface as RuleException with a code and
 * HTTP-style status. Scope checks identity, role and permission before an action.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using static System.FormattableString;

namespace Evsaria.Core;

public sealed record LotSource(Guid SourceId, IReadOnlyList<Guid> LotIds);

public static partial class LotRules
{
    public const int AlertDays = 30;
    public static readonly string[] SaleKinds = ["Sale", "CustomerDelivery"];

    public static string Number(string value)
    {
        string normalized = Rules.Text(value, "Numéro de lot", 40).ToUpperInvariant();
        // Uppercasing precedes the match, so "ab-12" becomes "AB-12"; the first character must be
        // a letter or digit.
        if (!Regex.IsMatch(normalized, @"\A[A-Z0-9][A-Z0-9 ._/-]{0,39}\z"))
            throw new RuleException("INVALID_LOT_NUMBER", "Numéro de lot : lettres, chiffres, espace, point, tiret, barre ou souligné. / رقم الحصة: حروف أو أرقام أو فراغ أو نقطة أو شرطة أو خط مائل أو خط سفلي.");
        return normalized;
    }

    public static DateOnly? Expiry(DateOnly? value)
    {
        // Null passes through; only years 2000 through 2100 inclusive are accepted.
        if (value is { } date && (date.Year < 2000 || date.Year > 2100))
            throw new RuleException("INVALID_DATE", "Date de péremption invalide. / تاريخ انتهاء الصلاحية غير صالح.");
        return value;
    }

    public static string Status(Lot l, DateOnly today, int alertDays = AlertDays)
    {
        // Checked before expiry, so a drained lot reads "Empty" even past its date.
        if (l.RemainingMilli == 0) return "Empty";
        if (l.ExpiryDate is not { } expiry) return "Ok";
        if (expiry < today) return "Expired";
        // With the default 30, expiry 30 days ahead is "Soon" and 31 days is "Ok".
        return expiry.DayNumber - today.DayNumber <= alertDays ? "Soon" : "Ok";
    }

    public static (IReadOnlyList<(Lot Lot, long Quantity)> Takes, long ConsumedUnassigned, long Remaining) Consume(
        IEnumerable<Lot> lots, long unassigned, long quantity, DateOnly today, bool allowExpired,
        bool unassignedFirst = true, bool expiredLast = false)
    {
        // Negative unassigned counts as zero; unassigned 5 and quantity 12 leave 7 for lots.
        long consumedUnassigned = unassignedFirst ? Math.Min(Math.Max(unassigned, 0), quantity) : 0;
        long left = quantity - consumedUnassigned;
        var takes = new List<(Lot, long)>();
        Lot[] ordered = [.. lots.Where(x => x.RemainingMilli > 0)];
        void Take(IEnumerable<Lot> source)
        {
            // Undated lots sort last; creation time then Id make the order deterministic.
            foreach (Lot vat in source.OrderBy(x => x.ExpiryDate ?? DateOnly.MaxValue).ThenBy(x => x.CreatedAt).ThenBy(x => x.Id))
            {
                if (left == 0) return;
                long value = Math.Min(vat.RemainingMilli, left);
                takes.Add((vat, value));
                left -= value;
            }
        }
        // Expired lots join this first pass only when allowed and not deferred by expiredLast.
        Take(ordered.Where(x => x.ExpiryDate is not { } expiry || expiry >= today || (allowExpired && !expiredLast)));
        // Otherwise the pool is drawn only after non-expired lots.
        if (!unassignedFirst && left > 0)
        {
            long value = Math.Min(Math.Max(unassigned, 0), left);
            consumedUnassigned += value;
            left -= value;
        }
        if (allowExpired && expiredLast)
            Take(ordered.Where(x => x.ExpiryDate is { } expiry && expiry < today));
        // Remaining above zero is the shortfall no source covered.
        return (takes, consumedUnassigned, left);
    }
}

public sealed class RuleException(string code, string message, int status = 422) : Exception(message)
{
    public string Code { get; } = code;
    public int Status { get; } = status;
    public object? Details { get; init; }
}

public sealed record Scope(
    Guid TenantId, Guid SiteId, Guid UserId, Guid DeviceId, Role Role,
    IReadOnlyList<Permission>? Grants = null)
{
    public string? StockApproval { get; init; }
    public bool StockConfirm { get; init; }

    /// <summary>
    /// Manager always passes, permissions from zero up to StockConfirm pass for every role, and
    /// others must be grantable and granted.
    /// </summary>
    public bool Can(Permission permission) =>
        Role == Role.Manager || permission is >= 0 and <= Permission.StockConfirm ||
        (Grants is not null && PermissionRules.Grantable.Contains(permission) && Grants.Contains(permission));

    public void Demand(Permission permission)
    {
        // Identity is checked first, so it yields 401 before any 403.
        if (TenantId == Guid.Empty || SiteId == Guid.Empty || UserId == Guid.Empty || DeviceId == Guid.Empty)
            throw new RuleException("IDENTITY_REQUIRED", "Une identité complète est nécessaire. / هوية كاملة مطلوبة.", 401);
        if (!Enum.IsDefined(Role))
            throw new RuleException("INVALID_ROLE", "Le rôle de cette session est invalide. / دور هذه الجلسة غير صالح.", 403);
        if (!Can(permission))
            throw new RuleException("FORBIDDEN", "Cette action nécessite l’autorisation du responsable. / هذا الإجراء يحتاج إلى موافقة المسؤول.", 403)
                { Details = new { Permission = permission.ToString() } };
    }
}


public sealed record Identifier(string Kind, string Value, string Context = "");
