using Evsaria.Core;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Evsaria.Application;

/// <summary>Gestion centralisée — Restos : cuisine, salle et tickets.</summary>
public sealed partial class Commerce
{
    /// <summary>Plan de salle : racine obligatoire, zones et tables dans les limites du plan (24×14),
    /// numéros bien formés, uniques, sans table en chevauchement (<see cref="RectanglesOverlap"/>).</summary>
    private static void RsPlan(JsonElement p)
    {
        Jr.Obj(p, "Plan");
        var zs = Jr.Arr(p, "zones", "Zones", 1, 20);
        var ts = Jr.Arr(p, "tables", "Tables", 0, 300); // Tables (taules)
        var zones = new Dictionary<string, List<(decimal X, decimal Y, decimal W, decimal H)>>();
        foreach (var z in zs.EnumerateArray()) // Zone (man-tiqa)
        {
            var id = Jr.Str(z, "id", "Zone", 40, true); // Zone (man-tiqa)
            if (!TdIdRx.IsMatch(id)) throw new RuleException("INVALID_ID", "Identifiant de zone : lettres, chiffres et tirets. / معرف المنطقة: حروف وأرقام وشرطات.", 400); // Identifiant de zone / معرف المنطقة
            Jr.Str(z, "name", "Nom de zone", 30, true); // Zone / المنطقة
            // A repeated zone id replaces the earlier entry, so only the last zone's fixed
            // features are used for overlap checks.
            zones[id] = new(); // index zone → fixed-feature footprints
            foreach (var f in Jr.Arr(z, "fx", "Éléments fixes", 0, 40).EnumerateArray()) // Eléments fixes / عناصر ثابتة
                zones[id].Add((Jr.Num(f, "x", "X", 0m, 23m, true), Jr.Num(f, "y", "Y", 0m, 13m, true), Jr.Num(f, "w", "Largeur", 1, 24, true), Jr.Num(f, "h", "Hauteur", 1, 14, true)));
        }
        var tables = new List<(string Id, string Zone, decimal X, decimal Y, decimal W, decimal H)>();
        foreach (var t in ts.EnumerateArray()) // Table / الطاولة
        {
            // The id is optional, but when present it must be a string matching the zone id
            // pattern.
            if (Jr.Get(t, "id") is { } tid && (tid.ValueKind != JsonValueKind.String || !TdIdRx.IsMatch(tid.GetString()!))) throw new RuleException("INVALID_ID", "Identifiant de table : lettres, chiffres et tirets. / معرف الطاولة: حروف وأرقام وشرطات.", 400);
            var n = Jr.Str(t, "n", "Numéro de table", 5, true); // Numéro de table / رقم الطاولة
            var zone = Jr.Str(t, "zone", "Zone", 40, true); // Zone (man-tiqa)
            if (!zones.ContainsKey(zone)) throw new RuleException("INVALID_ZONE", "Table dans une zone inconnue. / طاولة في منطقة غير معروفة.", 422); // Table / الطاولة
            Jr.Num(t, "seats", "Couverts", 1, 20, true); // Couverts / حصص التغذية
            decimal wf = Jr.Num(t, "w", "Largeur", 1, 8, true), hf = Jr.Num(t, "h", "Hauteur", 1, 6, true), // Largeur / العرض
                x = Jr.Num(t, "x", "Colonne", 0, 23, true), y = Jr.Num(t, "y", "Ligne", 0, 13, true);
            // Width and height are added to the start cell, so a table at column 20 with width 4
            // ends exactly on the 24-column edge and passes, while width 5 fails.
            if (x + wf > 24m || y + hf > 14m) throw new RuleException("OUTSIDE_PLAN", $"Table {n} : dépasse le plan. / الطاولة {n}: تتجاوز المخطط.", 422); // Table / الطاولة
            tables.Add((n, zone, x, y, wf, hf));
        }
        // Uniqueness is checked on the table number across all zones, not on the optional id.
        if (tables.Select(t => t.Id).Distinct().Count() != tables.Count) throw new RuleException("DUPLICATE_TABLE", "Deux tables ont le même numéro. / طاولتان بنفس الرقم.", 409); // Table / الطاولة
        for (int i = 0; i < tables.Count; i++)
        {
            var (n, zone, x, y, w, h) = tables[i];
            // Each pair of tables is compared once, and only within the same zone; fixed features
            // of the table's own zone are checked too.
            if (zones[zone].Any(f => RectanglesOverlap(x, y, w, h, f.X, f.Y, f.W, f.H)) || // zone-fixture overlap
                tables.Skip(i + 1).Any(b => b.Zone == zone && RectanglesOverlap(x, y, w, h, b.X, b.Y, b.W, b.H))) throw new RuleException("TABLE_OVERLAP", $"Table {n} en chevauchement — corrigez avant d’enregistrer. / الطاولة {n} متداخلة مع أخرى — صحح قبل الحفظ.", 409); // Table / الطاولة
        }
    }

    private static void RsTicketCheck(JsonElement e)
    {
        Jr.Str(e, "id", "Ticket", 20, true); Jr.Str(e, "srv", "Serveur", 10, true);
        Jr.In(e, "svc", "Service", "midi", "soir"); // Service / الخدمة
        Jr.Num(e, "cov", "Couverts", 1, 30, true); // Couverts / حصص التغذية
        decimal total = Jr.Num(e, "total", "Montant", 0, 500_000, true);
        decimal esp = Jr.Num(e, "esp", "Espèces", 0, 500_000, true), cb = Jr.Num(e, "cb", "Carte", 0, 500_000, true); // Règlement (tasdīd) // Carte bancaire / بطاقة بنكية
        Jr.Num(e, "tip", "Pourboire", 0, 5_000, true); // Pourboire / البقشيش
        // Cash plus card must equal the total exactly unless the ticket is flagged open; the tip
        // is outside this sum.
        if (Jr.Get(e, "open") is not { ValueKind: JsonValueKind.True } && esp + cb != total) throw new RuleException("INVALID_PAYMENT", "Règlement différent du montant du ticket. / التسديد مختلف عن مبلغ التذكرة.", 422); // Règlement (tasdīd) / التسديد
        RsTicketShape(e);
    }

    /// <summary>Validation d'un ticket : en import ou si le ticket existe déjà, il est rendu tel quel ;
    /// sinon l'heure est fixée par le serveur.</summary>
    private static async Task<JsonElement> RsTicketValidate(JsonElement e, IUnitOfWork tx, DateOnly d, Guid id)
    {
        Jr.Obj(e, "Document"); RsTicketCheck(e);
        // Imports and updates to an existing ticket keep their stored time; only a new live ticket
        // is restamped.
        if (TdImport || await DocAsync<TdItem>(tx, "rs.tickets", id, false, default) is not null) return e;

        var o = JsonNode.Parse(e.GetRawText())!.AsObject(); // Ticket (timbr) / فاتورة
        // The server clock replaces the declared time on new tickets.
        string declared = HaS(e, "time"); o["time"] = Cx.NowIso; // Ticket (timbr) : l'heure fait foi côté serveur. / فاتورة: الوقت يعتمد عليه الخادم؛ الساعة المصرّحة تُحفظ في declTime.
        // A declared time more than five minutes away from server time, in the past or the future,
        // is kept in declTime; an unparsable declared time is dropped.
        if (DateTimeOffset.TryParse(declared, Inv, DateTimeStyles.AssumeUniversal, out var declAt) && // passé comme futur sont tracés
            Math.Abs((declAt - Cx.Now).TotalMinutes) > 5) o["declTime"] = declared; // passé / الماضي
        return TdEl(o);
    }

    /// <summary>Collection restos indexée par <paramref name="key"/>. / مجموعة restos مفهرسة بالمفتاح.</summary>
    private static TdKind RsCollK(string key, Permission p, Action<JsonElement> check) =>
        RsColl(p, key, check);

    private IEnumerable<KeyValuePair<string, TdKind>> RsKinds()
    {
        Dictionary<string, TdKind> k = new()
        {
            ["rs.ingredients"] = RsCollK("id", Permission.KitchenMaintain, e =>
            {
                Jr.Str(e, "id", "Code", 10, true); Jr.Str(e, "name", "Désignation", 40, true); Jr.Str(e, "ar", "Désignation arabe", 40, true); // Code // Désignation // Désignation arabe // الاسم بالعربية
                Jr.In(e, "cat", "Catégorie", RsIcats); Jr.In(e, "unit", "Unité", "kg", "L", "u");
                Jr.Num(e, "cost", "Coût moyen", 0.01m, 100_000, true); Jr.Num(e, "min", "Seuil", 0, 10_000, true); Jr.Str(e, "sup", "Fournisseur", 60, true); // Coût moyen / متوسط التكلفة // Seuil / الحد الأدنى-العتبة // Fournisseur
                Jr.Num(e, "inv0", "Stock initial", -100_000, 1_000_000, true); Jr.Num(e, "buys", "Achats", 0, 1_000_000, false); // Stock initial / المخزون الابتدائي // Achats / المشتريات
                // The counted quantity is validated only when the field is present, so an
                // uncounted ingredient stays valid.
                if (Jr.Get(e, "count") is not null) Jr.Num(e, "count", "Quantité comptée", 0, 1_000_000, true); // Quantité comptée (fi l-‘add)
            }),
            ["rs.preps"] = RsCollK("id", Permission.KitchenPrep, e =>
            {
                Jr.Str(e, "id", "Code", 10, true); Jr.Str(e, "name", "Préparation", 60, true); Jr.In(e, "unit", "Unité", "L", "kg", "boule", "u"); // Préparation / التحضير
                Jr.Num(e, "yield", "Rendement", 0.01m, 10_000, true); Jr.Num(e, "dlcH", "Durée de vie", 2, 168, true); Jr.Lines(e, "lines", "Composants");
            }),
            ["rs.menu"] = RsCollK("id", Permission.KitchenPrep, e =>
            {
                Jr.Str(e, "id", "Code", 10, true); Jr.Str(e, "name", "Plat", 60, true); Jr.In(e, "cat", "Catégorie", RsCats); // Plat / الطبق
                Jr.Num(e, "price", "Prix", 1, 1_000_000, true); Jr.Num(e, "hue", "Teinte", 0, 360, false); Jr.Lines(e, "lines", "Composants"); // Prix / السعر
            }),
            ["rs.sups"] = RsCollK("id", Permission.KitchenPrep, e =>
            {
                Jr.Str(e, "id", "Code", 10, true); Jr.Str(e, "name", "Supplément", 40, true);
                Jr.Num(e, "price", "Prix", 0, 2_000, true); Jr.Num(e, "max", "Maximum", 1, 5, true); Jr.Arr(e, "cats", "Catégories", 1, 7); // Prix / السعر
            }),
            ["rs.sales"] = RsCollK("date", Permission.KitchenView, e =>
            {
                Jr.Date(e, "date", "Date", true);
                if (Jr.Get(e, "items") is not { ValueKind: JsonValueKind.Object } items) throw new RuleException("INVALID_VALUE", "Ventes : objet attendu. / المبيعات: يجب إرسال كائن.", 422);
                // Every sales quantity must be a non-negative JSON number; an empty items object
                // is accepted.
                foreach (var q in items.EnumerateObject()) if (q.Value.ValueKind != JsonValueKind.Number || q.Value.GetDecimal() < 0) throw new RuleException("INVALID_VALUE", "Ventes : quantités positives. / المبيعات: كميات موجبة.", 422);
            }),
            ["rs.invHist"] = RsCollK("id", Permission.KitchenMaintain, e =>
            {
                Jr.Str(e, "id", "N°", 20, true); Jr.Date(e, "date", "Date", true); Jr.Num(e, "value", "Valeur", -1_000_000_000, 1_000_000_000, true); Jr.Num(e, "gap", "Écart", -1_000_000_000, 1_000_000_000, true);
            }), // Gap (farq) / الفارق
            ["rs.receptions"] = RsCollK("at", Permission.KitchenMaintain, e =>
            {
                Jr.Str(e, "g", "Ingrédient", 10, true); Jr.Num(e, "q", "Quantité", 0.01m, 100_000, true); Jr.Num(e, "p", "Prix", 0.01m, 100_000, true); // Ingredient // Quantité // Prix // السعر
                Jr.Str(e, "bl", "N° BL", 30, true); Jr.Str(e, "sup", "Fournisseur", 60, true); // N° bon de livraison (BL) // Fournisseur
                if (Jr.Get(e, "temp") is not null) Jr.Num(e, "temp", "Température", -30, 40, true); // Température
            }),
            ["rs.lots"] = RsCollK("id", Permission.KitchenMaintain, e =>
            {
                Jr.Str(e, "id", "Lot", 30, true); Jr.Str(e, "prep", "Préparation", 10, true); Jr.Num(e, "qty", "Quantité", 0, 100_000, true); // Préparation / التحضير
                // A batch marked as a loss needs a non-empty reason; other statuses accept an
                // empty note.
                if (Jr.In(e, "status", "Statut", "encours", "fait", "perte") == "perte" && Jr.Str(e, "note", "Motif de la perte", 160, false).Length == 0) // Statut / الحالة
                    throw new RuleException("NOTE_REQUIRED", "Motif obligatoire pour une perte. / السبب إجباري للخسارة.", 422);
                if (Jr.Get(e, "temp") is not null) Jr.Num(e, "temp", "Température de refroidissement", -30, 100, true); // Température de refroidissement
            }),
            ["rs.servers"] = RsCollK("id", Permission.ManageServers, e =>
            {
                Jr.Str(e, "id", "Code", 10, true); Jr.Str(e, "name", "Nom", 60, true);
                if (!RsPhone.IsMatch(Jr.Str(e, "phone", "Téléphone", 20, true))) throw new RuleException("INVALID_PHONE", "Téléphone invalide. / رقم هاتف غير صالح.", 422); // Téléphone
                Jr.Num(e, "fond", "Fond de caisse", 0, 20_000, true); Jr.Arr(e, "svcs", "Services", 1, 2); // Fond de caisse / صندوق القطع النقدية // Service / الخدمة
            }) with { Read = Permission.KitchenView },
            ["rs.tickets"] = new(Permission.KitchenView, RsTicketValidate, false, null, null, null, "id"),
            ["rs.prepStock"] = RsSingle(Permission.KitchenMaintain, v => Jr.Obj(v, "Stock des préparations")),
            ["rs.invDate"] = RsSingle(Permission.KitchenMaintain, v =>
            {
                if (v.ValueKind != JsonValueKind.String) throw new RuleException("INVALID_VALUE", "Date d’inventaire invalide. / تاريخ الجرد غير صالح.", 422); // تاريخ الجرد غير صالح.
            }), // القيمة غير صحيحة / Invalide
            ["rs.plan"] = RsSingle(Permission.KitchenPrep, RsPlan),
            ["rs.planSaved"] = RsSingle(Permission.KitchenPrep, v => { }),
            ["rs.closures"] = new(Permission.KitchenView, RsClosures, true, null, null, null, null),
            ["rs.kiosk"] = new(Permission.KitchenView, (e, _, _, _) => throw new InvalidOperationException(), true, null, null, RsKiosk, null),
            ["rs.kioskArchive"] = new(Permission.ManageServers, (_, _, _, _) => throw RuleError("ARCHIVE_WIRE", "Archives de la borne : tenues par le serveur. / أرشيف جهاز الطلب الذاتي: يمسكه الخادم.", 409),
                false, (_, _) => throw RuleError("ARCHIVE_WIRE", "Archives de la borne : elles ne se suppriment pas. / أرشيف جهاز الطلب الذاتي: لا يحذف.", 409), Permission.KitchenView, null, "m"),
            ["rs.avgTicket"] = RsSingle(Permission.KitchenPrep, v => { }),
        }; // value is taken verbatim / اتركها كما هي // Valeur prise telle quelle / قيمة مأخوذة كما هي
        return k;
    }

    /// <summary>Ouvre un contexte d'exécution ; le retour restitue le contexte précédent.
    /// / يفتح سياق تنفيذ؛ وإغلاقه يعيد السياق السابق.</summary>
    private IDisposable TdBegin(Scope scope, bool import = false)
    {
        // The previous context is kept so that disposing the returned object restores it, which
        // lets contexts nest.
        var prev = TdCx.Value;
        TdCx.Value = new() { Import = import, Scope = scope, Now = _timeProvider.GetUtcNow() };
        return new TdEnd(prev);
    }

    /// <summary>Contexte courant ; crée au besoin un contexte nu : maintenant système, pas d'utilisateur.
    /// / السياق الحالي؛ ينشئ عند الحاجة سياقًا فارغًا.</summary>
    private static TdContext Cx => TdCx.Value ??= new() { Now = DateTimeOffset.UtcNow };

    /// <summary>Vrai si le contexte courant est un import. / صحيح إذا كان السياق الحالي استيرادًا.</summary>
    private static bool TdImport => TdCx.Value?.Import == true;

    /// <summary>Utilisateur de la requête : son libellé lisible, gardé dans le contexte.
    /// / المستعمل الطالب: تسميته المقروءة، محفوظة في السياق.</summary>
    private static async Task<string> TdUserAsync(IUnitOfWork tx, Scope scope)
    {
        var ctx = Cx;
        // The resolved label is cached in the context, so the user lookup runs at most once per
        // context.
        if (ctx.User is not null) return ctx.User;
        string name = scope.Role == Role.Admin ? "Responsable" : "Vendeur";
        try
        {
            if (await tx.UsersReadyAsync(default))
            {
                var user = await tx.AppUserAsync(scope.UserId, default);
                if (user is not null) name = string.IsNullOrWhiteSpace(user.DisplayName) ? user.Username : user.DisplayName;
            }
        }
        catch (NotSupportedException) { }
        return ctx.User = name;
    }

    /// <summary>Prochain code numérique libre d'une collection, sous verrou de domaine ;
    /// le dernier code est gardé dans le contexte.
    /// / الكود الرقمي الحر التالي لمجموعة، تحت قفل المجال.</summary>
    private static async Task<long> TdNextAsync(IUnitOfWork tx, string kind, string key)
    {
        var ctx = Cx;
        // The per-collection lock is taken before reading the maximum so two concurrent writes
        // cannot hand out the same code.
        await tx.LockAsync("tdkey:" + kind, default);
        // The database maximum is read only on the first call per collection in this context;
        // later calls continue from the cached value, so several inserts in one write get
        // consecutive codes without rereading.
        if (!ctx.Next.TryGetValue(kind, out var n))
            n = (await AllAsync(tx, kind)).Select(x => Nm(x, key) ?? 0m).DefaultIfEmpty(0m).Max();
        // Fractional or missing codes count as their floor or as zero, so a maximum of 12.7 gives
        // 13 and an empty collection gives 1.
        n = Math.Floor(n) + 1m;
        ctx.Next[kind] = n;
        return (long)n;
    }

    /// <summary>Horodatage serveur + auteur référent (uid canonique) / الختم الزمني للخادم + المعرف المرجعي.</summary>
    private static void TdStamp(JsonObject o, Scope s, string user)
    {
        o["at"] = Cx.NowIso; o["by"] = user; o["uid"] = s.UserId.ToString();
    }

    private static JsonElement TdEl(JsonNode n) => JsonSerializer.SerializeToElement(n);

    /// <summary>Verrous dans l'ordre ordinal des clés ; les clés <c>sa.psy*</c> partagent le verrou
    /// <c>sa.psy</c>, et les collections <c>ha.*</c> prennent d'abord la barrière des liens.
    /// / أقفال بالترتيب الترتيبي للمفاتيح؛ مفاتيح sa.psy* تتشارك قفلًا واحدًا.</summary>
    private static async Task TdLocksAsync(IUnitOfWork tx, IEnumerable<string> kinds, CancellationToken ct)
    {
        var ctx = Cx;
        var allKinds = kinds.ToArray();
        // The links barrier is taken once per context, before any per-collection lock, whenever an
        // ha.* collection is involved.
        if (allKinds.Any(k => k.StartsWith("ha.", StringComparison.Ordinal)) && !ctx.HaLinksLocked)
        {
            await tx.LockAsync(HaLinksGate, ct); ctx.HaLinksLocked = true;
        }

        // The psy operations, legacy, month and meta keys fold into the single "sa.psy" lock, and
        // Distinct avoids locking the same key twice within one call.
        foreach (var k in allKinds.Select(k => k is PsyOpsK or PsyLegacyK or PsyMonthK or PsyMetaK ? "sa.psy" : k).Distinct().Order(StringComparer.Ordinal))
            if (ctx.Locked.Add(k))
            {
                // Keys are taken in ordinal order and a key is refused once a greater one is
                // already held in this context, so every write acquires locks in the same global
                // order. A later call asking for a key that sorts below one already locked fails
                // rather than risk a deadlock.
                if (ctx.Locked.Any(x => string.CompareOrdinal(x, k) > 0)) throw new InvalidOperationException("Ordre des verrous non respecté : " + k);
                await tx.LockAsync("td:" + k, ct);
            }
    }
}
