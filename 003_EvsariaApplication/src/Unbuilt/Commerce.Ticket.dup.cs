// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.Ticket.cs (built copy: StampAdjustmentPlan in Commerce.RecapChainRecords.cs):5
    /// <summary>
    /// Pairs a base delta with an amount and a version string for one ticket stamp adjustment.
    /// </summary>
    private sealed record StampAdjustmentPlan(
        long BaseDelta,
        long Amount,
        string Version);
}
