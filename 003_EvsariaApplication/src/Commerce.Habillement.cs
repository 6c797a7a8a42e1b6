/*
 * Declares the shapes of a local ledger of stock regularization changes, and the context of
 * mutable flags and effect lists that a point-of-sale checkout for a CheckoutHabillement request
 * carries.
 */
using System.Security.Cryptography;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Pairs before and after values of a regularization's version, total and warehouse total with
    /// its resulting regularization and reversal stock document.
    /// </summary>
    private sealed record HaLocalChange(Guid RegularizationId, string Decision, int VersionBefore, int VersionAfter, StockRegularization After, StockDocument Reversal, long TotalBefore, long TotalAfter, long WarehouseBefore, long WarehouseAfter);

    /// <summary>
    /// Groups the changes made under one command with the local ledger version, an optional POS
    /// ledger version and a transition SHA-256 string.
    /// </summary>
    private sealed record HaLocalEvent(Guid CommandId, int LocalLedgerVersion, string Action, DateTimeOffset At, Guid By, Guid DeviceId, int? PosLedgerVersion, IReadOnlyList<HaLocalChange> Changes, string TransitionSha256);

    private sealed record HaLocalLedger(int FormatVersion, HaLocalOrigin Origin, IReadOnlyList<HaLocalEvent> Events);

    private sealed record HaLocalState(TdItem Document, HaLocalLedger Ledger);

    private sealed partial class HaPosContext
    {
        public IUnitOfWork Transaction { get; }
        public Scope Scope { get; }
        public Guid CommandId { get; }
        public CheckoutHabillement CheckoutRequest { get; }
        public HaPosState State { get; }
        public HaPosOrigin Origin { get; set; }
        public bool Prepared { get; set; }
        public IReadOnlyList<HaPosEffect> Pending { get; set; }
        public IReadOnlyList<HaPosEffect> Effects { get; set; }
        /// <summary>
        /// Stock start and finish are separate flags, so the context can show that stock work began
        /// but did not complete.
        /// </summary>
        public bool StockStarted { get; set; }
        public bool StockFinished { get; set; }
        public HaLocalContext Local { get; set; }
    }

    private sealed partial record HaPosOriginLine(Guid LineId, Guid ModelDocumentId, string ModelKey, int ColorIndex, string Size, Guid ProductId, int Quantity);
}
