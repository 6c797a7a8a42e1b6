namespace Evsaria.Application;

using System.Data;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evsaria.Core;

public sealed partial class Commerce
{
    async Task<T> ExecuteAsync<T>(
        Scope scope, Permission permission, Guid commandId, string action, object request,
        Func<IUnitOfWork, Task<(T Result, Guid EntityId)>> operation, CancellationToken ct)
    {
        scope.Demand(permission);
        if (request is null)
            throw new RuleException("INVALID_REQUEST", "Le contenu de la demande est requis. / محتوى الطلب مطلوب.", 422);
        if (commandId == Guid.Empty)
            throw new RuleException("COMMAND_REQUIRED", "Demande incomplète : rechargez la page et recommencez. / الطلب ناقص: أعد تحميل الصفحة وأعد المحاولة.", 422);
        // The hash covers a format marker, the action, the acting user and the request. A command
        // id resent by another user or with any changed field therefore hashes differently and is
        // rejected as a conflict instead of being replayed.
        var body = JsonSerializer.Serialize(new { v = 2, action, user = scope.UserId, request }, Wire.Json);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body)));
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        // Idempotency and ordering must be decided by one command at a time.
        await tx.LockAsync("command:" + commandId, ct);
        // The shared locks below are taken after the per-command lock, always in the same order:
        // production purchasing, then document settlements. Keep this order wherever these locks
        // are combined.
        if (SerialiseProductionPurchases(action))
            await tx.LockAsync("production-purchasing", ct);
        if (action.StartsWith("container.", StringComparison.Ordinal)
            || action.StartsWith("ha.",      StringComparison.Ordinal)
            || action.StartsWith("stock.",   StringComparison.Ordinal)
            || action.StartsWith("warehouse.",StringComparison.Ordinal)
            || action.StartsWith("stocktake.",StringComparison.Ordinal)
            || action.StartsWith("lot.",     StringComparison.Ordinal)
            || action.StartsWith("fresh.",   StringComparison.Ordinal)
            || action.StartsWith("purchase-stock.cancelled.", StringComparison.Ordinal)
            // Commands that generate the next number must serialise
            // in the way payments do.
            || action.StartsWith("quote.",   StringComparison.Ordinal)
            || action.StartsWith("customer.",StringComparison.Ordinal)
            || action.StartsWith("sale.",    StringComparison.Ordinal)
            || action.StartsWith("sales.",   StringComparison.Ordinal)
            || action.StartsWith("serial.",  StringComparison.Ordinal)
            || action.StartsWith("pos.",     StringComparison.Ordinal)
            || action.Contains("voucher",    StringComparison.Ordinal)
            || action.StartsWith("ha.pos",   StringComparison.Ordinal))
            await tx.LockAsync("document-settlements", ct);
        var existing = await tx.CommandAsync(commandId, ct);
        if (existing is not null)
        {
            // The same id with the same hash is a resend, so the stored result is returned and the
            // operation, audit and event are not repeated.
            if (existing.Hash != hash)
                throw new RuleException("IDEMPOTENCY_CONFLICT",
                    "Cette opération a déjà été envoyée avec d’autres valeurs. Rechargez la page avant de recommencer. / أرسلت هذه العملية مسبقا بقيم أخرى. أعد تحميل الصفحة قبل المحاولة من جديد.", 409);
            var replay = JsonSerializer.Deserialize<T>(existing.ResultJson, Wire.Json)!;
            // Identifier notices are recomputed from the replayed result. This lets a resent
            // request show the caller the same notices as the first delivery.
            var replayedIdentifierNotices = await DocumentIdentifierNoticesAsync(tx, action, replay!, ct);
            Notices.Value?.AddRange(replayedIdentifierNotices);
            return replay;
        }
        // The operation, audits, queued event and command record all go through one transaction.
        // If any step throws, none of them is committed, and the command id stays free for a
        // retry.
        var (result, entityId) = await operation(tx);
        // Notices are computed inside the transaction but published only after the commit. A
        // rolled-back command therefore never reports notices.
        var identifierNotices = await DocumentIdentifierNoticesAsync(tx, action, result!, ct);
        await tx.AuditAsync(action, entityId, ct);
        // Forced codes from the request and from the result are merged and de-duplicated. A code
        // declared in the basket and frozen on the sale line is audited once per code and product
        // pair.
        foreach (var (code, product) in ForcedCodes(request).Concat(ForcedCodes(result)).Distinct())
            await tx.AuditAsync("fiscal.code-force:" + code + ":" + product, entityId, ct);
        await tx.AppendEventAsync(new QueueEntry(Guid.NewGuid(), action, entityId, _timeProvider.GetUtcNow(), "Pending"), ct);
        await tx.SaveCommandAsync(commandId, new CommandRecord(hash, JsonSerializer.Serialize(result, Wire.Json)), ct);
        // This fault point sits after everything is written and before the commit. It exercises
        // the case where all work is discarded and the command is not recorded.
        _faults.Hit("before-commit");
        await tx.CommitAsync(ct);
        Notices.Value?.AddRange(identifierNotices);
        // Point-of-sale tickets (and e-invoices) print the in-force
        // legal identifiers; after a fiscal document the badge must change.
        if (action.StartsWith("fiscal.", StringComparison.Ordinal))
            InvalidateFiscalBadge(scope);
        return result;
    }

    /// <summary>Every literal fiscal code of a payload, as (code, product): the basket's
    /// own declaration and the sale's frozen line forcing, closed over nested results.
    /// Used to audit `fiscal.code-force:{code}:{product}`.</summary>
    static IEnumerable<(string Code, Guid ProductId)> ForcedCodes(object? o)
    {
        if (o is null) yield break;
        // A native result is audited through its wrapped object only, not through the wrapper's
        // own properties.
        if (o is Evsaria.Core.IHabillementPosNativeResult native)
        {
            foreach (var f in ForcedCodes(native.NativeObject)) yield return f;
            yield break;
        }
        foreach (var pr in o.GetType().GetProperties())
        {
            // Indexer properties are skipped because GetValue without index arguments throws on
            // them.
            if (pr.GetIndexParameters().Length > 0) continue;
            if (typeof(IEnumerable<BasketLine>).IsAssignableFrom(pr.PropertyType)
                && pr.GetValue(o) is IEnumerable<BasketLine> basket)
                foreach (var l in basket)
                    if (!string.IsNullOrWhiteSpace(l.TaxCode))
                        yield return (l.TaxCode.Trim().ToUpperInvariant(), l.ProductId);
            if (typeof(IEnumerable<SaleLine>).IsAssignableFrom(pr.PropertyType)
                && pr.GetValue(o) is IEnumerable<SaleLine> lines)
                foreach (var l in lines)
                    if (l.TaxForced is not null && l.TaxCode is not null)
                        yield return (l.TaxCode, l.ProductId);
        }
    }

    /// <summary>
    /// The amount is held in minor units, so 123456 formats as 1 234,56 DA in French grouping.
    /// </summary>
    static string Money(long m) =>
        ((decimal)m / 100).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")) + " DA";

    public async Task<CompanyProfile> CompanyAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.UseWorkstation);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // Before the company is initialised, a blank profile is returned instead of an error.
        return await tx.CompanyReadyAsync(ct) ? await tx.CompanyAsync(ct)
            : new CompanyProfile("", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "",
                true, null, null, 0, null, null, true, 0, null, null, false, null);
    }

    public async Task<bool> CompanyReadyAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.UseWorkstation);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        return await tx.CompanyReadyAsync(ct);
    }

    public async Task<(byte[] Bytes, string Type)?> CompanyLogoAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.UseWorkstation);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        return await tx.CompanyReadyAsync(ct) ? await tx.CompanyLogoAsync(ct) : null;
    }

    /// <summary>The logo replaces, clears or keeps independently of the rest of the
    /// profile, so saving text never rewrites the bytes and a logo-only save leaves the
    /// text exactly as it was.</summary>
    public Task<CompanyProfile> SaveCompanyAsync(
        Scope scope, Guid commandId, SaveCompanyProfile request, CancellationToken ct = default)
    {
        return ExecuteAsync(scope, Permission.EditOwnCompanyProfile, commandId, "company.saved", request, async tx =>
        {
            // The company lock is taken inside the command transaction and after the shared
            // command locks. Each save then reads the current profile while holding that lock.
            await RequireCompanyAsync(tx, ct);
            await tx.LockAsync("company", ct);
            var current = await tx.CompanyAsync(ct);
            var next = CompanyRules.Apply(current, request, _timeProvider.GetUtcNow(), scope.UserId);
            // The matricule is the company's legal identity.
            IdFormats.RequireChanged("Fiche entreprise", (current.Rc, current.Nif, current.Nis, current.Ai), (next.Rc, next.Nif, next.Nis, next.Ai));
            // Without the stamp-duty permission, both duty settings are kept from the stored
            // profile, whatever the request sent.
            if (!scope.Can(Permission.EditCompanyStampDuty))
                next = next with { StampDuty = current.StampDuty, StampDutyOnTickets = current.StampDutyOnTickets };
            else if (next.StampDutyOnTickets != current.StampDutyOnTickets)
            {
                // A ticket duty is taken at the sales counter, on the spot, so it turns on
                // or off the very day the setting is saved: planned changes already due
                // are dropped.
                var (plan, version) = await PlannedStampsAsync(tx, true, ct);
                var today = Today(_timeProvider);
                // Only planned entries starting today or earlier are dropped; future entries are
                // kept. Nothing is written when none were removed.
                if (plan.RemoveAll(i => i.From <= today) > 0)
                    await SavePlannedStampsAsync(tx, plan, version, ct);
            }
            await tx.SaveCompanyAsync(next, ct);
            return (next, Guid.Empty);
        }, ct);
    }

    public Task<CompanyProfile> SaveCompanyLogoAsync(
        Scope scope, Guid commandId, SaveCompanyLogo request, CancellationToken ct = default)
    {
        // Only the expected version, content type and Base64 length are hashed, not the image
        // itself. Two payloads of equal length under one command id are therefore treated as the
        // same command.
        return ExecuteAsync(scope, Permission.EditOwnCompanyProfile, commandId, "company.logo.saved",
            new { request?.ExpectedVersion, request?.ContentType, length = request?.Base64?.Length ?? 0 }, async tx =>
        {
            await RequireCompanyAsync(tx, ct);
            await tx.LockAsync("company", ct);
            var current = await tx.CompanyAsync(ct);
            // A missing request also fails here, because its null version never equals the stored
            // version.
            if (current.Version != request?.ExpectedVersion)
                throw new RuleException("VERSION_CONFLICT", "La fiche de l’entreprise a changé. Rechargez la page. / تغيرت بطاقة المؤسسة. أعد تحميل الصفحة.", 409);
            // An empty or blank Base64 value clears the logo, but it still bumps the version, like
            // a replacement does.
            if (string.IsNullOrWhiteSpace(request!.Base64))
            {
                var cleared = current with { LogoHash = null, LogoType = null,
                    Version = current.Version + 1, UpdatedAt = _timeProvider.GetUtcNow(), UpdatedBy = scope.UserId };
                await tx.SaveCompanyLogoAsync(cleared, null, null, ct);
                return (cleared, Guid.Empty);
            }
            var (bytes, type) = CompanyRules.Logo(request, "logo");
            // The stored hash keeps the first 16 hex characters of the SHA-256, which is 64 bits,
            // in lower case.
            var next = current with { LogoHash = Convert.ToHexString(SHA256.HashData(bytes))[..16].ToLowerInvariant(), LogoType = type,
                Version = current.Version + 1, UpdatedAt = _timeProvider.GetUtcNow(), UpdatedBy = scope.UserId };
            await tx.SaveCompanyLogoAsync(next, bytes, type, ct);
            return (next, Guid.Empty);
        }, ct);
    }

    public async Task<(byte[] Bytes, string Type)?> CompanyStampAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.UseWorkstation);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // Not ready yet is a provisioning state (no stamp can exist before the
        // initialisation guard has run), not an error, the same as the logo.
        return await tx.CompanyReadyAsync(ct) && await tx.CompanyStampReadyAsync(ct)
            ? await tx.CompanyStampAsync(ct) : null;
    }

    /// <summary>Same convention as the logo, with the recovery that matters most here:
    /// a data folder whose stamp table is not installed cannot receive a stamp until
    /// the guard is re-run (server --init-company) — said plainly rather than failing
    /// as a missing table.</summary>
    public Task<CompanyProfile> SaveCompanyStampAsync(
        Scope scope, Guid commandId, SaveCompanyLogo request, CancellationToken ct = default)
    {
        return ExecuteAsync(scope, Permission.EditOwnCompanyProfile, commandId, "company.stamp.saved",
            new { request?.ExpectedVersion, request?.ContentType, length = request?.Base64?.Length ?? 0 }, async tx =>
        {
            await RequireCompanyAsync(tx, ct);
            // The installation check runs before the company lock. A folder without the stamp
            // table fails with a recovery message and never reaches the write.
            if (!await tx.CompanyStampReadyAsync(ct))
                throw new RuleException("COMPANY_NOT_INSTALLED", "Cachet non installé : lancer le serveur une fois avec --init-company après sauvegarde. / الختم غير مثبت: شغّل الخادم مرة واحدة مع --init-company بعد النسخ الاحتياطي.", 409);
            await tx.LockAsync("company", ct);
            var current = await tx.CompanyAsync(ct);
            if (current.Version != request?.ExpectedVersion)
                throw new RuleException("VERSION_CONFLICT", "La fiche de l’entreprise a changé. Rechargez la page. / تغيرت بطاقة المؤسسة. أعد تحميل الصفحة.", 409);
            if (string.IsNullOrWhiteSpace(request!.Base64))
            {
                var cleared = current with { StampHash = null, StampType = null,
                    Version = current.Version + 1, UpdatedAt = _timeProvider.GetUtcNow(), UpdatedBy = scope.UserId };
                await tx.SaveCompanyStampAsync(cleared, null, null, ct);
                return (cleared, Guid.Empty);
            }
            var (bytes, type) = CompanyRules.Logo(request, "cachet");
            var next = current with { StampHash = Convert.ToHexString(SHA256.HashData(bytes))[..16].ToLowerInvariant(), StampType = type,
                Version = current.Version + 1, UpdatedAt = _timeProvider.GetUtcNow(), UpdatedBy = scope.UserId };
            await tx.SaveCompanyStampAsync(next, bytes, type, ct);
            return (next, Guid.Empty);
        }, ct);
    }

    /// <summary>
    /// The invoice's own statement of terms: payment conditions and due date (the customer's
    /// file overrides the workstation's standing conditions), and the stamp duty on the
    /// note — the company's own terms printed on its own outgoing document.
    /// </summary>
    public async Task<PrintTerms> InvoiceTermsAsync(Scope scope, Sale sale, CancellationToken ct = default)
    {
        scope.Demand(Permission.UseWorkstation);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var ready = await tx.CompanyReadyAsync(ct);
        var company = ready ? await tx.CompanyAsync(ct)
            : new CompanyProfile("", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "",
                true, null, null, 0, null, null, true, 0, null, null, false, null);
        string? conditions = null;
        // The customer's own terms win only when they are non-blank. Otherwise the company's terms
        // apply, and if both are empty, conditions stay null.
        if (sale.CustomerId is { } cid && await tx.CustomerAsync(cid, ct) is { } c
            && !string.IsNullOrWhiteSpace(c.Details?.PaymentTerms)) conditions = c.Details.PaymentTerms;
        if (conditions is null && company.PaymentTerms.Length > 0) conditions = company.PaymentTerms;
        IReadOnlyList<Instalment>? plan = null;
        // An instalment plan is looked up only for an unpaid balance and only when the schedule
        // table exists. When a plan is found, it replaces the single due date.
        if (sale.Totals.DueMinor > 0 && (await tx.ExistingTablesAsync([ "customer_schedules" ], ct)).Contains("customer_schedules")
            && await tx.CustomerScheduleAsync(sale.Id, ct) is { } sch)
            plan = sch.Instalments;
        // The due date is counted from the posting date at UTC+1. For example, a sale posted at
        // 23:30 UTC on 31 January counts from 1 February.
        DateOnly? dueOn = sale.Totals.DueMinor > 0 && plan is null
            ? PaymentTermsRules.DueOn(DateOnly.FromDateTime(sale.PostedAt.ToOffset(TimeSpan.FromHours(1)).DateTime), conditions, company.DueDays) : null;
        // The sale's own stored duty where the stamp table exists; otherwise
        // it is computed from the company's regime.
        long stampDutyMinor = await tx.StampTableAsync(ct)
            ? sale.StampDutyMinor
            : company.StampDuty && sale.CustomerOrderId is not null && StampDutyRules.Applies(sale.PaymentMethod, sale.Totals.ReceivedMinor)
                ? StampDutyRules.Compute(sale.Totals.TotalMinor) : 0L;
        // The note mentions the stamp duty only for an order-linked sale that still has an amount
        // due.
        var stampOnNote = company.StampDuty && sale.CustomerOrderId is not null && sale.Totals.DueMinor > 0;
        var stampUri = await StampUriAsync(tx, ready, company, ct);
        return new(2, conditions, dueOn, plan, stampDutyMinor, stampUri, stampOnNote);
    }

    /// <summary>
    /// The same statement for a quotation: payment conditions from the customer's file, else
    /// the workstation's standing conditions — and no due date, which a quotation does not have.
    /// </summary>
    public async Task<PrintTerms> QuoteTermsAsync(Scope scope, Guid? customerId, CancellationToken ct = default)
    {
        scope.Demand(Permission.UseWorkstation);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var ready = await tx.CompanyReadyAsync(ct);
        var company = ready ? await tx.CompanyAsync(ct)
            : new CompanyProfile("", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "",
                true, null, null, 0, null, null, true, 0, null, null, false, null);
        string? conditions = null;
        if (customerId is { } cid && await tx.CustomerAsync(cid, ct) is { } c
            && !string.IsNullOrWhiteSpace(c.Details?.PaymentTerms)) conditions = c.Details.PaymentTerms;
        if (conditions is null && company.PaymentTerms.Length > 0) conditions = company.PaymentTerms;
        var stampUri = await StampUriAsync(tx, ready, company, ct);
        // A quotation carries no due date, no plan and zero duty, but it does carry the stamp
        // image.
        return new(2, conditions, null, null, 0L, stampUri, false);
    }

    /// <summary>The company's signature + cachet as a data URI for the HTML documents,
    /// or null under the graceful-degrade convention.</summary>
    static async Task<string?> StampUriAsync(IUnitOfWork tx, bool ready, CompanyProfile company, CancellationToken ct)
    {
        // The image is read only when the profile records a stamp hash and the table exists, so a
        // missing stamp yields null instead of an error.
        return ready && company.StampHash is not null && await tx.CompanyStampReadyAsync(ct)
               && await tx.CompanyStampAsync(ct) is { } st
            ? "data:" + st.Type + ";base64," + Convert.ToBase64String(st.Image) : null;
    }

    /// <summary>The whole policy, once per document rather than once per line: readiness, the
    /// applicability switch and the squaring window are properties of the document, not of
    /// its articles.</summary>
    internal async Task<(bool Switch, bool Squared)> StampPolicyAsync(IUnitOfWork tx, CancellationToken ct)
    {
        // Without the stamp table or an initialised company, both answers are false and no duty
        // applies anywhere.
        if (!await tx.StampTableAsync(ct) || !await tx.CompanyReadyAsync(ct)) return (false, false);
        var c = await tx.CompanyAsync(ct);
        bool squared = (await TicketStampNowAsync(tx, c, ct)).on;
        // Squared is never true unless the switch is also on.
        return (c.StampDuty && c.IsSet, c.StampDuty && c.IsSet && squared);
    }

    /// <summary>Whether a cash sale carries the duty under the given policy: a sale
    /// tied to no order, delivery, planned payment or production order follows the
    /// squaring answer, any other follows the switch.</summary>
    internal static bool StampApplies(
        (bool Switch, bool Squared) policy, Sale sale, string method) =>
        !OpeningBalanceRules.NotTradeSale(sale)
        && method == "Cash"
        && (sale.CustomerOrderId is null
            ? sale.CustomerDeliveryId is null && sale.PlannedPayment is null && sale.FabOrderNumber is null ? policy.Squared : policy.Switch
            : policy.Switch);

    /// <summary>
    /// As <see cref="StampApplies"/>, and also for a cash sale that already has a recap
    /// while the switch is on but the window is not squared.
    /// </summary>
    internal static async Task<bool> StampAppliesAsync(
        IUnitOfWork tx, (bool Switch, bool Squared) policy, Sale sale, string method, CancellationToken ct)
        => StampApplies(policy, sale, method)
           || method == "Cash" && policy.Switch && !policy.Squared
              && await tx.RecapAsync(sale.Id, ct) is not null;

    /// <summary>
    /// The view also reports whether the table is installed. This lets a disabled policy be told
    /// apart from an uninstalled one.
    /// </summary>
    public async Task<object> StampPolicyViewAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.UseWorkstation);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var (enabled, squared) = await StampPolicyAsync(tx, ct);
        var installed = await tx.StampTableAsync(ct);
        return new { enabled, squared, installed };
    }

    public async Task<IReadOnlyList<StampDuty>> SaleStampDutiesAsync(Scope scope, Guid saleId, CancellationToken ct = default)
    {
        scope.Demand(Permission.UseWorkstation);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        return await tx.StampDutiesAsync(saleId, ct);
    }
}
