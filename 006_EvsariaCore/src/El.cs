/*
 * Checks and normalises the records of an appliance after-sales and home-delivery business: repair
 * tickets, repair centres, delivery teams, deliveries, instalment-credit contracts and a stock of
 * individual phones. Each public method takes a record, throws a RuleException with a code and a
 * French/Arabic message at the first broken rule, and otherwise returns a copy built with `with`,
 * with its text fields passed through the shared Rules.Text limits. Schedule builds the instalment
 * list for a credit sale. Financing then checks the amounts of an already built contract. No
 * method reads the clock: "today" is always passed in.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Evsaria.Core;

// El.* — portage de src/domain/el.js : SAV électroménager (fiches panne,
// garantie légale 12/24 mois, centres de réparation) et livraisons à domicile
// montage ou encastrement. Zéro I/O, zéro horloge : date d’aujourd’hui en
// paramètre — la couche applicative fournit DateOnly.FromDateTime(DateTimeOffset.Now).

public sealed record ElPayRequest(Guid ContractId, decimal Amount, string Mode, DateOnly Date);

public sealed record ElAlloc(int N, decimal Amt);

public sealed record ElPayResult(Guid Id, int Version, JsonElement Data, IReadOnlyList<ElAlloc> Alloc);

public static class ElRules
{
    // La garantie des gros appareils lourds est la garantie légale 24 mois ; le
    // reste (smartphone, micro-ondes) court 12 mois
    public static readonly string[] Cats = ["Réfrigérateur", "Machine à laver", "Climatiseur", "Téléviseur", "Smartphone", "Micro-ondes", "Cuisinière", "Chauffe-eau", "Congélateur", "Lave-vaisselle"];
    /// <summary>
    /// Subset of Cats that WarrantyMonths maps to 24 months; a category in Cats but not here, such
    /// as Smartphone, gets 12.
    /// </summary>
    public static readonly string[] Big = ["Réfrigérateur", "Machine à laver", "Climatiseur", "Téléviseur", "Cuisinière", "Congélateur", "Lave-vaisselle"];
    public static readonly string[] Ticket = ["recu", "diag", "piece", "repare", "rendu"];
    public static readonly string[] Deliv = ["prevu", "encours", "livre", "echec"];
    public static readonly string[] Modes = ["esp", "ccp", "vir", "chq"];
    /// <summary>
    /// Keys are the only accepted credit durations in months, values the surcharge in percent;
    /// Schedule rejects any other duration.
    /// </summary>
    public static readonly Dictionary<int, decimal> Rate = new() { [6] = 0m, [10] = 5m, [12] = 8m, [18] = 12m };

    /// <summary>
    /// Required text: delegates to Rules.Text with the field label used in errors and the maximum
    /// length.
    /// </summary>
    private static string T(string v, string l, int m) => Rules.Text(v, l, m);

    // zone optionnelle (ar souvent) : absente → null, fautive malgré tout → rejetée
    private static string? O(string? v, string l, int m) =>
        string.IsNullOrWhiteSpace(v) ? null : Rules.Text(v, l, m);

    /// <summary>
    /// Ten digits in all: 05, 06 or 07 followed by exactly eight digits.
    /// </summary>
    private static readonly Regex Mobile = new(@"^0[567]\d{8}$");
    /// <summary>
    /// Landline form: a leading 0 then eight or nine digits, used only for repair-centre phones.
    /// </summary>
    private static readonly Regex Fixed = new(@"^0\d{8,9}$");
    /// <summary>
    /// Anchored, so the CNI must be exactly nine digits with nothing else, spaces included.
    /// </summary>
    private static readonly Regex Cni = new(@"^\d{9}$");

    // --- réparation ----------------------------------------------------------

    public const int MaxPerSlot = 3;

    // garde les seuls chiffres : « 358 721 098 417 933 » → « 358721098417933 »
    public static string Digits(string? s) => new((s ?? "").Where(char.IsDigit).Select(c => (char)('0' + (int)char.GetNumericValue(c))).ToArray());

    // mobile saisi à la main ou collé depuis un agenda : espaces ôtés,
    // le reste strict — l’atelier et le centre recevront un numéro en l’air sinon
    public static string Tel(string? s, string l)
    {
        // Only spaces are removed, so a number typed as "0X XX XX XX XX" passes while dots or
        // dashes make it fail the match.
        string t = (s ?? "").Replace(" ", "");
        if (!Mobile.IsMatch(t)) throw new RuleException("INVALID_PHONE", l + " : 05, 06 ou 07 suivi de 8 chiffres. / " + l + " : 05 أو 06 أو 07 متبوعا بـ 8 أرقام.");
        return t;
    }

    /// <summary>
    /// Standard Luhn check for a 15-digit IMEI. It accepts only ASCII digits, so callers pass the
    /// input through Digits first; that also folds other Unicode decimal digits to ASCII.
    /// </summary>
    public static bool Luhn(string? s)
    {
        if (s is null || s.Length != 15 || !s.All(char.IsAsciiDigit)) return false;
        int sum = 0;
        for (int i = 0; i < 15; i++)
        {
            // i = 0 is the rightmost digit (the check digit). Every odd i, counting from the
            // right, is doubled, and a result above 9 loses 9; for example 7 becomes 14, then 5.
            int d = s[14 - i] - '0';
            if (i % 2 == 1) { d *= 2; if (d > 9) d -= 9; }
            sum += d;
        }
        return sum % 10 == 0;
    }

    /// <summary>
    /// Any category outside Big, including an unknown one, gets 12 months. TicketFields rejects
    /// unknown categories before calling this.
    /// </summary>
    public static int WarrantyMonths(string cat) => Big.Contains(cat) ? 24 : 12;

    public static ElTicket TicketFields(ElTicket t, DateOnly today)
    {
        if (!Cats.Contains(t.Cat)) throw new RuleException("INVALID_CAT", "Type d’appareil inconnu. / نوع الجهاز غير معروف.");
        if (t.Cl == Guid.Empty) throw new RuleException("INVALID_CLIENT", "Client obligatoire. / الزبون إلزامي.");
        if (!Ticket.Contains(t.Status)) throw new RuleException("INVALID_STATUS", "Statut inconnu. / حالة غير معروفة.");
        // la plaque fournisseur sert d’identifiant, l’IMEI
        // n’existe que pour le smartphone — l’autre reste vide
        string? sn = null;
        string? imei = null;
        // Exactly one identifier is kept. A smartphone gets a Luhn-checked IMEI and a null Sn; any
        // other category gets a required serial number and a null Imei.
        if (t.Cat == "Smartphone")
        {
            imei = Digits(t.Imei);
            if (!Luhn(imei)) throw new RuleException("INVALID_IMEI", "IMEI invalide (15 chiffres, clé de Luhn). / IMEI غير صالح (15 رقما، مفتاح Luhn).");
        }
        else
        {
            sn = T(t.Sn, "N° de série", 40);
        }
        // The purchase date may equal today but not be after it. Due may equal In, meaning a
        // return on the day of deposit.
        if (t.Buy > today) throw new RuleException("INVALID_DATE", "Date d’achat dans le futur. / تاريخ الشراء في المستقبل.");
        if (t.Due < t.In) throw new RuleException("INVALID_DATE", "Retour promis avant le dépôt. / موعد الإرجاع قبل الإيداع.");
        // A quote is optional; when present its amount must be above 0 and at most 10 000 000.
        if (t.Quote is { } q && (q.Amt <= 0 || q.Amt > 10_000_000)) throw new RuleException("INVALID_AMOUNT", "Montant du devis invalide. / مبلغ عرض السعر غير صالح.");
        int warM = WarrantyMonths(t.Cat);
        return t with
        {
            Brand = T(t.Brand, "Marque", 30),
            Model = T(t.Model, "Modèle", 60),
            Sn = sn,
            Imei = imei,
            Issue = T(t.Issue, "Panne déclarée", 160),
            Etat = O(t.Etat, "État", 120),
            Acc = O(t.Acc, "Accessoires", 120) ?? "—",
            Fact = O(t.Fact, "N° facture", 30),
            Tech = T(t.Tech, "Technicien", 40),
            Obs = O(t.Obs, "Observations", 200),
            WarM = warM,
            // la fenêtre de garantie se calcule d’avance, à la date de dépôt
            War = t.Buy.AddMonths(warM) >= t.In,
            // les 100 dernières entrées du journal, chacune avec un libellé libre plafonné
            Hist = (t.Hist ?? []).TakeLast(100).Select(h => h with { Text = T(h.Text, "Historique", 160) }).ToArray()
        };
    }

    public static ElCenter Center(ElCenter c)
    {
        if (c.Days is < 1 or > 90) throw new RuleException("INVALID_DAYS", "Délai annoncé : 1 à 90 jours. / المدة المعلنة: من 1 إلى 90 يوما.");
        string fixe = (c.Phone ?? "").Replace(" ", "");
        if (fixe.Length > 0 && !Fixed.IsMatch(fixe)) throw new RuleException("INVALID_PHONE", "Téléphone du centre invalide. / هاتف المركز غير صالح.");
        // The phone is validated on a space-free copy, but the stored Phone comes from O on the
        // value as entered. An empty phone skips the pattern check and is stored as null.
        return c with
        {
            Name = T(c.Name, "Nom du centre", 80),
            Ar = O(c.Ar, "Nom arabe", 80) ?? c.Name.Trim(),
            City = O(c.City, "Ville", 40),
            Phone = O(c.Phone, "Téléphone", 20),
            Brands = O(c.Brands, "Marques", 120),
            Contact = O(c.Contact, "Interlocuteur", 60)
        };
    }

    public static ElTeam Team(ElTeam t)
    {
        // Checked before any text so that an out-of-range crew size fails first, whatever the
        // other fields hold.
        if (t.Members is < 1 or > 6) throw new RuleException("INVALID_MEMBERS", "Nombre de livreurs : 1 à 6. / عدد عمال التوصيل: من 1 إلى 6.");
        return t with
        {
            Code = T(t.Code, "Code", 6),
            Name = T(t.Name, "Nom de l’équipe", 60),
            Ar = O(t.Ar, "Nom arabe", 60) ?? t.Name.Trim(),
            Truck = T(t.Truck, "Véhicule", 60),
            // numéro mobile obligatoire : c’est l’unique canal de l’atelier vers le chef d’équipe
            Phone = Tel(t.Phone, "Téléphone du chef d’équipe")
        };
    }

    // --- livraison -----------------------------------------------------------

    public static ElDelivery Delivery(ElDelivery d)
    {
        // Slot must be exactly "am" or "pm"; the comparison is case-sensitive.
        if (d.Slot is not ("am" or "pm")) throw new RuleException("INVALID_SLOT", "Créneau matin ou après-midi. / الفترة صباحا أو مساء.");
        if (!Deliv.Contains(d.Status)) throw new RuleException("INVALID_STATUS", "Statut inconnu. / حالة غير معروفة.");
        // A null Pose counts as "" (no installation) and is stored as "" in the returned record.
        if ((d.Pose ?? "") is not ("" or "clim" or "tv" or "encastr")) throw new RuleException("INVALID_POSE", "Type de pose inconnu. / نوع التركيب غير معروف.");
        // Zero is allowed, meaning nothing is collected on delivery. Floor may be null, in which
        // case no bound applies.
        if (d.Cod < 0 || d.Cod > 10_000_000) throw new RuleException("INVALID_AMOUNT", "Montant à encaisser invalide. / المبلغ المراد تحصيله غير صالح.");
        if (d.Floor is { } f && f is < 0 or > 30) throw new RuleException("INVALID_FLOOR", "Étage : 0 à 30. / الطابق: من 0 إلى 30.");
        if (d.Lift is not ("oui" or "non")) throw new RuleException("INVALID_LIFT", "Ascenseur oui ou non. / المصعد نعم أو لا.");
        if (d.Cl == Guid.Empty || d.Team == Guid.Empty) throw new RuleException("INVALID_REQUEST", "Client et équipe obligatoires. / الزبون والفريق إلزاميان.");
        return d with
        {
            Addr = T(d.Addr, "Adresse", 120),
            Commune = T(d.Commune, "Commune", 40),
            CommuneAr = O(d.CommuneAr, "Commune", 40),
            Item = T(d.Item, "Appareil", 120),
            Pose = d.Pose ?? "",
            Instr = O(d.Instr, "Instructions", 160),
            Vente = O(d.Vente, "N° de vente", 30),
            Note = O(d.Note, "Note", 120)
        };
    }

    /// <summary>
    /// Thin wrapper over LINQ Sum, choosing which decimal of each instalment to add up.
    /// </summary>
    public static decimal Sum(IEnumerable<ElInst> s, Func<ElInst, decimal> f) => s.Sum(f);

    // --- crédit 6/10/12/18 mois ----------------------------------------------

    // 6 mois sans intérêt, 10/12/18 à 5, 8 et 12 % ; la mensualité est arrondie à
    // la centaine du dessus
    public static IReadOnlyList<ElInst> Schedule(decimal price, decimal deposit, int months, DateOnly start, out decimal rate, out decimal monthly, bool exact = false)
    {
        // TryGetValue both validates the duration and sets the out rate, for example 5 for 10
        // months.
        if (!Rate.TryGetValue(months, out rate)) throw new RuleException("INVALID_MONTHS", "Durée : 6, 10, 12 ou 18 mois. / المدة: 6 أو 10 أو 12 أو 18 شهرا.");
        decimal total = (price - deposit) * (1 + rate / 100);
        // Rounds up to the next hundred. Example: price 60 000, deposit 12 000, 10 months gives
        // total 48 000 × 1.05 = 50 400; 50 400 / 10 = 5 040, and 50.4 rounded up makes monthly 5
        // 100. Ten instalments then add up to 51 000, not 50 400.
        monthly = Math.Ceiling(total / months / 100) * 100;
        decimal m = monthly;
        // mode exact, sans intérêt : si les months − 1 premières mensualités
        // arrondies couvrent déjà le total, la mensualité redescend au centime
        // inférieur ; la dernière échéance prend le solde ⇒ somme = total exactement
        if (exact && rate == 0)
        {
            // Example: total 1 000 over 6 months rounds to 200, and 5 × 200 = 1 000 already covers
            // the total. So m drops to floor(166.666… × 100) / 100 = 166.66, and the last
            // instalment is 1 000 − 833.30 = 166.70. When the check fails, m stays rounded and the
            // last instalment absorbs the difference.
            if (m * (months - 1) >= total) m = monthly = Math.Floor(total / months * 100) / 100;
            decimal last = total - m * (months - 1);
            // Due dates start one month after start, so instalment k falls k months later.
            return Enumerable.Range(1, months).Select(k => new ElInst(k, start.AddMonths(k), k == months ? last : m, 0, null, "")).ToArray();
        }
        return Enumerable.Range(1, months).Select(k => new ElInst(k, start.AddMonths(k), m, 0, null, "")).ToArray();
    }

    public static ElContract ContractFields(ElContract c)
    {
        if (c.Cl == Guid.Empty) throw new RuleException("INVALID_CLIENT", "Client obligatoire. / الزبون إلزامي.");
        if (!Cni.IsMatch(c.Cni ?? "")) throw new RuleException("INVALID_CNI", "N° CNI : 9 chiffres. / رقم بطاقة التعريف الوطنية: 9 أرقام.");
        if (c.Salary <= 0 || c.Salary > 10_000_000) throw new RuleException("INVALID_SALARY", "Salaire net invalide. / الأجر الصافي غير صالح.");
        string? guar = O(c.GName, "Garant", 80);
        string? gphone = null;
        // The guarantor phone is checked as soon as either a name or a phone is given. A phone
        // with a blank name is therefore still validated and kept, with GName null.
        if (guar is not null || !string.IsNullOrWhiteSpace(c.GPhone))
            gphone = Tel(c.GPhone, "Téléphone du garant");
        return c with
        {
            Emp = T(c.Emp, "Employeur", 80),
            EmpAr = O(c.EmpAr, "Employeur", 80),
            Addr = O(c.Addr, "Adresse", 160),
            GName = guar,
            GPhone = gphone,
            Product = T(c.Product, "Produit", 120),
            Note = O(c.Note, "Remarques", 200)
        };
    }

    // apport ≥ 20 %, mensualité ≤ 30 % du salaire, garant obligatoire au-delà de
    // 100 000 DA financés
    public static void Financing(ElContract c)
    {
        // Financing reads Price, Deposit, Monthly, Salary and GName as they are. A whitespace-only
        // GName becomes null only through ContractFields, so running that first makes the
        // guarantor rule see a blank name as missing.
        if (c.Price <= 0 || c.Price > 100_000_000) throw new RuleException("INVALID_PRICE", "Prix comptant invalide. / السعر نقدا غير صالح.");
        // Example: price 100 000 needs a deposit from 20 000 up to but not including 100 000.
        if (c.Deposit < c.Price * 0.2m || c.Deposit >= c.Price) throw new RuleException("INVALID_DEPOSIT", "Apport : au moins 20 % du prix, et inférieur au prix. / الدفعة الأولى: 20 % من السعر على الأقل، وأقل من السعر.");
        if (c.Monthly > c.Salary * 0.3m) throw new RuleException("EFFORT_TOO_HIGH", "Mensualité supérieure à 30 % du salaire : allongez la durée ou augmentez l’apport. / القسط الشهري أكبر من 30 % من الأجر: مدّد المدة أو زد الدفعة الأولى.");
        // Example: price 150 000 with deposit 30 000 finances 120 000, which is above 100 000, so
        // a guarantor name is required; exactly 100 000 financed does not require one.
        if (c.Price - c.Deposit > 100000m && c.GName is null) throw new RuleException("GUARANTOR_REQUIRED", "Garant obligatoire au-delà de 100 000 DA financés. / الضامن إلزامي إذا تجاوز المبلغ الممول 100 000 دج.");
    }

    // --- téléphones ----------------------------------------------------------

    public static ElPhone Phone(ElPhone p, DateOnly today)
    {
        // The stored Imei is the normalised ASCII digit string, not the text as typed.
        string m = Digits(p.Imei);
        if (!Luhn(m)) throw new RuleException("INVALID_IMEI", "IMEI invalide : 15 chiffres avec clé de Luhn correcte. / IMEI غير صالح: 15 رقما مع مفتاح Luhn صحيح.");
        if (p.Origin is not ("achat" or "reprise")) throw new RuleException("INVALID_ORIGIN", "Origine achat ou reprise. / المصدر شراء أو استرجاع.");
        // trace nominative exigée pour la reprise : on exige le CNI du vendeur
        // dans le champ libre — sans une colonne dédiée, c’est la seule trace possible
        string src = T(p.Src, "Fournisseur ou vendeur", 120);
        // The pattern is unanchored, so any run of nine or more digits anywhere in the source text
        // satisfies it.
        if (p.Origin == "reprise" && !Regex.IsMatch(src, @"\d{9}"))
            throw new RuleException("CNI_REQUIRED", "Reprise : indiquez le n° CNI du vendeur (9 chiffres). / استرجاع: اذكر رقم بطاقة التعريف الوطنية للبائع (9 أرقام).");
        if (p.Price <= 0 || p.Cost < 0) throw new RuleException("INVALID_PRICE", "Coût et prix de vente invalides. / التكلفة وسعر البيع غير صالحين.");
        if (p.InDate > today) throw new RuleException("INVALID_DATE", "Date d’entrée dans le futur. / تاريخ الدخول في المستقبل.");
        if (p.Status is not ("stock" or "vendu" or "retour" or "bloque")) throw new RuleException("INVALID_STATUS", "Statut inconnu. / حالة غير معروفة.");
        // « vendu » sans vente n’est pas un statut : on exige la vente
        if (p.Status == "vendu" && p.Sale is null) throw new RuleException("INVALID_SALE", "Vente incomplète. / بيع ناقص.");
        if (p.Sale is { } sale)
        {
            // The sale date must fall between the entry date and today, both inclusive.
            if (sale.Date < p.InDate || sale.Date > today) throw new RuleException("INVALID_DATE", "Date de vente invalide. / تاريخ البيع غير صالح.");
            if (sale.Price <= 0) throw new RuleException("INVALID_PRICE", "Prix encaissé invalide. / السعر المحصل غير صالح.");
            // Phone warranty is chosen per sale from 3, 6, 12 or 24 months, unlike repair tickets,
            // whose warranty comes from the category.
            if (sale.WarM is not (3 or 6 or 12 or 24)) throw new RuleException("INVALID_WARRANTY", "Garantie : 3, 6, 12 ou 24 mois. / الضمان: 3 أو 6 أو 12 أو 24 شهرا.");
            // sans client, la vente n’aurait pas de trace nominative
            if (sale.Cl == Guid.Empty) throw new RuleException("INVALID_CLIENT", "Client obligatoire. / الزبون إلزامي.");
        }
        string? imei2 = null;
        // A second IMEI is optional; if blank it is stored as null. Otherwise it must pass Luhn
        // and differ from the first, compared after both are normalised.
        if (!string.IsNullOrWhiteSpace(p.Imei2))
        {
            imei2 = Digits(p.Imei2);
            if (!Luhn(imei2)) throw new RuleException("INVALID_IMEI2", "IMEI 2 invalide : 15 chiffres avec clé de Luhn correcte. / IMEI 2 غير صالح: 15 رقما مع مفتاح Luhn صحيح.");
            if (imei2 == m) throw new RuleException("IMEI2_SAME", "L’IMEI 2 doit être différent de l’IMEI 1. / يجب أن يختلف IMEI 2 عن IMEI 1.");
        }
        return p with
        {
            Imei = m,
            Imei2 = imei2,
            Brand = T(p.Brand, "Marque", 30),
            Model = T(p.Model, "Modèle", 60),
            Color = O(p.Color, "Couleur", 30),
            Src = src,
            Note = O(p.Note, "Note", 160)
        };
    }
}
