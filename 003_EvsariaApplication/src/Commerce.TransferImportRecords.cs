/*
 * Declares the private records and class nested in Commerce for stock transfers between
 * warehouses, import analysis, opening plans and a cached document of per-user strings.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private sealed partial record HaTransitLedger;
    private sealed record HaTransitState(int Version, HaTransitLedger Data);
    /// <summary>
    /// ReversesCommandId and CancellationReason default to null, so a transfer built without them
    /// carries neither value.
    /// </summary>
    private sealed record HaTransferOperation(string Action, JsonObject Data, IReadOnlyList<HaTransferLineResult> Lines, string Movement, Guid FromWarehouseId, Guid ToWarehouseId, Guid? ReversesCommandId = null, string? CancellationReason = null);
    private sealed record HaTransferProduct(Product Product, StockBalance Balance, long Secondary, long From, long To, long Transit);
    private sealed record ImpAnalysis(List<ImpParty> Parties, List<ImpStockRow> Stock, List<ImpDebtPlan> Debts, List<ImpIssue> Issues)
    {
        /// <summary>
        /// True when no issue has Level exactly "error". An empty Issues list gives true, and the
        /// match is case-sensitive.
        /// </summary>
        public bool Ok => Issues.All(i => i.Level != "error");
    }

    private sealed partial record OpeningPlan(Guid PartnerId, string Code, string Name, long Minor, DateOnly On, DateOnly DueOn);

    private sealed record UiCached((string Def, Dictionary<Guid, string> Users, int Active) Doc, DateTimeOffset Until);
    private sealed class UiDoc
    {
        /// <summary>
        /// A new UiDoc starts with Def set to "ancienne" and an empty Users map, so neither field
        /// is null.
        /// </summary>
        public string Def = "ancienne";
        public Dictionary<Guid, string> Users = [];
    }

}
