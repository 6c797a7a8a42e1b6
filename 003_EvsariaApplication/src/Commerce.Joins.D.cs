using System.Text.RegularExpressions;
using Evsaria.Core;

namespace Evsaria.Application;

// Gaps of the named Commerce files (helper 003-D): helpers they call under a name nothing declared.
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

    // Partner import (Commerce.cs.Core.cs), written like the product import's Refuse (Commerce.49).
    private static void Reject(PartnerImportRow r, string message, ref int errors, List<ImportLine> lines)
    {
        errors++;
        lines.Add(new ImportLine(r.Line, ImportRules.Clean(r.Code) ?? "", "Refusée", message));
    }

    /// <summary>The next free generated code, numbered like the documents: "CL-0001", "FR-0002"…</summary>
    private static string PartnerNewCode(string prefix, ref int next, HashSet<string> used)
    {
        string code;
        do code = $"{prefix}-{next++:0000}"; while (used.Contains(Rules.Normalize(code)));
        return code;
    }

    private static string PartnerOpeningMessage(long minor) => $" Solde initial : {Money(minor)}. / الرصيد الافتتاحي: {Money(minor)}.";

    // Commerce.Pc's reads: `ReadAsync(work)` runs the work in a read unit of the caller's scope.
    private async Task ReadAsync(Scope scope, Func<IUnitOfWork, Task> work, CancellationToken ct)
    {
        await using var tx = await coj.BeginReadAsync(scope, ct);
        await work(tx);
    }

    private async Task<T> ReadAsync<T>(Scope scope, Func<IUnitOfWork, Task<T>> work, CancellationToken ct)
    {
        await using var tx = await coj.BeginReadAsync(scope, ct);
        return await work(tx);
    }
}
