using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evsaria.Core;

/// <summary>
/// Decodes the EAN-13 labels printed by the scale (shop settings: prefixes, field widths
/// and meaning of the value), the ACLAS file written for the scale, and the kilogram test.
/// </summary>
public static class ScaleRules
{
    /// <summary>
    /// Validates a scale code (PLU, 1 to 6 digits, greater than 0) and returns its number; otherwise INVALID_SCALE_CODE.
    /// </summary>
    public static string NormalizePlu(string value)
    {
        var c = (value ?? "").Trim();
        if (c.Length is < 1 or > 6 || !c.All(char.IsAsciiDigit))
            throw new RuleException("INVALID_SCALE_CODE",
                "Code balance (PLU) : 1 à 6 chiffres. / رمز الميزان (PLU): من 1 إلى 6 أرقام.", 422);
        // Leading zeros are accepted and dropped, so "0042" and "42" give the same PLU "42".
        var plu = int.Parse(c);
        if (plu <= 0)
            throw new RuleException("INVALID_SCALE_CODE",
                "Code balance (PLU) : un nombre supérieur à 0. / رمز الميزان (PLU): عدد أكبر من 0.", 422);
        return plu.ToString();
    }

    /// <summary>
    /// Decodes and checks the configuration sent by the shop screen (
    /// <see cref="SuperetteSettings"/>).
    /// Loyalty fields that are not sent keep the values of <paramref name="current"/>
    /// (the default settings when there is none); the deposits are always kept.
    /// Otherwise 422.
    /// </summary>
    public static SuperetteSettings Validate(ChangeSuperetteSettings r, int version, DateTimeOffset at, Guid by, SuperetteSettings current = null!)
    {
        // Without this, a first save with no earlier settings would have no source for omitted
        // loyalty fields or for the deposits.
        current ??= SuperetteSettings.Default;

        var loyalty          = r.LoyaltyEnabled ?? current.LoyaltyEnabled;
        var loyaltyPer100    = r.LoyaltyPointsPer100 ?? current.LoyaltyPointsPer100;
        var loyaltyValue     = r.LoyaltyPointMinor   ?? current.LoyaltyPointMinor;
        var loyaltyMinRedeem = r.LoyaltyMinRedeem    ?? current.LoyaltyMinRedeem;
        if (loyaltyPer100 is < 1 or > 1000)
            throw new RuleException("INVALID_SETTING", "Fidélité : 1 à 1 000 points par tranche de 100 DA. / الوفاء: من 1 إلى 1 000 نقطة لكل 100 دج.", 422);
        if (loyaltyValue is < 1 or > 10_000_000)
            throw new RuleException("INVALID_SETTING", "Fidélité : la valeur d'un point va de 0,01 DA à 100 000 DA. / الوفاء: قيمة النقطة من 0,01 دج إلى 100 000 دج.", 422);
        if (loyaltyMinRedeem is < 1 or > 1_000_000)
            throw new RuleException("INVALID_SETTING", "Fidélité : seuil d'utilisation de 1 à 1 000 000 points. / الوفاء: حد الاستعمال من 1 إلى 1 000 000 نقطة.", 422);

        // Empty lines are dropped rather than refused: the screen sends ten fields and
        // there is no point in requiring ten.
        var prefixes = (r.ScalePrefixes ?? Array.Empty<string>())
            .Select(p => (p ?? "").Trim())
            .Where(p => p != "")
            .Distinct()
            .ToArray();
        // Prefixes 20–29 are the EAN range for in-store codes, so ordinary product barcodes never
        // match them.
        if (prefixes.Length is < 1 or > 10 ||
            prefixes.Any(p => p.Length != 2 || !p.All(char.IsAsciiDigit) || p[0] != '2'))
            throw new RuleException("INVALID_SETTING",
                "Préfixes de balance : 1 à 10 préfixes de 2 chiffres commençant par 2 (20 à 29). / بادئات الميزان: من 1 إلى 10 بادئات من رقمين تبدأ بـ 2 (من 20 إلى 29).", 422);
        if (r.ScaleItemDigits is < 4 or > 6)
            throw new RuleException("INVALID_SETTING",
                "Code article dans l’étiquette : 4 à 6 chiffres. / رمز المادة في الملصق: من 4 إلى 6 أرقام.", 422);
        if (r.ScaleValue is not ("Weight" or "Price"))
            throw new RuleException("INVALID_SETTING",
                "Valeur dans l’étiquette : poids ou prix. / القيمة في الملصق: الوزن أو السعر.", 422);
        if (r.ScaleValue == "Weight" && r.ScaleDecimals is not (2 or 3))
            throw new RuleException("INVALID_SETTING",
                "Poids : en grammes (3 décimales) ou en dizaines de grammes (2 décimales). / الوزن: بالغرام (3 أرقام عشرية) أو بعشرات الغرامات (رقمان عشريان).", 422);
        // The check is written on its own rather than folded into the test above, so a weight
        // setting never reaches the price limits.
        if (r.ScaleValue == "Price" && r.ScaleDecimals is < 0 or > 2)
            throw new RuleException("INVALID_SETTING",
                "Prix : 0, 1 ou 2 décimales. / السعر: 0 أو 1 أو 2 رقم عشري.", 422);

        // 10 − article digits = what remains for the value: it must be at least 4 digits.
        var valueDigits = 10 - r.ScaleItemDigits;
        // Unreachable while item digits are limited to 4–6, but it keeps the 4-digit value floor
        // if that range is widened.
        if (valueDigits < 4)
            throw new RuleException("INVALID_SETTING",
                "Il faut au moins 4 chiffres pour la valeur. / يلزم 4 أرقام على الأقل للقيمة.", 422);

        return new SuperetteSettings(version, r.ScaleEnabled, prefixes, r.ScaleItemDigits, r.ScaleValue, r.ScaleDecimals,
            r.RequireCashSession, at, by,
            loyalty, loyaltyPer100, loyaltyValue, loyaltyMinRedeem, current.Deposits);
    }

    /// <summary>EAN-13 check digit.</summary>
    public static bool Ean13Valid(string code)
    {
        if (code.Length != 13 || !code.All(char.IsAsciiDigit)) return false;
        var sum = 0;
        for (var i = 0; i < 12; i++)
            sum += (code[i] - '0') * (i % 2 == 0 ? 1 : 3);
        // Weights alternate 1,3 from the left over the first 12 digits; the key brings the sum up
        // to the next multiple of 10 (a sum of 80 needs 0, not 10).
        return (10 - sum % 10) % 10 == code[12] - '0';
    }

    /// <summary>Is this code a scale label (scale enabled, 13 digits, right prefix)? The control key is checked by <see cref="Parse"/>.</summary>
    public static bool Looks(SuperetteSettings s, string code) =>
        s.ScaleEnabled &&
        code is not null && code.Length == 13 && code.All(char.IsAsciiDigit) &&
        s.ScalePrefixes.Contains(code[..2]);

    /// <summary>
    /// Splits a label into article code and the value printed on it (weight or price, as set for the shop).
    /// </summary>
    public static (int ItemCode, long Value) Parse(SuperetteSettings s, string code)
    {
        // Scanners may add spaces or line ends; trimming first lets a genuine label pass the exact
        // 13-digit test in Looks.
        code = (code ?? "").Trim();
        if (!Looks(s, code))
            throw new RuleException("SCALE_CODE_INVALID",
                "Ce code n’est pas une étiquette de balance (13 chiffres commençant par " + string.Join(" ou ", s.ScalePrefixes) +
                "). / هذا الرمز ليس ملصق ميزان (13 رقما تبدأ بـ " + string.Join(" أو ", s.ScalePrefixes) + ").", 422);
        // Rejecting a bad key here makes a misread prompt a rescan instead of charging a wrong
        // item or weight.
        if (!Ean13Valid(code))
            throw new RuleException("SCALE_CODE_INVALID",
                "Étiquette mal lue (clé de contrôle fausse) : scannez-la de nouveau. / قراءة خاطئة للملصق (رقم التحقق خاطئ): امسحه مرة أخرى.", 422);
        var itemCode = int.Parse(code.Substring(2, s.ScaleItemDigits));
        // The value field fills the rest of the 12 data digits after the 2-digit prefix; the 13th
        // is the check digit. With 5 item digits, "2112345012345" plus key gives item 12345 and
        // value 01234.
        var value = long.Parse(code.Substring(2 + s.ScaleItemDigits, 10 - s.ScaleItemDigits));
        // All-zero fields parse without error, so they are refused explicitly.
        if (itemCode <= 0)
            throw new RuleException("SCALE_CODE_INVALID", "Étiquette sans code article. / ملصق بدون رمز مادة.", 422);
        if (value <= 0)
            throw new RuleException("SCALE_CODE_INVALID", "Étiquette sans poids ni prix. / ملصق بدون وزن ولا سعر.", 422);
        return (itemCode, value);
    }

    /// <summary>
    /// Quantity of a scale line in thousandths of a kilogram. A weight label gives it directly (no line value).
    /// A price label gives the line value in centimes, and the weight is found from the price per kilo;
    /// an article without a price is refused rather than guessed.
    /// </summary>
    public static (long Quantity, long? ValueMinor) Quantity(SuperetteSettings s, long value, long unitPriceMinor)
    {
        if (s.ScaleValue == "Weight")
            return (value * (long)Math.Pow(10, 3 - s.ScaleDecimals), null);
        // Scales the printed price to centimes: with 0 decimals 350 DA becomes 35000, with 1
        // decimal 3500 becomes 35000, with 2 it is unchanged.
        var valueMinor = value * (long)Math.Pow(10, 2 - s.ScaleDecimals);
        if (unitPriceMinor <= 0)
            throw new RuleException("SCALE_NO_PRICE",
                "L’article n’a pas de prix au kilo : impossible de retrouver le poids. / ليس للمادة سعر بالكيلو: لا يمكن استخراج الوزن.", 422);
        // Weight in grams is price over price per kilo times 1000: 35000 centimes at 70000 per
        // kilo gives 500 g.
        var qty = Rules.Round(valueMinor * 1000m / unitPriceMinor);
        // A very cheap label against a high price per kilo can round to zero grams, which would
        // make an empty line.
        if (qty <= 0)
            throw new RuleException("SCALE_CODE_INVALID", "Poids trop faible. / الوزن ضعيف جدا.", 422);
        return (qty, valueMinor);
    }

    /// <summary>
    /// "PLU" file loaded into the ACLAS scale: a tab-separated header with the column names, then one line per
    /// product with its PLU number (as ID and item code), its name (at most 36 characters) and its price per kilo
    /// in whole dinars. The other columns hold fixed values, an empty date, 0 or nothing.
    /// </summary>
    public static string AclasPlu(IEnumerable<(int Plu, string Name, long PriceMinor)> rows)
    {
        var sb = new System.Text.StringBuilder();
        void Line(IEnumerable<string> v)
        {
            foreach (var c in v) sb.Append(c).Append('\t');
            // Every field, the last one included, ends with a tab; lines end with CRLF.
            sb.Append("\r\n");
        }
        // The header reuses the same column list as the data rows, so names and values always stay
        // in the same order.
        Line(AclasColumns);
        foreach (var (plu, name, price) in rows)
            Line(AclasColumns.Select(c => c switch
            {
                "ID" or "ItemCode" => plu.ToString(CultureInfo.InvariantCulture),
                "DepartmentID" => "2",
                "GroupID" => "1",
                "Label1ID" => "1",
                "UnitID" => "4",
                "BarcodeType1" => "17",
                "Flag1" => "60",
                "Name1" => AclasName(name),
                "Price" => AclasPrice(price).ToString(CultureInfo.InvariantCulture),
                "ProducedDate" or "DiscountBeginTime" or "DiscountEndTime" => AclasNoDate,
                _ => AclasEmpty.Contains(c) ? "" : "0"
            }));
        return sb.ToString();
    }

    public static readonly string[] AclasColumns =
    [
        "ID", "ItemCode", "DepartmentID", "GroupID", "Name1", "Name2", "Name3", "Price", "UnitID", "BarcodeType1",
        "BarcodeType2", "Label1ID", "Label2ID", "ProducedDate", "FreshnessDate", "ValidDate", "PackageType",
        "PackageWeight", "PackagePrice", "PackageRange", "PackageDays", "PackageHours", "Text1ID", "Text2ID",
        "Text3ID", "Text4ID", "Text5ID", "Text6ID", "Text7ID", "Text8ID", "DiscountID", "DiscountRate", "HalfDiscount",
        "QuarterDiscount", "TareID", "TareValue", "IceID", "ICEValue", "OriginID", "TraceabilityID", "LimitPrice",
        "Tax1", "Tax2", "Tax3", "Tax4", "Flag1", "Flag2", "Flag3", "ProducedDateRule", "FreshnessDateFrom",
        "ValidDateFrom", "PackageDateFrom", "SpeedCode", "Position1", "SalesCategory", "DiscountBeginTime",
        "DiscountEndTime", "DiscountPrice", "DiscountFlag", "Message1", "UnitPrintName", "Message2"
    ];

    static readonly HashSet<string> AclasEmpty = ["Name2", "Name3", "TraceabilityID", "SpeedCode", "SalesCategory", "UnitPrintName"];

    /// <summary>Price AT THE KG: the scale (and therefore the file) speaks whole dinars; halves are rounded away from zero.</summary>
    public static long AclasPrice(long priceMinor) => (long)Math.Round(priceMinor / 100m, MidpointRounding.AwayFromZero);
    public const int AclasMaxPlu = 99_999;
    public const int AclasNameMax = 36;
    public static string AclasName(string name)
    {
        // Tabs and line breaks become one space (the file must stay one product per line),
        // double quotes become single quotes, and the name is cut to the scale's length.
        var n = string.Join(' ', (name ?? "").Replace('"', '\'').Split((char[])['\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)).Trim();
        // Cutting can leave a trailing space that the scale would print, so it is trimmed again.
        return n.Length > AclasNameMax ? n[..AclasNameMax].TrimEnd() : n;
    }

    // Empty date, written in the scale's own format.
    const string AclasNoDate = "30/12/1899 00:00:01";
    public static bool IsKilo(string unit)
    {
        // Case, surrounding spaces and a trailing dot are ignored, so "Kg." and " KILO " both
        // match.
        var u = (unit ?? "").Trim().ToLowerInvariant().TrimEnd('.');
        return u is "kg" or "كغ" or "kgs" or "كلغ" or "kilo" or "كيلو" or "kilos" or "kilogramme" or "kilogrammes";
    }

}
