namespace Evsaria.Core;

/// <summary>
/// Per-worker pay statement for one period; every *Minor amount is in minor currency units, so
/// divide by the currency's minor-unit factor for display and never mix with major-unit values.
/// </summary>
public sealed record FabWorkerStatement(
    Guid WorkerId,
    string WorkerName,
    string Rhythm,
    int Version,
    DateOnly From,
    DateOnly To,
    IReadOnlyList<FabWorkerJob> Jobs,
    IReadOnlyList<FabWorkerPayment> Advances,
    IReadOnlyList<FabWorkerLine> Lines,
    // minor units of the currency
    long JobsMinor,
    long AdvancesMinor,
    long CarryInMinor,
    long RestMinor,
    long PayMinor,
    long CarryOutMinor,
    DateOnly? PaidThrough);

/// <summary>One compact row per worker, amounts in minor units.</summary>
public sealed record WorkerStatLine(
    Guid WorkerId,
    string Name,
    bool Active,
    int Pieces,
    int Tasks,
    long EarnedMinor,
    long AdvancesMinor,
    long SettledMinor,
    long OpenMinor);

/// <summary>Jobs per product and their labour value, in minor units.</summary>
public sealed record FabWorkerProductStat(
    string Product,
    int Jobs,
    long LabourMinor);
