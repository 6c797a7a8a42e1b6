/*
 * Records cash deposits and withdrawals against an open cash session, and closes a session with a
 * counted total. Each step runs inside InTransactionAsync with the caller's scope. Both methods
 * take the same "cash-session:" lock for the session id before reading the session, so a move and
 * a close on one session wait for each other. Both rebuild the expected drawer cash from the
 * opening float and the stored moves with CashSessionRules.Summarize. Only the session's owner or
 * an admin may act on it.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Returns the refreshed session view, with the session id as the report id. Deposits have no
    /// upper bound here. A withdrawal may not exceed the expected cash: with 12000 expected, 12000
    /// passes and 12001 throws WITHDRAWAL_TOO_LARGE.
    /// </summary>
    public async Task<(CashSessionView Session, Guid ReportId)> AddCashSessionMoveAsync(
        CashSessionMove request,
        Scope scope,
        CancellationToken ct)
    {
        return await InTransactionAsync(scope, async tx =>
        {
            RequireSuperette(await tx.SuperetteReadyAsync(ct));
            // The lock is taken before the session is read, so the status and moves checked below
            // are read under it.
            await tx.LockAsync("cash-session:" + request.SessionId, ct);
            var session = await tx.CashSessionAsync(request.SessionId, true, ct)
                          ?? throw new RuleException("CASH_SESSION_NOT_FOUND", "Caisse introuvable. / الصندوق غير موجود.", 404);
            if (session.UserId != scope.UserId && scope.Role != Role.Admin)
                throw new RuleException("FORBIDDEN", "Cette caisse n’est pas la vôtre. / هذا الصندوق ليس صندوقك.", 403);
            if (session.Status != "Open")
                throw new RuleException("CASH_SESSION_CLOSED", "Cette caisse est déjà fermée. / هذا الصندوق مغلق مسبقا.", 409);
            if (request.Kind is not ("Deposit" or "Withdrawal"))
                throw new RuleException("INVALID_MOVE", "Apport ou retrait d’espèces seulement. / إيداع أو سحب نقدا فقط.", 422);
            var amount = CashSessionRules.Money(request.AmountMinor, "Montant");
            // CashSessionRules.Money checks the raw value first; a zero result is then rejected
            // separately.
            if (amount == 0) throw new RuleException("INVALID_AMOUNT", "Montant nul. / المبلغ معدوم.", 422);
            var reason = Rules.Text(request.Reason, "Motif", 160);
            var moves = await tx.CashSessionMovesAsync(session.Id, ct);
            var summary = CashSessionRules.Summarize(session.OpeningFloatMinor, moves);
            if (request.Kind == "Withdrawal" && amount > summary.ExpectedCashMinor)
                throw new RuleException("WITHDRAWAL_TOO_LARGE",
                    $"Retrait supérieur aux espèces attendues dans le tiroir ({Money(summary.ExpectedCashMinor)}). / السحب أكبر من النقد المنتظر في الدرج ({Money(summary.ExpectedCashMinor)}).", 409);
            // The move is stored under a fresh id as "Cash", with the clock's UTC time and the
            // acting user.
            await tx.AddCashSessionMoveAsync(new CashSessionMove(
                Guid.NewGuid(),
                session.Id,
                request.Kind,
                null,
                "Cash",
                amount,
                clock.GetUtcNow(),
                reason,
                scope.UserId), ct);
            return (await SessionViewAsync(tx, session, ct), session.Id);
        }, ct);
    }

    /// <summary>
    /// Unlike a move, a close also requires the version the client last saw, so a close based on
    /// stale figures fails with VERSION_CONFLICT. The difference is counted minus expected: 11500
    /// counted against 12000 expected stores -500.
    /// </summary>
    public async Task<(CashSessionView Session, Guid ReportId)> CloseCashSessionAsync(
        CloseCashSession request,
        Scope scope,
        CancellationToken ct)
    {
        return await InTransactionAsync(scope, async tx =>
        {
            RequireSuperette(await tx.SuperetteReadyAsync(ct));
            await tx.LockAsync("cash-session:" + request.SessionId, ct);
            var session = await tx.CashSessionAsync(request.SessionId, true, ct)
                          ?? throw new RuleException("CASH_SESSION_NOT_FOUND", "Caisse introuvable. / الصندوق غير موجود.", 404);
            if (session.UserId != scope.UserId && scope.Role != Role.Admin)
                throw new RuleException("FORBIDDEN", "Seul le responsable peut fermer la caisse d’un autre caissier. / المسؤول وحده يمكنه غلق صندوق أمين صندوق آخر.", 403);
            if (session.Status != "Open")
                throw new RuleException("CASH_SESSION_CLOSED", "Cette caisse est déjà fermée. / هذا الصندوق مغلق مسبقا.", 409);
            if (session.Version != request.ExpectedVersion)
                throw new RuleException("VERSION_CONFLICT", "La caisse a changé entre-temps. Rechargez la page. / تغير الصندوق في الأثناء. أعد تحميل الصفحة.", 409);
            var counted = CashSessionRules.Money(request.CountedMinor, "Espèces comptées");
            var note = string.IsNullOrWhiteSpace(request.Note) ? null : Rules.Text(request.Note, "Remarque", 240);
            var moves = await tx.CashSessionMovesAsync(session.Id, ct);
            var summary = CashSessionRules.Summarize(session.OpeningFloatMinor, moves);
            // The closed record is built in memory, so a throw from the next-float check inside
            // this initializer happens before anything is written. Next float is compared with the
            // raw counted amount: with 11500 counted, 10000 passes and 12000 fails. A null request
            // value leaves NextFloatMinor null.
            var closed = session with
            {
                Status = "Closed",
                Version = session.Version + 1,
                ClosedAt = clock.GetUtcNow(),
                ClosedBy = scope.UserId,
                CountedMinor = counted,
                ExpectedMinor = summary.ExpectedCashMinor,
                DifferenceMinor = counted - summary.ExpectedCashMinor,
                Note = note,
                Summary = summary,
                NextFloatMinor = request.NextFloatMinor is null
                    ? null
                    : request.NextFloatMinor <= request.CountedMinor
                        ? CashSessionRules.Money(request.NextFloatMinor.Value, "Fond laissé pour demain")
                        : throw new RuleException("INVALID_NEXT_FLOAT", "Le fond laissé pour demain ne peut pas dépasser l’argent compté. / الرصيد المتروك للغد لا يمكن أن يتجاوز المال المعدود.", 422)
            };
            // The version read before the change is passed along with the bumped record.
            await tx.UpdateCashSessionAsync(closed, session.Version, ct);
            // The view is built from the in-memory record and the moves already loaded, not read
            // back.
            return (new CashSessionView(closed, summary, moves), session.Id);
        }, ct);
    }
}
