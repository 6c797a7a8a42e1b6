using System.Security.Cryptography;
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
  private IStore Store => _dataStore;
  private TimeProvider Clock => _timeProvider;
  /// <summary>Brouillon simple ou COMMANDE directement — sans stock en aucun cas (métabox PR natif).
  /// "Confirmée" n'existe pas en Dolibarr : le statut de la COMMANDE = brouillon (validated=0) — on n'en valide
  /// JAMAIS une, ON réceptionne (un bon natif). DatecmdMax = "Prévue le" (le rouge + le tri le lisent là).</summary>
  public Task<BoPurchaseSaved> SaveBoPurchaseAsync(Scope scope, Guid commandId, SaveBoPurchaseDraft request, CancellationToken ct = default)
    => ExecuteAsync(scope, Permission.Purchases, commandId, request.Send ? "purchase.draft.sent" : "purchase.draft.saved", request, async tx =>
    {
      BoStockRules.Draft(request);
      if (!await tx.PurchaseDraftsReadyAsync(ct)) throw new RuleException("MODULE_NOT_INSTALLED", "Les brouillons de commande ne sont pas installés sur ce serveur. / مسودات الطلبيات غير مثبتة على هذا الخادم.", 409);
      // The lock is taken before the draft is read, so two saves of the same draft cannot both
      // pass the version check below.
      await tx.LockAsync("purchase-draft:" + request.Id, ct);
      var current = await tx.PurchaseDraftAsync(request.Id, ct);
      // A new draft has no row, so it counts as version 0 and its request must carry
      // ExpectedVersion 0.
      if ((current?.Version ?? 0) != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "Ce brouillon a changé entre-temps. Rechargez la page. / تغيرت هذه المسودة في الأثناء. أعد تحميل الصفحة.", 409);
      var supplier = await tx.SupplierAsync(request.SupplierId, false, ct) ?? throw new RuleException("SUPPLIER_NOT_FOUND", "Fournisseur introuvable. / المورد غير موجود.", 404);
      var now = Clock.GetUtcNow();
      if (request.Send)
      {
        // Le taux de TVA vient du catalogue, pas du brouillon.
        var products = new List<NewPurchaseOrderLine>();
        foreach (var l in request.Lines)
        {
          // One unknown product aborts the whole send, and no partial order is built.
          var p = await tx.ProductAsync(l.ProductId, false, ct) ?? throw new RuleException("ARTICLE_NOT_FOUND", "Article introuvable. / المادة غير موجودة.", 404);
          products.Add(new(l.ProductId, l.QuantityMilli, l.UnitCostMinor, p.TaxBps));
        }
        var order = await BuildPurchaseOrderAsync(tx, new NewPurchaseOrder(request.Id, supplier.Id, products, request.ExpectedOn), ct);
        // Le brouillon envoyé ne reste pas un brouillon : la commande le remplace.
        if (current != null) await tx.DeletePurchaseDraftAsync(current.Id, current.Version, ct);
        // The order id becomes the command's result id, not the draft id.
        return (new BoPurchaseSaved(null, order), order.Id);
      }
      // The number is set only on the first save and then kept. It uses a fixed UTC+1 offset in
      // the form yyMMdd-HHmm, so two first saves in the same minute get the same number.
      var number = current?.Number ?? $"BR-{now.ToOffset(TimeSpan.FromHours(1)):yyMMdd-HHmm}";
      // The stored version is the expected version plus one. The next save must send this new
      // value.
      var draft = new BoPurchaseDraft(request.Id, request.ExpectedVersion + 1, number, supplier.Id, request.Date, request.ExpectedOn, request.Lines.ToArray(), now, scope.UserId);
      await tx.SavePurchaseDraftAsync(draft, request.ExpectedVersion, ct);
      return (new BoPurchaseSaved(draft, null), draft.Id);
    }, ct);

  public Task<BoPurchaseSaved> DeleteBoPurchaseDraftAsync(Scope scope, Guid commandId, DeleteBoPurchaseDraft request, CancellationToken ct = default)
    => ExecuteAsync(scope, Permission.Purchases, commandId, "purchase.draft.deleted", request, async tx =>
    {
      await tx.LockAsync("purchase-draft:" + request.Id, ct);
      // Deleting a draft that is already gone is a 404. A stale version is left to
      // DeletePurchaseDraftAsync.
      if (await tx.PurchaseDraftAsync(request.Id, ct) == null) throw new RuleException("NOT_FOUND", "Brouillon introuvable. / المسودة غير موجودة.", 404);
      await tx.DeletePurchaseDraftAsync(request.Id, request.ExpectedVersion, ct);
      return (new BoPurchaseSaved(null, null), request.Id);
    }, ct);

  public async Task<BoMovementsData> BoMovementsAsync(Scope scope, int days, Guid? productId, CancellationToken ct = default)
  {
    scope.Demand(Permission.Stock); // lecture seule
    // Any value of days from 1 to 366 is accepted, and anything outside that range gives a 422.
    if (days is < 1 or > 366) throw new RuleException("INVALID_PERIOD", "Période : 1 à 366 jours. / الفترة: من 1 إلى 366 يوما.", 422);
    await using var tx = await Store.BeginReadAsync(scope, ct);
    // At most 2000 movements are read. When more exist, "truncated" tells the screen that the list
    // is incomplete.
    var (items, truncated) = await tx.BoMovementsAsync(Clock.GetUtcNow().AddDays(-days), productId, 2000, ct);
    var products = await tx.BoStockProductsAsync(ct);
    // Le prix d'achat (CostMinor) n'est montré qu'avec le droit commerce.
    if (!scope.Can(Permission.Commerce)) products = products.Select(p => p with { CostMinor = 0 }).ToArray();
    return new(items, products, await BoUsersAsync(tx, ct), truncated);
  }


  private static async Task RequireSupBoAsync(IUnitOfWork tx, CancellationToken ct)
  {
    if (!await tx.SupBoReadyAsync(ct)) throw new RuleException("MODULE_NOT_INSTALLED", "Back-office supérette non installé : lancer le serveur une fois avec --init-superette après sauvegarde. / إدارة المتجر الصغير غير مثبتة: شغّل الخادم مرة واحدة مع --init-superette بعد النسخ الاحتياطي.", 409);
  }

  /// <summary>Tous les produits du back-office, avec le prix d'achat seulement si <paramref name="costs"/> (admin).
  /// Les produits réglementés sont lus dans les drapeaux « product ».</summary>
  private async Task<IReadOnlyList<SupProduct>> SupProductsAsync(IUnitOfWork tx, bool costs, CancellationToken ct, bool extras = false)
  {
    var stats = await tx.SupStatsAsync(ct);
    var reg = await RegulatedAsync(tx, ct);
    return (await tx.BoGrosProductsAsync(ct)).Select(g =>
    {
      var p = g.Product;
      stats.TryGetValue(p.Id, out var st);
      var extra = SupExtras(p, costs);
      return new SupProduct(p.Id, p.Reference, p.Name, g.Info?.NameAr ?? "", p.Classification?.Family ?? "", g.Info?.Brand ?? "",
        (g.Info?.Suppliers.FirstOrDefault(x => x.Main) ?? g.Info?.Suppliers.FirstOrDefault())?.SupplierId,
        p.Identifiers.FirstOrDefault(i => i.Kind == "barcode")?.Value ?? "", costs ? p.CostMinor : 0, p.PriceMinor,
        st.OnHandMilli, st.SoldMilli, reg.Contains(p.Id), st.Approved, p.Version, p.Unit, p.TaxBps, extra is not null, extras ? extra : null);
    }).ToArray();
  }

  private static async Task<IReadOnlyList<SupSupplier>> SupSuppliersAsync(IUnitOfWork tx, CancellationToken ct)
  {
    var pol = (await tx.SupFlagsAsync("supplier", ct)).Select(x => JsonSerializer.Deserialize<SupSupplierPolicy>(x.Json, Wire.Json)!)
      .ToDictionary(x => x.SupplierId);
    return (await tx.AllSuppliersAsync(ct)).Where(s => s.Active).OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
      .Select(s => { pol.TryGetValue(s.Id, out var p); return new SupSupplier(s.Id, s.Code, s.Name, s.Details?.NameAr, p?.AcceptsReturns ?? false, p?.ReturnPolicy); }).ToArray();
  }

  /// <summary>Le prix d'achat d'UN paquet (coût figé sur la variante, sinon poids × coût/kg du produit).</summary>
  private static long PackCost(Product p, ProductPackaging k)
    => k.CostMinor is > 0 ? k.CostMinor.Value : Rules.Round((decimal)p.CostMinor * k.QuantityMilli / 1000);

  /// <summary>L'essentiel des autres prix d'un produit — les paquets inactifs ou sans prix ne sont pas des prix.</summary>
  private static IReadOnlyList<SupExtraPrice>? SupExtras(Product p, bool costs)
  {
    var all = (p.Tariffs ?? Array.Empty<ProductTariff>()).Select(t => new SupExtraPrice("tariff", t.Name, t.PriceMinor, costs ? p.CostMinor : 0, 1000))
      .Concat((p.Packagings ?? Array.Empty<ProductPackaging>()).Where(k => k.PriceMinor is > 0).Select(k => new SupExtraPrice("pack", k.Name, k.PriceMinor!.Value, costs ? PackCost(p, k) : 0, k.QuantityMilli))).ToArray();
    // The result is null, never an empty list, when there are no tariffs and no priced packs.
    return all.Length == 0 ? null : all;
  }

  /// <summary>Accents, casse et espaces ne comptent pas.</summary>
  private static bool SameName(string a, string b) => Rules.Normalize(a) == Rules.Normalize(b);
  private static long? ExtraCurrent(Product p, PriceChangeExtra e)
    => e.Kind == "tariff" ? p.Tariffs?.FirstOrDefault(t => SameName(t.Name, e.Name))?.PriceMinor
      : p.Packagings?.FirstOrDefault(k => k.PriceMinor is not null && SameName(k.Name, e.Name))?.PriceMinor;

  private static long ExtraCost(Product p, PriceChangeExtra e)
    => e.Kind == "tariff" ? p.CostMinor : (p.Packagings?.FirstOrDefault(k => SameName(k.Name, e.Name)) is { } k) ? PackCost(p, k) : 0;
  /// <summary>Sous le coût, ou égal. Pas de coût, pas de comparaison. Un prix en espèces est ramené HT
  /// avant la comparaison.</summary>
  private static bool ExtraBelow(Product p, PriceChangeExtra e, long price, bool fin)
  {
    var cost = ExtraCost(p, e);
    // A cost of 0 disables the check. A price equal to the cost is refused, as well as one below
    // it.
    return cost > 0 && !(SupHt(price, p.TaxBps, fin) > cost);
  }
  private static RuleException ExtraBelowError(Product p, PriceChangeExtra e)
    => new("PRICE_BELOW_COST", $"{p.Name} · {e.Name} : prix au niveau ou sous le coût d’achat. / {p.Name} · {e.Name}: السعر يساوي تكلفة الشراء أو أقل منها.", 409);

  /// <summary>Le produit avec ses autres prix REMPLACÉS — pour la carte de la FICHE, là où le prix du produit
  /// n'est pas encore appliqué (il attend sa date) alors que le bouton l'est déjà. Un tarif nommé l'est, un
  /// paquet aussi. Le reste du produit n'est pas touché : c'est un aperçu, pas une fiche à sauver.</summary>
  private static Product WithExtras(Product p, IReadOnlyList<PriceChangeExtra> ex)
  {
    // When there are no changes, the same instance is returned without copying.
    if (ex.Count == 0) return p;
    var tariffs = p.Tariffs?.Select(t =>
      { var x = ex.FirstOrDefault(e => e.Kind == "tariff" && SameName(e.Name, t.Name)); return x is null ? t : t with { PriceMinor = x.NewMinor }; }).ToArray();
    var packs = p.Packagings?.Select(k =>
      { var x = ex.FirstOrDefault(e => e.Kind == "pack" && SameName(e.Name, k.Name)); return x is null ? k : k with { PriceMinor = x.NewMinor }; }).ToArray();
    // When the product has no tariff or pack list, the null list is kept as it is.
    return p with { Tariffs = tariffs ?? p.Tariffs, Packagings = packs ?? p.Packagings };
  }

  /// <summary>Ce que la VENTE sait : les prix, la date (serveur), et les changements EN ATTENTE à plat — les deux
  /// écrans promettent le prix nouveau à la date annoncée. Admin : plus.</summary>
  public async Task<SupPrixData> SupPrixAsync(Scope scope, CancellationToken ct = default)
  {
    scope.Demand(Permission.Catalogue);
    // La façade de prix se met À JOUR AVANT d'être lue : une page rechargée quatre fois le MÊME jour
    // qu'un prix tombe ne doit pas dire quatre fois le même retard — le jugement est fixé à l'état écrit.
    await ApplyPriceChangesAsync(scope, ct);
    await using var tx = await Store.BeginReadAsync(scope, ct);
    var today = Today();
    // When the module is missing, the result is an empty answer with the flag false, not an error.
    if (!await tx.SupBoReadyAsync(ct)) return new(false, today, Array.Empty<SupProduct>(), Array.Empty<SupSupplier>(), Array.Empty<PriceChange>(), Array.Empty<ShelfLabel>(), false, null);
    var costs = scope.Can(Permission.Commerce);
    return new(true, today, await SupProductsAsync(tx, costs, ct, extras: true), await SupSuppliersAsync(tx, ct),
      await tx.PriceChangesAsync(ct), await tx.ShelfLabelsAsync(ct), costs, (await EffectivePricingAsync(tx, ct)).Mode);
  }

  /// <summary>HT dans le PRIX (TTC) donné — sert à appliquer la règle de coût aux sous-prix en espèces.</summary>
  private static long SupHt(long price, int bps, bool fin) => fin && bps > 0 ? Rules.Round((decimal)price * 10000 / (10000 + bps)) : price;



  /// <summary>Price change: the dated list of new prices of a set of products (written as Commerce.PriceChangeSave's copy,
  /// run through ExecuteAsync): created under a CP number, edited while planned, applied at once when due.</summary>
  public Task<PriceChange> SavePriceChangeAsync(Scope scope, Guid commandId, SavePriceChange request, CancellationToken ct = default)
    => ExecuteAsync(scope, Permission.Prices, commandId, "price-change.saved", request,
            async tx =>
            {
                await RequireSupBoAsync(tx, ct);

                var today = Today();
                var valid = SupRules.Validate(request, today);

                var pos = await EffectivePricingAsync(tx, ct);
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
                    var reg = await RegulatedAsync(tx, ct);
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
                    // Numbering follows the highest number already recorded, so the price-changes
                    // lock taken above must come first: two concurrent creations would otherwise
                    // read the same number and both take the next, for example CP-0042 twice.
                    var number = $"CP-{await tx.PriceChangeLastNumberAsync(ct) + 1:0000}";
                    var cur = new PriceChange(id, number, 1, valid.EffectiveDate, _timeProvider.GetUtcNow(),
                                              valid.Label, valid.Rule, "planifie", await WhoAsync(tx, scope, ct), lines);
                    // A date of today or earlier is applied inside the same transaction, so the
                    // change is saved already marked applied and is never seen as planned.
                    if (cur.EffectiveDate <= today)
                    {
                        // The effective date is already reached: the module books it at once,
                        // the command still keeps its number.
                        await ApplyLinesAsync(tx, cur, today, true, ct, final);
                        // The applied time is read after the lines are booked, so it is never
                        // earlier than the booking.
                        cur = cur with { Status = "applique", AppliedAt = _timeProvider.GetUtcNow() };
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
                        cur = cur with { Status = "applique", AppliedAt = _timeProvider.GetUtcNow() };
                    }
                    // The expected version passed is the one read, not the bumped one, so the
                    // store can reject a concurrent save between the read and this write.
                    await tx.SavePriceChangeAsync(cur, valid.ExpectedVersion, ct);
                    return (cur, cur.Id);
                }
            }, ct);
}
