using System.Text.Json;
using System.Text.Json.Nodes;
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>
/// Commercial rules run at the back office.
/// </summary>
public sealed partial class Commerce
{
    /// <summary>
    /// Price change: the dated list of new prices of a set of products.
    ///
    /// - Creation (<c>ExpectedVersion == 0</c>): the change is recorded under a
    ///   <c>CP-0001</c> number, with the current price of each line kept as its old
    ///   price; lines that change nothing are dropped.
    /// - Edition: only while it is planned, with optimistic locking; the old prices
    ///   recorded with the change are kept and no product can be added.
    /// - A list holding a regulated product is refused, unless it is a return to the
    ///   old prices.
    /// - When the effective date is already reached, the change is applied at once.
    /// </summary>
    public Task<(PriceChange Doc, Guid Id)> SavePriceChangeAsync(
        Scope scope, SavePriceChange request, Guid commandId, CancellationToken ct) =>
        Kernel.Execute(scope, commandId,
            async (tx, _) =>
            {
                await RequireSupBoAsync(tx, ct);

                var today = Kernel.Today();
                var valid = SupRules.Validate(request, today);

                var pos = await Kernel.EffectivePricingAsync(tx, ct);
                // In final pricing mode the cost comparison uses the final price; otherwise SupHt
                // derives the price before tax from the tax rate in basis points.
                var final = pos.Mode == "final";
                foreach (var l in valid.Lines)
                {
                    // Every product is checked before anything is written; one failing line
                    // refuses the whole list.
                    var p = await tx.ProductAsync(l.ProductId, false, ct)
                        ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
                    // A catalog-only rewrite (unchanged price + extras) is exempt from
                    // the cost rule — the operator never sends the price.
                    if ((l.Extras == null || p.PriceMinor != l.NewMinor)
                        && p.CostMinor > 0 && SupHt(l.NewMinor, p.TaxBps, final) <= p.CostMinor)
                        throw new RuleException("PRICE_BELOW_COST",
                            $"{p.Name} : prix au niveau ou sous le coût d’achat. / {p.Name}: السعر يساوي تكلفة الشراء أو أقل منها.",
                            409);
                    // Same rule for supplements: a bag or packaging sold at or
                    // below what it costs is as wrong as an article at that price.
                    foreach (var e in l.Extras ?? [])
                    {
                        // A supplement that no longer exists on the product refuses the whole save
                        // rather than being skipped.
                        var now = ExtraCurrent(p, e)
                            ?? throw new RuleException("EXTRA_PRICE_NOT_FOUND",
                                $"{p.Name} · {e.Name} : ce tarif ou ce conditionnement n’existe plus. Rechargez la page. / {p.Name} · {e.Name}: هذه التعريفة أو التعبئة لم تعد موجودة. أعد تحميل الصفحة.",
                                409);
                        // Supplements are checked against cost even when the article price itself
                        // does not change.
                        if (ExtraBelow(p, e, e.NewMinor, final))
                            throw ExtraBelowError(p, e);
                    }
                }

                if (valid.ExpectedVersion == 0)
                {
                    // Taken only on creation, before the regulated-product read and the count; an
                    // edit relies on the version check instead.
                    await tx.LockAsync("price-changes", ct);

                    // Regulated products, read from the supplement flags: a list in
                    // which one of them appears is refused, unless it is a return to
                    // the old prices.
                    var reg = (await tx.SupFlagsAsync("product", ct))
                        .Select(x => JsonSerializer.Deserialize<SupProductFlag>(x.Flags, Wire.Json)!)
                        .Where(f => f.Regulated)
                        .Select(f => f.ProductId)
                        .ToHashSet();
                    // The exemption holds only for this exact rule text; any other wording, even a
                    // close one, is refused as soon as one line names a regulated product.
                    if (valid.Rule != "retour aux anciens prix"
                        && valid.Lines.Any(l => reg.Contains(l.ProductId)))
                        throw new RuleException("REGULATED_PRICE",
                            "Un prix réglementé (plafonné) ne se modifie pas ici. / السعر المقنن (المسقف) لا يعدل هنا.",
                            409);

                    // Recorded at the moment of the notice: the current price of each
                    // line is kept as its old price.
                    var lines = new List<PriceChangeLine>();
                    foreach (var l in valid.Lines)
                    {
                        // Read again after the lock, so the old prices recorded are the ones
                        // current at the moment of the notice, not those read during the cost
                        // check.
                        var p = await tx.ProductAsync(l.ProductId, false, ct);
                        // Only the extras whose price actually changes are kept, each
                        // with the current price of the supplement as its old price.
                        var x = (l.Extras ?? [])
                            .Select(e => e with { OldMinor = ExtraCurrent(p, e)!.Value })
                            .Where(e => e.OldMinor != e.NewMinor)
                            .ToArray();
                        // A no-op line (same article price, and every supplement already
                        // at its target) is dropped; the rewrite still stands if any
                        // other line changes.
                        if (p.PriceMinor == l.NewMinor && x.Length == 0)
                            continue;
                        // The article keeps its line even when only a supplement changes; Extras
                        // becomes null rather than an empty array when no supplement moves.
                        lines.Add(l with { OldMinor = p.PriceMinor, Extras = x.Length > 0 ? x : null });
                    }
                    // Every line was a no-op, so there is nothing to record or apply and no number
                    // is used.
                    if (lines.Count == 0)
                        throw new RuleException("NO_CHANGE", "Aucun prix ne change avec cette règle. / لا يتغير أي سعر بهذه القاعدة.", 409);

                    var id = valid.Id;
                    // Numbering counts the changes already recorded, so the price-changes lock
                    // taken above must come first: two concurrent creations would otherwise read
                    // the same count and both take the same number, for example a count of 41
                    // giving CP-0042 twice.
                    var number = $"CP-{await tx.PriceChangeLastNumberAsync(ct) + 1:0000}";
                    var cur = new PriceChange(id, number, 1, valid.EffectiveDate, Kernel.Clock.GetUtcNow(),
                                              valid.Label, valid.Rule, "planifie", await Kernel.WhoAsync(tx, scope, ct), lines);
                    // A date of today or earlier is applied inside the same transaction, so the
                    // change is saved already marked applied and is never seen as planned.
                    if (cur.EffectiveDate <= today)
                    {
                        // The effective date is already reached: the module books it at once,
                        // the command still keeps its number.
                        await ApplyLinesAsync(tx, cur, today, true, ct, final);
                        // The applied time is read after the lines are booked, so it is never
                        // earlier than the booking.
                        cur = cur with { Status = "applique", AppliedAt = Kernel.Clock.GetUtcNow() };
                    }
                    await tx.SavePriceChangeAsync(cur, valid.ExpectedVersion, ct);
                    return (cur, cur.Id);
                }
                else
                {
                    // Only a planned change is edited — a change already taken is the past,
                    // same as a closed session.
                    var cur = await tx.PriceChangeAsync(valid.Id, true, ct)
                        ?? throw new RuleException("NOT_FOUND", "Changement de prix introuvable. / تغيير السعر غير موجود.", 404);
                    // Checked before the status, so a stale client gets a version conflict even
                    // when the change has since been applied.
                    if (cur.Version != valid.ExpectedVersion)
                        throw new RuleException("VERSION_CONFLICT",
                            "Ce changement de prix a été modifié entre-temps. Rechargez la page. / عدل تغيير السعر هذا في الأثناء. أعد تحميل الصفحة.", 409);
                    if (cur.Status != "planifie")
                        throw new RuleException("PRICE_CHANGE_CLOSED",
                            "Seul un changement planifié se modifie. / لا يعدل إلا تغيير مبرمج.", 409);
                    // A product that is not in the change cannot be added.
                    if (valid.Lines.Any(l => cur.Lines.All(c => c.ProductId != l.ProductId)))
                        throw new RuleException("INVALID_LINES",
                            "Seuls les produits du changement peuvent rester. / لا يبقى إلا منتجات هذا التغيير.", 422);
                    // The old price stays the one recorded with the change; the list is
                    // replaced as it stands.
                    cur = cur with
                    {
                        Version = cur.Version + 1,
                        EffectiveDate = valid.EffectiveDate,
                        Label = valid.Label,
                        Lines = [.. valid.Lines
                            .Select(l => l with
                            {
                                OldMinor = cur.Lines.First(c => c.ProductId == l.ProductId).OldMinor,
                                Extras   = l.Extras?.Select(e =>
                                {
                                    // The current price of the supplement and of its
                                    // packaging, as read when the change was recorded —
                                    // the one the rewrite compares a new price against.
                                    var c0 = cur.Lines.First(c => c.ProductId == l.ProductId).Extras;
                                    // A supplement is matched by kind and name against the lines
                                    // recorded at creation; an extra that was not recorded then
                                    // gets no old price and is dropped, so an edit cannot add a
                                    // supplement either.
                                    var prev = c0?.FirstOrDefault(x => x.Kind == e.Kind && SameName(x.Name, e.Name));
                                    return prev == null ? null : e with { OldMinor = prev.OldMinor };
                                }).Where(e => e != null).Cast<PriceChangeExtra>().ToArray() ?? cur.Lines.First(c => c.ProductId == l.ProductId).Extras,
                            })],
                    };
                    // Editing the date back to today or earlier applies the change at once,
                    // exactly as on creation.
                    if (cur.EffectiveDate <= today)
                    {
                        await ApplyLinesAsync(tx, cur, today, true, ct, final);
                        cur = cur with { Status = "applique", AppliedAt = Kernel.Clock.GetUtcNow() };
                    }
                    // The expected version passed is the one read, not the bumped one, so the
                    // store can reject a concurrent save between the read and this write.
                    await tx.SavePriceChangeAsync(cur, valid.ExpectedVersion, ct);
                    return (cur, cur.Id);
                }
            });
}
