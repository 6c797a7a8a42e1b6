/*
 * Validates and normalizes a draft import file, computes its full landed cost in dinar minor
 * units, and moves it between the draft, computed and cancelled states. Save checks a user-entered
 * SaveImpFile against the current stored ImpFile and returns a new draft with a bumped version.
 * Compute then converts every line value and every charge into minor units at the file rate, and
 * spreads each paid charge over the lines through Allocate. It returns per-line and per-charge
 * costs with error and warning issues. MarkComputed freezes that result on the file only when
 * Compute reports no blocking error, and Reopen clears it again; every transition checks the
 * expected version first.
 */
using System.Globalization;

namespace Evsaria.Core;

public static class ImpRules
{
    // ---------------------------------------------------------------
    // Dossier d’importation — calcul des coûts complets
    //
    // Paquet de règles seul, pas d’accès aux données.
    // ---------------------------------------------------------------

    public const string Module = "importations";
    public const int MaxLines = 500;
    /// <summary>
    /// Besides capping the charge count, this value is the factor of 100 between currency units and
    /// minor units in Minor, Money and the two ratios returned by Compute.
    /// </summary>
    public const int MaxCharges = 100;

    // Incoterms courants et façon de répartir chaque nature de frais.
    public static readonly string[] Incoterms = ["EXW", "FOB", "CFR", "CIF"];
    public static readonly string[] Splits = ["value", "weight", "quantity", "line"];
    public static readonly IReadOnlyList<(string Code, string Split, string Fr, string Ar)> Natures =
    [
        ("fret", "value", "Fret international", "الشحن الدولي"),
        ("assurance", "value", "Assurance", "التأمين"),
        ("droits", "value", "Droits de douane", "الحقوق الجمركية"),
        ("taxes", "value", "Autres taxes de la D10", "رسوم أخرى في التصريح الجمركي"),
        ("maritime", "weight", "Transport maritime et frais de ligne", "النقل البحري ومصاريف الخط"),
        ("port", "value", "Port", "الميناء"),
        ("manutention", "value", "Manutention et magasinage", "المناولة والتخزين"),
        ("transit", "value", "Honoraires du transitaire", "أتعاب المعشر"),
        ("transport", "value", "Transport jusqu’au dépôt", "النقل إلى المستودع"),
        ("banque", "value", "Frais de banque", "مصاريف البنك"),
        ("autre", "value", "Autre frais", "مصاريف أخرى"),
    ];

    /// <summary>
    /// An unknown code makes FirstOrDefault return a default tuple whose Split is null, so the
    /// method falls back to "value".
    /// </summary>
    public static string DefaultSplit(string nature) =>
        Natures.FirstOrDefault(n => n.Code == nature).Split ?? "value";

    /// <summary>
    /// The sequence is padded to at least four digits: 7 gives "0007", while 12345 is kept whole.
    /// </summary>
    public static string Number(int year, long sequence) => $"IMP-{year}-{sequence:0000}";

    /// <summary>
    /// Joins the French and Arabic messages into one text and tags the error with status 422.
    /// </summary>
    static RuleException Bad(string code, string fr, string ar) =>
        new(code, fr + " / " + ar, 422);

    /// <summary>
    /// Blank input becomes null here, but an empty string in Short; non-blank text goes through
    /// Rules.Text with its label and length limit.
    /// </summary>
    static string? Opt(string? v, string label, int max) =>
        string.IsNullOrWhiteSpace(v) ? null : Rules.Text(v, label, max);
    static string Short(string? v, string label, int max) =>
        string.IsNullOrWhiteSpace(v) ? "" : Rules.Text(v, label, max);
    static decimal Dec(decimal v, decimal max, int decimals, string code, string fr, string ar)
    {
        // Rejects negatives, values above max, and values with more decimals than allowed: with 4
        // decimals, 1.23456 rounds to 1.2346, which differs, so it is refused.
        if (v < 0 || v > max || decimal.Round(v, decimals) != v) throw Bad(code, fr, ar);
        return v;
    }

    /// <summary>
    /// Le brouillon saisi par l’utilisateur, validé et normalisé.
    /// </summary>
    public static ImpFile Save(
        SaveImpFile r, ImpFile? current, string number,
        DateOnly today, DateTimeOffset now, Guid by)
    {
        if (r.Id == Guid.Empty) throw Bad("INVALID_IMPORT", "Dossier invalide", "ملف غير صالح");
        // A new file must arrive with ExpectedVersion 0, and an existing one must match its stored
        // version exactly; otherwise a concurrent edit is reported with status 409.
        if (current is null && r.ExpectedVersion != 0 || current is not null && current.Version != r.ExpectedVersion)
            throw new RuleException("VERSION_CONFLICT", "Le dossier a changé entre-temps. Rechargez la page. / تغير الملف في الأثناء. أعد تحميل الصفحة.", 409);
        if (current is not null && current.State != "draft")
            throw new RuleException("IMPORT_NOT_DRAFT", "Ce dossier n’est plus un brouillon : rouvrez-le pour le modifier. / هذا الملف لم يعد مسودة: أعد فتحه لتعديله.", 409);

        var currency = (r.Currency ?? "USD").Trim().ToUpperInvariant();
        // The code must be exactly three ASCII capital letters after trimming and upper-casing,
        // and not the dinar, since every amount is later converted into dinars at the file rate.
        if (currency.Length != 3 || !currency.All(c => c is >= 'A' and <= 'Z') || currency == "DZD")
            throw Bad("INVALID_CURRENCY", "Devise invalide : un code de trois lettres (USD, EUR, CNY…), autre que le dinar", "عملة غير صالحة: رمز من ثلاثة أحرف (USD، EUR، CNY…)، غير الدينار");
        var incoterm = (r.Incoterm ?? "FOB").Trim().ToUpperInvariant();
        if (!Incoterms.Contains(incoterm))
            throw Bad("INVALID_INCOTERM", "Incoterm invalide : EXW, FOB, CFR ou CIF", "شرط التسليم غير صالح: EXW أو FOB أو CFR أو CIF");
        // A rate of 0 passes here so that a draft can be saved early; Compute reports it as an
        // error instead.
        var rate = Dec(r.Rate, 100_000m, 4, "INVALID_RATE",
            "Taux de change invalide (quatre décimales au plus)", "سعر الصرف غير صالح (أربعة أرقام عشرية على الأكثر)");

        var lines = r.Lines ?? [];
        var charges = r.Charges ?? [];
        if (lines.Count > MaxLines) throw Bad("IMPORT_TOO_LARGE", $"{MaxLines} articles au plus par dossier", $"{MaxLines} مادة على الأكثر في الملف");
        if (charges.Count > MaxCharges) throw Bad("IMPORT_TOO_LARGE", $"{MaxCharges} frais au plus par dossier", $"{MaxCharges} مصروف على الأكثر في الملف");

        // HashSet.Add returns false for an id already seen, which is how a repeated line id is
        // rejected.
        var ids = new HashSet<Guid>();
        var cleanLines = lines.Select(l =>
        {
            if (l.Id == Guid.Empty || !ids.Add(l.Id) || l.ProductId == Guid.Empty)
                throw Bad("INVALID_LINE", "Ligne invalide : choisissez un article du catalogue", "سطر غير صالح: اختر مادة من الكتالوج");
            // 0 tolère la ligne commencée ; le calcul refuse le dossier tant qu’un prix manque
            if (l.QuantityMilli is < 0 or > 1_000_000_000) throw Bad("INVALID_QUANTITY", "Quantité hors limites", "الكمية خارج الحدود");
            Dec(l.UnitPrice, 1_000_000_000m, 6, "INVALID_PRICE", "Prix en devise invalide (six décimales au plus)", "سعر العملة غير صالح (ستة أرقام عشرية على الأكثر)");
            if (l.WeightKg is { } w) Dec(w, 1_000_000_000m, 3, "INVALID_WEIGHT", "Poids invalide (trois décimales au plus)", "الوزن غير صالح (ثلاثة أرقام عشرية على الأكثر)");
            if (l.DutyMinor is { } dty) Rules.Money(dty);
            // Size guard on the converted line value, with the rate floored at 1 and the factor
            // 100 for minor units: 2000 milli × 10 × rate 135 × 100 = 270000, far below the 10^12
            // limit.
            if ((decimal)l.QuantityMilli / 1000 * l.UnitPrice * Math.Max(rate, 1) * MaxCharges > 1_000_000_000_000m)
                throw Bad("IMPORT_TOO_LARGE", "Valeur d’une ligne trop grande", "قيمة سطر كبيرة جدا");
            return l with
            {
                Reference = Short(l.Reference, "Référence", 80),
                Name = Rules.Text(l.Name, "Article", 200),
                Unit = Short(l.Unit, "Unité", 30),
                WeightKg = l.WeightKg is > 0 ? l.WeightKg : null,
                DutyMinor = l.DutyMinor is > 0 ? l.DutyMinor : null,
            };
        }).ToArray();
        var cids = new HashSet<Guid>();
        var cleanCharges = charges.Select(c =>
        {
            // Charge ids must be non-empty and unique within the file, checked the same way as
            // line ids.
            if (c.Id == Guid.Empty || !cids.Add(c.Id)) throw Bad("INVALID_CHARGE", "Frais invalide", "مصروف غير صالح");
            if (!Natures.Any(n => n.Code == c.Nature)) throw Bad("INVALID_CHARGE", "Nature de frais inconnue", "نوع المصروف غير معروف");
            if (!Splits.Contains(c.Split)) throw Bad("INVALID_SPLIT", "Façon de répartir inconnue", "طريقة توزيع غير معروفة");
            Dec(c.Amount, 100_000_000_000m, 4, "INVALID_MONEY", "Montant du frais invalide", "مبلغ المصروف غير صالح");
            Dec(c.Vat, 100_000_000_000m, 4, "INVALID_MONEY", "TVA du frais invalide", "الرسم على القيمة المضافة للمصروف غير صالح");
            // Only a charge marked Foreign is scaled by the rate for this size guard; dinar
            // charges are checked as they are.
            if ((c.Amount + c.Vat) * (c.Foreign ? Math.Max(rate, 1) : 1) * MaxCharges > 1_000_000_000_000m)
                throw Bad("IMPORT_TOO_LARGE", "Montant d’un frais trop grand", "مبلغ مصروف كبير جدا");
            return c with
            {
                Provider = Short(c.Provider, "Prestataire", 120),
                Invoice = Opt(c.Invoice, "N° de facture", 60),
                LineId = c.Split == "line" ? c.LineId : null,
            };
        }).ToArray();

        // A customs value of zero or less is stored as null, which disables the customs gap check
        // in Compute.
        long? customs = r.CustomsValueMinor is > 0 ? r.CustomsValueMinor : null;
        if (customs is { } cv) Rules.Money(cv);
        var supplier = (r.SupplierName ?? "").Trim();
        if (supplier.Length > 120 || supplier.Any(char.IsControl))
            throw Bad("INVALID_TEXT", "Fournisseur : 120 caractères au plus", "المورد: 120 حرفا على الأكثر");
        // The day falls back in order from the request, to the stored file, to today.
        var day = r.Day ?? current?.Day ?? today;

        // The version becomes the stored version plus one, or 1 for a new file. An existing file
        // keeps its number, creation time and creator, and Undone is carried over. A new file
        // without a number is refused.
        return new ImpFile(r.Id, (current?.Version ?? 0) + 1, current?.Number ?? number ?? throw Bad("INVALID_IMPORT", "Numéro manquant", "الرقم ناقص"),
            "draft", day, supplier, currency, rate, incoterm, cleanLines, cleanCharges,
            current?.CreatedAt ?? now, current?.CreatedBy ?? by, now, by,
            r.SupplierId, Opt(r.Container, "Conteneur", 40), Opt(r.BillOfLading, "Connaissement", 60),
            Opt(r.D10, "N° de la D10", 60), r.Arrival, customs, Opt(r.Note, "Note", 500),
            null, null, null, null, null, null, null, null) { Undone = current?.Undone };
    }

    // ---------------------------------------------------------------
    // Répartition entière — rend toujours un total EXACT
    //
    // Chaque part est tronquée à l’unité la plus petite ; les restes sont distribués un par
    // un aux parts dont la fraction perdue est la plus grande. La somme des parts est donc
    // TOUJOURS exactement égale au montant réparti — aucun centime ne se perd ni n’apparaît.
    // ---------------------------------------------------------------
    public static long[] Allocate(long amount, IReadOnlyList<decimal> basis)
    {
        var total = basis.Sum();
        var result = new long[basis.Count];
        if (amount == 0 || basis.Count == 0) return result;
        // A zero or negative basis total cannot be divided; Compute replaces such a basis before
        // it calls this.
        if (total <= 0) throw new InvalidOperationException("base nulle");

        var rests = new (decimal Fraction, int Index)[basis.Count];
        long given = 0;
        for (var i = 0; i < basis.Count; i++)
        {
            var share = amount * basis[i] / total;
            var floor = decimal.Floor(share);
            result[i] = (long)floor;
            given += result[i];
            rests[i] = (share - floor, i);
        }
        // The number of leftover units is amount minus given, and each of them adds one unit to a
        // separate share.
        foreach (var (_, i) in rests.OrderByDescending(x => x.Fraction)
                     .ThenByDescending(x => basis[x.Index]).ThenBy(x => x.Index)
                     .Take((int)(amount - given)))
            result[i]++;
        return result;
    }

    static long Minor(decimal v) => Rules.Round(v * MaxCharges);

    // ---------------------------------------------------------------
    // Calcul complet
    //
    // PUR et DÉTERMINISTE : mêmes données, mêmes chiffres. L’état posé (computed)
    // est ce fichier tel que calculé, figé.
    // ---------------------------------------------------------------
    public static ImpResult Compute(ImpFile f, bool vatInCost)
    {
        // Issues at level "error" are the ones MarkComputed turns into a refusal; warnings are
        // only reported.
        var issues = new List<ImpIssue>();
        void Error(string code, string fr, string ar, Guid? line = null, Guid? charge = null) =>
            issues.Add(new ImpIssue(code, "error", fr, ar, line, charge));
        void Warn(string code, string fr, string ar, Guid? line = null, Guid? charge = null) =>
            issues.Add(new ImpIssue(code, "warn", fr, ar, line, charge));

        var lines = f.Lines;
        if (lines.Count == 0) Error("IMP_NO_LINES", "Ajoutez au moins un article.", "أضف مادة واحدة على الأقل.");
        if (f.Rate <= 0) Error("IMP_RATE", "Tapez le taux de change du dossier.", "اكتب سعر صرف الملف.");
        if (string.IsNullOrWhiteSpace(f.SupplierName)) Error("IMP_SUPPLIER", "Indiquez le fournisseur étranger.", "حدد المورد الأجنبي.");
        // The line is flagged rather than skipped, so it still gets a cost row with zero value.
        foreach (var l in lines)
            if (l.QuantityMilli <= 0 || l.UnitPrice <= 0)
                Error("IMP_LINE_EMPTY", $"« {l.Name} » : quantité ou prix manquant.", $"« {l.Name} »: الكمية أو السعر ناقص.", l.Id);

        // Chaque article vaut quantité × prix en devise, puis converti en centimes de dinar
        // au taux du dossier.
        var valueForeign = lines.Select(l => l.QuantityMilli * l.UnitPrice / 1000)
            .ToArray();
        // This local Minor shadows the static one: it first applies the file rate, then the factor
        // 100 and the rounding.
        long Minor(decimal v) => ImpRules.Minor(v * f.Rate);
        var valueMinor = valueForeign.Select(v => Minor(v)).ToArray();
        var lineCharges = new long[lines.Count];
        var costs = new List<ImpChargeCost>();
        long vatRecovered = 0;

        // Only charges not already in the supplier price are compared for duplicate invoices
        // below.
        var paid = f.Charges.Where(c => !c.Included).ToArray();
        var dutyOnLines = lines.Any(l => l.DutyMinor is > 0);
        foreach (var c in f.Charges)
        {
            // converti en dinars UNE fois : toute la répartition porte sur la même base
            var amountMinor = ImpRules.Minor(c.Amount * (c.Foreign ? f.Rate : 1));
            var vatMinor = ImpRules.Minor(c.Vat * (c.Foreign ? f.Rate : 1));
            // An included charge is recorded with its converted amounts but a counted value of 0,
            // is not allocated, and its VAT is not added to the recovered total.
            if (c.Included)
            {
                // déjà dans le prix facturé par le fournisseur : le mettre dans la base répartie
                // doublerait l’article (aucun montant n’est compté deux fois)
                costs.Add(new ImpChargeCost(c.Id, amountMinor, vatMinor, 0, false, c.Split));
                continue;
            }
            // With vatInCost the VAT becomes part of the allocated cost; otherwise it is summed
            // separately as recoverable VAT.
            var counted = amountMinor + (vatInCost ? vatMinor : 0);
            if (!vatInCost) vatRecovered += vatMinor;
            var split = c.Split;
            IReadOnlyList<decimal>? basis = null;
            if (lines.Count > 0)
            {
                switch (split)
                {
                    case "weight":
                        // Every line needs a positive weight. One missing weight leaves the basis
                        // null, which sends the charge to the value fallback below.
                        if (lines.Any(l => l.WeightKg is not > 0))
                        {
                            Error("IMP_WEIGHT_MISSING", $"Frais « {Label(c)} » réparti selon le poids : tapez le poids de chaque article.", $"المصروف « {LabelAr(c)} » موزع حسب الوزن: اكتب وزن كل مادة.", null, c.Id);
                            break;
                        }
                        basis = lines.Select(l => l.WeightKg!.Value).ToArray();
                        break;
                    case "quantity":
                        // The basis uses quantities in thousandths; only their proportions matter
                        // to Allocate.
                        basis = lines.Select(l => (decimal)l.QuantityMilli).ToArray();
                        break;
                    case "line":
                        var target = lines.ToList().FindIndex(l => l.Id == c.LineId);
                        if (target < 0) { Error("IMP_LINE_TARGET", $"Frais « {Label(c)} » : choisissez l’article qui le porte.", $"المصروف « {LabelAr(c)} »: اختر المادة التي يخصها.", null, c.Id); break; }
                        // The target line gets basis 1 and every other line gets 0, so it takes
                        // the whole amount.
                        basis = lines.Select((_, k) => k == target ? 1m : 0m).ToArray();
                        break;
                }
            }
            // The fallback also covers a split name outside the switch, such as "value", whose
            // basis is null until here. An error is added only when a basis was built but sums to
            // zero, for example when every quantity is zero.
            if (lines.Count > 0 && (basis is null || basis.Sum() <= 0))
            {
                // aucune ligne ne porte la base du frais : ne jamais le perdre — 100 % sur la valeur
                if (split != "value" && basis is not null)
                    Error("IMP_SPLIT_EMPTY", $"Frais « {Label(c)} » : rien sur quoi le répartir.", $"المصروف « {LabelAr(c)} »: لا شيء يوزع عليه.", null, c.Id);
                basis = valueMinor.Select(v => (decimal)v).ToArray();
                split = "value";
                // If every line value is also zero, the charge is shared equally so that no amount
                // is lost.
                if (basis.Sum() <= 0) basis = lines.Select(_ => 1m).ToArray();
            }
            // With no lines, nothing is allocated, yet the charge is still listed in the costs;
            // the missing-lines error already blocks the file.
            if (lines.Count > 0)
            {
                var share = Allocate(counted, basis!);
                for (var i = 0; i < lines.Count; i++) lineCharges[i] += share[i];
            }
            costs.Add(new ImpChargeCost(c.Id, amountMinor, vatMinor, counted, true, split));
            // le piège des droits de douane saisis deux fois : sur la ligne
            // ET comme frais du dossier — avertir seulement
            if (c.Nature == "droits" && dutyOnLines)
                Warn("IMP_DUTY_TWICE", "Des droits de douane sont saisis sur les articles ET comme frais : vérifiez qu’ils ne sont pas comptés deux fois.",
                    "الحقوق الجمركية مسجلة على المواد وكمصروف أيضا: تحقق من أنها لا تحسب مرتين.", null, c.Id);
        }

        // Le même fournisseur et la même facture saisis deux fois : avertir, sans bloquer
        foreach (var g in paid.Where(c => !string.IsNullOrWhiteSpace(c.Invoice))
                     .GroupBy(c => (Rules.Normalize(c.Provider), Rules.Normalize(c.Invoice))).Where(g => g.Count() > 1))
            Warn("IMP_DUPLICATE", $"Facture « {g.First().Invoice} » saisie deux fois pour le même prestataire.",
                $"الفاتورة « {g.First().Invoice} » مسجلة مرتين لنفس مقدم الخدمة.", null, g.Skip(1).First().Id);

        // The line cost is its value plus its allocated charges plus its own duty. The unit cost
        // is that total per whole unit: 50000 minor over 2500 milli gives 20000.
        var lineCosts = lines.Select((l, k) => new ImpLineCost(
            l.Id, l.ProductId, l.Reference, l.Name, l.Unit, l.QuantityMilli,
            valueForeign[k], valueMinor[k], lineCharges[k], l.DutyMinor ?? 0,
            valueMinor[k] + lineCharges[k] + (l.DutyMinor ?? 0),
            l.QuantityMilli > 0
                ? Rules.Round((decimal)(valueMinor[k] + lineCharges[k] + (l.DutyMinor ?? 0)) * 1000 / l.QuantityMilli)
                : 0)).ToArray();

        var merchandise = valueForeign.Sum();
        var valueTotal = valueMinor.Sum();
        var chargesTotal = lineCharges.Sum();
        var dutyTotal = lineCosts.Sum(l => l.DutyMinor);
        var total = valueTotal + chargesTotal + dutyTotal;

        if (f.CustomsValueMinor is { } d10 && d10 > 0 && valueTotal > 0)
        {
            // Charge ids are unique after Save, so First finds the matching charge. Only counted
            // freight and insurance are added to the merchandise value.
            var computed = valueTotal + costs.Where(x => x.Counted && f.Charges.First(c => c.Id == x.ChargeId).Nature is "fret" or "assurance").Sum(x => x.AmountMinor);
            // The warning fires when the gap exceeds 1 % of the customs value: with a value of
            // 1000000, a gap of 10001 warns but 10000 does not.
            if (Math.Abs(computed - d10) * 100 > d10)
                Warn("IMP_D10_GAP", $"Valeur calculée (marchandise + fret + assurance) : {Money(computed)} ; valeur en douane de la D10 : {Money(d10)}. Vérifiez le taux et les prix.",
                    $"القيمة المحسوبة (السلع + الشحن + التأمين): {Money(computed)}؛ القيمة الجمركية في التصريح: {Money(d10)}. تحقق من السعر والأسعار.");
        }

        // The first ratio is dinars per unit of foreign merchandise: a total of 1350000 minor over
        // a merchandise of 100 gives 135.0000. The second is the percentage added on top of value:
        // 1250000 against 1000000 gives 25.00.
        return new ImpResult(lineCosts, costs, merchandise, valueTotal, chargesTotal, dutyTotal, total, vatRecovered,
            merchandise > 0 ? decimal.Round((decimal)total / MaxCharges / merchandise, 4) : 0,
            valueTotal > 0 ? decimal.Round((decimal)(total - valueTotal) * MaxCharges / valueTotal, 2) : 0,
            vatInCost, issues);
    }

    /// <summary>
    /// A named provider is shown as typed; otherwise the nature label is used, or the raw code when
    /// the nature is unknown.
    /// </summary>
    public static string Label(ImpCharge c) =>
        string.IsNullOrWhiteSpace(c.Provider) ? Natures.FirstOrDefault(n => n.Code == c.Nature).Fr ?? c.Nature : c.Provider;
    public static string LabelAr(ImpCharge c) =>
        string.IsNullOrWhiteSpace(c.Provider) ? Natures.FirstOrDefault(n => n.Code == c.Nature).Ar ?? c.Nature : c.Provider;
    /// <summary>
    /// Minor units are divided by 100 and formatted with French grouping, so 123456 is shown as "1
    /// 234,56 DA".
    /// </summary>
    public static string Money(long minor) =>
        ((decimal)minor / MaxCharges).ToString("N2", CultureInfo.GetCultureInfo("fr-FR")) + " DA";

    // --- Passages d’état ---

    public static ImpFile MarkComputed(ImpFile f, int expectedVersion, bool vatInCost, DateTimeOffset now, Guid by, string byName)
    {
        // Checks the version and the draft state before computing, so a stale or already-computed
        // file is refused.
        Expect(f, expectedVersion, "draft");
        var result = Compute(f, vatInCost);
        // When the result is not Ok, only the error-level issues are attached as Details to the
        // refusal.
        if (!result.Ok)
            throw new RuleException("IMPORT_INCOMPLETE", "Le dossier n’est pas complet : corrigez les points en rouge. / الملف غير مكتمل: صحح النقاط باللون الأحمر.", 409)
                { Details = result.Issues.Where(i => i.Level == "error").ToArray() };
        // The stored result is the one just computed, so later changes to the lines or charges
        // need Reopen first.
        return f with { Version = f.Version + 1, State = "computed", Result = result, ComputedAt = now, ComputedByName = byName, UpdatedAt = now, UpdatedBy = by };
    }

    public static ImpFile Reopen(ImpFile f, int expectedVersion, DateTimeOffset now, Guid by)
    {
        Expect(f, expectedVersion, "computed");
        // Reopening drops the frozen result and its author, so the file must be computed again.
        return f with { Version = f.Version + 1, State = "draft", Result = null, ComputedAt = null, ComputedByName = null, UpdatedAt = now, UpdatedBy = by };
    }

    public static ImpFile Cancel(ImpFile f, int expectedVersion, string reason, DateTimeOffset now, Guid by, string byName)
    {
        if (f.State == "cancelled")
            throw new RuleException("ALREADY_CANCELLED", "Ce dossier est déjà annulé. / هذا الملف ملغى مسبقا.", 409);
        if (f.State == "received")
            throw new RuleException("IMPORT_RECEIVED", "Ce dossier est entré en stock : annulez d’abord l’entrée en stock. / هذا الملف دخل المخزون: ألغِ أولا الإدخال إلى المخزون.", 409);
        // The expected state is the file's current state, so only the version is really checked
        // here; drafts and computed files can both be cancelled.
        Expect(f, expectedVersion, f.State);
        return f with { Version = f.Version + 1, State = "cancelled", CancelReason = Rules.Text(reason, "Motif de l’annulation", 240), CancelledAt = now, CancelledByName = byName, UpdatedAt = now, UpdatedBy = by };
    }

    /// <summary>
    /// Shared version-then-state check. Every state other than draft gets the "not computed"
    /// message.
    /// </summary>
    static void Expect(ImpFile f, int expectedVersion, string state)
    {
        if (f.Version != expectedVersion) throw new RuleException("VERSION_CONFLICT", "Le dossier a changé entre-temps. Rechargez la page. / تغير الملف في الأثناء. أعد تحميل الصفحة.", 409);
        if (f.State != state) throw new RuleException("IMPORT_STATE", state == "draft" ? "Ce dossier n’est pas un brouillon. / هذا الملف ليس مسودة." : "Ce dossier n’est pas calculé. / هذا الملف غير محسوب.", 409);
    }
}
