using System.Security.Cryptography;
using System.Text;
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

/// <summary>Counter keys (IUnitOfWork.NextDocCounterAsync) of supplier returns and of their lot allocations.</summary>
static class SequenceKinds
{
    public const string SupplierReturn = "supplier-return";
    public const string LotAllocationSupplierReturn = "lot-allocation:supplier-return";
}

/// <summary>What a document takes out of lots: its movement kind and the numbered record of its portions.</summary>
static class LotAllocationRules
{
    /// <summary>Kind of the lot movements of a supplier return (the one its cancellation puts back).</summary>
    public const string SupplierReturnKind = "SupplierReturn";

    /// <summary>Records the portions a document took out of its lots, numbered in the given sequence.</summary>
    public static async Task Retrieve(IUnitOfWork tx, Guid sourceId, string sequence, string kind,
        IReadOnlyList<RetentionPortion> portions, Guid userId, DateTimeOffset at, CancellationToken ct)
    {
        var number = await tx.NextDocCounterAsync(sequence, 0, ct);
        await tx.AddLotAllocationAsync(new LotAllocation(Guid.NewGuid(), sourceId, kind, number, userId, at, [.. portions]), ct);
    }

    /// <summary>The value under key, first added from make when missing.</summary>
    public static TValue GetOrAdd<TKey, TValue>(this Dictionary<TKey, TValue> map, TKey key, Func<TValue> make) where TKey : notnull
    {
        if (!map.TryGetValue(key, out var value)) map[key] = value = make();
        return value;
    }
}

public sealed partial class Commerce
{
    /// <summary>Removes the repeated lot movements of a supplier return (same lot and quantity), keeping one.</summary>
    private static Task DedupeSupplierReturnLotMovementsAsync(IUnitOfWork tx, Guid returnId, CancellationToken ct) =>
        tx.DedupeLotMovementsAsync(returnId, LotAllocationRules.SupplierReturnKind, ct);
}

/// <summary>Command ids derived from a command: the same command, purpose and id always give the same id.</summary>
static class CommandIds
{
    /// <summary>A name-based GUID (version 5 layout) from the SHA-256 of the command id, the purpose and the id.</summary>
    public static Guid Derive(Guid commandId, string purpose, Guid id)
    {
        var hash = SHA256.HashData([.. commandId.ToByteArray(), .. Encoding.UTF8.GetBytes(purpose), .. id.ToByteArray()]);
        hash[7] = (byte)((hash[7] & 0x0F) | 0x50);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        return new Guid(hash.AsSpan(0, 16));
    }
}
