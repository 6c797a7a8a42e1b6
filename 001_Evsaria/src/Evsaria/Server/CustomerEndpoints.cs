/*
 * Registers one route group's HTTP API for containers, warehouse identities, the catalogue,
 * customers, stock issues, payment batches and receipts. Each handler turns the request into one
 * call, or a few, on the Commerce service, passing the caller's Scope rebuilt from the request
 * claims. A group-wide filter first compares an optional sales-scope header with the current
 * tenant, site, user and dossier, and ends the request with 409 when they differ. Most reads
 * whitelist their query keys, parse numbers as plain digits and mark the response no-store. Writes
 * arrive as Command envelopes whose CommandId and Request go to the service once Require has
 * rejected an empty body.
 */
using System.Globalization;
using Evsaria.Application;
using Evsaria.Core;
using Microsoft.Extensions.Primitives;
namespace Evsaria.Server;
internal static class CustomerEndpoints
{
    /// <summary>
    /// Extension method called on a route group. The paths below are relative to that group's
    /// prefix, and the filter added first applies to every endpoint in the group.
    /// </summary>
    public static void MapCustomerEndpoints(this RouteGroupBuilder api)
    {
        // The check is opt-in per request. A client that sends no sales-scope header passes
        // straight to the handler, while one that sends it must match exactly or the handler never
        // runs.
        api.AddEndpointFilter(async (context, next) =>
        {
            HttpContext http = context.HttpContext;
            // StringValues.ToString gives an empty string for a missing header. It joins repeated
            // headers with commas, so a header sent twice can never equal the expected value.
            string supplied = http.Request.Headers["X-Evsaria-Sales-Scope"].ToString();
            if (supplied.Length > 0)
            {
                // Claims are read only when the header is present, so requests without the header
                // do not build a Scope here.
                Scope scope = ScopeOf(http);
                // Every term the client sent is checked, not compared once against
                // a prefix: a changed dossier, the financial site, the acting
                // user or the sales scope each invalidate the screen alone.
                string expected = $"{scope.TenantId:D}/{scope.SiteId:D}/{scope.UserId:D}/{DossierContext.Current}";
                // The GUIDs are formatted with "D", which yields lowercase hex with hyphens. A
                // client that echoes the same tenant in uppercase therefore fails the ordinal
                // comparison and gets 409, exactly as a different dossier would.
                if (supplied != expected)
                {
                    // Status 409 marks a conflict with the caller's screen rather than a malformed
                    // request. The message is bilingual, French then Arabic.
                    throw new RuleException("SALES_SCOPE_CHANGED",
                        "Le dossier ou le site a changé. Revenez au dossier d’origine avant de réessayer. / تغير الملف أو الموقع. عد إلى الملف الأصلي قبل إعادة المحاولة.", 409);
                }
            }
            // Runs only when the header is absent or matches; the handler's result is returned
            // unchanged.
            return await next(context);
        });
        // Identifiers of the products that carry container records on this
        // dossier, read afresh on every call.
        api.MapGet("/containers/tracked", static async (HttpContext c, Commerce service, CancellationToken ct) =>
        {
            // This route reads no query collection, so unknown query keys are ignored here rather
            // than rejected.
            c.Response.Headers.CacheControl = "no-store";
            return await service.ContainerProductIdsAsync(ScopeOf(c), ct);
        });

        // The container movements behind one sales document.
        api.MapGet("/containers/sales/{id:guid}",
            static async (Guid id, HttpContext c, Commerce service, CancellationToken ct) =>
            {
                c.Response.Headers.CacheControl = "no-store";
                return await service.SaleContainersAsync(ScopeOf(c), id, ct);
            });
        // The kind segment has no route constraint, so any text reaches the service unchanged
        // together with the document id.
        api.MapGet("/containers/documents/{kind}/{id:guid}",
            static async (string kind, Guid id, HttpContext c, Commerce service,
                          CancellationToken ct) =>
            {
                c.Response.Headers.CacheControl = "no-store";
                return await service.ContainerServiceDocumentAsync(ScopeOf(c),
                    kind, id, ct);
            });

        // A page of the identified containers of one product, filtered by
        // search text and status. Offset and limit arrive as query parameters.
        api.MapGet("/containers/{id:guid}",
            static async (Guid id, HttpContext c, Commerce service, CancellationToken ct) =>
            {
                // ContainerQuery rejects unknown or repeated keys with 400 and sets no-store
                // before any number is parsed. Offset defaults to 0 and limit to 50.
                IQueryCollection query = ContainerQuery(c, "offset", "limit", "search", "status");
                // When absent, search and status become empty strings, not null, because
                // StringValues.ToString returns "" for a missing key.
                return await service.StockContainersAsync(ScopeOf(c), id,
                    ContainerNumber(query, "offset", 0),
                    ContainerNumber(query, "limit", 50),
                    query["search"].ToString(),
                    query["status"].ToString(), ct);
            });
        // The proposal for a typed quantity, with an optional preferred
        // container. Persists nothing.
        api.MapGet("/containers/{id:guid}/plan",
            static async (Guid id, HttpContext c, Commerce service, CancellationToken ct) =>
            {
                // The three keys are the only ones accepted; a stray key such as "page" fails with
                // 400 before the preference logic runs.
                IQueryCollection query = ContainerQuery(c,
                    "quantityMilli", "preferredContainerId", "expectedVersion");
                // A caller sends the quantity alone for a preference-free
                // proposal. Once either preference parameter is present, the
                // preferred container must be a valid identifier; a missing
                // expected version counts as zero.
                ContainerPreference? preference = null;
                // Example: "?quantityMilli=1500" gives a null preference. "?expectedVersion=3"
                // alone enters this branch, and Guid.TryParse on an empty string fails, so the
                // request is rejected. An id together with "expectedVersion=3" builds a preference
                // at version 3.
                if (query.ContainsKey("preferredContainerId")
                    || query.ContainsKey("expectedVersion"))
                {
                    if (!Guid.TryParse(query["preferredContainerId"].ToString(),
                                       out Guid preferred))
                    {
                        throw ContainerRules.PreferenceInvalid();
                    }
                    // The first argument is the product id from the route, paired with the chosen
                    // container and the version the client last saw.
                    preference = new ContainerPreference(id, preferred,
                        ContainerNumber(query, "expectedVersion", 0));
                }
                // A missing quantityMilli is sent as 0. The preference comes after the
                // cancellation token in this call.
                return await service.PreviewContainersAsync(ScopeOf(c), id,
                    ContainerNumber(query, "quantityMilli", 0), ct, preference);
            });
        // One container's movement history, paged by offset and limit. Any
        // other query key, or a repeated one, is rejected before the service
        // runs.
        api.MapGet("/containers/{id:guid}/history",
            static async (Guid id, HttpContext c, Commerce service, CancellationToken ct) =>
            {
                // Only offset and limit are allowed; limit defaults to 20 here, not 50 as on the
                // container page.
                IQueryCollection query = ContainerQuery(c, "offset", "limit");
                return await service.ContainerHistoryAsync(ScopeOf(c), id,
                    ContainerNumber(query, "offset", 0),
                    ContainerNumber(query, "limit", 20), ct);
            });

        // Declares identified containers into inventory.
        api.MapPost("/containers/declare",
            static async (Command<DeclareStockContainers>? command, HttpContext c, Commerce service, CancellationToken ct) =>
            {
                // Require turns a missing body, or one whose Request is null, into a 400 before
                // the service is called. The CommandId travels alongside the request.
                Command<DeclareStockContainers> request = Require(command);
                return await service.DeclareStockContainersAsync(ScopeOf(c), request.CommandId, request.Request, ct);
            });
        api.MapPost("/containers/remainder",
            static async (Command<ChangeContainerRemainder>? command, HttpContext c, Commerce service, CancellationToken ct) =>
            {
                Command<ChangeContainerRemainder> request = Require(command);
                return await service.ChangeContainerRemainderAsync(ScopeOf(c), request.CommandId, request.Request, ct);
            });
        api.MapGet("/warehouses/identities/{id:guid}/reconciliation",
            static async (Guid id, HttpContext c, Commerce service, CancellationToken ct) =>
            {
                // This route validates its query inline with the same rules as ContainerQuery:
                // whitelisted keys, each sent once.
                IQueryCollection q = c.Request.Query;
                string[] allowed = ["offset", "limit", "search"];
                if (q.Any(x => !allowed.Contains(x.Key) || x.Value.Count != 1)) throw new RuleException("INVALID_REQUEST", "Filtres invalides. / المرشحات غير صالحة.", 400);
                c.Response.Headers.CacheControl = "no-store";
                // Local parser with the same digits-only rule as ContainerNumber. Example:
                // "offset=-1" or "limit=abc" fails parsing and returns 400, while a missing key
                // yields the default.
                int number(string k, int d)
                {
                    if (!q.TryGetValue(k, out StringValues v)) return d;
                    if (!int.TryParse(v.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out int n)) throw new RuleException("INVALID_REQUEST", "Pagination invalide. / ترقيم الصفحات غير صالح.", 400);
                    return n;
                }
                // Unlike the container page, an absent search is passed as null rather than an
                // empty string; a present but empty "search=" is passed as "".
                return await service.WarehouseReconciliationContextAsync(ScopeOf(c), id, number("offset", 0), number("limit", 50), q.TryGetValue("search", out StringValues search) ? search.ToString() : null, ct);
            });
        api.MapGet("/warehouses/identities/{id:guid}/history",
            static async (Guid id, HttpContext c, Commerce service, CancellationToken ct) =>
            {
                IQueryCollection q = c.Request.Query;
                // Only offset and limit may appear, each once; anything else is refused with the
                // pagination message.
                if (q.Any(x => x.Key is not ("offset" or "limit") || x.Value.Count != 1)) throw new RuleException("INVALID_REQUEST", "Pagination invalide. / ترقيم الصفحات غير صالح.", 400);
                c.Response.Headers.CacheControl = "no-store";
                int number(string k, int d)
                {
                    if (!q.TryGetValue(k, out StringValues v)) return d;
                    if (!int.TryParse(v.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out int n)) throw new RuleException("INVALID_REQUEST", "Pagination invalide. / ترقيم الصفحات غير صالح.", 400);
                    return n;
                }
                // Paged reconciliation history of one identity, defaulting to the first 20
                // entries.
                return await service.WarehouseReconciliationsAsync(ScopeOf(c), id, number("offset", 0), number("limit", 20), ct);
            });
        api.MapPost("/warehouses/reconcile-identities",
            static async (Command<ReconcileWarehouseIdentities>? command, HttpContext c, Commerce service, CancellationToken ct) =>
            {
                Command<ReconcileWarehouseIdentities> request = Require(command);
                return await service.ReconcileWarehouseIdentitiesAsync(ScopeOf(c), request.CommandId, request.Request, ct);
            });
        api.MapPost("/warehouses/count-identified",
            static async (Command<CountIdentifiedWarehouse>? command, HttpContext c, Commerce service, CancellationToken ct) =>
            {
                Command<CountIdentifiedWarehouse> request = Require(command);
                return await service.CountIdentifiedWarehouseAsync(ScopeOf(c), request.CommandId, request.Request, ct);
            });

        // Identities of one product at the destination warehouse, which is
        // the single required query parameter.
        api.MapGet("/warehouses/identities/{id:guid}",
            static async (Guid id, HttpContext c, Commerce service, CancellationToken ct) =>
            {
                IQueryCollection q = c.Request.Query;
                // Exactly one query key is required, and it must be "warehouse" with a single GUID
                // value. Example: no query, "?warehouse=x", or the warehouse plus "limit=5" each
                // give 400.
                if (q.Count != 1 || !q.TryGetValue("warehouse", out StringValues warehouse) || warehouse.Count != 1 || !Guid.TryParse(warehouse.ToString(), out Guid destination)) throw new RuleException("INVALID_REQUEST", "Dépôt requis. / المستودع مطلوب.", 400);
                c.Response.Headers.CacheControl = "no-store";
                return await service.WarehouseIdentityContextAsync(ScopeOf(c), id, destination, ct);
            });
        api.MapPost("/warehouses/transfer-identified",
            static async (Command<TransferIdentifiedStock>? command, HttpContext c, Commerce service, CancellationToken ct) =>
            {
                Command<TransferIdentifiedStock> request = Require(command);
                return await service.TransferIdentifiedStockAsync(ScopeOf(c), request.CommandId, request.Request, ct);
            });
        // The body is a bare SalesContinuationPreviewRequest, not a Command, so no CommandId is
        // needed and Require is not applied.
        api.MapPost("/sales-documents/continuation-preview",
            static async (SalesContinuationPreviewRequest request, HttpContext c, Commerce service, CancellationToken ct) =>
            {
                c.Response.Headers.CacheControl = "no-store";
                return await service.PreviewSalesContinuationAsync(ScopeOf(c), request, ct);
            });
    // The customer's current balance statement. It takes no query parameters.
    api.MapGet("/customers/{id:guid}/statement",
        static async (Guid id, HttpContext c, Commerce service, CancellationToken ct) =>
        {
            // The customer permission is required explicitly here.
            ScopeOf(c).Demand(Permission.Client);
            // This check comes after the permission demand, so a caller lacking the customer
            // permission is refused before any query problem is reported.
            if (c.Request.Query.Count != 0)
                throw new RuleException("INVALID_REQUEST", "Le relevé du solde courant ne reçoit aucun paramètre. / كشف الرصيد الحالي لا يقبل أي معامل.", 400);
            c.Response.Headers.CacheControl = "no-store";
            return await service.CustomerStatementAsync(ScopeOf(c), id, ct);
        });

    // Catalogue families, paged and searched on the server, so a large
    // dossier's values are never downloaded just to find one family.
    api.MapGet("/catalogue/families", static async (HttpContext c, Commerce service, CancellationToken ct) =>
    {
        IQueryCollection values = c.Request.Query;
        string[] allowed = ["search", "offset", "limit"];
        // Accepts only search, offset and limit, each at most once; a repeated "search" gives 400.
        if (values.Any(x => !allowed.Contains(x.Key) || x.Value.Count != 1))
            throw new RuleException("INVALID_REQUEST", "Paramètres invalides. / المعاملات غير صالحة.", 400);
        // Returns null for an absent key, which lets FamilyQuery tell "no search" from an empty
        // search.
        string? Value(string key) => values.TryGetValue(key, out StringValues v) ? v.ToString() : null;
        int Number(string key, int fallback)
        {
            string? text = Value(key);
            if (text is null) return fallback;
            // NumberStyles.None accepts only digits: signs, spaces and decimal points are
            // rejected, and values above int.MaxValue fail to parse. Each of these gives 400.
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed))
                throw new RuleException("INVALID_REQUEST", "Pagination invalide. / ترقيم الصفحات غير صالح.", 400);
            return parsed;
        }
        c.Response.Headers.CacheControl = "no-store";
        return await service.FamiliesAsync(ScopeOf(c),
            new FamilyQuery(Value("search"), Number("offset", 0), Number("limit", 20)), ct);
    });
    // The cataloguing screen's page of items, searched, filtered and paged on
    // the server.
    api.MapGet("/catalogue", static async (HttpContext c, Commerce service, CancellationToken ct) =>
    {
        IQueryCollection values = c.Request.Query;
        string[] allowed = ["search", "family", "spec1", "spec2", "spec3", "unclassified", "offset",
            "limit", "archived", "state", "marginBps"];
        // Eleven keys are allowed, each once; any other key rejects the whole request rather than
        // being ignored.
        if (values.Any(x => !allowed.Contains(x.Key) || x.Value.Count != 1))
            throw new RuleException("INVALID_REQUEST", "Paramètres de catalogue invalides. / معاملات الكتالوج غير صالحة.", 400);
        string? Value(string key) => values.TryGetValue(key, out StringValues v) ? v.ToString() : null;
        int Number(string key, int fallback)
        {
            string? text = Value(key);
            if (text is null) return fallback;
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed))
                throw new RuleException("INVALID_REQUEST", "Pagination invalide. / ترقيم الصفحات غير صالح.", 400);
            return parsed;
        }
        string? unclassified = Value("unclassified");
        // The match is case-sensitive. "true" sets the flag, "false" or an absent key clears it,
        // and "True" or "1" gives 400.
        if (unclassified is not null and not "true" and not "false")
            throw new RuleException("INVALID_REQUEST", "Filtre sans famille invalide. / مرشح « بدون عائلة » غير صالح.", 400);
        c.Response.Headers.CacheControl = "no-store";
        // marginBps goes through the same digits-only parser, so a negative margin is refused with
        // the pagination message. The last constructor argument is always false from this route.
        return await service.CataloguePageAsync(ScopeOf(c),
            new CatalogueQuery(Value("search"), Value("family"), Value("spec1"), Value("spec2"),
                Value("spec3"), unclassified == "true", Number("offset", 0), Number("limit", 25),
                Value("archived"), Value("state"), Number("marginBps", 0), false), ct);
    });
    // Like every Command route here, the service gets the scope, the CommandId and the unwrapped
    // request.
    api.MapPost("/products/tariffs", static async (Command<EditProductTariffs>? command, HttpContext c, Commerce service, CancellationToken ct) =>
    {
        Command<EditProductTariffs> request = Require(command);
        return await service.EditProductTariffsAsync(ScopeOf(c), request.CommandId, request.Request, ct);
    });
    api.MapPost("/products/classification", static async (Command<EditProductClassification>? command, HttpContext c, Commerce service, CancellationToken ct) =>
    {
        Command<EditProductClassification> request = Require(command);
        return await service.EditProductClassificationAsync(ScopeOf(c), request.CommandId, request.Request, ct);
    });
    api.MapPost("/customers/tariff", static async (Command<EditCustomerTariff>? command, HttpContext c, Commerce service, CancellationToken ct) =>
    {
        Command<EditCustomerTariff> request = Require(command);
        return await service.EditCustomerTariffAsync(ScopeOf(c), request.CommandId, request.Request, ct);
    });
    api.MapPost("/customers/details", static async (Command<EditPartnerDetails>? command, HttpContext c, Commerce service, CancellationToken ct) =>
    {
        Command<EditPartnerDetails> request = Require(command);
        return await service.EditCustomerDetailsAsync(ScopeOf(c), request.CommandId, request.Request, ct);
    });
    api.MapPost("/suppliers/details", static async (Command<EditPartnerDetails>? command, HttpContext c, Commerce service, CancellationToken ct) =>
    {
        Command<EditPartnerDetails> request = Require(command);
        return await service.EditSupplierDetailsAsync(ScopeOf(c), request.CommandId, request.Request, ct);
    });
    // The service task is returned without await, and no no-store header is set on this list.
    api.MapGet("/customers", static (HttpContext c, Commerce service, CancellationToken ct) => service.CustomersAsync(ScopeOf(c), ct));
    // The walk-in customer used by counter sales, read on its own.
    api.MapGet("/customers/walk-in",
        static async (HttpContext c, Commerce service, CancellationToken ct) =>
        {
            c.Response.Headers.CacheControl = "no-store";
            return await service.WalkInCustomerAsync(ScopeOf(c), ct);
        });
    // Ensures the walk-in customer exists.
    api.MapPost("/customers/walk-in",
        static (HttpContext c, Commerce service, CancellationToken ct) =>
            service.EnsureWalkInCustomerAsync(ScopeOf(c), ct));
    // Creates a customer from a NewCustomer command after Require checks the body.
    api.MapPost("/customers", static async (Command<NewCustomer>? command, HttpContext c, Commerce service, CancellationToken ct) =>
    {
        Command<NewCustomer> request = Require(command);
        return await service.CreateCustomerAsync(ScopeOf(c), request.CommandId, request.Request, ct);
    });
    // The account read takes the customer id from the route and sets no cache header.
    api.MapGet("/customers/{id:guid}/account", static (Guid id, HttpContext c, Commerce service, CancellationToken ct) => service.CustomerAccountAsync(ScopeOf(c), id, ct));
    api.MapPost("/customer-payments", static async (Command<ReceiveCustomerPayment>? command, HttpContext c, Commerce service, CancellationToken ct) =>
    {
        Command<ReceiveCustomerPayment> request = Require(command);
        return await service.ReceiveCustomerPaymentAsync(ScopeOf(c), request.CommandId, request.Request, ct);
    });

    api.MapGet("/stock/{id:guid}/issue-context",
        static async (Guid id, HttpContext c, Commerce service, CancellationToken ct) =>
        {
            IQueryCollection q = c.Request.Query;
            Guid preferred = Guid.Empty;
            // && binds tighter than ||. The request fails when any key other than "warehouse"
            // appears or a key repeats, or when "warehouse" is present but is not a GUID.
            if (q.Any(x => x.Key != "warehouse" || x.Value.Count != 1) ||
                q.TryGetValue("warehouse", out StringValues value) &&
                !Guid.TryParse(value.ToString(), out preferred))
                throw new RuleException("INVALID_REQUEST", "Dépôt invalide. / المستودع غير صالح.", 400);
            c.Response.Headers.CacheControl = "no-store";
            // Without a warehouse parameter, preferred stays Guid.Empty, and that value is passed
            // to the service. The cancellation token precedes it in the argument list.
            return await service.StockIssueContextAsync(ScopeOf(c), id, ct, preferred);
        });
    api.MapGet("/stock/{id:guid}/issues",
        static async (Guid id, HttpContext c, Commerce service, CancellationToken ct) =>
        {
            IQueryCollection query = c.Request.Query;
            if (query.Any(x => x.Key is not ("offset" or "limit") || x.Value.Count != 1))
                throw new RuleException("INVALID_REQUEST", "Pagination invalide. / ترقيم الصفحات غير صالح.", 400);
            int number(string key, int fallback)
            {
                if (!query.TryGetValue(key, out StringValues raw)) return fallback;
                // The explicit string conversion of a single-valued StringValues gives that value.
                // Repeated keys never reach this line because of the check above.
                if (!int.TryParse((string)raw, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed))
                    throw new RuleException("INVALID_REQUEST", "Pagination invalide. / ترقيم الصفحات غير صالح.", 400);
                return parsed;
            }
            c.Response.Headers.CacheControl = "no-store";
            return await service.StockIssueHistoryAsync(ScopeOf(c), id, number("offset", 0),
                number("limit", 20), ct);
        });

    api.MapGet("/stock/issues/{id:guid}/reversal-context",
        static async (Guid id, HttpContext c, Commerce service, CancellationToken ct) =>
        {
            // Any query key at all, even an empty one, gives 400.
            if (c.Request.Query.Count != 0)
                throw new RuleException("INVALID_REQUEST", "Aucun paramètre attendu. / لا ينتظر أي معامل.", 400);
            c.Response.Headers.CacheControl = "no-store";
            return await service.StockIssueReversalContextAsync(ScopeOf(c), id, ct);
        });
    // The command is bound as non-nullable, so Require is not called. Null is passed as the fourth
    // argument to the service.
    api.MapPost("/stock/issues/reverse",
        static async (Command<ReverseStockIssue> command, HttpContext c,
                      Commerce service, CancellationToken ct) =>
            await service.ReverseStockIssueAsync(ScopeOf(c), command.CommandId,
                command.Request, null, ct));
    api.MapPost("/stock/issue-identified",
        static async (Command<StockIssueRequest> command, HttpContext c, Commerce service, CancellationToken ct) =>
            await service.IssueIdentifiedStockAsync(ScopeOf(c), command.CommandId, command.Request, ct));

    // Preview of a batch from a bare request body; nothing is wrapped in a Command, and the
    // response is no-store.
    api.MapPost("/customer-payment-batches/preview",
        static async (ReceiveCustomerPaymentBatch request, HttpContext c, Commerce service, CancellationToken ct) =>
        {
            c.Response.Headers.CacheControl = "no-store";
            return await service.PreviewCustomerPaymentBatchAsync(ScopeOf(c), request, ct);
        });
    // Receiving the batch uses the Command envelope, so the body is checked by Require first.
    api.MapPost("/customer-payment-batches", static async (Command<ReceiveCustomerPaymentBatch>? command, HttpContext c, Commerce service, CancellationToken ct) =>
    {
        Command<ReceiveCustomerPaymentBatch> request = Require(command);
        return await service.ReceiveCustomerPaymentBatchAsync(ScopeOf(c), request.CommandId, request.Request, ct);
    });
    api.MapGet("/customer-payment-batches/{id:guid}", static (Guid id, HttpContext c, Commerce service, CancellationToken ct) =>
        service.CustomerPaymentBatchAsync(ScopeOf(c), id, ct));
    // lang is a required non-nullable query parameter, so minimal API binding rejects a request
    // that omits it.
    api.MapGet("/customer-payment-batches/{id:guid}/receipt.html",
        static async (Guid id, string lang, HttpContext c, Commerce service, CancellationToken ct) =>
    {
        Scope s = ScopeOf(c);
        ReceiptView receipt = await service.BatchReceiptAsync(s, id, ct);
        // Only the exact value "ar" selects Arabic. "AR", "en" or an empty value all fall back to
        // French.
        string lg = lang == "ar" ? "ar" : "fr";
        // The receipt is read first, so a failure there stops the request before the other reads.
        // C# then evaluates and awaits the remaining arguments left to right: company, cancel
        // note, then document settings.
        return Results.Content(ReceiptPrint.Html(receipt,
            await service.CompanyAsync(s, ct), lg, await service.ReceiptCancelNoteAsync(s, id, null, null, lg, ct),
            (await service.DocSettingsAsync(s, ct)).Settings),
            "text/html; charset=utf-8");
    });
    api.MapGet("/sales/{saleId:guid}/payments/{paymentId:guid}/receipt.html",
        static async (Guid saleId, Guid paymentId, string lang, HttpContext c, Commerce service, CancellationToken ct) =>
    {
        Scope s = ScopeOf(c);
        ReceiptView receipt = await service.PaymentReceiptAsync(s, saleId, paymentId, ct);
        string lg = lang == "ar" ? "ar" : "fr";
        // The cancel note is looked up by sale and payment here, with the batch id null, whereas
        // the batch receipt passes only its batch id.
        return Results.Content(ReceiptPrint.Html(receipt,
            await service.CompanyAsync(s, ct), lg, await service.ReceiptCancelNoteAsync(s, null, saleId, paymentId, lg, ct),
            (await service.DocSettingsAsync(s, ct)).Settings),
            "text/html; charset=utf-8");
    });
    // Lists the payments of one sale, returning the service task directly.
    api.MapGet("/sales/{id:guid}/payments", static (Guid id, HttpContext c, Commerce service, CancellationToken ct) => service.SalePaymentsAsync(ScopeOf(c), id, ct));
    }

    // Container endpoints accept only explicitly allowed query keys, each
    // exactly once, and reject any other pairing before the service runs.
    private static IQueryCollection ContainerQuery(HttpContext c, params string[] allowed)
    {
        IQueryCollection query = c.Request.Query;
        // Unknown keys and repeated keys are both refused, so "?limit=10&limit=20" cannot slip
        // through as a joined value.
        if (query.Any(x => !allowed.Contains(x.Key) || x.Value.Count != 1))
            throw new RuleException("INVALID_REQUEST",
                "Filtres invalides. / المرشحات غير صالحة.", 400);
        // Setting no-store here means every route that calls this helper gets the header before
        // its service call, whether or not the call succeeds.
        c.Response.Headers.CacheControl = "no-store";
        return query;
    }

    /// <summary>
    /// Reads one optional integer parameter, returning the fallback when the key is absent.
    /// </summary>
    private static int ContainerNumber(IQueryCollection q, string key, int fallback)
    {
        if (!q.TryGetValue(key, out StringValues raw)) return fallback;
        // Example: "quantityMilli=1500" gives 1500, "quantityMilli=1.5" or "=-1" gives 400, and
        // "=" with an empty value also fails parsing and gives 400.
        if (!int.TryParse(raw.ToString(), NumberStyles.None,
                          CultureInfo.InvariantCulture, out int parsed))
            throw new RuleException("INVALID_REQUEST",
                "Quantité ou pagination invalide. / كمية أو ترقيم صفحات غير صالح.", 400);
        return parsed;
    }

    private static Command<T> Require<T>(Command<T>? command) where T : class
    {
        // The null-conditional check covers both a missing body and a body whose Request is null.
        // Past this line, callers can use command.Request without checks.
        if (command?.Request is null) throw new RuleException("INVALID_REQUEST", "Le contenu de la demande est requis. / محتوى الطلب مطلوب.", 400);
        return command;
    }

    /// <summary>
    /// Builds a fresh Scope from the request's claims principal on every call. Handlers that call
    /// it twice therefore build it twice.
    /// </summary>
    private static Scope ScopeOf(HttpContext c) => ScopeClaims.From(c.User);
}
