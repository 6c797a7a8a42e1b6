using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>
/// Demande de preview d'un retour sur bon d'achat.
/// </summary>
public sealed record BoReturnPreviewRequest(
    Guid SaleId,
    IReadOnlyList<DeliveryQuantity> Lines,
    string Mode,
    bool Restock,
    string? Method = null,
    ReturnIdentification? Identification = null);

/// <summary>
/// Preview pure d'un retour sur bon d'achat.
/// </summary>
public sealed record BoReturnPreview(
    long CreditMinor,
    long RefundMinor,
    long StampAdjustmentMinor,
    long ToGiveMinor,
    RefundBalanceExpectation Balance,
    IReadOnlyList<ReturnProductIdentity> ReturnIdentities,
    bool IdentificationComplete)
{
    /// <summary>
    /// Always 1 for every instance. Being a computed property rather than a positional parameter,
    /// it is not set by the constructor, not returned by Deconstruct, and not compared by record
    /// equality.
    /// </summary>
    public int IdentifiedReturnsVersion => 1;
}
