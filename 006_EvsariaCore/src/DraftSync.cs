/*
 * Validates offline document drafts and reconciles saves against the stored copy using optimistic
 * version numbers. Validate checks the request envelope, then walks the form JSON with strict
 * helpers that throw the same 422 error on any violation, and finally writes the request id and
 * cleaned title back into the form. Save always runs Validate first, then creates, updates or
 * forks a conflict copy. Canonical writes any JSON value with object keys sorted, so equal content
 * yields the same string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Evsaria.Core;

public sealed record SaveDraftRequest(Guid Id, int ExpectedVersion, string Title, JsonElement Form);
public sealed record RetireDraftRequest(Guid Id, int ExpectedVersion);
/// <summary>
/// ConflictOf holds the id of the draft a conflict copy was forked from; a non-null IssueCommandId
/// makes Save refuse changes.
/// </summary>
public sealed record DraftRecord(
  Guid Id,
  int Version,
  string Title,
  JsonElement Form,
  Guid? ConflictOf,
  bool Deleted,
  DateTimeOffset UpdatedAt,
  Guid? IssueCommandId = null);

public static class DraftSyncRules
{
    public const int MaxJsonBytes = 1_048_576;

    public static SaveDraftRequest Validate(SaveDraftRequest request)
    {
        // ExpectedVersion 0 means a brand-new draft; rejecting int.MaxValue keeps the checked
        // increment in Save from overflowing when the stored version matches.
        if (request.Id == Guid.Empty || request.ExpectedVersion < 0 || request.ExpectedVersion == int.MaxValue) throw Invalid();
        var title = Rules.Text(request.Title, "Nom du brouillon", 160);
        var form = request.Form;
        // The size limit counts UTF-8 bytes of the raw text, so a 1 MiB form of accented text
        // holds fewer characters than one in ASCII.
        if (form.ValueKind != JsonValueKind.Object || Encoding.UTF8.GetByteCount(form.GetRawText()) > MaxJsonBytes) throw Invalid();
        // Object rejects unknown and duplicated property names, so each Required lookup below sees
        // one value.
        Object(form, "localId", "kind", "title", "customerId", "lines", "validUntil");
        if (Id(Required(form, "localId")) != request.Id) throw Invalid();
        var kind = Text(Required(form, "kind"), 16);
        if (kind is not ("create" or "issueQuote")) throw Invalid();
        var customerId = Text(Required(form, "customerId"), 36);
        // An empty customerId passes; anything else must be a hyphenated 36-character GUID that is
        // not all zeros.
        if (customerId.Length > 0 && (!Guid.TryParseExact(customerId, "D", out var parsedCustomer) || parsedCustomer == Guid.Empty)) throw Invalid();
        if (form.TryGetProperty("title", out var optionalTitle)) Text(optionalTitle, 160);
        if (form.TryGetProperty("validUntil", out var validUntil))
        {
            // validUntil is only accepted on issueQuote forms.
            if (kind != "issueQuote") throw Invalid();
            Text(validUntil, 40);
        }
        var lines = Required(form, "lines");
        Array(lines, 500);
        foreach (var line in lines.EnumerateArray())
        {
            Object(line, "id", "name", "reference", "unit", "version", "taxBps", "priceMinor", "standardPriceMinor", "tariffName", "tariffUnavailable", "tariffs", "quantity", "discount", "discountReason");
            Id(Required(line, "id"));
            Text(Required(line, "name"), 512);
            Text(Required(line, "reference"), 160);
            Text(Required(line, "unit"), 160);
            Integer(Required(line, "version"), 1, int.MaxValue);
            // Basis points, so 0 to 10000 spans 0% to 100%.
            Integer(Required(line, "taxBps"), 0, 10000);
            Integer(Required(line, "priceMinor"), 0, Rules.MaxMoney);
            if (line.TryGetProperty("standardPriceMinor", out var standardPrice)) Integer(standardPrice, 0, Rules.MaxMoney);
            // tariffName may be present as an explicit JSON null.
            if (line.TryGetProperty("tariffName", out var tariff) && tariff.ValueKind != JsonValueKind.Null) Text(tariff, 160);
            var unavailable = Required(line, "tariffUnavailable");
            if (unavailable.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) throw Invalid();
            // Quantity, discount and reason are kept as text; only their length and control
            // characters are checked here.
            Text(Required(line, "quantity"), 100);
            if (line.TryGetProperty("discount", out var discount)) Text(discount, 100);
            if (line.TryGetProperty("discountReason", out var reason)) Text(reason, 240);
            if (line.TryGetProperty("tariffs", out var tariffs))
            {
                Array(tariffs, 100);
                foreach (var option in tariffs.EnumerateArray())
                {
                    Object(option, "name", "priceMinor");
                    Text(Required(option, "name"), 160);
                    Integer(Required(option, "priceMinor"), 0, Rules.MaxMoney);
                }
            }
        }
        // Rewrite stores the trimmed title and the request id inside the form, so record and form
        // cannot disagree.
        return request with { Title = title, Form = Rewrite(form, request.Id, title) };
    }

    public static DraftRecord Save(DraftRecord? current, SaveDraftRequest request, DateTimeOffset now, Guid conflictId)
    {
        request = Validate(request);
        // A draft that is being issued blocks every save, including the conflict fork below.
        if (current is { Deleted: false, IssueCommandId: not null }) throw new RuleException("DRAFT_ISSUING", "Ce brouillon est en cours de validation sur un poste. Reprendre sa validation avant de le modifier. / هذه المسودة قيد التأكيد على جهاز. أكمل تأكيدها قبل تعديلها.", 409);
        // When nothing is stored, only version 0 creates; a missing draft with a higher expected
        // version, a deleted draft or a stale version all fall through to the conflict copy.
        if (current is null && request.ExpectedVersion == 0) return new DraftRecord(request.Id, 1, request.Title, request.Form, null, false, now);
        if (current is { Deleted: false } cur && cur.Version == request.ExpectedVersion)
            return cur with { Version = checked(cur.Version + 1), Title = request.Title, Form = request.Form, UpdatedAt = now };
        if (conflictId == Guid.Empty || conflictId == request.Id) throw Invalid();
        // The suffix is 10 characters, so the title is cut to 150 first: a 160-character title
        // becomes 150 plus suffix, still within 160.
        var title = request.Title[..Math.Min(request.Title.Length, 160 - " · conflit".Length)] + " · conflit";
        return new DraftRecord(conflictId, 1, title, Rewrite(request.Form, conflictId, title), request.Id, false, now);
    }

    public static void ValidateRetire(RetireDraftRequest request)
    {
        // Retiring needs version 1 or more, since a stored draft starts at 1.
        if (request.Id == Guid.Empty || request.ExpectedVersion < 1 || request.ExpectedVersion == int.MaxValue) throw Invalid();
    }

    /// <summary>
    /// Arrays keep their order and scalars are written unchanged; only object keys are sorted
    /// ordinally.
    /// </summary>
    public static string Canonical(JsonElement value)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
            WriteCanonical(writer, value);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in value.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    WriteCanonical(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in value.EnumerateArray()) WriteCanonical(writer, item);
                writer.WriteEndArray();
                break;
            default:
                value.WriteTo(writer);
                break;
        }
    }

    private static JsonElement Rewrite(JsonElement form, Guid id, string title)
    {
        // Parsing into a mutable node lets localId and title be replaced while every other
        // property is kept.
        var node = JsonNode.Parse(form.GetRawText())!.AsObject();
        node["localId"] = id.ToString("D");
        node["title"] = title;
        return JsonSerializer.SerializeToElement(node, Wire.Json);
    }
    private static RuleException Invalid() => new("INVALID_DOCUMENT_DRAFT", "Le brouillon est illisible ou dépasse les limites autorisées. Aucun document n’a été créé.", 422);
    private static JsonElement Required(JsonElement value, string name)
    {
        if (!value.TryGetProperty(name, out var result)) throw Invalid();
        return result;
    }
    private static void Object(JsonElement value, params string[] allowed)
    {
        if (value.ValueKind != JsonValueKind.Object) throw Invalid();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject()) if (!allowed.Contains(property.Name, StringComparer.Ordinal) || !seen.Add(property.Name)) throw Invalid();
    }
    private static void Array(JsonElement value, int max) { if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > max) throw Invalid(); }
    private static string Text(JsonElement value, int max)
    {
        if (value.ValueKind != JsonValueKind.String) throw Invalid();
        var result = value.GetString()!;
        // char.IsControl matches tabs and line breaks, so multi-line text is rejected.
        if (result.Length > max || result.Any(char.IsControl)) throw Invalid();
        return result;
    }
    private static Guid Id(JsonElement value) { if (!Guid.TryParseExact(Text(value, 36), "D", out var result) || result == Guid.Empty) throw Invalid(); return result; }
    /// <summary>
    /// TryGetInt64 fails for fractions such as 1.5 and for values beyond the long range, so only
    /// whole numbers pass.
    /// </summary>
    private static void Integer(JsonElement value, long min, long max) { if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var number) || number < min || number > max) throw Invalid(); }
}
