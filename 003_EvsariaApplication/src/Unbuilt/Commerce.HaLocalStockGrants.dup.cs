// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from dead code: nothing calls it; needs names that exist nowhere:135
    public async Task<Product> FreeLineProductAsync(
        Scope scope, NewFreeLine request, CancellationToken ct = default)
    {
        scope.Demand(Permission.CommerceSell);
        Require(request.ProductId != Guid.Empty, "InvalidId",
            "Article requis. / المادة مطلوبة.");
        await using IUnitOfWork tx = await coj.BeginAsync(scope, ct);
        using IDisposable td = TdBegin(scope, includeSuppliers: false);
        await RequireTradeDocsAsync(tx, ct);
        Product product = await tx.ProductAsync(request.ProductId, false, ct) ??
            throw new RuleException(
                "NOT_FOUND",
                "Article introuvable. / المادة غير موجودة.",
                404);
        // Clothing articles cannot be sold as a free line, since they need a chosen variant.
        if (product.ProductKind == "articleHabillement") throw new RuleException("HA_PRODUCT_VARIANT_REQUIRED", "Choisissez une variante habillement. / اختر متغير ملابس.");
        await tx.AttachOwnerAsync(scope, $"product:{request.ProductId}", ct);
        await TdResolveAsync(tx, "salesTaxRates", product.TaxRateId, null, "TAX_RATE", ct);
        await TdRevenueAsync(tx, product.RevenueAccountId, product.RevenueSubsidiaryId, ct);
        return product;
    }
}
