/*
 * Moves a quantity of one product from one warehouse to another, along with the exact serial
 * numbers and lot portions that make it up, and cancels such a transfer by replaying it in the
 * opposite direction. The core routine validates the request and takes the "warehouses" lock. It
 * then checks every expected version and quantity against fresh reads, and writes lot balances,
 * serial locations and warehouse quantities before numbering and storing a transfer document.
 * Cancellation builds a new request from the stored document's identities and sends it back
 * through the same core, so both directions pass the same checks. Fault hooks sit between the
 * write phases.
 */
using System.Collections.Concurrent;
using Evsaria.Core;
namespace Evsaria.Application;
public sealed partial class Commerce
{
 /// <summary>
 /// Shared by direct transfers and cancellations; reversalOf is null for a direct transfer and
 /// holds the cancelled document's Id for a reversal, which is stored on the new document.
 /// </summary>
 async Task<WarehouseDocument>TransferIdentifiedCoreAsync(IUnitOfWork tx,Scope scope,TransferIdentifiedStock request,Guid?reversalOf,CancellationToken ct)
 {
  // Each list may hold at most 500 entries and must contain no null items, so the per-item loops
  // below can dereference every choice.
  if(request is null||request.Id==Guid.Empty||request.Serials is null||request.Lots is null||request.Serials.Count>500||request.Lots.Count>500||request.Serials.Any(s=>s is null)||request.Lots.Any(l=>l is null))throw new RuleException("INVALID_REQUEST","Transfert invalide. / التحويل غير صالح.",422);
  if(request.FromWarehouseId==request.ToWarehouseId)throw new RuleException("SAME_WAREHOUSE","Choisissez deux dépôts différents. / اختر مستودعين مختلفين.",422);
  Rules.Quantity(request.QuantityMilli);StockRules.Review(request.ProductId,request.ExpectedProductVersion,request.ExpectedRevision);string reason=Rules.Text(request.Reason,"Motif",240);
  // The lock is taken before the duplicate-Id lookup, so that lookup and the insert at the end
  // both happen while the lock is held.
  await tx.LockAsync("warehouses",ct);
  if(await tx.WarehouseDocumentAsync(request.Id,ct)!=null)throw new RuleException("DOCUMENT_EXISTS","Ce transfert existe déjà. / هذا التحويل موجود مسبقا.",409);
  await ActiveWarehouseAsync(tx,request.ToWarehouseId,"Dépôt d’arrivée",ct);
  WarehouseIdentityContext c=await WarehouseIdentityViewAsync(tx,request.ProductId,request.FromWarehouseId,true,ct);
  // Optimistic check: the caller must echo the product version, stock revision and available
  // quantity it displayed, or the transfer is refused with 409.
  if(c.Product.Version!=request.ExpectedProductVersion||c.Stock.Revision!=request.ExpectedRevision||c.AvailableMilli!=request.ExpectedAvailableMilli)throw new RuleException("STOCK_CHANGED","Le stock ou l’article a changé. Rouvrez le transfert. / تغير المخزون أو المادة. افتح التحويل من جديد.",409);
  if(request.QuantityMilli>c.AvailableMilli)throw new RuleException("INSUFFICIENT_STOCK","La quantité dépasse le stock du dépôt de départ. / الكمية تتجاوز مخزون مستودع الانطلاق.",409);
  WarehouseIdentityMap map=await tx.WarehouseIdentityMapAsync(request.ProductId,ct);var selected=new List<SerialNumber>();
  // Quantities are in thousandths, so serial-tracked stock moves only in whole units: 3000 needs
  // exactly three distinct serials, and 2500 is rejected. Each serial must be InStock, at the
  // expected version, and located in the source warehouse according to the identity map.
  if(c.SerialTracked){if(request.QuantityMilli%1000!=0||request.Serials.Count!=request.QuantityMilli/1000||request.Serials.Select(s=>s.Id).Distinct().Count()!=request.Serials.Count)throw StockIdentityRequired();foreach(var choice in request.Serials.OrderBy(s=>s.Id)){var s=await tx.SerialNumberAsync(choice.Id,ct);var w=map.Serials.FirstOrDefault(x=>x.SerialId==choice.Id)?.WarehouseId??Guid.Empty;if(s is null||s.ProductId!=request.ProductId||s.Status!="InStock"||s.Version!=choice.ExpectedVersion||w!=request.FromWarehouseId)throw new RuleException("STOCK_SERIAL_CHANGED","Un appareil a changé ou n’est plus dans ce dépôt. / تغير جهاز أو لم يعد في هذا المستودع.",409);selected.Add(s);}}
  else if(request.Serials.Count!=0)throw StockIdentityRequired();
  var lots=new List<(Lot Lot,long Quantity)>();var labels=new List<StockIssueLotLabel>();
  // Lot portions must each be in (0, 1000000000], must be distinct, and must add up to the total.
  // For example, 1500 may be split as 1000 + 500 across two lots, each within that lot's available
  // quantity at the source.
  if(c.LotTracked){if(request.Lots.Any(l=>l.QuantityMilli<=0||l.QuantityMilli>1000000000)||request.Lots.Sum(l=>l.QuantityMilli)!=request.QuantityMilli||request.Lots.Select(l=>l.Id).Distinct().Count()!=request.Lots.Count)throw StockIdentityRequired();foreach(var choice in request.Lots){var o=c.Lots.SingleOrDefault(l=>l.Id==choice.Id);if(o is null||o.Version!=choice.Version||o.AvailableMilli!=choice.ExpectedAvailableMilli||choice.QuantityMilli>o.AvailableMilli)throw new RuleException("STOCK_LOT_CHANGED","La quantité d’un lot dans ce dépôt a changé. / تغيرت كمية حصة في هذا المستودع.",409);labels.Add(new StockIssueLotLabel(o.Id,o.Number,o.ExpiryDate,choice.QuantityMilli));if(choice.Id is Guid x)lots.Add((await tx.LotAsync(x,ct),choice.QuantityMilli));}}
  else if(request.Lots.Count!=0)throw StockIdentityRequired();
  if(c.SerialTracked||c.LotTracked)await tx.EstablishWarehouseIdentitiesAsync(request.ProductId,ct);
  var from=request.FromWarehouseId;var to=request.ToWarehouseId;var now=_timeProvider.GetUtcNow();
  // New per-warehouse lot quantities are computed from the map read before any writes, e.g. source
  // 800 − 500 = 300 and destination 0 + 500 = 500. Each lot gets one out movement and one in
  // movement with the same document Id.
  foreach(var row in lots){var lot=row.Lot;var q=row.Quantity;if(from!=Guid.Empty)await tx.SetWarehouseLotAsync(request.ProductId,lot.Id,from,map.Lots.Where(x=>x.LotId==lot.Id&&x.WarehouseId==from).Sum(x=>x.QuantityMilli)-q,ct);if(to!=Guid.Empty)await tx.SetWarehouseLotAsync(request.ProductId,lot.Id,to,map.Lots.Where(x=>x.LotId==lot.Id&&x.WarehouseId==to).Sum(x=>x.QuantityMilli)+q,ct);await tx.SaveLotAsync(lot with{Version=lot.Version+1,History=[.. lot.History,new("WarehouseTransfer",scope.UserId,now,reason+" · "+request.Id)]},ct);await tx.AddLotMovementAsync(new(Guid.NewGuid(),lot.Id,request.ProductId,request.Id,"WarehouseTransferOut",-q,now),ct);await tx.AddLotMovementAsync(new(Guid.NewGuid(),lot.Id,request.ProductId,request.Id,"WarehouseTransferIn",q,now),ct);}_faults.Hit("after-identity-transfer-lots");
  foreach(var s in selected)await tx.SetWarehouseSerialAsync(request.ProductId,s.Id,to,ct);if(selected.Count>0)await tx.SaveSerialNumbersAsync([.. selected.Select(s=>s with{Version=s.Version+1,History=[.. s.History,SerialRules.Event("WarehouseTransfer",scope.UserId,now,from+" → "+to+" · "+request.Id+" · "+reason)]})],ct);_faults.Hit("after-identity-transfer-serials");
  // The source balance is computed from the already checked available quantity, while the
  // destination balance is re-read and then increased.
  if(from!=Guid.Empty)await tx.SetWarehouseQuantityAsync(from,request.ProductId,c.AvailableMilli-request.QuantityMilli,ct);if(to!=Guid.Empty)await tx.SetWarehouseQuantityAsync(to,request.ProductId,await tx.WarehouseQuantityAsync(to,request.ProductId,ct)+request.QuantityMilli,ct);_faults.Hit("after-identity-transfer-balances");
  int year=AlgYear(now);var number=Core.WarehouseRules.Number("TR",year,await tx.NextWarehouseNumberAsync("TR",year,ct));
  // The document's single line records before = available, after = available − quantity and delta
  // = quantity. Serial options keep each serial's version from before the increment above.
  var doc=new WarehouseDocument(request.Id,number,"Transfer",now,scope.UserId,from,to,reason,[new(request.ProductId,c.Product.Reference,c.Product.Name,c.Product.Unit,c.AvailableMilli,c.AvailableMilli-request.QuantityMilli,request.QuantityMilli,null)],null,reversalOf,new(request.ProductId,[.. selected.Select(s=>new ReturnSerialOption(s.Id,s.Serial,s.Serial2,s.Version))],labels));
  await tx.AddWarehouseDocumentAsync(doc,ct);_faults.Hit("after-identity-transfer-document");return doc;
 }
 async Task<PurchaseStockCancellation>CancelIdentifiedTransferAsync(IUnitOfWork tx,Scope scope,WarehouseDocument doc,DocCancel cancel,CancellationToken ct)
 {
  // Identities are assumed present because only identity-carrying transfers are routed here.
  var labels=doc.Identities!;
  var c=await WarehouseIdentityViewAsync(tx,labels.ProductId,doc.ToWarehouseId,true,ct);
  if(doc.Lines.Count!=1||doc.Lines[0].ProductId!=labels.ProductId)throw IdentityDistribution();
  // A transferred serial must still be at exactly its recorded version + 1, meaning nothing
  // changed it after the transfer; otherwise the cancellation fails rather than substituting
  // another device.
  var selections=new List<StockIssueSerialChoice>();foreach(var label in labels.Serials){var s=await tx.SerialNumberAsync(label.Id,ct);if(s is null||s.Serial!=label.Serial||s.Serial2!=label.Serial2||s.Version!=label.Version+1)throw new RuleException("STOCK_SERIAL_CHANGED","Un appareil transféré a changé. Aucun autre ne le remplacera. / تغير جهاز محوّل. لن يستبدل بجهاز آخر.",409);selections.Add(new(s.Id,s.Version));}
  var lots=new List<StockIssueLotChoice>();foreach(var label in labels.Lots){var o=c.Lots.SingleOrDefault(x=>x.Id==label.Id);if(o is null||o.Number!=label.Number||o.ExpiryDate!=label.ExpiryDate||o.AvailableMilli<label.QuantityMilli)throw new RuleException("STOCK_LOT_CHANGED","Un lot transféré n’est plus disponible à l’arrivée. / الحصة المحوّلة لم تعد متوفرة في مستودع الوصول.",409);lots.Add(new(o.Id,o.Version,o.AvailableMilli,label.QuantityMilli));}
  // Truncated to 240 characters, the same length passed to Rules.Text in the core.
  var msg="Annulation de "+doc.Number+" : "+cancel.Reason;if(msg.Length>240)msg=msg[..240];
  // Direction is swapped, and the expected version, revision and available quantity come from the
  // destination view just read, so the core's optimistic check sees current values. The quantity
  // is the original line's delta.
  var reversal=await TransferIdentifiedCoreAsync(tx,scope,new(Guid.NewGuid(),labels.ProductId,c.Product.Version,c.Stock.Revision,doc.ToWarehouseId,doc.FromWarehouseId,c.AvailableMilli,doc.Lines[0].DeltaMilli,msg,selections,lots),doc.Id,ct);
  var marked=cancel with{ReversalId=reversal.Id,ReversalNumber=reversal.Number};await Pcu(tx).MarkCancelledAsync("warehouse_documents",doc.Id,marked,ct);_faults.Hit("after-identity-transfer-cancel-mark");
  return new("Transfer",doc.Id,doc.Number,marked,"Transfert annulé : les mêmes appareils et lots reviennent au dépôt de départ.","ألغي التحويل: تعود الأجهزة والحصص نفسها إلى مستودع الانطلاق.");
 }
 /// <summary>
 /// Builds the 409 error raised when a per-warehouse split of devices, lots or quantities is
 /// incomplete or inconsistent.
 /// </summary>
 static RuleException ReconciliationSelection()=>new("WAREHOUSE_RECONCILIATION_SELECTION","Répartition incomplète ou incohérente. Vérifiez les appareils, les lots et les quantités de chaque dépôt. / التوزيع ناقص أو غير متناسق. تحقّق من الأجهزة والحصص وكميات كل مستودع.",409);
}
