/*
 * Checks a Base64 JPEG by walking its marker segments and returns the photo with its size and a
 * SHA-256 hash. The walk runs up to the first scan, and the first 0xC0–0xC2 frame header supplies
 * the width and height. Every rejection, including bad Base64, raises the same RuleException from
 * Invalid.
 */
namespace Evsaria.Core;

public sealed record ProductPhoto(string Base64, string Hash, int Width, int Height);

public sealed record ProductPhotoChange(string? Base64);

public static class ProductPhotoRules
{
    public const int MaxBytes = 80 * 1024;
    public const int MaxDimension = 640;

    /// <summary>
    /// A null input means no photo and returns null instead of raising an error.
    /// </summary>
    public static ProductPhoto? Validate(string? base64)
    {
        if (base64 is null) return null;
        // 80 Kio donnent au plus 109 228 caractères Base64.
        if (base64.Length is 0 or > 109_228) throw Invalid();
        try
        {
            var bytes = Convert.FromBase64String(base64);
            // The last two bytes must be the end marker, so all segment bounds below stop at
            // bytes.Length - 2.
            if (bytes.Length is < 12 or > MaxBytes || bytes[0] != 0xFF || bytes[1] != 0xD8
                || bytes[^2] != 0xFF || bytes[^1] != 0xD9) throw Invalid();
            int width = 0, height = 0, i = 2;
            while (i < bytes.Length - 2)
            {
                if (bytes[i++] != 0xFF) throw Invalid();
                while (i < bytes.Length && bytes[i] == 0xFF) i++;
                if (i >= bytes.Length) throw Invalid();
                var marker = bytes[i++];
                if (marker is >= 0xD0 and <= 0xD7 or 0x00 or 0xD8 or 0xD9) throw Invalid();
                if (i + 2 > bytes.Length - 2) throw Invalid();
                // The length is big-endian and counts its own two bytes, so i + length is the next
                // marker.
                var length = bytes[i] << 8 | bytes[i + 1];
                if (length < 2 || i + length > bytes.Length - 2) throw Invalid();
                var baseline = marker is >= 0xC0 and <= 0xC2;
                if (baseline)
                {
                    if (length < 11 || bytes[i + 2] != 8 || width != 0) throw Invalid();
                    height = bytes[i + 3] << 8 | bytes[i + 4]; width = bytes[i + 5] << 8 | bytes[i + 6];
                    var components = bytes[i + 7];
                    // The length must match the component count: 3 components give 8 + 3 * 3 = 17.
                    if (components is not (1 or 3 or 4) || length != 8 + 3 * components
                        || width is < 1 or > MaxDimension || height is < 1 or > MaxDimension) throw Invalid();
                }
                if (marker == 0xDA)
                {
                    // À l'octet EOI final exclu, le premier scan doit commencer.
                    if (width == 0 || length < 6 || i + length >= bytes.Length - 2) throw Invalid();
                    // Segments after the first scan are never inspected.
                    return new ProductPhoto(Convert.ToBase64String(bytes), Convert.ToHexString(
                        System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant(), width, height);
                }
                i += length;
            }
            throw Invalid();
        }
        catch (FormatException) { throw Invalid(); }
    }

    private static RuleException Invalid() => new(
        "INVALID_PRODUCT_PHOTO",
        "Photo invalide. Choisissez une image ; elle sera adaptée à une vignette JPEG de 640 pixels et 80 Ko maximum.",
        422);
}
