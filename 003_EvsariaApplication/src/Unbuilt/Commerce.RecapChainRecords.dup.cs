// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.RecapChainRecords.cs (built copy: ChainGraph in Commerce.HaExpectedStock.cs):9
    private sealed partial record ChainGraph(string Kind, Guid SourceId, Quote? Quote, CustomerOrder? Order, CustomerDelivery[] Deliveries, Sale[] Invoices, string Snapshot);
}
