/*
 * Loads stored binary content with its metadata, scoped by tenant and site: fabrication photos
 * kept as base64 inside trade_docs JSON, expense attachments kept as raw bytes, and the company
 * stamp. Each method returns null when no row matches.
 */
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;

namespace Evsaria.Postgres;

internal sealed partial class PgUnit
{
    /// <summary>صورة التصنيع المحفوظة في trade_docs (kind='fab.photo') للطلب والمعرّف المحدَّدين:
    /// بياناتها الوصفية من payload->'data'->'photo' ومحتواها من data.base64؛ null إن لم توجد.</summary>
    public async Task<(FabPhoto Meta, byte[] Bytes)?> GetFabPhotoAsync(Guid orderId, Guid photoId, CancellationToken ct)
    {
        // orderId is compared as a string because ->> yields text, so the Guid is passed in its
        // default ToString form.
        await using var cmd = Cmd("SELECT (payload->'data'->'photo')::text,payload->'data'->>'base64' FROM evsaria_l0.trade_docs " +
            "WHERE tenant_id=@t AND site_id=@s AND kind='fab.photo' AND payload->'data'->'photo'->>'orderId'=@o AND id=@id",
            ("o", orderId.ToString()), ("id", photoId));
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return null;
        // Convert.FromBase64String throws on malformed base64 instead of returning null.
        return (JsonSerializer.Deserialize<FabPhoto>(r.GetString(0), Wire.Json), Convert.FromBase64String(r.GetString(1)));
    }

    // ملف مرفق بمصروف: بياناته الوصفية ومحتواه؛ null إن لم يوجد.
    public async Task<(ExpenseFile Meta, byte[] Bytes)?> GetExpenseFileAsync(Guid id, CancellationToken ct)
    {
        await using var cmd = Cmd("SELECT id,expense_id,name,content_type,size,created_at,created_by,data " +
            "FROM evsaria_l0.expense_files WHERE tenant_id=@t AND site_id=@s AND id=@id", ("id", id));
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return null;
        return (new ExpenseFile(r.GetGuid(0), r.GetGuid(1), r.GetString(2), r.GetString(3),
            r.GetInt32(4), r.GetFieldValue<DateTimeOffset>(5), r.GetGuid(6)),
            (byte[])r[7]);
    }

    public async Task<(byte[] Stamp, string? Type)?> GetCompanyStampAsync(CancellationToken ct)
    {
        // With stamp IS NOT NULL, a profile that has no stamp gives the same null result as a site
        // with no profile at all.
        await using var cmd = Cmd("SELECT stamp,stamp_type FROM evsaria_l0.company_profile WHERE tenant_id=@t AND site_id=@s AND stamp IS NOT NULL");
        await using var r = await cmd.ExecuteReaderAsync(ct);
        // stamp_type may be NULL while stamp is present, so Type comes back null in that case.
        return await r.ReadAsync(ct) ? ((byte[])r[0], r.IsDBNull(1) ? null : r.GetString(1)) : null;
    }
}
