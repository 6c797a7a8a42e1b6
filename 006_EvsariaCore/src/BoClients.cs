/*
 * Records that carry the BackOffice client screen's data: the clients, their payments, the tariff
 * names, and whether credit limits apply. A separate record carries the save command for one
 * client.
 */
namespace Evsaria.Core;

public sealed record BoCustomerPayment(Guid Id, DateTimeOffset At, Guid CustomerId, string Method,
    string Reference, long AmountMinor, string SaleNumber);

public sealed record BoClientsData(IReadOnlyList<BoClient> Clients, IReadOnlyList<BoCustomerPayment> Payments,
    IReadOnlyList<string> Tariffs, bool CreditLimits);

/// <summary>
/// ExpectedVersion and LimitVersion are separate fields, so the client and its LimitMinor each
/// carry their own version number.
/// </summary>
public sealed record SaveBoClient(Guid Id, int ExpectedVersion, string Name, string NameAr, string Type,
    string City, string Phone, string TaxId, string Tariff, long? LimitMinor, int LimitVersion,
    string? Contact = null, string? Address = null, string? RegistrationNumber = null,
    string? StatisticalId = null, string? Nin = null, string? Rib = null, string? ArticleId = null,
    string? Geo = null, string? Email = null);
