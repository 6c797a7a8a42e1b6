namespace Evsaria.Core;

/// <summary>Which partner numbers a document shows.</summary>
public static class PartyIdRules
{
    /// <summary>The numbers to show, from a comma-separated setting; the default set when unset.</summary>
    public static IReadOnlyCollection<string> Shown(string? value)
        => value is null ? Default : value.Split(',', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Every number a print may show.</summary>
    public static readonly string[] All = { "RC", "NIF", "NIS", "AI", "NIN", "RIB", "ACT" };

    /// <summary>The numbers shown when the setting is unset.</summary>
    public static readonly string[] Default = { "RC", "NIF", "NIS", "AI", "NIN" };

    /// <summary>The stored setting for a chosen list: known numbers only, once each, in the order of <see cref="All"/>.</summary>
    public static string Normalize(string value)
    {
        var chosen = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.ToUpperInvariant()).ToHashSet();
        return string.Join(",", All.Where(chosen.Contains));
    }
}
