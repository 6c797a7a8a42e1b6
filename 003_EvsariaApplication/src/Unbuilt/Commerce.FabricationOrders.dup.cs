// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.FabricationOrders:CreateFabOrderAsync (another CreateFabOrder: DepositMinor/DepositMethod/DepositReference, CustomerForUpdateAsync, ArrivalLog, RecordFabPaymentAsync; rewritten on Core's CreateFabOrder and FabricationRules.Create):184
    // Creates the custom order: the client, the gabarit, the sizes, the
    // price and the deposit of the same gesture; the deposit, if any,
    // is recorded as the first of the scheduled payments.
    public Task<FabOrder> CreateFabOrderAsync(Scope scope,
        Guid commandId, CreateFabOrder request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.OrderCreate, commandId, "fabrication.created", request, async tx =>
        {
            await RequireFabricationAsync(tx, ct);
            var now = clock.GetUtcNow();
            var steps = await FabSettingsOfAsync(tx, ct);
            // The customer row is read for update so it stays fixed while the order takes its
            // name.
            var point = request.CustomerId == null ? null : await tx.CustomerForUpdateAsync(request.CustomerId.Value, ct);
            if (request.CustomerId != null && point == null)
                throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
            // A missing deposit falls back to the workshop's default; an explicit zero records no
            // payment.
            var deposit = request.DepositMinor ?? steps.DepositMinor;
            var (method, cardMethod) = await DepositMethodAsync(tx, request.DepositMethod, ct);
            var o = FabricationRules.Create(request, steps, now,
                request.CustomerId, point?.Name, o => NextFabNumberAsync(tx, o, ct));
            await tx.AddFabOrderAsync(o, ct);
            await tx.AddFabStepLogAsync(FabricationRules.ArrivalLog(o, now, scope.UserId, ActorName), ct);
            // The order is stored first, then the deposit payment updates it; the idempotency key
            // is derived from the command id, so a replayed command maps to the same deposit.
            if (deposit > 0)
            {
                (o, var payment) = await RecordFabPaymentAsync(tx, scope, o, deposit, "deposit",
                    method, request.DepositReference, request.DepositCheckDate,
                    null, null, "deposit:" + commandId, now, cardMethod, ct);
                // Version 0 is the version of the order just added in this unit.
                await tx.UpdateFabOrderAsync(o, 0, ct);
                await tx.AddFabPaymentAsync(payment, ct);
            }
            return (o, o.Id);
        }, ct);
}
