using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>
/// The inventory postings of Commerce.ReceivePurchaseAsync, on the store's own stock: each line is a
/// stock movement of the product ("PurchaseReceipt"), and a line for a warehouse other than the main
/// one (WarehouseId set) also adds to that warehouse's quantity.
/// </summary>
static class PurchaseInventoryPostings
{
    /// <summary>The products by id, read in id order (locked rows stay in a stable order).</summary>
    public static async Task<Dictionary<Guid, Product>> ProductsAsync(this IUnitOfWork tx, IEnumerable<Guid> ids, bool locked, CancellationToken ct)
    {
        var products = new Dictionary<Guid, Product>();
        foreach (var id in ids.Distinct().Order())
            products[id] = await tx.ProductAsync(id, locked, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        return products;
    }

    /// <summary>Puts an inventory command's lines in stock, the command id as the movements' source.</summary>
    public static async Task AddInventoryAsync(this IUnitOfWork tx, InventoryCommand command, CancellationToken ct)
    {
        foreach (var line in command.Lines)
            await MoveAsync(tx, line.ProductId, line.WarehouseId, command.Id, Kind(line.DocumentType), line.QuantityMilli, command.At, ct);
    }

    /// <summary>
    /// Posts a document's lines in stock, the document as the movements' source, and returns them as
    /// receipt lines; null when there is no line to post. A replay of the same command never gets here
    /// (Commerce.ExecuteAsync answers it from its stored result).
    /// </summary>
    public static async Task<InventoryPosting?> PostAsync(this string origin, PostInventory posting, IUnitOfWork tx, CancellationToken ct)
    {
        if (posting.Lines.Count == 0) return null;
        var lines = new List<ReceiptLine>();
        foreach (var line in posting.Lines)
        {
            await MoveAsync(tx, line.ProductId, line.WarehouseId, posting.DocumentId, Kind(posting.DocumentType), line.QuantityMilli, null, ct);
            lines.Add(new ReceiptLine(line.ProductId, line.QuantityMilli, 0));
        }
        return new InventoryPosting(posting.DocumentId, lines);
    }

    static string Kind(DocumentType type) => type == DocumentType.PurchaseOrder ? "PurchaseReceipt" : type.ToString();

    static async Task MoveAsync(IUnitOfWork tx, Guid productId, Guid warehouseId, Guid sourceId, string kind, long quantityMilli, DateTimeOffset? at, CancellationToken ct)
    {
        await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), productId, sourceId, kind, quantityMilli, at ?? tx.Now), ct);
        if (warehouseId != Guid.Empty)
            await tx.SetWarehouseQuantityAsync(warehouseId, productId, checked(await tx.WarehouseQuantityAsync(warehouseId, productId, ct) + quantityMilli), ct);
    }
}
