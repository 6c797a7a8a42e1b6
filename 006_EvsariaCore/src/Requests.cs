using System;
using System.Collections.Generic;

namespace Evsaria.Core;

/// <summary>One line of an account's transaction history, tagged with what produced it.</summary>
public sealed record JournalLine(
    string      Key,
    DateOnly    Date,
    DateTimeOffset At,
    string      Source,
    string?     Method,
    string      Label,
    long        AmountMinor,
    Guid?       AccountId,         // the account this line runs through, when known
    Guid?       ReconciliationId);

/// <summary>An account's history over a period, with the running balance at each end.</summary>
public sealed record AccountJournal(
    TreasuryAccount              Account,
    DateOnly                     From,
    DateOnly                     To,
    long                         BalanceBeforeMinor,
    IReadOnlyList<JournalLine>   Lines,
    long                         BalanceAfterMinor,
    bool                         Truncated);

/// <summary>One reconciled period of one account, as closed.</summary>
public sealed record Reconciliation(
    Guid                  Id,
    string                Number,
    Guid                  AccountId,
    DateOnly              StatementDate,
    long                  StatementBalanceMinor,
    long                  PreviousBalanceMinor,
    IReadOnlyList<string> ClearedKeys,
    long                  ClearedTotalMinor,
    Guid                  ClosedBy,
    DateTimeOffset        ClosedAt);

/// <summary>
/// Request to close one reconciliation period for one account. Keys name the journal lines to mark
/// cleared, matching JournalLine.Key and Reconciliation.ClearedKeys. Unlike Reconciliation, it
/// carries no number, previous balance, cleared total, closer or close time, so those are filled in
/// outside this record. Keys is a read-only list, so an empty list or duplicate keys are not ruled
/// out here.
/// </summary>
public sealed record CloseReconciliation(
    Guid                  Id,
    Guid                  AccountId,
    DateOnly              StatementDate,
    long                  StatementBalanceMinor,
    IReadOnlyList<string> Keys);
