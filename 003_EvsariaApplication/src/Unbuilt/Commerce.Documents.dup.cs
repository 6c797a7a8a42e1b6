// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.Documents.cs (built: RegisterSerialsAsync over RegisterSerialsInTxAsync of Commerce.Serial.cs):265
    /// <summary>Saisie et rattachement des séries à une vente. Vérification IMEI (rejet + message de l'autre article), complétion des ventes en attente.</summary>
    public Task<IReadOnlyList<SerialNumber>> RegisterSerialsAsync(Scope scope, Guid commandId,
        RegisterSerials request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.ArticlesManage, commandId, "serial.registered", request, async tx =>
        {
            // The serial tables must be ready before anything is read. The product must then exist
            // and have an enabled serial configuration; otherwise the command stops before any row
            // is written.
            await RequireSerialsAsync(tx, ct);
            var p = await tx.ProductAsync(request.ProductId, false, ct)
                ?? throw new RuleException("NOT_FOUND", "Article introuvable. / البند غير موجود.", 404);
            var track = await tx.SerialProductAsync(request.ProductId, ct);
            if (track is not { Enabled: true })
                throw new RuleException("SERIAL_NOT_TRACKED", "Cet article n'est pas suivi par numéro de série. / هذا البند غير متتبع بالرقم التسلسلي.");
            // Without a date in the request, every row built below takes SerialToday().
            var date = request.Date ?? SerialToday();

            IReadOnlyList<SerialNumber> items;
            // There are two paths. With a SaleId, serials are attached to an existing sale line;
            // without one, they form a stock-entry adjustment.
            if (request.SaleId is { } sid)
            {
                // Rattachement après coup : une ligne par unité ET par lot
                // pour une vente qui a vendu des lots, sinon une ligne par unité.
                var sale = await tx.SaleAsync(sid, true, ct) ?? throw new RuleException("NOT_FOUND", "Vente introuvable. / البيع غير موجود.", 404);
                // A cancelled sale takes no serials, even if its lines still show remaining units.
                if (sale.Status == SaleStatus.Cancelled)
                    throw new RuleException("INVALID_STATUS", "Vente annulée. / البيع ملغي.");
                // Only rows of the requested sale line and product count, and line is their total
                // remaining units. For example, rows Sold 3/Attached 1 and Sold 2/Attached 2 give
                // 2, so at most 2 serials plus items are accepted.
                var lines = (await tx.SalesToCompleteAsync(sid, ct)).Where(x =>
                    x.LineId == request.SaleLineId && x.ProductId == request.ProductId).ToArray();
                var line = lines.Sum(x => x.Sold - x.Attached);
                if (line <= 0) throw new RuleException("NOTHING_TO_ATTACH", "Ligne déjà complète. / السطر مكتمل.");
                if (request.Serials.Count + request.Items.Count > line)
                    throw new RuleException("TOO_MANY_SERIALS", "Plus de numéros que d'unités vendues. / أرقام أكثر من الوحدات المباعة.");
                // Un numéro de série n'existe jamais qu'en exemplaire unitaire.
                var batches = lines.Where(x => x.Batch is not null).ToArray();
                var todo = new List<(Guid containerId, string reference, decimal quantity)>();
                // When the line sold batches, the input count must equal the batch remainder
                // exactly, not merely stay within it. The error details give the shortfall for
                // plain serials and for items separately.
                if (batches.Length > 0)
                {
                    var total = batches.Sum(x => x.Sold - x.Attached);
                    if (request.Serials.Count + request.Items.Count != total)
                        throw new RuleException("SERIAL_COUNT", "Pour ce lot : autant d'unités que de numéros. / لهذه الدفعة: عدد الوحدات يجب أن يساوي الأرقام.",
                            details: [$"{p.Reference} — unité/pièce : {total - request.Serials.Count}", $"{p.Reference} — colisage : {total - request.Items.Count}"]);
                    // Each batch row first adds unit entries of quantity 1, numbering Sold minus
                    // PostedAttached (the inner Attached terms cancel). It then adds
                    // PostedAttached minus Attached packaged entries at the row's display
                    // packaging quantity.
                    todo.AddRange(batches.SelectMany(x => Enumerable.Repeat((x.Container!.Value, x.Batch!, 1.0m),
                            x.Sold - x.Attached - (x.PostedAttached - x.Attached))));
                    todo.AddRange(batches.SelectMany(x => Enumerable.Repeat((x.Container!.Value, x.Batch!, PackagingRules.ToDisplay(x.PackagingQuantityMilli)),
                            x.PostedAttached - x.Attached)));
                }
                else
                {
                    // Without batches, the list gets one placeholder entry per remaining unit,
                    // then one entry per item. Each item entry is tied to the sale's parcel and
                    // sized by line divided by the sale's packaging factor.
                    todo.AddRange(Enumerable.Range(0, line).Select(_ => (Guid.Empty, "-", 1.0m)));
                    todo.AddRange(Enumerable.Range(0, request.Items.Count).Select(_ =>
                        (sale.Colis!.Value, "-", PackagingRules.ToDisplay(line / sale.PackagingFactorMilli))));
                }
                items = [.. request.Serials.Zip(todo,
                    (s, t) => new SerialNumber(Guid.NewGuid(), p.Id, request.WarehouseId, SerialRules.Clean(s), date,
                        SerialRules.InStock, sale.Id, request.SaleLineId, null, null, CommandId: commandId)),
                    .. request.Items.Zip(todo,
                        (it, t) => new SerialNumber(Guid.NewGuid(), p.Id, request.WarehouseId, Identifiers.Imei(it.ImeiSixteen),
                            date, SerialRules.InStock, sale.Id, request.SaleLineId, t.containerId, t.quantity,
                            Serial2: SerialRules.Clean(it.Serial2), CommandId: commandId))];
                // Each plain serial, each item IMEI and each cleaned second serial (last flag
                // true) is checked before the insert below.
                foreach (var s in request.Serials)
                    await CheckImeiFreeAsync(tx, SerialRules.Clean(s), null, false, ct);
                foreach (var it in request.Items)
                {
                    var imei = Identifiers.Imei(it.ImeiSixteen);
                    await CheckImeiFreeAsync(tx, imei, null, false, ct);
                    if (SerialRules.Clean(it.Serial2) is { } s2) await CheckImeiFreeAsync(tx, s2, null, true, ct);
                }
                await tx.InsertSerialNumbersAsync(items, ct);
                // Le reliquat de la ligne ne doit pas rester dans « À compléter ».
                foreach (var x in lines)
                    await tx.SetSaleLineAttachedAsync(x.LineId, PackagingRules.Posted + todo.Count, ct);
            }
            else
            {
                // Ajustement d'entrée de stock. Quatre formes, aucune mélangée :
                // un lot (avec ou sans numéros), la colisation MULTIpliant
                // (colis × unités), ou unité/pièce sans numéro (effectif), ou
                // la quantité non suivie.
                decimal qty = request.ContainerId is not null ? Rules.Milli(request.Quantity) : 1m;
                // A given lot must exist and belong to the same product. This check runs before
                // the form is chosen, so it applies to every stock-entry form.
                if (request.ContainerId is not null)
                {
                    var c = await tx.ContainerAsync(request.ContainerId.Value, false, ct)
                        ?? throw new RuleException("NOT_FOUND", "Lot introuvable. / الدفعة غير موجودة.", 404);
                    if (c.ProductId != p.Id)
                        throw new RuleException("BATCH_MISMATCH", "Ce lot appartient à un autre article. / هذه الدفعة لبند آخر.");
                }
                // For packaged items, each item row stores the milli-converted request quantity
                // and stays unattached to any sale. Mixing with a lot, a single IMEI or a second
                // serial is refused before any row is built.
                if (request.Items.Count > 0)
                {
                    if (request.ContainerId is not null || request.ImeiSixteen is not null || request.Serial2 is not null)
                        throw new RuleException("SERIAL_MODE", "La colisation ne se mélange pas avec le lot ou l'IMEI. / الترقيم التسلسلي لا يختلط مع الدفعة أو IMEI.");
                    var colis = Rules.Milli(request.Quantity);
                    items = [.. request.Items.Select(it => new SerialNumber(Guid.NewGuid(), p.Id, request.WarehouseId,
                        Identifiers.Imei(it.ImeiSixteen), date, SerialRules.InStock, null, null, null, null, colis,
                        SerialRules.Clean(it.Serial2), CommandId: commandId))];
                    foreach (var it in request.Items)
                    {
                        var imei = Identifiers.Imei(it.ImeiSixteen);
                        await CheckImeiFreeAsync(tx, imei, null, false, ct);
                        if (SerialRules.Clean(it.Serial2) is { } s2) await CheckImeiFreeAsync(tx, s2, null, true, ct);
                    }
                }
                else if (request.ImeiSixteen is not null && request.Serials.Count == 0)
                {
                    // A single IMEI with no plain serials gives exactly one row, carrying the
                    // optional lot and a cleaned second serial. Both identifiers are checked
                    // first.
                    var imei = Identifiers.Imei(request.ImeiSixteen);
                    if (qty != 1e6m) throw new RuleException("IMEI_QTY", "Un IMEI, une unité. / IMEI واحد, وحدة واحدة.");
                    await CheckImeiFreeAsync(tx, imei, null, false, ct);
                    var s2 = SerialRules.Clean(request.Serial2);
                    if (s2 is not null) await CheckImeiFreeAsync(tx, s2, null, true, ct);
                    items = [new SerialNumber(Guid.NewGuid(), p.Id, request.WarehouseId, imei, date,
                        SerialRules.InStock, null, null, request.ContainerId, null, CommandId: commandId, Serial2: s2)];
                }
                else if (request.ContainerId is null && qty != 1e6m && request.Serials.Count == 0)
                {
                    // Unité sans numéro : pas une ligne par unité, une case, horodatée.
                    await tx.RecordSerialAdjustmentAsync(p.Id, qty, request.WarehouseId, request.Note, ct);
                    // This form writes one timestamped adjustment instead of serial rows and
                    // returns early with an empty list. Its audit therefore carries the
                    // invariant-culture quantity and the note in place of serial numbers.
                    audit = new NewAudit(scope.UserId, "serial.adjust", "product", p.Id.ToString(), null,
                        $"{p.Reference} {qty.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}",
                        string.IsNullOrWhiteSpace(request.Note) ? null : request.Note);
                    return ((IReadOnlyList<SerialNumber>)[], p.Id);
                }
                else
                {
                    // In the remaining form, the number of plain serials must equal qty, and the
                    // details show both values. One row per serial is then built and each cleaned
                    // serial is checked.
                    if (request.Serials.Count != qty)
                        throw new RuleException("SERIAL_COUNT", "Autant de numéros que d'unités. / عدد الأرقام يجب أن يساوي عدد الوحدات.",
                            details: [$"{p.Reference} : {request.Serials.Count} numéro(s) pour {qty}"]);
                    items = [.. request.Serials.Select(s => new SerialNumber(Guid.NewGuid(), p.Id, request.WarehouseId,
                        SerialRules.Clean(s), date, SerialRules.InStock, null, null, request.ContainerId, null, CommandId: commandId))];
                    foreach (var s in request.Serials)
                        await CheckImeiFreeAsync(tx, SerialRules.Clean(s), null, false, ct);
                }
                // This single insert serves the three stock-entry forms that build rows; the sale
                // path inserted its own rows above.
                await tx.InsertSerialNumbersAsync(items, ct);
            }
            // The audit records the product reference, the row count, and every stored serial
            // joined by spaces.
            audit = new NewAudit(scope.UserId, "serial.registered", "product", p.Id.ToString(), null,
                $"{p.Reference} +{items.Count}", $"{string.Join(' ', items.Select(x => x.Serial))}");
            return (items, p.Id);
        }, ct);

    // from Commerce.Documents.cs (built: SetSerialTrackingAsync over SetSerialTrackingInTxAsync of Commerce.PredicatesAndSerials.cs):234
    public Task<SerialProduct> SetSerialTrackingAsync(Scope scope, Guid commandId,
        SetSerialTracking request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.ArticlesManage, commandId, "serial.tracking.changed", request, async tx =>
        {
            await RequireSerialsAsync(tx, ct);
            if (request.WarrantyMonths is not null)
            {
                // Warranty months are accepted from 0 to 1200 inclusive, and only when tracking is
                // being enabled. A null warranty skips both checks and is stored as 0.
                if (request.WarrantyMonths < 0 || request.WarrantyMonths > 1200)
                    throw new RuleException("INVALID_WARRANTY", "Garantie invalide (0 à 1200 mois). / مدة الضمان غير صالحة.");
                if (!request.Enabled)
                    throw new RuleException("INVALID_WARRANTY", "La garantie ne s'applique qu'aux articles suivis.");
            }
            // The product is loaded with the true flag before any change, and a missing product
            // stops the command.
            var product = await tx.ProductAsync(request.ProductId, true, ct)
                ?? throw new RuleException("NOT_FOUND", "Article introuvable. / البند غير موجود.", 404);
            // Activé : marquage traçabilité et configuration dans la même transaction ;
            // désactivé : retrait de la configuration.
            if (request.Enabled)
            {
                // Enabling sets the product's tracking flag and saves the configuration in the
                // same transaction. Disabling only removes the configuration; the code here leaves
                // the flag untouched.
                await tx.EnsureTrackingFlagAsync(request.ProductId, ct); // 'SERIAL' comme 'BATCH'
                await tx.SaveSerialProductAsync(new SerialProduct(request.ProductId, true, request.WarrantyMonths ?? 0), ct);
            }
            else
                await tx.RemoveSerialProductAsync(request.ProductId, ct);
            // The result is built from the request rather than reread, so a disabled product still
            // reports its requested warranty, or 0.
            return (new SerialProduct(request.ProductId, request.Enabled, request.WarrantyMonths ?? 0), product.Id);
        }, ct);
}
