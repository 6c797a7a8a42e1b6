/*
 * Guards edits to customer and supplier records with optimistic concurrency: each identity change
 * checks that the request targets this record at the version the caller read, runs code and name
 * through Rules.Text with per-field length limits, rejects an unchanged pair, and returns a copy
 * with Version raised by one. Archived customers are refused for new documents.
 */
namespace Evsaria.Core;

public static class ArchivingRules
{
    public static void Check(Guid id, int current, Guid requestId, int expected)
    {
        // An id mismatch or a negative version fails with 422 before any version comparison is
        // made.
        if (requestId != id || expected < 0) throw new RuleException("INVALID_ID", "Fiche ou version invalide. / البطاقة أو النسخة غير صالحة.", 422);
        // Example: stored version 3 and a request expecting 2 means another edit came first, so
        // the result is 409.
        if (current != expected) throw new RuleException("VERSION_CONFLICT", "Cette fiche a changé. Rechargez-la avant de modifier. / تغيرت هذه البطاقة. أعد تحميلها قبل التعديل.", 409);
    }
    public static Customer Identity(Customer c, ChangePartnerIdentity r)
    {
        Check(c.Id, c.Version, r.Id, r.ExpectedVersion);
        var code = Rules.Text(r.Code, "Code client", 80);
        var name = Rules.Text(r.Name, "Nom client", 160);
        if (code == c.Code && name == c.Name) throw new RuleException("NO_CHANGE", "Le code et le nom sont déjà ceux-ci. / الرمز والاسم هما نفسهما من قبل.", 422);
        return c with { Code = code, Name = name, Version = c.Version + 1 };
    }
    public static Supplier Identity(Supplier s, ChangePartnerIdentity r)
    {
        Check(s.Id, s.Version, r.Id, r.ExpectedVersion);
        var code = Rules.Text(r.Code, "Code fournisseur", 40);
        var name = Rules.Text(r.Name, "Nom fournisseur", 180);
        if (code == s.Code && name == s.Name) throw new RuleException("NO_CHANGE", "Le code et le nom sont déjà ceux-ci. / الرمز والاسم هما نفسهما من قبل.", 422);
        return s with { Code = code, Name = name, Version = s.Version + 1 };
    }
    public static void RequireActive(Customer c)
    {
        if (c.Archived) throw new RuleException("CUSTOMER_ARCHIVED", $"Le client {c.Name} est archivé : réactivez sa fiche pour lui faire un nouveau document. / الزبون {c.Name} مؤرشف: أعد تفعيل بطاقته لإنشاء وثيقة جديدة له.", 409);
    }
}
