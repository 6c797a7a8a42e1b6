namespace Evsaria.Core;

/// <summary>Demande de correction d'une facture.</summary>
public sealed record CorrectInvoice(
    Guid SaleId,
    int ExpectedCorrections,
    string Reason,
    DateOnly? Date = null,
    string? PaymentMode = null,
    string? Mentions = null,
    IReadOnlyList<CorrectInvoiceLine>? Lines = null,
    bool OverrideCreditLimit = false);

/// <summary>Ligne d'une facture corrigée.</summary>
public sealed record CorrectInvoiceLine(
    Guid ProductId,
    string? Name = null,
    string? Unit = null,
    long? PriceMinor = null,
    int? DiscountBps = null);
