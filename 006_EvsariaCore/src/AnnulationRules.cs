/*
 * Validates requests to cancel purchase and stock documents and builds the RuleException values,
 * each with a code, a French/Arabic message and a number (422, 409 or 403), that callers throw.
 * Kind and Reason return the checked input or throw; PeriodClosed and PermissionFor only decide;
 * the other methods only build exceptions.
 */
using System;
using System.Linq;

namespace Evsaria.Core;

/// Règles du module annulation. Pures,sans I/O.
public static class AnnulationAchatsRules
{
    public static readonly string[] Kinds =
        ["Transfer", "Adjustment", "SupplierPayment", "SupplierInvoice",
         "SupplierReturn"];

    public static string Kind(string kind)
    {
        // The match is exact and case-sensitive, so "transfer" or a null kind throws.
        if (!Array.Exists(Kinds, k => k == kind))
            throw new RuleException("INVALID_KIND",
                "Type de document à annuler inconnu. / نوع الوثيقة المراد إلغاؤها غير معروف.", 422);
        return kind;
    }

    /// La facture d’un mois déjà déclaré (G50) ne s’annule pas.
    public static bool PeriodClosed(
        DateTimeOffset invoiceDate, DateTimeOffset now)
    {
        // Both instants are moved to a fixed UTC+1 offset so the month boundary is judged there;
        // an invoice at 23:30 UTC on a month's last day already counts in the next month.
        var i = invoiceDate.ToOffset(TimeSpan.FromHours(1));
        var n = now.ToOffset(TimeSpan.FromHours(1));
        // Months are compared as year*12+month, so a December invoice checked in January counts as
        // closed, while one from the current month never does.
        return i.Year * 12 + i.Month < n.Year * 12 + n.Month;
    }

    public static RuleException PeriodClosedError(string number)
        => new("INVOICE_PERIOD_CLOSED",
            $"La facture {number} est d’un mois déjà déclaré (G50). " +
            "Elle ne s’annule pas : faites un avoir fournisseur. / الفاتورة " +
            $"{number} من شهر مصرح به (G50). لا تُلغى: سجّل إشعارا دائنا " +
            "من المورد.", 409);

    public static RuleException NeedCancelRight()
        => new("FORBIDDEN",
            "Annuler un règlement ou une facture fournisseur demande le droit " +
            "« Annuler une vente » (responsable). / إلغاء تسديد أو فاتورة مورد " +
            "يتطلب حق « إلغاء بيع » (المسؤول).", 403);

    /// Transferts et ajustements relèvent du stock, le reste des achats.
    public static Permission PermissionFor(string kind)
        => kind is "Transfer" or "Adjustment" ? Permission.ManageStock : Permission.ManagePurchases;

    public static string Reason(string? reason)
    {
        // A null reason is treated as empty, and the length limit applies after trimming.
        var r = (reason ?? "").Trim();
        if (r.Length == 0)
            throw new RuleException("REASON_REQUIRED",
                "Indiquez le motif de l’annulation. / اذكر سبب الإلغاء.", 422);
        // Control characters anywhere inside the text, including line breaks and tabs, are
        // rejected.
        if (r.Length > 240 || r.Any(char.IsControl))
            throw new RuleException("INVALID_TEXT",
                "Motif d’annulation : 240 caractères au plus, sans caractère de " +
                "contrôle. / سبب الإلغاء: 240 حرفا على الأكثر، بدون حروف تحكم.", 422);
        return r;
    }

    public static RuleException Already(string number)
        => new("ALREADY_CANCELLED",
            number + " est déjà annulé. / " + number + " ملغى مسبقا.", 409);

    public static RuleException IsReversal(string number)
        => new("IS_REVERSAL",
            number + " est lui-même une annulation : il ne s’annule pas. / " +
            number + " هو نفسه إلغاء: لا يُلغى.", 409);
}

/// Traçabilité d’annulation : date, auteur, motif et document d’annulation
/// éventuel.
public sealed record DocCancel(
    DateTimeOffset At,
    Guid By,
    string ByName,
    string Reason,
    Guid? ReversalId = null,
    string? ReversalNumber = null);
