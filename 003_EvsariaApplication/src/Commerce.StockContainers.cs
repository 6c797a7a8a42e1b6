/*
 * Serves a product's stock containers: filtered, paged listings with counts; allocation previews;
 * history; the container movements of a sale or delivery; declaring new containers; and
 * stock-issue history and reversal context. Each public method first demands a permission. Reads
 * open a read transaction and load state through ContainerStateAsync, which returns the product,
 * its balance, its containers and the unassigned quantity. Writes run inside ExecuteAsync with a
 * command id and an event name, and their callback does the checks and saves within that
 * transaction.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
  public async Task<ContainerPage> StockContainersAsync(Scope scope, Guid productId, int offset=0, int limit=50, string search=null, string status=null, CancellationToken ct=default)
  {
    scope.Demand(Permission.SaleRead);
    // Bounds are offset 0–10000, limit 1–100 and search up to 100 characters. Status may be null,
    // empty, "all", "opened", "sealed" or "empty"; anything else is rejected.
    if (offset<0 || offset>10000 || limit<1 || limit>100 || search?.Length>100 || status is not (null or ""or "all"or"opened"or"sealed"or"empty")) throw ContainerRules.Invalid();
    await using var tx=await _dataStore.BeginReadAsync(scope,ct);
    var (product,balance,containers,free)=await ContainerStateAsync(tx,productId,false,ct);
    var q=Rules.Normalize(search??"");
    // A container with zero remaining counts as "empty" whatever its Opened flag, so "opened" and
    // "sealed" only match containers with something left. Sorting puts opened containers first,
    // then sealed, then empty, and then orders by remaining, label and id so the order is stable.
    // For example, an opened 500, a sealed 200 and an empty one come out in that order.
    var matches=containers.Where(x=>(q.Length==0||Rules.Normalize(x.Label).Contains(q,StringComparison.Ordinal)) && (status is null or "" or "all" || status=="empty"&&x.RemainingMilli==0 || status=="opened"&&x.RemainingMilli>0&&x.Opened || status=="sealed"&&x.RemainingMilli>0&&!x.Opened))
      .OrderBy(x=>x.RemainingMilli==0?2:x.Opened?0:1).ThenBy(x=>x.RemainingMilli).ThenBy(x=>x.Label).ThenBy(x=>x.Id).ToArray();
    // The total is the filtered count before paging, but the three status counts cover all
    // containers. The balance minus the unassigned quantity gives the quantity held in containers.
    return new(
      new(product.Id,product.Reference,product.Name,product.Unit,product.Version,[.. (product.Packagings??[]).Select(x=>new StockIssuePackaging(x.Name,x.QuantityMilli))]),
      StockRules.Snapshot(product,balance),[.. matches.Skip(offset).Take(limit)],matches.Length,offset,limit,
      containers.Count(x=>x.RemainingMilli>0&&x.Opened),containers.Count(x=>x.RemainingMilli>0&&!x.Opened),containers.Count(x=>x.RemainingMilli==0),
      balance.QuantityMilli-free,free);
  }

  public async Task<ContainerPlan> PreviewContainersAsync(Scope scope, Guid productId, long quantityMilli, CancellationToken ct=default, ContainerPreference preference=null)
  {
    scope.Demand(Permission.SaleRead);
    Rules.Quantity(quantityMilli);
    await using var tx=await _dataStore.BeginReadAsync(scope,ct);
    var (product,balance,containers,_)=await ContainerStateAsync(tx,productId,false,ct);
    return ContainerRules.Plan(product,containers,quantityMilli,preference);
  }

  public async Task<ContainerHistory> ContainerHistoryAsync(Scope scope, Guid productId, int offset=0, int limit=20, CancellationToken ct=default)
  {
    scope.Demand(Permission.SaleRead);
    if (offset<0 || offset>1000000 || limit<1 || limit>50) throw ContainerRules.Invalid();
    await using var tx=await _dataStore.BeginReadAsync(scope,ct);
    // The loaded state is discarded; the call only makes the product loading run before history is
    // read.
    await ContainerStateAsync(tx,productId,false,ct);
    return await tx.ContainerHistoryAsync(productId,offset,limit,ct);
  }

  public async Task<IReadOnlyList<ContainerMovement>> SaleContainersAsync(Scope scope, Guid saleId, CancellationToken ct=default)
  {
    scope.Demand(Permission.SaleRead);
    await using var tx=await _dataStore.BeginReadAsync(scope,ct);
    var sale=await tx.SaleAsync(saleId,false,ct)??throw new RuleException("NOT_FOUND","Vente introuvable. / البيع غير موجود.",404);
    return await SaleContainerSourcesAsync(tx,sale,ct);
  }

  private static async Task<IReadOnlyList<ContainerMovement>> SaleContainerSourcesAsync(IUnitOfWork tx, Sale sale, CancellationToken ct)
  {
    // The sale id is always a source. Only one branch adds more: the sale's own delivery,
    // otherwise the deliveries of its recap, otherwise the sources of its order. The set drops
    // duplicate ids.
    var sources=new HashSet<Guid>{sale.Id};
    if (sale.CustomerDeliveryId is {} delivery) sources.Add(delivery);
    else if (await tx.RecapAsync(sale.Id,ct) is {} recap) foreach (var item in recap.Deliveries) sources.Add(item.DeliveryId);
    else if (sale.CustomerOrderId is {} order) foreach (var id in await tx.ContainerOrderSourcesAsync(order,sale.Status!="Posted",ct)) sources.Add(id);
    var movements=await tx.ContainerSourceAsync([.. sources],ct);
    // A source with any CorrectionSuperseded movement marks all of its kept movements as
    // Superseded.
    var replaced=movements.Where(static x=>x.Kind=="CorrectionSuperseded").Select(static x=>x.SourceId).ToHashSet();
    // Only movements with a positive allocated amount are returned.
    return [.. movements.Where(static x=>ContainerRules.Allocated(x)>0).Select(x=>x with{Superseded=replaced.Contains(x.SourceId)})];
  }

  public async Task<ContainerServiceDocument> ContainerServiceDocumentAsync(Scope scope, string kind, Guid id, CancellationToken ct=default)
  {
    scope.Demand(Permission.SaleRead);
    if (id==Guid.Empty || kind is not("Sale"or"Delivery")) throw new RuleException("INVALID_REQUEST","Document de vente ou livraison requis. / مطلوب وثيقة بيع أو تسليم.",400);
    await using var tx=await _dataStore.BeginReadAsync(scope,ct);
    if (kind=="Sale")
    {
      var sale=await tx.SaleAsync(id,false,ct)??throw new RuleException("NOT_FOUND","Vente introuvable. / البيع غير موجود.",404);
      var allocations=await SaleContainerSourcesAsync(tx,sale,ct);
      // A sale that is not Posted keeps its own status. A Posted sale reads "Replaced" if any
      // allocation is superseded.
      return new(kind,sale.Id,sale.Number,sale.Status!="Posted"?sale.Status:allocations.Any(x=>x.Superseded)?"Replaced":"Posted",allocations);
    }
    var delivery=await tx.CustomerDeliveryAsync(id,ct)??throw new RuleException("NOT_FOUND","Livraison introuvable. / التسليم غير موجود.",404);
    var raw=await tx.ContainerSourceAsync(new[]{delivery.Id},ct);
    // For a delivery, supersession is a flag for the whole document rather than for each source.
    var replaced=raw.Any(x=>x.Kind=="CorrectionSuperseded");
    var allocations2=raw.Where(x=>ContainerRules.Allocated(x)>0).Select(x=>x with{Superseded=replaced}).ToArray();
    // A cancellation record takes precedence, giving "Cancelled" even when the delivery was
    // replaced.
    var status=await tx.SalesCancellationAsync("Delivery",id,ct)is null?replaced?"Replaced":"Posted":"Cancelled";
    return new(kind,delivery.Id,delivery.Number,status,allocations2);
  }

  public Task<ContainerChangeResult> DeclareStockContainersAsync(Scope scope, Guid commandId, DeclareStockContainers request, CancellationToken ct=default)=>ExecuteAsync(scope,Permission.StockAdjust,commandId,"container.declared",request,async tx=>
  {
    // The request needs between 1 and 100 items, and none of them may be null.
    if (request is null || request.Items is null || request.Items.Count<1 ||request.Items.Count>100||request.Items.Any(x=>x is null)) throw ContainerRules.Invalid();
    var reason=Rules.Text(request.Reason,"Motif",220);
    foreach (var item in request.Items) ContainerRules.Entry(item);
    // Ids must be unique, and so must labels once normalized. Two labels that Normalize maps to
    // the same text are rejected together.
    if (request.Items.Select(x=>x.Id).Distinct().Count()!=request.Items.Count || request.Items.Select(x=>Rules.Normalize(x.Label)).Distinct().Count()!=request.Items.Count) throw ContainerRules.Invalid();
    // The warehouses lock is taken before the state is loaded with its lock flag set to true.
    await tx.LockAsync("warehouses",ct);
    var (product,balance,all,free)=await ContainerStateAsync(tx,request.ProductId,true,ct);
    ContainerMatch(product,balance,request.ExpectedProductVersion,request.ExpectedRevision);
    await RequireContainerCompatibilityAsync(tx,product.Id,ct);
    // This is an optimistic check: the unassigned quantity must equal what the caller saw, and the
    // declared remainders must fit inside it. With 3000 free, items of 2000 and 1500 (3500) fail.
    // The product is also capped at 10000 containers.
    if (free!=request.ExpectedUnassignedMilli || request.Items.Sum(x=>x.RemainingMilli)>free || all.Count+request.Items.Count>10000) throw ContainerRules.Changed();
    var at=_timeProvider.GetUtcNow();
    var created=new List<StockContainer>();
    foreach (var item in request.Items){
      // A partly used container is treated as opened. With capacity 1000 and 750 remaining, it is
      // opened and gets OpenedAt set to the current time.
      bool opened=item.Opened||item.RemainingMilli<item.CapacityMilli;
      var container=new StockContainer(item.Id,product.Id,Rules.Text(item.Label,"Repère",60),item.Kind,product.Unit,item.CapacityMilli,item.RemainingMilli,opened,1,at,opened?at:null);
      await tx.SaveStockContainerAsync(container,null,ct);
      // Each declaration records a movement from 0 to the remaining quantity, with the command id
      // in two positions and the reason shared by all items.
      await tx.AddContainerMovementAsync(new(Guid.NewGuid(),container.Id,product.Id,commandId,commandId,null,"Declaration",at,scope.UserId,product.Reference,product.Name,container.Label,container.Kind,container.Unit,container.CapacityMilli,0,container.RemainingMilli,reason,null,null,false,false),ct);
      created.Add(container);
      // This named fault point fires after each item's container and movement are saved.
      _faults.Hit("after-container-declaration-item");
    }
    return (new ContainerChangeResult(product.Id,created,commandId,false),product.Id);
  },ct);

  /// <summary>
  /// All the remainder logic lives in AdjustContainerAsync, which runs inside ExecuteAsync under
  /// StockAdjust.
  /// </summary>
  public Task<ContainerChangeResult> ChangeContainerRemainderAsync(Scope scope, Guid commandId, ChangeContainerRemainder request, CancellationToken ct=default)=>ExecuteAsync(scope,Permission.StockAdjust,commandId,"container.remainder.changed",request,tx=>AdjustContainerAsync(tx,scope,commandId,request,ct),ct);

  /// <summary>
  /// Produces a 409 whose message joins the French and Arabic texts with " / ".
  /// </summary>
  private static RuleException StockIssueChanged(string fr,string ar)=>new("STOCK_ISSUE_CHANGED",fr+" / "+ar,409);

  public async Task<StockIssueHistory> StockIssueHistoryAsync(Scope scope,Guid productId,int offset=0,int limit=20,CancellationToken ct=default)
  {
    scope.Demand(Permission.StockAdjust);
    if(offset<0||offset>1000000||limit<1||limit>50)throw new RuleException("INVALID_REQUEST","Pagination invalide. / ترقيم الصفحات غير صالح.",400);
    await using var tx=await _dataStore.BeginReadAsync(scope,ct);
    // The product must exist before its stock-issue history is read.
    if(await tx.ProductAsync(productId,false,ct)is null)throw new RuleException("ARTICLE_NOT_FOUND","Article introuvable. / المادة غير موجودة.",404);
    var(items,total)=await tx.StockIssueHistoryAsync(productId,offset,limit,ct);
    return new(items,total,offset,limit);
  }

  public async Task<StockIssueReversalContext> StockIssueReversalContextAsync(Scope scope,Guid id,CancellationToken ct=default)
  {
    scope.Demand(Permission.StockAdjust);
    await using var tx=await _dataStore.BeginReadAsync(scope,ct);
    var doc=await Pcu(tx).StockDocumentAsync(id,false,ct)??throw new RuleException("NOT_FOUND","Sortie introuvable. / الإخراج غير موجود.",404);
    // Only the view part of the restore plan is returned to the caller.
    var plan=await StockIssueRestorePlanAsync(tx,doc,false,ct);
    return plan.View;
  }

}
