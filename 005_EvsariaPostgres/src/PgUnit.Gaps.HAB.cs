using Evsaria.Application;
using Evsaria.Core;

namespace Evsaria.Postgres;

// IUnitOfWork members of IUnitOfWork.HAB.cs (gros tier editing, helper habpos).
internal sealed partial class PgUnit
{
    public async Task<(Product Product, bool Changed)> SetTierPriceAsync(Guid productId, string tariff, long priceMinor,
        int expectedVersion, DateTimeOffset at, Guid commandId, CancellationToken ct)
    {
        var current = await ProductAsync(productId, true, ct)
            ?? throw new RuleException("NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
        var name = (tariff ?? "").Trim();
        // The empty tier is the base price, as the gros grid shows it; a named tier goes through
        // the product's tariff rules (version check, name and amount checks).
        Product next;
        if (name == "")
        {
            if (current.Version != expectedVersion)
                throw new RuleException("VERSION_CONFLICT", "La fiche a changé. Rechargez-la. / تغيرت البطاقة. أعد تحميلها.", 409);
            Rules.Money(priceMinor);
            next = current with { PriceMinor = priceMinor, Version = current.Version + 1 };
        }
        else
            next = ProductTariffRules.Apply(current, new EditProductTariffs(current.Id, expectedVersion,
                GrosRules.WithPrice(current.Tariffs ?? [], name, priceMinor)));
        var old = name == "" ? current.PriceMinor
            : current.Tariffs?.FirstOrDefault(t => Rules.Normalize(t.Name) == Rules.Normalize(name))?.PriceMinor;
        await UpdateProductAsync(next, current.Version, ct);
        return (next, old != priceMinor);
    }

    public async Task DeleteGrosTierAsync(string tariff, CancellationToken ct)
    {
        var key = Rules.Normalize((tariff ?? "").Trim());
        if (key == "") return;
        // Names are matched after Rules.Normalize, as the grid matches tiers to product tariffs.
        var products = await Many<Product>("SELECT payload::text FROM evsaria_l0.products WHERE tenant_id=@t AND jsonb_typeof(payload->'tariffs')='array' ORDER BY id FOR UPDATE", ct);
        foreach (var p in products.Where(p => p.Tariffs?.Any(t => Rules.Normalize(t.Name) == key) == true))
        {
            var left = p.Tariffs!.Where(t => Rules.Normalize(t.Name) != key).ToArray();
            await UpdateProductAsync(p with { Tariffs = left.Length == 0 ? null : left, Version = p.Version + 1 }, p.Version, ct);
        }
    }
}
