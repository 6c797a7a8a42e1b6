/*
 * Serves the fiscal side of the commerce service: an IFU revenue-versus-threshold tile, a
 * short-lived alert badge, upcoming filing deadlines with per-user hiding, fiscal-control and
 * document settings, mandatory-mention checks, customer identifier alerts and proforma issuance
 * from quotes. Read paths check the caller's rights, open a read unit of work and fall back to
 * null, an empty list or defaults when the fiscal or document module is not installed. Most writes
 * run inside ExecuteAsync with a permission, command id and operation name, and take a named lock
 * before reading the current state, so a version check and the save that follows happen under it.
 * The badge is kept in BadgeCache keyed by dossier, tenant and site.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>Carte IFU : chiffre d’affaires de l’année face au seuil. Tous les montants en centimes.</summary>
    internal async Task<object?> IfuTileCoreAsync(IUnitOfWork tx, CancellationToken ct)
    {
        // With the fiscal module absent the tile is null rather than an error, so callers can
        // simply hide it.
        if (!await tx.FiscalReadyAsync(ct))
            return null;

        var today = Today(_timeProvider);
        var regimes = await tx.FiscalRegimesAsync(ct);
        // The regime is the one in force today according to the stored history, and is null if
        // none covers today.
        var regime = FiscalRules.RegimeAt(regimes, today)?.Regime;
        var (from, to) = YearRange(today.Year);
        var (sales, returnsMinor) = await tx.RevenueAsync(from, to, ct);
        // Net turnover in centimes: sales 1,200,000 with returns 50,000 give caMinor 1,150,000.
        var caMinor = sales - returnsMinor;
        var ifu = FiscalRules.IsIfu(regime);
        var thresholdMinor = IfuTax.ThresholdMinor(regime, await tx.FiscalParamsAsync(ct), today);
        // Computed in decimal and rounded to one place; a zero or negative threshold gives 0
        // instead of dividing. Turnover 900,000 against a threshold of 1,000,000 gives 90.0.
        var percent = thresholdMinor > 0 ? Math.Round((decimal)caMinor * 100 / thresholdMinor, 1) : 0m;
        // Outside IFU the level is "none" whatever the percent. Otherwise it is "bad" from 100,
        // "warn" from 80 and "ok" below. The comparison uses the rounded value, so 99.96 becomes
        // 100.0 and already reads "bad".
        return new
        {
            year = today.Year, regime,
            label = FiscalRules.Label(regime),
            ifu,
            caMinor, salesMinor = sales, returnsMinor,
            thresholdMinor, percent,
            level = !ifu ? "none" : percent >= 100 ? "bad" : percent >= 80 ? "warn" : "ok",
        };
    }

    /// <summary>Carte IFU, réservée au responsable ou à un compte qui lit la fiscalité.</summary>
    public async Task<object?> IfuTileAsync(Scope scope, CancellationToken ct = default)
    {
        // The right is checked before any store transaction is opened.
        RequireFiscalReader(scope);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        return await IfuTileCoreAsync(tx, ct);
    }

    private static void RequireFiscalReader(Scope scope)
    {
        // Either right is enough. Otherwise a 403 FORBIDDEN is raised, and its details name
        // ReadCosts.
        if (!scope.Can(Permission.ViewCosts) && !scope.Can(Permission.ManageFiscalControls))
            throw new RuleException("FORBIDDEN",
                "Les contrôles et déclarations fiscales sont réservés au responsable, ou à un compte qui a le droit « Voir les coûts d’achat » ou « Fiscalité ». / مخصص للمسؤول.",
                403) { Details = new { permission = "ReadCosts" } };
    }

    /// <summary>Centre de contrôles fiscaux : alertes.</summary>
    public async Task<FiscalControlsView> FiscalControlsAsync(Scope scope, CancellationToken ct = default)
    {
        // Same gate as the tile; the read itself runs in FiscalControlsReadAsync inside this
        // transaction.
        RequireFiscalReader(scope);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        return await FiscalControlsReadAsync(scope, tx, ct);
    }

    /// <summary>
    /// Builds a single-line summary of an invoice correction, in Arabic when ar is set and in
    /// French otherwise. Changed parts are listed in a fixed order (date, total, texts, mentions,
    /// payment) and joined with " ; " or the Arabic comma.
    /// </summary>
    private static string CorrectionText(CorrectedInvoiceRow x, bool ar)
    {
        var changes = new List<string>();
        if (x.Changes.Contains("date"))
            changes.Add($"{(ar ? "التاريخ" : "date")} {Local(x.DateBefore)[..10]} → {Local(x.DateAfter)[..10]}");
        if (x.Changes.Contains("price"))
            changes.Add($"{(ar ? "المجموع" : "total")} {Money(x.TotalBefore)} → {Money(x.TotalAfter)}");
        if (x.Changes.Contains("text"))
            changes.Add(ar ? "النصوص" : "textes");
        if (x.Changes.Contains("mentions"))
            changes.Add(ar ? "البيانات" : "mentions");
        if (x.Changes.Contains("payment"))
            changes.Add(ar ? "طريقة الدفع" : "mode de paiement");
        // The "by" part is left out entirely when no name is recorded.
        var who = string.IsNullOrEmpty(x.ByName) ? "" : (ar ? " من طرف " : " par ") + x.ByName;
        return ar
            ? $"{x.Number} — {x.CustomerName ?? "—"} — صححت في {Local(x.At)}{who} — {string.Join("، ", changes)} — السبب: {x.Reason}"
            : $"{x.Number} — {x.CustomerName ?? "—"} — corrigée le {Local(x.At)}{who} — {string.Join(" ; ", changes)} — motif : {x.Reason}";
    }

    /// <summary>Vide le badge en cache du dossier et du site.</summary>
    internal static void InvalidateFiscalBadge(Scope scope) =>
        BadgeCache.TryRemove((DossierContext.Current, scope.TenantId, scope.SiteId), out _);

    /// <summary>Badge des alertes fiscales, gardé 60 s au plus par dossier et site. Vide pour les comptes sans droit fiscal.</summary>
    public async Task<object> FiscalBadgeAsync(Scope scope, CancellationToken ct = default)
    {
        // Accounts without a fiscal right get a zero count with no codes field, and nothing is
        // cached for them.
        if (!scope.Can(Permission.ViewCosts) && !scope.Can(Permission.ManageFiscalControls))
            return new { count = 0, color = "none" };
        // The dossier is part of the key, so two dossiers with the same tenant and site never
        // share a badge.
        var key = (DossierContext.Current, scope.TenantId, scope.SiteId);
        var now = _timeProvider.GetUtcNow();
        // A cached entry is used only if it is under 60 seconds old and not stamped later than
        // now. Stored at t, it is reused at t+59 s and recomputed at t+60 s, and also recomputed
        // if the clock has gone backwards.
        if (BadgeCache.TryGetValue(key, out var hit) && now - hit.Item1 < TimeSpan.FromSeconds(60) && now >= hit.Item1)
            return hit.Item2!;
        // A miss runs the full controls read, which checks rights again and opens its own
        // transaction.
        var view = await FiscalControlsAsync(scope, ct);
        // Alerts at level "info" never count toward the badge.
        var shown = view.Alerts.Where(x => x.Level != "info").ToArray();
        // The colour is "bad" if any shown alert is bad, "warn" if there are shown alerts but none
        // is bad, and "none" when there are none.
        var value = new { count = shown.Length,
            color = shown.Any(x => x.Level == "bad") ? "bad" : shown.Length > 0 ? "warn" : "none",
            codes = shown.Select(x => x.Code).ToArray() };
        // The entry is overwritten together with the time it was computed, which drives the
        // 60-second check above.
        BadgeCache[key] = (now, value);
        return value;
    }

    /// <summary>Réglage des contrôles fiscaux, enregistré sous verrou avec contrôle de version.</summary>
    public Task<FiscalControlSettings> SaveFiscalControlSettingsAsync(Scope scope, Guid commandId, SaveFiscalControlSettings request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.ManageFiscalControls, commandId, "fiscal.controls.settings", request, async tx =>
        {
            // The settings cannot be saved until the fiscal-control tables exist; the caller gets
            // a 409.
            if (!await tx.FiscalControlsReadyAsync(ct))
                throw new RuleException("MODULE_NOT_INSTALLED",
                    "Contrôles fiscaux non installés : lancez le serveur une fois avec --init-fiscal-controls. / المراقبة الجبائية غير مثبتة: شغّل الخادم مرة واحدة مع --init-fiscal-controls.", 409);
            // The lock is taken before the read, so the version compare and the save are not
            // interleaved with another save holding the same lock.
            await tx.LockAsync("fiscal-settings", ct);
            var current = await tx.FiscalControlSettingsAsync(ct);
            // Optimistic check: the client sends the version it loaded, and any other version
            // means someone saved in between.
            if (current.Version != request.ExpectedVersion)
                throw new RuleException("VERSION_CONFLICT", "Réglage modifié entre-temps : rechargez. / تم تعديل الإعداد: أعد التحميل.", 409);
            // The input is trimmed and matched case-sensitively against English or French words,
            // then stored as "warn" or "silent". Null, empty or any other word gives a 422.
            var below = (request.BelowCost ?? "").Trim() switch { "warn" or "avertir" => "warn", "silent" or "rien" => "silent", _ =>
                throw new RuleException("INVALID_REQUEST", "Choisissez « Avertir » ou « Ne rien dire ». / اختر « تنبيه » أو « عدم التنبيه ».", 422) };
            // The record copy keeps every other field, raises the version by one and stamps the
            // time and the user.
            var next = current with { BelowCost = below, Version = current.Version + 1, UpdatedAt = _timeProvider.GetUtcNow(), UpdatedBy = scope.UserId };
            await tx.SaveFiscalControlSettingsAsync(next, ct);
            // The audit action carries the chosen value, for example
            // fiscal.controls.below-cost:silent.
            await tx.AuditAsync("fiscal.controls.below-cost:" + below, Guid.Empty, ct);
            return (next, Guid.Empty);
        }, ct);

    /// <summary>Échéances fiscales à venir (G50, G12), hors celles que l’utilisateur a masquées. Réservé au responsable ou à un lecteur fiscal.</summary>
    public async Task<IReadOnlyList<Echeance>> FiscalEcheancesAsync(Scope scope, CancellationToken ct = default)
    {
        // ReadSelf is demanded first. Accounts that have it but neither fiscal right then get an
        // empty list instead of the 403 that FiscalControlsAsync raises.
        scope.Demand(Permission.ReadSelf);
        if (!scope.Can(Permission.ViewCosts) && !scope.Can(Permission.ManageFiscalControls))
            return Array.Empty<Echeance>();
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        if (!await tx.FiscalReadyAsync(ct))
            return Array.Empty<Echeance>();
        var today = Today(_timeProvider);
        var regimes = await tx.FiscalRegimesAsync(ct);
        var regime = FiscalRules.RegimeAt(regimes, today)?.Regime;
        // First day of the previous month. Any day in March gives the first of February, and
        // January gives the first of December of the year before.
        var prevMonth = new DateOnly(today.Year, today.Month, 1).AddMonths(-1);
        // The window runs from Algiers-local midnight of that day, converted to UTC, up to now.
        var rows = await tx.StampDutiesBetweenAsync(new DateTimeOffset(prevMonth.ToDateTime(TimeOnly.MinValue), CashDayRules.Algiers).ToUniversalTime(), _timeProvider.GetUtcNow(), ct);
        // A single stamp-duty row with a positive amount in the window marks the period as
        // stamped, and this is passed on to the deadline rules.
        var stamped = rows.Any(x => x.Item1.AmountMinor > 0);
        var receiptDay = today;
        var receiptParams = await tx.FiscalParamsAsync(ct);
        var echeances = Echeances.Upcoming(receiptDay, receiptParams, regime, stamped, 7);
        var gone = await tx.FiscalDismissalsAsync(scope.UserId, ct);
        // Deadlines this user has hidden are dropped by key; other users still see them.
        return echeances.Where(e => !gone.Contains(e.Key)).ToArray();
    }

    /// <summary>Masque une échéance pour l’utilisateur courant.</summary>
    public Task<object> DismissEcheanceAsync(Scope scope, Guid commandId, DismissEcheance request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.ReadSelf, commandId, "fiscal.echeance.dismiss", request, async tx =>
        {
            // A null request or key becomes empty, which the pattern then rejects.
            var key = (request?.Key ?? "").Trim();
            // Only "G50:" followed by four digits, a dash and two digits, or "G12:" or "G12bis:"
            // followed by four digits, is accepted. The pattern is anchored and case-sensitive.
            if (!System.Text.RegularExpressions.Regex.IsMatch(key, @"^(G50:\d{4}-\d{2}|G12:\d{4}|G12bis:\d{4})$"))
                throw new RuleException("INVALID_REQUEST", "Échéance inconnue. / استحقاق غير معروف.", 422);
            await tx.AddFiscalDismissalAsync(scope.UserId, key, ct);
            return ((object)new { key, hidden = true }, Guid.Empty);
        }, ct);

    /// <summary>Attribue à un poste un code caisse de deux caractères (par exemple 01).</summary>
    public async Task<string> SetPosteCodeAsync(Scope scope, string poste, string? code, CancellationToken ct = default)
    {
        scope.Demand(Permission.Configure);
        // Trimmed and upper-cased: " ab " becomes "AB", while "1" or "001" fail the two-character
        // rule.
        var c = (code ?? "").Trim().ToUpperInvariant();
        if (!System.Text.RegularExpressions.Regex.IsMatch(c, "^[A-Z0-9]{2}$"))
            throw new RuleException("POSTE_CODE", "Code caisse : 2 lettres ou chiffres (par exemple 01). / رمز الصندوق: حرفان أو رقمان.", 422);
        // The code is checked before the poste, so a bad code is reported even when the poste is
        // also blank.
        if (string.IsNullOrWhiteSpace(poste))
            throw new RuleException("POSTE_REQUIRED", "Poste inconnu. / الجهاز غير معروف.", 422);
        // A write transaction is opened directly here rather than through ExecuteAsync, so the
        // commit below is required for the change to persist.
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        await tx.LockAsync("poste-codes", ct);
        await tx.SetPosteCodeAsync(poste, c, ct);
        // The audit names the new code and targets the site.
        await tx.AuditAsync("poste.code:" + c, scope.SiteId, ct);
        await tx.CommitAsync(ct);
        return c;
    }

    static DateTimeOffset DayStart(DateOnly d) =>
        new DateTimeOffset(d.ToDateTime(TimeOnly.MinValue), CashDayRules.Algiers);

    /// <summary>Réglages des documents, en lecture seule ; valeurs par défaut si le module n’est pas installé.</summary>
    public async Task<DocSettingsView> DocSettingsAsync(Scope scope, CancellationToken ct = default)
    {
        // Any reader can see document settings; no fiscal right is needed.
        scope.Demand(Permission.ReadSelf);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var ready = await tx.FiscalDocsReadyAsync(ct);
        // With the module absent, or with no stored row, a version-0 default is shown.
        var s = ready
            ? await tx.DocSettingsAsync(ct) ?? new DocSettings(0, "actuel", null, null, "a4", "fr-ar", "fr", null, "auto", null, null, "recapitulative")
            : new DocSettings(0, "actuel", null, null, "a4", "fr-ar", "fr", null, "auto", null, null, "recapitulative");
        var mods = await tx.ModuleSettingsAsync(ct);
        // The ready flag lets clients tell stored settings from defaults. The trade comes from the
        // stored value combined with the module activity.
        return new DocSettingsView(ready, s, mods.Activity, DocSettingsRules.MetierOf(s.Metier, mods.Activity));
    }

    /// <summary>Enregistre les réglages des documents sous verrou, avec contrôle de version.</summary>
    public Task<DocSettingsView> SaveDocSettingsAsync(Scope scope, Guid commandId, SaveDocSettings request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Configure, commandId, "documents.settings", request, async tx =>
        {
            if (!await tx.FiscalDocsReadyAsync(ct))
                throw new RuleException("MODULE_NOT_INSTALLED",
                    "Réglages des documents non installés sur cette base : lancer le serveur une fois avec --init-fiscal-documents après sauvegarde. / إعدادات الوثائق غير مثبتة في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-fiscal-documents بعد النسخ الاحتياطي.",
                    409);
            await tx.LockAsync("doc-settings", ct);
            // With no stored row, validation starts from a version-0 base.
            var current = await tx.DocSettingsAsync(ct) ?? new DocSettings(0, "classique", null, null, "a4", "fr-ar", "fr", null, "auto", null, null, "recapitulative");
            // Validation builds the next settings from the request and the current ones, stamped
            // with the time and the user.
            var next = DocSettingsRules.Validate(request, current, _timeProvider.GetUtcNow(), scope.UserId);
            // The version read under the lock is handed to the save together with the new
            // settings.
            await tx.SaveDocSettingsAsync(next, current.Version, ct);
            var mods = await tx.ModuleSettingsAsync(ct);
            // Module settings are read again in the same transaction so the returned view matches
            // what was saved.
            return (new DocSettingsView(true, next, mods.Activity, DocSettingsRules.MetierOf(next.Metier, mods.Activity)), Guid.Empty);
        }, ct);

    /// <summary>Vérifie les mentions obligatoires du vendeur et, s’il y en a un, du client. Les identifiants fiscaux restent facultatifs.</summary>
    internal async Task RequireMentionsAsync(IUnitOfWork tx, Guid? customerId, CancellationToken ct)
    {
        // Without the company module, no mention is enforced.
        if (!await tx.CompanyReadyAsync(ct))
            return;
        var company = await tx.CompanyAsync(ct);
        // Trial mode skips every check, but only while no licence is present.
        if (EffectiveTrial(company))
            return;
        // Missing fiscal identifiers never block; only the remaining seller mentions do, and those
        // are listed in the 409 details.
        var seller = MentionRules.SellerMissing(company).Where(x => !IdentifierMention(x)).ToArray();
        if (seller.Length > 0)
            throw new RuleException("MENTIONS_SELLER",
                "La fiche entreprise est incomplète : " + string.Join(", ", seller) + ". Les identifiants fiscaux sont facultatifs. / بطاقة المؤسسة ناقصة: الاسم أو العنوان. المعرفات الجبائية اختيارية.",
                409) { Details = new { missing = seller } };
        // With no customer, only the seller is checked.
        if (customerId is not Guid id)
            return;
        var customer = await tx.CustomerAsync(id, ct);
        // An unknown customer passes null details to the mention rules.
        var missing = MentionRules.CustomerMissing(customer?.Details).Where(x => !IdentifierMention(x)).ToArray();
        if (missing.Length > 0)
            throw new RuleException("MENTIONS_CUSTOMER",
                "Complétez l’adresse du client professionnel. Les identifiants fiscaux sont facultatifs. / أكمل عنوان الزبون المهني. المعرفات الجبائية اختيارية.",
                409) { Details = new { customerId = id, missing } };
    }

    /// <summary>
    /// Trial mode counts only while LicencePolicy reports no licence.
    /// </summary>
    internal static bool EffectiveTrial(CompanyProfile c) =>
        c.TrialMode && !LicencePolicy.Licensed();

    /// <summary>Empreinte SHA-256 du contenu d’un devis (client, validité, lignes, totaux, mode de prix).</summary>
    public static string QuoteHash(Quote q) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
            new { q.CustomerId, q.CustomerName, q.ValidUntil, q.Lines, q.Totals, q.PricingMode }, Wire.Json))));

    /// <summary>Clients actifs dont les identifiants manquent ou sont mal formés.</summary>
    public async Task<object> CustomerIdAlertsAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.ReadSelf);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var customers = await tx.CustomersAsync(ct);
        // Only non-archived professional customers whose tax id is blank are listed here.
        var missingTaxId = customers
            .Where(c => !c.Archived && MentionRules.Professional(c.Details) && string.IsNullOrWhiteSpace(c.Details.TaxId))
            .Select(c => new { id = c.Id, name = c.Name })
            .ToArray();
        // Non-archived customers with details and at least one format problem are listed, together
        // with the problems found.
        var invalidIds = customers
            .Where(c => !c.Archived && c.Details is { } d
                && IdFormats.Problems(d.RegistrationNumber, d.TaxId, d.StatisticalId, d.ArticleId, d.Nin, d.Rib).Count > 0)
            .Select(c => new { id = c.Id, name = c.Name,
                problems = IdFormats.Problems(c.Details!.RegistrationNumber, c.Details.TaxId, c.Details.StatisticalId, c.Details.ArticleId, c.Details.Nin, c.Details.Rib) })
            .ToArray();
        return new { missingTaxId, invalidIds };
    }

    /// <summary>Émet la facture proforma d’un devis ; la même est rendue tant que le devis n’a pas changé.</summary>
    public Task<Proforma> IssueProformaAsync(Scope scope, Guid commandId, IssueProforma request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Sell, commandId, "quote.proforma", request, async tx =>
        {
            // Proformas cannot be issued until the document tables exist; the caller gets a 409.
            if (!await tx.FiscalDocsReadyAsync(ct))
                throw new RuleException("MODULE_NOT_INSTALLED",
                    "Facture proforma non installée sur cette base : lancer le serveur une fois avec --init-fiscal-documents après sauvegarde. / الفاتورة الشكلية غير مثبتة في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-fiscal-documents بعد النسخ الاحتياطي.",
                    409);
            // The lock is per quote, so two concurrent requests for the same quote cannot both
            // take a number.
            await tx.LockAsync("proforma:" + request.QuoteId, ct);
            var quote = await tx.QuoteAsync(request.QuoteId, false, ct)
                ?? throw new RuleException("QUOTE_NOT_FOUND", "Devis introuvable. / عرض السعر غير موجود.", 404);
            var hash = QuoteHash(quote);
            var existing = await tx.ProformaAsync(quote.Id, ct);
            // An existing proforma is returned unchanged when the quote's hash still matches or
            // none was stored with it. This happens before the cancelled check, so a cancelled
            // quote still returns its earlier proforma.
            if (existing is not null && (existing.QuoteHash is null || existing.QuoteHash == hash))
                return (existing, quote.Id);
            // A changed quote gets a new proforma only if it is not cancelled.
            if (quote.Status == "Cancelled")
                throw new RuleException("QUOTE_CANCELLED", "Devis annulé : pas de facture proforma. / عرض السعر ملغى: لا فاتورة شكلية.", 409);
            var at = _timeProvider.GetUtcNow();
            var year = AlgYear(at);
            // The counter is per "PF" and Algerian year; counter 42 is formatted as PF-year-00042.
            var counter = await tx.NextDocCounterAsync("PF", year, ct);
            // The new proforma records the hash, so a later call with unchanged quote content
            // returns it again.
            var proforma = new Proforma(quote.Id, $"PF-{year}-{counter:D5}", at, CashDayRules.Day(quote.ValidUntil), scope.UserId, hash);
            await tx.AddProformaAsync(proforma, ct);
            await tx.AuditAsync("quote.proforma", quote.Id, ct);
            return (proforma, quote.Id);
        }, ct);

    public async Task<Proforma?> ProformaAsync(Scope scope, Guid quoteId, CancellationToken ct = default)
    {
        // The stored proforma is returned without comparing its hash, so it may predate the
        // quote's latest changes.
        scope.Demand(Permission.ReadSelf);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        return await tx.ProformaAsync(quoteId, ct);
    }
}
