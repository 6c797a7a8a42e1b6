/*
 * Manages per-device serial numbers (IMEI 1 with an optional IMEI 2 stored on the same record)
 * through three paths: registering received units into stock, marking serials sold against a
 * posted sale, and setting an IMEI 2 afterwards. Each path takes the global "serials:imei" lock
 * before its IMEI uniqueness checks, so concurrent paths cannot claim the same IMEI. Records carry
 * a Version that each change increments and that callers compare against, and an append-only
 * History of events. Validation runs first and every change is built in memory, then written with
 * SaveSerialNumbersAsync followed by warehouse or sale links.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    // Un IMEI / numéro = un seul téléphone.

    // Réception : les numéros arrivent AVEC la marchandise. Ils n'existent qu'en stock d'abord ;
    // la sortie passe par la vente, la livraison ou une sortie de stock — jamais en silence.

    /// <summary>Enregistre en stock les numéros (et leurs IMEI 2) d'un article reçu.</summary>
    private async Task<IReadOnlyList<SerialNumber>> RegisterSerialsInTxAsync(IUnitOfWork tx, Scope scope, RegisterSerials request, CancellationToken ct)
    {
        // Serials are normalised by SerialRules.Batch before any check, so later duplicate and
        // existence tests compare normalised values.
        await RequireSerialsAsync(tx, ct);
        var items = SerialRules.Batch(request.Serials);
        var origin = SerialRules.Origin(request.Origin);
        // Les IMEI 2 vont par position, ligne à ligne.
        if (request.Serials2 is { Count: > 0 } moreSecond && moreSecond.Count > items.Count)
        {
            // IMEI 2 values pair with serials by index, so more of them than serials would leave
            // some without a phone; fewer is allowed and the missing ones become null.
            throw new RuleException("INVALID_LINES",
                "Plus d’IMEI 2 que de numéros. / عدد IMEI 2 أكبر من عدد الأرقام.", 422);
        }
        var secondaries = items
            .Select((n, i) => SerialRules.Imei2(request.Serials2 is not null && i < request.Serials2.Count ? request.Serials2[i] : null, n))
            .ToArray();
        // Checks primaries and IMEI 2 values together as one pool, so a phone's IMEI 2 equal to
        // another line's serial is also rejected.
        var repeated = items.Concat(secondaries.OfType<string>()).GroupBy(x => x).FirstOrDefault(g => g.Count() > 1);
        if (repeated is not null)
        {
            throw new RuleException("DUPLICATE_SERIAL",
                $"Le numéro {repeated.Key} est saisi deux fois. / الرقم {repeated.Key} مدخل مرتين.", 422);
        }

        // The global IMEI lock comes before the per-product lock.
        await tx.LockAsync("serials:imei", ct);
        await tx.LockAsync($"serials:{request.ProductId}", ct);
        var product = await tx.ProductAsync(request.ProductId, true, ct)
            ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        if (product.Archived)
        {
            throw new RuleException("PRODUCT_ARCHIVED",
                "Réactivez l’article avant d’enregistrer ses numéros. / أعد تفعيل المادة قبل تسجيل أرقامها.", 409);
        }
        // Guid.Empty is treated the same as no warehouse, meaning the unlocated stock.
        if (request.WarehouseId is { } warehouseToReceive && warehouseToReceive != Guid.Empty)
        {
            await ActiveWarehouseAsync(tx, warehouseToReceive, "Dépôt", ct);
        }
        if ((await tx.SerialProductAsync(product.Id, ct))?.Enabled != true)
        {
            throw new RuleException("SERIAL_TRACKING_OFF",
                "Activez d’abord le suivi par numéro de série pour cet article. / فعّل أولا المتابعة بالرقم التسلسلي لهذه المادة.", 409);
        }
        var locations = await tx.WarehouseIdentityMapAsync(product.Id, ct);
        // Secondary warehouse stock only counts when warehouses are ready; otherwise it is 0 and
        // all stock counts as unlocated.
        var secondaryUnits = await tx.WarehousesReadyAsync(ct) ? await tx.SecondaryWarehouseQuantityAsync(product.Id, ct) : 0;
        // Du stock dans un dépôt secondaire exige que l'emplacement des numéros soit établi.
        if (secondaryUnits > 0 && !locations.Established)
        {
            throw StockLocationRequired();
        }
        // Quantities are held in thousandths, so 2500 milli-units give 2 whole units. Without a
        // warehouse, secondary-warehouse units are subtracted so only unlocated stock is counted.
        var units = (int)((request.WarehouseId is { } received && received != Guid.Empty
            ? await tx.WarehouseQuantityAsync(received, product.Id, ct)
            : (await tx.StockBalanceAsync(product.Id, ct)).QuantityMilli - secondaryUnits) / 1000);
        // Without a warehouse, the product's in-stock serial count minus those with a warehouse
        // location gives the unlocated serials, matching the unit count above.
        var haveSerials = request.WarehouseId is { } receivedWarehouse && receivedWarehouse != Guid.Empty
            ? locations.Serials.Count(x => x.WarehouseId == receivedWarehouse)
            : (await tx.SerialCountsAsync(ct)).GetValueOrDefault((product.Id, "InStock"))
              - locations.Serials.Count;
        // Serials may not outnumber physical units. Example: 5 units with 3 serials already
        // registered allows 2 more; sending 3 fails and the message reports 2 units without a
        // number.
        if (haveSerials + items.Count > units)
        {
            throw new RuleException("NOT_ENOUGH_STOCK",
                $"{product.Reference} : {Math.Max(0, units - haveSerials)} unité(s) en stock sans numéro. Réceptionnez d’abord la marchandise. / {product.Reference}: {Math.Max(0, units - haveSerials)} وحدة في المخزون بدون رقم. استلم السلعة أولا.", 409);
        }
        // Boucle SÉQUENTIELLE, volontairement : une seule transaction.
        foreach (var n in items)
        {
            // Uniqueness here is per product: the same number under another product is not caught
            // by this lookup.
            if (await tx.SerialByNumberAsync(product.Id, n, ct) is not null)
            {
                throw new RuleException("DUPLICATE_SERIAL",
                    $"Le numéro {n} existe déjà pour {product.Reference}. / الرقم {n} موجود مسبقا لـ {product.Reference}.", 409);
            }
        }
        for (var i = 0; i < items.Count; i++)
        {
            // Un IMEI valide doit aussi être libre ; l'IMEI 2 toujours.
            if (SerialRules.ImeiOk(items[i]))
            {
                // Primary serials are only checked against other IMEIs when they pass ImeiOk;
                // other serial formats skip this check, while IMEI 2 values are always checked.
                await CheckImeiFreeAsync(tx, items[i], null, false, ct);
            }
            if (secondaries[i] is { } second)
            {
                await CheckImeiFreeAsync(tx, second, null, true, ct);
            }
        }
        // All records of the batch share one timestamp. Each starts InStock at Version 1 with a
        // single Register event whose note appends the IMEI 2 when present.
        var at = _timeProvider.GetUtcNow();
        // Les deux IMEI sont DANS le numéro.
        var created = items
            .Select((n, i) => new SerialNumber(Guid.NewGuid(), product.Id, n, "InStock", at, origin,
                null, null, null, null, null, 1,
                new[] { SerialRules.Event("Register", scope.UserId, at, origin + (secondaries[i] is null ? "" : " · IMEI 2 " + secondaries[i])) },
                Serial2: secondaries[i]))
            .ToArray();
        // Warehouse links are written after the serials are saved, one per created record, and
        // only when a receiving warehouse was given.
        await tx.SaveSerialNumbersAsync(created, ct);
        if (request.WarehouseId is { } receivedId && receivedId != Guid.Empty)
        {
            foreach (var serial in created)
            {
                await tx.SetWarehouseSerialAsync(product.Id, serial.Id, receivedId, ct);
            }
        }
        return created;
    }

    /// <summary>Rattachement d'un article sérialisé à une vente, ligne déjà incorporée.</summary>
    public Task<SerialSale> AttachSaleSerialsAsync(Scope scope, Guid commandId, AttachSaleSerials request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.SalesCreate, commandId, "serial.sold", request, async tx =>
            (await AttachSaleSerialsInTxAsync(tx, scope, request, ct), request.SaleId), ct);

    /// <summary>
    /// Marks the requested serials as sold on a posted sale and returns the sale's remaining lines
    /// and attached serials; nothing is saved until every requested serial has passed validation.
    /// </summary>
    private async Task<SerialSale> AttachSaleSerialsInTxAsync(IUnitOfWork tx, Scope scope, AttachSaleSerials request, CancellationToken ct)
    {
        await RequireSerialsAsync(tx, ct);
        if (request is null || request.SaleId == Guid.Empty)
        {
            throw new RuleException("INVALID_ID", "Vente requise. / البيع مطلوب.", 422);
        }
        // At most 500 serials per call; a null entry fails the whole request.
        if (request.Serials is null || request.Serials.Count is < 1 or > 500 || request.Serials.Any(x => x is null))
        {
            throw new RuleException("INVALID_LINES", "Numéros de série requis. / الأرقام التسلسلية مطلوبة.", 422);
        }
        // Locks per sale so two attachments to the same sale cannot both pass the
        // sold-versus-attached count below.
        await tx.LockAsync($"serials:sale:{request.SaleId}", ct);
        var sale = await tx.SaleAsync(request.SaleId, false, ct) ?? throw new RuleException("NOT_FOUND", "Vente introuvable. / البيع غير موجود.", 404);
        if (sale.Status != "Posted")
        {
            throw new RuleException("SALE_CLOSED",
                "Vente annulée : aucun numéro ne peut y être rattaché. / البيع ملغى: لا يمكن ربط أي رقم به.", 409);
        }
        var lines = await tx.SalesToCompleteAsync(sale.Id, ct);
        // Le numéro choisi porte sa version « vue à la sélection ». Sans cela, un appareil
        // modifié entre la sélection et le clic serait vendu comme si de rien n'était.
        if (request.Serials.Any(x => x.SerialId.HasValue != x.ExpectedVersion.HasValue || x.SerialId == Guid.Empty || x.ExpectedVersion < 0))
        {
            // A selection must carry both SerialId and ExpectedVersion or neither; entries with
            // neither are typed-in serials with no version to compare.
            throw new RuleException("INVALID_SERIAL_SELECTION", "Sélection d’appareil invalide. / اختيار الجهاز غير صالح.", 409);
        }
        if (request.Serials.Where(x => x.SerialId is not null).GroupBy(x => x.SerialId!.Value).Any(x => x.Count() > 1))
        {
            throw new RuleException("DUPLICATE_SERIAL", "Un appareil est choisi deux fois. / اختير جهاز مرتين.", 409);
        }
        // Un numéro n'est saisi qu'une fois par article.
        var wanted = request.Serials.Select(x => (x.ProductId, Serial: SerialRules.Normalize(x.Serial))).ToArray();
        // Duplicates are per product: the same normalised serial under two different products
        // passes this check.
        if (wanted.Distinct().Count() != wanted.Length)
        {
            throw new RuleException("DUPLICATE_SERIAL", "Un numéro est saisi deux fois. / أحد الأرقام مُدخل مرتين.", 422);
        }
        // Les IMEI 2 saisis ici. La normalisation est la MÊME qu'à l'inscription.
        var second = request.Serials.Select(x => (x.ProductId,
            Serial: SerialRules.Normalize(x.Serial),
            Serial2: SerialRules.Imei2(x.Serial2, SerialRules.Normalize(x.Serial)))).ToArray();
        // Les IMEI 2 se garent dans leur numéro : le même contrôle vaut pour eux.
        var allImeis = second.Select(x => x.Serial).Concat(second.Select(x => x.Serial2).OfType<string>()).ToArray();
        // The IMEI pool check runs only when some IMEI 2 was entered and it ignores product,
        // catching an IMEI 2 that repeats any entered serial or another IMEI 2.
        if (second.Any(x => x.Serial2 is not null) && allImeis.Distinct().Count() != allImeis.Length)
        {
            throw new RuleException("DUPLICATE_SERIAL", "Un IMEI est saisi deux fois. / أحد أرقام IMEI مُدخل مرتين.", 422);
        }
        await tx.LockAsync("serials:imei", ct);
        var at = _timeProvider.GetUtcNow();
        var changed = new List<SerialNumber>();
        foreach (var group in wanted.GroupBy(x => x.ProductId))
        {
            var line = lines.FirstOrDefault(l => l.ProductId == group.Key)
                ?? throw new RuleException("NOT_IN_SALE",
                    "Cet article n’est pas suivi par numéro de série dans cette vente. / هذه المادة غير متابعة بالرقم التسلسلي في هذا البيع.", 409);
            // Example: 3 sold, 1 already attached, 3 requested gives 4 > 3 and the request fails.
            if (line.Attached + group.Count() > line.Sold)
            {
                throw new RuleException("TOO_MANY_SERIALS",
                    $"{line.Reference} : {line.Sold} vendu(s), {line.Attached} numéro(s) déjà indiqué(s). / {line.Reference}: {line.Sold} مباعة، {line.Attached} رقم مُدخل مسبقا.", 409);
            }
            // WarrantyMonths feeds AddMonths below; 0 or a missing tracking record gives no
            // warranty end date.
            var days = (await tx.SerialProductAsync(group.Key, ct))?.WarrantyMonths ?? 0;
            // La date locale (UTC+1), pas l'UTC brut.
            var sold = DateOnly.FromDateTime(sale.PostedAt.UtcDateTime.AddHours(1));
            // The posted time is shifted one hour before taking the date, so a sale at 23:30 UTC
            // falls on the next day. With 12 warranty months, a sale dated 10 March runs until 10
            // March of the next year.
            DateOnly? until = days > 0 ? sold.AddMonths(days) : null;
            foreach (var (_, serial) in group)
            {
                // Un IMEI fonctionne dans les deux sens : saisi sur la boîte quand le record
                // porte l'autre comme IMEI 1.
                var existing = await tx.SerialByNumberAsync(group.Key, serial, ct);
                var im2 = second.First(x => x.ProductId == group.Key && x.Serial == serial).Serial2;
                SerialNumber? byImei2 = null;
                // Only when the number is unknown as a primary and passes ImeiOk is it looked up
                // as the IMEI 2 of a record of the same product.
                if (existing is null && SerialRules.ImeiOk(serial))
                {
                    byImei2 = (await tx.SerialImeiOwnersAsync(serial, ct)).FirstOrDefault(o => o.ProductId == group.Key && o.Serial2 == serial);
                }
                if (byImei2 is not null)
                {
                    existing = byImei2;
                    // Un IMEI 2 identique à l'IMEI 1 de ce téléphone n'apporte rien à garder.
                    if (im2 == existing.Serial)
                    {
                        // If the box's other IMEI is the record's IMEI 1, it is dropped rather
                        // than stored as IMEI 2.
                        im2 = null;
                    }
                    // Ce téléphone déjà saisi sous son IMEI 1 dans la même vente est le même
                    // appareil saisi deux fois.
                    if (changed.Any(c => c.Id == existing.Id) || wanted.Any(w => w.ProductId == group.Key && w.Serial == existing.Serial))
                    {
                        // The phone is a duplicate if it was already processed in this call or its
                        // IMEI 1 is also in the request.
                        throw new RuleException("DUPLICATE_SERIAL",
                            $"Le téléphone {existing.Serial} est saisi deux fois (IMEI 1 et IMEI 2 {serial}). / الهاتف {existing.Serial} مُدخل مرتين (IMEI 1 و IMEI 2 {serial}).", 422);
                    }
                }
                // Matches on the normalised form, the same key used to build the wanted groups.
                var selected = request.Serials.First(x => x.ProductId == group.Key && SerialRules.Normalize(x.Serial) == serial);
                // A selected device must still resolve to the same record at the same version; a
                // record found through its IMEI 2 counts as resolved.
                if (selected.SerialId is { } selectedId
                    && (existing is null || existing.Id != selectedId || existing.Version != selected.ExpectedVersion))
                {
                    throw new RuleException("SERIAL_CHANGED",
                        "Cet appareil a changé depuis sa sélection. Revenez au panier et choisissez de nouveau son numéro. Rien n’est encaissé. / تغير هذا الجهاز منذ اختياره. عد إلى السلة واختر رقمه من جديد. لم يتم تحصيل شيء.", 409);
                }
                if (existing is null)
                {
                    if (SerialRules.ImeiOk(serial))
                    {
                        await CheckImeiFreeAsync(tx, serial, null, false, ct);
                    }
                    // An unknown serial is created at sale time with Version 0, so the sale update
                    // below leaves it at Version 1 like a received serial.
                    existing = new SerialNumber(
                        Guid.NewGuid(), group.Key, serial, "InStock", at, "Enregistré à la vente",
                        null, null, null, null, null, 0,
                        new[] { SerialRules.Event("Register", scope.UserId, at, "Enregistré à la vente " + sale.Number) });
                }
                else if (existing.Status != "InStock")
                {
                    throw new RuleException("SERIAL_NOT_AVAILABLE",
                        $"Le numéro {existing.Serial} n’est pas en stock ({(existing.Status == "Sold" ? "déjà vendu, " + existing.SaleNumber : "sorti du stock")}). / الرقم {serial} ليس في المخزون ({(existing.Status == "Sold" ? "مباع مسبقا، " + existing.SaleNumber : "خرج من المخزون")}).", 409);
                }
                // A stored IMEI 2 is never overwritten here; a matching one is kept as is, a
                // different one fails, and an empty slot is filled after a uniqueness check that
                // excludes this record.
                if (im2 is not null)
                {
                    if (existing.Serial2 is { } stored && stored != im2)
                    {
                        throw new RuleException("IMEI2_MISMATCH",
                            $"IMEI 2 {im2} : cet appareil ({serial}) a déjà l’IMEI 2 {stored}. Vérifiez le téléphone (*#06#). / IMEI 2 {im2}: هذا الجهاز ({serial}) له IMEI 2 {stored}. تحقق من الهاتف (*#06#).", 409);
                    }
                    if (existing.Serial2 is null)
                    {
                        await CheckImeiFreeAsync(tx, im2, existing.Id, true, ct);
                        existing = existing with { Serial2 = im2 };
                    }
                }
                // The Sold copy records the sale, customer, posting time and warranty end, bumps
                // Version and appends a Sell event.
                changed.Add(existing with
                {
                    Status = "Sold", SaleId = sale.Id, SaleNumber = sale.Number, Customer = sale.CustomerName,
                    SoldAt = sale.PostedAt, WarrantyUntil = until, Version = existing.Version + 1,
                    History = existing.History.Append(SerialRules.Event("Sell", scope.UserId, at,
                        "Vente " + sale.Number + (sale.CustomerName is null ? "" : " · " + sale.CustomerName))).ToArray()
                });
            }
        }
        // All serials are saved in one call, then each is linked to the sale.
        await tx.SaveSerialNumbersAsync(changed, ct);
        foreach (var serial in changed)
        {
            await tx.LinkSaleSerialAsync(sale.Id, serial, at, ct);
        }
        // Lines and serials are reloaded after saving so the returned counts include this
        // attachment.
        return new SerialSale(sale.Id, sale.Number, sale.Status, await tx.SalesToCompleteAsync(sale.Id, ct), await tx.SaleSerialsAsync(sale.Id, ct));
    }

    /// <summary>Saisie de l'IMEI 2 après coup.</summary>
    public Task<SerialNumber> SetSerial2Async(Scope scope, Guid commandId, SetSerial2 request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.SalesCreate, commandId, "serial.imei2", request, async tx =>
        {
            // Sets, changes or clears a serial's IMEI 2 under optimistic version control.
            await RequireSerialsAsync(tx, ct);
            if (request is null || request.Id == Guid.Empty)
            {
                throw new RuleException("INVALID_ID", "Numéro requis. / الرقم مطلوب.", 422);
            }
            await tx.LockAsync("serials:imei", ct);
            var serial = await tx.SerialNumberAsync(request.Id, ct) ?? throw new RuleException("NOT_FOUND", "Numéro introuvable. / الرقم غير موجود.", 404);
            // The caller's ExpectedVersion must equal the stored Version; any intervening change
            // fails with a conflict.
            if (serial.Version != request.ExpectedVersion)
            {
                throw new RuleException("VERSION_CONFLICT", "Ce numéro a changé. Rechargez. / تغير هذا الرقم. أعد التحميل.", 409);
            }
            // Un numéro d'une livraison n'est corrigé que par SA livraison.
            if (serial.DeliveryId is not null)
            {
                throw DeliverySerialPath();
            }
            // Normalised against the serial's own IMEI 1; a null result means clearing the IMEI 2.
            var im2 = SerialRules.Imei2(request.Serial2, serial.Serial);
            // An unchanged value returns the record untouched, without a version bump, history
            // event or permission demand.
            if (im2 == serial.Serial2)
            {
                return (serial, serial.Id);
            }
            // Une fois saisi, l'IMEI 2 ne se modifie ou ne s'efface qu'avec le droit de
            // correction des numéros.
            if (serial.Serial2 is not null)
            {
                // Setting a first IMEI 2 needs only the sales permission; changing or clearing an
                // existing one also demands serial correction.
                scope.Demand(Permission.SerialsCorrect);
            }
            // The uniqueness check excludes this record, so it does not conflict with its own IMEI
            // 1.
            if (im2 is not null)
            {
                await CheckImeiFreeAsync(tx, im2, serial.Id, true, ct);
            }
            var at = _timeProvider.GetUtcNow();
            // The history note takes one of three forms: removal with the old value, first entry,
            // or old → new.
            var next = serial with
            {
                Serial2 = im2,
                Version = serial.Version + 1,
                History = serial.History.Append(SerialRules.Event("Imei2", scope.UserId, at,
                    im2 is null ? "IMEI 2 retiré (" + serial.Serial2 + ")"
                    : serial.Serial2 is null ? "IMEI 2 " + im2
                    : "IMEI 2 " + serial.Serial2 + " → " + im2)).ToArray()
            };
            await tx.SaveSerialNumbersAsync([next], ct);
            return (next, next.Id);
        }, ct);
}
