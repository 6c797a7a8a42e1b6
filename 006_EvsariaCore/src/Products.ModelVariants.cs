namespace Evsaria.Core;

/// <summary>A variation axis: a name (e.g. Color, Size) and the list of its values.</summary>
public sealed record VariantAxis(string Name, IReadOnlyList<string> Values);

/// <summary>One combination of values (aligned with the parent's Axes), with the id of its product.</summary>
public sealed record ModelVariant(IReadOnlyList<string> Values, Guid ProductId);

/// <summary>
/// A product MODEL: a reference with its variation axes; each combination of values is a variant product.
/// </summary>
public sealed record ProductModel(
    Guid Id,
    string Reference,
    string Name,
    string Unit,
    int Version,
    IReadOnlyList<VariantAxis> Axes,
    IReadOnlyList<ModelVariant> Variants,
    DateTimeOffset CreatedAt);
