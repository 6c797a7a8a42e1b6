namespace Evsaria.Core;

using System.Text.Json.Serialization;

/// <summary>An inventory movement of a product, tied to the source that caused it.</summary>
public sealed record Movement(Guid Id, Guid ProductId, Guid SourceId, string Kind, long QuantityMilli, DateTimeOffset At, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] Guid? TraceId = null);

/// <summary>The resolution of one amount in a multi-method refund — the cashier handed back Method its AmountMinor.</summary>
public sealed record RefundPart(string Method, long AmountMinor);

/// <summary>A payment recorded against a sale. BatchId is the register sitting it was taken in (null when none); Kind says which kind of payment it is. StampDutyMinor is the stamp duty this payment carries — zero when none. ReceiptNumber ties it to its till receipt. Parts is the method split of a multi-method refund; SettlementParts is the method split of a settlement spread across several methods; SettlementReversal flags a payment reversing a settlement; SettlementLaterReceipt flags a settlement receipted later. Readers treat each as optional (default).</summary>
public sealed record Payment(Guid Id, Guid SaleId, long AmountMinor, string Kind, DateTimeOffset At, Guid? BatchId = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] long StampDutyMinor = 0, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ReceiptNumber = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<RefundPart>? Parts = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<SettlementPart>? SettlementParts = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool SettlementReversal = false, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool SettlementLaterReceipt = false) { }

/// <summary>A sale cancelled after payment, with the refund in currency and its reason. StampRefundMinor is the stamp-duty part of the refund; zero when no stamp was paid.</summary>
public sealed record Cancellation(Guid Id, Guid SaleId, long RefundMinor, string Reason, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] long StampRefundMinor = 0);
