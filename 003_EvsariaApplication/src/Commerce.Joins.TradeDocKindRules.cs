using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Evsaria.Core;

namespace Evsaria.Application;

// Gaps of Commerce.ProductionBatches-99: the validators and batch rules of the trade-document kinds
// that Commerce.VerticalDocKinds/.72/.76/.77/.80 name and nothing declared. Each shape checks the fields that the
// readers of that kind rely on (Commerce.GoldBuyValidation/.74/.75/.110, CommerceRead).
public sealed partial class Commerce
{
    // ----- Étiquettes -----

    /// <summary>One print of the history (« Historique des impressions » : the 40 last, reprintable):
    /// when it was printed (LogSortKey reads "at") and the labels printed.</summary>
    private static Task<JsonElement> EtiqLog(JsonElement e, IUnitOfWork tx, DateOnly d, Guid id, Scope scope)
    {
        Jr.Obj(e, "Impression");
        if (e.GetRawText().Length > PinIterations)
            throw new RuleException("TOO_LARGE", "Impression trop volumineuse. / الطباعة كبيرة جدا.", 422);
        Iso(e, "at", "Date d'impression");
        _ = EtiqRows(e, "rows", 1);
        return Task.FromResult(e);
    }

    // ----- Gold, deliveries -----

    /// <summary>A day's gold rates: its date (the key; SpGoldBuyScoped takes the latest dated on or
    /// before the day, as yyyy-MM-dd) and the price per gram of each title ("k18", "k21", "k24").</summary>
    private static void SpRateShape(JsonElement e, DateOnly today)
    {
        if (Jr.Date(e, "date", "Date du cours", true) > today)
            throw RuleError("INVALID_DATE", "Cours daté dans le futur. / سعر بتاريخ مستقبلي.", 400);
        if (!RsDay.IsMatch(HaS(e, "date")))
            throw RuleError("INVALID_DATE", "Date du cours : AAAA-MM-JJ. / تاريخ السعر: AAAA-MM-JJ.", 400);
        foreach (var t in GoldT)
            Money(e, "k" + t, "Cours " + t + " carats", 1m, 1000000m, false);
    }

    /// <summary>A delivery note moves only forward once loaded: a delivered or cancelled note is closed;
    /// its truck, site and materials must exist.</summary>
    private static async Task SpDeliveryRulesAsync(IUnitOfWork tx, List<TdChange> ch, CancellationToken ct)
    {
        var trucks = (await AllAsync(tx, "sp.trucks", ct)).Select(x => HaS(x, "id")).ToHashSet();
        var sites = (await AllAsync(tx, "sp.sites", ct)).Select(x => HaS(x, "id")).ToHashSet();
        var mats = (await AllAsync(tx, "sp.mats", ct)).Select(x => HaS(x, "id")).ToHashSet();
        foreach (var c in Of(ch, "sp.deliveries"))
        {
            if (c.Before is { } b && Sx(b, "status") is "livre" or "annule"
                && (c.After is not { } a0 || HaStrip(b, []) != HaStrip(a0, [])) && !TdImport)
                throw RuleError("DELIVERY_CLOSED", "BL livré ou annulé : il ne se modifie plus. / وصل التسليم مسلم أو ملغى: لا يعدل بعد الآن.", 409);
            if (c.After is not { } a) continue;
            if (!trucks.Contains(HaS(a, "truck")) || !sites.Contains(HaS(a, "site"))
                || Items(Jr.Get(a, "lines")).Any(l => !mats.Contains(Lit(l[0]))))
                throw RuleError("UNKNOWN_REF", "BL : camion, chantier ou matériau inconnu — rechargez la page. / وصل التسليم: شاحنة أو ورشة أو مادة غير معروفة — أعد تحميل الصفحة.", 409);
        }
    }

    /// <summary>The deposit of an order is money received: it may rise, but lowering or removing it is
    /// a reversal, the manager's alone (like a payment's reversal in SpFurnitureRules).</summary>
    private static void DepositRule(Scope scope, JsonElement before, JsonElement after, string label)
    {
        if (Nz(after, "deposit") < Nz(before, "deposit") && scope.Role != Role.Admin)
            throw new RuleException("FORBIDDEN", label + " : acompte encaissé — le diminuer est réservé au responsable. / التسبيق المحصل: تخفيضه من صلاحية المسؤول.", 403);
    }

    // ----- Parapharmacy -----

    /// <summary>A lot in stock: its id, medicine, lot number, expiry (yyyy-MM-dd, compared as text),
    /// quantity, and "don" for donated lots (SaDispensePlanAsync).</summary>
    private static void SaLotShape(JsonElement e)
    {
        Jr.Str(e, "id", "Lot", ArchivePageSize, true);
        Jr.Str(e, "med", "Médicament", ArchivePageSize, true);
        Jr.Str(e, "lot", "N° de lot", 40, true);
        Jr.Date(e, "exp", "Date de péremption", false);
        Int(e, "qty", "Quantité", 0, 1000000, true);
        Jr.Str(e, "kind", "Origine", 20, false);
    }

    /// <summary>A return or a recall: its reason ("rappel" marks a recall) and its lines, each an
    /// array whose first item is the lot id (SaDispensePlanAsync).</summary>
    private static void SaReturnShape(JsonElement e)
    {
        Jr.Str(e, "id", "N° de retour", ArchivePageSize, true);
        Jr.Str(e, "why", "Motif", 40, true);
        foreach (var l in Jr.Arr(e, "lines", "Lots retournés", 1, HaLinksMax).EnumerateArray())
            if (l.ValueKind != JsonValueKind.Array || l.GetArrayLength() < 1 || l[0].ValueKind != JsonValueKind.String)
                throw RuleError("INVALID_LINE", "Retour : lot illisible. / الإرجاع: حصة غير مقروءة.", 400);
    }

    /// <summary>A preparation job: its promised date (TdMinimise reads its first 10 characters) and status.</summary>
    private static void SaJobShape(JsonElement e)
    {
        Jr.Str(e, "id", "N° de préparation", ArchivePageSize, true);
        Jr.Date(e, "promised", "Date promise", true);
        if (HaS(e, "promised").Length < 10)
            throw RuleError("INVALID_DATE", "Date promise : AAAA-MM-JJ. / التاريخ الموعود: AAAA-MM-JJ.", 400);
        Jr.Str(e, "status", "Statut", 40, true);
    }

    /// <summary>The physical checks of psychotropics: one document whose "v" lists the checks
    /// (SaPsyRulesAsync checks the appended ones against the register).</summary>
    private static Task<JsonElement> SaChkScoped(JsonElement e, IUnitOfWork tx, DateOnly d, Guid id, Scope scope)
    {
        Jr.Obj(e, "Contrôles physiques");
        Jr.Arr(e, "v", "Contrôles", 0, PsyOpMax);
        return Task.FromResult(e);
    }

    /// <summary>A claim sent to an organisation, and a paid batch, are records: they are not deleted.</summary>
    private static Task SaClaimRulesAsync(IUnitOfWork tx, List<TdChange> ch, CancellationToken ct)
    {
        if (TdImport) return Task.CompletedTask;
        foreach (var c in ch)
        {
            if (c.After is not null || c.Before is not { } b) continue;
            if (c.Kind == "sa.claims" && Sx(b, "status") != "a_envoyer")
                throw RuleError("CLAIM_SENT", "Dossier envoyé à l’organisme : il ne se supprime pas. / الملف المرسل إلى الهيئة: لا يحذف.", 409);
            if (c.Kind == "sa.bords" && Sx(b, "status") == "paye")
                throw RuleError("BORD_PAID", "Bordereau payé : il ne se supprime pas. / الكشف المدفوع: لا يحذف.", 409);
        }
        return Task.CompletedTask;
    }

    /// <summary>A lot once returned or recalled is never sold again (SaDispensePlanAsync): a return is
    /// not deleted and keeps its lots, and it names existing lots only.</summary>
    private static async Task SaReturnRulesAsync(IUnitOfWork tx, List<TdChange> ch, CancellationToken ct)
    {
        if (TdImport) return;
        var lots = (await AllAsync(tx, "sa.lots", ct)).Select(x => HaS(x, "id")).ToHashSet();
        foreach (var c in Of(ch, "sa.retours"))
        {
            if (c.Before is { } b && (c.After is not { } a0 || TdCanon(Jr.Get(b, "lines") ?? b) != TdCanon(Jr.Get(a0, "lines") ?? a0)))
                throw RuleError("RETURN_LOCKED", "Retour inscrit : ses lots ne se modifient pas. / الإرجاع المسجل: حصصه لا تعدل.", 409);
            if (c.After is { } a && Items(Jr.Get(a, "lines")).Any(l => !lots.Contains(Lit(l[0]))))
                throw RuleError("UNKNOWN_LOT", "Retour : lot introuvable. / الإرجاع: الحصة غير موجودة.", 409);
        }
        foreach (var c in Of(ch, "sa.lots"))
            if (c.After is null && c.Before is { } b && (await AllAsync(tx, "sa.retours", ct))
                .SelectMany(r => Items(Jr.Get(r, "lines"))).Any(l => Lit(l[0]) == HaS(b, "id")))
                throw RuleError("LOT_RETURNED", "Lot retourné : il reste au dossier. / الحصة المرجعة: تبقى في الملف.", 409);
    }

    /// <summary>A finished or cancelled preparation is closed: it is neither changed nor deleted.</summary>
    private static void SaJobRules(Scope scope, List<TdChange> ch)
    {
        if (TdImport) return;
        foreach (var c in Of(ch, "sa.jobs"))
            if (c.Before is { } b && Sx(b, "status") is "finished" or "cancelled"
                && (c.After is not { } a || HaStrip(b, []) != HaStrip(a, [])))
                throw RuleError("JOB_CLOSED", "Préparation terminée ou annulée : elle ne se modifie plus. / التحضير منته أو ملغى: لا يعدل بعد الآن.", 409);
    }

    // ----- Restaurants -----

    /// <summary>The service closures: "v" maps "day|service|server" (RsKey) to the server's figures,
    /// "log" keeps the reopened ones. A closure is final: it is neither changed nor removed here
    /// (RsReopenClosureAsync, manager only, reopens one with its reason), and the log only grows there.</summary>
    private static async Task<JsonElement> RsClosures(JsonElement e, IUnitOfWork tx, DateOnly d, Guid id)
    {
        Jr.Obj(e, "Clôtures");
        var v = Jr.Get(e, "v") ?? throw new RuleException("INVALID_VALUE", "Clôtures manquantes. / الإقفالات ناقصة.", 422);
        Jr.Obj(v, "Clôtures");
        foreach (var p in v.EnumerateObject())
        {
            var k = p.Name.Split('|');
            if (k.Length != 3 || !RsDay.IsMatch(k[0]) || k[1] is not ("midi" or "soir") || k[2].Length == 0)
                throw new RuleException("INVALID_VALUE", "Clôture : jour|service|serveur attendu. / الإقفال: يوم|خدمة|نادل مطلوب.", 422);
            Jr.Obj(p.Value, "Clôture");
        }
        if (TdImport) return e;
        var cur = await SingleVAsync(tx, "rs.closures", default);
        var doc = await DocAsync<TdItem>(tx, "rs.closures", SingleId, false, default);
        if (cur is { ValueKind: JsonValueKind.Object } c0)
            foreach (var p in c0.EnumerateObject())
                if (Jr.Get(v, p.Name) is not { } now || TdCanon(now) != TdCanon(p.Value))
                    throw RuleError("CLOSURE_LOCKED", "Clôture enregistrée : elle ne se modifie pas (réouverture par le responsable). / الإقفال المسجل: لا يعدل (إعادة الفتح من طرف المسؤول).", 409);
        if (doc is not null && Cn(Jr.Get(doc.Data, "log")) != Cn(Jr.Get(e, "log")))
            throw RuleError("CLOSURE_LOCKED", "Journal des réouvertures : tenu par le serveur. / سجل إعادة الفتح: يمسكه الخادم.", 409);
        return e;
    }

    /// <summary>A ticket of a closed service (its day|service|server in rs.closures) is frozen, and a
    /// till sale settles one ticket only.</summary>
    private static async Task RsTicketRulesAsync(IUnitOfWork tx, Scope scope, List<TdChange> ch, CancellationToken ct)
    {
        if (TdImport) return;
        var closed = await SingleVAsync(tx, "rs.closures", ct);
        bool Closed(JsonElement t) => closed is { ValueKind: JsonValueKind.Object } cl && Jr.Get(cl, RsKey(t)) is not null;
        var tickets = await DocsAsync<TdItem>(tx, "rs.tickets", ct);
        foreach (var c in Of(ch, "rs.tickets"))
        {
            if ((c.Before is { } b && Closed(b) && (c.After is not { } a0 || HaStrip(b, []) != HaStrip(a0, [])))
                || (c.Before is null && c.After is { } n && Closed(n)))
                throw RuleError("SERVICE_CLOSED", "Service clôturé : ses tickets ne se modifient plus (un responsable rouvre la clôture). / الخدمة مقفلة: تذاكرها لا تعدل بعد الآن (يعيد المسؤول فتح الإقفال).", 409);
            if (c.After is not { } a) continue;
            var used = tickets.Where(t => t.Id != c.Id).SelectMany(t => SaleRefs(t.Data)).ToHashSet();
            if (SaleRefs(a).FirstOrDefault(used.Contains) is { } dup)
                throw RuleError("SALE_USED", $"Vente {dup} déjà réglée sur un autre ticket. / البيع {dup} مسدد مسبقا في تذكرة أخرى.", 409);
        }
    }

    /// <summary>The kiosk document: "v.orders" (no, status, lines, total). Passing an order to the
    /// kitchen, its ticket and its set-menu discount are the server's (RsKioskHandoffTxAsync,
    /// KioskComboDiscountAsync): a plain save leaves them as stored.</summary>
    private static async Task<JsonElement> RsKiosk(JsonElement e, IUnitOfWork tx, DateOnly d, Guid id, Scope scope)
    {
        Jr.Obj(e, "Borne");
        var v = Jr.Get(e, "v") ?? throw new RuleException("INVALID_VALUE", "Borne : réglages manquants. / جهاز الطلب الذاتي: الإعدادات ناقصة.", 422);
        Jr.Obj(v, "Borne");
        var orders = Jr.Arr(v, "orders", "Commandes", 0, KioskMax);
        foreach (var o in orders.EnumerateArray())
        {
            Jr.Obj(o, "Commande");
            Int(o, "no", "N° de commande", 1, 99999999, true);
            Jr.In(o, "status", "Statut", "apayer", "cuisine", "servie", "annulee");
            Money(o, "total", "Total", 0m, 10000000m, true);
        }
        if (TdImport || Cx.Handoff) return e;
        var cur = await SingleVAsync(tx, "rs.kiosk", default);
        var old = Items(cur is { } c0 ? Jr.Get(c0, "orders") : null).GroupBy(o => Nz(o, "no")).ToDictionary(g => g.Key, g => g.First());
        foreach (var o in orders.EnumerateArray())
        {
            old.TryGetValue(Nz(o, "no"), out var was);
            var wasSt = was.ValueKind == JsonValueKind.Object ? HaS(was, "status") : "apayer";
            if ((HaS(o, "status") == "cuisine" && wasSt == "apayer")
                || new[] { "ticket", "disc", "discUsed" }.Any(k => Cn(was.ValueKind == JsonValueKind.Object ? Jr.Get(was, k) : null) != Cn(Jr.Get(o, k))))
                throw RuleError("KIOSK_WIRE", "Commande de borne : la transmission en cuisine passe par le serveur — rechargez la page. / طلبية جهاز الطلب الذاتي: التحويل إلى المطبخ يمر بالخادم — أعد تحميل الصفحة.", 409);
        }
        return e;
    }

    /// <summary>
    /// Moves one kiosk order from "apayer" to "cuisine" and writes a new takeaway ticket for it, in
    /// a single transaction. Fails with 404 when the kiosk document or the order is missing, and
    /// with 409 when the order has already left "apayer".
    /// </summary>
    // Moved from Commerce.109 (KioskHandoffAsync, which ran on an ambient InTxAsync): the transaction
    // body of RsKioskHandoffAsync (Commerce.PharmacyPsyRegister), on the command's unit.
    private async Task<(RsHandoffResult Result, Guid Id)> RsKioskHandoffTxAsync(IUnitOfWork tx, Scope scope, RsHandoff request, CancellationToken ct = default)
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
        if ((string?)o["status"] != "apayer") throw RuleError("KIOSK_STATUS", "Commande déjà transmise, servie ou annulée. / الطلبية محولة أو مقدمة أو ملغاة مسبقا.", 409);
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
            ?? throw RuleError("SERVICE_CLOSED", $"Service du {(svcNow == "midi" ? "midi" : "soir")} clôturé pour tous les serveurs : transmission impossible — un responsable rouvre une clôture, ou la commande est encaissée au service suivant. / خدمة {(svcNow == "midi" ? "الغداء" : "العشاء")} مقفلة لكل الندل: لا يمكن التحويل — يعيد المسؤول فتح إقفال، أو تحصل الطلبية في الخدمة الموالية.", 409);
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
                if (ix < 0) throw RuleError("KIOSK_LINES", "Supplément retiré de la carte : transmission impossible — annulez la commande (motif). / إضافة سحبت من قائمة الطعام: لا يمكن التحويل — ألغ الطلبية (مع السبب).", 409);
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
            : throw RuleError("KIOSK_LINES", $"Article « {id} » indisponible. Vérifiez avec le serveur. / صنف «{id}» غير متوفر. تأكد من النادلة.", 409);

        JsonObject Line(string rid, int q, JsonArray mods, string note = "") => new()
        { ["id"] = ++lid, ["iid"] = rid, ["q"] = q, ["mods"] = mods, ["note"] = note, ["course"] = 2, ["st"] = "sent", ["sentAt"] = nowMs, ["paid"] = 0 };
    }

    /// <summary>Archiving a closed month of kiosk orders (Commerce.TradeDocClosures KioskArchiveJob).</summary>
    private Task<(EntityResult, Guid)> RsKioskArchiveTxAsync(IUnitOfWork tx, Scope scope, RsKioskArchive request, CancellationToken ct) =>
        new KioskArchiveJob { scope = scope, owner = this, ct = ct, request = request }.ArchiveAsync(tx);

    // ----- Multi-shop (habillement) -----

    /// <summary>Orders and transfers keep to their statuses, a closed one no longer changes, and a
    /// model's stock grid ("st": shop → colour rows → size cells, HaStock) moves only by a received
    /// order, a transfer (ExpectReceipt / ExpectTransfer) or a till sale ("sold"); catalogue edits
    /// need the grids right, a new model with stock the sale right too.</summary>
    private static async Task HaRulesAsync(IUnitOfWork tx, Scope scope, List<TdChange> changes, CancellationToken ct)
    {
        var grids = new Dictionary<string, string[]>(HaGridsDefault);
        if (await SingleVAsync(tx, "ha.grids", ct) is { ValueKind: JsonValueKind.Object } gv)
            foreach (var p in gv.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Array) grids[p.Name] = p.Value.EnumerateArray().Select(Lit).ToArray();
        var models = (await AllAsync(tx, "ha.models", ct)).GroupBy(j => HaS(j, "id")).ToDictionary(g => g.Key, g => g.First());
        // Models deleted in this batch still resolve the lines of older orders and transfers.
        foreach (var m in changes.Where(c => c.Kind == "ha.models" && c.Before is not null))
            models.TryAdd(HaS(m.Before!.Value, "id"), m.Before.Value);
        var expected = new Dictionary<(string, string, int, int), int>();
        foreach (var c in changes.Where(c => c.Kind is "ha.orders" or "ha.transfers"))
        {
            var order = c.Kind == "ha.orders";
            string? ost = c.Before is { } b ? HaS(b, "status") : null, nst = c.After is { } a ? HaS(a, "status") : null;
            if (nst is not null && !(order ? new[] { "brouillon", "envoye", "recu", "annule" } : new[] { "envoye", "transit", "recu", "annule" }).Contains(nst))
                throw new RuleException("INVALID_STATUS", "Statut inconnu. / حالة غير معروفة.", 422);
            if ((ost == "annule" || order && ost == "recu") && !TdImport
                && (c.After is null || HaStrip(c.Before!.Value, "id") != HaStrip(c.After.Value, "id")))
                throw new RuleException("ORDER_CLOSED", "Bon reçu ou annulé : il ne se modifie plus. / الوصل مستلم أو ملغى: لا يعدل بعد الآن.", 409);
            if (order) { ExpectReceipt(c.Before, -1, models, grids, expected); ExpectReceipt(c.After, 1, models, grids, expected); }
            else { ExpectTransfer(c.Before, -1, models, grids, expected); ExpectTransfer(c.After, 1, models, grids, expected); }
        }
        var deltas = new Dictionary<(string, string, int, int), int>();
        var sold = new Dictionary<string, int>();
        bool haMod = false, haSale = false;
        foreach (var c in changes.Where(c => c.Kind == "ha.models"))
        {
            var mid = HaS((c.After ?? c.Before)!.Value, "id");
            if (HaStock(c.After).Values.Any(q => q < 0))
                throw new RuleException("NEGATIVE_STOCK", "Stock négatif refusé : quantité supérieure au stock de la boutique. / المخزون السالب مرفوض: الكمية أكبر من مخزون المحل.", 409);
            if (c.Before is null) { haMod = true; if (HaStock(c.After).Values.Any(q => q != 0)) haSale = true; continue; }
            if (c.After is null) { haMod = true; continue; }
            if (HaStrip(c.Before.Value, "st", "sold") != HaStrip(c.After.Value, "st", "sold")) haMod = true;
            var b0 = HaStock(c.Before); var a0 = HaStock(c.After);
            foreach (var k in b0.Keys.Union(a0.Keys))
                if (a0.GetValueOrDefault(k) - b0.GetValueOrDefault(k) is var d and not 0) deltas[(mid, k.color, k.row, k.col)] = d;
            if (Sold(c.After.Value) - Sold(c.Before.Value) is var s and not 0) sold[mid] = s;
        }
        if (!TdImport)
        {
            // What orders and transfers don't explain must be till sales: per model, the net decrease
            // equals the rise of "sold" (decrease 5, increase 2 needs sold +3).
            var gaps = deltas.Keys.Union(expected.Keys)
                .Select(k => (k, d: deltas.GetValueOrDefault(k) - expected.GetValueOrDefault(k))).Where(x => x.d != 0);
            foreach (var gr in gaps.GroupBy(x => x.k.Item1))
            {
                int dec = -gr.Where(x => x.d < 0).Sum(x => x.d), inc = gr.Where(x => x.d > 0).Sum(x => x.d);
                if (dec - inc != sold.GetValueOrDefault(gr.Key) || inc > 50 || dec > 500)
                    throw new RuleException("STOCK_DIRECT_EDIT", "Le stock d’un modèle ne change que par une réception de commande, un transfert ou une vente en caisse. / مخزون الموديل لا يتغير إلا باستلام طلبية أو تحويل أو بيع في الصندوق.", 409);
                sold.Remove(gr.Key);
            }
            if (sold.Count > 0 && !haMod)
                throw new RuleException("STOCK_DIRECT_EDIT", "Ventes cumulées modifiées sans vente : refusé. / المبيعات المتراكمة عدلت بدون بيع: مرفوض.", 409);
        }
        if (haMod) scope.Demand(Permission.HabillementGrids);
        if (haSale) scope.Demand(Permission.HabillementSale);
    }

    // ----- Services -----

    /// <summary>Removing a staff member's schedule exception brings back the usual hours: refused while
    /// appointments of that day would fall outside them (Commerce.PredicatesAndSerials).</summary>
    private static Task SvOverrideDelete(IUnitOfWork tx, TdItem item) => ElApptsDansHoraireAsync(tx, item);
}
