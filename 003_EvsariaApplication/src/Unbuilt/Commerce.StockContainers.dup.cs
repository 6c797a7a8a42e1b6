// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from second copy of the stock-issue reversal (built: ReverseStockIssueAsync in Commerce.Joins.B.cs -> CancelPurchaseStockAsync 'Adjustment' -> ReverseIdentifiedIssueAsync of .61, fits Core ReverseStockIssue(Id, Reason)):175
  public Task<PurchaseStockCancellation> ReverseStockIssueAsync(Scope scope,Guid commandId,ReverseStockIssue request,string? who=null,CancellationToken ct=default)
  {
    // A null request is refused with a 400 before ExecuteAsync opens its transaction, so nothing
    // is locked or read for it.
    if(request is null)throw new RuleException("INVALID_REQUEST","Demande requise. / الطلب مطلوب.",400);
    return ExecuteAsync(scope,Permission.StockAdjust,commandId,"serial.stock.issue.reversed",request,async tx=>
    {
      // The warehouse lock is taken before the document, plan, product, balance and lots are read,
      // so every check and write below works from the state read under that lock.
      await tx.LockAsync("warehouses",ct);
      var doc=await tx.StockDocumentAsync(request.StockDocumentId,true,ct)??throw new RuleException("NOT_FOUND","Sortie introuvable. / الإخراج غير موجود.",404);
      var plan=await StockIssueRestorePlanAsync(tx,doc,true,ct);
      var v=plan.View;
      // The expected number, status, reference, revision, update time, reference length and
      // valuation are the values the caller last loaded. Any difference means the issue changed
      // since then, and the reversal is refused so the user reloads instead of cancelling a state
      // they never saw.
      if(doc.Number!=request.ExpectedNumber)throw StockIssueChanged("Numéro déjà modifié; rechargez les données.","الرقم تغيّر; أعد تحميل البيانات.");
      if(v.Status!=request.ExpectedStatus)throw StockIssueChanged("État déjà modifié; rechargez les données.","الحالة تغيّرت; أعد تحميل البيانات.");
      if(doc.Reference!=request.ExpectedReference)throw StockIssueChanged("Référence déjà modifiée; rechargez les données.","المرجع تغيّر; أعد تحميل البيانات.");
      // ExpectedUpdatedAt is compared only when the caller sends it, while the revision is always
      // compared. The same ExpectedRevision guards the document save at the end.
      if((request.ExpectedUpdatedAt!=null&&doc.UpdatedAt!=request.ExpectedUpdatedAt)||doc.Revision!=request.ExpectedRevision)throw StockIssueChanged("Sortie déjà modifiée; vérifiez la version actuelle.","الإخراج تغيّر; تحقق من النسخة الحالية.");
      if(v.ReferenceLength!=request.ExpectedReferenceLength||v.Valuation!=request.ExpectedValuation)throw StockIssueChanged("Référence ou valorisation déjà modifiée; rechargez les données.","تغيّر المرجع أو التقييم; أعد تحميل البيانات.");
      // Only a posted issue document can be reversed. Its date must be no earlier than
      // purchase_now_calendar of now minus three days, and the plan must hold at least one
      // controlled lot.
      if(doc.Kind!=StockDocumentRules.Issue||doc.Status!=StockDocumentRules.Posted||doc.DocumentDate<purchase_now_calendar(cok.GetUtcNow()).AddUtcOffset(TimeSpan.FromDays(-3))||v.ControlledLots<1)throw StockIssueChanged("Annulation impossible: contrôle obsolète.","الإلغاء غير ممكن: التحقق أصبح قديماً.");
      var product=await tx.ProductAsync(doc.ProductId,true,ct)??throw new NotSupportedException();if(!product.Controlled)throw StockIssueChanged("Annulation impossible: l’article n’est pas contrôlé.","الإلغاء غير ممكن: المادة غير مراقبة.");
      await RequireContainerCompatibilityAsync(tx,product.Id,ct);
      var lots=plan.Lots;
      var balance=await tx.BalanceAsync(doc.ProductId,true,ct)??throw new NotSupportedException();
      var at=cok.GetUtcNow();
      var restored=new List<StockContainer>();
      // Each planned container gets back the quantity the issue took from it. For example, 400
      // milli remaining plus 250 milli taken gives 650. The save passes the old revision, and the
      // updated records are collected for the result.
      foreach(var m in plan.Containers){
        var c=m.Container;
        var updated=c with{RemainingMilli=c.RemainingMilli+m.QuantityMilli,Revision=c.Revision+1,UpdatedAt=at};
        await tx.SaveStockContainerAsync(updated,c.Revision,ct);
        restored.Add(updated);
      }
      // Only non-serial lines change the valued balance. Each line is applied to the running
      // balance, so the next line starts from the previous result. Its movement records the
      // quantity, the resulting quantity and value, and links back to the document and line.
      foreach(var line in doc.Lines)if(!line.Serial){
        var after=StockRules.ApplyValued(balance,line.QuantityMilli,line.UnitCostMicros,line.CostResidualMicros);
        await tx.SaveBalanceAsync(after,ct);
        await tx.AddMovementAsync(new StockMovement(Guid.NewGuid(),doc.ProductId,StockDocumentRules.Issue,line.QuantityMilli,line.QuantityMilli,after.QuantityMilli,after.ValueMicros,null,null,commandId,at,who,doc.Number+" annulation / إلغاء",null,doc.Id,line.Id),ct);
        balance=after;
      }
      var productLots=plan.Lots;
      // Each lot movement restores exactly one unit: quantity +1 and value + that movement's cost.
      // If a lot has departed or has a negative quantity or value, the whole reversal is refused.
      // First throws if the plan holds no lot with that id.
      foreach(var m in plan.Movements){
        var lot=productLots.First(x=>x.Lot.Id==m.LotId);if(lot.Lot.DepartedAt!=null||lot.Lot.CurrentQuantityMilli<0||lot.Lot.CurrentValueMicros<0)throw StockIssueChanged("Annulation impossible: lot obsolète.","الإلغاء غير ممكن: الوحدة أصبحت قديمة.");
        lot.Lot.CurrentQuantityMilli+=1;lot.Lot.CurrentValueMicros+=m.CostMicros;lot.Lot.Revision++;lot.Lot.UpdatedAt=at;await tx.SaveInventoryLotAsync(lot.Lot,lot.Revision,ct);
        await tx.AddInventoryLotMovementAsync(new InventoryLotMovement(Guid.NewGuid(),lot.Lot.Id,StockDocumentRules.Issue,1,1,lot.Lot.CurrentQuantityMilli,lot.Lot.CurrentValueMicros,commandId,at,who),ct);
      }
      // The document is marked cancelled with the command, the current costing algorithm version,
      // the time and the user. It is then saved against the revision the request expected, which
      // was matched before the increment.
      doc.Status=StockDocumentRules.Cancelled;doc.Revision++;doc.CancelCommandId=commandId;doc.CancelAlgorithmVersion=StockCostingRules.Current;doc.CancelledAt=at;doc.CancelledBy=who;doc.UpdatedAt=at;
      await tx.SaveStockDocumentAsync(doc,request.ExpectedRevision,ct);
      await tx.AddAuditAsync(who,"SERIAL_STOCK_ISSUE_REVERSED",new{doc.Id,doc.Number,ControlledLots=plan.Containers.Count},at,ct);
      // The result carries the plan's replacement lot when there is one, otherwise the first plan
      // lot. The product id is returned to ExecuteAsync alongside it.
      return (new PurchaseStockCancellation(doc,plan.ReplacementLot??lots.First().Lot,restored),doc.ProductId);
    },ct);
  }
}
