/*
 * Immutable records for stock links: requests to save or remove a link, each carrying an expected
 * version, the stored link with its details, and a versioned configuration that holds the links.
 */
namespace Evsaria.Core;

public sealed record SaveHabillementStockLink(
    Guid Id,
    int ExpectedVersion,
    string Mode,
    HabillementStockSelection Selection);

public sealed record RemoveHabillementStockLink(Guid Id, int ExpectedVersion);

/// <summary>
/// WarehouseCode and WarehouseName sit outside the positional parameters, so they stay null unless
/// set with an object initializer or a with-expression.
/// </summary>
public sealed record HabillementStockLink(
    Guid Id,
    string Mode,
    HabillementStockSelection Selection,
    string HaModelKey,
    string HaModelReference,
    string HaModelName,
    string HaShopKey,
    string HaShopName,
    string HaDimensionsSignature,
    DateTimeOffset At,
    Guid By)
{
    /// <summary>Code de l'entrepôt propriétaire de la sélection.</summary>
    public string? WarehouseCode { get; init; }

    /// <summary>Libellé de l'entrepôt propriétaire de la sélection.</summary>
    public string? WarehouseName { get; init; }
}

/// <summary>
/// Record equality compares Links by reference, not element by element, so two configurations with
/// equal contents in separate lists are not equal.
/// </summary>
public sealed record HabillementStockConfiguration(
    int Version,
    IReadOnlyList<HabillementStockLink> Links);
