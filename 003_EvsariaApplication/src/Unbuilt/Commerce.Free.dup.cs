// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.Free.cs (no built copy: uncalled, see 003-left-out.md):7
    public async Task<Product> CreateFreeLineAsync(NewFreeLine request, Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.CreateProducts);
        // The CreateProducts permission alone is not enough. The account must also be able to
        // create or manage sales or purchases.
        if (!scope.Can(Permission.CreateSales) && !scope.Can(Permission.ManageSales)
            && !scope.Can(Permission.CreatePurchases) && !scope.Can(Permission.ManagePurchases))
        {
            throw new RuleException(
                "FORBIDDEN",
                "Les lignes libres sont réservées aux comptes qui font les devis, les factures ou les achats. / الأسطر الحرة مخصصة للحسابات التي تنجز عروض الأسعار أو الفواتير أو المشتريات.",
                403
            );
        }
        if (request is null)
        {
            throw new RuleException("INVALID_REQUEST", "Demande requise. / الطلب مطلوب.", 422);
        }
        var name = Rules.Text(request.Name, "Désignation", 160);
        var unit = string.IsNullOrWhiteSpace(request.Unit) ? "forfait" : Rules.Text(request.Unit, "Unité", ArchivePageSize);
        Rules.Money(request.PriceMinor);
        // Rates are in basis points, so only 0 %, 9 % and 19 % are accepted.
        if (request.TaxBps is not (0 or 900 or 1900))
        {
            throw new RuleException("INVALID_TAX", "Choisissez un taux de TVA de 0 %, 9 % ou 19 %. / اختر نسبة رسم على القيمة المضافة: 0 % أو 9 % أو 19 %.", 422);
        }

        await using var tx = await _store.BeginAsync(scope, ct);
        // The lock serialises free-line creation, so two concurrent requests cannot both miss the
        // lookup below and insert the same line twice.
        await tx.LockAsync("free-lines", ct);
        // L'idempotence passe par un nom canonique : recréer la même ligne libre pendant une
        // saisie lente ne doit pas doubler le catalogue.
        var existing = (await tx.ProductsAsync(Rules.Normalize(name), ct)).FirstOrDefault(item =>
            item.Active
            && item.Entity == DefaultEntity
            && item.Kind == "article"
            && Rules.Normalize(item.Name) == Rules.Normalize(name)
            && item.Unit == unit
            && item.PriceMinor == request.PriceMinor
            && item.CostMinor == request.PriceMinor
            && item.VatRateBps == request.TaxBps
            && !item.TaxExempt
            && (item.Classification.PrimaryFamilyId ?? item.Classification.ClassificationId) == FreeLineFamily);
        if (existing is not null)
        {
            return existing;
        }

        // Cost equals price and TaxExempt is false, matching the lookup above, so the next
        // identical request reuses this line. The code is "LIB-" plus the first 8 hex digits of a
        // new Guid in upper case, for example "LIB-3F2A9C1B".
        var product = new Product(
            Guid.NewGuid(),
            "LIB-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant(),
            name,
            unit,
            false,
            request.PriceMinor,
            request.PriceMinor,
            request.TaxBps,
            Entity: 1,
            Identifiers: [],
            Classification: new ProductClassification(FreeLineFamily)
        );
        await tx.AddProductAsync(product, ct);
        await tx.AuditAsync("product.free-line", product.Id, ct);
        await tx.CommitAsync(ct);
        return product;
    }
}
