/*
 * Stock override settings list product families and product ids under a version number and mode; a
 * change request carries the version it expects.
 */
namespace Evsaria.Core;

public sealed record StockOverrideSettings(
    int Version,
    IReadOnlyList<string> Families,
    IReadOnlyList<Guid> Products,
    string Mode = "Approval")
{
    /// <summary>
    /// Starting value: version 0, no families or products, Approval mode.
    /// </summary>
    public static readonly StockOverrideSettings Default = new(0, [], [], "Approval");
}

public sealed record ChangeStockOverrideSettings(
    int ExpectedVersion,
    IReadOnlyList<string> Families,
    IReadOnlyList<Guid> Products,
    string? Mode = null);
