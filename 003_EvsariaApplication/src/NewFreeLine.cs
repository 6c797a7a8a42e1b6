namespace Evsaria.Application;

/// <summary>
/// A line drafted on an invoice with no catalogue reference.
/// </summary>
public sealed record NewFreeLine(string Name, string? Unit, long PriceMinor, int TaxBps);
