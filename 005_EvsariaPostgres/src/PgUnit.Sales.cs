/*
 * Keeps the tracked containers of a product (remaining quantity, opened state, version) in step
 * with each stock movement, and logs every container change. Mutate runs one movement: it skips
 * untracked stock, applies a cancellation path or a pending inventory count, restores containers
 * when a sale is cancelled, and otherwise spreads a stock outflow across containers by plan.
 * Recorded counts in _containerCounts are used up here, one per product.
 */
using Npgsql;
using NpgsqlTypes;
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;
namespace Evsaria.Postgres;

sealed partial class PgUnit:IPurchaseCancellationUnit,IUnitOfWork,IAsyncDisposable
{
 async Task Mutate(Product p,Movement movement,CancellationToken ct)
 {
  // Leave untracked stock alone: stop when container tracking isn't ready or the product has no
  // containers. Refuse archived products, foreign or inconsistent containers, and stock in a
  // secondary warehouse.
  if(!await ContainersReadyAsync(ct)) return;var boxes=await StockContainersAsync(p.Id,ct);if(!boxes.Any()) return;if(p.Archived)throw new RuleException("PRODUCT_ARCHIVED","Réactivez l’article avant de déplacer ses contenants. / أعد تفعيل المادة قبل تحريك أوعيتها.",409);if(!p.TrackStock||boxes.Any(x=>!StockContainer.BelongsToStable(x,p.Id)))throw ContainerRules.Changed();if(await SecondaryWarehouseQuantityAsync(p.Id,ct)!=0L)throw ContainerRules.Depot();
  // A pending count for this product is removed here whatever the outcome, so it applies only
  // once. It must match an Inventory movement with the same source and quantity, and container
  // totals must not exceed the stock balance.
  if(await CancelStockMovementAsync(movement,p,boxes,ct)) return;if(_containerCounts.Remove(p.Id,out var previous)){if(movement.Kind!="Inventory"||previous.SourceId!=movement.SourceId||previous.QuantityMilli!=movement.QuantityMilli||boxes.Sum(x=>x.RemainingMilli)>(await StockBalanceAsync(p.Id,ct)).QuantityMilli)throw ContainerRules.Changed();return;}
  var before=(await StockBalanceAsync(p.Id,ct)).QuantityMilli;
  // Positive movements touch containers only when a cancellation names a source to restore from.
  // The query adds up earlier container changes tied to that source; any nonzero total means
  // earlier returns, so a review is required.
  if(movement.QuantityMilli>0){if(movement.Kind=="Cancellation"&&_restoreLotsFrom is {} sourceId){var originals=await ContainerSourceAsync([sourceId],ct);ContainerRules.Active(originals);var reversed=originals.Where(ContainerRules.AffectsCurrentStock).ToArray();if(reversed.Length==0)return;await using var check=Cmd(@"SELECT coalesce(sum((payload->>'afterMilli')::bigint-(payload->>'beforeMilli')::bigint),0)::bigint FROM evsaria_l0.container_movements WHERE tenant_id=@t AND site_id=@s AND product_id=@p AND payload->>'originalSourceId'=@src",("p",p.Id),("src",sourceId.ToString()));if((long)(await check.ExecuteScalarAsync(ct)??0L)!=0||reversed.Sum(ContainerRules.Allocated)!=movement.QuantityMilli)throw new RuleException("CONTAINER_RETURN_REVIEW","Cette vente a déjà des retours ou une répartition partielle. Vérifiez les contenants avant de la corriger. / لهذا البيع إرجاعات أو توزيع جزئي. تحقّق من الأوعية قبل تصحيحه.",409);
   // Each container gets back what the source took from it, only if that fits within capacity;
   // each save passes the old version and stores version + 1.
   foreach(var group in reversed.GroupBy(x=>x.ContainerId)){var box=boxes.SingleOrDefault(x=>x.Id==group.Key)??throw ContainerRules.Changed();var returned=group.Sum(ContainerRules.Allocated);if(box.RemainingMilli>box.CapacityMilli-returned)throw ContainerRules.Changed();await SaveStockContainerAsync(box with{RemainingMilli=box.RemainingMilli+returned,Version=box.Version+1},box.Version,ct);await AddContainerMovementAsync(Log(box,p,movement,box.RemainingMilli+returned,sourceId),ct);}return;}return;}
  // Any other kind of outflow has to go through a container count first.
  if(movement.Kind is not ("Sale" or "CustomerDelivery" or "ProductionConsumption"))throw ContainerRules.CountRequired();
  // The preferred plan comes first, with the general plan as fallback. Container totals are then
  // checked against the balance adjusted by this movement.
  var plan=PreferredContainerPlan(p,movement,boxes)??ContainerRules.Plan(p,boxes,-movement.QuantityMilli);if(plan.MissingMilli>0)throw new RuleException("CONTAINER_UNASSIGNED","Une partie du stock n’a pas encore de contenant identifié. Identifiez les pots, rouleaux, sacs ou barres dans Stocks avant de vendre cette quantité. / جزء من المخزون ليس له وعاء محدد. حدّد الأوعية في المخزون قبل بيع هذه الكمية.",409);if(boxes.Sum(x=>x.RemainingMilli)>before-movement.QuantityMilli)throw ContainerRules.Changed();
   // OpenedAt keeps an earlier value and is set to the movement time only when this take opens a
   // new container.
   foreach(var take in plan.Takes){var box=boxes.Single(x=>x.Id==take.Id);await SaveStockContainerAsync(box with{RemainingMilli=take.AfterMilli,Opened=box.Opened||take.OpensNew,OpenedAt=box.OpenedAt??(take.OpensNew?movement.At:(DateTimeOffset?)null),Version=box.Version+1},box.Version,ct);
    await AddContainerMovementAsync(Log(box,p,movement,take.AfterMilli) with{Preferred=take.Id==plan.PreferredContainerId},ct);}
 }
}
