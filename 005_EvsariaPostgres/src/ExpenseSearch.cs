/*
 * Reads the caller's tenant and site expenses for list and summary views. ReadAsync returns one
 * page of matching payloads plus the total match count. SummaryAsync groups the same text matches
 * by status, with counts and amount sums. Both demand ExpensesRead and use the same
 * accent-insensitive substring match.
 */
using System.Text.Json;
using Evsaria.Core;
using Npgsql;
namespace Evsaria.Postgres;
public sealed record ExpensePage(long Total, int Offset, int Limit, IReadOnlyList<Expense> Items);

public static class ExpenseSearch
{
    public static async Task<ExpensePage> ReadAsync(NpgsqlDataSource source, Scope scope, string? q, string? status, int offset, int limit, CancellationToken ct)
    {
        scope.Demand(Permission.ExpensesRead); q = (q ?? "").Trim(); status ??= "";
        // Checks run after trimming. Status matching is case-sensitive, so "draft" fails. A limit
        // of 0 or an offset of 1000001 also gives a 422.
        if (q.Length > 180 || offset < 0 || offset > 1000000 || limit is < 1 or > 100 || status is not ("" or "Draft" or "Approved" or "Paid" or "Cancelled"))
            throw new RuleException("INVALID_FILTER", "Filtres ou pagination invalides. / المرشحات أو ترقيم الصفحات غير صالحة.", 422);
        // Both sides are lowercased and the listed accents are stripped, so q "cafe" matches
        // "Café". An empty q matches every row because strpos finds an empty string at position 1.
        // The count covers all filtered rows, not just the page. Sorting by id after created_at
        // keeps ties in a fixed order across pages.
        await using var c = source.CreateCommand("WITH filtered AS (\nSELECT id,created_at,payload FROM evsaria_l0.expenses WHERE tenant_id=@tenant AND site_id=@site\nAND (@status='' OR payload->>'status'=@status)\nAND strpos(translate(lower(concat(payload->>'description',' ',payload->>'category')),'àâäéèêëîïôöùûüç','aaaeeeeiioouuuc'),translate(lower(@q),'àâäéèêëîïôöùûüç','aaaeeeeiioouuuc'))>0\n), page AS (SELECT * FROM filtered ORDER BY created_at DESC,id LIMIT @limit OFFSET @offset)\nSELECT (SELECT count(*) FROM filtered),COALESCE((SELECT jsonb_agg(payload ORDER BY created_at DESC,id)::text FROM page),'[]')");
        c.Parameters.AddWithValue("tenant", scope.TenantId); c.Parameters.AddWithValue("site", scope.SiteId); c.Parameters.AddWithValue("q", q); c.Parameters.AddWithValue("status", status); c.Parameters.AddWithValue("offset", offset); c.Parameters.AddWithValue("limit", limit);
        // The query always yields exactly one row. COALESCE turns an empty page into "[]".
        await using var reader = await c.ExecuteReaderAsync(ct); await reader.ReadAsync(ct);
        return new(reader.GetInt64(0), offset, limit, JsonSerializer.Deserialize<Expense[]>(reader.GetString(1), Wire.Json)!);
    }

    public static async Task<ExpenseSummary> SummaryAsync(NpgsqlDataSource source, Scope scope, string? q, CancellationToken ct)
    {
        scope.Demand(Permission.ExpensesRead); q = (q ?? "").Trim();
        if (q.Length > 180) throw new RuleException("INVALID_FILTER", "Filtres ou pagination invalides. / المرشحات أو ترقيم الصفحات غير صالحة.", 422);
        // There is no status filter or paging here. A missing amountMinor adds nothing to the sum,
        // and a group with no amounts gives 0.
        await using var c = source.CreateCommand("SELECT payload->>'status',count(*),COALESCE(sum((payload->>'amountMinor')::bigint),0)::bigint FROM evsaria_l0.expenses WHERE tenant_id=@tenant AND site_id=@site\nAND strpos(translate(lower(concat(payload->>'description',' ',payload->>'category')),'àâäéèêëîïôöùûüç','aaaeeeeiioouuuc'),translate(lower(@q),'àâäéèêëîïôöùûüç','aaaeeeeiioouuuc'))>0\nGROUP BY payload->>'status'");
        c.Parameters.AddWithValue("tenant", scope.TenantId); c.Parameters.AddWithValue("site", scope.SiteId); c.Parameters.AddWithValue("q", q);
        var rows = new List<ExpenseStatusTotal>();
        // Rows with no status form a NULL group, reported as "".
        await using var reader = await c.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) rows.Add(new(reader.IsDBNull(0) ? "" : reader.GetString(0), reader.GetInt64(1), reader.GetInt64(2)));
        return new(rows);
    }
}
public sealed record ExpenseStatusTotal(string Status, long Count, long AmountMinor);
public sealed record ExpenseSummary(IReadOnlyList<ExpenseStatusTotal> Statuses);
