/*
 * Reads and writes sale payments, customer payment batches, payment schedules with their
 * revisions, document correction links, payment transfers and document numbers in the evsaria_l0
 * schema, with every query scoped to the tenant and site bound as @t and @s. Optional tables are
 * probed with to_regclass before use, and the transfer, reversal and numbering probes are cached
 * in nullable fields so each runs once per unit. Payments are loaded first and then enriched from
 * transfers and their reversals when a CreditTransfer is present. Document numbers come from a
 * per-kind, per-period counter row, seeded from legacy numbers when missing, and are checked
 * against existing documents before being handed out.
 */
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;

namespace Evsaria.Postgres;

internal sealed partial class PgUnit
{
    /// <summary>
    /// Returns the sale's payments ordered by time, then id. Column 6 tells whether a cheque
    /// representation references the payment as its new or allocation payment.
    /// </summary>
    public async Task<IReadOnlyList<Payment>> PaymentsAsync(Guid saleId, CancellationToken ct)
    {
        var readyPreview = await ChequeRepresentationsReadyAsync(ct);
        // When the cheque representation table is absent, the literal false keeps column 6 in the
        // result, so GetBoolean(6) still works.
        var preview = readyPreview ? "EXISTS(SELECT 1 FROM evsaria_l0.cheque_representations cr WHERE cr.tenant_id=p.tenant_id AND cr.site_id=p.site_id AND (cr.new_payment_id=p.id OR cr.allocation_payment_id=p.id))" : "false";
        await using var c = Cmd("SELECT id,sale_id,amount_minor,kind,at,batch_id," + preview + " FROM evsaria_l0.payments p WHERE tenant_id=@t AND site_id=@s AND sale_id=@id ORDER BY at,id", ("id", saleId));
        await using var r = await c.ExecuteReaderAsync(ct);
        var items = new List<Payment>();
        while (await r.ReadAsync(ct))
        {
            items.Add(new(r.GetGuid(0), r.GetGuid(1), r.GetInt64(2), r.GetString(3),
                new(r.GetDateTime(4)), r.IsDBNull(5) ? null : r.GetGuid(5), 0, null, null, null, false,
                r.GetBoolean(6)));
        }
        // The reader is closed here rather than at the end of the method, so the transfer queries
        // below run with no reader still open.
        await r.DisposeAsync();
        // Only CreditTransfer payments carry settlement parts, so the transfer tables are queried
        // only when at least one is present.
        if (items.Any(x => x.Kind == "CreditTransfer"))
        {
            var transfers = await DocumentTransfersAsync(saleId, ct);
            var reversalsForTransfers = await DocumentTransferReversalsAsync(saleId, ct);
            // Transfers and reversals are merged into tuples whose fourth item marks an entry that
            // came from a reversal. Each CreditTransfer payment must match exactly one entry by
            // its out or in payment id, or Single throws.
            var all = transfers.Select(v => (v.OutPaymentId, v.InPaymentId, v.Parts, false))
                .Concat(reversalsForTransfers.Select(v => (v.OutPaymentId, v.InPaymentId, v.Parts, true)))
                .ToArray();
            items = items.Select(p => p.Kind == "CreditTransfer"
                ? p with
                {
                    SettlementParts = all.Single(v => v.OutPaymentId == p.Id || v.InPaymentId == p.Id).Parts,
                    SettlementReversal = all.Single(v => v.OutPaymentId == p.Id || v.InPaymentId == p.Id).Item4
                }
                : p).ToList();
        }
        return items;
    }
    public Task<CustomerPaymentBatch?> CustomerPaymentBatchAsync(Guid id, CancellationToken ct)
        => One<CustomerPaymentBatch>("SELECT payload::text FROM evsaria_l0.customer_payment_batches WHERE tenant_id=@t AND site_id=@s AND id=@id", ct, ("id", id));
    /// <summary>
    /// Customer, time, amount and method are copied into columns for filtering and ordering, while
    /// the whole batch is also stored as JSON in payload.
    /// </summary>
    public async Task AddCustomerPaymentBatchAsync(CustomerPaymentBatch batch, CancellationToken ct) => await Exec(
        "INSERT INTO evsaria_l0.customer_payment_batches(tenant_id,site_id,id,customer_id,at,amount_minor,method,payload) VALUES(@t,@s,@id,@customer,@at,@amount,@method,CAST(@json AS jsonb))",
        ct, ("id", batch.Id), ("customer", batch.CustomerId), ("at", batch.At), ("amount", batch.AmountMinor),
        ("method", batch.Method), ("json", JsonSerializer.Serialize(batch, Wire.Json)));
    /// <summary>
    /// Batches are listed newest first, with id breaking ties between equal timestamps.
    /// </summary>
    public Task<IReadOnlyList<CustomerPaymentBatch>> CustomerPaymentBatchesAsync(Guid customerId, CancellationToken ct)
        => Many<CustomerPaymentBatch>("SELECT payload::text FROM evsaria_l0.customer_payment_batches WHERE tenant_id=@t AND site_id=@s AND customer_id=@customer ORDER BY at DESC,id", ct, ("customer", customerId));
    public Task<CustomerSchedule?> CustomerScheduleAsync(Guid saleId, CancellationToken ct)
        => One<CustomerSchedule>("SELECT payload::text FROM evsaria_l0.customer_schedules WHERE tenant_id=@t AND site_id=@s AND sale_id=@id", ct, ("id", saleId));
    /// <summary>
    /// Stores the schedule and then records it as revision 1, stamped with the schedule's creation
    /// time and the current user from scope.
    /// </summary>
    public async Task AddCustomerScheduleAsync(CustomerSchedule schedule, CancellationToken ct)
    {
        await Exec(
            "INSERT INTO evsaria_l0.customer_schedules(tenant_id,site_id,payload) VALUES(@t,@s,CAST(@json AS jsonb))",
            ct, ("json", JsonSerializer.Serialize(schedule, Wire.Json)));
        var revision = new CustomerScheduleRevision(1, "Création de l’échéancier",
            schedule.CreatedAt, scope.UserId, schedule);
        await Exec("INSERT INTO evsaria_l0.customer_schedule_revisions(tenant_id,site_id,payload) VALUES(@t,@s,CAST(@json AS jsonb))",
            ct, ("json", JsonSerializer.Serialize(revision, Wire.Json)));
    }

    public Task<IReadOnlyList<CustomerScheduleRevision>> CustomerScheduleHistoryAsync(Guid saleId, CancellationToken ct)
        => Many<CustomerScheduleRevision>("SELECT payload::text FROM evsaria_l0.customer_schedule_revisions WHERE tenant_id=@t AND site_id=@s AND sale_id=@id ORDER BY version", ct, ("id", saleId));
    /// <summary>
    /// Optimistic versioning: with expectedVersion 3 the revision must be version 4, and it is
    /// inserted only while the stored maximum version is still 3. If another writer got there
    /// first, Exec affects 0 rows and a conflict is raised. When no revision exists, max is NULL
    /// and the insert also fails.
    /// </summary>
    public async Task ReviseCustomerScheduleAsync(CustomerScheduleRevision revision, int expectedVersion, CancellationToken ct)
    {
        if (revision.Version != checked(expectedVersion + 1))
            throw new RuleException("VERSION_CONFLICT", "Version invalide. / النسخة غير صالحة.", 409);
        if (await Exec("INSERT INTO evsaria_l0.customer_schedule_revisions(tenant_id,site_id,payload)\r\nSELECT @t,@s,CAST(@json AS jsonb)\r\nWHERE (SELECT max(version) FROM evsaria_l0.customer_schedule_revisions WHERE tenant_id=@t AND site_id=@s AND sale_id=@id)=@expected",
            ct, ("json", JsonSerializer.Serialize(revision, Wire.Json)), ("id", revision.Plan.SaleId), ("expected", expectedVersion)) != 1)
            throw new RuleException("VERSION_CONFLICT", "L’échéancier a été modifié. / تم تعديل جدول الاستحقاق.", 409);
        // The current plan is replaced only after its revision has been recorded; a missing
        // schedule row yields 404.
        if (await Exec("UPDATE evsaria_l0.customer_schedules SET payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND sale_id=@id",
            ct, ("json", JsonSerializer.Serialize(revision.Plan, Wire.Json)), ("id", revision.Plan.SaleId)) != 1)
            throw new RuleException("SCHEDULE_NOT_FOUND", "Échéancier introuvable. / جدول الاستحقاق غير موجود.", 404);
    }
    /// <summary>
    /// Unlike the other probes, this result is not cached, so each call queries the catalog.
    /// </summary>
    public async Task<bool> DocumentChainsReadyAsync(CancellationToken ct)
    { await using var c = Cmd("SELECT to_regclass('evsaria_l0.document_chain_corrections') IS NOT NULL", []); return (bool)(await c.ExecuteScalarAsync(ct))!; }
    /// <summary>
    /// The positional VALUES list depends on the table's column order: tenant, site, id, payload.
    /// </summary>
    public async Task AddDocumentChainAsync(SalesChainCorrection v, CancellationToken ct)
        => await Exec("INSERT INTO evsaria_l0.document_chain_corrections VALUES(@t,@s,@id,CAST(@json AS jsonb))", ct,
            ("id", v.Id), ("json", JsonSerializer.Serialize(v, Wire.Json)));
    public async Task<bool> DocumentTransferReversalsReadyAsync(CancellationToken ct)
    {
        if (_documentTransferReversals is { } ready) return ready;
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.document_payment_transfer_reversals') IS NOT NULL", []);
        return (_documentTransferReversals = (bool)(await c.ExecuteScalarAsync(ct))!).Value;
    }
    /// <summary>
    /// Reversals are found through their parent transfer, where the sale is either source or
    /// target. The result is empty when the reversal table does not exist.
    /// </summary>
    public async Task<IReadOnlyList<DocumentPaymentTransferReversal>> DocumentTransferReversalsAsync(Guid saleId, CancellationToken ct)
        => !await DocumentTransferReversalsReadyAsync(ct) ? [] : await Many<DocumentPaymentTransferReversal>(
            "SELECT r.payload::text FROM evsaria_l0.document_payment_transfer_reversals r JOIN evsaria_l0.document_payment_transfers a ON (a.tenant_id,a.site_id,a.id)=(r.tenant_id,r.site_id,r.transfer_id) WHERE a.tenant_id=@t AND a.site_id=@s AND (a.source_id=@id OR a.target_id=@id)", ct, ("id", saleId));
    public async Task AddDocumentTransferReversalAsync(DocumentPaymentTransferReversal v, CancellationToken ct)
        => await Exec("INSERT INTO evsaria_l0.document_payment_transfer_reversals VALUES(@t,@s,@id,@transfer,@root,@out,@in,CAST(@json AS jsonb))", ct,
            ("id", v.Id), ("transfer", v.TransferId), ("root", v.RootPaymentId), ("out", v.OutPaymentId), ("in", v.InPaymentId),
            ("json", JsonSerializer.Serialize(v, Wire.Json)));
    /// <summary>
    /// Collects correction links from customer order payloads and, when the chain table exists,
    /// from each element of a chain's links array. The id is compared as text, hence ToString;
    /// UNION drops duplicate links.
    /// </summary>
    public async Task<IReadOnlyList<DocumentCorrectionLink>> DocumentCorrectionsAsync(Guid id, CancellationToken ct)
    {
        var preview = await DocumentChainsReadyAsync(ct)
            ? " UNION SELECT l FROM evsaria_l0.document_chain_corrections c CROSS JOIN LATERAL jsonb_array_elements(c.payload->'links') l WHERE c.tenant_id=@t AND c.site_id=@s AND (l->>'sourceId'=@id OR l->>'replacementId'=@id)"
            : "";
        // Results are ordered by the at field as text, not as a parsed timestamp.
        return await Many<DocumentCorrectionLink>("SELECT link::text FROM (SELECT payload->'correction' AS link FROM evsaria_l0.customer_orders WHERE tenant_id=@t AND site_id=@s AND (payload->'correction'->>'sourceId'=@id OR payload->'correction'->>'replacementId'=@id)" + preview + ") q ORDER BY link->>'at'", ct, ("id", id.ToString()));
    }
    /// <summary>
    /// Numbering counts as ready only when both the settings table and the counter table exist.
    /// </summary>
    public async Task<bool> NumberingReadyAsync(CancellationToken ct)
    {
        if (_numbering is { } ready) return ready;
        await using var check = Cmd("SELECT to_regclass('evsaria_l0.document_numbering') IS NOT NULL AND to_regclass('evsaria_l0.document_counters') IS NOT NULL", []);
        return (_numbering = (bool)(await check.ExecuteScalarAsync(ct))!).Value;
    }
    /// <summary>
    /// The first result is cached in _numberingSettings, including the defaults used when the
    /// tables are missing or this tenant and site have no row.
    /// </summary>
    public async Task<DocumentNumbering> DocumentNumberingAsync(CancellationToken ct) => _numberingSettings ??= await NumberingReadyAsync(ct)
        ? await One<DocumentNumbering>("SELECT payload::text FROM evsaria_l0.document_numbering WHERE tenant_id=@t AND site_id=@s", ct)
            ?? DocumentNumbers.Defaults
        : DocumentNumbers.Defaults;
    /// <summary>
    /// Version 0 means a first save. The insert affects no row if one already exists; otherwise the
    /// update matches only the expected stored version. Any other outcome is a conflict, and the
    /// cache is refreshed only on success.
    /// </summary>
    public async Task SaveDocumentNumberingAsync(DocumentNumbering value, int expectedVersion, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(value, Wire.Json); int n;
        if (expectedVersion == 0) n = await Exec("INSERT INTO evsaria_l0.document_numbering(tenant_id,site_id,version,payload) VALUES(@t,@s,@v,CAST(@json AS jsonb)) ON CONFLICT DO NOTHING", ct, ("v", value.Version), ("json", json));
        else n = await Exec("UPDATE evsaria_l0.document_numbering SET version=@v,payload=CAST(@json AS jsonb) WHERE tenant_id=@t AND site_id=@s AND version=@old", ct, ("v", value.Version), ("old", expectedVersion), ("json", json));
        if (n != 1) throw new RuleException("VERSION_CONFLICT", "La numérotation a été modifiée entre-temps. Rechargez la page. / تم تعديل الترقيم في الأثناء. أعد تحميل الصفحة.", 409);
        _numberingSettings = value;
    }

    /// <summary>
    /// With locked set, FOR UPDATE holds the counter row for the rest of the transaction. Null
    /// means no counter exists yet.
    /// </summary>
    private async Task<long?> CounterAsync(string kind, int period, bool locked, CancellationToken ct)
    { await using var c = Cmd("SELECT last_number FROM evsaria_l0.document_counters WHERE tenant_id=@t AND site_id=@s AND kind=@k AND period=@p" + (locked ? " FOR UPDATE" : ""), ("k", kind), ("p", period)); return await c.ExecuteScalarAsync(ct) is long n ? n : null; }
    /// <summary>
    /// A missing counter is created starting at 0 for period 0, otherwise at the last legacy number
    /// for the year. ON CONFLICT covers a row inserted concurrently.
    /// </summary>
    private async Task EnsureCounterAsync(string kind, int period, int year, CancellationToken ct)
    {
        if (await CounterAsync(kind, period, true, ct) is not null) return;
        var start = period == 0 ? 0 : await LegacyLastAsync(kind, year, ct);
        await Exec("INSERT INTO evsaria_l0.document_counters VALUES(@t,@s,@k,@p,@n) ON CONFLICT DO NOTHING", ct, ("k", kind), ("p", period), ("n", start));
    }
    /// <summary>
    /// Previews without locking or writing: a counter at 41 gives 42, and a missing counter uses
    /// the same seed that EnsureCounterAsync would use.
    /// </summary>
    public async Task<long> NumberingNextAsync(string kind, int period, int year, CancellationToken ct)
        => (await CounterAsync(kind, period, false, ct) ?? (period == 0 ? 0 : await LegacyLastAsync(kind, year, ct))) + 1;
    /// <summary>
    /// Stores next - 1 so the next allocation yields at least next. The counter never moves down:
    /// with next 100 a counter at 41 becomes 99, while one at 150 stays at 150.
    /// </summary>
    public async Task RaiseNumberingCounterAsync(string kind, int period, int year, long next, CancellationToken ct)
    { await EnsureCounterAsync(kind, period, year, ct); await Exec("UPDATE evsaria_l0.document_counters SET last_number=GREATEST(last_number,@n) WHERE tenant_id=@t AND site_id=@s AND kind=@k AND period=@p", ct, ("k", kind), ("p", period), ("n", next - 1)); }
    /// <summary>
    /// Returns null when numbering tables are absent, leaving the choice of number to the caller.
    /// </summary>
    public async Task<string?> NextConfiguredNumberAsync(string kind, int year, CancellationToken ct)
    {
        if (!await NumberingReadyAsync(ct)) return null;
        var format = DocumentNumbers.For(await DocumentNumberingAsync(ct), kind); var period = DocumentNumbers.Period(format, year);
        var table = DocumentNumberingSchema.Tables[kind];
        await EnsureCounterAsync(kind, period, year, ct);
        // Each attempt consumes a counter value. Numbers already present on a document are
        // skipped, for up to 100,000 tries.
        for (var attempt = 0; attempt < 100_000; attempt++)
        {
            await using var c = Cmd("UPDATE evsaria_l0.document_counters SET last_number=last_number+1 WHERE tenant_id=@t AND site_id=@s AND kind=@k AND period=@p RETURNING last_number", ("k", kind), ("p", period));
            var next = (long)(await c.ExecuteScalarAsync(ct) ?? throw new InvalidOperationException("Numérotation indisponible."));
            var number = DocumentNumbers.Format(format, year, next);
            // ANN numbers are checked against every cancellation table, and other kinds only
            // against their own table.
            var used = kind == "ANN" ? DocumentNumberingSchema.CancelTables : [table];
            await using var check = Cmd("SELECT " + string.Join(" OR ", used.Select(x => $"EXISTS(SELECT 1 FROM evsaria_l0.{x} WHERE tenant_id=@t AND site_id=@s AND number=@n)")), ("n", number));
            if (!(bool)(await check.ExecuteScalarAsync(ct))!) return number;
        }
        // Reached only when every attempt hit a number already in use.
        throw new RuleException("NUMBERING_EXHAUSTED", $"{DocumentNumbers.Label(kind)} : aucun numéro libre. Changez le préfixe ou le prochain numéro dans Réglages › Numérotation des documents. / {DocumentNumbers.Label(kind)}: لا يوجد رقم متاح. غيّر البادئة أو الرقم التالي في الإعدادات › ترقيم الوثائق.", 409);
    }
    public async Task<bool> DocumentTransfersReadyAsync(CancellationToken ct)
    {
        // Cached after the first probe, like the reversal and numbering checks.
        if (_documentTransfers is { } ready) return ready;
        await using var c = Cmd("SELECT to_regclass('evsaria_l0.document_payment_transfers') IS NOT NULL", []);
        return (_documentTransfers = (bool)(await c.ExecuteScalarAsync(ct))!).Value;
    }
    /// <summary>
    /// Returns transfers where the sale is either source or target, or an empty list when the table
    /// does not exist.
    /// </summary>
    public async Task<IReadOnlyList<DocumentPaymentTransfer>> DocumentTransfersAsync(Guid saleId, CancellationToken ct)
        => !await DocumentTransfersReadyAsync(ct) ? [] : await Many<DocumentPaymentTransfer>(
            "SELECT payload::text FROM evsaria_l0.document_payment_transfers WHERE tenant_id=@t AND site_id=@s AND (source_id=@id OR target_id=@id)",
            ct, ("id", saleId));
}
