/*
 * Checks and normalizes print-template layouts, and supplies a default layout, a permission check
 * and a text hash. Validate stops at the first bad setting by throwing a RuleException with a
 * code, a French/Arabic message and status 422. If every setting passes, it returns a copy whose
 * text fields have been cleaned by Text.
 */
using System.Security.Cryptography;
using System.Text;
using Evsaria.Core;
namespace Evsaria.Documents;

public static class TemplateRules
{
    public static Layout Validate(Layout? input)
    {
        if (input is null) throw new RuleException("LAYOUT_REQUIRED", "Les réglages du modèle sont requis. / إعدادات النموذج مطلوبة.", 422);
        if (input.Paper is not ("a4" or "a5" or "ticket80" or "ticket58")) throw new RuleException("PAPER_INVALID", "Choisissez A4, A5, ticket 80 mm ou ticket 58 mm. / اختر A4 أو A5 أو تذكرة 80 مم أو تذكرة 58 مم.", 422);
        if (input.Language is not ("fr" or "ar" or "fr-ar")) throw new RuleException("LANGUAGE_INVALID", "Langue de document inconnue. / لغة الوثيقة غير معروفة.", 422);
        if (input.FontPt is < 9 or > 16) throw new RuleException("FONT_INVALID", "La taille du texte doit être comprise entre 9 et 16 points. / يجب أن يكون حجم النص بين 9 و16 نقطة.", 422);
        // The margin ceiling depends on the paper: a4 25, a5 18, ticket80 12, and 8 otherwise,
        // which after the paper check means ticket58. For example, a5 with 20 mm is rejected.
        var maxMargin = input.Paper == "a4" ? 25 : input.Paper == "a5" ? 18 : input.Paper == "ticket80" ? 12 : 8;
        if (input.MarginMm is < 3 || input.MarginMm > maxMargin) throw new RuleException("MARGIN_INVALID", $"Marge autorisée : 3 à {maxMargin} mm pour ce format. / الهامش المسموح: من 3 إلى {maxMargin} مم لهذا المقاس.", 422);
        // A blank or whitespace-only usage becomes null and is accepted. Any other value is
        // trimmed and must be one of the six listed usages.
        var usage = string.IsNullOrWhiteSpace(input.Usage) ? null : input.Usage.Trim();
        if (usage is not null and not "facture" and not "devis" and not "ticket" and not "avoir" and not "retour" and not "livraison") throw new RuleException("USAGE_INVALID", "Usage du modèle inconnu : facture, devis, ticket, avoir, retour ou bons de livraison. / استعمال النموذج غير معروف: فاتورة، عرض سعر، تذكرة، إشعار دائن، إرجاع أو وصل التسليم.", 422);
        if (input.ShowExpiry && !input.ShowLot) throw new RuleException("EXPIRY_NEEDS_LOT", "La date de péremption s’affiche avec le numéro de lot : cochez aussi « Numéro de lot ». / تاريخ انتهاء الصلاحية يظهر مع رقم الحصة: أشّر أيضا على « رقم الحصة ».", 422);
        // Only the text fields and Usage are replaced. Every other field is copied unchanged.
        return input with
        {
            Name = Text(input.Name, 80, required: true),
            Company = Text(input.Company, 100, required: true),
            Details = Text(input.Details, 400),
            Footer = Text(input.Footer, 400),
            Usage = usage
        };
    }
    /// <summary>
    /// CRLF becomes LF before trimming and measuring, so each line break counts as one character.
    /// Null becomes empty, which fails only when required. Newline is the only control character
    /// allowed, and U+202A to U+202E are also rejected.
    /// </summary>
    static string Text(string? input, int max, bool required = false)
    { var t = (input ?? "").Replace("\r\n", "\n").Trim(); if ((required && t.Length == 0) || t.Length > max || t.Any(c => char.IsControl(c) && c != '\n' || c is '\u202A' or '\u202B' or '\u202C' or '\u202D' or '\u202E')) throw new RuleException("LAYOUT_TEXT", "Texte invalide, trop long ou comportant des caractères de contrôle. / نص غير صالح أو طويل جدا أو يحتوي على رموز تحكم.", 422); return t; }
    /// <summary>
    /// Only a4 gets a 14 mm margin; every other paper gets 4 mm.
    /// </summary>
    public static Layout Default(string paper) => new(paper == "a4" ? "Reçu A4" : paper == "ticket80" ? "Ticket 80 mm" : "Ticket 58 mm", paper, "fr", 11, paper == "a4" ? 14 : 4, "Mon entreprise · Démonstration", "Adresse et coordonnées de test", "Merci de votre visite.", true, true, true, null, false, false, false, false, false, false);
    public static void Manage(Scope scope) => scope.Demand(Permission.TemplateManage);
    /// <summary>
    /// Returns the SHA-256 of the UTF-8 bytes as 64 uppercase hex characters.
    /// </summary>
    public static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
