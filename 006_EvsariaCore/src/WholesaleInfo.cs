namespace Evsaria.Core;

using System.Text.Json.Serialization;

/// <summary>
/// The wholesale/operations record for a product.
/// </summary>
public sealed record WholesaleInfo(
    Guid ProductId,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? NameAr,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Brand,
    int LandingBps, long RoundingMinor,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Location,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? LeadDays,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ShelfLifeDays,
    IReadOnlyList<ProductSupplierLink> Suppliers,
    int Version, DateTimeOffset UpdatedAt, Guid UpdatedBy,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? WeightGrams = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? VolumeCm3 = null);
