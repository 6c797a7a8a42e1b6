/*
 * Private records holding a list of stock links, each paired with string snapshots of its model,
 * shop and grids.
 */
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private sealed record HaStoredLinks(IReadOnlyList<HaStoredLink> Links);
    private sealed record HaStoredLink(
        HabillementStockLink Link,
        string HaModelSnapshot,
        string HaShopSnapshot,
        string HaGridsSnapshot);

}
