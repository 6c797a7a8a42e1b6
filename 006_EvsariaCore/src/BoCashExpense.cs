namespace Evsaria.Core;

/// <summary>
/// One expense note. <c>FromCash</c> is false for an expense paid somewhere other than the till.
/// </summary>
public sealed record BoCashExpense(
    Guid Id, string Category, string Description,
    long AmountMinor, DateOnly Day, string? Piece = null, Guid? PaidBy = null,
    bool FromCash = true);
