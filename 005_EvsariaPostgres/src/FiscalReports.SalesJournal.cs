/*
 * Builds the bilingual sales journal report. SalesJournalAsync opens a scoped reader and collects
 * one JRow for each of these in the period: a posted sale, a sale cancellation, a credit note, a
 * credit-note reversal or a ticket invoice. Journal then turns those rows into columns, sorted
 * data rows, a totals row, KPIs and a summary object. Group supplies each row's per-rate HT/TVA
 * map. Amounts are long minor units, and integer rate keys are shown divided by 100 as
 * percentages.
 */
using System.Text.Json;
using Npgsql;
using Evsaria.Core;

namespace Evsaria.Postgres;

public static partial class FiscalReports
{
    static Etat Journal(string code, string titleFr, string titleAr, DateOnly from, DateOnly to,
        List<JRow> rows, bool purchases, List<string> notesFr, List<string> notesAr)
    {
        // Rate keys are taken from all rows and sorted descending. Key 0 is appended when absent
        // so an exempt HT column exists even with no rows, e.g. keys {900, 1900} become [1900,
        // 900, 0].
        var rc = rows.SelectMany(x => x.Rates.Keys).Distinct().OrderByDescending(x => x).ToList();
        if (!rc.Contains(0)) rc.Add(0);
        // Only positive rates get a TVA column; the 0 key has an HT column alone.
        var rates = rc.Where(x => x > 0).ToList();
        // A sales journal always shows the stamp column; a purchases journal shows it only when
        // some row has a nonzero stamp.
        var st = !purchases || rows.Any(x => x.Stamp != 0);
        var cols = new List<EtatCol> { new("Date", "التاريخ", "date"), new("N°", "الرقم", "text"), new("Type", "النوع", "text"), new(purchases ? "Fournisseur" : "Client", "الطرف", "text"), new("NIF", "ر.ت.ج", "text") };
        // The 0.## format drops trailing zeros, so key 1900 gives "HT 19 %" and 950 gives "HT 9.5
        // %".
        foreach (var r in rc) cols.Add(r > 0 ? new EtatCol($"HT {r / 100m:0.##} %", $"خ.ر {r / 100m:0.##} %", "money") : new EtatCol("HT exonéré / hors TVA", "خ.ر معفى / خارج الرسم", "money"));
        foreach (var r in rates) cols.Add(new EtatCol($"TVA {r / 100m:0.##} %", $"الرسم {r / 100m:0.##} %", "money"));
        if (st) cols.Add(new EtatCol("Timbre", "الطابع", "money"));
        cols.Add(new EtatCol("TTC", "م.ر", "money"));
        cols.Add(new EtatCol("Statut", "الحالة", "text"));
        var dr = new List<IReadOnlyList<object?>>();
        // The same At-then-Number ordering is repeated when the section's tones are built, which
        // keeps each tone aligned with its data row.
        foreach (var x in rows.OrderBy(x => x.At).ThenBy(x => x.Number, StringComparer.Ordinal))
        {
            List<object?> r = [CashDayRules.Day(x.At).ToString("yyyy-MM-dd"), x.Number, x.Type, x.Party, x.Nif ?? ""];
            // A rate the row lacks becomes 0, so every data row has as many cells as the header.
            foreach (var k in rc) r.Add(x.Rates.TryGetValue(k, out var v) ? v.Ht : 0L);
            foreach (var k in rates) r.Add(x.Rates.TryGetValue(k, out var v) ? v.Tva : 0L);
            if (st) r.Add(x.Stamp);
            r.Add(x.Ttc);
            r.Add(x.Status);
            dr.Add(r);
        }
        // The four empty strings fill the No., Type, party and NIF columns so totals line up under
        // the amount columns.
        List<object?> tot = [new EtatText("Total", "المجموع"), "", "", "", ""];
        foreach (var r in rc) tot.Add(rows.Sum(x => x.Rates.TryGetValue(r, out var v) ? v.Ht : 0L));
        foreach (var r in rates) tot.Add(rows.Sum(x => x.Rates.TryGetValue(r, out var v) ? v.Tva : 0L));
        if (st) tot.Add(rows.Sum(x => x.Stamp));
        tot.Add(rows.Sum(x => x.Ttc));
        tot.Add(new EtatText($"{rows.Count} documents", $"{rows.Count} وثيقة"));
        // These sums run over all of a row's rate keys, so they equal the sum of the per-rate
        // column totals.
        var h = rows.Sum(x => x.Rates.Values.Sum(v => v.Ht));
        var t = rows.Sum(x => x.Rates.Values.Sum(v => v.Tva));
        // The trailing anonymous object repeats the totals plus a per-rate breakdown that includes
        // the 0 key.
        return new Etat(code, titleFr, titleAr, $"Du {from:dd/MM/yyyy} au {to:dd/MM/yyyy}", $"من {from:dd/MM/yyyy} إلى {to:dd/MM/yyyy}",
            [new EtatKpi("Total HT", "المجموع خ.ر", h, null, "money"), new EtatKpi(purchases ? "TVA (factures)" : "TVA collectée", purchases ? "الرسم (الفواتير)" : "الرسم المحصل", t, null, "money"), new EtatKpi("Total TTC", "المجموع م.ر", rows.Sum(x => x.Ttc), null, "money"), new EtatKpi("Documents", "الوثائق", rows.Count, null, "int")],
            [new EtatSection(purchases ? "Journal des achats" : "Journal des ventes", purchases ? "دفتر المشتريات" : "دفتر المبيعات", cols, dr, tot, rows.OrderBy(x => x.At).ThenBy(x => x.Number, StringComparer.Ordinal).Select(x => x.Tone).ToArray(), null, null)], notesFr, notesAr,
            new
            {
                from, to, documents = rows.Count, ht = h, tva = t,
                ttc = rows.Sum(x => x.Ttc),
                stamp = rows.Sum(x => x.Stamp),
                rates = rc.Select(r => new { rate = r, ht = rows.Sum(x => x.Rates.TryGetValue(r, out var v) ? v.Ht : 0L), tva = rows.Sum(x => x.Rates.TryGetValue(r, out var v) ? v.Tva : 0L) }).ToArray(),
            });
    }

    public static async Task<Etat> SalesJournalAsync(NpgsqlDataSource src, Scope scope, DateOnly from, DateOnly to, CancellationToken ct)
    {
        Period(from, to);
        await using var r = await OpenAsync(src, scope, ct);
        // The window is half-open, from the start of from to the start of the day after to, so
        // queries using at>=@f AND at<@to cover the whole last day.
        var f = Start(from); var t = Start(to.AddDays(1));
        // Optional tables are probed first; when one is absent its data is simply skipped.
        var recaps = await r.Has("recaps", ct);
        var stamps = await r.Has("stamp_duties", ct);
        var rows = new List<JRow>();
        var cx = await FiscalRevenue.ContextAsync(r.C, r.Tx, r.T, r.S, ct);
        var recapIds = new HashSet<Guid>();
        if (recaps)
        {
            // This query has no date filter, so any sale ever in a recap is labelled as a recap
            // invoice.
            await using var c = r.Q("SELECT sale_id FROM evsaria_l0.recaps WHERE tenant_id=@t AND site_id=@s");
            await using var rd = await c.ExecuteReaderAsync(ct);
            while (await rd.ReadAsync(ct)) recapIds.Add(rd.GetGuid(0));
        }
        var refunded = new Dictionary<Guid, long>();
        if (stamps)
        {
            // Only negative stamp amounts inside the window are summed per sale; the result
            // becomes the stamp cell of that sale's cancellation row.
            await using var c = r.Q("SELECT sale_id,sum(amount_minor)::bigint FROM evsaria_l0.stamp_duties WHERE tenant_id=@t AND site_id=@s AND amount_minor<0 AND at>=@f AND at<@to GROUP BY sale_id", ("f", f), ("to", t));
            await using var rd = await c.ExecuteReaderAsync(ct);
            while (await rd.ReadAsync(ct)) refunded[rd.GetGuid(0)] = rd.GetInt64(1);
        }
        var saleNo = new Dictionary<Guid, string>();
        foreach (var ev in await FiscalRevenue.EventsAsync(r.C, r.Tx, r.T, r.S, f, t, ct))
        {
            // Items 2 to 4 of each rate tuple are grouped as rate, HT and TVA.
            var rates = Group(FiscalRevenue.Rates(ev, cx).Select(v => (v.Item2, v.Item3, v.Item4)));
            if (ev.Sale is { } s)
            {
                // The TTC cell is HT plus TVA over the grouped rates; the stamp goes in its own
                // column.
                var q = rates.Values.Sum(v => v.Ht + v.Tva);
                // A recap label takes precedence; otherwise a linked order or delivery makes it an
                // invoice, else a ticket.
                var type = recapIds.Contains(s.Id) ? new EtatText("Facture récapitulative", "فاتورة إجمالية")
                    : s.CustomerOrderId is not null || s.CustomerDeliveryId is not null ? new EtatText("Facture", "فاتورة")
                    : new EtatText("Ticket", "تذكرة");
                // A cancelled sale still appears at its posting date as validated, with a muted
                // tone. The cancellation itself is a separate row at the event date, carrying the
                // refunded stamp.
                if (ev.Kind == FiscalRevenue.Kind.Sale) rows.Add(new JRow(s.PostedAt, s.Number, type, s.CustomerName ?? "",
                    Nif(s.CustomerId, cx.Nif), rates, s.StampDutyMinor, q,
                    s.Status == "Cancelled" ? new EtatText($"Validée — annulée{(s.CancelledAt is { } c0 ? " le " + DayText(c0) : "")} (ligne d’annulation à sa date)", $"مصادق عليها — ألغيت{(s.CancelledAt is { } c1 ? " في " + DayText(c1) : "")}") : new EtatText("Validée", "مصادق عليها"),
                    s.Status == "Cancelled" ? "muted" : null));
                else rows.Add(new JRow(ev.At, s.Number, new EtatText("Annulation", "إلغاء"), s.CustomerName ?? "",
                    Nif(s.CustomerId, cx.Nif), rates, refunded.GetValueOrDefault(s.Id), q,
                    new EtatText($"ANNULATION de {s.Number} du {DayText(s.PostedAt)} — en négatif", $"إلغاء {s.Number} بتاريخ {DayText(s.PostedAt)} — بالسالب"), "bad"));
            }
            else
            {
                // An event without a sale is treated as a credit-note event.
                var c = ev.Credit!;
                // The original sale's number and customer name are cached per sale id, joined with
                // a \x1 separator. A missing sale caches "\x1", which yields an empty number and
                // name.
                if (!saleNo.TryGetValue(c.SaleId, out var no))
                {
                    await using var cmd = r.Q("SELECT number,payload->>'customerName' FROM evsaria_l0.sales WHERE tenant_id=@t AND site_id=@s AND id=@i", ("i", c.SaleId));
                    await using var rd = await cmd.ExecuteReaderAsync(ct);
                    no = await rd.ReadAsync(ct) ? rd.GetString(0) + "\x1" + (rd.IsDBNull(1) ? "" : rd.GetString(1)) : "\x1";
                    saleNo[c.SaleId] = no;
                }
                var p = no.Split('\x1'); var n = p[0]; var nm = p.Length > 1 ? p[1] : "";
                // A credit note carries no stamp and a negated TTC. Its reversal uses the reversal
                // number when present and a positive TTC.
                if (ev.Kind == FiscalRevenue.Kind.Credit) rows.Add(new JRow(c.At, c.Number, new EtatText("Avoir", "فاتورة تخفيضية"), nm, Nif(c.CustomerId, cx.Nif), rates, 0, -c.TotalMinor, new EtatText($"Avoir sur {n}", $"تخفيض على {n}"), "info"));
                else rows.Add(new JRow(ev.At, ev.ReversalNumber ?? c.Number, new EtatText("Extourne d’avoir", "إلغاء فاتورة تخفيضية"), nm, Nif(c.CustomerId, cx.Nif), rates, 0, c.TotalMinor, new EtatText($"EXTOURNE de l’avoir {c.Number} du {DayText(c.At)} (sur {n}) — en positif", $"إلغاء التخفيض {c.Number} بتاريخ {DayText(c.At)} — بالموجب"), "bad"));
            }
        }
        // Ticket invoices have no rates and zero stamp and TTC, so they add to the document count
        // but not to any amount. The NIF comes from the joined customer's taxId.
        if (await r.Has("ticket_invoices", ct))
        {
            await using var c = r.Q("""
                SELECT c.payload::text,cu.payload->'details'->>'taxId' FROM evsaria_l0.ticket_invoices c LEFT JOIN evsaria_l0.customers cu ON cu.tenant_id=c.tenant_id AND cu.id=c.customer_id
                WHERE c.tenant_id=@t AND c.site_id=@s AND c.at>=@f AND c.at<@to
                """, ("f", f), ("to", t));
            await using var rd = await c.ExecuteReaderAsync(ct);
            while (await rd.ReadAsync(ct))
            {
                // The payload is deserialized with the shared Wire.Json options and assumed
                // non-null.
                var i = JsonSerializer.Deserialize<TicketInvoice>(rd.GetString(0), Wire.Json)!;
                rows.Add(new JRow(i.At, i.Number, new EtatText("Facture de tickets", "فاتورة تذاكر"), i.CustomerName,
                    rd.IsDBNull(1) ? null : rd.GetString(1), [], 0, 0,
                    i.Status == "Cancelled" ? new EtatText("ANNULÉE — montants à 0", "ملغاة — المبالغ صفر") : new EtatText($"Reprend {i.Tickets.Count} ticket(s) déjà comptés ({(decimal)i.TotalMinor / 100m:N2} DA TTC) — montants à 0", $"تشمل {i.Tickets.Count} تذكرة محسوبة سابقا — المبالغ صفر"),
                    i.Status == "Cancelled" ? "bad" : "muted"));
            }
        }
        // Passing purchases as false selects sales labels and forces the stamp column.
        return Journal("JV", "Journal des ventes", "دفتر المبيعات", from, to, rows, false,
            [.. Note0Fr, "Une ligne par document à sa date d’émission ; une annulation est une ligne négative à la date d’annulation, l’extourne d’un avoir une ligne positive à sa date : un mois déjà déclaré ne change jamais.", "Factures de tickets : listées pour la suite des numéros, à 0 (les tickets sont déjà comptés).", "Colonnes HT et TVA : chiffre d’affaires fiscal (récapitulatif TVA figé du document ; consignes et soldes de reprise exclus). Timbre : perçu à l’émission (règlements ultérieurs : G50)."],
            [.. Note0Ar, "سطر لكل وثيقة بتاريخ إصدارها؛ الإلغاء سطر سالب بتاريخ الإلغاء، وإلغاء الفاتورة التخفيضية سطر موجب بتاريخه: الشهر المصرح به لا يتغير أبدا.", "فواتير التذاكر: مدرجة لتسلسل الأرقام بصفر (التذاكر محسوبة سابقا).", "أعمدة خارج الرسم والرسم: رقم الأعمال الجبائي (الكفالات وأرصدة الاسترجاع مستثناة). الطابع: المحصل عند الإصدار."]);
    }

    /// <summary>
    /// Sums H and T per rate key, then multiplies by sign: (1900,100,19) and (1900,50,9) give
    /// {1900:(150,28)}, or (-150,-28) with sign -1.
    /// </summary>
    static Dictionary<int, (long Ht, long Tva)> Group(IEnumerable<(int R, long H, long T)> x, int sign = 1)
        => x.GroupBy(v => v.R).ToDictionary(g => g.Key, g => (sign * g.Sum(v => v.H), sign * g.Sum(v => v.T)));

}
