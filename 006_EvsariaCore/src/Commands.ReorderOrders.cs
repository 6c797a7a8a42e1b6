/*
 * Immutable records for a batch reorder command: each input pairs an order id and a supplier id
 * with purchase order lines, and the result pairs an id with purchase orders.
 */
namespace Evsaria.Core;

public sealed record ReorderOrderInput(
    Guid OrderId,
    Guid SupplierId,
    IReadOnlyList<NewPurchaseOrderLine> Lines);

public sealed record CreateReorderOrders(Guid Id, IReadOnlyList<ReorderOrderInput> Orders);

public sealed record ReorderOrdersResult(Guid Id, IReadOnlyList<PurchaseOrder> Orders);
