// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.Sales.cs (built copy: CheckoutCoreAsync in Commerce.SalesCheckoutCore.cs, CreateSalesDocumentCoreAsync now forwards to it):332
    /// <summary>
    /// Creates a document by container type. Credit and stamp checks only run when checkCredit is
    /// set.
    /// </summary>
    async Task<SalesDocumentResult> CreateSalesDocumentCoreAsync(IUnitOfWork tx, Scope scope, NewSalesDocument request, CancellationToken ct, bool checkCredit = true, Guid? containerSource = null)
    {
        // The case is chosen by the runtime type of request.Container. CreditorInvoice, Proposal,
        // Order and CustomerDelivery have their own paths, and any other type is handled as a
        // customer Document.
        switch (request.Container)
        {
            case CreditorInvoice cr:
            {
                await RequireTradeDocsAsync(tx, ct);
                // The supplier reference lock is taken before the supplier is read, so bills for
                // one supplier are built one at a time.
                await tx.LockSupplierReferenceAsync(cr.SupplierId, ct);
                Supplier sup = await tx.SupplierAsync(cr.SupplierId, false, ct) ?? throw new RuleException("NOT_FOUND", "Fournisseur introuvable. / المورد غير موجود.", 404);
                // A missing supplier gives 404 and a blocked one gives 422; Check runs once right
                // after the read.
                void Check() { if (!sup.Exists) throw new RuleException("NOT_FOUND", "Fournisseur introuvable. / المورد غير موجود.", 404); if (sup.Blocked) throw new RuleException("SUPPLIER_BLOCKED", "Fournisseur bloqué. / المورد محظور.", 422); }
                Check();
                // CreditorDocs.Lines turns the request lines and the sales rep into cl and t. t
                // holds the totals used below: total, net, tax, stamp, discounts and refunds.
                var (cl, t) = CreditorDocs.Lines(request.Lines, cr.SalesRepId);
                IReadOnlyList<IdentityInput> k = [.. request.Identities.Select(x => new IdentityInput(x.Line, x.Type, x.Digits, x.Classification, x.DefectiveDisposition))];
                // Each request identification becomes a CreditorIdentificationValue through enum
                // casts, with an empty evidence list stored as null. Then a crime-reference entry
                // is appended for each result of DeviceCrimesAsync. That call covers only the
                // lines whose item is an ItemIdentity not Available. Serials are normalized, and
                // photos become text fields numbered by position.
                IReadOnlyList<CreditorIdentificationValue> cu = [.. request.CreditorIdentifications.Select(x => new CreditorIdentificationValue(x.Line, (CreditorIdentificationType)x.Type, x.SerialNumber, x.ImeiOne, x.ImeiTwo, x.Key, x.Reason, x.Photos, x.EvidenceFields.Count == 0 ? null : (IReadOnlyList<IncomingEvidenceTextField>)[.. x.EvidenceFields.Select(y => new IncomingEvidenceTextField((IncomingEvidenceTextFieldKind)y.Kind, y.Value))], x.MalfunctionStatus.HasValue ? (MalfunctionEvidenceStatus)x.MalfunctionStatus.Value : null, x.ImmediateMalfunctionHours, x.ObservedOutOfServiceAtUtc, x.GuaranteeExpiresAtUtc, x.DefectiveClassification.HasValue ? (PurchasedDefectiveClassification)x.DefectiveClassification.Value : null, x.DefectOrigin.HasValue ? (DefectiveDefectOrigin)x.DefectOrigin.Value : null)).Concat((await DeviceCrimesAsync(tx, scope.UserId, cl.Where(x => x.Item is ItemIdentity u && u.Status != ItemIdentityStatus.Available).ToArray(), cr.SupplierId, cr.At, null, null, null, [], true, ct)).Select(x => new CreditorIdentificationValue(null, CreditorIdentificationType.CrimeReference, x.SerialNumber is null ? null : ItemIdentity.Normalize(x.SerialNumber), null, null, null, null, x.Photos.Count == 0 ? null : (IReadOnlyList<IncomingEvidenceTextField>)[.. x.Photos.Select((y, i) => new IncomingEvidenceTextField(i, y))], null, null, null, null, null, null, x.Direction == QuantityDirection.Decrease, x.Reference)))];
                // Batches are derived from the built lines together with the identity inputs in k.
                IReadOnlyList<LineBatchInput> b = CreditorDocs.Batches(cl, k);
                // checkCredit is carried inside the purchase, as well as deciding the balance
                // check below.
                NewPurchase p = new(cr.Number, cr.SupplierReference, cr.At, cr.DepotId, cl, t, cr.Discount, cr.PriceList, checkCredit, cu, b, cr.SalesRepId);
                CheckLedgerOptions(p);
                await TouchEffectiveAsync(tx, cr.SupplierId, cr.At, ct);
                // The lot gate is computed for stock owned at the bill's depot.
                LotAcquisitionGate bbg = await PurchaseLotGateAsync(tx, k, ItemIdentityDestination.Owned(cr.DepotId), scope, ItemIdentity.PurchaseSource, cr.Number, Guid.Empty, Guid.Empty, ct);
                PurchaseDefectiveIncomeGate defect = await PurchaseDefectiveIncomeAsync(tx, cl, cu, bbg, cr.DepotId, ct);
                // A gate with any lot request refuses the bill, so later code only sees gates
                // without requests.
                if (bbg.Requests.Count != 0) throw BatchContainedPurchaseNotFixable();
                CheckPurchaseForecast(p, t);
                // The positive-balance check on the bill total runs only when checkCredit is set.
                if (checkCredit) await RequirePositiveBalanceAsync(tx, cr.SupplierId, t.TotalMinor, cr.PriceList, cr.At, ct);
                CheckLedgerOptions(p);
                Purchase purchaseProof = p with { BatchLots = [.. bbg.Requests] };
                // All four body checks run before any container is created, so a failure leaves
                // nothing written.
                await RequireIdentityBodyAsync(tx, k, ItemIdentity.PurchaseSource, cr.Number, cr.At, purchaseProof, ct);
                await RequireBatchBodyAsync(tx, b, ItemIdentity.PurchaseLotSource, cr.Number, cr.At, purchaseProof, ct);
                await RequireFixedLotBodyAsync(tx, bbg.Requests, ItemIdentity.PurchaseLotFixSource, cr.Number, cr.At, ct);
                await RequireDefectiveIncomeBodyAsync(tx, cl, cu, cr.SupplierId, cr.At, cr.DepotId, ItemIdentity.PurchaseSource, cr.Number, ct);
                // One new id links the credit transaction, the created invoice and the later plan
                // posting.
                Guid containerId = Guid.NewGuid();
                CreditorAccount.Transaction creditInput = new(cr.SupplierId, cr.At, DocumentKind.Bill, cr.Number, cr.SupplierReference, "Posted", "CreditorInvoice", containerId, t.TotalMinor, net: t.NetMinor, vat: t.TaxMinor, stampDuty: t.StampMinor, discount: t.DiscountMinor, basketDiscount: t.BasketDiscountMinor, refund: t.RefundMinor, nonCashValue: t.NonCashRefundMinor, refundReference: cr.ReferenceMinor, amountPaidNotStampedMinor: t.AmountPaidNotStampedMinor, nonCashRefundHolding: 0);
                CreditorEffectInput effectInput = new(cr.Number, cr.At, CreditorDocEffect.Bill, creditInput);
                // A bill without a payment plan command is refused with 409; the rule has to be
                // loaded first.
                if (request.PaymentPlanCommandId is not Guid gatedPaymentPlan) throw new RuleException("CREDITOR_PAYMENT_PLAN_REQUIRED", "Charger la règle de paiement avant création. / حمّل قاعدة الدفع قبل الإنشاء.", 409);
                CreditorEffectInput planEffect = gatedPaymentPlan == Guid.Empty ? effectInput : effectInput with { PaymentPlan = await PreparedPaymentPlanAsync(tx, cr.SupplierId, cr.At, gatedPaymentPlan, CreditorDocEffect.Bill, effectInput, ct) };
                // AutoSerialIndices lists the positions in cu whose Serial is null; for serials
                // [X, null, Y] it is [1]. AutoExpiryIndices lists those marked RemovalDateProvided
                // with no RemovalDate.
                CreditorJournalInput journal = await DocumentJournalAsync(tx, scope.UserId, new CreditorDocPreviewInput(CreditorDocKind.Invoice, cr.SupplierId, cr.At, false, cr.PriceList, cr.Number, cr.SupplierReference, "Posted", t.DiscountMinor, t.BasketDiscountMinor, t.RefundMinor, t.NonCashRefundMinor, t.AmountPaidNotStampedMinor, cr.ReferenceMinor, t.NetMinor, t.TaxMinor, t.StampMinor, null, CreditorCurrency.Invariant, 1, [], [], [.. bbg.Requests], defect.Incomes.Count == 0 ? null : defect.Incomes, DepotId: cr.DepotId, AutoSerialIndices: cu.Select((x, y) => x.Serial is null ? (int?)y : null).OfType<int>().ToArray(), AutoExpiryIndices: cu.Select((x, y) => x.RemovalDateProvided == true && x.RemovalDate is null ? (int?)y : null).OfType<int>().ToArray()), ct);
                CreditorEffectInput journaled = planEffect with { ManualJournalCommandId = journal.CommandId, NonCashRefundJournalLineId = journal.NonCashLineId, ReferenceJournalLineId = journal.ReferenceLineId };
                // The credit limit is checked inside the creation callback against the saved
                // document's total, and any returned exception is thrown. Each stock movement
                // converts quantity through the item's conditioning. Unit cost is the line net
                // divided by the purchase factor, so a zero factor throws.
                await tx.CreateCreditorInvoiceAsync(containerId, cr.SupplierId, cr.Number, cr.SupplierReference, cr.At, cr.DepotId, cl, t, cr.Discount, cr.PriceList, doc => CheckCreditLimit(doc.TotalMinor, cr.PriceList, cr.At) is { } e ? throw e : new CreditorFinancialEffect(cr.SupplierId, CreditorDocEffect.Bill, journaled), cu, b, [.. bbg.Requests], defect.Resolve, pj => new NewStockMovement { DepotId = cr.DepotId, Product = pj.Item.ProductId, Type = MovementType.Purchase, QuantityChangeMilli = ToCFA.ConversionChange(pj.Document.QuantityMilli, pj.Item), UnitCostMinor = checked(pj.Document.NetMinor / pj.Item.PurchaseConditioning.Factor.Value), DocumentRef = cr.Number }, cr.SalesRepId, ct);
                // A payment plan is built only when the purchase invoice carries payment terms.
                if (p.PurchaseInvoice?.PaymentTermDays is long terms)
                {
                    // The two cost reports are keyed ":rg" and ":ma" on the bill number, so each
                    // bill has its own pair.
                    await ReportCreditorStockCostsAsync(tx, $"{cr.Number}:rg", new LimitedIdentifierVatInput(cr.SupplierId, cr.At, DocumentKind.Bill, cr.Number, cr.SupplierReference, checked(p.PurchaseInvoice!.AutoVatRelief.Amount + p.PurchaseInvoice!.AutoIdentifierCost.Amount), 0, 0, [new(null, cr.DepotId, ItemIdentityStatus.Accounted, null, null, new TrustedVatRelief(p.PurchaseInvoice!.AutoVatRelief.Amount), null)], CreditorDocumentReport.Supersede, Supplier: true), ct);
                    await ReportCreditorStockCostsAsync(tx, $"{cr.Number}:ma", new AggregateCreditCostInput(cr.SupplierId, cr.At, DocumentKind.Bill, cr.Number, "Bill", p.PurchaseInvoice!.AutoAggregateIdentificationCost.Amount, t.StampMinor, t.StampDutyMinor, true), ct);
                    // The due date is the bill date plus the term days; both amount sums are
                    // checked and throw on overflow.
                    CreditorPlanCreateResult plan = await tx.CreateCreditorPaymentPlanAsync(new(scope.UserId, checked(p.PurchaseInvoice.AutoContractualFixCost.Amount + p.PurchaseInvoice.AutoAggregateIdentificationCost.Amount), checked(p.PurchaseInvoice.AutoVatRelief.Amount + p.PurchaseInvoice.AutoIdentifierCost.Amount), new CreditorDocumentTerms(cr.SupplierId, cr.At, DocumentKind.Bill, cr.Number, "Bill", checked(cr.At.AddDays(terms)), cr.PriceList, Guid.NewGuid())), ct);
                    // The command id is built from the plan id and the user id, and it is the one
                    // the posting below is filed under.
                    Uuid7.From("immediate-payment-plan:" + plan.Id + ':' + scope.UserId, out Guid planCommand);
                    CreditorEffectInput freshPlanEffect = await PreparedPaymentPlanAsync(tx, cr.SupplierId, cr.At, planCommand, CreditorDocEffect.Bill, effectInput, ct);
                    await tx.PostCreditorDocumentEffectAsync(new(containerId, ItemIdentity.PurchaseSource, planCommand), new CreditorFinancialEffect(cr.SupplierId, CreditorDocEffect.Bill, freshPlanEffect), ct);
                }
                // Only the container id is returned; the second slot stays null for bills.
                return new SalesDocumentResult(containerId, null);
            }
            case Proposal d:
            {
                await RequireTradeDocsAsync(tx, ct);
                await tx.LockAsync("proposals", ct);
                // The proposal is replaced at version 0 with its obligations removed by
                // NoObligations, and nothing is returned.
                await tx.ReplaceAsync("proposal", d.Id, 0, d with { Document = NoObligations(d.Document) }, ct);
                return new(null, null);
            }
            case Order d:
            {
                await RequireTradeDocsAsync(tx, ct);
                await tx.LockAsync("orders", ct);
                // Orders follow the same path as proposals under their own lock and kind.
                await tx.ReplaceAsync("order", d.Id, 0, d with { Document = NoObligations(d.Document) }, ct);
                return new(null, null);
            }
            case CustomerDelivery d:
            {
                // The number joins the series code, "-D" and the number padded to six digits:
                // series "A" and 42 give "A-D000042".
                string number = string.Concat(d.SeriesCode, "-D", d.Number.ToString("000000"));
                if (request.DocumentDepotId is null) throw new RuleException("DOCUMENT_DEPOT_MANDATORY", "Dépôt du document requis. / مستودع المستند مطلوب.");
                // Without an identity trust setting the delivery is refused as having changed
                // serials.
                DeliveryTrustedIdentifiersInput trust = request.DeliveryIdentityTrust ?? throw DeliverySerialChanged();
                // The legacy unserialized path checks stock, credit and obligations before saving.
                if (trust.Mode == DeliveryIdentityTrustMode.LegacyUnserialized)
                {
                    await RequireTradeDocsAsync(tx, ct);
                    IReadOnlyList<DeliveryStock> stock = await ComponentDeliveryRules.UsageAsync(tx, d, false, ct);
                    // All availability locks are taken before any stock is read; a product below
                    // the needed quantity stops the delivery.
                    foreach (DeliveryStock s in stock) await tx.LockAvailabilityAsync(s.ProductId, d.DepotId, ct);
                    foreach (DeliveryStock s in stock) if (await tx.StockAsync(s.ProductId, d.DepotId, ct) < s.QuantityMilli) throw new RuleException("INSUFFICIENT_STOCK", "Stock insuffisant. / المخزون غير كافٍ.");
                    await CustomerOptionsAsync(tx, d.CustomerId, ct);
                    await MonetaryDocAsync(tx, d.CustomerId, DateTimeOffset.UtcNow, "CustomerDelivery", d.DocumentNumber, d.PriceList, d.Document.Totals.TotalMinor, d.Document.Totals.NetMinor, d.Document.Totals.TaxMinor, ct);
                    await AssertDocDepotAsync(tx, request.DocumentDepotId.Value, containerSource is Guid source && source != Guid.Empty ? d.Document.Totals.TotalMinor : 0, ct);
                    if (d.Obligations.Total != 0)
                    {
                        // prior sums obligation totals over the customer's existing deliveries
                        // with overflow checks. next adds this delivery: prior 3 plus 2 gives next
                        // 5, and Outcome receives 3, 2 and 5.
                        int prior = 0; foreach (CustomerDelivery item in await tx.CustomerDeliveriesAsync(d.CustomerId, ct)) prior = checked(prior + item.Obligations.Total);
                        int next = checked(prior + d.Obligations.Total); await SettleObligationsAsync(tx, scope, new(ItemIdentity.WarrantyIssueSource, d.Id, d.Id, null, new ItemRef(Guid.Empty, Guid.Empty), ModelConditioning.BaseId, new QuantityInStockUnit(d.Obligations.Total), null, false, 0, 0, 0, 0, 0), d.CustomerId, d.Document.Totals.TotalMinor, UltimatumRules.Outcome(prior, d.Obligations.Total, next), prior, next, ct);
                    }
                    // The obligations returned by the append are stored on the delivery in place
                    // of the requested ones.
                    var saved = await AppendDocumentObligationsAsync(tx, scope, d, ct); await tx.AddCustomerDeliveryAsync(d with { DocumentNumber = number, DocumentDepotId = request.DocumentDepotId, Obligations = saved }, ct); return new(null, d.Id);
                }
                // The serialized path does not accept obligations and refuses any nonzero total
                // with 409.
                if (d.Obligations.Total != 0) throw new RuleException("SERIAL_OBLIGATIONS_UNSUPPORTED", "Les garanties sur une livraison à série nécessitent la réparation dédiée.", 409);
                // The delivery is saved before component usage is read, and a delivery with no
                // component usage ends here.
                await tx.AddCustomerDeliveryAsync(d with { DocumentNumber = number, DocumentDepotId = request.DocumentDepotId, ObligationsResolved = true }, ct);
                var usage = await ComponentDeliveryRules.UsageAsync(tx, d, false, ct);
                if (usage.Count == 0) return new(null, d.Id);
                // prefix is the point-of-sale id in "N" format followed by "|", and it starts each
                // stock line key built below.
                Guid reference = Guid.NewGuid(), componentCommand = Guid.NewGuid(); string prefix = $"{d.PointOfSaleId:N}|";
                // Each posted identifier is given the index of the one line whose product and last
                // chain item match. Single throws when no line or several lines match.
                await ReceiveWithTrustedExactIdentifiersAsync(tx, scope, new(ItemIdentityDestination.Owned(d.DepotId), ItemIdentity.CustomerDeliverySource, d.Id, reference, componentCommand, (await ComponentDeliveryRules.PostedIdentifiersAsync(tx, d, ct)).Select(x => new IdentityInput(d.Document.Lines.ToList().IndexOf(d.Document.Lines.Single(y => y.ProductId == x.ProductId && y.ComponentChain!.Last().ItemId == x.ItemId)), IdentificationType.Identifier, x.SerialNumber)).ToArray(), d.Document.Regime,
                [.. usage.Select(s => {
                    // The same single-match lookup finds the line index for each component usage.
                    int line = d.Document.Lines.ToList().IndexOf(d.Document.Lines.Single(y => y.ProductId == s.ProductId && y.ComponentChain!.Last().ItemId == s.Origin.ItemId));
                    // ComponentLines is empty when the origin item is the issued parent; otherwise
                    // it is built by Origin from the origin and quantity.
                    return new InventoryMutationRequest(d.DepotId, s.ProductId, s.QuantityMilli, number, prefix + s.Origin.ItemId.ToString("N"), line, true, LedgerUnitFacts.BareBase(s.ProductId, d.Document.Lines[line].BaseQuantityMilli), LedgerUnitFacts.PhysicalReason.ComponentReceipt, d.Id) with { DocumentKind = NormalizedStockDocumentKinds.CustomerDelivery, ComponentLines = s.Origin.ItemId == s.IssuedParentComponentItemId ? [] : Origin(s.Origin, s.QuantityMilli), BeforeMutation = (t, c) => {
                     // BeforeMutation runs before each stock change, and a zero origin quantity
                     // means no receipt exists yet, so 423.
                     if (s.Origin.QuantityMilli == 0) throw new RuleException("DELIVERY_COMPONENT_RECEIPT_REQUIRED", "Créez la réception : aucun article n’est entré au stock. / أنشئ الاستلام: لم يدخل أي صنف للمخزون.", 423);
                     // broken means more came in than was issued; exact means the origin item is
                     // the issued parent itself.
                     bool broken = s.Origin.QuantityMilli > s.IssuedQuantityMilli, exact = s.Origin.ItemId == s.IssuedParentComponentItemId;
                     // A broken usage expects a correction identifier. Otherwise a base-line
                     // identifier uses the prefix alone when exact, or the prefix plus the origin
                     // item, digested with the line.
                     Identifier expected = broken ? Identifier.ForLineCorrection(prefix) ?? Identifier.ForReturnCorrection(Guid.Empty) ?? throw InvalidIdentifier() : Identifier.ForBaseLine(exact ? prefix : $"{d.PointOfSaleId:N}|{s.Origin.ItemId:N}", ComponentDeliveryRules.Digest(d.Document.Lines[line], exact));
                     // Any earlier movement counts as a duplicate and throws. That covers one with
                     // this number and the key plus "q" and the quantity in invariant digits, such
                     // as "…|q1500". It also covers a stock receipt with this reference, or a
                     // customer return whose identifier equals the expected one.
                     foreach (var item in c) if ((item.SourceKind == MovementSourceKinds.CustomerDelivery && item.DocumentRef == number && item.ExactStockLine == ExactStockLine(d.Id, (exact ? prefix : $"{d.PointOfSaleId:N}|{s.Origin.ItemId:N}") + 'q' + s.QuantityMilli.ToString(System.Globalization.CultureInfo.InvariantCulture))) ||
                         (item.SourceKind == MovementSourceKinds.StockReceipt && item.DocumentRef == reference.ToString("N")) ||
                         (string.Equals(item.Type, MovementType.CustomerReturn, StringComparison.Ordinal) && (item.IdentifierKey ?? Identifier.ForMovementLine(item.SourceKind, item.DocumentRef, item.DocumentLine))?.Value == expected.Value)) throw new RuleException("DUPLICATE_COMPONENT_RECEIPT", "Loaner déjà traité — aucun financement. / العارية مكررة: لا تمويل.");
                     return Task.CompletedTask; } }; })]), ItemIdentity.StockReceiptSource, false, ct).ConfigureAwait(false);
                return new(null, d.Id);
            }
            default:
            {
                // Any other container is cast to Document and its data to CustomerDocumentInput; a
                // different type throws InvalidCastException.
                var data = (CustomerDocumentInput)((Document)request.Container).Data;
                switch (request.Container)
                {
                    // Payments also require trade documents before the shared customer document
                    // path.
                    case Payment:
                        await RequireTradeDocsAsync(tx, ct);
                        break;
                }
                return await CreateCustomerDocumentAsync(tx, scope, request.Container, data, checkCredit, containerSource, ct);
            }
        }
    }

    // from Commerce.Sales.cs (built: ReverseSourceReturnIdentificationAsync rewritten on Core's ReturnIdentification in Commerce.Sales.cs):269
    /// <summary>
    /// Undoes the serial effect of a return once the reversal's sold event is confirmed, and
    /// records stock evidence when the return counted stock.
    /// </summary>
    async Task ReverseSourceReturnIdentificationAsync(IUnitOfWork tx, Scope scope, ReturnIdentityWrite target, ReturnIdentityUndo reversal, string sourceKind, CustomerDelivery delivery, CancellationToken ct)
    {
        // A return without identification leaves serials untouched.
        if (target.Identification is null) return;
        // A serialized return must have exactly one line and one selected serial.
        if (target.Lines.Count != 1 || target.Identification.Selected.Count != 1) throw ReturnIdentityError("RETURN_IDENTITY_SINGLE_REQUIRED", "Les retours avec série conservent une ligne et un numéro.", "إرجاع التسلسل يحفظ سطراً واحداً وسطاً واحداً.");
        // Only Sold events filed under the reversal's id for this transition count as
        // confirmation.
        var item = target.Identification.Selected[0]; var matches = (await tx.IdentifierEventsByCommandAsync(sourceKind, reversal.Id, ct)).Where(e => e.Kind == ItemIdentityEvents.Sold && e.ItemTransitionId == item.TransitionId).ToArray();
        if (matches.Length > 1) throw ReturnIdentityError("RETURN_IDENTITY_DUPLICATE_COMMAND", "Transition d’annulation dupliquée.", "انتقال الإلغاء مكرر.");
        // No confirmation yet means nothing is undone, and a later call can finish the work.
        if (matches.Length == 0) return;
        var current = await tx.IdentifierTransitionAsync(item.TransitionId, ct);
        // The transition must still hold the same item, product and model. It must also be on the
        // stock-count line and come from this return, or the ledger is treated as changed.
        if (current is null || current.Item is not ItemIdentity i || i.Id != item.ItemId || i.ProductId != item.ProductId || i.ModelId != item.ModelId || current.DocumentLineId != item.StockCountBeforeLineId || current.SourceId != (Guid?)target.Id) throw ReturnIdentityError("IDENTIFIER_LEDGER_CONFLICT", "Ledger déjà changé : aucun travail de début réécrit.", "السجل تغير: لم تكتب أي بداية.");
        var doc = matches[0];
        // The legacy payload lacks the return's date and number, which the ordered payload
        // includes. Both use UTC "yyyy-MM-dd HH:mm:ss" with a trailing Z.
        string LegacyPayload() => $"{reversal.Number}\n{target.Reason}\n{reversal.At.ToUniversalTime():yyyy-MM-dd HH:mm:ss}Z\nunits=1\n{item.StockCountBeforeLineId}|{current.TransitionId}|{current.Item.Key}\n";
        string OrderedPayload() => $"{reversal.Number}\n{target.At.ToUniversalTime():yyyy-MM-dd HH:mm:ss}Z\n{target.Number}\n{target.Reason}\n{reversal.At.ToUniversalTime():yyyy-MM-dd HH:mm:ss}Z\nunits=1\n{item.StockCountBeforeLineId}|{current.TransitionId}|{current.Item.Key}\n";
        // The previous hash is taken from the single ":output-serial" Returned event sharing the
        // proof's previous hash. It falls back to the proof's own previous hash, then the scope
        // base hash. SingleOrDefault throws if two such events exist.
        string? previous = doc.Hash is null ? null : (await tx.IdentifierEventsByCommandAsync(sourceKind + ":output-serial", target.Id, ct)).Where(e => e.Kind == ItemIdentityEvents.Returned && e.PreviousHash == doc.PreviousHash).Select(e => e.Hash).SingleOrDefault() ?? doc.PreviousHash ?? scope.InternalDocumentBaseHash;
        // The proof stands if its hash matches either payload, it has a line id on the same line
        // as the transition, and its schema parses as a "D" Guid.
        if (doc.Hash != IdentifierLedger.ContentHash(doc.GlobalSequence, doc.SourceKind, doc.SourceId, doc.DocumentLineId, doc.ItemTransitionId, OrderedPayload(), previous)
            && doc.Hash != IdentifierLedger.ContentHash(doc.GlobalSequence, doc.SourceKind, doc.SourceId, doc.DocumentLineId, doc.ItemTransitionId, LegacyPayload(), previous)
            || doc.DocumentLineId is null || current.DocumentLineId != doc.DocumentLineId || !Guid.TryParseExact(doc.ProofSchema, "D", out _)) throw ReturnIdentityError("IDENTIFIER_PROOF_CONFLICT", "Preuve de retour invalide.", "دليل الإرجاع غير صالح.");
        // A sold unit reuses its transition's line as the delivery line; any other status gets a
        // new line id.
        Guid deliveryLineId = current.Item.Status == ItemIdentityStatus.Sold ? current.DocumentLineId.Value : Guid.NewGuid();
        if (current.Item.Status == ItemIdentityStatus.Sold)
        {
            var dLine = await tx.CustomerDeliveryLineAsync(deliveryLineId, ct) ?? throw ReturnIdentityError("RETURN_DEFECTIVE_MISSING_DELIVERY", "Ligne de livraison introuvable.", "سطر التسليم غير موجود.");
            // Every priced field of the delivery line must equal the return's single line, so an
            // edited credit note cannot undo the serial.
            if (dLine.DeliveryId != target.Id || dLine.ProductId != item.ProductId || dLine.ConditioningId != target.Lines[0].ConditioningId || dLine.Quantity.Factor != target.Lines[0].Quantity.Factor || dLine.GrossMinor != target.Lines[0].GrossMinor || dLine.NetMinor != target.Lines[0].NetMinor || dLine.VatMinor != target.Lines[0].VatMinor || dLine.TotalMinor != target.Lines[0].TotalMinor || dLine.VatRateBps != target.Lines[0].VatRateBps)
                throw ReturnIdentityError("RETURN_DEFECTIVE_BODY_CHANGED", "Avoir modifié : aucun annulement série.", "تغيرت الفاتورة: لا إلغاء للتسلسل.");
            // Obligations are settled in "SIMPLIFIED" mode with the line net and total.
            await SettleObligationsAsync(tx, scope, new(ItemIdentity.CustomerDeliverySource, target.Id, dLine.DeliveryId, dLine.Id, dLine.Item, dLine.ConditioningId, dLine.Quantity, item.Id, dLine.TaxedObligations, dLine.ObligationStateMinor, dLine.GrossMinor, dLine.NetMinor, dLine.VatMinor, dLine.ObligationVatMinor, dLine.TotalMinor), dLine.DeliveryId, dLine.NetMinor, "SIMPLIFIED", 0, dLine.TotalMinor, ct);
        }
        // History is appended whether or not the unit was sold.
        await tx.AppendIdentifierHistoryAsync(new(deliveryLineId, item.TransitionId, item.ProductId, item.ModelId, current.Item), scope.UserId, ct);
        // For a "CustomerReturnReversal" the original event is looked up again by the return id.
        // Exactly one event of this sourceKind and transition must exist, or Single throws.
        var original = doc; if (reversal.Kind == "CustomerReturnReversal") original = ((ItemIdentityEvent[])[..(await tx.IdentifierEventsByCommandAsync(ItemIdentityEvents.Returned, target.Id, ct))]).Single(e => e.SourceKind == sourceKind && e.ItemTransitionId == item.TransitionId);
        if (original.DocumentLineId is not Guid removedByLine) throw ReturnIdentityError("IDENTIFIER_PROOF_CONFLICT", "Preuve de retour invalide.", "دليل الإرجاع غير صالح.");
        ReturnStockEvidence? stock = null;
        // The stock evidence is the original event when it sits on the stock-count line. Otherwise
        // it is the first ":stock-count" event for this transition and line.
        var originalStock = original.DocumentLineId == item.StockCountBeforeLineId ? original : ((ItemIdentityEvent[])[..(await tx.IdentifierEventsByCommandAsync(sourceKind + ":stock-count", target.Id, ct))]).FirstOrDefault(e => e.SourceKind == sourceKind + ":stock-count" && e.ItemTransitionId == item.TransitionId && e.DocumentLineId == item.StockCountBeforeLineId);
        var acknowledgement = (await tx.IdentifierEventsByCommandAsync(sourceKind, reversal.Id, ct)).FirstOrDefault(e => e.Kind == ItemIdentityEvents.Sold && e.ItemTransitionId == item.TransitionId);
        if (originalStock is not null)
        {
            // Evidence requires the confirmation to chain directly on the stock event's hash. All
            // five stock fields are then read with .Value and must be set.
            if (acknowledgement?.PreviousHash != originalStock.Hash) throw ReturnIdentityError("IDENTIFIER_PROOF_CONFLICT", "Preuve de retour invalide.", "دليل الإرجاع غير صالح.");
            stock = new(sourceKind, reversal.Id, scope.UserId, item.StockCountBeforeLineId!.Value, item.ItemId, ItemIdentityEvents.Sold, acknowledgement.Hash, item.StockCountBefore!.Value, item.StockCountAfter!.Value, item.StockSerialBefore!.Value, item.StockSerialAfter!.Value);
        }
        else if (item.StockCountBeforeLineId is not null || item.StockCountBefore is not null || item.StockCountAfter is not null || item.StockSerialBefore is not null || item.StockSerialAfter is not null) throw ReturnIdentityError("IDENTIFIER_PROOF_CONFLICT", "Preuve de retour invalide.", "دليل الإرجاع غير صالح.");
        // The flag after the snapshot is true only when the reversal has a non-empty number.
        await tx.CompensateSerializedReturnAsync(new(original.DocumentLineId.Value, item.DocumentLineId!.Value, target.Id, item.ProductId, item.ModelId, item.TransitionId, acknowledgement.Hash, scope.UserId, NormalizedIdentitySnapshot(current.Item), false, !string.IsNullOrEmpty(reversal.Number), Fixing: false, stock), ct);
    }

    // from Commerce.Sales.cs (built copy: ApplyReturnIdentitiesAsync in Commerce.ReturnIdentityApply.cs):228
    /// <summary>
    /// Writes the serial effect of a recorded return once its proof event is confirmed. A return
    /// without identification does nothing.
    /// </summary>
    async Task ApplySourceReturnIdentificationAsync(IUnitOfWork tx, Scope scope, ReturnIdentityWrite ret, string sourceKind, CustomerDelivery delivery, CancellationToken ct)
    {
        if (ret.Identification is null) return;
        // As with reversals, only one line and one serial are accepted.
        if (ret.Lines.Count != 1 || ret.Identification.Selected.Count != 1) throw ReturnIdentityError("RETURN_IDENTITY_SINGLE_REQUIRED", "Les retours avec série conservent une ligne et un numéro.", "إرجاع التسلسل يحفظ سطراً واحداً وسطاً واحداً.");
        // Here confirmation is a Returned event filed under the return's own id.
        var item = ret.Identification.Selected[0]; var matches = (await tx.IdentifierEventsByCommandAsync(sourceKind, ret.Id, ct)).Where(e => e.Kind == ItemIdentityEvents.Returned && e.ItemTransitionId == item.TransitionId).ToArray();
        if (matches.Length > 1) throw ReturnIdentityError("RETURN_IDENTITY_DUPLICATE_COMMAND", "Transition de retour dupliquée.", "انتقال الإرجاع مكرر.");
        if (matches.Length == 0) return;
        var current = await tx.IdentifierTransitionAsync(item.TransitionId, ct);
        // Unlike the reversal, the transition must sit on the item's own document line.
        if (current is null || current.Item is not ItemIdentity i || i.Id != item.ItemId || i.ProductId != item.ProductId || i.ModelId != item.ModelId || current.DocumentLineId != item.DocumentLineId || current.SourceId != (Guid?)ret.Id) throw ReturnIdentityError("IDENTIFIER_LEDGER_CONFLICT", "Ledger déjà changé : aucun travail de début réécrit.", "السجل تغير: لم تكتب أي بداية.");
        var doc = matches[0];
        // The payload separates line, transition and key with ":", not "|", and is hashed against
        // the proof's own previous hash.
        var body = $"{ret.Number}\n{ret.Reason}\n{ret.At.ToUniversalTime():yyyy-MM-dd HH:mm:ss}Z\nunits=1\n{item.DocumentLineId}:{current.TransitionId}:{current.Item.Key}\n";
        if (doc.Hash != IdentifierLedger.ContentHash(doc.GlobalSequence, doc.SourceKind, doc.SourceId, doc.DocumentLineId, doc.ItemTransitionId, body, doc.PreviousHash) || doc.DocumentLineId is null || !Guid.TryParseExact(doc.ProofSchema, "D", out _)) throw ReturnIdentityError("IDENTIFIER_PROOF_CONFLICT", "Preuve de retour invalide.", "دليل الإرجاع غير صالح.");
        // Sold units reuse their transition line, as in the reversal, and other statuses get a new
        // id.
        Guid deliveryLineId = current.Item.Status == ItemIdentityStatus.Sold ? current.DocumentLineId.Value : Guid.NewGuid();
        if (current.Item.Status == ItemIdentityStatus.Sold)
        {
            var dLine = await tx.CustomerDeliveryLineAsync(deliveryLineId, ct) ?? throw ReturnIdentityError("RETURN_DEFECTIVE_MISSING_DELIVERY", "Ligne de livraison introuvable.", "سطر التسليم غير موجود.");
            // The same field-by-field comparison guards against a changed credit note before
            // obligations are settled.
            if (dLine.DeliveryId != ret.Id || dLine.ProductId != item.ProductId || dLine.ConditioningId != ret.Lines[0].ConditioningId || dLine.Quantity.Factor != ret.Lines[0].Quantity.Factor || dLine.GrossMinor != ret.Lines[0].GrossMinor || dLine.NetMinor != ret.Lines[0].NetMinor || dLine.VatMinor != ret.Lines[0].VatMinor || dLine.TotalMinor != ret.Lines[0].TotalMinor || dLine.VatRateBps != ret.Lines[0].VatRateBps)
                throw ReturnIdentityError("RETURN_DEFECTIVE_BODY_CHANGED", "Avoir modifié : aucun retour série.", "تغيرت الفاتورة: لا إرجاع للتسلسل.");
            await SettleObligationsAsync(tx, scope, new(ItemIdentity.CustomerDeliverySource, ret.Id, dLine.DeliveryId, dLine.Id, dLine.Item, dLine.ConditioningId, dLine.Quantity, item.Id, dLine.TaxedObligations, dLine.ObligationStateMinor, dLine.GrossMinor, dLine.NetMinor, dLine.VatMinor, dLine.ObligationVatMinor, dLine.TotalMinor), dLine.DeliveryId, dLine.NetMinor, "SIMPLIFIED", 0, dLine.TotalMinor, ct);
        }
        // The history row is written even when no delivery line was settled.
        await tx.AppendIdentifierHistoryAsync(new(deliveryLineId, item.TransitionId, item.ProductId, item.ModelId, current.Item), scope.UserId, ct);
    }

    // from Commerce.Sales.cs (built copy: ValidateReturnIdentityAsync in Commerce.ReturnIdentityValidation.cs):214
    /// <summary>
    /// Checks a chosen identification against the sale and the optional source delivery. When
    /// asked, it locks each resulting serial per document line and key until the transaction ends.
    /// </summary>
    static async Task ValidateReturnIdentificationAsync(IUnitOfWork tx, Sale sale, IReadOnlyList<CustomerDeliveryLine> lines, IReadOnlyList<ReturnProductIdentity> options, ReturnIdentification? selected, bool lockSerials, CancellationToken ct, CustomerDelivery? sourceDelivery = null)
    {
        var rows = await tx.SaleIdentifiersAsync(sale.Id, false, ct);
        // Source rows are read only when a source delivery is given, and stay null otherwise.
        var sourceRows = sourceDelivery is null ? null : await tx.IdentifierEventsByCommandAsync(ItemIdentity.CustomerDeliverySource, sourceDelivery.Id, ct);
        // The result is computed before Validate but used only after it returns, for locking.
        var result = SerialReturnIdentitySelection.ResultFacts(sale, lines, rows, sourceRows, options, selected);
        SerialReturnIdentitySelection.Validate(sale, lines, rows, sourceRows, selected);
        // Each resulting serial is locked by document line and key for the rest of the
        // transaction.
        if (lockSerials) foreach (var item in result) await tx.LockIdentifierChangeAsync(item.DocumentLineId, item.Key, ct);
    }

    // from Commerce.Sales.cs (built copy: CustomerReturnProductsAsync in Commerce.ReturnProductIdentities.cs):174
    /// <summary>
    /// Builds the serial options a delivery return can pick from. It validates past selections
    /// first and then lists the units per exact slot.
    /// </summary>
    static async Task<IReadOnlyList<ReturnProductIdentity>> ReturnSourceIdentityOptionsAsync(IUnitOfWork tx, Sale sale, Guid sourceId, string sourceKind, IReadOnlyList<CustomerDeliveryLine> sourceLines, IReadOnlyList<ReturnIdentityReceipt> active, CustomerDelivery? delivery, CancellationToken ct)
    {
        // Delivery rows are read under the delivery source kind when it matches, and under
        // "CustomerDeliveryApp" otherwise.
        var saleRows = await tx.SaleIdentifiersAsync(sale.Id, false, ct); var deliveryRows = await tx.IdentifierEventsByCommandAsync(sourceKind == ItemIdentity.CustomerDeliverySource ? ItemIdentity.CustomerDeliverySource : "CustomerDeliveryApp", sourceId, ct);
        // Past selections from every active receipt with an identification are merged and
        // validated before any options are listed.
        var selected = ReturnIdentification.Combine(active.Where(x => x.Identification is not null).Select(x => x.Identification!));
        SerialReturnIdentitySelection.Validate(sale, sourceLines, saleRows, deliveryRows, selected);
        // The cursor is read before units are listed and passed as the lower bound.
        long after = await tx.IdentifierCursorAsync(ct);
        var output = new List<ReturnProductIdentity>();
        // Exact units are fetched only for managed slots with a delivery. They are filtered to
        // this sale line and delivery, and a missing result is an error.
        async Task<IReadOnlyList<IdentifiedUnit>> Exact(ItemIdentity item, SaleLine line, bool manage) => manage && delivery is not null
            ? (await tx.SaleReturnUnitsAsync(sale.Id, line.ProductId, line.Conditioning, item.Id, ct) ?? throw ReturnIdentityError("SERIAL_EXACT_SALE_MISSING", "Le numéro demande un article de vente présenté. Retour impossible.", "الرقم المحدد يتطلب غرضاً مسولاً تماماً، فلا يمكن إنجاز الإرجاع.")) .Where(u => u.DocumentLineId == line.Id && u.SourceId == (Guid?)delivery.Id).ToArray()
            : Array.Empty<IdentifiedUnit>();
        var manageSlots = SerialReturnIdentitySelection.ExactManageSlots(sale, sourceLines, saleRows, deliveryRows);
        if (manageSlots.Length > 0) foreach (var slot in manageSlots)
        {
            var serial = (ItemIdentity)slot.Row.Item;
            var units = await tx.InventoryUnitsAsync(serial.ProductId, delivery!.Destination, true, true, after, ct);
            var bound = SerialReturnIdentitySelection.ManageUnits(slot, await Exact(serial, slot.Line, true), units);
            // Bound units are tagged with the delivery id before they are offered.
            var target = bound.Select(u => u with { DocumentId = delivery.Id }).ToArray();
            // Past selections for this serial and the new targets are grouped by ordinal key; a
            // key can appear in either or both.
            var current = selected.Where(x => x.ItemId == serial.Id).Concat(target).GroupBy(x => x.Key, StringComparer.Ordinal).ToDictionary(g => g.Key);
            // Past selections whose keys are not in this slot's grouping are passed along with the
            // slot's targets and their count.
            output.Add(new(serial.ProductId, serial.ModelId, serial.Id, slot.Line.Conditioning, CustomerDeliveryLimits.WholeNonN(above: 1), 1, target.Length, [.. target], [.. selected.Where(x => !current.ContainsKey(x.Key))], serial, 0));
        }
        return output;
    }

    // from Commerce.Sales.cs (uncalled; written on another draft model, see Unbuilt/README.md; the part release built is RestaurantCancelPartAsync in Commerce.RestaurantPartCancel.cs):97
    /// <summary>
    /// Releases a part: the draft's document is replaced by the cancel request itself.
    /// </summary>
    public Task<RestaurantOrder> CancelRestaurantPartAsync(Scope scope, Guid commandId, RestaurantAction request, CancellationToken ct = default) => ExecuteAsync(scope, Permission.SalesWrite, commandId, "restaurant.part.released", request, async tx =>
    {
        await RequireTradeDocsAsync(tx, ct);
        await tx.LockAsync("restaurant-orders", ct);
        // A missing order or draft reports the part as locked rather than not found.
        RestaurantOrder order = await DocAsync<RestaurantOrder>(tx, RestaurantOrderKind, request.OrderId, false, ct) ?? throw RestaurantPartLocked();
        RestaurantVersion(order, request.Version);
        Draft draft = await tx.DraftAsync(request.DraftId, false, ct) ?? throw RestaurantPartLocked();
        // The draft must hold a part that belongs to this order.
        if (draft.Document is not RestaurantPart { OrderId: var owner } || owner != order.Id) throw RestaurantPartLocked();
        // The draft's document becomes the cancel request itself; the order is returned unchanged.
        await tx.ReplaceDraftAsync(draft with { Document = request }, ct);
        return (order, order.Id);
    }, ct);

    // from Commerce.Sales.cs (uncalled; written on another draft/view model, see Unbuilt/README.md; the part flow built is SplitRestaurantOrderInTxAsync (Commerce.RestaurantOrderSplit.cs) and PreviewRestaurantPartAsync (Commerce.Sales.cs)):73
    /// <summary>
    /// Validates a prepared part against the current order and returns the order view with the cash
    /// stamp preview.
    /// </summary>
    public Task<RestaurantOrderView> PrepareRestaurantPartAsync(Scope scope, Guid commandId, PrepareRestaurantPart request, CancellationToken ct = default) => ExecuteAsync(scope, Permission.SalesWrite, commandId, "restaurant.part.prepared", request, async tx =>
    {
        await RequireTradeDocsAsync(tx, ct);
        await tx.LockAsync("restaurant-orders", ct);
        RestaurantOrder order = await DocAsync<RestaurantOrder>(tx, RestaurantOrderKind, request.OrderId, false, ct) ?? throw RestaurantPartLocked();
        RestaurantVersion(order, request.OrderVersion);
        Draft draft = await tx.DraftAsync(request.DraftId, false, ct) ?? throw RestaurantPartLocked();
        // Only a Prepared part of this order is accepted.
        if (draft.Document is not RestaurantPart part || part.OrderId != order.Id || part.Status != "Prepared") throw RestaurantPartLocked();
        // Each quantity must be valid and fit within the line's open amount: ordered 3000 with
        // 1000 invoiced allows at most 2000. A line id not on the order makes Single throw.
        foreach (RestaurantPartQuantity q in part.Lines) { RestaurantRules.Quantity(q.QuantityMilli); var line = order.Lines.Single(x => x.Id == q.LineId); if (line.OrderId != order.Id || q.QuantityMilli > line.QuantityMilli - line.InvoicedMilli) throw new RuleException("RESTAURANT_PART_QUANTITY", "Ligne de commande invalide. / سطر أمر غير صالح.", 409); }
        // The draft is written back unchanged after the checks.
        await tx.ReplaceDraftAsync(draft, ct);
        // The view carries the part, the billing state and the stamp the part would bear if paid
        // in cash.
        RestaurantOrderView view = new(order, null, [], await RestaurantBillingAsync(tx, order, ct), [part], (await RestaurantPartPriceInTxAsync(tx, order, part, ct)).StampIfCashMinor);
        return (view, order.Id);
    }, ct);
}
