namespace Evsaria.Core;

/// <summary>Enregistrement « commande spéciale ».</summary>
public sealed record PcSpecial(
    Guid Id, int Version, string Number, DateOnly Date,
    string Client, string? Phone, string? Vehicle, string? Plate,
    string Desc, string? Ref, Guid? SupplierId,
    long PriceMinor, long DepositMinor, string PayDeposit,
    string Status, DateOnly Eta,
    DateOnly? Received, DateOnly? Notified, DateOnly? Done,
    int Reminders, string? Note, string Pay, string DepositFate);

/// <summary>Enregistrement « consigne ».</summary>
public sealed record PcConsigne(
    Guid Id, int Version, string Number, DateOnly Date,
    string Client, string? Phone, string Type, Guid? ProductId,
    long AmountMinor, DateOnly Due, string Status, DateOnly? Back, string? Note);
