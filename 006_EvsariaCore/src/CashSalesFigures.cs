namespace Evsaria.Core;

/// <summary>
/// أرقام مبيعات الصندوق: العدد، الصافي، الضريبة، الإجمالي، عدد الملغاة،
/// ثم مبيعات الشبّاك ومبيعات الفواتير كلٌّ بعدده وإجماليه.
/// </summary>
public sealed record CashSalesFigures(long Count, long NetMinor, long TaxMinor, long TotalMinor, long CancelledCount,
    long CounterCount, long CounterTotalMinor, long InvoiceCount, long InvoiceTotalMinor);
