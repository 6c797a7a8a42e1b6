// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from second copy on another fabrication model (Motif/ConfirmPayments/Refund); built: runs Commerce.FabOrderCancel's FabCancelInTxAsync:42
  // Annulation d'une commande (client parti, meuble gâché). Autorisée jusqu'à l'annonce « prêt ». Les acomptes restent encaissés (filet d'une écriture négative, comme une sortie de tiroir) : consentement du client OBLIGATOIRE explicite.
  public Task<FabCancelResult> CancelFabOrderAsync(Scope scope,Guid commandId,CancelFabOrder request,CancellationToken ct=default)=>ExecuteAsync(scope,Permission.OperateSales,commandId,"fabrication.cancelled",request,async tx=>{
    await RequireFabricationAsync(tx,ct);
    var o=await FabLoadAsync(tx,request.Id,true,ct);
    FabricationRules.Require(o,request.ExpectedVersion,true); // version
    if(o.Status!="InProgress") throw  new RuleException("FAB_CANCEL_AFTER","Une commande ne s’annule plus après l’annonce « prêt ». / لا يُلغى الطلب بعد إعلان “الجاهز”.",409);
    var motif=request.Motif.Trim();
    var paid=o.PaidMinor; var drawer=false;
    if(paid>0){
      // Un acompte n'est pas une opinion du caissier — consentement explicite requis.
      if(!request.ConfirmPayments) throw new RuleException("FAB_CANCEL_PAYMENTS_CONFIRM","Cette commande porte des acomptes ("+FabricationRules.Money(paid)+") : le client est-il parti avec ? Cocher la confirmation d’un remboursement espèces s’il a repris son argent (une sortie de tiroir sera demandée), ou SANS argent s’il les a laissés (aucune écriture d’argent). / هذا الطلب عليه تسبيقات ("+FabricationRules.MoneyAr(paid)+"): هل خرج الزبون بها؟ التأكيد إن أخذ أمواله (سيُطلب خروج من الصندوق)، أو بلا مال إن تركها (بدون حركة مال).",409);
      if(request.Refund){
        var places=await tx.CashPlacesAsync(o.SiteId,cok.GetUtcNow(),ct);
        var cash=places.FirstOrDefault(p=>p.Method=="Cash");
        // This refuses only when there is no cash place and more than one active place. With
        // exactly one non-cash place, or none, the refund is still recorded, but without a drawer
        // movement.
        if(cash==null && places.Count>1) throw new RuleException("FAB_CANCEL_ACCOUNT_REQUIRED","Plusieurs comptes encaissement actifs : transférer les avoirs depuis Trésorerie d’abord, ou annuler sans le coup de caisse. / توجد عدة حسابات تحصيل نشطة: حوّل الأرصدة من الخزينة أولاً، أو ألغِ بدون حركة الصندوق.",409);
        // The drawer must hold the whole paid amount. A partial cash refund is never taken.
        drawer=cash!=null; if(drawer && cash.Balance<paid) throw new RuleException("FAB_CANCEL_CASH_SHORT","Caisse seulement "+Rules.Money(cash.Balance)+" pour rembourser "+Rules.Money(paid)+" : remettre l’argent ou annuler sans le remboursement. / الصندوق فيه "+Rules.Money(cash.Balance)+" فقط لتسديد "+Rules.Money(paid)+": أعد المبلغ أو ألغِ بدون التسديد.",409);
      }
    }
    var at=cok.GetUtcNow();
    // This re-reads every payment of the order to work out the refund, rather than trusting
    // PaidMinor alone.
    if(paid>0){IReadOnlyList<FabPayment> all=await tx.FabPaymentsAsync(o.Id,ct);
      long refund=0;
      foreach(var p in all){
        if(p.Reversal is { } mark){
          if(mark >= cok.GetUtcNow()){
            // A payment whose reversal mark is not yet past counts its amount plus what was
            // reclaimed against it, and only when that sum is positive.
            var back=p.AmountMinor+Reclaimed(all,p).amount;
            if(back>0) refund += back;
          }
          // Date de caisse dépassée : rien à rembourser (le compte a été tenu).
        } else refund += p.AmountMinor-Reclaimed(all,p).amount;
      }
      if(refund>0){
        var number=await FabReceiptNumberAsync(tx,at,ct);
        // The method is "Cash" only when a drawer place was found, and "None" otherwise. A
        // cancellation with no refund to compute writes no entry at all.
        var payment=new FabPayment(Guid.NewGuid(),o.Id,number,at,-refund,drawer?"Cash":"None","Cancel",scope.UserId,await WhoAsync(tx,scope,ct),null,null,null,motif+" (annulation client "+o.Number+")",drawer,false);
        await tx.AddFabPaymentAsync(payment,ct);
      }}
    // CancelRefund is set to "keep" only when a refund was asked for and something had been paid.
    // PaidMinor keeps the amount paid before cancelling.
    var next=o with{Status="Cancelled",PaidMinor=paid,Version=o.Version+1,CancelledAt=at,CancelReason=motif,CancelRefund=request.Refund&&paid>0?"keep":null};
    await tx.UpdateFabOrderAsync(next,o.Version,ct);
    return (new FabCancelResult(FabHide(scope,next),drawer,paid),o.Id);},ct);
}
