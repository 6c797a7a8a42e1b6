namespace Evsaria.Core;

/// <summary>
/// Lock state of an invoice for corrections.
/// </summary>
public sealed record CorrectionState(
    bool Allowed,
    string Code,
    string Message,
    bool CanCorrect,
    bool DateLocked,
    string DateMessage,
    bool MoneyLocked,
    string MoneyMessage,
    DateOnly MinDate,
    DateOnly MaxDate,
    int Corrections,
    IReadOnlyList<Guid> LockedLines);

/// <summary>
/// Correction state plus the correction history.
/// </summary>
public sealed record InvoiceCorrectionInfo(
    CorrectionState State,
    IReadOnlyList<SaleCorrectionView> History);

/// <summary>
/// One row of the corrections ledger - an invoice that has been corrected at
/// least once - with the audit summary of its latest correction.
/// </summary>
public sealed record CorrectedInvoiceRow(
    Guid SaleId,
    string Number,
    string CustomerName,
    int Version,
    DateTimeOffset At,
    string ByName,
    string? Reason,
    IReadOnlyList<string> Changes,
    DateTimeOffset DateBefore,
    DateTimeOffset DateAfter,
    long TotalBefore,
    long TotalAfter);
