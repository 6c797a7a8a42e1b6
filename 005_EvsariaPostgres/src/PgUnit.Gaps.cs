using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

internal sealed partial class PgUnit
{
    // The unit's connection, transaction and scope under the short names much of PgUnit uses.
    NpgsqlConnection ada => connection;
    NpgsqlTransaction adb => transaction;
    Scope adc => scope;
}
