/*
 * Handles the company's fiscal setup: regime declarations, dated fiscal parameter values, imports
 * of parameter tables, and the read views for the fiscal page and sales screens. Each write runs
 * through ExecuteAsync with a permission, a command id and an action name, and takes the named
 * "fiscal" lock before it reads the history it checks. A regime declaration also updates other
 * state when the new entry is already in force: it can switch the POS pricing mode and turn ticket
 * stamp duty on or off. When the entry starts later, the stamp change is stored as a planned item
 * instead. Parameter values can never take a date on or before the last sold document.
 */
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    // Déclaration d'un régime fiscal. Avec InitialRegimeId : confirmation du
    // défaut initial (IFU, personne physique), refusée si la configuration a
    // changé depuis l'assistant ou si une vente existe déjà.
    public Task<FiscalRegimeEntry> SetFiscalRegimeAsync(Scope scope, Guid commandId, SetFiscalRegime request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.ManageFiscal, commandId, "fiscal.regime", request, async tx =>
        {
            // The module must be installed before anything else is read; otherwise the command
            // stops with 409.
            if (!await tx.FiscalReadyAsync(ct)) throw new RuleException("MODULE_NOT_INSTALLED", "Module fiscal non installé : lancez le serveur une fois avec --init-fiscal-regime. / الوحدة الجبائية غير مثبتة: شغّل الخادم مرة واحدة مع --init-fiscal-regime.", 409);
            // Only the initial confirmation also takes the "document-settlements" lock, and it
            // takes it ahead of "fiscal"; it then takes "pos-pricing" and "company" below.
            if (request.InitialRegimeId is not null) await tx.LockAsync("document-settlements", ct);
            await tx.LockAsync("fiscal", ct);
            var regimes = await tx.FiscalRegimesAsync(ct);
            var parameters = await tx.FiscalParamsAsync(ct);
            var today = Today(_timeProvider);
            // The candidate is the active entry with the latest start date, with the latest record
            // time breaking ties; it is not limited to today, so it can be a future entry.
            var current = regimes.Where(FiscalRules.Active).OrderByDescending(x => x.EffectiveFrom).ThenByDescending(x => x.At).FirstOrDefault();
            var lastSaleDay = await tx.LastSaleDayAsync(ct);
            if (request.InitialRegimeId is { } initialId)
            {
                await tx.LockAsync("pos-pricing", ct);
                // The last sale day is read again now that "pos-pricing" is held, so a sale
                // committed between the first read and the lock is still seen.
                lastSaleDay = await tx.LastSaleDayAsync(ct); // sous le verrou
                await tx.LockAsync("company", ct);
                var initialCompany = await tx.CompanyAsync(ct);
                // The initial default is confirmed only as-is: an IFU declaration for a natural
                // person with no date, activity or exemption. The company profile must never have
                // been saved and must not be a legal entity, and no sale may exist. The history
                // must hold exactly one entry: the current one with the given id, awaiting
                // confirmation, created by migration, and already started.
                if (request.Regime != "IFU" || request.LegalForm != "PP"
                    || request.EffectiveFrom is not null || request.Activity is not null || request.ExemptFrom is not null || request.ExemptTo is not null
                    || initialCompany.Version != 0
                    || FiscalRules.CompanyIsPm(initialCompany.LegalForm)
                    || lastSaleDay is not null || regimes.Count != 1
                    || current is null || current.Id != initialId
                    || current.Status != "a_confirmer"
                    || current.Origin != "migration"
                    || current.EffectiveFrom > today)
                    throw new RuleException("INITIAL_DEFAULT_CHANGED", "La configuration a changé. Rechargez l’assistant : vos réglages existants sont conservés. / تغيرت الإعدادات. أعد تحميل المعالج: تبقى إعداداتك الحالية محفوظة.", 409);
            }
            // The request rewrites the unconfirmed candidate when it gives no date, repeats the
            // candidate's date, or keeps its regime (case-insensitive). Example: candidate IFU
            // from 2024-01-01, request IFU from 2025-03-01, so the candidate is rewritten and the
            // date comes back to 2024-01-01.
            var rewindsCandidate = current is not null && current.Status == "a_confirmer"
                && (request.EffectiveFrom is null || request.EffectiveFrom == current.EffectiveFrom
                    || string.Equals(current.Regime, request.Regime, StringComparison.OrdinalIgnoreCase));
            var declared = rewindsCandidate ? request with { EffectiveFrom = current!.EffectiveFrom } : request;
            // This date selects the IFU excluded-activities list in force for the declaration.
            var initialDate = declared.EffectiveFrom ?? today;
            // Without a company profile, a blank placeholder stands in, so the legal form passed
            // to Apply is an empty string.
            var companyReady = await tx.CompanyReadyAsync(ct);
            CompanyProfile company;
            if (companyReady) company = await tx.CompanyAsync(ct);
            else company = new CompanyProfile(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, true, null, null, 0, null, null, true, 0, null, null, false, null);
            // A rewritten candidate is left out of the history given to Apply, so the new entry is
            // not compared with the entry it replaces.
            var got = !rewindsCandidate ? regimes
                : [.. regimes.Where(signature => signature.Id != current!.Id)];
            // When the candidate is rewritten, Apply receives no last sale day.
            var entry = FiscalRules.Apply(
                got,
                declared,
                FiscalRules.Excluded(FiscalRules.At(parameters, "IFU.activites_exclues", initialDate)),
                rewindsCandidate ? null : lastSaleDay,
                today, scope.UserId, await WhoAsync(tx, scope, ct), _timeProvider.GetUtcNow(),
                company.LegalForm);
            // Marks the entry as the confirmed initial default; later reads see this origin
            // instead of whatever Apply set.
            if (request.InitialRegimeId is not null) entry = entry with { Origin = "initial_unified_160" };
            // A candidate that is in force and still unconfirmed blocks a different future change
            // until it is confirmed at its own date.
            if (current is not null && current.Status == "a_confirmer" && !rewindsCandidate
                && current.EffectiveFrom <= today && entry.EffectiveFrom > today)
                throw new RuleException("FISCAL_CONFIRM_FIRST", $"Confirmez d’abord votre régime actuel (« {FiscalRules.Label(current.Regime)} », à sa date), puis déclarez le changement prévu le {entry.EffectiveFrom:dd/MM/yyyy}. / أكد أولا نظامك الحالي (في تاريخه)، ثم صرّح بالتغيير المبرمج في {entry.EffectiveFrom:dd/MM/yyyy}.", 409);
            if (!rewindsCandidate)
            {
                // Takes the newest entry whose origin maps to GestanOrigin. If the new entry
                // matches it, nothing is added, and the message depends on whether that entry has
                // already started or is only planned.
                var last = regimes.Where(h => FiscalOrigin(h.Origin) == GestanOrigin)
                    .OrderByDescending(h => h.EffectiveFrom).ThenByDescending(h => h.At).FirstOrDefault();
                if (last is not null && FiscalRules.Same(last, entry))
                    throw last.EffectiveFrom <= today
                        ? new RuleException("FISCAL_SAME_REGIME", $"Ce régime est déjà en vigueur depuis le {last.EffectiveFrom:dd/MM/yyyy} : rien n’a été ajouté. / هذا النظام ساري منذ {last.EffectiveFrom:dd/MM/yyyy}: لم يضف شيء.", 409)
                        : new RuleException("FISCAL_SAME_REGIME", $"Ce changement est déjà prévu le {last.EffectiveFrom:dd/MM/yyyy} : rien n’a été ajouté. / هذا التغيير مبرمج في {last.EffectiveFrom:dd/MM/yyyy}: لم يضف شيء.", 409);
            }
            // A later entry follows the candidate, which keeps its own period; one that takes its
            // date or starts before it replaces it.
            if (rewindsCandidate || current is { Status: "a_confirmer" } && entry.EffectiveFrom < current.EffectiveFrom)
                await tx.SaveFiscalRegimeAsync(current! with { Status = "remplace" }, ct);
            // The new entry is written after the candidate is marked replaced, when that applies.
            await tx.AddFiscalRegimeAsync(entry, ct);
            var initialPricing = await tx.PosPricingAsync(ct);
            // A no-VAT regime forces "exempt". Otherwise an "exempt" mode becomes "final" and any
            // other mode is kept. Example: mode "exempt" and a regime with VAT gives "final".
            var wanted = FiscalRules.NoVat(entry.Regime) ? "exempt"
                : initialPricing.Mode == "exempt" ? "final" : initialPricing.Mode;
            // Pricing changes only for an entry already in force, and the pricing version is
            // raised by one; future entries leave pricing untouched here.
            if (wanted != initialPricing.Mode && entry.EffectiveFrom <= today) await tx.SavePosPricingAsync(initialPricing with { Mode = wanted, Version = initialPricing.Version + 1 }, ct);
            // Stamp duty by regime counts as switched on if any "setup.state" document has
            // "simple" or "timbreSelonRegime" set to true.
            var timbreActive = false;
            if (await tx.TradeDocsReadyAsync(ct))
                foreach (var (_, _, payload) in await tx.TradeDocsAsync("setup.state", ct))
                {
                    using var document = JsonDocument.Parse(payload);
                    var found = document.RootElement;
                    // The fields are read from either {"data":{"v":{…}}} or {"v":{…}}; otherwise
                    // the default element has kind Undefined and fails the object check below.
                    var fields = found.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object && data.TryGetProperty("v", out var wrapped) ? wrapped
                        : found.TryGetProperty("v", out var simple) ? simple
                        : default;
                    if (fields.ValueKind == JsonValueKind.Object && (fields.TryGetProperty("simple", out var flat) && flat.ValueKind == JsonValueKind.True
                        || fields.TryGetProperty("timbreSelonRegime", out var st) && st.ValueKind == JsonValueKind.True)) timbreActive = true;
                }
            // Null means the ticket stamp setting is left alone; a plain rewrite of the candidate
            // with stamping off decides nothing.
            bool? newTimbre = null;
            if (timbreActive || !rewindsCandidate)
            {
                // IFU always turns ticket stamps off; a real regime turns them on only when
                // stamping by regime is active.
                if (FiscalRules.IsIfu(entry.Regime)) newTimbre = false;
                else if (FiscalRules.IsReal(entry.Regime) && timbreActive) newTimbre = true;
            }
            if (await tx.CompanyReadyAsync(ct))
            {
                // The company lock is taken again here because the company profile and the planned
                // stamp list are rewritten below.
                await tx.LockAsync("company", ct);
                // Planned changes already due are applied first, so the list read next holds only
                // items that are still pending.
                await ApplyDuePlannedAsync(tx, scope, ct);
                var (plannedItems, plannedVersion) = await PlannedStampsAsync(tx, true, ct);
                // Any item planned earlier for this entry id is dropped and then rebuilt from the
                // new decision.
                var planned = plannedItems.Where(p => p.RegimeId != entry.Id).ToList();
                if (entry.EffectiveFrom <= today)
                {
                    var pendingCompany = await tx.CompanyAsync(ct);
                    if (request.InitialRegimeId is not null)
                    {
                        // The initial confirmation switches off both stamp duty and ticket stamps,
                        // whatever newTimbre says, and records its own audit entry.
                        await tx.SaveCompanyAsync(pendingCompany with { StampDuty = false, StampDutyOnTickets = false, Version = pendingCompany.Version + 1, UpdatedAt = _timeProvider.GetUtcNow(), UpdatedBy = scope.UserId }, ct);
                        await tx.AuditAsync("fiscal.initial-defaults", entry.Id, ct);
                    }
                    else if (newTimbre is { } stamp && pendingCompany.StampDutyOnTickets != stamp)
                    {
                        await tx.SaveCompanyAsync(pendingCompany with { StampDutyOnTickets = stamp, Version = pendingCompany.Version + 1, UpdatedAt = _timeProvider.GetUtcNow(), UpdatedBy = scope.UserId }, ct);
                        await tx.AuditAsync(stamp ? "fiscal.stamp-tickets" : "fiscal.stamp-tickets.off", entry.Id, ct);
                    }
                }
                else if (newTimbre is { } plannedStamp)
                    planned.Add(new PlannedTicketStamp(entry.Id, entry.Regime, entry.EffectiveFrom, plannedStamp));
                // The list is saved, with the version read alongside it, only when it differs from
                // what was loaded.
                if (!planned.SequenceEqual(plannedItems)) await SavePlannedStampsAsync(tx, planned, plannedVersion, ct);
            }
            // Audit key example: a regime "IFU" gives "fiscal.regime.ifu".
            await tx.AuditAsync($"fiscal.regime.{entry.Regime.ToLowerInvariant()}", entry.Id, ct);
            // The entry id is returned alongside the entry as the command's result id.
            return (entry, entry.Id);
        }, ct);

    private static RuleException FiscalNotInstalled() => new("MODULE_NOT_INSTALLED", "Module fiscal non installé : lancez le serveur une fois avec --init-fiscal-regime. / الوحدة الجبائية غير مثبتة: شغّل الخادم مرة واحدة مع --init-fiscal-regime.", 409);

    /// <summary>
    /// The last flag is true when the value starts on or before the last sale day, meaning a new
    /// value can no longer take that date.
    /// </summary>
    private static FiscalParamView ParamView(FiscalParam p, DateOnly? lastSaleDay) =>
        new(p.Code, FiscalRules.ParamLabel(p.Code), p.ValueJson, p.EffectiveFrom, p.Source, p.ByName, p.At, lastSaleDay is { } d && p.EffectiveFrom <= d);

    /// <summary>La page fiscale : régime en vigueur, historique, paramètres datés et ce qu’une bascule demande.</summary>
    public async Task<FiscalView> FiscalAsync(Scope scope, CancellationToken ct = default)
    {
        // Viewing needs only ViewCosts; whether the user may change anything is reported in the
        // view itself.
        scope.Demand(Permission.ViewCosts);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // Without the module, the view is empty and its first flag is false.
        if (!await tx.FiscalReadyAsync(ct)) return new FiscalView(false, null, [], [], [], [], null, false, false, false, false, "", false);
        var today = Today(_timeProvider);
        var regimes = await tx.FiscalRegimesAsync(ct);
        var parameters = await tx.FiscalParamsAsync(ct);
        var lastSaleDay = await tx.LastSaleDayAsync(ct);
        var current = FiscalRules.RegimeAt(regimes, today);
        var company = await tx.CompanyReadyAsync(ct) ? await tx.CompanyAsync(ct) : null;
        var pricing = await tx.PosPricingAsync(ct);
        var (planned, _) = await PlannedStampsAsync(tx, false, ct);
        var locked = FiscalRules.IfuLocked(regimes);
        // The in-force list keeps one value per known code valid today and drops codes that have
        // none; the full history is sorted by code (ordinal), newest date first, then newest
        // record.
        return new FiscalView(
            true, current,
            [.. regimes.OrderByDescending(r => r.EffectiveFrom).ThenByDescending(r => r.At)],
            [.. FiscalRules.Codes.Select(c => FiscalRules.At(parameters, c, today)).OfType<FiscalParam>().Select(p => ParamView(p, lastSaleDay))],
            [.. parameters.OrderBy(p => p.Code, StringComparer.Ordinal).ThenByDescending(p => p.EffectiveFrom).ThenByDescending(p => p.At).Select(p => ParamView(p, lastSaleDay))],
            FiscalRules.Excluded(FiscalRules.At(parameters, "IFU.activites_exclues", today)),
            lastSaleDay,
            scope.Can(Permission.ManageFiscal),
            // Leaving the IFU for the real regime is final: the screen asks for the confirmation Apply demands.
            current is not null && FiscalRules.IsIfu(current.Regime) && !locked,
            company?.StampDuty ?? false,
            company?.StampDutyOnTickets ?? false,
            pricing.Mode,
            locked,
            CompanyLegalForm: company?.LegalForm,
            CompanyIsPm: FiscalRules.CompanyIsPm(company?.LegalForm),
            Pending: FiscalRules.Pending(regimes, today),
            PendingDuplicates: FiscalRules.PendingDuplicates(regimes, today).Count,
            TicketStampPlanned: planned.Where(p => p.From > today).OrderBy(p => p.From).FirstOrDefault());
    }

    /// <summary>Ajoute une valeur datée d’un paramètre fiscal ; jamais avant le dernier document vendu.</summary>
    public Task<FiscalParam> AddFiscalParamAsync(Scope scope, Guid commandId, AddFiscalParam request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.ManageFiscal, commandId, "fiscal.param", request, async tx =>
        {
            // Adds a single dated value under the "fiscal" lock; validation and the no-retroactive
            // rule come from NewFiscalParamAsync.
            if (!await tx.FiscalReadyAsync(ct)) throw FiscalNotInstalled();
            await tx.LockAsync("fiscal", ct);
            var p = await NewFiscalParamAsync(tx, scope, request.Code, request.Value, request.EffectiveFrom, request.Source, ct);
            await tx.AddFiscalParamAsync(p, ct);
            // Audit key example: code "TVA.normal" from 2026-01-01 gives
            // "fiscal.param:TVA.normal@2026-01-01".
            await tx.AuditAsync("fiscal.param:" + p.Code + "@" + p.EffectiveFrom.ToString("yyyy-MM-dd"), p.Id, ct);
            return (p, p.Id);
        }, ct);

    private async Task<FiscalParam> NewFiscalParamAsync(IUnitOfWork tx, Scope scope, string code, JsonElement value, DateOnly? from, string? source, CancellationToken ct)
    {
        // Validate checks the value against the code and returns the JSON text that is stored and
        // compared.
        var json = FiscalRules.Validate(code, value);
        var effective = from ?? Today(_timeProvider);
        // The value must start strictly after the last sale day. Example: last document on
        // 10/05/2025, so the earliest allowed date is 11/05/2025; on that day itself the call
        // fails with 422.
        if (await tx.LastSaleDayAsync(ct) is { } last && effective <= last)
            throw new RuleException("FISCAL_RETRO", $"Pas de changement rétroactif : le dernier document date du {last:dd/MM/yyyy}. La valeur peut prendre effet à partir du {last.AddDays(1):dd/MM/yyyy}. / لا تغيير بأثر رجعي: آخر وثيقة بتاريخ {last:dd/MM/yyyy}.", 422);
        // A blank source becomes "saisie"; any other is trimmed, and more than 120 characters is
        // rejected.
        var src = string.IsNullOrWhiteSpace(source) ? "saisie" : source.Trim();
        if (src.Length > 120) throw new RuleException("INVALID_TEXT", "Source : texte trop long. / المصدر: نص طويل جدا.", 422);
        return new FiscalParam(Guid.NewGuid(), code, json, effective, src, scope.UserId, await WhoAsync(tx, scope, ct), _timeProvider.GetUtcNow());
    }

    /// <summary>
    /// Compares a control-table file with the values in force on its date:
    /// <c>{"effectiveFrom":"2026-01-01","source":"LF 2026","params":{"TVA.normal":19,…}}</c>.
    /// Without DryRun, the changed values are added dated from effectiveFrom.
    /// </summary>
    private async Task<FiscalImportResult> FiscalImportCoreAsync(IUnitOfWork tx, Scope scope, ImportFiscalParams request, CancellationToken ct)
    {
        if (!await tx.FiscalReadyAsync(ct)) throw FiscalNotInstalled();
        var doc = request.Document;
        // The document must be an object whose "params" member is also an object; anything else
        // fails with 422.
        if (doc.ValueKind != JsonValueKind.Object || !doc.TryGetProperty("params", out var values) || values.ValueKind != JsonValueKind.Object)
            throw new RuleException("FISCAL_IMPORT", "Fichier de paramètres fiscaux invalide (« params » attendu). / ملف المعاملات الجبائية غير صالح.", 422);
        // A string effectiveFrom must parse as a date or the import fails. A missing or non-string
        // value gives null, which later means today.
        DateOnly? from = doc.TryGetProperty("effectiveFrom", out var f) && f.ValueKind == JsonValueKind.String
            ? DateOnly.TryParse(f.GetString(), System.Globalization.CultureInfo.InvariantCulture, out var d) ? d
                : throw new RuleException("FISCAL_IMPORT", "Date d’effet invalide (AAAA-MM-JJ). / تاريخ السريان غير صالح.", 422)
            : null;
        var source = doc.TryGetProperty("source", out var s) && s.ValueKind == JsonValueKind.String ? s.GetString() : null;
        var parameters = await tx.FiscalParamsAsync(ct);
        var lines = new List<FiscalImportLine>();
        var changed = new List<FiscalParam>();
        foreach (var item in values.EnumerateObject())
        {
            // Each entry goes through the same validation and retroactivity check, so one bad
            // entry aborts the whole import, even in a dry run.
            var p = await NewFiscalParamAsync(tx, scope, item.Name, item.Value, from, source, ct);
            var current = FiscalRules.At(parameters, p.Code, p.EffectiveFrom);
            // The entry counts as changed when the value in force on its date is missing or has
            // different JSON text; an unchanged value is reported but not stored.
            var isChanged = current?.ValueJson != p.ValueJson;
            lines.Add(new FiscalImportLine(p.Code, FiscalRules.ParamLabel(p.Code), current?.ValueJson ?? "", p.ValueJson, isChanged));
            if (isChanged) changed.Add(p);
        }
        var effective = from ?? Today(_timeProvider);
        // In a dry run nothing is written; otherwise only changed values are added, each with its
        // own audit entry.
        if (!request.DryRun)
            foreach (var p in changed)
            {
                await tx.AddFiscalParamAsync(p, ct);
                await tx.AuditAsync("fiscal.param.import:" + p.Code + "@" + p.EffectiveFrom.ToString("yyyy-MM-dd"), p.Id, ct);
            }
        // The result reports the date applied, the source ("saisie" when absent), every line and
        // the number of changes.
        return new FiscalImportResult(request.DryRun, effective, source ?? "saisie", lines, changed.Count);
    }

    public async Task<FiscalImportResult> CheckFiscalImportAsync(Scope scope, ImportFiscalParams request, CancellationToken ct = default)
    {
        scope.Demand(Permission.ManageFiscal);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // The check uses a read transaction and forces DryRun, so even a request with DryRun false
        // writes nothing here.
        return await FiscalImportCoreAsync(tx, scope, request with { DryRun = true }, ct);
    }

    public Task<FiscalImportResult> ImportFiscalParamsAsync(Scope scope, Guid commandId, ImportFiscalParams request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.ManageFiscal, commandId, "fiscal.params.import", request, async tx =>
        {
            await tx.LockAsync("fiscal", ct);
            // The import has no single record id of its own, so Guid.Empty is returned as the
            // command's id.
            return (await FiscalImportCoreAsync(tx, scope, request, ct), Guid.Empty);
        }, ct);

    /// <summary>What the sales screens need of the fiscal state: the regime in force, VAT or not, prices and stamps.</summary>
    public async Task<object> FiscalFrontContextAsync(Scope scope, CancellationToken ct = default)
    {
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var pricing = await tx.PosPricingAsync(ct);
        var company = await tx.CompanyReadyAsync(ct) ? await tx.CompanyAsync(ct) : null;
        // "installed" is false both when the module is missing and when no regime is in force
        // today.
        var current = await tx.FiscalReadyAsync(ct) ? FiscalRules.RegimeAt(await tx.FiscalRegimesAsync(ct), Today(_timeProvider)) : null;
        return new
        {
            installed = current is not null,
            regime = current?.Regime,
            label = current is null ? null : FiscalRules.Label(current.Regime),
            status = current?.Status,
            noVat = current is not null && FiscalRules.NoVat(current.Regime),
            pricingMode = pricing.Mode,
            stampDuty = company?.StampDuty ?? false,
            stampTickets = company?.StampDutyOnTickets ?? false,
        };
    }

    /// <summary>Cancels the planned regime changes that repeat the decision before them (FiscalRules.PendingDuplicates).</summary>
    public Task<object> CleanupPendingRegimesAsync(Scope scope, Guid commandId, CancellationToken ct = default)
        => ExecuteAsync<object>(scope, Permission.ManageFiscal, commandId, "fiscal.regime.cleanup", new { }, async tx =>
        {
            if (!await tx.FiscalReadyAsync(ct)) throw FiscalNotInstalled();
            await tx.LockAsync("fiscal", ct);
            var today = Today(_timeProvider);
            // PendingDuplicates selects planned entries that repeat the decision before them, as
            // of today.
            var duplicates = FiscalRules.PendingDuplicates(await tx.FiscalRegimesAsync(ct), today);
            var (planned, version) = await PlannedStampsAsync(tx, true, ct);
            foreach (var entry in duplicates)
            {
                // Each duplicate is cancelled, not deleted. The note is appended to any existing
                // comment with " — ", and blank parts are skipped.
                await tx.SaveFiscalRegimeAsync(entry with { Status = "annule", Comment = string.Join(" — ", new[] { entry.Comment, $"Doublon annulé le {today:dd/MM/yyyy}" }.Where(x => !string.IsNullOrWhiteSpace(x))) }, ct);
                await tx.AuditAsync("fiscal.regime.cleanup:" + entry.Regime + "@" + entry.EffectiveFrom.ToString("yyyy-MM-dd"), entry.Id, ct);
            }
            // Planned ticket stamps tied to a cancelled entry are removed; the list is saved only
            // if something was removed.
            if (planned.RemoveAll(i => duplicates.Any(d => d.Id == i.RegimeId)) > 0) await SavePlannedStampsAsync(tx, planned, version, ct);
            // The result gives the number of cancelled entries; Guid.Empty serves as the command
            // id.
            return ((object)new { cancelled = duplicates.Count }, Guid.Empty);
        }, ct);
}
