/*
 * Two steps of Commerce that run inside a caller's unit of work: one sets the remaining quantity
 * of one stock container, the other validates and saves a PC warranty return. AdjustContainerAsync
 * locks warehouses, checks the product, balance and container versions, and saves the new
 * container state with a movement record. In "Count" mode with a nonzero change, it also writes an
 * inventory document and adjusts stock by the same delta. SaveWarrantyAsync checks the version,
 * dates, status and warranty coverage, normalizes the fields, and saves with the version raised by
 * one.
 */
using Evsaria.Core;
namespace Evsaria.Application;
/// <summary>Commercial and PC service workflows.</summary>
public sealed partial class Commerce
{
private async Task<(ContainerChangeResult Result, Guid ProductId)> AdjustContainerAsync(IUnitOfWork tx, Scope scope, Guid commandId, ChangeContainerRemainder request, CancellationToken ct)
{
    if (request is null || request.Mode is not ("Allocate"or"Count")) throw ContainerRules.Invalid();
    StockRules.Count(request.RemainingMilli);
    var reason=Rules.Text(request.Reason,"Motif",220);
    // The warehouses lock comes before the locked state read so that the version checks below
    // cannot race a concurrent change.
    await tx.LockAsync("warehouses",ct); var (product,balance,containers,totalRemaining)=await ContainerStateAsync(tx,request.ProductId,locked:true,ct);
    ContainerMatch(product,balance,request.ExpectedProductVersion,request.ExpectedRevision); await RequireContainerCompatibilityAsync(tx,product.Id,ct);
    var before=containers.SingleOrDefault(x=>x.Id==request.ContainerId) ?? throw new RuleException("CONTAINER_NOT_FOUND","Contenant introuvable pour cet article. / الوعاء غير موجود لهذه المادة.",404);
    if(before.Version!=request.ExpectedVersion) throw ContainerRules.Changed();
    if(request.RemainingMilli>before.CapacityMilli) throw ContainerRules.Invalid();
    // The delta is the new remainder minus the old one. For example, 400 requested against 600
    // remaining gives -200. In Allocate mode, a delta above totalRemaining is reported as a
    // changed state.
    var delta=request.RemainingMilli-before.RemainingMilli; if(request.Mode=="Allocate"&&delta>totalRemaining) throw ContainerRules.Changed();
    // Count mode requires the balance after adding the delta to still pass the count rule.
    if(request.Mode=="Count") StockRules.Count(balance.QuantityMilli+delta);
    // Opened never reverts once true. OpenedAt is set only the first time the remainder drops
    // below capacity. For example, capacity 1000 with 999 requested stamps the current time.
    var now=_timeProvider.GetUtcNow(); var after=before with {RemainingMilli=request.RemainingMilli,Version=before.Version+1,Opened=before.Opened||request.RemainingMilli<before.CapacityMilli,OpenedAt=before.OpenedAt??(request.RemainingMilli<before.CapacityMilli?now:null)};
    // The old version is passed so the save can detect a concurrent update.
    await tx.SaveStockContainerAsync(after,before.Version,ct);
    var movementId=Guid.NewGuid(); await tx.AddContainerMovementAsync(new(movementId,before.Id,product.Id,commandId,commandId,null,request.Mode,now,scope.UserId,product.Reference,product.Name,before.Label,before.Kind,before.Unit,before.CapacityMilli,before.RemainingMilli,after.RemainingMilli,reason,null,null,false,false),ct);
    _faults.Hit("after-container-remainder");
    // Only a physical count that actually changes the quantity touches stock. The inventory
    // document reuses commandId as its id.
    if(request.Mode=="Count"&&delta!=0)
    {
        var doc=new StockDocument(commandId,"Inventory",now,scope.UserId,scope.DeviceId,"Contenant : "+reason,new[]{StockRules.Line(product,balance,balance.QuantityMilli+delta)},null,null,null);
        // PermitContainerCount is called before AdjustStockAsync, with the same product, command
        // and delta.
        await tx.AddStockDocumentAsync(doc,ct); tx.PermitContainerCount(product.Id,commandId,delta); await tx.AdjustStockAsync(new(Guid.NewGuid(),product.Id,commandId,"Inventory",delta,now,null),ct); _faults.Hit("after-container-physical-count");
    }
    // The flag is true exactly when stock was adjusted above.
    return (new(product.Id,[after],commandId,request.Mode=="Count"&&delta!=0),product.Id);
}
private async Task<(PcWarranty Doc, Guid Id)> SaveWarrantyAsync(IUnitOfWork tx, PcWarranty request, CancellationToken ct)
{
    await RequireTradeDocsAsync(tx,ct);
    // Version 0 means a new return. Any other version must match a stored document.
    var p=request; var today=Today(); var prior=p.Version==0?null:await DocAsync<PcWarranty>(tx,PcWar,p.Id,true,ct)??throw new RuleException("NOT_FOUND","Retour introuvable. / الإرجاع غير موجود.",404);
    if((prior?.Version??0)!=p.Version) throw new RuleException("VERSION_CONFLICT","Ce retour a été modifié entre-temps. Rechargez la page. / عدل هذا الإرجاع في الأثناء. أعد تحميل الصفحة.",409);
    var product=await tx.ProductAsync(p.ProductId,false,ct)??throw new RuleException("ARTICLE_NOT_FOUND","Article introuvable. / المادة غير موجودة.",404);
    if(p.Sold>today) throw new RuleException("INVALID_DATE","Date de vente dans le futur. / تاريخ البيع في المستقبل.",422);
    if(p.Date<p.Sold) throw new RuleException("INVALID_DATE","Retour avant la vente. / الإرجاع قبل البيع.",422);
    if(p.Status is not("ouvert"or"envoye"or"accepte"or"refuse")) throw new RuleException("INVALID_STATUS","Statut inconnu. / حالة غير معروفة.",422);
    var arts=await DocsAsync<PcArticleExtra>(tx,PcArt,ct); var extra=arts.FirstOrDefault(e=>e.Id==product.Id);
    // A return outside the warranty period may only be saved with status "refuse".
    if(!PcRules.InWarranty(PcRules.MonthsOf(extra?.WarrantyMonths,product.Classification?.Family,product.Name),p.Sold,p.Date)&&p.Status!="refuse")
        throw new RuleException("OUT_OF_WARRANTY","Hors garantie : seul le statut « Refusé » est possible. / خارج الضمان: الحالة الممكنة الوحيدة هي « مرفوض ».",409);
    var defect=Rules.Text(p.Reason,"Défaut constaté",240); if(defect.Length<8) throw new RuleException("INVALID_REASON","Décrivez le défaut (8 caractères au moins). / صف العيب (8 أحرف على الأقل).",422);
    var next=p with{Version=p.Version+1};
    // An existing return keeps its number. Only the first save draws a new "RG" number.
    next=next with{Number=prior?.Number??await NextNumberAsync(tx,PcWar,"RG",ct)};
    next=next with{Client=Rules.Text(p.Client,"Client",80)};
    next=next with{Phone=string.IsNullOrWhiteSpace(p.Phone)?null:PcRules.Phone(p.Phone)};
    next=next with{Reason=defect};
    // A credit exists only for accepted returns and defaults to the product cost. Any other status
    // clears it.
    next=next with{CreditMinor=p.Status=="accepte"?p.CreditMinor??product.CostMinor:null};
    next=next with{Serial=string.IsNullOrWhiteSpace(p.Serial)?null:Rules.Text(p.Serial,"N° de série",40)};
    next=next with{Note=string.IsNullOrWhiteSpace(p.Note)?null:Rules.Text(p.Note,"Remarque",240)};
    // p.Version is passed as the expected stored version.
    await SaveDocAsync(tx,PcWar,next.Id,next.Version,next,p.Version,ct);
    return(next,next.Id);
}
}
