/*
 * Declares immutable records for Habillement point-of-sale data: a local stock resolution that
 * ties a sale and ledger version to a regularization and a reversal document, checkout requests
 * carrying expected versions and lines, and return lines keyed by sale line.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Evsaria.Core;

internal sealed record HabillementLocalStockResolution(
    Guid SaleId,
    int LocalLedgerVersion,
    StockRegularization Native,
    StockDocument ReversalDocument)
{
    /// <summary>
    /// Kind keeps this fixed tag unless an object initializer sets another.
    /// </summary>
    public string Kind { get; init; } = "ha.pos.local.resolve.v1";
    public DateTimeOffset At { get; init; }
    public Guid By { get; init; }
    public Guid DeviceId { get; init; }
    public string OriginSha256 { get; init; } = "";
    public string TransitionSha256 { get; init; } = "";
}

internal sealed partial record HaCheckoutExpectedModel(Guid DocumentId, int Version);
internal sealed record HaCheckoutLine(Guid LineId, Guid ModelDocumentId, int ColorIndex, string Size, int Quantity);
/// <summary>
/// Lines refer to models by ModelDocumentId, while Models lists document ids with expected
/// versions.
/// </summary>
internal sealed record CheckoutHabillement(
    Checkout Checkout,
    Guid ShopDocumentId,
    int ExpectedConfigurationVersion,
    IReadOnlyList<HaCheckoutExpectedModel> Models,
    IReadOnlyList<HaCheckoutLine> Lines);

internal sealed record HaPosReturnLine(Guid SaleLineId, int Quantity);
