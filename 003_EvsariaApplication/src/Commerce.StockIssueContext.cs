/*
 * Builds everything a stock issue screen needs for one product: the article, a stock snapshot,
 * tracking flags, serial and lot choices, and the quantity in each warehouse. The permission is
 * checked before the read transaction opens, and the finally block disposes that transaction. When
 * warehouse identities are ready, the warehouse-aware view is used. Otherwise an older path serves
 * only the principal warehouse, which is Guid.Empty.
 */
using Evsaria.Core;
namespace Evsaria.Application;
public sealed partial class Commerce
{
    public async Task<StockIssueContext> GetStockIssueContextAsync(Scope scope,Guid productId,Guid warehouseId,CancellationToken ct){
        scope.Demand(Permission.StockMove);var tx=await _dataStore.BeginReadAsync(scope,ct);
        try
        {
            if(await tx.WarehouseIdentitiesReadyAsync(ct))
            {
                var w=await WarehouseIdentityViewAsync(tx,productId,warehouseId,false,ct,true);
                var pm=await tx.WarehouseIdentityMapAsync(productId,ct);
                // With no warehouse given, in-stock serials minus those in the warehouse map gives
                // the unplaced ones: 10 in stock and 4 mapped gives 6. With a warehouse given,
                // this counts the mapped serials held there.
                var unlocatedSerials=!w.SerialTracked?0
                    :warehouseId==Guid.Empty
                      ?(await tx.SerialCountsAsync(ct)).GetValueOrDefault((productId,"InStock"))-pm.Serials.Count
                      :pm.Serials.Count(s=>s.WarehouseId==warehouseId);
                return new StockIssueContext(w.Product,w.Stock,w.SerialTracked,w.LotTracked,w.Serials,w.MoreSerials,w.Lots,w.Warehouses,warehouseId,unlocatedSerials);
            }
            // The older path can't place stock in a named warehouse, so only Guid.Empty is
            // accepted.
            if(warehouseId!=Guid.Empty)throw StockLocationRequired();
            var product=await tx.ProductAsync(productId,false,ct)??throw new RuleException("ARTICLE_NOT_FOUND","Article introuvable. / المادة غير موجودة.",404);
            if(!product.TrackStock)throw new RuleException("SERVICE_STOCK","Une prestation n’a pas de stock. / الخدمة ليس لها مخزون.",422);
            var balance=await tx.StockBalanceAsync(product.Id,ct);
            var(serialTracked,lotTracked)=await StockTrackingAsync(tx,product.Id,ct);
            // One serial beyond the 500 shown is read so that serials.Count>500 can flag more
            // results.
            IReadOnlyList<SerialNumber> serials=serialTracked?await tx.SerialNumbersAsync(product.Id,"InStock",501,ct):[];
            IReadOnlyList<Lot> lots=lotTracked?await tx.LotsAsync(product.Id,ct):[];
            var lotOptions=lots.Where(l=>l.RemainingMilli>0).Select(l=>new StockIssueLotOption(l.Id,l.Number,l.ExpiryDate,l.Version,l.RemainingMilli)).ToList();
            // Stock not covered by any lot, e.g. a balance of 5000 with lots holding 3000 leaves
            // 2000, is offered as a null-id "no lot" option when positive.
            var noLot=balance.QuantityMilli-lots.Sum(l=>l.RemainingMilli);
            if(lotTracked&&noLot>0)lotOptions.Add(new StockIssueLotOption(null,"Sans lot / بدون حصة",null,null,noLot));
            var warehouses=new List<StockIssueWarehouse>();
            // The principal warehouse holds the whole balance minus any secondary warehouse
            // quantity.
            warehouses.Add(new StockIssueWarehouse(Guid.Empty,"PRINCIPAL",
                balance.QuantityMilli-(await tx.WarehousesReadyAsync(ct)?await tx.SecondaryWarehouseQuantityAsync(product.Id,ct):0L)));
            // Inactive warehouses are left out, and each listed warehouse costs one quantity
            // query.
            if(await tx.WarehousesReadyAsync(ct))foreach(var w in (await tx.WarehousesAsync(ct)).Where(w=>w.Active))
                warehouses.Add(new StockIssueWarehouse(w.Id,w.Name,await tx.WarehouseQuantityAsync(w.Id,product.Id,ct)));
            var article=new StockIssueArticle(product.Id,product.Reference,product.Name,product.Unit,product.Version,
                (product.Packagings??[]).Select(x=>new StockIssuePackaging(x.Name,x.QuantityMilli)).ToArray());
            var snapshot=StockRules.Snapshot(product,balance);
            var serialOptions=serials.Take(500).Select(s=>new ReturnSerialOption(s.Id,s.Serial,s.Serial2,s.Version)).ToArray();
            return new StockIssueContext(article,snapshot,serialTracked,lotTracked,serialOptions,serials.Count>500,lotOptions,warehouses,Guid.Empty,0);
        }
        finally
        {
            if(tx!=null)await tx.DisposeAsync();
        }
    }
}
