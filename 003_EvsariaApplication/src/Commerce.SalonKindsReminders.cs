/*
 * Registers the validation and removal rules for salon record kinds, turns selected appointments
 * into prepared reminder SMS entries, and builds a treasury overview. Each validator receives the
 * entity, the transaction, a date d and the record id. It either returns the normalized record as
 * JSON or throws a RuleException carrying a French/Arabic message and an HTTP-style status.
 * SvRemindAsync works inside ExecuteAsync: each appointment line is checked before that
 * appointment is marked reminded and logged. TreasuryOverviewAsync reads accounts, balances and
 * reconciliations in one read transaction, which it disposes in finally.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    // Service-business record kinds: each one carries its permission, its validator and
    // the rule that guards its removal.
    IEnumerable<KeyValuePair<string, TdKind>> SvKinds()
    {
        // Indexer initializers overwrite a repeated key rather than throw. The sv.staff removal
        // guard always throws, so staff records cannot be removed this way.
        var kinds = new Dictionary<string, TdKind>
        {
            ["sv.staff"] = new(Permission.Staff, SvStaffValidate, false, (tx, item) =>
                throw new RuleException("STAFF_KEPT",
                    "Archivez l’employée (départ) : l’historique et les commissions sont conservés. / أرشف الموظفة (مغادرة): يحتفظ بالسجل والعمولات.", 409),
                Permission.Staff, null, null),
            ["sv.override"] = new(Permission.Staff, SvOverrideValidate, false, SvOverrideDelete, null, null, null),
            ["sv.leave"] = new(Permission.Staff, SvLeaveValidate, false, null, null, null, null),
            ["sv.service"] = new(Permission.Catalog, (e, tx, d, id) =>
                Task.FromResult(J(SvRules.Service(R<SvService>(e)))), false, null, null, null, null),
            ["sv.appt"] = new(Permission.Write, SvApptValidate, false, null, null, null, null),
            ["sv.job"] = new(Permission.Write, SvJobValidate, false, null, null, null, null),
            ["sv.sale"] = new(Permission.Write, (e, tx, d, id) => {
                var sale = R<SvSale>(e);
                // A zero quantity is refused but a zero price passes, so Qty 1 with Price 0 is
                // accepted.
                if (sale.Qty <= 0 || sale.Price < 0)
                    throw new RuleException("INVALID_SALE", "Vente invalide. / بيع غير صالح.", 422);
                // The stored copy carries the product text as returned by Rules.Text, with the
                // "Produit" label and a limit of 80.
                return Task.FromResult(J(sale with { Product = Rules.Text(sale.Product, "Produit", 80) }));
            }, false, null, null, null, null),
            ["sv.cprof"] = new(Permission.Write, (e, tx, d, id) => {
                var profile = R<SvClientProfile>(e);
                // The pattern is case-sensitive, so "FR" and null are both refused.
                if (profile.Lang is not ("fr" or "ar"))
                    throw new RuleException("INVALID_LANG", "Langue fr ou ar. / اللغة fr أو ar.", 422);
                // The birth date must be strictly before d, so a birth equal to d fails. A profile
                // with no birth date passes.
                if (profile.Birth is { } birth && birth >= d)
                    throw new RuleException("INVALID_DATE", "Date de naissance invalide. / تاريخ الميلاد غير صالح.", 422);
                // A blank or whitespace note is stored as null. Any other note goes through
                // Rules.Text with the HaLinksMax limit.
                return Task.FromResult(J(profile with {
                    Note = string.IsNullOrWhiteSpace(profile.Note) ? null : Rules.Text(profile.Note, "Notes", HaLinksMax) }));
            }, false, null, null, null, null),
            ["sv.tpl"] = new(Permission.Write, (e, tx, d, id) =>
                Task.FromResult(J(SvRules.Template(R<SvTemplate>(e)))), false, async (tx, item) => {
                    // The count includes the template being removed, so removal is allowed only
                    // when at least two exist, leaving one behind.
                    if ((await DocsAsync<TdItem>(tx, "sv.tpl", default)).Count < 2)
                        throw new RuleException("LAST_TEMPLATE",
                            "Il faut garder au moins un modèle. / يجب الاحتفاظ بنموذج واحد على الأقل.", 409);
                }, null, null, null),
            ["sv.smslog"] = new(Permission.Write, (e, tx, d, id) =>
                throw new RuleException("READ_ONLY", "Journal alimenté par les rappels. / سجل تغذيه التذكيرات.", 409),
                false, null, null, null, null),
            ["sv.scale"] = new(Permission.Staff, (e, tx, d, id) =>
                Task.FromResult(J(SvRules.Scale(R<SvScale>(e)))), true, null, Permission.Staff, null, null),
            ["sv.paid"] = new(Permission.Staff, async (e, tx, d, id) => {
                var paid = R<SvPaid>(e);
                // A null Month becomes "" and fails the pattern. With a four-digit year and
                // two-digit month, ordinal order matches calendar order, so the current month or
                // any later month is refused.
                if (!Regex.IsMatch(paid.Month ?? "", @"^\d{4}-\d{2}$")
                    || string.CompareOrdinal(paid.Month, d.ToString("yyyy-MM")) >= 0)
                    throw new RuleException("MONTH_OPEN",
                        "Mois en cours : paiement possible après la clôture. / الشهر الجاري: الدفع ممكن بعد الإقفال.", 409);
                // The record's own id is excluded, so re-saving the same mark passes while a
                // second mark for the same staff and month is refused.
                if ((await ElAllAsync<SvPaid>(tx, "sv.paid")).Any(x =>
                        x.Item1.Id != id && x.Item2.Month == paid.Month && x.Item2.Staff == paid.Staff))
                    throw new RuleException("DUPLICATE", "Déjà marquée payée. / مسجلة كمدفوعة مسبقا.", 409);
                // Date is always replaced by d, whatever the caller sent.
                return J(paid with { Date = d });
            }, false, null, Permission.Staff, null, null),
            ["sv.package"] = new(Permission.Catalog, SvPackageValidate, false, async (tx, item) => {
                // A package stays removable only while no carnet references it through Pkg.
                if ((await ElAllAsync<SvCarnet>(tx, "sv.carnet")).Any(c => c.Item2.Pkg == item.Id))
                    throw new RuleException("PACKAGE_SOLD",
                        "Formule déjà vendue : retirez-la de la vente. / الباقة مباعة مسبقا: اسحبها من البيع.", 409);
            }, null, null, null),
            ["sv.carnet"] = new(Permission.Write, (e, tx, d, id) => throw new InvalidOperationException(),
                false, (tx, item) => {
                    // A carnet can be removed only while its Used list is empty.
                    if (R<SvCarnet>(item.Data).Used.Count > 0)
                        throw new RuleException("CARNET_USED",
                            "Séances déjà consommées : suppression impossible. / جلسات مستهلكة مسبقا: لا يمكن الحذف.", 409);
                    return Task.CompletedTask;
                }, null, SvCarnetValidate, null),
        };
        return kinds;
    }

    /// <summary>Prepares one reminder SMS per selected appointment: marks the appointment
    /// as reminded and appends a prepared entry to the SMS log.</summary>
    public Task<EntityResult> SvRemindAsync(Scope scope, Guid commandId, SvRemindRequest request,
        CancellationToken ct = default)
    {
        return ExecuteAsync(scope, Permission.Write, commandId, "sv.remind", request, async tx => {
            await RequireTradeDocsAsync(tx, ct);
            // Null, empty or over-500 line lists are all refused with 422 before any appointment
            // is read.
            if (request.Lines is null || request.Lines.Count is < 1 or > 500)
                throw new RuleException("EMPTY", "Aucun destinataire sélectionné. / لم يحدد أي مرسل إليه.", 422);
            // The template is checked once for the whole batch, not per line.
            if (await ElCurAsync<SvTemplate>(tx, "sv.tpl", request.Tpl) is null)
                throw new RuleException("NOT_FOUND", "Modèle introuvable. / النموذج غير موجود.", 404);
            // Profiles are keyed by customer, so each appointment's opt-out check is a single
            // lookup.
            var profiles = (await ElAllAsync<SvClientProfile>(tx, "sv.cprof"))
                .ToDictionary(x => x.Item2.Customer, x => x.Item2);
            // One timestamp is shared by every log entry in this request.
            var now = _timeProvider.GetUtcNow();
            foreach (var line in request.Lines)
            {
                // A missing appointment aborts the request with 404, even if earlier lines were
                // already processed.
                var item = await DocAsync<TdItem>(tx, "sv.appt", line.Appt, true, ct)
                    ?? throw new RuleException("NOT_FOUND", "Rendez-vous introuvable. / الموعد غير موجود.", 404);
                var appt = R<SvAppt>(item.Data);
                // Only appointments with status "ok" can be reminded.
                if (appt.Status != "ok")
                    throw new RuleException("INVALID_STATUS", "Rendez-vous non prévu. / موعد غير مبرمج.", 409);
                // Relance lets an already reminded appointment be reminded again. Without it, a
                // second attempt returns 409.
                if (appt.Rem && !request.Relance)
                    throw new RuleException("ALREADY_REMINDED",
                        "Rendez-vous déjà rappelé : utilisez « Relancer » pour renvoyer un message. / تم التذكير بالموعد مسبقا: استعمل « إعادة التذكير » لإرسال رسالة من جديد.", 409);
                // A customer without a profile is treated as not opted out.
                if (profiles.TryGetValue(appt.Client, out var profile) && profile.Optout)
                    throw new RuleException("OPTED_OUT",
                        "Cliente désinscrite (STOP) : pas de rappel. / زبونة ألغت اشتراكها (STOP): لا تذكير.", 409);
                var customer = await tx.CustomerAsync(appt.Client, ct);
                var phone = ElRules.Digits(customer?.Details?.Phone);
                // After Digits, the number must be ten digits starting 05, 06 or 07. A ten-digit
                // number starting 02 is refused.
                if (!Regex.IsMatch(phone, @"^0[567]\d{8}$"))
                    throw new RuleException("NOT_MOBILE",
                        "Numéro fixe ou absent : pas de SMS. / رقم ثابت أو غير موجود: لا رسائل SMS.", 409);
                // Segment count and language are checked per line, after the appointment and phone
                // checks.
                if (line.Seg is < 1 or > 3 || line.Lang is not ("fr" or "ar"))
                    throw new RuleException("INVALID_REQUEST", "Message invalide. / رسالة غير صالحة.", 422);
                // Only Rem changes; the status stays "ok".
                await TdPutAsync<SvAppt>(tx, "sv.appt", item, appt with { Rem = true }, ct);
                // The cost is five per segment, so Seg 3 logs 15. The entry is created with status
                // "prep".
                await TdAddAsync<SvSmsLog>(tx, "sv.smslog", new SvSmsLog(now, appt.Client, phone, request.Tpl,
                    line.Lang, line.Seg, line.Seg * 5m, "prep", line.Appt), ct);
            }
            // The result carries the template id and the number of lines processed.
            return (new EntityResult(request.Tpl, request.Lines.Count), request.Tpl);
        }, ct);
    }

    /// <summary>
    /// The treasury day is the UTC date one hour ahead, so 23:30 UTC already counts as the next
    /// day.
    /// </summary>
    DateOnly TreasuryToday() => DateOnly.FromDateTime(_timeProvider.GetUtcNow().UtcDateTime.AddHours(1));

    /// <summary>Treasury accounts with their book balance, last reconciled statement,
    /// method mappings, unassigned flows and all reconciliations.</summary>
    public async Task<TreasuryOverview> TreasuryOverviewAsync(Scope scope, CancellationToken ct = default)
    {
        // Permission is checked before any transaction is opened.
        scope.Demand(Permission.Treasury);
        var tx = await _dataStore.BeginReadAsync(scope, ct);
        try
        {
            await RequireTreasuryAsync(tx, ct);
            var today = TreasuryToday();
            var accounts = await tx.TreasuryAccountsAsync(ct);
            // Balances are keyed by account id (Item1) for lookup per account.
            var balances = (await tx.TreasuryBalancesAsync(today, ct)).ToDictionary(x => x.Item1);
            var recs = await tx.ReconciliationsAsync(null, ct);
            var summaries = accounts.Select(a => {
                // The latest statement date wins, and ties go to the highest Number.
                var last = recs.Where(r => r.AccountId == a.Id)
                    .OrderByDescending(r => r.StatementDate)
                    .ThenByDescending(r => r.Number)
                    .FirstOrDefault();
                // An account with no balance row gets the default tuple, so its movement adds
                // zero.
                var balance = balances.GetValueOrDefault(a.Id);
                // The book balance is the opening balance plus movements; opening 10000 with
                // movements 2500 gives 12500. Without a reconciliation, the statement balance
                // falls back to the opening balance and the statement date is null.
                return new AccountSummary(a, a.OpeningBalanceMinor + balance.Item2,
                    last?.StatementBalanceMinor ?? a.OpeningBalanceMinor, last?.StatementDate, balance.Item3);
            }).ToArray();
            // The full reconciliation list is returned alongside the per-account summaries built
            // from it.
            return new TreasuryOverview(today, summaries, await tx.MethodMappingsAsync(ct),
                await tx.TreasuryUnassignedAsync(ct), recs);
        }
        finally { await tx.DisposeAsync(); }
    }
}
