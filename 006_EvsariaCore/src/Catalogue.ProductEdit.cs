/*
 * Applies an edit to a catalogue product. It checks the id and the expected version, then
 * validates the requested fields with Rules.Product while keeping the unit and stock tracking from
 * the previous product. Legacy identifiers and a replaced reference are kept, and the version
 * increases by one. Data the edit does not cover is carried over.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

public sealed record EditProduct(
    Guid Id,
    int ExpectedVersion,
    string Reference,
    string Name,
    long PriceMinor,
    long CostMinor,
    int TaxBps,
    IReadOnlyList<Identifier> Identifiers,
    // Optional; a null change leaves the image untouched.
    [property: JsonIgnore(
        Condition = JsonIgnoreCondition.WhenWritingNull)]
    ProductPhotoChange? Photo = null);

public static class CatalogueRules
{
    public static Product Apply(Product previous, EditProduct request)
    {
        // A bad id or a version below 1 is malformed input (422), unlike a stale version (409).
        if (request.Id != previous.Id || request.ExpectedVersion < 1)
            throw new RuleException("INVALID_ID",
                "Article ou version invalide. / المادة أو النسخة غير صالحة.", 422);
        if (previous.Version != request.ExpectedVersion)
            throw new RuleException("VERSION_CONFLICT",
                "Cette fiche a changé. Rechargez-la avant de modifier. / تغيرت هذه البطاقة. أعد تحميلها قبل التعديل.", 409);
        // Stops Version + 1 from overflowing.
        if (previous.Version == int.MaxValue)
            throw new RuleException("VERSION_LIMIT",
                "Limite de version atteinte. / تم بلوغ حد النسخ.", 409);

        // First pass: validates and normalises the requested fields.
        var updated = Rules.Product(new(request.Id, request.Reference,
            request.Name, previous.Unit, previous.TrackStock, request.PriceMinor,
            request.CostMinor, request.TaxBps, 0, request.Identifiers));
        var identifiers = updated.Identifiers.ToList();
        // Legacy identifiers survive even when the request omits them.
        foreach (var item in previous.Identifiers.Where(x => x.Kind == "legacy"))
            AddMissing(item);
        // Example: a reference changed from "A-1" to "A-2" adds ("legacy", "A-1", ""), unless an
        // equivalent identifier exists. Differences that Normalize removes do not count as a
        // rename.
        if (Rules.Normalize(previous.Reference) != Rules.Normalize(updated.Reference))
            AddMissing(new("legacy", previous.Reference, ""));
        // Second pass validates the merged identifier list.
        return Rules.Product(new(request.Id, updated.Reference, updated.Name,
            previous.Unit, previous.TrackStock, updated.PriceMinor,
            updated.CostMinor, updated.TaxBps, 0, identifiers)) with
        {
            Version = previous.Version + 1,
            // Classement et fiscalité sont des données gérées hors de cet
            // écran : le conserver évite qu’une correction nom/prix les efface.
            Classification = previous.Classification,
            Tariffs = previous.Tariffs,
            FiscalNature = previous.FiscalNature,
            // A null change keeps the current image; a new one validates
            // and replaces it.
            Photo = request.Photo == null
                ? previous.Photo
                : ProductPhotoRules.Validate(request.Photo.Base64)
        };

        void AddMissing(Identifier item)
        {
            // Kind must match exactly; value and context match after normalisation.
            if (!identifiers.Any(x => x.Kind == item.Kind &&
                Rules.Normalize(x.Value) == Rules.Normalize(item.Value) &&
                Rules.Normalize(x.Context) == Rules.Normalize(item.Context)))
                identifiers.Add(item);
        }
    }
}
