/*
 * Checks payment mode strings against a fixed list and gives each mode code its French and Arabic
 * print label and stamp-duty mention. Check returns the list's own spelling, which matters because
 * Label and StampMention match codes by exact case. StampMention builds its default text from
 * Label, so a mode without a Label entry prints its raw code.
 */
using System;
using System.Linq;

namespace Evsaria.Core;

/// <summary>Les modes de paiement.</summary>
public static class PaymentModes
{
    /// <summary>
    /// Check returns entries of this array, so their casing is the one stored and later matched by
    /// Label.
    /// </summary>
    public static readonly string[] All =
        ["Cash", "Cheque", "Transfer", "Card", "Credit", "Mixed"];

    public static string Check(string mode)
    {
        // Blank input means no mode, not an error; StampMention prints nothing for that null.
        if (string.IsNullOrWhiteSpace(mode)) return null;
        var k = mode.Trim();
        // Example: " card " is trimmed to "card" and matches "Card" ignoring case, so "Card" is
        // returned; an unmatched value throws RuleException with code PAYMENT_MODE and status 422.
        return All.FirstOrDefault(a => string.Equals(a, k, StringComparison.OrdinalIgnoreCase))
               ?? throw new RuleException("PAYMENT_MODE",
                   "Mode de paiement inconnu : espèces, chèque, virement, carte, à terme ou mixte. / طريقة دفع غير معروفة.", 422);
    }

    /// <summary>Le libellé d'un mode pour l'imprimé, en français et en arabe.
    /// Un mode inconnu s'affiche tel quel.</summary>
    public static (string Fr, string Ar) Label(string mode) => mode switch
    {
        "CreditTransferReversal" => ("Réaffectation annulée", "إلغاء إعادة التخصيص"),
        "CreditTransfer" => ("Règlement réaffecté", "تسديد معاد تخصيصه"),
        "Cash" => ("Espèces", "نقدا"),
        "Cheque" => ("Chèque", "صك"),
        "Transfer" => ("Virement", "تحويل"),
        "Card" => ("Carte bancaire", "بطاقة بنكية"),
        "Credit" => ("À terme / crédit", "لأجل / بالآجل"),
        "Mixed" => ("Mixte", "مختلط"),
        "Refund" => ("Remboursement", "إرجاع"),
        "CreditRefund" => ("Remboursement d’avoir", "إرجاع"),
        "PaymentReversal" => ("Annulation de règlement", "إلغاء تسديد"),
        "Voucher" => ("Bon d’achat", "قسيمة شراء"),
        "Advance" => ("Acomptes déjà versés", "التسبيقات المدفوعة مسبقا"),
        _ => (mode ?? "—", mode ?? "—"),
    };

    /// <summary>La mention de timbre propre à un reçu de versement, selon le
    /// mode ; rien à mentionner pour les espèces ni sans mode.</summary>
    public static (string Fr, string Ar)? StampMention(string mode) => mode switch
    {
        null or "Cash" => null,
        "Credit" => ("Droit de timbre : non applicable (paiement à terme ; dû si le règlement se fait en espèces)",
                     "حق الطابع: غير مطبق (دفع لأجل؛ مستحق إذا تم التسديد نقدا)"),
        "Mixed" => ("Droit de timbre : sur la seule part payée en espèces, au règlement",
                    "حق الطابع: على الجزء المدفوع نقدا فقط عند التسديد"),
        _ => ("Droit de timbre : non applicable (paiement par " + Label(mode).Fr.ToLowerInvariant() + ")",
              "حق الطابع: غير مطبق (الدفع ب" + Label(mode).Ar + ")"),
    };
}
