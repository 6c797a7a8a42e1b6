/*
 * Seeds demo data through the Commerce service, acting as a manager on a fixed seed device.
 * SeedAsync creates six catalogue products in a row without checking for existing ones.
 * SeedCustomersAsync can be re-run: it reads the current customers, products, drafts and sales,
 * and then creates or edits only what differs. It finishes by checking out up to four drafts with
 * fixed ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evsaria.Application;
using Evsaria.Core;

internal static class DemoSeed
{
    public static async Task SeedAsync(Commerce service)
    {
        // Every call in this method shares this manager scope; the last argument is null.
        var scope = new Scope(LabIds.Tenant, LabIds.Site, LabIds.Manager, LabIds.SeedDevice, Role.Manager, null);
        var products = new[]
        {
            new NewProduct(Guid.Parse("aaaaaaaa-0000-4000-8000-000000000001"), "FLT-001", "Filtre à huile · Atlas", "pièce", true, 125000, 80000, 1900, 24000, [new("barcode","200000000001"), new("oem","7700274177","Atlas"), new("supplier","FO-901")]),
            new NewProduct(Guid.Parse("aaaaaaaa-0000-4000-8000-000000000002"), "FLT-002", "Filtre à huile · Nord", "pièce", true, 145000, 95000, 1900, 12000, [new("barcode","200000000002"), new("oem","7700274177","Nord")]),
            new NewProduct(Guid.Parse("aaaaaaaa-0000-4000-8000-000000000003"), "CBL-001", "Câble électrique 2,5 mm²", "mètre", true, 12000, 7500, 900, 500000, [new("barcode","200000000003"), new("supplier","CABLE-25")]),
            new NewProduct(Guid.Parse("aaaaaaaa-0000-4000-8000-000000000004"), "SRV-001", "Prestation de diagnostic", "service", false, 350000, 0, 1900, 0, []),
            new NewProduct(Guid.Parse("aaaaaaaa-0000-4000-8000-000000000005"), "VIS-001", "Vis inox · unité", "pièce", true, 1500, 700, 1900, 200000, [new("barcode","200000000005")]),
            new NewProduct(Guid.Parse("aaaaaaaa-0000-4000-8000-000000000006"), "PMP-001", "Pompe · dernière pièce", "pièce", true, 1800000, 1200000, 1900, 1000, [new("barcode","200000000006"),new("legacy","P-OLD-42")])
        };
        // Products are created in array order, and each product's own Id is passed as the second
        // argument.
        foreach (var product in products)
            await service.CreateProductAsync(scope, product.Id, product);
    }
    public static async Task SeedCustomersAsync(Commerce service)
    {
        // This is the same manager scope as in SeedAsync, so seeded customers, tariffs and sales
        // land under the same tenant and site.
        var scope = new Scope(LabIds.Tenant, LabIds.Site, LabIds.Manager, LabIds.SeedDevice, Role.Manager, null);
        var customers = new[]
        {
            (Guid.Parse("dddddddd-0000-4000-8000-000000000001"), "DEMO-GROS-01", "DÉMO · Garage Atlas", "Gros"),
            (Guid.Parse("dddddddd-0000-4000-8000-000000000002"), "DEMO-DETAIL-01", "DÉMO · Atelier Nord", "Demi-gros")
        };
        // Existing customers are indexed by Id, so a re-run finds customers it created before
        // instead of adding duplicates.
        var known = (await service.CustomersAsync(scope)).ToDictionary(x => x.Id);
        foreach (var c in customers)
        {
            if (!known.TryGetValue(c.Item1, out var current))
                current = await service.CreateCustomerAsync(scope, Guid.NewGuid(), new NewCustomer(c.Item1, c.Item2, c.Item3));
            // The tariff name is compared case-insensitively. The edit carries the version just
            // read or returned by creation.
            if (!string.Equals(current.PreferredTariffName, c.Item4, StringComparison.OrdinalIgnoreCase))
                await service.EditCustomerTariffAsync(scope, Guid.NewGuid(), new EditCustomerTariff(current.Id, current.Version, c.Item4));
        }

        var tariffRows = new[]
        {
            (Guid.Parse("aaaaaaaa-0000-4000-8000-000000000001"), "Gros", 105000L),
            (Guid.Parse("aaaaaaaa-0000-4000-8000-000000000001"), "Demi-gros", 112000L),
            (Guid.Parse("aaaaaaaa-0000-4000-8000-000000000002"), "Gros", 120000L),
            (Guid.Parse("aaaaaaaa-0000-4000-8000-000000000002"), "Demi-gros", 130000L),
            (Guid.Parse("aaaaaaaa-0000-4000-8000-000000000003"), "Gros", 6500L),
            (Guid.Parse("aaaaaaaa-0000-4000-8000-000000000003"), "Demi-gros", 7000L)
        };
        // Rows are grouped by product, so each product is read once and edited at most once with
        // all of its tariff changes.
        foreach (var group in tariffRows.GroupBy(x => x.Item1))
        {
            var current = await service.ProductAsync(scope, group.Key);
            // A null tariff list counts as empty, so every row for that product is appended.
            var tariffs = (current.Tariffs ?? []).ToList();
            var changed = false;
            foreach (var row in group)
            {
                // A match replaces the entry only when PriceMinor differs. For example, an
                // existing "gros" tariff at 105000 is left as it is, and an unmatched name is
                // appended.
                var existing = tariffs.FindIndex(x => string.Equals(x.Name, row.Item2, StringComparison.OrdinalIgnoreCase));
                if (existing >= 0)
                {
                    if (tariffs[existing].PriceMinor != row.Item3)
                    {
                        tariffs[existing] = new ProductTariff(row.Item2, row.Item3);
                        changed = true;
                    }
                    continue;
                }
                tariffs.Add(new ProductTariff(row.Item2, row.Item3));
                changed = true;
            }
            // The edit is skipped when nothing changed, which keeps a re-run from bumping the
            // version.
            if (changed)
                await service.EditProductTariffsAsync(scope, Guid.NewGuid(), new EditProductTariffs(group.Key, current.Version, tariffs));
        }

        // Stable products referenced by deterministic draft ids. Re-running demo-seed can
        // therefore validate an existing sale without duplicating historical accounting rows.
        var products = new Dictionary<Guid, ProductView>();
        // Products are re-read after the tariff edits, so the versions stored in basket lines
        // reflect those edits.
        foreach (var productId in tariffRows.Select(x => x.Item1).Distinct())
            products[productId] = await service.ProductAsync(scope, productId);
        var sales = await service.SalesAsync(scope);
        var examples = new[]
        {
            (customers[0], "000000000001", new[] { (products[Guid.Parse("aaaaaaaa-0000-4000-8000-000000000001")], 2000L, "Gros"), (products[Guid.Parse("aaaaaaaa-0000-4000-8000-000000000003")], 10000L, "Gros") }, 150000L),
            (customers[0], "000000000002", new[] { (products[Guid.Parse("aaaaaaaa-0000-4000-8000-000000000002")], 1000L, "Gros") }, 0L),
            (customers[1], "000000000003", new[] { (products[Guid.Parse("aaaaaaaa-0000-4000-8000-000000000003")], 20000L, "Demi-gros") }, 100000L),
            (customers[1], "000000000004", new[] { (products[Guid.Parse("aaaaaaaa-0000-4000-8000-000000000001")], 3000L, "Demi-gros") }, 200000L)
        };
        var drafts = await service.DraftsAsync(scope);
        foreach (var sample in examples)
        {
            // The suffix builds a fixed id: "000000000001" gives
            // ffffffff-0000-4000-8000-000000000001, the same on every run.
            var draftId = Guid.Parse("ffffffff-0000-4000-8000-" + sample.Item2);
            // A draft that already has a posted sale is skipped entirely.
            if (sales.Any(x => x.DraftId == draftId && x.Status == "Posted")) continue;
            var draft = drafts.SingleOrDefault(x => x.Id == draftId);
            if (draft is null)
            {
                // Each line takes the product's id and current version, the tuple's long value and
                // the tariff name.
                var lines = sample.Item3.Select(x => new BasketLine(x.Item1.Id, x.Item2, x.Item1.Version, x.Item3)).ToArray();
                draft = await service.SaveDraftAsync(scope, Guid.NewGuid(),
                    new SaveDraft(draftId, 0, sample.Item1.Item3, lines, sample.Item1.Item1));
            }
            // A draft that exists but is neither in Draft status nor posted cannot be checked out,
            // so seeding stops with a 409.
            if (draft.Status != "Draft")
                throw new RuleException("DEMO_SEED_CONFLICT", "Un brouillon de démonstration est déjà fermé. / مسودة العرض مغلقة من قبل.", 409);
            await service.CheckoutAsync(scope, Guid.NewGuid(), new Checkout(draft.Id, draft.Version, sample.Item4));
        }

        Console.WriteLine("Jeu de démonstration créé : 2 clients, 2 tarifs client, 6 tarifs article et jusqu’à 4 ventes historiques avec soldes.");
    }
}
