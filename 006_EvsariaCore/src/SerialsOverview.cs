using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>Overview of serial-tracked products, sale lines still to complete and cancelled sales.</summary>
public sealed record SerialsOverview(
    bool Installed,
    IReadOnlyList<SerialProductRow> Products,
    IReadOnlyList<SaleToComplete> ToComplete,
    IReadOnlyList<SerialNumber> CancelledSales,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    int DocumentsVersion = 0);
