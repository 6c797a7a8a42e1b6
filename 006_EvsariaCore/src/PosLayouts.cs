using System.Globalization;

namespace Evsaria.Core;

/// <summary>
/// Mise en page de caisse d'un poste de vente. La CAISSE est une seule page ; le
/// choix de la mise en page passe par son paramètre <c>gros</c>, selon le lien que
/// suit le poste : le lien simple, ou le lien destiné au gros.
/// </summary>
public sealed record PosLayoutInfo(
    string Key, string Label, string Description, string Href, string Module);

/// <summary>Un poste de vente connu : son code, sa mise en page, son dernier passage.</summary>
public sealed record PosStation(
    /// <summary>Clé du poste dans Dolibarr (prise dans l'URL, jamais dans une entête).</summary>
    string Poste,
    string Label,
    /// <summary>Clé de mise en page : classique, pieces, peintures, electro.</summary>
    string Layout,
    DateTimeOffset? LastSeen,
    // Un libellé court (« W3 ») à la place du code technique « work3 » dans les reçus
    // et tickets. Facultatif : s'il manque, on tombe sur le code tel quel.
    string? Code = null);

/// <summary>Choix de la mise en page d'un poste.</summary>
public sealed record SetPosLayout(
    /// <summary>Poste visé : un nom, ou « * » pour le poste par défaut.</summary>
    string Poste,
    /// <summary>Clé de mise en page.</summary>
    string Layout);

/// <summary>Ce qu'un poste affiche pour savoir où il est.</summary>
public sealed record PosLayoutView(
    /// <summary>Le poste demandé.</summary>
    string Poste,
    /// <summary>La mise en page qu'il utilise.</summary>
    string Layout,
    /// <summary>La mise en page par défaut, pour l'informer.</summary>
    string Default,
    /// <summary>Les mises en page offertes.</summary>
    IReadOnlyList<PosLayoutInfo> Layouts);

/// <summary>
/// Règles du comptoir de gros : plafond de crédit par client, échéancier et
/// relevé, mise en page propre à un poste.
/// </summary>
public static class WholesaleRules
{
    /// <summary>Poste par défaut : celui dont le choix vaut pour tout magasin.</summary>
    public const string DefaultPoste = "*";

    /// <summary>
    /// Mise en page autrefois associée au gros et qui disparaît. On la relit
    /// comme la caisse de gros, mais on la conserve sous son nom propre afin
    /// d'éviter toute ambiguïté tant que la migration n'a pas été exécutée.
    /// </summary>
    public const string ExplicitOldGros = "gros-ancien";

    /// <summary>Marque posée sur les postes déjà reconvertis (migration idempotente).</summary>
    public const string MigrationMark = "!1.10.15-caisse-gros";

    /// <summary>
    /// Forme stockée : l'ancienne forme « gros » est enregistrée sous
    /// <see cref="ExplicitOldGros"/>, pour ne jamais se confondre avec la caisse unique.
    /// </summary>
    public static string Stored(string poste, string layout) =>
        layout == "gros" ? ExplicitOldGros : layout;

    /// <summary>
    /// L'ancienne valeur « superette » est relue comme la caisse classique, et
    /// l'ancienne forme du gros comme la caisse de gros. Toute autre valeur est
    /// rendue telle quelle.
    /// </summary>
    public static string Read(string stored) =>
        stored == "superette" ? "classique" : stored == "gros" || stored == ExplicitOldGros
            ? "classique-gros" : stored;

    /// <summary>
    /// Returns the trimmed key only when it matches a key in Layouts exactly; comparison is ordinal
    /// and case-sensitive, so "Classique" is rejected. Legacy stored values such as "superette" or
    /// "gros-ancien" are not accepted here; they go through Read, not through this check.
    /// </summary>
    public static string Layout(string key)
    {
        // A null key becomes empty and is then rejected like any other unknown key, so callers get
        // a 422 instead of a null reference error.
        var k = (key ?? "").Trim();
        if (!Layouts.Any(l => l.Key == k))
            throw new RuleException("INVALID_LAYOUT",
                "Caisse inconnue : choisissez-en une dans la liste. / صندوق غير معروف: اختر واحدا من القائمة.", 422);
        return k;
    }

    /// <summary>
    /// Le poste est une clé technique stable, pas un libellé libre : elle figure
    /// dans le lien de la caisse (paramètre <c>poste</c>) et dans la ligne de
    /// configuration. Même motif que pour la mise en page : on borne ce que la
    /// clé peut contenir, pour qu'elle ne devienne jamais une texte quelconque.
    /// </summary>
    public static string Poste(string poste)
    {
        // Trimming happens before the length check, so surrounding spaces neither count toward the
        // 8 to 64 characters nor reach the stored key.
        var p = (poste ?? "").Trim();
        // Le poste par défaut est la valeur choisie faute de mieux : il ne correspond
        // à aucun équipement précis et vaut pour tout magasin qui n'a pas de réglage.
        if (p == DefaultPoste) return p;
        // Only ASCII letters, digits and '-' pass, with 8 to 64 characters: "work3" (5 characters)
        // is rejected, "work-0003" (9) is accepted. This keeps the key usable as-is in the poste
        // link parameter.
        if (p.Length is < 8 or > 64 || p.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-'))
            throw new RuleException("INVALID_POSTE",
                "Poste inconnu. / جهاز غير معروف.", 422);
        return p;
    }

    /// <summary>
    /// Plafond de crédit d'un client, en centimes. <c>null</c> veut dire
    /// « sans plafond ».
    /// </summary>
    public static long? Limit(long? limit)
    {
        // A negative cap is refused outright; zero is a valid cap and means no credit at all, as
        // distinct from null, which means no cap.
        if (limit is < 0)
            throw new RuleException("INVALID_MONEY",
                "Le plafond ne peut pas être négatif. / لا يمكن أن يكون السقف سالبا.", 422);
        // Rules.Money is applied only when a cap is present, so null always passes through
        // unchanged.
        if (limit is not null) Rules.Money(limit.Value);
        return limit;
    }

    /// <summary>
    /// Répartit l'encours borné aux quatre tranches. L'âge se mesure à la pose de
    /// la créance, pas à l'échéance, pour coller à ce que dit le papier.
    /// </summary>
    public static AgingBuckets Aging(IEnumerable<Receivable> open, DateTimeOffset now)
    {
        // Totals are in cents with no overflow check, so they are only as safe as the long range
        // of the summed balances.
        long current = 0, days30 = 0, days60 = 0, days90 = 0;
        foreach (var r in open)
        {
            // Zero or negative balances, such as credit notes or overpayments, are skipped and so
            // never reduce a bracket.
            if (r.DueMinor <= 0) continue;
            // Fractional days count: an entry posted 30.5 days ago falls into the 30-day bracket,
            // not the current one. If PostedAt is after now, the age is negative and the entry
            // lands in the current bracket.
            var age = (now - r.PostedAt).TotalDays;
            // Bounds are inclusive at the top: exactly 30 days is current, exactly 60 is the
            // 30-day bracket, exactly 90 is the 60-day bracket, and anything past 90 is the 90-day
            // bracket.
            if (age <= 30) current += r.DueMinor;
            else if (age <= 60) days30 += r.DueMinor;
            else if (age <= 90) days60 += r.DueMinor;
            else days90 += r.DueMinor;
        }
        // All four brackets are always returned, even for an empty list, which gives four zeros.
        return new AgingBuckets(current, days30, days60, days90);
    }

    /// <summary>
    /// Amounts are in cents and are divided in decimal so no rounding happens: 123456 gives "1
    /// 234,56 DA" with the fr-FR group and decimal separators.
    /// </summary>
    private static string Da(long minor) =>
        (minor / 100m).ToString("#,##0.00", CultureInfo.GetCultureInfo("fr-FR")) + " DA";

    /// <summary>
    /// Une facture de crédit ne dépasse pas le plafond, sauf si un responsable
    /// valide la dérogation. <c>null</c> = pas de plafond, passe toujours.
    /// </summary>
    public static void RequireWithinLimit(long? limit, long dueAfter, bool overrideAsked, Scope scope)
    {
        // A balance exactly equal to the cap is allowed; only a strictly higher amount needs an
        // override.
        if (limit is null || dueAfter <= limit.Value) return;
        // Over is always positive here and is shown in both messages so the cashier knows how much
        // more to collect: cap 50000, due 62000 gives "120,00 DA".
        var over = dueAfter - limit.Value;
        // The 409 without an override comes before the role check, so the cashier first sees the
        // amount over the cap; only an explicit override request reaches the 403 for a
        // non-manager.
        if (!overrideAsked)
            throw new RuleException("CREDIT_LIMIT",
                $"Plafond de crédit dépassé de {Da(over)} : encaissez davantage, ou un responsable valide la dérogation. / " +
                $"تم تجاوز سقف الدين بـ {Da(over)}: حصّل أكثر، أو يؤكد المسؤول الاستثناء.", 409);
        // La dérogation n'ouvre pas le crédit à n'importe qui : le plafond encadre
        // le gérant, il ne cède que devant un responsable.
        if (scope.Role != Role.Manager)
            throw new RuleException("CREDIT_LIMIT_MANAGER",
                "Seul un responsable peut dépasser le plafond de crédit d'un client. / " +
                "المسؤول فقط يمكنه تجاوز سقف الدين لزبون.", 403);
    }

    /// <summary>
    /// Les mises en page qu'on peut assigner à un poste de vente.
    /// Le paramètre <c>gros</c> définit le lien, la mise en page définit l'affichage.
    /// </summary>
    public static readonly IReadOnlyList<PosLayoutInfo> Layouts =
    [
        new("classique", "Caisse (par défaut)",
            "La caisse de Evsaria : recherche et scan, favoris, familles, panier à onglets à droite, raccourcis F1 à F12 : vente au détail, facture, BL, devis, crédit.",
            "/pos/", null),
        new("classique-gros", "Caisse de gros",
            "La caisse habituelle en mode gros : client obligatoire avec son encours, saisie rapide « 5c sucre », cartons et paliers, facture par défaut.",
            "/pos/?gros=1", null),
        new("pieces", "Comptoir pièces détachées",
            "Recherche par référence, OEM et véhicule, équivalences, stock et emplacement.",
            "/caisse-pieces.html", null),
        new("peintures", "Atelier couleur",
            "Teintes et formules, contenances, devis chantier.",
            "/caisse-peintures.html", null),
        new("electro", "Caisse électroménager et téléphonie",
            "Numéros de série et IMEI, garantie, facilités de paiement.",
            "/caisse-electro.html", null),
        new("services", "Caisse prestations",
            "Rendez-vous du jour, prestations, forfaits et carnets.",
            "/caisse-services.html", null),
        new("restauration", "Caisse restaurant",
            "Plan de salle, commandes par table, envoi en cuisine, addition.",
            "/caisse-restauration.html", null),
        new("alimentaire", "Étal (vente au poids)",
            "Pesée, prix du jour, lots et traçabilité.",
            "/caisse-alimentaire.html", null),
        new("specialise", "Vitrine (commerce spécialisé)",
            "Bijouterie, matériaux, librairie, meubles : fiche article détaillée, acomptes.",
            "/caisse-specialise.html", null),
        new("sante", "Officine (pharmacie, optique)",
            "Ordonnance, lots et péremption, tiers payant.",
            "/caisse-sante.html", null),
        new("habillement", "Vestiaire (prêt-à-porter)",
            "Grille tailles et couleurs, échanges, retouches.",
            "/caisse-habillement.html", null),
    ];
}
