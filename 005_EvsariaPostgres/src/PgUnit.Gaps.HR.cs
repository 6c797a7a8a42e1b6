using Evsaria.Application;
using Evsaria.Core;

namespace Evsaria.Postgres;

// IUnitOfWork members of IUnitOfWork.HR.cs.
internal sealed partial class PgUnit
{
    public Task<EmploymentContract?> ContractNumberAsync(string number, CancellationToken ct)
        => One<EmploymentContract>("SELECT payload::text FROM evsaria_l0.hr_contracts WHERE tenant_id=@t AND site_id=@s AND payload->>'number'=@n ORDER BY id LIMIT 1", ct, [("n", number)]);

    // The yearly document counter (doc_counters), under its own key.
    public async Task<string> NextContractNumberAsync(int year, CancellationToken ct)
        => $"CTR-{year}-{await NextDocCounterAsync("CTR", year, ct):0000}";
}
