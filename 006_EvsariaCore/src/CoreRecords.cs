using System.Text.Json;

namespace Evsaria.Core;

/// <summary>
/// An article of the catalogue. Money in minor units, tax in basis points; the optional tail follows
/// <see cref="ProductView"/> one for one (with the photo itself), then <see cref="AllowSale"/> for support products.
/// </summary>
public sealed record Product(
    Guid Id, string Reference, string Name, string Unit, bool TrackStock, long PriceMinor, long CostMinor, int TaxBps,
    int Version, IReadOnlyList<Identifier> Identifiers,
    ProductClassification? Classification = null,
    IReadOnlyList<ProductTariff>? Tariffs = null,
    ProductPhoto? Photo = null,
    bool Archived = false,
    IReadOnlyList<ProductPackaging>? Packagings = null,
    IReadOnlyList<PriceBreak>? PriceBreaks = null,
    string? TaxCode = null,
    string? TaxRef = null,
    string? FiscalNature = null,
    bool AllowSale = false)
{
    /// <summary>Where the article comes from (<see cref="ProductSource"/>); left out of the JSON when Local.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public ProductSource Source { get; init; }
}

/// <summary>A receipt of a made-to-order job: deposit, balance, refund, reversal or cancel (negative).</summary>
public sealed record FabPayment(
    Guid Id, Guid OrderId, string Number, DateTimeOffset At, long AmountMinor, string Method, string Kind,
    Guid By, string ByName, string? Reference, Guid? AccountId, Guid? ReversalOf, string? Note,
    bool InDrawer, bool Card);

/// <summary>Journal line of a made-to-order job's steps ("done", "back", "added").</summary>
public sealed record FabStepLog(
    Guid Id, Guid OrderId, DateTimeOffset At, Guid By, string ByName, string StepKey, string StepLabel, string Action,
    string? Worker, string? Note, Guid? ApprovedBy, Guid? WorkerId);

/// <summary>A money movement to a piece-rate worker: advance, settlement, their reversals.</summary>
public sealed record FabWorkerPayment(
    Guid Id, Guid WorkerId, string Number, DateTimeOffset At, DateOnly Day, string Kind, long AmountMinor,
    string Method, Guid? AccountId, Guid? ReversalOf, Guid By, string ByName, string? Note = null,
    bool InDrawer = false, DateOnly? From = null, DateOnly? To = null);

/// <summary>Module settings: the activity preset, enabled modules, muted features, the level ceiling and trades.</summary>
public sealed record ModuleSettings(
    int Version, string Activity, IReadOnlyList<string> Enabled, DateTimeOffset? UpdatedAt, Guid? UpdatedBy,
    IReadOnlyList<string> Off, int Level, IReadOnlyList<string>? Trades);

/// <summary>One module of the catalogue (<see cref="Modules.All"/>).</summary>
public sealed record ModuleInfo(
    string Key, string Label, string Description, string Group, bool Ready, bool Licensed, string? LabelAr, string Space);

/// <summary>An activity profile: modules checked at creation, the essential ones, and the optional ones left off.</summary>
public sealed record ActivityPreset(
    string Key, string Label, string Description, IReadOnlyList<string> Modules, IReadOnlyList<string>? Essential,
    IReadOnlyList<string>? Optional);

/// <summary>A draft sent to the bin (30 days), as the client puts it.</summary>
public sealed record CorbeillePut(
    Guid Id, string Space, string Type, string? Label, string? Tiers, long TotalMinor, int Lines, JsonElement Data,
    Guid? PurchaseDraftId = null, int? PurchaseDraftVersion = null);

/// <summary>A draft in the bin.</summary>
public sealed record CorbeilleEntry(
    Guid Id, string Space, string Type, string Label, string? Tiers, long TotalMinor, int Lines,
    DateTimeOffset DeletedAt, Guid DeletedBy, string? DeletedByName, JsonElement Data, Guid? PurchaseDraftId);

/// <summary>A purchase voucher (bon d'achat) with its derived balance ("ouvert", "utilise", "annule").</summary>
public sealed record VoucherView(
    string? Number, Guid CreditId, Guid SaleId, string? SaleNumber, Guid? CustomerId, string? CustomerName,
    long TotalMinor, long BalanceMinor, long UsedMinor, string Status, DateTimeOffset At);

/// <summary>Settling a supplier invoice.</summary>
public sealed record PaySupplierInvoice(Guid Id, Guid InvoiceId, long AmountMinor, string Method, string? Reference = null);

/// <summary>A payment of a supplier invoice; a reversal carries the cancel record and the payment it reverses. An unset
/// cancel record is left out of the stored JSON, as on the other cancellable documents (MarkCancelledAsync).</summary>
public sealed record SupplierPayment(
    Guid Id, Guid SupplierId, Guid InvoiceId, DateTimeOffset At, long AmountMinor, string Method, string? Reference,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] DocCancel? Cancel = null, Guid? ReversalOf = null);

/// <summary>Direction of a stock movement.</summary>
public enum StockDirection { Receipt, Issue }

/// <summary>The quantity taken from one lot.</summary>
public sealed record LotTake(Guid LotId, long QuantityMilli);

/// <summary>An entered line of a supplier invoice.</summary>
public sealed record InvoiceInputLine(Guid ProductId, long QuantityMilli, long UnitCostMinor, int TaxBps);

/// <summary>A line of a fresh-goods return slip.</summary>
public sealed record FreshReturnLine(Guid ProductId, long QuantityMilli);

/// <summary>A fresh-goods return slip to a supplier: attente → repris → avoir.</summary>
public sealed record FreshReturn(
    Guid Id, string Number, int Version, DateOnly Date, Guid SupplierId, string Status,
    IReadOnlyList<FreshReturnLine> Lines, long ValueMinor, long? CreditMinor = null, string? Driver = null,
    string? Note = null);

/// <summary>What a sales-chain correction keeps of one delivery.</summary>
public sealed record ChainDeliveryPlan(Guid SourceId, string Number, IReadOnlyList<DeliveryQuantity> Lines);

/// <summary>How one document of a sales chain changes: totals before and after, and where its payments go.</summary>
public sealed record ChainDocumentChange(
    string Kind, Guid Id, string Number, long BeforeMinor, long AfterMinor, long PaidMinor, long ReallocatedMinor,
    long CreditMinor);

/// <summary>A recap invoice of an earlier cash day touched by a chain correction.</summary>
public sealed record ChainRecapPeriod(Guid SaleId, string Number, DateOnly Day, long TotalMinor);

public enum HaTransferGapDecision { EnAttente, Retour }

public enum HaTransferGapReason { Disparu, Casse, Comptage, Preparation }

public enum HaLocalStockDecision { KeepReception, Keep, Close }

/// <summary>A checkout result that carries a platform-specific payload.</summary>
public interface IHabillementPosNativeResult
{
    object NativeObject { get; }
}

/// <summary>Work-order states (strings, stored as such).</summary>
public static class WorkOrderStatus
{
    public const string Planned = "Planned", InProgress = "InProgress", Done = "Done", Cancelled = "Cancelled";
}

/// <summary>Work-order step states.</summary>
public static class WorkOrderStepStatus
{
    public const string Todo = "Todo", Doing = "Doing", Done = "Done";
}
