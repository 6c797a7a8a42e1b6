using Evsaria.Core;

namespace Evsaria.Application;

// Remplacement d'un devis par sa version r+1 : Quote.NumberRevision = max(1, r)+1.
static class QuoteReplace
{
    // L'ancien devis est clôturé et relié à son successeur ; CancellationReason jamais null.
    public static Quote Cancelled(Quote old, Quote by) =>
        old with { Status = "Cancelled", Version = old.Version + 1, CancellationReason = "Remplacé par " + by.Number, ReplacedById = by.Id, ReplacedByNumber = by.Number };

    // Le donneur du numéro est clôturé sous un numéro d'annulation ; il garde OriginalNumber et NumberFreedAt/By/Reason.
    public static Quote Freed(Quote old, string cancelNumber, Guid byId, string reason, DateTimeOffset at, Guid user) =>
        old with { Status = "Cancelled", Version = old.Version + 1, Number = cancelNumber, OriginalNumber = old.Number,
            CancellationReason = "Remplacé par " + old.Number + " (nouvelle version, même numéro) : " + reason, ReplacedById = byId, ReplacedByNumber = old.Number,
            NumberFreedAt = at, NumberFreedBy = user, NumberFreedReason = reason };

    /// <summary>
    /// Revisions below 1 count as 1, so the next is never under 2: 0 or 1 gives 2, 3 gives 4. This
    /// matches the r+1 rule above, so a replacement always gets a revision above the quote it
    /// closes.
    /// </summary>
    public static int NextRevision(Quote old) => Math.Max(1, old.NumberRevision) + 1;
}
