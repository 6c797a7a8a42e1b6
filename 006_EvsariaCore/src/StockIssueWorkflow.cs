/*
 * Immutable records for a stock issue: an article with its packagings, a warehouse with its
 * available amount, lot options, and a request. Every quantity is a long field whose name ends in
 * Milli.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Evsaria.Core;

public sealed record StockIssueArticle(Guid Id, string Reference, string Name, string Unit,
    int Version, IReadOnlyList<StockIssuePackaging> Packagings);

public sealed record StockIssuePackaging(string Name, long QuantityMilli);

public sealed record StockIssueWarehouse(Guid Id, string Name, long AvailableMilli);

/// <summary>
/// Id, ExpiryDate and Version are nullable, so a lot option can exist without an identifier or
/// version.
/// </summary>
public sealed record StockIssueLotOption(Guid? Id, string Number,
    DateOnly? ExpiryDate, int? Version, long AvailableMilli);

/// <summary>
/// The request carries expected product version, revision and warehouse amount next to the quantity
/// and reason.
/// </summary>
public sealed record StockIssueRequest(Guid ProductId, int ExpectedProductVersion,
    long ExpectedRevision, Guid WarehouseId, long ExpectedWarehouseMilli,
    long QuantityMilli, string Reason,
    IReadOnlyList<StockIssueSerialChoice> Serials,
    IReadOnlyList<StockIssueLotChoice> Lots);
