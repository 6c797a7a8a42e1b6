/*
 * Enforces the shop's after-sales rules on stored documents. Phone records are checked against
 * every stored phone for IMEI conflicts and allowed status changes. ElKinds maps kind names to
 * TdKind entries, each with a permission, a validator and a guard that can refuse deletion. A
 * contract's installment plan can be computed without saving it. A client payment runs inside
 * ExecuteAsync: it rewrites the contract's schedule through TdPutAsync and, for cash, records a
 * cash movement in the same transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Normalizes the incoming phone with ElRules.Phone, loads all stored phones, and compares the
    /// result with the stored record for this id (current). Later checks treat a null current as a
    /// new phone. The checks run in a fixed order, and the normalized phone is returned as JSON.
    /// </summary>
    private static async Task<JsonElement> ElPhoneValidate(JsonElement e, IUnitOfWork tx, DateOnly today, Guid id, Scope scope)
    {
        var p = ElRules.Phone(R<ElPhone>(e), today);
        var items = await ElAllAsync<ElPhone>(tx, "el.phone");
        var current = items.FirstOrDefault(x => x.Item1.Id == id).Item2;
        // Leaving "bloque" needs the Admin role and a new reason. The phone must also go back to
        // "vendu" if it carries a sale, and to "stock" otherwise.
        if (current is not null && current.Status == "bloque" && p.Status != "bloque")
        {
            if (scope.Role != Role.Admin)
                throw new RuleException("FORBIDDEN", "Déblocage d’un IMEI signalé volé : réservé au responsable. / فك حظر IMEI مصرح بسرقته: من صلاحية المسؤول.", 403);
            // The reason must have at least 8 characters after trimming, so "  abc   " (3) is
            // refused, and reusing the stored note counts as no reason.
            if (p.Note is not { } rn || rn.Trim().Length < 8 || rn == current.Note)
                throw new RuleException("REASON_REQUIRED", "Déblocage : indiquez le motif (8 caractères au moins). / فك الحظر: أدخل السبب (8 أحرف على الأقل).", 422);
            var due = current.Sale is null ? "stock" : "vendu";
            if (p.Status != due)
                throw new RuleException("INVALID_STATUS", "Déblocage : le téléphone revient à son état d’avant le blocage. / فك الحظر: يرجع الهاتف إلى حالته قبل الحظر.", 422);
        }
        // Only the direct vendu to stock change is refused here; the phone has to pass through
        // "retour" first.
        if (current is not null && current.Status == "vendu" && p.Status == "stock")
            throw new RuleException("SOLD_TO_STOCK", "Téléphone vendu : enregistrez d’abord le retour client (7 jours au plus), puis la remise en stock. / هاتف مباع: سجل أولا إرجاع الزبون (7 أيام على الأكثر)، ثم إعادته إلى المخزون.", 409);
        // Once a sale is attached, the primary IMEI cannot change.
        if (current?.Sale is not null && current.Imei != p.Imei)
            throw new RuleException("IMEI_LOCKED", "Verrouillé : téléphone vendu. / مقفل: هاتف مباع.", 409);
        // Runs only for a new phone or a changed primary IMEI, and compares it with other phones'
        // primary IMEI. Sold records with the same IMEI are not counted; blocked ones, or ones in
        // stock or retour, refuse the entry.
        if (current is null || current.Imei != p.Imei)
        {
            var others = items.Where(x => x.Item1.Id != id && x.Item2.Imei == p.Imei).Select(x => x.Item2).ToList();
            if (others.Any(x => x.Status == "bloque"))
                throw new RuleException("IMEI_BLOCKED", "IMEI bloqué (signalé volé) — entrée refusée. / IMEI محظور (مصرح بسرقته) — الإدخال مرفوض.", 409);
            if (others.Any(x => x.Status is "stock" or "retour"))
                throw new RuleException("IMEI_DUPLICATE", "Doublon : cet IMEI est déjà en stock. / مكرر: هذا IMEI موجود في المخزون مسبقا.", 409);
        }
        // The secondary IMEI is frozen on a sold phone only if one was recorded, so a sold phone
        // without one may still receive it.
        if (current?.Sale is not null && current.Imei2 is not null && current.Imei2 != p.Imei2)
            throw new RuleException("IMEI_LOCKED", "Verrouillé : téléphone vendu. / مقفل: هاتف مباع.", 409);
        // OfType drops a null Imei2. Values already held by this record are skipped. Each new IMEI
        // is matched against other phones' secondary IMEI, and Imei2 is also matched against their
        // primary one.
        foreach (var im in new[] { p.Imei, p.Imei2 }.OfType<string>())
        {
            if (current is not null && (im == current.Imei || im == current.Imei2)) continue;
            var o = items.Where(x => x.Item1.Id != id && (x.Item2.Imei2 == im || (im == p.Imei2 && x.Item2.Imei == im))).Select(x => x.Item2).ToList();
            if (o.Any(x => x.Status == "bloque"))
                throw new RuleException("IMEI_BLOCKED", $"IMEI {im} bloqué (signalé volé) — entrée refusée. / IMEI {im} محظور (مصرح بسرقته) — الإدخال مرفوض.", 409);
            if (o.Any(x => x.Status is "stock" or "retour"))
                throw new RuleException("IMEI_DUPLICATE", $"Doublon : l’IMEI {im} appartient déjà à un téléphone en stock. / مكرر: IMEI {im} لهاتف موجود في المخزون.", 409);
        }
        // The return window is counted in whole days: a sale on day 100 allows a return up to day
        // 107 (difference 7), and day 108 (difference 8) is refused.
        if (current is { Status: "vendu", Sale: { } s }
            && p.Status == "retour" && today.DayNumber - s.Date.DayNumber > 7)
            throw new RuleException("RETURN_TOO_LATE", "Retour refusé : plus de 7 jours après la vente — orienter vers le SAV. / الإرجاع مرفوض: أكثر من 7 أيام بعد البيع — وجّه الزبون إلى خدمة ما بعد البيع.", 409);
        // A phone back in stock loses its Sale, so it is no longer locked, its status on a later
        // unblock is "stock", and its delete guard lets it go.
        if (p.Status == "stock") p = p with { Sale = null };
        return J(p);
    }

    /// <summary>
    /// Builds a collection kind: the body must be an object with the key field and under 200,000
    /// characters of raw JSON before the optional check runs. The document is returned unchanged.
    /// </summary>
    private static TdKind GColl(Permission p, string key, Action<JsonElement>? check = null) => new(p, (e, tx, d, id) =>
    {
        Jr.Obj(e, "Document");
        if (Jr.Get(e, key) is null)
            throw new RuleException("INVALID_VALUE", "Identifiant du document manquant. / معرف الوثيقة ناقص.", 422);
        // The limit counts characters of the raw JSON text, not bytes.
        if (e.GetRawText().Length > 200_000)
            throw new RuleException("TOO_LARGE", "Document trop volumineux. / الوثيقة كبيرة جدا.", 422);
        check?.Invoke(e);
        return Task.FromResult(e);
    }, false, Key: key);

    /// <summary>
    /// Builds a single-document kind with a 2,000,000-character limit, and runs the check on the
    /// "v" property only.
    /// </summary>
    private static TdKind GSingle(Permission p, Action<JsonElement>? check = null) => new(p, (e, tx, d, id) =>
    {
        Jr.Obj(e, "Document");
        if (e.GetRawText().Length > 2_000_000)
            throw new RuleException("TOO_LARGE", "Document trop volumineux. / الوثيقة كبيرة جدا.", 422);
        // Without a "v" property the check is skipped entirely.
        if (Jr.Get(e, "v") is { } v) check?.Invoke(v);
        return Task.FromResult(e);
    }, true);

    /// <summary>
    /// Each delete guard refuses deletion by throwing a 409 RuleException. The phone entry's
    /// positional validator throws; its validation is supplied through Scoped by ElPhoneValidate,
    /// which also receives the caller's Scope.
    /// </summary>
    private IEnumerable<KeyValuePair<string, TdKind>> ElKinds()
    {
        var m = new Dictionary<string, TdKind>
        {
            // Billet atelier : un ticket engagé (diagnostic/devis/centre) ne se supprime pas.
            ["el.ticket"] = new(Permission.Sale, ElTicketValidate, false, (tx, item) =>
            {
                // A ticket can be deleted only while it is still "recu" with no center and no
                // quote.
                var t = R<ElTicket>(item.Data);
                if (t.Status != "recu" || t.Center is not null || t.Quote is not null)
                    throw new RuleException("TICKET_ENGAGED", "Ticket engagé (diagnostic, devis ou centre) : suppression impossible. / تذكرة قيد المعالجة (تشخيص أو عرض سعر أو مركز): لا يمكن الحذف.", 409);
                return Task.CompletedTask;
            }),
            // Centre référencé par des tickets : pas de suppression.
            ["el.center"] = new(Permission.Hr, (e, tx, d, id) => Task.FromResult(J(ElRules.Center(R<ElCenter>(e)))), false, async (tx, item) =>
            {
                // Scans every ticket for one whose Center is this center's id.
                if ((await ElAllAsync<ElTicket>(tx, "el.ticket")).Any(t => t.Item2.Center == item.Id))
                    throw new RuleException("CENTER_USED", "Centre utilisé par des tickets : suppression impossible. / المركز مستعمل في تذاكر: لا يمكن الحذف.", 409);
            }),
            ["el.team"] = new(Permission.Hr, ElTeamValidate, false, BeforeDelete: async (tx, item) =>
            {
                // Only deliveries dated today or later and still "prevu" block the delete; past or
                // finished ones do not.
                if ((await ElAllAsync<ElDelivery>(tx, "el.delivery")).Any(d => d.Item2.Team == item.Id && d.Item2.Date >= Today() && d.Item2.Status == "prevu"))
                    throw new RuleException("TEAM_PLANNED", "Des livraisons à venir sont affectées à cette équipe. / توجد تسليمات قادمة مسندة لهذا الفريق.", 409);
                // Fewer than two stored teams means this delete would leave none.
                if ((await DocsAsync<TdItem>(tx, "el.team", default)).Count < 2)
                    throw new RuleException("LAST_TEAM", "Il faut au moins une équipe. / يجب وجود فريق واحد على الأقل.", 409);
            }),
            // Une livraison effectuée est historisée et non supprimable.
            ["el.delivery"] = new(Permission.Sale, ElDeliveryValidate, false, (tx, item) =>
            {
                if (R<ElDelivery>(item.Data).Status == "livre")
                    throw new RuleException("DELIVERED", "Livraison effectuée : elle reste dans l’historique. / تم التسليم: يبقى في السجل.", 409);
                return Task.CompletedTask;
            }),
            // Contrat versé : suppression interdite.
            ["el.contract"] = new(Permission.Sale, ElContractValidate, false, (tx, item) =>
            {
                // A null schedule counts as empty, and any paid total above zero blocks deletion.
                if ((R<ElContract>(item.Data).Sched ?? Array.Empty<ElInst>()).Sum(s => s.Paid) > 0m)
                    throw new RuleException("CONTRACT_PAID", "Versements enregistrés : le contrat ne peut pas être supprimé. / توجد أقساط مسجلة: لا يمكن حذف العقد.", 409);
                return Task.CompletedTask;
            }),
            // Téléphone : validation selon le rôle ; vendu ou bloqué, il reste au registre.
            ["el.phone"] = new(Permission.Sale, (e, tx, d, id) => throw new InvalidOperationException(), false, (tx, item) =>
            {
                // A phone is kept if it is sold (Sale present) or blocked, which includes a
                // "retour" phone that still has its sale.
                var p = R<ElPhone>(item.Data);
                if (p.Sale is not null || p.Status == "bloque")
                    throw new RuleException("PHONE_KEPT", "Téléphone vendu ou bloqué : conservé au registre (traçabilité). / هاتف مباع أو محظور: يبقى في السجل (التتبع).", 409);
                return Task.CompletedTask;
            }, Scoped: ElPhoneValidate),
        };
        return m;
    }

    // ============================================================
    // Contrat : vérification sans écriture (prévisualisation du plan).
    // ============================================================

    /// <summary>Vérifie un contrat (plan calculé) sans l’enregistrer.</summary>
    public ElContract ElContractCheck(Scope scope, ElContract? request)
    {
        // Fills a missing client with a temporary Guid and a null number with "" so
        // ElRules.ContractFields can check the rest. It then derives rate, monthly amount and
        // schedule and runs ElRules.Financing; nothing is written.
        scope.Demand(Permission.Sale);
        if (request is null) throw new RuleException("INVALID_REQUEST", "Contrat manquant. / العقد ناقص.", 422);
        var c = ElRules.ContractFields(request with { Cl = request.Cl == Guid.Empty ? Guid.NewGuid() : request.Cl, Number = request.Number ?? "" });
        var sched = ElRules.Schedule(c.Price, c.Deposit, c.Months, c.Start, out var rate, out var monthly, true);
        c = c with { Rate = rate, Monthly = monthly, Sched = sched };
        ElRules.Financing(c);
        return c;
    }

    // ============================================================
    // Versement client : imputation appliquée par le serveur.
    // ============================================================

    /// <summary>Versement : enregistre le montant sur les échéances restantes dans l’ordre.</summary>
    public Task<ElPayResult> ElPayAsync(Scope scope, Guid commandId, ElPayRequest request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Sale, commandId, "el.pay", request, async tx =>
        {
            await RequireTradeDocsAsync(tx, ct);
            var today = Today();
            var item = await DocAsync<TdItem>(tx, "el.contract", request.ContractId, true, ct) ?? throw new RuleException("NOT_FOUND", "Contrat introuvable. / العقد غير موجود.", 404);
            var contract = R<ElContract>(item.Data);
            var sched = (contract.Sched ?? Array.Empty<ElInst>()).ToList();
            // The remaining debt is the sum of Amt minus Paid over every installment.
            var remaining = sched.Sum(s => s.Amt - s.Paid);
            // More than two decimals is refused, since 10.005 rounds to a different value.
            if (request.Amount != Math.Round(request.Amount, 2))
                throw new RuleException("INVALID_AMOUNT", "Montant : 2 décimales au plus. / المبلغ: رقمان بعد الفاصلة على الأكثر.", 422);
            // The amount must be above zero and at most the remaining debt. Below 1 it is accepted
            // only when it settles everything: with 0.40 remaining, 0.40 passes and 0.30 fails.
            if (request.Amount <= 0m || request.Amount > remaining || (request.Amount < 1m && request.Amount != remaining))
                throw new RuleException("INVALID_AMOUNT", "Montant invalide (entre 1 et le reste dû). / مبلغ غير صالح (بين 1 والباقي المستحق).", 422);
            if (!ElRules.Modes.Contains(request.Mode))
                throw new RuleException("INVALID_MODE", "Mode de paiement inconnu. / طريقة دفع غير معروفة.", 422);
            // The date can be neither in the future nor before the contract start.
            if (request.Date > today || request.Date < contract.Start)
                throw new RuleException("INVALID_DATE", "Date du versement invalide. / تاريخ القسط غير صالح.", 422);
            var left = request.Amount;
            var alloc = new List<ElAlloc>();
            // Fills the earliest open installments first. With installments of 100 where the first
            // has 60 paid, a payment of 150 gives (1,40), (2,100) and (3,10), using each
            // installment's N.
            for (var i = 0; i < sched.Count && left > 0m; i++)
            {
                var s = sched[i]; var owe = s.Amt - s.Paid;
                // Installments already settled, or paid beyond their amount, are skipped.
                if (owe <= 0m) continue;
                var pay = Math.Min(owe, left);
                // Each touched installment takes this payment's date and mode, even if it was
                // partly paid before.
                sched[i] = s with { Paid = s.Paid + pay, Pd = request.Date, Mode = request.Mode };
                left -= pay;
                alloc.Add(new ElAlloc(s.N, pay));
            }
            // Writes the updated schedule back as a new version of the contract.
            var next = await TdPutAsync(tx, "el.contract", item, contract with { Sched = sched }, ct);
            // Only mode "esp" creates a cash movement, in integer hundredths: 150.25 becomes
            // 15025.
            if (request.Mode == "esp")
                await CashMoveAsync(tx, scope, "Deposit", (long)Math.Round(request.Amount * 100m), $"Versement {contract.Number} — {contract.Product}", ct);
            // Returns the stored id, version and data with the per-installment allocation.
            return (new ElPayResult(next.Id, next.Version, next.Data, alloc), next.Id);
        }, ct);
}
