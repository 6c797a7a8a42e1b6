/*
 * Reads and writes workshop routings and work orders as JSON payloads in evsaria_l0. Every query
 * is scoped to the current tenant and site through @t and @s. Writes use optimistic concurrency:
 * an update only matches the row whose stored version equals the caller's expected version, and
 * any write that changes no row is reported as a 409 VERSION_CONFLICT. WorkOrderAsync can take a
 * row lock, so a caller can read and then update an order within one transaction.
 */
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Postgres;

internal sealed partial class PgUnit
{
        public Task<IReadOnlyList<WorkshopRouting>> WorkshopRoutingsAsync(CancellationToken ct) =>
            Many<WorkshopRouting>(
                "SELECT payload::text FROM evsaria_l0.workshop_routings WHERE tenant_id=@t AND site_id=@s ORDER BY recipe_id LIMIT 500",
                ct);

        /// <summary>
        /// An expectedVersion of 0 means the routing is new and must be inserted. Any other value
        /// updates only if the stored version still matches.
        /// </summary>
        public async Task SaveWorkshopRoutingAsync(WorkshopRouting r, int expectedVersion, CancellationToken ct)
        {
            var json = JsonSerializer.Serialize(r, Wire.Json);
            int changed;
            // The INSERT has no column list, so its values depend on the table's column order:
            // tenant, site, recipe, version, payload. ON CONFLICT DO NOTHING turns an existing row
            // into 0 changed rows.
            if (expectedVersion == 0)
                changed = await Exec(
                    "INSERT INTO evsaria_l0.workshop_routings VALUES(@t,@s,@id,@v,CAST(@json AS jsonb)) ON CONFLICT DO NOTHING",
                    ct, ("id", r.RecipeId), ("v", r.Version), ("json", json));
            else
                changed = await Exec(
                    "UPDATE evsaria_l0.workshop_routings SET version=@v,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND recipe_id=@id AND version=@old",
                    ct, ("id", r.RecipeId), ("v", r.Version), ("old", expectedVersion), ("json", json));
            // For example, expecting version 3 when the row is already at 4 matches no row and
            // throws here.
            if (changed != 1) throw new RuleException("VERSION_CONFLICT",
                "La gamme a changé entre-temps. Rechargez-la. / تغيرت مراحل التصنيع في الأثناء. أعد تحميلها.", 409);
        }

        /// <summary>
        /// With locked set, FOR UPDATE holds the row until the surrounding transaction ends.
        /// </summary>
        public Task<WorkOrder> WorkOrderAsync(Guid id, bool locked, CancellationToken ct) =>
            One<WorkOrder>(
                "SELECT payload::text FROM evsaria_l0.workshop_orders WHERE tenant_id=@t AND site_id=@s AND id=@id" + (locked ? " FOR UPDATE" : ""),
                ct, ("id", id));

        public async Task AddWorkOrderAsync(WorkOrder o, CancellationToken ct)
        {
            await Exec(
                "INSERT INTO evsaria_l0.workshop_orders(tenant_id,site_id,id,number,status,created_at,product_id,version,payload) VALUES(@t,@s,@id,@n,@st,@at,@p,@v,CAST(@json AS jsonb))",
                ct, ("id", o.Id), ("n", o.Number), ("st", o.Status), ("at", o.CreatedAt.UtcDateTime),
                ("p", o.ProductId), ("v", o.Version), ("json", JsonSerializer.Serialize(o, Wire.Json)));
        }

        public async Task UpdateWorkOrderAsync(WorkOrder o, int expectedVersion, CancellationToken ct)
        {
            if (await Exec(
                    "UPDATE evsaria_l0.workshop_orders SET status=@st,version=@v,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND id=@id AND version=@old",
                    ct, ("id", o.Id), ("st", o.Status), ("v", o.Version), ("old", expectedVersion),
                    ("json", JsonSerializer.Serialize(o, Wire.Json))) != 1)
                throw new RuleException("VERSION_CONFLICT",
                    "L’ordre a changé entre-temps. Rechargez-le. / تغير أمر التصنيع في الأثناء. أعد تحميله.", 409);
        }

        /// <summary>
        /// Returns open orders plus any order created or finished since the cutoff, newest first
        /// with id as tie-break, capped at 500. The finish time is read from the payload's doneAt
        /// field.
        /// </summary>
        public Task<IReadOnlyList<WorkOrder>> WorkOrdersAsync(DateTimeOffset closedSince, CancellationToken ct) =>
            Many<WorkOrder>(
                "SELECT payload::text FROM evsaria_l0.workshop_orders WHERE tenant_id=@t AND site_id=@s AND (status IN ('Planned','InProgress') OR created_at>=@since OR (payload->>'doneAt')::timestamptz>=@since) ORDER BY created_at DESC,id LIMIT 500",
                ct, ("since", closedSince.UtcDateTime));

        public async Task<long> WorkOrderCountAsync(int year, CancellationToken ct)
        {
            // The year is taken in Algiers local time. For example, an order created at 23:30 UTC
            // on 31 December falls at 00:30 on 1 January there, so it counts toward the next year.
            await using var c = Cmd(
                "SELECT count(*) FROM evsaria_l0.workshop_orders WHERE tenant_id=@t AND site_id=@s AND EXTRACT(YEAR FROM created_at AT TIME ZONE 'Africa/Algiers')=@y",
                ("y", year));
            return (long)(await c.ExecuteScalarAsync(ct))!;
        }
}
