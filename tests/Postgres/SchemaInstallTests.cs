using Npgsql;
using Xunit;

namespace Evsaria.Postgres.Tests;

/// <summary>
/// The schema of a new dossier through the code's own install path, on the local PostgreSQL
/// (EVSARIA_ADMIN_CONNECTION, from stubs/pg/start.sh), each test in a fresh lab database.
/// </summary>
public class SchemaInstallTests
{
    /// <summary>The core database's --init-* modules (--init-lab as Program.RunModuleAsync runs it), in the
    /// order of Installation.Inits (--init-documents works on the documents database, --init-demo-seeding
    /// is the server's).</summary>
    static readonly Func<NpgsqlDataSource, Task>[] Modules =
    [
        async s => { await new PostgresStore(s).InitializeLabAsync(); await new DraftSyncStore(s).InitializeAsync(); },
        s => ExpensesSchema.InstallAsync(s), s => PosPricingSchema.InstallAsync(s), s => WarehouseSchema.InstallAsync(s),
        s => HrSchema.InstallAsync(s), s => TreasurySchema.InstallAsync(s), s => SaleCostSchema.InstallAsync(s),
        s => LotSchema.InstallAsync(s), s => ReorderSchema.InstallAsync(s), s => StockSettingsSchema.InstallAsync(s),
        s => BackupsSchema.InstallAsync(s), s => UsersSchema.InstallAsync(s), s => StocktakeSchema.InstallAsync(s),
        s => PurchaseRequestsSchema.InstallAsync(s), s => CashForecastSchema.InstallAsync(s), s => SerialSchema.InstallAsync(s),
        s => PayrollSchema.InstallAsync(s), s => CompanySchema.InstallAsync(s), s => CashRegisterSchema.InstallAsync(s),
        s => SalesDocumentsSchema.InstallAsync(s), s => DocumentNumberingSchema.InstallAsync(s),
        async s => { await SuperetteSchema.InstallAsync(s); await SuperetteBoSchema.InstallAsync(s); },
        s => ModulesSchema.InstallAsync(s), s => RepairsSchema.InstallAsync(s), s => WorkshopSchema.InstallAsync(s),
        s => VariantsSchema.InstallAsync(s), s => LicenceStore.InstallAsync(s), s => WholesaleSchema.InstallAsync(s),
        s => StockOverrideSchema.InstallAsync(s), s => ExpenseFilesSchema.InstallAsync(s), s => ReceiptReversalsSchema.InstallAsync(s),
        s => FamiliesSchema.InstallAsync(s), s => LastPricesSchema.InstallAsync(s), s => TrustedDevices.InstallAsync(s),
        s => FiscalSchema.InstallAsync(s, Tenant, Site, User), s => FiscalDocsSchema.InstallAsync(s, Tenant, Site),
        s => FiscalControlsSchema.InstallAsync(s, Tenant, Site, User),
        s => VoucherSchema.InstallAsync(s), s => SalesCancellationsSchema.InstallAsync(s), s => DocumentTransfersSchema.InstallAsync(s),
        s => PurchaseCancellationsSchema.InstallAsync(s), s => FabricationSchema.InstallAsync(s), s => WorkersSchema.InstallAsync(s),
        s => ImportationsSchema.InstallAsync(s),
    ];

    // The server's lab identities (001 LabIds), which its --init-fiscal-* modules are run with.
    internal static readonly Guid Tenant = Guid.Parse("11111111-1111-4111-8111-111111111111");
    internal static readonly Guid Site = Guid.Parse("22222222-2222-4222-8222-222222222222");
    internal static readonly Guid User = Guid.Parse("33333333-3333-4333-8333-333333333333");

    /// <summary>Lays the whole schema of a new dossier, as the installer does.</summary>
    internal static async Task InstallAsync(NpgsqlDataSource source)
    {
        foreach (var install in Modules) await install(source);
    }

    [Fact]
    public async Task FullSchemaInstallsOnAnEmptyDatabaseAndAgainOnUpgrade()
    {
        await using var db = await LabDatabase.CreateAsync();
        await using var source = NpgsqlDataSource.Create(db.Connection);
        var store = new PostgresStore(source);
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.EnsureReadyAsync());
        // The installer runs every module on a new dossier, and all of them again on each upgrade.
        for (var run = 0; run < 2; run++) await InstallAsync(source);
        await store.EnsureReadyAsync();
    }

    /// <summary>A throw-away lab database (the only names the code's lab guard accepts), dropped at the end.</summary>
    internal sealed class LabDatabase : IAsyncDisposable
    {
        readonly string admin, name;
        public string Connection { get; }
        LabDatabase(string admin, string name)
        {
            (this.admin, this.name) = (admin, name);
            Connection = new NpgsqlConnectionStringBuilder(admin) { Database = name, Pooling = false }.ConnectionString;
        }

        public static async Task<LabDatabase> CreateAsync()
        {
            var admin = Environment.GetEnvironmentVariable("EVSARIA_ADMIN_CONNECTION")
                ?? throw new InvalidOperationException("EVSARIA_ADMIN_CONNECTION manquant : eval \"$(stubs/pg/start.sh)\".");
            var db = new LabDatabase(admin, "evsaria_ng_lab_l1d_draftsync_t" + Guid.NewGuid().ToString("N")[..12]);
            await db.AdminAsync("CREATE DATABASE " + db.name);
            return db;
        }

        async Task AdminAsync(string sql)
        {
            await using var connection = new NpgsqlConnection(admin);
            await connection.OpenAsync();
            await using var command = new NpgsqlCommand(sql, connection);
            await command.ExecuteNonQueryAsync();
        }

        public async ValueTask DisposeAsync() => await AdminAsync("DROP DATABASE IF EXISTS " + name + " WITH (FORCE)");
    }
}
