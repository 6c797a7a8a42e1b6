/*
 * Immutable records nested in Commerce describe a stock transfer between two shops and its ledger.
 * HaTransferState holds the transfer document, a separate ledger document and a HaTransferLedger.
 * That ledger combines a versioned HaTransferOrigin snapshot with a list of HaTransferEvent
 * entries. HaTransitLedger maps Guid keys to long quantities for one warehouse.
 */
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application
{
    public sealed partial class Commerce
    {
        private sealed record HaTransferState(
            TdItem Document,
            TdItem LedgerDocument,
            HaTransferLedger Ledger);

        private sealed partial record HaTransitLedger
        {
            /// <summary>
            /// Quantities is stored by reference, not copied, so a caller still holding a mutable
            /// dictionary can change what the record exposes.
            /// </summary>
            public HaTransitLedger(
                int FormatVersion,
                Guid WarehouseId,
                IReadOnlyDictionary<Guid, long> Quantities)
            {
                this.FormatVersion = FormatVersion;
                this.WarehouseId = WarehouseId;
                this.Quantities = Quantities;
            }

            /// <summary>
            /// These init-only properties can only be changed by an object initializer or a
            /// with-expression, and a with-expression returns a new instance.
            /// </summary>
            public int FormatVersion { get; init; }
            public Guid WarehouseId { get; init; }
            public IReadOnlyDictionary<Guid, long> Quantities { get; init; }
        }

        /// <summary>
        /// Record equality compares Events by reference, so two ledgers with equal events in
        /// different list instances are not equal.
        /// </summary>
        private sealed record HaTransferLedger(
            int FormatVersion,
            HaTransferOrigin Origin,
            IReadOnlyList<HaTransferEvent> Events);

        private sealed partial record HaTransferOrigin(
            Guid TransferDocumentId,
            string Code,
            DateOnly Date,
            Guid FromShopDocumentId,
            Guid ToShopDocumentId,
            string FromShopKey,
            string ToShopKey,
            Guid FromWarehouseId,
            Guid ToWarehouseId,
            int ConfigurationVersion,
            IReadOnlyList<HabillementStockLink> Links,
            IReadOnlyList<HaTransferExpectedModel> Models,
            IReadOnlyList<HaTransferCell> Cells);

        /// <summary>
        /// ReversesCommandId and ReversalCancel default to null, so an event built without them has
        /// neither set.
        /// </summary>
        private sealed record HaTransferEvent(
            Guid CommandId,
            DateTimeOffset At,
            Guid By,
            Guid DeviceId,
            HabillementTransferResult Result,
            JsonElement Data,
            Guid? ReversesCommandId = null,
            DocCancel? ReversalCancel = null);
    }
}
