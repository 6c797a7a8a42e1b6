/*
 * Saves a PcConsigne deposit in one transaction: a Version of 0 creates it, and any other Version
 * loads and locks the stored copy, which must match that Version exactly. The request is checked
 * for type, amount, dates and status. It is then copied with its kept or newly allocated CG
 * number, the next version and normalised text fields. Core stock is rewritten only around a
 * rendue consigne, and only a new consigne records a Deposit cash move.
 */
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>Business handlers. Every operation: one transaction, validate, mutate, audit. Returns the aggregate id for the audit row.</summary>
public sealed partial class Commerce
{
    public Task<(PcConsigne, Guid)> PcSaveAsync(Scope scope, PcConsigne request, CancellationToken ct) =>
        InTransactionAsync(scope, async tx =>
        {
            await RequireTradeDocsAsync(tx, ct);
            // Today() is read once, so the future-date check and the Back stamp use the same day.
            var incoming = request; var today = Today();
            PcConsigne? existing = incoming.Version == 0 ? null
                : await DocAsync<PcConsigne>(tx, PcCons, incoming.Id, locked: true, ct)
                        ?? throw new RuleException("NOT_FOUND", "Consigne introuvable. / الكفالة غير موجودة.", 404);
            // Optimistic check: a stored version 3 accepts only an incoming Version 3, and a new
            // consigne must arrive with Version 0.
            if ((existing?.Version ?? 0) != incoming.Version)
                throw new RuleException("VERSION_CONFLICT",
                    "Cette consigne a été modifiée entre-temps. Rechargez la page. / عدلت هذه الكفالة في الأثناء. أعد تحميل الصفحة.", 409);
            if (!PcRules.Types.Contains(incoming.Type))
                throw new RuleException("INVALID_TYPE", "Type de consigne inconnu. / نوع كفالة غير معروف.", 422);
            // Bounds are in minor units and inclusive: 1*100*100 = 10 000 (100 DA) up to 50
            // 000*100 = 5 000 000 (50 000 DA).
            if (incoming.AmountMinor is < 1L * 100 * 100 or > 50000L * 100)
                throw new RuleException("INVALID_AMOUNT", "Consigne : de 100 à 50 000 DA. / الكفالة: من 100 إلى 50 000 دج.", 422);
            if (incoming.Date > today)
                throw new RuleException("INVALID_DATE", "Date de vente dans le futur. / تاريخ البيع في المستقبل.", 422);
            // A due date equal to the sale date is accepted.
            if (incoming.Due < incoming.Date)
                throw new RuleException("INVALID_DUE", "Échéance avant la vente. / الاستحقاق قبل البيع.", 422);
            if (incoming.Status is not ("due" or "rendue" or "facturee"))
                throw new RuleException("INVALID_STATUS", "Statut inconnu. / حالة غير معروفة.", 422);
            // rendue/facturee are changed only through their dedicated actions — a plain Save may not toggle back and forth.
            if (incoming.Status != (existing?.Status ?? "due"))
                throw new RuleException("STATUS_BY_ACTION",
                    "Carcasse rendue ou consigne facturée : utilisez les boutons « Rendue » ou « Facturer ». / القطعة القديمة أعيدت أو الكفالة فوترت: استعمل زري « أعيدت » أو « فوترة ».", 409);
            // While the consigne is rendue, Back keeps the stored value, or today when there is
            // none; otherwise it is cleared. A blank Note becomes null.
            var d = incoming with
            {
                Number = existing?.Number ?? await NextNumberAsync(tx, PcCons, "CG", ct),
                Version = incoming.Version + 1,
                Client = Rules.Text(incoming.Client, "Client", 80),
                Phone = PcRules.Phone(incoming.Phone),
                Back = incoming.Status == "rendue" ? existing?.Back ?? today : null,
                Note = string.IsNullOrWhiteSpace(incoming.Note) ? null : Rules.Text(incoming.Note, "Remarque", 160)
            };
            var wasRendue = existing?.Status == "rendue";
            var nowRendue = d.Status == "rendue";
            // With the status held fixed above, the case that reaches here is a rendue consigne
            // whose Type changed: the old type loses one unit, then the new type gains one, so A
            // to B gives A -1 and B +1.
            if (wasRendue != nowRendue || (wasRendue && existing!.Type != d.Type))   // stock follows the carcass
            {
                var c = await CoresAsync(tx, ct);
                var stock = wasRendue
                    ? Bump(c, existing!.Type, d: -1)
                    : PcRules.Types.ToDictionary(t => t, t => c.Stock.TryGetValue(t, out var v) ? v : 0);
                // Bump receives c with the already adjusted stock, so the decrement above is kept.
                if (nowRendue) stock = Bump(c with { Stock = stock }, d.Type, 1);         // new stock
                await SaveCoresAsync(tx, c, stock, c.Ships, ct);
            }
            // SaveDocAsync gets the new version, with the incoming one as the expected stored
            // version.
            await SaveDocAsync(tx, PcCons, d.Id, d.Version, d, incoming.Version, ct);
            if (existing is null)  // a new consigne takes the deposit into the caisse
                await CashMoveAsync(tx, scope, "Deposit", d.AmountMinor, $"Consigne {d.Number} — {d.Client}", ct);
            return (d, d.Id);
        }, ct);
}
