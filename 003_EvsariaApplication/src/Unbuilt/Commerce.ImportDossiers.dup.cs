// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from second copy (audit/notify/Screen/Impn of another import model); built: forwards to the Core-shaped Commerce.GrosTourSave SaveImpFileAsync / Commerce.ImportFileStates ImpComputeVatAsync, ImpReopenAsync, ImpCancelAsync:143
    public Task<ImpFileView> CancelImportAsync(Scope scope, Guid commandId, ImpStateChange request, CancellationToken ct = default)
    {
        DemandImports(scope);
        return ExecuteAsync(scope, Permission.PurchasesReceive, commandId, "imports.cancelled", request, async tx =>
        {
            ImpFile before = await ImpLoadAsync(tx, request.Id, true, ct);
            ImpFile f = before with { State = Impn.Cancelled, Version = before.Version + 1, UpdatedAt = cok.GetUtcNow(), UpdatedBy = scope.UserId };
            await tx.SaveImpFileAsync(f, ct);
            await audit(tx, "imports.cancelled", request, f.Id);
            await notify(tx, "Dossier d’importation annulé", f.Number);
            return (await ImpViewAsync(tx, f, ct), f.Id);
        }, ct);
    }

    // from second copy (audit/notify/Screen/Impn of another import model); built: forwards to the Core-shaped Commerce.GrosTourSave SaveImpFileAsync / Commerce.ImportFileStates ImpComputeVatAsync, ImpReopenAsync, ImpCancelAsync:130
    public Task<ImpFileView> ReopenImportAsync(Scope scope, Guid commandId, ImpStateChange request, CancellationToken ct = default)
    {
        DemandImports(scope);
        return ExecuteAsync(scope, Permission.PurchasesReceive, commandId, "imports.reopened", request, async tx =>
        {
            ImpFile before = await ImpLoadAsync(tx, request.Id, true, ct);
            ImpFile f = before with { State = Impn.Open, Version = before.Version + 1, UpdatedAt = cok.GetUtcNow(), UpdatedBy = scope.UserId };
            await tx.SaveImpFileAsync(f, ct);
            await audit(tx, "imports.reopened", request, f.Id);
            return (await ImpViewAsync(tx, f, ct), f.Id);
        }, ct);
    }

    // from second copy (audit/notify/Screen/Impn of another import model); built: forwards to the Core-shaped Commerce.GrosTourSave SaveImpFileAsync / Commerce.ImportFileStates ImpComputeVatAsync, ImpReopenAsync, ImpCancelAsync:111
    public Task<ImpFileView> ComputeImportAsync(Scope scope, Guid commandId, ImpStateChange request, CancellationToken ct = default)
    {
        DemandImports(scope);
        return ExecuteAsync(scope, Permission.PurchasesReceive, commandId, "imports.computed", request, async tx =>
        {
            ImpFile before = await ImpLoadAsync(tx, request.Id, true, ct);
            ImpResult r = ImpRules.Compute(before, (await ImpVatAsync(tx, before.Day, ct)).vat);
            // This is true only when a previous result existed and the new one differs field by
            // field once serialised. A first computation therefore logs edited = false.
            bool edited = before.Result is not null && JsonSerializer.Serialize(before.Result) != JsonSerializer.Serialize(r);
            ImpFile f = before with { State = Impn.Computed, Result = r, Version = before.Version + 1, UpdatedAt = cok.GetUtcNow(), UpdatedBy = scope.UserId };
            await tx.SaveImpFileAsync(f, ct);
            await audit(tx, "imports.computed", request, f.Id);
            await audit(tx, "imports.computation", new { f.Number, Invoice = r.InvoiceForeign, Cif = r.CifForeign, r.Rate, r.CustomsBase, r.VatPercent, r.Coefficient, edited });
            await notify(tx, "Calcul d’import", $"{f.Number} : {Fmt.MoneyKeep(r.TotalMinor)} DH", Screen.Imports, Screen.Imports);
            return (await ImpViewAsync(tx, f, ct), f.Id);
        }, ct);
    }

    // from second copy (audit/notify/Screen/Impn of another import model); built: forwards to the Core-shaped Commerce.GrosTourSave SaveImpFileAsync / Commerce.ImportFileStates ImpComputeVatAsync, ImpReopenAsync, ImpCancelAsync:93
    public Task<ImpFileView> SaveImportAsync(Scope scope, Guid commandId, SaveImpFile request, CancellationToken ct = default)
    {
        DemandImports(scope);
        return ExecuteAsync(scope, Permission.PurchasesReceive, commandId, "imports.saved", request, async tx =>
        {
            // The client-supplied Number is replaced with IMP_NEW, so a file number can only come
            // from the counter or the existing file. The audit records this stripped request, not
            // the raw one.
            SaveImpFile r = await ImpCatalogAsync(tx, request, ct), stripped = r with { Number = IMP_NEW };
            ImpFile? before = r.Id is { } i ? await ImpLoadAsync(tx, i, true, ct) : null;
            ImpFile f = ImpRules.Save(stripped, before, NextId(await tx.NextCounterAsync("import", ct), "IMP"), CashDayRules.Day(cok.GetUtcNow()), cok.GetUtcNow(), scope.UserId);
            await tx.SaveImpFileAsync(f, ct);
            await audit(tx, "imports.saved", stripped, f.Id);
            await notify(tx, "Nouveau dossier d’importation", $"{f.Number} : {f.SupplierName}", Screen.Imports, Screen.Imports);
            return (await ImpViewAsync(tx, f, ct), f.Id);
        }, ct);
    }
}
