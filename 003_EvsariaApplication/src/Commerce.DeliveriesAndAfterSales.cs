using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>
/// Shop behaviour that needs the database: delivery planning and SAV tickets, numbered and
/// checked before they go back as JSON.
/// </summary>
public sealed partial class Commerce
{

    // ----------------------------------------------------------- delivery

    private static async Task<JsonElement> CurDeliveryAsync(IUnitOfWork tx, Guid id, JsonElement e, DateOnly today)
    {
        var d = ElRules.Delivery(R<ElDelivery>(e));
        var cur = await ElCurAsync<ElDelivery>(tx, "el.delivery", id);
        var team = await ElCurAsync<ElTeam>(tx, "el.team", d.Team) ?? throw new RuleException("NOT_FOUND", "Équipe introuvable. / الفريق غير موجود.", 404);
        if (cur is null)
        {
            if (d.Date < today) throw new RuleException("INVALID_DATE", "Date passée. / تاريخ ماض.", 422);
            // New deliveries always start as prevu and get the next LIV- number; a client-sent
            // status or number is ignored.
            d = d with { Status = "prevu", Number = await ElNumberAsync<ElDelivery>(tx, "el.delivery", "LIV-", x => x.Number, 479) };
        }
        else
        {
            // An existing delivery keeps its number whatever the input says.
            d = d with { Number = cur.Number };
            if (cur.Status == "livre" && d.Status != "livre")
                throw new RuleException("DELIVERED", "Livraison effectuée : elle reste dans l’historique. / تم التسليم: يبقى في السجل.", 409);
        }

        // A new, moved or revived delivery takes a place in its slot; a failed one takes none.
        var moved = cur is null || cur.Date != d.Date || cur.Slot != d.Slot || cur.Team != d.Team
            || (cur.Status == "echec" && d.Status != "echec") || cur.Pose != d.Pose;
        // A failed delivery frees its place, so it skips the Friday, clim and capacity checks;
        // reviving it re-applies them.
        if (moved && d.Status != "echec")
        {
            if (d.Date.DayOfWeek == DayOfWeek.Friday)
                throw new RuleException("FRIDAY", "Vendredi : jour de repos, aucune tournée. / الجمعة: يوم راحة، لا جولة توزيع.", 409);
            if (d.Pose == "clim" && !team.Clim)
                throw new RuleException("CLIM_TEAM", "Seule une équipe habilitée « clim » peut poser un climatiseur (fluide frigorigène). / فقط فريق مؤهل « مكيفات » يمكنه تركيب مكيف (غاز التبريد).", 409);
            // The slot lock is taken before counting, so two saves for the same slot cannot both
            // see room and exceed three.
            await tx.LockAsync("el.slot", default);
            // The delivery being saved is left out of the count, so moving it within its own slot
            // does not count it against itself.
            var taken = (await ElAllAsync<ElDelivery>(tx, "el.delivery")).Count(x => x.Item1.Id != id
                && x.Item2.Date == d.Date && x.Item2.Slot == d.Slot && x.Item2.Team == d.Team && x.Item2.Status != "echec");
            if (taken >= 3)
                throw new RuleException("SLOT_FULL", $"Créneau complet : {taken}/{3} livraisons déjà prévues. / الفترة الزمنية ممتلئة: {taken}/{3} تسليمات مبرمجة مسبقا.", 409);
        }

        return J(d);
    }

    // ---------------------------------------------------------------- sav

    private static async Task<JsonElement> CurSavAsync(IUnitOfWork tx, Guid id, JsonElement e, DateOnly today)
    {
        var cur = await ElCurAsync<ElTicket>(tx, "el.ticket", id);
        var input = R<ElTicket>(e);
        // Only new tickets use this: an In date in the future or more than 60 days back becomes
        // today. Existing tickets keep their stored In and Number.
        var inDay = input.In > today || input.In < today.AddDays(-60) ? today : input.In; // un nouveau ticket sans date plausible est reçu aujourd'hui
        var t = ElRules.TicketFields(cur is not null ? input with { In = cur.In, Number = cur.Number } : input with { In = inDay }, today);
        if (cur is null)
        {
            // New tickets must start at recu so the history opens with the deposit line below.
            if (t.Status != "recu") throw new RuleException("INVALID_STATUS", "Un nouveau ticket commence à « Reçu ». / التذكرة الجديدة تبدأ بحالة « مستلم ».", 422);
            t = t with { Number = await ElNumberAsync<ElTicket>(tx, "el.ticket", "SAV-", x => x.Number, 309) };
        }
        else if (TicketStep(t.Status) < TicketStep(cur.Status))
            throw new RuleException("INVALID_STATUS", "Le statut d’un ticket ne revient pas en arrière. / حالة التذكرة لا ترجع إلى الوراء.", 422);
        // Gate: hors garantie, moving to Pièce or Réparé requires a quote the client accepted,
        // so the client is never charged without sign-off. A refused quote may still close
        // as Réparé (the unit goes back as it is).
        if (!t.War && t.Status is "repare" or "piece" && t.Status != cur?.Status
            && t.Quote?.Ok != true
            && !(t.Status == "repare" && t.Quote?.Ok == false))
            throw new RuleException("QUOTE_REQUIRED", "Hors garantie : faites accepter un devis avant de continuer. / خارج الضمان: يجب قبول عرض سعر قبل المواصلة.", 409);
        if (cur?.Center is { } prev && t.Center != prev)
            throw new RuleException("CENTER_LOCKED", "Appareil déjà expédié au centre agréé. / الجهاز أرسل مسبقا إلى المركز المعتمد.", 409);
        // Once the client has decided, both the amount and the decision are frozen; a pending
        // quote can still change amount.
        if (cur?.Quote is { Ok: not null } done && (t.Quote?.Amt != done.Amt || t.Quote?.Ok != done.Ok))
            throw new RuleException("QUOTE_LOCKED", "Devis déjà accepté ou refusé par le client : il ne se modifie plus. / عرض السعر قبله الزبون أو رفضه مسبقا: لا يعدل بعد الآن.", 409);
        // The unit goes back to the client only from Réparé.
        if (cur is not null && t.Status != cur.Status && t.Status == "rendu" && cur.Status != "repare")
            throw new RuleException("INVALID_STATUS", "Rendu au client : uniquement après « Réparé » (réparation terminée ou devis refusé). / الإرجاع للزبون: فقط بعد « مصلح » (انتهى الإصلاح أو رفض عرض السعر).", 409);

        // Shipping to the center: auto-stamps the shipping date and a ready-by date (shop
        // days + the center's agreement delay) so the ticket leaves reception with a commitment.
        ElCenter? shipCenter = null;
        // Only the first shipment stamps dates; once Center is set, CENTER_LOCKED rejects any
        // change, so this runs at most once per ticket.
        if (t.Center is { } cid && cur?.Center is null)
        {
            var c = await ElCurAsync<ElCenter>(tx, "el.center", cid) ?? throw new RuleException("NOT_FOUND", "Centre agréé introuvable. / المركز المعتمد غير موجود.", 404);
            if (t.Status is not ("recu" or "diag"))
                throw new RuleException("INVALID_STATUS", "Expédition possible à la réception ou au diagnostic. / الإرسال ممكن عند الاستلام أو التشخيص.", 422);
            // A sent date outside the window from the ticket's own In date up to today is replaced
            // by today, so the ready-by date never starts before intake or in the future.
            var sent = t.Sent is { } s && s >= t.In && s <= today ? s : today;
            // Ready-by is the shop's two days plus the center's delay: sent on the 10th with Days
            // = 5 gives the 17th. An existing later Due is kept, never shortened.
            var ready = sent.AddDays(c.Days + 2);
            // Shipping forces the status to diag even from recu, so the history line below is
            // written as diag.
            t = t with { Sent = sent, Status = "diag", Due = ready > t.Due ? ready : t.Due };
            shipCenter = c;
        }

        // Copy the stored history so appends do not touch cur; n0 marks how many lines this save
        // added.
        var hist = (cur?.Hist ?? []).ToList();
        var n0 = hist.Count;
        if (cur is null) hist.Add(new(today, "recu", "Dépôt en magasin"));
        else
        {
            var stamped = false;
            if (shipCenter is not null)
            {
                hist.Add(new(today, "diag", "Envoyé au centre agréé : " + shipCenter.Name));
                stamped = true;
            }
            // Each new quote amount sent is traced; an acceptance or a refusal is traced once.
            if (t.Quote is { } qd)
            {
                if (qd.Ok is null && (cur.Quote is null || cur.Quote.Amt != qd.Amt || cur.Quote.Ok is not null))
                    hist.Add(new(today, t.Status, "Devis " + Amt(qd.Amt) + " DA envoyé"));
                if (qd.Ok == true && cur.Quote?.Ok != true)
                    hist.Add(new(today, t.Status, "Devis accepté"));
                if (qd.Ok == false && cur.Quote?.Ok != false)
                {
                    // A refusal is logged as repare, and stamped suppresses the generic
                    // "Réparation terminée" line for the same step.
                    hist.Add(new(today, "repare", "Devis refusé — appareil à rendre en l’état"));
                    stamped = true;
                }
            }
            if (t.Status != cur.Status && !stamped)
                hist.Add(new(today, t.Status, t.Status switch
                {
                    "diag" => "Diagnostic en cours",
                    "piece" => "Pièce commandée",
                    "repare" => "Réparation terminée",
                    _ => "Rendu au client" + (!t.War && t.Quote is { Ok: true } q ? " — encaissé " + Amt(q.Amt) + " DA" : ""),
                }));
            // Field edits the workflow wouldn't surface still leave one history line.
            if (hist.Count == n0)
            {
                // Both sides drop Hist so only field changes are compared; equal JSON means
                // nothing to log.
                var after = JsonSerializer.Serialize(t with { Hist = null });
                var before = JsonSerializer.Serialize(cur with { Hist = null });
                if (after != before) hist.Add(new(today, t.Status, "Ticket modifié"));
            }
        }

        // History is capped at its most recent 100 lines; older ones drop off.
        return J(t with { Hist = [.. hist.TakeLast(100)] });
    }

}
