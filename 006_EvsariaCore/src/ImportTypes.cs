using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// Документ долга из импорта приёмки: ключ, номер, даты документа и оплаты,
/// признак оплаты, способ и ссылка платежа.
/// </summary>
public sealed record ImpDebtInput(string Key, string? Number = null,
    DateOnly? Day = null, DateOnly? Due = null, bool Paid = false,
    string? Method = null, string? Reference = null);

/// <summary>
/// Ввод приёмки из импорта: идентификатор, ожидаемая версия, правила
/// сопоставления и документы долга.
/// </summary>
public sealed record ReceiveImport(
    Guid Id,
    int ExpectedVersion,
    IReadOnlyList<ImpLink>? Links = null,
    IReadOnlyList<ImpDebtInput>? Debts = null);

/// <summary>
/// Факт документа долга, связанный с заказом. Итог — в минорных единицах
/// валюты.
/// </summary>
/// <param name="Key">Ключ пары (заказ, счёт).</param>
/// <param name="SupplierId">Поставщик — ссылка на карточку каталога.</param>
/// <param name="SupplierName">Подпись поставщика на момент импорта.</param>
/// <param name="PaymentId">Погашение счёта; при отсутствии в JSON не
/// пишется.</param>
public sealed record ImpDebtDoc(string Key, Guid SupplierId, string SupplierName,
    Guid OrderId, Guid InvoiceId, string Number, long TotalMinor,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? PaymentId = null);

/// <summary>
/// Факт журнала о проведённой приёмке: время, автор, заказ, документ
/// оприходования и связанные документы долга.
/// </summary>
public sealed record ImpReceived(
    DateTimeOffset At,
    string ByName,
    Guid OrderId,
    string OrderNumber,
    Guid ReceiptId,
    string ReceiptReference,
    IReadOnlyList<ImpDebtDoc> Debts);

/// <summary>
/// Факт журнала об отмене приёмки: время, автор, причина и номер заказа.
/// </summary>
public sealed record ImpUndo(
    DateTimeOffset At,
    string ByName,
    string Reason,
    string? OrderNumber);
