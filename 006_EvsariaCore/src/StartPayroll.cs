namespace Evsaria.Core;

/// <summary>Opens a pay run for a month.</summary>
public sealed record StartPayroll(Guid Id, int Year, int Month);
