/*
 * Defines the one system "walk-in" customer record and the rules around it. A customer counts as
 * walk-in only through the marker tag in its details, not through its code or name. Create builds
 * that record with cash terms and the Arabic name, and FreeCode picks a code for it. The exception
 * factories give the refusals callers raise when someone tries to edit the walk-in, deliver to it,
 * sell to it on credit or recap-invoice it. DocumentName builds the name shown on a walk-in
 * ticket.
 */
namespace Evsaria.Core;

/// Client de passage : fiche système reconnue par son marqueur dans les détails
public static class WalkInRules
{
    public const string Code = "PASSAGE";
    public const string Name = "Client de passage";
    public const string NameAr = "زبون عابر";
    public const string Marker = "walk-in";

    /// <summary>
    /// Recognition rests on the tag alone, so a walk-in record with a changed code or name is still
    /// recognised. A null customer or null details gives false.
    /// </summary>
    public static bool Is(Customer? c) => c?.Details?.SystemTag == Marker;

    public static Customer Create(Guid id, string code) => new(
        id, code, Name, 1,
        new PartnerDetails(
            null, null, null, "Particulier", null, null, null, null, "Particulier", null, null,
            "Comptant", null, null, NameAr, null, null, null, null, null, null, SystemTag: Marker),
        null, false);

    /// premier code libre : PASSAGE, puis PASSAGE-1, PASSAGE-2…
    public static string FreeCode(Func<string, bool> used)
    {
        var code = Code;
        // Tries the bare code first, then adds suffixes counting up from 1 until used returns
        // false. For example, if PASSAGE and PASSAGE-1 are taken, the result is PASSAGE-2.
        for (var i = 1; used(code); i++) code = $"{Code}-{i}";
        return code;
    }

    public static RuleException ReadOnly() => new("WALKIN_READONLY",
        "La fiche « Client de passage » ne se modifie pas (ni archivage, ni tarif, ni plafond, ni import) : créez une fiche client. / بطاقة « زبون عابر » لا تُعدَّل (لا أرشفة ولا تعريفة ولا سقف ولا استيراد): أنشئ بطاقة زبون.", 409);

    /// bloquant : le passant n'a pas d'adresse de livraison
    public static RuleException DeliveryRefused() => new("WALKIN_NO_DELIVERY",
        "Pour un client de passage, faites une facture payée. Pour livrer avant de facturer, créez une fiche client (+ Nouveau client). / للزبون العابر، أنشئ فاتورة مدفوعة. للتسليم قبل الفوترة، أنشئ بطاقة زبون (+ زبون جديد).", 409);

    /// nom d'affichage d'un ticket passant : le nom saisi (ou « Client de passage ») puis le téléphone ; jamais vide
    public static string DocumentName(string? name, string? phone)
    {
        // A name that is only whitespace counts as absent, so the default walk-in name is used
        // instead.
        var n = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        // The length limit applies after trimming.
        if (n is { Length: > 120 } || (n is not null && n.Any(char.IsControl)))
            throw new RuleException("INVALID_NAME", "Nom du client de passage : 120 caractères au plus. / اسم الزبون العابر: 120 حرفا على الأكثر.", 422);
        var p = BoClientRules.Phone(phone);
        // A null or empty phone part is dropped, so the result is at least the default name. For
        // example, the name " Ali " with no phone gives "Ali".
        return string.Join(" · ", new[] { n ?? Name, p }.Where(x => !string.IsNullOrEmpty(x)));
    }

    public static RuleException CreditRefused() => new("WALKIN_NO_CREDIT",
        "Client de passage : pas de vente à crédit. La facture est réglée tout de suite (espèces, ou chèque / virement du montant total). Pour vendre à crédit, créez une fiche client. / زبون عابر: لا بيع بالدين. تُسدَّد الفاتورة فورا (نقدا، أو بصك / تحويل بالمبلغ الكامل). للبيع بالدين، أنشئ بطاقة زبون.", 409);

    public static RuleException RecapRefused() => new("WALKIN_NO_RECAP",
        "Client de passage : pas de facture récapitulative (chaque BL se facture à part, payé comptant). / زبون عابر: لا فاتورة إجمالية (يُفوتر كل وصل وحده نقدا).", 409);
}
