using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Everything read from one transfer document between two shops: both shop and warehouse ids,
    /// the configuration version, and its links, expected models and cells.
    /// </summary>
    private sealed record HaTransferOrigin(
        Guid TransferDocumentId,
        string Code,
        DateOnly Date,
        Guid FromShopDocumentId,
        Guid ToShopDocumentId,
        string FromShopKey,
        string ToShopKey,
        Guid FromWarehouseId,
        Guid ToWarehouseId,
        int ConfigurationVersion,
        IReadOnlyList<HabillementStockLink> Links,
        IReadOnlyList<HaTransferExpectedModel> Models,
        IReadOnlyList<HaTransferCell> Cells);

    /// <summary>
    /// One sent quantity in a transfer, placed by line index, model, colour index and size, tied to
    /// one product.
    /// </summary>
    private sealed record HaTransferCell(
        int LineIndex,
        Guid ModelDocumentId,
        string ModelKey,
        int ColorIndex,
        string Size,
        Guid ProductId,
        int Sent);
}
