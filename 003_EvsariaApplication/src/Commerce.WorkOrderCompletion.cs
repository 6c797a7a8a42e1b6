using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>Les cas d'usage du progiciel.
/// Le pattern de chaque route d'écriture : Require(...) sur le scope → ExecuteAsync(...).</summary>
public sealed partial class Commerce
{
    private static readonly Logistics NoLogistics = new(0, Array.Empty<DeliveryZone>(), Array.Empty<Truck>(),
        Array.Empty<Driver>(), Array.Empty<Picker>());

    private static readonly Guid CoresId = new("7c0e0000-0000-4000-8000-000000000001");

    /// <summary>Les catégories du restaurant — sept, imposées par le cahier, en ordre fixe.
    /// / فئات المطعم — سبع، مفروضة من الدفتر، بترتيب ثابت.</summary>
    private static readonly string[] RsCats =
        ["plats", "pizzas", "sandwichs", "grillades", "snacks", "boissons", "desserts"];

    /// <summary>Le libellé des catégories d'ingrédients — en français, accents français : ce sont
    /// des libellés visibles (pas d'identifiant) / تسميات فئات
    /// المكونات — بالفرنسية، بشدّات فرنسية: هذه تسميات مرئية (ليست معرفات).</summary>
    private static readonly string[] RsIcats =
        ["Viandes", "Épicerie", "Légumes", "Frais", "Boulangerie", "Boissons"];

    /// <summary>Le format du numéro d'appel — mobile 05/06/07 sur dix chiffres, fixe 02/03/04 sur neuf,
    /// espaces facultatifs. / تنسيق رقم الهاتف — جوال 05/06/07 بعشرة أرقام، ثابت 02/03/04 بتسعة، المسافات اختيارية.</summary>
    private static readonly Regex RsPhone =
        new(@"^0[5-7]\d{2} ?\d{2} ?\d{2} ?\d{2}$|^0[2-4]\d ?\d{2} ?\d{2} ?\d{2}$");

    private static readonly string[] RsSrvFig =
        ["n", "ca", "esp", "cb", "tip", "exp", "pos", "tipEsp", "at", "by", "uid"];

    private static readonly Regex RsDay = new(@"^\d{4}-\d{2}-\d{2}$");

    public static readonly AsyncLocal<bool> CashConfirmed = new();

    public static readonly AsyncLocal<List<string>> Notices = new();

    private static readonly CultureInfo FrC = CultureInfo.GetCultureInfo("fr-FR");

    private static readonly ConcurrentDictionary<(int, Guid, Guid), (DateTimeOffset, object)> BadgeCache = new();

    public static readonly AsyncLocal<string> CurrentPoste = new();

    /// <summary>Le produit porteur des frais d'importation. / المنتج الحامل لرسوم الاستيراد.</summary>
    private static readonly Guid ImpFeeProductId = StableId("produit|frais-importation");

    private static readonly Guid UiId = new Guid(MD5.HashData(System.Text.Encoding.UTF8.GetBytes("ui.interface")));

    /// <summary>L'affichage d'un poste : l'ancienne ou la nouvelle interface.
    /// / عرض المحطة: الواجهة القديمة أو الجديدة.</summary>
    private static readonly string[] UiValues = ["ancienne", "nouvelle"];

    /// <summary>Le cache de l'affichage d'un poste — invalidé au plus tard à l'expiration (5 s).
    /// / ذاكرة تخزين عرض المحطة — تُبطل عند الانتهاء (5 ثوان).</summary>
    private static readonly ConcurrentDictionary<(int Scope, Guid Poste, Guid Magasin), UiCached> UiCache = new();

    /// <summary>L'expiration du cache d'affichage. / انتهاء مهلة ذاكرة تخزين العرض.</summary>
    private static readonly TimeSpan UiTtl = TimeSpan.FromSeconds(5);

    /// <summary>Les états ouverts d'un ordre de fabrication. / الحالات المفتوحة لأمر التصنيع.</summary>
    private static readonly string[] OfOpen = ["planifie", "lance", "encours"];

    /// <summary>Les priorités d'un ordre. / أولويات الأمر.</summary>
    private static readonly string[] OfPrio = ["haute", "normale", "basse"];

    /// <summary>
    /// This is 0.0005, a value with scale 4.
    /// </summary>
    private static readonly decimal Eps = new decimal(5, 0, 0, false, 4);

    private static readonly IReadOnlySet<Guid> NoReg = new HashSet<Guid>();

    private static readonly Guid BuiltInManager = Guid.Parse("33333333-3333-4333-8333-333333333333");

    private static readonly Guid BuiltInSeller = Guid.Parse("44444444-4444-4444-8444-444444444444");

    private static readonly ConcurrentDictionary<string, (int Fails, int Tries, DateTimeOffset Since, DateTimeOffset Blocked, DateTimeOffset Clock)> PinGuard = new();


    private static readonly Dictionary<string, (int Count, DateTimeOffset Until)> PinRefusals = new();

    private static readonly Guid OpeningProductId = StableId("produit|solde-initial-fournisseur");

    private static readonly Guid PlannedStampId = new("5D000000-0000-4000-8000-0000000071B0");

    private static readonly Regex KioskDiscRx = new("^Formule borne n° (\\d{1,8})$");
    private static readonly Guid SingleId = new("5D000000-0000-4000-8000-000000000001");

    private static readonly (string Code, double Taux, double Lot)[] PtAcc =
        [("ROU", 650d, 40d), ("PIN", 280d, 60d), ("BAN", 240d, 25d), ("BAH", 420d, 30d), ("END", 480d, 45d)];

    private static readonly string[] AlSpecies = ["agneau", "veau", "boeuf"];

    private static readonly string[] ChequeStatus =
        ["attente", "portefeuille", "remis", "encaisse", "impaye", "emis", "debite", "annule"];

    /// <summary>Les tables de la prévision de trésorerie. / جداول تنبؤات الخزينة.</summary>
    private static readonly string[] ForecastTables =
        ["cash_forecast_items", "expenses", "hr_contracts", "customer_schedules", "supplier_invoices",
         "supplier_credits", "purchase_orders"];
    private static readonly string[] PendPaths =
        ["/api/customer-payment-batches", "/api/supplier-payments", "/api/customer-payments/reverse",
         "/api/customer-payments/reject-cheque", "/api/customer-payments/represent-cheque",
         "/api/treasury/transfers", "/api/treasury/operations"];

    /// <summary>Les gabarits d'étiquettes officiels. / قوالب الملصقات الرسمية.</summary>
    private static readonly string[] EtiqTpl =
        ["rayon", "produit", "lot", "carton", "palette", "qr", "imei"];

    /// <summary>Les supports d'impression. / دعائم الطباعة.</summary>
    private static readonly string[] EtiqMedia = ["thermique", "a4"];

    private static readonly AsyncLocal<TdContext> TdCx = new();

    private static readonly Regex SaleNoRx = new("^[A-Za-z0-9][A-Za-z0-9/_-]{0,39}$");

    private static readonly string[] SaDispKinds = ["sa.claims", "sa.lots", "sa.ordo", "sa.psyOps", "sa.pending"];

    private static readonly Regex TdIdRx = new("^[A-Za-z0-9-]{1,40}$");

    private static readonly Dictionary<string, string[]> HaGridsDefault = new()
    {
        ["L"] = ["S", "M", "L", "XL", "XXL"],
        ["N"] = ["36", "38", "40", "42", "44", "46"],
    };

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private static readonly string[] SaOrgs = ["CNAS", "CASNOS", "Mutuelle"];

    private static readonly string[] GoldT = ["18", "21", "24"];

    private static readonly string[] GoldK =
        ["name", "birth", "idType", "idNo", "idDate", "city", "addr", "phone", "obj", "weight", "titre", "ppg", "pay"];

    private static readonly Dictionary<string, int> DelRank = new()
    {
        ["planifie"] = 0, ["prevu"] = 0, ["charge"] = 1, ["en_route"] = 2, ["livre"] = 3,
    };

    private static readonly string[] RsTkFig = ["total", "esp", "cb"];

    /// <summary>Les coupures en dinars. / فئات الدينار.</summary>
    private static readonly string[] RsDen = ["2000", "1000", "500", "200", "100", "50", "20", "10"];

    /// <summary>Les figures de l'état de la borne. / أشكال حالة الكشك.</summary>
    private static readonly string[] KioskSrvF =
        ["status", "pay", "note", "ticket", "disc", "discUsed", "discAt"];

    private static readonly Regex IdNoRx = new(@"^[A-Za-z0-9]{6,18}$");
    private static readonly Regex OrdoRef = new(@"^Ordonnancier n° (\d+)$");

    /// <summary>Fait avancer un ordre de fabrication d'une étape. / تقديم أمر التصنيع خطوة.</summary>
    public Task<WorkOrder> WorkOrderStepAsync(Scope scope, Guid commandId, WorkOrderStepAction request,
        CancellationToken ct = default)
    {
        // The permission check, idempotency on commandId and the event name are all handled by
        // ExecuteAsync. The body returns the result together with the id to record.
        return ExecuteAsync<WorkOrder>(scope, Permission.Production, commandId, "workshop.order.step", request, async (IUnitOfWork tx) =>
        {
            RequireWorkshop(await tx.WorkshopReadyAsync(ct));
            WorkOrder order = await tx.WorkOrderAsync(request.Id, true, ct)
                ?? throw new RuleException("WORK_ORDER_NOT_FOUND", "Ordre de fabrication introuvable. / أمر التصنيع غير موجود.", 404);
            DateTimeOffset at = _timeProvider.GetUtcNow();
            WorkOrder next = WorkshopRules.Step(order, request, at, await WhoAsync(tx, scope, ct));
            // Same versioned write as for completion: a step built from a stale order cannot
            // overwrite a newer one.
            await tx.UpdateWorkOrderAsync(next, order.Version, ct);
            return (next, next.Id);
        }, ct);
    }

    /// <summary>Clôt un ordre : consomme les matières et entre la production bonne en stock.
    /// / إغلاق الأمر: استهلاك المواد وإدخال الإنتاج الجيد إلى المخزون.</summary>
    public Task<WorkOrder> CompleteWorkOrderAsync(Scope scope, Guid commandId, CompleteWorkOrder request,
        CancellationToken ct = default)
    {
        return ExecuteAsync<WorkOrder>(scope, Permission.Production, commandId, "workshop.order.completed", request, async (IUnitOfWork tx) =>
        {
            RequireWorkshop(await tx.WorkshopReadyAsync(ct));
            WorkOrder order = await tx.WorkOrderAsync(request.Id, true, ct)
                ?? throw new RuleException("WORK_ORDER_NOT_FOUND", "Ordre de fabrication introuvable. / أمر التصنيع غير موجود.", 404);

            Dictionary<Guid, Product> products = new();
            // Products are loaded with update intent in ascending id order, the material ids plus
            // the finished product, each only once. Every order therefore locks the same rows in
            // the same sequence, so two completions that share materials cannot lock each other in
            // opposite order.
            foreach (Guid productId in order.Materials.Select(m => m.ProductId).Append(order.ProductId).Distinct().Order())
            {
                products[productId] = await tx.ProductAsync(productId, true, ct)
                    ?? throw new RuleException("ARTICLE_NOT_FOUND", "Un article de l’ordre est introuvable. / إحدى مواد الأمر غير موجودة.", 404);
            }
            // An order is refused if any of its articles has stopped tracking stock since it was
            // planned. Booking movements for an untracked article would leave a stock balance that
            // nothing else maintains.
            if (products.Values.Any(p => !p.TrackStock))
            {
                throw new RuleException("PRODUCTION_SERVICE", "Un article de l’ordre n’est plus un article stocké. / إحدى مواد الأمر لم تعد مادة مخزنة.", 409);
            }

            DateTimeOffset at = _timeProvider.GetUtcNow();
            WorkOrder done = WorkshopRules.Complete(order, request, products, at, await WhoAsync(tx, scope, ct));

            // Every material is checked before any movement is written, so one short material
            // rejects the whole completion and nothing is booked. Materials with no consumption
            // (null or zero) are skipped and never block.
            foreach (WorkOrderMaterial material in done.Materials.Where(m => m.ConsumedMilli > 0))
            {
                long onHand = (await tx.StockBalanceAsync(material.ProductId, ct)).QuantityMilli;
                // The comparison uses milli-units on both sides. With 2.5 units on hand (2500) and
                // 3 units to consume (3000), the order is refused with 409.
                if (onHand < material.ConsumedMilli)
                {
                    throw new RuleException("INSUFFICIENT_STOCK",
                        $"Stock insuffisant pour « {material.Reference} » : {onHand / 1000m:0.###} en stock, {material.ConsumedMilli / 1000m:0.###} à consommer. Enregistrez d’abord la réception des matières. / المخزون غير كاف لـ « {material.Reference} »: {onHand / 1000m:0.###} في المخزون، {material.ConsumedMilli / 1000m:0.###} للاستهلاك. سجّل أولا استلام المواد الأولية.",
                        409);
                }
            }

            // Consumption is booked as a negative quantity and output as a positive one. The
            // `!.Value` is reached only after the `> 0` filter, which is false for null, so it
            // never throws.
            IEnumerable<(Guid ProductId, long QuantityMilli, string Kind)> consumption = done.Materials
                .Where(m => m.ConsumedMilli > 0)
                .Select(m => (m.ProductId, -m.ConsumedMilli!.Value, "ProductionConsumption"));
            // When the good quantity is null or zero, no output movement is written and the order
            // only consumes.
            IEnumerable<(Guid ProductId, long QuantityMilli, string Kind)> output = done.GoodMilli > 0
                ? [(order.ProductId, done.GoodMilli!.Value, "ProductionOutput")]
                : [];
            (Guid ProductId, long QuantityMilli, string Kind)[] moves =
                consumption.Concat(output).OrderBy(x => x.ProductId).ToArray();

            foreach ((Guid ProductId, long QuantityMilli, string Kind) move in moves)
            {
                await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), move.ProductId, order.Id, move.Kind,
                    move.QuantityMilli, at, null), ct);
            }
            // The order is saved against the version read at the start, after the stock movements,
            // inside the same unit of work. A concurrent change to the order makes this update
            // fail instead of letting it overwrite the other change.
            await tx.UpdateWorkOrderAsync(done, order.Version, ct);
            return (done, done.Id);
        }, ct);
    }

    /// <summary>Annule un ordre de fabrication. / إلغاء أمر التصنيع.</summary>
    public Task<WorkOrder> CancelWorkOrderAsync(Scope scope, Guid commandId, CancelWorkOrder request,
        CancellationToken ct = default)
    {
        return ExecuteAsync<WorkOrder>(scope, Permission.Production, commandId, "workshop.order.cancelled", request, async (IUnitOfWork tx) =>
        {
            RequireWorkshop(await tx.WorkshopReadyAsync(ct));
            WorkOrder order = await tx.WorkOrderAsync(request.Id, true, ct)
                ?? throw new RuleException("WORK_ORDER_NOT_FOUND", "Ordre de fabrication introuvable. / أمر التصنيع غير موجود.", 404);
            DateTimeOffset at = _timeProvider.GetUtcNow();
            WorkOrder cancelled = WorkshopRules.Cancel(order, request, at, await WhoAsync(tx, scope, ct));
            // Cancellation writes no stock movement; it only changes the order through its
            // versioned update.
            await tx.UpdateWorkOrderAsync(cancelled, order.Version, ct);
            return (cancelled, cancelled.Id);
        }, ct);
    }

    private static string statutCol(Guid id, ref StatusBalances r)
    {
        string status = CollectionExtensions.GetValueOrDefault(r.status, id, "utilise");
        // An id with no balance counts as zero. Once the balance is zero or less, a recorded
        // "ouvert" is reported as "utilise" and any other recorded status is kept. A positive
        // balance always gives "ouvert", whatever status is recorded.
        if (CollectionExtensions.GetValueOrDefault(r.balances, id) <= 0)
        {
            return status == "ouvert" ? "utilise" : status;
        }
        return "ouvert";
    }

    private static string ReferenceBrand(string reference, ref BrandSource c)
    {
        string text = reference.ToUpperInvariant();
        string brand2;
        if (text.StartsWith("VA"))
        {
            brand2 = "Valeo";
        }
        else if (text.StartsWith("BO"))
        {
            brand2 = "Bosch";
        }
        else if (text.StartsWith("PUR"))
        {
            brand2 = "Purflux";
        }
        else
        {
            // When the reference matches none of the known prefixes, the brand comes from the
            // first parenthesised part of the supplier name, up to any '/'. "X (Abc / Def)" gives
            // "Abc". With no parentheses, the whole name is returned.
            Match match = Regex.Match(c.sup.Name, "\\(([^)]+)\\)");
            if (match == null || !match.Success)
            {
                return c.sup.Name;
            }
            return match.Groups[1].Value.Split('/')[0].Trim();
        }
        return brand2;
    }

    internal static string stripRef(string r)
    {
        // Removes a leading two- or three-letter prefix and one optional '-' or space. "VA-1234"
        // gives "1234". A reference with no such prefix is returned unchanged.
        return Regex.Replace(r, "^[A-Za-z]{2,3}[- ]?", "");
    }

    internal static string pieceCat(string n)
    {
        // The tests run in order and the first match wins, so a name that contains both "filtre"
        // and "frein" is filed under Filtration. Anything unmatched falls back to Moteur.
        if (Regex.IsMatch(n, "filtre", RegexOptions.IgnoreCase))
        {
            return "Filtration";
        }
        if (Regex.IsMatch(n, "plaquette|disque|frein", RegexOptions.IgnoreCase))
        {
            return "Freinage";
        }
        if (Regex.IsMatch(n, "altern|démarr|batter", RegexOptions.IgnoreCase))
        {
            return "Électricité";
        }
        return "Moteur";
    }

    private bool planDue(PriceChange p)
    {
        return p.Status == "planifie" && p.EffectiveDate <= Today();
    }

    private static Guid? mappingAccount(DateOnly day, ref ChequeMappings s)
    {
        // Picks the most recent cheque mapping already in force on the given day. It returns null
        // when every mapping starts after that day.
        return (from m in s.mappings
                where m.Method == "Cheque" && m.EffectiveFrom <= day
                orderby m.EffectiveFrom descending
                select (Guid?)m.AccountId).FirstOrDefault();
    }

    private static void noteBandeau(string fr, string ar, IEnumerable<string> missing,
        IEnumerable<string> format, ref NoteList s)
    {
        // Only missing identifiers accepted by IdentifierMention are reported, and each is listed
        // once. A note is added only when its list is non-empty.
        string[] miss = missing.Where(IdentifierMention).Distinct().ToArray();
        string[] shape = format.Distinct().ToArray();
        if (miss.Length > 0)
        {
            s.notes.Add($"{fr} : identifiants facultatifs non renseignés : {string.Join(", ", miss)}. Document créé. / {ar}: معرفات اختيارية غير مسجلة: {string.Join("، ", miss)}. تم إنشاء الوثيقة.");
        }
        if (shape.Length > 0)
        {
            s.notes.Add($"{fr} : format des identifiants à vérifier : {string.Join(", ", shape)}. Document créé. / {ar}: تحقق من صيغة المعرفات: {string.Join("، ", shape)}. تم إنشاء الوثيقة.");
        }
    }

    internal static bool depotOn(FabOrder o)
    {
        // A deposit is due only while its mode is not "none" and the amount paid is still below
        // the required amount.
        return o.Deposit.Mode != "none" && o.PaidMinor < FabricationRules.Required(o);
    }

    /// <summary>La chaîne d'une propriété — vide si elle est absente ou `null` explicite (un `null`
    /// JSON d'un champ optionnel est un « non renseigné », pas le littéral « null »). / سلسلة خاصية — فارغة إذا كانت غائبة أو null صريحة.</summary>
    internal static string jStr(JsonElement j, string key)
    {
        // Non-string values are returned as raw JSON text, so a number 12 gives "12" and an object
        // gives its JSON text. Null or absent gives "".
        return j.TryGetProperty(key, out JsonElement v) && v.ValueKind != JsonValueKind.Null
            ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.GetRawText()).Trim()
            : "";
    }

    /// <summary>Un nombre saisi : le nombre JSON natif, ou une chaîne décimale — jamais de `double`.
    /// / رقم مدخل: رقم JSON أصيل أو سلسلة عشرية — لا double أبدا.</summary>
    internal static decimal jNum(JsonElement j, string key)
    {
        // An absent key, a non-numeric string or any other kind gives 0. The caller therefore
        // cannot tell zero from missing. Strings are parsed with the invariant culture, so "1.5"
        // is accepted and "1,5" is not.
        if (!j.TryGetProperty(key, out JsonElement v))
        {
            return 0m;
        }
        if (v.ValueKind != JsonValueKind.Number)
        {
            return v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString(),
                NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d) ? d : 0m;
        }
        // GetDecimal throws when the number does not fit a decimal.
        return v.GetDecimal();
    }

    /// <summary>Une `DateOnly` ISO en horodatage à midi, heure d'Alger. / `DateOnly` ISO إلى طابع زمني في الظهر بتوقيت الجزائر.</summary>
    internal static DateTimeOffset? jDay(string s)
    {
        // Only the first ten characters are parsed, so "2024-03-05T18:00Z" keeps its date and
        // drops the time. The result is noon at the Algiers offset from CashDayRules.
        return DateOnly.TryParse(s.Length >= 10 ? s[..10] : s, CultureInfo.InvariantCulture, out DateOnly d)
            ? new DateTimeOffset(d.ToDateTime(new TimeOnly(12, 0)), CashDayRules.Algiers)
            : null;
    }

    /// <summary>La chaîne tronquée à `max` caractères. / السلسلة مقصوصة إلى `max` حرفا.</summary>
    internal static string headTake(string s, int max)
    {
        return s.Length <= max ? s : s[..max];
    }

    internal static void AssertMutableFamily(string label)
    {
        if (FamilyRules.IsSystem(label))
        {
            throw new RuleException("FAMILY_RESERVED", $"« {label} » est une famille tenue par Evsaria (consignes, lignes libres, fabrication sur commande) : elle ne se renomme, ne se fusionne ni ne se supprime. / « {label} » عائلة يسيرها Evsaria (الرهون، الأسطر الحرة، التصنيع حسب الطلب): لا يمكن إعادة تسميتها ولا دمجها ولا حذفها.", 409);
        }
    }

    /// <summary>Le pas exact d'une quantité en milli-unités (1,5 = 1500) : un nombre entier d'unités,
    /// ≥ 0 et au plus un million d'unités. / الخطوة الدقيقة لكمية بالمللي-وحدة (1.5 = 1500): عدد صحيح من الوحدات، ≥ 0 وبحد أقصى مليون وحدة.</summary>
    internal static bool UnitPitch(long n)
    {
        // For example 1500 (1.5 units) is refused and 2000 is accepted. The upper bound of
        // 1,000,000,000 milli-units is one million units.
        return n >= 0 && n <= Rules.MaxQuantity && n % 1_000 == 0;
    }

    private static long leg(Guid warehouse, ref TransferOriginHolder o, ref TransferProductHolder l)
    {
        // When the warehouse has its transfer reservation, the transit leg is used. Otherwise the
        // from leg applies only when the warehouse is the origin, and every other warehouse gets
        // the to leg.
        return HaTransferReserved(warehouse) ? l.s.Transit : (warehouse == o.origin.FromWarehouseId ? l.s.From : l.s.To);
    }

    /// <summary>Une `DateOnly` en horodatage (midi UTC). / `DateOnly` إلى طابع زمني (الظهر UTC).</summary>
    internal static DateTimeOffset asAt(DateOnly d)
    {
        return new DateTimeOffset(d.ToDateTime(new TimeOnly(12, 0)), TimeSpan.Zero);
    }

    /// <summary>L'état uniforme d'une garde de correction. / الحالة الموحدة لحارس تصحيح.</summary>
    private static CorrectionState guard(string code, string fr, string ar, ref CorrectionGuardContext t)
    {
        return new CorrectionState(false, code, $"{fr} / {ar}", t.manager, true, null, true, null, t.day, t.day, t.done,
            Array.Empty<Guid>());
    }

    private static bool turnedOff(string k, ref OptionsChange s)
    {
        return s.current.Enabled.Contains(k) && !s.next.Enabled.Contains(k);
    }

    private static string serial(ref SerialCounter s)
    {
        string res;
        // Increments the counter until the candidate is not already used, then records it so the
        // next call cannot return it. The counter is padded to at least five digits: prefix "F"
        // with 42 gives "F00042".
        do
        {
            res = s.prefix + s.next++.ToString("00000");
        } while (s.used.Contains(res));
        s.used.Add(res);
        return res;
    }

    /// <summary>Le montant en dinars, au format d'affichage français (espace fine insécable + DA). / المبلغ بالدينار، بالتنسيق الفرنسي للعرض (مسافة ثخينة غير قابلة للكسر + DA).</summary>
    internal static string MoneyDzd(long m)
    {
        // The amount is stored in hundredths. 123456 gives "1 234,56 DA" and 100000 gives "1 000
        // DA", because "##" drops zero decimals.
        return $"{((decimal)m / 100m).ToString("#,0.##", CultureInfo.GetCultureInfo("fr-FR"))} DA";
    }

    /// <summary>Le bandeau du solde initial (FR/AR). / شريط الرصيد الافتتاحي (فرنسي/عربي).</summary>
    internal static string openingBandau(long m)
    {
        return $" Solde initial : {MoneyDzd(m)}. / الرصيد الافتتاحي: {MoneyDzd(m)}.";
    }
}
