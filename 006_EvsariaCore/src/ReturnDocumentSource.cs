/*
 * Records bundle a sale with optional delivery and return records, and a versioned choice of two
 * optional serials.
 */
namespace Evsaria.Core;

public sealed record ReturnDocumentSource(
    Sale Sale,
    CustomerDelivery? Delivery,
    PosReturn? PosReturn,
    CustomerReturn? CustomerReturn);

public sealed record ReturnSerialChoice(
    Guid Id,
    int ExpectedVersion,
    string? Serial = null,
    string? Serial2 = null);
