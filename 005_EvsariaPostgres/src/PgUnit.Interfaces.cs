using Evsaria.Application;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

/// <summary>وحدة عمل PostgreSQL مقيّدة بالمستأجر والموقع.</summary>
internal sealed partial class PgUnit : IPurchaseCancellationUnit, IUnitOfWork, IAsyncDisposable
{
}
