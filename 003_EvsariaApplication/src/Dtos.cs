namespace Evsaria.Application;

// ── Master-data batch ───────────────────────────────────────────────────

/// <summary>One create/update/delete op inside a batch.</summary>
public sealed record TdOp(string Kind, Guid Id, int Version,
                          System.Text.Json.JsonElement? Data = null, bool Delete = false);

/// <summary>A batch of <see cref="TdOp"/>s, with import and dry-run flags.</summary>
public sealed record TdBatch(IReadOnlyList<TdOp> Ops, bool Import = false, bool DryRun = false);

// ── Dispense ────────────────────────────────────────────────────────────

/// <summary>One dispense line: a medication Id and the quantity to issue.</summary>
public sealed record SaDispLine(string Med, int Qty);

/// <summary>An explicit lot fulfilment.</summary>
public sealed record SaDispLot(string Id, int Take);

/// <summary>Claim-on-dispense against the referencing organization.</summary>
public sealed record SaDispClaim(string Org, decimal Rate, decimal Total,
                                 string? Chifa = null, string? Patient = null, string? Ar = null);

/// <summary>A dispense request: patient, lines, optional lots and claim.</summary>
public sealed record SaDispense(string Patient, IReadOnlyList<SaDispLine> Lines,
                                string? Sale = null, string? Ar = null, string? IdNo = null,
                                bool Chifa = false, string? Presc = null, string? RxDate = null,
                                IReadOnlyList<SaDispLot>? Lots = null,
                                SaDispClaim? Claim = null, bool DryRun = false);

// ── Requests and views the server hands to Commerce (read off their use in Commerce) ──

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
