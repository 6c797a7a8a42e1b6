// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.SalesPos.cs (built: CreateQuoteCoreAsync rewritten on Core's NewQuote and Quote, Commerce.SalesPos.cs):191
    /// <summary>
    /// <paramref name="authorizedPrevious"/> : la version remplacée, déjà vérifiée
    /// par l’appelant dans <b>sa propre</b> transaction. Sans elle, la version
    /// remplacée est relue et vérifiée dans la transaction courante.
    /// </summary>
    private async Task<Quote> CreateQuoteCoreAsync(IUnitOfWork tx, Scope scope, NewQuote request, CancellationToken ct,
        Quote? authorizedPrevious = null)
    {
        var customer = await tx.CustomerAsync(request.CustomerId, false, ct)
            ?? throw new RuleException("CUSTOMER_NOT_FOUND", "Client introuvable. / الزبون غير موجود.", 404);
        // Une modification exige le droit d’écrire les devis, comme une création.
        var replaced = authorizedPrevious
            ?? await ReplacedQuoteAsync(tx, scope, request, customer, ct);
        // Ids are de-duplicated before loading; any id not found is reported together with the
        // others in the error details.
        var products=await tx.ProductsAsync(request.BasketLines.Select(l=>l.ProductId).Distinct(),ct);
        var missing=request.BasketLines.Select(l=>l.ProductId).Distinct().Except(products.Select(p=>p.Id)).ToArray();
        if(missing.Length>0) throw new RuleException("ARTICLE_NOT_FOUND","Article introuvable. / المادة غير موجودة.",404,new{ProductIds=missing});
        var fiscal = await FiscalContextAsync(tx, cok.GetUtcNow(), customer.Id, ct);
        var today = CashDayRules.Day(cok.GetUtcNow());
        var priced=products.ToList();
        // When place tax is active, each product's rate is the one in force on today's cash day,
        // replacing the rate on the product record.
        if(_placeTax is { })
            for(var i=0;i<priced.Count;i++)
                priced[i]=priced[i] with{TaxBps=PlaceTaxRules.BpsAt(await tx.PlaceTaxRatesAsync(priced[i].Id,ct),today)};
        // A throwaway draft, only so the quote can be priced the same way as a basket at the till.
        var draft=new Draft(Guid.NewGuid(),1,"Draft",customer.Name,request.BasketLines,customer.Id);
        var (lines,totals)=Rules.Price(draft,priced.ToDictionary(x=>x.Id),
            pricing:PosPricing.Included(request.PricingMode),taxWorks:_placeTax is not null,fiscal:fiscal);
        RequireNoVat(fiscal,lines);
        await CheckFrozenCeilingsAsync(tx,lines,ct);
        // Le numéro est pris APRÈS les refus de contenu (TVA obligatoire, tableau en
        // vigueur) : un refus de validation ne doit pas consommer de numéro ni être gardé.
        var issuedAt=request.Issue?.Date??cok.GetUtcNow();
        var quoteNumber=QuoteNumberRules.Format(
            await tx.NextNumberAsync(new(DocumentNumberKind.Quote,null,AlgYear(issuedAt)),ct));
        string? keepNote=null;
        // When the number is kept, the reason is recorded; this runs after the new number has been
        // taken.
        if(replaced!=null && request.KeepNumber==true)
            keepNote=await RequireKeepNumberAsync(tx,scope,replaced,request,ct);
        // Only a Guichetier's quote records the serialized request, user and connection with the
        // quote.
        var counterRequest=scope.Role!=Role.Guichetier?null:
            new QuoteCounterRequest(request.Id, JsonSerializer.Serialize(request), scope.UserId, tx.ConnectionId);
        var quote=new Quote(request.Id,quoteNumber,issuedAt,customer.Id,customer.Name,request.PricingMode,request.ValidDays,request.DeliveryAddress,request.ContactName,request.ContactPhone,request.ValidityNote,request.CreatedBy,lines,totals,
            TraceAccess(tx,scope,request.AccessVia),
            ReplacesQuoteId:replaced?.Id, ReplacesVersion:replaced?.Version ?? 1,
            KeepNumber:keepNote!=null, KeepNumberReason:keepNote);
        // The new quote is added before the old one is marked Replaced; both happen in the same
        // transaction, and the versioned update fails if the old quote changed meanwhile.
        await tx.AddQuoteAsync(quote, counterRequest, ct);
        if (replaced != null)
            await tx.UpdateQuoteAsync(replaced with { Status="Replaced", Version=replaced.Version+1,
                ReplacedByQuoteId=quote.Id, ReplacedAt=quote.IssuedAt, ReplacedBy=quote.CreatedBy }, replaced.Version, ct);
        _faults.Hit("after-quote-create");
        // Un échec de ce suivi ne doit jamais faire perdre ce devis déjà enregistré.
        try { await SweepCollabCompletionAsync(scope, request.Id, ct); } catch { /* réessaie à la reconnexion */ }
        return quote;
    }
}
