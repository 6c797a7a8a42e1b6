using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>Input to <see cref="SalesDocumentService.DeliverRemainingAsync(DeliverRemaining)"/> — delivers every still-undelivered line at once.</summary>
public sealed record DeliverRemaining(
    Guid OrderId,
    int ExpectedVersion,
    string? Reference = null,
    bool Invoice = false,
    long ReceivedMinor = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool OverrideCreditLimit = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? PaymentMode = null);
