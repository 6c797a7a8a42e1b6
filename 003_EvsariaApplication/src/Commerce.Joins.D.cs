using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Evsaria.Core;

namespace Evsaria.Application;

// Gaps of the named Commerce files: helpers they call under a name nothing declared.
public sealed partial class Commerce
{
    // Partner import (Commerce.cs.Core.cs), written like the product import's Refuse (Commerce.ProductImportPlan).
    private static void Reject(PartnerImportRow r, string message, ref int errors, List<ImportLine> lines)
    {
        errors++;
        lines.Add(new ImportLine(r.Line, ImportRules.Clean(r.Code) ?? "", "Refusée", message));
    }

    /// <summary>The next free generated code, numbered like the documents: "CL-0001", "FR-0002"…</summary>
    private static string PartnerNewCode(string prefix, ref int next, HashSet<string> used)
    {
        string code;
        do code = $"{prefix}-{next++:0000}"; while (used.Contains(Rules.Normalize(code)));
        return code;
    }

    private static string PartnerOpeningMessage(long minor) => $" Solde initial : {Money(minor)}. / الرصيد الافتتاحي: {Money(minor)}.";

    // Commerce.Fiscal: a regime declared in the management screens has the origin FiscalRules.Apply gives
    // it ("saisie"; older rows none); "migration" and "initial_unified_160" mark the others.
    private const string GestanOrigin = "saisie";
    private static string FiscalOrigin(string? origin) => string.IsNullOrEmpty(origin) ? GestanOrigin : origin;

    // Commerce.Stocks' scale export: a field of the semicolon file, quoted when it holds a separator or a quote.
    private static string Csv(string? value)
    {
        value ??= "";
        return value.IndexOfAny([';', '"', '\r', '\n']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    // Commerce.WpCatalog's stock shortages: the short articles as the messages list them, and the details the
    // screen needs to ask for a manager's approval (who may approve, whether codes exist, the basket fingerprint).
    private static string ShortageText(IEnumerable<(Product Product, StockBalance Balance, long Available, long Wanted, long Missing, bool Free)> miss) =>
        string.Join(", ", miss.Select(s => $"{s.Product.Name} (disponible {WarehouseRules.FormatMilli(s.Available)} {s.Product.Unit}, demandé {WarehouseRules.FormatMilli(s.Wanted)})"));

    private static string ShortageTextAr(IEnumerable<(Product Product, StockBalance Balance, long Available, long Wanted, long Missing, bool Free)> miss) =>
        string.Join("، ", miss.Select(s => $"{s.Product.Name} (المتوفر {WarehouseRules.FormatMilli(s.Available)}، المطلوب {WarehouseRules.FormatMilli(s.Wanted)})"));

    private static object ShortageDetails(bool canApprove, bool hasPins, StockOverrideSettings settings,
        IEnumerable<(Product Product, StockBalance Balance, long Available, long Wanted, long Missing, bool Free)> miss, string fingerprint) =>
        new
        {
            mode = settings.Mode, canApprove, pins = hasPins, fingerprint,
            items = miss.Select(s => new { productId = s.Product.Id, reference = s.Product.Reference, name = s.Product.Name, unit = s.Product.Unit,
                availableMilli = s.Available, wantedMilli = s.Wanted, missingMilli = s.Missing }).ToArray(),
        };

    // Commerce.Production's archive: the id an order document names under a key ("art"), empty when absent.
    private static Guid G(JsonObject o, string k) => Guid.TryParse(S(o, k), out var g) ? g : Guid.Empty;

    // CommerceSuperette's delivery serials: the products among ids whose serial tracking is on.
    private static async Task<Dictionary<Guid, SerialProduct>> Singles(IUnitOfWork tx, IReadOnlyList<Guid> ids, CancellationToken ct)
    {
        var tracked = new Dictionary<Guid, SerialProduct>();
        foreach (var id in ids)
            if (await tx.SerialProductAsync(id, ct) is { Enabled: true } p) tracked[id] = p;
        return tracked;
    }

    private static class ValueMovement
    {
        /// <summary>What one chosen device counts for on a delivery line: one unit (1000 thousandths).</summary>
        public static int SaleSerialMilli(string serial, string? serial2, IReadOnlySet<Guid> serialized) => 1000;

        /// <summary>A product name as a message shows it: trimmed, inner runs of spaces made one.</summary>
        public static string Norm(string? text) => string.Join(' ', (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    // Commerce.Documents' quote-to-document path: the order made from the quote goes on to what the
    // request asks for (the order alone, its delivery, its invoice), like the checkout (Commerce.OrderCompletion).
    private Task<SalesDocumentResult> ContinueAsync(IUnitOfWork tx, Scope scope, CustomerOrder order, string kind, bool deliver,
        string? reference, long received, Guid? quoteId, CancellationToken ct, string? paymentMode = null) =>
        CompleteSalesDocumentAsync(tx, scope, kind, order, quoteId, deliver, reference, null, null, null, null, received, paymentMode, ct);

    // commerce-orders' invoice of a delivery note (deliveryId) or of a whole order (null): Commerce.DeliveryInvoicing's posting.
    private Task<Sale> PostInvoiceAsync(IUnitOfWork tx, Scope scope, CustomerOrder order, Guid? deliveryId,
        IReadOnlyList<SaleLine> lines, Totals totals, long received, CancellationToken ct, string? paymentMode = null,
        DocumentIssue? issue = null, bool serialsAtIssue = false) =>
        InvoiceDeliveryAsync(tx, order, issue, lines, paymentMode, received, totals, deliveryId, serialsAtIssue, scope, ct);

    // Commerce.PaintTradeDocs's TradeDocsAsync, before RequireTradeDocsAsync: the psy register and the PT sheets (with their
    // REFERENCE → FICHE_PRODUIT link) are trade documents; a batch that reads the PT sheets is refused
    // like RequireTradeDocsAsync (MODULE_NOT_INSTALLED, 409) while the table is not built.
    private static Task PsyCheckAsync(IUnitOfWork tx, bool pt, CancellationToken ct) => pt ? RequireTradeDocsAsync(tx, ct) : Task.CompletedTask;
}
