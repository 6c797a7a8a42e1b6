using System.Globalization;
using System.Text.Json;
using Evsaria.Application;
using Evsaria.Core;
using Evsaria.Postgres;
using Microsoft.AspNetCore.Http.HttpResults;

namespace Evsaria.Server;

internal static class DraftSyncEndpoints
{
    public static void MapDraftSyncEndpoints(this RouteGroupBuilder api)
    {
        api.MapGet("/document-drafts", (HttpContext c, DraftSyncStore drafts, CancellationToken ct) =>
            drafts.ListAsync(ScopeOf(c), ct));
        // A missing draft becomes a 404 here rather than a null response body.
        api.MapGet("/document-drafts/{id:guid}", async (Guid id, HttpContext c, DraftSyncStore drafts, CancellationToken ct) =>
            await drafts.GetAsync(ScopeOf(c), id, ct) ?? throw new RuleException("DRAFT_NOT_FOUND", "Brouillon introuvable. / المسودة غير موجودة.", 404));

        api.MapPost("/document-drafts/save", (Command<SaveDraftRequest> cmd, HttpContext c, DraftSyncStore drafts, CancellationToken ct) =>
        {
            // The null-conditional also covers a request with no body, so both cases give the same
            // 400.
            if (cmd?.Request is null) throw new RuleException("INVALID_REQUEST", "Le brouillon est requis. / المسودة مطلوبة.", 400);
            return drafts.SaveAsync(ScopeOf(c), cmd.CommandId, cmd.Request, ct);
        });
        api.MapPost("/document-drafts/retire", (Command<RetireDraftRequest> cmd, HttpContext c, DraftSyncStore drafts, CancellationToken ct) =>
        {
            if (cmd?.Request is null) throw new RuleException("INVALID_REQUEST", "Le brouillon est requis. / المسودة مطلوبة.", 400);
            return drafts.RetireAsync(ScopeOf(c), cmd.CommandId, cmd.Request, ct);
        });

        api.MapPost("/document-drafts/issue", Issue);
    }

    // The single first issue: the exact frozen snapshot becomes one document.
    private static async Task<IResult> Issue(RetireDraftRequest request, HttpContext c, DraftSyncStore drafts, Commerce commerce, CancellationToken ct)
    {
        var scope = ScopeOf(c);
        // The lock spans the whole check, freeze, create and record sequence, so two issue calls
        // for the same draft cannot interleave.
        return await drafts.WithIssueLockAsync<IResult>(scope, request.Id, async () =>
        {
            // Validate the draft before the issue begins.
            ToDocument(await drafts.GetAsync(scope, request.Id, ct)
                ?? throw new RuleException("DRAFT_NOT_FOUND", "Brouillon introuvable. / المسودة غير موجودة.", 404));
            // The frozen record carries IssueCommandId, which is passed to Commerce as the command
            // ID, so a retry after a non-business failure reuses the same ID.
            var frozen = await drafts.BeginIssueAsync(scope, request.Id, request.ExpectedVersion, ct);
            object result;
            try
            {
                // The document is built again from the frozen snapshot, not from the earlier read,
                // because the snapshot is what gets issued.
                result = ToDocument(frozen) switch
                {
                    NewQuote q => await commerce.CreateQuoteAsync(scope, frozen.IssueCommandId!.Value, q, ct),
                    NewCustomerOrder o => await commerce.CreateCustomerOrderAsync(scope, frozen.IssueCommandId!.Value, o, ct),
                    _ => throw new InvalidOperationException("Unsupported draft kind"),
                };
            }
            catch (RuleException)
            {
                // Persist a stable business rejection so the device stops retrying. Other failures
                // keep the issue open for a retry with the same ID.
                await drafts.RejectIssueAsync(scope, request.Id, request.ExpectedVersion, frozen.IssueCommandId!.Value, ct);
                throw;
            }
            // The issue is marked complete only after Commerce has returned a result.
            await drafts.CompleteIssueAsync(scope, request.Id, request.ExpectedVersion, frozen.IssueCommandId!.Value, ct);
            return Results.Ok(result);
        }, ct);
    }

    private static object ToDocument(DraftRecord record)
    {
        var f = record.Form;
        // A customer ID that is missing, unparsable or the empty Guid is refused.
        if (!Guid.TryParse(f.GetProperty("customerId").GetString(), out var customerId) || customerId == Guid.Empty)
            throw new RuleException("INVALID_REQUEST", "Choisissez un client avant de valider le document. / اختر زبونا قبل تأكيد الوثيقة.", 422);
        var lines = f.GetProperty("lines").EnumerateArray().Select(line =>
        {
            if (line.GetProperty("tariffUnavailable").GetBoolean())
                throw new RuleException("TARIFF_NOT_FOUND", "Choisissez un tarif disponible. / اختر تعريفة متاحة.", 422);
            // Discount is a percentage with two decimals, and an absent discount counts as zero:
            // "12,5" gives 1250 and 100 % gives 10000.
            long discount = Scaled(line.TryGetProperty("discount", out var d) ? d.GetString() : "0", 2);
            // The issued document must say exactly what the form said: no remise above 100 %.
            if (discount > 10000) throw new RuleException("INVALID_DISCOUNT", "La remise doit être comprise entre 0 et 100 %. / يجب أن يكون التخفيض بين 0 و100 %.", 422);
            // Quantity keeps three decimals, so "1.5" becomes 1500.
            long qty = Scaled(line.GetProperty("quantity").GetString(), 3);
            return new BasketLine(line.GetProperty("id").GetGuid(), qty,
                line.GetProperty("version").GetInt32(),
                line.TryGetProperty("tariffName", out var tn) ? tn.GetString() : null,
                (int)discount, discount == 0 ? null : line.TryGetProperty("discountReason", out var dr) ? dr.GetString()?.Trim() : null);
        }).ToArray();
        if (lines.Length == 0) throw new RuleException("INVALID_LINES", "Ajoutez au moins un article. / أضف مادة واحدة على الأقل.", 422);
        // The document ID is the issue command ID when one is set, otherwise the draft's own ID.
        var id = record.IssueCommandId ?? record.Id;
        // Kind "create" makes a customer order; any other kind is a quote, which also needs a
        // validity date.
        if (f.GetProperty("kind").GetString() == "create")
            return new NewCustomerOrder(id, customerId, lines, null, null, null);
        if (!DateOnly.TryParseExact(f.TryGetProperty("validUntil", out var vu) ? vu.GetString() : null, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var validUntil))
            throw new RuleException("INVALID_REQUEST", "Choisissez une date de validité. / اختر تاريخ الصلاحية.", 422);
        // The quote stays valid until 23:59:59 UTC on the chosen day.
        return new NewQuote(id, customerId, new DateTimeOffset(validUntil.ToDateTime(new TimeOnly(23, 59, 59)), TimeSpan.Zero), lines, null);
    }

    private static long Scaled(string? text, int scale)
    {
        // Whitespace is stripped and a comma becomes the decimal point: "1 234,5" becomes
        // "1234.5".
        string normalized = System.Text.RegularExpressions.Regex.Replace(text ?? "", @"\s", "").Replace(',', '.');
        // Only unsigned digits are accepted, with at most scale decimals, so "-1" or "1.2345" at
        // scale 3 are refused.
        if (!System.Text.RegularExpressions.Regex.IsMatch(normalized, @"^\d+(?:\.\d{1," + scale + @"})?$"))
            throw new RuleException("INVALID_QUANTITY", "Complétez les quantités et les remises du brouillon. / أكمل الكميات والتخفيضات في المسودة.", 422);
        var p=normalized.Split('.');
        // The fraction is right-padded to scale digits and joined to the integer part: "12.5" at
        // scale 2 gives "1250". A value too large for a long is refused.
        if(!long.TryParse(p[0]+(p.Length>1 ? p[1] : "").PadRight(scale,'0'),NumberStyles.None,CultureInfo.InvariantCulture,out var v)) throw new RuleException("INVALID_QUANTITY","Nombre hors limites. / العدد خارج الحدود.",422); return v;
    }
    private static Scope ScopeOf(HttpContext c) => ScopeClaims.From(c.User);
}
