/*
 * Validates and stores a special order inside a unit of work, and hands restaurant order saves to
 * a shared Commerce handler. The caller fills SpecialOrderSave's request, token, owning Commerce
 * and scope fields before calling SaveAsync. SaveAsync loads the stored copy on update and checks
 * version, price, deposit, dates, payment and status. It then builds the stored document, writes
 * it with the previous version as the expected one, and records cash for a new cash deposit.
 * RestaurantOrderSave passes its fields straight to ApplyRestaurantActionAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private sealed partial class SpecialOrderSave
    {
        public PcSpecial request = default!;
        public CancellationToken ct;
        public Commerce commerce = default!;
        public Scope scope = default!;

        internal async Task<(PcSpecial Doc, Guid Id)> SaveAsync(IUnitOfWork tx)
        {
            await Commerce.RequireTradeDocsAsync(tx, this.ct);
            var req = this.request;
            var today = this.commerce.Today();
            // Version 0 marks a new order, so nothing is loaded and cur stays null; any other
            // version must match a stored document, or the save fails with NOT_FOUND.
            PcSpecial cur = req.Version == 0 ? null! : await Commerce.DocAsync<PcSpecial>(tx, PcSpe, req.Id, true, this.ct)
                ?? throw new Evsaria.Core.RuleException("NOT_FOUND", "Commande introuvable. / الطلبية غير موجودة.", 404);
            // For updates, the stored version must equal the one the client edited, so a
            // concurrent edit is refused with 409.
            if ((cur?.Version ?? 0) != req.Version)
                throw new Evsaria.Core.RuleException("VERSION_CONFLICT", "Cette commande a été modifiée entre-temps. Rechargez la page. / عدلت هذه الطلبية في الأثناء. أعد تحميل الصفحة.", 409);
            // Amounts are in hundredths of a dinar: 10000 is 100 DA and 500000000 is 5 000 000 DA.
            if (req.PriceMinor < 10000 || req.PriceMinor > 500000000)
                throw new Evsaria.Core.RuleException("INVALID_PRICE", "Prix convenu : de 100 à 5 000 000 DA. / السعر المتفق عليه: من 100 إلى 5 000 000 دج.", 422);
            // 30 % of the price, rounded up to a whole dinar: a price of 12345 gives 37.035 DA,
            // ceiling 38, so the minimum deposit is 3800.
            var minDeposit = (long)Math.Ceiling(req.PriceMinor * 30m / 100m / 100m) * 100;
            if (req.DepositMinor < minDeposit || req.DepositMinor > req.PriceMinor)
                throw new Evsaria.Core.RuleException("INVALID_DEPOSIT", $"Acompte minimum {minDeposit / 100} DA (30 %), au plus le prix. / التسبيق الأدنى {minDeposit / 100} دج (30 %)، وعلى الأكثر السعر.", 422);
            if (req.Date > today)
                throw new Evsaria.Core.RuleException("INVALID_DATE", "Date de commande dans le futur. / تاريخ الطلبية في المستقبل.", 422);
            // Both ends are inclusive: Eta may equal the order date or fall exactly 90 days after
            // it.
            if (req.Eta < req.Date || req.Eta > req.Date.AddDays(90))
                throw new Evsaria.Core.RuleException("INVALID_ETA", "Arrivée annoncée : après la commande, sous 90 jours. / تاريخ الوصول المعلن: بعد الطلبية، في أجل 90 يوما.", 422);
            if (!Evsaria.Core.PcRules.Pays.Contains(req.PayDeposit))
                throw new Evsaria.Core.RuleException("INVALID_PAY", "Mode de paiement inconnu. / طريقة دفع غير معروفة.", 422);
            // New orders always start as "commandee", whatever status the request carries.
            var status = cur is null ? "commandee" : req.Status;
            if (!Evsaria.Core.PcRules.SpecialStatus.Contains(status))
                throw new Evsaria.Core.RuleException("INVALID_STATUS", "Statut inconnu. / حالة غير معروفة.", 422);
            // Moving into or out of "retiree" or "annulee" is refused here, so those transitions
            // go through separate follow-up actions.
            if (cur is not null && status != cur.Status
                && (status is "retiree" or "annulee" || cur.Status is "retiree" or "annulee"))
                throw new Evsaria.Core.RuleException("STATUS_BY_ACTION", "Retrait et annulation se font par les boutons du suivi (encaissement du solde, sort de l’acompte). / السحب والإلغاء يتمان بأزرار المتابعة (تحصيل الباقي، مصير التسبيق).", 409);
            // Reminders, Pay and DepositFate come from the stored copy, never from the request.
            // Each milestone date keeps its stored value, or is stamped today on first reaching
            // that status, and is cleared when the status falls back below it.
            var doc = req with
            {
                Number = cur?.Number ?? await Commerce.NextNumberAsync(tx, PcSpe, "CS", this.ct),
                Status = status, Client = Rules.Text(req.Client, "Client", 80), Phone = PcRules.Phone(req.Phone),
                Vehicle = Rules.Text(req.Vehicle, "Véhicule", 80), Plate = PcRules.PlateOf(req.Plate),
                Desc = Rules.Text(req.Desc, "Désignation de la pièce", 120), Ref = Rules.Text(req.Ref, "Référence", 60),
                Note = string.IsNullOrWhiteSpace(req.Note) ? null : Rules.Text(req.Note, "Note", 240),
                Reminders = cur?.Reminders ?? 0,
                Received = status is "recue" or "prevenu" or "retiree" ? cur?.Received ?? today : null,
                Notified = status is "prevenu" or "retiree" ? cur?.Notified ?? today : null,
                Done = status == "retiree" ? cur?.Done ?? today : null,
                Pay = cur?.Pay, DepositFate = cur?.DepositFate,
                Version = req.Version + 1,
            };
            // This check only applies when cur exists, so no new number has been drawn when it
            // throws. The deposit can change only while the stored status is still "commandee".
            if (cur is not null && cur.DepositMinor != req.DepositMinor && cur.Status != "commandee")
                throw new Evsaria.Core.RuleException("DEPOSIT_LOCKED", "L’acompte ne change plus après réception. / لا يتغير التسبيق بعد الاستلام.", 409);
            await Commerce.SaveDocAsync(tx, PcSpe, doc.Id, doc.Version, doc, req.Version, this.ct);
            // Cash is recorded only when the order is created with payment "esp"; later deposit
            // edits move no cash.
            if (cur is null && doc.PayDeposit == "esp")
                await this.commerce.CashMoveAsync(tx, this.scope, "Deposit", doc.DepositMinor,
                    $"Acompte {doc.Number} — {doc.Client}", this.ct);
            return (doc, doc.Id);
        }
    }

    // ── Restaurant ─────
    private sealed partial class RestaurantOrderSave
    {
        public SaveRestaurantOrder request = default!;
        public CancellationToken ct;
        public Commerce commerce = default!;
        public Scope scope = default!;
        public Func<RestaurantTable, bool> requestedTable = default!;

        internal partial Task<(RestaurantOrder Doc, Guid Id)> SaveAsync(IUnitOfWork tx);
        /// <summary>
        /// All validation and storage for restaurant orders happens in ApplyRestaurantActionAsync,
        /// called with this object's request, scope and token.
        /// </summary>
        internal partial Task<(RestaurantOrder Doc, Guid Id)> SaveAsync(IUnitOfWork tx) => commerce.ApplyRestaurantActionAsync(tx, request, scope, ct);

        /// <summary>
        /// Matches a table by the request's TableId.
        /// </summary>
        internal bool IsRequestedTable(RestaurantTable t) => t.Id == this.request.TableId;
    }

}
