/*
 * Serves invoice balance and customer statement reads, customer tariff edits, the serial-numbered
 * devices on customer deliveries, and the superette deposit settings. Reads demand a permission
 * and then open a read transaction. Writes run inside ExecuteAsync with a permission, command id,
 * event name and request, and return a result with an entity id. For deliveries, devices are
 * chosen and checked against the lines, marked "Out" and stamped with the delivery, re-verified
 * against that stamp, and later returned to "InStock". Deposit settings carry a version, and each
 * save checks it, bumps it and rewrites the whole deposit list.
 */
using Evsaria.Core;
namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// The situation of an invoice: what remains due and when.
    /// </summary>
    public async Task<CustomerScheduleBalance> CustomerScheduleBalanceAsync(Scope scope, Guid saleId, DateOnly evaluationOn, CancellationToken ct = default)
    {
        // The permission is checked before any transaction is opened, so a caller without
        // SalesRead reaches no data.
        scope.Demand(Permission.SalesRead);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var sale = await tx.SaleAsync(saleId, false, ct) ?? throw new RuleException("NOT_FOUND", "Facture introuvable. / الفاتورة غير موجودة.", 404);
        // Adds up every payment recorded for the sale, in minor units. A sale with no payments
        // gives 0.
        var paid = (await tx.PaymentsAsync(saleId, ct)).Sum(p => p.AmountMinor);
        var schedule = await tx.CustomerScheduleAsync(saleId, ct);
        var credits = await tx.ActiveCustomerCreditsAsync(saleId, ct);
        // Active credits reach Balance as one total. For example, credits of 500 and 300 arrive as
        // 800.
        return CustomerScheduleRules.Balance(sale, paid, schedule, evaluationOn, credits.Sum(c => c.TotalMinor));
    }

    /// <summary>
    /// The statement of a customer account.
    /// </summary>
    public async Task<CustomerStatement> CustomerStatementAsync(Scope scope, Guid customerId, CancellationToken ct = default)
    {
        scope.Demand(Permission.SalesRead);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // An unknown customer fails with 404, and the statement is then read in the same
        // transaction.
        var customer = await tx.CustomerAsync(customerId, ct) ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
        return await ReadCustomerStatementAsync(tx, customer, ct);
    }

    /// <summary>
    /// Changes a customer's tariff. The walk-in customer is refused.
    /// </summary>
    public Task<Customer> EditCustomerTariffAsync(Scope scope, Guid commandId, EditCustomerTariff request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.CustomersWrite, commandId, "customer.tariff.updated", request, async tx =>
        {
            // The lock key is built from the customer id and taken before the read, so the version
            // read below is the one checked on update.
            await tx.LockAsync("customer-details:" + request.Id, ct);
            var customer = await tx.CustomerAsync(request.Id, ct) ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
            // The walk-in customer is refused before any change is built.
            if (WalkInRules.Is(customer)) throw WalkInRules.ReadOnly();
            var updated = CustomerTariffRules.Apply(customer, request);
            // The version that was read is passed as the expected version, so a row changed since
            // the read is not overwritten silently.
            await tx.UpdateCustomerDetailsAsync(updated, customer.Version, ct);
            // Crash window 1: after the change, before the audit entry's commit.
            _faults.Hit("after-customer-tariff");
            // ExecuteAsync receives the updated customer as the result and its id as the entity
            // id.
            return (updated, updated.Id);
        }, ct);

    private static RuleException DeliverySerialChanged() => new("DELIVERY_SERIAL_CHANGED", "Un appareil de ce bon a changé. Vérifiez ses numéros avant de continuer. Aucun changement enregistré. / تغير جهاز في هذا الوصل. تحقق من أرقامه قبل المتابعة. لم يسجل أي تغيير.", 409);
    private static RuleException DeliverySerialPath() => new("DELIVERY_SERIAL_PATH", "Ce document comporte des appareils identifiés. Ce parcours ne reprend pas encore leurs numéros. Aucun changement enregistré. / تحتوي هذه الوثيقة على أجهزة محددة. هذا المسار لا يعالج أرقامها بعد. لم يسجل أي تغيير.", 409);
    /// <summary>
    /// A null or empty Serials list counts as no serials.
    /// </summary>
    private static bool HasDeliverySerials(CustomerDelivery d) => d.Serials is not null && d.Serials.Count > 0;
    private static RuleException DeliverySerialReturnPath() => new("DELIVERY_SERIAL_RETURN_PATH", "Pour rendre ces appareils, créez un avoir avec remise en stock depuis leur facture et choisissez leurs numéros. / لإرجاع هذه الأجهزة، أنشئ إشعارا دائنا مع الإرجاع إلى المخزون من فاتورتها واختر أرقامها.", 409);
    /// <summary>
    /// True only when all of these hold: the sale is non-null and Posted, it is linked to this
    /// delivery and to the same customer, and it took serials at checkout. The device must also be
    /// Sold to that sale and match one identity listed on the delivery.
    /// </summary>
    private static bool DeliverySoldIdentity(SerialNumber s, CustomerDelivery d, Sale? sale)
        => sale is not null and { Status: "Posted" }
            && sale.CustomerDeliveryId == d.Id
            && sale.CustomerId == d.CustomerId
            && sale.SerialsAtCheckout
            && s.Status == "Sold"
            && s.SaleId == sale.Id
            && d.Serials.Any(x => SameDeliveryIdentity(s, x, d.Id));
    /// <summary>
    /// Only versions from 0 to int.MaxValue-1 are incremented; 4 becomes 5. A negative version or
    /// int.MaxValue throws VERSION_LIMIT instead of wrapping.
    /// </summary>
    private static int NextDeliverySerialVersion(int v)
        => v is >= 0 and < int.MaxValue ? v + 1 : throw new RuleException("VERSION_LIMIT", "Limite de version de cet appareil atteinte. / بلغ الجهاز حد النسخ.", 409);
    /// <summary>
    /// All six fields must match, including the delivery id and the version stamped when the device
    /// went out.
    /// </summary>
    private static bool SameDeliveryIdentity(SerialNumber s, DeliverySerial x, Guid delivery)
        => s.Id == x.SerialId && s.ProductId == x.ProductId && s.Serial == x.Serial && s.Serial2 == x.Serial2
            && s.DeliveryId == delivery && s.DeliveryVersion == x.Version;
    private async Task<IReadOnlyList<SerialNumber>> SelectDeliverySerialsAsync(IUnitOfWork tx, Scope scope, IReadOnlyList<CustomerDeliveryLine> lines, IReadOnlyList<SaleSerial> choices, CancellationToken ct)
    {
        // Lines whose product id is empty are rejected before any device is looked up.
        if (lines.Any(l => l.ProductId == Guid.Empty)) throw new RuleException("INVALID_REQUEST", "Un produit de cette ligne n'est plus au catalogue. / منتج هذا السطر لم يعد في الكاتالوج.", 422);
        // Quantities are summed per product, and the name comes from the first line or is "". For
        // example, lines of 2000 and 1000 milli for one product give Sold 3000.
        var need = lines.GroupBy(l => l.ProductId).Select(g => new { Id = g.Key, Sold = g.Sum(l => l.QuantityMilli), Name = g.Select(l => l.Name).FirstOrDefault() ?? "" });
        var req = need.ToDictionary(x => x.Id, x => x);
        // The keys of the map Singles returns for these products form the set used to size each
        // choice and to demand full choices below.
        var serialized = (await Singles(tx, [.. req.Keys], ct)).Keys.ToHashSet();
        var selected = new List<SerialNumber>();
        var used = new HashSet<Guid>();
        var chosen = new Dictionary<Guid, int>();
        foreach (var item in choices)
        {
            // Each choice must name a product that appears on the delivery lines.
            if (item.ProductId == Guid.Empty || !req.TryGetValue(item.ProductId, out var need0)) throw new RuleException("INVALID_REQUEST", "Un appareil choisi dépasse le bon de livraison. / تجاوز الجهاز المختار مذكرة التسليم.", 422);
            var one = ValueMovement.SaleSerialMilli(item.Serial, item.Serial2, serialized);
            // A choice without a SerialId is looked up as Guid.Empty.
            var s = await tx.SerialNumberAsync(item.SerialId ?? Guid.Empty, ct);
            // The device must exist, match the product and both serial strings, be InStock and
            // have no sale. used.Add fails when the same device is chosen twice.
            if (s is null || s.ProductId != item.ProductId || s.Serial != item.Serial || s.Serial2 != item.Serial2 || s.Status != "InStock" || s.SaleId is not null
                || !used.Add(s.Id)) throw new RuleException("SERIAL_UNAVAILABLE", "Un appareil choisi n'est plus en stock. / جهاز مختار لم يعد في المخزون.", 409);
            // Keeps a running total per product. With Sold 2000 and choices of 1000 each, the
            // third choice reaches 3000 and throws.
            var qty = chosen.GetValueOrDefault(item.ProductId) + one;
            chosen[item.ProductId] = qty;
            if (qty > need0.Sold) throw new RuleException("SERIAL_QUANTITY_MISMATCH", "Les appareils choisis dépassent la quantité livrée. / تجاوزت الأجهزة المختارة الكمية المسلمة.", 422);
            selected.Add(s);
        }
        // After all choices, each serialized product with a positive quantity must be covered
        // exactly, so choosing too few also fails. Products outside the serialized set are
        // skipped.
        foreach (var item in req.Values.Where(x => x.Sold > 0))
        {
            var qty = chosen.GetValueOrDefault(item.Id);
            if (!serialized.Contains(item.Id) || qty == item.Sold) continue;
            throw new RuleException("SERIAL_CHOICE_REQUIRED", $"Choisissez les appareils vendus pour «{ValueMovement.Norm(item.Name)}». / اختر الأجهزة المباعة.", 422);
        }
        return selected;
    }
    private async Task MarkDeliverySerialsAsync(IUnitOfWork tx, Scope scope, CustomerDelivery delivery, IReadOnlyList<SerialNumber> selected, CancellationToken ct)
    {
        // With nothing selected, nothing is saved and the stock check is skipped.
        if (selected.Count == 0) return;
        var at = _timeProvider.GetUtcNow();
        // Each device becomes Out and its sale fields are cleared. Its delivery id and number are
        // stamped, and DeliveryVersion and Version are both set to the next version. A Deliver
        // event with the delivery id in "D" format is appended; DeliveryOutDevicesAsync later
        // compares against it.
        await tx.SaveSerialNumbersAsync(selected.Select(s => s with {
            Status = "Out", SaleId = null, SaleNumber = null, Customer = delivery.CustomerName, SoldAt = null, WarrantyUntil = null,
            DeliveryId = delivery.Id, DeliveryNumber = delivery.Number, DeliveryVersion = NextDeliverySerialVersion(s.Version), Version = NextDeliverySerialVersion(s.Version),
            History = [.. s.History, SerialRules.Event("Deliver", scope.UserId, at, delivery.Id.ToString("D"))] }).ToArray(), ct);
        // The counts are read after the save in the same transaction.
        var counts = await tx.SerialCountsAsync(ct);
        // For each product, main stock is the balance minus the secondary warehouse quantity, or
        // minus 0 when warehouses are not ready. InStock devices not in the identity map are
        // converted to milli and must not exceed it. For example, 5 InStock with 2 mapped gives
        // 3000, which fails against a main stock of 2500.
        foreach (var pid in selected.Select(x => x.ProductId).Distinct()) { var map = await tx.WarehouseIdentityMapAsync(pid, ct); var secondary = await tx.WarehousesReadyAsync(ct) ? await tx.SecondaryWarehouseQuantityAsync(pid, ct) : 0L; var main = (await tx.StockBalanceAsync(pid, ct)).QuantityMilli - secondary; if ((counts.GetValueOrDefault((pid, "InStock")) - map.Serials.Count) * 1000L > main) throw new RuleException("SERIAL_STOCK_INCONSISTENT", "La répartition des appareils ne correspond pas au stock principal. Aucun changement enregistré. / توزيع الأجهزة لا يطابق مخزون المستودع الرئيسي. لم يسجل أي تغيير.", 409); }
        _faults.Hit("after-delivery-serials-out");
    }
    private async Task<IReadOnlyList<SerialNumber>> DeliveryOutDevicesAsync(IUnitOfWork tx, CustomerDelivery delivery, CancellationToken ct)
    {
        var rows = new List<SerialNumber>();
        // A null Serials list is treated as empty.
        foreach (var x in delivery.Serials ?? [])
        {
            var s = await tx.SerialNumberAsync(x.SerialId, ct);
            // Each listed device must still match its stamped identity, be Out and have no sale.
            // Otherwise DELIVERY_SERIAL_CHANGED is thrown.
            if (s is null || !SameDeliveryIdentity(s, x, delivery.Id) || s.Status != "Out" || s.SaleId is not null) throw DeliverySerialChanged();
            // The last history event picks the proof. Deliver requires this delivery id and an
            // unchanged version, and CancelDeliveryInvoice uses CancelledInvoiceOutProofAsync. Any
            // other event, or no history, uses DeliveryReturnOutProofAsync.
            var n = s.History.LastOrDefault();
            if (n?.Action == "Deliver")
            { if (n.Detail != delivery.Id.ToString("D") || s.Version != x.Version) throw DeliverySerialChanged(); }
            else if (n?.Action == "CancelDeliveryInvoice")
            { if (!await CancelledInvoiceOutProofAsync(tx, s, delivery, x, ct)) throw DeliverySerialChanged(); }
            else if (!await DeliveryReturnOutProofAsync(tx, s, delivery, x, ct)) throw DeliverySerialChanged();
            rows.Add(s);
        }
        return rows;
    }
    private async Task CancelDeliverySerialsAsync(IUnitOfWork tx, Scope scope, CustomerDelivery delivery, CancellationToken ct)
    {
        // A delivery without serials needs no restore.
        if (!HasDeliverySerials(delivery)) return;
        // Every device is verified before anything is saved, so one changed device stops the whole
        // restore. Devices go back to InStock with customer, sale and delivery fields cleared, the
        // version bumped and a CancelDelivery event added.
        var rows = (await DeliveryOutDevicesAsync(tx, delivery, ct)).Select(s => s with {
            Status = "InStock", SaleId = null, SaleNumber = null, Customer = null, SoldAt = null, WarrantyUntil = null,
            DeliveryId = null, DeliveryNumber = null, DeliveryVersion = null, Version = NextDeliverySerialVersion(s.Version),
            History = [.. s.History, SerialRules.Event("CancelDelivery", scope.UserId, _timeProvider.GetUtcNow(), delivery.Id.ToString("D"))] }).ToArray();
        await tx.SaveSerialNumbersAsync(rows, ct);
        _faults.Hit("after-delivery-serials-restored");
    }
    /// <summary>
    /// True only when the delivery has serials and the order has at least one invoice linked to it
    /// or unlinked. Every such invoice must be Cancelled and linked to this delivery, and the
    /// delivery must have no recap link.
    /// </summary>
    private static async Task<bool> CancelledIdentifiedInvoicesAsync(IUnitOfWork tx, CustomerDelivery d, CancellationToken ct)
    {
        if (!HasDeliverySerials(d)) return false;
        var invoices = (await tx.CustomerOrderInvoicesAsync(d.OrderId, ct)).Where(s => s.CustomerDeliveryId == d.Id || s.CustomerDeliveryId is null).ToArray();
        if (invoices.Length == 0 || invoices.Any(s => s.Status != "Cancelled" || s.CustomerDeliveryId is null)) return false;
        return !(await tx.RecapDeliveryLinksAsync(new[] { d.OrderId }, ct)).ContainsKey(d.Id);
    }
    private static async Task<IReadOnlyList<CaisseDeposit>> CaisseDepositsAsync(IUnitOfWork tx, SuperetteSettings? settings, CancellationToken ct)
    {
        var list = new List<CaisseDeposit>();
        foreach (var d in settings?.Deposits ?? [])
        {
            if (!d.Active) continue;
            var p = await tx.ProductAsync(d.ProductId, false, ct);
            if (p is null || p.Archived || !DepositRules.IsDeposit(p)) continue;
            list.Add(new CaisseDeposit(p.Id, p.Name, d.NameAr, p.PriceMinor, p.Version, d.ProductIds));
        }
        return list;
    }
    public async Task<DepositsView> DepositsAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.ProductsRead);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // When the superette is not ready, the view reports not ready, with version 0 and no
        // deposits.
        if (!await tx.SuperetteReadyAsync(ct)) return new DepositsView(false, 0, []);
        var settings = await tx.SuperetteSettingsAsync(ct);
        var version = settings.Version;
        var views = await ViewsAsync(tx, settings, ct);
        return new DepositsView(true, version, views);
    }
    /// <summary>
    /// Inactive deposits are listed too, but a deposit whose reference product is missing is
    /// skipped. Bearing names include only the products found, so names can be shorter than
    /// ProductIds. A deposit shows as active only if it is active and its product is not archived.
    /// </summary>
    private static async Task<IReadOnlyList<DepositView>> ViewsAsync(IUnitOfWork tx, SuperetteSettings s, CancellationToken ct)
    {
        var result = new List<DepositView>();
        foreach (var d in s.Deposits ?? [])
        {
            var p = await tx.ProductAsync(d.ProductId, false, ct);
            if (p is null) continue;
            var names = new List<string>();
            foreach (var id in d.ProductIds) { var q = await tx.ProductAsync(id, false, ct); if (q is not null) names.Add(q.Name); }
            result.Add(new DepositView(p.Id, p.Reference, p.Name, d.NameAr, p.PriceMinor, p.Version, d.Active && !p.Archived, d.ProductIds, names));
        }
        return result;
    }
    /// <summary>
    /// Creates or redefines a deposit: its reference article and its bearing articles.
    /// Concurrency token: the settings version.
    /// </summary>
    public Task<DepositsView> SaveDepositAsync(Scope scope, Guid commandId, SaveDeposit request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.ProductsWrite, commandId, "deposit.saved", request, async tx =>
        {
            RequireSuperette(await tx.SuperetteReadyAsync(ct));
            // The settings are read under this lock, and the version is then compared with the one
            // the client loaded. A mismatch gives 409.
            await tx.LockAsync("superette-settings", ct);
            var s = await tx.SuperetteSettingsAsync(ct);
            if (s.Version != request.ExpectedVersion)
                throw new RuleException("VERSION_CONFLICT", "Les consignes ont été modifiées entre-temps. Rechargez la page. / عُدّلت الرهون في الأثناء. أعد تحميل الصفحة.", 409);
            var name = Rules.Text(request.Name, "Désignation de la consigne", 120);
            // A blank Arabic name is stored as null, while a filled one is validated like the
            // French name, up to 120 characters.
            var nameAr = string.IsNullOrWhiteSpace(request.NameAr) ? null : Rules.Text(request.NameAr, "Désignation en arabe", 120);
            Rules.Money(request.AmountMinor);
            // Rules.Money runs first, and zero is then refused explicitly.
            if (request.AmountMinor == 0) throw new RuleException("INVALID_MONEY", "Montant de la consigne : supérieur à 0. / مبلغ رهن: أكبر من 0.", 422);
            // A null list becomes empty and duplicates are removed before the 500 cap is applied.
            var ids = (request.ProductIds ?? []).Distinct().ToArray();
            if (ids.Length > 500) throw new RuleException("INVALID_REQUEST", "500 articles au plus par consigne. / 500 مادة على الأكثر لكل ضمان عبوة.", 422);
            // Each bearing article must exist and must not itself be a deposit article, so
            // deposits never chain.
            foreach (var id in ids)
            { var p = await tx.ProductAsync(id, false, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404); if (DepositRules.IsDeposit(p)) throw new RuleException("INVALID_REQUEST", "Une consigne ne peut pas entraîner une autre consigne. / رهن لا يمكن أن يستتبع ضمانا آخر.", 422); }
            var types = (s.Deposits ?? []).ToList();
            var at = _timeProvider.GetUtcNow();
            Product article;
            if (request.ProductId is { } pid)
            {
                // An edit needs the deposit in the settings and its reference product in the
                // catalogue.
                var index = types.FindIndex(x => x.ProductId == pid);
                if (index < 0) throw new RuleException("NOT_FOUND", "Consigne introuvable. / رهن غير موجود.", 404);
                var current = await tx.ProductAsync(pid, true, ct) ?? throw new RuleException("NOT_FOUND", "Consigne introuvable. / رهن غير موجود.", 404);
                // The reference article and its price, which sales bill.
                article = current with { Name = name, PriceMinor = request.AmountMinor, CostMinor = request.AmountMinor, Version = current.Version + 1 };
                // The article is written only if name, price or cost changed. Otherwise the
                // current article is kept with its own version.
                if (article != current with { Version = current.Version + 1 }) await tx.UpdateProductAsync(article, current.Version, ct);
                else article = current;
                types[index] = types[index] with { NameAr = nameAr, ProductIds = ids, Active = request.Active };
            }
            else
            {
                // The cap of 20 counts only active types and is checked before adding. With 20
                // active, even an inactive new deposit is refused.
                if (types.Count(x => x.Active) >= 20) throw new RuleException("INVALID_REQUEST", "20 types de consigne au plus. / 20 نوعا من الرهون على الأكثر.", 422);
                // The reference is "CONS-" followed by six uppercase hex characters from a
                // separate new Guid. Price and cost both equal the amount, in the "Consignes"
                // classification.
                article = new Product(Guid.NewGuid(), "CONS-" + Guid.NewGuid().ToString("N")[..6].ToUpperInvariant(), name, "unité",
                    false, request.AmountMinor, request.AmountMinor, 0, 1, [],
                    new ProductClassification("Consignes", null, null, null), null, null, false, null, null, null, null, null);
                await tx.AddProductAsync(article, ct);
                types.Add(new DepositType(article.Id, ids, nameAr, request.Active));
            }
            // An article carries at most one deposit: taking it from the previous one.
            types = [.. types.Select(x => x.ProductId != article.Id ? x with { ProductIds = [.. x.ProductIds.Where(id => !ids.Contains(id))] } : x)];
            // The settings version goes up by one and is saved against the version read, after the
            // bearing ids are stripped from the other deposits.
            var next = s with { Version = s.Version + 1, UpdatedAt = at, UpdatedBy = scope.UserId, Deposits = types.ToArray() };
            await tx.SaveSuperetteSettingsAsync(next, s.Version, ct);
            // The returned view is rebuilt from the saved settings in the same transaction,
            // together with the reference article's id.
            var views = await ViewsAsync(tx, next, ct);
            return (new DepositsView(true, next.Version, views), article.Id);
        }, ct);
}
