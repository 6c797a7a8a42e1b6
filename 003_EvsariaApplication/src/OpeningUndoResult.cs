namespace Evsaria.Application;

/// <summary>Résultat d'annulation d'une chaîne d'ouvertures.</summary>
public sealed record OpeningUndoResult(int Cancelled, int Kept, string? Refused);
