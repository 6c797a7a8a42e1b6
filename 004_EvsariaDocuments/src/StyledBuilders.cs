/*
 * Turns sales, quotes, credits, deliveries, warehouse transfers and ticket invoices into print
 * models: `TicketModel` for the till ticket and `DocModel` for A4-style documents. Each public
 * builder first stores the edition language in the thread-static `Lang`, then asks shared helpers
 * for the pieces: `Lines` for columns and rows, `Amounts` for the totals block, `Party` for the
 * customer block, `MetierDetails` for trade-specific header fields, and `SplitSerials` with
 * `SerialNote` for serial numbers. Every bilingual label passes through `V`, which reads `Lang`,
 * so a builder must set `Lang` before it calls any helper. `SampleSale`, `SampleLines` and
 * `SampleParty` supply fictitious data shaped like real records.
 */
using System.Globalization;
using Evsaria.Core;
using Evsaria.Postgres;

namespace Evsaria.Documents;

/// <summary>Modèles d’impression des documents commerciaux (ticket, devis, avoir, bon de livraison,
/// bon de transfert, facture de tickets).</summary>
public static class StyledBuilders
{
    /// <summary>
    /// Edition language shared by every helper in this class. Each builder sets it on entry, and
    /// `V`, `Party`, `SerialNote`, `WarehouseParty` and `PayNote` read it later. It is
    /// thread-static, so renders on different threads do not overwrite each other. On one thread
    /// the value persists between calls, so a helper called on its own uses whatever language the
    /// last builder set.
    /// </summary>
    [ThreadStatic]
    static string? Lang;
    /// <summary>
    /// Picks the Arabic text only when `Lang` is exactly "ar". Null, "fr" or any other value gives
    /// the French text.
    /// </summary>
    static string V(string fr, string ar) => Lang == "ar" ? ar : fr;
    /// <summary>
    /// French culture for percentages and weights, which gives a decimal comma: 950 bps prints as
    /// "9,5 %".
    /// </summary>
    static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Outside the Arabic edition the key itself is the label, for example "NIF". In Arabic, each
    /// known key maps to its Arabic abbreviation and any other key comes back unchanged.
    /// </summary>
    public static string IdLabel(string k, string lang) => lang != "ar" ? k : k switch
    {
        "RC" => "س.ت",
        "NIF" => "ر.ت.ج",
        "NIS" => "ر.ت.إ",
        "AI" => "ر.م",
        "NIN" => "ر.ت.و",
        "RIB" => "ك.ب.ح",
        _ => k,
    };
    /// <summary>
    /// Amounts throughout this class are long integers in minor units, and formatting is left to
    /// `StyledDocs.Money`.
    /// </summary>
    static string M(long m) => StyledDocs.Money(m);
    /// <summary>
    /// Quantities are long integers in thousandths (the `QuantityMilli` fields), so 2500 means 2.5
    /// units; the display format comes from `StyledDocs.Qty`.
    /// </summary>
    static string Q(long q) => StyledDocs.Qty(q);
    /// <summary>
    /// Date only, taken from the day `CashDayRules.Day` assigns to the instant, so it matches the
    /// cash-day rules and not the raw offset.
    /// </summary>
    public static string Day(DateTimeOffset at)
        => CashDayRules.Day(at).ToString("dd/MM/yyyy");
    // Heure d’Alger d’abord (sinon date et heure décalées).
    static string DayTime(DateTimeOffset at)
        => at.ToOffset(CashDayRules.Algiers).ToString("dd/MM/yyyy HH:mm");
    /// <summary>
    /// Basis points divided by 100 and shown with at most two decimals: 1900 gives "19 %", 1950
    /// gives "19,5 %".
    /// </summary>
    static string Pct(int bps) => ((decimal)bps / 100).ToString("0.##", Fr) + " %";
    /// <summary>Quantité en grammes (commerce de gros « POIDS / POIDS NET » : bon de livraison,
    /// facture). Au-delà du kilo, l’affichage bascule en kg — jamais en millilitres.</summary>
    public static string Grams(long g) => g >= 1000
        ? ((decimal)g / 1000).ToString("0.###", Fr) + " kg"
        : g.ToString("N0", Fr) + " g";

    /// <summary>PU HT d’une ligne — mêmes bornes d’arrondi que
    /// <see cref="DocImports"/> (devis « prix TTC », total recalculé).</summary>
    static long UnitHt(SaleLine l, bool final) => final && l.TaxBps > 0
        ? Rules.Round(l.PriceMinor * 10000m / (10000 + l.TaxBps))
        : l.PriceMinor;

    /// <summary>
    /// Builds the customer block from the printing identity. The identifier labels go through
    /// `IdLabel(k, Lang)`, so the builder must already have set `Lang`.
    /// </summary>
    public static DocParty? Party(PrintIdentity id, string name)
    {
        // `id` is not annotated nullable, but the null-conditional access still tolerates a null
        // identity and treats it like a missing party.
        var p = id?.Party;
        // Without a stored party, a non-blank free-text name still gives a block with no detail
        // lines and no identifiers. A blank name gives null, and the document has no party block.
        if (p is null)
            return string.IsNullOrWhiteSpace(name) ? null
                : new DocParty(name, Array.Empty<string>(), Array.Empty<(string, string)>());
        // The company setting lists which identifiers to print, comma-separated, trimmed and
        // case-insensitive. When it is missing, the default list leaves out RIB and the activity
        // line ("ACT"), which appear only if they are listed.
        var want = (id?.Company?.PartyIds ?? "RC,NIF,NIS,AI,NIN")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Detail lines follow a fixed order: activity (only if "ACT" is wanted), then address,
        // then phone. Blank values are skipped.
        var d = new List<string>();
        if (want.Contains("ACT") && !string.IsNullOrWhiteSpace(p.Activity)) d.Add(p.Activity);
        if (!string.IsNullOrWhiteSpace(p.Address)) d.Add(p.Address);
        if (!string.IsNullOrWhiteSpace(p.Phone)) d.Add(V("Tél. ", "الهاتف ") + p.Phone);
        var ids = new List<(string, string)>();
        // An identifier prints only if it is in the wanted set and has a value. Its label is
        // translated with the current `Lang`.
        void AddId(string k, string v) { if (want.Contains(k) && !string.IsNullOrWhiteSpace(v)) ids.Add((IdLabel(k, Lang), v)); }
        // Identifiers always print in this fixed order, whatever order the company setting lists
        // them in.
        AddId("RC", p.Rc); AddId("NIF", p.Nif); AddId("NIS", p.Nis); AddId("AI", p.Ai); AddId("NIN", p.Nin); AddId("RIB", p.Rib);
        return new DocParty(p.Name, d, ids);
    }

    /// <summary>Mention légale selon le régime fiscal (dès qu’un régime est connu).</summary>
    static (string fr, string ar)? RegimeMention(string regime)
        => FiscalRules.Mention(regime);

    /// <summary>
    /// Builds the totals block and the grand total. The grand total is `total + stamp - deduct`:
    /// with total 119000, stamp 1190 and deduct 5000, the block shows a -5000 line and a grand
    /// total of 115190. Callers that need other grand-total wording pass their own French and
    /// Arabic labels.
    /// </summary>
    static (List<DocAmount> amounts, DocAmount grand) Amounts(
        bool noVat, IReadOnlyList<TaxRateTotal> rates, long net, long tax, long total,
        long stamp, string grandFr = "Net à payer", string grandAr = "الصافي للدفع",
        long? deduct = null, string? deductFr = null, string? deductAr = null)
    {
        var a = new List<DocAmount>();
        // Without VAT, one emphasised "Total" line replaces the HT / VAT / TTC breakdown.
        if (noVat)
        {
            a.Add(new DocAmount("Total", "المجموع", total, true));
        }
        else
        {
            a.Add(new DocAmount("Total HT", "المجموع خارج الرسم", net, false));
            // One VAT line per non-zero rate, with the taxable base noted beside it, for example
            // "TVA 19 %" with "sur" followed by the net of that rate.
            foreach (var r in rates.Where(r => r.TaxBps > 0))
                a.Add(new DocAmount("TVA " + Pct(r.TaxBps), "ر.ق.م " + Pct(r.TaxBps), r.TaxMinor, false,
                    V("sur ", "على ") + M(r.NetMinor)));
            // The "exonéré" line with a zero amount appears only when there is at least one rate
            // and every rate is zero. With an empty rate list, no VAT line is printed at all.
            if (rates.Count > 0 && rates.All(r => r.TaxBps == 0))
                a.Add(new DocAmount("TVA", "ر.ق.م", 0, false, V("exonéré", "معفى")));
            a.Add(new DocAmount("Total TTC", "المجموع بكل الرسوم", total, true));
        }
        // A stamp duty of zero or less adds no line, but it is still added to the bill below.
        if (stamp > 0)
            a.Add(new DocAmount("Droit de timbre", "حق الطابع", stamp, false));
        var bill = total + stamp;
        // The deduction line appears only when `deduct` is given and non-zero. The caller must
        // then also pass the French and Arabic labels, which are dereferenced without a check.
        if (deduct is { } cut && cut != 0)
        {
            a.Add(new DocAmount(deductFr!, deductAr!, -cut, false));
            bill -= cut;
        }
        return (a, new DocAmount(grandFr, grandAr, bill, true));
    }

    /// <summary>
    /// Prefers the per-rate totals stored on the sale. Only when none are stored are they
    /// recomputed from the lines with `TaxSummary.Rates`.
    /// </summary>
    static IReadOnlyList<TaxRateTotal> RatesOf(Sale s)
        => s.Totals.Rates ?? TaxSummary.Rates(s.Lines);

    /// <summary>Colonnes + lignes d’un document après fiscalité, pour un métier. Sous-totaux pièces /
    /// main-d’œuvre en mécanique.</summary>
    static (List<DocCol> cols, List<DocRow> rows) Lines(IReadOnlyList<SaleLine> lines, bool noVat, bool final,
        string metier, IReadOnlyList<PackHint>? packs, IReadOnlyList<LineSerial>? serials, int? warrantyMonths,
        bool delivered = false, LineOptions? lo = null, bool gross = false)
    {
        // Columns are added conditionally, and each row below appends its cells under the same
        // conditions in the same order. Any new column must be added in both places, or the cells
        // will shift under the wrong headers.
        var cols = new List<DocCol>
        {
            new("N°", "رقم", false),
            new(metier == "honoraires" ? "Prestation" : "Désignation",
                metier == "honoraires" ? "الخدمة" : "البيان", false),
        };
        // Only the "honoraires" trade drops the quantity and unit columns; every other value,
        // including unknown ones, keeps them.
        var stock = metier != "honoraires";
        // The parcel columns need both the wholesale trade and at least one packaging hint. A
        // wholesale document with no hints keeps the plain layout.
        var gros = metier == "gros" && packs is { Count: > 0 };
        // Colonne « Remise » uniquement si une ligne en porte une (PU remisé) — sinon devis inchangés.
        var disc = lines.Any(l => l.DiscountBps > 0 || l.DiscountMinor > 0);
        // Each column's last argument is true for the numeric columns (quantities, prices, rates,
        // amounts) and false for text columns.
        if (stock) { cols.Add(new("Qté", "الكمية", true)); cols.Add(new("Unité", "الوحدة", false)); }
        if (gros) { cols.Add(new("Colis", "الطرود", true)); cols.Add(new("U./colis", "وحدة/طرد", true)); }
        cols.Add(new(noVat ? "Prix unitaire" : "P.U. HT",
            noVat ? "سعر الوحدة" : "سعر الوحدة خ.ر", true));
        if (disc) cols.Add(new("Remise", "تخفيض", true));
        if (!noVat) cols.Add(new("TVA", "ر.ق.م", true));
        cols.Add(new(noVat ? "Montant" : "Montant HT", noVat ? "المبلغ" : "المبلغ خ.ر", true));
        var rows = new List<DocRow>();
        // Serials are assigned to line instances once, before the loop, so each line looks up only
        // its own share.
        var serialsBy = SplitSerials(lines, serials);
        // Filled only inside the print-options branch, and shared across both mechanics groups. A
        // product split over several lines gets its lot note on the first of them only.
        var seen = new HashSet<Guid>(); // le lot / qualité s’affiche une seule fois par produit
        // Mechanics documents are split into parts and labour only when both kinds of line are
        // present. Otherwise there is a single untitled group, and no heading or subtotal rows are
        // added.
        var groups = metier == "mecanique" && lines.Any(l => !l.TrackStock) && lines.Any(l => l.TrackStock)
            ? new[] { ("Pièces", "قطع الغيار", (IReadOnlyList<SaleLine>)lines.Where(l => l.TrackStock).ToArray()),
                      ("Main-d’œuvre", "اليد العاملة", (IReadOnlyList<SaleLine>)lines.Where(l => !l.TrackStock).ToArray()) }
            : new[] { ((string?)null, (string?)null, lines) };
        // Numbering runs across groups, so labour lines continue after the last parts number
        // instead of restarting at 1.
        var i = 0;
        foreach (var (gt, gta, glines) in groups)
        {
            // A heading row has no cells, only the French and Arabic group titles.
            if (gt is not null) rows.Add(new DocRow(Array.Empty<string>(), null, gt, gta, false));
            foreach (var l in glines)
        {
            i++;
            var c = new List<string> { i.ToString(), l.Name };
            // Quantity and unit cells, matching the two stock columns added above.
            if (stock) { c.Add(Q(l.QuantityMilli)); c.Add(l.Unit); }
            if (gros)
            {
                // Plus grand conditionnement du produit.
                var hint = packs!.FirstOrDefault(h => h.ProductId == l.ProductId);
                // Uses the largest packaging of the product. With packs of 6 and 12 units, the
                // 12-unit pack is used.
                var pack = hint?.Packagings.OrderByDescending(x => x.QuantityMilli).FirstOrDefault();
                // Parcel count in thousandths, truncated by integer division: 48 units (48000) in
                // 12-unit packs gives 48000 × 1000 / 12000 = 4000, or 4 parcels; 50 units gives
                // 4166. A missing pack or a pack size of zero or less prints "—" instead of
                // dividing.
                c.Add(pack is null || pack.QuantityMilli <= 0 ? "—" : Q(l.QuantityMilli * 1000 / pack.QuantityMilli));
                c.Add(pack is null ? "—" : Q(pack.QuantityMilli));
            }
            // With VAT the price is shown before tax. For a final-price line at 1900 bps, `UnitHt`
            // turns 11900 into 11900 × 10000 / 11900 = 10000, rounded by `Rules.Round`. A tax-free
            // line keeps its price as stored.
            c.Add(M(noVat ? l.PriceMinor : UnitHt(l, final)));
            // The discount cell shows the percentage when one is set, otherwise the amount,
            // otherwise "—".
            if (disc)
                c.Add(l.DiscountBps > 0 ? Pct(l.DiscountBps)
                    : l.DiscountMinor > 0 ? M(l.DiscountMinor) : "—");
            // A zero rate prints "exo." when the tax code is "EXONERE" and "0 %" otherwise.
            if (!noVat) c.Add(l.TaxBps > 0 ? Pct(l.TaxBps) : l.TaxCode == "EXONERE" ? V("exo.", "معفى") : "0 %");
            // The amount is the line total without VAT, or the net with VAT. The `gross` flag adds
            // the basket discount back, but only on lines with a positive quantity.
            c.Add(M((noVat ? l.TotalMinor : l.NetMinor) + (gross && l.QuantityMilli > 0 ? l.BasketDiscountMinor : 0)));
            // All notes for a line are joined with " · " into a single note under the row.
            var note = new List<string>();
            if (!string.IsNullOrWhiteSpace(l.Reference))
                note.Add(V("Réf. ", "مرجع ") + l.Reference!);
            // `SplitSerials` gives no entry for lines without serials, so `GetValueOrDefault`
            // returns null and `SerialNote` adds nothing.
            if (SerialNote(serialsBy.GetValueOrDefault(l), metier) is { } sn) note.Add(sn);
            // The warranty note applies only to stock-tracked lines in the telephony and
            // household-appliance trades, and only with a positive month count.
            if (warrantyMonths is > 0 && l.TrackStock && (metier == "telephonie" || metier == "electromenager"))
                note.Add(V($"Garantie {warrantyMonths} mois", $"الضمان {warrantyMonths} شهرا"));
            // The exemption reference is shown only on lines whose tax code is "EXONERE".
            if (l.TaxCode == "EXONERE" && !string.IsNullOrWhiteSpace(l.TaxRef))
                note.Add(V("Exonération : ", "إعفاء: ") + l.TaxRef);
            // Print options are optional; without them there are no variant, weight or lot notes,
            // and the `seen` set stays empty.
            if (lo is not null)
            {
                // Options d’édition : variante, poids net, lot / péremption.
                var det = lo.Details?.FirstOrDefault(d => d.ProductId == l.ProductId);
                // Variant values are paired with axis names by position, and a value past the last
                // axis prints bare: axes ["Couleur"] with values ["Rouge", "XL"] give "Couleur :
                // Rouge · XL".
                if (lo.Variant && det?.Values is { Count: > 0 } vals)
                    note.Add(string.Join(" · ", vals.Select((v, i) =>
                        (det.Axes is { Count: > 0 } ax && i < ax.Count ? ax[i] + " : " : "") + v)));
                // No note when `LineGrams` finds no weight or a weight of zero. When the line's
                // unit gives grams on its own, only the line weight is shown. Otherwise the
                // product's unit weight comes first: with 500 g per unit and a line weight of
                // 12000 g, the note reads "500 g / U · 12 kg".
                if (lo.Weight)
                    // Poids net de la ligne au gramme près.
                    if (LineExtras.LineGrams(det, l.QuantityMilli, l.Unit) is { } gg && gg > 0)
                        note.Add(V("Poids net : ", "الوزن الصافي: ")
                            + (LineExtras.LineGrams(null, l.QuantityMilli, l.Unit) is { } unit ? ""
                               : det?.WeightGrams is { } st ? Grams(st) + " / " + l.Unit + " · " : "")
                            + Grams(gg));
                // `Add` returns false for a product already seen, which is what limits the lot
                // note to one line per product.
                if (seen.Add(l.ProductId))
                {
                    // Lots are matched by product, not by line.
                    var mine = lo.Lots?.Where(x => x.ProductId == l.ProductId).ToArray();
                    // A per-lot quantity is added only when the product has several lots, and an
                    // expiry date only when the expiry option is on. Lots are joined with " ; ".
                    if (mine is { Length: > 0 })
                        note.Add(string.Join(" ; ", mine.Select(x =>
                            V("Lot ", "الحصة ") + x.Number
                            + (mine.Length > 1 ? " (" + Q(x.QuantityMilli) + ")" : "")
                            + (lo.Expiry && x.ExpiryDate is { } e
                                ? V(" · pér. ", " · صلاحية ") + e.ToString("dd/MM/yyyy") : ""))));
                }
            }
            // A row without notes gets a null note rather than an empty string.
            rows.Add(new DocRow(c, note.Count > 0 ? string.Join(" · ", note) : null));
        }
            // The subtotal row has only two cells, the label and the sum. The sum uses the same
            // total-or-net choice as the amount column, without adding back the basket discount.
            if (gt is not null) rows.Add(new DocRow(new[]
            {
                V("Sous-total " + gt, "المجموع الجزئي " + gta),
                M(glines.Sum(l => noVat ? l.TotalMinor : l.NetMinor)),
            }, null, null, null, true));
        }
        return (cols, rows);
    }

    /// <summary>Renseignements propres au métier (véhicule, mission, appareil) pour l’en-tête d’un document.</summary>
    static List<(string fr, string ar, string val)> MetierDetails(string metier, DocExtras? x)
    {
        // Returns an empty list for a missing extras object, so callers can always `AddRange` the
        // result.
        var d = new List<(string fr, string ar, string val)>();
        if (x is null) return d;
        // Blank or null values are skipped, so only the fields actually filled in appear in the
        // header.
        void Add(string fr, string ar, string? v) { if (!string.IsNullOrWhiteSpace(v)) d.Add((fr, ar, v)); }
        if (metier == "mecanique")
        {
            Add("Immatriculation", "رقم التسجيل", x.Plate);
            Add("Marque / modèle", "العلامة / الطراز", x.Vehicle);
            // The mileage gets a " km" suffix only when it is present; null stays null and is
            // skipped.
            Add("Kilométrage", "عدد الكيلومترات", x.Km == null ? null : x.Km + " km");
            Add("N° châssis", "رقم الهيكل", x.Chassis);
            Add("Ordre de réparation", "أمر التصليح", x.RepairOrder);
            Add("Entrée", "الدخول", x.EnteredOn);
            Add("Sortie", "الخروج", x.LeftOn);
        }
        else if (metier == "honoraires")
        {
            Add("Mission", "المهمة", x.Mission);
            // The period line appears if either end is known, and a missing end prints "…".
            if (x.PeriodFrom != null || x.PeriodTo != null)
                d.Add(("Période", "الفترة", V("du " + (x.PeriodFrom ?? "…") + " au " + (x.PeriodTo ?? "…"),
                    "من " + (x.PeriodFrom ?? "…") + " إلى " + (x.PeriodTo ?? "…"))));
        }
        else
        {
            // Every trade other than mechanics and fees, including "standard", shows the device
            // and the repair order. The device is read from the `Vehicle` field.
            Add("Appareil", "الجهاز", x.Vehicle);
            Add("Ordre de réparation", "أمر التصليح", x.RepairOrder);
        }
        return d;
    }

    /// <summary>Regroupe les lignes identiques d’un récapitulatif (même produit, désignation, unité,
    /// prix, taux et code de TVA, remise en %). Les lignes à remise en montant ou à quantité nulle
    /// ou négative restent séparées ; leur remise affichée est recalculée sur le brut de la ligne
    /// (total TTC si <paramref name="final"/>, sinon net).</summary>
    public static IReadOnlyList<SaleLine> MergeRecapLines(IReadOnlyList<SaleLine> lines, bool final = false)
    {
        // The output keeps first-occurrence order. A merged line keeps every field of the first
        // line in its group, such as the reference, except the summed amounts.
        var outLines = new List<SaleLine>();
        // « Désignation » dans la clé : sinon le premier nom du regroupement l’emporte et une VARIANTE
        // (« Cola 1.5 L » retapé en « cola 1.5L ») avalerait les lignes du produit de base, sans remise.
        var index = new Dictionary<(Guid P, string N, string U, long Pr, int Tx, string Tc, int D), int>();
        foreach (var l in lines)
        {
            // Lines with an amount discount (positive or negative) or a quantity of zero or less
            // are copied through unmerged, so every merged line has a zero amount discount.
            if (l.DiscountMinor != 0 || l.QuantityMilli <= 0) { outLines.Add(l); continue; }
            var key = (l.ProductId, l.Name.Trim(), l.Unit.Trim(), l.PriceMinor, l.TaxBps, l.TaxCode, l.DiscountBps);
            // The dictionary stores the position in `outLines`, so a repeated key replaces the
            // first line in place with summed quantity, net, tax, total and basket discount.
            if (index.TryGetValue(key, out var k))
            {
                var m = outLines[k];
                outLines[k] = m with
                {
                    QuantityMilli = m.QuantityMilli + l.QuantityMilli,
                    NetMinor = m.NetMinor + l.NetMinor,
                    TaxMinor = m.TaxMinor + l.TaxMinor,
                    TotalMinor = m.TotalMinor + l.TotalMinor,
                    BasketDiscountMinor = m.BasketDiscountMinor + l.BasketDiscountMinor,
                };
            }
            else { index[key] = outLines.Count; outLines.Add(l); }
        }
        // Only unmerged lines can still carry a positive amount discount, so this pass recomputes
        // just those.
        for (var k = 0; k < outLines.Count; k++)
        {
            var l = outLines[k];
            if (l.DiscountMinor <= 0 || l.QuantityMilli <= 0) continue;
            // Gross is quantity × price, with quantity in thousandths, rounded half away from
            // zero: 2500 × 4000 / 1000 = 10000.
            var gross = (long)Math.Round(l.QuantityMilli * (decimal)l.PriceMinor / 1000m, MidpointRounding.AwayFromZero);
            // Against the total in final-price mode, else against the net. With a net of 9200, the
            // displayed discount becomes 10000 - 9200 = 800.
            var kept = final ? l.TotalMinor : l.NetMinor;
            // Clampé : la remise affichée n’est jamais négative.
            outLines[k] = l with { DiscountMinor = Math.Max(0, gross - kept) };
        }
        return outLines;
    }

    /// <summary>Article bilingue : français puis arabe dans la même cellule, ou arabe seul en édition
    /// arabe. Absence de <paramref name="details"/> = lignes inchangées.</summary>
    static string LineName(SaleLine l, IReadOnlyList<LineDetail>? details, string lang)
    {
        // The Arabic name comes from the product details matched by product id. Without details,
        // `ar` is null and the line name is used.
        var ar = details?.FirstOrDefault(x => x.ProductId == l.ProductId)?.NameAr;
        // The French name alone is used when there is no Arabic name, when the edition is "fr", or
        // when both names are the same text.
        if (string.IsNullOrWhiteSpace(ar) || lang == "fr" || ar.Trim() == l.Name.Trim()) return l.Name;
        // The Arabic edition prints the Arabic name alone. Any other language value, including
        // null, prints both names separated by a newline.
        return lang == "ar" ? ar!.Trim() : l.Name + "\n" + ar!.Trim();
    }

    // ---- Suivi par N° de série / IMEI.
    /// <summary>Répartit les numéros entre les lignes d’un même produit, dans l’ordre du ticket :
    /// si chaque ligne a une quantité entière et que le total égale le nombre de numéros, un numéro
    /// par pièce. Sinon tous sur la première ligne plutôt que de fausses associations.</summary>
    static Dictionary<SaleLine, LineSerial[]> SplitSerials(IReadOnlyList<SaleLine> lines, IReadOnlyList<LineSerial>? serials)
    {
        // Keyed by reference: `SaleLine` is a record, and two identical lines would otherwise
        // collapse into one key and share a single serial list.
        var map = new Dictionary<SaleLine, LineSerial[]>(ReferenceEqualityComparer.Instance);
        // No serials, or an empty list, gives an empty map, and every lookup then returns null.
        if (serials is not { Count: > 0 }) return map;
        // Only products that have at least one serial are grouped. Lines of other products never
        // get a key.
        foreach (var g in lines.Where(l => serials.Any(x => x.ProductId == l.ProductId)).GroupBy(l => l.ProductId))
        {
            // Numéros en double : une seule fois.
            var s = serials.Where(x => x.ProductId == g.Key).DistinctBy(x => x.Serial).ToArray();
            var ls = g.ToArray();
            // A whole positive quantity becomes a piece count; 2.5 units or zero becomes -1, which
            // blocks the per-piece split.
            var qty = ls.Select(l => l.QuantityMilli > 0 && l.QuantityMilli % 1000 == 0
                ? (int)(l.QuantityMilli / 1000) : -1).ToArray();
            // Splitting needs at least two lines, all whole, whose piece count equals the number
            // of distinct serials. Lines of 2 and 1 pieces with serials s1, s2, s3 give the first
            // line [s1, s2] and the second [s3].
            if (ls.Length > 1 && qty.All(n => n >= 0) && qty.Sum() == s.Length)
            {
                var i = 0;
                // The start index advances by the current line's count before `k` moves on, so
                // consecutive slices do not overlap.
                for (var k = 0; k < ls.Length; i += qty[k], k++)
                    map[ls[k]] = [.. s[i..(i + qty[k])]];
                continue;
            }
            // Any other case puts every serial of the product on its first line, and the other
            // lines of that product get none.
            map[ls[0]] = s;
        }
        return map;
    }

    /// <summary>
    /// The label is "IMEI" when the trade is telephony, when any serial has a second number, or,
    /// outside household appliances, when every serial is exactly 15 ASCII digits. Anything else
    /// gets the localised serial label. Callers that pass no trade fall under the 15-digit test.
    /// </summary>
    static string? SerialNote(IReadOnlyList<LineSerial>? ser, string? metier = null)
        => ser is { Count: > 0 } s
            // Le libellé du type n’induit pas le client en erreur : un identifiant textuel est un « N° de série ».
            ? (metier == "telephonie" || s.Any(x => x.Serial2 is not null)
                   || metier != "electromenager" && s.All(x => x.Serial.Length == 15 && x.Serial.All(char.IsAsciiDigit))
                   ? "IMEI "
                   : V("N° série ", "الرقم التسلسلي "))
              + string.Join(", ", s.Select(x => SerialRules.Display(x.Serial, x.Serial2)))
            : null;

    // ---- pages assemblées
    public static TicketModel Ticket(Sale s, PrintIdentity id, string cashier, string? invoicedBy,
        bool duplicate, string? archive, string? lang = null, IReadOnlyList<LineDetail>? details = null,
        string? shopAr = null, IReadOnlyList<LineSerial>? serials = null)
    {
        // Set before anything else, because `V` reads it in the shop lines, the labels and the
        // payment text below.
        Lang = lang;
        var c = id?.Company;
        var noVat = FiscalRules.NoVat(s.FiscalRegime);
        var shopLines = new List<string>();
        if (c is not null)
        {
            // Empty address and phone are skipped, so a company with neither prints no shop lines.
            if (c.Address.Length > 0) shopLines.Add(c.Address);
            if (c.Phone.Length > 0) shopLines.Add(V("Tél. ", "الهاتف ") + c.Phone);
        }
        // The shop identifiers are printed in the order NIF, RC, NIS, AI, skipping empty ones and
        // joining the rest with " · ". The labels use the `lang` argument directly.
        var ids = c is null ? null : string.Join(" · ",
            new[] { ("NIF", c.Nif), ("RC", c.Rc), ("NIS", c.Nis), ("AI", c.Ai) }
            .Where(v => v.Item2.Length > 0).Select(v => IdLabel(v.Item1, lang) + " " + v.Item2));
        // Code court de la caisse imprimé sur le ticket.
        var regNo = s.Register is { Length: > 0 } reg ? TicketNumbers.Code(reg) : null;
        // The RIB is appended last, with a separator only when other identifiers come before it.
        if (c is not null && c.Rib.Length > 0) ids = (string.IsNullOrEmpty(ids) ? "" : ids + " · ")
            + IdLabel("RIB", lang) + " " + c.Rib;
        // Une ligne pesée (kg, g, L, m) compte pour un article.
        var articles = s.Lines.Sum(l => l.Unit.Trim().ToLowerInvariant() is "kg" or "g" or "l" or "m"
            ? 1000 : l.QuantityMilli) / 1000;
        // Serials are split once here, and each line's note below is looked up from this map.
        var serialsBy = SplitSerials(s.Lines, serials);
        // Nothing in this model touches `Lang` again, so the ticket is complete in the chosen
        // language once it is built.
        var t = new TicketModel
        {
            Ifu = noVat,
            Number = s.Number,
            Date = DayTime(s.PostedAt),
            Register = regNo,
            Cashier = cashier,
            Shop = c?.Name is { Length: > 0 } n ? n : "Mon commerce",
            ShopLines = shopLines,
            Ids = string.IsNullOrEmpty(ids) ? null : ids,
            Lines = s.Lines.Select(l => (LineName(l, details, lang),
                Q(l.QuantityMilli) + " × " + M(l.PriceMinor), l.TotalMinor)).ToArray(),
            LineNotes = serials is { Count: > 0 }
                ? s.Lines.Select(l => SerialNote(serialsBy.GetValueOrDefault(l), null)).ToArray()
                : null,
            ShopAr = string.IsNullOrWhiteSpace(shopAr) || lang == "fr" ? null : shopAr.Trim(),
            Articles = articles,
            TotalMinor = s.Totals.TotalMinor,
            StampMinor = s.StampDutyMinor,
            VoucherNumber = s.VoucherNumber,
            VoucherMinor = s.VoucherMinor,
            VoucherLeftMinor = s.VoucherLeftMinor,
            Rates = noVat ? Array.Empty<TaxRateTotal>() : RatesOf(s),
            ReceivedMinor = s.Totals.ReceivedMinor - s.SecondMinor - s.VoucherMinor,
            SecondMinor = s.SecondMinor,
            SecondLabel = s.SecondMethod == "Cheque" ? V("Chèque", "صك") : V("Carte / virement", "بطاقة / تحويل"),
            ChangeMinor = s.Totals.ChangeMinor,
            DueMinor = s.Totals.DueMinor,
            Method = s.PaymentMethod == null || s.PaymentMethod == "Cash"
                ? V("Espèces reçues", "المبلغ المستلم نقدا")
                : s.PaymentMethod == "Cheque" ? V("Chèque", "صك")
                : V("Carte / virement", "بطاقة / تحويل"),
            Customer = s.CustomerName,
            Mention = noVat ? RegimeMention(s.FiscalRegime)?.fr : null,
            MentionAr = noVat ? RegimeMention(s.FiscalRegime)?.ar : null,
            Note = s.FiscalNote,
            CancelInfo = s.Status == "Cancelled" ? string.Join(" — ",
                new[] { s.CancelledAt is { } cx ? V("le ", "بتاريخ ") + Day(cx) : null,
                    s.CancellationReason }.Where(v => v is not null)) : null,
            Duplicate = duplicate,
            InvoicedBy = invoicedBy,
            Archive = archive,
        };
        return t;
    }

    /// <summary>Facture d’une vente (kind <c>facture</c>) ; avec <paramref name="recap"/>, facture
    /// récapitulative des bons de livraison d’une période (lignes identiques regroupées).</summary>
    public static DocModel Sale(Sale s, PrintIdentity? id, PrintTerms? terms, DocStyle o, DocExtras? extras,
        string? orderNumber, string? deliveryNumber, IReadOnlyList<PackHint>? packs, IReadOnlyList<LineSerial>? serials,
        RecapInfo? recap, bool duplicate, string? archive, LineOptions? lo = null,
        IReadOnlyList<PrintPayment>? payments = null, long? paymentsRest = null)
    {
        // Sets the language first; `Party`, `Lines` and every `V` below depend on it.
        Lang = o.Lang;
        // A missing trade falls back to "standard", the generic layout in `Lines` and
        // `MetierDetails`.
        var metier = o.Activity ?? "standard";
        var noVat = FiscalRules.NoVat(s.FiscalRegime);
        // In "final" pricing mode, stored prices include tax and `UnitHt` takes the tax out for
        // display.
        var final = s.PricingMode == "final";
        // A summary invoice merges identical lines first. Delivered stays false and `gross` keeps
        // its default, so amounts print without the basket discount added back.
        var (cols, rows) = Lines(recap is null ? s.Lines : MergeRecapLines(s.Lines, final), noVat, final, metier, packs,
            serials, extras?.WarrantyMonths, false, lo);
        // The stamp of the invoice terms wins; without terms, the one recorded on the sale.
        var (amounts, grand) = Amounts(noVat, RatesOf(s), s.Totals.NetMinor, s.Totals.TaxMinor, s.Totals.TotalMinor,
            terms?.StampDutyMinor ?? s.StampDutyMinor);
        // Header details follow a fixed order: summary period, authorisation, delivery notes,
        // order, delivery, payment mode, planned payment, due date, then trade fields.
        var details = new List<(string Fr, string Ar, string V)>();
        if (recap is not null)
        {
            details.Add(("Période", "الفترة", V("du " + recap.From.ToString("dd/MM/yyyy") + " au " + recap.To.ToString("dd/MM/yyyy"),
                "من " + recap.From.ToString("dd/MM/yyyy") + " إلى " + recap.To.ToString("dd/MM/yyyy"))));
            // The authorisation date is appended only when an authorisation number is present.
            if (recap.AuthNumber is { Length: > 0 } auth)
                details.Add(("Autorisation", "الرخصة", auth + (recap.AuthDate is { } ad ? V(" du ", " بتاريخ ") + ad.ToString("dd/MM/yyyy") : "")));
            details.Add(("Bons de livraison", "وصولات التسليم", string.Join(", ", recap.Deliveries.Select(x => x.Number))));
        }
        if (orderNumber is not null) details.Add(("Bon de commande", "طلبية رقم", orderNumber));
        if (deliveryNumber is not null) details.Add(("Bon de livraison", "وصل التسليم", deliveryNumber));
        // The payment mode and the planned payment are each printed through the bilingual label
        // from `PaymentModes.Label`.
        if (s.PaymentMethod is { } pm) details.Add(("Mode de paiement", "طريقة الدفع", V(PaymentModes.Label(pm).Fr, PaymentModes.Label(pm).Ar)));
        if (s.PlannedPayment is { } pp) details.Add(("Mode de paiement prévu", "طريقة الدفع المقررة", V(PaymentModes.Label(pp).Fr, PaymentModes.Label(pp).Ar)));
        if (terms?.DueOn is { } due) details.Add(("Échéance", "تاريخ الاستحقاق", due.ToString("dd/MM/yyyy")));
        details.AddRange(MetierDetails(metier, extras));
        // Mentions accumulate in print order: regime, fiscal note, correction lines, stamp notice
        // for the planned payment, conditions, free note. Entries with an empty Arabic part carry
        // free text.
        var mentions = new List<(string fr, string ar)>();
        if (noVat && RegimeMention(s.FiscalRegime) is { } rr) mentions.Add(rr);
        if (!string.IsNullOrWhiteSpace(s.FiscalNote)) mentions.Add((s.FiscalNote, ""));
        // Correction mentions are prefixed with their mark and " : " when a mark exists.
        foreach (var (mark, text) in InvoiceCorrectionRules.MentionLines(s.Mentions))
            mentions.Add((mark is null ? text : mark + " : " + text, ""));
        if (s.PlannedPayment is { } sp && PaymentModes.StampMention(sp) is { } sm) mentions.Add(sm);
        if (!string.IsNullOrWhiteSpace(terms?.Conditions)) mentions.Add((terms.Conditions, ""));
        if (!string.IsNullOrWhiteSpace(extras?.Note)) mentions.Add((extras.Note, ""));
        var cancelled = s.Status == "Cancelled";
        // The summary title is used unless the style explicitly asks for "facture". `Kind` below
        // still says "recapitulative" whenever a summary is given.
        var recapTitle = recap is not null && o.RecapTitle != "facture";
        return new DocModel
        {
            Kind = recap is null ? "facture" : "recapitulative",
            TitleFr = recapTitle ? "Facture récapitulative" : "Facture",
            TitleAr = recapTitle ? "فاتورة إجمالية" : "فاتورة",
            Number = s.Number, Date = Day(s.PostedAt),
            Company = id?.Company, CompanyNameAr = o.NameAr, LogoUri = id?.LogoDataUri,
            Party = Party(id, s.CustomerName),
            Details = details,
            Columns = cols, Rows = rows, Totals = amounts, Grand = grand,
            WordsMinor = grand.Minor,
            Mentions = mentions,
            Payments = payments, PaymentsRest = paymentsRest,
            StampUri = terms?.StampDataUri,
            Signatures = new[] { ("Le client (date et signature)", "الزبون (التاريخ والتوقيع)"), ("Cachet et signature", "الختم والإمضاء") },
            Duplicate = duplicate,
            Archive = archive,
            Trial = PrintParts.Trial(id),
            CancelFr = cancelled ? "FACTURE ANNULÉE" : null,
            CancelAr = cancelled ? "فاتورة ملغاة" : null,
            CancelInfo = cancelled
                ? string.Join(" — ", new[] { s.CancelledAt is { } cx ? V("le ", "بتاريخ ") + Day(cx) : null,
                    s.CancellationReason is { Length: > 0 } r ? V("Motif : ", "السبب: ") + r : null }.Where(v => v is not null))
                : null,
        };
    }

    /// <summary>
    /// Builds a quote, or a proforma invoice when `pf` is present. The proforma takes its number,
    /// date and validity from `pf` and lists the quote number as a detail. The stamp passed to
    /// `Amounts` is zero, so the total never includes duty; cash duty appears only as an indicative
    /// mention.
    /// </summary>
    public static DocModel Quote(Quote q, Proforma? pf, PrintIdentity id, DocStyle o,
        IReadOnlyList<PackHint>? packs = null, StampScale? scale = null)
    {
        // Set before `Lines`, `Party` and every `V` call.
        Lang = o.Lang;
        var metier = o.Activity ?? "standard";
        var noVat = FiscalRules.NoVat(q.FiscalRegime);
        var final = q.PricingMode == "final";
        // Quotes pass no serials and no warranty, so those notes never appear on them.
        var (cols, rows) = Lines(q.Lines, noVat, final, metier, packs, null, null);
        // Stored rates are preferred; otherwise they are recomputed from the quote lines.
        var rates = q.Totals.Rates ?? TaxSummary.Rates(q.Lines);
        var (amounts, grand) = Amounts(noVat, rates, q.Totals.NetMinor, q.Totals.TaxMinor, q.Totals.TotalMinor, 0,
            // Proforma : formulation « offre ».
            pf is null ? "Total du devis" : "Total de l’offre", pf is null ? "مجموع العرض" : "مجموع العرض");
        var mentions = new List<(string fr, string ar)>();
        if (noVat && RegimeMention(q.FiscalRegime) is { } rr) mentions.Add(rr);
        // Validity comes from the proforma when present, otherwise from the day of the quote's own
        // validity instant.
        var details = new List<(string fr, string ar, string val)>
        {
            ("Validité", "الصلاحية",
                V("jusqu’au ", "حتى ") + (pf?.ValidUntil ?? CashDayRules.Day(q.ValidUntil)).ToString("dd/MM/yyyy")),
        };
        if (pf is not null) details.Add(("Devis", "عرض السعر", q.Number));
        // A quote (not a proforma) with an earlier number is treated as cancelled. It gets the
        // old-number detail, a banner and a watermark.
        var cancelled = pf is null && q.OriginalNumber is { Length: > 0 };
        if (cancelled) details.Add(("Ancien numéro", "الرقم السابق", q.OriginalNumber!));
        // The version is shown from the second revision on, formatted with the invariant culture.
        if (pf is null && q.NumberRevision > 1)
            details.Add(("Version", "النسخة",
                q.NumberRevision.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        // Mode de paiement prévu ; en espèces, droit de timbre donné à titre indicatif.
        if (q.PaymentMode is string pm)
        {
            details.Add(("Mode de paiement prévu", "طريقة الدفع المقررة",
                V(PaymentModes.Label(pm).Item1, PaymentModes.Label(pm).Item2)));
            // Only cash payment triggers the indicative stamp. `StampDutyRules.Compute` works on
            // the quote total with the given scale, and a result of zero or less adds no mention.
            if (pm == "Cash")
            {
                var st = Evsaria.Core.StampDutyRules.Compute(q.Totals.TotalMinor, scale);
                if (st > 0)
                    mentions.Add(($"Droit de timbre à titre indicatif si paiement en espèces : {M(st)} DA (net à payer {M(q.Totals.TotalMinor + st)} DA).",
                        "حق الطابع إرشاديا في حالة الدفع نقدا: " + M(st) + " دج."));
            }
        }
        // `ShowBank` is set here and left false on delivery and transfer notes.
        return new DocModel
        {
            Kind = pf is null ? "devis" : "proforma",
            TitleFr = pf is null ? "Devis" : "Facture proforma",
            TitleAr = pf is null ? "عرض سعر" : "فاتورة شكلية",
            Number = pf?.Number ?? q.Number,
            Date = Day(pf?.At ?? q.IssuedAt),
            Company = id?.Company,
            CompanyNameAr = o.NameAr,
            LogoUri = id?.LogoDataUri,
            Party = Party(id, q.CustomerName),
            Details = details,
            Columns = cols,
            Rows = rows,
            Totals = amounts,
            Grand = grand,
            WordsMinor = grand.Minor,
            WordsWhatFr = pf is null ? "le présent devis" : "la présente offre",
            WordsWhatAr = "هذا العرض",
            Mentions = mentions,
            BannerFr = cancelled ? "DEVIS ANNULÉ — remplacé par la nouvelle version " + q.OriginalNumber
                : pf is null ? null : "Facture proforma – sans valeur fiscale : ne remplace pas une facture",
            BannerAr = cancelled ? "عرض سعر ملغى — عُوّض بالنسخة الجديدة " + q.OriginalNumber
                : pf is null ? null : "فاتورة شكلية – بدون قيمة جبائية: لا تعوض الفاتورة",
            Watermark = cancelled ? "ANNULÉ" : (pf is null ? null : "PROFORMA"),
            Signatures = new[]
            {
                ("Bon pour accord du client", "موافقة الزبون"),
                ("Cachet et signature", "الختم والإمضاء"),
            },
            Trial = PrintParts.Trial(id),
            ShowBank = true,
        };
    }

    /// <summary>Facture d’avoir — miroir d’une facture, lignes NÉGATIVES, rappel de la facture d’origine.</summary>
    public static DocModel Credit(Sale origin, CustomerCredit cr, PrintIdentity id, DocStyle o, string? cancelInfo = null)
    {
        // Set before `Lines`, `Party` and `V`; the language comes from the style, not from the
        // original sale.
        Lang = o.Lang;
        // The tax regime and pricing mode come from the original invoice, so the credit note
        // mirrors its layout.
        var noVat = FiscalRules.NoVat(origin.FiscalRegime);
        var final = origin.PricingMode == "final";
        // The trade is fixed to "standard", and no packs, serials or warranty are passed.
        var (cols, rows) = Lines(cr.Lines, noVat, final, "standard", null, null, null);
        var net = cr.Lines.Sum(l => l.NetMinor);
        var tax = cr.Lines.Sum(l => l.TaxMinor);
        // Because the credit total is stored negative, the grand total and the amount in words are
        // negative too. No stamp is added.
        var total = cr.TotalMinor; // déjà négatif
        // Rates are recomputed from the credit lines and not from the original sale.
        var (amounts, grand) = Amounts(noVat, TaxSummary.Rates(cr.Lines), net, tax, total, 0,
            "Montant de l’avoir", "مبلغ التخفيض");
        var mentions = new List<(string fr, string ar)>();
        if (noVat && RegimeMention(origin.FiscalRegime) is { } rr) mentions.Add(rr);
        return new DocModel
        {
            Kind = "avoir",
            TitleFr = "Facture d’avoir", TitleAr = "فاتورة تخفيض",
            Number = cr.Number, Date = Day(cr.At),
            Company = id?.Company, CompanyNameAr = o.NameAr, LogoUri = id?.LogoDataUri,
            Party = Party(id, origin.CustomerName),
            Details = new (string, string, string)[]
            {
                ("Facture d’origine", "الفاتورة الأصلية", origin.Number),
                ("Date de la facture", "تاريخ الفاتورة", Day(origin.PostedAt)),
                ("Motif", "السبب", cr.Reason),
            },
            Columns = cols, Rows = rows, Totals = amounts, Grand = grand,
            WordsMinor = total, WordsWhatFr = "le présent avoir", WordsWhatAr = "هذا التخفيض",
            Mentions = mentions,
            Trial = PrintParts.Trial(id),
            CancelFr = cancelInfo is null ? null : "AVOIR ANNULÉ",
            CancelAr = cancelInfo is null ? null : "تخفيض ملغى",
            CancelInfo = cancelInfo,
        };
    }

    /// <summary>
    /// Builds a delivery note from the delivered lines. Each line is priced and taxed through the
    /// first order line with the same product, in proportion to the quantity actually delivered.
    /// The grand total is rebuilt as net plus tax, without stamp.
    /// </summary>
    public static DocModel Delivery(CustomerDelivery d, CustomerOrder order, PrintIdentity id, DocStyle o,
        string? authNumber, IReadOnlyList<PackHint>? packs = null, string? regime = null, string? cancelInfo = null)
    {
        // Set before `Party`, `V` and the labels below.
        Lang = o.Lang;
        // Régime connu : il décide ; sinon, BL sans TVA si aucune ligne de la commande n’est taxée.
        var noVat = regime is not null
            ? FiscalRules.NoVat(regime) : order.Lines.All(l => l.TaxBps == 0);
        // The parcel column needs both packaging hints and the wholesale trade.
        var gros = packs is { Count: > 0 } && o.Activity == "gros";
        var cols = new List<DocCol>
        {
            new("N°", "رقم", false), new("Désignation", "البيان", false),
            new("Qté commandée", "الكمية المطلوبة", true), new("Qté livrée", "الكمية المسلمة", true),
            new("Unité", "الوحدة", false),
        };
        if (gros) cols.Add(new("Colis", "الطرود", true));
        // Column order must match the cell order below: number, name, ordered, delivered, unit,
        // optional parcels, price, amount.
        cols.Add(noVat ? new("Prix unitaire", "سعر الوحدة", true) : new("P.U. HT", "سعر الوحدة خ.ر", true));
        cols.Add(noVat ? new("Montant", "المبلغ", true) : new("Montant HT", "المبلغ خ.ر", true));
        var rows = new List<DocRow>();
        // These counters accumulate the document totals and the per-rate breakdown as the lines
        // are priced.
        var net = 0L; var tax = 0L; var i = 0;
        var byRate = new Dictionary<int, (long Net, long Tax)>();
        var final = order.PricingMode == "final";
        foreach (var l in d.Lines)
        {
            i++;
            // Only the first order line of a product is matched, and a delivered line with no
            // match prints zero price and amount.
            var orderLine = order.Lines.FirstOrDefault(x => x.ProductId == l.ProductId);
            // The unit price shown is before tax and follows the order's pricing mode. A
            // final-price order line at 11900 and 1900 bps shows 10000.
            var unitHt = orderLine is null ? 0 : UnitHt(orderLine, final);
            // part de la remise de ligne dans la livraison partielle au prorata des quantités
            var lineNet = orderLine is null || orderLine.QuantityMilli == 0 ? 0
                : Rules.Round((decimal)orderLine.NetMinor * l.QuantityMilli / orderLine.QuantityMilli);
            var lineTax = orderLine is null || orderLine.QuantityMilli == 0 ? 0
                : Rules.Round((decimal)orderLine.TaxMinor * l.QuantityMilli / orderLine.QuantityMilli);
            net += lineNet; tax += lineTax;
            if (orderLine is not null)
            {
                // Totals are grouped by the order line's rate and feed the VAT lines in `Amounts`.
                // Unmatched lines add nothing to any rate.
                var (en, et) = byRate.TryGetValue(orderLine.TaxBps, out var x) ? x : (0L, 0L);
                byRate[orderLine.TaxBps] = (en + lineNet, et + lineTax);
            }
            var c = new List<string> { i.ToString(), l.Name,
                orderLine is null ? "—" : Q(orderLine.QuantityMilli), Q(l.QuantityMilli), l.Unit };
            if (gros)
            {
                var hint = packs!.FirstOrDefault(h => h.ProductId == l.ProductId);
                var pack = hint?.Packagings.OrderByDescending(x => x.QuantityMilli).FirstOrDefault();
                // Same parcel arithmetic as in `Lines`, but without the units-per-parcel column.
                c.Add(pack is null || pack.QuantityMilli <= 0 ? "—" : Q(l.QuantityMilli * 1000 / pack.QuantityMilli));
            }
            c.Add(M(unitHt));
            c.Add(M(lineNet));
            var noteL = new List<string>();
            if (!string.IsNullOrWhiteSpace(l.Reference)) noteL.Add(V("Réf. ", "مرجع ") + l.Reference!);
            // Every serial of the product is listed on each delivered line of that product,
            // without splitting them between lines.
            if (d.Serials is { } ds && ds.Where(x => x.ProductId == l.ProductId).Select(
                        x => SerialRules.Display(x.Serial, x.Serial2)).ToArray()
                    is { } sn && sn.Length > 0)
                noteL.Add(V("N° de série / IMEI : ", "الرقم التسلسلي / IMEI : ") + string.Join(", ", sn));
            rows.Add(new DocRow(c, noteL.Count > 0 ? string.Join(" · ", noteL) : null));
        }
        var meta = new List<(string, string, string)>
        {
            ("Date de livraison", "تاريخ التسليم", DayTime(d.DeliveredAt)),
            ("Bon de commande", "طلبية رقم", order.Number),
        };
        if (!string.IsNullOrWhiteSpace(d.Reference)) meta.Add(("Référence", "المرجع", d.Reference!));
        // A reissued delivery note names the number it replaces.
        if (d.OriginalNumber is { Length: > 0 })
            meta.Add(("Ancien numéro (repris par le nouveau BL)",
                "الرقم السابق (استرجعه الوصل الجديد)", d.OriginalNumber));
        if (authNumber is not null) meta.Add(("Autorisation BL", "رخصة الوصل", authNumber));
        var totalNoTax = net + tax;
        // Rates are listed from highest to lowest, each with its net, tax and their sum.
        var rates = byRate.OrderByDescending(k => k.Key)
            .Select(k => new TaxRateTotal(k.Key, null, k.Value.Net, k.Value.Tax, k.Value.Net + k.Value.Tax)).ToList();
        // The stamp is zero, so the grand total from `Amounts` equals net plus tax; the model
        // below prints its own "Total livré" with the same value.
        var (amounts, grand) = Amounts(noVat, rates, net, tax, totalNoTax, 0, "Net à payer", "الصافي للدفع");
        var mentions = new List<(string fr, string ar)>();
        // The regime mention needs a known regime. A note whose VAT was dropped only because no
        // order line was taxed has no regime, so it gets no mention.
        if (noVat && RegimeMention(regime) is { } rr) mentions.Add(rr);
        return new DocModel
        {
            Kind = "bon-livraison",
            TitleFr = "Bon de livraison", TitleAr = "وصل التسليم",
            Number = d.Number, Date = Day(d.DeliveredAt),
            Company = id?.Company, CompanyNameAr = o.NameAr, LogoUri = id?.LogoDataUri,
            Party = Party(id, d.CustomerName),
            Details = meta,
            Columns = cols, Rows = rows, Totals = amounts, Grand = new DocAmount("Total livré", "مجموع المسلم", totalNoTax, true),
            Mentions = mentions,
            Signatures = new[]
            {
                ("Livré par", "سلم من طرف"),
                ("Reçu par (nom, date, signature)", "استلم من طرف"),
                ("Cachet", "الختم"),
            },
            ShowBank = false,
            Trial = PrintParts.Trial(id),
            CancelFr = cancelInfo is null ? null : "BON DE LIVRAISON ANNULÉ",
            CancelAr = cancelInfo is null ? null : "وصل تسليم ملغى",
            CancelInfo = cancelInfo,
        };
    }

    /// <summary>Bon de transfert entre dépôts (kind <c>bon-transfert</c>) : quantités, unités,
    /// colonne d’observation vide, signatures expéditeur / transporteur / réceptionnaire.</summary>
    public static DocModel Transfer(WarehouseDocument w, Warehouse? from, Warehouse? to, PrintIdentity id,
        DocStyle o, IReadOnlyDictionary<Guid, long>? values, string? userName = null)
    {
        // Set before `V` and `WarehouseParty`.
        Lang = o.Lang;
        // Lines with no movement are dropped, and quantities print as absolute values, so the
        // direction of the transfer shows only in the two warehouse blocks.
        var lines = w.Lines.Where(l => l.DeltaMilli != 0).ToArray();
        // The fifth cell is always empty and fills the observation column.
        var rows = lines.Select((l, i) => new DocRow(new[]
        {
            (i + 1).ToString(), l.Name, Q(Math.Abs(l.DeltaMilli)), l.Unit, "",
        }, string.IsNullOrWhiteSpace(l.Reference) ? null : V("Réf. ", "مرجع ") + l.Reference)).ToList();
        // The indicative value sums, for each line, the unit value given for its product times the
        // moved quantity, rounded by `Rules.Round`: 25000 × 3000 / 1000 = 75000. Products without
        // a value add zero.
        var value = values is null ? 0
            : lines.Sum(l => values.TryGetValue(l.ProductId, out var p)
                ? Rules.Round(p * Math.Abs(l.DeltaMilli) / 1000m) : 0);
        // The article count is the number of moved lines. Its last flag is true, as on the total
        // quantity below, and unlike the money amounts.
        var amounts = new List<DocAmount> { new("Articles", "المواد", lines.Length, false, null, true) };
        // The value line appears only when the sum is positive.
        if (value > 0) amounts.Add(new DocAmount("Valeur indicative", "القيمة التقديرية", value, false));
        // The total is in whole units, truncated by integer division: 2.5 + 1.5 units give 4, but
        // 1.5 units alone give 1.
        var totalQty = lines.Sum(l => Math.Abs(l.DeltaMilli)) / 1000;
        var details = new List<(string, string, string)> { ("Motif", "السبب", w.Reason) };
        if (userName is not null) details.Add(("Établi par", "حرر من طرف", userName));
        return new DocModel
        {
            Kind = "bon-transfert",
            TitleFr = "Bon de transfert", TitleAr = "وصل تحويل",
            Number = w.Number, Date = Day(w.At),
            Company = id?.Company, CompanyNameAr = o.NameAr, LogoUri = id?.LogoDataUri,
            PartyFr = "Expédié de", PartyAr = "مرسل من", Party = WarehouseParty(from, w.FromWarehouseId),
            Party2Fr = "Destination", Party2Ar = "الوجهة", Party2 = WarehouseParty(to, w.ToWarehouseId),
            Details = details,
            Columns = new[] { new DocCol("N°", "رقم", false), new DocCol("Désignation", "البيان", false),
                new DocCol("Qté", "الكمية", true), new DocCol("Unité", "الوحدة", false),
                new DocCol("Observation", "ملاحظة", false) },
            Rows = rows,
            Totals = amounts, Grand = new DocAmount("Quantité totale", "الكمية الإجمالية", totalQty, true, null, true),
            Signatures = new[] { ("Expéditeur", "المرسل"), ("Transporteur", "الناقل"),
                ("Réceptionnaire", "المستلم") },
            ShowBank = false,
            Trial = PrintParts.Trial(id),
        };
    }


    /// <summary>Bloc d’un dépôt : « nom (code) » et adresse. Dépôt inconnu : magasin principal pour
    /// l’identifiant vide, sinon début de l’identifiant.</summary>
    internal static DocParty WarehouseParty(Warehouse? x, Guid gid)
    {
        // A known warehouse shows "name (code)". An unknown empty id is the main store, and any
        // other unknown id shows its first 8 characters.
        var name = x is not null ? x.Name + " (" + x.Code + ")"
            : gid == Guid.Empty ? V("Magasin principal (dépôt de base)", "المحل الرئيسي")
            : V("Dépôt ", "مستودع ") + gid.ToString()[..8];
        // The address is the only detail line, and only when it is not empty.
        IReadOnlyList<string> det = x?.Address is { Length: > 0 } ? new[] { x.Address } : Array.Empty<string>();
        return new DocParty(name, det, Array.Empty<(string, string)>());
    }

    /// <summary>Facture (kind <c>facture-tickets</c>) regroupant plusieurs tickets de caisse : le chiffre
    /// d’affaires reste compté sur les tickets ; facture acquittée, ou avec le reste dû.</summary>
    public static DocModel TicketInvoice(TicketInvoice t, PrintIdentity? id, DocStyle o,
        IReadOnlyList<LineSerial>? serials = null)
    {
        // Set before `Lines`, `Party`, `V` and `PayNote`, which all read it.
        Lang = o.Lang;
        var noVat = FiscalRules.NoVat(t.FiscalRegime);
        var final = t.PricingMode == "final";
        // The fees trade is mapped to "standard" so that the quantity and unit columns stay on a
        // ticket invoice.
        var (cols, rows) = Lines(t.Lines, noVat, final, o.Activity is "honoraires" ? "standard" : o.Activity ?? "standard",
            null, serials, null);
        // A due amount of zero or less means fully paid, which changes the grand-total label and
        // the mentions.
        var paid = t.DueMinor <= 0;
        var (amounts, grand) = Amounts(noVat, t.Rates, t.NetMinor, t.TaxMinor, t.TotalMinor, t.StampMinor,
            paid ? "Total réglé" : "Total de la facture", paid ? "المجموع المدفوع" : "مجموع الفاتورة");
        // The stamp line is found by its French label from `Amounts`, so renaming that label there
        // would silently drop this note.
        for (var k = 0; k < amounts.Count; k++)
            if (amounts[k].Fr == "Droit de timbre") amounts[k] = amounts[k] with { Note = V("perçu sur les tickets", "محصل على التذاكر") };
        var numbers = string.Join(", ", t.Tickets.Select(x => x.Number));
        // The ticket numbers are joined once and reused in the opening mention and in the
        // "Tickets" detail.
        var mentions = new List<(string fr, string ar)>
        {
            ($"Facture établie d’après les tickets {numbers} (chiffre d’affaires déjà compté avec les tickets).",
             $"فاتورة محررة على أساس تذاكر الصندوق {numbers}."),
        };
        if (noVat && RegimeMention(t.FiscalRegime) is { } rr) mentions.Add(rr);
        if (t.StampNotCollected) mentions.Add(("Droit de timbre non perçu sur les tickets.",
            "حق الطابع غير محصل على التذاكر."));
        // The paid mention is inserted at position 0, so it prints before the ticket mention.
        if (paid)
        {
            mentions.Insert(0, ("Facture acquittée : montant déjà réglé à la caisse (tickets).",
                "فاتورة مسددة: المبلغ مدفوع مسبقا في الصندوق (التذاكر)."));
        }
        else
        {
            // Already paid is the grand total minus the remaining due: 120190 - 20000 = 100190.
            // The remaining due is then shown as an emphasised line.
            amounts.Add(new DocAmount("Déjà réglé", "المدفوع", grand.Minor - t.DueMinor, false));
            amounts.Add(new DocAmount("Reste dû", "المتبقي", t.DueMinor, true));
        }
        var cancelled = t.Status == "Cancelled";
        return new DocModel
        {
            Kind = "facture-tickets",
            TitleFr = "Facture", TitleAr = "فاتورة",
            Number = t.Number, Date = Day(t.At),
            Company = id?.Company, CompanyNameAr = o.NameAr, LogoUri = id?.LogoDataUri,
            Party = Party(id, t.CustomerName),
            Details = new List<(string, string, string)>
            {
                ("Tickets", "التذاكر", numbers),
                ("Mode de paiement", "طريقة الدفع",
                    PayNote(t.PaymentNote) ?? V("Réglé à la caisse", "مدفوع في الصندوق")),
            }.Concat(t.PlannedPayment is string pp
                ? new[] { ("Mode de paiement prévu", "طريقة الدفع المقررة", V(PaymentModes.Label(pp).Item1, PaymentModes.Label(pp).Item2)) }
                : System.Array.Empty<(string, string, string)>()).ToArray(),
            Columns = cols, Rows = rows, Totals = amounts, Grand = grand,
            WordsMinor = grand.Minor,
            Mentions = mentions,
            Trial = PrintParts.Trial(id),
            CancelFr = cancelled ? "FACTURE ANNULÉE" : null,
            CancelAr = cancelled ? "فاتورة ملغاة" : null,
            CancelInfo = cancelled
                ? string.Join(" — ", new[] { t.CancelledAt is { } cx ? V("le ", "بتاريخ ") + Day(cx) : null,
                    t.CancelReason is { Length: > 0 } r ? V("Motif : ", "السبب: ") + r : null }.Where(v => v is not null))
                : null,
        };
    }

    /// <summary>Bloc paiement d’un ticket : « Espèces + Chèque » dans la langue du document ;
    /// un libellé inconnu reste le texte stocké. Hors édition arabe : tel quel.</summary>
    static string? PayNote(string? note)
        => string.IsNullOrWhiteSpace(note) ? null
            : Lang != "ar" ? note
            : string.Join(" + ", note.Split(" + ").Select(x => x switch
            {
                "Espèces" => "نقدا",
                "Chèque" => "صك",
                "Carte / virement" => "بطاقة / تحويل",
                "À crédit" => "بالدين",
                _ => x,
            }));

    /// <summary>
    /// Builds a fictitious sale from `SampleLines` for the given regime: 19 % VAT on every line, or
    /// none on tax-free regimes. `kind` "ticket" changes the number pattern.
    /// </summary>
    public static Sale SampleSale(string regime, string? kind = "facture")
    {
        var noVat = FiscalRules.NoVat(regime);
        // `TaxSummary.Apply` takes the raw lines and returns them together with their rate
        // breakdown. The flags passed after the list are used as they stand.
        var (lines, rates) = TaxSummary.Apply(SampleLines.Select((x, i) =>
        {
            // Quantities in the sample are whole units and prices are minor units, so the net is
            // their product. The first line gives 24 × 50000 = 1200000 and a tax of 1200000 × 1900
            // / 10000 = 228000.
            var net = x.q * x.pu;
            var tax = Rules.Round(net * (noVat ? 0 : 1900) / 10000m);
            // Product ids come from the line position, so each sample line gets a distinct,
            // repeatable id. The boolean after the total alternates with even and odd positions.
            return new SaleLine(new Guid($"00000000-0000-4000-8000-{i + 1:D12}"), "ART-" + (i + 1).ToString("D3"), x.name, x.unit,
                x.q * 1000, x.pu, noVat ? 0 : 1900, net, tax, net + tax,
                i % 2 == 0, null, 0, null, 0, 0, null, noVat ? "NON_APPLICABLE" : "TVA_19", null, null, null);
        }).ToList(), false, !noVat);
        // Document totals are summed from the lines returned by `Apply`, not from the raw amounts
        // computed above.
        var net = lines.Sum(l => l.NetMinor);
        var tax = lines.Sum(l => l.TaxMinor);
        var total = net + tax;
        // The stamp duty comes from the default scale on the total, and the totals record includes
        // it in its fourth value.
        var stamp = StampDutyRules.Compute(total, StampScale.Default);
        return new Sale(Guid.Empty, Guid.Empty, kind == "ticket" ? "T-01-000087" : "F-2026-000124",
            new DateTimeOffset(2026, 10, 5, 9, 30, 0, TimeSpan.Zero), "Client fictif", "Posted",
            lines, new Totals(net, tax, total, total + stamp, total, 0, 0, 0, rates),
            null, null, null, null, kind == "ticket" ? null : Guid.Empty, null, null, null,
            stamp, null, 0, 0, 0, 0, 0, regime, null, null,
            "Caisse 1", null, null, 0, null, null, 0, 0, null, 0, null, 0, null, false);
    }

    /// <summary>
    /// Each sample line is a name, a unit, a quantity in whole units (multiplied by 1000 in
    /// `SampleSale`) and a unit price in minor units.
    /// </summary>
    public static readonly (string name, string unit, long q, long pu)[] SampleLines =
    {
        ("Lessive en poudre 3 kg", "U", 24, 50_000),
        ("Liquide vaisselle 1 L", "U", 48, 14_000),
        ("Eau de Javel 2 L", "U", 36, 9_500),
        ("Savon de ménage — carton de 40", "Ctn", 5, 260_000),
        ("Essuie-tout — lot de 6 rouleaux", "Lot", 20, 42_000),
        ("Sacs poubelle 50 L", "Rlx", 30, 16_500),
    };

    /// <summary>
    /// A fictitious customer in the `PrintParty` shape, filled with placeholder identifiers,
    /// contact details and an activity, so that a layout can be previewed with a full party block.
    /// </summary>
    public static PrintParty SampleParty
        => new("EURL Client Fictif", null, null, "Cité 500 logements, bât. 8, Blida", "025 41 22 10",
            null, "002009045678912", "002009010045678", "09/00-0456789 B 20", "09011234567", null, null, "Commerce de détail");
}
