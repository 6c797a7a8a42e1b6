namespace Evsaria.Core;

using System.Text.Json.Serialization;

/// <summary>
/// Upsert van een draft-verkoop (WRITE command).
/// </summary>
/// <param name="Id">Id van de draft.</param>
/// <param name="ExpectedVersion">0 = nieuw; anders de verwachte sterke versie.</param>
/// <param name="CustomerName">Klant naam (mag leeg zijn).</param>
/// <param name="Lines">De basket-lijnen (ProductId + QuantityMilli + ProductVersion + tariff + discount).</param>
/// <param name="CustomerId">Koppel aan een relatie (relationID).</param>
/// <param name="BasketDiscountBps">korting over het totaal in basispunten (bv. 1000 = 10%).</param>
/// <param name="BasketDiscountMinor">vaste korting over het totaal (in minors).</param>
/// <param name="BasketDiscountReason">reden van de korting over het totaal.</param>
/// <param name="PricingVersion">prijslijst-versie waartegen gezien is.</param>
/// <param name="ApprovalPin">PIN voor goedkeuring van een korting.</param>
public sealed record SaveDraft(
    Guid Id,
    int ExpectedVersion,
    string CustomerName,
    IReadOnlyList<BasketLine> Lines,
    Guid? CustomerId = null,
    int BasketDiscountBps = 0,
    long BasketDiscountMinor = 0,
    string? BasketDiscountReason = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int PricingVersion = 0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ApprovalPin = null);
