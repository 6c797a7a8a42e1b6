using Evsaria.Application;
using Evsaria.Core;

namespace Evsaria.Postgres;

// IUnitOfWork members of IUnitOfWork.HR.cs (helper "hr").
internal sealed partial class PgUnit
{
    public Task<EmploymentContract?> ContractNumberAsync(string number, CancellationToken ct)
        => One<EmploymentContract>("SELECT payload::text FROM evsaria_l0.hr_contracts WHERE tenant_id=@t AND site_id=@s AND payload->>'number'=@n ORDER BY id LIMIT 1", ct, [("n", number)]);

    public async Task<string> NextContractNumberAsync(int year, CancellationToken ct)
    {
        // Same yearly counter pattern as quotes, in a table of its own.
        await using var c = Cmd("INSERT INTO evsaria_l0.hr_contract_counters VALUES(@t,@s,@y,1) ON CONFLICT(tenant_id,site_id,year) DO UPDATE SET last_number=evsaria_l0.hr_contract_counters.last_number+1 RETURNING last_number", ("y", year));
        return $"CTR-{year}-{(long)(await c.ExecuteScalarAsync(ct))!:0000}";
    }
}
