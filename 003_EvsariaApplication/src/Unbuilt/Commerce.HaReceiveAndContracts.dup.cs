// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.HaReceiveAndContracts.cs (built copy: HaTransferOperation in Commerce.TransferImportRecords.cs):11
    private sealed record HaTransferOperation(
        string Status,
        JsonObject Node,
        IReadOnlyList<HaTransferLineResult> Lines,
        string Kind,
        Guid? FromWarehouseId,
        Guid? ToWarehouseId,
        Guid? ActorEmployeeId,
        string? Incident);
}
