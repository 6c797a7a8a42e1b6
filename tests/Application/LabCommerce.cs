using Evsaria.Application;
using Evsaria.Core;
using Evsaria.Postgres;
using Evsaria.Postgres.Tests;
using Npgsql;
using Xunit;

namespace Evsaria.Application.Tests;

/// <summary>
/// Commerce over the real store, as the server builds it (new Commerce(new PostgresStore(source), clock, null)),
/// on one fresh lab database per test class with the whole schema of a new dossier.
/// </summary>
public sealed class LabCommerce : IAsyncLifetime
{
    static readonly Guid SellerId = Guid.Parse("44444444-4444-4444-8444-444444444444");
    static readonly Guid Device = Guid.Parse("55555555-5555-4555-8555-555555555555");

    SchemaInstallTests.LabDatabase db = null!;
    NpgsqlDataSource source = null!;
    public Commerce Commerce { get; private set; } = null!;

    /// <summary>The server's lab scopes (001 LabIds): the manager, and the seller with no grants.</summary>
    public Scope Manager { get; } = new(SchemaInstallTests.Tenant, SchemaInstallTests.Site, SchemaInstallTests.User, Device, Role.Manager, null);
    public Scope Seller { get; } = new(SchemaInstallTests.Tenant, SchemaInstallTests.Site, SellerId, Device, Role.Seller, null);

    public async Task InitializeAsync()
    {
        db = await SchemaInstallTests.LabDatabase.CreateAsync();
        source = NpgsqlDataSource.Create(db.Connection);
        await SchemaInstallTests.InstallAsync(source);
        Commerce = new Commerce(new PostgresStore(source), TimeProvider.System, null);
    }

    public async Task DisposeAsync()
    {
        await source.DisposeAsync();
        await db.DisposeAsync();
    }

    /// <summary>A new stock article (0 % VAT, so totals do not hang on the pricing mode), read back.</summary>
    public async Task<ProductView> ProductAsync(long priceMinor, long openingMilli)
    {
        var id = Guid.NewGuid();
        var reference = "T-" + id.ToString("N")[..8].ToUpperInvariant();
        await Commerce.CreateProductAsync(Manager, Guid.NewGuid(),
            new NewProduct(id, reference, "Article " + reference, "pièce", true, priceMinor, priceMinor / 2, 0, openingMilli, []));
        return await Commerce.ProductAsync(Manager, id);
    }

    public async Task<long> StockAsync(Guid productId) => (await Commerce.ProductAsync(Manager, productId)).StockMilli;

    /// <summary>A till basket of one line, saved as the POS saves it.</summary>
    public async Task<Draft> DraftAsync(ProductView p, long quantityMilli, Guid? customerId = null, string name = "Client comptoir")
    {
        var pricing = await Commerce.PosPricingAsync(Manager);
        return await Commerce.SaveDraftAsync(Manager, Guid.NewGuid(),
            new SaveDraft(Guid.NewGuid(), 0, name, [new BasketLine(p.Id, quantityMilli, p.Version)], customerId, PricingVersion: pricing.Version));
    }

    /// <summary>Checkout by transfer (no cash stamp duty): the amount received, the rest left due.</summary>
    public Task<Sale> CheckoutAsync(Draft draft, long receivedMinor) =>
        Commerce.CheckoutAsync(Manager, Guid.NewGuid(), new Checkout(draft.Id, draft.Version, receivedMinor, "Transfer"));

    public async Task<Customer> CustomerAsync()
    {
        var id = Guid.NewGuid();
        return await Commerce.CreateCustomerAsync(Manager, Guid.NewGuid(), new NewCustomer(id, "C-" + id.ToString("N")[..8], "Client " + id.ToString("N")[..4]));
    }
}
