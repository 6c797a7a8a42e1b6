/*
 * Immutable record that pairs an account Id, a version and an action string with optional fields,
 * each of which defaults to null.
 */
namespace Evsaria.Core;

public sealed record ChangeTreasuryAccount(Guid Id, int ExpectedVersion, string Action,
    string? Code = null, string? Name = null, string? Kind = null, string? BankName = null,
    string? Rib = null, long? OpeningBalanceMinor = null, DateOnly? OpeningDate = null,
    string? Reason = null);
