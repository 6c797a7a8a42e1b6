// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.HabillementTransfer.cs (built copy: HaTransferOrigin in Commerce.HaTransferRecords.cs):7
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
}
