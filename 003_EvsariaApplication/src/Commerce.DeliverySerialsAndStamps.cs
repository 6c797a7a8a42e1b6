/*
 * Checks the devices picked for a customer delivery against the delivery lines and current serial
 * records, and builds a stamp-duty report for a date period. Serial checks run inside the caller's
 * unit of work. They first count the whole devices each tracked product needs, then require the
 * choices to match those counts exactly, then reload each serial to check its status, version and
 * warehouse placement. The report reads stamp rows in a read transaction and returns totals per
 * tax profile and jurisdiction, plus every row.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Returns the reloaded serial records in product, then serial-id, order, or an empty list when
    /// serial data is not ready; any rule failure throws instead of returning a partial list.
    /// </summary>
    private static async Task<IReadOnlyList<SerialNumber>> RequireSerialsAsync(
        IReadOnlyList<SaleSerial> choices, IReadOnlyList<CustomerDeliveryLine> lines, Scope scope,
        IUnitOfWork tx, CancellationToken ct)
    {
        // Caps the selection at 500 entries and rejects null entries before the store is read.
        if (choices.Count > 500
            || choices.Any(x => x is null))
            throw DeliverySerialChanged();
        // When serial data is not ready, a non-empty selection goes to the two-argument overload
        // and no serials are returned.
        if (!await tx.SerialsReadyAsync(ct))
        {
            if (choices.Count > 0)
                await RequireSerialsAsync(tx, ct);
            return [];
        }
        var counts = await tx.SerialCountsAsync(ct);
        var required = new Dictionary<Guid, long>();
        foreach (var line in lines)
        {
            var product = await tx.SerialProductAsync(line.ProductId, ct);
            var tracked = product?.Enabled == true;
            var existing = counts.GetValueOrDefault((line.ProductId, "InStock"));
            // A product with tracking off that still has in-stock serials is refused with a 409.
            if (!tracked && existing > 0)
                throw new RuleException("SERIAL_TRACKING_OFF",
                    "Des appareils existent pour cet article. Réactivez son suivi par série / IMEI dans Stocks. Rien n’est livré ni encaissé. / توجد أجهزة لهذه المادة. أعد تفعيل متابعتها بالرقم / IMEI في المخزون. لم يسجل تسليم أو تحصيل.", 409);
            if (!tracked)
                continue;
            // Quantities are in thousandths: 3000 means three devices, while 2500, 0 or a negative
            // value is refused.
            if (line.QuantityMilli <= 0 || line.QuantityMilli % 1000 != 0)
                throw new RuleException("SERIAL_QUANTITY",
                    "Les appareils exigent une quantité entière positive. / تتطلب الأجهزة كمية صحيحة موجبة.", 409);
            required[line.ProductId] = required.GetValueOrDefault(line.ProductId) + line.QuantityMilli / 1000;
        }
        // Example: a line of 2000 for product P needs exactly two choices for P that carry a
        // serial id. A choice for a product not in the map, or more than 500 devices in total,
        // fails.
        if (required.Values.Sum() > 500
            || choices.Any(x => !required.TryGetValue(x.ProductId, out var expected) || expected <= 0)
            || required.Any(x => choices.Count(c => c.ProductId == x.Key && c.SerialId is not null) != x.Value))
            throw new RuleException("SERIAL_SELECTION_INCOMPLETE",
                "Choisissez les numéros de chaque appareil livré. Rien n’est livré ni encaissé. / اختر أرقام كل جهاز مسلّم. لم يسجل تسليم أو تحصيل.", 409);
        // Every choice needs a non-empty serial id and a version of zero or more, and no serial id
        // may appear twice.
        if (choices.Any(x => x.SerialId is null || x.SerialId == Guid.Empty || x.ExpectedVersion is null or < 0)
         || choices.Select(x => x.SerialId).Distinct().Count() != choices.Count)
            throw DeliverySerialChanged();
        if (choices.Count > 0)
            scope.Demand(Permission.UseSerials);
        var serials = new List<SerialNumber>();
        // The sorted order makes the first failing choice the same on every run.
        foreach (var choice in choices.OrderBy(x => x.ProductId).ThenBy(x => x.SerialId))
        {
            var s = await tx.SerialNumberAsync(choice.SerialId!.Value, ct);
            var serial = Core.SerialRules.Normalize(choice.Serial);
            // The typed serial is normalized and may match either stored number, but a given
            // Serial2 must equal the stored one exactly. The device must also still be in stock,
            // unchanged in version and not linked to a delivery.
            if (s is null || s.ProductId != choice.ProductId || s.Status != "InStock"
             || s.Version != choice.ExpectedVersion || s.DeliveryId is not null
             || serial != s.Serial && serial != s.Serial2
             || (!string.IsNullOrEmpty(choice.Serial2) && choice.Serial2 != s.Serial2))
                throw DeliverySerialChanged();
            NextDeliverySerialVersion(s.Version);
            // Versions within 4 of int.MaxValue are refused with VERSION_LIMIT.
            if (s.Version > int.MaxValue - 4)
                throw new RuleException("VERSION_LIMIT",
                    "Limite de version de cet appareil atteinte. / بلغ الجهاز حد النسخ.", 409);
            var map = await tx.WarehouseIdentityMapAsync(s.ProductId, ct);
            // When warehouses are ready, the secondary-warehouse quantity is read; otherwise zero
            // is used.
            var mainWarehouse = await tx.WarehousesReadyAsync(ct)
                ? await tx.SecondaryWarehouseQuantityAsync(s.ProductId, ct) : 0;
            if (!map.Established && mainWarehouse > 0)
                throw new RuleException("SERIAL_LOCATION_UNKNOWN",
                    "Le dépôt de cet appareil reste à vérifier. / يجب التحقق من مستودع هذا الجهاز.", 409);
            if (map.Serials.Any(x => x.SerialId == s.Id))
                throw new RuleException("SERIAL_OTHER_WAREHOUSE",
                    "Transférez cet appareil au dépôt principal avant la livraison. / حوّل هذا الجهاز إلى المستودع الرئيسي قبل التسليم.", 409);
            serials.Add(s);
        }
        return serials;
    }

    public async Task<object> StampDutyReportAsync(
        string group, Scope scope, DateOnly from, DateOnly to,
        CancellationToken ct = default)
    {
        scope.Demand(Permission.ViewReports);
        // Both dates are inclusive and may lie at most 400 days apart.
        if (to < from || to.DayNumber - from.DayNumber > 400)
            throw new RuleException("INVALID_PERIOD",
                "Période invalide (400 jours au plus). / فترة غير صالحة (400 يوم على الأكثر).", 422);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // Bounds are local midnights at a fixed +01:00 offset, so a midnight start becomes 23:00
        // UTC on the previous day. The end is the midnight after `to`, which keeps the last day in
        // range.
        var local = new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue),
            TimeSpan.FromHours(1));
        var end = to.AddDays(1);
        var localEnd = new DateTimeOffset(end.ToDateTime(TimeOnly.MinValue),
            TimeSpan.FromHours(1));
        var rows = await tx.StampDutyProfilesBetweenAsync(
            local.ToUniversalTime(), localEnd.ToUniversalTime(), ct);
        // writingCount counts only stamps with a positive amount, while both sums take in every
        // row of the group.
        var groups = rows.GroupBy(r => (r.TaxProfileId, r.Jurisdiction))
            .OrderBy(g => g.Key.TaxProfileId).ThenBy(g => g.Key.Jurisdiction)
            .Select(g => new
            {
                taxProfileId = g.Key.TaxProfileId,
                jurisdiction = g.Key.Jurisdiction,
                writingCount = g.Count(x => x.Stamp.AmountMinor > 0),
                baseMinor = g.Sum(x => x.Stamp.BaseMinor),
                amountMinor = g.Sum(x => x.Stamp.AmountMinor)
            })
            .ToArray();
        // The top-level totals are summed from the groups, so they match the sums over all lines.
        return new
        {
            from, to,
            group,
            groups,
            amountMinor = groups.Sum(g => g.amountMinor),
            baseMinor = groups.Sum(g => g.baseMinor),
            lines = rows.Select(r => new
            {
                at = r.Stamp.At,
                taxProfileId = r.TaxProfileId,
                jurisdiction = r.Jurisdiction,
                origin = r.Stamp.Origin,
                baseMinor = r.Stamp.BaseMinor,
                amountMinor = r.Stamp.AmountMinor,
                scale = r.Stamp.Scale
            }).ToArray()
        };
    }
}
