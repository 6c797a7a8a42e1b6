using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>
/// Command de saisie/ajustement de l'écriture d'ouverture du solde
/// initial fournisseur.
/// </summary>
/// <param name="AmountMinor">
/// Montant d'ouverture signé (int64).
/// </param>
/// <param name="Date">
/// Date du solde d'ouverture.
/// </param>
public sealed record SetSupplierOpening(
    Guid SupplierId,
    long AmountMinor,
    DateOnly? Date,
    int ExpectedInvoiceVersion);

/// <summary>
/// Vue relue de l'écriture d'ouverture d'un fournisseur.
/// </summary>
public sealed record SupplierOpeningView(
    Guid SupplierId,
    long AmountMinor,
    long PaidMinor,
    DateOnly? Date,
    int InvoiceVersion,
    bool Locked,
    string? Number);
