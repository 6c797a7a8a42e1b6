/*
 * Validates a company-profile save request and produces the next profile version; it also
 * validates uploaded PNG/JPEG images and builds print parties. Apply checks the expected version
 * first and then cleans each text field through T, so any failure throws a RuleException before a
 * profile is returned. Every accepted save stamps a new version, time and author.
 */
using System.Net.Mail;

namespace Evsaria.Core;

/// <summary>What the print document needs to know, resolved: conditions, due date, instalments and the stamp.</summary>
public sealed record PrintTerms(int Format, string? Conditions, DateOnly? DueOn, System.Collections.Generic.IReadOnlyList<Instalment>? Instalments, long StampDutyMinor, string? StampDataUri, bool StampNote = false)
{ public const int Current = 2; }

/// <summary>The issuer's identity on a print: the company, its logo and the document's party.</summary>
public sealed record PrintIdentity(CompanyProfile Company, string? LogoDataUri = null, PrintParty? Party = null, [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)] bool Licensed = false);

public static class CompanyRules
{
    /// <summary>La limite des images, en octets (validation et message).</summary>
    public const int MaxLogoBytes = 400 * 1000;

    /// <summary>
    /// Null becomes empty, CRLF becomes LF, and the length limit applies after trimming. Any
    /// control character is rejected, except '\n' when multiline is set, so a tab fails even in a
    /// multiline field.
    /// </summary>
    static string T(string? s, string label, int max, bool multiline = false)
    {
        var v = (s ?? "").Replace("\r\n", "\n").Trim();
        if (v.Length > max || v.Any(c => char.IsControl(c) && !(multiline && c == '\n')))
            throw new RuleException("INVALID_TEXT", $"{label} : texte trop long ou caractère interdit. / {label}: نص طويل جدا أو يحتوي على حرف غير مسموح.");
        return v;
    }

    /// <summary>Fiche entreprise — la version attendue doit être celle enregistrée.</summary>
    public static CompanyProfile Apply(CompanyProfile prior, SaveCompanyProfile r, DateTimeOffset now, Guid by)
    {
        if (r is null) throw new RuleException("INVALID_REQUEST", "Fiche requise. / البطاقة مطلوبة.");
        // This is an optimistic concurrency check: a stale ExpectedVersion gets a 409 before any
        // field is read.
        if (prior.Version != r.ExpectedVersion)
            throw new RuleException("VERSION_CONFLICT", "La fiche de l’entreprise a changé. Rechargez la page. / تغيرت بطاقة المؤسسة. أعد تحميل الصفحة.", 409);

        var name = T(r.Name, "Raison sociale", 120);
        if (name.Length == 0) throw new RuleException("INVALID_TEXT", "La raison sociale est requise. / الاسم التجاري مطلوب.");
        var email = T(r.Email, "E-mail", 254);
        if (email.Length > 0 && (!MailAddress.TryCreate(email, out var mailAddr) || mailAddr.Address != email))
            throw new RuleException("INVALID_EMAIL", "Adresse e-mail invalide. / عنوان البريد الإلكتروني غير صالح.");
        // The with-copy keeps every prior field not reassigned below, so only the listed fields
        // change.
        var next = prior with
        {
            Name = name,
            LegalForm = T(r.LegalForm, "Forme juridique", 60),
            Activity = T(r.Activity, "Activité", 160),
            Address = T(r.Address, "Adresse", 500, multiline: true),
            Phone = T(r.Phone, "Téléphone", 60),
            Email = email,
            Website = T(r.Website, "Site", 120),
            Nif = T(r.Nif, "NIF", 80), Nis = T(r.Nis, "NIS", 80),
            Rc = T(r.Rc, "RC", 80),
        };
        // A null identifier from IdRules is stored as an empty string, like the T fields.
        next = next with { Ai = IdRules.OptionalIdentifier(r.Ai, "AI", 11) ?? "" };
        next = next with { Capital = T(r.Capital, "Capital", 60) };
        next = next with { CnasEmployer = T(r.CnasEmployer, "N° CNAS employeur", 30) };
        next = next with { BankName = T(r.BankName, "Banque", 80) };
        next = next with { Rib = IdRules.OptionalIdentifier(r.Rib, "RIB", 20) ?? "" };
        next = next with { Footer = T(r.Footer, "Mentions de bas de page", 600, multiline: true) };
        next = next with { PaymentTerms = T(r.PaymentTerms, "Conditions de règlement", 160) };
        next = next with { TrialMode = r.TrialMode };
        next = next with { StampDuty = r.StampDuty };
        next = next with { StampDutyOnTickets = r.StampDutyOnTickets };
        // This check runs after the text fields, so a text error is reported first. A rejected
        // value leaves nothing saved.
        if (r.DueDays is < 0 or > 365) throw new RuleException("INVALID_DUE_DAYS", "Délai de paiement : de 0 à 365 jours. / أجل الدفع: من 0 إلى 365 يوما.");
        next = next with { DueDays = r.DueDays };
        // The next save must send this incremented version as ExpectedVersion, or it hits the
        // conflict above.
        next = next with { Version = prior.Version + 1 };
        next = next with { UpdatedAt = now };
        next = next with { UpdatedBy = by };
        // Null keeps the stored selection. Otherwise Normalize keeps only known numbers, once
        // each, in the order of All, so "nif, rc,XYZ,RC" becomes "RC,NIF".
        next = next with { PartyIds = r.PartyIds is null ? prior.PartyIds : PartyIdRules.Normalize(r.PartyIds) };
        return next;
    }

    /// <summary>Valide une image PNG/JPEG encodée en base64 (logo ou autre, une seule limite) → octets + type MIME à servir.</summary>
    public static (byte[] Bytes, string Mime) Logo(SaveCompanyLogo r, string what = "logo")
    {
        if (r is null || string.IsNullOrWhiteSpace(r.Base64)) throw new RuleException("INVALID_LOGO", $"Choisissez une image PNG ou JPEG ({what}). / اختر صورة PNG أو JPEG ({what}).");
        byte[] b;
        // Surrounding whitespace is trimmed first. Malformed base64 becomes the same INVALID_LOGO
        // code as the other image errors.
        try { b = Convert.FromBase64String(r.Base64.Trim()); }
        catch (FormatException) { throw new RuleException("INVALID_LOGO", "Image illisible. / الصورة غير مقروءة."); }
        // The limit is 400,000 bytes, shown in the message as 400 Ko.
        if (b.Length == 0 || b.Length > MaxLogoBytes) throw new RuleException("INVALID_LOGO", $"L’image ({what}) doit faire moins de {MaxLogoBytes / 1000} Ko. / يجب أن يكون حجم الصورة ({what}) أقل من {MaxLogoBytes / 1000} ك.ب.");
        // Only the leading signature bytes are checked: 89 50 4E 47 for PNG and FF D8 FF for JPEG.
        // The rest of the data is not inspected. The two cannot both match because their first
        // bytes differ.
        var png = b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47;
        var jpg = b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF;
        if (!png && !jpg) throw new RuleException("INVALID_LOGO", $"L’image ({what}) doit être au format PNG ou JPEG. / يجب أن تكون الصورة ({what}) بصيغة PNG أو JPEG.");
        return (b, png ? "image/png" : "image/jpeg");
    }

    /// <summary>Builds the print party from a partner's name, code and details.</summary>
    public static PrintParty Party(string name, string? code, PartnerDetails? d)
        => new(name, code, d?.Kind, d?.Address, d?.Phone, d?.Email, d?.TaxId, d?.StatisticalId, d?.RegistrationNumber, d?.ArticleId, d?.Nin, d?.Rib, d?.Activity);
}
