using System.Security.Cryptography;

namespace Evsaria.Core;

/// <summary>
/// Immutable outcome of one checkout sale, tying the sale to the stock ledger version and warehouse
/// it was booked against; Native carries the platform-specific payload.
/// </summary>
internal sealed record HabillementPosResult<TNative>(
    Guid SaleId,
    int LedgerVersion,
    Guid WarehouseId,
    TNative Native,
    IReadOnlyList<HaPosLineState> Lines)
    : IHabillementPosNativeResult
{
    /// <summary>
    /// Exposes Native untyped through the interface; the null-forgiving operator only silences the
    /// compiler, so a null Native still comes back as null.
    /// </summary>
    object IHabillementPosNativeResult.NativeObject => Native!;
    /// <summary>
    /// Versioned tag identifying this result shape; change it when the serialized form changes.
    /// </summary>
    public string Kind { get; init; } = "ha.pos.v1";
    public string Action { get; init; } = "";
    public DateTimeOffset At { get; init; }
    public Guid By { get; init; }
    public Guid DeviceId { get; init; }
    public string OriginSha256 { get; init; } = "";
    public string StockSha256 { get; init; } = "";
    public string SaleSha256 { get; init; } = "";
    /// <summary>Preuve détaillée du stock tenu par cet appareil après l’exportation de cette vente. Omise à la sérialisation lorsqu’elle est absente.</summary>
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public HaLocalStockProof? LocalStockProof { get; init; }
}
