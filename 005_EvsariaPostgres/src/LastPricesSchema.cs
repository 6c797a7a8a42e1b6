using Npgsql;

namespace Evsaria.Postgres;

/// <summary>
/// Dernier prix de vente par client : un index partiel (<c>WHERE customer_id IS NOT NULL</c>) sur
/// <c>sales</c>, trié par <c>posted_at</c> décroissant. Idempotent.
/// </summary>
public static class LastPricesSchema
{
    public const string Sql = """
        CREATE INDEX IF NOT EXISTS sales_customer_posted ON evsaria_l0.sales(tenant_id,site_id,customer_id,posted_at DESC) WHERE customer_id IS NOT NULL;
        """;

    /// <summary>
    /// Unlike ImportationsSchema, there is no lock or transaction, and concurrent callers rely only
    /// on IF NOT EXISTS. The sales table must already exist.
    /// </summary>
    public static async Task InstallAsync(NpgsqlDataSource source, CancellationToken ct = default)
    {
        await using var connection = await source.OpenConnectionAsync(ct);
        await using var cmd = new NpgsqlCommand(Sql, connection);
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
