namespace Evsaria.Application;

using Evsaria.Core;

/// <summary>Строка списка паспортов импорта.</summary>
/// <param name="Id">Паспорт.</param>
/// <param name="Number">Номер документа.</param>
/// <param name="Day">Дата.</param>
/// <param name="State">draft|posted|cancelled.</param>
/// <param name="SupplierName">Поставщик (продавец XML, иначе разбирается по ИНН).</param>
/// <param name="Currency">Валюта документа.</param>
/// <param name="GoodsForeign">Сумма товаров в иностранной валюте.</param>
/// <param name="TotalMinor">Сумма в рублях (копейки).</param>
/// <param name="Coefficient">Утверждённый коэффициент (1,0000).</param>
/// <param name="Lines">Строк.</param>
/// <param name="Container">Контейнер.</param>
/// <param name="D10">Номер ГТД.</param>
public sealed record ImpListRow(
    Guid Id, string Number, DateOnly Day, string State, string SupplierName, string Currency,
    decimal GoodsForeign, long TotalMinor, decimal Coefficient, int Lines,
    string? Container = null, string? D10 = null);

/// <summary>Список паспортов + флаг лицензии.</summary>
public sealed record ImpListView(bool Installed, bool Enabled, IReadOnlyList<ImpListRow> Rows);

/// <summary>Состояние файла для экрана паспорта.</summary>
/// <param name="File">Распознанный файл.</param>
/// <param name="Result">Разбор со сверками и расчётом.</param>
/// <param name="VatInCost">Учётная политика: НДС входит в стоимость.</param>
/// <param name="Regime">Режим партии.</param>
/// <param name="CurrentCosts">Сегодняшние себестоимости (минорные единицы).</param>
public sealed record ImpFileView(
    ImpFile File,
    ImpResult Result,
    bool VatInCost,
    string Regime,
    IReadOnlyDictionary<Guid, long> CurrentCosts);
