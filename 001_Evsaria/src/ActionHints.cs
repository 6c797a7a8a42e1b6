/*
 * Turns an error code and its details object into a list of links, in French and Arabic, to the
 * screen where the block can be repaired. For first builds the unchecked list through Raw. Raw
 * answers refusal codes with a "who can do it" hint. For other codes it takes the link from a
 * fixed code table, and for some codes it narrows that link with an id that Prop reads from the
 * details. When an account scope is given, Guard runs each link through Need to find the
 * permission or manager role its route requires, and replaces a link the account would be refused
 * with a hint that has no link. Rights supplies the labels those hints use to name a right.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Evsaria.Core;

/// <summary>
/// Where to go to repair the block. The "why" lives in the message; this only answers the next
/// question — "where do I do it?" A code not listed here simply has no link.
/// </summary>
public sealed record ActionHint(string Label, string LabelAr, string? Hash = null, string? Info = null, string? InfoAr = null);

/// <summary>
/// Both tables below are private and only read through TryGetValue, so their contents fix every
/// possible output.
/// </summary>
public static class ActionHints
{
    /// <summary>To read one field out of the details object whatever its shape.</summary>
    private static string? Prop(object? details, string name)
    {
        // Null details give null without any serialization.
        if (details is null) return null;
        try
        {
            // Details are round-tripped through JSON with the Wire.Json options, so any shape is
            // read the same way; a field is found only under the name those options write, such as
            // "productId".
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(details, Wire.Json));
            // A string value comes back unquoted; any other kind comes back as its JSON text, so a
            // numeric id 42 yields "42".
            if (doc.RootElement.TryGetProperty(name, out var p))
                return p.ValueKind == JsonValueKind.String ? p.GetString() : p.ToString();
            // Several at once: take the single one when there is only one problem line.
            if (name == "productId" && doc.RootElement.TryGetProperty("shortages", out var sh)
                && sh.ValueKind == JsonValueKind.Array && sh.GetArrayLength() == 1
                && sh[0].TryGetProperty("productId", out var pid))
                return pid.GetString();
        }
        catch { }
        // Reached when the field is absent, or when anything above throws; errors are swallowed.
        // TryGetProperty throws on a root that is not an object, and GetString throws on a
        // non-string productId inside shortages.
        return null;
    }

    /// <summary>
    /// What an account needs to open the page a link leads to: a permission, or being the manager.
    /// <see cref="Guard"/> uses it to keep a link off an account that would be refused there.
    /// </summary>
    private static (Permission?, bool manager) Need(string hash)
    {
        // Only the part before '?' counts, so "#stocks?art=12" is judged as "#stocks".
        var route = hash.Split('?')[0];
        // The exact settings pages are tested before the "#parametres" prefix; if the order were
        // reversed, these pages would become manager-only.
        if (route == "#parametres/stock") return (Permission.ManageStock, false);
        if (route == "#parametres/prix") return (Permission.ApplyDiscount, false);
        if (route == "#parametres/fiscalite") return (Permission.ManageFiscal, false);
        // Every other settings page, such as "#parametres/licence", needs the manager role and has
        // no permission that opens it.
        if (route.StartsWith("#parametres")) return (null, true);
        if (route.StartsWith("#stocks")) return (Permission.ManageStock, false);
        // "#fiscalite/controles" needs ManageTreasury, while "#parametres/fiscalite" needs
        // ManageFiscal.
        if (route.StartsWith("#fiscalite")) return (Permission.ManageTreasury, false);
        // Routes such as "#tiers", "#ventes" or "#catalogue/articles" are open to any account.
        return (null, false);
    }

    private static ActionHint Guard(ActionHint h, Scope who)
    {
        // A hint without a Hash has no page to refuse, so it passes through unchanged.
        if (who is null || h.Hash is not { } hash) return h;
        var (need, manager) = Need(hash);
        // A manager route admits only Role.Manager, whatever permissions the account holds. A
        // permission route admits an account for which Can is true. A route with neither admits
        // everyone.
        bool fine = manager ? who.Role == Role.Manager : need is not { } p || who.Can(p);
        if (fine) return h;
        // The right is looked up by the enum's name: Permission.ManageStock becomes "ManageStock",
        // which gives ("Stock", "المخزون"). A manager-only route has no permission, so the shorter
        // wording is used.
        var right = need is { } q && Rights.TryGetValue(q.ToString(), out var n) ? n : ((string Label, string Ar)?)null;
        // The replacement carries no Hash; For's filter keeps only the first of these.
        return new(
            Label: "Qui peut le faire ?",
            LabelAr: "من يمكنه القيام بذلك؟",
            Info: right is { } r
                ? $"Cela se règle dans « {h.Label} » : seul le responsable, ou un compte qui a le droit « {r.Label} », peut l’ouvrir. Demandez-lui."
                : $"Cela se règle dans « {h.Label} » : seul le responsable peut l’ouvrir. Demandez-lui.",
            InfoAr: right is { } s
                ? $"يضبط ذلك في « {h.LabelAr} » : المسؤول وحده، أو حساب له صلاحية « {s.Ar} »، يمكنه فتحه. اطلب منه."
                : $"يضبط ذلك في « {h.LabelAr} » : المسؤول وحده يمكنه فتحه. اطلب منه.");
    }

    /// <summary>
    /// The block's code, its details, and the screens that fix it, in both languages. Given the
    /// <paramref name="who"/>, the links that would lead to a refusal say instead who can do it
    /// (<see cref="Guard"/>).
    /// </summary>
    public static IReadOnlyList<ActionHint>? For(string? code, object? details, Scope? who = null)
    {
        // Without a scope, the raw list is returned unguarded, including links the account may be
        // refused.
        var raw = Raw(code, details);
        if (raw is null || who is null) return raw;
        // Guard keeps the order of the list. The filter below keeps every hint that has a link and
        // only the first hint without one. For example, [refused stock settings, item stock link]
        // stays as two entries, but two refused links collapse into one.
        var guarded = raw.Select(h => Guard(h, who)).ToList();
        // Several refused links all say the same thing: keep it once.
        return guarded.Where((h, i) => h.Hash is not null || guarded.FindIndex(x => x.Hash is null) == i).ToArray();
    }

    /// <summary>
    /// Returns null for a code with no entry; otherwise one or two hints.
    /// </summary>
    private static IReadOnlyList<ActionHint>? Raw(string? code, object? details)
    {
        // The request was refused for lack of a right: the hint says who can do it.
        if (code is "FORBIDDEN" or "CREDIT_LIMIT_MANAGER" or "PRICE_FORBIDDEN" or "DISCOUNT_FORBIDDEN" or "Z_MANAGER_ONLY")
        {
            // It names the right when the table knows it; otherwise it falls back to the general wording.
            var name = Prop(details, "permission");
            // The right's name comes from the details' "permission" field, such as
            // "ApplyDiscount". An unknown or missing name gives the general wording.
            var right = name is not null && Rights.TryGetValue(name, out var r) ? r : ((string Label, string Ar)?)null;
            return [new ActionHint(
                Label: "Qui peut le faire ?",
                LabelAr: "من يمكنه القيام بذلك؟",
                Info: right is { } x
                    ? $"Seul le responsable, ou un compte à qui il a donné le droit « {x.Label} » (Réglages › Utilisateurs et droits), peut faire cette opération. Demandez-lui de la faire, ou de vous donner ce droit."
                    : "Seul le responsable (ou un compte à qui il a donné ce droit dans Réglages › Utilisateurs et droits) peut faire cette opération. Demandez-lui de la faire, ou de vous donner ce droit.",
                InfoAr: right is { } y
                    ? $"المسؤول وحده، أو حساب منحه صلاحية « {y.Ar} » (الإعدادات › المستخدمون والصلاحيات)، يمكنه القيام بهذه العملية. اطلب منه القيام بها أو منحك هذه الصلاحية."
                    : "المسؤول وحده (أو حساب منحه هذه الصلاحية) يمكنه القيام بهذه العملية.")];
        }
        // A null code looks up "", which has no entry, so null is returned. The table is checked
        // before the special cases, so a special-cased code with no entry here yields nothing.
        if (!Map.TryGetValue(code ?? "", out var h)) return null;
        var extra = new List<ActionHint>();
        // With a product, STOCK_INSUFFICIENT gives two links, the item's stock first and the stock
        // settings second. For productId 42 that is ["#stocks?art=42", "#parametres/stock"].
        if (code == "STOCK_INSUFFICIENT" && Prop(details, "productId") is { } pid)
            extra.Add(new ActionHint("Voir le stock de l’article", "عرض مخزون المادة", "#stocks?art=" + pid));
        // Keeps the table labels and narrows only the Hash to the item. Without a productId, the
        // generic articles link is used further down.
        if (code == "REGULATED_PRICE" && Prop(details, "productId") is { } rp)
            return new[] { h with { Hash = "#catalogue/articles?sel=" + rp } };
        // The `is` pattern groups first, so each of these five codes narrows only when a
        // customerId is present; otherwise the generic "#tiers" entry is returned.
        if (code is "CREDIT_LIMIT" or "CUSTOMER_ARCHIVED" or "CB-05" or "MENTIONS_CUSTOMER" or "RECAP_AUTH_REQUIRED" && Prop(details, "customerId") is { } cid)
            return new[] { h with { Hash = "#tiers?id=" + cid } };
        // With an orderId, the fiscal-regime entry is replaced by the order itself: orderId 7
        // gives "#ventes?doc=O:7". Without one, the "#parametres/fiscalite" entry applies.
        if (code == "CB-01" && Prop(details, "orderId") is { } oid)
            return new[] { new ActionHint("Ouvrir la commande", "فتح الطلبية", "#ventes?doc=O:" + oid) };
        // Narrows to the item just as REGULATED_PRICE does.
        if (code == "CB-06" && Prop(details, "productId") is { } ap)
            return new[] { h with { Hash = "#catalogue/articles?sel=" + ap } };
        // Returns the same link as its table entry, whatever the details hold.
        if (code == "FISCAL_LEGAL_FORM")
            return new[] { new ActionHint("Aller à la fiche entreprise", "الذهاب إلى بطاقة المؤسسة", "#parametres/entreprise") };
        // The table entry goes last, after any item-specific link added above.
        extra.Add(h);
        return extra;
    }

    /// <summary>
    /// Maps a code to its default hint. When a scope is given, each Hash here is passed to Need:
    /// "#parametres/licence" is manager-only, "#stocks" needs ManageStock, and "#tiers" is open to
    /// all.
    /// </summary>
    private static readonly Dictionary<string, ActionHint> Map = new()
    {
        ["CASH_SESSION_REQUIRED"] = new("Ouvrir ma caisse", "فتح صندوقي", "#comptoir/sessions"),
        ["CASH_SESSION_NOT_FOUND"] = new("Ouvrir ma caisse", "فتح صندوقي", "#comptoir/sessions"),
        ["DAY_CLOSED"] = new("Voir le point de caisse", "عرض نقطة الصندوق", "#comptoir/point"),
        ["LICENCE_REQUIRED"] = new("Voir la licence", "عرض الرخصة", "#parametres/licence"),
        ["LICENCE_EXPIRED"] = new("Voir la licence", "عرض الرخصة", "#parametres/licence"),
        ["LICENCE_POSTES"] = new("Voir les postes de la licence", "عرض أجهزة الرخصة", "#parametres/licence"),
        ["LICENCE_ENDED"] = new("Voir la licence", "عرض الرخصة", "#parametres/licence"),
        ["LICENCE_MODULE"] = new("Voir la licence", "عرض الرخصة", "#parametres/licence"),
        ["MODULE_DEPENDENCY"] = new("Activité et fonctionnalités", "النشاط والوظائف", "#parametres/fonctions"),
        ["FEATURE_DEPENDENCY"] = new("Activité et fonctionnalités", "النشاط والوظائف", "#parametres/fonctions"),
        ["CUSTOMER_REQUIRED"] = new("Choisir ou créer le client", "اختيار أو إنشاء الزبون", "#tiers"),
        ["CUSTOMER_ACCOUNT_REQUIRED"] = new("Choisir ou créer le client", "اختيار أو إنشاء الزبون", "#tiers"),
        ["CUSTOMER_ARCHIVED"] = new("Voir la fiche client", "عرض بطاقة الزبون", "#tiers"),
        ["SUPPLIER_INACTIVE"] = new("Voir la fiche fournisseur", "عرض بطاقة المورد", "#tiers"),
        ["CREDIT_LIMIT"] = new("Voir la fiche client (plafond)", "عرض بطاقة الزبون (السقف)", "#tiers"),
        ["STOCK_INSUFFICIENT"] = new("Réglages du stock", "إعدادات المخزون", "#parametres/stock"),
        ["INSUFFICIENT_STOCK"] = new("Voir le stock", "عرض المخزون", "#stocks"),
        ["REGULATED_PRICE"] = new("Voir la fiche article", "عرض بطاقة المادة", "#catalogue/articles"),
        ["ARTICLE_ARCHIVED"] = new("Voir les articles", "عرض المواد", "#catalogue/articles"),
        ["NUMBERING_EXHAUSTED"] = new("Numérotation des documents", "ترقيم الوثائق", "#parametres/numerotation"),
        ["MAIL_NOT_CONFIGURED"] = new("Régler l’e-mail d’envoi", "ضبط بريد الإرسال", "#parametres/courriel"),
        ["BACKUP_LOW_DISK"] = new("Voir les sauvegardes", "عرض النسخ الاحتياطية", "#parametres/sauvegardes"),
        ["WAREHOUSE_NOT_EMPTY"] = new("Transferts entre dépôts", "التحويل بين المستودعات", "#stocks/transfert"),
        ["WAREHOUSE_STOCKTAKE_OPEN"] = new("Voir l’inventaire en cours", "عرض الجرد الجاري", "#stocks/inventaire"),
        ["STOCKTAKE_OPEN"] = new("Voir l’inventaire en cours", "عرض الجرد الجاري", "#stocks/inventaire"),
        ["LOYALTY_OFF"] = new("Caisse et balance (fidélité)", "الصندوق والميزان (الوفاء)", "#parametres/balance"),
        ["SCALE_DISABLED"] = new("Caisse et balance", "الصندوق والميزان", "#parametres/balance"),
        ["PRICING_CHANGED"] = new("Prix et TVA de la caisse", "الأسعار والرسم في الصندوق", "#parametres/prix"),
        ["CB-05"] = new("Aller à la fiche client", "الذهاب إلى بطاقة الزبون", "#tiers"),
        ["CB-06"] = new("Voir la fiche article", "عرض بطاقة المادة", "#catalogue/articles"),
        ["CB-01"] = new("Régime fiscal", "النظام الجبائي", "#parametres/fiscalite"),
        ["FISCAL_NOVAT_PRICING"] = new("Régime fiscal", "النظام الجبائي", "#parametres/fiscalite"),
        ["FISCAL_VAT_PRICING"] = new("Régime fiscal", "النظام الجبائي", "#parametres/fiscalite"),
        ["FISCAL_CONFIRM_IRREVERSIBLE"] = new("Régime fiscal", "النظام الجبائي", "#parametres/fiscalite"),
        ["FISCAL_LEGAL_FORM"] = new("Aller à la fiche entreprise", "الذهاب إلى بطاقة المؤسسة", "#parametres/entreprise"),
        ["FISCAL_PARAM_RIGHT"] = new("Fiscalité", "الجباية", "#parametres/fiscalite"),
        ["MENTIONS_SELLER"] = new("Aller à la fiche entreprise", "الذهاب إلى بطاقة المؤسسة", "#parametres/entreprise"),
        ["MENTIONS_CUSTOMER"] = new("Aller à la fiche client", "الذهاب إلى بطاقة الزبون", "#tiers"),
        ["RECAP_AUTH_REQUIRED"] = new("Aller à la fiche client", "الذهاب إلى بطاقة الزبون", "#tiers"),
        ["NUMBER_SKIP_REASON"] = new("Numérotation des documents", "ترقيم الوثائق", "#parametres/numerotation"),
        ["CB-09"] = new("Voir les contrôles fiscaux", "عرض المراقبات الجبائية", "#fiscalite/controles"),
        ["TICKET_ALREADY_INVOICED"] = new("Voir les factures de tickets", "عرض فواتير التذاكر", "#ventes"),
    };

    /// <summary>What each right is called, in French and Arabic, for the hint that tells a refused
    /// account whom to ask. A right with no entry here is still offered as a door; only the label
    /// around it goes.</summary>
    private static readonly Dictionary<string, (string Label, string Ar)> Rights = new()
    {
        ["ManageCatalog"] = ("Catalogue", "الكتالوج"),
        ["ManageStock"] = ("Stock", "المخزون"),
        ["ManagePurchases"] = ("Achats", "المشتريات"),
        ["ManageCustomers"] = ("Clients", "الزبائن"),
        ["CollectReceivables"] = ("Encaisser les créances", "تحصيل الديون"),
        ["ManageQuotes"] = ("Devis", "عروض الأسعار"),
        ["ManageCustomerOrders"] = ("Commandes clients et factures", "طلبيات الزبائن والفواتير"),
        ["ApplyDiscount"] = ("Remises et prix libres", "التخفيضات والأسعار الحرة"),
        ["ManageStaff"] = ("Personnel", "المستخدمون"),
        ["ManageTreasury"] = ("Trésorerie", "الخزينة"),
        ["CancelSale"] = ("Annuler une vente", "إلغاء بيع"),
        ["ReadCosts"] = ("Voir les coûts d’achat", "رؤية تكاليف الشراء"),
        ["Diagnostics"] = ("Diagnostic", "التشخيص"),
        ["ManageFiscal"] = ("Fiscalité", "الجباية"),
        ["PayWorkers"] = ("Payer les ouvrières", "دفع أجور العاملات"),
    };
}
