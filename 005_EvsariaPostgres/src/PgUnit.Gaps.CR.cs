/*
 * Reads stamp duties over a period with their tax profile and jurisdiction, and checks whether
 * historical pages were issued after a given instant. Each read is scoped to tenant and site and
 * first checks that its optional table exists, answering an empty list or false when it is absent.
 */
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;

namespace Evsaria.Postgres;

// IUnitOfWork members of IUnitOfWork.CR.cs.
internal sealed partial class PgUnit
{
    public async Task<IReadOnlyList<(StampDuty Stamp, Guid? TaxProfileId, string? Jurisdiction)>> StampDutyProfilesBetweenAsync(
        DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
    {
        if (!await StampTableAsync(ct)) return Array.Empty<(StampDuty, Guid?, string?)>();
        // from is inclusive and to is exclusive; rows are ordered by at, then id.
        await using var c = Cmd("SELECT payload::text,payload->>'taxProfileId',payload->>'jurisdiction' FROM evsaria_l0.stamp_duties\r\n"
            + "WHERE tenant_id=@t AND site_id=@s AND at>=@f AND at<@to ORDER BY at,id", ("f", from), ("to", to));
        await using var r = await c.ExecuteReaderAsync(ct);
        var list = new List<(StampDuty, Guid?, string?)>();
        // taxProfileId becomes null when it is missing or not a valid Guid, so a malformed value
        // does not fail the read.
        while (await r.ReadAsync(ct))
            list.Add((JsonSerializer.Deserialize<StampDuty>(r.GetString(0), Wire.Json)!,
                !r.IsDBNull(1) && Guid.TryParse(r.GetString(1), out var p) ? p : null, r.IsDBNull(2) ? null : r.GetString(2)));
        return list;
    }

    private async Task<bool> HistoricalPagesReadyAsync(CancellationToken ct)
    {
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.historical_pages') IS NOT NULL");
        return (bool)(await c.ExecuteScalarAsync(ct))!;
    }

    public async Task<bool> HistoricalPageIssuedAfterAsync(string book, DateTimeOffset at, CancellationToken ct)
    {
        if (!await HistoricalPagesReadyAsync(ct)) return false;
        // issued_at must be strictly later than at, so a page issued exactly at that instant does
        // not count.
        await using var c = Cmd("SELECT EXISTS(SELECT 1 FROM evsaria_l0.historical_pages WHERE tenant_id=@t AND site_id=@s AND book=@b AND issued_at>@at)",
            ("b", book), ("at", at.UtcDateTime));
        return (bool)(await c.ExecuteScalarAsync(ct))!;
    }

    public async Task<bool> BarredPageIssuedAfterAsync(DateTimeOffset at, CancellationToken ct)
    {
        if (!await HistoricalPagesReadyAsync(ct)) return false;
        // Barred pages in any book count here.
        await using var c = Cmd("SELECT EXISTS(SELECT 1 FROM evsaria_l0.historical_pages WHERE tenant_id=@t AND site_id=@s AND barred AND issued_at>@at)",
            ("at", at.UtcDateTime));
        return (bool)(await c.ExecuteScalarAsync(ct))!;
    }
}
