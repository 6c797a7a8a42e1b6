// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from second copy of the repair diagnosis (built: .142's DiagnoseOnceAsync, moved into Commerce.RepairOrders.cs as DiagnoseRepairAsync; it prices the lines Core's RepairRules.Diagnose takes):88
    public Task<RepairOrder> DiagnoseRepairAsync(Scope scope, Guid commandId, DiagnoseRepair request,
        CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.SaleCreate, commandId, "repair.diagnosed", request, async tx =>
        {
            RequireRepairs(await tx.RepairsReadyAsync(ct));
            RepairOrder cur = await tx.RepairAsync(request.Id, true, ct)
                ?? throw new RuleException("REPAIR_NOT_FOUND", "Dossier introuvable. / الملف غير موجود.", 404);
            RepairOrder next = RepairRules.Diagnose(cur, request, cok.GetUtcNow(), scope.UserId,
                await WhoAsync(tx, scope, ct));
            await tx.UpdateRepairAsync(next, cur.Version, ct);
            return (next, next.Id);
        }, ct);
}
