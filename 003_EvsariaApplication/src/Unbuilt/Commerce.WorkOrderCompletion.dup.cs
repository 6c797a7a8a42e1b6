// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.WorkOrderCompletion.cs (built copy: Approvals in Commerce.StockApprovalTokens.cs):90
    private static readonly ConcurrentDictionary<string, (Guid, Guid, string, Guid, DateTimeOffset)> Approvals = new();
}
