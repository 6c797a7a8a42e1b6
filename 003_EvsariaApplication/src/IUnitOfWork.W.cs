using Evsaria.Core;

namespace Evsaria.Application;

// Members the workers module (Commerce.Workers) calls that PgUnit already has (PgUnit.FabWorkers.cs).
public partial interface IUnitOfWork
{
    Task SaveFabWorkerRateAsync(FabWorkerRate r, int expectedVersion, CancellationToken ct);
}
