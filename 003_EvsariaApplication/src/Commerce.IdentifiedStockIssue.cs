/*
 * Posts a stock issue or inventory correction for one product inside a caller-supplied unit of
 * work. Before anything is written, it checks that the caller's view of the product version,
 * location quantity, serials and lots still matches storage. Writes go in a fixed order: the stock
 * document, then lots and serials, then the warehouse quantity and count document, then the stock
 * movement, with named fault points between the phases. The rest builds attempt-guard keys scoped
 * to the current dossier and poste, merges local PINs with injected shared PINs, and decides which
 * accounts may hold stock or discount PINs.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Inventaire ou sortie du dépôt avec enregistrement des numéros/lots réellement pris.
    /// قيد جرد أو إخراج المستودع مع الأرقام والحصص المسحوبة فعلاً.
    /// </summary>
    private async Task<StockDocument> IssueIdentifiedStockInTxAsync(IUnitOfWork tx, Scope scope, Guid documentId,
        StockIssueRequest request, string prefix, CancellationToken ct)
    {
        // Shape checks run before any store access. A null request or list, more than 500 entries,
        // or a null entry is rejected. Empty lists pass here and are judged later against the
        // tracking mode.
        if (request is null || request.Serials is null || request.Lots is null
            || request.Serials.Count > 500 || request.Lots.Count > 500
            || request.Serials.Any(s => s is null) || request.Lots.Any(l => l is null))
        {
            throw new RuleException("INVALID_REQUEST", "Sélections invalides. / الاختيارات غير صالحة.", 422);
        }
        StockRules.Review(request.ProductId, request.ExpectedProductVersion, request.ExpectedRevision);
        Rules.Quantity(request.QuantityMilli);
        StockRules.Count(request.ExpectedWarehouseMilli);
        var reason = prefix + Rules.Text(request.Reason, "Motif", max: 220);

        // The warehouse lock is taken before any stock is read, and only when the warehouse tables
        // exist.
        if (await tx.WarehousesReadyAsync(ct)) await tx.LockAsync("warehouses", ct);
        var product = await tx.ProductAsync(request.ProductId, true, ct)
            ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        var balance = await tx.StockBalanceAsync(product.Id, ct);
        StockRules.Match(product, balance, request.ExpectedProductVersion, request.ExpectedRevision);
        var (serialTracked, lotTracked) = await StockTrackingAsync(tx, product.Id, ct);
        var warehouse = request.WarehouseId;
        // Guid.Empty selects stock not held in any secondary warehouse. A non-empty id must name
        // an active warehouse.
        if (warehouse != Guid.Empty)
        {
            await RequireWarehousesAsync(tx, ct);
            await ActiveWarehouseAsync(tx, warehouse, "Dépôt", ct);
        }
        long secondary = await tx.WarehousesReadyAsync(ct) ? await tx.SecondaryWarehouseQuantityAsync(product.Id, ct) : 0L;
        var map = await tx.WarehouseIdentityMapAsync(product.Id, ct);
        if (product.Archived)
        {
            throw new RuleException("PRODUCT_ARCHIVED", "Réactivez cet article avant de corriger son stock. / أعد تفعيل هذه المادة قبل تصحيح مخزونها.", 409);
        }
        // For a serial- or lot-tracked product with stock in secondary warehouses, an established
        // identity map is required, since without it the location of each serial or lot is
        // unknown.
        if ((serialTracked || lotTracked) && secondary != 0 && !map.Established)
        {
            throw StockLocationRequired();
        }
        // Worked example for Guid.Empty: a balance of 12000 with 5000 in secondary warehouses
        // gives 7000 available. For a named warehouse, available is that warehouse's own quantity.
        long available = warehouse == Guid.Empty
            ? balance.QuantityMilli - secondary
            : await tx.WarehouseQuantityAsync(warehouse, product.Id, ct);
        // The caller must send the exact quantity it saw. Any difference means stock moved in
        // between, so the issue is refused rather than recomputed.
        if (available != request.ExpectedWarehouseMilli)
        {
            throw new RuleException("STOCK_CHANGED", "Le stock du dépôt a changé. Rouvrez la sortie. / تغير مخزون المستودع. افتح الإخراج من جديد.", 409);
        }
        if (request.QuantityMilli > available)
        {
            throw new RuleException("INSUFFICIENT_STOCK", "La sortie dépasse le stock du dépôt. / الإخراج يتجاوز مخزون المستودع.", 409);
        }
        var selected = new List<SerialNumber>();
        if (serialTracked)
        {
            // Serials count whole units of 1000 milli. A 3000 issue needs exactly three distinct
            // serial ids, while 2500 is always refused for a serial-tracked product.
            if (request.QuantityMilli % 1000 != 0 || request.Serials.Count != request.QuantityMilli / 1000
                || request.Serials.Select(s => s.Id).Distinct().Count() != request.Serials.Count)
            {
                throw StockIdentityRequired();
            }
            foreach (var choice in request.Serials)
            {
                var item = await tx.SerialNumberAsync(choice.Id, ct);
                // Each serial must belong to this product, be InStock, match the version the
                // caller saw, and sit in the chosen location. A serial missing from the map counts
                // as being at Guid.Empty.
                if (item is null || item.ProductId != product.Id || item.Status != "InStock"
                    || item.Version != choice.ExpectedVersion
                    || (map.Serials.FirstOrDefault(x => x.SerialId == item.Id)?.WarehouseId ?? Guid.Empty) != warehouse)
                {
                    throw new RuleException("STOCK_SERIAL_CHANGED", "Un appareil sélectionné a changé ou n’est plus en stock. / تغير جهاز مختار أو لم يعد في المخزون.", 409);
                }
                selected.Add(item);
            }
        }
        else if (request.Serials.Count > 0)
        {
            throw StockIdentityRequired();
        }

        var lotChanges = new List<(Lot Lot, long Quantity)>();
        var labels = new List<StockIssueLotLabel>();
        if (lotTracked)
        {
            // Every lot slice must be positive and at most 1,000,000,000, the slices must add up
            // to the issued quantity, and ids must be distinct. This means the null "no lot" slice
            // may appear at most once.
            if (request.Lots.Any(l => l.QuantityMilli <= 0 || l.QuantityMilli > 1_000_000_000)
                || request.Lots.Sum(l => l.QuantityMilli) != request.QuantityMilli
                || request.Lots.Select(l => l.Id).Distinct().Count() != request.Lots.Count)
            {
                throw StockIdentityRequired();
            }
            var lots = await tx.LotsAsync(product.Id, ct);
            foreach (var choice in request.Lots)
            {
                Rules.Quantity(choice.QuantityMilli);
                var lot = lots.FirstOrDefault(l => l.Id == choice.Id);
                // A null id stands for stock held by no lot: available minus what all lots hold at
                // this location. Example at Guid.Empty: available 7000, and lot A has 5000
                // remaining with 2000 mapped to warehouses. Lot A's share is then 3000 and the
                // no-lot share is 4000.
                long lotAvailable = choice.Id is null
                    ? available - lots.Sum(l => warehouse == Guid.Empty
                        ? l.RemainingMilli - map.Lots.Where(x => x.LotId == l.Id).Sum(x => x.QuantityMilli)
                        : map.Lots.Where(x => x.LotId == l.Id && x.WarehouseId == warehouse).Sum(x => x.QuantityMilli))
                    : lot is null ? -1 : warehouse == Guid.Empty
                        ? lot.RemainingMilli - map.Lots.Where(x => x.LotId == lot.Id).Sum(x => x.QuantityMilli)
                        : map.Lots.Where(x => x.LotId == lot.Id && x.WarehouseId == warehouse).Sum(x => x.QuantityMilli);
                // An unknown lot id yields -1, which always fails because slice quantities are
                // positive. Real lots must also match the version the caller saw.
                if (lotAvailable != choice.ExpectedAvailableMilli || choice.QuantityMilli > lotAvailable
                    || choice.Id is not null && lot?.Version != choice.Version)
                {
                    throw new RuleException("STOCK_LOT_CHANGED", "Un lot sélectionné a changé. Rouvrez la sortie. / تغيرت حصة مختارة. افتح الإخراج من جديد.", 409);
                }
                // Only real lots are written back. The no-lot slice appears only in the document
                // labels.
                if (lot is not null) lotChanges.Add((lot, choice.QuantityMilli));
                labels.Add(new StockIssueLotLabel(choice.Id, lot?.Number ?? "Sans lot / بدون حصة", lot?.ExpiryDate, choice.QuantityMilli));
            }
        }
        else if (request.Lots.Count > 0)
        {
            throw StockIdentityRequired();
        }

        var at = _timeProvider.GetUtcNow();
        // The identities record the serials taken, the lot labels and the location. It is tagged
        // "Inventory" only when the prefix is exactly the inventory prefix.
        var identities = new StockIssueIdentities(selected.Select(s =>
            new ReturnSerialOption(s.Id, s.Serial, s.Serial2, s.Version)).ToArray(), labels, warehouse,
            prefix == "Inventaire : " ? "Inventory" : null);
        var document = new StockDocument(documentId, "Issue", at, scope.UserId, scope.DeviceId, reason,
            new[] { StockRules.Line(product, balance, balance.QuantityMilli - request.QuantityMilli) }, null, null,
            identities);
        await tx.AddStockDocumentAsync(document, ct);
        _faults.Hit("after-identified-stock-document");
        foreach (var (lot, quantity) in lotChanges)
        {
            if (warehouse != Guid.Empty)
            {
                // In a named warehouse, the lot's mapped amount at that warehouse is reduced by
                // the slice taken.
                await tx.SetWarehouseLotAsync(product.Id, lot.Id, warehouse,
                    map.Lots.Where(x => x.LotId == lot.Id && x.WarehouseId == warehouse).Sum(x => x.QuantityMilli) - quantity, ct);
            }
            // Each lot is saved with its remaining quantity reduced, its version incremented and a
            // WriteOff event appended. A matching negative lot movement follows.
            await tx.SaveLotAsync(lot with
            {
                RemainingMilli = lot.RemainingMilli - quantity,
                Version = lot.Version + 1,
                History = lot.History.Append(new HrEvent("WriteOff", scope.UserId, at, reason)).ToArray(),
            }, ct);
            await tx.AddLotMovementAsync(new LotMovement(Guid.NewGuid(), lot.Id, product.Id, document.Id, "WriteOff", -quantity, at), ct);
        }
        foreach (var item in selected)
        {
            // Serials issued from a named warehouse are moved back to Guid.Empty in the map before
            // being marked Out.
            if (warehouse != Guid.Empty) await tx.SetWarehouseSerialAsync(product.Id, item.Id, Guid.Empty, ct);
        }
        if (selected.Count > 0)
        {
            await tx.SaveSerialNumbersAsync(selected.Select(s => s with
            {
                Status = "Out",
                Version = s.Version + 1,
                History = s.History.Append(SerialRules.Event("WriteOff", scope.UserId, at,
                    reason + " · Stock " + document.Id)).ToArray(),
            }).ToArray(), ct);
        }
        _faults.Hit("after-identified-stock-identities");
        if (warehouse != Guid.Empty)
        {
            // A named-warehouse issue also sets the new warehouse quantity and records a Count
            // document. It is numbered from the INV sequence for the year and shows before, after
            // and the negative difference.
            await tx.SetWarehouseQuantityAsync(warehouse, product.Id, available - request.QuantityMilli, ct);
            int year = AlgYear(at);
            long count = await tx.NextWarehouseNumberAsync("INV", year, ct);
            var number = WarehouseRules.Number("INV", year, count);
            await tx.AddWarehouseDocumentAsync(new WarehouseDocument(document.Id, number, "Count", at, scope.UserId,
                warehouse, warehouse, reason, new[]
                {
                    new WarehouseDocumentLine(product.Id, product.Reference, product.Name, product.Unit,
                        available, available - request.QuantityMilli, -request.QuantityMilli,
                        available - request.QuantityMilli),
                }), ct);
        }
        if (warehouse != Guid.Empty) tx.SkipWarehouseIdentityIssueLots(product.Id, document.Id, -request.QuantityMilli);
        // The movement kind is WarehouseCount for a named warehouse; otherwise it is LotWriteOff
        // for lot-tracked products and Issue for the rest. The quantity is always negative.
        await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), product.Id, document.Id,
            warehouse != Guid.Empty ? "WarehouseCount" : lotTracked ? "LotWriteOff" : "Issue",
            -request.QuantityMilli, at), ct);
        _faults.Hit("after-identified-stock-movement");
        return document;
    }

    /// <summary>(EN/AR) Attempt limit for a guard key: 10 for a device key, 30 for a user across devices, 5 otherwise.</summary>
    private static int GuardLimit(string key)
    {
        // Everything up to the first '|' is the dossier prefix and is dropped. Example:
        // "D|p|site|poste" leaves "p|site|poste", so the limit is 10. A key with no '|' is read
        // whole, since IndexOf returns -1.
        var operation = key[(key.IndexOf('|') + 1)..];
        if (operation.StartsWith("p|", StringComparison.Ordinal)) return 10;
        if (operation.StartsWith("g|", StringComparison.Ordinal)) return 30;
        return 5;
    }

    private static string[] GuardKeys(Scope s)
    {
        var keys = GuardKeysCore(s);
        // Prefixing the dossier keeps attempt counters of different dossiers apart, and GuardLimit
        // strips this prefix again.
        var prefix = DossierContext.Current + "|";
        return keys.Select(k => prefix + k).ToArray();
    }

    private static string[] GuardKeysCore(Scope s)
    {
        var poste = CurrentPoste.Value;
        // When the poste is missing, empty or longer than 64 characters, only user-level keys are
        // produced and no per-poste key exists.
        if (poste is null || poste.Length == 0 || poste.Length > 64)
            return [$"u|{s.SiteId:N}|{s.UserId:N}", $"g|{s.SiteId:N}|{s.UserId:N}"];
        return
        [
            $"u|{s.SiteId:N}|{s.UserId:N}|{poste}",
            $"p|{s.SiteId:N}|{poste}", $"g|{s.SiteId:N}|{s.UserId:N}",
        ];
    }

    /// <summary>(EN/AR) Manager PINs shared across dossiers. The server injects this; when null, only this dossier's PINs are used.</summary>
    public static Func<CancellationToken, Task<IReadOnlyList<(Guid Id, string Name, DateTimeOffset SetAt)>>>? CommonPins { get; set; }
    /// <summary>(EN/AR) Filter applied to this dossier's own PINs. The server injects it; when null, every local PIN is kept.</summary>
    public static Func<CancellationToken, Task<Func<Guid, bool>>>? PinAllowed { get; set; }

    private static async Task<(IReadOnlyList<PinEntry> Pins, bool PerDossier)> PinsAsync(IUnitOfWork tx, CancellationToken ct)
    {
        var local = await tx.StockPinsAsync(ct);
        var common = CommonPins is null ? null : await CommonPins(ct);
        var allowed = PinAllowed is null ? null : await PinAllowed(ct);
        // Local PINs pass through the injected filter. A shared PIN is added only for a user with
        // no local PIN at all, checked against the unfiltered local list, so a user whose local
        // PIN is filtered out gets no shared one either.
        var pins = local.Where(p => allowed is null || allowed(p.UserId))
            .Select(p => new PinEntry(p.UserId, p.Hash, p.SetAt, false)).ToList();
        if (common is not null) pins.AddRange(common.Where(c => !local.Any(l => l.UserId == c.Id))
            .Select(c => new PinEntry(c.Id, c.Name, c.SetAt, true)));
        // PerDossier reports whether a shared-PIN source is configured, not whether any shared PIN
        // was found.
        return (pins, common is not null);
    }

    /// <summary>(EN/AR) A PIN may protect stock only when its account can manage stock. The built-in manager qualifies only before the named-account lookup can be used.</summary>
    private async Task<bool> CanHoldPinAsync(IUnitOfWork tx, Guid userId, CancellationToken ct)
    {
        AppUser? named = null;
        // A store that throws NotSupportedException is treated as having no named account. The
        // check then falls back to the built-in manager.
        try { if (await tx.UsersReadyAsync(ct)) named = await tx.AppUserAsync(userId, ct); } catch (NotSupportedException) { }
        // A named account qualifies only when it is active and is a Manager or has ManageStock. An
        // inactive named built-in manager is refused.
        if (named is not null) return named.Active && (named.Role == "Manager" || (named.Permissions ?? []).Contains("ManageStock"));
        return userId == BuiltInManager;
    }

    /// <summary>(EN/AR) Usernames to show for override PINs, with default names for the built-in accounts.</summary>
    private async Task<Dictionary<Guid, string>> OverrideUserNamesAsync(IUnitOfWork tx, CancellationToken ct)
    {
        var names = await BoUsersAsync(tx, ct);
        // TryAdd keeps any name already loaded for the built-in accounts, so the defaults fill
        // gaps only.
        names.TryAdd(BuiltInManager, "Responsable");
        names.TryAdd(BuiltInSeller, "Vendeur");
        return names;
    }

    /// <summary>(EN) Lets a cashier see whether correcting stock is possible while reading PINs only once.
    /// (AR) تبين للصندوق إمكان تصحيح المخزون مع قراءة المفاتيح مرة واحدة.
    /// </summary>
    public async Task<StockPinStatus> StockPinStatusAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.ManageCommerce);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // Without stock-override support, the status reports nothing available and the mode
        // Forbid, and no PINs are read.
        if (!await tx.StockOverrideReadyAsync(ct)) return new StockPinStatus(false, false, false, null, "Forbid", false, false);
        var (pins, perDossier) = await PinsAsync(tx, ct);
        var mine = pins.Where(p => p.UserId == scope.UserId).ToArray();
        // The shared flag and the set time come from the first entry for this user.
        bool common = mine.Length > 0 && mine[0].Common;
        var setAt = mine.Length > 0 ? mine[0].SetAt : (DateTimeOffset?)null;
        var adjust = await tx.StockOverrideSettingsAsync(ct);
        return new StockPinStatus(true, true, mine.Length > 0, setAt, adjust.Mode, perDossier, common);
    }

    /// <summary>(EN) Discount policy uses the same account→manager shape as stock
    /// override: a named account needs the Manager role or the ApplyDiscount
    /// permission; before the users table exists only the built-in manager qualifies.
    /// (AR) تسلسل خصم البيع مثل الجرد: حساب ثم مدير. وقبل جدول المستخدمين يبقى المدير المدمج وحده.</summary>
    private async Task<bool> CanDiscountPinAsync(IUnitOfWork tx, Guid userId, CancellationToken ct)
    {
        AppUser? named = null;
        // This mirrors the stock PIN check but requires the ApplyDiscount permission, with the
        // same fallback when users cannot be read.
        try { if (await tx.UsersReadyAsync(ct)) named = await tx.AppUserAsync(userId, ct); } catch (NotSupportedException) { }
        if (named is not null) return named.Active && (named.Role == "Manager" || (named.Permissions ?? []).Contains("ApplyDiscount"));
        return userId == BuiltInManager;
    }
}
