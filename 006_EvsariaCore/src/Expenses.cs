/*
 * Expense values and audit events, each with an action, user, time, optional reason and optional
 * before/after values.
 */
namespace Evsaria.Core;

public sealed record ExpenseValues(
    string Description,
    string Category,
    long AmountMinor);

public sealed record ExpenseEvent(
    string Action,
    Guid UserId,
    DateTimeOffset At,
    string? Reason,
    ExpenseValues? Before = null,
    ExpenseValues? After = null);
