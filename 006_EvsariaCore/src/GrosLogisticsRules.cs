// Evsaria — Logistique du dépôt : règles de validation partagées.

using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Evsaria.Core;

// --- Logistique du dépôt, définie par l'entreprise ----------

public static class GrosLogisticsRules
{
    /// <summary>
    /// Drivers and pickers use this phone check; when it returns null, their validation throws
    /// INVALID_PHONE, so a null result means the phone is rejected.
    /// </summary>
    public static string Phone(string? v) => BoClientRules.Phone(v);

    /// <summary>
    /// The plate must be five digits, three digits and two digits, joined by hyphens. For example,
    /// 01245-115-19 matches, but 1245-115-19 does not.
    /// </summary>
    private static readonly Regex Plate = new(@"^\d{5}-\d{3}-\d{2}$");
    /// <summary>
    /// Hours run from 00 to 23 and minutes from 00 to 59, each with exactly two digits. So "24:00"
    /// and "9:30" both fail.
    /// </summary>
    private static readonly Regex Time = new(@"^([01]\d|2[0-3]):[0-5]\d$");
    /// <summary>
    /// Licence numbers are digits only, from 6 to 12 of them, with no spaces or letters.
    /// </summary>
    private static readonly Regex Licence = new(@"^\d{6,12}$");
    public static readonly string[] Preps = { "todo", "prep", "ready", "loaded" };
    public static readonly string[] Reasons =
    {
        "Client absent", "Magasin fermé",
        "Refus — prix", "Refus — marchandise abîmée", "Manque de liquidité",
    };
    /// <summary>
    /// Bodies and Licences are checked with an exact, case-sensitive match, so "fourgon" is
    /// rejected.
    /// </summary>
    public static readonly string[] Bodies = { "Plateau bâché", "Fourgon", "Frigorifique" };
    public static readonly string[] Licences = { "B", "C1", "C", "CE" };

    /// <summary>Valide la logistique soumise (zones, camions, chauffeurs,
    /// préparateurs) et renvoie la version suivante.</summary>
    public static Logistics Validate(SaveLogistics r, DateOnly today)
    {
        if (r is null) throw new RuleException("INVALID_REQUEST", "Logistique requise. / معلومات النقل مطلوبة.", 422);
        // A null list counts as empty. Items are checked in order, and the first failure throws,
        // so the whole save is rejected and nothing partial is returned.
        var zones = (r.Zones ?? Array.Empty<DeliveryZone>()).Select(z =>
        {
            if (z.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Zone invalide. / المنطقة غير صالحة.", 422);
            // Days are deduplicated and sorted before the range check. For example, [3, 1, 3]
            // becomes [1, 3]. Only values 0 to 6 are accepted.
            var days = (z.Days ?? Array.Empty<int>()).Distinct().OrderBy(d => d).ToArray();
            if (days.Any(d => d < 0 || d > 6))
                throw new RuleException("INVALID_DAYS", "Jours de tournée invalides. / أيام الجولة غير صالحة.", 422);
            // A blank Arabic name is stored as null. Communes are cleaned and then deduplicated
            // ignoring case, keeping the first spelling.
            return new DeliveryZone(z.Id, Rules.Text(z.Name, "Nom de la zone", 80),
                string.IsNullOrWhiteSpace(z.NameAr) ? null : Rules.Text(z.NameAr!, "Nom arabe", 80),
                (z.Communes ?? Array.Empty<string>()).Select(c => Rules.Text(c, "Commune", 80))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), days);
        }).ToArray();

        var trucks = (r.Trucks ?? Array.Empty<Truck>()).Select(k =>
        {
            if (k.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Camion invalide. / الشاحنة غير صالحة.", 422);
            // A null plate is tested as an empty string, so it fails with INVALID_PLATE and not a
            // null error.
            if (!Plate.IsMatch(k.Plate ?? ""))
                throw new RuleException("INVALID_PLATE", "Immatriculation au format 01245-115-19. / رقم التسجيل بالصيغة 01245-115-19.", 422);
            if (!Bodies.Contains(k.Body))
                throw new RuleException("INVALID_BODY", "Carrosserie inconnue. / نوع الهيكل غير معروف.", 422);
            // Both bounds are inclusive: 300 and 20000 pass, 299 fails. Volume is in dm³, so 1000
            // to 80000 means 1 to 80 m³.
            if (k.PayloadKg is < 300 or > 20000)
                throw new RuleException("INVALID_PAYLOAD", "Charge utile : de 300 à 20 000 kg. / الحمولة: من 300 إلى 20 000 كغ.", 422);
            if (k.VolumeDm3 is < 1000 or > 80000)
                throw new RuleException("INVALID_VOLUME", "Volume utile : de 1 à 80 m³. / الحجم المفيد: من 1 إلى 80 م³.", 422);
            // Only active trucks are blocked by an overdue inspection. A due date equal to today
            // still passes, because the test is strictly less than today.
            if (k.Active && k.InspectionDue < today)
                throw new RuleException("INSPECTION_EXPIRED",
                    $"Contrôle technique dépassé ({k.Plate}) : camion non utilisable. " +
                    $"/ انتهت صلاحية المراقبة التقنية ({k.Plate}): الشاحنة غير قابلة للاستعمال.", 422);
            // Only Name is rewritten. Every other truck field is kept exactly as submitted.
            return k with { Name = Rules.Text(k.Name, "Marque et modèle", 80) };
        }).ToArray();
        // Duplicate plates are caught only after every truck passes its own checks. The comparison
        // is exact, which works because all plates share the regex format.
        if (trucks.Select(k => k.Plate).Distinct().Count() != trucks.Length)
            throw new RuleException("DUPLICATE_PLATE", "Immatriculation déjà enregistrée. / رقم التسجيل مسجل من قبل.", 422);

        var drivers = (r.Drivers ?? Array.Empty<Driver>()).Select(d =>
        {
            if (d.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Chauffeur invalide. / السائق غير صالح.", 422);
            if (!Licences.Contains(d.LicenceCategory))
                throw new RuleException("INVALID_LICENCE", "Catégorie de permis inconnue. / صنف رخصة السياقة غير معروف.", 422);
            if (!Licence.IsMatch(d.LicenceNumber ?? ""))
                throw new RuleException("INVALID_LICENCE", "N° de permis : 6 à 12 chiffres. / رقم رخصة السياقة: من 6 إلى 12 رقما.", 422);
            // As with trucks, an expired licence blocks only active drivers, and expiry on today
            // is still allowed.
            if (d.Active && d.LicenceExpiry < today)
                throw new RuleException("LICENCE_EXPIRED",
                    "Permis expiré : mettez le chauffeur « indisponible » ou renouvelez le permis. " +
                    "/ رخصة السياقة منتهية: اجعل السائق « غير متاح » أو جدد الرخصة.", 422);
            return d with
            {
                Name = Rules.Text(d.Name, "Nom du chauffeur", 80),
                Phone = Phone(d.Phone) ?? throw new RuleException("INVALID_PHONE", "Téléphone du chauffeur requis. / هاتف السائق مطلوب.", 422)
            };
        }).ToArray();

        var pickers = (r.Pickers ?? Array.Empty<Picker>()).Select(a =>
        {
            if (a.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Préparateur invalide. / المحضر غير صالح.", 422);
            // The shift must be exactly "matin" or "soir", with case counting.
            if (a.Shift is not ("matin" or "soir"))
                throw new RuleException("INVALID_SHIFT", "Équipe : matin ou après-midi. / الفريق: صباحا أو مساء.", 422);
            if (a.CapacityLines is < 10 or > 400)
                throw new RuleException("INVALID_CAPACITY", "Capacité : de 10 à 400 lignes par jour. / القدرة: من 10 إلى 400 سطر في اليوم.", 422);
            return a with
            {
                Name = Rules.Text(a.Name, "Nom du préparateur", 80),
                Phone = Phone(a.Phone) ?? throw new RuleException("INVALID_PHONE", "Téléphone du préparateur requis. / هاتف المحضر مطلوب.", 422),
                Aisles = Rules.Text(a.Aisles, "Allées", 20)
            };
        }).ToArray();
        // The size limits (30 zones, 50 of each other kind) are checked last. An oversized list
        // with a bad item therefore reports the item error first.
        if (zones.Length > 30 || trucks.Length > 50 || drivers.Length > 50 || pickers.Length > 50)
            throw new RuleException("TOO_MANY", "Trop d’éléments. / عناصر كثيرة جدا.", 422);

        // The new version is ExpectedVersion + 1, so 4 becomes 5. This method does not compare it
        // with any stored version.
        return new Logistics(r.ExpectedVersion + 1, zones, trucks, drivers, pickers);
    }

    /// <summary>« HH:MM » (HH 00-23, MM 00-59) ; null/vide = absent. Valeur mal
    /// formée = 422 (jamais coercée en null).</summary>
    public static string? Time24(string? v)
    {
        // Whitespace around a valid time is trimmed away, so " 08:30 " returns "08:30".
        if (string.IsNullOrWhiteSpace(v)) return null;
        if (!Time.IsMatch(v.Trim()))
            throw new RuleException("INVALID_TIME", "Heure au format HH:MM. / الساعة بالصيغة HH:MM.", 422);
        return v.Trim();
    }

    /// <summary>
    /// This passes the call straight to Rules.Text with the same arguments.
    /// </summary>
    internal static string Text(string v, string label, int max) => Rules.Text(v, label, max);
}
