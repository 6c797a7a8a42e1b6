namespace Evsaria.Core;

/// <summary>Taux de TVA mémorisés par ligne : en points de base (1900 = 19 %).</summary>
public static class TaxCodes
{
    public const string Normal = "TVA_19";
    public const string Reduced = "TVA_9";
    public const string Exempt = "EXONERE";
    public const string NotApplicable = "NON_APPLICABLE";
    public const string Franchise = "FRANCHISE";
    /// <summary>
    /// Franchise is not an article code and is accepted only through Force, after the certificate
    /// check.
    /// </summary>
    public static readonly string[] Article = [Normal, Reduced, Exempt, NotApplicable];
    public static readonly string[] Forcible = [Normal, Reduced, Exempt, NotApplicable, Franchise];

    /// <summary>Fige le code de TVA de l’ARTICLE pour le document, au moment de la vente (taux + code + référence).
    /// <paramref name="reason"/> = référence légale de l’exonération ; <paramref name="f"/> (société) = taux légaux du pays.</summary>
    public static Product Force(Product p, string code, string reason, FiscalContext? f = null)
    {
        // CB-05 : sans attestation de franchise valide, pas de TVA 0 %
        if (code == Franchise
            && f?.FranchiseNote == null)
        {
            throw new RuleException("CB-05",
                "Code « franchise de TVA » : ce client n’a pas d’attestation de franchise valide à la date du document. Complétez sa fiche (numéro, date, fin de validité). / رمز « الإعفاء من الرسم على القيمة المضافة »: ليس لهذا الزبون شهادة إعفاء صالحة في تاريخ الوثيقة. أكمل بطاقته (الرقم، التاريخ، نهاية الصلاحية).", 409);
        }
        // When the code is unchanged, the rate already frozen on the article is kept and only the
        // reference is cleared.
        if (p.TaxCode == code && code is Normal or Reduced)
        {
            return p with { TaxRef = null };
        }
        return code switch
        {
            Normal => p with { TaxCode = code, TaxBps = f != null && f.NormalBps > 0 ? f.NormalBps : 1900, TaxRef = null },
            Reduced => p with { TaxCode = code, TaxBps = f != null && f.ReducedBps > 0 ? f.ReducedBps : 900, TaxRef = null },
            Exempt => p with { TaxCode = code, TaxBps = 0, TaxRef = reason },
            _ => p with { TaxCode = code, TaxBps = 0, TaxRef = null },
        };
    }

    /// <summary>Code de TVA d’un article d’après le code enregistré — à défaut, d’après son taux (19→normale, 9→réduite, 0→exonéré).</summary>
    public static string Of(Product p) => p.TaxCode is { Length: > 0 } c ? c : p.TaxBps switch { >= 1500 => Normal, > 0 => Reduced, _ => Exempt };

    /// <summary>Libellé déclaratif du code (factures, états de TVA).</summary>
    public static string Label(string code) => code switch
    {
        Normal => "TVA normale",
        Reduced => "TVA réduite",
        Exempt => "Exonéré",
        NotApplicable => "Non applicable",
        Franchise => "Franchise de TVA",
        _ => "—",
    };

    /// <summary>Valide un code → (code, taux effectif en bps, texte légal). Sans code, le code est déduit du taux fourni.</summary>
    public static (string TaxCode, int TaxBps, string? TaxRef) Check(string? code, int taxBps, string? legalRef,
        int normalBps = 1900, int reducedBps = 900)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            // With no code, the given rate is kept and only classified. A rate of 1500 bps or more
            // counts as Normal, so 1000 bps counts as Reduced.
            return (taxBps >= 1500 ? Normal : taxBps > 0 ? Reduced : Exempt, taxBps, string.IsNullOrWhiteSpace(legalRef) ? null : legalRef.Trim());
        }
        string c = code.Trim().ToUpperInvariant();
        // The input is trimmed and upper-cased first, so " tva_9 " is accepted.
        if (!Article.Contains(c))
        {
            throw new RuleException("TAX_CODE",
                "Code TVA inconnu : TVA_19, TVA_9, EXONERE ou NON_APPLICABLE. / رمز الرسم على القيمة المضافة غير معروف: TVA_19 أو TVA_9 أو EXONERE أو NON_APPLICABLE.", 422);
        }
        string t = (legalRef ?? "").Trim();
        // A null reference becomes empty. Control characters are rejected, so the legal text
        // cannot break printed lines.
        if (t.Length > 200 || t.Any(char.IsControl))
        {
            throw new RuleException("INVALID_TEXT", "Référence légale : 200 caractères au plus. / المرجع القانوني: 200 حرف على الأكثر.", 422);
        }
        // An exemption without a legal reference is refused. Other codes drop whatever reference
        // was supplied.
        if (c == Exempt && t.Length == 0)
        {
            throw new RuleException("CB-06",
                "Article exonéré : indiquez la référence du texte légal d’exonération (article de loi, décret…). / مادة معفاة: اذكر مرجع النص القانوني للإعفاء (مادة قانون، مرسوم…).", 422);
        }
        return c switch
        {
            Normal => (c, normalBps, (string?)null),
            Reduced => (c, reducedBps, (string?)null),
            Exempt => (c, 0, t),
            _ => (c, 0, (string?)null),
        };
    }
}

public static class FranchiseRules
{
    /// <summary>L’attestation de franchise est valable à la date du document (CB-05). Dates absentes / hors période → non.</summary>
    public static bool Valid(PartnerDetails d, DateOnly day)
    {
        // A null record is not valid. Both bounds are inclusive, so a certificate is valid on its
        // first and last day.
        return d?.FranchiseNumber is { Length: > 0 }
               && d.FranchiseDate is { } from && from <= day
               && d.FranchiseUntil is { } until && until >= day;
    }

    /// <summary>Mention portée automatiquement sur le document d’une vente en franchise (restitue l’attestation à jour).</summary>
    public static string Note(PartnerDetails d)
    {
        // Missing dates print as empty text. Call this only after Valid has passed.
        return $"Vente en franchise de TVA — attestation n° {d.FranchiseNumber} du {d.FranchiseDate:dd/MM/yyyy} (valable jusqu’au {d.FranchiseUntil:dd/MM/yyyy})";
    }
}

/// <summary>Regroupe les lignes par taux de TVA (par code) pour l’affichage sur document et l’état déclaratif.</summary>
public static class TaxSummary
{
    public static IReadOnlyList<TaxRateTotal> Rates(IEnumerable<SaleLine> lines)
    {
        // Lines are grouped by rate and code, so Exempt and NotApplicable lines at 0 bps stay
        // separate. The highest rate comes first.
        return lines.GroupBy(l => (l.TaxBps, l.TaxCode))
        .OrderByDescending(g => g.Key.TaxBps).ThenBy(g => g.Key.TaxCode)
        .Select(g => new TaxRateTotal(g.Key.TaxBps, g.Key.TaxCode, g.Sum(l => l.NetMinor),
            g.Sum(l => l.TaxMinor), g.Sum(l => l.TotalMinor))).ToArray();
    }

    /// <summary>Reprend un calcul arrondi par ligne : la TVA est arrondie par taux sur la base totale.
    /// Le delta est reporté sur la ligne la plus grosse du taux (invariant net + TVA = total, lignes ET récap).
    /// perRate = false : lignes laissées telles quelles.</summary>
    public static (List<SaleLine> Lines, IReadOnlyList<TaxRateTotal> Rates) Apply(IReadOnlyList<SaleLine> lines, bool taxIncluded, bool perRate = true)
    {
        var result = lines.ToList();
        if (perRate)
        {
        // Lines are grouped by rate only, not by code. Lines sharing a rate are rounded together
        // even if their codes differ.
        foreach (var g in Enumerable.Range(0, result.Count).GroupBy(i => result[i].TaxBps))
        {
            int bps = g.Key;
            // Zero-rate groups carry no tax to round, so their lines are left as they are.
            if (bps <= 0)
            {
                continue;
            }
            var idx = g.ToArray();
            // The anchor is the line with the largest absolute total, with ties going to the
            // lowest index. This keeps the delta placement deterministic.
            int anchor = idx.OrderByDescending(i => Math.Abs(result[i].TotalMinor)).ThenBy(i => i).First();
            if (taxIncluded)
            {
                // With tax included, the net is derived from the rate's summed total. For example,
                // a total of 11900 at 1900 bps gives a net of 10000. The gap from the per-line
                // nets goes to the anchor line.
                long expected = Rules.Round(idx.Sum(i => result[i].TotalMinor) * 10_000m / (10_000 + bps)) - idx.Sum(i => result[i].NetMinor);
                if (expected != 0)
                {
                    SaleLine a = result[anchor];
                    // Tax is recomputed from the unchanged total, so net + tax = total still holds
                    // on the anchor.
                    result[anchor] = a with { NetMinor = a.NetMinor + expected, TaxMinor = a.TotalMinor - (a.NetMinor + expected) };
                }
            }
            else
            {
                // With tax excluded, tax is computed once on the rate's summed net. For example,
                // nets of 333, 333 and 334 at 1900 bps round to 63 each per line, giving 189. The
                // per-rate tax is 190, so +1 goes to the anchor line.
                long expected = Rules.Round((decimal)idx.Sum(i => result[i].NetMinor) * bps / 10_000m) - idx.Sum(i => result[i].TaxMinor);
                if (expected != 0)
                {
                    SaleLine a = result[anchor];
                    // The total moves with the tax so net + tax = total stays true.
                    result[anchor] = a with { TaxMinor = a.TaxMinor + expected, TotalMinor = a.TotalMinor + expected };
                }
            }
        }
        }
        return (result, Rates(result));
    }
}

/// <summary>RÉGIME FISCAL par produit — son traitement vis-à-vis de la TVA, indispensable pour déclarer.</summary>
public static class FiscalNatures
{
    public const string Goods = "bien";
    public const string Services = "service";

    /// <summary>
    /// Matching is case-insensitive and accepts synonyms. An empty or unknown value throws rather
    /// than defaulting.
    /// </summary>
    public static string Check(string? v) => (v ?? "").Trim().ToLowerInvariant() switch
    {
        Goods or "biens" or "goods" => Goods,
        Services or "services" or "prestation" => Services,
        _ => throw new RuleException("FISCAL_NATURE",
            "Nature fiscale : « bien » (vente de marchandises) ou « service » (prestation). / الطبيعة الجبائية: سلعة أو خدمة.", 422),
    };

    /// <summary>La catégorie effective d’un produit. Le choix explicite fait foi ; à défaut,
    /// d’après la fiche article (suivi de stock → bien).</summary>
    public static string Of(Product p) => p.FiscalNature is { Length: > 0 } n ? n : (p.TrackStock ? Goods : Services);
}

/// <summary>Alerte de contrôle fiscal, affichée seulement : un code stable, un niveau, le texte
/// (FR + AR) et le détail menant aux pièces.</summary>
public sealed record FiscalAlert(string Code, string Level, string Title, string TitleAr,
    string Message, string MessageAr, int Count = 0, long AmountMinor = 0,
    string? Hash = null, string? Label = null, string? LabelAr = null,
    IReadOnlyList<FiscalAlertItem>? Items = null);

/// <summary>Un élément du détail d'une alerte (page de récap) : texte lisible, hash cliquable/copiable,
/// amplitude et repère chronologique.</summary>
public sealed record FiscalAlertItem(string Text, string? Hash = null, long AmountMinor = 0,
    DateTimeOffset? At = null, string? TextAr = null);
