// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.PriceChangeEditing.cs (built copy: BoBadgesAsync in Commerce.BackOfficeBadges.cs):80
  public async Task<BoBadges> BoBadgesAsync(Scope scope, CancellationToken ct = default)
  {
    if (!scope.Can(Permission.Boutique))
    {
      var (lowc, draftsc) = await BoSupPiloteCountsAsync(scope, ct);
      return new(lowc, 0, draftsc, 0);
    }
    var (low, drafts) = await BoSupPiloteCountsAsync(scope, ct);
    return new(low, 0, drafts, 0);
  }

    // from Commerce.PriceChangeEditing.cs (prices on another PriceChange model; built copy: ApplyDuePriceChangesAsync in Commerce.PriceChangeApply.cs, the due-price job itself is ApplyPriceChangesAsync there):294
  public async Task<int> ApplyDuePriceChangesAsync(Scope scope, CancellationToken ct = default)
  {
    await using var tx = await Store.BeginReadAsync(scope, ct);
    if (!await tx.SupBoReadyAsync(ct)) return 0;
    var today = Today();
    var applied = 0;
    foreach (var ch in await tx.PriceChangesAsync(ct))
    {
      // Each due change runs and commits in its own write transaction. A failure stops the loop,
      // but earlier changes stay applied.
      if (!Rules.DueOn(ch.Observe ?? DateOnly.MaxValue, ch.Effective ?? today, today)) continue;
      await using var wtx = await Store.BeginAsync(scope, ct);
      applied += await ApplyLinesAsync(wtx, ch, today, false, ct);
      await wtx.CommitAsync(ct);
    }
    return applied;
  }

    // from Commerce.PriceChangeEditing.cs (lines of another PriceChange model; built copy: ApplyLinesAsync in Commerce.PriceChangeApply.cs):180
  private static async Task<int> ApplyLinesAsync(IUnitOfWork tx, PriceChange ch, DateOnly today, bool strict, CancellationToken ct, bool fin = false)
  {
    var products = await tx.BoProductsAsync(ct);

    // Une chaîne de prix ne vise plus un nom : elle remonte AU PRODUIT NOTÉ À SA CRÉATION.
    var det = ch.Detail != null ? System.Text.Json.JsonSerializer.Deserialize<ChainDetail>(ch.Detail, Wire.Json)! : null;
    var spec = (ch.Effective is null && ch.Id is not null)
      ? await tx.PriceChangeSpecAsync(ch.Id.Value, ct) : null;
    if (det is not null)
      ch = ch with { Effective = det.Effective is null ? today : DateOnly.Parse(det.Effective), Note = det.Note,
        Observe = DateOnly.Parse(det.Observe), NewCostMinor = det.NewCostMinor, Extras = (det.Extras is { Count: > 0 } e) ? e : null, Detail = null };
    // With a spec, the product is found again from the recorded name, tariff or pack. The
    // free-text product name is not used to find it.
    var relie = spec switch
    {
      ChangeSpec { Extra: null, Name: var name } => products.FirstOrDefault(p => SameName(p.Name, ch.Product)),
      ChangeSpec { Kind: "tariff", Name: var name } => products.FirstOrDefault(p => p.Tariffs?.Any(t => SameName(t.Name, name)) == true),
      ChangeSpec { Name: var name } => products.FirstOrDefault(p => p.Packagings?.Any(k => SameName(k.Name, name)) == true),
      _ => null,
    };
    if (spec is not null)
      ch = ch with { Product = (relie ?? products.FirstOrDefault(p => p.Id == ch.ProductId))?.Name ?? ch.Product,
        ProductId = relie?.Id ?? ch.ProductId };

    // Sans produit relié : un code (code-barres ou référence) plutôt qu'un nom seul.
    var pick = relie ?? (ch.Product != null && !Rules.Normalize(ch.Product).Contains(' ')
      ? products.FirstOrDefault(p => Rules.Normalize(p.Code ?? "") == Rules.Normalize(ch.Product) || Rules.Normalize(p.SupportRef ?? "") == Rules.Normalize(ch.Product))
      : null);
    // Le prix du produit d'abord, puis les prix annexes pointés par leur NOM.
    var ex = ch.Extras;
    if (pick is not null && ex is not null)
    {
      // Every extra must already have a price on the product, or the whole change is refused.
      var bad = ex.FirstOrDefault(e => ExtraCurrent(pick, e) is null);
      if (bad is not null) throw new RuleException("PRICE_TARGET_MISSING", $"{pick.Name} · {bad.Name} : ni prix déclaré dans le back-office. / {pick.Name} · {bad.Name}: لا سعر معرّف في لوحة التحكم.");
    }
    // Entry 0 is the product's own price. The extras follow it in their given order.
    var lines = ex is not null ? ex.Prepend(new PriceChangeExtra(null, "", true, ch.NewPriceMinor, ch.NewPriceFin, ch.NewCostMinor)).ToArray() : null;
    // A change with no Observe date is treated as observed at DateOnly.MaxValue.
    var ownDue = Rules.DueOn(ch.Observe ?? DateOnly.MaxValue, ch.Effective ?? today, today);
    var marche = ownDue && (ch.NewCostMinor is not null || lines is not null || ch.NewPriceMinor is not null);
    if (pick is null)
    {
      if (ownDue && ch.Product != null)
        throw new RuleException("NO_PRODUCT", "Aucun produit au back-office pour cette ligne : code-barres ou nom du paquet requis. / لا يوجد منتج في لوحة التحكم لهذا السطر: رمز الشريط أو اسم العلبة مطلوب.");
      return 0;
    }
    if (lines is not null)
    {
      // Le prix actuel doit encore être celui que la ligne a mesuré.
      bool faux(PriceChangeExtra e) => !((e.Emule == true ? pick.TaxBps == 0 && (e.Emule is not { } me ? pick.PriceMinorFin is null : me != fin) : e.Fin == fin) && ExtraCurrent(pick, e) == e.PriceMinor);
      if (ownDue && ex!.Any(faux))
        throw new RuleException("PRICE_TARGET_MISMATCH", $"{pick.Name} · {ex!.First(faux).Name} : le prix actuel n’est plus celui mesuré — ligne à rouvrir depuis la page à jour. / {pick.Name} · {ex!.First(faux).Name}: السعر الحالي لم يعد هو المقيس — أعد فتح السطر من الصفحة المحدّثة.");
    }
    long? cost;
    long? newPrice;
    var touch = false;
    if (ownDue)
    {
      // Règle de marge minimale : PAS en dessous du coût d'achat.
      {
        // Le prix du produit d'abord, comme à l'écran : le PRIX EN ESPÈCES (on paie celui-là), sinon le normal.
        var lines2 = ex is null ? null : ex.Prepend(new PriceChangeExtra(null, "", true, ch.NewPriceMinor, ch.NewPriceFin, ch.NewCostMinor)).ToArray();
        // In cash mode the measured price is brought back to its HT value before it is compared
        // with the cost.
        var measured = (ch.NewPriceMinor ?? pick.PriceMinor) is { } sp && fin ? Rules.Round(pick.TaxBps == 0 ? sp : (decimal)sp * 10000 / (10000 + pick.TaxBps)) : ch.NewPriceMinor ?? pick.PriceMinor;
        if (ch.NewCostMinor is not null && (lines2 is not null ? !ExtraBelow(pick, lines2[0], lines2[0].PriceMinor, lines2[0].Fin) : measured > 0) && (lines2 is not null || !(SupHt(ch.NewPriceMinor ?? 0, pick.TaxBps, fin) > ch.NewCostMinor)))
          throw new RuleException("PRICE_BELOW_COST", $"{pick.Name} : le prix de vente doit rester supérieur au prix d’achat. / {pick.Name}: يجب أن يبقى سعر البيع أعلى من سعر الشراء.");
      }
      touch = ch.NewPriceMinor is not null || lines is not null || ch.NewCostMinor is not null;
      cost = ch.NewCostMinor;
      newPrice = ch.NewPriceMinor;
    }
    else
    {
      // On garde UN champ par variante — le plus bas.
      var e0 = lines is not null ? lines[0] : null;
      // For a change that is not yet due, the lower of the old and new cost is kept. A missing or
      // zero old cost lets the new one stand.
      cost = ch.NewCostMinor is null ? null : pick.CostMinor is > 0 ? Math.Min(pick.CostMinor, ch.NewCostMinor.Value) : ch.NewCostMinor.Value;
      // Le PRIX, lui, ne doit pas tomber SOUS le coût ; le prix en espèces est vérifié seul, le prix affiché reste libre.
      var pf = (e0?.PriceMinor ?? ch.NewPriceMinor) is long v && (e0 is not null ? e0.Fin : (ch.NewPriceFin is not false && fin)) ? SupHt(v, pick.TaxBps, true) : (long?)null;
      newPrice = ch.NewPriceMinor is not { } np ? null : (cost is null || cost > np) && (cost is not null || !(pick.NewPriceHtMinor is > 0 && np < pick.NewPriceHtMinor) || pf is not > 0)
        ? ((ch.NewPriceFin ?? false) == fin ? np : Rules.Round(pick.TaxBps == 0 ? np : (decimal)np * 10000 / (10000 + pick.TaxBps))) : pick.NewPriceHtMinor;
      if (e0 != null && (e0.Fin ? Rules.Taxed(e0.PriceMinor, pick.TaxBps) : e0.PriceMinor) is { } mesure)
      {
        var sous = (cost > 0 ? cost : pick.CostMinor) is { } ref2 && ref2 > 0 && !((e0.Fin ? SupHt(mesure, pick.TaxBps, fin) : mesure) > ref2);
        if (fin && ch.NewPriceMinor is null && sous && newPrice is { } en && pick.PriceMinor >= en + 15
            && (!pick.Tariffs?.Any(t => ExtraBelow(pick, new(null, "", true, t.PriceMinor, false), t.PriceMinor, fin)) ?? true)
            && (!pick.Packagings?.Any(k => ExtraBelow(pick, new(null, "", true, k.PriceMinor ?? 0, false), k.PriceMinor ?? 0, fin)) ?? true)) throw ExtraBelowError(pick, e0!);
        // The price only goes down here: it is never raised above the measured value.
        newPrice = newPrice is not null ? Math.Min(newPrice.Value, mesure) : pick.PriceMinor > mesure && !sous ? mesure : null;
      }
      touch = cost is not null || newPrice is not null;
    }

    // La base compte le déjà-passé : un serveur qui a manqué la journée rattrape à la visite.
    var marquee = ch.Observe is { } o && o <= today;
    // A change counts as due only when it was observed on or after its effective date. With a
    // spec, the observation must also come more than 30 days after the entry due date.
    var dues = marquee && ch.Observe!.Value >= (ch.Effective ?? today) && (spec is null || ch.Observe.Value.DayNumber - (spec.EntryDue?.DayNumber ?? 0) > 30);
    // Les extras sont tous posés avant d’en mesurer un.
    var pourExtras = ex is null ? null : ch.NewPriceMinor is { } np0
      ? ex.Prepend(new PriceChangeExtra(null, "", true, np0, fin, cost)).ToArray() : ex;
    if (pourExtras is not null) pick = WithExtras(pick, pourExtras);
    var change = ch with { Strategie = marche ? ch.Strategie : false, Kind = spec?.Kind ?? ch.Kind };
    // The observed moment is stored at 08:00 UTC on the Observe day.
    var obs = marquee ? ((DateTimeOffset?)change.Observe!.Value.ToDateTime(TimeOnly.MinValue.AddHours(8), DateTimeKind.Utc)) : null;
    await tx.SavePriceChangeAsync(change, pick.Id, pick.Code, newPrice, cost, pourExtras, obs, dues, strict, ch.Nouveau ?? false, ch.Reçu, Media(scope: null, ch.Reçu), null, ct: ct);
    // The method returns 1 only when a price or cost is actually changed. The change row is saved
    // in every case.
    return touch ? 1 : 0;
  }

    // from Commerce.PriceChangeEditing:SavePriceChangeAsync (Refresh model; replaced by Commerce.PriceChangeSave's Core-shaped copy):182
  public Task<PriceChange> SavePriceChangeAsync(Scope scope, Guid commandId, SavePriceChange request, CancellationToken ct = default)
    => ExecuteAsync(scope, Permission.Prices, commandId, "price-change.saved", request, async tx =>
    {
      var change = Refresh(request);
      var applied = await ApplyLinesAsync(tx, change, Today(), scope.Can(Permission.Commerce), ct, false);
      // The Id is cleared when nothing was applied, so the caller can tell that no price moved.
      return (change with { Id = applied == 0 ? null : change.Id }, change.Id ?? commandId);
    }, ct);
}
