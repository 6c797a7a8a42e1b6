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
