/*
 * Validates and cleans the contact details of customer and supplier records, and applies versioned
 * edits to them. Each Apply first checks the request's id and expected version against the stored
 * record. The customer path then merges franchise and recap fields through Keep before Normalize;
 * the supplier path normalizes the request as sent. Both paths copy SystemTag from the stored
 * details and raise the version with a checked increment. Rule failures here are raised as
 * RuleException with a code, a bilingual message and an HTTP-style status of 422 or 409.
 */
using System.Text.Json.Serialization;

namespace Evsaria.Core;

/// <summary>
/// Coordonnées communes d'une fiche: tiers (client) ou fournisseur.
/// </summary>
public sealed record PartnerDetails(
    string? Phone = null,
    string? Address = null,
    string? Email = null,
    string? Activity = null,
    string? RegistrationNumber = null,
    string? TaxId = null,
    string? StatisticalId = null,
    string? ArticleId = null,
    string? Kind = null,
    string? Nin = null,
    string? Rib = null,
    string? PaymentTerms = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? City = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Contact = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? NameAr = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Geo = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? FranchiseNumber = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateOnly? FranchiseDate = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateOnly? FranchiseUntil = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? RecapAuthNumber = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateOnly? RecapAuthDate = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SystemTag = null
);

/// <summary>
/// Id must name the record being edited, and ExpectedVersion must equal its stored version; Check
/// enforces both as an optimistic concurrency guard.
/// </summary>
public sealed record EditPartnerDetails(Guid Id, int ExpectedVersion, PartnerDetails Details);

public static class PartnerDetailsRules
{
    /// <summary>
    /// Kind must match one entry exactly, with case, because Contains uses default string equality.
    /// </summary>
    public static readonly string[] PartnerKinds = { "Particulier", "Societe", "Administration" };

    public static PartnerDetails Normalize(PartnerDetails? value)
    {
        if (value is null)
            throw new RuleException(
                "INVALID_REQUEST",
                "Les coordonnées sont requises. / المعلومات مطلوبة.",
                422
            );
        var email = Text(value.Email, 254);
        if (email is not null && (!System.Net.Mail.MailAddress.TryCreate(email, out var mailbox) || mailbox.Address != email))
            throw new RuleException(
                "INVALID_EMAIL",
                "Adresse e-mail invalide. / عنوان البريد الإلكتروني غير صالح.",
                422
            );
        var kind = Text(value.Kind, 20);
        if (kind is not null && !PartnerKinds.Contains(kind))
            throw new RuleException(
                "INVALID_KIND",
                "Type de fiche : Particulier, Societe ou Administration. / نوع البطاقة: Particulier (شخص) أو Societe (شركة) أو Administration (إدارة).",
                422
            );
        var rib = IdRules.OptionalIdentifier(value.Rib, "RIB", 20);
        var nin = IdRules.OptionalIdentifier(value.Nin, "NIN", 18);
        var franchiseNumber = Text(value.FranchiseNumber, 40);
        // Arguments follow the record's parameter order. SystemTag is left null here, and the
        // Apply methods set it from the stored details; dates are passed through unchanged.
        var cleaned = new PartnerDetails(
            Text(value.Phone, 40),
            Text(value.Address, 500, true),
            email,
            Text(value.Activity, 160),
            Text(value.RegistrationNumber, 80),
            Text(value.TaxId, 80),
            Text(value.StatisticalId, 80),
            IdRules.OptionalIdentifier(value.ArticleId, "AI", 11),
            kind,
            nin,
            rib,
            Text(value.PaymentTerms, 80),
            Text(value.City, 80),
            Text(value.Contact, 120),
            Text(value.NameAr, 180),
            Geo(value.Geo),
            franchiseNumber,
            value.FranchiseDate,
            value.FranchiseUntil,
            Text(value.RecapAuthNumber, 60),
            value.RecapAuthDate
        );
        // Throws unless the three franchise fields are either all present or all absent, with a
        // valid date order.
        Franchise(cleaned);
        // The comparison is true when exactly one of number and date is given. For example, number
        // "R-1" with no date gives false != true, so it throws.
        if ((cleaned.RecapAuthNumber is null) != (!cleaned.RecapAuthDate.HasValue))
            throw new RuleException(
                "RECAP_AUTH_INCOMPLETE",
                "Autorisation de facture récapitulative : indiquez le numéro et la date de l’autorisation. / رخصة الفاتورة الإجمالية: اذكر رقم الرخصة وتاريخها.",
                422
            );
        return cleaned;
    }

    private static bool Franchise(PartnerDetails d)
    {
        // With no franchise field set, the record simply has no VAT franchise.
        if (d.FranchiseNumber is null && d.FranchiseDate is null && d.FranchiseUntil is null)
            return true;
        if (d.FranchiseNumber is null || d.FranchiseDate is null || d.FranchiseUntil is null)
            throw new RuleException(
                "FRANCHISE_INCOMPLETE",
                "Franchise de TVA : indiquez le numéro de l’attestation, sa date et sa fin de validité. / الإعفاء من الرسم على القيمة المضافة: اذكر رقم الشهادة وتاريخها ونهاية صلاحيتها.",
                422
            );
        // Only an end strictly before the certificate date fails, so both on the same day is
        // accepted.
        if (d.FranchiseUntil < d.FranchiseDate)
            throw new RuleException(
                "FRANCHISE_INCOMPLETE",
                "Franchise de TVA : la fin de validité doit suivre la date de l’attestation. / الإعفاء من الرسم على القيمة المضافة: يجب أن تأتي نهاية الصلاحية بعد تاريخ الشهادة.",
                422
            );
        return true;
    }

    /// <summary>
    /// Shared cleaner for free-text fields: null, empty or whitespace-only input becomes null, so
    /// blank fields are stored as absent.
    /// </summary>
    internal static string? Text(string? text, int max, bool multiline = false)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // The length limit applies after trimming and turning CRLF into LF, so "a\r\nb" counts as
        // 3 characters.
        var value = text.Trim().Replace("\r\n", "\n");
        // Every control character fails, tab included. Multiline fields accept only LF, so a lone
        // CR still fails.
        if (value.Length > max || value.Any(c => char.IsControl(c) && (!multiline || c != '\n')))
            throw new RuleException(
                "INVALID_TEXT",
                "Une coordonnée est trop longue ou contient un caractère interdit. / إحدى المعلومات طويلة جدا أو تحتوي على حرف ممنوع.",
                422
            );
        return value;
    }

    public static string? Geo(string? v)
    {
        if (string.IsNullOrWhiteSpace(v))
            return null;
        // Spaces are removed before splitting, so "36.19, 5.41" gives two parts. A comma used as a
        // decimal mark produces extra parts and fails the count.
        var parts = v.Replace(" ", "").Split(',');
        if (parts.Length != 2
            || !double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lat)
            || !double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var lon)
            || lat is < -90 or > 90 || lon is < -180 or > 180)
            throw new RuleException(
                "INVALID_GEO",
                "Position GPS invalide : « latitude,longitude », par exemple 36.19,5.41. / موقع GPS غير صالح: « latitude,longitude »، مثلا 36.19,5.41.",
                422
            );
        // The stored form is rounded to six decimals with invariant formatting and no space, e.g.
        // " 36.1900001 , 5.41" becomes "36.19,5.41".
        return FormattableString.Invariant($"{System.Math.Round(lat, 6)},{System.Math.Round(lon, 6)}");
    }

    public static void Check(Guid id, int actual, EditPartnerDetails request)
    {
        // A malformed or mismatched request is a 422, kept apart from a stale version below.
        if (request.Id == Guid.Empty || id != request.Id || request.ExpectedVersion < 0)
            throw new RuleException(
                "INVALID_ID",
                "Fiche ou version invalide. / بطاقة أو نسخة غير صالحة.",
                422
            );
        // A stale ExpectedVersion gives 409, so the client must reload before editing.
        if (actual != request.ExpectedVersion)
            throw new RuleException(
                "VERSION_CONFLICT",
                "Cette fiche a changé. Rechargez-la avant de modifier. / تغيرت هذه البطاقة. أعد تحميلها قبل التعديل.",
                409
            );
        // An edit at int.MaxValue is refused here, before Apply's checked increment could
        // overflow.
        if (actual == int.MaxValue)
            throw new RuleException(
                "VERSION_LIMIT",
                "Limite de version atteinte. / تم بلوغ حد النسخ.",
                409
            );
    }

    public static Customer Apply(Customer c, EditPartnerDetails r)
    {
        Check(c.Id, c.Version, r);
        // Keep runs before Normalize so that omitted franchise and recap fields are carried over
        // from the stored details. SystemTag always comes from the stored record, never from the
        // request. Null request details pass through Keep and make Normalize throw
        // INVALID_REQUEST.
        var details = Normalize(Keep(c.Details, r.Details)) with { SystemTag = c.Details?.SystemTag };
        IdFormats.RequireChanged("Fiche client", c.Details, details);
        // A checked increment throws on overflow instead of wrapping to a negative version.
        return c with { Version = checked(c.Version + 1), Details = details };
    }

    /// <summary>Une fiche qui ne porte pas l’attestation de TVA la garde telle quelle ;
    /// une fiche qui la porte ne peut pas la perdre par un geste maladroit.</summary>
    public static PartnerDetails? Keep(PartnerDetails? old, PartnerDetails? d)
    {
        if (d is null)
            return d;
        // A request with no franchise field inherits all three stored values. A FranchiseNumber of
        // "" is the explicit way to clear all three. A request giving only some fields matches
        // neither branch, so Normalize rejects it as incomplete.
        if (d.FranchiseNumber is null && d.FranchiseDate is null && d.FranchiseUntil is null && old is not null)
            d = d with
            {
                FranchiseNumber = old.FranchiseNumber,
                FranchiseDate = old.FranchiseDate,
                FranchiseUntil = old.FranchiseUntil
            };
        else if (d.FranchiseNumber == "")
            d = d with { FranchiseNumber = null, FranchiseDate = null, FranchiseUntil = null };
        // Same rule for the recap authorisation: both fields absent inherits the stored pair, and
        // an empty number clears both.
        if (d.RecapAuthNumber is null && d.RecapAuthDate is null && old is not null)
            d = d with { RecapAuthNumber = old.RecapAuthNumber, RecapAuthDate = old.RecapAuthDate };
        else if (d.RecapAuthNumber == "")
            d = d with { RecapAuthNumber = null, RecapAuthDate = null };
        return d;
    }

    public static Supplier Apply(Supplier s, EditPartnerDetails r)
    {
        Check(s.Id, s.Version, r);
        // Keep is not called here, so franchise or recap fields left out of the request are
        // dropped from the supplier's details.
        var details = Normalize(r.Details) with { SystemTag = s.Details?.SystemTag };
        IdFormats.RequireChanged("Fiche fournisseur", s.Details, details);
        // Phone, Address and TaxId are copied from the cleaned details onto the supplier's own
        // properties, so both copies stay equal after each edit.
        return s with
        {
            Version = checked(s.Version + 1),
            Details = details,
            Phone = details.Phone,
            Address = details.Address,
            TaxId = details.TaxId
        };
    }
}
