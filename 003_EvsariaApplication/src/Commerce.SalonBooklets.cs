/*
 * Validates a salon session booklet before it is stored, either as a new booklet or as an update
 * to a stored one, and returns the accepted record as JSON. The input, its stored version and its
 * package are loaded, and shared checks run first. A new booklet must match its package and gets
 * the next number under a lock. An update may only collect more money, append one session, extend
 * validity or recharge by a whole package. Cash ("esp") payments post a deposit in cents through
 * CashMoveAsync.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// The first failed rule throws a RuleException carrying a code, a message and a status; a null
    /// cur means the booklet is being created.
    /// </summary>
    async Task<JsonElement> SvCarnetValidate(JsonElement e, IUnitOfWork tx, DateOnly today, Guid id, Scope scope)
    {
        var c = R<SvCarnet>(e);
        var cur = await ElCurAsync<SvCarnet>(tx, "sv.carnet", id);
        var pkg = await ElCurAsync<SvPackage>(tx, "sv.package", c.Pkg) ?? throw new RuleException("NOT_FOUND", "Formule introuvable. / التركيبة غير موجودة.", 404);
        if (c.Cl == Guid.Empty) throw new RuleException("INVALID_CLIENT", "Cliente obligatoire. / الزبونة إجبارية.", 422);
        if (c.Mode is not ("esp" or "cib" or "vir")) throw new RuleException("INVALID_MODE", "Mode de paiement inconnu. / طريقة دفع غير معروفة.", 422);
        if (c.Buy > today) throw new RuleException("INVALID_DATE", "Date d’achat dans le futur. / تاريخ الشراء في المستقبل.", 422);
        if (c.Exp <= c.Buy) throw new RuleException("INVALID_DATE", "Validité après la date d’achat. / الصلاحية بعد تاريخ الشراء.", 422);
        if (c.Paid < 0m || c.Paid > c.Price) throw new RuleException("INVALID_AMOUNT", "Montant encaissé entre 0 et le prix du carnet. / المبلغ المحصل بين 0 وسعر الدفتر.", 422);
        var used = (c.Used ?? []).ToList();
        // used may equal Total, meaning every session is consumed, but may never exceed it.
        if (used.Count > c.Total) throw new RuleException("NO_SESSION_LEFT", "Plus aucune séance. / لم تبق أي جلسة.", 409);
        if (cur is null)
        {
            if (!pkg.Active) throw new RuleException("PACKAGE_RETIRED", "Formule retirée de la vente. / الباقة سحبت من البيع.", 409);
            // A new booklet starts empty, with exactly the package's session count and price.
            if (used.Count > 0 || c.Total != pkg.N || c.Price != pkg.Price) throw new RuleException("INVALID_REQUEST", "Carnet neuf : séances et prix de la formule. / دفتر جديد: الجلسات وسعر الباقة.", 422);
            // For example, a price of 3000 requires at least 1500 collected.
            if (c.Paid < c.Price * 0.5m) throw new RuleException("DEPOSIT_TOO_LOW", "Acompte minimum : 50 % du prix. / التسبيق الأدنى: 50 % من السعر.", 422);
            // The highest number is read and the next one assigned while this lock is held.
            await tx.LockAsync("number:sv.carnet", default);
            // [4..] drops the "CRN-" prefix, and an unparsable number counts as 0. With no
            // booklets the maximum is HaLinksMax, and it is never lower than HaLinksMax. For
            // example, if CRN-40 is stored and HaLinksMax is below 40, the result is CRN-41.
            var maxNum = (await ElAllAsync<SvCarnet>(tx, "sv.carnet")).Select(x => { return int.TryParse(x.Item2.Number[4..], out var n) ? n : 0; }).DefaultIfEmpty(HaLinksMax).Max();
            c = c with { Number = $"CRN-{Math.Max(maxNum, HaLinksMax) + 1}" };
        }
        else
        {
            // The stored number always wins over the submitted one.
            c = c with { Number = cur.Number };
            if (c.Paid < cur.Paid) throw new RuleException("PAID_DECREASE", "Le montant encaissé ne peut pas baisser : un remboursement se fait à la caisse. / المبلغ المحصل لا يمكن أن ينقص: الاسترجاع يتم في الصندوق.", 409);
            if (cur.Used.Count > 0 && c.Pkg != cur.Pkg) throw new RuleException("PACKAGE_LOCKED", "Formule verrouillée : séances déjà consommées. / الباقة مقفلة: جلسات مستهلكة مسبقا.", 409);
            var added = used.Skip(cur.Used.Count).ToList();
            // History may only grow by appending; the kept prefix must match the stored sessions
            // entry for entry. A list shorter than stored is refused here.
            if (used.Count < cur.Used.Count || used.Take(Math.Min(used.Count, cur.Used.Count)).Where((u, i) => { return u != cur.Used[i]; }).Any()) throw new RuleException("INVALID_REQUEST", "Historique des séances modifié. / سجل الجلسات معدل.", 422);
            if (added.Count > 1) throw new RuleException("INVALID_REQUEST", "Une séance à la fois. / جلسة واحدة في كل مرة.", 422);
            if (added.Count == 1)
            {
                var u = added[0];
                // A new session must fall between the purchase date and today, and no stored
                // session may be dated after it.
                if (u.D > today || u.D < c.Buy || cur.Used.Any(x => { return x.D > u.D; })) throw new RuleException("INVALID_DATE", "Date de séance invalide. / تاريخ الجلسة غير صالح.", 422);
                // A session dated today is refused once the stored validity has already lapsed,
                // even if this same save extends it.
                if (c.Exp < u.D || cur.Exp < today && u.D == today) throw new RuleException("CARNET_EXPIRED", "Carnet expiré. / الدفتر منتهي الصلاحية.", 409);
                // A session can be logged only after the full price has been collected.
                if (c.Paid < c.Price) throw new RuleException("BALANCE_DUE", "Encaissez d’abord le solde du carnet. / حصّل أولا باقي الدفتر.", 409);
                if (cur.Used.Any(x => { return x.D == u.D; })) throw new RuleException("ALREADY_TODAY", "Une séance est déjà pointée ce jour-là. / جلسة مسجلة مسبقا في هذا اليوم.", 409);
                if (await ElCurAsync<SvStaff>(tx, "sv.staff", u.S) is null) throw new RuleException("NOT_FOUND", "Employée introuvable. / الموظفة غير موجودة.", 404);
            }
            if (c.Ext && !cur.Ext)
            {
                // For example, if the stored expiry passed ten days ago, the new expiry may be at
                // most today plus 30 days. A booklet that has not expired extends from its own
                // expiry.
                var basis = cur.Exp < today ? today : cur.Exp;
                if (c.Exp.DayNumber - basis.DayNumber > 30) throw new RuleException("INVALID_EXTENSION", "Prolongation de 30 jours au plus. / التمديد 30 يوما على الأكثر.", 422);
            }
            // A recharge adds exactly one package: d must equal pkg.N and the price rise must
            // equal pkg.Price.
            int d = c.Total - cur.Total;
            if (d != 0 && (d != pkg.N || c.Price - cur.Price != pkg.Price)) throw new RuleException("INVALID_RECHARGE", "Recharge : séances et prix de la formule. / إعادة الشحن: الجلسات وسعر الباقة.", 422);
            if (d == 0 && c.Price != cur.Price && cur.Used.Count > 0) throw new RuleException("PACKAGE_LOCKED", "Prix verrouillé : séances déjà consommées. / السعر مقفل: جلسات مستهلكة مسبقا.", 409);
            // Only the newly collected difference is deposited, rounded to cents.
            if (c.Paid > cur.Paid && c.Mode == "esp") await CashMoveAsync(tx, scope, "Deposit", (long)Math.Round((c.Paid - cur.Paid) * 100m), "Carnet " + c.Number, default);
        }
        // A new booklet deposits everything paid at purchase.
        if (cur is null && c.Mode == "esp" && c.Paid > 0m) await CashMoveAsync(tx, scope, "Deposit", (long)Math.Round(c.Paid * 100m), "Carnet " + c.Number, default);
        // An empty note becomes null; otherwise it goes through Rules.Text with a limit of 120.
        // Only the last 60 log entries are kept, each text checked with a limit of 160.
        return J(c with { Note = string.IsNullOrWhiteSpace(c.Note) ? null : Rules.Text(c.Note, "Note", 120), Log = [.. (c.Log ?? []).TakeLast(60).Select(l => { return l with { T = Rules.Text(l.T, "Historique", 160) }; })] });
    }
}
