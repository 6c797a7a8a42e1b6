namespace Evsaria.Core;

/// <summary>An area of the product a feature belongs to.</summary>
public sealed record FeatureSpace(string Key, string Label, string LabelAr, string Description, string DescriptionAr);
