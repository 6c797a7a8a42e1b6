/*
 * Moves an import file between computed, cancelled and reopened states. Each call runs in one
 * transaction: it checks import access, loads the file under lock, and lets ImpRules build the new
 * record against the caller's expected version. It then saves that record with the version just
 * read and returns the refreshed view with the record's Id.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    public Task<(ImpFileView File, Guid VatInvoiceId)> ImpComputeVatAsync(Scope scope, ImpStateChange request, CancellationToken ct)
    {
        return InTransactionAsync(scope, async tx =>
        {
            DemandImports(scope);
            await RequireImportsAsync(tx, ct);
            var file = await ImpLoadAsync(tx, request.Id, locked: true, ct);
            // Verrou optimiste d'état : la version attendue est contrôlée par la règle de calcul.
            var expected = request.ExpectedVersion;
            // The file counts as VAT-bearing unless the VAT settings for its day report NoVat.
            var vatable = !(await ImpVatAsync(tx, file.Day, ct)).NoVat;
            var now = clock.GetUtcNow();
            var actor = scope.UserId;
            var who = await WhoAsync(tx, scope, ct);
            // The current time, the acting user id and the WhoAsync result are all handed to the
            // rule that builds the computed record.
            var settled = ImpRules.MarkComputed(file, expected, vatable, now, actor, who);
            await tx.SaveImpFileAsync(settled, file.Version, ct);
            return (await ImpViewAsync(tx, settled, ct), settled.Id);
        }, ct);
    }

    public Task<(ImpFileView File, Guid VatInvoiceId)> ImpCancelAsync(Scope scope, ImpStateChange request, CancellationToken ct)
    {
        return InTransactionAsync(scope, async tx =>
        {
            DemandImports(scope);
            await RequireImportsAsync(tx, ct);
            var file = await ImpLoadAsync(tx, request.Id, locked: true, ct);
            var expected = request.ExpectedVersion;
            var reason = request.Reason;
            var now = clock.GetUtcNow();
            var actor = scope.UserId;
            var who = await WhoAsync(tx, scope, ct);
            // Cancelling also passes the request's reason into the rule.
            var cancelled = ImpRules.Cancel(file, expected, reason, now, actor, who);
            await tx.SaveImpFileAsync(cancelled, file.Version, ct);
            return (await ImpViewAsync(tx, cancelled, ct), cancelled.Id);
        }, ct);
    }

    public Task<(ImpFileView File, Guid VatInvoiceId)> ImpReopenAsync(Scope scope, ImpStateChange request, CancellationToken ct)
    {
        return InTransactionAsync(scope, async tx =>
        {
            DemandImports(scope);
            await RequireImportsAsync(tx, ct);
            var file = await ImpLoadAsync(tx, request.Id, locked: true, ct);
            // Unlike compute and cancel, reopening gives the rule no WhoAsync result, only the
            // current time and the user id.
            var reopened = ImpRules.Reopen(file, request.ExpectedVersion, clock.GetUtcNow(), scope.UserId);
            await tx.SaveImpFileAsync(reopened, file.Version, ct);
            return (await ImpViewAsync(tx, reopened, ct), reopened.Id);
        }, ct);
    }
}
