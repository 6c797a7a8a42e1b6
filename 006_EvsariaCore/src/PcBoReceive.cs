/*
 * Read-only back-office records: a stock article's sheet, a supplier with purchase, due and
 * open-order figures, and a purchase order with received quantities keyed by id.
 */
namespace Evsaria.Core;

// Fiche BO — vue lecture d'un article.
public sealed record BoStockProduct(Guid Id, string Reference, string Name, string NameAr, string Family, string Unit,
    long StockMilli, long? MinMilli, long? TargetMilli, long CostMinor, int TaxBps, Guid? SupplierId,
    long PackMilli, bool Lots, string? Location, int Version);

public sealed record BoSupplier(Supplier Supplier, long Purchases90Minor, long DueMinor, int OpenOrders);

public sealed record BoOrder(PurchaseOrder Order, IReadOnlyDictionary<Guid, long> ReceivedMilli);
