using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// One supplier-delivery price change of a product, in minor units, with the regulated-extras changed along
/// with it. Serialized as JSON; <see cref="Extras"/> is left out when null.
/// </summary>
public sealed record PriceChangeLine(
    Guid ProductId,
    long OldMinor,
    long NewMinor,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<PriceChangeExtra> Extras = null);

/// <summary>A changed regulated-extra's old and new price, in minor units.</summary>
public sealed record PriceChangeExtra(string Kind, string Name, long OldMinor, long NewMinor);
