// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
using Evsaria.Core;
namespace Evsaria.Application;
public sealed partial class Commerce
{
// from Commerce.ContainersAndWarranties.cs (built copy: ReverseStockIssueAsync in Commerce.Joins.B.cs -> CancelPurchaseStockAsync 'Adjustment' -> ReverseIdentifiedIssueAsync of .61):75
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
