namespace Evsaria.Core;

/// <summary>Snapshot served to the stock screen: suppliers, orders, purchase drafts,
/// receipts and products.</summary>
/// <param name="LotsReady"><see langword="false"/> when the stock figures are not
/// lot-derived; the product list still stands.</param>
public sealed record BoStockData(bool Installed,
    IReadOnlyList<BoSupplier> Suppliers, IReadOnlyList<BoOrder> Orders,
    IReadOnlyList<BoPurchaseDraft> Drafts, IReadOnlyList<BoReceipt> Receipts,
    IReadOnlyList<BoStockProduct> Products, bool LotsReady);
