/*
 * Builds and checks fixed snapshots of a customer statement. Create demands statement-management
 * permission, round-trips the statement through Wire.Json, and stamps the scope ids and format
 * version 1. It then hashes the archive and runs Verify on the result. Verify rejects empty ids,
 * another version, missing statement parts, an archive created before its statement, a wrong hash,
 * or a statement that CustomerStatementRules.Build no longer reproduces. Each rejection is a 409
 * RuleException coded STATEMENT_ARCHIVE_ALTERED.
 */
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Documents;

public sealed record StatementArchive(Guid Id, Guid TenantId, Guid SiteId, int FormatVersion,
    CustomerStatement Statement, DateTimeOffset CreatedAt, Guid CreatedBy, string Sha256);

public sealed record StatementArchiveSummary(Guid Id, Guid CustomerId, string CustomerCode, string CustomerName,
    DateTimeOffset GeneratedAt, DateTimeOffset CreatedAt, long DueMinor, long RefundableMinor, string Sha256);

public static class StatementArchiveRules
{
    private static string Json<T>(T value) => JsonSerializer.Serialize(value, Wire.Json);
    /// <summary>
    /// Sha256 is left out of the hashed object, so the stored digest can be recomputed and
    /// compared.
    /// </summary>
    private static string Hash(StatementArchive value) => TemplateRules.Hash(Json(new {
        value.Id, value.TenantId, value.SiteId, value.FormatVersion, value.Statement, value.CreatedAt, value.CreatedBy }));

    public static StatementArchive Create(Scope scope, Guid id, CustomerStatement statement, DateTimeOffset createdAt) {
        scope.Demand(Permission.ManageStatements);
        // Serializing and reading back stores the statement as the wire format sees it, so
        // Verify's JSON comparisons match what was hashed.
        var wire = JsonSerializer.Deserialize<CustomerStatement>(Json(statement), Wire.Json);
        var value = new StatementArchive(id, scope.TenantId, scope.SiteId, 1, wire!, createdAt, scope.UserId, "");
        value = value with { Sha256 = Hash(value) };
        Verify(value);
        return value;
    }

    public static void Verify(StatementArchive value) {
        Ensure(value.Id != Guid.Empty && value.TenantId != Guid.Empty && value.SiteId != Guid.Empty &&
               value.CreatedBy != Guid.Empty && value.FormatVersion == 1);
        Ensure(value.Statement is not null && value.Statement.Customer is not null && value.Statement.Invoices is not null);
        var model = value.Statement;
        Ensure(model.GeneratedAt != default && value.CreatedAt >= model.GeneratedAt);
        Ensure(Hash(value) == value.Sha256);
        // An archive is only trusted if its ledger still reproduces the archived balance.
        try {
            // Rebuilds the statement from its archived invoices and compares both JSON forms, so
            // any difference, including in totals, fails the check.
            Ensure(Json(CustomerStatementRules.Build(model.Customer, model.Invoices.Select(x =>
                new CustomerStatementSource(x.Sale, x.Payments, x.Credits, x.Reversals, x.PaymentReversals))
                .ToArray(), model.GeneratedAt)) == Json(model));
        } catch (RuleException) { throw new RuleException("STATEMENT_ARCHIVE_ALTERED",
            "Les écritures archivées ne concordent pas avec les soldes. / القيود المؤرشفة لا تتطابق مع الأرصدة.", 409); }
        catch (Exception exc) when (exc is OverflowException or NullReferenceException or ArgumentException)
        { throw new RuleException("STATEMENT_ARCHIVE_ALTERED", "Les écritures archivées sont invalides. / القيود المؤرشفة غير صالحة.", 409); }
    }
    /// <summary>
    /// DoesNotReturnIf(false) tells nullable analysis that the condition holds after the call, so
    /// later lines can dereference Statement without warnings.
    /// </summary>
    internal static void Ensure([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)] bool condition) {
        if (!condition) throw new RuleException("STATEMENT_ARCHIVE_ALTERED",
            "L’archive du relevé est incohérente ou altérée. / أرشيف كشف الحساب غير متطابق أو معدل.", 409);
    }
}
