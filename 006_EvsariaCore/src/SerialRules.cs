/*
 * Validates and normalizes device identifiers and related inputs: serials, second IMEIs, warranty
 * months, origin text and whole batches of serials. Bad input raises a RuleException carrying a
 * code, a French/Arabic message and 422. Batch runs every entry through Normalize before checking
 * for repeats, so spellings that normalize alike collide. Other helpers build display text, a
 * conflict message and a warranty state from SerialNumber records, and wrap event details in a
 * SerialEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Evsaria.Core;

public static class SerialRules
{
    public const string InStock = "InStock";
    public const string Sold = "Sold";
    public const string Out = "Out";
    public const int MaxBatch = 500;

    /// Normalizes a serial: trimmed, upper-cased, no spaces.
    public static string Normalize(string value)
    {
        // Spaces are removed after upper-casing, so an input such as "ab 12" comes out as "AB12".
        var serial = Rules
            .Text(value, "Numéro de série", 60)
            .ToUpperInvariant()
            .Replace(" ", "");
        // The first character must be A–Z or 0–9, and up to 59 more may also be '.', '_', '/' or
        // '-'. Accented letters stay non-ASCII after upper-casing, so they fail this test.
        if (!Regex.IsMatch(serial, @"\A[A-Z0-9][A-Z0-9._/-]{0,59}\z"))
        {
            throw new RuleException(
                "INVALID_SERIAL",
                $"Numéro de série « {value?.Trim()} » : lettres, chiffres, point, tiret, barre ou souligné. / الرقم التسلسلي « {value?.Trim()} »: حروف، أرقام، نقطة، شرطة، خط مائل أو خط سفلي.",
                422);
        }

        return serial;
    }

    /// <summary>
    /// Normalizes an IMEI 2: whitespace and dashes are removed, then it must be 15 digits
    /// with a correct Luhn digit and differ from IMEI 1. Returns null when empty.
    /// </summary>
    public static string Imei2(string value, string serial)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Only whitespace and '-' are stripped, so grouped input like "35-2099-..." is checked as
        // a bare digit string. Any other separator makes ImeiOk fail.
        var number = new string(
            value.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
        if (!ImeiOk(number))
        {
            throw new RuleException(
                "INVALID_IMEI2",
                $"IMEI 2 « {value.Trim()} » invalide : 15 chiffres avec clé de Luhn correcte. / IMEI 2 « {value.Trim()} » غير صالح: 15 رقما مع مفتاح Luhn صحيح.",
                422);
        }

        // The comparison uses the serial exactly as passed. A second IMEI equal to the first is
        // refused even when it passes Luhn.
        if (number == serial)
        {
            throw new RuleException(
                "IMEI2_SAME",
                $"L’IMEI 2 doit être différent de l’IMEI 1 ({serial}). / يجب أن يختلف IMEI 2 عن IMEI 1 ({serial}).",
                422);
        }

        return number;
    }

    /// <summary>IMEI: 15 digits, ending with a Luhn checksum digit.</summary>
    public static bool ImeiOk(string s)
    {
        // IsAsciiDigit also rejects non-ASCII digits such as Arabic-Indic ones, which keeps s[14 -
        // i] - '0' within 0–9.
        if (s == null || s.Length != 15 || !s.All(char.IsAsciiDigit))
        {
            return false;
        }

        var sum = 0;
        // The loop walks from the rightmost character (i = 0, the check digit) leftward and
        // doubles every second digit. A doubled 7 gives 14, and subtracting 9 turns that into 5.
        // The number is valid when the total is a multiple of 10.
        for (var i = 0; i < 15; i++)
        {
            var digit = s[14 - i] - '0';
            if (i % 2 == 1)
            {
                digit *= 2;
                if (digit > 9)
                {
                    digit -= 9;
                }
            }

            sum += digit;
        }

        return sum % 10 == 0;
    }

    /// <summary>Display, labels and search: "serial · IMEI 2 …" only when there is one.</summary>
    public static string Display(string serial, string serial2)
        => serial2 == null ? serial : $"{serial} · IMEI 2 {serial2}";

    /// <summary>A bilingual message for a serial already in use.</summary>
    public static string TakenMessage(string imei, SerialNumber other, string reference)
    {
        // The "IMEI 2 de" prefix appears only when the clash is with the other device's second
        // IMEI.
        var how = other.Serial2 == imei ? "IMEI 2 de " : "";
        // Any status other than Sold or Out is shown as in stock.
        var state = other.Status == Sold
            ? $"vendu {other.SaleNumber}"
            : other.Status == Out ? "sorti du stock" : "en stock";
        return $"IMEI {imei} déjà attribué à un autre appareil ({reference}, {how}{other.Serial}, {state}). / IMEI {imei} مسند لجهاز آخر ({reference}، {other.Serial}، {(other.Status == Sold ? "مباع " + other.SaleNumber : other.Status == Out ? "خرج من المخزون" : "في المخزون")}).";
    }

    /// <summary>Warranty in months: 0-120 (0 = none).</summary>
    public static int Warranty(int months)
    {
        // Both ends are allowed, so 0 and 120 pass while -1 and 121 throw.
        if (months is < 0 or > 120)
        {
            throw new RuleException(
                "INVALID_WARRANTY",
                "Garantie : de 0 à 120 mois. / الضمان: من 0 إلى 120 شهرا.",
                422);
        }

        return months;
    }

    /// <summary>Free origin text.</summary>
    public static string Origin(string value)
        => Rules.Text(value, "Origine", 120);

    /// <summary>
    /// Normalizes a batch (500 max, empty refused, duplicates refused). The order is kept.
    /// </summary>
    public static IReadOnlyList<string> Batch(IReadOnlyList<string> serials)
    {
        // A null list, an empty one or more than 500 entries is refused before any entry is
        // normalized.
        if (serials == null || serials.Count < 1 || serials.Count > MaxBatch)
        {
            throw new RuleException(
                "INVALID_LINES",
                $"De 1 à {MaxBatch} numéros par saisie. / من 1 إلى {MaxBatch} رقما في كل إدخال.",
                422);
        }

        var normalized = serials.Select(Normalize).ToArray();
        // Grouping compares the normalized strings, so "ab1" and "AB1" count as the same serial.
        // The first repeated value found is the one reported.
        var duplicate = normalized.GroupBy(x => x).FirstOrDefault(g => g.Count() > 1);
        if (duplicate != null)
        {
            throw new RuleException(
                "DUPLICATE_SERIAL",
                $"Le numéro {duplicate.Key} est saisi deux fois. / الرقم {duplicate.Key} مدخل مرتين.",
                422);
        }

        return normalized;
    }

    /// <summary>Milli quantity (x1000) to whole units.</summary>
    public static int Units(long quantityMilli) => (int)(quantityMilli / 1000);

    /// <summary>Warranty state: status + days left or late.</summary>
    public static (string Status, int? DaysLeft) WarrantyStatus(
        SerialNumber s, DateOnly today)
    {
        // An unsold serial reads "Non vendu" whatever its WarrantyUntil holds. A sold one with no
        // end date reads "Sans garantie".
        if (s.Status != Sold || s.WarrantyUntil is not { } until)
        {
            return (s.Status == Sold ? "Sans garantie" : "Non vendu", null);
        }

        // The end day itself counts as covered, because a difference of 0 gives "Sous garantie".
        // One day later gives -1, which is reported as expired.
        var daysLeft = until.DayNumber - today.DayNumber;
        return daysLeft >= 0
            ? ("Sous garantie", daysLeft)
            : ("Garantie expirée", daysLeft);
    }

    public static SerialEvent Event(
        string action, Guid user, DateTimeOffset at, string detail)
        => new(action, user, at, detail);
}
