/*
 * Validates reversals of counter (POS) returns on a sale. Active checks the stored return history
 * and its reversal records for consistency, throws RETURN_INTEGRITY with status 409 when they
 * disagree, and yields the returns that have not been reversed. Check vets a new reversal request
 * against the sale's links, status, reason and date, then relies on Active to locate the target
 * return and confirm it is still active.
 */
namespace Evsaria.Core;

public sealed record PosReturnReversal(Guid Id,Guid SaleId,Guid ReturnId,string Number,string Reason,DateTimeOffset At,Guid ReversedBy,IReadOnlyList<CustomerDeliveryLine> Lines);

public static class PosReturnReversalRules{
 public static IReadOnlyList<PosReturn> Active(Sale sale,IReadOnlyList<PosReturn> history,IReadOnlyList<PosReturnReversal> reversals){
  void Require(bool valid){if(!valid)throw new RuleException("RETURN_INTEGRITY","Historique des corrections de retour incohérent. / سجل تصحيحات الإرجاع غير متناسق.",409);}
  Require(history.Select(x=>x.Id).Distinct().Count()==history.Count);
  // Each return is passed to PosReturnRules.Returned on its own before the combined active set is
  // passed at the end.
  foreach(var x in history)PosReturnRules.Returned(sale,[x]);
  // Reversal ids must be unique, and no return may be referenced by two reversals, so a return can
  // be reversed at most once.
  Require(reversals.Select(x=>x.Id).Distinct().Count()==reversals.Count && reversals.Select(x=>x.ReturnId).Distinct().Count()==reversals.Count);
  // A reversal must point to a return in this history and belong to this sale. It must be dated no
  // earlier than that return, have a non-blank reason of at most 240 characters, and list exactly
  // the return's lines in the same order.
  foreach(var r in reversals){var h=history.SingleOrDefault(x=>x.Id==r.ReturnId);Require(h!=null&&r.Id!=Guid.Empty&&r.SaleId==sale.Id&&r.ReversedBy!=Guid.Empty&&r.At>=h.At&&!string.IsNullOrWhiteSpace(r.Reason)&&r.Reason.Length<=240&&r.Lines!=null&&r.Lines.SequenceEqual(h.Lines));}
  var ids=reversals.Select(x=>x.ReturnId).ToHashSet();var active=history.Where(x=>!ids.Contains(x.Id)).ToArray();PosReturnRules.Returned(sale,active);return active;
 }
 public static PosReturn Check(Sale sale,ReversePosReturn request,IReadOnlyList<PosReturn> history,IReadOnlyList<PosReturnReversal> reversals,DateTimeOffset at){
  if(request.SaleId!=sale.Id||request.ReturnId==Guid.Empty)throw new RuleException("INVALID_ID","Vente et retour obligatoires. / البيع والإرجاع إلزاميان.",422);
  if(sale.CustomerDeliveryId!=null||sale.CustomerOrderId!=null)throw new RuleException("RETURN_REQUIRES_DELIVERY","Le retour relève d’un bon de livraison. / هذا الإرجاع تابع لوصل تسليم.",409);
  if(sale.Status!="Posted")throw new RuleException("SALE_CLOSED","Une vente annulée ne permet plus de corriger un retour comptoir. / البيع الملغى لا يسمح بتصحيح إرجاع الشباك.",409);
  Rules.Text(request.Reason,"Motif de correction",240);
  // The target is looked up in the full history rather than the active set, so an already reversed
  // return reaches the POS_RETURN_REVERSED error instead of 404.
  var active=Active(sale,history,reversals);var target=history.SingleOrDefault(x=>x.Id==request.ReturnId)??throw new RuleException("POS_RETURN_NOT_FOUND","Retour introuvable pour cette vente. / الإرجاع غير موجود لهذا البيع.",404);
  if(!active.Any(x=>x.Id==target.Id))throw new RuleException("POS_RETURN_REVERSED","Ce retour est déjà extourné. / تم عكس هذا الإرجاع من قبل.",409);
  // A reversal at the same instant as the return is accepted.
  if(at<target.At)throw new RuleException("INVALID_DATE","La correction ne peut pas précéder le retour. / لا يمكن أن يسبق التصحيح الإرجاع.",422);return target;
 }
}
