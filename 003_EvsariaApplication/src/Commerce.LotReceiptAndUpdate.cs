/*
 * Three entry points each open a unit of work for the scope and run their work inside it.
 * ReceiveWithLotsAsync hands the lot receipt to its core method and commits once that method
 * returns. CorrectInvoiceAsync runs the correction core and returns its result with the request's
 * SaleId. UpdateLotAsync edits a lot's number, expiry and note. It checks the lot's version first,
 * appends a history event, and then commits.
 */
using Evsaria.Core;
using System.Runtime.CompilerServices;
namespace Evsaria.Application;

public sealed partial class Commerce
{


    public async Task<(ReceiptWithLots Doc, Guid Id)> ReceiveWithLotsAsync(Scope scope, ReceivePurchaseWithLots request, CancellationToken ct = default)
    {
        await using IUnitOfWork tx = await _dataStore.BeginAsync(scope, ct);
        // The commit is reached only after the core returns, so a refusal thrown there leaves
        // nothing committed.
        ReceiptWithLots receipt = await ReceiveWithLotsCoreAsync(tx, scope, request, ct);
        await tx.CommitAsync(ct);
        return (receipt, receipt.Id);
    }

    public async Task<(InvoiceCorrectionResult Result, Guid SaleId)> CorrectInvoiceAsync(Scope scope, CorrectInvoice request, CancellationToken ct = default)
    {
        await using IUnitOfWork tx = await _dataStore.BeginAsync(scope, ct);
        // The sale id returned is the one from the request, not one read from the result.
        InvoiceCorrectionResult result = await CorrectInvoiceCoreAsync(tx, scope, request, true, ct);
        return (result, request.SaleId);
    }

    public async Task<(Lot Lot, Guid Id)> UpdateLotAsync(Scope scope, UpdateLot request, CancellationToken ct = default)
    {
        await using IUnitOfWork tx = await _dataStore.BeginAsync(scope, ct);
        // Lot support must be available before any lot is read.
        await RequireLotsAsync(tx, ct);
        Lot lot = await tx.LotAsync(request.Id, ct) ?? throw new RuleException("NOT_FOUND", "Lot introuvable. / الحصة غير موجودة.", 404);
        _ = await tx.ProductAsync(lot.ProductId, true, ct);
        // The lot is read again after the article load so the version check and edit use the
        // latest stored state rather than the first read.
        lot = await tx.LotAsync(request.Id, ct) ?? throw new RuleException("NOT_FOUND", "Lot introuvable. / الحصة غير موجودة.", 404);
        // Optimistic concurrency: a stale ExpectedVersion fails with 409 instead of overwriting
        // another edit.
        if (lot.Version != request.ExpectedVersion)
            throw new RuleException("VERSION_CONFLICT", "Le lot a changé. Rechargez-le. / تغيرت الحصة. أعد تحميلها.", 409);
        string reason = Rules.Text(request.Reason, "Motif de la correction", 240);
        // The normalised number is the one compared against the article's other lots, and it is
        // also the one saved.
        string number = LotRules.Number(request.Number);
        // a lot number is unique per article
        if (number != lot.Number && (await tx.LotsAsync(lot.ProductId, ct)).Any(l => l.Number == number))
            throw new RuleException("DUPLICATE_LOT", "Ce numéro de lot existe déjà pour cet article. / رقم الحصة هذا موجود مسبقا لهذه المادة.", 409);
        DateTimeOffset now = clock.GetUtcNow();
        // Each edit raises Version by one, so version 3 becomes 4. It also appends an Update event
        // whose text keeps the old number and expiry, written as dd/MM/yyyy or "sans date".
        Lot edited = lot with
        {
            Number = number,
            ExpiryDate = LotRules.Expiry(request.ExpiryDate), Note = HrRules.Optional(request.Note, "Note", 240),
            Version = lot.Version + 1,
            History = [.. lot.History, new("Update", scope.UserId, now, reason + $" (avant : {lot.Number}, {lot.ExpiryDate?.ToString("dd/MM/yyyy") ?? "sans date"})")]
        };
        await tx.SaveLotAsync(edited, ct);
        await tx.CommitAsync(ct);
        return (edited, edited.Id);
    }
}
