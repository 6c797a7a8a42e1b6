/*
 * Resolves a licence's contact details from licences/contacts/{serie}.json under the licences
 * directory. A missing file, or a JSON parse error, returns LicenceContactWording.Default.
 * Otherwise local helpers read each field leniently: a wrong type or out-of-range value falls back
 * for that field alone, so one bad entry does not discard the rest.
 */
using Evsaria.Core;

namespace Evsaria.ReceivableServer;

/// <summary>
/// Coordonnées de contact de la licence, lues dans
/// <c>licences/contacts/{serie}.json</c> ; un fichier absent ou illisible
/// laisse les coordonnées livrées par défaut.
/// </summary>
public static class LicenceContacts
{
    public static LicenceContact For(string serie, string roaming, string licencesDir)
    {
        // The serial becomes the file name, and a null serial is read as empty.
        var path = Path.Combine(licencesDir, "contacts", (serie ?? "") + ".json");
        if (!File.Exists(path))
        {
            return Evsaria.Modules.Application.LicenceContactWording.Default;
        }
        try
        {
            using var json = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            var root = json.RootElement;
            // The results are ignored on purpose: a missing section leaves tf or cf as an
            // Undefined element, which the ValueKind checks in the constructor call catch before
            // Amount or CommandeText run.
            root.TryGetProperty("tarifs", out var tf);
            root.TryGetProperty("commande", out var cf);

            // A missing or non-string key gives the default, while a present but blank string
            // stays blank after trimming instead of falling back.
            string Text(string key, string defaultValue)
            {
                if (!root.TryGetProperty(key, out var value) || value.ValueKind != System.Text.Json.JsonValueKind.String)
                {
                    return defaultValue;
                }
                return value.GetString()!.Trim();
            }

            // Only whole numbers from 0 to 100,000,000 are accepted. For example, 2500.5 fails
            // TryGetInt64 and -1 is out of range, so both give 0.
            long Amount(string key)
            {
                if (!tf.TryGetProperty(key, out var value) || value.ValueKind != System.Text.Json.JsonValueKind.Number
                    || !value.TryGetInt64(out long amount) || amount < 0 || amount > 100_000_000)
                {
                    return 0;
                }
                return amount;
            }

            // This reads the commande section with the same rules as Text, except that the
            // fallback is always an empty string.
            string CommandeText(string key)
            {
                if (!cf.TryGetProperty(key, out var value) || value.ValueKind != System.Text.Json.JsonValueKind.String)
                {
                    return "";
                }
                return value.GetString()!.Trim();
            }

            // The hour must be an integer from 0 to 24 inclusive; for example, "ouverture": 25
            // gives back the default 9.
            int Hour(string key, int defaultValue)
            {
                if (!root.TryGetProperty(key, out var value) || value.ValueKind != System.Text.Json.JsonValueKind.Number
                    || !value.TryGetInt32(out int hour) || hour < 0 || hour > 24)
                {
                    return defaultValue;
                }
                return hour;
            }

            // Only the telephone and web fields fall back to the shipped defaults, while the other
            // texts fall back to "". The tarifs and commande sections are built only when they are
            // JSON objects, so "tarifs": [] yields null.
            return new LicenceContact(
                Text("telephone", Evsaria.Modules.Application.LicenceContactWording.Default.Telephone),
                Text("whatsapp", ""),
                Text("web", Evsaria.Modules.Application.LicenceContactWording.Default.Web),
                Text("message", ""),
                Text("message_ar", ""),
                tf.ValueKind == System.Text.Json.JsonValueKind.Object
                    ? new LicenceTarifs(Amount("prix_mensuel"), Amount("frais_installation"), Amount("distant_par_an"))
                    : null,
                cf.ValueKind == System.Text.Json.JsonValueKind.Object
                    ? new LicenceCommande(CommandeText("nom"), CommandeText("telephone"), CommandeText("whatsapp"), CommandeText("nom_ar"))
                    : null,
                Text("telephone2", ""),
                Text("horaires", ""),
                Text("horaires_ar", ""),
                Hour("ouverture", 9),
                Hour("fermeture", 21),
                Hour("depuis", 0));
        }
        catch (System.Text.Json.JsonException exception)
        {
            // A parse failure is logged with the path and the exception type name, and then the
            // shipped default contact is returned.
            Logger.Trace("LicenceContacts : matricule illisible " + path + " (" + exception.GetType().Name + ") — repli livré.");
            return Evsaria.Modules.Application.LicenceContactWording.Default;
        }
    }
}
