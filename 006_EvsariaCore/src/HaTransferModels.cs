/*
 * Describes the outcome of a transfer between warehouses. The positional record carries ids,
 * versions, status, lines and the resulting warehouse and stock documents, and init-only
 * properties add metadata. A static class fixes the transit warehouse's code and id, plus two
 * numeric limits.
 */
namespace Evsaria.Core;


internal sealed record HabillementTransferResult(
    Guid TransferDocumentId,
    int TransferVersion,
    int LedgerVersion,
    string Status,
    bool Closed,
    Guid FromWarehouseId,
    Guid ToWarehouseId,
    Guid TransitWarehouseId,
    IReadOnlyList<HaTransferLineResult> Lines,
    WarehouseDocument WarehouseDocument,
    StockDocument StockDocument)
{
    public string Kind { get; init; } = "ha.transfer.v1";
    /// <summary>
    /// Action and both hash strings default to empty rather than null when an initializer leaves
    /// them unset.
    /// </summary>
    public string Action { get; init; } = "";
    public string TransferSha256 { get; init; } = "";
    public string OriginSha256 { get; init; } = "";
    public DateTimeOffset At { get; init; }
    public Guid By { get; init; }
    public Guid DeviceId { get; init; }
}

internal static class HabillementTransferTransit
{
    internal const string WarehouseCode = "HA_TRANSIT";
    internal static readonly Guid WarehouseId = Guid.Parse("e27317ab-1e84-4b59-aed8-b9f8b74cb971");
    internal const int MaxLines = 100;
    internal const int MaxEvents = 1000;
}
