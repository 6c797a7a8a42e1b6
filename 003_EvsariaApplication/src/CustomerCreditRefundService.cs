/*
 * Carries a read-only snapshot of one sale's credit and refund state: lines, totals, paid,
 * credited and due amounts, refundable amounts, restock lines and linked credits, refunds and
 * returns. A separate request record names a sale, an amount and a method for a refund preview.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Xml.Schema;
using Evsaria.Core;

namespace Evsaria.Application;

/// <summary>Stable read-only contract for one sale/credit/refund fold point.</summary>
public sealed record CustomerCreditPreview(
    Guid SaleId,
    string SaleNumber,
    Guid? CustomerId,
    string? CustomerName,
    string PricingMode,
    IReadOnlyList<CreditAvailable> Available,
    IReadOnlyList<SaleLine> Lines,
    Totals Totals,
    long PaidMinor,
    long CreditedMinor,
    long DueBeforeMinor,
    long DueAfterMinor,
    long RefundableAfterMinor,
    long? CashRefundableAfterMinor,
    bool CanRestock,
    IReadOnlyList<CustomerDeliveryLine> RestockLines,
    IReadOnlyList<CustomerCredit> Credits,
    IReadOnlyList<CustomerRefund> Refunds,
    IReadOnlyList<CreditReturnLink> Returns,
    RefundBalanceExpectation Balance)
{
    /// <summary>
    /// Expression-bodied, so every read yields 1 and no initializer can change it.
    /// </summary>
    public int IdentifiedDeliveryReturnsVersion => 1;
    /// <summary>
    /// Stays true unless an object initializer sets it.
    /// </summary>
    public bool ReturnIdentificationComplete { get; init; } = true;
    /// <summary>
    /// Defaults to a shared empty array, so an unset preview yields zero identities rather than
    /// null.
    /// </summary>
    public IReadOnlyList<ReturnProductIdentity> ReturnIdentities { get; init; }
        = Array.Empty<ReturnProductIdentity>();
    /// <summary>
    /// A fixed ceiling of 1,000,000,000 that no initializer can change.
    /// </summary>
    public long MaxQuantityMilli => 1_000_000_000L;
    /// <summary>
    /// Each preview gets its own empty dictionary unless one is supplied at init.
    /// </summary>
    public IReadOnlyDictionary<Guid, long> RefundStampAdjustments { get; init; }
        = new Dictionary<Guid, long>();
    public string SuggestedReference { get; init; } = "";
}

/// <summary>
/// AmountMinor is a long, matching the Minor-suffixed amounts in the preview.
/// </summary>
public sealed record CustomerRefundPreviewRequest(
    Guid SaleId,
    long AmountMinor,
    string Method);
