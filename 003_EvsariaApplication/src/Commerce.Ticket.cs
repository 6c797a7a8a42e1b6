namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Pairs a base delta with an amount and a version string for one ticket stamp adjustment.
    /// </summary>
    private sealed record StampAdjustmentPlan(
        long BaseDelta,
        long Amount,
        string Version);

    private sealed record PlannedStamps(
        IReadOnlyList<PlannedTicketStamp> Items);
}
