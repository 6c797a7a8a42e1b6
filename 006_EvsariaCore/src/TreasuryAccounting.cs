/*
 * Holds the result records for treasury reads and the rules that check treasury input.
 * TreasuryRules either returns a normalized value or throws a RuleException with status 422 and a
 * French and Arabic message. The records carry reconciliation candidates, per-account summaries,
 * unassigned flows per method and the combined overview.
 */
using System.Text.Json;

namespace Evsaria.Core;

public sealed record ReconciliationCandidates(
    TreasuryAccount Account,
    DateOnly StatementDate,
    long PreviousBalanceMinor,
    DateOnly? PreviousStatementDate,
    IReadOnlyList<JournalLine> Lines,
    bool Truncated);

public sealed record AccountSummary(
    TreasuryAccount Account,
    long BalanceMinor,
    long ReconciledBalanceMinor,
    DateOnly? LastStatementDate,
    int UnclearedCount);

public sealed record UnassignedFlows(
    string Method,
    int Count,
    long AmountMinor);

public sealed record TreasuryOverview(
    DateOnly Today,
    IReadOnlyList<AccountSummary> Accounts,
    IReadOnlyList<MethodMapping> Mappings,
    IReadOnlyList<UnassignedFlows> Unassigned,
    IReadOnlyList<Reconciliation> Reconciliations);

public static class TreasuryRules
{
    public static readonly string[] Methods = ["Cash", "Transfer", "Cheque"];
    /// <summary>
    /// One bound for both signs: Opening and Amount accept values from -MaxAmount to MaxAmount
    /// inclusive.
    /// </summary>
    public const long MaxAmount = 100_000_000_000;
    public static readonly string[] Categories =
    [
        "FraisBancaires", "Agios", "Interets", "Apport",
        "Retrait", "Remise", "Ajustement", "Autre",
        "Salaires", "ChargesSociales", "ImpotsSalaires", "DroitTimbre"
    ];

    public static string Code(string value)
    {
        // The code is upper-cased before the pattern check, so "ab-1" becomes "AB-1" and passes;
        // the first character must be a letter or digit.
        var code = Rules.Text(value, "Code du compte", 20).ToUpperInvariant();
        if (!System.Text.RegularExpressions.Regex.IsMatch(code, @"\A[A-Z0-9][A-Z0-9_-]{0,19}\z"))
        {
            throw new RuleException("INVALID_ACCOUNT_CODE", "Code du compte : lettres, chiffres, tiret ou souligné. / رمز الحساب: حروف، أرقام، شرطة أو خط سفلي.", 422);
        }
        return code;
    }

    /// <summary>
    /// The match is exact and case-sensitive, so "bank" is rejected rather than normalized.
    /// </summary>
    public static string Kind(string value) => value is "Cash" or "Bank"
        ? value
        : throw new RuleException("INVALID_ACCOUNT_KIND", "Type de compte : caisse ou banque. / نوع الحساب: صندوق أو بنك.", 422);

    public static string? Rib(string? value)
    {
        // A null or blank identifier is optional and yields null instead of an error.
        if (string.IsNullOrWhiteSpace(value)) return null;
        // All whitespace is stripped before the length check, so "FR76 3000 6000" counts as 12
        // characters and passes.
        var compact = System.Text.RegularExpressions.Regex.Replace(value, @"\s", "");
        if (!System.Text.RegularExpressions.Regex.IsMatch(compact, @"\A[0-9A-Za-z]{10,34}\z"))
        {
            throw new RuleException("INVALID_RIB", "RIB ou IBAN : 10 à 34 chiffres ou lettres. / RIB أو IBAN: من 10 إلى 34 رقما أو حرفا.", 422);
        }
        return compact.ToUpperInvariant();
    }

    public static long Opening(long? value)
    {
        // A missing opening balance becomes 0; unlike Amount, zero and negative values are allowed
        // here.
        var amount = value ?? 0;
        return amount is < -MaxAmount or > MaxAmount
            ? throw new RuleException("INVALID_MONEY", "Solde d’ouverture hors limites. / رصيد الافتتاح خارج الحدود.", 422)
            : amount;
    }

    public static long Amount(long value, bool signed)
    {
        // Zero always fails, and negatives pass only when signed is true: -500 passes with signed
        // true and fails with signed false.
        if (value == 0 || value > MaxAmount || value < -MaxAmount || (!signed && value < 0))
        {
            throw new RuleException("INVALID_MONEY", "Montant requis, non nul et dans les limites. / المبلغ مطلوب، غير معدوم وفي الحدود.", 422);
        }
        return value;
    }

    public static DateOnly Date(DateOnly? value, string label)
    {
        // A null value and a year outside 2000 to 2100 both fail with the same error.
        if (value is not { Year: >= 2000 and <= 2100 } date)
        {
            throw new RuleException("INVALID_DATE", $"{label} : date requise. / {label} : التاريخ مطلوب.", 422);
        }
        return date;
    }

    public static string Category(string value) => Categories.Contains(value)
        ? value
        : throw new RuleException("INVALID_CATEGORY", "Catégorie d’opération inconnue. / فئة عملية غير معروفة.", 422);

    /// <summary>
    /// The format pads n to at least four digits but never cuts it: 7 gives RB-year-0007, and 12345
    /// stays 12345.
    /// </summary>
    public static string Number(int year, long n) => $"RB-{year}-{n:0000}";
}

public sealed record ArticleOptions(
    IReadOnlyList<string> Enabled,
    IReadOnlyDictionary<string, JsonElement> Values);
