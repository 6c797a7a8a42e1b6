/*
 * Validates and normalizes document-settings saves, maps an automatic trade setting to a concrete
 * one, and tidies the free-text references printed on a document. Validate compares the request
 * with the current settings: Style, Paper, Lang, Words, Metier and RecapTitle fall back to the
 * current value when omitted, while Color, Font and NameAr are cleared when left blank. Every
 * failed check throws a RuleException carrying a code, a bilingual message and a status. Clean for
 * extras runs each text through the string helper with its own length limit and drops an extras
 * record that ends up empty.
 */
namespace Evsaria.Core;

using System.Text.RegularExpressions;

/// <summary>
/// Style and layout of the commercial documents: palette, font, paper, language.
/// </summary>
public static class DocSettingsRules
{
    /// <summary>Validates a document-settings save : rejects unknown values and a stale version.</summary>
    public static DocSettings Validate(SaveDocSettings r, DocSettings current, DateTimeOffset at, Guid by)
    {
        if (r is null) throw new RuleException("INVALID_REQUEST",
            "Réglages requis. / الإعدادات مطلوبة.", 422);
        // Optimistic concurrency: with current.Version 4, a request expecting 3 is rejected with
        // 409, while one expecting 4 saves as version 5.
        if (r.ExpectedVersion != current.Version)
            throw new RuleException("VERSION_CONFLICT",
                "Les réglages des documents ont changé entre-temps. Rechargez la page. / تغيرت إعدادات الوثائق في الأثناء. أعد تحميل الصفحة.", 409);

        // Only a null Style falls back to the current value; an empty string trims to "" and fails
        // the Styles lookup.
        var style = (r.Style ?? current.Style).Trim().ToLowerInvariant();
        if (!DocSettings.Styles.Contains(style))
            throw new RuleException("DOC_STYLE",
                "Style inconnu : actuel, classique, moderne, minimal ou prestige. / نمط غير معروف: actuel أو classique أو moderne أو minimal أو prestige.", 422);
        // A blank colour means no custom colour and is stored as null instead of keeping the
        // current one.
        var color = string.IsNullOrWhiteSpace(r.Color) ? null : r.Color.Trim();
        if (color is not null && !Regex.IsMatch(color, "^#[0-9A-Fa-f]{6}$"))
            throw new RuleException("DOC_COLOR",
                "Couleur au format #RRVVBB (par exemple #1F3A5F). / اللون بالصيغة #RRVVBB (مثلا #1F3A5F).", 422);
        var font = string.IsNullOrWhiteSpace(r.Font) ? null : r.Font.Trim().ToLowerInvariant();
        // Values are lowercased before this check, so "SERIF" is accepted and stored as "serif".
        if (font is not (null or "defaut" or "serif" or "sans" or "mono"))
            throw new RuleException("DOC_FONT",
                "Police : défaut, serif, sans ou mono. / الخط: défaut أو serif أو sans أو mono.", 422);
        var paper = (r.Paper ?? current.Paper).Trim().ToLowerInvariant();
        if (paper is not ("a4" or "a5"))
            throw new RuleException("DOC_PAPER",
                "Format de papier : A4 ou A5. / حجم الورق: A4 أو A5.", 422);
        var lang = (r.Lang ?? current.Lang).Trim().ToLowerInvariant();
        if (lang is not ("fr" or "ar" or "fr-ar"))
            throw new RuleException("DOC_LANG",
                "Langue des libellés : FR, AR ou FR + AR. / لغة التسميات: FR أو AR أو FR + AR.", 422);
        var words = (r.Words ?? current.Words).Trim().ToLowerInvariant();
        if (words is not ("fr" or "ar" or "fr-ar"))
            throw new RuleException("DOC_WORDS",
                "Montant en lettres : FR, AR ou FR + AR. / المبلغ بالحروف: FR أو AR أو FR + AR.", 422);

        var nameAr = string.IsNullOrWhiteSpace(r.NameAr) ? null : r.NameAr.Trim();
        // The 120-character limit counts UTF-16 characters after trimming; any control character
        // such as a newline is rejected.
        if (nameAr is not null && (nameAr.Length > 120 || nameAr.Any(char.IsControl)))
            throw new RuleException("INVALID_TEXT",
                "Nom en arabe : 120 caractères au plus. / الاسم بالعربية: 120 حرفا على الأكثر.", 422);

        var metier = (r.Metier ?? current.Metier).Trim().ToLowerInvariant();
        if (!DocSettings.Metiers.Contains(metier))
            throw new RuleException("DOC_METIER",
                "Métier du document inconnu. / نشاط الوثيقة غير معروف.", 422);

        // When neither the request nor the current settings have a title, "recapitulative" is
        // used.
        var recap = (r.RecapTitle ?? current.RecapTitle ?? "recapitulative").Trim().ToLowerInvariant();
        if (recap is not ("recapitulative" or "facture"))
            throw new RuleException("DOC_RECAP_TITLE",
                "Titre de la facture récapitulative : « Facture récapitulative » ou « Facture ». / عنوان الفاتورة الإجمالية: « فاتورة إجمالية » أو « فاتورة ».", 422);

        // "defaut" is accepted as input but stored as null, so the default font and an unset font
        // end up the same.
        return new DocSettings(current.Version + 1, style, color,
            font == "defaut" ? null : font, paper, lang, words, nameAr, metier,
            at, by, recap);
    }

    /// <summary>Le métier retenu pour un document : le réglage, ou — automatique — déduit de
    /// l’activité du commerce.</summary>
    public static string MetierOf(string metier, string activity) => metier != "auto" ? metier
        : activity switch
        {
            "gros" => "gros",
            "tech" or "reparation" => "telephonie",
            "services" => "honoraires",
            "pieces" => "mecanique",
            _ => "standard",
        };

    /// <summary>Nettoie les repères d’un document ; <c>null</c> s’il est vide.</summary>
    public static DocExtras? Clean(DocExtras? e)
    {
        if (e is null) return null;
        // A null warranty passes; 0 and 120 are both allowed, while -1 or 121 throw.
        if (e.WarrantyMonths is { } w and not (>= 0 and <= 120))
            throw new RuleException("INVALID_WARRANTY",
                "Garantie : 0 à 120 mois. / الضمان: من 0 إلى 120 شهرا.", 422);
        var clean = new DocExtras(
            Clean(e.Vehicle, "Véhicule", 80), Clean(e.Plate, "Immatriculation", 20),
            Clean(e.Km, "Kilométrage", 12), Clean(e.Chassis, "N° de châssis", 30),
            Clean(e.RepairOrder, "Ordre de réparation", 30),
            Clean(e.EnteredOn, "Entrée", 20), Clean(e.LeftOn, "Sortie", 20),
            Clean(e.PeriodFrom, "Période du", 20), Clean(e.PeriodTo, "Période au", 20),
            Clean(e.Mission, "Mission", 160), e.WarrantyMonths,
            Clean(e.Note, "Note", 240));
        // Records compare by value, so an extras whose fields all cleaned to null yields null. A
        // warranty of 0 is not null and keeps the record.
        return clean == new DocExtras(null, null, null, null, null, null, null, null, null, null, null, null)
            ? null : clean;
    }

    internal static string? Clean(string? v, string label, int max)
    {
        // Blank or whitespace-only text becomes null, not an empty string.
        if (string.IsNullOrWhiteSpace(v)) return null;
        var t = v.Trim();
        // The limit applies to the trimmed text: 85 characters surrounded by spaces still fail the
        // 80-character Vehicle limit.
        if (t.Length > max || t.Any(char.IsControl))
            throw new RuleException("INVALID_TEXT",
                $"{label} : texte trop long ou caractère interdit. / {label}: نص طويل جدا أو يحتوي على حرف غير مسموح.", 422);
        return t;
    }
}
