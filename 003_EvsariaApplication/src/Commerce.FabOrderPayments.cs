  /*
   * Carries out the bespoke-order (fabrication) commands of the commerce service: deposits and
   * their reversals, cancellation, invoiced delivery, measurement look-up, order photos, a
   * one-time reload of version-2 furniture orders, and the family list and family change. Each
   * write goes through ExecuteAsync with a permission, a command id and an action name. Its lambda
   * returns the result paired with the id of the order or site concerned. Order writers first
   * check that the fabrication module is present, load the order, apply a FabricationRules check,
   * and save. Payment changes add a new payment row, recount the order's totals and save it with
   * the version raised by one.
   */
  using System.Globalization; using System.Linq; using System.Security; using System.Text.Json; using System.Text.RegularExpressions; using Evsaria.Core; namespace Evsaria.Application;
  public sealed partial class Commerce {
  #region Fabrication — acomptes, prix arrêté, livraison, annulation ; croquis (1.10.64) ; bons à entrer (1.10.65)
  /// <summary>
  /// The short-circuit on method=="Cash" at the drawer step means FabDrawerAsync and the ceiling
  /// check run only for cash deposits, while card or transfer deposits go straight to the payment
  /// row.
  /// </summary>
  public Task<FabPaymentResult> FabDepositAsync(Scope scope, Guid commandId, FabDepositRequest request, CancellationToken ct = default)=>ExecuteAsync(scope,Permission.OperateSales,commandId,"fabrication.deposit",request,async tx=>{await RequireFabricationAsync(tx,ct);var o=await FabLoadAsync(tx,request.OrderId,true,ct); FabricationRules.RequireDeposit(o,request);
    var method=FabricationRules.Method(request.Method); var at=_timeProvider.GetUtcNow(); Guid? account=await FabAccountAsync(tx,method,request.AccountId,ct);
    // A blank or whitespace reference is stored as null rather than as an empty string; any other
    // reference is passed through Rules.Text with an 80-character limit.
    var reference=string.IsNullOrWhiteSpace(request.Reference)?null:Rules.Text(request.Reference,"Référence",80);
    var number=await FabReceiptNumberAsync(tx,at,ct); var drawer=method=="Cash"&&await FabDrawerAsync(tx,scope,"Deposit",request.AmountMinor,$"Acompte {o.Number} — {o.CustomerName}",ct);
    // 1.10.79 — plafond de caisse aussi pour un acompte en espèces.
    if(method=="Cash") await CashCeilingAsync(tx,scope,request.AmountMinor,"Acompte",o.Number,o.CustomerName,ct);
    // The last flag is taken from the raw request.Method, not from the normalised method computed
    // above.
    var payment=new FabPayment(Guid.NewGuid(),o.Id,number,at,request.AmountMinor,method,"Deposit",scope.UserId,await WhoAsync(tx,scope,ct),reference,account,null,null,drawer, request.Method=="Card");
    await tx.AddFabPaymentAsync(payment,ct);
    // The recount runs on a copy whose version is already raised, and the update is given the old
    // version, so the stored order moves from version n to n+1 in one write.
    var next=await FabRecountAsync(tx,o with{Version=o.Version+1},ct); await tx.UpdateFabOrderAsync(next,o.Version,ct);
    return (new FabPaymentResult(FabHide(scope,next),payment),o.Id);},ct);

  // Rectificatif d'un acompte. Jamais l'écriture d'origine — nouvelle écriture « Cancel » négative.
  public Task<FabPaymentResult> ReverseFabPaymentAsync(Scope scope,Guid commandId,ReverseFabPayment request,CancellationToken ct=default)=>ExecuteAsync(scope,Permission.OperateSales,commandId,"fabrication.payment.reversed",request,async tx=>{
    await RequireFabricationAsync(tx,ct);
    var o=await FabLoadAsync(tx,request.OrderId,true,ct);
    FabricationRules.Require(o,request.ExpectedVersion,true);
    // Only an order still "InProgress" accepts a reversal; once it is Ready, Delivered or
    // Cancelled the deposit stays as recorded.
    if(o.Status!="InProgress") throw new RuleException("FAB_CANCEL_AFTER","Un acompte ne se rectifie plus après l’annonce « prêt ». / لا يُرجع التسبيق بعد إعلان “الجاهز”.",409);
    // The reason is trimmed here but only checked after the look-up checks, so a missing,
    // wrong-kind or already-reversed payment is reported before an empty reason.
    var back=request.Reason.Trim();
    var paid=await tx.FabPaymentsAsync(o.Id,ct); var original=paid.FirstOrDefault(x=>x.Id==request.PaymentId); if(original==null) throw new RuleException("FAB_PAYMENT_NOT_FOUND","Versement introuvable. / الدفعة غير موجودة.",404);
    if(original.OrderId!=o.Id) throw new RuleException("FAB_PAYMENT_NOT_FOUND","Versement introuvable. / الدفعة غير موجودة.",404);
    if(original.Kind!="Deposit") throw new RuleException("FAB_PAYMENT_NOT_DEPOSIT","Seul un acompte se rectifie ainsi (un paiement de la facture relève de la vente). / تصحيح الدفعة هكذا يخص التسبيق (دفعة الفاتورة تخص البيع).",409);
    // A deposit counts as reversed when any payment of the order points back to it through
    // ReversalOf, which keeps a second reversal from being stacked on the same deposit.
    if(paid.Any(x=>x.ReversalOf==original.Id)) throw new RuleException("FAB_PAYMENT_REVERSED","Cet acompte est déjà rectifié. / هذا التسبيق صُحّح سابقاً.",409);
    if(back.Length==0) throw new RuleException("FAB_REVERSAL_REASON_REQUIRED","Indiquer le motif de la rectification. / اذكر سبب التصحيح.",422);
    // The reversal takes its own receipt number from the same sequence as new deposits.
    var number=await FabReceiptNumberAsync(tx,_timeProvider.GetUtcNow(),ct);
    // The reversal is Core's new "Reversal" entry with the negated amount, the same method and account,
    // linked to the original deposit, which is left untouched.
    var payment=FabricationRules.Reverse(o,original,paid,back,number,_timeProvider.GetUtcNow(),scope.UserId,await WhoAsync(tx,scope,ct));
    await tx.AddFabPaymentAsync(payment,ct);
    var next=await FabRecountAsync(tx,o with{Version=o.Version+1},ct); await tx.UpdateFabOrderAsync(next,o.Version,ct);
    return (new FabPaymentResult(FabHide(scope,next),payment),o.Id);},ct);

  /// <summary>
  /// Cancellation runs entirely inside FabCancelInTxAsync, under the same permission, idempotency
  /// and audit wrapper as the other order commands.
  /// </summary>
  public Task<FabCancelResult> CancelFabOrderAsync(Scope scope,Guid commandId,CancelFabOrder request,CancellationToken ct=default)=>ExecuteAsync(scope,Permission.OperateSales,commandId,"fabrication.cancelled",request,
    tx=>FabCancelInTxAsync(tx,scope,request,ct),ct);

  // Remise facturée.
  public Task<FabDeliveryResult> DeliverFabOrderAsync(Scope scope,Guid commandId,DeliverFabOrder request,CancellationToken ct=default)=>ExecuteAsync(scope,Permission.OperateSales,commandId,"fabrication.delivered",request,async tx=>{
    await RequireFabricationAsync(tx,ct);
    var o=await FabLoadAsync(tx,request.Id,true,ct);
    FabricationRules.Require(o,request.ExpectedVersion,true);
    // Delivery needs status "Ready"; otherwise the error names the label of the step at o.Current,
    // in French and Arabic.
    if(o.Status!="Ready") throw  new RuleException("FAB_NOT_READY","Livraison impossible : il reste des étapes ("+o.Steps[o.Current].Label+"). / التسليم غير ممكن: بقيت مراحل ("+o.Steps[o.Current].LabelAr+").",409);
    // Zero is accepted for both the cash and the other amount, so an order can be delivered fully
    // on credit; only negatives are refused.
    if(request.CashMinor<0||request.OtherMinor<0) throw new RuleException("INVALID_AMOUNT","Montant invalide. / مبلغ غير صالح.",422);
    await tx.LockAsync("customer-receivables:"+o.CustomerId,ct); // avant Customer et FabRecountAsync (1.10.79)
    var customer=await tx.CustomerAsync(o.CustomerId,ct)??throw new RuleException("CUSTOMER_NOT_FOUND","Client introuvable. / الزبون غير موجود.",404);
    // Payments are recounted after the lock so the invoice sees every deposit and reversal
    // recorded so far.
    o=await FabRecountAsync(tx,o,ct);
    var now=_timeProvider.GetUtcNow(); var name=$"{o.Product} ({o.Number})";if(name.Length>160)name=name[..160];
    // The invoice cost adds materials, labour and recorded worker labour, e.g. 40 000 + 15 000 + 5
    // 000 minor units gives a cost of 60 000.
    var cost=o.CostMaterialsMinor+o.CostLabourMinor+await WorkerLabourAsync(tx,o.Id,ct);
    var sale=await FabInvoiceAsync(tx,scope,o,customer,name,o.PriceMinor,cost,request.CashMinor,request.OtherMinor,request.OtherMethod,request.OverrideCreditLimit,now,ct);
    var next=FabricationRules.Delivered(o,sale,now);
    // The expected version sent by the client is used here rather than o.Version, because the
    // recount above may have replaced o.
    await tx.UpdateFabOrderAsync(next,request.ExpectedVersion,ct);
    return (new FabDeliveryResult(FabHide(scope,next),sale),o.Id);},ct);
  #endregion
  #region Fabrication — croquis (1.10.64 amendé)
  // Lecture des mesures pour reprendre un modèle.
  public async Task<FabMeasures> FabricationMeasuresAsync(Scope scope,Guid customerId,CancellationToken ct=default){
    // Reading measures needs only ReadCore, not the sales permission the write commands ask for.
    scope.Demand(Permission.ReadCore);
    await using var tx=await _dataStore.BeginReadAsync(scope,ct);
    await RequireFabricationAsync(tx,ct); // 1.10.65
    var customer=await tx.CustomerAsync(customerId,ct)??throw new RuleException("CUSTOMER_NOT_FOUND","Client introuvable. / الزبون غير موجود.",404);
    if(WalkInRules.Is(customer)) return new FabMeasures(customerId,null,null,null); // passage = toujours vierge
    // Measures come from the customer's most recent order that has measures; with none, the
    // number, date and measures are all null.
    var last=await tx.FabLastMeasuredOrderAsync(customerId,ct);
    return last==null ? new FabMeasures(customerId,null,null,null) : new FabMeasures(customerId,last.Number,last.CreatedAt,last.Measures);}

  // Photos (1.10.65) : le drapeau 'tradedocs' doit être posé.
  static async Task RequireFabPhotosAsync(IUnitOfWork tx,CancellationToken ct){
    await RequireFabricationAsync(tx,ct);
    if(!await tx.TradeDocsReadyAsync(ct)) throw new RuleException("MODULE_NOT_INSTALLED","Documents des métiers non installés : lancer le serveur une fois avec --init-superette après sauvegarde. / وثائق الأنشطة غير مثبتة: شغّل الخادم مرة واحدة مع --init-superette بعد النسخ الاحتياطي.",409);}

  public Task<FabPhoto> AddFabPhotoAsync(Scope scope,Guid commandId,AddFabPhoto request,CancellationToken ct=default)=>ExecuteAsync(scope,Permission.OperateSales,commandId,"fabrication.photo.added",request,async tx=>{
    await RequireFabPhotosAsync(tx,ct); // Photos/croquis = même droit que les mesures
    var o=await FabLoadAsync(tx,request.OrderId,true,ct);
    // The count of photos already stored is handed to FabricationRules.Photo together with the
    // request, which returns the MIME type, file name and bytes to store.
    var (mime,name,data)=FabricationRules.Photo(o,request,(await tx.FabPhotosAsync(o.Id,ct)).Count);
    // The photo id comes from the request, and the recorded size is the length of the bytes
    // returned by the rules.
    var photo=new FabPhoto(request.PhotoId,o.Id,mime,name,data.Length,_timeProvider.GetUtcNow(),scope.UserId,await WhoAsync(tx,scope,ct));
    await tx.AddFabPhotoAsync(photo,data,ct);
    return (photo,o.Id);},ct);

  public Task<FabPhoto> DeleteFabPhotoAsync(Scope scope,Guid commandId,DeleteFabPhoto request,CancellationToken ct=default)=>ExecuteAsync(scope,Permission.OperateSales,commandId,"fabrication.photo.deleted",request,async tx=>{
    await RequireFabPhotosAsync(tx,ct);
    // The photo is read before deletion so its metadata (Item1) can be returned once the row is
    // gone.
    var data=await tx.FabPhotoAsync(request.OrderId,request.PhotoId,ct)??throw new RuleException("FAB_PHOTO_NOT_FOUND","Image introuvable. / الصورة غير موجودة.",404);
    await tx.DeleteFabPhotoAsync(request.OrderId,request.PhotoId,ct);return (data.Item1,request.OrderId);},ct);

  public async Task<(FabPhoto photo,byte[] data)?> FabricationPhotoAsync(Scope scope,Guid orderId,Guid photoId,CancellationToken ct=default){scope.Demand(Permission.ReadCore);
    await using var tx=await _dataStore.BeginReadAsync(scope,ct);
    await RequireFabPhotosAsync(tx,ct);
    // Returns null when the order has no photo with that id, as the store's nullable result is
    // passed through unchanged.
    return await tx.FabPhotoAsync(orderId,photoId,ct);}
  #endregion
  #region Migration des meubles v2 — 1.10.76 (Slice 23) ; rechargement durci & audité (FAB-S11 24/06/2026)
  // Les bons de la v2 sont relus en boîte ; rien à faire tant que 'tradedocs' n'est pas posé.
  public Task<FabMigration> MigrateFurnitureAsync(Scope scope,Guid commandId,CancellationToken ct=default)=>ExecuteAsync(scope,Permission.FabricationEdit,commandId,"fabrication.migrated",new { sp="sp.furniture"},async tx=>{
    await RequireFabInstalledAsync(tx,ct);
    // Without the trade-documents flag the command returns all-zero counts for the current site
    // and imports nothing.
    if(!await tx.TradeDocsReadyAsync(ct)) return (new FabMigration(0,0,0,Array.Empty<string>(),0,null,0),scope.SiteId); // (audit bénin : rejoué tant que la boîte n'est pas posée)
    await tx.LockAsync("fabrication-migration",ct); // un seul rechargement à la fois
    var docs=await tx.TradeDocsAsync("sp.furniture",ct);
    var now=_timeProvider.GetUtcNow(); var who=await WhoAsync(tx,scope,ct);
    int imported=0,skipped=0,adjusted=0; var numbers=new List<string>();
    // Doublons listés au lieu d'écraser.
    var dups=new List<string>(); Customer? walkIn=null;
    // Documents are taken in legacy-id order, so new order numbers are handed out in a fixed order
    // if the reload is repeated.
    foreach(var (legacyId,_,data) in docs.OrderBy(x=>x.Item1)){
      if(await tx.FabLegacyImportedAsync(legacyId,ct)){skipped++;continue;} // marqueur — ne jamais doubler un foyer où l'API v2 tournait en parallèle
      var e=JsonSerializer.Deserialize<TdItem>(data,Wire.Json).Data;
      // The old id is read only when it is a JSON string; it is trimmed and cut to 40 characters
      // before the duplicate check.
      var oldId=e.TryGetProperty("id",out var v)&&v.ValueKind==JsonValueKind.String ? (v.GetString()??"").Trim() : "";
      if(oldId.Length>40) oldId=oldId[..40];
      // An old id already used by an imported order is listed as a duplicate and skipped, not
      // overwritten.
      if(oldId.Length>0 && await tx.FabLegacyNumberUsedAsync(oldId,ct)){dups.Add(oldId);continue;}
      // The walk-in customer is looked up once, and only when at least one document reaches
      // import.
      walkIn??=await FabWalkInAsync(tx,ct);
      var number=await FabNumberAsync(tx,now,ct); // séquence propre, jamais les numéros v2
      var order=FabLegacy(e,legacyId,number,walkIn.Id,now,scope.UserId,who,out var pays);
      // An order counts as adjusted when FabLegacy wrote the FabLegacyCheck marker into its note.
      if(order.Note?.Contains(FabLegacyCheck,StringComparison.Ordinal)==true) adjusted++;
      await tx.AddFabOrderAsync(order,ct);foreach(var p in pays) await tx.AddFabPaymentAsync(p,ct);
      imported++;numbers.Add(order.Number);}
    return (new FabMigration(imported,skipped,docs.Count,numbers,dups.Count,dups,adjusted),scope.SiteId);},ct);

  /// <summary>
  /// Builds a new order and its payments from one version-2 JSON record, assigning every imported
  /// order to the given customer id and keeping the client name as text. Missing or malformed
  /// fields fall back to defaults instead of throwing.
  /// </summary>
  static FabOrder FabLegacy(JsonElement e,Guid legacyId,string number,Guid customerId,DateTimeOffset now,Guid by,string who,out List<FabPayment> pays){
    // Clé absente = valeur absente (jamais une exception dans le rechargement).
    string S(JsonElement x,string k)=>x.TryGetProperty(k,out var v)&&v.ValueKind!=JsonValueKind.Null ? (v.ValueKind==JsonValueKind.String?v.GetString():v.GetRawText())?.Trim()??"" : "";
    // N returns 0 for a missing key or an unparsable value; strings are parsed with the invariant
    // culture, so "1,200.5" reads as 1200.5.
    decimal N(JsonElement x,string k){if(!x.TryGetProperty(k,out var v))return 0;if(v.ValueKind==JsonValueKind.Number)return v.GetDecimal();return decimal.TryParse(v.ValueKind==JsonValueKind.String?v.GetString():null,NumberStyles.Number,CultureInfo.InvariantCulture,out var n)?n:0;}
    // D keeps the first ten characters (the date part of an ISO timestamp) and places the date at
    // noon with the offset CashDayRules.Algiers.
    DateTimeOffset? D(string s)=>DateOnly.TryParse(s.Length>=10?s[..10]:s,CultureInfo.InvariantCulture,out var d)?new DateTimeOffset(d.ToDateTime(new TimeOnly(12,0)),CashDayRules.Algiers):null;
    var id=Clip(S(e,"id"),40);
    var client=Clip(S(e,"client"),120);if(client.Length==0)client="Client de passage";var created=D(S(e,"created"))??now;
    // Price is converted to minor units and clamped: "price": 2500.5 gives 250050, while a missing
    // or zero price becomes 100.
    var name=Clip(S(e,"piece"),120);if(name.Length==0)name="Meuble";var price=Math.Clamp(Rules.Round(N(e,"price")*100),100L,10_000_000_000);
    var pieceAr=S(e,"pieceAr");var id2=Guid.NewGuid();
    var phone=Clip(S(e,"phone"),40);var stage=(int)Math.Clamp(N(e,"stage"),0,4);
    var delivered=e.TryGetProperty("delivered",out var d0)&&d0.ValueKind==JsonValueKind.True;var cancelled=e.TryGetProperty("cancelled",out var c0)&&c0.ValueKind==JsonValueKind.Object;
    // A delivered record counts all five steps as done; otherwise the stage, clamped to 0–4, gives
    // how many leading steps are done.
    int done=delivered?5:stage;
    // Each done step is stamped with the order's creation date and the importing user's name.
    var steps=FabricationRules.LegacySteps.Select((s,i)=>new FabOrderStep(s.Key,s.Label,s.LabelAr,false,null,i<done?created:null,i<done?who:null)).ToArray();
    var measures=new Dictionary<string,string>();
    void M(string label,string v){v=Clip(v,40);if(v.Length>0)measures[label]=v;}
    M("Dimensions (L×P×H cm)",S(e,"dims"));M("Bois / panneau",S(e,"wood"));M("Finition",S(e,"finish"));M("Quincaillerie",S(e,"hw"));M("Quantité",S(e,"qty"));M("Adresse de livraison",S(e,"addr"));M("Mode de remise",S(e,"deliv"));
    pays=new List<FabPayment>();var p=0;
    if(e.TryGetProperty("pays",out var list)&&list.ValueKind==JsonValueKind.Array)
      foreach(var x in list.EnumerateArray()){
        // The counter p rises for every entry, zero amounts included, so receipt suffixes can
        // skip: a zero first entry followed by 500 gives "-P2".
        p++;var amount=Rules.Round(N(x,"amount")*100);
        if(amount==0)continue;
        var motif=S(x,"motif");
        // The payment reason keeps the old motif only for a negative amount that has one; every
        // other payment gets the fixed pre-1.10.50 deposit text.
        pays.Add(new FabPayment(Guid.NewGuid(),id2,$"{(id.Length>0?id:number)}-P{p}",D(S(x,"date"))??created,amount,FabricationRules.LegacyMethod(S(x,"mode")),"Legacy",by,who,null,null,null,amount<0&&motif.Length>0?Clip(motif,240):"Acompte d’avant la 1.10.50",false,false));}
    DateOnly? promised=DateOnly.TryParse(S(e,"promised"),CultureInfo.InvariantCulture,out var pd)?pd:null;
    var note=S(e,"note");
    // Status priority is Cancelled, then Delivered, then InProgress, so a record flagged both
    // cancelled and delivered imports as cancelled.
    var o=new FabOrder(id2,number,1,cancelled?"Cancelled":delivered?"Delivered":"InProgress",customerId,client,
      phone.Length>0?phone:null,true,name,pieceAr.Length>0?Clip(pieceAr,2000):null,measures.Count>0?measures:null,
      price,1900,promised,steps,new FabDeposit("percent",3000,0,"decoupe"),0,0,created,by,who,
      note.Length>0?Clip(note,1000):null,null,null,0,0,null,null,
      delivered?D(S(e,"deliveredOn"))??now:null,cancelled?D(S(e.GetProperty("cancelled"),"date"))??now:null,
      cancelled?"Annulée avant la 1.10.50":null,cancelled?"keep":null,legacyId,id.Length>0?id:null);
    // Acomptes repris au-delà de l'ancien prix : le prix suit les acomptes, avec une note à vérifier.
    o=FabricationRules.Paid(o,pays);
    // If recovered payments exceed the old price, the price is raised to the total paid, e.g.
    // price 100 000 and payments 120 000 give price 120 000 with a check note placed before any
    // existing note.
    if(o.PaidMinor>o.PriceMinor){var adj=FabLegacyCheck+" : acomptes repris ("+FabricationRules.Money(o.PaidMinor)+") au-delà de l’ancien prix ("+FabricationRules.Money(o.PriceMinor)+") ; prix repris = acomptes. / يرجى التحقق: التسبيقات المسترجعة ("+FabricationRules.MoneyAr(o.PaidMinor)+") تتجاوز السعر القديم ("+FabricationRules.MoneyAr(o.PriceMinor)+")؛ السعر المسترجع = التسبيقات.";
      // After the note is prefixed it is cut back to 1000 characters, which can shorten the
      // original note.
      o=o with{PriceMinor=Math.Min(o.PaidMinor,10_000_000_000),Note=adj+(o.Note?.Length>0?"\n"+o.Note:"")};if(o.Note.Length>1000)o=o with{Note=o.Note[..1000]};}
    return o;}
  #endregion
  #region TSF Module 3 — changement de famille (2026/06/25)
  public async Task<FamilyList> FamilyListAsync(Scope scope,CancellationToken ct=default){scope.Demand(Permission.ReadCore);
    await using var tx=await _dataStore.BeginReadAsync(scope,ct);
    var ready=await tx.FamiliesReadyAsync(ct);
    // Le drapeau 'system' est calculé ici, jamais en SQL.
    var rows=(await tx.FamilyRowsAsync(ct)).Select(r=>r with{System=FamilyRules.IsSystem(r.Label)}).ToArray();
    // The result carries the rows, the ready flag, whether the caller may edit master data, and
    // the number of unclassified items.
    return new FamilyList(rows,ready,scope.Can(Permission.MasterdataEdit),await tx.UnclassifiedCountAsync(ct));}

  /// <summary>
  /// The audit action name comes from FamilyRules.Action on the request's action, and a null
  /// request passes null to it through the ?. operator.
  /// </summary>
  public Task<FamilyChangeResult> ChangeFamilyAsync(Scope scope,Guid commandId,ChangeFamily request,CancellationToken ct=default)=>ExecuteAsync(scope,Permission.MasterdataEdit,commandId,FamilyRules.Action(request?.Action),request,tx=>ApplyFamilyChangeAsync(tx,request,ct),ct);
  #endregion
  }
