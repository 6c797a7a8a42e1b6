/*
 * Declares immutable records for checking local stock on a habillement checkout: per-product
 * quantity lines, a review snapshot holding a SHA-256 string, and two request shapes.
 */
using System.Text.Json;

namespace Evsaria.Core;

/// <summary>
/// LineId defaults to Guid.Empty and ApprovalRequired to false when omitted.
/// </summary>
internal sealed record HaLocalStockLine(
    Guid ProductId,
    int ProductVersion,
    long StockRevision,
    long TotalMilli,
    long SecondaryMilli,
    long HaveMilli,
    long NeedMilli,
    long MissingMilli,
    bool Free,
    Guid LineId = default,
    bool ApprovalRequired = false);

internal sealed record HabillementLocalStockReview(
    Guid TenantId,
    Guid SiteId,
    string Dossier,
    Guid CashierId,
    Guid TargetCommandId,
    Guid ShopDocumentId,
    Guid WarehouseId,
    int ConfigurationVersion,
    Guid DraftId,
    int DraftVersion,
    int OverrideSettingsVersion,
    string OverrideMode,
    IReadOnlyList<HaLocalStockLine> Lines,
    string Sha256);

internal sealed record ReviewHabillementLocalStock(Guid TargetCommandId, CheckoutHabillement Checkout);

/// <summary>
/// Carries the same target command and checkout as the review request, plus an expected review
/// hash.
/// </summary>
internal sealed record IssueHabillementLocalStockGrant(
    Guid CashierId,
    Guid TargetCommandId,
    CheckoutHabillement Checkout,
    string ExpectedReviewSha256);
