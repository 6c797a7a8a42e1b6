// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from PickAsync:90
    /// <summary>Picks the serial-numbered pieces to deliver for each customer delivery line.</summary>
    private static async Task<IReadOnlyList<SerialNumber>> PickAsync(
        IUnitOfWork tx, IReadOnlyList<CustomerDeliveryLine> lines, IReadOnlyList<SaleSerial> choices,
        Scope scope, CancellationToken ct)
    {
        var chosen = new List<SerialNumber>();
        // Reservations are loaded once per call and keyed by (ProductId, Serial). Every line below
        // reads that same map.
        var reservedByKey = await UnreservedAsync(tx, scope, ct);
        foreach (var line in lines)
        {
            var product = (await tx.GetAsync<SerialProduct>("wh.product", line.ProductId))!;
            // Products that do not track serials add nothing to the result.
            if (!product.TracksSerials)
                continue;
            // Manual choice of serials.
            var manual = choices.Where(c => c.ProductId == line.ProductId).ToList();
            if (manual.Count > 0)
            {
                // Quantity is cast to int for the comparison, so a line of 3 needs exactly 3
                // manual choices.
                if (manual.Count != (int)line.Quantity)
                    throw new DomainException("PICK_COUNT_MISMATCH",
                        $"Choix des numéros de série : {product.Code} attend {line.Quantity:0.###} pièces, {manual.Count} fournies.");
                // Repeating a SerialId within one product's choices is rejected before any serial
                // is loaded.
                if (manual.Select(c => c.SerialId).Distinct().Count() != manual.Count)
                    throw new DomainException("PICK_DUPLICATE", $"Doublon dans le choix des séries — {product.Code}.");
                var map = await WarehouseMapAsync(tx, scope, product, ct);
                foreach (var choice in manual)
                {
                    var sn = await tx.GetAsync<SerialNumber>("wh.serial", choice.SerialId, ct);
                    if (sn is null || sn.ProductId != line.ProductId || sn.Deleted || sn.Status != SerialStatus.InStock)
                        throw new DomainException("PICK_INVALID",
                            $"Série non disponible — {product.Code}, n° {choice.SerialId}.");
                    IdentityCheck(product, map, sn);
                    // A piece is refused when reservations reach its quantity. For example,
                    // Quantity 1 with 1 already reserved is refused.
                    if ((reservedByKey.TryGetValue((sn.ProductId, sn.Serial), out var rq) ? rq : 0) >= sn.Quantity)
                        throw new DomainException("SERIAL_RESERVED",
                            $"N° de série {sn.Serial} — {sn.Quantity:0.###} pièce(s), dont {rq:0.###} déjà engagée(s).");
                    chosen.Add(sn);
                }
                // Lines with manual choices skip the automatic pick entirely.
                continue;
            }
            // choice of the pieces — oldest first: FEFO, then FIFO.
            var pick = (await tx.AllAsync<SerialNumber>("wh.serial", ct))
                .Where(s => s.ProductId == line.ProductId && !s.Deleted
                            && s.Status == SerialStatus.InStock && s.Quantity > 0)
                .OrderBy(s => s.Expiry ?? DateOnly.MaxValue)
                .ThenBy(s => s.Created)
                .ToList();
            // The warehouse map is only loaded for products with RequiresIdentity. Without it the
            // unit filter below is skipped.
            var map2 = product.RequiresIdentity ? await WarehouseMapAsync(tx, scope, product, ct) : null;
            decimal need = line.Quantity;
            foreach (var sn in pick)
            {
                // Pieces whose origin is the map's Root warehouse but a different unit are passed
                // over.
                if ((map2 is not null) && sn.Origin?.WarehouseId == map2.Root && sn.Origin.WarehouseUnitId != map2.Unit) continue;
                var free = sn.Quantity - (reservedByKey.TryGetValue((sn.ProductId, sn.Serial), out var r) ? r : 0);
                if (free <= 0) continue;
                chosen.Add(sn);
                // Each piece counts only its unreserved part. With need 5 and free 3 then 4, need
                // becomes 2 and then -2, so both pieces are taken and the loop stops.
                need -= free;
                if (need <= 0) break;
            }
            // Any shortfall left after every candidate has been tried aborts the whole pick, so no
            // partial list is returned.
            if (need > 0)
                throw new StockException($"Stock insuffisant — {product.Code} (besoin {line.Quantity:0.###}, manque {need:0.###}).");
        }
        return chosen;
    }
}
