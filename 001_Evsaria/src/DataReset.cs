using Evsaria.Core;
using Evsaria.Server;
using Npgsql;

/// <summary>
/// جدول/وعاء إعادة ضبط البيانات العملية (docs/الإدارة.md، القسم السادس).
/// من وظائف الخادم لأن عليه أصول النسخ الاحتياطي والقفل وBD المستندات (ض6.8):
/// الوعاء أولاً ثم الجدول — نفسهما مع الخطاطة الاحتياطية.
/// </summary>
public static class DataReset
{
    // ت آ.4: the built-in backup module is used first. The dump below remains the
    // last-resort fallback when the module or its folder is unavailable.
    public static async Task<string[]> BackupAsync(string installRoot, string connection,
        string documents, CancellationToken ct, string label = "avant-reinitialisation")
    {
        // Any failure other than cancellation or a RuleException is turned into RESET_BACKUP
        // below, so callers can erase only after this method returns normally.
        try
        {
            var ctx = BuiltinBackup.For(DossierContext.Current);
            if (ctx is { Available: true })
            {
                try
                {
                    // Low-disk and cancellation errors escape this catch. Only other failures of
                    // the built-in module fall through to the legacy paths.
                    return await ctx.BackupBehindLockAsync(label, ct); // the built-in contract
                }
                catch (Exception e) when (!BuiltinBackup.IsLowDisk(e) && e is not OperationCanceledException)
                {
                    BuiltinBackup.LogFallback(label, e); // degrade LOUDLY to the legacy dump
                }
            }
            // An empty or null installRoot skips the installation backup and goes straight to
            // pg_dump. A root without config.json does the same.
            if (installRoot is { Length: > 0 })
            {
                var d = installRoot; // historical path unchanged when the module elected the legacy one
                if (File.Exists(Path.Combine(d, "config.json")))
                    return await Installation.DirectBackupAsync(
                        d, DossierContext.Current > 1
                            ? Path.Combine(d, "sauvegardes", $"dossier-{DossierContext.Current:0000}")
                            : Path.Combine(d, "sauvegardes"),
                        label, DossierContext.Current);
            }
            // The environment variable overrides the default folder, but only when it is
            // non-empty.
            var folder = Environment.GetEnvironmentVariable("EVSARIA_RESET_BACKUP_DIR");
            if (folder is not { Length: > 0 })
                folder = Path.Combine(AppContext.BaseDirectory, "sauvegardes-securite");
            Directory.CreateDirectory(folder);
            // The stamp uses local time at second precision, so two backups with the same label in
            // the same second would target the same file names.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            var files = new List<string>();
            // The store is dumped before the documents database. An empty connection string skips
            // its dump, so the result may hold zero, one or two paths.
            foreach (var (conn, tag) in new[] { (connection, "magasin"), (documents, "documents") })
            {
                if (string.IsNullOrEmpty(conn)) continue;
                var b      = new NpgsqlConnectionStringBuilder(conn);
                var file   = Path.Combine(folder, $"{label}-{stamp}-{tag}.dump");
                var psi    = new System.Diagnostics.ProcessStartInfo("pg_dump")
                {
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    UseShellExecute = false, CreateNoWindow = true,
                };
                // Arguments go through ArgumentList, so paths and names with spaces reach pg_dump
                // unquoted and intact. An empty database name lets pg_dump pick its own default.
                foreach (var a in new[] { "-h", b.Host ?? "127.0.0.1",
                                          "-p", b.Port.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                          "-U", b.Username ?? "postgres",
                                          "-Fc", "-f", file, b.Database ?? "" })
                    psi.ArgumentList.Add(a);
                // The password goes through PGPASSWORD rather than the command line.
                if (!string.IsNullOrEmpty(b.Password)) psi.Environment["PGPASSWORD"] = b.Password;
                using var p = System.Diagnostics.Process.Start(psi) ?? throw new InvalidOperationException("pg_dump introuvable.");
                // Stderr is read concurrently with stdout. Reading one to the end before the other
                // could block pg_dump once the unread pipe fills.
                var err = p.StandardError.ReadToEndAsync(ct);
                await p.StandardOutput.ReadToEndAsync(ct);
                await p.WaitForExitAsync(ct);
                // A zero exit code alone is not trusted: a missing or empty file also counts as a
                // failed dump.
                if (p.ExitCode != 0 || !File.Exists(file) || new FileInfo(file).Length == 0)
                    throw new InvalidOperationException((await err).Trim());
                files.Add(file);
            }
            return files.ToArray();
        }
        catch (Exception e) when (e is not OperationCanceledException && e is not RuleException)
        {
            // A backup impossible for any reason never leaves the endpoint with an
            // unhandled error: the message is shown and nothing is erased.
            throw new RuleException("RESET_BACKUP",
                "Copie de sécurité impossible : rien n’a été effacé. / "
                + "تعذرت النسخة الاحتياطية: لم يحذف شيء. " + e.Message, 500);
        }
    }

    /// <summary>
    /// Returns the number of tables truncated across both databases, not a row count. The store is
    /// emptied first, so a failure on the documents database leaves the store already erased.
    /// With <paramref name="keepConfig"/> the configuration stays (KeepConfig, its documents of
    /// trade_docs and the document templates); otherwise only the licence is spared (Keep).
    /// </summary>
    public static async Task<int> EraseAsync(NpgsqlDataSource store, string? documents,
        CancellationToken ct, bool keepConfig = false)
    {
        int n = 0;
        await using (var c = await store.OpenConnectionAsync(ct))
        {
            n += await TruncateAsync(c, "evsaria_l0", keepConfig ? KeepConfig : Keep, ct);
            // trade_docs is kept with the configuration: only its business documents go.
            if (keepConfig)
                await using (var q = new NpgsqlCommand("DELETE FROM evsaria_l0.trade_docs WHERE NOT (" + KeepDocsSql + ")", c))
                    await q.ExecuteNonQueryAsync(ct);
        }
        if (!string.IsNullOrEmpty(documents)) // ض6.8: the documents volume too
        {
            await using var c = new NpgsqlConnection(documents);
            await c.OpenAsync(ct);
            // In the documents database only "meta" is kept, and the templates with the configuration.
            n += await TruncateAsync(c, "evsaria_documents", keepConfig ? KeepDocumentsDb : new[] { "meta" }, ct);
        }
        return n;
    }

    /// <summary>
    /// Lists schema-qualified, identifier-quoted table names, sorted, excluding the keep list. An
    /// empty keep array excludes nothing.
    /// </summary>
    static async Task<List<string>> TablesAsync(NpgsqlConnection c, string schema,
        string[] keep, CancellationToken ct)
    {
        var tables = new List<string>();
        await using var q = new NpgsqlCommand(
            "SELECT format('%I.%I',schemaname,tablename) FROM pg_tables "
            + "WHERE schemaname=@s AND NOT (tablename = ANY(@k)) ORDER BY 1", c);
        q.Parameters.AddWithValue("s", schema);
        q.Parameters.AddWithValue("k", keep);
        await using (var r = await q.ExecuteReaderAsync(ct))
            while (await r.ReadAsync(ct)) tables.Add(r.GetString(0));
        return tables;
    }

    /// <summary>
    /// Tables preserved as licence, users and setup data when EraseAsync keeps the configuration
    /// (production start, data reset); a full erase uses the shorter Keep list.
    /// </summary>
    public static readonly string[] KeepConfig =
    {
        "licence_state", "licence_postes", "schema_version", "trial_registration",
        "app_users", "trusted_devices", "company_profile", "module_settings", "pos_layouts",
        "pos_pricing", "superette_settings", "stock_settings", "stock_override_settings", "stock_pins",
        "catalogue_settings", "payroll_settings", "document_numbering", "audit", "backup_runs",
        "trade_docs", "treasury_accounts", "treasury_mappings", "warehouses", "doc_settings",
        "fiscal_regimes", "fiscal_params", "fiscal_settings", "demo_seeding", "poste_codes"
    };
    public static readonly string[] Counters =
    {
        "counters", "document_counters", "quote_counters", "customer_order_counters",
        "production_counters", "treasury_counters", "warehouse_counters", "doc_counters",
        "fiscal_numbers"
    };

    static readonly string[] KeepDocumentsDb = { "meta", "heads", "versions" }; // ض, "tous docs"

    public static async Task<Dictionary<string, long>> CountsAsync(NpgsqlDataSource store,
        CancellationToken ct)
    {
        // Each count is a separate query on one connection. A table that cannot be queried reports
        // 0 instead of failing the whole summary.
        var map = new Dictionary<string, string>
        {
            ["articles"] = "SELECT count(*) FROM evsaria_l0.products",
            ["familles"] = "SELECT count(*) FROM evsaria_l0.product_families",
            ["clients"] = "SELECT count(*) FROM evsaria_l0.customers",
            ["fournisseurs"] = "SELECT count(*) FROM evsaria_l0.suppliers",
            ["ventes"] = "SELECT count(*) FROM evsaria_l0.sales",
            ["achats"] = "SELECT count(*) FROM evsaria_l0.purchase_orders",
            ["devis"] = "SELECT count(*) FROM evsaria_l0.quotes",
            ["commandes"] = "SELECT count(*) FROM evsaria_l0.customer_orders",
            ["mouvements"] = "SELECT count(*) FROM evsaria_l0.movements",
            ["caisses"] = "SELECT count(*) FROM evsaria_l0.cash_sessions",
            ["depenses"] = "SELECT count(*) FROM evsaria_l0.expenses",
            ["salaries"] = "SELECT count(*) FROM evsaria_l0.hr_employees",
            ["metier"] = "SELECT count(*) FROM evsaria_l0.trade_docs WHERE NOT (" + KeepDocsSql + ")",
            ["utilisateurs"] = "SELECT count(*) FROM evsaria_l0.app_users",
            ["comptesTresorerie"] = "SELECT count(*) FROM evsaria_l0.treasury_accounts",
            ["depots"] = "SELECT count(*) FROM evsaria_l0.warehouses",
        };
        var res = new Dictionary<string, long>();
        await using var c = await store.OpenConnectionAsync(ct);
        foreach (var (k, v) in map)
        {
            try
            {
                await using var q = new NpgsqlCommand(v, c);
                res[k] = Convert.ToInt64(await q.ExecuteScalarAsync(ct));
            }
            catch (PostgresException)
            {
                res[k] = 0; // محدود بعد تجربة منتهية، ض5
            }
        }
        return res;
    }

    /// <summary>
    /// The only store tables a full EraseAsync spares: licence, schema version and trial registration.
    /// </summary>
    static readonly string[] Keep =
        { "licence_state", "licence_postes", "schema_version", "trial_registration" };

    /// <summary>SQL predicate of the business docs kept by a full erase;
    /// the count of business docs excludes them.</summary>
    public const string KeepDocsSql = "kind LIKE '%.settings' OR kind LIKE '%.\\_order' ESCAPE '\\' OR kind IN "
        + "('setup.state','users.profiles','al.scales','prod.postes','sv.tpl','fiscal.timbre-prevu')";

    static async Task<int> TruncateAsync(NpgsqlConnection c, string schema, string[] keep,
        CancellationToken ct, bool cascade = true)
    {
        var tables = new List<string>();
        await using (var q = new NpgsqlCommand(
            "SELECT format('%I.%I',schemaname,tablename) FROM pg_tables "
            + "WHERE schemaname=@s AND NOT (tablename = ANY(@k)) ORDER BY 1", c))
        {
            q.Parameters.AddWithValue("s", schema);
            q.Parameters.AddWithValue("k", keep);
            await using var r = await q.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) tables.Add(r.GetString(0));
        }
        // With nothing to truncate, no transaction is opened and 0 is returned.
        if (tables.Count == 0) return 0;
        await using var tx = await c.BeginTransactionAsync(ct);
        // set_config with is_local=true scopes the maintenance flag to this transaction, so it
        // resets at commit or rollback.
        await using (var q = new NpgsqlCommand(
            "SELECT set_config('evsaria.fiscal_maintenance','on',true)", c, tx))
            await q.ExecuteNonQueryAsync(ct);
        // All tables go into one TRUNCATE, so the erase is all-or-nothing. CASCADE also empties
        // tables that reference them, even tables in the keep list.
        await using (var q = new NpgsqlCommand(
            "TRUNCATE " + string.Join(",", tables) + " RESTART IDENTITY" +
            (cascade ? " CASCADE" : ""), c, tx))
            await q.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
        return tables.Count;
    }
}
