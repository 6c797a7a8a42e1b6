// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from Commerce.ChequeRejection:CorrectSalesDocumentAsync (another CorrectSalesDocument: Lines/Issue/DocumentPayments/RefundPayments/Payment, Consume tokens, AuthorizeSalesCorrectionAsync/ExecuteCorrectedSalesDocumentAsync exist nowhere; rewritten on Core's record through the chain correction):339
    // Sales modification is intentionally not a monolithic ExecuteAsync lambda.
    // Idempotency, permission order, store locking, one SQLite BEGIN IMMEDIATE,
    // fault injection and rollback remain exactly in ExecuteAsync. These private
    // stages perform only isolated validation or projection work inside that
    // already-open transaction; the appended audit/idempotency projection commits
    // once and only after every stage has completed.
    public Task<SalesDocumentCorrection> CorrectSalesDocumentAsync(Scope scope, Guid commandId,
        CorrectSalesDocument? request, CancellationToken ct = default)
    {
        if (request is null)
            throw new RuleException("INVALID_REQUEST", "Correction requise. / التصحيح مطلوب.", 400);
        scope.Demand(Permission.StockRead);
        scope.Demand(Permission.PaymentRead);
        if (request.Kind == "Invoice") scope.Demand(Permission.PaymentEdit);
        return ExecuteAsync(scope, Permission.SaleWrite, commandId, "sales.document.corrected", request, async tx =>
        {
            var claimed = request with
            {
                Lines = request.Lines?.Select(l => ValidateSalesInput(l, 5000)).ToArray() ?? [],
                Reason = Text(request.Reason, "Motif", 1000),
                Issue = ValidateIssueSet(
                    request.Issue?.WithOnly(request.Kind == "Invoice" ? "F" : "AC"),
                    IssueFieldCapabilities(request.Kind, "Correct")),
                DocumentPayments = request.DocumentPayments?.Select(x =>
                    x with { AmountMinor = Need(x.AmountMinor, token: true) }).ToArray(),
                DocumentPaymentMethod = Trim(request.DocumentPaymentMethod, "Método de pagamento", 80),
                RefundPayments = request.RefundPayments?.Select(x =>
                    x with { AmountMinor = Need(x.AmountMinor, token: true) }).ToArray(),
                Payment = request.Payment is { } finalPayment
                    ? finalPayment with
                    {
                        AmountMinor = finalPayment.AmountMinor < 0
                            ? checked(finalPayment.AmountMinor * -1)
                            : Need(finalPayment.AmountMinor),
                        Method = Trim(finalPayment.Method, "Método de pagamento", 80),
                        CashConfirmed = true
                    }
                    : null
            };
            // Invoice corrections cost more tokens, plus one per document payment. Other
            // corrections add one token when a final payment is given.
            var tokenCost = claimed.Kind == "Invoice"
                ? 15L + (claimed.DocumentPayments?.Count ?? 0)
                : 8L + (claimed.Payment is null ? 0 : 1);
            Consume(2 + (claimed.Lines?.Count ?? 0) * 3 + (claimed.GiftLines?.Count ?? 0)
                + (claimed.DocumentPayments?.Count ?? 0)
                + (claimed.RefundPayments?.Count ?? 0) * 5, tokenCost);
            var previousSale = await AuthorizeSalesCorrectionAsync(tx, scope, claimed, ct);
            return await ExecuteCorrectedSalesDocumentAsync(tx, scope, claimed, previousSale, ct);
        }, ct);
    }
}
