namespace Evsaria.Core;

public static class IdRules
{
    /// <summary>
    /// Identifiant facultatif : rendu sans séparateurs s'il compte exactement le nombre
    /// de chiffres attendu, sinon rendu tel quel (épuré des espaces de bord).
    /// </summary>
    public static string? OptionalIdentifier(string? value, string label, int digits)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var trimmed = value.Trim();
        // The length limit applies to the trimmed text, but control characters are searched in the
        // raw value, edges included.
        if (trimmed.Length > 80 || value.Any(char.IsControl))
            throw new RuleException("INVALID_TEXT",
                label + " : texte trop long ou caractère interdit. / " + label + " : نص طويل جدا أو يحتوي على حرف ممنوع.", 422);
        var compact = new string(trimmed.Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '.').ToArray());
        // With digits = 9, " 12-34.56 789 " becomes "123456789"; "12 34" stays "12 34" because its
        // length does not match.
        return compact.Length != digits || !compact.All(char.IsDigit) ? trimmed : compact;
    }

    /// <summary>
    /// Valeur numérique (espaces, tirets et points ignorés) de <paramref name="min"/> à
    /// <paramref name="max"/> chiffres ; en mode souple, la valeur est rendue telle quelle.
    /// </summary>
    public static string? Digits(string? value, string label, int min, int max, bool loose = false)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var compact = new string(value.Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '.').ToArray());
        // The 80-character limit counts the compacted text, so separators do not count toward it.
        if (compact.Length > 80 || compact.Any(char.IsControl))
            throw new RuleException("INVALID_TEXT",
                label + " : valeur trop longue. / " + label + " : قيمة طويلة جدا.", 422);
        // Loose mode still applies the length check but returns the trimmed original, separators
        // kept.
        if (loose) return value.Trim();
        if (compact.All(char.IsDigit) && compact.Length >= min && compact.Length <= max) return compact;
        var expected = min == max ? min + " chiffres" : min + " à " + max + " chiffres";
        var expectedAr = min != max ? min + " إلى " + max : min.ToString();
        throw new RuleException("INVALID_" + label.ToUpperInvariant(),
            $"{label} : {expected} attendus. / {label} : {expectedAr} أرقام مطلوبة.", 422);
    }
}
