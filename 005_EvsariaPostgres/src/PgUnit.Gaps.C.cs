/*
 * Counts the back-office badges for this tenant and site, in this order and one query after
 * another: open cash sessions, purchase orders awaiting receipt, open stocktakes, delivery tours
 * on route, and customer orders awaiting delivery.
 */
using Evsaria.Application;
using Evsaria.Core;

namespace Evsaria.Postgres;

// IUnitOfWork members of IUnitOfWork.C.cs (the Commerce.LambdaBodies-199 files).
internal sealed partial class PgUnit
{
    public async Task<BoBadges> BoBadgesAsync(CancellationToken ct)
    {
        // A module whose table is not installed counts zero.
        async Task<int> CountAsync(string table, string where) =>
            await TableReadyAsync(table, ct) ? await ScalarCountAsync($"SELECT count(*) FROM evsaria_l0.{table} WHERE tenant_id=@t AND site_id=@s AND {where}") : 0;
        async Task<int> ScalarCountAsync(string sql)
        {
            await using var c = Cmd(sql);
            // Convert.ToInt32 narrows the bigint that count(*) returns to the int the badges hold.
            return Convert.ToInt32(await c.ExecuteScalarAsync(ct));
        }
        return new BoBadges(
            await CountAsync("cash_sessions", "status='Open'"),
            await CountAsync("purchase_orders", "payload->>'status' IN ('Ordered','PartiallyReceived')"),
            await CountAsync("stocktakes", "status='Open'"),
            await CountAsync("delivery_tours", "status='route'"),
            await CountAsync("customer_orders", "payload->>'status' IN ('Ordered','PartiallyDelivered')"));
    }
}
