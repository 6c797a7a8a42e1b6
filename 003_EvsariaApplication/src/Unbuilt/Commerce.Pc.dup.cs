// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.Pc.cs (built: SavePcArticleAsync runs the in-transaction SavePcArticleAsync of Commerce.PcArticleSave.cs):369
    public Task<PcArticleExtra> SavePcArticleAsync(Scope scope, Guid commandId, SavePcArticle request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Parameters, commandId, "pc.article.saved", request, async tx =>
        {
            await RequireTradeDocsAsync(tx, ct);
            var value = PcRules.Extra(request);
            await tx.LockAsync(PcArt, ct);
            // This guard runs after the collection lock and before the read. Its order against
            // other locks is what OrderDeadlocks enforces.
            await OrderDeadlocks.GuardPcFamChangeAsync(tx, value.CasPru, ct);
            var all = await DocsAsync<PcArticleExtra>(tx, PcArt, ct);
            // Extras are matched by ArtId and not by document Id, which allows one extra per
            // article, but the save still uses value.Id.
            var current = all.FirstOrDefault(x => x.ArtId == value.ArtId);
            if ((current?.Version ?? 0) != value.Version)
            {
                throw new RuleException("VERSION_CONFLICT",
                    "Cet article a été modifié entre-temps. Rechargez la page. / عدلت هذه المادة في الأثناء. أعد تحميل الصفحة.", 409);
            }
            var next = value with { Version = value.Version + 1 };
            await SaveDocAsync(tx, PcArt, value.Id, next.Version, next, value.Version, ct);
            return (next, next.Id);
        }, ct);

    // from Commerce.Pc.cs (built copy: GetAsync in Commerce.PcCatalogSnapshot.cs; PcDataAsync forwards to it):246
    /// <summary>
    /// The install check runs in its own read before the data read, so a missing module gives the
    /// explicit 409 message instead of a storage error.
    /// </summary>
    public async Task<PcData> PcDataAsync(Scope scope, CancellationToken ct = default)
    {
        await RequirePermissionAsync(scope, Permission.PcLookup, CommercePortfolio, ct);
        await ReadAsync(async tx =>
        {
            if (!await tx.TradeDocsReadyAsync(ct))
            {
                throw new RuleException("MODULE_NOT_INSTALLED",
                    "Back-office métier non installé : lancer le serveur une fois avec --init-superette après sauvegarde. / إدارة النشاط غير مثبتة: شغّل الخادم مرة واحدة مع --init-superette بعد النسخ الاحتياطي.", 409);
            }
        }, ct);
        return await ReadAsync(async tx =>
        {
            var vehicles = await tx.TradeDocsAsync(PcVeh, ct);
            var equivs = await tx.TradeDocsAsync(PcEq, ct);
            var articles = await tx.TradeDocsAsync(PcArt, ct);
            return new PcData(
                vehicles.Select(x => JsonSerializer.Deserialize<PcVehicle>(x.Json, Wire.Json)!).ToArray(),
                equivs.Select(x => JsonSerializer.Deserialize<PcEquiv>(x.Json, Wire.Json)!).ToArray(),
                articles.Select(x => JsonSerializer.Deserialize<PcArticleExtra>(x.Json, Wire.Json)!).ToArray());
        }, ct);
    }
}
