namespace Evsaria.Core;

/// <summary>demande de liste d'ordres de fabrication, filtrée et paginée.</summary>
/// <param name="Type">« produced » par défaut.</param>
public sealed record ProductionArchiveQuery(
    string View,
    DateOnly? From = null,
    DateOnly? To = null,
    Guid? Art = null,
    string Status = "",
    string Type = "produced",
    string Q = "",
    int Page = 0);
