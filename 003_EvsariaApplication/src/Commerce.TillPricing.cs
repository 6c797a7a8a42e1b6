/*
 * Assembles what the point-of-sale till needs: the opening package (catalogue, prices, promotions,
 * customers, settings), server-side pricing of a ticket or document preview, and a summary of
 * today's sales. CaisseInitAsync reads almost everything under one read transaction, closes it,
 * then fetches customers and, if loyalty is on, opens a second read for point balances.
 * CaissePriceAsync validates the request and opens a transaction for CaissePriceInTxAsync. That
 * method either prices a document preview through OrderPriceAsync, or prices a ticket through
 * Rules.Price after offers, the fiscal context and ceiling checks. CaisseDayAsync totals today's
 * sales by payment mode. All three public methods begin by demanding ProductsRead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>The catalogue the till opens with.</summary>
    public async Task<CaisseInit> CaisseInitAsync(Scope scope, CancellationToken ct = default)
    {
        // Every till entry point requires ProductsRead; customer debts are gated separately by
        // CustomersRead just below.
        scope.Demand(Permission.ProductsRead);

        // Debts are revealed only to whoever may read customers; everyone
        // else gets zero.
        var debts = scope.Can(Permission.CustomersRead);

        // One database snapshot for the package.
        CaisseInit init;
        // The block ends before customers are fetched, so BoClientsAsync and the loyalty balances
        // are read outside this snapshot.
        await using (var tx = await _dataStore.BeginReadAsync(scope, ct))
        {
            // When the company is not set up, a placeholder record stands in, so the shop header
            // fields below come out blank rather than failing.
            var company = await tx.CompanyReadyAsync(ct)
                ? await tx.CompanyAsync(ct)
                : new(
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    true,
                    null,
                    null,
                    0,
                    null,
                    null,
                    true,
                    0,
                    null,
                    null,
                    false,
                    null
                );

            // What this register sells, under today's prices.
            var pricing = await EffectivePricingAsync(tx, ct);

            // Module settings feed both the activity sent to the till and the licensed feature
            // list at the end.
            var modules = await tx.ModuleSettingsAsync(ct);

            // Only the second element of the stamp policy pair is kept here; it goes to the till
            // as invoices.
            var (_, invoices) = await StampPolicyAsync(tx, ct);

            // The superette data below is read only when superette is ready.
            var superette = await tx.SuperetteReadyAsync(ct);
            // With no superette, settings stay null, so requireSession falls back to false.
            var settings = superette ? await tx.SuperetteSettingsAsync(ct) : null;
            // The caller's own open cash session, looked up by user id; null without superette.
            var session = superette ? await tx.OpenCashSessionForAsync(scope.UserId, false, ct) : null;
            // Catalogue rows keyed by Id; ToDictionary throws if two rows share an id.
            var catalog = (await tx.BoCatalogAsync(ct)).ToDictionary(x => x.Id);
            // Full products keyed by the product id of the tuple's first item; the second item
            // supplies the brand.
            var full = (await tx.BoGrosProductsAsync(ct)).ToDictionary(x => x.Item1.Id);
            // Regulation flags keyed by product id; their keys become the set of regulated
            // products.
            var regFlags = await RegFlagsAsync(tx, ct);
            var regulated = regFlags.Keys.ToHashSet();
            // The stored POS pricing mode is used only for the regulated price ceiling, not for
            // the pricingMode sent to the till.
            var storedMode = (await tx.PosPricingAsync(ct)).Mode;

            // The sellable list rides along so a search never costs a round
            // trip: one file, searched from memory.
            var products = new List<CaisseProduct>();
            // Each catalogue row is a candidate, so the list follows the dictionary's enumeration
            // order.
            foreach (var r in catalog.Values)
            {
                // A row with no full product gets a default tuple, so item is null; that row is
                // still listed, with no codes, photo or packagings.
                full.TryGetValue(r.Id, out var f);
                var item = f.Item1;

                // Only archived products are skipped; a missing full product is not.
                if (item is { Archived: true })
                    continue;
                // Free lines, the fab family and "Consignes" are never offered as products.
                if (r.Family == FreeLineFamily || r.Family == FabFamily || r.Family == "Consignes")
                    continue;
                // The priced projection is used only for its tax rate; without a full product the
                // row's own TaxBps is kept.
                var sold = item is null ? null : pricing.Apply(item);

                // Every code the till can scan, in one pass.
                var codes = (item?.Identifiers ?? [])
                    .Where(i => i.Kind is "barcode" or "legacy" or "oem" or "supplier" || i.Kind.Length == 0)
                    .Select(i => i.Value)
                    .Where(v => v.Length > 0)
                    .Distinct()
                    .ToArray();

                // The price is the catalogue row's, while the tax may come from the priced
                // projection. Codes keep kinds barcode, legacy, oem, supplier or an empty kind,
                // drop empty values and remove duplicates. For example barcode "A", supplier "A"
                // and internal "B" give just ["A"]. Specs are null when all three are null,
                // otherwise a three-slot array that may hold nulls.
                products.Add(
                    new(
                        r.Id,
                        r.Reference,
                        r.Name,
                        r.NameAr,
                        r.Family,
                        r.Unit,
                        r.TrackStock,
                        r.PriceMinor,
                        sold?.TaxBps ?? r.TaxBps,
                        r.Version,
                        r.StockMilli,
                        codes,
                        regulated.Contains(r.Id),
                        item?.Photo?.Hash,
                        f.Item2?.Brand,
                        r.Tariffs,
                        Evsaria.Core.PackagingRules.ForView(item?.Packagings, false) ?? [],
                        item?.Classification is null
                            || (
                                item.Classification.Spec1 is null
                                && item.Classification.Spec2 is null
                                && item.Classification.Spec3 is null
                            )
                        ? null
                        :
                        [
                            item.Classification.Spec1,
                            item.Classification.Spec2,
                            item.Classification.Spec3,
                        ],
                        RegulatedCeilingMinor(regFlags, storedMode, r.Id, r.PriceMinor, r.TaxBps)
                    )
                );
            }

            // The same PromotionRules.Today date also anchors CaisseDayAsync's window.
            var day = PromotionRules.Today(_timeProvider.GetUtcNow());
            // A promotion reaches the till only while running on today's date (PromotionRules.Running).
            var promotions =
                superette
                    ? (await tx.PromotionsAsync(ct))
                        .Where(p => PromotionRules.Running(p, day))
                        .ToArray()
                    : [];

            // Only four company fields reach the till's shop header; with the placeholder company
            // all four are empty.
            var shop = new CaisseShop(
                company.Name,
                company.Address,
                company.Phone,
                company.Footer
            );

            // Families drop blank names and merge case-insensitively under the current culture,
            // keeping the first spelling seen; for example "Boissons", "boissons" and " " give one
            // entry. Customers start empty and are filled after the transaction.
            // kioskWholesaleRefused turns true once the catalogue has KioskMax rows or more.
            var data = new
            {
                shop,
                activity = modules.Activity,
                pricingMode = pricing.Mode,
                pricingVersion = pricing.Version,
                invoices,
                settings,
                requireSession = settings?.RequireCashSession ?? false,
                session = session is { } s ? await SessionViewAsync(tx, s, ct) : null,
                products,
                families = products
                    .Select(x => x.Family)
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x)
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .Order(StringComparer.CurrentCultureIgnoreCase)
                    .ToArray(),
                promotions,
                customers = Array.Empty<CaisseCustomer>(),
                debts,
                wholesaleReady = await tx.WholesaleReadyAsync(ct),
                kioskWholesaleRefused = catalog.Count >= KioskMax,
                deposits = await CaisseDepositsAsync(tx, settings, ct),
                features = Modules.CaisseFeatures(LicensedSettings(modules)),
            };
            // The arguments are positional, so their order must match CaisseInit's parameters;
            // families comes before products here, unlike in the anonymous object.
            init = new CaisseInit(
                data.shop,
                data.activity,
                data.pricingMode,
                data.pricingVersion,
                data.invoices,
                data.settings,
                data.requireSession,
                data.session,
                data.families,
                data.products,
                data.promotions,
                data.customers,
                data.debts,
                data.wholesaleReady,
                data.kioskWholesaleRefused,
                data.deposits,
                data.features
            );

            // Without the deposits feature the till gets no deposits.
            if (!init.Features.Contains("pos.deposits"))
                init = init with { Deposits = [] };
        }

        // The customers, with their loyalty points when loyalty is on.
        var clients = await BoClientsAsync(scope, ct);
        // Starts empty, so with loyalty off every customer gets 0 points through
        // GetValueOrDefault.
        IReadOnlyDictionary<Guid, long> points = new Dictionary<Guid, long>();
        // A null Scale counts as loyalty off.
        if (init.Scale?.LoyaltyEnabled == true)
        {
            // A second, separate read, because the first transaction has already been disposed.
            await using var loyalty = await _dataStore.BeginReadAsync(scope, ct);
            points = await loyalty.LoyaltyBalancesAsync(ct);
        }

        // Replaces the empty customer list; due and overdue amounts are zeroed unless the caller
        // may read customers.
        return init with
        {
            Customers = clients
                .Clients.Select(c => new CaisseCustomer(
                    c.Customer.Id,
                    c.Customer.Code,
                    c.Customer.Name,
                    c.Customer.Details?.NameAr,
                    c.Customer.Details?.Phone,
                    c.Customer.Details?.City,
                    c.Customer.PreferredTariffName,
                    c.LimitMinor,
                    debts ? c.DueMinor : 0,
                    debts ? c.OverdueMinor : 0,
                    points.GetValueOrDefault(c.Customer.Id)
                ))
                .ToArray(),
        };
    }

    /// <summary>
    /// The authoritative till computation: the same <c>Rules.Price</c> as the
    /// back office, from the catalogue as it stands now. The browser replays
    /// the same function over the same data — this is the computation that
    /// must agree with it.
    /// </summary>
    public async Task<CaissePriced> CaissePriceAsync(
        Scope scope,
        CaissePriceRequest request,
        CancellationToken ct = default
    )
    {
        // Same permission as the opening package; pricing needs nothing more.
        scope.Demand(Permission.ProductsRead);
        // A missing line list or more than 500 lines is a 400: 500 lines pass, 501 fail, and an
        // empty list passes.
        if (request.Lines is null || request.Lines.Count > 500)
            throw new RuleException(
                "INVALID_REQUEST",
                "Ticket invalide. / تذكرة غير صالحة.",
                400
            );
        // The transaction stays open until the inner pricing finishes and is disposed on return.
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        return await CaissePriceInTxAsync(tx, scope, request, ct);
    }

    /// <summary>
    /// The pricing core, inside the caller's transaction: a document preview
    /// or a till ticket, under one snapshot.
    /// </summary>
    private async Task<CaissePriced> CaissePriceInTxAsync(
        IUnitOfWork tx,
        Scope scope,
        CaissePriceRequest request,
        CancellationToken ct
    )
    {
        // The document branch returns early; the ticket path below is skipped.
        if (request.Document)
        {
            // The basket discount applies to a ticket only; a document
            // carries its discounts per line.
            if (request.BasketDiscountBps != 0 || request.BasketDiscountMinor != 0)
                throw new RuleException(
                    "DOCUMENT_BASKET_DISCOUNT",
                    "La remise sur tout le ticket ne s’applique qu’au ticket : pour une facture, un BL ou un pro-forma, faites une remise par ligne. / التخفيض على كامل التذكرة خاص بالتذكرة فقط: للفاتورة أو وصل التسليم أو الفاتورة الشكلية، اجعل التخفيض في كل سطر.",
                    422
                );

            // Document previews are priced as a back-office draft.
            var preview = Rules.Draft(
                new SaveDraft(
                    Guid.NewGuid(),
                    0,
                    "aperçu",
                    request.Lines,
                    request.CustomerId,
                    0,
                    0,
                    null,
                    0,
                    null
                ),
                null,
                null
            );
            // The preview draft is priced like a back-office order, inside the caller's
            // transaction.
            var previewPriced = await OrderPriceAsync(tx, preview, false, ct, null);
            // Here the first element of the stamp policy pair is the one that decides whether
            // invoices carry the stamp.
            var (invoices, _) = await StampPolicyAsync(tx, ct);

            // The fiscal context gives the stamp rate, the regime and the
            // franchise note.
            var previewFiscal = await FiscalContextAsync(
                tx,
                _timeProvider.GetUtcNow(),
                request.CustomerId,
                ct
            );
            // The stamp is 0 when the total is zero or negative, or when the first policy element
            // is false.
            return new CaissePriced(
                previewPriced.Lines,
                previewPriced.Totals,
                previewPriced.Totals.TotalMinor > 0 && invoices
                    ? StampDutyRules.Compute(previewPriced.Totals.TotalMinor, previewFiscal.Stamp)
                    : 0,
                previewFiscal.Regime,
                previewFiscal.FranchiseNote
            );
        }

        // The till replay's twin: the catalogue as it stands now, through the
        // sale-side priced projection, then the same Rules.Price.
        var pricing = await EffectivePricingAsync(tx, ct);
        // Each distinct product is loaded once and passed through the sale-side projection; one
        // unknown id throws a 404 and aborts the whole ticket.
        var products = new Dictionary<Guid, Product>();
        foreach (
            var id in request.Lines.Select(l => l.ProductId).Distinct()
        )
            products[id] =
                pricing.ForSale(
                    await tx.ProductAsync(id, false, ct)
                        ?? throw new RuleException(
                            "ARTICLE_NOT_FOUND",
                            "Article introuvable. / المادة غير موجودة.",
                            404
                        )
                );

        // The fiscal context of the named customer applies to the products.
        var fiscal = await FiscalContextAsync(
            tx,
            _timeProvider.GetUtcNow(),
            request.CustomerId,
            ct
        );
        // The map is replaced by one adjusted for the customer's fiscal context before pricing.
        products = ApplyFiscal(products, fiscal, request.CustomerId);
        // The till mints no order, so the basket is priced as an unsaved draft.
        var draft = new Draft(
            Guid.Empty,
            0,
            "Draft",
            "aperçu",
            request.Lines,
            request.CustomerId,
            null,
            request.BasketDiscountBps,
            request.BasketDiscountMinor,
            request.BasketDiscountReason,
            pricing.Version
        );
        // Lines pass through PackagingRules.Strip before offers and pricing; the with-copy leaves
        // the draft's other fields unchanged.
        draft = draft with { Lines = PackagingRules.Strip(draft.Lines) };
        // Rules.Price gets NoReg as its regulated set here; ceilings are checked separately after
        // pricing.
        IReadOnlySet<Guid> regulated = NoReg;

        // Promotions, then tier breaks, as checkout applies them.
        draft = await WithOffersAsync(tx, draft, products, await tx.SuperetteReadyAsync(ct), ct);

        // Priced with the projection's FinalPrice and the fiscal context, matching what the
        // browser replays.
        var priced = Rules.Price(
            draft,
            products,
            0,
            0,
            true,
            regulated,
            pricing.FinalPrice,
            true,
            fiscal
        );
        // Ceilings are checked on the final lines, after promotions and tier breaks, so the check
        // sees the prices actually charged.
        await CheckCeilingsAsync(tx, priced.Lines, ct);

        // The whole policy pair is handed to StampApplies below.
        var policy = await StampPolicyAsync(tx, ct);

        // The stamp, once per basket, when the policy applies it to a cash
        // sale of this total.
        long stamp;
        // The stamp rule is asked about a throwaway posted sale that carries only these lines and
        // totals, paid "Cash". A total of zero or less skips the rule and gives no stamp.
        if (
            priced.Totals.TotalMinor <= 0
            || !StampApplies(
                policy,
                new Sale(
                    Guid.Empty,
                    Guid.Empty,
                    "",
                    default,
                    null,
                    "Posted",
                    priced.Lines,
                    priced.Totals,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    0,
                    null,
                    0,
                    0,
                    0,
                    0,
                    0,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    0,
                    null,
                    null,
                    0,
                    0,
                    null,
                    0,
                    null,
                    0,
                    null,
                    false
                ),
                "Cash"
            )
        )
            stamp = 0;
        else
            stamp = StampDutyRules.Compute(priced.Totals.TotalMinor, fiscal.Stamp);

        // Regime and franchise note come from the customer's fiscal context, as in the preview
        // branch.
        return new CaissePriced(
            priced.Lines,
            priced.Totals,
            stamp,
            fiscal.Regime,
            fiscal.FranchiseNote
        );
    }

    /// <summary>
    /// What the till rang up today, from midnight Algeria time (UTC+1): the
    /// caller's own sales, or everyone's when asked for and allowed.
    /// </summary>
    public async Task<CaisseDay> CaisseDayAsync(
        Scope scope,
        bool all,
        CancellationToken ct = default
    )
    {
        // Reading the day's summary needs only ProductsRead; SalesRead matters only for seeing
        // others' sales.
        scope.Demand(Permission.ProductsRead);

        // Its own folk see only their own sales unless they may read anyone's.
        var mine = !all || !scope.Can(Permission.SalesRead);
        // Read once, so the day and its window come from the same instant.
        var now = _timeProvider.GetUtcNow();
        var day = PromotionRules.Today(now);
        // Midnight of that day at a fixed UTC+1 offset, which is 23:00 UTC on the previous
        // calendar day; the window runs for exactly one day from there.
        var from = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), TimeSpan.FromHours(1));
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // When mine is set, only the caller's sales are kept; asking for all without SalesRead
        // still yields mine.
        var sales = (await tx.BoSalesAsync(from, from.AddDays(1), ct))
            .Where(s => !mine || s.UserId == scope.UserId)
            .ToArray();
        // Sales are grouped by the mode CaisseRules.Mode derives from each payment, with a count
        // and summed total per mode.
        var modes = sales
            .GroupBy(s => CaisseRules.Mode(s.Pay))
            .Select(g => new CaisseDayMode(g.Key, g.Count(), g.Sum(s => s.TotalMinor)))
            .ToArray();

        // Cancelled sales are counted over the same window, but the call takes no user, so this
        // count is not narrowed to the caller.
        var cancelled = await tx.CancelledSalesCountAsync(from, from.AddDays(1), ct);
        // The returned flag tells the till whether these figures are the caller's own or
        // everyone's.
        return new CaisseDay(
            day,
            sales.Length,
            sales.Sum(s => s.TotalMinor),
            modes,
            cancelled,
            mine
        );
    }
}
