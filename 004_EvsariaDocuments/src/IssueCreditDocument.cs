namespace Evsaria.Documents;

/// <summary>The "issue a credit document" command a screen sends.</summary>
/// <remarks>
/// The template is always named by <c>TemplateId</c> + <c>TemplateVersion</c>.
/// </remarks>
public sealed record IssueCreditDocument(Guid SaleId, Guid CreditId, Guid TemplateId, int TemplateVersion);
