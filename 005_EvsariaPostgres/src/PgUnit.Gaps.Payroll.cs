using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

internal sealed partial class PgUnit
{
    /// <summary>The unit's own clock: the moment it was opened, and that moment's cash day.</summary>
    public DateTimeOffset Now { get; } = DateTimeOffset.UtcNow;
    public DateOnly CurrentDay => CashDayRules.Day(Now);

    public Task<PayrollRun?> PayrollRunByMonthAsync(int year, int month, bool forUpdate, CancellationToken ct) =>
        One<PayrollRun>("SELECT payload::text FROM evsaria_l0.payroll_runs WHERE tenant_id=@t AND site_id=@s AND year=@y AND month=@m" + (forUpdate ? " FOR UPDATE" : ""), ct, ("y", year), ("m", month));
    /// <summary>
    /// The run must still stand at the version before this one (value.Version - 1), so two edits
    /// made from the same read cannot both land.
    /// </summary>
    public async Task UpdatePayrollRunAsync(PayrollRun value, CancellationToken ct)
    {
        if (await Exec("UPDATE evsaria_l0.payroll_runs SET status=@st,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND id=@id AND (payload->>'version')::int=@old",
                ct, ("id", value.Id), ("st", value.Status), ("old", value.Version - 1), ("json", JsonSerializer.Serialize(value, Wire.Json))) != 1)
            throw new RuleException("VERSION_CONFLICT", "La paie a changé entre-temps. / تغيرت الأجور في الأثناء.", 409);
    }
}
