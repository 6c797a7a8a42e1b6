using System.Net;

namespace Evsaria.Documents;

/// <summary>The customer's price list shown as a small line on a memo. The name is embedded as
/// encoded text inside the <c>&lt;bdi&gt;</c> element.</summary>
internal static class TariffMarkup
{
    public static string Render(string? name, string language)
    {
        // A null name renders nothing, so memos without a price list get no empty line; an empty
        // name still prints the label.
        if (name is null)
        {
            return "";
        }

        // Any language other than "ar" or "fr-ar" falls back to the French label.
        var label = language switch
        {
            "ar" => "التعريفة",
            "fr-ar" => "Tarif / التعريفة",
            _ => "Tarif",
        };

        return
            $"<div class=\"small\">{WebUtility.HtmlEncode(label)} : "
            + $"<bdi>{WebUtility.HtmlEncode(name)}</bdi></div>";
    }
}
