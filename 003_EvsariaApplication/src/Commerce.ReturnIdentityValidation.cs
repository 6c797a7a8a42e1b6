/*
 * Checks a customer's chosen serial numbers and lots against what can still be returned from a
 * sale or an uninvoiced delivery, and loads a voucher together with its locked sale. The return
 * check confirms where the selection comes from and its shape, then tests each serial and lot
 * against the offered options, can re-read serials through the unit of work, and finally requires
 * the chosen units to cover each line's quantity exactly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce {
 static async Task ValidateReturnIdentityAsync(IUnitOfWork tx, IReadOnlyList<CustomerDeliveryLine> lines, IReadOnlyList<ReturnProductIdentity> options, ReturnIdentification? selected, CustomerDelivery? sourceDelivery, Sale? sale, bool lockSerials, CancellationToken ct) {
  // Only legacy, serial-tracked or lot-tracked options need identification, so a return with none
  // of these passes even when nothing is selected.
  var gated = options.Where(o => o.LegacyReturn || o.SerialTracked || o.LotTracked).ToArray();
  if (gated.Length != 0 && selected is null) throw ReturnIdentityError("RETURN_IDENTIFICATION_REQUIRED","Choisissez les numéros de série ou les lots réellement rendus.","اختر الأرقام التسلسلية أو الحصص المرجعة فعليا.");
  if (selected is not null) {
   if (sourceDelivery is not null) RequireUninvoicedIdentification(selected, sourceDelivery);
   else if (sale is null || selected.SaleId != sale.Id || selected.DeliveryId is not null) throw ReturnIdentityError("RETURN_SOURCE_CHANGED","L’identification doit appartenir à cette vente.","يجب أن تخص الهوية هذا البيع.");
   // Rejects null lists, more than 500 entries, null entries, repeated serial ids and repeated
   // product/lot pairs.
   if (selected.Serials is null || selected.Lots is null || selected.Serials.Count > 500 || selected.Lots.Count > 500 || selected.Serials.Any(x=>x is null) || selected.Lots.Any(x=>x is null) || selected.Serials.Select(x=>x.Id).Distinct().Count()!=selected.Serials.Count || selected.Lots.Select(x=>(x.ProductId,x.LotId)).Distinct().Count()!=selected.Lots.Count) throw ReturnIdentityError("RETURN_SELECTION_INVALID","Sélection dupliquée ou trop longue (500 numéros ou lots au plus par avoir).","اختيار مكرر أو طويل جدا (500 رقم أو حصة على الأكثر لكل إشعار).");
   if (gated.Any(o => o.LegacyReturn)) throw ReturnIdentityError("RETURN_LEGACY_IDENTITY","Un retour antérieur de cet article n’est pas identifié. Sa traçabilité doit être rapprochée avant un nouveau retour identifié.","إرجاع سابق لهذه المادة غير معرف. يجب مطابقة تتبعه قبل إرجاع معرف جديد.");
   // Maps each offered serial id to its product. ToDictionary throws if the same id is offered
   // twice.
   var allowedSerials=gated.Where(o=>o.SerialTracked).SelectMany(o=>o.Serials.Select(s=>(o.ProductId,option:s))).ToDictionary(x=>x.option.Id,x=>x);
   foreach(var choice in selected.Serials){
    if(!allowedSerials.TryGetValue(choice.Id,out var allowed) || allowed.option.Version!=choice.ExpectedVersion) throw ReturnIdentityError("RETURN_SERIAL_CHANGED","Ce numéro n’est plus vendu sur cette vente ou a changé. Actualisez la sélection.","هذا الرقم لم يعد مباعا في هذا البيع أو تغير. حدّث الاختيار.");
    if(lockSerials){
     // With lockSerials, the serial is read again and must keep its product and expected version.
     var current=await tx.SerialNumberAsync(choice.Id,ct);
     var unchanged=current is not null && current.ProductId==allowed.ProductId && current.Version==choice.ExpectedVersion;
     if(unchanged && sourceDelivery is not null){
      // SingleOrDefault throws if the delivery lists the serial more than once. A missing serial
      // fails the check.
      var out0=sourceDelivery.Serials?.SingleOrDefault(x=>x.SerialId==choice.Id);
      unchanged=out0 is not null && await DeliveryReturnOutProofAsync(tx,current!,sourceDelivery,out0,ct);
     }
     else if(unchanged)unchanged=current!.Status=="Sold" && current.SaleId==sale!.Id;
     if(!unchanged){
      throw ReturnIdentityError("RETURN_SERIAL_CHANGED","Ce numéro a changé. Actualisez la sélection.","تغير هذا الرقم. حدّث الاختيار.");
     }
    }
   }
   foreach(var choice in selected.Lots){
    // Rules.Quantity runs before the lookup, and the lot is found only under this product's single
    // lot-tracked option.
    Rules.Quantity(choice.QuantityMilli); var option=gated.SingleOrDefault(o=>o.ProductId==choice.ProductId && o.LotTracked)?.Lots.SingleOrDefault(l=>l.Id==choice.LotId);
    if(option is null || choice.QuantityMilli>option.AvailableMilli || choice.ExpectedVersion!=option.Version) throw ReturnIdentityError("RETURN_LOT_CHANGED","Lot absent de la livraison, quantité déjà rendue ou lot modifié. Actualisez la sélection.","الحصة ليست في التسليم أو الكمية مرجعة أو الحصة تغيرت. حدّث الاختيار.");
   }
   // Quantities are in thousandths, so q=3000 needs three of this option's serials, and q=2500
   // always fails.
   foreach(var option in gated){var q=lines.Single(l=>l.ProductId==option.ProductId).QuantityMilli;
    if(option.SerialTracked){if(q%1000!=0 || selected.Serials.Count(x=>option.Serials.Any(o=>o.Id==x.Id))*1000L!=q) throw ReturnIdentityError("RETURN_SELECTION_INCOMPLETE","Choisissez exactement un numéro par unité rendue (500 au plus par avoir).","اختر رقما واحدا بالضبط لكل وحدة مرجعة (500 على الأكثر لكل إشعار).");}
    // The selected lot quantities must add up to the line quantity, for example 1200+800 for 2000.
    if(option.LotTracked && selected.Lots.Where(l=>l.ProductId==option.ProductId).Sum(l=>l.QuantityMilli)!=q) throw ReturnIdentityError("RETURN_SELECTION_INCOMPLETE","Répartissez toute la quantité rendue entre ses lots d’origine.","وزع كامل الكمية المرجعة بين حصصها الأصلية.");
   }
  }
 }

 static async Task<(VoucherView View, Sale Sale)> VoucherStateAsync(IUnitOfWork tx, string number, CancellationToken ct) {
  if(!await tx.VouchersReadyAsync(ct)) throw new RuleException("MODULE_NOT_INSTALLED","Paiement par bon d’achat non installé sur cette base : relancer la mise à jour (étape --init-vouchers). / الدفع بقسيمة الشراء غير مثبت في هذه القاعدة.",409);
  var normalized=VoucherRules.Normalize(number);
  var voucher=await tx.CustomerCreditByNumberAsync(normalized,ct)??throw VoucherNotFound(normalized);
  // The sale is locked before it is read, so the view is built from the sale's locked state.
  await tx.LockAsync("sale:"+voucher.SaleId,ct);
  var sale=await tx.SaleAsync(voucher.SaleId,true,ct)??throw VoucherNotFound(normalized);
  return (await VoucherViewOfAsync(tx,voucher,sale,ct), sale);
 }
}
