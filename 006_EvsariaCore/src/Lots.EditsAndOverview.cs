namespace Evsaria.Core;

/// Modifier fiche d'un lot — discipline optimistic-lock : l'UI détient
/// `ExpectedVersion` (version au moment où l'utilisateur ouvre la modale
/// d'édition), Core le vérifie via `EventStore.AppendAsync(
/// expectedVersion: ExpectedVersion)`. Si un autre caissier a modifié le
/// lot entre l'ouverture et la sauvegarde, l'append lève
/// `VersionConflictException` (motif "stream_version") — l'UI affiche "La
/// fiche a changé sur un autre poste, réouvrir pour éviter d'écraser".
///
/// Toutes les propriétés sont optionnelles : `null` = "ne pas toucher".
///
/// La règle "pas de changement = no-op idempotent" est appliquée par
/// `LotAggregate.Update` (champs identiques → HandleUpdate retourne avant
/// d'émettre `LotUpdated`). Le handler ne synthétise donc pas d'event lui-
/// même.
public sealed record UpdateLot(
    Guid Id,
    int ExpectedVersion,
    string? Number = null,
    DateOnly? ExpiryDate = null,
    string? Note = null,
    string? Reason = null);

/// Décote manuelle d'un lot (casse, oubli, péremption tardive). Émet
/// `LotWrittenOff` ET `StockMovementRecorded(LotWriteOff)` atomiquement
/// dans le même append. Le projector
/// `LotBalanceProjector` décremente alors le `LotBalance` du lot.
public sealed record WriteOffLot(
    Guid Id,
    Guid LotId,
    long QuantityMilli,
    string Reason);

/// Ligne du listing UI `/lots` : un `Lot` projeté + son statut
/// (`EXPIRED` / `EXPIRING` / `OK` / `NO_DLC` selon `Today + AlertDays` —
/// snapshot côté serveur, l'UI peut différer même si revalidée). `DaysLeft`
/// est renseigné uniquement pour `EXPIRED` et `EXPIRING`.
public sealed record LotRow(
    Lot Lot,
    string Status,
    int? DaysLeft);

/// Un produit suivi avec ses lots. `TotalMilli` = stock agrégé du produit
/// (somme du `CurrentStockProjector`). `InLotsMilli` = somme des soldes
/// non nuls des lots (quel que soit leur statut). `UnassignedMilli` =
/// `TotalMilli - InLotsMilli` — stock d'avant la traçabilité : dehors
/// des lots, à rattacher à un numéro de lot avant la prochaine vente.
public sealed record TrackedProduct(
    Guid ProductId,
    string Reference,
    string Name,
    string Unit,
    long TotalMilli,
    long InLotsMilli,
    long UnassignedMilli,
    IReadOnlyList<LotRow> Lots);

/// Vue agrégée toutes catégories de l'onglet web `Lots numérotés`.
/// Remplace le pattern par-catégorie (pas de `categoryId=Guid.Empty`).
/// `Products` ne contient QUE les produits avec au moins un lot non nul.
/// `ExpiredLots` / `ExpiringLots` comptent les lots `EXPIRED` / `EXPIRING`
/// (bandeaux). `ExpiredMilli` = quantité totale sur les lots `EXPIRED`.
public sealed record LotsOverview(
    DateOnly Today,
    int AlertDays,
    IReadOnlyList<TrackedProduct> Products,
    int ExpiredLots,
    int ExpiringLots,
    long ExpiredMilli);
