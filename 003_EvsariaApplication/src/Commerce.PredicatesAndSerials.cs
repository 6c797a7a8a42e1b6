/*
 * Small predicates and projections for the Commerce class, plus three transactional steps: a check
 * that blocks a staff schedule exception when that day's appointments would fall outside the usual
 * hours, sales document creation, and serial tracking settings. The two in-transaction methods
 * return their result paired with a Guid. Serial tracking checks the serial feature, loads the
 * product and rejects non-stock items before saving a new record.
 */
using Evsaria.Core;
using System.Text.Json;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private static decimal Qty(JsonElement r) => Nz(r, "q");

    private static decimal Price(JsonElement r) => Nz(r, "p");

    private static bool IsInactive(TreasuryEntry x) => x.Status != "Active";

    private static ProductSupplierLink WithoutPrice(ProductSupplierLink s) => s with { PriceMinor = null };

    private static bool IsTrackingKey(string k) => k == "lots" || k == "serial";

    /// <summary>
    /// Clone detaches the element from its JsonDocument, so the value stays usable after the
    /// document is disposed.
    /// </summary>
    private static JsonElement Detached(KeyValuePair<string, JsonElement> v) => v.Value.Clone();

    private static string VariantKey(UnifiedVariant c) => VariantRules.Key(c.Values);

    private static bool IsNotBarcode(Identifier x) => x.Kind != "barcode";

    /// <summary>
    /// Keeps every non-barcode identifier and only those barcodes whose context starts with the
    /// packaging prefix.
    /// </summary>
    private static bool IsNotBarcodeOrPackaging(Identifier x) =>
        x.Kind != "barcode" || x.Context.StartsWith("Conditionnement : ", StringComparison.Ordinal);

    private static bool SameProduct(ReturnLotChoice l, CustomerDeliveryLine line) => l.ProductId == line.ProductId;

    private static bool InGroup(CustomerDeliveryLine l, IGrouping<Guid, ReturnLotChoice> g) => l.ProductId == g.Key;

    private static bool SameSerial(DeliverySerial x, SerialNumber s) =>
        x.SerialId == s.Id && x.ProductId == s.ProductId && x.Serial == s.Serial && x.Serial2 == s.Serial2;

    /// <summary>Refuse une exception d’horaire du personnel si des RDV de ce jour-là sortiraient
    /// de son horaire habituel (409).</summary>
    private static async Task ElApptsDansHoraireAsync(IUnitOfWork tx, TdItem item)
    {
        SvOverride d = R<SvOverride>(item.Data);
        SvStaff? s = await ElCurAsync<SvStaff>(tx, "sv.staff", d.Staff);
        // Hours is indexed by DayOfWeek, where Sunday is 0; a missing staff record or a list too
        // short for that day gives null.
        IReadOnlyList<string>? h = s?.Hours.ElementAtOrDefault((int)d.Date.DayOfWeek);
        List<SvAppt> du = (await ElAllAsync<SvAppt>(tx, "sv.appt"))
            .Select(x => x.Item2).Where(a => a.Staff == d.Staff && a.Date == d.Date).ToList();
        // An override is refused only when the staff has appointments that date and either has no
        // hours for that weekday or some appointment time is not contained in them.
        if (du.Count > 0 && (h is null || du.Any(a => !Plages.Contenu(h, a.Time))))
            throw new RuleException("APPTS_OUTSIDE", "Des RDV sortiraient de l’horaire habituel — déplacez-les d’abord. / بعض المواعيد ستخرج عن التوقيت المعتاد — انقلها أولا.", 409);
    }

    private async Task<(SalesDocumentResult, Guid)> CreateSalesDocumentInTxAsync(IUnitOfWork tx, Scope scope, NewSalesDocument request, CancellationToken ct)
    {
        // The created document's OrderId becomes the paired Guid.
        SalesDocumentResult r = await CreateSalesDocumentCoreAsync(tx, scope, request, ct, true, null);
        return (r, r.OrderId);
    }

    private async Task<(SerialProduct, Guid)> SetSerialTrackingInTxAsync(IUnitOfWork tx, SetSerialTracking request, CancellationToken ct)
    {
        await RequireSerialsAsync(tx, ct);
        Product p = await tx.ProductAsync(request.ProductId, false, ct)
            ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        if (!p.TrackStock)
            throw new RuleException("SERVICE_STOCK", "Une prestation n’a pas de numéro de série. / الخدمة ليس لها رقم تسلسلي.", 422);
        SerialProduct? cur = await tx.SerialProductAsync(p.Id, ct);
        DateTimeOffset now = clock.GetUtcNow();
        SerialProduct next = new(
            p.Id,
            request.Enabled,
            SerialRules.Warranty(request.WarrantyMonths),
            request.Enabled && cur?.Enabled != true ? now : cur?.Since ?? now,
            (cur?.Version ?? 0) + 1);
        await tx.SaveSerialProductAsync(next, ct);
        return (next, p.Id);
    }
}
