/*
 * Builds the yearly statement of supplier payments, and also holds small helpers shared by the
 * fiscal reports. The report reads payment rows for the scope's tenant and site within the
 * calendar year. When the reversals table exists, it reads reversal rows as well. It groups the
 * rows by supplier, loads the supplier records by id, and emits a summary, a per-supplier total
 * table and a dated detail table, labelled in French and Arabic. All database access goes through
 * the nested R, which binds its T and S as @t and @s on every command.
 */
using System.Text.Json;
using Evsaria.Core;
using Npgsql;
using NpgsqlTypes;

namespace Evsaria.Postgres;

public static partial class FiscalReports
{
    /// <summary>
    /// Any kind other than Sale, Cancel or Credit falls through to the credit-reversal label.
    /// </summary>
    private static EtatText FiscalMovementLabel(FiscalRevenue.Kind kind) => kind switch
    {
        FiscalRevenue.Kind.Sale => new("Vente", "بيع"),
        FiscalRevenue.Kind.Cancel => new("Annulation de vente", "إلغاء بيع"),
        FiscalRevenue.Kind.Credit => new("Avoir client", "إشعار دائن للزبون"),
        _ => new("Extourne d’avoir", "عكس إشعار دائن")
    };

    /// <summary>
    /// Only Cash, Cheque and Transfer get bilingual labels; any other value comes back unchanged as
    /// a plain string, so a cell may hold either an EtatText or a string.
    /// </summary>
    private static object SupplierPaymentMethod(string method) => method switch
    {
        "Cash" => new EtatText("Espèces", "نقدا"),
        "Cheque" => new EtatText("Chèque", "شيك"),
        "Transfer" => new EtatText("Virement", "تحويل"),
        _ => method
    };

    public static async Task<Etat> SupplierPaymentsReportAsync(
        NpgsqlDataSource src,
        Scope scope,
        int year,
        CancellationToken ct)
    {
        // The bounds are used half-open below, as at>=@f AND at<@to.
        var (from, to) = CalendarYear(year);
        await using var r = await OpenAsync(src, scope, ct);
        // Reversal rows put their amount in the reversed column and 0 in paid, so both sources
        // share one column list; when the table is absent the union is dropped and only payments
        // are read.
        var reversalsSql = await r.Has("supplier_payment_reversals", ct) ? """
            UNION ALL
            SELECT id, supplier_id, invoice_id, at, 0::bigint, amount_minor, payload->>'reference', payload->>'method'
            FROM evsaria_l0.supplier_payment_reversals WHERE tenant_id=@t AND site_id=@s AND at>=@f AND at<@to
            """ : "";
        var movements = new List<SupplierMovement>();
        // Ordering by id after at keeps rows with equal timestamps in a repeatable order, and the
        // LEFT JOIN keeps a movement whose invoice is not found, with a null number.
        await using (var command = r.Q($"""
            WITH movements(id, supplier_id, invoice_id, at, paid, reversed, reference, method) AS (
                SELECT id, supplier_id, invoice_id, at, amount_minor, 0::bigint, payload->>'reference', payload->>'method'
                FROM evsaria_l0.supplier_payments WHERE tenant_id=@t AND site_id=@s AND at>=@f AND at<@to
                {reversalsSql}
            )
            SELECT m.supplier_id, m.at, m.paid, m.reversed, i.payload->>'number', m.reference, m.method
            FROM movements m LEFT JOIN evsaria_l0.supplier_invoices i ON i.tenant_id=@t AND i.site_id=@s AND i.id=m.invoice_id
            ORDER BY m.at, m.id
            """,
            ("f", from), ("to", to)))
        await using (var reader = await command.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
                movements.Add(new(
                    reader.GetGuid(0),
                    reader.GetFieldValue<DateTimeOffset>(1),
                    reader.GetInt64(2),
                    reader.GetInt64(3),
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5),
                    reader.IsDBNull(6) ? null : reader.GetString(6)));
        // Each group is one supplier with at least one movement in the year; suppliers with none
        // never appear.
        var bySupplier = movements.GroupBy(m => m.SupplierId).ToArray();
        // Suppliers are matched by tenant and id only, not by site.
        var suppliers = await r.Json<Supplier>(
            "SELECT payload::text FROM evsaria_l0.suppliers WHERE tenant_id=@t AND id=ANY(@ids)",
            ct,
            ("ids", bySupplier.Select(g => g.Key).ToArray()));
        // ToDictionary throws if two loaded payloads share an Id.
        var supplierById = suppliers.ToDictionary(s => s.Id);
        var missingSupplier = new EtatText("Fiche fournisseur introuvable", "بطاقة المورد غير موجودة");
        var totalRows = new List<IReadOnlyList<object?>>();
        // Names sort ignoring case; a supplier without a record sorts under the French missing
        // label, and equal names fall back to id order.
        foreach (var group in bySupplier.OrderBy(
            g => supplierById.GetValueOrDefault(g.Key)?.Name ?? missingSupplier.Fr,
            StringComparer.OrdinalIgnoreCase).ThenBy(g => g.Key))
        {
            var supplier = supplierById.GetValueOrDefault(group.Key);
            // Example: payments of 50000 and 20000 plus a reversal of 20000 give paid 70000,
            // reversed 20000, net 50000, all in minor units.
            var paid = group.Sum(m => m.Paid);
            var reversed = group.Sum(m => m.Reversed);
            // The tax id prefers Details over the top-level field; a supplier without a record
            // shows the missing label and a null tax id.
            totalRows.Add(new object?[]
            {
                supplier?.Name ?? (object)missingSupplier, supplier?.Details?.TaxId ?? supplier?.TaxId,
                PartyAddress(supplier?.Details, supplier?.Address), paid, reversed, paid - reversed
            });
        }
        // Grand totals are summed over all movements, so they equal the sum of the per-supplier
        // rows.
        var paidTotal = movements.Sum(m => m.Paid);
        var reversedTotal = movements.Sum(m => m.Reversed);
        // In the detail table each signed amount is paid minus reversed, so in the example above
        // the rows read +50000, +20000 and -20000, and the Type cell depends on whether reversed
        // is zero.
        return new Etat(
            "reglements-fournisseurs", "Relevé des règlements fournisseurs", "كشف تسديدات الموردين",
            $"Année civile {year}", $"السنة المدنية {year}",
            [
                new("Fournisseurs", "الموردون", bySupplier.Length, null, "int"),
                new("Réglé", "المدفوع", paidTotal, null, "money"),
                new("Annulé", "الملغى", reversedTotal, null, "money"),
                new("Net réglé", "صافي المدفوع", paidTotal - reversedTotal, null, "money")
            ],
            [
                new("Total par fournisseur", "المجموع حسب المورد",
                    [new("Fournisseur", "المورد", "text"), new("NIF", "رقم التعريف الجبائي", "text"),
                        new("Adresse", "العنوان", "text"), new("Réglé", "المدفوع", "money"),
                        new("Annulé", "الملغى", "money"), new("Net réglé", "صافي المدفوع", "money")], totalRows,
                    [new EtatText("Total", "المجموع"), null, null, paidTotal, reversedTotal, paidTotal - reversedTotal]),
                new("Détail des règlements", "تفاصيل التسديدات",
                    [new("Date", "التاريخ", "date"), new("Fournisseur", "المورد", "text"),
                        new("Facture", "الفاتورة", "text"), new("Référence", "المرجع", "text"),
                        new("Mode", "طريقة الدفع", "text"), new("Type", "النوع", "text"),
                        new("Montant signé", "المبلغ بإشارته", "money")],
                    [.. movements.Select(m => new object?[]
                    {
                        m.At, supplierById.GetValueOrDefault(m.SupplierId)?.Name ?? (object)missingSupplier,
                        m.Invoice == null ? null : $"F {m.Invoice}", m.Reference,
                        SupplierPaymentMethod(m.Method ?? ""),
                        m.Reversed == 0 ? SupplierPaymentMethod("Règlement") : SupplierPaymentMethod("Annulation"),
                        m.Paid - m.Reversed
                    })])
            ],
            ["Relevé de suivi des règlements saisis et de leurs annulations à leur date. Une facture non réglée et un avoir fournisseur sans versement ne figurent pas dans ce relevé."],
            ["كشف لمتابعة التسديدات المسجلة وإلغائها حسب تاريخها. الفواتير غير المسددة والإشعارات الدائنة دون دفع لا تظهر في هذا الكشف."]);
    }

    /// <summary>
    /// The alias is pasted into the SQL text; when chained is true, the filter keeps only rows with
    /// no fiscal_chain entry above seq 0 for the same tenant, site and document id.
    /// </summary>
    private static string UnchainedFilter(string alias, bool chained) => chained
        ? $"AND NOT EXISTS(SELECT 1 FROM evsaria_l0.fiscal_chain f WHERE f.tenant_id={alias}.tenant_id AND f.site_id={alias}.site_id AND f.doc_id={alias}.id AND f.seq>0)"
        : "";

    /// <summary>
    /// Expects columns 0 to 8 in this order; column 4 is read as a DateTime, marked UTC and wrapped
    /// with a zero offset, and only column 8 may be null.
    /// </summary>
    internal static Evsaria.Core.FiscalChainEntry ReadFiscalChainEntry(Npgsql.NpgsqlDataReader rd) =>
        new(rd.GetString(0), rd.GetInt64(1), rd.GetGuid(2), rd.GetString(3),
            new DateTimeOffset(DateTime.SpecifyKind(rd.GetDateTime(4), DateTimeKind.Utc)),
            rd.GetString(5), rd.GetString(6), rd.GetString(7), rd.IsDBNull(8) ? null : rd.GetString(8));

    /// <summary>
    /// Returns null when the id is null or has no entry in the map.
    /// </summary>
    private static string? Nif(Guid? id, IReadOnlyDictionary<Guid, string> nif) =>
        id is { } g && nif.TryGetValue(g, out var v) ? v : null;

    internal static string DayText(DateTimeOffset d) => CashDayRules.Day(d).ToString("dd/MM/yyyy");

    /// <summary>
    /// Uses the sale's own id when a sale is present, otherwise the id of the sale the credit
    /// refers to.
    /// </summary>
    internal static Guid SaleId(FiscalRevenue.Ev e) => e.Sale?.Id ?? e.Credit.SaleId;

    /// <summary>
    /// Owns one connection and its transaction for a report run, plus the tenant and site ids bound
    /// into every query.
    /// </summary>
    private sealed class R : IAsyncDisposable
    {
        public required NpgsqlConnection C;
        public required NpgsqlTransaction Tx;
        public Guid T;
        public Guid S;
        /// <summary>
        /// Caches table-existence answers by name, so each table is probed at most once per
        /// instance.
        /// </summary>
        private readonly Dictionary<string, bool> has = [];

        public NpgsqlCommand Q(string sql, params (string, object)[] ps)
        {
            // Each command joins the shared transaction and gets a 120-second timeout; t and s are
            // always added, so SQL may use @t and @s without passing them.
            var command = new NpgsqlCommand(sql, C, Tx) { CommandTimeout = 120 };
            command.Parameters.AddWithValue("t", T);
            command.Parameters.AddWithValue("s", S);
            foreach (var (name, value) in ps)
                command.Parameters.AddWithValue(name, value);
            return command;
        }

        public async Task<bool> Has(string table, CancellationToken ct)
        {
            if (has.TryGetValue(table, out var known))
                return known;
            // to_regclass yields null for a missing relation instead of raising an error, so the
            // probe does not break the transaction.
            await using var command = Q("SELECT to_regclass(@name) IS NOT NULL", ("name", "evsaria_l0." + table));
            return has[table] = (bool)(await command.ExecuteScalarAsync(ct))!;
        }

        public async Task<List<T>> Json<T>(string sql, CancellationToken ct, params (string, object)[] ps)
        {
            await using var command = Q(sql, ps);
            await using var reader = await command.ExecuteReaderAsync(ct);
            var list = new List<T>();
            while (await reader.ReadAsync(ct))
                list.Add(JsonSerializer.Deserialize<T>(reader.GetString(0), Wire.Json)!);
            return list;
        }

        public async ValueTask DisposeAsync()
        {
            // The transaction is disposed before the connection it runs on.
            await Tx.DisposeAsync();
            await C.DisposeAsync();
        }
    }

    private sealed record Bucket(string Key, int Bps, string Fr, string Ar);
    private sealed record RateRow(Bucket B, long SalesNet, long SalesTax, long CreditNet, long CreditTax);
    private sealed partial record Deductible(int Bps, long Net, long Tax, long CreditNet, long CreditTax);
}
