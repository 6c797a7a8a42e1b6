/*
 * Immutable record of a treasury account's details, its active flag, its creation time and a
 * read-only list of HrEvent entries.
 */
using System.Collections.Generic;

namespace Evsaria.Core;

/// <summary>
/// Generated record equality compares History through the list's own Equals, which for common list
/// types means by reference, so equal entries held in separate lists do not make two records equal.
/// </summary>
public sealed record TreasuryAccount(Guid Id, int Version, string Code, string Name, string Kind,
    string BankName, string Rib, long OpeningBalanceMinor, DateOnly OpeningDate, bool Active,
    DateTimeOffset CreatedAt, IReadOnlyList<HrEvent> History);
