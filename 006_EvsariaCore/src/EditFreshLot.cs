namespace Evsaria.Core;

/// <summary>
/// Apply an edit (date and/or markdown) to a lot at its current version.
/// </summary>
public sealed record EditFreshLot(Guid Id, int ExpectedVersion, string Number, DateOnly ExpiryDate, int MarkdownPct);
