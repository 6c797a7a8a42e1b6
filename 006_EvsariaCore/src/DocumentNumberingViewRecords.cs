using System;
using System.Collections.Generic;

namespace Evsaria.Core;

// Read models for the companies page's Documents section (numbering
// management). Record semantics give value equality.

/// <summary>
/// <see cref="DocumentNumberingView"/>'s row: one numbering kind's current format
/// plus the next counter values and a display preview. Default is
/// the baseline format.
/// </summary>
public sealed record NumberingKindView(
    string Kind,
    string Label,
    string Group,
    NumberingFormat Format,
    NumberingFormat Default,
    long NextYearly,
    long NextContinuous,
    string Preview);

/// <summary>
/// The companies page's Documents section (numbering management) state.
/// <see cref="Freed"/> backs the freed-number history view.
/// </summary>
public sealed record DocumentNumberingView(
    bool Installed,
    int Version,
    int Year,
    IReadOnlyList<NumberingKindView> Kinds,
    DateTimeOffset? UpdatedAt,
    bool ReleaseNumbers = false,
    IReadOnlyList<FreedNumber> Freed = null);

/// <summary>One freed number entry from the history view.</summary>
public sealed record FreedNumber(
    string Kind,
    Guid Id,
    string CancelNumber,
    string OriginalNumber,
    Guid? ReplacedById,
    DateTimeOffset? At,
    Guid? By,
    string Reason);
