namespace Evsaria.Core;

/// <summary>
/// A cash-desk's shift sheets, split for the screen: <see cref="Open"/> are the sessions
/// open now, <see cref="Closed"/> the recent ones.
/// The section's state: installed? who I am, whether I manage, and the suggested float.
/// </summary>
public sealed record BoCashData(
    bool Installed, Guid Me, string MeName, bool Manager,
    IReadOnlyList<BoCashSession> Open,
    IReadOnlyList<CashSession> Closed,
    long? SuggestedFloatMinor);
