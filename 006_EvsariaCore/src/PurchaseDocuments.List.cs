/*
 * Defines records for purchase orders and receipts: the result of creating one, a list row, and a
 * list with a truncation flag. Static rules check the document kind and compute a tax-inclusive
 * line total in minor units.
 */
using System;
using System.Collections.Generic;

namespace Evsaria.Core;

public sealed record PurchaseDocumentResult(
    string Kind, Guid OrderId, string OrderNumber,
    Guid? ReceiptId = null, string ReceiptReference = null,
    Guid? InvoiceId = null, string InvoiceNumber = null);

public sealed record PurchaseDocumentRow(
    string Kind, Guid Id, string Number, DateTimeOffset At,
    Guid SupplierId, string SupplierName, long? TotalMinor, string Status,
    Guid? OrderId, string OrderNumber, long PaidMinor, long? DueMinor,
    DateTimeOffset? DueDate, bool ToReceive, bool ToInvoice, int Version,
    DateOnly? ExpectedOn = null, Guid? ReceiptId = null);

public sealed record PurchaseDocumentList(IReadOnlyList<PurchaseDocumentRow> Rows, bool Truncated);

public static class PurchaseDocumentRules
{
    public const int MaxRows = 5000;

    public static string Kind(string kind)
    {
        // Matching is exact and case-sensitive, so "order" or null also throws, with code
        // INVALID_KIND and 422.
        if (kind is not ("Order" or "Receipt"))
            throw new RuleException(
                "INVALID_KIND",
                "Type d’achat invalide : commande ou achat direct. / نوع الشراء غير صالح: طلبية أو شراء مباشر.",
                422);
        return kind;
    }

    public static long Ttc(long qtyMilli, long costMinor, int taxBps)
    {
        // Quantity is in thousandths of a unit: 1500 at cost 200 gives net 300.
        var net = Rules.Round((decimal)costMinor * qtyMilli / 1000m);
        // Tax is in basis points and is rounded on its own: 1900 on net 300 adds 57, giving 357.
        // The checked sum throws on long overflow.
        return checked(net + Rules.Round(net * (decimal)taxBps / 10000m));
    }
}
