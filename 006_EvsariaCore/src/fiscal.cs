/*
 * Holds the Algerian tax rules as pure functions. It covers regime codes with their labels and
 * legal mentions, seeded dated parameters, and validation of edited parameter values into
 * canonical JSON. Stored parameters are selected by At, which takes the value latest in effect on
 * a day, then decoded by Number, Excluded or Scale, each falling back when the value is absent or
 * unreadable. Regime decisions form a dated history that RegimeAt, Pending and PendingDuplicates
 * query. Apply checks a new decision against that history, the activity list, the last document
 * date and the company's legal form, and returns the entry to store; every refusal is a bilingual
 * RuleException carrying an HTTP-style status.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Evsaria.Core;

/// <summary>Référentiel fiscal algérien (pur, sans I/O) : régimes (IFU, IFU auto-entrepreneur, réel,
/// simplifié BNC), paramètres datés, règles d'imposition.</summary>
public static class FiscalRules
{
    /// <summary>Mention légale imposée sur les documents d'un régime IFU.</summary>
    public const string IfuMention = "Non assujetti à la TVA – régime IFU";
    public const string IfuMentionAr = "غير خاضع للرسم على القيمة المضافة – نظام الضريبة الجزافية الوحيدة";
    /// <summary>Libellé d'activité « Autre » (hors liste) — jamais exclu de l'IFU.</summary>
    public const string OtherActivity = "Autre";
    /// <summary>
    /// Apply accepts only these codes, after trimming and uppercasing. IsIfu, NoVat, IsReal, Label
    /// and Mention switch on the same strings.
    /// </summary>
    public static readonly string[] Regimes = { "IFU", "IFU_AE", "REEL_PP", "REEL_PM", "SIMPLIFIE_BNC" };
    /// <summary>
    /// Apply requires one of these. PM may only pair with REEL_PM, and REEL_PM only with PM.
    /// </summary>
    public static readonly string[] LegalForms = { "PP", "PM" };

    /// <summary>
    /// IFU_AE counts as IFU, so the excluded-activity check and the irreversible lock apply to both
    /// variants.
    /// </summary>
    public static bool IsIfu(string regime) => regime is "IFU" or "IFU_AE";
    /// <summary>
    /// These are the same three regimes for which Mention returns a non-null pair.
    /// </summary>
    public static bool NoVat(string regime) => regime is "IFU" or "IFU_AE" or "SIMPLIFIE_BNC";
    /// <summary>
    /// SIMPLIFIE_BNC is not real here, so moving from IFU to BNC neither locks IFU nor asks for
    /// confirmation in Apply.
    /// </summary>
    public static bool IsReal(string regime) => regime is "REEL_PP" or "REEL_PM";

    /// <summary>
    /// Unknown or empty codes get the "Non renseigné" label instead of an exception.
    /// </summary>
    public static string Label(string regime) => regime switch
    {
        "IFU" => "IFU (impôt forfaitaire unique)",
        "IFU_AE" => "IFU auto-entrepreneur",
        "REEL_PP" => "Réel (personne physique)",
        "REEL_PM" => "Réel (société)",
        "SIMPLIFIE_BNC" => "Simplifié BNC (professions libérales)",
        _ => "Non renseigné"
    };

    /// <summary>Mention légale imposée selon le régime (null hors régimes exonérés de TVA).</summary>
    public static (string Fr, string Ar)? Mention(string regime) => regime switch
    {
        "IFU" => (IfuMention, IfuMentionAr),
        "IFU_AE" => ("Non assujetti à la TVA – IFU auto-entrepreneur",
            "غير خاضع للرسم على القيمة المضافة – الضريبة الجزافية الوحيدة للمقاول الذاتي"),
        "SIMPLIFIE_BNC" => ("Non assujetti à la TVA – régime simplifié (BNC)",
            "غير خاضع للرسم على القيمة المضافة – النظام المبسط (الأرباح غير التجارية)"),
        _ => null
    };

    /// <summary>Libellé d'affichage pour un code de paramètre.</summary>
    public static string ParamLabel(string code) => code switch
    {
        "IFU.seuil" => "IFU : seuil de chiffre d’affaires (DA)",
        "IFU.taux_biens" => "IFU : taux sur la vente de biens (%)",
        "IFU.taux_autres" => "IFU : taux sur les autres activités (%)",
        "IFU.minimum" => "IFU : minimum d’imposition (DA)",
        "IFU_AE.seuil" => "Auto-entrepreneur : seuil (DA)",
        "IFU_AE.taux" => "Auto-entrepreneur : taux (%)",
        "IFU_AE.minimum" => "Auto-entrepreneur : minimum (DA)",
        "TVA.normal" => "TVA : taux normal (%)",
        "TVA.reduit" => "TVA : taux réduit (%)",
        "TIMBRE.bareme" => "Droit de timbre : barème",
        "IFU.activites_exclues" => "Activités exclues de l’IFU",
        "ESPECES.plafond_transaction" => "Paiement en espèces : plafond par opération (DA) — à faire valider par votre comptable",
        "ECHEANCE.G50" => "Échéance G50 : jour du mois suivant",
        "ECHEANCE.G12" => "Échéance G12 (prévisionnelle) : JJ/MM",
        "ECHEANCE.G12bis" => "Échéance G12 bis (définitive) : JJ/MM",
        _ => code
    };

    /// <summary>Valeurs de base des paramètres fiscaux.</summary>
    public static readonly (string Code, string ValueJson)[] Seed =
    {
        ("IFU.seuil", "8000000"), ("IFU.taux_biens", "5"), ("IFU.taux_autres", "12"), ("IFU.minimum", "30000"),
        ("IFU_AE.seuil", "5000000"), ("IFU_AE.taux", "0.5"), ("IFU_AE.minimum", "10000"),
        ("TVA.normal", "19"), ("TVA.reduit", "9"),
        ("TIMBRE.bareme", "{\"exonere\":300,\"tranches\":[{\"jusqua\":30000,\"par100\":1},{\"jusqua\":100000,\"par100\":1.5},{\"par100\":2}],\"minimum\":5}"),
        ("IFU.activites_exclues",
            "[\"Promotion immobilière et lotissement de terrains\",\"Importation de biens destinés à la revente en l’état\",\"Commerce de gros\",\"Concession et vente de véhicules neufs\",\"Production et transformation industrielles\",\"Bâtiment et travaux publics (entreprises)\",\"Cliniques et établissements de soins privés\",\"Laboratoires d’analyses médicales\",\"Hôtellerie et restauration classées\",\"Transport de marchandises et de voyageurs (entreprises)\",\"Organisation de spectacles, jeux et divertissements\"]"),
        ("ESPECES.plafond_transaction", "1000000"),
        ("ECHEANCE.G50", "20"), ("ECHEANCE.G12", "\"30/06\""), ("ECHEANCE.G12bis", "\"20/01\"")
    };

    /// <summary>
    /// Built from Seed, so adding a row to Seed makes Validate accept that code. Any code not
    /// special-cased there goes through the generic numeric branch.
    /// </summary>
    public static readonly string[] Codes = Seed.Select(x => x.Code).ToArray();

    // --- Validation des valeurs saisies ---
    //
    // Chaque paramètre a un contrat de forme strict : une valeur hors contrat est refusée plutôt que
    // stockée. Les formes numériques imposent un nombre positif ou nul (taux au plus 100) ; les formes
    // structurées imposent un document au format attendu.

    /// <summary>Un libellé (activité, commentaire) : court et sans caractère de contrôle.</summary>
    private static string T(string? v, string label, int max)
    {
        // Null becomes empty and the text is trimmed before the length check. The limit therefore
        // applies to the trimmed text, counted in UTF-16 chars.
        var t = (v ?? "").Trim();
        // char.IsControl rejects tabs, line breaks and similar characters. An empty result passes,
        // and each caller decides whether empty is acceptable.
        if (t.Length > max || t.Any(char.IsControl))
            throw new RuleException("INVALID_TEXT",
                label + " : texte trop long ou caractère interdit. / " + label + ": نص طويل جدا أو يحتوي على حرف غير مسموح.", 422);
        return t;
    }

    /// <summary>Valide (et normalise) la valeur JSON d'un paramètre selon son contrat de forme ; retourne le
    /// JSON canonique à stocker. Lève <see cref="RuleException"/> (bilingue) si elle est inacceptable.</summary>
    public static string Validate(string code, JsonElement v)
    {
        // Unknown codes are refused before any shape check. The lookup is exact and
        // case-sensitive, so "tva.normal" is rejected.
        if (!Codes.Contains(code))
            throw new RuleException("FISCAL_PARAM",
                "Paramètre fiscal inconnu : " + code + ". / معامل جبائي غير معروف: " + code + ".", 422);

        // Unlike the other branches, this one stores the submitted raw text once checked, so extra
        // properties in the object are kept as sent.
        if (code == "TIMBRE.bareme")
        {
            // Checked first so that a non-object gets a message naming the expected keys rather
            // than a generic parse error.
            if (v.ValueKind != JsonValueKind.Object)
                throw new RuleException("FISCAL_PARAM",
                    "Barème du timbre : objet attendu (exonere, tranches, minimum). / جدول حق الطابع: مطلوب كائن (exonere، tranches، minimum).", 422);
            try
            {
                // A missing key throws KeyNotFoundException and a non-number throws
                // InvalidOperationException; both land in the catch below. The RuleExceptions
                // thrown inside the try are not in that filter and propagate unchanged.
                var exonere = v.GetProperty("exonere").GetDecimal();
                var minimum = v.GetProperty("minimum").GetDecimal();
                var tranches = v.GetProperty("tranches").EnumerateArray().ToArray();
                if (exonere < 0 || minimum < 0 || tranches.Length == 0)
                    throw new RuleException("FISCAL_PARAM",
                        "Barème du timbre : valeurs positives et au moins une tranche. / جدول حق الطابع: قيم موجبة وشريحة واحدة على الأقل.", 422);
                // Holds the last ceiling seen. Only tranches with a ceiling update it, so the open
                // last tranche is never compared.
                decimal? prev = null;
                for (var i = 0; i < tranches.Length; i++)
                {
                    var t = tranches[i];
                    // Amount charged per 100 DA, from 0 to 100 inclusive.
                    var par100 = t.GetProperty("par100").GetDecimal();
                    if (par100 < 0 || par100 > 100)
                        throw new RuleException("FISCAL_PARAM",
                            "Barème du timbre : montant par 100 DA invalide. / جدول حق الطابع: المبلغ لكل 100 دج غير صالح.", 422);
                    // A ceiling counts only when jusqua is a JSON number; null or text means no
                    // ceiling. This is the same reading Scale uses.
                    var hasLimit = t.TryGetProperty("jusqua", out var j) && j.ValueKind == JsonValueKind.Number;
                    // Seed example: 30000, 100000, then an open tranche passes. If the second
                    // tranche lacked a ceiling while a third followed, it would be refused here.
                    if (!hasLimit && i != tranches.Length - 1)
                        throw new RuleException("FISCAL_PARAM",
                            "Barème du timbre : seule la dernière tranche n’a pas de plafond. / جدول حق الطابع: الشريحة الأخيرة وحدها بدون سقف.", 422);
                    if (hasLimit)
                    {
                        var jd = j.GetDecimal();
                        // Ceilings must be strictly increasing, so 30000 followed by 30000 is
                        // refused.
                        if (prev is { } p && jd <= p)
                            throw new RuleException("FISCAL_PARAM",
                                "Barème du timbre : plafonds croissants. / جدول حق الطابع: السقوف يجب أن تكون متصاعدة.", 422);
                        prev = jd;
                    }
                }
            }
            catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or FormatException)
            {
                // The underlying library message is appended to the French part only.
                throw new RuleException("FISCAL_PARAM",
                    "Barème du timbre illisible : " + ex.Message + " / جدول حق الطابع غير مقروء.", 422);
            }
            return v.GetRawText();
        }

        if (code == "IFU.activites_exclues")
        {
            // The list must hold between 1 and 40 entries.
            if (v.ValueKind != JsonValueKind.Array || v.GetArrayLength() > 40 || v.GetArrayLength() == 0)
                throw new RuleException("FISCAL_PARAM",
                    "Activités exclues : liste de 1 à 40 libellés. / الأنشطة المستثناة: قائمة من 1 إلى 40 تسمية.", 422);
            var labels = v.EnumerateArray()
                .Select(x =>
                {
                    // An exception thrown inside Select surfaces when ToArray enumerates, before
                    // anything is returned.
                    if (x.ValueKind != JsonValueKind.String)
                        throw new RuleException("FISCAL_PARAM",
                            "Activités exclues : libellés texte. / الأنشطة المستثناة: تسميات نصية.", 422);
                    // Each label is trimmed and limited to 160 characters without control
                    // characters.
                    return T(x.GetString(), "", 160);
                })
                .ToArray();
            // Labels that are blank after trimming are refused. Duplicates are not checked and are
            // stored as given.
            if (labels.Any(x => x.Length == 0))
                throw new RuleException("FISCAL_PARAM",
                    "Activités exclues : libellé vide. / الأنشطة المستثناة: تسمية فارغة.", 422);
            // Re-serialized from the trimmed labels, so the stored JSON reflects the normalized
            // text rather than the input.
            return JsonSerializer.Serialize(labels);
        }

        if (code is "ECHEANCE.G12" or "ECHEANCE.G12bis")
        {
            // A non-string value becomes empty. Splitting it yields one part, which fails the
            // two-part check.
            var parts = (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "").Split('/');
            // Examples: "5/6" passes, "31/04" fails on the month length, and "29/02" fails because
            // the day is checked against a fixed non-leap year. "-1/06" parses but fails d < 1.
            if (parts.Length != 2 || !int.TryParse(parts[0], out var d) || !int.TryParse(parts[1], out var m)
                || m is < 1 or > 12 || d < 1 || d > DateTime.DaysInMonth(2025, m))
                throw new RuleException("FISCAL_PARAM",
                    ParamLabel(code) + " : date « JJ/MM » attendue (ex. 30/06). / " + ParamLabel(code) + ": مطلوب تاريخ بصيغة « JJ/MM » (مثلا 30/06).", 422);
            // Zero-padded and stored as a quoted JSON string: "5/6" becomes "\"05/06\"", the same
            // form as the Seed rows.
            return JsonSerializer.Serialize($"{d:00}/{m:00}");
        }

        // Every remaining code expects a bare JSON number.
        if (v.ValueKind != JsonValueKind.Number)
            throw new RuleException("FISCAL_PARAM",
                ParamLabel(code) + " : nombre attendu. / " + ParamLabel(code) + ": مطلوب رقم.", 422);
        var num = v.GetDecimal();
        // Any code containing "taux" or starting with "TVA." is a percentage capped at 100, so
        // IFU_AE.taux 0.5 passes and 150 fails. Amounts such as IFU.seuil only need to be
        // non-negative.
        if (num < 0 || ((code.Contains("taux") || code.StartsWith("TVA.")) && num > 100))
            throw new RuleException("FISCAL_PARAM",
                ParamLabel(code) + " : valeur hors limites. / " + ParamLabel(code) + ": القيمة خارج الحدود.", 422);
        // The G50 day must be a whole number from 1 to 28, so it exists in every month; 20.5 and
        // 31 are refused.
        if (code == "ECHEANCE.G50" && (num < 1 || num > 28 || num != decimal.Truncate(num)))
            throw new RuleException("FISCAL_PARAM",
                ParamLabel(code) + " : jour de 1 à 28. / " + ParamLabel(code) + ": يوم من 1 إلى 28.", 422);
        // The cash ceiling must be strictly positive, tightening the general rule that allows
        // zero.
        if (code == "ESPECES.plafond_transaction" && num <= 0)
            throw new RuleException("FISCAL_PARAM",
                ParamLabel(code) + " : montant positif. / " + ParamLabel(code) + ": مبلغ موجب.", 422);
        // Invariant culture keeps a dot as the decimal separator. The decimal keeps its scale, so
        // 5.50 is stored as "5.50".
        return num.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Replaced and cancelled decisions are skipped by Pending, PendingDuplicates, RegimeAt and
    /// Apply. IfuLocked filters on "confirme" instead.
    /// </summary>
    public static bool Active(FiscalRegimeEntry r) => r.Status is not ("remplace" or "annule");

    /// <summary>Mêmes valeurs (régime, forme, activité, bornes d'exonération).</summary>
    public static bool Same(FiscalRegimeEntry a, FiscalRegimeEntry b) => a.Regime == b.Regime
        && a.LegalForm == b.LegalForm && (a.Activity ?? "") == (b.Activity ?? "")
        && a.ExemptFrom == b.ExemptFrom && a.ExemptTo == b.ExemptTo;

    /// <summary>Régimes confirmés en attente (effet postérieur à aujourd'hui), du plus proche au plus lointain.</summary>
    public static IReadOnlyList<FiscalRegimeEntry> Pending(IEnumerable<FiscalRegimeEntry> all, DateOnly today) =>
        all.Where(r => Active(r) && r.Status == "confirme" && r.EffectiveFrom > today)
            .OrderBy(r => r.EffectiveFrom).ThenBy(r => r.At).ToArray();

    /// <summary>Régimes en attente identiques à la décision active qui les précède — doublons.</summary>
    public static IReadOnlyList<FiscalRegimeEntry> PendingDuplicates(IEnumerable<FiscalRegimeEntry> all, DateOnly today)
    {
        // Sorted by effective date, with recording time breaking ties between decisions on the
        // same date.
        var chrono = all.Where(Active).OrderBy(r => r.EffectiveFrom).ThenBy(r => r.At).ToArray();
        var dup = new List<FiscalRegimeEntry>();
        FiscalRegimeEntry? prev = null;
        foreach (var r in chrono)
        {
            // A future confirmed entry equal to prev is a duplicate, and prev stays put, so a run
            // of identical pending entries is compared with the same decision. Example: IFU in
            // effect, then future IFU (duplicate), then future REEL_PP (becomes prev), then later
            // REEL_PP (duplicate). Past entries are never reported.
            if (prev is not null && r.EffectiveFrom > today && r.Status == "confirme" && Same(prev, r)) dup.Add(r);
            else prev = r;
        }
        return dup;
    }

    /// <summary>Valeur en vigueur du paramètre à une date (la plus récemment effective).</summary>
    public static FiscalParam? At(IEnumerable<FiscalParam> all, string code, DateOnly day)
    {
        // Only values effective on or before the day count, newest first. A later-recorded value
        // on the same date wins, and the result is null when none apply.
        var matches = all
            .Where(p => p.Code == code && p.EffectiveFrom <= day)
            .OrderByDescending(p => p.EffectiveFrom).ThenByDescending(p => p.At);
        return matches.FirstOrDefault();
    }

    /// <summary>Régime en vigueur à une date : la décision active la plus récemment effective.</summary>
    public static FiscalRegimeEntry? RegimeAt(IEnumerable<FiscalRegimeEntry> all, DateOnly day)
    {
        // Same selection as At, restricted to active decisions; null when no decision is in effect
        // yet.
        var matches = all
            .Where(r => Active(r) && r.EffectiveFrom <= day)
            .OrderByDescending(r => r.EffectiveFrom).ThenByDescending(r => r.At);
        return matches.FirstOrDefault();
    }

    public static decimal Number(FiscalParam? p, decimal fallback)
    {
        // A missing parameter or JSON that is not a number yields the fallback. For example, the
        // quoted "\"30/06\"" throws JsonException and returns fallback.
        if (p is null) return fallback;
        try { return JsonSerializer.Deserialize<decimal>(p.ValueJson); }
        catch (JsonException) { return fallback; }
    }

    public static IReadOnlyList<string> Excluded(FiscalParam? p)
    {
        // A missing parameter, unreadable JSON or a JSON null all give an empty list, so no
        // activity is excluded.
        if (p is null) return Array.Empty<string>();
        try { return JsonSerializer.Deserialize<string[]>(p.ValueJson) ?? Array.Empty<string>(); }
        catch (JsonException) { return Array.Empty<string>(); }
    }

    /// <summary>Barème du droit de timbre (tranches progressives + exonération + minima), daté et donc
    /// versionné comme tout paramètre fiscal. Fallback : le barème de base si le paramètre est absent ou
    /// illisible. Valeur stockée :
    /// <c>{"exonere":300,"tranches":[{"jusqua":30000,"par100":1},{"jusqua":100000,"par100":1.5},{"par100":2}],
    ///    "minimum":5}</c>.</summary>
    public static StampScale Scale(FiscalParam? p)
    {
        // A missing parameter uses the default scale.
        if (p is null) return StampScale.Default;
        try
        {
            // The document is disposed on return, which is why every value is copied into decimals
            // and StampBand records inside this block.
            using var doc = JsonDocument.Parse(p.ValueJson);
            var el = doc.RootElement;
            // Same ceiling rule as Validate: a band whose jusqua is not numeric gets a null
            // ceiling. Ceiling order is not rechecked here.
            var tranches = el.GetProperty("tranches").EnumerateArray().Select(b => new StampBand(
                b.TryGetProperty("jusqua", out var j) && j.ValueKind == JsonValueKind.Number ? j.GetDecimal() : null,
                b.GetProperty("par100").GetDecimal())).ToArray();
            // A missing key or a non-numeric field throws and falls back to the default scale as a
            // whole.
            return new StampScale(el.GetProperty("exonere").GetDecimal(), tranches, el.GetProperty("minimum").GetDecimal());
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        { return StampScale.Default; }
    }

    /// <summary>Forme juridique de la fiche société : une forme de société (SARL, EURL, SPA…) désigne une
    /// personne morale.</summary>
    public static bool CompanyIsPm(string? legalForm) =>
        Regex.IsMatch((legalForm ?? "").ToUpperInvariant(), @"\b(SARL|EURL|SPA|SNC|SCS|SCA|SAS|SA|GIE|SPAS|SASU)\b");

    /// <summary>Verrou irréversible : une entreprise passée de l'IFU au régime réel ne peut plus y
    /// retourner, quelle que soit la décision postérieure.</summary>
    public static bool IfuLocked(IEnumerable<FiscalRegimeEntry> history)
    {
        // Only confirmed entries count, including those with a future effect. A confirmed REEL
        // decision scheduled after an IFU period already locks IFU.
        var chronos = history.Where(h => h.Status == "confirme").OrderBy(h => h.EffectiveFrom).ThenBy(h => h.At).ToArray();
        for (var i = 0; i < chronos.Length; i++)
            if (IsIfu(chronos[i].Regime) && chronos[(i + 1)..].Any(x => IsReal(x.Regime))) return true;
        return false;
    }

    /// <summary>Applique la décision fiscale à l'historique (<c>history</c> = décisions existantes, annulées
    /// incluses) : valide les garde-fous (anti-rétroactivité, forme juridique/régime, activités exclues de
    /// l'IFU, date de bascule) et retourne l'entrée à enregistrer. Le passage IFU → réel est définitif.</summary>
    public static FiscalRegimeEntry Apply(IReadOnlyList<FiscalRegimeEntry> history, SetFiscalRegime? r,
        IReadOnlyList<string> excluded, DateOnly? lastInvoice, DateOnly today,
        Guid by, string byName, DateTimeOffset now, string? companyLegalForm = null)
    {
        if (r is null) throw new RuleException("INVALID_REQUEST", "Régime requis. / النظام الجبائي مطلوب.", 422);
        // Inputs are normalized first, so " ifu_ae " and "pp" are accepted.
        var regime = (r.Regime ?? "").Trim().ToUpperInvariant();
        var legal = (r.LegalForm ?? "").Trim().ToUpperInvariant();
        if (!Regimes.Contains(regime))
            throw new RuleException("FISCAL_REGIME",
                "Régime inconnu : choisissez IFU, IFU auto-entrepreneur, réel ou simplifié BNC. / نظام غير معروف: اختر الضريبة الجزافية الوحيدة، أو الضريبة الجزافية الوحيدة للمقاول الذاتي، أو النظام الحقيقي، أو النظام المبسط (BNC).", 422);
        if (!LegalForms.Contains(legal))
            throw new RuleException("FISCAL_REGIME",
                "Indiquez si l’entreprise est une personne physique ou une société. / حدد هل المؤسسة شخص طبيعي أم شركة.", 422);
        // A natural-person choice that conflicts with a company form such as SARL on the company
        // record answers 409, pointing to either the choice or the record.
        if (legal == "PP" && CompanyIsPm(companyLegalForm))
            throw new RuleException("FISCAL_LEGAL_FORM",
                $"La fiche entreprise indique la forme « {companyLegalForm} » (société) : choisissez « Une société » (régime réel société), ou corrigez la forme juridique dans la fiche entreprise. / بطاقة المؤسسة تذكر الشكل « {companyLegalForm} » (شركة): اختر « شركة » (النظام الحقيقي للشركات)، أو صحح الشكل القانوني في بطاقة المؤسسة.", 409);
        // A legal entity may only take REEL_PM.
        if (legal == "PM" && regime != "REEL_PM")
            throw new RuleException("FISCAL_PM_REEL",
                "Une société (personne morale) relève du régime réel : choisissez « Réel (société) ». / الشركة (شخص معنوي) تخضع للنظام الحقيقي: اختر « النظام الحقيقي (شركة) ».", 422);
        // REEL_PM requires PM, so PP may choose among the other four regimes.
        if (legal == "PP" && regime == "REEL_PM")
            throw new RuleException("FISCAL_PM_REEL",
                "Le régime « Réel (société) » est réservé aux sociétés : choisissez « Réel (personne physique) ». / النظام « الحقيقي (شركة) » مخصص للشركات: اختر « النظام الحقيقي (شخص طبيعي) ».", 422);

        // An empty activity or "Autre" in any case leaves blocking empty.
        var act = T(r.Activity, "Activité", 160);
        var blocking = "";
        // Any other activity must match an entry of excluded, compared trimmed and
        // case-insensitive, or it is refused. The stored label is the list entry as written, not
        // the input.
        if (act.Length > 0 && !string.Equals(act, OtherActivity, StringComparison.OrdinalIgnoreCase))
            blocking = excluded.FirstOrDefault(x => string.Equals(x.Trim(), act, StringComparison.OrdinalIgnoreCase))
                ?? throw new RuleException("FISCAL_ACTIVITY",
                    "Activité : choisissez-la dans la liste (ou « Autre »). / النشاط: اختره من القائمة (أو « آخر »).", 422);
        // Blocking activities refuse IFU and IFU_AE; the real and BNC regimes accept them.
        if (IsIfu(regime) && blocking.Length > 0)
            throw new RuleException("FISCAL_IFU_EXCLUDED",
                $"L’activité « {blocking} » est exclue de l’IFU : choisissez le régime réel. / النشاط « {blocking} » مستثنى من الضريبة الجزافية الوحيدة: اختر النظام الحقيقي.", 422);

        // Effet : sans date, aujourd'hui, ou le lendemain du dernier document s'il date d'aujourd'hui ou
        // plus tard ; une date qui ne suit pas le dernier document est refusée (pas de rétroactivité).
        var effective = r.EffectiveFrom ?? (lastInvoice is { } last && last >= today ? last.AddDays(1) : today);
        // Applies to explicit and derived dates alike, so the effect date is always strictly after
        // the last document.
        if (lastInvoice is { } li && effective <= li)
            throw new RuleException("FISCAL_RETRO",
                $"Pas de changement rétroactif : le dernier document date du {li:dd/MM/yyyy}. Le nouveau régime peut prendre effet à partir du {li.AddDays(1):dd/MM/yyyy}. / لا تغيير بأثر رجعي: آخر وثيقة بتاريخ {li:dd/MM/yyyy}. يمكن أن يسري النظام الجديد ابتداء من {li.AddDays(1):dd/MM/yyyy}.", 422);
        // The current decision is the latest active one whatever its date, so a pending one
        // counts. If it is confirmed, a pending change on the 1st of next month blocks a new
        // decision dated the 20th of this month.
        if (history.Where(Active).OrderByDescending(x => x.EffectiveFrom).ThenByDescending(x => x.At)
                .FirstOrDefault() is { Status: "confirme" } cur && effective < cur.EffectiveFrom)
            throw new RuleException("FISCAL_RETRO",
                $"Le régime en vigueur depuis le {cur.EffectiveFrom:dd/MM/yyyy} ne peut pas être remplacé à une date antérieure. / النظام الساري منذ {cur.EffectiveFrom:dd/MM/yyyy} لا يمكن استبداله بتاريخ سابق.", 422);
        // Checked over the whole history, so a return to IFU is refused even when the latest
        // decision is no longer real.
        if (IsIfu(regime) && IfuLocked(history))
            throw new RuleException("FISCAL_IRREVERSIBLE",
                "Votre entreprise est passée de l’IFU au régime réel : ce passage est définitif, le retour à l’IFU n’est pas possible. / انتقلت مؤسستك من الضريبة الجزافية الوحيدة إلى النظام الحقيقي: هذا الانتقال نهائي، ولا يمكن الرجوع إلى الضريبة الجزافية الوحيدة.", 422);
        // Moving to a real regime from a latest active IFU decision, even a pending one, answers
        // 409 until the caller resubmits with ConfirmIrreversible set.
        if (IsReal(regime) && history.Where(Active).OrderByDescending(x => x.EffectiveFrom).ThenByDescending(x => x.At)
                .FirstOrDefault() is { } prev && IsIfu(prev.Regime) && !r.ConfirmIrreversible)
            throw new RuleException("FISCAL_CONFIRM_IRREVERSIBLE",
                "Passer de l’IFU au régime réel est définitif : vous ne pourrez plus revenir à l’IFU. Confirmez pour continuer. / الانتقال من الضريبة الجزافية الوحيدة إلى النظام الحقيقي نهائي: لن تستطيع الرجوع إليها. أكد للمتابعة.", 409);

        // Start and end may be the same day. A range with only one bound is not checked.
        if (r.ExemptFrom is { } ef && r.ExemptTo is { } et && et < ef)
            throw new RuleException("FISCAL_EXEMPT",
                "Exonération temporaire : la date de fin doit suivre la date de début. / إعفاء مؤقت: يجب أن يكون تاريخ النهاية بعد تاريخ البداية.", 422);

        // Recorded as confirmed with a fresh id and source "saisie". An empty activity or "Autre"
        // is stored as null, and the comment is trimmed, with empty becoming null.
        return new FiscalRegimeEntry(Guid.NewGuid(), regime, legal, blocking.Length == 0 ? null : blocking,
            effective, "confirme", by, byName, now,
            T(r.Comment, "Commentaire", 400) is { Length: > 0 } c ? c : null, r.ExemptFrom, r.ExemptTo, "saisie");
    }
}
