using System.Collections.Generic;

namespace Evsaria.Core;

/// <summary>
/// One entry the scale catalog import passed over, with the reason.
/// </summary>
/// <param name="Plu">The entry's code.</param>
/// <param name="Reason">Which rule the entry tripped, in one short line for the import summary.</param>
public sealed record ScaleAclasSkip(string Reference, string Name, string Plu, string Reason);

/// <summary>
/// The scale catalog import's result: how many entries were taken and which were skipped.
/// </summary>
public sealed record ScaleAclasSummary(int Count, IReadOnlyList<ScaleAclasSkip> Skipped);
