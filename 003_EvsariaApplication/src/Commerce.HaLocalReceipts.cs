/*
 * Computes, for each sale line, how many whole units the chosen warehouse lacks, and freezes those
 * shortfalls into a review identified by a SHA-256 hash of the request, origin, settings and
 * review. At posting, HaLocalApplyReceiptsAsync rebuilds the review in the same transaction and
 * rejects it unless the hash still matches the expected one. In "Approval" mode it then consumes a
 * matching grant before writing one stock receipt and one open regularization per shortfall. The
 * remaining helpers hash ledger transitions, map decisions to statuses, replay ledger changes and
 * save versioned documents under a size cap.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Returns the review together with the serialized material that was hashed, so callers can
    /// store exactly what the hash covers.
    /// </summary>
    static async Task<HaLocalReviewPlan> HaLocalBuildReviewAsync(IUnitOfWork tx, Scope scope,Guid cashier,Guid target,CheckoutHabillement q,HaPosOrigin origin,CancellationToken ct)
    {
        // The lots flag is read once here and reused for every line; settings must be in a sale
        // mode with non-null family and product lists.
        HaPosRequire(await tx.StockOverrideReadyAsync(ct),"Le module des accords de stock n'est pas installé.","وحدة موافقات المخزون غير مثبتة.","MODULE_NOT_INSTALLED",409); var settings=await tx.StockOverrideSettingsAsync(ct); HaPosCheck(StockOverrideRules.SaleModes.Contains(settings.Mode)&&settings.Families!=null&&settings.Products!=null); var lines=new List<HaLocalStockLine>(); var lots=await tx.LotsReadyAsync(ct);
        // Lines are visited in product order so the review, and therefore its hash, does not
        // depend on the order of origin lines. Quantities are in thousandths. A line of 3 units
        // gives target1000 = 3000; with have = 1000, missing = 2000. With have = 5000, missing =
        // 0. With no warehouse, have is the total balance minus the secondary quantity. A line
        // needs a grant only when something is missing and the product is not free.
        foreach(var cell in origin.Lines.OrderBy(x=>x.ProductId)){ var product=await tx.ProductAsync(cell.ProductId,true,ct); HaPosRequire(product!=null&&!product.Archived&&product.TrackStock&&product.Unit=="pièce","Un article est absent, archivé ou incompatible.","إحدى المواد مفقودة أو مؤرشفة أو غير متوافقة.","HA_POS_INCOMPATIBLE",409); if(lots&&await tx.LotTrackedAsync(cell.ProductId,ct))throw HaPosError("LOT_REQUIRED","Les lots ne sont pas pris en charge par ce protocole.","لا يدعم هذا البروتوكول الحصص.",409); var balance=await tx.StockBalanceAsync(cell.ProductId,ct); var secondary=await tx.SecondaryWarehouseQuantityAsync(cell.ProductId,ct); var have=origin.WarehouseId==Guid.Empty?balance.QuantityMilli-secondary:await tx.WarehouseQuantityAsync(origin.WarehouseId,cell.ProductId,ct); HaPosRequire(HaTransferWhole(balance.QuantityMilli)&&HaTransferWhole(secondary)&&HaTransferWhole(have)&&secondary<=balance.QuantityMilli&&(origin.WarehouseId==Guid.Empty||have<=secondary)&&balance.Revision>=0&&balance.Revision<8999999999999999L,"Le stock local contient une fraction ou une répartition incompatible.","يحتوي المخزون المحلي على جزء من قطعة أو توزيع غير متوافق.","HA_POS_INCOMPATIBLE",409); var target1000=checked(cell.Quantity*1000L); var missing=Math.Max(0,target1000-have); HaPosRequire(balance.QuantityMilli+missing<=1000000000L&&have+missing<=1000000000L,"L'entrée manquante dépasserait la limite du stock.","سيتجاوز دخول الكمية الناقصة حد المخزون.","STOCK_LIMIT",409); var free=StockOverrideRules.IsFree(settings,product); lines.Add(new(cell.ProductId,product.Version,balance.Revision,balance.QuantityMilli,secondary,have,target1000,missing,free,cell.LineId,missing>0&&!free));}
        // The review is built with an empty hash field, embedded in the material, and only then
        // given the hash of that material.
        var review=new HabillementLocalStockReview(scope.TenantId,scope.SiteId,HaLocalDossier(),cashier,target,origin.ShopDocumentId,origin.WarehouseId,origin.ConfigurationVersion,origin.DraftId,origin.DraftVersion,settings.Version,settings.Mode,lines,""); var material=J(new{v=2,review,request=HaLocalNormalize(q),origin,settings}); review=review with{Sha256=HaTransferHash(material)}; return new(review,material);
    }
    /// <summary>
    /// Must run inside the sale's unit of work, because the review is recomputed against the stock
    /// seen by that transaction.
    /// </summary>
    async Task HaLocalApplyReceiptsAsync(IUnitOfWork tx,Scope scope,HaPosContext ha,Sale sale,CancellationToken ct)
    {
        // A stock change since the review alters the rebuilt hash, which makes the match check
        // fail.
        HaPosBound(tx,scope,ha); HaPosCheck(ha.Local!=null&&ha.Local.Request!=null&&ha.Origin!=null&&ha.CheckoutRequest!=null); var local=ha.Local; var request=local.Request; var plan=await HaLocalBuildReviewAsync(tx,scope,scope.UserId,ha.CommandId,ha.CheckoutRequest,ha.Origin,ct); HaLocalReviewMatches(plan.Review,request.ExpectedReviewSha256); HaLocalPolicy(plan.Review);
        // In "Allow" mode, or when every shortfall is free, no grant is needed.
        var needsGrant=plan.Review.OverrideMode=="Approval"&&plan.Review.Lines.Any(x=>x.MissingMilli>0&&!x.Free); HaLocalGrant? consumed=null;
        // The grant must be unconsumed and unexpired, and must name this cashier, command, tenant,
        // site, dossier and review hash. It is saved at the next version against the current one,
        // and the in-memory copy is updated only after that save succeeds.
        if(needsGrant){ var now=_timeProvider.GetUtcNow(); HaPosRequire(local.Grant is {ConsumedBy:null}&&local.Grant.ExpiresAt>=now&&local.Grant.Review.CashierId==scope.UserId&&local.Grant.Review.TargetCommandId==ha.CommandId&&local.Grant.Review.TenantId==scope.TenantId&&local.Grant.Review.SiteId==scope.SiteId&&local.Grant.Review.Dossier==HaLocalDossier()&&local.Grant.Review.Sha256==plan.Review.Sha256,"Un accord local valide est requis pour ce relevé, ce caissier et cette commande.","تلزم موافقة محلية صالحة لهذا الكشف والصراف والأمر.","HA_LOCAL_STOCK_GRANT_INVALID",409); consumed=local.Grant with{ConsumedBy=ha.CommandId,ConsumedAt=now}; await HaLocalSaveDocAsync(tx,HaLocalGrantKind,local.Grant.Id,local.GrantVersion+1,J(consumed),local.GrantVersion,ct); local.Grant=consumed; local.GrantVersion++; }
        else HaPosRequire(request.GrantId==null,"Ce relevé ne demande pas de consommer un accord manuel.","لا يتطلب هذا الكشف استهلاك موافقة يدوية.","HA_LOCAL_STOCK_GRANT_UNNECESSARY",409);
        var receipts=new List<HaLocalReceipt>();
        // Each receipt raises the balance by the missing amount. A named warehouse is set to have
        // plus missing, for example 1000 + 2000 = 3000. Mode is "Free" for free products, "Auto"
        // in "Allow" mode, and otherwise the grant's mode, with the approver recorded only in that
        // last case. The regularization is reread and must come back at version 1 with status
        // "Open".
        foreach(var line in plan.Review.Lines.Where(x=>x.MissingMilli>0)){ var product=await tx.ProductAsync(line.ProductId,true,ct)??throw HaPosCorrupt(); var balance=await tx.StockBalanceAsync(line.ProductId,ct); var document=new StockDocument(Guid.NewGuid(),"Receipt",sale.PostedAt,scope.UserId,scope.DeviceId,HaLocalReservedReason+sale.Number,new[]{StockRules.Line(product,balance,checked(balance.QuantityMilli+line.MissingMilli))},null,null,null); await WriteStockDocumentAsync(tx,document,ct); if(ha.Origin!.WarehouseId!=Guid.Empty) await tx.SetWarehouseQuantityAsync(ha.Origin.WarehouseId,line.ProductId,line.HaveMilli+line.MissingMilli,ct); var mode=line.Free?"Free":plan.Review.OverrideMode=="Allow"?"Auto":consumed!.Mode; var approver=line.Free||mode=="Auto"?(Guid?)null:consumed!.ApproverId; var regularization=new StockRegularization(Guid.NewGuid(),1,sale.PostedAt,line.ProductId,product.Reference,product.Name,product.Unit,line.MissingMilli,line.HaveMilli,sale.Id,sale.Number,scope.UserId,mode,approver,document.Id,"Open",null,null,null,null,"Sale",line.LineId); await tx.AddStockRegularizationAsync(regularization,ct); await tx.AuditAsync("stock.shortage.approved",product.Id,ct); var saved=await tx.StockRegularizationAsync(regularization.Id,false,ct); HaPosCheck(saved!=null&&saved.Id==regularization.Id&&saved.Version==1&&saved.Status=="Open"); receipts.Add(new(saved!,document,line.HaveMilli,line.HaveMilli+line.MissingMilli)); _faults.Hit("after-ha-local-stock-receipt"); }
        // Origin version 2 keeps the review, its hashed material, any consumed grant and the
        // receipts.
        local.Receipts=receipts; local.Origin=new HaLocalOrigin(2,ha.Origin!.SaleId,ha.Origin.WarehouseId,plan.Review,plan.Material,consumed,receipts);
    }
    /// <summary>
    /// Including the previous hash chains each transition to the one before it.
    /// </summary>
    static string HaLocalTransition(string originSha256,string previous,Guid commandId,int version,string action,DateTimeOffset at,Guid by,Guid deviceId,int? posLedgerVersion,IReadOnlyList<HaLocalChange> changes)=>HaTransferHash(J(new{originSha256,previous,commandId,version,action,at,by,deviceId,posLedgerVersion,changes}));
    /// <summary>
    /// Any unknown decision is treated as corruption.
    /// </summary>
    static string HaLocalStatus(string decision)=>decision switch{"Keep"=>"Kept","Close"=>"Closed","Reverse"=>"Reversed","Cancel"=>"Cancelled",_=>throw HaPosCorrupt()};
    /// <summary>
    /// Starts from the origin receipts and applies event changes in order, so the last change for a
    /// regularization wins.
    /// </summary>
    static Dictionary<Guid,StockRegularization> HaLocalCurrent(HaLocalLedger ledger){var current=ledger.Origin.Receipts.ToDictionary(x=>x.Regularization.Id,x=>x.Regularization);foreach(var change in ledger.Events.SelectMany(x=>x.Changes))current[change.RegularizationId]=change.After;return current;}
    /// <summary>
    /// Rejects payloads over 8,000,000 characters before saving; expectedVersion guards against
    /// concurrent writers.
    /// </summary>
    static async Task HaLocalSaveDocAsync(IUnitOfWork tx,string kind,Guid id,int version,JsonElement data,int expectedVersion,CancellationToken ct){var raw=JsonSerializer.Serialize(new TdItem(id,version,data),Wire.Json);HaPosRequire(raw.Length<=8000000,"Le registre local du ticket a atteint sa limite. L'historique est conservé.","بلغ السجل المحلي للتذكرة حده. يحفظ السجل كاملا.","HA_POS_HISTORY_LIMIT",409);await tx.SaveTradeDocAsync(kind,id,version,raw,expectedVersion,ct);}
}
