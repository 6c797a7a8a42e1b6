/*
 * Applies one requested action to an expense as a small state machine and returns the new record
 * with an audit entry appended. Apply checks the id and the optimistic version, normalises the
 * optional reason, then picks a helper from the action and the current Status. Draft can be
 * edited, approved or cancelled; Approved can be reopened, paid or cancelled; Paid and Cancelled
 * accept no action. Every successful step raises Version by one, Create starting at 1, and adds
 * one ExpenseEvent.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>Expense record with its audited history.</summary>
public sealed record Expense(
    Guid Id,
    int Version,
    string Description,
    string Category,
    long AmountMinor,
    string Status,
    string? PaymentMethod,
    DateTimeOffset CreatedAt,
    IReadOnlyList<ExpenseEvent> History,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateOnly? Day = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Piece = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? PaidBy = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? CashSessionId = null);

/// <summary>An audited change to an expense.</summary>
public sealed record ChangeExpense(
    Guid Id,
    int ExpectedVersion,
    string Action,
    string? Description = null,
    string? Category = null,
    long AmountMinor = 0,
    string? PaymentMethod = null,
    string? Reason = null);

/// <summary>Expense lifecycle rules.</summary>
public static class ExpenseRules
{
    /// <summary>Valide la transition et retourne la dépense et son journal.</summary>
    public static Expense Apply(Expense? previous, ChangeExpense request, Scope scope, DateTimeOffset at)
    {
        if (request.Id == Guid.Empty)
        {
            throw new RuleException("INVALID_ID", "Identifiant requis. / المعرف مطلوب.", 422);
        }
        // Version carried by the record (0 when the expense does not exist yet),
        // compared to what the client expects before calling (optimistic locking).
        if ((previous?.Version ?? 0) != request.ExpectedVersion)
        {
            // A missing expense counts as version 0, so a create must send ExpectedVersion 0. A
            // create against an existing expense whose version matches gets past this check and
            // fails later with EXPENSE_EXISTS.
            throw new RuleException(
                "VERSION_CONFLICT", "Cette dépense a changé. Rechargez-la. / تغير هذا المصروف. أعد تحميله.", 409);
        }

        // A blank or whitespace-only reason becomes null. The Edit, Reopen and Cancel helpers
        // treat null as a missing reason.
        var reason = string.IsNullOrWhiteSpace(request.Reason) ? null : Rules.Text(request.Reason, "Motif", 240);
        // Arm order matters. "Create" comes before the null guard so it can run without a previous
        // record. After that guard, the later arms can dereference previous.
        var next = request.Action switch
        {
            "Create" => Create(previous, request, at),
            _ when previous is null => throw new RuleException("NOT_FOUND", "Dépense introuvable. / المصروف غير موجود.", 404),
            "Edit" when previous.Status == "Draft" => Edit(previous, request, reason),
            "Reopen" when previous.Status == "Approved" => Reopen(previous, reason),
            "Approve" when previous.Status == "Draft" => previous with { Status = "Approved", Version = previous.Version + 1 },
            "Pay" when previous.Status == "Approved" => PayWith(previous, request),
            "Cancel" when previous.Status is "Draft" or "Approved"
                => Cancel(previous with { Status = "Cancelled", Version = previous.Version + 1 }, reason),
            _ => throw new RuleException(
                "EXPENSE_TRANSITION",
                "Cette action n’est pas possible dans l’état actuel. " +
                "Une dépense payée ne peut pas être supprimée ni annulée. / " +
                "هذه العملية غير ممكنة في الحالة الحالية. لا يمكن حذف أو إلغاء مصروف مدفوع.", 409)
        };

        // Before and after values are kept only for Edit. Edit is the only action that changes
        // description, category or amount, and reaching here with "Edit" means previous was not
        // null. Example: correcting 1500 to 1800 stores 1500 in changes and 1800 in applied.
        var changes = request.Action == "Edit"
            ? new ExpenseValues(previous!.Description, previous.Category, previous.AmountMinor)
            : null;
        var applied = request.Action == "Edit"
            ? new ExpenseValues(next.Description, next.Category, next.AmountMinor)
            : null;
        var entry = new ExpenseEvent(request.Action, scope.UserId, at, reason, changes, applied);

        // Create starts from an empty history, so its own event becomes the first entry. Example:
        // create (v1), approve with ExpectedVersion 1 (v2), pay with ExpectedVersion 2 (v3) leaves
        // three entries.
        return next with { History = [.. next.History, entry] };
    }

    private static Expense Create(Expense? previous, ChangeExpense request, DateTimeOffset at)
    {
        if (previous is not null)
        {
            throw new RuleException("EXPENSE_EXISTS", "Cette dépense existe déjà. / هذا المصروف موجود من قبل.", 409);
        }
        // Rules.Money runs first, then the explicit test refuses a zero amount with INVALID_MONEY.
        Rules.Money(request.AmountMinor);
        if (request.AmountMinor == 0)
        {
            throw new RuleException("INVALID_MONEY", "Le montant doit être positif. / يجب أن يكون المبلغ موجبا.", 422);
        }
        // A new expense is a Draft at version 1 with no payment method and an empty history. Day,
        // Piece, PaidBy and CashSessionId keep their null defaults.
        return new Expense(
            request.Id,
            1,
            Rules.Text(request.Description, "Libellé", 180),
            Rules.Text(request.Category, "Catégorie", 80),
            request.AmountMinor,
            "Draft",
            null,
            at,
            []);
    }

    private static Expense Edit(Expense previous, ChangeExpense request, string? reason)
    {
        // The reason is checked before the amount, so a correction without a reason fails with
        // REASON_REQUIRED even if the amount is also invalid.
        if (reason is null)
        {
            throw new RuleException("REASON_REQUIRED", "Indiquez le motif de correction. / اذكر سبب التصحيح.", 422);
        }
        Rules.Money(request.AmountMinor);
        if (request.AmountMinor == 0)
        {
            throw new RuleException("INVALID_MONEY", "Le montant doit être positif. / يجب أن يكون المبلغ موجبا.", 422);
        }
        // Only description, category, amount and version change. Status, payment method and the
        // optional fields carry over unchanged.
        return previous with
        {
            Description = Rules.Text(request.Description, "Libellé", 180),
            Category = Rules.Text(request.Category, "Catégorie", 80),
            AmountMinor = request.AmountMinor,
            Version = previous.Version + 1
        };
    }

    /// <summary>
    /// Moving an Approved expense back to Draft needs a reason, which Apply stores in the audit
    /// entry.
    /// </summary>
    private static Expense Reopen(Expense previous, string? reason)
    {
        if (reason is null)
        {
            throw new RuleException(
                "REASON_REQUIRED", "Indiquez le motif du retour en brouillon. / اذكر سبب الإعادة إلى مسودة.", 422);
        }
        return previous with { Status = "Draft", Version = previous.Version + 1 };
    }

    private static Expense PayWith(Expense previous, ChangeExpense request)
    {
        // Closed set of payment methods.
        if (request.PaymentMethod is not ("Cash" or "Transfer" or "Cheque"))
        {
            throw new RuleException(
                "INVALID_PAYMENT_METHOD",
                "Choisissez espèces, virement ou chèque. / اختر نقدا أو تحويلا أو صكا.", 422);
        }
        return previous with
        {
            Status = "Paid",
            PaymentMethod = request.PaymentMethod,
            Version = previous.Version + 1
        };
    }

    /// <summary>
    /// Receives the record already switched to Cancelled with its version raised. Throwing for a
    /// missing reason discards that copy, and nothing is returned.
    /// </summary>
    private static Expense Cancel(Expense next, string? reason)
    {
        if (reason is null)
        {
            throw new RuleException(
                "REASON_REQUIRED", "Le motif d’annulation est obligatoire. / سبب الإلغاء إجباري.", 422);
        }
        return next;
    }
}

/// <summary>A file attached to an expense (metadata only).</summary>
public sealed record ExpenseFile(
    Guid Id, Guid ExpenseId, string Name, string ContentType, int Size, DateTimeOffset CreatedAt, Guid CreatedBy);
