namespace Evsaria.Core;

/// <summary>One supplier link of a product (SPEC-V2-fournisseur-3).</summary>
public sealed record ProductSupplierLink(
    Guid SupplierId,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? Reference = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] long? PriceMinor = null,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] int? LeadDays = null,
    bool Main = false);

/// <summary>
/// Editable wholesale fields of one product — the web "product information"
/// block (SPEC-WEB / SPEC-V2-fournisseur).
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
