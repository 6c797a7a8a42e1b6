namespace Evsaria.Core;

/// <summary>One supplier link of a product.</summary>
public sealed record ProductSupplierLink(
    Guid SupplierId,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? Reference = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] long? PriceMinor = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] int? LeadDays = null,
    bool Main = false);

/// <summary>
/// Editable wholesale fields of one product — the web "product information"
/// block.
/// </summary>
public sealed record WholesaleInfoInput(
    string? NameAr = null,
    string? Brand = null,
    int LandingBps = 0,
    long RoundingMinor = 0,
    string? Location = null,
    int? LeadDays = null,
    int? ShelfLifeDays = null,
    IReadOnlyList<ProductSupplierLink>? Suppliers = null,
    int? WeightGrams = null,
    int? VolumeCm3 = null);
