using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

// Ligne de comptage d'inventaire.
// Quantités attendue et comptée au millième. Version du produit
// attendue optionnelle, omise du JSON quand elle est absente.
public sealed record WarehouseCountLine(
    Guid ProductId, long ExpectedMilli, long CountedMilli,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ExpectedProductVersion = null);

// CountWarehouse : session de comptage physique d'un entrepôt,
// avec son motif et ses lignes de comptage.
public sealed record CountWarehouse(
    Guid Id,
    Guid WarehouseId,
    string Reason,
    IReadOnlyList<WarehouseCountLine> Lines
);

// Document de mouvement de stock. Les quantités sont des entiers
// en millièmes (1/1000) : arithmétique exacte, pas d'arrondi.
// Cancel, ReversalOf et Identities sont omis du JSON quand ils
// sont absents.
public sealed record WarehouseDocument(
    Guid Id,
    string Number,
    string Kind,
    DateTimeOffset At,
    Guid UserId,
    Guid FromWarehouseId,
    Guid ToWarehouseId,
    string Reason,
    IReadOnlyList<WarehouseDocumentLine> Lines,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DocCancel? Cancel = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? ReversalOf = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] WarehouseTransferIdentities? Identities = null
);

// Ligne de document : quantités before, after, delta au millième.
// CountedMilli : quantité comptée, optionnelle.
public sealed record WarehouseDocumentLine(
    Guid ProductId,
    string Reference,
    string Name,
    string Unit,
    long BeforeMilli,
    long AfterMilli,
    long DeltaMilli,
    long? CountedMilli = null
);
