using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>Envio do rascunho à cozinha.</summary>
public sealed record RestaurantKitchenBatch(Guid Id, DateTimeOffset At, Guid UserId,
    IReadOnlyList<RestaurantKitchenLine> Lines);

/// <summary>Planta de sala do restaurante (contexto de serviço).</summary>
public sealed record RestaurantTable(string Id, string Label, int Seats, string Zone);

/// <summary>
/// Comanda do restaurante. O <c>Version</c> do registo é a versão de casa confirmada; o
/// rascunho é o <see cref="Lines"/> local, versionado com <see cref="DraftVersion"/>.
/// </summary>
public sealed record RestaurantOrder(
    Guid Id,
    int Version,
    string Status,          // open | invoiced | closed | cancelled
    string Mode,            // table | takeaway | delivery
    string? TableId,
    string Label,
    int Covers,
    IReadOnlyList<RestaurantLine> Lines,
    int DraftVersion,
    DateTimeOffset OpenedAt,
    DateTimeOffset UpdatedAt,
    Guid UserId,
    IReadOnlyList<RestaurantKitchenBatch> Kitchen,
    /// <summary>Cliente da comanda.</summary>
    Guid? CustomerId = null,
    /// <summary>
    /// Venda gerada pela facturação da comanda.
    /// </summary>
    Guid? SaleId = null,
    string? SaleNumber = null,
    string? CancelReason = null,
    /// <summary>Parte activa (cobrança dividida); fora do JSON sem cobrança.</summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? ActivePartId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<RestaurantPaidPart>? Parts = null,
    /// <summary>
    /// Pré-conta impressa. Fora do JSON sem pedido.
    /// </summary>
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    RestaurantBill? Bill = null);
