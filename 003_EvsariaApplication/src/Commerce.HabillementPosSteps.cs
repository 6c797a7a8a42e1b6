/*
 * Nested helper objects for the Commerce use cases: each holds the inputs for one call in fields
 * and exposes a single method that runs that call or tests one condition. The step classes pass
 * their fields to Commerce methods on a transaction that the caller supplies. PosReturnCheck
 * checks a POS return receipt against a stock event and against the stored copy. The match and
 * rules classes are predicates over lines, receipt cycles and variant-grid input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application
{
    /// <summary>Use cases commerciaux.</summary>
    public sealed partial class Commerce
    {
        private sealed partial class CancelSaleInTxStep
        {
            public Commerce sales = default!;
            public Scope scope = default!;
            public CancelHabillementSale request = default!;
            public CancellationToken ct;

            internal async Task<Cancellation> Run(HaPosContext ha)
            {
                // Runs the cancellation on the transaction already held by ha, building a
                // CancelSale from only the request's SaleId and Reason.
                return await sales.CancelSaleInTxAsync(ha.Transaction, scope, new CancelSale(request.SaleId, request.Reason), ct, ha);
            }
        }

        private sealed class OriginLineMatch
        {
            public HaPosOriginLine line;

            internal bool Matches(HaPosLineState x) => x.LineId == line.LineId;
        }

        private sealed class PosReturnCheck
        {
            public Guid saleId;
            public HaPosEvent e;
            public HashSet<Guid> returnIds;
            public IUnitOfWork tx;
            public CancellationToken ct;

            internal async Task Verify(PosReturn receipt)
            {
                // The && chain short-circuits, so returnIds.Add runs only when the first three
                // checks pass; a receipt id seen a second time makes Add return false and fails
                // the check.
                HaPosCheck(receipt.SaleId == saleId
                    && receipt.Id == e.MovementSourceId
                    && e.MovementKind == "PosReturn"
                    && returnIds.Add(receipt.Id));
                // SingleOrDefault throws if two stored returns share this id.
                var stored = (await tx.PosReturnsAsync(saleId, ct)).SingleOrDefault(x => x.Id == receipt.Id);
                // Lines and effects are both sorted by ProductId before comparison, so order does
                // not matter: lines (B,2000),(A,500) match effects (A,500),(B,2000). Counts and
                // every quantity must be equal.
                HaPosCheck(stored is not null
                    && HaTransferSame(stored, receipt)
                    && receipt.Lines is not null
                    && receipt.Lines.All(x => x is not null)
                    && receipt.Lines.OrderBy(x => x.ProductId).Select(x => (x.ProductId, x.QuantityMilli))
                        .SequenceEqual(e.Effects.OrderBy(x => x.ProductId).Select(x => (x.ProductId, x.DeltaMilli))));
            }
        }

        private sealed class ReceiptCycleMatch
        {
            public Guid id;

            /// <summary>
            /// Cancellation may be null; the ?. then yields null, so only the receipt's stock
            /// document id can match.
            /// </summary>
            internal bool Matches(HaReceiptCycle x) => x.Receipt.StockDocumentId == id || x.Cancellation?.CommandId == id;
        }

        private sealed class HabillementReceiptStep
        {
            public Commerce owner;
            public Scope scope;
            public Guid commandId;
            public ReceiveHabillementStock stable;
            public CancellationToken ct;

            internal async Task<(HabillementReceiptResult, Guid)> Run(IUnitOfWork tx)
            {
                using (owner.TdBegin(scope, false))
                {
                    // The apply step takes what this read returns, so the read must come first
                    // inside the same block.
                    var locked = await owner.HaReceiptReadLockedAsync(tx, scope, commandId, stable, ct);
                    var result = await owner.HaReceiptApplyAsync(tx, scope, commandId, locked, ct);
                    return (result, result.OrderDocumentId);
                }
            }
        }

        private sealed class VariantGridRules
        {
            public IReadOnlyList<VariantAxis> axes;
            public string[] sizes;

            /// <summary>
            /// Null or out-of-range gives false; with 3 axes, index 3 is rejected.
            /// </summary>
            internal bool IsAxisIndex(int? i) => i is int index && index >= 0 && index < axes.Count;

            /// <summary>
            /// No range check here, so i should already pass IsAxisIndex. Values compare ordinally,
            /// which is case-sensitive.
            /// </summary>
            internal bool IsAxisValue(string v, int i) => axes[i].Values.Contains(v, StringComparer.Ordinal);

            internal bool IsSizeRow(JsonElement row) => row.ValueKind == JsonValueKind.Array && row.GetArrayLength() == sizes.Length;
        }

        private sealed partial class GrosOrderSaveStep
        {
            public CancellationToken ct;
            public SaveGrosOrder request;
            public Commerce owner;
            public Scope scope;
        }
    }
}
