using System.Text.Json.Serialization;
using Evsaria.Core;

namespace Evsaria.Documents;

/// <summary>A rendered credit document, and everything needed to locate the exact document it represents.</summary>
public sealed record CreditPrintJob(
    Guid Id,
    Sale Sale,
    CustomerCredit Credit,
    TemplateVersion Template,
    DateTimeOffset CreatedAt,
    Guid CreatedBy,
    string Html,
    string Sha256,
    PrintIdentity? Identity = null,
    PrintTerms? Terms = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    int Edition = 0);

/// <summary>One stored credit print job's lightweight identity, without its <c>Html</c>.</summary>
/// <remarks>
/// <c>SaleId</c>/<c>CreditId</c> identify the sale and credit the document was issued for.
/// <c>Number</c>/<c>TemplateName</c> are the issued document's stored snapshot values.
/// </remarks>
public sealed record CreditJobSummary(
    Guid Id,
    Guid SaleId,
    Guid CreditId,
    string Number,
    string TemplateName,
    int TemplateVersion,
    DateTimeOffset CreatedAt,
    string Sha256);
