namespace Evsaria.Application;

/// <summary>Краткие данные поставщика для подбора.</summary>
/// <param name="Id">Идентификатор.</param>
/// <param name="Code">Код.</param>
/// <param name="Name">Наименование.</param>
public sealed record ImpSupplierHint(Guid Id, string Code, string Name);

/// <summary>Решение по поставщику для паспорта.</summary>
/// <param name="Key">Ключ в ответе.</param>
/// <param name="Name">Наименование.</param>
/// <param name="SupplierId">Привязанный поставщик.</param>
/// <param name="SupplierName">Его наименование.</param>
/// <param name="Create">Создавать нового.</param>
/// <param name="Hints">Кандидаты для ручной привязки.</param>
public sealed record ImpParty(
    string Key, string Name, Guid? SupplierId, string SupplierName, bool Create,
    IReadOnlyList<ImpSupplierHint> Hints);
