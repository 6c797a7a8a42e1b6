/*
 * Validates and normalises one salon's records (staff, services, appointments, SMS templates,
 * commission scale and packages) before they are stored, throwing a RuleException with a code, a
 * bilingual message and status 422 at the first rule broken. Each public method takes a record and
 * returns either the same record or a copy with trimmed names and cleaned collections, so callers
 * must use the returned value. Time checks share one path: "HH:mm" strings are matched by Hm,
 * turned into minutes by Min and compared against the per-day window from Open.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Evsaria.Core;

/// <summary>Business validation for one salon (staff, service, appointment, package, message template, scale).
/// Phones are <see cref="ElRules"/>'s; this is the salon's own layer. / تحقق أعمال صالون واحد.</summary>
public static class SvRules
{
    /// <summary>
    /// Only these five are accepted as staff skills or service categories; "produits" appears only
    /// in AllCats.
    /// </summary>
    public static readonly string[] Cats = { "coiffure", "couleur", "soin", "esthetique", "ongles" };
    /// <summary>Every category a client may be billed for — the five service ones plus retail. / كل الفئات.</summary>
    public static readonly string[] AllCats = { "coiffure", "couleur", "soin", "esthetique", "ongles", "produits" };

    public const decimal SmsPrice = 5m;
    /// <summary>
    /// Lower bound on a staff member's fixed salary, checked in Staff.
    /// </summary>
    public const decimal Snmg = 20000m;

    /// <summary>
    /// Hours 00–23 and minutes 00–59, two digits each, so "9:30" and "24:00" both fail.
    /// </summary>
    private static readonly Regex Hm = new(@"^([01]\d|2[0-3]):[0-5]\d$");
    private static readonly Regex Cnas = new(@"^\d{12}$");

    /// <summary>
    /// Placeholders a template may use, written as {prenom} and so on.
    /// </summary>
    public static readonly string[] Vars = { "prenom", "date", "heure", "prestation", "employee", "salon" };

    /// <summary>
    /// T always returns the checked text; O returns null for blank input so callers can fall back
    /// with ??.
    /// </summary>
    private static string T(string v, string l, int m) => Rules.Text(v, l, m);
    private static string? O(string? v, string l, int m) =>
        string.IsNullOrWhiteSpace(v) ? null : Rules.Text(v, l, m);

    /// <summary>Minutes from "HH:mm". / من "ساعة:دقيقة".</summary>
    public static int Min(string t) => int.Parse(t[..2]) * 60 + int.Parse(t[3..]);

    /// <summary>
    /// Salon opening window in minutes since midnight: day index 5 opens 840–1140 (14:00–19:00),
    /// every other index 540–1140 (09:00–19:00).
    /// </summary>
    public static (int Open, int Close) Open(int dow)
    {
        return dow == 5 ? (840, 1140) : (540, 1140);
    }

    /// <summary>
    /// Needs exactly two "HH:mm" strings with start strictly before end; "10:00","10:00" fails. It
    /// returns minutes, e.g. ("09:00","17:30") gives (540, 1050).
    /// </summary>
    public static (int Start, int End) Range(IReadOnlyList<string> h, string label)
    {
        if (h.Count != 2 || !Hm.IsMatch(h[0] ?? "") || !Hm.IsMatch(h[1] ?? ""))
        {
            throw new RuleException("INVALID_HOURS", $"{label} : horaire invalide. / {label} : توقيت غير صالح.", 422);
        }

        var s = Min(h[0]);
        var e = Min(h[1]);
        if (s >= e)
        {
            throw new RuleException("INVALID_HOURS", $"{label} : début avant la fin. / {label} : البداية قبل النهاية.", 422);
        }
        return (s, e);
    }

    // ---------- staff

    public static SvStaff Staff(SvStaff s)
    {
        // The salary must lie between the SNMG and 10,000,000.
        if (s.Fixe < Snmg || s.Fixe > 10000000m)
        {
            throw new RuleException("BELOW_SNMG",
                "Salaire inférieur au SNMG (20 000 DA). / الأجر أقل من الأجر الوطني الأدنى المضمون (20 000 دج).", 422);
        }
        // CNAS is optional, but if given it must be exactly 12 digits.
        if (!string.IsNullOrWhiteSpace(s.Cnas) && !Cnas.IsMatch(s.Cnas))
        {
            throw new RuleException("INVALID_CNAS", "N° CNAS : 12 chiffres. / رقم CNAS: 12 رقما.", 422);
        }
        if (s.Contract is not ("CDI" or "CDD" or "Apprentie"))
        {
            throw new RuleException("INVALID_CONTRACT", "Contrat inconnu. / عقد غير معروف.", 422);
        }
        // Duplicates are removed first, so ["soin","soin"] is stored as ["soin"].
        var cats = (s.Cats ?? Array.Empty<string>()).Distinct().ToArray();
        if (cats.Length == 0 || cats.Any(c => Array.IndexOf(Cats, c) < 0))
        {
            throw new RuleException("INVALID_SKILLS", "Cochez au moins une compétence. / اختر مهارة واحدة على الأقل.", 422);
        }

        // One entry per day index 0–6; a null entry is a day off and is skipped below.
        var hours = (s.Hours ?? Array.Empty<IReadOnlyList<string>>()).ToArray();
        if (hours.Length != 7)
        {
            throw new RuleException("INVALID_HOURS", "Horaire hebdomadaire incomplet. / التوقيت الأسبوعي ناقص.", 422);
        }
        var worked = 0;
        for (var d = 0; d < 7; d++)
        {
            if (hours[d] is null) { continue; }
            var (st, en) = Range(hours[d], "Horaire");
            var (wnd0, wnd1) = Open(d);
            // Each worked day must fit inside that day's window from Open.
            if (st < wnd0 || en > wnd1)
            {
                throw new RuleException("OUTSIDE_OPENING",
                    "Horaire hors ouverture du salon. / التوقيت خارج أوقات فتح الصالون.", 422);
            }
            worked += en - st;
        }
        if (worked == 0)
        {
            throw new RuleException("NO_WORKDAY", "Au moins un jour travaillé. / يوم عمل واحد على الأقل.", 422);
        }
        // The weekly cap is 2880 minutes. Five days of 09:00–17:00 give 2400 and pass; six such
        // days give 2880 and still pass.
        if (worked > 48 * 60)
        {
            throw new RuleException("TOO_MANY_HOURS",
                "Plus de 48 h par semaine : non autorisé. / أكثر من 48 ساعة في الأسبوع: غير مسموح.", 422);
        }

        // The Arabic name falls back to the trimmed French name when blank; the phone goes through
        // ElRules.Tel.
        return s with
        {
            Name = T(s.Name, "Nom", 80),
            Ar = O(s.Ar, "Nom arabe", 80) ?? s.Name.Trim(),
            Role = T(s.Role, "Poste", 40),
            RoleAr = O(s.RoleAr, "Poste arabe", 40),
            Phone = ElRules.Tel(s.Phone, "Téléphone"),
            Cnas = O(s.Cnas, "CNAS", 12),
            Cats = cats,
            Hours = hours,
        };
    }

    // ---------- services / packages

    public static SvService Service(SvService v)
    {
        // Retail ("produits") is not accepted as a service category.
        if (Array.IndexOf(Cats, v.Cat) < 0)
        {
            throw new RuleException("INVALID_CAT", "Catégorie inconnue. / فئة غير معروفة.", 422);
        }
        if (v.Dur < 5 || v.Dur > 480)
        {
            throw new RuleException("INVALID_DURATION", "Durée : 5 à 480 minutes. / المدة: من 5 إلى 480 دقيقة.", 422);
        }
        if (v.Price <= 0m || v.Price > 1000000m)
        {
            throw new RuleException("INVALID_PRICE", "Prix invalide. / سعر غير صالح.", 422);
        }
        return v with { Name = T(v.Name, "Prestation", 80), Ar = O(v.Ar, "Nom arabe", 80) ?? v.Name.Trim() };
    }

    // ---------- appointments

    public static SvAppt Appt(SvAppt a)
    {
        // Only checks the record and returns it unchanged; a price of 0 is allowed here.
        if (!Hm.IsMatch(a.Time ?? ""))
        {
            throw new RuleException("INVALID_TIME", "Heure invalide. / ساعة غير صالحة.", 422);
        }
        if (a.Dur < 5 || a.Dur > 480)
        {
            throw new RuleException("INVALID_DURATION", "Durée invalide. / مدة غير صالحة.", 422);
        }
        if (a.Status is not ("ok" or "done" or "noshow" or "cancel"))
        {
            throw new RuleException("INVALID_STATUS", "Statut inconnu. / حالة غير معروفة.", 422);
        }
        if (a.Price < 0m)
        {
            throw new RuleException("INVALID_PRICE", "Prix invalide. / سعر غير صالح.", 422);
        }
        return a;
    }

    /// <summary>
    /// Counts SMS segments. If every character is an ASCII letter or digit or in the listed set,
    /// the text is GSM: 160 characters fit in one part, and longer texts use 153 per part.
    /// Otherwise the limits are 70 and 67. Length is counted in text elements, so 200 GSM
    /// characters give ceil(200/153)=2 and 80 Arabic characters give ceil(80/67)=2.
    /// </summary>
    public static (bool Gsm, int Chars, int Seg) Segs(string t)
    {
        var gsm = t.All(c => c < 128 && char.IsLetterOrDigit(c) ||
            "@£$¥èéùìòÇØøÅåÆæßÉ!\"#%&'()*+,-./:;<=>?¡ÄÖÑÜ§¿äöñüà_ \n\r".Contains(c));
        var n = new StringInfo(t).LengthInTextElements;
        return gsm
            ? (true, n, n <= 160 ? 1 : (int)Math.Ceiling(n / 153.0))
            : (false, n, n <= 70 ? 1 : (int)Math.Ceiling(n / 67.0));
    }

    /// <summary>
    /// Captures whatever lies between braces, so an empty "{}" yields "" and is rejected as
    /// unknown.
    /// </summary>
    private static readonly Regex VarRx = new(@"\{([^}]*)\}");
    public static SvTemplate Template(SvTemplate t)
    {
        var fr = PtRules.Multi(t.Fr, "Texte français", 600);
        var ar = PtRules.Multi(t.ArT, "Texte arabe", 600);
        if (t.Use is not ("rappel" or "confirm" or "promo"))
        {
            throw new RuleException("INVALID_USE", "Usage inconnu. / استعمال غير معروف.", 422);
        }
        // Scans both texts together and reports only the first unknown name.
        var bad = VarRx.Matches(fr + ar).Select(m => m.Groups[1].Value).FirstOrDefault(v => Array.IndexOf(Vars, v) < 0);
        if (bad is not null)
        {
            throw new RuleException("UNKNOWN_VARIABLE", $"Variable inconnue : {{{bad}}} / متغير غير معروف: {{{bad}}}", 422);
        }
        // Promotions must contain "STOP" in any case; only the French text is checked.
        if (t.Use == "promo" && !fr.Contains("STOP", StringComparison.OrdinalIgnoreCase))
        {
            throw new RuleException("STOP_REQUIRED",
                "Promotion : ajoutez « STOP » pour la désinscription. / عرض ترويجي: أضف « STOP » لإلغاء الاشتراك.", 422);
        }
        // Each language is limited to 3 segments on its own.
        if (Segs(fr).Seg > 3 || Segs(ar).Seg > 3)
        {
            throw new RuleException("TOO_LONG",
                "Message trop long (3 SMS maximum). / رسالة طويلة جدا (3 رسائل SMS على الأكثر).", 422);
        }
        return t with { Name = T(t.Name, "Nom du modèle", 60), Ar = O(t.Ar, "Nom arabe", 60) ?? t.Name.Trim(), Fr = fr, ArT = ar };
    }

    // ---------- SMS scale

    public static SvScale Scale(SvScale s)
    {
        // Builds the rate map from AllCats, so each of the six categories must be present. Keys
        // outside AllCats are dropped from the result.
        var rates = AllCats.ToDictionary(k => k, k =>
        {
            if (s.Rates == null || !s.Rates.TryGetValue(k, out var r))
            {
                throw new RuleException("INVALID_RATE", $"Taux manquant : {k} / نسبة ناقصة: {k}", 422);
            }
            return r;
        });
        if (rates.Values.Any(r => r < 0m || r > 50m))
        {
            throw new RuleException("INVALID_RATE", "Taux entre 0 et 50 %. / النسبة بين 0 و50 %.", 422);
        }

        // Each tier is a [threshold, bonus] pair. There may be at most four, with a positive
        // threshold and a bonus of 0–10.
        var tiers = (s.Tiers ?? Array.Empty<IReadOnlyList<decimal>>()).Select(t => t.ToArray()).ToArray();
        if (tiers.Length > 4
            || tiers.Any(t => t.Length != 2 || t[0] <= 0m || t[1] < 0m || t[1] > 10m))
        {
            throw new RuleException("INVALID_TIER", "Paliers : seuil positif, bonus entre 0 et 10 points. / الشرائح: عتبة موجبة، ومكافأة بين 0 و10 نقاط.", 422);
        }
        // Both threshold and bonus must rise strictly, e.g. [100000,2] then [200000,5] passes and
        // [200000,2] fails.
        for (var i = 1; i < tiers.Length; i++)
        {
            if (tiers[i][0] <= tiers[i - 1][0] || tiers[i][1] <= tiers[i - 1][1])
            {
                throw new RuleException("INVALID_TIER", "Les paliers doivent être croissants (seuil et bonus). / يجب أن تكون الشرائح تصاعدية (العتبة والمكافأة).", 422);
            }
        }
        // An optional start month in "yyyy-MM" form; only the shape is checked.
        if (s.From != null && !Regex.IsMatch(s.From, @"^\d{4}-\d{2}$"))
        {
            throw new RuleException("INVALID_MONTH", "Mois invalide. / شهر غير صالح.", 422);
        }
        return new SvScale(rates, tiers, s.From);
    }

    public static SvPackage Package(SvPackage p, SvService svc)
    {
        if (p.N < 2 || p.N > 30)
        {
            throw new RuleException("INVALID_SESSIONS", "Nombre de séances : 2 à 30. / عدد الحصص: من 2 إلى 30.", 422);
        }
        if (p.Days < 30 || p.Days > 365)
        {
            throw new RuleException("INVALID_DAYS", "Validité : 30 à 365 jours. / الصلاحية: من 30 إلى 365 يوما.", 422);
        }
        // The discount is a percentage of the full per-session price. For a 1000 DA service and 10
        // sessions sold at 8000, full is 10000 and the discount is 20%. If the service price is 0,
        // the discount is 0 and the package is rejected.
        var full = svc.Price * p.N;
        var discount = full > 0 ? (full - p.Price) / full * 100m : 0m;
        if (p.Price <= 0 || discount < 5m || discount > 40m)
        {
            throw new RuleException("INVALID_DISCOUNT",
                "La remise doit être comprise entre 5 % et 40 %. / يجب أن يكون التخفيض بين 5 % و40 %.", 422);
        }
        return p with { Name = T(p.Name, "Formule", 60), Ar = O(p.Ar, "Nom arabe", 60) ?? p.Name.Trim() };
    }
}
