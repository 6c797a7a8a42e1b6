namespace Evsaria.Core;

using System.Text.Json.Serialization;

/// <summary>
/// One hand money job against a worker — money paid to them or held back from
/// them — a BHD amount auto-applied from a rate or attached to a stage, or
/// typed in by an operator.
/// </summary>
/// <remarks>
/// New-style jobs carry a fixed kind: payout (صرف, paid out) or deduction
/// (خصم, held back), each with its own named list of types, and are
/// identified by <see cref="RateKey"/> — the rate slug
/// (<c>payout-barrel-print</c> / <c>deduction-salary</c>), or a typed id for a
/// manual job. <see cref="Label"/> / <see cref="LabelAr"/> carry the
/// human-readable type name AS NAMED UNDER THAT KIND. <see cref="UnitMinor"/>
/// is the amount (in FILS) of the line.
/// </remarks>
/// <param name="Id">The job's own id.</param>
/// <param name="Version">Optimistic-concurrency marker — starts at 1.</param>
/// <param name="WorkerId">The worker this job counts against.</param>
/// <param name="WorkerName">The worker's name, kept on the job.</param>
/// <param name="Day">
/// The calendar day the job counts on — defaults to the day it was added but
/// can be backdated when entering an entry someone else logged late.
/// </param>
/// <param name="At">When the entry was made — set by the server.</param>
/// <param name="Kind">
/// The job's category — payout (money paid out, rendered as "صرف") or
/// deduction (money held back, rendered as "خصم").
/// </param>
/// <param name="Source">
/// Who made this entry — a configured rate or an operator (manual).
/// </param>
/// <param name="RateKey">
/// The job type's name — the rate slug (e.g. <c>payout-barrel-print</c>,
/// <c>deduction-salary</c>), or a typed id for a manual job.
/// </param>
/// <param name="Label">The type's English name, kept on the job for display.</param>
/// <param name="LabelAr">The type's Arabic name, kept on the job for display.</param>
/// <param name="Quantity">How many units the line is for — must be at least 1.</param>
/// <param name="UnitMinor">
/// The amount for this line, in FILS, as entered — taken whole, never
/// multiplied by <see cref="Quantity"/>.
/// </param>
/// <param name="AmountMinor">The line total (FILS) — <see cref="UnitMinor"/> alone, kept for the ledger.</param>
/// <param name="By">The user who entered the job.</param>
/// <param name="ByName">The user's name.</param>
/// <param name="RateId">The money-rate row behind a rate/stage job — echoed back as given.</param>
/// <param name="OrderId">The job this money belongs to, if it was tied to one.</param>
/// <param name="OrderNumber">The order number, kept on the job.</param>
/// <param name="Product">The product, kept on the job.</param>
/// <param name="StepKey">Store-level key from <c>config.productionSteps</c> — stamped on a stage-paid row.</param>
/// <param name="StepLogId">The production event a stage money job is for, so it lists under that event.</param>
/// <param name="Note">A free-text note on the job.</param>
/// <param name="CancelledAt">
/// When this job was undone — set by the void action, or nil for a live payment.
/// </param>
/// <param name="CancelReason">The reason given when cancelled, or nil.</param>
/// <param name="CancelledByName">The user who cancelled it, kept on the job.</param>
public sealed partial record FabWorkerJob(
    Guid Id,
    int Version,
    Guid WorkerId,
    string WorkerName,
    DateOnly Day,
    DateTimeOffset At,
    string Kind,
    string Source,
    string RateKey,
    string Label,
    string LabelAr,
    int Quantity,
    long UnitMinor,
    long AmountMinor,
    Guid By,
    string ByName,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? RateId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? OrderId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? OrderNumber = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Product = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? StepKey = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? StepLogId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Note = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTimeOffset? CancelledAt = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CancelReason = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CancelledByName = null)
{
    /// <summary>True when this job has been undone — it no longer counts in the ledger.</summary>
    [JsonIgnore]
    public bool Cancelled => CancelledAt is not null;
}
