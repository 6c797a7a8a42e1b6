/*
 * Declares immutable positional records for stock regularization decisions, stock PIN settings,
 * approval requests and tokens, and PIN-based user identity; as records, they compare by value.
 */
namespace Evsaria.Core;

public sealed record ResolveStockRegularization(Guid Id, int ExpectedVersion, string Decision, string? Note);

public sealed record SetStockPin(string Pin);
public sealed record StockApprovalRequest(string Fingerprint, string? Pin);
public sealed record StockApprovalToken(string Token, DateTimeOffset ExpiresAt, string Approver);
/// <summary>
/// A status built from only the first four values gets SaleMode "Forbid", with PerDossier and
/// Common both false.
/// </summary>
public sealed record StockPinStatus(bool Installed, bool Eligible, bool HasPin, DateTimeOffset? SetAt, string SaleMode = "Forbid", bool PerDossier = false, bool Common = false);

public sealed record PinIdentity(Guid UserId, string Username, string DisplayName, string Role, IReadOnlyList<string> Permissions);
public sealed record PinUser(Guid Id, string Name, string Role);
public sealed record PinRequest(string Pin);
