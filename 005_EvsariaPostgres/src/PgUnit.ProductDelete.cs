/*
 * Deletes one product for the current tenant. It first removes the product's rows from a fixed set
 * of dependent tables, then deletes the product row itself and checks the affected-row count.
 */
using System.Data.Common;
using Evsaria.Core;

namespace Evsaria.Postgres;

internal sealed partial class PgUnit
{
    public async Task DeleteProductAsync(Guid productId, CancellationToken ct)
    {
        // حذف الصنف: تُطهَّر أولاً سجلاته التابعة في جداول القائمة أدناه التي تحمل
        // عمود product_id، ثم يُحذف الصنف نفسه. الجداول الأخرى لا تُمَسّ.
        var used = new HashSet<string>();
        // The schema is read first so that any listed table that has no product_id column is
        // skipped rather than causing a failing DELETE.
        await using (var rc = Cmd("SELECT table_name FROM information_schema.columns " +
                                         "WHERE table_schema='evsaria_l0' AND column_name='product_id'"))
        await using (var r = await rc.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct)) used.Add(r.GetString(0));
        }
        // These names are put straight into the SQL text, so only entries from this fixed list
        // ever reach the query.
        string[] purge = ["identifiers", "stocks", "warehouse_stocks", "lot_products",
            "serial_products", "reorder_rules", "product_wholesale"];
        foreach (var tbl in purge)
            if (used.Contains(tbl))
                await Exec($"DELETE FROM evsaria_l0.{tbl} WHERE tenant_id=@t AND product_id=@p",
                    ct, ("p", productId));
        var n = await Exec("DELETE FROM evsaria_l0.products WHERE tenant_id=@t AND id=@p", ct, ("p", productId));
        // Exactly one deleted row counts as success; zero, as with an unknown id or another
        // tenant's product, becomes a 404 after the purges have already run.
        if (n != 1) throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
    }
}
