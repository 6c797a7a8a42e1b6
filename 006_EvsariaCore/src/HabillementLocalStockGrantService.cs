/*
 * Declares the positional records for asking for a PIN-based local-stock grant and for the grant
 * itself.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Evsaria.Core;

internal sealed record IssueHabillementLocalStockPinGrant(
    Guid TargetCommandId,
    CheckoutHabillement Checkout,
    string ExpectedReviewSha256,
    string Pin);

/// <summary>
/// Mode is a plain string, and nothing here limits its values.
/// </summary>
internal sealed record HabillementLocalStockGrant(
    Guid Id,
    DateTimeOffset ExpiresAt,
    Guid ApproverId,
    string Mode,
    string ReviewSha256);
