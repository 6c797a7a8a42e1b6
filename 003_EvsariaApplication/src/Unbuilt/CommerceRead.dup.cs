// Left out of the build (Compile Remove src/Unbuilt/**): the whole of CommerceRead.cs, moved unchanged. Nothing calls TdReadAsync(scope, kinds, ct).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce                                             // commercial read-side: batched td-file reads
{
    public async Task<IReadOnlyDictionary<string, IReadOnlyList<TdItem>>> TdReadAsync(  // batched td-file read (td-read)
        Scope scope, string? kinds, CancellationToken ct)
    {
        scope.Demand(Permission.None);
        // The migration runs before the read transaction is opened.
        if ((kinds?.Contains("sa.psy") ?? false)) 
            await PsyMigrateOnAccessAsync(scope, ct);                            // ensure psy.* exist before we read them
        await using var t = await coj.BeginReadAsync(scope, ct);
        // Kinds are split on commas, trimmed, de-duplicated and kept only if SafeFileKind matches;
        // null or empty input yields no kinds.
        var known = (kinds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct().Where(s => SafeFileKind.IsMatch(s)).ToArray();
        // Until trade documents are ready, every requested kind that passed the name filter is
        // returned with an empty list, so callers always get the same keys back.
        if (!await t.TradeDocsReadyAsync(ct)) return known.ToDictionary(k => k, _ => (IReadOnlyList<TdItem>)Array.Empty<TdItem>());
        var files = await TdReadCoreAsync(t, known, ct);
        // Post-processing only applies when the core read returns a mutable Dictionary; any other
        // dictionary type is returned untouched.
        if (files is Dictionary<string, IReadOnlyList<TdItem>> rets) {
            // Label-queue items that EtiqEodFlag marks are dropped from the result.
            if (rets.TryGetValue("etiq.queue", out var eq)) rets["etiq.queue"] = eq.Where(i => !EtiqEodFlag(i)).ToList();
            foreach (var pk in new[] { "prod.of", "prod.postes" })
                if (rets.TryGetValue(pk, out var pv))
                    rets[pk] = pv.Select(ProdMetrics.Post).ToList();
            foreach (var mk in new[] { "sa.ordo", "sp.goldBuys", "sa.claims", "sa.jobs", "sp.furniture" })  // read-model minimisation
                if (rets.TryGetValue(mk, out var mv))
                    rets[mk] = TdMinimise(scope, mk, mv);
        }
        return files;
    }
}

// Helpers 003-D had written for TdReadAsync (not first-commit code), moved out with it.
public sealed partial class Commerce
{
    /// <summary>A trade-doc kind as the batched read accepts it: a lowercase prefix and dotted parts
    /// ("sa.psyOps", "etiq.queue", "prod.of").</summary>
    private static readonly Regex SafeFileKind = new(@"^[a-z]+(\.[A-Za-z0-9]+)+$", RegexOptions.CultureInvariant);

    /// <summary>Splits a legacy psychotropic register (sa.psyMoves) into its monthly documents
    /// before it is read, in a transaction of its own; a register already split is left alone.</summary>
    private async Task PsyMigrateOnAccessAsync(Scope scope, CancellationToken ct)
    {
        await using var tx = await coj.BeginAsync(scope, ct);
        if (!await tx.TradeDocsReadyAsync(ct)) return;
        await TdLocksAsync(tx, [PsyMetaK], ct);
        if (await DocAsync<TdItem>(tx, PsyMetaK, SingleId, false, ct) is not null
            || await DocAsync<TdItem>(tx, PsyLegacyK, SingleId, false, ct) is null) return;
        await PsyLoadAsync(tx, ct);
        await tx.CommitAsync(ct);
    }

}
