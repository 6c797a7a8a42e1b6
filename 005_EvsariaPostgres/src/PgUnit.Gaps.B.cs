using Evsaria.Application;
using Evsaria.Core;

namespace Evsaria.Postgres;

// IUnitOfWork members of IUnitOfWork.B.cs (the Commerce.ProductionBatches-99 files).
internal sealed partial class PgUnit
{
    public async Task<decimal> LastUnitCostAsync(Guid productId, CancellationToken ct)
    {
        // The latest received line of the article; with no receipt, the article's own cost.
        await using var c = Cmd(@"SELECT COALESCE((SELECT (l->>'unitCostMinor')::bigint FROM evsaria_l0.purchase_receipts r CROSS JOIN LATERAL jsonb_array_elements(r.payload->'lines') l
WHERE r.tenant_id=@t AND r.site_id=@s AND (l->>'productId')::uuid=@p ORDER BY r.received_at DESC,r.id LIMIT 1),
(SELECT (payload->>'costMinor')::bigint FROM evsaria_l0.products WHERE tenant_id=@t AND id=@p),0)", ("p", productId));
        return Convert.ToInt64(await c.ExecuteScalarAsync(ct)) / 100m;
    }
}
