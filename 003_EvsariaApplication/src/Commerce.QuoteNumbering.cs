using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>Número de numeración de un objeto de propuestas (DV = propuesta comercial).</summary>
    private Task<string> QuoteNumberAsync(IUnitOfWork tx, DateTimeOffset at, CancellationToken ct)
        => NumberAsync(tx, "DV", at, async () =>
        {
            var year = AlgYear(at);
            // Each year draws from its own sequence.
            var seq = await tx.NextQuoteNumberAsync(year, ct);
            return DocumentNumbers.Format("DV", year, seq);
        }, ct);

}
