// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.Pc.cs (built: SavePcArticleAsync runs the in-transaction SavePcArticleAsync of Commerce.141.cs):369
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
}
