/*
 * Immutable records carry a stock receipt request for an order document, its result, and per
 * model, color index and size lines and product cells; they hold data only.
 */
namespace Evsaria.Core;

internal sealed record ReceiveHabillementStock(
    Guid OrderDocumentId,
    int ExpectedOrderVersion,
    int ExpectedConfigurationVersion,
    IReadOnlyList<HaReceiptExpectedModel> Models);

internal sealed record HaReceiptModelResult(Guid DocumentId, int Version);

internal sealed record HabillementReceiptResult(
    Guid OrderDocumentId,
    int OrderVersion,
    StockDocument StockDocument,
    IReadOnlyList<HaReceiptModelResult> Models)
{
    /// <summary>
    /// Kind and ReceivedOrderSha256 stay null unless an object initializer sets them, while
    /// WarehouseCode and LinkIds start as empty values instead.
    /// </summary>
    public string Kind { get; init; } = null!;
    public int LedgerVersion { get; init; }
    public int CycleNumber { get; init; }
    public string ReceivedOrderSha256 { get; init; } = null!;
    public Guid WarehouseId { get; init; }
    public string WarehouseCode { get; init; } = "";
    public int ConfigurationVersion { get; init; }
    public IReadOnlyList<Guid> LinkIds { get; init; } = Array.Empty<Guid>();
}
internal sealed record HaReceiptLine(
    string ModelKey,
    int ColorIndex,
    string Size,
    int Quantity);
/// <summary>
/// A cell ties one model, color index and size to a product id, where a line holds a quantity.
/// </summary>
internal sealed record HaReceiptCell(
    string ModelKey,
    int ColorIndex,
    string Size,
    Guid ProductId);
