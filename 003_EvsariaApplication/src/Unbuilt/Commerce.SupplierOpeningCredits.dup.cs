// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from second copy of CloseCashSessionAsync (Commerce.CashSessions.cs built):105
    public Task<CashSessionView> CloseCashSessionAsync(
        Scope scope, Guid commandId, CloseCashSession request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.SellAtCounter, commandId, "cash.session.closed", request, async tx =>
        {
            RequireSuperette(await tx.SuperetteReadyAsync(ct));
            await tx.LockAsync("cash-session:" + request.Id, ct);
            var session = await tx.CashSessionAsync(request.SessionId, true, ct) ?? throw NotFound();
            // Only an open session can be closed; a second close gets a 409.
            if (session.Status != CashSessionRules.Open)
                throw new RuleException("CASH_SESSION_CLOSED", "Caisse déjà fermée. / الصندوق مغلق مسبقا.", 409);
            // A cashier may close only their own session; a manager may close anyone's.
            if (session.UserId != scope.UserId && scope.Role != Role.Manager)
                throw new RuleException("FORBIDDEN", "Seul le responsable ferme les caisses d’un autre caissier. / المسؤول وحده يقفل صناديق أمين صندوق آخر.", 403);
            // Every positive count in the breakdown adds to the sum. A breakdown of {500: 3, 1000:
            // 0} gives 3, so any counted note or coin makes a justification mandatory.
            var decrement = request.CashBreakdown.Values.Where(q => q > 0).Sum();
            if (decrement > 0 && string.IsNullOrWhiteSpace(request.Justification))
                throw new RuleException("CASH_OVER_DECLARATION",
                    "Écart de caisse : une justification est requise pour fermer. / اختلال صندوق: فقرة تبرير مطلوبة لإغلاقه.", 422);
            var at = cok.GetUtcNow();
            // The summary and export come from CashSessionRules.Closing. The same outcome feeds
            // both the stored close and the returned view.
            var outcome = CashSessionRules.Closing(session, request.CashBreakdown, at, request.Justification);
            var closing = new CashSessionClosing(request.CashBreakdown, request.CashCountedMinor,
                request.MoMoCountedMinor, request.ExportKind, request.ExportAccepted);
            // The close is saved against the session's current version, so a session changed since
            // it was read is not overwritten by this close.
            await tx.CloseCashSessionAsync(session with { Status = CashSessionRules.Closed, ClosedAt = at, Closing = closing, Summary = outcome.Summary },
                session.Version, default, outcome.Export, ct);
            // The view is built from the closed record held in memory, not from a re-read.
            var view = await SessionViewAsync(tx, session with { Status = CashSessionRules.Closed, ClosedAt = at, Closing = closing, Summary = outcome.Summary }, ct);
            return (view, session.Id);
        });

    // from second copy of AddCashSessionMoveAsync (Commerce.CashSessions.cs built):77
    public Task<CashSessionView> CashSessionMoveAsync(
        Scope scope, Guid commandId, CashSessionCashMove request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.SellAtCounter, commandId, "cash.session.move", request, async tx =>
        {
            RequireSuperette(await tx.SuperetteReadyAsync(ct));
            // The per-session lock is taken before the session is read, so the status check and
            // the move insert happen under it.
            await tx.LockAsync("cash-session:" + request.SessionId, ct);
            var session = await tx.CashSessionAsync(request.SessionId, true, ct) ?? throw NotFound();
            if (session.Status != CashSessionRules.Open)
                throw new RuleException("CASH_SESSION_CLOSED", "Caisse fermée — mouvement bloqué. / الصندوق مغلق - الحركة محجوبة.", 409);
            if (session.UserId != scope.UserId && scope.Role != Role.Manager)
                throw new RuleException("FORBIDDEN", "Seul le responsable manipule la caisse d’un autre caissier. / المسؤول وحده يتصرف في صندوق أمين صندوق آخر.", 403);
            // Kind and amount, then tender, are checked by CashSessionRules before the reason. A
            // failure in either throws before anything is written.
            CashSessionRules.Balanced(request.Kind, request.AmountMinor);
            CashSessionRules.OnCashLeg(request.Tender);
            // After trimming, the reason needs at least 3 characters. "  ok " trims to 2 and is
            // refused. The trimmed text is what gets stored.
            if (request.Reason.Trim().Length < 3)
                throw new RuleException("CASH_MOVE_REASON", "Indiquez la raison : le responsable en a le compte. / اذكر السبب: المسؤول مطالب به.", 422);

            var move = new CashSessionMove(request.Id, request.SessionId, session.Number, request.Kind,
                CashSessionRules.Money(request.AmountMinor, "Montant", required: true), request.Tender, null,
                request.Reason.Trim(), cok.GetUtcNow(), scope.UserId, scope.DeviceId, null);
            await tx.AddCashSessionMoveAsync(move, ct);
            // The view is built from the session as read before the move was added. The move's id
            // is returned to ExecuteAsync.
            var view = await SessionViewAsync(tx, session, ct);
            return (view, move.Id);
        });

    // from second copy of CashSessionsAsync (.156 built):21
    /// <summary>
    /// Les sessions de caisse ouvertes ou fermées à <paramref name="day"/>, plus récente d’abord dans chaque état.
    /// Un responsable les voit toutes ; un vendeur seulement la sienne.
    /// </summary>
    public async Task<IReadOnlyList<CashSessionView>> CashSessionsOfDayAsync(
        Scope scope, DateOnly day, CancellationToken ct = default)
    {
        scope.Demand(Permission.SellAtCounter);
        await using var tx = await coj.BeginReadAsync(scope, ct);
        var views = new List<CashSessionView>();
        // Open sessions come first, newest opening first. Closed sessions follow, newest by
        // ClosedAt, falling back to OpeningAt.
        var opens = (await tx.OpenCashSessionsOfDayAsync(day, ct)).OrderByDescending(s => s.OpeningAt);
        var closes = (await tx.ClosedCashSessionsOfDayAsync(day, ct)).OrderByDescending(s => s.ClosedAt ?? s.OpeningAt);
        // Sessions of other cashiers are skipped silently for non-managers rather than refused.
        foreach (var session in opens.Concat(closes))
            if (session.UserId == scope.UserId || scope.Role == Role.Manager)
                views.Add(await SessionViewAsync(tx, session, ct));
        return views;
    }

    // from second copy of the promotion save (built: SavePromotionAsync of .107 / Commerce.Promotion.cs, Core PromotionRules.Validate); this one needs PromotionRules.Catalogue/CatalogueCode/Build, IUnitOfWork.TariffAsync/AddTariffAsync/UpdateTariffAsync (exist nowhere):83
    public Task<Promotion> SavePromotionAsync(
        Scope scope, Guid commandId, SavePromotion request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.ManageFormation, commandId, "promotion.saved", request, async tx =>
        {
            RequireSuperette(await tx.SuperetteReadyAsync(ct));
            // An empty id is refused before any lock is taken.
            if (request.Id == Guid.Empty)
                throw new RuleException("INVALID_ID", "Promotion invalide. / العرض الترويجي غير صالح.", 422);
            await tx.LockAsync("promotion:" + request.Id, ct);
            // The version check applies only when the promotion already exists. A new promotion is
            // saved whatever ExpectedVersion holds.
            if (await tx.PromotionAsync(request.Id, false, ct) is { } old && old.Version != request.ExpectedVersion)
                throw new RuleException("VERSION_CONFLICT",
                    "Cette promotion a changé entre-temps — rechargez-la. / تغير هذا العرض في الأثناء - أعد تحميله.", 409);
            // The tariff keyed by CatalogueCode is updated against its current version when found,
            // otherwise added. This happens before the promotion itself is built and saved.
            if (await tx.TariffAsync(PromotionRules.CatalogueCode(request.Id), false, ct) is { } tariff)
                await tx.UpdateTariffAsync(PromotionRules.Catalogue(request.Id, tariff.Version), tariff.Version, ct);
            else
                await tx.AddTariffAsync(PromotionRules.Catalogue(request.Id), ct);

            // The promotion is built from the request and saved; its id is returned to
            // ExecuteAsync.
            var promotion = PromotionRules.Build(request);
            await tx.SavePromotionAsync(promotion, ct);
            return (promotion, promotion.Id);
        });
}
