/*
 * Saves a changed cash session only if the stored row is still at the version the caller read,
 * rewriting its status column, version and JSON payload together.
 */
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;

namespace Evsaria.Postgres;

// IUnitOfWork members of IUnitOfWork.D.cs (the named Commerce files).
internal sealed partial class PgUnit
{
    public async Task UpdateCashSessionAsync(CashSession value, int expectedVersion, CancellationToken ct)
    {
        // Zero rows means another write moved the version on or the session is absent; both
        // surface as VERSION_CONFLICT.
        var n = await Exec("UPDATE evsaria_l0.cash_sessions SET status=@status,version=@version,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND id=@id AND version=@expected",
            ct, ("status", value.Status), ("version", value.Version), ("json", JsonSerializer.Serialize(value, Wire.Json)), ("id", value.Id), ("expected", expectedVersion));
        if (n != 1) throw new RuleException("VERSION_CONFLICT", "La caisse a changé entre-temps. Rechargez la page. / تغير الصندوق في الأثناء. أعد تحميل الصفحة.", 409);
    }
}
