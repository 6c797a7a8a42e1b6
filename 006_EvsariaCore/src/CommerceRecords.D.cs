namespace Evsaria.Core;

// Requests and views that Commerce (003) takes or returns and the server (001) passes on: named in
// their callers, declared nowhere. Members read off their use in Commerce.

/// <summary>Preview of the next sales document (delivery or invoice) from an order, or from one of its deliveries.</summary>
public sealed record SalesContinuationPreviewRequest(string Kind, Guid? OrderId = null, Guid? DeliveryId = null,
    int? ExpectedVersion = null, IReadOnlyList<DeliveryQuantity>? Lines = null);

/// <summary>The priced lines and totals that the continuation would issue, at the order's version.</summary>
public sealed record SalesContinuationPreview(Guid OrderId, int Version, string PricingMode, IReadOnlyList<SaleLine> Lines, Totals Totals);

/// <summary>Restores or deletes one entry of the bin.</summary>
public sealed record CorbeilleAction(Guid Id);

/// <summary>Everything the fresh-produce screen loads in one call (lots, waste, supplier returns).</summary>
public sealed record SupFraisData(bool Installed, DateOnly Today, IReadOnlyList<SupProduct> Products,
    IReadOnlyList<SupSupplier> Suppliers, IReadOnlyList<FreshLot> Lots, IReadOnlyList<FreshWaste> Waste,
    IReadOnlyList<FreshReturn> Returns, bool Costs);

/// <summary>Receives a lot of a fresh product; the client's Id becomes the lot id.</summary>
public sealed record ReceiveFreshLot(Guid Id, Guid ProductId, string? Number, DateOnly ExpiryDate, DateOnly ReceivedOn,
    long QuantityMilli, int MarkdownPct = 0);

/// <summary>Deletes one photo of a made-to-order job.</summary>
public sealed record DeleteFabPhoto(Guid OrderId, Guid PhotoId);

/// <summary>Crée (Id absent du registre) ou modifie un ouvrier.</summary>
public sealed record SaveFabWorker(Guid Id, int ExpectedVersion, string Name, string Phone, string Rhythm,
    bool Active = true, string? Note = null);

/// <summary>Reçu d’un paiement d’ouvrier : le paiement, le téléphone, les tâches réglées, le numéro lié
/// (règlement annulé ou annulation) et le nom de l’ouvrière (de sa fiche).</summary>
public sealed record FabWorkerReceipt(FabWorkerPayment Payment, string Phone, IReadOnlyList<FabWorkerLine> Lines, string? Related, string WorkerName);

/// <summary>Bilan des ouvriers sur une période : par ouvrier, travaux comptés et payés (montants mineurs).</summary>
public sealed record FabWorkersStats(DateOnly From, DateOnly To, IReadOnlyList<FabWorkerStatsRow> Workers,
    long EarnedMinor, long PaidMinor, bool Truncated = false);

/// <summary>Une ligne du bilan : l’ouvrier, ses travaux non annulés et ce qui lui a été versé sur la période.</summary>
public sealed record FabWorkerStatsRow(Guid WorkerId, string Name, bool Active, int Jobs, long EarnedMinor, long PaidMinor);
