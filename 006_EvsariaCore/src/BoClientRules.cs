/*
 * Client rules for the BackOffice editor: Kind folds a client type into one of three kinds, and
 * Phone reformats a phone number into spaced digit groups or rejects it.
 */
namespace Evsaria.Core;

/// <summary>Pure client rules — the BackOffice editor's kind and phone behaviour.</summary>
public static class BoClientRules
{
    /// <summary>The client types offered.</summary>
    public static readonly string[] Types =
    [
        "Détaillant", "CHR", "Particulier", "Administration",
        "Entreprise", "Supérette", "Épicerie", "Grossiste",
        "Collectivité", "Peintre", "Garage", "Professionnel",
    ];

    /// <summary>
    /// Any type not matched here falls to Societe, including a string that is not in Types.
    /// </summary>
    public static string Kind(string type) => type switch
    {
        "Particulier" => "Particulier",
        "Administration" or "Collectivité" => "Administration",
        _ => "Societe",
    };

    /// <summary>Mobile (05/06/07 + 8, spaced 4-2-2-2) or fixe (9, spaced 3-2-2-2) — else throw.</summary>
    public static string Phone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return null!;
        // Spaces, dashes and other non-digits are dropped first, so the input's own formatting is
        // ignored.
        string d = new(phone.Where(char.IsDigit).ToArray());
        // Example: 0551234567 gives 0551 23 45 67.
        if (d.Length == 10 && d[0] == '0' && d[1] is '5' or '6' or '7')
            return $"{d[..4]} {d.Substring(4, 2)} {d.Substring(6, 2)} {d[8..]}";
        // Example: 021123456 gives 021 12 34 56.
        if (d.Length == 9 && d[0] == '0')
            return $"{d[..3]} {d.Substring(3, 2)} {d.Substring(5, 2)} {d[7..]}";
        throw new RuleException("INVALID_PHONE",
            "Téléphone : mobile 05, 06 ou 07 + 8 chiffres, ou fixe à 9 chiffres. / الهاتف: نقال 05 أو 06 أو 07 + 8 أرقام، أو ثابت من 9 أرقام.", 422);
    }
}
