/*
 * Wraps a read-only list of planned ticket stamps in one record.
 */
namespace Evsaria.Application;

public sealed partial class Commerce
{

    private sealed record PlannedStamps(
        IReadOnlyList<PlannedTicketStamp> Items);
}
