/*
 * Nested work objects each run one command inside a unit of work supplied by the caller. The
 * gros-price works check the gros catalogue, lock the catalogue settings, reread them and then
 * change prices, returning a change record with an empty Guid. The checkout work validates the
 * cart snapshot and takes its locks. It then confirms the command id is unused before handing the
 * checkout and an HaPosContext to the owner. The return, reversal and BoPosReturn works convert
 * their requests into native request records and forward them on the context's transaction.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Evsaria.Core;
namespace Evsaria.Application;

public sealed partial class Commerce
{
    private sealed partial class RecalcGrosTierWork
    {
        public RecalcGrosTier request = default!;
        public CancellationToken ct;

        internal async Task<(GrosPricesChanged R, Guid Id)> RunAsync(IUnitOfWork tx)
        {
            await RequireCatalogueGrosAsync(tx, ct);
            // Locking before the read keeps the version check and the regeneration on the same
            // settings, so two concurrent recalculations cannot both pass the check.
            await tx.LockAsync("catalogue-settings", ct);
            var cur = await GrosSettingsAsync(tx, ct);
            // A caller that loaded version 4 while settings are now at version 5 gets a 409 and
            // must reload.
            if (cur.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "Les grilles ont changé entre-temps. Rechargez la page. / تغيرت جداول الأسعار في الأثناء. أعد تحميل الصفحة.", 409);
            // Both tariffs go through Rules.Normalize before comparison, and a null requested
            // tariff is compared as an empty string.
            var target = cur.Coefficients.FirstOrDefault(t => Rules.Normalize(t.Tariff) == Rules.Normalize(request.Tariff ?? ""))
                ?? throw new RuleException("TIER_NOT_FOUND", "Niveau de prix inconnu. / مستوى سعر غير معروف.", 404);
            GrosRules.CoefBps(request.MarginBps);
            // The bounds are inclusive: 0 and 1,000,000 pass, while -1 or 1,000,001 are rejected
            // with 422.
            if (request.RoundingMinor is < 0 or > 1_000_000L) throw new RuleException("INVALID_ROUNDING", "Arrondi invalide. / تقريب غير صالح.", 422);

            // A blank or whitespace family is passed as null rather than as the blank text.
            var n = await RegenerateAsync(tx, target.Tariff, request.MarginBps, request.RoundingMinor,
                string.IsNullOrWhiteSpace(request.Family) ? null : request.Family, ct);
            // The count from regeneration goes into the change record, where the breaks save
            // passes 0.
            return (new GrosPricesChanged(cur, n), Guid.Empty);
        }
    }

    private sealed class CheckoutWork(Commerce owner, Scope scope, CheckoutHabillement stable, CancellationToken ct, Guid commandId)
    {
        internal async Task<(HabillementPosResult<Sale> Result, Guid Id)> RunAsync(IUnitOfWork tx)
        {
            using var trUow = owner.TdBegin(scope);
            // The snapshot needs non-empty ids and positive versions, 1 to HaLinksMax models with
            // distinct document ids, and 1 to 100 lines with distinct line ids. Each line also
            // needs a non-blank size and a quantity of 1 to 1,000,000; for example, two models
            // sharing a DocumentId fail the Distinct count.
            var stableLines = stable != null && stable.Checkout != null && stable.Checkout.DraftId != Guid.Empty && stable.Checkout.ExpectedVersion > 0
                && stable.ShopDocumentId != Guid.Empty && stable.ExpectedConfigurationVersion > 0 && stable.Models != null
                && stable.Models.Count is > 0 and <= HaLinksMax && stable.Models.All(x => x != null && x.DocumentId != Guid.Empty && x.Version > 0)
                && stable.Models.Select(x => x.DocumentId).Distinct().Count() == stable.Models.Count
                && stable.Lines != null && stable.Lines.Count is > 0 and <= 100 && stable.Lines.All(x => x != null && x.LineId != Guid.Empty
                    && x.ModelDocumentId != Guid.Empty && x.ColorIndex >= 0 && !string.IsNullOrWhiteSpace(x.Size) && x.Quantity is > 0 and <= 1_000_000)
                && stable.Lines.Select(x => x.LineId).Distinct().Count() == stable.Lines.Count;
            HaPosRequire(stableLines, "Rechargez le panier, ses variantes et la boutique avant encaissement.", "أعد تحميل السلة ومتغيراتها والمحل قبل التحصيل.", "HA_POS_INVALID", 422);
            await RequireTradeDocsAsync(tx, ct);
            await TdLocksAsync(tx, new[] { "ha.grids", "ha.models", "ha.shops" }, ct);
            // The command id must not already name a sale, an HaPosKind trade document or any
            // movement; a repeat gets a 409 instead of the earlier ticket.
            var unused = await tx.SaleAsync(commandId, locked: false, ct) == null
                && !(await tx.TradeDocAsync(HaPosKind, commandId, locked: false, ct)).HasValue
                && (await tx.MovementsAsync(commandId, ct)).Count == 0;
            HaPosRequire(unused, "Ce numéro de demande désigne déjà une vente. Aucun ancien ticket ne peut être adopté.",
                "يشير رقم الطلب هذا إلى بيع موجود. لا تعتمد تذكرة قديمة.", "HA_POS_STALE", 409);
            var ha = new HaPosContext(tx, scope, commandId, stable);
            // The stableLines check guarantees Checkout is non-null here.
            var sale = await owner.CheckoutInTxAsync(tx, scope, stable.Checkout, ct, ha);
            // The sale id is returned beside the appended result.
            return (await owner.HaPosAppendAsync(tx, scope, ha, "checkout", sale, sale.Id,
                "Sale", ct), sale.Id);
        }
    }

    private sealed class ReceiveReturnWork(Commerce owner, Scope scope, ReceiveHabillementPosReturn stable, CancellationToken ct)
    {
        internal async Task<PosReturn> RunAsync(HaPosContext ha) =>
            await owner.ReceivePosReturnInTxAsync(ha.Transaction, scope, new ReceivePosReturn(stable.SaleId, stable.Reference,
                stable.Reason, HaPosNativeReturnLines(ha, stable.Lines)), ct, ha);
    }

    private sealed class SaveBreaksWork(CancellationToken ct, SaveGrosBreaks request, Commerce owner)
    {
        internal async Task<(GrosPricesChanged R, Guid Id)> RunAsync(IUnitOfWork tx)
        {
            await RequireCatalogueGrosAsync(tx, ct);
            await tx.LockAsync("catalogue-settings", ct);
            var cur = await GrosSettingsAsync(tx, ct);
            // The current coefficients are written back unchanged, and only the breaks come from
            // the request, stamped with the owner's clock.
            return (new GrosPricesChanged(await SaveGrosSettingsCoreAsync(tx, cur, cur.Coefficients,
                request.Breaks, request.ExpectedVersion, owner.clock.GetUtcNow(), ct), 0), Guid.Empty);
        }
    }

    private sealed class ReverseReturnWork(Commerce owner, Scope scope, ReverseHabillementPosReturn request, CancellationToken ct)
    {
        internal async Task<PosReturnReversal> RunAsync(HaPosContext ha) =>
            await owner.ReversePosReturnInTxAsync(ha.Transaction, scope, new ReversePosReturn(request.SaleId,
                request.ReturnId, request.Reason), ct, ha);
    }

    private sealed class BoReturnWork(Commerce owner, Scope scope, BoHabillementPosReturn stable, CancellationToken ct)
    {
        internal async Task<BoPosReturnResult> RunAsync(HaPosContext ha) =>
            await owner.BoPosReturnInTxAsync(ha.Transaction, scope, new BoPosReturn(stable.SaleId,
                stable.ExpectedCreditedMinor, HaPosNativeReturnLines(ha, stable.Lines), stable.Reason,
                stable.Mode, stable.Restock, stable.Method), ct, ha);
    }

    private sealed partial class CancelSaleWork(Commerce owner, Scope scope, CancelHabillementSale request, CancellationToken ct);
}
