// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from dead code: nothing calls it; needs names that exist nowhere:311
    /// <summary>Le BI n'envoie pas de caisse : sans <c>cashSessionId</c> il prend la caisse ouverte
    /// du caissier connecté. La caisse indiquée reste prioritaire.</summary>
    public Task<Expense> BoCashExpenseAsync(Scope scope, Guid commandId, BoCashExpense request,
        CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.RecordExpense, commandId, "expense.cash", request, async tx =>
        {
            // An explicit session id wins. Otherwise the caller's open session is used, but only
            // when its status really is Open, else the expense is recorded with no session.
            var sessionId = request.Core.CashSessionId
                ?? (await tx.OpenCashSessionForAsync(scope.UserId, false, ct)
                    is { Id: var open, Status: nameof(CashSessionStatus.Open) } ? open : (Guid?)null);
            var expense = request.Core with { CashSessionId = sessionId };
            // Files are written together with the expense under the expense's id, inside the same
            // command.
            return (await WriteAssets(tx, scope, request.Files, [(Sub.Expense, expense.Id)], async () =>
            {
                var e = await CashService.ExpenseAsync(tx, scope, expense, cok, idGen, ct);
                SetPaperFacts(e, request.Pieces);
                return e;
            }), commandId);
        }, ct);
}
