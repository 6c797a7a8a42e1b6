/*
 * Immutable records for treasury ledger entries and for the commands that add an operation, add a
 * transfer between two accounts, or cancel an entry with a reason.
 */
namespace Evsaria.Core;

/// <summary>
/// Record equality compares History by reference, so entries holding separate but equal lists are
/// unequal.
/// </summary>
public sealed record TreasuryEntry(
    Guid Id,
    Guid AccountId,
    DateOnly Date,
    string Kind,
    string Category,
    string Label,
    long AmountMinor,
    Guid? GroupId,
    string Status,
    DateTimeOffset CreatedAt,
    IReadOnlyList<HrEvent> History);

public sealed record AddTreasuryOperation(
    Guid Id,
    Guid AccountId,
    DateOnly Date,
    string Category,
    string Label,
    long AmountMinor);

public sealed record AddInternalTransfer(
    Guid Id,
    Guid FromAccountId,
    Guid ToAccountId,
    DateOnly Date,
    string Label,
    long AmountMinor);

public sealed record CancelTreasuryEntry(Guid Id, string Reason);
