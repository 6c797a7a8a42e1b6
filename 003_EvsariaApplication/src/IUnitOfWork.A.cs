using Evsaria.Core;

namespace Evsaria.Application;

// Members of Commerce.0-49 that PgUnit adds (005_EvsariaPostgres/src/PgUnit.Gaps.A.cs).
public partial interface IUnitOfWork
{
    // Back-office stock screen (Commerce.PcImportCores/8): every product with its stock, reorder rule and lot flag.
    Task<IReadOnlyList<BoStockProduct>> BoStockProductsAsync(CancellationToken ct);
    // Stock movements since a date, newest first, at most limit (Truncated when more exist).
    Task<(IReadOnlyList<BoMovement> Movements, bool Truncated)> BoMovementsAsync(DateTimeOffset from, Guid? productId, int limit, CancellationToken ct);
    // Back-office catalogue (Commerce.BoClientsPricing/11): undeleted products with stock, barcode and cost.
    Task<IReadOnlyList<BoCatalogItem>> BoCatalogAsync(CancellationToken ct);
    // One page of the catalogue, the count before paging and, when asked, the families.
    Task<(IReadOnlyList<BoCatalogItem> Rows, long Total, IReadOnlyList<string>? Families)> BoCatalogSearchAsync(string search, string family, int offset, int limit, bool withFamilies, CancellationToken ct);
    // Clients' first and last posted sale (Commerce.BoClientsPricing).
    Task<IReadOnlyDictionary<Guid, DateTimeOffset>> BoFirstSalesAsync(CancellationToken ct);
    Task<IReadOnlyDictionary<Guid, DateTimeOffset>> BoLastSalesAsync(CancellationToken ct);
    // Client payments since a date, with the sale they settle.
    Task<IReadOnlyList<BoCustomerPayment>> BoCustomerPaymentsAsync(DateTimeOffset from, CancellationToken ct);
}

// Family registry moves (Commerce.FabOrderPayments's ChangeFamilyAsync), as PgUnit.FamiliesAndFiscal writes them.
public partial interface IUnitOfWork
{
    Task<(long changed, long archived)> MoveFamilyAsync(string fromKey, string toLabel, CancellationToken ct);
    Task UnregisterFamilyAsync(string key, CancellationToken ct);
}

// Fiscal numbering (Commerce.DocumentNumbering): reserves an invoice/credit-note number; false when it is already taken.
public partial interface IUnitOfWork
{
    Task<bool> ClaimFiscalNumberAsync(string kind, string number, CancellationToken ct);
}

// Commerce.TicketStampControls: the last purchase receipt of a product (when, and the VAT rate its line carried if any);
// the hash of a document in the fiscal chain (null outside the chain).
public partial interface IUnitOfWork
{
    Task<(DateTimeOffset At, int? TaxBps)?> LastReceiptOfAsync(Guid productId, CancellationToken ct);
    Task<string?> FiscalFingerprintAsync(Guid docId, CancellationToken ct);
}

// Commerce.FiscalAlerts's fiscal controls: the fiscal events of one code since a date, newest first, at most limit (PgUnit.FiscalControlsAndDocs).
public partial interface IUnitOfWork
{
    Task<IReadOnlyList<FiscalEvent>> FiscalEventsAsync(string code, DateTimeOffset from, int limit, CancellationToken ct);
}

// Commerce.FiscalAlerts's fiscal controls: the invoice corrections since a date, newest first (PgUnit.CorrectionsAndLots).
public partial interface IUnitOfWork
{
    Task<IReadOnlyList<SaleCorrection>> SaleCorrectionListAsync(DateTimeOffset from, int max, CancellationToken ct);
}
