/*
 * Works out where a browser should be sent when it loads a retired ".html" page: an address in the
 * "/gestion/#..." shell or the "/pos/" screen, or null for no redirect. Target first filters the
 * request. It must be a GET for a path ending in ".html", not under "/fiche-", and a top-level
 * document load. That load is judged by Sec-Fetch-Dest, or by Accept and X-Requested-With when
 * that header is absent. Bo.html is then resolved from its "e" query code through Bo, then Metier,
 * then a fallback. Any other path goes through Pages, and Carry appends chosen query values after
 * the fragment.
 */
using Microsoft.AspNetCore.Http;

internal static class OldPages
{
    /// <summary>
    /// Anciennes pages ".html" et l'ecran du shell qui les remplace.
    /// </summary>
    private static readonly Dictionary<string, string> Pages = new(StringComparer.OrdinalIgnoreCase)
    {
        // Pilotage et rapports
        ["/dashboard.html"] = "/gestion/#pilotage",
        ["/reports.html"] = "/gestion/#rapports/marge",
        ["/statistics.html"] = "/gestion/#rapports/regl",

        // Catalogue
        ["/products.html"] = "/gestion/#catalogue/articles",
        ["/catalogue-gros.html"] = "/gestion/#catalogue/gros",
        ["/catalogue-complet.html"] = "/gestion/#catalogue/articles",
        ["/pos/catalogue.html"] = "/gestion/#catalogue/articles",
        ["/classification.html"] = "/gestion/#catalogue/articles",
        ["/tariffs.html"] = "/gestion/#catalogue/tarifs",
        ["/customer-tariff.html"] = "/gestion/#catalogue/tarifs",
        ["/variantes.html"] = "/gestion/#catalogue/variantes",
        ["/series.html"] = "/gestion/#catalogue/series",

        // Achats et ventes
        ["/vente.html"] = "/gestion/#ventes",
        ["/documents-vente.html"] = "/gestion/#ventes",
        ["/sales.html"] = "/gestion/#ventes",
        ["/documents.html"] = "/gestion/#ventes",
        ["/achat.html"] = "/gestion/#achats",
        ["/documents-achat.html"] = "/gestion/#achats",
        ["/purchase-requests.html"] = "/gestion/#achats",
        ["/reorder.html"] = "/gestion/#achats",
        ["/pos/achats.html"] = "/gestion/#achats",

        // Tiers et suivis
        ["/partners.html"] = "/gestion/#tiers",
        ["/pos/clients.html"] = "/gestion/#tiers",
        ["/statements.html"] = "/gestion/#tiers",
        ["/receivables.html"] = "/gestion/#tiers",

        // Stocks
        ["/pos/stock.html"] = "/gestion/#stocks",
        ["/inventaire.html"] = "/gestion/#stocks/inventaire",
        ["/warehouses.html"] = "/gestion/#stocks/transfert",
        ["/lots.html"] = "/gestion/#stocks/lots",
        ["/etiquettes.html"] = "/gestion/#etiquettes",

        // Production et metier
        ["/production.html"] = "/gestion/#production",
        ["/atelier.html"] = "/gestion/#metier/atelier",
        ["/reparations.html"] = "/gestion/#metier/reparations",
        ["/prevision.html"] = "/gestion/#tresorerie/prev",

        // Comptoir et personnel
        ["/expenses.html"] = "/gestion/#comptoir/depenses",
        ["/promotions.html"] = "/gestion/#comptoir/promos",
        ["/ma-caisse.html"] = "/gestion/#comptoir/sessions",
        ["/caisse-jour.html"] = "/gestion/#comptoir/point",
        ["/hr.html"] = "/gestion/#personnel",
        ["/paie.html"] = "/gestion/#personnel/paie",

        // Reglages
        ["/settings.html"] = "/gestion/#parametres/poste",
        ["/entreprise.html"] = "/gestion/#parametres/entreprise",
        ["/users.html"] = "/gestion/#parametres/users",
        ["/fonctionnalites.html"] = "/gestion/#parametres/fonctions",
        ["/modules.html"] = "/gestion/#parametres/fonctions",
        ["/caisses.html"] = "/gestion/#parametres/caisses",
        ["/caisse-balance.html"] = "/gestion/#parametres/balance",
        ["/numerotation.html"] = "/gestion/#parametres/numerotation",
        ["/stock-settings.html"] = "/gestion/#parametres/stock",
        ["/stations.html"] = "/gestion/#parametres/postes",
        ["/telephones.html"] = "/gestion/#parametres/telephones",
        ["/acces-distant.html"] = "/gestion/#parametres/distant",
        ["/courriel.html"] = "/gestion/#parametres/courriel",
        ["/backups.html"] = "/gestion/#parametres/sauvegardes",
        ["/mises-a-jour.html"] = "/gestion/#parametres/maj",
        ["/reinitialiser.html"] = "/gestion/#parametres/reinit",

        // L'ancienne caisse devient la boutique client
        ["/caisse-superette.html"] = "/pos/",
        ["/gros.html"] = "/pos/?gros=1",
        ["/pos/ancienne.html"] = "/pos/",
    };

    /// <summary>bo.html ouvrait un module par son code court.</summary>
    private static readonly Dictionary<string, string> Bo = new(StringComparer.OrdinalIgnoreCase)
    {
        ["dash"] = "pilotage",
        ["rep"] = "rapports",
        ["cash"] = "comptoir/sessions",
        ["ret"] = "comptoir/retours",
        ["exp"] = "comptoir/depenses",
        ["sup"] = "tiers",
        ["po"] = "achats",
        ["rec"] = "achats",
        ["mov"] = "stocks",
        ["regul"] = "stocks",
        ["inv"] = "stocks/inventaire",
        ["lbl"] = "etiquettes",
        ["cli"] = "tiers",
        ["debt"] = "tiers",
        ["set"] = "parametres",
        ["users"] = "parametres/users",
        ["imp"] = "parametres/import",
        ["grilles"] = "catalogue/grilles",
        ["prix"] = "catalogue/prixmasse",
        ["promos"] = "comptoir/promos",
        ["catalogue"] = "catalogue/importcat",
        ["planning"] = "personnel/planning",
        ["commissions"] = "personnel/commissions",
        ["atelier"] = "metier/optique",
    };

    /// <summary>
    /// Ecrans metier que bo.html ouvrait par leur cle ; la cle est reprise telle quelle.
    /// </summary>
    private static readonly string[] Metier =
    [
        "frais", "tournees", "prepa", "speciales", "consignes", "rappels", "carnets", "sav",
        "livraisons", "echeances", "imei", "reassort", "transferts", "soldes", "teinteuse",
        "formules", "chantier", "carcasses", "prixjour", "tracabilite", "ordonnancier",
        "cnas", "peremption", "or", "camions", "rentree", "fabrication", "salle", "cloture",
        "ingredients", "production", "borne",
    ];

    /// <summary>
    /// <c>?type=</c> de l'ancienne page de vente, vers le code du document a creer.
    /// </summary>
    private static readonly Dictionary<string, string> SaleKinds = new(StringComparer.Ordinal)
    {
        ["Quote"] = "devis",
        ["Order"] = "commande",
        ["Delivery"] = "bl",
        ["Invoice"] = "facture",
        ["Credit"] = "avoir",
    };

    /// <summary>
    /// <para>
    /// Adresse du shell qui remplace une ancienne page ".html" chargee par le navigateur,
    /// ou null si la requete n'est pas a rediriger. Les parametres utiles de l'ancienne
    /// adresse sont reportes dans le fragment.
    /// Un fragment n'est jamais envoye au serveur, d'ou une redirection complete.
    /// </para>
    /// <para>Uniquement des GET.</para>
    /// </summary>
    public static string? Target(HttpRequest r)
    {
        // Only GET qualifies; HEAD, POST and every other method get null.
        if (!HttpMethods.IsGet(r.Method)) return null;
        // A null path value becomes an empty string, which then fails the ".html" test below.
        var path = r.Path.Value ?? "";
        // The test ignores case, so "/Dashboard.HTML" passes, and the Pages lookup also ignores
        // case.
        if (!path.EndsWith(".html", StringComparison.OrdinalIgnoreCase)) return null;

        // Les pages /fiche- ne sont pas redirigees.
        if (path.StartsWith("/fiche-", StringComparison.OrdinalIgnoreCase)) return null;

        // Seul le chargement d'un document est redirige, pas un fetch ni un iframe.
        var dest = r.Headers["Sec-Fetch-Dest"].ToString();
        // A present header with any value other than "document", such as "empty" for a fetch or
        // "iframe", returns null, so only top-level navigations are redirected.
        if (dest.Length > 0 && dest != "document") return null;

        // Sans Sec-Fetch-Dest, on se fie a l'en-tete Accept et a X-Requested-With.
        if (dest.Length == 0)
        {
            // For clients without Sec-Fetch-Dest, Accept must mention text/html and
            // X-Requested-With must be absent; the mere presence of that header, even empty,
            // blocks the redirect.
            if (!r.Headers.Accept.ToString().Contains("text/html", StringComparison.OrdinalIgnoreCase)
                || r.Headers.ContainsKey("X-Requested-With")) return null;
        }

        // Bo.html is not in Pages, and once past the checks above it is always redirected, even
        // with no "e" or an unknown one.
        if (path.Equals("/bo.html", StringComparison.OrdinalIgnoreCase))
        {
            // A missing "e" gives an empty string, which matches nothing in Bo or Metier and falls
            // through to pilotage.
            var e = r.Query["e"].ToString().Trim();
            // Bo ignores case: "?e=CASH" matches "cash" and yields "/gestion/#comptoir/sessions".
            if (Bo.TryGetValue(e, out var code)) return G + code;
            if (Array.Exists(Metier, m => string.Equals(m, e, StringComparison.OrdinalIgnoreCase)))
            {
                // The code is lowercased so that "?e=SAV" gives "/gestion/#metier/sav", the key's
                // own spelling.
                return "/gestion/#metier/" + e.ToLowerInvariant();
            }
            // An unrecognised code still redirects, to pilotage, rather than returning null.
            return "/gestion/#pilotage";
        }

        // Paths absent from Pages return null, so an unlisted ".html" file is not redirected.
        if (!Pages.TryGetValue(path, out var target)) return null;
        // Carry returns either "" or a "?..." suffix placed inside the fragment, e.g.
        // "/partners.html?id=<guid>" becomes "/gestion/#tiers?id=<guid>".
        return target + Carry(path, r.Query);
    }

    /// <summary>
    /// Prefix used only for the bo.html results; the Pages values spell the full address out.
    /// </summary>
    private const string G = "/gestion/#";

    /// <summary>
    /// Builds the fragment's query from the old query string, keeping per page only the values the
    /// shell screen understands. Ids must parse as Guids, so a malformed id is silently dropped
    /// rather than forwarded.
    /// </summary>
    private static string Carry(string path, IQueryCollection q)
    {
        // A missing key yields "". A repeated key is joined with commas by StringValues.ToString,
        // which then fails the Guid check. Trim lets surrounding spaces through the Guid test.
        string Q(string k) => q[k].ToString().Trim();

        var parts = new List<string>();
        // The path is lowercased to match the keys below, since the Pages lookup that let it
        // through ignored case.
        switch (path.ToLowerInvariant())
        {
            case "/statements.html" or "/pos/clients.html" or "/statement-archives.html":
                if (Id(Q("customer"))) parts.Add("id=" + Q("customer"));
                break;
            case "/partners.html":
                if (Id(Q("id"))) parts.Add("id=" + Q("id"));
                break;
            case "/sales.html":
                // The order id is forwarded with an "O:" prefix inside the doc parameter.
                if (Id(Q("order"))) parts.Add("doc=O:" + Q("order"));
                break;
            case "/products.html" or "/catalogue-complet.html":
                if (Id(Q("id"))) parts.Add("sel=" + Q("id"));
                break;
            case "/vente.html" or "/documents-vente.html":
                // SaleKinds compares exactly: "Invoice" gives "new=facture" but "invoice" is
                // dropped. Example: "/vente.html?type=Invoice&client=<guid>" becomes
                // "/gestion/#ventes?new=facture&tiers=<guid>".
                if (SaleKinds.TryGetValue(Q("type"), out var kind)) parts.Add("new=" + kind);
                if (Id(Q("client"))) parts.Add("tiers=" + Q("client"));
                break;
        }
        // With no parts the target is returned unchanged; otherwise the parts are joined with "&"
        // in the order added, "new" before "tiers".
        return parts.Count == 0 ? "" : "?" + string.Join("&", parts);
    }

    /// <summary>
    /// Guid.TryParse accepts several layouts (hyphenated, plain digits, braces), and Carry forwards
    /// the trimmed text as given, not a normalised form.
    /// </summary>
    private static bool Id(string v) => Guid.TryParse(v, out _);
}
