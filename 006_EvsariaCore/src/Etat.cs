using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>Bilingual FR/AR string. Mirrors the React <c>T</c> type in <c>src/lib/etats.ts</c>.</summary>
public sealed record EtatText(string Fr, string Ar)
{
    /// <summary>
    /// Overrides the record's generated ToString, so string interpolation and concatenation yield
    /// only the French text rather than both fields. Code that needs the Arabic side, or both
    /// languages, must read Ar explicitly. Changing this would change every place that formats an
    /// EtatText implicitly.
    /// </summary>
    public override string ToString() => Fr;
}

/// <summary>A KPI figure carried across the IPC boundary. Amounts travel as INTEGER minor units — the React side formats them.</summary>
public sealed record EtatKpi(string Fr, string Ar, long Minor, string? Tone = null, string Type = "money");

/// <summary>A tabular section for the Section renderer. Money cells carry integer minor units in <c>Rows</c>; <c>Total</c> holds the footer cells.</summary>
public sealed record EtatSection(
    string Fr,
    string Ar,
    IReadOnlyList<EtatCol> Cols,
    IReadOnlyList<IReadOnlyList<object?>> Rows,
    IReadOnlyList<object?>? Total = null,
    IReadOnlyList<string>? RowTones = null,
    string? NoteFr = null,
    string? NoteAr = null);

/// <summary>The reusable Section/KpiStrip report data object — the C# twin of <c>EtatData</c> in <c>src/lib/etats.ts</c>.</summary>
public sealed record Etat(
    string Code,
    string TitleFr,
    string TitleAr,
    string PeriodFr,
    string PeriodAr,
    IReadOnlyList<EtatKpi> Kpis,
    IReadOnlyList<EtatSection> Sections,
    IReadOnlyList<string> NotesFr,
    IReadOnlyList<string> NotesAr,
    object? Data = null);
