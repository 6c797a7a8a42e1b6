using System.Diagnostics.CodeAnalysis;
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evsaria.Core;
using static Evsaria.Application.AppJson;
using static Evsaria.Application.CommerceCorePolicy;
using static Evsaria.Application.CommerceKiosk;
using static Evsaria.Application.CommerceLoyalty;
using static Evsaria.Application.CommerceRoom;
using static Evsaria.Application.CommerceSignals;
using static Evsaria.Application.CommerceStore;
using static Evsaria.Application.CommerceSupplierSpace;
using static Evsaria.Application.RuntimeJson;
using static Evsaria.Application.WebHtml;
namespace Evsaria.Application;
public sealed partial class Commerce
{
    /// <summary>
    /// Moves one kiosk order from "apayer" to "cuisine" and writes a new takeaway ticket for it, in
    /// a single transaction. Fails with 404 when the kiosk document or the order is missing, and
    /// with 409 when the order has already left "apayer".
    /// </summary>
    public Task<(RsHandoffResult Result, Guid Id)> KioskHandoffAsync(RsKioskHandoffRequest request, TdScope scope, CancellationToken ct) =>
        InTxAsync(async tx =>
    {
        using var _ = TdBegin(scope, false);
        Cx.Handoff = true;
        await RequireTradeDocsAsync(tx, ct);
        await TdLocksAsync(tx, ["rs.kiosk", "rs.tickets"], ct);
        var cur = await DocAsync<TdItem>(tx, "rs.kiosk", SingleId, true, ct)
            ?? throw new RuleException("NOT_FOUND", "Borne non configurée. / جهاز الطلب الذاتي غير مضبوط.", 404);
        TdItem kioskCur = cur;
        var doc = JsonNode.Parse(cur.Data.GetRawText())!.AsObject();
        var orders = doc["v"]?["orders"] as JsonArray ?? throw new RuleException("NOT_FOUND", "Commande introuvable. / الطلبية غير موجودة.", 404);
        var o = orders.OfType<JsonObject>().FirstOrDefault(x => (x["no"]?.GetValue<decimal>() ?? 0) == request.No)
            ?? throw new RuleException("NOT_FOUND", "Commande introuvable : rechargez. / الطلبية غير موجودة: أعد التحميل.", 404);
        if ((string?)o["status"] != "apayer") throw R3("KIOSK_STATUS", "Commande déjà transmise, servie ou annulée. / الطلبية محولة أو مقدمة أو ملغاة مسبقا.", 409);
        // Held before the existing tickets are read, so two handoffs running at once cannot
        // compute the same next number.
        await tx.LockAsync("tdkey:rs.tickets", ct);
        var tk = await AllAsync(tx, "rs.tickets", ct);
        // Ticket numbers come from the digits found in each existing ticket id and start above
        // 400. With no tickets, or only ids below 400, the first number is 401. Ids with no digits
        // count as 0.
        var no = Math.Max(400, tk.Select(t => int.TryParse(new string(HaS(t, "id").Where(char.IsDigit).ToArray()), out var n) ? n : 0).DefaultIfEmpty().Max()) + 1;
        var tid = "T" + no;
        var menu = (await AllAsync(tx, "rs.menu", ct)).ToDictionary(x => HaS(x, "id"), x => x);
        var sups = await AllAsync(tx, "rs.sups", ct);
        var supCat = sups.Where(s => Jr.Get(s, "active") is not JsonElement a || a.ValueKind != JsonValueKind.False).ToList();
        // Service is chosen by hour at UTC+1. Before 17:00 it is "midi", from 17:00 it is "soir".
        var svcNow = Cx.Now.ToOffset(TimeSpan.FromHours(1)).Hour < 17 ? "midi" : "soir";
        string dayNow = Today().ToString("yyyy-MM-dd", Inv);
        var closedV = await SingleVAsync(tx, "rs.closures", ct);
        var servers = await AllAsync(tx, "rs.servers", ct);
        // Takes the first active server whose key "day|service|server" is absent from the closures
        // document. If closures is not an object, every active server counts as open.
        var cur0 = servers.Where(s => Jr.Get(s, "active") is not JsonElement a || a.ValueKind != JsonValueKind.False).Select(s => HaS(s, "id"))
            .FirstOrDefault(x => closedV is not JsonElement cl || cl.ValueKind != JsonValueKind.Object || Jr.Get(cl, dayNow + "|" + svcNow + "|" + x) is null)
            ?? throw R3("SERVICE_CLOSED", $"Service du {(svcNow == "midi" ? "midi" : "soir")} clôturé pour tous les serveurs : transmission impossible — un responsable rouvre une clôture, ou la commande est encaissée au service suivant. / خدمة {(svcNow == "midi" ? "الغداء" : "العشاء")} مقفلة لكل الندل: لا يمكن التحويل — يعيد المسؤول فتح إقفال، أو تحصل الطلبية في الخدمة الموالية.", 409);
        var srv = cur0;
        var nowMs = Cx.Now.ToUnixTimeMilliseconds();
        var lines = new JsonArray();
        var lid = 0;
        decimal disc = 0;
        var kv = Jr.Get(cur.Data, "v")!.Value;
        var oLines = o["lines"] as JsonArray ?? [];
        foreach (var n in oLines)
        {
            if (n is not JsonObject l) continue;
            // A line with no qty counts as 1. A fractional qty is truncated toward zero.
            var rid = (string?)l["rid"] ?? ""; var q = (int)(l["qty"]?.GetValue<decimal>() ?? 1);
            var m = Item(rid);
            var combo = (string?)l["combo"];
            // A set-menu line becomes two ticket lines, the main item and the combo item, both at
            // the same quantity. Add-ons on such a line are ignored. Each unit adds the kiosk's
            // menuDisc to the discount.
            if (combo != null)
            {
                // Called only so that a combo item missing from the menu throws.
                Item(combo);
                lines.Add(Line(rid, q, new JsonArray(), "Formule borne")); lines.Add(Line(combo, q, new JsonArray(), "Formule borne"));
                disc += q * Nz(kv, "menuDisc");
                continue;
            }
            // Add-ons this item accepts are those listed on the item plus those whose category
            // list contains the item's category. Inactive add-ons are excluded. A modifier stores
            // its index in this list, so the list order must match how readers resolve "su".
            var cats = supCat.Where(s => Items(Jr.Get(m, "sups")).Select(Lit).Contains(HaS(s, "id")) ||
                Items(Jr.Get(s, "cats")).Select(Lit).Contains(HaS(m, "cat"))).Select(s => HaS(s, "id")).ToList();
            var med = new JsonArray();
            foreach (var s in (l["sups"] as JsonArray) ?? [])
            {
                var ix = cats.IndexOf((string?)s ?? "");
                if (ix < 0) throw R3("KIOSK_LINES", "Supplément retiré de la carte : transmission impossible — annulez la commande (motif). / إضافة سحبت من قائمة الطعام: لا يمكن التحويل — ألغ الطلبية (مع السبب).", 409);
                med.Add(new JsonArray("su", ix));
            }
            lines.Add(Line(rid, q, med));
        }
        // When no usable lines remain, a single placeholder line carries the kiosk total. This
        // keeps the ticket's amount in line with what was paid.
        var isDiscard = lines.Count == 0;
        var kioskTotal = o["total"]?.GetValue<decimal>() ?? 0;
        if (isDiscard)
            lines.Add(new JsonObject
            {
                ["id"] = ++lid, ["iid"] = "", ["ph"] = true, ["label"] = "Commande borne n° " + request.No + " — à détailler",
                ["price"] = kioskTotal, ["q"] = 1, ["mods"] = new JsonArray(), ["note"] = "", ["course"] = 0, ["st"] = "served", ["sentAt"] = nowMs, ["paid"] = 0
            });
        var ops = new JsonObject
        {
            ["id"] = tid, ["srv"] = srv, ["svc"] = svcNow, ["table"] = "E-" + no, ["cov"] = 1,
            ["total"] = kioskTotal, ["esp"] = 0, ["cb"] = 0, ["tip"] = 0, ["time"] = Cx.NowIso, ["open"] = true,
            ["kiosk"] = request.No,
            ["ord"] = new JsonObject
            {
                ["type"] = "take", ["table"] = null, ["covers"] = 1, ["opened"] = nowMs, ["lines"] = lines,
                ["bill"] = false, ["payments"] = new JsonArray(),
                ["cust"] = new JsonObject { ["name"] = "Borne n° " + request.No + (isDiscard ? " — articles à saisir" : ""), ["tel"] = "" },
                ["kst"] = 1, ["no"] = no
            }
        };
        var opsObj = (JsonObject)ops["ord"]!;
        // The discount is written to both the ticket and the kiosk order, so the two stay in
        // agreement.
        if (disc > 0)
        {
            opsObj["disc"] = new JsonObject { ["amount"] = disc, ["reason"] = "Formule borne n° " + request.No };
            o["disc"] = disc;
        }
        o["status"] = "cuisine"; o["pay"] = "caisse"; o["ticket"] = tid;
        // Borne et ticket : même envoi atomique — jamais de commande à moitié encaissée.
        await TdApplyAsync(tx, scope,
            [new TdOp("rs.kiosk", SingleId, kioskCur.Version, TdEl(doc), false),
             new TdOp("rs.tickets", Guid.NewGuid(), 0, TdEl(ops), false)], ct);
        return (new RsHandoffResult(request.No, tid), SingleId);

        JsonElement Item(string id) => menu.TryGetValue(id, out var it) ? it
            : throw R3("KIOSK_LINES", $"Article « {id} » indisponible. Vérifiez avec le serveur. / صنف «{id}» غير متوفر. تأكد من النادلة.", 409);

        JsonObject Line(string rid, int q, JsonArray mods, string note = "") => new()
        { ["id"] = ++lid, ["iid"] = rid, ["q"] = q, ["mods"] = mods, ["note"] = note, ["course"] = 2, ["st"] = "sent", ["sentAt"] = nowMs, ["paid"] = 0 };
    }, ct);
}
