namespace Evsaria.Core;

/// <summary>One feature the product knows, the module that carries it, and what it depends on.</summary>
/// <param name="Space">The key of the <see cref="FeatureSpace"/> it belongs to.</param>
/// <param name="Module">The module that carries it.</param>
/// <param name="Level">The ceiling at which it becomes available.</param>
/// <param name="Requires">The keys of the features it depends on.</param>
/// <param name="Ready">True when the feature has something behind it.</param>
public sealed record FeatureInfo(
    string Key,
    string Space,
    string Module,
    string Label,
    string LabelAr,
    string Description,
    string DescriptionAr,
    int Level,
    IReadOnlyList<string> Requires,
    bool Ready = true);
