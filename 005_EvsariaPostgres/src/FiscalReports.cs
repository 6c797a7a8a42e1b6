using System.Data;
using Evsaria.Application;
using Evsaria.Core;
using Npgsql;

namespace Evsaria.Postgres;

/// <summary>Fiscal aggregates: audit-trail verification and the VAT declarations. They read the
/// ledger itself, inside one read-only repeatable-read transaction.</summary>
public static partial class FiscalReports
{
  /// <summary>A customer credit that has not been reversed.</summary>
  const string NotReversed =
    "NOT EXISTS(SELECT 1 FROM evsaria_l0.customer_credit_reversals x WHERE (x.tenant_id,x.site_id,x.credit_id)=(c.tenant_id,c.site_id,c.id))";

  static readonly System.Collections.Concurrent.ConcurrentDictionary<(int Dossier, Guid T, Guid S), DateTimeOffset> LastVerify = new();
  public static TimeSpan VerifyInterval = TimeSpan.FromSeconds(60);

  static readonly string[] Note0Fr = ["État préparatoire calculé sur vos données : à vérifier avec votre comptable avant de le reporter sur le formulaire officiel."];
  static readonly string[] Note0Ar = ["كشف تحضيري محسوب من بياناتك: يُراجع مع محاسبك قبل نقله إلى الاستمارة الرسمية."];

  /// <summary>The first instant of a local day, in UTC.</summary>
  static DateTimeOffset Start(DateOnly d) => new DateTimeOffset(d.ToDateTime(TimeOnly.MinValue), CashDayRules.Algiers).ToUniversalTime();

  /// <summary>One repeatable-read READ ONLY transaction spanning every query of an aggregate.</summary>
  static async Task<R> OpenAsync(NpgsqlDataSource src, Scope scope, CancellationToken ct)
  {
    Demand(scope);
    var c = await src.OpenConnectionAsync(ct);
    try
    {
      var tx = await c.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
      // Set on the transaction before any query runs, so every read of the aggregate sees one
      // snapshot and none can write.
      await new NpgsqlCommand("SET TRANSACTION READ ONLY", c, tx).ExecuteNonQueryAsync(ct);
      return new R { C = c, Tx = tx, T = scope.TenantId, S = scope.SiteId };
    }
    catch
    {
      // Only the connection is released here; on success the returned R owns both the connection
      // and the transaction.
      await c.DisposeAsync();
      throw;
    }
  }

  /// <summary>The fiscal declarations are reserved to the manager, or to an account holding the
  /// other granting permission.</summary>
  public static void Demand(Scope s)
  {
    // The test admits CompanyAdmin or ReadCosts, the permission named in Details.
    if (!s.Can(Permission.CompanyAdmin) && !s.Can(Permission.ReadCosts))
      throw new RuleException("FORBIDDEN", "Les déclarations fiscales sont réservées au responsable, ou à un compte qui a le droit « Voir les coûts d’achat » ou « Fiscalité ». / مخصص للمسؤول.", 403)
        { Details = new { Needed = nameof(Permission.ReadCosts) } };
  }

  static async Task<IReadOnlyList<FiscalParam>> ParamsAsync(R r, CancellationToken ct) => await r.Has("fiscal_params", ct)
      ? await r.Json<FiscalParam>("SELECT payload::text FROM evsaria_l0.fiscal_params WHERE tenant_id=@t AND site_id=@s", ct) : [];

  static async Task<IReadOnlyList<FiscalRegimeEntry>> RegimesAsync(R r, CancellationToken ct) => await r.Has("fiscal_regimes", ct)
      ? await r.Json<FiscalRegimeEntry>("SELECT payload::text FROM evsaria_l0.fiscal_regimes WHERE tenant_id=@t AND site_id=@s", ct) : [];

  /// <summary>A sale belongs to the recap series when a recap row names it ; without the recaps
  /// table, none does.</summary>
  static string RecapCond(bool recaps) => recaps ? "EXISTS(SELECT 1 FROM evsaria_l0.recaps r WHERE r.tenant_id=s.tenant_id AND r.site_id=s.site_id AND r.sale_id=s.id)" : "false";

  /// <summary>SQL series membership of a sale : one condition per series, from stored columns.</summary>
  internal static string SalesSeriesCond(string series, bool recaps) => series switch
  {
    "recap" => RecapCond(recaps),
    // A facture comes from a customer order or a delivery ; never a recap.
    "facture" => "(s.payload->>'customerOrderId' IS NOT NULL OR s.payload->>'customerDeliveryId' IS NOT NULL) AND NOT " + RecapCond(recaps),
    _ => "s.payload->>'customerOrderId' IS NULL AND s.payload->>'customerDeliveryId' IS NULL AND NOT " + RecapCond(recaps),
  };

  /// <summary>The recomputed rolling digest of a series up to a horodatage : credits by their date,
  /// ticket invoices by theirs, sales by posting time ; ties by number in byte order, then by id.</summary>
  internal static async Task<(int Count, string Digest)> SeriesDigestAsync(NpgsqlConnection c, NpgsqlTransaction tx,
                                                                        Guid tenant, Guid site, string series, DateTimeOffset until, CancellationToken ct)
  {
    // The correction series has no document table of its own : its genesis digests nothing.
    if (series == "correction")
    {
      using var empty = new FiscalChain.DigestBuilder();
      return (0, empty.Done());
    }
    // Its result is not used below; only the recaps and ticket-invoice checks change the query.
    var chained = await Has("fiscal_chain");
    using var d = new FiscalChain.DigestBuilder();
    // Without the ticket-invoice table nothing was committed to digest.
    if (series == "facture-tickets" && !await Has("ticket_invoices")) return (0, d.Done());
    // The ORDER BY must match the order in which entries were chained, or the recomputed digest
    // differs; COLLATE "C" compares numbers byte by byte so the locale cannot reorder ties.
    var q = series switch
    {
      "avoir" => "SELECT c.payload::text FROM evsaria_l0.customer_credits c WHERE c.tenant_id=@t AND c.site_id=@s " + Ael("c") + " AND (c.payload->>'at')::timestamptz<=@u ORDER BY (c.payload->>'at')::timestamptz,c.number COLLATE \"C\",c.id",
      "facture-tickets" => "SELECT c.payload::text FROM evsaria_l0.ticket_invoices c WHERE c.tenant_id=@t AND c.site_id=@s " + Ael("c") + " AND c.at<=@u ORDER BY c.at,c.number COLLATE \"C\",c.id",
      // The three revenue series are three chains : a sale joins only its own series' digest.
      var ser => $"SELECT s.payload::text FROM evsaria_l0.sales s WHERE s.tenant_id=@t AND s.site_id=@s AND {SalesSeriesCond(ser, await Has("recaps"))} " + Ael("s") + " AND s.posted_at<=@u ORDER BY s.posted_at,s.number COLLATE \"C\",s.id",
    };
    // No timeout: the query reads every document of the series up to the horodatage.
    await using var cmd = new NpgsqlCommand(q, c, tx) { CommandTimeout = 0 };
    cmd.Parameters.AddWithValue("t", tenant); cmd.Parameters.AddWithValue("s", site); cmd.Parameters.AddWithValue("u", until.ToUniversalTime());
    // Sequential access streams each payload in column order, which the single GetString(0)
    // allows.
    await using var rd = await cmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess, ct);
    while (await rd.ReadAsync(ct))
      d.Add(series switch
      {
        "avoir" => FiscalChain.OfCredit(System.Text.Json.JsonSerializer.Deserialize<CustomerCredit>(rd.GetString(0), Wire.Json)!, ""),
        "facture-tickets" => FiscalChain.OfTicketInvoice(System.Text.Json.JsonSerializer.Deserialize<TicketInvoice>(rd.GetString(0), Wire.Json)!, ""),
        _ => FiscalChain.OfSaleV1(System.Text.Json.JsonSerializer.Deserialize<Sale>(rd.GetString(0), Wire.Json)!, ""),
      });
    // Count and digest cover only documents at or before the until instant, the moment the genesis
    // was written.
    return (d.Count, d.Done());

    async Task<bool> Has(string table) { await using var q = new NpgsqlCommand("SELECT to_regclass(@name) IS NOT NULL", c, tx); q.Parameters.AddWithValue("name", "evsaria_l0." + table); return (bool)(await q.ExecuteScalarAsync(ct))!; }
    // A document already chained one by one (seq>0) is not condensed again into the digest.
    static string Ael(string alias) => UnchainedFilter(alias, true);
  }

  public static async Task<object> VerifyAsync(NpgsqlDataSource src, Scope scope, CancellationToken ct)
  {
    Demand(scope);
    // At most once per dossier per minute and per scope: every run walks the whole chain in one
    // repeatable-read transaction, an unthrottled repeat is the cheap disk and connection-pool DoS.
    var now = DateTimeOffset.UtcNow;
    // The throttle key is the dossier plus the scope's tenant and site, so two sites of one
    // tenant, or two dossiers, never wait on each other.
    var key = (Evsaria.Core.DossierContext.Current, scope.TenantId, scope.SiteId);
    // TryGetValue then an indexer write is not one atomic step: two calls arriving together can
    // both pass the check.
    if (LastVerify.TryGetValue(key, out var last) && now - last < VerifyInterval)
    {
      // Rounded up so the wait given is never shorter than what remains; with 60 s and a run 12.3
      // s ago, 47.7 s remain and the message says 48 s.
      var wait = (int)Math.Ceiling((VerifyInterval - (now - last)).TotalSeconds);
      throw new Evsaria.Core.RuleException("VERIFY_RATE", $"Vérification déjà lancée il y a moins d’une minute : réessayez dans {wait} s. / تم التحقق منذ أقل من دقيقة: أعد المحاولة بعد {wait} ثانية.", 429) { Details = new { WaitSeconds = wait } };
    }
    // The time is recorded before the transaction opens, so a run that then fails, or finds the
    // module missing, still counts toward the interval.
    LastVerify[key] = now;
    await using var r = await OpenAsync(src, scope, ct);

    // An uninstalled control module has no chain ; there is no synthetic-chain fallback that
    // could report a false positive.
    if (!await r.Has("fiscal_chain", ct)) throw new RuleException("MODULE_NOT_INSTALLED", "Chaîne d’intégrité non installée : lancez le serveur une fois avec --init-fiscal-controls. / سلسلة السلامة غير مثبتة: شغّل الخادم مرة واحدة مع --init-fiscal-controls.", 409);

    var results = new List<ChainCheck>();
    foreach (var series in FiscalChain.Series)
    {
      var table = series switch { "avoir" => "customer_credits", "facture-tickets" => "ticket_invoices", _ => "sales" };
      // A series whose table is absent is reported as passing with zero entries rather than
      // failing.
      if (table == "ticket_invoices" && !await r.Has("ticket_invoices", ct))
      { results.Add(new ChainCheck(series, 0, true, null, null, null, null, null, null)); continue; }
      var v = new ChainVerifier(series);
      FiscalChainEntry? genesis = null;
      await using (var c = r.Q("SELECT series,seq,doc_id,number,at,content,prev_hash,hash,nif FROM evsaria_l0.fiscal_chain WHERE tenant_id=@t AND site_id=@s AND series=@x AND seq=0",
                               ("x", series)))
      await using (var rd = await c.ExecuteReaderAsync(ct))
        if (await rd.ReadAsync(ct)) genesis = ReadFiscalChainEntry(rd);
      string? genesisNow = null;
      if (genesis is not null)
      {
        // The genesis commits to what already existed when it was written, so its expected content
        // is rebuilt from the documents dated up to its own At.
        var (n, sha) = await SeriesDigestAsync(r.C, r.Tx, r.T, r.S, series, genesis.At, ct);
        genesisNow = FiscalChain.GenesisContent(series, n, sha);
      }
      // Without the sale_corrections table, correction entries have no version or document, so
      // every entry after the genesis is stepped with a null expectation.
      var corrections = await r.Has("sale_corrections", ct);
      if (series == "correction")
      {
        await using (var c = r.Q(corrections
          ? """
            SELECT f.series,f.seq,f.doc_id,f.number,f.at,f.content,f.prev_hash,f.hash,f.nif,k.version,k.after_doc::text,d.payload::text,
                   k.version=(SELECT max(x.version) FROM evsaria_l0.sale_corrections x WHERE x.tenant_id=k.tenant_id AND x.site_id=k.site_id AND x.sale_id=k.sale_id)
              FROM evsaria_l0.fiscal_chain f
              LEFT JOIN evsaria_l0.sale_corrections k ON k.tenant_id=f.tenant_id AND k.site_id=f.site_id AND k.id=f.doc_id AND f.seq>0
              LEFT JOIN evsaria_l0.sales d ON d.tenant_id=k.tenant_id AND d.site_id=k.site_id AND d.id=k.sale_id
             WHERE f.tenant_id=@t AND f.site_id=@s AND f.series=@x ORDER BY f.seq
            """
          : "SELECT f.series,f.seq,f.doc_id,f.number,f.at,f.content,f.prev_hash,f.hash,f.nif,NULL::int,NULL::text,NULL::text,NULL::boolean FROM evsaria_l0.fiscal_chain f WHERE f.tenant_id=@t AND f.site_id=@s AND f.series=@x ORDER BY f.seq",
          ("x", series)))
        {
          c.CommandTimeout = 0;
          await using var rd = await c.ExecuteReaderAsync(CommandBehavior.SequentialAccess, ct);
          // A correction entry is checked against its version's document : the sale as it stands
          // when that version is the latest, the version's recorded document otherwise. A genesis
          // is checked against the live digest of the series.
          while (await rd.ReadAsync(ct))
          {
            var e = ReadFiscalChainEntry(rd);
            var version = rd.IsDBNull(9) ? null : (int?)rd.GetInt32(9);
            var before = rd.IsDBNull(10) ? null : rd.GetString(10);
            var after = rd.IsDBNull(11) ? null : rd.GetString(11);
            // Column 12 is true only when this entry's version is the highest recorded for its
            // sale.
            var current = !rd.IsDBNull(12) && rd.GetBoolean(12);
            // Once the chain breaks, later entries are still stepped so the count covers the whole
            // series, but no document is parsed for them.
            if (v.Broken) { v.Step(e, null); continue; }
            // The latest version is checked against the live sale, an older one against the
            // after_doc that the next version replaced.
            var doc = current ? after : before;
            string? expected = e.Seq == 0 ? genesisNow : version is { } bv && doc is not null
              ? FiscalChain.OfCorrection(bv, System.Text.Json.JsonSerializer.Deserialize<Sale>(doc, Wire.Json)!, e.Nif) : null;
            v.Step(e, expected);
          }
        }
        var res = v.Result();
        // A correction missing from the chain is a fault the chain itself cannot reveal.
        if (res.Ok && corrections)
        {
          // Only the earliest correction absent from the chain is reported, and only when the
          // chain itself verified.
          await using var c = r.Q("SELECT k.id,k.payload->>'number',k.at FROM evsaria_l0.sale_corrections k WHERE k.tenant_id=@t AND k.site_id=@s AND NOT EXISTS(\n" +
            "  SELECT 1 FROM evsaria_l0.fiscal_chain f WHERE f.tenant_id=k.tenant_id AND f.site_id=k.site_id AND f.series=@x AND f.doc_id=k.id) ORDER BY k.at LIMIT 1",
            ("x", series));
          await using var rd = await c.ExecuteReaderAsync(ct);
          if (await rd.ReadAsync(ct))
            res = new ChainCheck(series, res.Count, false, null, rd.IsDBNull(1) ? null : rd.GetString(1),
              rd.GetGuid(0), "Une correction de facture n’est pas dans la chaîne d’intégrité.",
              "تصحيح فاتورة غير موجود في سلسلة السلامة.", new DateTimeOffset(DateTime.SpecifyKind(rd.GetDateTime(2), DateTimeKind.Utc)));
        }
        results.Add(res); continue;
      }
      {
      // Every other series checks each entry against its stored document ; a corrected sale is
      // checked against the document its first correction replaced, the state the chain recorded.
      var rcorr = table == "sales" && corrections;
      // When a sale has corrections, its entry is checked against the before_doc of the lowest
      // version; a deleted sale yields NULL, so no expected content.
      await using var c2 = r.Q($"SELECT f.series,f.seq,f.doc_id,f.number,f.at,f.content,f.prev_hash,f.hash,f.nif,{(rcorr ? "CASE WHEN d.id IS NULL THEN NULL ELSE coalesce(o.before_doc::text,d.payload::text) END" : "d.payload::text")} FROM evsaria_l0.fiscal_chain f\n" +
        $"LEFT JOIN evsaria_l0.{table} d ON d.tenant_id=f.tenant_id AND d.site_id=f.site_id AND d.id=f.doc_id AND f.seq>0\n" +
        (rcorr ? "LEFT JOIN LATERAL (SELECT k.before_doc FROM evsaria_l0.sale_corrections k WHERE k.tenant_id=f.tenant_id AND k.site_id=f.site_id AND k.sale_id=f.doc_id ORDER BY k.version LIMIT 1) o ON true\n" : "") +
        "WHERE f.tenant_id=@t AND f.site_id=@s AND f.series=@x ORDER BY f.seq", ("x", series));
      c2.CommandTimeout = 0;
      await using var rd2 = await c2.ExecuteReaderAsync(CommandBehavior.SequentialAccess, ct);
      while (await rd2.ReadAsync(ct))
      {
        var e = ReadFiscalChainEntry(rd2);
        // Null when the document row is missing or for the genesis, where the join is blocked by
        // seq>0.
        var conv = rd2.IsDBNull(9) ? null : rd2.GetString(9);
        if (v.Broken) { v.Step(e, null); continue; }
        var expected = e.Seq == 0 ? genesisNow
                     : conv is null ? null
                     : series switch
                     {
                       "avoir" => FiscalChain.OfCredit(System.Text.Json.JsonSerializer.Deserialize<CustomerCredit>(conv, Wire.Json)!, e.Nif),
                       "facture-tickets" => FiscalChain.OfTicketInvoice(System.Text.Json.JsonSerializer.Deserialize<TicketInvoice>(conv, Wire.Json)!, e.Nif),
                       _ => FiscalChain.OfSaleAs(e.Content, System.Text.Json.JsonSerializer.Deserialize<Sale>(conv, Wire.Json)!, e.Nif),
                     };
        v.Step(e, expected);
      }
      results.Add(v.Result());
      }
    }
    // The verdict, the time of the run and each series' result with its French and Arabic label.
    return new { ok = results.All(x => x.Ok), horodatage = DateTimeOffset.UtcNow,
      series = results.Select(x => new { series = x.Series, name = FiscalChain.Label(x.Series).fr, nameAr = FiscalChain.Label(x.Series).ar,
        x.Count, x.Ok, x.BrokenSeq, x.BrokenNumber, x.BrokenDocId, x.Reason, x.ReasonAr, brokenAt = x.BrokenAt }).ToArray() };
  }

  /// <summary>A bucket by rate, exemptions, franchise and non-applicable — a rate under a
  /// different legal category is a different bucket, never summed with the same number.</summary>
  static Bucket BucketOf(string code, int bps) => code switch
  {
    "FRANCHISE" => new("franchise", 0, "Ventes en franchise de TVA (attestation)", "مبيعات بالإعفاء (شهادة الشراء بالإعفاء)"),
    "NON_APPLICABLE" => new("hors_champ", 0, "Hors champ / non assujetti (IFU)", "خارج مجال الرسم / غير خاضع"),
    _ when bps <= 0 => new("exonere", 0, "Opérations exonérées", "عمليات معفاة"),
    _ => new("taux" + bps, bps, $"Opérations taxables à {bps / 100m:0.##} %", $"عمليات خاضعة لـ {bps / 100m:0.##} %"),
  };

  /// <summary>Taxable rates first, then exempt, franchise and out-of-scope.</summary>
  static int Order(Bucket b) => b.Key switch { "exonere" => 1, "franchise" => 2, "hors_champ" => 3, _ => 0 };

  /// <summary>Revenue of the period by VAT bucket, taxable rates by descending rate.</summary>
  static async Task<List<RateRow>> RatesAsync(R r, DateTimeOffset f, DateTimeOffset to, CancellationToken ct)
  {
    var x = await FiscalRevenue.ContextAsync(r.C, r.Tx, r.T, r.S, ct);
    var map = new Dictionary<string, (Bucket B, long HT, long TVA, long Avoir, long AvoirTVA)>();
    foreach (var e in await FiscalRevenue.EventsAsync(r.C, r.Tx, r.T, r.S, f, to, ct))
      foreach (var (code, bps, ht, tva) in FiscalRevenue.Rates(e, x))
      {
        var b = BucketOf(code, bps);
        // A missing key yields the default tuple, so the first line of a bucket starts every total
        // from zero.
        map.TryGetValue(b.Key, out var a); a.B = b;
        // Credit amounts are subtracted: an avoir appears as a negative figure beside its bucket's
        // sales.
        if (e.Credit is null) { a.HT += ht; a.TVA += tva; } else { a.Avoir -= ht; a.AvoirTVA -= tva; }   // an avoir reverses its rate's lines within their own bucket
        map[b.Key] = a;
      }
    // Buckets whose four totals are all zero are dropped; ordering puts taxable rates first,
    // highest rate first, then exempt, franchise and out-of-scope.
    return map.Values.Where(v => v.HT != 0 || v.TVA != 0 || v.Avoir != 0 || v.AvoirTVA != 0).Select(v => new RateRow(v.B, v.HT, v.TVA, v.Avoir, v.AvoirTVA)).OrderBy(a => Order(a.B)).ThenByDescending(b => b.B.Bps).ToList();
  }

  /// <summary>Deductible VAT by rate over the supplier invoices dated in the period, highest rate
  /// first.</summary>
  static async Task<List<Deductible>> DeductibleAsync(R r, DateTimeOffset f, DateTimeOffset to,
    IReadOnlyList<FiscalRegimeEntry> regimes, CancellationToken ct)
  {
    var map = new Dictionary<int, (long HT, long TVA, long AvoirHT, long AvoirTVA)>();
    foreach (var i in await r.Json<SupplierInvoice>("SELECT payload::text FROM evsaria_l0.supplier_invoices WHERE tenant_id=@t AND site_id=@s" +
        " AND (payload->>'invoiceDate')::timestamptz>=@f AND (payload->>'invoiceDate')::timestamptz<@to AND NOT " + NotTradeSql.OnlyInvoice("supplier_invoices"), ct,
        ("f", f), ("to", to)))
      foreach (var (bps, ht, tva) in DeductibleOf(i, regimes))
      {
        // Buckets are keyed by rate alone here, so purchases at the same rate always add together.
        map.TryGetValue(bps, out var a); a.HT += ht; a.TVA += tva; map[bps] = a;
      }
    // A supplier credit is prorated over its invoice's buckets by its amount.
    foreach (var (credit, s) in await CreditsWithInvoiceAsync(r, f, to, ct))
      foreach (var (bps, ht, tva) in Prorata(DeductibleOf(s, regimes), credit.AmountMinor, s))
      {
        map.TryGetValue(bps, out var a); a.AvoirHT += ht; a.AvoirTVA += tva; map[bps] = a;
      }
    // Unlike revenue, an all-zero rate is kept, since no filter is applied.
    return map.OrderByDescending(x => x.Key).Select(x => new Deductible(x.Key, x.Value.HT, x.Value.TVA, x.Value.AvoirHT, x.Value.AvoirTVA)).ToList();
  }

}
