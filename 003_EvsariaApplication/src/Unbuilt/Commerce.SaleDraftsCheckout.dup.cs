// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.SaleDraftsCheckout:CreateProductAsync (its Operations.TmsgRules.EnforceProduct / IUnitOfWork.TmsgModuleAsync exist nowhere in any part; built copy stores through AddProductAsync):46
    /// <summary>
    /// Création d’un article du catalogue.
    /// </summary>
    public Task<EntityResult> CreateProductAsync(Scope scope, Guid commandId, NewProduct request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.EditCatalog, commandId, "product.created", request, async tx =>
        {
            var product = Rules.Product(request);
            Operations.TmsgRules.EnforceProduct(product, await tx.TmsgModuleAsync(ct));
            await tx.SaveProductAsync(product, ct);
            return (new EntityResult(product.Id, product.Version), product.Id);
        }, ct);
}
