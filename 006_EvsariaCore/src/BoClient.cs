namespace Evsaria.Core;

/// <summary>Une facture en cours : ce qu'il lui faut encore.</summary>
/// <param name="SaleId">Facture.</param>
/// <param name="Number">Numéro affichable.</param>
/// <param name="PostedAt">Date de la facture.</param>
/// <param name="NextDueOn">Prochaine échéance non payée.</param>
/// <param name="DueMinor">Ce qu'il lui faut encore.</param>
/// <param name="OverdueMinor">Ce qui est déjà en retard.</param>
/// <param name="PaidMinor">Ce qui a déjà été pris sur cette facture.</param>
/// <param name="TotalMinor">Ce qu'elle valait quand elle a été émise.</param>
/// <param name="Schedule">L'allocation, si l'échéancier a été posé.</param>
public sealed record BoOpenInvoice(
    Guid SaleId,
    string Number,
    DateTimeOffset PostedAt,
    DateOnly? NextDueOn,
    long DueMinor,
    long OverdueMinor,
    long PaidMinor,
    long TotalMinor,
    CustomerScheduleBalance? Schedule = null);

/// <summary>
/// Un client tel que la caisse le regarde : la limite mesurée par le magasin plus
/// ce que son compte de crédit peut rembourser.
/// </summary>
/// <param name="Customer">Le client.</param>
/// <param name="LimitMinor">La limite de crédit, si une a été posée.</param>
/// <param name="LimitVersion">La version optimiste sur laquelle le poste saisit, ou 0 si aucune limite n'existe encore.</param>
/// <param name="FirstSaleAt">Date de la première vente, absente avant le premier encaissement.</param>
/// <param name="LastSaleAt">Dernière facture.</param>
/// <param name="DueMinor">Ce qui est échu.</param>
/// <param name="OverdueMinor">Ce qui est en retard.</param>
/// <param name="RefundableMinor">Ce qu'il peut se faire rembourser.</param>
/// <param name="Open">Ses factures en cours.</param>
public sealed record BoClient(
    Customer Customer,
    long? LimitMinor,
    int LimitVersion,
    DateTimeOffset? FirstSaleAt,
    long DueMinor,
    long OverdueMinor,
    long RefundableMinor,
    IReadOnlyList<BoOpenInvoice> Open,
    DateTimeOffset? LastSaleAt = null);
