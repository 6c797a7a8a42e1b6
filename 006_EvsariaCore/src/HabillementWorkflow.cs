/*
 * Declares the inputs for a habillement checkout, for resolving a local-stock regularization, and
 * for a local-stock proof.
 */
namespace Evsaria.Core;

/// <summary>
/// GrantId defaults to null, so a checkout may be sent without a grant.
/// </summary>
internal sealed record CheckoutHabillementV2(
    CheckoutHabillement Checkout,
    string ExpectedReviewSha256,
    Guid? GrantId = null);

internal sealed record ResolveHabillementLocalStockRegularization(
    Guid SaleId,
    int ExpectedLedgerVersion,
    int ExpectedLocalLedgerVersion,
    Guid RegularizationId,
    int ExpectedRegularizationVersion,
    HaLocalStockDecision Decision,
    string? Note = null);

/// <summary>
/// TransitionSha256 is optional, so a proof may carry only its origin hash.
/// </summary>
internal sealed record HaLocalStockProof(
    int ProtocolVersion,
    string OriginSha256,
    string? TransitionSha256 = null);
