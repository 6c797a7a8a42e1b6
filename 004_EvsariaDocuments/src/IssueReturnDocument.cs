namespace Evsaria.Documents;

/// <summary>Document to issue for a return: its kind, the origin it reconciles, the
/// return itself and the template used for the generated document.</summary>
public sealed record IssueReturnDocument(
    string Kind, Guid OriginId, Guid ReturnId, Guid TemplateId,
    int TemplateVersion);
