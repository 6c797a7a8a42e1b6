using System.Collections.Generic;

namespace Evsaria.Core
{
    /// <summary>
    /// One tinting dose : a pigment pot and how much (in millilitres) goes
    /// into the shade.
    /// </summary>
    public sealed record PtDose(string Code, decimal Ml);

    /// <summary>One room of the draft : its surfaces and options.</summary>
    public sealed record PtRoom(
        string N, string Kind, string Mode, decimal S,
        decimal? L, decimal? W, decimal? H, decimal? O,
        bool Ceil, int C, System.Guid P, bool Under, string Note);

    /// <summary>The editable quote in memory.</summary>
    public sealed record PtDraft(
        string? Client, string Phone, string Chantier, bool Under, decimal Waste, bool AccOn,
        IReadOnlyList<PtRoom> Rooms);

    /// <summary>Everything saved about one paint quote.</summary>
    public sealed record PtQuote(
        string Number, System.DateOnly Date, string? Client, string Phone, string Chantier, string Addr,
        int Valid, decimal Disc, string Status, decimal Total, string Note, string Text);
}
