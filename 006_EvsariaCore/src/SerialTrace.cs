using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>One serial with where it is and its warranty status, for the lookup.</summary>
public sealed record SerialTrace(
    SerialNumber Serial,
    string Reference,
    string Name,
    string WarrantyStatus,
    int? WarrantyDaysLeft,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    System.Guid? WarehouseId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? LocationKnown = null);
