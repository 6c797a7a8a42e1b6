// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.BoClientsPricing:SaveBoClientAsync (another SaveBoClient: Details/Code/CommandId, IUnitOfWork.SaveCustomerAsync; rewritten on Core's SaveBoClient):71
    /// <summary>Enregistre un client (fiche partenaire et tarif préféré).</summary>
    public System.Threading.Tasks.Task<Customer> SaveBoClientAsync(
        Scope scope, System.Guid commandId, SaveBoClient request, System.Threading.CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Write, commandId, "customer.saved", request, async tx =>
        {
            // The displayed tariff name is checked before the client details are normalized.
            CatalogueRules.ClaimDisplay(request.Tariff, "Prix 1 à afficher");
            var d = request.Details == null ? null
                : PartnerDetailsRules.Normalize(request.Details with
                {
                    NameAr = CatalogueRules.ClaimDisplay(request.Details.NameAr, "Nom en arabe"),
                    Address = CatalogueRules.ClaimDisplay(request.Details.Address, "Adresse") ?? "",
                    City = CatalogueRules.ClaimDisplay(request.Details.City, "Ville") ?? "",
                    Phone = CatalogueRules.ClaimDisplay(request.Details.Phone, "Téléphone"),
                    Email = CatalogueRules.ClaimDisplay(request.Details.Email, "E-mail"),
                    TaxId = CatalogueRules.ClaimDisplay(request.Details.TaxId, "IF") ?? "",
                    Notes = CatalogueRules.ClaimDisplay(request.Details.Notes, "Note"),
                });
            var c = await tx.SaveCustomerAsync(new SaveCustomer(request.CustomerId, request.Code,
                    request.Name, PreferredTariffName: CatalogueRules.ClaimDisplay(request.Tariff, "Prix 1 à afficher") ?? "",
                    Details: d, Archived: request.Archived, ExpectedVersion: request.ExpectedVersion),
                cok.GetUtcNow(), request.CommandId, ct);
            return (c, request.CommandId);
        }, ct);
}
