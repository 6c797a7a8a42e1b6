/*
 * Builds the table of typed document kinds for the commerce verticals, mapping each collection
 * name to a TdKind descriptor. Most entries come from the shared helpers TiersKind, TresoKind,
 * GColl and GSingle; the rest are built directly so that a kind can refuse generic writes or
 * deletes by throwing, carry a scoped callback, or name its own sort field. Inline lambdas check
 * one JSON entry through the Jr helpers and reject bad input with a RuleException that has a code,
 * a French/Arabic message and a status (422, 403 or 409). Because the dictionary uses indexer
 * initialisers, a repeated key would silently replace the earlier entry instead of throwing.
 */
namespace Evsaria.Application;

using System.Text.RegularExpressions;
using System.Text.Json;
using Evsaria.Core;

/// <summary>
/// Commerce verticals: the declarative typed document kinds, with their permissions, validation,
/// deletion locks, read rights and sort order.
/// </summary>
public sealed partial class Commerce {
    /// <summary>Document kinds of the commerce verticals, keyed by collection name.</summary>
    private IEnumerable<KeyValuePair<string, TdKind>> GenTradeKinds() => new Dictionary<string, TdKind> {

        // ----- Third parties -----
        ["tiers.clients"] = TiersKind(Permission.Clients),
        ["tiers.fournisseurs"] = TiersKind(Permission.Suppliers),

        // ----- Treasury -----
        ["treso.cheques"] = TresoKind(TresoCheque, 64000, false),
        ["treso.remises"] = TresoKind(TresoRemise, PsyOpMax, false),
        ["treso.ops"] = TresoKind(TresoOp, PsyOpMax, false),
        ["treso.recon"] = TresoKind(TresoRecon, 110000, false),
        ["treso.settings"] = TresoKind((e, id) => {
            // Checks run only when the entry has a "v" member; an entry without one passes this
            // callback untouched.
            if (Jr.Get(e, "v") is { } v) {
                // The settings object goes through Jr.Obj with its display label before any nested
                // member is looked at.
                Jr.Obj(v, "Réglages");
                // "seuils" is optional: it is checked only when present, so settings with no
                // thresholds are accepted.
                if (Jr.Get(v, "seuils") is { } s) Jr.Obj(s, "Seuils");
            }
        }, 50000, true),

        // ----- Labels -----
        ["etiq.queue"] = new TdKind(Permission.Catalog, (e, tx, d, id) => throw new InvalidOperationException(), false,
            (tx, item) => throw new RuleException("INVALID_KIND", "Videz la file au lieu de la supprimer. / أفرغ القائمة بدل حذفها.", 422),
            null, EtiqQueue, null),
        ["etiq.log"] = new TdKind(Permission.Catalog, (e, tx, d, id) => throw new InvalidOperationException(), false, EtiqLogDelete, null, EtiqLog, null),
        ["etiq.settings"] = GSingle(Permission.Settings, EtiqSettings),
        ["etiq.sscc"] = new TdKind(Permission.Catalog, (e, tx, d, id) => throw new InvalidOperationException(), true, null, null, EtiqSscc, null),

        // ----- Production -----
        ["prod.of"] = new TdKind(Permission.Stock,
            (e, tx, d, id) => throw new RuleException("FORBIDDEN", "Un ordre de fabrication se modifie par ses actions (lancer, déclarer…). / أمر التصنيع يعدل بإجراءاته (إطلاق، تصريح…).", 403), false,
            (tx, item) => throw new RuleException("FORBIDDEN", "Un ordre de fabrication ne se supprime pas : annulez-le. / أمر التصنيع لا يحذف: ألغه.", 403),
            null, null, null),
        ["prod.bom"] = new TdKind(Permission.Stock, ProdBomValidate, false, ProdBomDelete, null, null, null),
        ["prod.postes"] = new TdKind(Permission.Stock, (e, tx, d, id) => throw new InvalidOperationException(), false, ProdPosteDelete, null, ProdPoste, null),

        // ----- Butchery -----
        ["al.abattoirs"] = GColl(Permission.Stock, "id", e => Jr.Str(e, "name", "Abattoir", 80, true)),
        ["al.plus"] = GColl(Permission.Settings, "plu", e => {
            // The pattern allows 2 to 5 digits, narrower than the length of 6 passed to Jr.Str:
            // "42" and "12345" pass, while "7" or "123456" are rejected. In .NET, \d also matches
            // non-ASCII Unicode digits, because no ECMAScript option is given.
            if (!Regex.IsMatch(Jr.Str(e, "plu", "PLU", 6, true), @"^\d{2,5}$"))
                throw new RuleException("INVALID_PLU", "PLU : 2 à 5 chiffres. / PLU: من 2 إلى 5 أرقام.", 422);
            // The article name is required and gets a limit of 60, as the other Jr.Str calls here
            // do.
            Jr.Str(e, "name", "Article", 60, true);
            // The price per kilo must lie between 1 and 100000.
            Jr.Num(e, "price", "Prix au kg", 1m, 100000m, true);
            // The shelf life in days may be 0, for same-day use, up to 365.
            Jr.Num(e, "dlc", "DLC (jours)", 0m, 365m, true);
            // A pending new price is checked only when it is a JSON number. Absent, null or string
            // values skip this test. The accepted range is (0, 100000]: 0 is rejected and 100000
            // is allowed, unlike the lower bound of 1 on "price".
            if (Jr.Get(e, "draft") is { ValueKind: JsonValueKind.Number } dr && (dr.GetDecimal() <= 0m || dr.GetDecimal() > 100000m))
                throw new RuleException("INVALID_PRICE", "Nouveau prix invalide. / السعر الجديد غير صالح.", 422);
        }),
        ["al.arrivals"] = GColl(Permission.Stock, "id", e => {
            // The species must be one of the values in AlSpecies.
            Jr.In(e, "species", "Espèce", AlSpecies);
            // The arrival date is required.
            Jr.Date(e, "date", "Date d’arrivée", true);
            // A single arrival holds 1 to 50 carcasses, with a total weight of 1 to 10000.
            Jr.Num(e, "n", "Carcasses", 1m, 50m, true);
            Jr.Num(e, "weight", "Poids", 1m, 10000m, true);
            // Jr.Num first enforces the -2 to 40 range, and then anything above 7 is refused: 7
            // passes, while 7.5 throws TOO_WARM.
            if (Jr.Num(e, "temp", "Température à cœur", -2m, 40m, true) > 7m)
                throw new RuleException("TOO_WARM", "Température > 7 °C : arrivage à refuser. / درجة الحرارة > 7 °C: يجب رفض الشحنة.", 422);
            // The certificate must be "CSV-" followed by hyphen-separated groups of 2, 4 and 5
            // digits. The length limit passed to Jr.Str is the ArchivePageSize constant.
            if (!Regex.IsMatch(Jr.Str(e, "vet", "Certificat vétérinaire", ArchivePageSize, true), @"^CSV-\d{2}-\d{4}-\d{5}$"))
                throw new RuleException("INVALID_CERT", "Certificat vétérinaire : CSV-09-2026-04512. / الشهادة البيطرية: CSV-09-2026-04512.", 422);
        }),
        ["al.orders"] = GColl(Permission.Sell, "id", e => {
            // A pickup order needs a client name of up to 80 characters.
            Jr.Str(e, "cl", "Client", 80, true);
            // Here the article code only gets the limit of 6. It is not matched against the PLU
            // pattern used for al.plus.
            Jr.Str(e, "plu", "Article", 6, true);
            // The ordered weight ranges from 0.1 to 500, so fractional kilos are allowed.
            Jr.Num(e, "kg", "Poids", 0.1m, 500m, true);
            Jr.Date(e, "date", "Date de retrait", true);
            // The note is optional, with a limit of 160.
            Jr.Str(e, "note", "Note", 160, false);
        }),
        ["al.recalls"] = GColl(Permission.Stock, "id", e => {
            // The length test runs on the value that Jr.Str returns, so a 7-character reason is
            // rejected even though it is within the 400 limit.
            if (Jr.Str(e, "motif", "Motif du rappel", 400, true).Length < 8)
                throw new RuleException("INVALID_VALUE", "Motif obligatoire (8 caractères min.). / السبب إجباري (8 أحرف على الأقل).", 422);
            // The recall level must be either "retrait" or "rappel".
            Jr.In(e, "level", "Niveau", new[] { "retrait", "rappel" });
        }),
        ["al.clients"] = GColl(Permission.Clients, "id", e => Jr.Str(e, "name", "Client", 80, true)),
        ["al.tsales"] = GColl(Permission.Sell, "t", e => Jr.Num(e, "kg", "Poids vendu", 0m, 1000m, true)),
        ["al.scales"] = GColl(Permission.Settings, "id", e => Jr.Str(e, "name", "Balance", 60, true)),
        ["al.priceLog"] = GColl(Permission.Settings, "id"),
        ["al.cutsT"] = GSingle(Permission.Settings, v => Jr.Obj(v, "Modèles de découpe")),
        ["al.settings"] = GSingle(Permission.Settings, v => {
            // The butchery settings must form an object.
            Jr.Obj(v, "Réglages");
            // The target margin is required and must lie between 0 and 90.
            Jr.Num(v, "margin", "Marge cible", 0m, 90m, true);
        }),

        // ----- Gold, deliveries and school supplies -----
        ["sp.goldRates"] = new TdKind(Permission.Settings,
            (e, tx, d, id) => { Jr.Obj(e, "Document"); SpRateShape(e, d); return Task.FromResult(e); },
            false, null, null, null, "date"),
        ["sp.goldBuys"] = new TdKind(Permission.Sell,
            (e, tx, d, id) => throw new InvalidOperationException(), false,
            (tx, item) => throw new RuleException("REGISTER_LOCKED", "Registre des achats d’or : une inscription ne se supprime pas (annulez-la). / سجل شراء الذهب: التسجيل لا يحذف (ألغه).", 409),
            Permission.Sell, SpGoldBuyScoped, "n"),
        ["sp.fontes"] = GColl(Permission.Stock, "id"),
        ["sp.trucks"] = GColl(Permission.Settings, "id"),
        ["sp.mats"] = GColl(Permission.Settings, "id"),
        ["sp.sites"] = GColl(Permission.Sell, "id") with { Read = Permission.Sell },
        ["sp.deliveries"] = GColl(Permission.Sell, "id", SpDeliveryShape),
        ["sp.articles"] = GColl(Permission.Settings, "id", SpArticleShape),
        ["sp.schools"] = GColl(Permission.Settings, "id"),
        ["sp.lists"] = GColl(Permission.Settings, "id"),
        ["sp.schoolOrders"] = new TdKind(Permission.Sell, SpSchoolOrderValidate, false, null, Permission.Sell, null, "id"),
        ["sp.libSales"] = GColl(Permission.Sell, "date"),
        ["sp.furniture"] = GColl(Permission.Sell, "id", SpFurnitureShape) with { Read = Permission.Sell },
        ["sp.goldStock"] = GSingle(Permission.Stock, v => Jr.Obj(v, "Stock d’or")),

        // ----- Setup, login, till and role rights -----
        ["setup.state"] = GSingle(Permission.Setup),
        ["login.settings"] = GSingle(Permission.Setup, v => {
            // The login-screen settings are checked as an object first.
            Jr.Obj(v, "Écran de connexion");
            // "showUsers" is optional, but when present it must be a JSON boolean: the string
            // "true" or the number 1 is rejected.
            if (Jr.Get(v, "showUsers") is { } su && (su.ValueKind is not (JsonValueKind.True or JsonValueKind.False)))
                throw new RuleException("INVALID_VALUE", "Afficher les utilisateurs : oui ou non. / إظهار المستخدمين: نعم أو لا.", 422);
        }),
        ["caisse.settings"] = GSingle(Permission.Setup, v => {
            // The till settings are checked as an object first.
            Jr.Obj(v, "Réglages de caisse");
            // "zSeller" follows the same rule: it may be absent, but otherwise it must be a
            // literal true or false.
            if (Jr.Get(v, "zSeller") is { } zs && (zs.ValueKind is not (JsonValueKind.True or JsonValueKind.False)))
                throw new RuleException("INVALID_VALUE", "Clôture par les vendeurs : oui ou non. / الإقفال من طرف البائعين: نعم أو لا.", 422);
        }),
        // One document: role → list of permissions.
        ["users.profiles"] = GSingle(Permission.Setup, v => {
            // The document must be an object whose property names are role names.
            Jr.Obj(v, "Droits par rôle");
            // Each role is checked in order, and the first bad role stops the save.
            foreach (var p in v.EnumerateObject()) {
                // Role names must already exist as keys of PermissionRules.Profiles, so this
                // document cannot add a new role.
                if (!PermissionRules.Profiles.ContainsKey(p.Name)) throw new RuleException("INVALID_VALUE", "Rôle inconnu : " + p.Name + ". / دور غير معروف: " + p.Name + ".", 422);
                // The role is checked before the value's shape, so an unknown role with a
                // non-array value reports the role error.
                if (p.Value.ValueKind != JsonValueKind.Array) throw new RuleException("INVALID_VALUE", "Droits du rôle " + p.Name + " : liste attendue. / صلاحيات الدور " + p.Name + ": قائمة مطلوبة.", 422);
                // Non-string array items are passed on as "?" so that Normalize still sees them.
                // The result is discarded, so the call only affects the save through any exception
                // it throws.
                PermissionRules.Normalize(p.Value.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString()! : "?").ToArray(), "Seller");
            }
        }),

        // ----- Keyed item sheets -----
        ["pm.items"] = GColl(Permission.Settings, "key", e => {
            // The key is required, with a limit of 64.
            Jr.Str(e, "key", "Clé", 64, true);
            // The nested "item" sheet is required. When it is missing, the ?? operator throws
            // before Jr.Obj is reached.
            var it = Jr.Get(e, "item") ?? throw new RuleException("INVALID_VALUE", "Fiche manquante. / البطاقة ناقصة.", 422);
            // When present, the sheet must pass the Jr.Obj check under the label "Fiche".
            Jr.Obj(it, "Fiche");
        }),

        // ----- Parapharmacy -----
        ["sa.meds"] = GColl(Permission.Settings, "id"),
        ["sa.prescribers"] = GColl(Permission.Settings, "id"),
        ["sa.ordo"] = new TdKind(Permission.Sell,
            (e, tx, d, id) => throw new InvalidOperationException(), false,
            (tx, item) => throw new RuleException("ORDO_LOCKED", "Un enregistrement d’ordonnancier ne se supprime pas. / تسجيل سجل الوصفات لا يحذف.", 409),
            Permission.Sell, SaOrdoScoped, "n"),
        ["sa.claims"] = GColl(Permission.Sell, "id", SaClaimShape) with { Read = Permission.Sell },
        ["sa.cards"] = GColl(Permission.Sell, "id", SaCardShape) with {
            Read = Permission.Sell,
            BeforeDelete = (_, _) => (Cx.Scope is { } s && s.Can(Permission.Clients)) ? Task.CompletedTask
                : throw new RuleException("FORBIDDEN", "Supprimer une carte Chifa : droit « Clients » nécessaire. / حذف بطاقة الشفاء: يلزم حق « الزبائن ».", 403)
        },
        ["sa.bords"] = GColl(Permission.Accounting, "id", SaBordShape),
        ["sa.lots"] = GColl(Permission.Stock, "id", SaLotShape),
        ["sa.retours"] = GColl(Permission.Stock, "id", SaReturnShape),
        ["sa.jobs"] = GColl(Permission.Sell, "id", SaJobShape) with { Read = Permission.Sell },
        // Psychotropics register: kept by the server, written through operations only, nothing is deleted.
        [PsyLegacyK] = new TdKind(Permission.Sell, (_, _, _, _) => throw RuleError("PSY_WIRE", "Registre des psychotropes : enregistrement par opérations — rechargez la page. / سجل المؤثرات العقلية: التسجيل يتم بالعمليات — أعد تحميل الصفحة.", 409),
            true, null, null, null, null),
        [PsyOpsK] = new TdKind(Permission.Sell, (_, _, _, _) => throw RuleError("PSY_WIRE", "Registre des psychotropes : opérations envoyées par lot seulement. / سجل المؤثرات العقلية: العمليات ترسل دفعة واحدة فقط.", 400),
            false, null, null, null, null),
        [PsyMonthK] = new TdKind(Permission.Setup, (_, _, _, _) => throw RuleError("PSY_WIRE", "Registre des psychotropes : tenu par le serveur. / سجل المؤثرات العقلية: يمسكه الخادم.", 409), false,
            (_, _) => throw RuleError("PSY_LOCKED", "Registre des psychotropes : rien ne se supprime. / سجل المؤثرات العقلية: لا يحذف منه شيء.", 409), Permission.Sell, null, "m"),
        [PsyMetaK] = new TdKind(Permission.Setup, (_, _, _, _) => throw RuleError("PSY_WIRE", "Registre des psychotropes : tenu par le serveur. / سجل المؤثرات العقلية: يمسكه الخادم.", 409),
            true, null, Permission.Sell, null, null),
        ["sa.pending"] = new TdKind(Permission.Setup, (_, _, _, _) => throw RuleError("PENDING_WIRE", "Délivrances en attente : tenues par le serveur. / الصرف المعلق: يمسكه الخادم.", 409), false,
            (_, _) => throw RuleError("PENDING_WIRE", "Délivrances en attente : elles ne se suppriment pas. / الصرف المعلق: لا يحذف.", 409), Permission.Clients, null, "sale"),
        ["sa.psyChecks"] = new TdKind(Permission.Stock, (e, tx, d, id) => throw new InvalidOperationException(), true, null, null, SaChkScoped, null),
        ["sa.labs"] = GSingle(Permission.Settings),

        // ----- Multi-shop -----
        ["ha.shops"] = GColl(Permission.Settings, "id", e => Jr.Str(e, "name", "Boutique", 60, true)),
        ["ha.sups"] = GColl(Permission.Suppliers, "id", e => Jr.Str(e, "name", "Fournisseur", 80, true)),
        ["ha.models"] = GColl(Permission.Settings, "id", HaModelCheck),
        ["ha.orders"] = GColl(Permission.Suppliers, "id"),
        ["ha.transfers"] = GColl(Permission.Stock, "id", e => {
            // A transfer must not go from a shop to the same shop.
            if (Jr.Get(e, "from")?.GetRawText() == Jr.Get(e, "to")?.GetRawText() && Jr.Get(e, "from") is not null)
                throw new RuleException("SAME_SHOP", "Boutique d’origine et de destination identiques. / المحل المصدر والمحل الوجهة متطابقان.", 422);
        }),
        ["ha.calendar"] = GColl(Permission.Settings, "id"),
        ["ha.grids"] = GSingle(Permission.Settings),
        ["ha.curves"] = GSingle(Permission.Settings),
        ["ha.soldes"] = GSingle(Permission.Settings),
        ["ha.settings"] = GSingle(Permission.Settings)
    };
}
