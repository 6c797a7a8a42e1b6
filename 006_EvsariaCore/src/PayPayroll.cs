namespace Evsaria.Core;

/// <summary>Régler des bulletins de paie depuis un compte de trésorerie.</summary>
public sealed record PayPayroll(
    Guid RunId,
    int ExpectedVersion,
    string Kind,
    Guid AccountId,         // compte trésorerie
    DateOnly Date,
    Guid EntryId);
