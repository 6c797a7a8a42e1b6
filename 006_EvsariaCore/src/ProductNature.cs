namespace Evsaria.Core;

// Changing whether an article tracks stock, or its unit, reinterprets its
// entire movement history, so the change is only allowed while the
// affected side has nothing to reinterpret.
public sealed record ChangeProductNature(
    Guid Id,
    int ExpectedVersion,
    bool TrackStock,
    string Unit);

public static class ProductNatureRules
{
    // Whether a proposed nature reinterprets history: it loses its stock, or
    // its unit moves. Either way the caller must first prove the affected
    // history is empty.
    public static bool NeedsEmptyStock(Product previous, ChangeProductNature request)
        => previous.TrackStock &&
            (!request.TrackStock ||
                Rules.Normalize(request.Unit) != Rules.Normalize(previous.Unit));

    public static Product Apply(
        Product previous, ChangeProductNature request,
        IReadOnlyList<string> blockers)
    {
        if (request.Id != previous.Id || request.ExpectedVersion < 1)
            throw new RuleException("INVALID_ID",
                "Article ou version invalide. / المادة أو النسخة غير صالحة.", 422);
        if (previous.Version != request.ExpectedVersion)
            throw new RuleException("VERSION_CONFLICT",
                "Cette fiche a changé. Rechargez-la avant de modifier. / تغيرت هذه البطاقة. أعد تحميلها قبل التعديل.", 409);
        var updated = Rules.Product(new(previous.Id, previous.Reference, previous.Name,
            request.Unit, request.TrackStock, previous.PriceMinor,
            previous.CostMinor, previous.TaxBps, 0, previous.Identifiers));
        // Compares the values after Rules.Product has processed them, so a request that differs
        // only in a form that processing removes counts as no change.
        if (updated.TrackStock == previous.TrackStock && updated.Unit == previous.Unit)
            throw new RuleException("NO_CHANGE",
                "La nature et l’unité sont déjà celles-ci. / النوع والوحدة هما نفسهما من قبل.", 422);
        // Blockers only matter when history would be reinterpreted; starting to track stock, or
        // changing the unit of an untracked article, passes even with blockers.
        if (NeedsEmptyStock(previous, request) && blockers.Count > 0)
        {
            // A request that still tracks stock must be changing the unit; otherwise the article
            // is losing its stock.
            var lead = request.TrackStock
                ? "L’unité ne peut pas changer"
                : "L’article ne peut pas devenir une prestation";
            var trail = request.TrackStock
                ? "لا يمكن تغيير الوحدة"
                : "لا يمكن تحويل المادة إلى خدمة";
            // Lists every blocker in both languages, joined by " ; " in French and "؛ " in Arabic.
            throw new RuleException("PRODUCT_IN_USE",
                $"{lead} : {string.Join(" ; ", blockers.Select(Bilingue.Fr))}. / {trail}: {string.Join("؛ ", blockers.Select(Bilingue.Ar))}.", 409);
        }
        // Only nature, unit and version change; every other field is carried over from the
        // previous record.
        return previous with
        {
            TrackStock = updated.TrackStock,
            Unit = updated.Unit,
            Version = previous.Version + 1
        };
    }
}
