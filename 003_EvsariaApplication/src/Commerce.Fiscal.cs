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
            if (!await tx.FiscalReadyAsync(ct)) throw new RuleException("MODULE_NOT_INSTALLED", "Module fiscal non installé : lancez le serveur une fois avec --init-fiscal-regime. / الوحدة الجبائية غير مثبتة: شغّل الخادم مرة واحدة مع --init-fiscal-regime.", 409);
            if (request.InitialRegimeId is not null) await tx.LockAsync("document-settlements", ct);
            await tx.LockAsync("fiscal", ct);
            var regimes = await tx.FiscalRegimesAsync(ct);
            var parameters = await tx.FiscalParamsAsync(ct);
            var today = Today(cok);
            var current = regimes.Where(FiscalRules.Active).OrderByDescending(x => x.EffectiveFrom).ThenByDescending(x => x.At).FirstOrDefault();
            var lastSaleDay = await tx.LastSaleDayAsync(ct);
            if (request.InitialRegimeId is { } initialId)
            {
                await tx.LockAsync("pos-pricing", ct);
                // Re-read after taking the pos-pricing lock, so a sale recorded between the first
                // read and the lock cannot slip past the no-sale rule for confirming the initial
                // default.
                lastSaleDay = await tx.LastSaleDayAsync(ct); // sous le verrou
                await tx.LockAsync("company", ct);
                var initialCompany = await tx.CompanyAsync(ct);
                // The initial default is confirmable only if nothing has moved since the wizard:
                // an IFU sole trader with no explicit dates or activity, company never saved
                // (Version 0), no sale, and exactly one regime, the current unconfirmed one from
                // migration and already in force.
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
            // An unconfirmed current regime is superseded in place, rather than followed by a
            // later entry, when the request gives no date, gives the same date, or keeps the same
            // regime. The new entry then takes over the candidate's date.
            var rewindsCandidate = current is not null && current.Status == "a_confirmer"
                && (request.EffectiveFrom is null || request.EffectiveFrom == current.EffectiveFrom
                    || string.Equals(current.Regime, request.Regime, StringComparison.OrdinalIgnoreCase));
            var declared = rewindsCandidate ? request with { EffectiveFrom = current!.EffectiveFrom } : request;
            var initialDate = declared.EffectiveFrom ?? today;
            var companyReady = await tx.CompanyReadyAsync(ct);
            CompanyProfile company;
            if (companyReady) company = await tx.CompanyAsync(ct);
            else company = new CompanyProfile(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, true, null, null, 0, null, null, true, 0, null, null, false, null);
            // The candidate is left out so Apply does not compare the new entry against the very
            // row it replaces.
            var got = !rewindsCandidate ? regimes
                : [.. regimes.Where(signature => signature.Id != current!.Id)];
            var entry = FiscalRules.Apply(
                got,
                declared,
                FiscalRules.Excluded(FiscalRules.At(parameters, "IFU.activites_exclues", initialDate)),
                rewindsCandidate ? null : lastSaleDay,
                today, scope.UserId, await WhoAsync(tx, scope, ct), cok.GetUtcNow(),
                company.LegalForm);
            if (request.InitialRegimeId is not null) entry = entry with { Origin = "initial_unified_160" };
            // A future change cannot be scheduled on top of an unconfirmed regime that is already
            // in force; that regime must be confirmed first, at its own date.
            if (current is not null && current.Status == "a_confirmer" && !rewindsCandidate
                && current.EffectiveFrom <= today && entry.EffectiveFrom > today)
                throw new RuleException("FISCAL_CONFIRM_FIRST", $"Confirmez d’abord votre régime actuel (« {FiscalRules.Label(current.Regime)} », à sa date), puis déclarez le changement prévu le {entry.EffectiveFrom:dd/MM/yyyy}. / أكد أولا نظامك الحالي (في تاريخه)، ثم صرّح بالتغيير المبرمج في {entry.EffectiveFrom:dd/MM/yyyy}.", 409);
            if (!rewindsCandidate)
            {
                // Only the most recent entry of that origin is checked, so repeating the latest
                // declaration adds nothing, while returning to an older regime is still accepted.
                var last = regimes.Where(h => FiscalRules.Origin(h.Origin) == FiscalRules.GestanOrigin)
                    .OrderByDescending(h => h.EffectiveFrom).ThenByDescending(h => h.At).FirstOrDefault();
                if (last is not null && FiscalRules.Same(last, entry))
                    throw last.EffectiveFrom <= today
                        ? new RuleException("FISCAL_SAME_REGIME", $"Ce régime est déjà en vigueur depuis le {last.EffectiveFrom:dd/MM/yyyy} : rien n’a été ajouté. / هذا النظام ساري منذ {last.EffectiveFrom:dd/MM/yyyy}: لم يضف شيء.", 409)
                        : new RuleException("FISCAL_SAME_REGIME", $"Ce changement est déjà prévu le {last.EffectiveFrom:dd/MM/yyyy} : rien n’a été ajouté. / هذا التغيير مبرمج في {last.EffectiveFrom:dd/MM/yyyy}: لم يضف شيء.", 409);
            }
            if (current != null && current.Status == "a_confirmer")
                await tx.SaveFiscalRegimeAsync(current with { Status = "remplace" }, ct);
            await tx.AddFiscalRegimeAsync(entry, ct);
            var initialPricing = await tx.PosPricingAsync(ct);
            // Regimes without VAT force "exempt"; leaving exempt falls back to "final"; any other
            // mode is kept. The mode is applied now only if the entry is already in force.
            var wanted = FiscalRules.NoVat(entry.Regime) ? "exempt"
                : initialPricing.Mode == "exempt" ? "final" : initialPricing.Mode;
            if (wanted != initialPricing.Mode && entry.EffectiveFrom <= today) await tx.SavePosPricingAsync(initialPricing with { Mode = wanted, Version = initialPricing.Version + 1 }, ct);
            var timbreActive = false;
            if (await tx.TradeDocsReadyAsync(ct))
                foreach (var (_, _, payload) in await tx.TradeDocsAsync("setup.state", ct))
                {
                    using var document = JsonDocument.Parse(payload);
                    var found = document.RootElement;
                    // The setup state payload may hold its fields under data.v or directly under
                    // v; any other shape is ignored.
                    var fields = found.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object && data.TryGetProperty("v", out var wrapped) ? wrapped
                        : found.TryGetProperty("v", out var simple) ? simple
                        : default;
                    if (fields.ValueKind == JsonValueKind.Object && (fields.TryGetProperty("simple", out var flat) && flat.ValueKind == JsonValueKind.True
                        || fields.TryGetProperty("timbreSelonRegime", out var st) && st.ValueKind == JsonValueKind.True)) timbreActive = true;
                }
            bool? newTimbre = null;
            // When the candidate is superseded and the stamp option is off, the stamp setting is
            // left as is. IFU always turns the ticket stamp off; a real regime turns it on only
            // when the option is active.
            if (timbreActive || !rewindsCandidate)
            {
                if (FiscalRules.IsIfu(entry.Regime)) newTimbre = false;
                else if (FiscalRules.IsReal(entry.Regime) && timbreActive) newTimbre = true;
            }
            if (await tx.CompanyReadyAsync(ct))
            {
                // The company lock is taken before due plans are applied and before the planned
                // stamps and profile are read and rewritten, so these changes see the same state.
                await tx.LockAsync("company", ct);
                await ApplyDuePlannedAsync(tx, scope, ct);
                var (plannedItems, plannedVersion) = await PlannedStampsAsync(tx, true, ct);
                // Any earlier plan for this entry is dropped, so it is never planned twice. It is
                // re-added only when the change is in the future.
                var planned = plannedItems.Where(p => p.Id != entry.Id).ToList();
                if (entry.EffectiveFrom <= today)
                {
                    var pendingCompany = await tx.CompanyAsync(ct);
                    if (request.InitialRegimeId is not null)
                    {
                        // Confirming the initial default clears both stamp duty flags, whatever
                        // newTimbre says.
                        await tx.SaveCompanyAsync(pendingCompany with { StampDuty = false, StampDutyOnTickets = false, Version = pendingCompany.Version + 1, UpdatedAt = cok.GetUtcNow(), UpdatedBy = scope.UserId }, ct);
                        await tx.AuditAsync("fiscal.initial-defaults", entry.Id, ct);
                    }
                    else if (newTimbre is { } stamp && pendingCompany.StampDutyOnTickets != stamp)
                    {
                        await tx.SaveCompanyAsync(pendingCompany with { StampDutyOnTickets = stamp, Version = pendingCompany.Version + 1, UpdatedAt = cok.GetUtcNow(), UpdatedBy = scope.UserId }, ct);
                        await tx.AuditAsync(stamp ? "fiscal.stamp-tickets" : "fiscal.stamp-tickets.off", entry.Id, ct);
                    }
                }
                else if (newTimbre is { } plannedStamp)
                    planned.Add(new PlannedTicketStamp(entry.Id, entry.Regime, entry.EffectiveFrom, plannedStamp));
                // The list is saved only if it changed, with the version read earlier, so the
                // planned-stamp version is not bumped for nothing.
                if (!planned.SequenceEqual(plannedItems)) await SavePlannedStampsAsync(tx, planned, plannedVersion, ct);
            }
            await tx.AuditAsync($"fiscal.regime.{entry.Regime.ToLowerInvariant()}", entry.Id, ct);
            return (entry, entry.Id);
        }, ct);
}
