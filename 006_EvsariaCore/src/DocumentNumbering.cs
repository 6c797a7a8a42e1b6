using System;
using System.Collections.Generic;

namespace Evsaria.Core;

/// <summary>
/// Nummernformat einer Belegart: Präfix, Trennzeichen, Jahr und Stellenzahl.
/// </summary>
public sealed record NumberingFormat(string Kind, string Prefix, string Separator, string Year, int Digits);

/// <summary>Versionierte Nummernkreis-Einstellungen der Belege.</summary>
public sealed record DocumentNumbering(int Version, IReadOnlyList<NumberingFormat> Formats,
                                       DateTimeOffset? UpdatedAt = null, Guid? UpdatedBy = null,
                                       bool ReleaseNumbers = false);

/// <summary>Nächste Nummer einer Belegart.</summary>
public sealed record NumberingNext(string Kind, long Next);

/// <summary>Änderung der Nummernkreis-Einstellungen mit erwarteter Version.</summary>
public sealed record ChangeDocumentNumbering(int ExpectedVersion, IReadOnlyList<NumberingFormat> Formats,
                                             IReadOnlyList<NumberingNext>? NextNumbers = null,
                                             string? Reason = null, bool? ReleaseNumbers = null);
