// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{
// from Commerce.60.cs (Commerce.60's first-commit body, read onto Core's ChangeContainerRemainder by an earlier session; it ignores Mode and ExpectedVersion; built copy: AdjustContainerAsync in Commerce.104.cs):128
  public Task<ContainerChangeResult> ChangeContainerRemainderAsync(Scope scope, Guid commandId, ChangeContainerRemainder request, CancellationToken ct=default)=>ExecuteAsync(scope,Permission.StockAdjust,commandId,"container.remainder.changed",request,async tx=>
  {
    StockRules.Count(request?.ExpectedRevision??0);
    Rules.Quantity(request!.RemainingMilli);
    var reason=Rules.Text(request.Reason,"Motif",220);
    await tx.LockAsync("warehouses",ct);
    var (product,balance,all,free)=await ContainerStateAsync(tx,request.ProductId,true,ct);
    var c=all.FirstOrDefault(x=>x.Id==request.ContainerId)??throw new RuleException("CONTAINER_NOT_FOUND","Contenant introuvable. / الوعاء غير موجود.",404);
    ContainerMatch(product,balance,request.ExpectedProductVersion,request.ExpectedRevision);
    await RequireContainerCompatibilityAsync(tx,product.Id,ct);
    if (request.RemainingMilli>c.CapacityMilli) throw new RuleException("CONTAINER_CAPACITY_EXCEEDED","Restant supérieur à la capacité. / المتبقي أكبر من السعة.",409);
    // A positive delta draws from unassigned stock and must fit in it; a negative delta releases
    // stock back and is never refused here.
    long delta=request.RemainingMilli-c.RemainingMilli;
    if (free<delta) throw ContainerRules.Changed();
    // Once opened a container stays opened, and its first opening time is kept.
    var at=cok.GetUtcNow();bool nowOpened=c.Opened||request.RemainingMilli<c.CapacityMilli;
    var updated=c with{RemainingMilli=request.RemainingMilli,Opened=nowOpened,OpenedAt=nowOpened?c.OpenedAt??at:null,Version=c.Version+1};
    // Saving against the old revision makes a concurrent edit of the same container fail instead
    // of being overwritten.
    await tx.SaveStockContainerAsync(updated,c.Version,ct);
    await tx.AddContainerMovementAsync(new(Guid.NewGuid(),updated.Id,c.ProductId,commandId,commandId,null,"Remainder",at,scope.UserId,product.Reference,product.Name,c.Label,c.Kind,c.Unit,c.CapacityMilli,delta,request.RemainingMilli,reason,null,null,false,nowOpened),ct);
    return (new ContainerChangeResult(c.ProductId,[updated],commandId,false),c.ProductId);
  },ct);
}
