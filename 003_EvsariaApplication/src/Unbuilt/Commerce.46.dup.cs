// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from dead code: nothing calls it; needs names that exist nowhere (see 003-left-out.md):84
    public Task<CustomerOrder> EditCustomerOrderAsync(Scope scope, Guid commandId, EditCustomerOrder request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.CustomerOrdersWrite, commandId, "customer.order.edited", request, async tx =>
        {
            // Opening with the expected version stops the edit from overwriting changes made since
            // the client loaded the order.
            CustomerOrder order = await OpenOrderAsync(tx, request.Id, request.ExpectedVersion, ct);
            (Customer customer, List<CustomerOrderLine> lines) = await BuildCustomerOrderLinesAsync(tx,
                new NewCustomerOrder(order.Id, order.CustomerId, request.Lines, null), custom: false, ct);
            // The version goes up by one and the update is conditioned on the old one, so two
            // concurrent edits cannot both succeed.
            CustomerOrder next = order with { Lines = lines, Version = order.Version + 1 };
            await tx.UpdateCustomerOrderAsync(next, order.Version, ct);
            return (next, next.Id);
        }, ct);

}
