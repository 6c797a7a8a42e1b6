using System.Text.Encodings.Web;
using System.Text.Json;

namespace Evsaria.Core;

/// <summary>
/// Optimistic-concurrency save of the invoicing profile; ExpectedVersion must match the stored
/// version. Identity and registry numbers stay strings, so leading zeros and formatting survive.
/// StampDuty defaults to true and DueDays to 0, so payloads omitting them print the stamp block and
/// make invoices due on receipt.
/// </summary>
public sealed record SaveCompanyProfile(
    int ExpectedVersion,
    string Name,
    string LegalForm,
    string Activity,
    string Address,
    string Phone,
    string Email,
    string Website,
    string Nif,
    string Nis,
    string Rc,
    string Ai,
    string Capital,
    string CnasEmployer,
    string BankName,
    string Rib,
    string Footer,
    string PaymentTerms,
    bool TrialMode,
    // v1.9.8 — when false, suppress the timbre-fiscal block on printouts.
    bool StampDuty = true,
    // v1.9.8 — payment grace window applied to fresh invoices' DueDate.
    // 0 = due on receipt.
    int DueDays = 0,
    bool StampDutyOnTickets = false,
    string? PartyIds = null);

/// <summary>
/// Logo upload carries the image as Base64 text with its content type, checked against the same
/// profile version.
/// </summary>
public sealed record SaveCompanyLogo(int ExpectedVersion, string ContentType, string Base64);

/// <summary>
/// Buyer / supplier block rendered on a customer / provider invoice
/// print-out.
/// </summary>
public sealed record PrintParty(
    string Name,
    string? Code = null,
    string? Kind = null,
    string? Address = null,
    string? Phone = null,
    string? Email = null,
    string? Nif = null,
    string? Nis = null,
    string? Rc = null,
    string? Ai = null,
    string? Nin = null,
    string? Rib = null,
    string? Activity = null);
