using System.Text.RegularExpressions;
namespace Evsaria.Core;

/// <summary>
/// Document numbering in one place: the normal format LLLL-YYYY-NNNNNN and
/// the configuration chosen per document kind.
///
/// The normal format remains present in the code: it is the default used
/// when no numbering has been configured. What the configuration allows is
/// to CHOOSE, per document kind, the prefix, one separator (-, / or none),
/// the year (4 digits, 2 digits or none) and the number of digits of the
/// sequence.
///
/// The sequence is counted per (kind, period) where the period is the year
/// of the document. A format without any year has a single sequence for
/// its kind.
/// </summary>
public static class DocumentNumbers
{
    /// <summary>
    /// The document kinds with their label and their group.
    /// </summary>
    public static readonly IReadOnlyList<(string Kind, string Label, string Group)> Kinds =
    [
        ("F",   "Facture client", "Ventes"),
        ("V",   "Ticket de caisse", "Ventes"),
        ("DV",  "Devis", "Ventes"),
        ("CC",  "Commande client", "Ventes"),
        ("BL",  "Bon de livraison", "Ventes"),
        ("AC",  "Avoir client", "Ventes"),
        ("RC",  "Retour client (sur BL)", "Ventes"),
        ("RP",  "Retour en caisse", "Ventes"),
        ("CF",  "Commande fournisseur", "Achats"),
        ("FAB", "Ordre de fabrication", "Production"),
        ("ZC",  "Fermeture de caisse (caissier)", "Caisse"),
        ("SAV", "Dossier de réparation (SAV)", "Services"),
        ("OF",  "Ordre de fabrication (atelier)", "Production"),
        ("EA",  "Annulation d’avoir", "Annulations"),
        ("ERC", "Annulation de retour client", "Annulations"),
        ("ERP", "Annulation de retour en caisse", "Annulations"),
        ("EPC", "Annulation de règlement", "Annulations"),
        ("ANN", "Numéro d’annulation (numéro repris)", "Annulations"),
    ];

    /// <summary>The separators allowed: a dash, a slash, or none.</summary>
    public static readonly string[] Separators = ["-", "/", ""];

    /// <summary>Year styles: four digits, two digits, none.</summary>
    public static readonly string[] Years = ["YYYY", "YY", "None"];

    /// <summary>
    /// The normal format for a kind: prefix equal to the kind code, a dash, a four-digit year, and
    /// six sequence digits, or four for ANN.
    /// </summary>
    public static NumberingFormat Default(string kind) =>
        new(kind, kind, "-", "YYYY", kind == "ANN" ? 4 : 6);

    /// <summary>
    /// Version 0 with one default format per kind in Kinds, so the result holds exactly the set
    /// Validate requires.
    /// </summary>
    public static DocumentNumbering Defaults => new(
        0, Kinds.Select(k => Default(k.Kind)).ToArray());

    /// <summary>The format used for a kind when nothing is configured for it.</summary>
    public static NumberingFormat For(DocumentNumbering? settings, string kind) =>
        settings?.Formats.FirstOrDefault(f => f.Kind == kind) ?? Default(kind);

    /// <summary>
    /// Format a number with the default format of its kind.
    /// </summary>
    public static string Format(string kind, int year, long sequence) =>
        Format(Default(kind), year, sequence);

    /// <summary>
    /// Format a number with its configuration:
    /// prefix + separator + year + separator + sequence with the fixed width
    /// of the configured digits; without year, there are only prefix, separator and sequence.
    /// </summary>
    public static string Format(NumberingFormat f, int year, long sequence)
    {
        // YY keeps the last two digits of the year, so 2026 gives "26" and 2005 gives "05"; any
        // other style, including None, leaves out the year and its separator.
        var y = f.Year switch { "YYYY" => year.ToString("D4"), "YY" => (year % 100).ToString("D2"), _ => null };
        // The sequence is zero-padded to Digits, and a longer sequence is not cut: with 6 digits,
        // 42 gives "000042" and 1234567 stays "1234567".
        var n = sequence.ToString("D" + f.Digits);
        // With prefix F, separator "-", YYYY and 6 digits, year 2026 and sequence 42 give
        // "F-2026-000042". An empty separator gives "F2026000042".
        return y is null ? f.Prefix + f.Separator + n : f.Prefix + f.Separator + y + f.Separator + n;
    }

    /// <summary>The period a sequence is counted in: the year of the document,
    /// or 0 when the format has no year.</summary>
    public static int Period(NumberingFormat f, int year) => f.Year == "None" ? 0 : year;

    /// <summary>
    /// Validate a numbering change and return the settings to store.
    ///
    /// Every kind must appear exactly once, with a valid prefix, separator,
    /// year style and number of digits; each prefix must be used by one
    /// kind only.
    /// </summary>
    public static DocumentNumbering Validate(ChangeDocumentNumbering r, int version, DateTimeOffset at, Guid by)
    {
        // Without this check the loop would throw a NullReferenceException and the caller would
        // not get a 422 rule error.
        if (r.Formats is null)
            throw new RuleException("INVALID_NUMBERING", "Réglages de numérotation manquants. / إعدادات الترقيم ناقصة.", 422);
        var formats = new List<NumberingFormat>();
        foreach (var (kind, label, _) in Kinds)
        {
            // Null entries are skipped here, but they still count toward r.Formats.Count below and
            // so trigger the unknown-kind error.
            var mine = r.Formats.Where(x => x?.Kind == kind).ToArray();
            var ar = LabelAr(kind);
            if (mine.Length != 1)
                throw new RuleException("INVALID_NUMBERING", $"Numérotation « {label} » manquante ou en double. / الترقيم « {ar} » ناقص أو مكرر.", 422);
            // The prefix is trimmed and upper-cased before the check, so " f " is stored as "F". A
            // null prefix becomes empty and fails the pattern.
            var prefix = (mine[0].Prefix ?? "").Trim().ToUpperInvariant();
            // \A and \z anchor the whole string, so a trailing newline cannot slip past, which $
            // would allow.
            if (!Regex.IsMatch(prefix, @"\A[A-Z0-9]{1,8}\z"))
                throw new RuleException("INVALID_PREFIX", $"{label} : le préfixe doit faire 1 à 8 lettres ou chiffres, sans espace. / {ar}: يجب أن تكون البادئة من 1 إلى 8 حروف أو أرقام، بدون فراغ.", 422);
            // A null separator is read as none, so it is stored as an empty string.
            var sep = mine[0].Separator ?? "";
            if (!Separators.Contains(sep))
                throw new RuleException("INVALID_SEPARATOR", $"{label} : séparateur tiret (-), barre oblique (/) ou aucun. / {ar}: الفاصل مطة (-) أو خط مائل (/) أو بدون فاصل.", 422);
            // The year style is compared exactly: "yyyy" or null is rejected, not normalised.
            if (!Years.Contains(mine[0].Year))
                throw new RuleException("INVALID_YEAR", $"{label} : année sur 4 chiffres, sur 2 chiffres ou sans année. / {ar}: السنة بـ 4 أرقام أو برقمين أو بدون سنة.", 422);
            // Digits must be between 3 and 9 inclusive.
            if (mine[0].Digits is < 3 or > 9)
                throw new RuleException("INVALID_DIGITS", $"{label} : le numéro doit avoir entre 3 et 9 chiffres. / {ar}: يجب أن يتكون الرقم من 3 إلى 9 أرقام.", 422);
            // The stored formats follow the order of Kinds, not the order of the request.
            formats.Add(new NumberingFormat(kind, prefix, sep, mine[0].Year, mine[0].Digits));
        }
        // Each known kind matched exactly one entry, so any extra entry has an unknown or null
        // kind.
        if (r.Formats.Count != formats.Count)
            throw new RuleException("INVALID_NUMBERING", "Type de document inconnu dans la numérotation. / نوع وثيقة غير معروف في الترقيم.", 422);
        // Prefixes are compared after normalisation, so "f" and "F" collide. Only the first
        // duplicated prefix is reported.
        var dup = formats.GroupBy(x => x.Prefix).FirstOrDefault(g => g.Count() > 1);
        if (dup is not null)
        {
            var names = string.Join(" et ", dup.Select(x => Label(x.Kind)));
            throw new RuleException("DUPLICATE_PREFIX", $"Le préfixe « {dup.Key} » est utilisé par {names} : chaque type de document doit avoir son propre préfixe. / البادئة « {dup.Key} » مستعملة من طرف {string.Join(" و", dup.Select(x => LabelAr(x.Kind)))}: يجب أن تكون لكل نوع وثيقة بادئته الخاصة.", 422);
        }
        // The caller supplies the version; it is stored as given.
        return new DocumentNumbering(version, formats, at, by);
    }

    /// <summary>The label of a kind, for the error messages.</summary>
    public static string Label(string kind) => Kinds.FirstOrDefault(k => k.Kind == kind).Label ?? kind;

    /// <summary>
    /// The ARABIC label of a kind, for the error messages; an unknown kind
    /// falls back to its code.
    /// </summary>
    public static string LabelAr(string kind) => LabelsAr.TryGetValue(kind, out var a) ? a : kind;

    /// <summary>
    /// Keyed by the same codes as Kinds. A kind missing here shows its code in the Arabic message.
    /// </summary>
    private static readonly Dictionary<string, string> LabelsAr = new()
    {
        ["F"] = "فاتورة الزبون",
        ["V"] = "تذكرة الصندوق",
        ["DV"] = "عرض السعر",
        ["CC"] = "طلبية الزبون",
        ["BL"] = "وصل التسليم",
        ["AC"] = "الإشعار الدائن للزبون",
        ["RC"] = "إرجاع الزبون (على وصل التسليم)",
        ["RP"] = "الإرجاع في الصندوق",
        ["CF"] = "طلبية الشراء",
        ["FAB"] = "أمر التصنيع",
        ["ZC"] = "إقفال الصندوق (أمين الصندوق)",
        ["SAV"] = "ملف التصليح (خدمة ما بعد البيع)",
        ["OF"] = "أمر التصنيع (الورشة)",
        ["EA"] = "إلغاء الإشعار الدائن",
        ["ERC"] = "إلغاء إرجاع الزبون",
        ["ERP"] = "إلغاء الإرجاع في الصندوق",
        ["EPC"] = "إلغاء التسديد",
        ["ANN"] = "رقم الإلغاء (رقم مسترجع)",
    };
}
