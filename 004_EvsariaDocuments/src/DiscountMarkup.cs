/*
 * Builds one HTML discount line, labelled in French, Arabic or both, with the value wrapped in a
 * bdi and formatted in fr-FR style; it returns an empty string for a zero rate or a non-positive
 * amount.
 */
using System.Globalization;
using System.Net;

namespace Evsaria.Documents;

/// <summary>
/// Discount line in the document language: a fixed amount in minor units, or a rate in basis points.
/// </summary>
internal static class DiscountMarkup
{
    public static string RenderMinor(long minor, string language)
    {
        if (minor <= 0)
        {
            return "";
        }

        var label = language == "ar" ? "تخفيض" : language == "fr-ar" ? "Remise / تخفيض" : "Remise";
        // Minor units are divided by 100: 123456 renders as 1 234,56 DA.
        return $"<div class=\"small\">{WebUtility.HtmlEncode(label)} : <bdi>{(minor / 100m).ToString("N2", CultureInfo.GetCultureInfo("fr-FR"))} DA</bdi></div>";
    }

    public static string Render(int bps, string language)
    {
        if (bps == 0)
        {
            return "";
        }

        var label = language == "ar"
            ? "تخفيض على السعر دون رسوم"
            : language == "fr-ar" ? "Remise sur le prix HT / تخفيض على السعر دون رسوم" : "Remise sur le prix HT";
        // Basis points divided by 100 give the percent, and 0.## drops trailing zeros: 1250
        // renders as 12,5 %.
        return $"<div class=\"small\">{WebUtility.HtmlEncode(label)} : <bdi>{(bps / 100m).ToString("0.##", CultureInfo.GetCultureInfo("fr-FR"))} %</bdi></div>";
    }
}
