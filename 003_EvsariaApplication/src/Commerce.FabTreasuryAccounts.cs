/*
 * Lists the active treasury accounts, ordered by code, and maps each payment method to its current
 * account; both results come back empty while the treasury is not ready.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    // ── Fabrication: treasury accounts and the account of each payment method

    private async Task<(IReadOnlyList<FabAccount> Accounts, IReadOnlyDictionary<string, Guid> Methods)>
        FabAccountsAsync(IUnitOfWork tx, CancellationToken ct)
    {
        if (!await tx.TreasuryReadyAsync(ct))
            return ([], new Dictionary<string, Guid>());
        var today = TreasuryToday();
        var accounts = (await tx.TreasuryAccountsAsync(ct))
            .Where(a => a.Active).OrderBy(a => a.Code, StringComparer.Ordinal)
            .Select(a => new FabAccount(a.Id, a.Code, a.Name, a.Kind)).ToArray();
        // Mappings dated after today are ignored; per method, the latest EffectiveFrom wins, and
        // on a tie the most recent SetAt decides.
        var methods = (await tx.MethodMappingsAsync(ct))
            .Where(m => m.EffectiveFrom <= today)
            .GroupBy(m => m.Method)
            .ToDictionary(g => g.Key,
                g => g.OrderByDescending(m => m.EffectiveFrom)
                    .ThenByDescending(m => m.SetAt).First().AccountId);
        return (accounts, methods);
    }
}
