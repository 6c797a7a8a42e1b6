namespace Evsaria.Application;

/// <summary>One compared parameter: the current value versus the value the file declares, and
/// whether it changed.</summary>
public sealed record FiscalImportLine(string Code, string Label, string Current, string New, bool Changed);

/// <summary>Outcome of importing a fiscal control-table file, either as a dry run or applied.</summary>
public sealed record FiscalImportResult(
    bool DryRun,
    DateOnly EffectiveFrom,
    string Source,
    IReadOnlyList<FiscalImportLine> Lines,
    int Changed);
