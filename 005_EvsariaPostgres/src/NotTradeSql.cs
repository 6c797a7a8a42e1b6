/*
 * Builds SQL text fragments that the sales register and its index both splice into their queries,
 * so both classify "not trade" documents by the same criteria. Line tests one JSON line. OnlySale
 * and OnlyInvoice call it, directly or through the products table, to test a whole document.
 */
namespace Evsaria.Postgres;

/// <summary>Criteres SQL partages du registre des ventes et de son index, pour ne jamais diverger.</summary>
internal static class NotTradeSql
{
    /// <summary>
    /// Built once from OpenBalanceRules.NotTradeReferences. Each reference is upper-cased and
    /// single-quoted, then the references are joined with commas into the body of an SQL IN list.
    /// </summary>
    private static readonly string Refs = string.Join(",", Evsaria.Core.OpeningBalanceRules.NotTradeReferences.Select(r => "'" + r.ToUpperInvariant() + "'"));
    private static readonly string Reprise = "ANC-SOLDE-%";

    /// <summary>
    /// Upper-cases the line's reference before comparing it with the upper-cased list, so a
    /// reference of "abc" matches a rule entry "ABC".
    /// </summary>
    public static string Line(string l) => $"upper(coalesce({l}->>'reference','')) IN ({Refs})";

    /// <summary>
    /// A sale qualifies if its number starts with the carried-over balance prefix, or if it has at
    /// least one line and every line passes Line. Lines with references {A, B}, both listed, give
    /// true. {A, X} gives false. An empty lines array gives false unless the number matches.
    /// </summary>
    public static string OnlySale(string s) =>
        $"(coalesce({s}.payload->>'number','') LIKE '{Reprise}' OR (jsonb_array_length(coalesce({s}.payload->'lines','[]'::jsonb))>0 AND NOT EXISTS(SELECT 1 FROM jsonb_array_elements({s}.payload->'lines') ntl WHERE NOT {Line("ntl")})))";

    public static string OnlyInvoice(string i) =>
        $"(coalesce({i}.payload->>'number','') LIKE '{Reprise}' OR (jsonb_array_length(coalesce({i}.payload->'lines','[]'::jsonb))>0 AND NOT EXISTS(SELECT 1 FROM jsonb_array_elements({i}.payload->'lines') nti WHERE (nti->>'productId')::uuid NOT IN (SELECT ntp.id FROM evsaria_l0.products ntp WHERE ntp.tenant_id=@t AND upper(ntp.payload->>'reference') IN ({Refs})))))";
}
