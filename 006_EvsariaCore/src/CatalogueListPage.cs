using Evsaria.Core;

namespace Evsaria.Core;

/// <summary>
/// One page of the catalogue after tariff + stock overlay: the items, the
/// per-row extras, and the page metadata so the caller can render a complete
/// response.
/// </summary>
public sealed record CatalogueListPage(IReadOnlyList<ProductView> Items,
    long Total, int Offset, int Limit, IReadOnlyList<CatalogueRow> Extras);
