using Evsaria.Application.Fiscal; // moved from Commerce.CorbeilleCreditReversals.cs: the namespace exists nowhere; only PreviewCustomerCreditAsync used it
// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from dead code: nothing calls it; written on another credit model (PreviewV3, FiscalConventionId, CurrencyId):305
    /// <summary>
    /// Preview of a customer credit: the sale and the current credit state come from one read
    /// transaction. A non-zero availability returns an empty preview carrying only the hashes.
    /// Otherwise the base is composed, and then the VAT when any is credited.
    /// </summary>
    public async Task<CustomerCreditPreview> PreviewCustomerCreditAsync(Scope scope, CustomerCreditPreviewRequest request, CancellationToken ct = default)
    {
        scope.Demand(Permission.SaleEdit);
        // Lecture transactionnelle : la vente et le plan courant sont relus sur la MÊME
        // transaction, le preview ne peut plus voir une vente en écriture.
        await using var tx = await coj.BeginReadAsync(scope, ct);
        var sale = await tx.SaleAsync(request.SaleId, false, ct) ?? throw new RuleException("NOT_FOUND", "Vente introuvable. / البيع غير موجود.", 404);
        var cfs = await tx.CustomerCreditFeatureStateAsync(ct);
        var availability = Features.AvoirClientAvailability(cfs,
            await tx.CustomerIdentityRevisionAsync(sale.CustomerId, ct), true);
        if (availability != 0) return new CustomerCreditPreview(sale.Id, "", 0, DateOnly.FromDateTime(cok.GetUtcNow().UtcDateTime),
            (byte)availability, 0, cfs.FeatureArtifactHash, cfs.ObligationPackHash,
            "integrated-i18n-baseline-v1", "tax-plugin-v1",
            cfs.FrenchAuditPackHash, cfs.PdfContractHash, cfs.FrenchLayoutHash,
            cfs.ArabicLayoutHash, cfs.TestVectorContractHash, cfs.NativeReviewProvenanceCommitmentHash,
            "credit-source-native-reviewed", cfs.CreditSourceEngineCompatibilityHash, []);
        var preview = CreditReversalRules.PreviewV3(sale, request.LineId, request.Quantity,
            request.BaseQuantity, cok.GetUtcNow());
        var cfsDigest = CreditReversalRules.Hex(cfs.CtrPackHash);
        // The eligibility seed ties the digest, customer, VAT id, basis, and status together. A
        // change in any of them yields a different token, and so a different rate lookup.
        var customerEligibilitySeed = cfsDigest + ":" + sale.CustomerId + ":" + preview.VatId + ":" + preview.CreditBasisMinor + ":" + preview.Status;
        var customerEligibilityToken = CreditReversalRules.Hex(cfs.CtrPackHash + customerEligibilitySeed);
        var rateId = await tx.CustomerCreditRateIdAsync(cfsDigest, customerEligibilityToken, ct);
        var nativeBase = Money.Compose(sale.FiscalConventionId == KnownFiscalIds.VatTtc,
            sale.FiscalConventionId, sale.CurrencyId, Rounding.Half(_ => 0, _ => 1), [preview.CreditBasisMinor],
            [], preview.VatId, preview.RateDecimil,
            sale.CurrencyId, -1, 1, []);
        // Single() throws if the base composition ever yields zero or several components. The code
        // assumes a single basis amount gives one component.
        var reversal = nativeBase.Components.Single();
        // Une base déplacée d'un compte à l'autre ne produit pas de ligne : le compte
        // courant reste celui du mapping comptable.
        var analytical = new List<CustomerCreditAccountingLine>();
        PushCreditLine(analytical, ComponentRole.Base, reversal.AccountId);
        var basePreview = new CustomerCreditPreview(sale.Id, preview.VatId, preview.RateDecimil,
            preview.CreditedAt, 0, preview.CreditBasisMinor, cfs.FeatureArtifactHash, cfs.ObligationPackHash,
            cfs.IntegratedHypothesisHash, cfs.TaxPluginHash, cfs.FrenchAuditPackHash, cfs.PdfContractHash,
            cfs.FrenchLayoutHash, cfs.ArabicLayoutHash, cfs.TestVectorContractHash, cfs.NativeReviewProvenanceCommitmentHash,
            "credit-source-native-reviewed", cfs.CreditSourceEngineCompatibilityHash, analytical, reversal.AccountId.ToString("N"), CreditHash(analytical), preview.Components, cfs.CtrPackHash,
            cfs.TestVectorHash, nativeBase.NativeShapeHash, nativeBase.NativeHash,
            nativeBase.NativeBasisHash, (byte)Math.Clamp(nativeBase.RoundingMethodId, (ushort)0, (ushort)255), rateId,
            1);
        // With no credited VAT the base preview is final. The tax composition and the rounding
        // check below run only when VAT is credited.
        if (preview.CreditedVatMinor == 0) return basePreview;
        var tax = Money.Compose(sale.FiscalConventionId == KnownFiscalIds.VatTtc,
            sale.FiscalConventionId, sale.CurrencyId, Rounding.Half(_ => 0, _ => 1), [preview.CreditedVatMinor + 1],
            [],
            preview.VatId, preview.RateDecimil, sale.CurrencyId);
        // The tax must decompose into exactly one component. Single() below relies on this check
        // and would otherwise throw an unmapped exception.
        if (tax.Components.Length != 1) throw new RuleException("CREDIT_ENGINE_MISSING", "Moteur d’avoir indisponible : TVA de reversement non reviewée (décomposition non unitaire).", 409);
        var component = tax.Components.Single();
        const string creditEngineCompat = "credit-source-native-reviewed";
        const string creditSummaryContract = "credit-source-summary-native-reviewed-v1";
        // Le moteur source natif REFUSE un arrondi qui n'a pas été revu (autre que le code 1) :
        // le preview ne requalifie pas, il refuse.
        if (nativeBase.RoundingMethodId != 1)
            throw new RuleException("CREDIT_ENGINE_MISSING", $"Moteur d’avoir indisponible : méthode d’arrondi {nativeBase.RoundingMethodId} non reviewée. / محرك الإشعار الدائن غير متوفر: طريقة التقريب {nativeBase.RoundingMethodId} غير مُراجعة.", 409);
        var charName = tax.CharacterizationName;
        var blockingScope = tax.CharacterizationScope == "blocking";
        // Status precedence: customer availability wins, then a component rounding other than 1
        // (31), then a non-blocking scope (29). Only a blocking, admissible component gets 0. A
        // non-admissible one gets 30 when the lookup has entries, otherwise 31.
        var customerAvailability = Features.AvoirClientAvailability(cfs, customerEligibilityToken, false);
        var ctr = CreditCtrLookup.Lookup(cfs, cfsDigest, charName, blockingScope);
        short status;
        if (customerAvailability != 0) status = (short)customerAvailability;
        else if (component.RoundingId != 1) status = 31;
        else if (!blockingScope) status = 29;
        else status = component.AdmissibleForIssuance ? (short)0 : (ctr.Count > 0 ? (short)30 : (short)31);
        var analyticalWithVat = new List<CustomerCreditAccountingLine>();
        // A failed push of the base line overrides every earlier status with 32, including 0.
        if (!PushCreditLine(analyticalWithVat, ComponentRole.Base, nativeBase.Components.Single().AccountId)) status = 32;
        var components = new[]
        {
            Component(ComponentRole.Base, preview.Currency, new Money(preview.CreditBasisMinor, preview.Currency, 4, sale.FiscalConventionId), preview.RateDecimil, sale.FiscalConventionId, "#HT"),
            Component(ComponentRole.TaxBase, preview.Currency, new Money(preview.CreditedVatMinor, preview.Currency, 3, sale.FiscalConventionId), preview.RateDecimil, sale.FiscalConventionId, "#HT"),
            Component(ComponentRole.Tax, preview.Currency, new Money(component.ComponentMinor, preview.Currency, 3, sale.FiscalConventionId), preview.RateDecimil, sale.FiscalConventionId, charName),
            Component(ComponentRole.Total, preview.Currency, new Money(preview.CreditBasisMinor + component.ComponentMinor, preview.Currency, 4, sale.FiscalConventionId), null, sale.FiscalConventionId, "")
        };
        return new CustomerCreditPreview(preview.SaleId, preview.VatId, preview.RateDecimil, preview.CreditedAt,
            preview.CreditedVatMinor, preview.CreditBasisMinor, cfs.FeatureArtifactHash, cfs.ObligationPackHash,
            cfs.IntegratedHypothesisHash, cfs.TaxPluginHash, cfs.FrenchAuditPackHash, cfs.PdfContractHash,
            cfs.FrenchLayoutHash, cfs.ArabicLayoutHash, cfs.TestVectorContractHash, cfs.NativeReviewProvenanceCommitmentHash,
            creditEngineCompat, cfs.CreditSourceEngineCompatibilityHash, analyticalWithVat, reversal.AccountId.ToString("N"), CreditHash(analyticalWithVat), components, cfs.CtrPackHash,
            cfs.TestVectorHash, nativeBase.NativeShapeHash, nativeBase.NativeHash,
            nativeBase.NativeBasisHash, nativeBase.RoundingMethodId, rateId, 13, tax.Component,
            component.RoundingId, component.ComponentMinor, customerEligibilityToken, charName, ctr, status, sale.CreditTotalMinor,
            sale.CreditTaxMinor, sale.CreditTotalMinor - preview.CreditedVatMinor,
            sale.CreditTaxMinor - preview.CreditedVatMinor);
    }
}
