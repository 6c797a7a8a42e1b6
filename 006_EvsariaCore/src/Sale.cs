using System.Text.Json.Serialization;
using Evsaria.Core;

namespace Evsaria.Core;

/// <summary>
/// Immutable snapshot of a posted sale. Every field is set through the one constructor and copied
/// out again by Deconstruct, so a new field has to be added in all three places, in the same
/// position. Record equality compares every field, including the Lines and RefundParts list
/// references.
/// </summary>
public sealed record Sale
{
    /// <summary>
    /// System.Text.Json binds this constructor by matching parameter names to property names, so a
    /// renamed parameter no longer reads its JSON field. An optional field left out of the JSON
    /// takes the default written here. That default equals the value the ignore rule drops, so a
    /// round trip keeps the value: an omitted StampDutyMinor comes back as 0, an omitted Mentions
    /// as null.
    /// </summary>
    public Sale(Guid Id, Guid DraftId, string Number, DateTimeOffset PostedAt, string CustomerName,
        string Status, IReadOnlyList<SaleLine> Lines, Totals Totals, Guid? CancellationId = null,
        string? CancellationReason = null,
        Guid? CustomerId = null,
        Guid? QuoteId = null,
        Guid? CustomerOrderId = null,
        Guid? CustomerDeliveryId = null,
        string? PricingMode = null,
        string? PaymentMethod = null,
        long StampDutyMinor = 0,
        string? SecondMethod = null,
        long SecondMinor = 0,
        long LoyaltyRedeemed = 0,
        long LoyaltyRedeemMinor = 0,
        long LoyaltyEarned = 0,
        long DepositMinor = 0,
        string? FiscalRegime = null,
        string? FiscalNote = null,
        // "france" (timbre 1,80 € unique récapitulatif) ou "af2026" (1 € par paiement partiel) —
        // fixé à l'encaissement, ne change pas au retour sous une autre règle (ARTICLE 294 A).
        string? StampScale = null,
        // Caisse sur laquelle l'encaissement est tiré – null pour les ventes sans caisse (e-commerce).
        string? Register = null,
        DateTimeOffset? CancelledAt = null,
        // Moyen global du plan de commande (celui des acomptes, en banque) – null hors plan.
        string? PlannedPayment = null,
        // Quote-part des 1,80 € de commande payée en espèces chez Fab. (part physique) – ventilée sur
        // les factures ; un dépliement en cours de route emporte son timbre hors facture.
        long PlannedStampMinor = 0,
        // Ventilation d'un retrait d'argent sur factures : une entrée par facture retirée — ses lignes
        // sont des inversées séparées, liées chacune par Reversal à sa propre facture.
        IReadOnlyList<RefundPart>? RefundParts = null,
        // L'avoir NF ("AV-…", EN16931 381 — 7311 G-1) qu'une facture portant AVOIR a émis pour
        // la part non prélevée sur les cartes prépayées amorcées par des lignes SF2.
        // Null tant qu'aucun avoir n'a été émis.
        string? VoucherNumber = null,
        long VoucherMinor = 0,
        // Reliquat des cartes de la vente au fil des POSTs de remboursement — la SF
        // d'une carte sans remboursement fait toujours foi. 0 = inconnu : l'origine fait foi.
        long VoucherLeftMinor = 0,
        // La commande fabricant ("CMD…", bon d'un acompte F9b) qu'une
        // livraison (MODE=1) déduit de sa facture — que son SF13 parte en 7220 ou en 7221.
        string? FabOrderNumber = null,
        // La quote-part de l'acompte qu'une facture du plan a prélevée — l'acompte vit
        // dans la commande client, ses 7006 n'étant pas appariés en compta.
        long AdvanceMinor = 0,
        // La ligne « Mentions de commande »/« Mentions de facture » du devis retrouvée
        // par le compte de travail (une ligne libre sur un remplacement).
        string? Mentions = null,
        // Le nombre de corrections (Rectify) — chaque MARQUEUR d'une facture V.
        int Corrections = 0,
        // La date d'édition de la dernière correction — le « comme corrigé le d/m/y », dans le
        // temps ; la facture, elle, se lit comme elle est maintenant.
        DateTimeOffset? CorrectedAt = null,
        // Les neuves ont saisi leur(s) N° de série au passage en caisse (mode 3 de la saisie,
        // les N° naissent à l'encaissement, pas à l'envoi en caisse) ; l'origine refuse alors
        // de les re-sélectionner.
        bool SerialsAtCheckout = false)
    {
        // Parameters share their names with the properties, so "this." is what sends each value to
        // the property rather than back to the parameter.
        this.Id = Id;
        this.DraftId = DraftId;
        this.Number = Number;
        this.PostedAt = PostedAt;
        this.CustomerName = CustomerName;
        this.Status = Status;
        this.Lines = Lines;
        this.Totals = Totals;
        this.CancellationId = CancellationId;
        this.CancellationReason = CancellationReason;
        this.CustomerId = CustomerId;
        this.QuoteId = QuoteId;
        this.CustomerOrderId = CustomerOrderId;
        this.CustomerDeliveryId = CustomerDeliveryId;
        this.PricingMode = PricingMode;
        this.PaymentMethod = PaymentMethod;
        this.StampDutyMinor = StampDutyMinor;
        this.SecondMethod = SecondMethod;
        this.SecondMinor = SecondMinor;
        this.LoyaltyRedeemed = LoyaltyRedeemed;
        this.LoyaltyRedeemMinor = LoyaltyRedeemMinor;
        this.LoyaltyEarned = LoyaltyEarned;
        this.DepositMinor = DepositMinor;
        this.FiscalRegime = FiscalRegime;
        this.FiscalNote = FiscalNote;
        this.StampScale = StampScale;
        this.Register = Register;
        this.CancelledAt = CancelledAt;
        this.PlannedPayment = PlannedPayment;
        this.PlannedStampMinor = PlannedStampMinor;
        this.RefundParts = RefundParts;
        this.VoucherNumber = VoucherNumber;
        this.VoucherMinor = VoucherMinor;
        this.VoucherLeftMinor = VoucherLeftMinor;
        this.FabOrderNumber = FabOrderNumber;
        this.AdvanceMinor = AdvanceMinor;
        this.Mentions = Mentions;
        this.Corrections = Corrections;
        this.CorrectedAt = CorrectedAt;
        this.SerialsAtCheckout = SerialsAtCheckout;
    }

    /// <summary>
    /// The properties from here to CustomerDeliveryId carry no ignore rule and are always written,
    /// even when null. Readers of older JSON can count on finding them.
    /// </summary>
    public Guid Id { get; init; }
    public Guid DraftId { get; init; }
    public string Number { get; init; }
    public DateTimeOffset PostedAt { get; init; }
    public string CustomerName { get; init; }
    public string Status { get; init; }
    /// <summary>
    /// The list is kept as passed and not copied. A caller that still holds a mutable list behind
    /// this interface can change the sale's lines after it is built.
    /// </summary>
    public IReadOnlyList<SaleLine> Lines { get; init; }
    public Totals Totals { get; init; }
    /// <summary>
    /// This is written as null while the sale is not cancelled, unlike CancelledAt, which is then
    /// left out of the JSON. A reader has to accept both the null and the missing field.
    /// </summary>
    public Guid? CancellationId { get; init; }
    public string? CancellationReason { get; init; }
    // Fiche client – null hors caisse ou s'il manque un en-tête.
    public Guid? CustomerId { get; init; }
    // L'emprunt aux 3 documents – null hors vente issue de devis/commande/livraison.
    public Guid? QuoteId { get; init; }
    /// <summary>
    /// Like QuoteId, this is null unless the sale came from that document, and it is always
    /// written.
    /// </summary>
    public Guid? CustomerOrderId { get; init; }
    public Guid? CustomerDeliveryId { get; init; }
    // Standard / Tiers Payant / Produit Énergétique – au moment de l'encaissement.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PricingMode { get; init; }
    // Moyen de paiement unique, enregistré au moment de l'encaissement.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PaymentMethod { get; init; }
    // Droits de timbre réglés à part, ligne spécifique sur l'incrément fiscal —
    // hors (sous) TotalAmount. 0 hors mode France.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long StampDutyMinor { get; init; }
    // Paiement mixte : le SECOND moyen de l'encaissement et la part portée dessus ; null/0 sur
    // un paiement unique. PaymentMethod/PaymentMethodCode ne nomment jamais que celui du principal.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SecondMethod { get; init; }
    /// <summary>
    /// WhenWritingDefault drops 0, so a single payment writes neither SecondMethod nor SecondMinor.
    /// A missing field reads back as 0.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long SecondMinor { get; init; }
    // Points Fidélité utilisés / montant de la remise accordée — remise implicite,
    // hors montant du paiement. 0 si le client n'a pas voulu les utiliser.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long LoyaltyRedeemed { get; init; }
    /// <summary>
    /// This is the money value of the points in LoyaltyRedeemed, in minor units. Both are omitted
    /// at 0, so "not redeemed" and "field missing" read the same.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long LoyaltyRedeemMinor { get; init; }
    // Points Fidélité gagnés avec cette vente (10 % du TTC initial du panier, règle actuelle) — journal
    // de points.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long LoyaltyEarned { get; init; }
    // Acompte encaissé sur une facture de plan d'échéancier, en deux temps : ticket
    // non-fiscal, ici, puis remise de l'espèce = autre entrée de caisse – somme des moyens sur le
    // ticket = TotalAmount + tout ça (ventilation tenu à part).
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long DepositMinor { get; init; }
    // Ravitaillement — copie au closing du devis après l'encaissement.
    // Pas d'encaissement source (commande livrée par simple signature) : fiscalité écrite à ISSUE, pas
    // découverte ici au closing.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FiscalRegime { get; init; }
    /// <summary>
    /// A free-text companion to FiscalRegime, left out of the JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FiscalNote { get; init; }
    // Bareme du timbre — fixé à l'encaissement, restitué à l'origin au
    // retour quel que soit le barème d'aujourd'hui : "france" timbre 1,80 € unique récapitulatif
    // (TotalAmount > 50 € ou un paiement en espèces, le timbre ≤ 25 € au mois civil précédent
    // EXONERE : ARTICLE 1635 Q Q via 7311 G-1), "af2026" : 1 € par paiement partiel bancaire
    // résiduel > 125 € (Code général des impôts art. 1635-3, via 7311 G-1); l'ancien timbre ≥ 51 €
    // (DGFiP 98) n'est plus perçu depuis le 2025-01-01 — les factures dessus le restent.
    // Point : le paiement reste le client ; le timbre se verse au crédit du GL.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StampScale { get; init; }
    // Caisse sur laquelle l'encaissement est tiré — porte aussi le montant déclaré aux Z :
    // cloture.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Register { get; init; }
    /// <summary>
    /// This is null while the sale stands and is then left out of the JSON. A value only means
    /// something alongside a cancellation.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? CancelledAt { get; init; }
    // MODE plan de commande : le moyen global retenu (acomptes = banque ; le Complement du Z
    // fait le reste) et la quote-part en espèces chez Fab. à déclarer au Z.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PlannedPayment { get; init; }
    // Quote-part des 1,80 € de commande payée en espèces chez Fab. (part physique) – ventilée sur
    // les factures ; un dépliement en cours de route emporte son timbre hors facture.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long PlannedStampMinor { get; init; }
    // Ventilation d'un retrait d'argent sur factures : une entrée par facture retirée — ses lignes
    // sont des inversées séparées, liées chacune par Reversal à sa propre facture.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<RefundPart>? RefundParts { get; init; }
    // L'avoir NF ("AV-…", EN16931 381 — 7311 G-1) qu'une facture portant AVOIR a émis pour
    // la part non prélevée sur les cartes prépayées amorcées par des lignes SF2.
    // Null tant qu'aucun avoir n'a été émis.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? VoucherNumber { get; init; }
    /// <summary>
    /// The amount in minor units of the credit note named by VoucherNumber, for example 1250 for
    /// 12,50 €. It is omitted at 0, the same as when no credit note was issued.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long VoucherMinor { get; init; }
    // Reliquat des cartes de la vente au fil des POSTs de remboursement — la SF
    // d'une carte sans remboursement fait toujours foi. 0 = inconnu : l'origine fait foi.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long VoucherLeftMinor { get; init; }
    // La commande fabricant ("CMD…", bon d'un acompte F9b) qu'une
    // livraison (MODE=1) déduit de sa facture — que son SF13 parte en 7220 ou en 7221.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FabOrderNumber { get; init; }
    // La quote-part de l'acompte qu'une facture du plan a prélevée — l'acompte vit
    // dans la commande client, ses 7006 n'étant pas appariés en compta.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public long AdvanceMinor { get; init; }
    // La ligne « Mentions de commande »/« Mentions de facture » du devis retrouvée
    // par le compte de travail (une ligne libre sur un remplacement).
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Mentions { get; init; }
    // Le nombre de corrections (Rectify) — chaque MARQUEUR d'une facture V.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Corrections { get; init; }
    // La date d'édition de la dernière correction — le « comme corrigé le d/m/y », dans le
    // temps ; la facture, elle, se lit comme elle est maintenant.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? CorrectedAt { get; init; }
    // Les neuves ont saisi leur(s) N° de série au passage en caisse (mode 3 de la saisie,
    // les N° naissent à l'encaissement, pas à l'envoi en caisse) ; l'origine refuse alors
    // de les re-sélectionner.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SerialsAtCheckout { get; init; }

    /// <summary>
    /// This is written by hand, because a record declared with a body gets no generated
    /// Deconstruct. The out order must match the constructor's parameter order, so that positional
    /// patterns and the constructor see the same shape. A 40-variable tuple pattern breaks at
    /// compile time whenever a field is added.
    /// </summary>
    public void Deconstruct(out Guid Id, out Guid DraftId, out string Number, out DateTimeOffset PostedAt,
        out string CustomerName, out string Status, out IReadOnlyList<SaleLine> Lines, out Totals Totals,
        out Guid? CancellationId, out string? CancellationReason, out Guid? CustomerId, out Guid? QuoteId,
        out Guid? CustomerOrderId, out Guid? CustomerDeliveryId, out string? PricingMode,
        out string? PaymentMethod, out long StampDutyMinor, out string? SecondMethod, out long SecondMinor,
        out long LoyaltyRedeemed, out long LoyaltyRedeemMinor, out long LoyaltyEarned, out long DepositMinor,
        out string? FiscalRegime, out string? FiscalNote, out string? StampScale, out string? Register,
        out DateTimeOffset? CancelledAt, out string? PlannedPayment, out long PlannedStampMinor,
        out IReadOnlyList<RefundPart>? RefundParts, out string? VoucherNumber, out long VoucherMinor,
        out long VoucherLeftMinor, out string? FabOrderNumber, out long AdvanceMinor, out string? Mentions,
        out int Corrections, out DateTimeOffset? CorrectedAt, out bool SerialsAtCheckout)
    {
        // A plain copy of each property, one for one. The lists go out as the same references and
        // are not cloned.
        Id = this.Id;
        DraftId = this.DraftId;
        Number = this.Number;
        PostedAt = this.PostedAt;
        CustomerName = this.CustomerName;
        Status = this.Status;
        Lines = this.Lines;
        Totals = this.Totals;
        CancellationId = this.CancellationId;
        CancellationReason = this.CancellationReason;
        CustomerId = this.CustomerId;
        QuoteId = this.QuoteId;
        CustomerOrderId = this.CustomerOrderId;
        CustomerDeliveryId = this.CustomerDeliveryId;
        PricingMode = this.PricingMode;
        PaymentMethod = this.PaymentMethod;
        StampDutyMinor = this.StampDutyMinor;
        SecondMethod = this.SecondMethod;
        SecondMinor = this.SecondMinor;
        LoyaltyRedeemed = this.LoyaltyRedeemed;
        LoyaltyRedeemMinor = this.LoyaltyRedeemMinor;
        LoyaltyEarned = this.LoyaltyEarned;
        DepositMinor = this.DepositMinor;
        FiscalRegime = this.FiscalRegime;
        FiscalNote = this.FiscalNote;
        StampScale = this.StampScale;
        Register = this.Register;
        CancelledAt = this.CancelledAt;
        PlannedPayment = this.PlannedPayment;
        PlannedStampMinor = this.PlannedStampMinor;
        RefundParts = this.RefundParts;
        VoucherNumber = this.VoucherNumber;
        VoucherMinor = this.VoucherMinor;
        VoucherLeftMinor = this.VoucherLeftMinor;
        FabOrderNumber = this.FabOrderNumber;
        AdvanceMinor = this.AdvanceMinor;
        Mentions = this.Mentions;
        Corrections = this.Corrections;
        CorrectedAt = this.CorrectedAt;
        // This must stay the last out, matching the last constructor parameter.
        SerialsAtCheckout = this.SerialsAtCheckout;
    }
}
