/*
 * Two transactional Commerce operations on fiscal settings: one turns stamp duty on tickets on or
 * off in the company profile, and the other cancels a scheduled fiscal regime change. Both take
 * the "fiscal" lock first. Both then load planned stamp changes with PlannedStampsAsync and save
 * them back only when entries were removed. Both write an audit record and return the saved record
 * with a Guid, which is Guid.Empty for the company path and the entry id for a cancellation.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private async Task<(CompanyProfile, Guid)> CompanyCoreAsync(IUnitOfWork tx, bool on, Scope scope, CancellationToken ct)
    {
        if (!await tx.CompanyReadyAsync(ct))
            throw new RuleException("MODULE_NOT_INSTALLED", "Fiche entreprise non installée. / بطاقة المؤسسة غير مثبتة.", 409);
        // Takes "fiscal" before "company", the same lock CancelPendingCoreAsync takes first.
        await tx.LockAsync("fiscal", ct);
        await tx.LockAsync("company", ct);
        var (pending, countInHistory) = await PlannedStampsAsync(tx, true, ct);
        var today = Today(Clock);
        // Drops planned stamp changes whose From is today or earlier; one dated tomorrow stays.
        if (pending.RemoveAll(i => i.From <= today) > 0) await SavePlannedStampsAsync(tx, pending, countInHistory, ct);
        var current = await tx.CompanyAsync(ct);
        // Turning on also forces StampDuty true, while turning off leaves StampDuty as it was;
        // Version rises by one either way.
        var next = !on
            ? current with { StampDutyOnTickets = false, Version = current.Version + 1, UpdatedAt = Clock.GetUtcNow(), UpdatedBy = scope.UserId }
            : current with { StampDuty = true, StampDutyOnTickets = true, Version = current.Version + 1, UpdatedAt = Clock.GetUtcNow(), UpdatedBy = scope.UserId };
        await tx.SaveCompanyAsync(next, ct);
        await tx.AuditAsync(on ? "fiscal.stamp-tickets" : "fiscal.stamp-tickets.off", Guid.Empty, ct);
        return (next, Guid.Empty);
    }

    private async Task<(FiscalRegimeEntry, Guid)> CancelPendingCoreAsync(IUnitOfWork tx, CancelPendingRegime request, CancellationToken ct)
    {
        await tx.LockAsync("fiscal", ct);
        var today = Today(Clock);
        var entry = (await tx.FiscalRegimesAsync(ct)).FirstOrDefault(h => h.Id == request.Id)
            ?? throw new RuleException("NOT_FOUND", "Changement introuvable. / التغيير غير موجود.", 404);
        // An entry whose EffectiveFrom equals today counts as already in force and is rejected.
        if (!FiscalRules.Active(entry) || entry.Status is not ("confirme" or "a_confirmer") || entry.EffectiveFrom <= today)
            throw new RuleException("FISCAL_NOT_PENDING", "Seul un changement prévu, pas encore en vigueur, peut être annulé. / يلغى فقط التغيير المبرمج الذي لم يسر بعد.", 409);
        var next = entry with
        {
            Status = "annule",
            Comment = string.Join(" — ", new[] { entry.Comment, $"Annulé le {today:dd/MM/yyyy}" }.Where(x => !string.IsNullOrWhiteSpace(x)))
        };
        await tx.SaveFiscalRegimeAsync(next, ct);
        await tx.AuditAsync("fiscal.regime.cancel:" + entry.Regime + "@" + entry.EffectiveFrom.ToString("yyyy-MM-dd"), entry.Id, ct);
        var (pending, countInHistory) = await PlannedStampsAsync(tx, true, ct);
        // Removes the planned stamp changes tied to the cancelled regime entry.
        if (pending.RemoveAll(i => i.RegimeId == entry.Id) > 0) await SavePlannedStampsAsync(tx, pending, countInHistory, ct);
        return (next, entry.Id);
    }
}
