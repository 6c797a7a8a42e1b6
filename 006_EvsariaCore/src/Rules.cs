/*
 * Validates catalogue products and basket drafts, and prices a sale into taxed lines and totals.
 * Any broken rule raises a RuleException carrying a code, a French/Arabic message and a status
 * (422, 409 or 404). Product builds a Product at version 1 after checking amounts, tax rate, stock
 * and identifiers. Draft merges request lines by product into BasketLine records, requires each
 * group to agree on version, tariff, discount, price and tax code, and increments the draft
 * version for optimistic concurrency. Price takes a draft and the current product map, spreads the
 * basket discount and loyalty points over eligible lines, hands tax adjustment to
 * TaxSummary.Apply, and derives paid, change and remaining amounts.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evsaria.Core;

public static class Rules
{
    /// <summary>
    /// Upper bound, in minor units, for every amount checked by Money. Money2 divides by 100, so
    /// this equals 10 000 000 000.00 DA.
    /// </summary>
    public const long MaxMoney = 1_000_000_000_000L;
    /// <summary>
    /// Quantities are carried in thousandths (QuantityMilli), so this caps a quantity at 1 000 000
    /// whole units.
    /// </summary>
    public const long MaxQuantity = 1_000_000_000L;

    /// <summary>
    /// Used only for comparison and search, never for stored values. Null becomes empty, NFKC folds
    /// compatibility characters, then the value is trimmed and upper-cased invariantly, so " abc"
    /// and "ABC" compare equal.
    /// </summary>
    public static string Normalize(string value) => (value ?? "").Normalize(System.Text.NormalizationForm.FormKC).Trim().ToUpperInvariant();

    /// <summary>
    /// Returns the trimmed value. It rejects text that is empty after trimming, longer than max, or
    /// contains any control character, including tab and newline.
    /// </summary>
    public static string Text(string value,
        string label,
        int max)
    {
        var text = (value ?? "").Trim();
        // The length check runs on the trimmed text, so a value made only of spaces fails as
        // empty.
        if (text.Length == 0 || text.Length > max || text.Any(char.IsControl))
        {
            throw new RuleException(
                "INVALID_TEXT",
                $"{label} : texte requis, sans caractère de contrôle, limité à {max} caractères. / {label} : نص مطلوب، بدون حروف تحكم، في حدود {max} حرفا.",
                422);
        }
        return text;
    }

    /// <summary>
    /// Inclusive range 0..MaxMoney; zero is accepted, so free items and zero payments pass.
    /// </summary>
    public static void Money(long value)
    {
        if (value is < 0 or > MaxMoney)
        {
            throw new RuleException("INVALID_MONEY", "Le montant est hors limites. / المبلغ خارج الحدود.", 422);
        }
    }

    /// <summary>
    /// Unlike Money, zero is rejected here: a quantity must be at least one thousandth.
    /// </summary>
    public static void Quantity(long value)
    {
        if (value is <= 0 or > MaxQuantity)
        {
            throw new RuleException(
                "INVALID_QUANTITY",
                "La quantité doit être positive et ne pas dépasser la limite autorisée. / يجب أن تكون الكمية موجبة وألا تتجاوز الحد المسموح.",
                422);
        }
    }

    /// <summary>
    /// The checks run in a fixed order, and the first failure throws. The returned Product always
    /// starts at version 1 and keeps the trimmed, non-normalized texts.
    /// </summary>
    public static Product Product(NewProduct request)
    {
        if (request.Id == Guid.Empty)
        {
            throw new RuleException("INVALID_ID", "L’identifiant de l’article est requis. / معرف المادة مطلوب.", 422);
        }
        Money(request.PriceMinor);
        Money(request.CostMinor);
        // Rates are in basis points: 900 is 9 % and 1900 is 19 %. Any other value, such as 1000,
        // is refused.
        if (request.TaxBps is not (0 or 900 or 1900))
        {
            throw new RuleException("INVALID_TAX", "Choisissez un taux de TVA de 0 %, 9 % ou 19 %. / اختر نسبة رسم على القيمة المضافة 0 % أو 9 % أو 19 %.", 422);
        }
        // Opening stock may be zero, unlike Quantity, which requires a positive value.
        if (request.OpeningStockMilli is < 0 or > MaxQuantity)
        {
            throw new RuleException("INVALID_QUANTITY", "Stock d’ouverture invalide. / مخزون الافتتاح غير صالح.", 422);
        }
        // A product without stock tracking is a service, so any non-zero opening stock is refused.
        if (!request.TrackStock && request.OpeningStockMilli != 0)
        {
            throw new RuleException("SERVICE_STOCK", "Une prestation ne possède pas de stock physique. / الخدمة ليس لها مخزون فعلي.", 422);
        }
        // A null list is refused. An empty list is accepted, so a product may have no identifiers.
        if (request.Identifiers is null || request.Identifiers.Count > 30)
        {
            throw new RuleException("INVALID_IDENTIFIERS", "Au maximum 30 identifiants sont admis dans ce lot. / 30 معرفا على الأكثر في هذه الدفعة.", 422);
        }
        // Select is lazy. ToArray forces it at once, so the per-identifier exceptions are thrown
        // before the duplicate checks below.
        var rows = request.Identifiers.Select(i =>
        {
            if (i is null || i.Kind is not ("barcode" or "oem" or "supplier" or "legacy" or "scale"))
            {
                throw new RuleException("INVALID_IDENTIFIER", "Type d’identifiant inconnu. / نوع المعرف غير معروف.", 422);
            }
            var context = (i.Context ?? "").Trim();
            // For a scale code, the context is dropped before the context check runs. An over-long
            // context on a scale row is therefore ignored, not rejected.
            if (i.Kind == "scale")
            {
                // Un seul code PLU balance par produit : valeur normalisée, sans contexte.
                return new Identifier("scale", ScaleRules.NormalizePlu(i.Value), "");
            }
            if (context.Length > 80 || context.Any(char.IsControl))
            {
                throw new RuleException("INVALID_IDENTIFIER", "Contexte invalide. / سياق غير صالح.", 422);
            }
            return new Identifier(i.Kind, Text(i.Value, "Identifiant", 100), context);
        }).ToArray();
        // Value and context are compared after Normalize, while Kind is compared exactly.
        // ("barcode", "abc", "") and ("barcode", "ABC ", "") collide here.
        if (rows.Select(i => (i.Kind, Value: Normalize(i.Value), Context: Normalize(i.Context))).Distinct().Count() != rows.Length)
        {
            throw new RuleException("DUPLICATE_IDENTIFIER", "Le même identifiant est répété sur cet article. / نفس المعرف مكرر في هذه المادة.", 422);
        }
        // Two scale rows with different values pass the check above, so a separate count is needed
        // to keep one scale code per product.
        if (rows.Count(i => i.Kind == "scale") > 1)
        {
            throw new RuleException("DUPLICATE_IDENTIFIER", "Un article n’a qu’un seul code balance. / للمادة رمز ميزان واحد فقط.", 422);
        }
        // Barcodes are compared without their context. "123" under context "A" and "123" under
        // context "B" pass the tuple check but fail here.
        var barcodes = rows.Where(i => i.Kind == "barcode").Select(i => Normalize(i.Value)).ToArray();
        if (barcodes.Distinct(StringComparer.Ordinal).Count() != barcodes.Length)
        {
            throw new RuleException("DUPLICATE_IDENTIFIER", "Un même code-barres ne peut pas être répété avec plusieurs contextes. / لا يمكن تكرار نفس الرمز الشريطي في عدة سياقات.", 422);
        }
        // Reference, name and unit go through Text with limits of 80, 180 and 16. The identifier
        // rows built above are stored as is.
        return new Product(request.Id, Text(request.Reference, "Référence", 80), Text(request.Name, "Libellé", 180), Text(request.Unit, "Unité", 16), request.TrackStock, request.PriceMinor, request.CostMinor, request.TaxBps, 1, rows);
    }

    /// <summary>
    /// A null previous means a new draft, which must be sent with ExpectedVersion 0. The deposits
    /// set lists product ids treated as returnable packaging; when it is null, no line is a
    /// deposit.
    /// </summary>
    public static Draft Draft(SaveDraft request,
        Draft? previous,
        IReadOnlySet<Guid>? deposits = null)
    {
        if (request.Id == Guid.Empty || request.ExpectedVersion < 0)
        {
            throw new RuleException("INVALID_ID", "Brouillon invalide. / مسودة غير صالحة.", 422);
        }
        // A validated draft is refused with 409 before the version check, so a closed basket never
        // reports a version conflict.
        if (previous is not null && previous.Status != "Draft")
        {
            throw new RuleException("DRAFT_CLOSED", "Ce panier a déjà été validé. / تم تأكيد هذه السلة من قبل.", 409);
        }
        // Optimistic concurrency: when the stored version is 3, the request must carry 3 and the
        // new draft gets version 4.
        if ((previous?.Version ?? 0) != request.ExpectedVersion)
        {
            throw new RuleException("VERSION_CONFLICT", "Le panier a changé. Recharge-le avant de continuer. / تغيرت السلة. أعد تحميلها قبل المتابعة.", 409);
        }
        // The 1–100 bound applies to the raw lines, before grouping by product.
        if (request.Lines is null || request.Lines.Count is < 1 or > 100)
        {
            throw new RuleException("INVALID_LINES", "Le panier doit contenir entre 1 et 100 lignes. / يجب أن تحتوي السلة على 1 إلى 100 سطر.", 422);
        }
        foreach (var line in request.Lines)
        {
            if (line is null || line.ProductId == Guid.Empty || line.ProductVersion < 1)
            {
                throw new RuleException("INVALID_LINE", "Ligne invalide. / سطر غير صالح.", 422);
            }
            // For a deposit, a line such as -2000 means two containers taken back. A value like
            // 1500 is rejected as a fraction of a container.
            if (deposits?.Contains(line.ProductId) == true)
            {
                // Une consigne : une quantité entière d’emballages (±), sans remise ni tarif.
                if (line.QuantityMilli == 0 || Math.Abs(line.QuantityMilli) > MaxQuantity || line.QuantityMilli % 1000 != 0)
                {
                    throw new RuleException("INVALID_QUANTITY", "Consigne : un nombre entier d’emballages. / الرهن: عدد صحيح من العبوات.", 422);
                }
                if (line.DiscountBps != 0 || line.DiscountMinor != 0
                    || line.PriceMinor is not null || line.TariffName is not null)
                {
                    throw new RuleException("INVALID_LINE", "Une consigne ne reçoit ni remise, ni tarif, ni prix modifié. / الرهن لا يقبل تخفيضا ولا تعريفة ولا تعديل سعر.", 422);
                }
                continue;
            }

            // Each non-deposit raw line must be positive on its own. The tariff and discount
            // results are discarded here and recomputed per product group below.
            Quantity(line.QuantityMilli);
            ProductTariffRules.SelectionKey(line.TariffName);
            DiscountRules.Reason(line.DiscountBps, line.DiscountMinor, line.DiscountReason);
        }
        // The basket-level discount is validated once, independently of the lines.
        DiscountRules.ValidateBasket(request.BasketDiscountBps, request.BasketDiscountMinor, request.BasketDiscountReason);
        // Les consignes sont des lignes au signe libre : une consigne dont la
        // quantité totale est nulle disparaît, et le contrôle de quantité
        // positive ne s’impose qu’aux autres articles.
        var lines = request.Lines.GroupBy(l => l.ProductId)
            .Where(g => deposits?.Contains(g.Key) != true || g.Sum(l => l.QuantityMilli) != 0)
            .Select(g =>
            {
                // All lines of one product must name the same product version; BasketLine keeps
                // that single version.
                if (g.Select(x => x.ProductVersion).Distinct().Count() != 1)
                {
                    throw new RuleException("VERSION_CONFLICT", "Versions d’article incompatibles. / نسخ المادة غير متوافقة.", 409);
                }
                // Lines of one product are summed. For a deposit, +3000 and -1000 give 2000; +1000
                // and -1000 give zero, and the group was already dropped by the Where filter.
                var qty = g.Sum(l => l.QuantityMilli);
                if (deposits?.Contains(g.Key) != true)
                {
                    // The sum is rechecked because several valid lines can together exceed
                    // MaxQuantity.
                    Quantity(qty);
                }
                // Tariff keys from SelectionKey are compared ordinally; lines of one product with
                // different keys are refused.
                var tariffs = g.Select(x => ProductTariffRules.SelectionKey(x.TariffName)).Distinct(StringComparer.Ordinal).ToArray();
                if (tariffs.Length != 1)
                {
                    throw new RuleException("MIXED_TARIFFS", "Un article ne peut avoir plusieurs tarifs dans le même panier. / لا يمكن أن تكون للمادة عدة تعريفات في نفس السلة.", 422);
                }
                // The discount tuple includes the reason returned by DiscountRules.Reason, so the
                // same percentage with different reasons also counts as mixed.
                var discounts = g.Select(l => (l.DiscountBps, l.DiscountMinor, Reason: DiscountRules.Reason(l.DiscountBps, l.DiscountMinor, l.DiscountReason))).Distinct().ToArray();
                if (discounts.Length != 1)
                {
                    throw new RuleException("MIXED_DISCOUNTS", "Un article ne peut avoir plusieurs remises dans le même panier. / لا يمكن أن تكون للمادة عدة تخفيضات في نفس السلة.", 422);
                }
                // A null price is one distinct value, so mixing a catalogue-priced line with a
                // custom-priced line of the same product is refused.
                var prices = g.Select(x => x.PriceMinor).Distinct().ToArray();
                if (prices.Length != 1)
                {
                    throw new RuleException("MIXED_PRICES", "Un article ne peut avoir plusieurs prix dans le même document. / لا يمكن أن تكون للمادة عدة أسعار في نفس الوثيقة.", 422);
                }
                if (prices[0] is { } p)
                {
                    Money(p);
                }
                // A blank code or reason becomes null. Codes are trimmed and upper-cased and
                // reasons trimmed, so " tva_9 " and "TVA_9" agree.
                var taxes = g.Select(x => (
                    Code: string.IsNullOrWhiteSpace(x.TaxCode) ? null : x.TaxCode.Trim().ToUpperInvariant(),
                    Reason: string.IsNullOrWhiteSpace(x.TaxReason) ? null : x.TaxReason.Trim())).Distinct().ToArray();
                if (taxes.Length != 1)
                {
                    throw new RuleException("MIXED_TAX", "Un article ne peut avoir plusieurs codes TVA dans le même document. / لا يمكن أن تكون للمادة عدة رموز للرسم على القيمة المضافة في نفس الوثيقة.", 422);
                }
                var taxCode = taxes[0].Code;
                // A forced code must belong to TaxCodes.Forcible and carry a trimmed reason of at
                // least three characters.
                if (taxCode is not null && (!TaxCodes.Forcible.Contains(taxCode) || taxes[0].Reason is null
                        || taxes[0].Reason!.Length < 3))
                {
                    throw new RuleException("TAX_FORCED", "Code TVA forcé : choisissez TVA_19, TVA_9, EXONERE, NON_APPLICABLE ou FRANCHISE et indiquez le motif. / رمز الرسم على القيمة المضافة المفروض: اختر TVA_19 أو TVA_9 أو EXONERE أو NON_APPLICABLE أو FRANCHISE واذكر السبب.", 422);
                }
                // Without a forced code the reason is dropped. With one, the reason is stored
                // through Text with a 200-character limit.
                return new BasketLine(g.Key, qty, g.First().ProductVersion, tariffs[0], discounts[0].DiscountBps, discounts[0].Reason, discounts[0].DiscountMinor, prices[0], taxCode, taxCode is null ? null : Text(taxes[0].Reason!, "Motif du code TVA", 200));
            }).ToArray();
        // Grouping can leave nothing when every line was a deposit netting to zero, so the line
        // count is checked again after grouping.
        if (lines.Length == 0)
        {
            throw new RuleException("INVALID_LINES", "Le panier doit contenir entre 1 et 100 lignes. / يجب أن تحتوي السلة على 1 إلى 100 سطر.", 422);
        }
        // A blank customer name is stored as null, which later makes Price refuse an unpaid
        // balance.
        var customer = string.IsNullOrWhiteSpace(request.CustomerName) ? null : Text(request.CustomerName, "Client", 160);
        // The draft is rebuilt with status "Draft" and the version incremented. The basket
        // discount fields are copied unchanged after ValidateBasket.
        return new Draft(request.Id, (previous?.Version ?? 0) + 1, "Draft", customer, lines,
            request.CustomerId,
            null,
            request.BasketDiscountBps, request.BasketDiscountMinor,
            request.BasketDiscountReason, request.PricingVersion);
    }

    /// Remise sur le ticket, répartie sur les articles au prorata du total de
    /// leur ligne. S’il reste un centime, il est porté par le dernier article
    /// soumis à la remise : les totaux par taux de TVA restent ainsi le détail
    /// exact des lignes présentées.
    public static (IReadOnlyList<SaleLine> Lines, Totals Totals) Price(
        Draft draft,
        IReadOnlyDictionary<Guid, Product> products,
        long received,
        long loyaltyMinor        = 0,
        bool allowRefund         = false,
        IReadOnlySet<Guid>? regulated = null,
        bool taxIncluded               = false,
        bool perRate             = true,
        FiscalContext? fiscal    = null)
    {
        // The received amount must itself be a valid amount (0..MaxMoney) before any line is
        // priced.
        Money(received);
        var lines = new List<SaleLine>();
        // For each line this holds the price before discounts and the line amount after line
        // discounts; that second amount is the base for the basket discount.
        var lineData = new List<(BasketLine Line, Product Product, string? Tariff, long UnitPrice, long BeforeBasketDiscount)>();
        foreach (var line in draft.Lines)
        {
            // A product missing from the map is reported with 404, so the caller must load every
            // product named by the draft.
            if (!products.TryGetValue(line.ProductId, out var p))
            {
                throw new RuleException("ARTICLE_NOT_FOUND", "Un article n’existe plus dans ce dossier. / إحدى المواد لم تعد موجودة في هذا الملف.", 404);
            }
            // Une consigne vendue à l’unité est comptée en valeur absolue (quantité
            // négative = bouteilles reprises) : même validation de plafond.
            if (line.QuantityMilli < 0 && DepositRules.IsDeposit(p))
            {
                // A returned deposit is checked on its absolute value. Any other negative quantity
                // fails Quantity in the else branch below.
                Quantity(-line.QuantityMilli);
            }
            else
            {
                Quantity(line.QuantityMilli);
            }
            // The version recorded in the draft must match the current product; otherwise the
            // caller must refresh the basket.
            if (line.ProductVersion != p.Version)
            {
                throw new RuleException("PRICE_CHANGED", "Un tarif a changé. Actualise le panier avant de valider. / تغيرت إحدى التعريفات. حدّث السلة قبل التأكيد.", 409);
            }
            // Un article archivé dans le catalogue ne se vend plus.
            if (p.Archived)
            {
                throw new RuleException("ARTICLE_ARCHIVED", $"L’article {p.Reference} est archivé : il ne se vend plus. Réactivez-le dans Articles et prestations si besoin. / المادة {p.Reference} مؤرشفة: لم تعد تباع. أعد تفعيلها في المواد والخدمات عند الحاجة.", 409);
            }
            // Code TVA forcé sur la ligne (motif obligatoire).
            if (line.TaxCode is { Length: > 0 } forced)
            {
                // From here on, p is the value returned by TaxCodes.Force, so rate and tax fields
                // used below come from it.
                p = TaxCodes.Force(p, forced, line.TaxReason, fiscal);
            }
            // Un prix différent du catalogue remplace seulement le prix de base :
            // remises, taxes et prix réglementés continuent à s’appliquer dessus.
            var tariff = ProductTariffRules.Resolve(p, line.TariffName);
            // A named tariff's price replaces the catalogue price; without a tariff the catalogue
            // price is used.
            var catalog = tariff?.PriceMinor ?? p.PriceMinor;
            if (line.PriceMinor is { } custom)
            {
                Money(custom);
            }
            // A custom price takes precedence over both tariff and catalogue prices.
            var before = line.PriceMinor ?? catalog;
            DiscountRules.Reason(line.DiscountBps, line.DiscountMinor, line.DiscountReason);
            // Only deposits reach here with a negative quantity. They must also carry no custom
            // price and no discount.
            if (line.QuantityMilli < 0)
            {
                if (!(DepositRules.IsDeposit(p) && line.PriceMinor is null
                      && line.DiscountBps == 0 && line.DiscountMinor == 0))
                {
                    throw new RuleException("INVALID_QUANTITY", "La quantité doit être positive et ne pas dépasser la limite autorisée. / يجب أن تكون الكمية موجبة وألا تتجاوز الحد المسموح.", 422);
                }
                // The returned deposit has no tariff, and its amount is the negation of Net on the
                // positive quantity without discount, so it is negative and reduces the ticket.
                lineData.Add((line, p, null, before, -DiscountRules.Net(before, -line.QuantityMilli, 0)));
                continue;
            }
            var projected = DiscountRules.Net(before, line.QuantityMilli, line.DiscountBps);
            // The fixed-amount discount may not exceed the amount left after the percentage
            // discount, so the recorded line amount is never negative.
            if (line.DiscountMinor > projected)
            {
                throw new RuleException("INVALID_DISCOUNT", "La remise en montant dépasse le sous-total de la ligne. / مبلغ التخفيض يتجاوز المجموع الجزئي للسطر.", 422);
            }
            lineData.Add((line, p, tariff?.Name, before, projected - line.DiscountMinor));
        }
        // Prix réglementé : la remise sur le ticket ne porte que sur les articles
        // de base, hors consignes et hors articles réglementés.
        var merchandise = lineData.Select((l, i) => (i, v: l)).Where(x => !DepositRules.IsDeposit(x.v.Product) && !(regulated?.Contains(x.v.Product.Id) ?? false)).Select(x => x.i).ToArray();
        var merchandiseTotal = merchandise.Sum(i => lineData[i].BeforeBasketDiscount);
        var regulatedLines = regulated is { Count: > 0 } && lineData.Any(x => regulated.Contains(x.Product.Id));
        var basketDiscount = draft.BasketDiscountBps > 0 || draft.BasketDiscountMinor > 0;
        // This only applies when regulated lines exist. Without them, a zero merchandise total
        // with a basket discount goes on to DiscountRules.Amount.
        if (merchandiseTotal == 0 && basketDiscount && regulatedLines)
        {
            throw new RuleException("REGULATED_PRICE",
                merchandise.Length == 0
                    ? "Prix réglementé : la remise sur le ticket ne porte que sur les autres articles, et ce ticket n’en contient pas. / سعر مقنن: تخفيض التذكرة لا يطبق إلا على المواد الأخرى، وهذه التذكرة لا تحتوي عليها."
                    : "Prix réglementé : la remise sur le ticket ne porte que sur les autres articles, et ceux de ce ticket sont à 0 DA. / سعر مقنن: تخفيض التذكرة لا يطبق إلا على المواد الأخرى، ومواد هذه التذكرة بـ 0 دج.",
                409);
        }
        // Un rabais sur le ticket au-delà de la valeur des articles qui peuvent
        // le recevoir est refusé.
        if (regulatedLines && draft.BasketDiscountMinor > merchandiseTotal)
        {
            // The label only names the basis used in the message: tax-inclusive when taxIncluded,
            // otherwise before tax.
            var basis = taxIncluded ? "TTC" : "HT";
            throw new RuleException("INVALID_DISCOUNT",
                $"La remise du ticket ({Money2(draft.BasketDiscountMinor)} {basis}) dépasse le montant des articles qui peuvent la recevoir : {Money2(merchandiseTotal)} {basis} (les articles à prix réglementé n’en reçoivent pas). / تخفيض التذكرة ({Money2(draft.BasketDiscountMinor)} {basis}) يتجاوز مبلغ المواد التي يمكن أن تستفيد منه: {Money2(merchandiseTotal)} {basis} (المواد ذات السعر المقنن لا تستفيد منه).",
                422);
        }
        var basketReduction = DiscountRules.Amount(merchandiseTotal, draft.BasketDiscountBps, draft.BasketDiscountMinor, draft.BasketDiscountReason);
        if (loyaltyMinor < 0)
        {
            throw new RuleException("INVALID_POINTS", "Nombre de points invalide. / عدد النقاط غير صالح.", 422);
        }
        // Each line's share of the basket discount, indexed like lineData. Non-merchandise entries
        // stay zero.
        var basketShares = new long[lineData.Count];
        // The last merchandise line gets no proportional share in the first pass; it starts the
        // remainder pass.
        var lastMerch = merchandise.Length == 0 ? -1 : merchandise[^1];
        foreach (var i in merchandise)
        {
            if (i == lastMerch)
            {
                continue;
            }
            basketShares[i] = merchandiseTotal == 0 ? 0 : Math.Min(lineData[i].BeforeBasketDiscount, (long)((decimal)basketReduction * lineData[i].BeforeBasketDiscount / merchandiseTotal));
        }
        // What truncation and capping left unassigned; it is spread in the loop below until it
        // reaches zero.
        var basketRemainder = basketReduction - basketShares.Sum();
        // Reste : porté d’abord par le dernier article de base, puis par les
        // autres articles de base, le plus cher en premier.
        foreach (var i in (lastMerch < 0 ? Array.Empty<int>() : [lastMerch])
                 .Concat(merchandise.Where(x => x != lastMerch).OrderByDescending(x => lineData[x].BeforeBasketDiscount).ThenBy(x => x)))
        {
            if (basketRemainder <= 0)
            {
                break;
            }
            // A line never receives more than its remaining amount, so no line's net goes negative
            // through the basket discount.
            var share = Math.Min(lineData[i].BeforeBasketDiscount - basketShares[i], basketRemainder);
            basketShares[i] += share;
            basketRemainder -= share;
        }

        // Les points de fidélité sont un moyen de paiement : ils s’imputent sur
        // les articles ordinaires uniquement, jamais sur les consignes reprises.
        var grossTaxTotal = 0L;

        for (var i = 0; i < lineData.Count; i++)
        {
            var (line, p, tariff, before, discountable) = lineData[i];
            // Deposits and regulated lines receive no basket share, even though basketShares has
            // an entry for them.
            var basket = merchandise.Contains(i) ? basketShares[i] : 0;
            long net;
            long tax;
            // Tax-inclusive amounts: 11900 at 1900 bps gives net 10000 and tax 1900. The gross
            // basket share goes to grossTaxTotal, then the share itself is converted to its
            // pre-tax value.
            if (taxIncluded && p.TaxBps > 0 && line.QuantityMilli > 0)
            {
                var beforeTax = discountable - basket;
                net = Round(beforeTax * 10000m / (10000 + p.TaxBps));
                tax = beforeTax - net;
                grossTaxTotal += basket;
                basket = Round(basket * 10000m / (10000 + p.TaxBps));
            }
            else
            {
                // Prices before tax, including returned deposits: tax is rounded on net, so net
                // 10000 at 900 bps gives 900. grossTaxTotal receives the basket share with its tax
                // added.
                net = discountable - basket;
                tax = Round(net * p.TaxBps / 10000m);
                grossTaxTotal += Round(basket * (10000 + p.TaxBps) / 10000m);
            }
            // Seuls les retours de consigne (montant négatif) échappent au
            // contrôle du montant de la ligne.
            var total = checked(net + tax);
            // Negative deposit totals are exempt, since Money refuses negative amounts.
            if (line.QuantityMilli > 0)
            {
                Money(total);
            }
            // The catalogue or tariff price is passed only when a custom price differs from it,
            // otherwise null. A forced tax code with no reason records an empty reason.
            lines.Add(new(p.Id, p.Reference, p.Name, p.Unit, line.QuantityMilli, before, p.TaxBps, net, tax, total, p.TrackStock, tariff, line.DiscountBps, line.DiscountReason, line.DiscountMinor, basket,
                line.PriceMinor is { } custom && custom != (ProductTariffRules.Resolve(p, line.TariffName)?.PriceMinor ?? p.PriceMinor)
                    ? ProductTariffRules.Resolve(p, line.TariffName)?.PriceMinor ?? p.PriceMinor
                    : null,
                p.TaxCode, p.TaxRef, string.IsNullOrEmpty(line.TaxCode) ? null : line.TaxReason ?? ""));
        }
        if (loyaltyMinor > 0)
        {
            // The exclusion flags mark deposits and regulated lines; points are spread over the
            // remaining lines only.
            lines = LoyaltyShares(lines, loyaltyMinor, lineData.Select(x => DepositRules.IsDeposit(x.Product) || (regulated?.Contains(x.Product.Id) ?? false)).ToArray());
        }
        // Ticket totals are summed from the lines returned by TaxSummary.Apply, not from the lines
        // computed above.
        var (applied, taxRows) = TaxSummary.Apply(lines, taxIncluded, perRate);
        lines = applied;
        var net2 = lines.Sum(l => l.NetMinor);
        var tax2 = lines.Sum(l => l.TaxMinor);
        // checked makes an overflowing sum throw OverflowException instead of wrapping.
        var total2 = checked(net2 + tax2);
        // Remises de ligne cumulées (pourcentage et montant).
        var subTotal = lineData.Where(x => x.Line.QuantityMilli > 0)
            .Sum(x => DiscountRules.Net(x.UnitPrice, x.Line.QuantityMilli, 0) - DiscountRules.Net(x.UnitPrice, x.Line.QuantityMilli, x.Line.DiscountBps) + x.Line.DiscountMinor);
        // A negative total means returned deposits outweigh the purchases; this is allowed only
        // when allowRefund is set.
        if (total2 < 0)
        {
            if (!allowRefund)
            {
                throw new RuleException(
                    "DEPOSIT_REFUND",
                    $"Les consignes rendues ({Math.Round(-(decimal)total2 / 100, 2)} DA de plus que les achats) dépassent le ticket : remboursez-les depuis la caisse (« Rendre consigne » sans article). / الرهون المرجعة ({Math.Round(-(decimal)total2 / 100, 2)} دج أكثر من المشتريات) تتجاوز التذكرة: ردّ مبلغها من الصندوق (« إرجاع رهن » بدون مادة).",
                    409);
            }
            // In a refund, paid, change and remaining are all zero. The discount total is the line
            // discounts plus the basket discount: gross when taxIncluded, otherwise the lines'
            // pre-tax basket amounts.
            return (lines, new(net2, tax2, total2, received, 0, 0, 0, checked(subTotal + (taxIncluded ? grossTaxTotal : lines.Sum(l => l.BasketDiscountMinor))), taxRows));
        }
        Money(total2);
        // Example: total 5000 and received 3000 give due 3000, change 0 and remaining 2000.
        // Received 6000 gives due 5000, change 1000 and remaining 0.
        var due = Math.Min(total2, received);
        // An unpaid balance needs a customer name; a customer id alone does not satisfy this
        // check.
        if (total2 > due && string.IsNullOrWhiteSpace(draft.CustomerName))
        {
            throw new RuleException("CUSTOMER_REQUIRED", "Un client identifié est requis pour laisser un reste à payer. / يجب تحديد الزبون لترك باقٍ للدفع.", 422);
        }
        // Tax-inclusive totals add the points to the discount total separately. Otherwise the
        // lines' BasketDiscountMinor already includes the pre-tax part of the points added by
        // LoyaltyShares.
        return (lines, new(net2, tax2, total2, received, due, received - due, total2 - due, checked(subTotal + (taxIncluded ? checked(grossTaxTotal + loyaltyMinor) : lines.Sum(l => l.BasketDiscountMinor))), taxRows));
    }

    /// Points répartis au prorata du total de chaque ligne déjà taxée, dans
    /// l’ordre de vente ; le centime restant va au dernier article imputable.
    private static List<SaleLine> LoyaltyShares(List<SaleLine> lines, long loyaltyMinor, bool[] deposit)
    {
        // The points base is the taxed total of the non-excluded lines. When every line is
        // excluded, it is zero and any positive points are refused.
        var payable = lines.Where((_, i) => !deposit[i]).Sum(l => l.TotalMinor);
        // The last non-excluded index, or -1 when there is none.
        var last = Array.LastIndexOf(deposit, false);
        if (loyaltyMinor > payable)
        {
            throw new RuleException("LOYALTY_OVER", "Les points utilisés dépassent le montant du ticket. / النقاط المستعملة تتجاوز مبلغ التذكرة.", 409);
        }
        var out_ = new List<SaleLine>(lines.Count);
        long used = 0;
        var parts = new long[lines.Count];
        for (var i = 0; i < lines.Count; i++)
        {
            if (deposit[i])
            {
                continue;
            }
            // The share is truncated and proportional. Example: 1000 points over totals 3000 and
            // 7000 gives 300 to the first line, and the last line takes the remaining 700.
            var share = i == last ? loyaltyMinor - used : payable == 0 ? 0 : (long)((decimal)loyaltyMinor * lines[i].TotalMinor / payable);
            // A share is capped at the line total; the excess is left for the second pass.
            parts[i] = Math.Min(share, lines[i].TotalMinor);
            used += parts[i];
        }
        // The second pass walks in sale order and tops up lines that still have room until the
        // points are fully used.
        for (var i = 0; i < lines.Count && used < loyaltyMinor; i++)
        {
            if (deposit[i])
            {
                continue;
            }
            var extra = Math.Min(lines[i].TotalMinor - parts[i], loyaltyMinor - used);
            parts[i] += extra;
            used += extra;
        }
        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            if (deposit[i])
            {
                // Consignes et articles à prix réglementé ne reçoivent pas de points.
                out_.Add(l);
                continue;
            }
            // The last non-excluded line takes whatever is left, so the shares add up to
            // loyaltyMinor exactly; any part above a line's total is carried onto the other
            // non-excluded lines, which the check against payable above keeps within reach.
            var part = parts[i];
            // The points are converted to their pre-tax part at the line's rate, capped at the
            // line net. Example: 1190 at 1900 bps gives 1000.
            var netPaid = Math.Min(l.NetMinor, Round(part * 10000m / (10000 + l.TaxBps)));
            var netLeft = l.NetMinor - netPaid;
            // The line total drops by the full points share, and the tax left is whatever remains
            // after the net.
            var total = l.TotalMinor - part;
            var taxLeft = total - netLeft;
            // Rounding can make the tax left negative. In that case tax becomes zero and the net
            // absorbs the whole remaining total.
            if (taxLeft < 0)
            {
                taxLeft = 0;
                netLeft = total;
                netPaid = l.NetMinor - netLeft;
            }
            // The pre-tax part of the points is added to BasketDiscountMinor, which is why the
            // final total treats it as a discount.
            out_.Add(l with { NetMinor = netLeft, TaxMinor = taxLeft, TotalMinor = total, BasketDiscountMinor = l.BasketDiscountMinor + netPaid });
        }
        return out_;
    }

    /// Montant lisible en dinars, toujours au format français.
    private static string Money2(long m)
        => ((decimal)m / 100).ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")) + " DA";

    /// <summary>
    /// Rounds half away from zero to whole minor units: 2.5 gives 3 and -2.5 gives -3.
    /// </summary>
    public static long Round(decimal value) => (long)decimal.Round(value, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A lower rank means a better match. An exact reference or identifier gives 0, a reference
    /// prefix 1, an identifier substring 2, and a name or reference substring 3. An empty query
    /// gives 5, and no match gives 99.
    /// </summary>
    public static int Rank(Product p, string query)
    {
        var q = Normalize(query);
        if (q.Length == 0)
        {
            return 5;
        }
        if (Normalize(p.Reference) == q || p.Identifiers.Any(i => Normalize(i.Value) == q))
        {
            return 0;
        }
        if (Normalize(p.Reference).StartsWith(q, StringComparison.Ordinal))
        {
            return 1;
        }
        if (p.Identifiers.Any(i => Normalize(i.Value).Contains(q, StringComparison.Ordinal)))
        {
            return 2;
        }
        if (Normalize(p.Name).Contains(q, StringComparison.Ordinal) || Normalize(p.Reference).Contains(q, StringComparison.Ordinal))
        {
            return 3;
        }
        return 99;
    }
}
