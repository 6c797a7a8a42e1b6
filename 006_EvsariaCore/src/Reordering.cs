namespace Evsaria.Core;

// Faits bruts d'un article pour le réapprovisionnement : stock, entrées attendues
// et sorties engagées (en millièmes d'unité), coût et taxe, dernier fournisseur.
public sealed record ReorderFacts(
    System.Guid ProductId,
    string Reference,
    string Name,
    string Unit,
    long CostMinor,
    int TaxBps,
    long StockMilli,
    long PendingMilli,
    long OutMilli,
    System.Guid? LastSupplierId);

// Ligne de réapprovisionnement : les faits de l'article, sa conso quotidienne,
// sa couverture en jours, la règle appliquée, le statut et les quantités suggérées.
public sealed record ReorderRow(
    System.Guid ProductId,
    string Reference,
    string Name,
    string Unit,
    long CostMinor,
    int TaxBps,
    long StockMilli,
    long PendingMilli,
    long OutMilli,
    long DailyMilli,
    int? CoverDays,
    ReorderRule Rule,
    System.Guid? LastSupplierId,
    string Status,
    long SuggestedMilli,
    long SuggestedMinMilli,
    long SuggestedTargetMilli);

// Fournisseur proposable pour une commande de réapprovisionnement.
public sealed record ReorderSupplier(
    System.Guid Id,
    string Code,
    string Name);
