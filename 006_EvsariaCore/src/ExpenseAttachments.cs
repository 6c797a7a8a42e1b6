/*
 * Validates an uploaded expense receipt by checking the request and expense id, normalizing the
 * declared type against an allow-list, decoding the base64, bounding the size, and comparing the
 * leading bytes with that type's signature. Each failure throws a RuleException with status 422,
 * and success returns a cleaned name, the type and the bytes.
 */
namespace Evsaria.Core;

/// <summary>Demande d'ajout d'un justificatif de dépense (contenu encodé en base64, type déclaré).</summary>
public sealed record AddExpenseFile(Guid ExpenseId, string Name, string ContentType, string Base64);

/// <summary>
/// Règles du JUSTIFICATIF D'une note de frais (fichier ≤ 5 Mo). Le TYPE déclaré doit correspondre
/// à la signature binaire du CONTENU, sinon le fichier est refusé.
/// </summary>
public static class ExpenseFileRules
{
    public const int MaxBytes = 5 * 1024 * 1024;
    private static readonly string[] Types = ["image/jpeg", "image/png", "image/webp", "application/pdf"];

    public static (string Name, string ContentType, byte[] Data) Validate(AddExpenseFile? r)
    {
        if (r is null || r.ExpenseId == Guid.Empty)
            throw new RuleException("INVALID_REQUEST", "Dépense invalide. / المصروف غير صالح.", 422);
        // A null type becomes empty, and " Image/PNG " becomes "image/png" before the allow-list
        // check.
        var mime = (r.ContentType ?? "").Trim().ToLowerInvariant();
        if (!Types.Contains(mime))
            throw new RuleException("INVALID_FILE", "Fichier accepté : photo (JPEG, PNG, WebP) ou PDF. / الملفات المقبولة: صورة (JPEG، PNG، WebP) أو PDF.", 422);
        byte[] data;
        try { data = Convert.FromBase64String(r.Base64 ?? ""); }
        catch (FormatException) { throw new RuleException("INVALID_FILE", "Fichier illisible. / الملف غير مقروء.", 422); }
        // The limit is 5,242,880 bytes, so a 5,242,881-byte file fails, and an empty decode also
        // fails with this code.
        if (data.Length == 0 || data.Length > MaxBytes)
            throw new RuleException("FILE_TOO_LARGE", "Le fichier doit faire moins de 5 Mo. / يجب أن يكون حجم الملف أقل من 5 م.ب.", 422);
        // Each signature byte must equal data at the same index, and data shorter than the
        // signature fails.
        bool Sig(params byte[] s) => data.Length >= s.Length && s.Select((b, i) => data[i] == b).All(x => x);
        var ok = mime switch
        {
            "image/jpeg" => Sig(0xFF, 0xD8, 0xFF),
            "image/png" => Sig(0x89, 0x50, 0x4E, 0x47),
            "image/webp" => Sig(0x52, 0x49, 0x46, 0x46),
            "application/pdf" => Sig(0x25, 0x50, 0x44, 0x46),   // %PDF
            _ => false,
        };
        if (!ok)
            throw new RuleException("INVALID_FILE", "Le contenu du fichier ne correspond pas à son type. / محتوى الملف لا يطابق نوعه.", 422);
        var name = string.IsNullOrWhiteSpace(r.Name) ? "justificatif" : new string(r.Name!.Trim().Where(c => !char.IsControl(c) && c != '"' && c != '/' && c != '\\').Take(120).ToArray());
        // A name such as "///" is emptied by the filter and falls back to the default.
        return (name.Length == 0 ? "justificatif" : name, mime, data);
    }
}
