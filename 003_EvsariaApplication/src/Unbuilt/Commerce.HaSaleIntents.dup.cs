// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.HaSaleIntents.cs (built copy: HaPosOriginLine in Commerce.Habillement.cs):88
    /// <summary>
    /// Ligne d’origine d’une vente PDV : modèle, couleur, taille, produit
    /// et quantité.
    /// </summary>
    private sealed record HaPosOriginLine(
        Guid LineId,
        Guid ModelDocumentId,
        string ModelKey,
        int ColorIndex,
        string Size,
        Guid ProductId,
        int Quantity);
}
