// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{
// from Commerce.StockContainers.cs (first-commit body, on another ChangeContainerRemainder: NewRemainingMilli/ExpectedProductVersion, no Mode; built copy: AdjustContainerAsync in Commerce.ContainersAndWarranties.cs, on Core's record):128
  public Task<ContainerChangeResult> ChangeContainerRemainderAsync(Scope scope, Guid commandId, ChangeContainerRemainder request, CancellationToken ct=default)=>ExecuteAsync(scope,Permission.StockAdjust,commandId,"container.remainder.changed",request,async tx=>
  {
    // The revision and the new remaining quantity are validated by Rules, and the reason is read
    // with a 220 limit, before the warehouse lock is taken.
    Rules.Count(request?.ExpectedRevision??0);
    Rules.Quantity(request!.NewRemainingMilli);
    var reason=Rules.Text(request.Reason,"Motif",220);
    await tx.LockAsync("warehouses",ct);
    var original=await tx.StockContainerAsync(request.Id,request.ExpectedProductVersion,true,ct)??throw new RuleException("CONTAINER_NOT_FOUND","Contenant introuvable. / الوعاء غير موجود.",404);
    ContainerMatch(original.Product,original.Balance,request.ExpectedProductVersion,request.ExpectedRevision);
    await RequireContainerCompatibilityAsync(tx,original.Product.Id,ct);
    var c=original.Container;
    // The new remainder may not exceed the container's capacity; 409 otherwise.
    if (request.NewRemainingMilli>c.CapacityMilli) throw new RuleException("CONTAINER_CAPACITY_EXCEEDED","Restant supérieur à la capacité. / المتبقي أكبر من السعة.",409);
    long free=await tx.UnassignedMilliAsync(c.ProductId,ct);
    // Raising the remainder draws on the product's unassigned quantity. With 300 milli free, going
    // from 500 to 900 (delta 400) is refused. Lowering gives a negative delta, which passes unless
    // free is below it.
    long delta=request.NewRemainingMilli-c.RemainingMilli;
    if (free<delta) throw ContainerRules.Changed();
    // A container counts as opened once its remainder drops below capacity, and it stays opened
    // afterwards. Its first opening time is kept; otherwise now is used.
    var at=cok.GetUtcNow();bool nowOpened=c.Opened||request.NewRemainingMilli<c.CapacityMilli;
    var updated=c with{RemainingMilli=request.NewRemainingMilli,Opened=nowOpened,OpenedAt=nowOpened?c.OpenedAt??at:null,Revision=c.Revision+1,UpdatedAt=at};
    await tx.SaveStockContainerAsync(updated,c.Revision,ct);
    // The movement records the signed delta and the new remainder, together with product and
    // container details as they are now.
    await tx.AddContainerMovementAsync(new(Guid.NewGuid(),updated.Id,c.ProductId,commandId,commandId,null,"Remainder",at,scope.UserId,original.Product.Reference,original.Product.Name,c.Label,c.Kind,c.Unit,c.CapacityMilli,delta,request.NewRemainingMilli,reason,null,null,false,nowOpened),ct);
    return (new ContainerChangeResult(c.ProductId,[updated],commandId,false),c.ProductId);
  },ct);
}
