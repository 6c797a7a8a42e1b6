/*
 * Stores cashier sessions, their money moves and promotions as JSON payloads beside the key
 * columns the queries filter and order on. Sales, payments and stamps reach a session through
 * SessionMoveAsync, which finds the acting user's open session and appends a move, so only moves
 * made while a session is open are kept. The calls never pass @t and @s; the unit's shared Exec,
 * Many, One and Cmd helpers supply them. Promotions are saved by a plain upsert or by a
 * version-checked insert or update.
 */
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

internal sealed partial class PgUnit
{
    public async Task AddCashSessionAsync(CashSession value, CancellationToken ct)
    {
        // Only the insert sits in the try, so just its unique violation becomes the 409 rule
        // error; any other database error passes through unchanged.
        try
        {
            await Exec("INSERT INTO evsaria_l0.cash_sessions(tenant_id,site_id,id,number,user_id,status,opened_at,version,payload) VALUES(@t,@s,@id,@number,@user,@status,@at,@version,CAST(@json AS jsonb))",
                ct, ("id", value.Id), ("number", value.Number), ("user", value.UserId), ("status", value.Status), ("at", value.OpenedAt), ("version", value.Version), ("json", JsonSerializer.Serialize(value, Wire.Json)));
        }
        // cash_sessions_one_open: one open session per cashier.
        catch (PostgresException e) when (e.SqlState == PostgresErrorCodes.UniqueViolation) { throw new RuleException("CASH_SESSION_OPEN", "Une caisse est déjà ouverte pour ce caissier. / يوجد صندوق مفتوح من قبل لأمين الصندوق هذا.", 409); }
    }
    /// <summary>
    /// RefId is optional; the (object?) cast lets ?? fall back to DBNull.Value, which is how an
    /// ADO.NET parameter sends SQL NULL.
    /// </summary>
    public async Task AddCashSessionMoveAsync(CashSessionMove value, CancellationToken ct) =>
        await Exec("INSERT INTO evsaria_l0.cash_session_moves(tenant_id,site_id,id,session_id,kind,ref_id,method,amount_minor,at,payload) VALUES(@t,@s,@id,@session,@kind,@ref,@method,@amount,@at,CAST(@json AS jsonb))",
            ct, ("id", value.Id), ("session", value.SessionId), ("kind", value.Kind), ("ref", (object?)value.RefId ?? DBNull.Value), ("method", value.Method), ("amount", value.AmountMinor), ("at", value.At), ("json", JsonSerializer.Serialize(value, Wire.Json)));
    public Task<IReadOnlyList<CashSessionMove>> CashSessionMovesAsync(Guid sessionId, CancellationToken ct) =>
        Many<CashSessionMove>("SELECT payload::text FROM evsaria_l0.cash_session_moves WHERE tenant_id=@t AND site_id=@s AND session_id=@id ORDER BY at,id", ct, ("id", sessionId));
    /// <summary>
    /// Sessions that overlap [from, to): opened before to, and still open or closed at or after from.
    /// </summary>
    public Task<IReadOnlyList<CashSession>> CashSessionsAsync(DateTimeOffset from, DateTimeOffset to, CancellationToken ct) =>
        Many<CashSession>("SELECT payload::text FROM evsaria_l0.cash_sessions WHERE tenant_id=@t AND site_id=@s AND opened_at<@to AND (status='Open' OR (payload->>'closedAt')::timestamptz>=@from) ORDER BY opened_at,id", ct, ("from", from.UtcDateTime), ("to", to.UtcDateTime));
    public async Task<int> CashSessionCountAsync(int year, CancellationToken ct)
    {
        // Counts this site's sessions whose number starts with ZC-, the year and a dash, so for
        // year Y the pattern is ZC-Y-%; dashes, digits and letters are literal in LIKE, and only %
        // matches anything.
        await using var c = Cmd("SELECT count(*)::int FROM evsaria_l0.cash_sessions WHERE tenant_id=@t AND site_id=@s AND number LIKE @prefix", ("prefix", $"ZC-{year}-%"));
        // count(*) is bigint in PostgreSQL; the ::int cast is what lets the boxed scalar unbox to
        // int here.
        return (int)(await c.ExecuteScalarAsync(ct))!;
    }
    /// <summary>
    /// A sale without a payment method is booked as Cash, for its total in minor units at its
    /// posting time.
    /// </summary>
    public Task RecordSessionSaleAsync(Sale sale, CancellationToken ct) =>
        SessionMoveAsync("Sale", sale.Id, sale.PaymentMethod ?? "Cash", sale.Totals.TotalMinor, sale.PostedAt, ct);
    Task SessionPaymentHookAsync(Payment p, CancellationToken ct) => SessionMoveAsync("Payment", p.Id, p.Kind, p.AmountMinor, p.At, ct);
    Task SessionStampHookAsync(StampDuty s, CancellationToken ct) => SessionMoveAsync("Stamp", s.Id, "Cash", s.AmountMinor, s.At, ct);
    /// <summary>
    /// Sales, payments and stamps land in the acting cashier's open session, when the superette
    /// module is installed and a session is open; otherwise nothing is recorded.
    /// </summary>
    async Task SessionMoveAsync(string kind, Guid refId, string method, long amountMinor, DateTimeOffset at, CancellationToken ct)
    {
        // No open session means the move is dropped and the caller carries on without error.
        if (await OpenCashSessionForAsync(scope.UserId, false, ct) is not { } session) return;
        await AddCashSessionMoveAsync(new CashSessionMove(Guid.NewGuid(), session.Id, kind, refId, method, amountMinor, at, null, scope.UserId), ct);
    }
    /// <summary>
    /// required appends FOR UPDATE, locking the row until the surrounding transaction ends.
    /// </summary>
    public Task<Promotion?> PromotionAsync(Guid id, bool required, CancellationToken ct) =>
        One<Promotion>("SELECT payload::text FROM evsaria_l0.promotions WHERE tenant_id=@t AND site_id=@s AND id=@id" + (required ? " FOR UPDATE" : ""), ct, ("id", id));
    public async Task<IReadOnlyList<Promotion>> PromotionsAsync(CancellationToken ct) =>
        await SuperetteReadyAsync(ct) ? await Many<Promotion>("SELECT payload::text FROM evsaria_l0.promotions WHERE tenant_id=@t AND site_id=@s ORDER BY payload->>'name',id", ct) : [];
    /// <summary>
    /// Unlike the overload below, this upsert overwrites the stored version and payload without
    /// comparing versions.
    /// </summary>
    public async Task SavePromotionAsync(Promotion value, CancellationToken ct) =>
        await Exec("INSERT INTO evsaria_l0.promotions(tenant_id,site_id,id,version,payload) VALUES(@t,@s,@id,@version,CAST(@json AS jsonb))\r\nON CONFLICT(tenant_id,site_id,id) DO UPDATE SET version=excluded.version,payload=excluded.payload",
            ct, ("id", value.Id), ("version", value.Version), ("json", JsonSerializer.Serialize(value, Wire.Json)));
    /// <summary>
    /// A new promotion (expected version 0) is inserted; an existing one changes only from the
    /// version that was read.
    /// </summary>
    public async Task SavePromotionAsync(Promotion value, int expectedVersion, CancellationToken ct)
    {
        // Both branches report how many rows changed: the insert gives 0 when the id already
        // exists, and the update gives 0 when the row is gone or its version moved on (read at 3,
        // saved elsewhere to 4, so version=3 matches nothing).
        var n = expectedVersion == 0
            ? await Exec("INSERT INTO evsaria_l0.promotions(tenant_id,site_id,id,version,payload) VALUES(@t,@s,@id,@version,CAST(@json AS jsonb)) ON CONFLICT DO NOTHING", ct, ("id", value.Id), ("version", value.Version), ("json", JsonSerializer.Serialize(value, Wire.Json)))
            : await Exec("UPDATE evsaria_l0.promotions SET version=@version,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND id=@id AND version=@old", ct, ("id", value.Id), ("old", expectedVersion), ("version", value.Version), ("json", JsonSerializer.Serialize(value, Wire.Json)));
        if (n != 1) throw new RuleException("VERSION_CONFLICT", "La promotion a été modifiée entre-temps. Rechargez la page. / تم تعديل العرض الترويجي في الأثناء. أعد تحميل الصفحة.", 409);
    }
}
