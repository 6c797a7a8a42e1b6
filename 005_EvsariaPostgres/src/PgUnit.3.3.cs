using Evsaria.Application;
using Evsaria.Core;
using Npgsql;
using static Evsaria.Postgres.PgJson;
using static Evsaria.Postgres.PgQ;

namespace Evsaria.Postgres;

/// <summary>وحدة عمل PostgreSQL مقيّدة بالمستأجر والموقع.</summary>
internal sealed partial class PgUnit : IPurchaseCancellationUnit, IUnitOfWork, IAsyncDisposable
{
}
