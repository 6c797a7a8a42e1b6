using Evsaria.Core;

namespace Evsaria.Application;

// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): moved here unchanged from
// Commerce.ArticlesAndCorbeille.cs; nothing in any part records a purged state (the corbeille purge of Commerce.CorbeilleCreditReversals deletes outright).
public sealed partial class Commerce
{
    /// <summary>Liste paginée des <b>États purgés</b>.</summary>
    public async Task<PagedData<PurgedStateRow>> PurgedStatesAsync(Scope scope, int page, int size, CancellationToken ct)
    {
        await using var tx = await coj.BeginReadAsync(scope, ct);
        var rows = (await tx.PurgedStatesAsync(ct)).Select(PurgedStateRow.From).ToArray();
        // The total is the full row count, so the last page can hold fewer than size rows.
        return new PagedData<PurgedStateRow>(rows.Skip(page * size).Take(size).ToArray(), page, size, rows.Length);
    }
}
