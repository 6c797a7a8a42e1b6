using System.Runtime.CompilerServices;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Reverses one recorded payment of a fabrication order: the counter-entry is numbered (an imported payment keeps its own number marked
    /// with -X), a cash payment is taken back out of the drawer, and the order is recounted under its next version.
    /// </summary>
    public async Task<(FabPaymentResult Result, Guid CartId)> ReverseFabPaymentAsync(ReverseFabPayment request, CancellationToken ct)
    {
        var scope = Scope.Requiring();

        return await guard.RunAsync(async tx =>
        {
            scope.Demand(Permission.CreateQuote);
            await RequireFabricationAsync(tx, ct);
            // The order is loaded before the payments so the expected version is checked first.
            var account = await FabLoadAsync(tx, request.OrderId, true, ct);
            FabricationRules.Require(account, request.ExpectedVersion, false);
            var payments = await tx.FabPaymentsAsync(account.Id, ct);
            var original = payments.FirstOrDefault(p => p.Id == request.PaymentId)
                ?? throw new RuleException("FAB_PAYMENT_NOT_FOUND", "Acompte introuvable. / التسبيق غير موجود.", 404);
            var now = clock.GetUtcNow();
            // An imported payment keeps its number with "-X" appended and consumes no new receipt
            // number; every other kind draws the next one at this time.
            var number = original.Kind == "Legacy" ? original.Number + "-X" : await FabReceiptNumberAsync(tx, now, ct);
            var reversal = FabricationRules.Reverse(account, original, payments, request.Reason, number, now, scope.UserId, await WhoAsync(tx, scope, ct));
            if (reversal.Kind != "Legacy")
                await FabAccountStillOpenAsync(tx, reversal.AccountId, ct, "de cet acompte", "لهذا التسبيق");
            // Only a non-imported cash payment moves money: the drawer gets a withdrawal of the
            // negated amount, and the reversal records which drawer entry it made.
            if (reversal.Kind != "Legacy" && reversal.Method == "Cash")
                reversal = reversal with { InDrawer = await FabDrawerAsync(tx, scope, "Withdrawal", -reversal.AmountMinor, $"Contre-passation acompte {original.Number} ({account.Number})", ct) };
            await tx.AddFabPaymentAsync(reversal, ct);
            // The recount runs on the next version, while the update below is checked against the
            // version loaded above, so a concurrent change to the order fails this step.
            var recounted = await FabRecountAsync(tx, account with { Version = account.Version + 1 }, ct);
            await tx.UpdateFabOrderAsync(recounted, account.Version, ct);
            return (new FabPaymentResult(FabHide(scope, recounted), reversal), account.Id);
        }, ct);
    }
}
