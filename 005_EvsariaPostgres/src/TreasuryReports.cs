using System.Data.Common;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

/// <summary>Rapport de trésorerie — la CAISSE réellement encaissée/décaissée
/// sur la période, par mode de paiement. Un seul relevé des flux VRAIS :
/// <c>payments</c> (encaissé), <c>supplier_payments</c> (−, reversements inclus),
/// <c>expenses</c> payées, <c>fab_payments</c> (le <c>Legacy</c> est EXCLU),
/// <c>fab_worker_payments</c> (−) et <c>stamp_duties</c>. Les crédits clients (vouchers, avances,
/// transferts de crédit, remboursements en voucher) n'ont pas touché la caisse et sont exclus, alors que le
/// remboursement en espèces est un flux réel de caisse.
/// Rôle <see cref="Permission.Reports"/>.</summary>
public sealed record TreasuryReportResult(DateTimeOffset From, DateTimeOffset To, IReadOnlyList<TreasuryFlow> Flows);

public static class TreasuryReport
{
    public static async Task<TreasuryReportResult> ReadAsync(NpgsqlDataSource source, Scope scope,
        DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
    {
        scope.Demand(Permission.Reports);
        // Garde-fou : on refuse un intervalle inversé ou démesuré,
        // même pour un rôle AVEC Reports (un admin) — pas de relevé qui ramène toute la base en mémoire.
        if (to <= from)
        {
            throw new RuleException("INVALID_PERIOD", "La date de fin est avant la date de début : corrigez la période. / تاريخ النهاية قبل تاريخ البداية: صحح الفترة.", 422);
        }

        // 367 days rather than 365 leaves room for a leap year plus one day of slack, so a full
        // calendar year such as Jan 1 to Jan 1 of the next year always passes.
        if (to - from > TimeSpan.FromDays(367))
        {
            throw new RuleException("INVALID_PERIOD", "Choisissez une période d’un an au plus. / اختر فترة لا تتجاوز سنة واحدة.", 422);
        }

        // Les tables optionnelles peuvent ne pas exister (base pas encore migrée) ; on ne les lit
        // que si elles sont là.
        await using var probe = source.CreateCommand("SELECT to_regclass('evsaria_l0.stamp_duties') IS NOT NULL");
        // Each probe runs before the main query because the SQL text itself changes with which
        // tables exist; referencing a missing table would fail the whole statement.
        var stamps = (bool)(await probe.ExecuteScalarAsync(ct))!;
        await using var probeSpr = source.CreateCommand("SELECT to_regclass('evsaria_l0.supplier_payment_reversals') IS NOT NULL");
        var spr = (bool)(await probeSpr.ExecuteScalarAsync(ct))!;
        await using var probeFab = source.CreateCommand("SELECT to_regclass('evsaria_l0.fab_payments') IS NOT NULL");
        var fab = (bool)(await probeFab.ExecuteScalarAsync(ct))!;
        await using var probeOuv = source.CreateCommand("SELECT to_regclass('evsaria_l0.fab_worker_payments') IS NOT NULL");
        var ouv = (bool)(await probeOuv.ExecuteScalarAsync(ct))!;
        // Customer receipts, deposits and stamps are summed positive; supplier payments, expenses
        // and wages are negated, so each row's total is signed cash in or out.
        await using var c = source.CreateCommand(
            @"SELECT 'Clients',kind,count(*),sum(amount_minor)::bigint FROM evsaria_l0.payments
WHERE tenant_id=@tenant AND site_id=@site AND at>=@from AND at<@to
AND kind<>'Voucher' AND kind<>'Advance' AND kind<>'CreditTransfer' AND NOT (kind='CreditRefund' AND EXISTS(SELECT 1 FROM evsaria_l0.customer_refunds r WHERE (r.tenant_id,r.site_id,r.id)=(payments.tenant_id,payments.site_id,payments.id) AND r.payload->>'method'='Voucher'))
GROUP BY kind
UNION ALL
SELECT 'Fournisseurs',m,count(*),-sum(a)::bigint FROM (SELECT payload->>'method' m,amount_minor a FROM evsaria_l0.supplier_payments
WHERE tenant_id=@tenant AND site_id=@site AND at>=@from AND at<@to"
+ (spr ? @" UNION ALL SELECT payload->>'method',-amount_minor FROM evsaria_l0.supplier_payment_reversals WHERE tenant_id=@tenant AND site_id=@site AND at>=@from AND at<@to" : "") + @") zf GROUP BY m
UNION ALL
SELECT 'Dépenses',payload->>'paymentMethod',count(*),-sum((payload->>'amountMinor')::bigint)::bigint
FROM evsaria_l0.expenses
WHERE tenant_id=@tenant AND site_id=@site AND payload->>'status'='Paid'
AND (SELECT (e->>'at')::timestamptz FROM jsonb_array_elements(payload->'history') e WHERE e->>'action'='Pay' LIMIT 1)>=@from
AND (SELECT (e->>'at')::timestamptz FROM jsonb_array_elements(payload->'history') e WHERE e->>'action'='Pay' LIMIT 1)<@to
GROUP BY payload->>'paymentMethod' "
       + (fab
            ? @"UNION ALL
SELECT 'Acomptes fabrication',method,count(*),sum(amount_minor)::bigint FROM evsaria_l0.fab_payments
WHERE tenant_id=@tenant AND site_id=@site AND at>=@from AND at<@to AND kind<>'Legacy' GROUP BY method"
            : "")
       + " "
       + (ouv
            ? @"UNION ALL
SELECT 'Ouvrières',method,count(*),-sum(amount_minor)::bigint FROM evsaria_l0.fab_worker_payments
WHERE tenant_id=@tenant AND site_id=@site AND at>=@from AND at<@to AND amount_minor<>0 GROUP BY method"
            : "")
       + " "
       + (stamps ? @"UNION ALL
SELECT 'Timbre','Cash',count(*),sum(amount_minor)::bigint FROM evsaria_l0.stamp_duties
WHERE tenant_id=@tenant AND site_id=@site AND at>=@from AND at<@to AND amount_minor<>0 HAVING count(*)>0" : "")
       + " ORDER BY 1,2");
        // Tenant and site come from the scope, never from the caller, so one shop's report cannot
        // include another's rows.
        c.Parameters.AddWithValue("tenant", scope.TenantId); c.Parameters.AddWithValue("site", scope.SiteId);
        // Bounds are sent as UTC because Npgsql requires UTC DateTimes for timestamptz parameters.
        c.Parameters.AddWithValue("from", from.UtcDateTime); c.Parameters.AddWithValue("to", to.UtcDateTime);
        var rows = new List<TreasuryFlow>();
        await using var reader = await c.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Column order must match the SELECT lists: source label, method, count, signed
            // minor-unit total.
            rows.Add(new TreasuryFlow(reader.GetString(0), reader.GetString(1), reader.GetInt64(2), reader.GetInt64(3)));
        }

        return new TreasuryReportResult(from, to, rows);
    }
}
