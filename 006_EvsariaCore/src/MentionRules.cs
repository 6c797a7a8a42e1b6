namespace Evsaria.Core;


/// <summary>
/// What an invoice must show, on the seller’s and on the customer’s side.
/// </summary>
public static class MentionRules
{
    /// <summary>The mentions the seller must show that are missing ; empty when the band is complete.</summary>
    public static List<string> SellerMissing(CompanyProfile c)
    {
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(c.Name)) missing.Add("raison sociale");
        if (string.IsNullOrWhiteSpace(c.Address)) missing.Add("adresse");
        if (string.IsNullOrWhiteSpace(c.Rc)) missing.Add("RC");
        if (string.IsNullOrWhiteSpace(c.Nif)) missing.Add("NIF");
        if (string.IsNullOrWhiteSpace(c.Nis)) missing.Add("NIS");
        if (string.IsNullOrWhiteSpace(c.Ai)) missing.Add("AI");
        return missing;
    }

    /// <summary>Whether a partner is a professional — by its kind or by its identifiers.</summary>
    public static bool Professional(PartnerDetails? d) =>
        d is not null
        && (d.Kind is "Societe" or "Administration"
            || !string.IsNullOrWhiteSpace(d.RegistrationNumber)
            || !string.IsNullOrWhiteSpace(d.TaxId));

    /// <summary>
    /// The mentions the customer must show that are missing — for a professional customer; an
    /// administration needs only its NIF and address. An individual customer is never demanded.
    /// </summary>
    public static List<string> CustomerMissing(PartnerDetails? d)
    {
        var missing = new List<string>();
        // Individuals and a null partner get an empty list; after this line d is known to be
        // non-null.
        if (!Professional(d)) return missing;
        // An administration is asked only for NIF and address, not RC, NIS or AI.
        if (d!.Kind == "Administration")
        {
            if (string.IsNullOrWhiteSpace(d.TaxId)) missing.Add("NIF");
            if (string.IsNullOrWhiteSpace(d.Address)) missing.Add("adresse");
            return missing;
        }
        if (string.IsNullOrWhiteSpace(d.RegistrationNumber)) missing.Add("RC");
        if (string.IsNullOrWhiteSpace(d.TaxId)) missing.Add("NIF");
        if (string.IsNullOrWhiteSpace(d.StatisticalId)) missing.Add("NIS");
        if (string.IsNullOrWhiteSpace(d.ArticleId)) missing.Add("AI");
        if (string.IsNullOrWhiteSpace(d.Address)) missing.Add("adresse");
        return missing;
    }
}
