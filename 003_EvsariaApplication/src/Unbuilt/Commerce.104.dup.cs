// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
using Evsaria.Core;
namespace Evsaria.Application;
public sealed partial class Commerce
{
// from Commerce.104.cs (built copy: Commerce.7 SavePcWarrantyInTxAsync, the same body on Core's init-only PcWarranty):45
public async Task<(PcWarranty Doc, Guid Id)> SaveWarrantyAsync(PcWarranty request, CancellationToken ct)
{
    await using var tx=_uow.Begin(); await RequireTradeDocsAsync(tx,ct);
    var p=request; var today=Today(); var prior=p.Version==0?null:await DocAsync<PcWarranty>(tx,PcWar,p.Id,true,ct)??throw new RuleException("NOT_FOUND","Retour introuvable. / الإرجاع غير موجود.",404);
    // A new return has version 0 and no prior document; otherwise the stored version must equal
    // the submitted one.
    if((prior?.Version??0)!=p.Version) throw new RuleException("VERSION_CONFLICT","Ce retour a été modifié entre-temps. Rechargez la page. / عدل هذا الإرجاع في الأثناء. أعد تحميل الصفحة.",409);
    var product=await tx.ProductAsync(p.ProductId,false,ct)??throw new RuleException("ARTICLE_NOT_FOUND","Article introuvable. / المادة غير موجودة.",404);
    if(p.Sold>today) throw new RuleException("INVALID_DATE","Date de vente dans le futur. / تاريخ البيع في المستقبل.",422);
    if(p.Date<p.Sold) throw new RuleException("INVALID_DATE","Retour avant la vente. / الإرجاع قبل البيع.",422);
    if(p.Status is not("ouvert"or"envoye"or"accepte"or"refuse")) throw new RuleException("INVALID_STATUS","Statut inconnu. / حالة غير معروفة.",422);
    var arts=await DocsAsync<PcArticleExtra>(tx,PcArt,ct); var extra=arts.FirstOrDefault(e=>e.Id==product.Id);
    // Outside the warranty period the only accepted status is "refuse".
    if(!PcRules.InWarranty(PcRules.MonthsOf(extra?.WarrantyMonths,product.Classification?.Family,product.Name),p.Sold,p.Date)&&p.Status!="refuse")
        throw new RuleException("OUT_OF_WARRANTY","Hors garantie : seul le statut « Refusé » est possible. / خارج الضمان: الحالة الممكنة الوحيدة هي « مرفوض ».",409);
    var defect=Rules.Text(p.Reason,"Défaut constaté",240); if(defect.Length<8) throw new RuleException("INVALID_REASON","Décrivez le défaut (8 caractères au moins). / صف العيب (8 أحرف على الأقل).",422);
    var next=p with{Version=p.Version+1};
    // An existing return keeps its number; only a new one draws the next "RG" number.
    next.Number=prior?.Number??await NextNumberAsync(tx,PcWar,"RG",ct);
    next.Client=Rules.Text(p.Client,"Client",80);
    next.Phone=string.IsNullOrWhiteSpace(p.Phone)?null:PcRules.Phone(p.Phone);
    next.Reason=defect;
    // A credit is kept only for accepted returns and defaults to the product cost; any other
    // status clears it.
    next.CreditMinor=p.Status=="accepte"?p.CreditMinor??product.CostMinor:null;
    next.Serial=string.IsNullOrWhiteSpace(p.Serial)?null:Rules.Text(p.Serial,"N° de série",40);
    next.Note=string.IsNullOrWhiteSpace(p.Note)?null:Rules.Text(p.Note,"Remarque",240);
    await SaveDocAsync(tx,PcWar,next.Id,next.Version,next,p.Version,ct);
    return(next,next.Id);
}
// from Commerce.104.cs (built copy: ReverseStockIssueAsync in Commerce.Joins.B.cs -> CancelPurchaseStockAsync 'Adjustment' -> ReverseIdentifiedIssueAsync of .61):75
/// <summary>Action atomique : l'état courant est relu sous verrou.</summary>
public async Task<(PurchaseStockCancellation Result, Guid AffectedId)> ReverseIssueAsync(ReverseStockIssue request, CancellationToken ct)
{
    if(request.Id==Guid.Empty) throw new RuleException("INVALID_ID","Sortie requise. / الإخراج مطلوب.",422);
    var reason=AnnulationAchatsRules.Reason(request.Reason); var who=_scope.DeviceName??"Session utilisateur";
    // The lock is per issue id, so two reversals of the same issue are serialized.
    await using var tx=_uow.Begin(); await tx.LockAsync("stock-cancel:"+request.Id,ct);
    var doc=await Pcu(tx).StockDocumentAsync(request.Id,true,ct)??throw new RuleException("NOT_FOUND","Sortie introuvable. / الإخراج غير موجود.",404);
    var result=await ReverseIdentifiedIssueAsync(tx,_scope,doc,new(cok.GetUtcNow(),_scope.UserId,who,reason,null,null),ct);
    return(result,doc.Id);
}
}
