using Evsaria.Core;

namespace Evsaria.Application;

// Names the habillement POS readers (Commerce.HaLocalLedgerRead HaLocalReadAsync, Commerce.HaReceiptLedger HaPosCorroborateNativeAsync) use,
// joined to what the built writers record.
public sealed partial class Commerce
{
    // The decision every change of a sale's cancellation event carries (HaLocalCancelOpenAsync removes each open entry
    // with "Cancel"), and the status HaLocalStatus gives it.
    private const string HaLocalDecisionKeep = "Cancel";
    private const string HaLocalStatusCancelled = "Cancelled";

    // A POS return event checked against the stored return: Commerce.HabillementPosSteps's PosReturnCheck.
    private static Task HaPosReturnEvidence(IUnitOfWork tx, HaPosEvent e, Guid saleId, HashSet<Guid> returnIds, PosReturn receipt, CancellationToken ct) =>
        new PosReturnCheck { tx = tx, e = e, saleId = saleId, returnIds = returnIds, ct = ct }.Verify(receipt);
}
