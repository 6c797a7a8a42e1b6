namespace Evsaria.Core;

/// <summary>Suppression d'une conformité, gardée par la version attendue.</summary>
public sealed record DeletePcDoc(Guid Id, int ExpectedVersion);

/// <summary>Ligne de tarif importée : référence fournisseur, OEM, libellé, prix en unités mineures,
/// produit rattaché éventuel et statut.</summary>
public sealed record PcImportRow(string SupplierRef, string Oem, string Name, long PriceMinor, Guid? ProductId, string Status);

/// <summary>Intégration d'un lot de tarif d'un fournisseur, avec ou sans mise à jour des coûts.
/// Commande sans version.</summary>
public sealed record ApplyPcImport(Guid Id, Guid SupplierId, bool UpdateCosts, IReadOnlyList<PcImportRow> Rows, int Lines);

/// <summary>Lot intégré et ses compteurs : mises à jour, créations, équivalences, lignes ignorées et fiches.</summary>
public sealed record PcImportResult(PcImport Import, int Updated, int Created, int Equivs, int Skipped = 0, int Sheets = 0);

/// <summary>Action sur une conformité hors-parcours. <c>Action</c> dit laquelle ; <c>Pay</c> (mode de règlement)
/// et <c>DepositFate</c> (sort des arrhes) sont facultatifs.</summary>
public sealed record PcSpecialAction(Guid Id, int ExpectedVersion, string Action, string? Pay = null, string? DepositFate = null);

/// <summary>Action sur une consignation, gardée par la version attendue.</summary>
public sealed record PcConsigneAction(Guid Id, int ExpectedVersion, string Action);

/// <summary>Retour déclaré : type et quantité.</summary>
public sealed record PcCoreReturn(string Type, int Quantity);
