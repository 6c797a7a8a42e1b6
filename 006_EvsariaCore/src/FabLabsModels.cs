using System.Collections.Generic;

namespace Evsaria.Core;

/// <summary>
/// The detail view of one order: its payments, step log and photos, with the deposit the order
/// requires and how much of it is still missing, all in minor currency units. The keep stamp and
/// worker labour default to zero and Photos to null when not supplied, so a null Photos list should
/// be treated as having no photos.
/// </summary>
public sealed record FabOrderView(
    FabOrder Order,
    long RequiredDepositMinor,
    long MissingDepositMinor,
    bool Late,
    IReadOnlyList<FabPayment> Payments,
    IReadOnlyList<FabStepLog> Log,
    long KeepStampMinor = 0,
    long WorkerLabourMinor = 0,
    IReadOnlyList<FabPhoto>? Photos = null);

/// <summary>One Kanban column: the step key, its label (EN/AR), and how many
/// non-terminal orders are currently there.</summary>
public sealed record FabBoardColumn(string Key, string Label, string LabelAr, int Count);

/// <summary>The manager's production board: orders grouped along the machine
/// steps in flow order (non-overlapping — each non-terminal order shows in exactly
/// one column, so nothing is hidden or duplicated), plus the attention tiles.</summary>
public sealed record FabBoard(
    IReadOnlyList<FabOrder> Items,
    IReadOnlyList<FabBoardColumn> Columns,
    int Late,
    int DueThisWeek,
    int MissingDeposit,
    IReadOnlyList<FabOrder> DueTomorrow,
    bool Amounts);

/// <summary>The outcome of the one-time migration from the Excel log.</summary>
public sealed record FabMigration(
    int Imported, int Skipped, int Total,
    IReadOnlyList<string> Numbers,
    int Duplicates = 0,
    IReadOnlyList<string>? DuplicateNumbers = null,
    int Adjusted = 0);

/// <summary>An aggregate line of the reports screen — used for both the by-step
/// counts and for the revenue-by-item and revenue-by-customer tables.</summary>
public sealed record FabStatLine(string Key, int Count, long AmountMinor);
