namespace Evsaria.Core;

/// <summary>Request to reopen a Z-report.</summary>
public sealed record ReopenCashDay(Guid Id, int ExpectedVersion, string Reason);

/// <summary>One TSA withholding line of a sale.</summary>
public sealed record StampDuty(
    Guid Id,
    Guid SaleId,
    Guid? PaymentId,
    DateTimeOffset At,
    long BaseMinor,
    long AmountMinor,
    string Origin,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? Scale = null)
{
    /// <summary>Which correction wrote the row, when it is a refund correction; a debit row points at
    /// its document through DocumentId, a credit row through ReferenceId.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public StampDutySource? Source { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public bool Debit { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public Guid? DocumentId { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public Guid? ReferenceId { get; init; }
}
