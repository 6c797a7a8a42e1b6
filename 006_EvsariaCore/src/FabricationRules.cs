using System.Globalization;

namespace Evsaria.Core;

/// <summary>Fabrication / sur commande : tailoring, made-to-measure furniture, print jobs. v1.10.50.
/// The flow is configurable (a sequential list of steps, some of them inactive), every order can
/// require a down payment before a step starts, and a delivered order is recorded as a sale.</summary>
public static class FabricationRules
{
    public const string Module = "fabrication";
    public const string Prefix = "CMF";
    public const string ReceiptPrefix = "RA";
    public const string AdvanceMethod = "Advance";

    /// <summary>Carried by the receipts that stand in for the paid amounts of the old (free-text) model.</summary>
    public const string LegacyNote = "Acompte d’avant la 1.10.50";
    public const string LegacyNoteAr = "تسبيق من قبل الإصدار 1.10.50";

    /// <summary>Photos on an order (v1.10.63) : reference images for the job — the model, a sketch, a
    /// fabric swatch. At most 3 per order ; ≤ 1 MB each.</summary>
    public const string PhotoKind = "fab.photo";
    public const int MaxPhotos = 3;
    public const int MaxPhotoBytes = 1_048_576;

    public static readonly IReadOnlyList<FabTemplate> Templates =
    [
        new("meubles", "Meubles / menuiserie", "الأثاث / النجارة",
            [S("mesures", "Prise de mesures", "أخذ المقاسات"), S("dessin", "Dessin", "التصميم"),
             S("decoupe", "Découpe", "القص"), S("montage", "Montage", "التركيب"),
             S("finition", "Finition", "التشطيب"), S("livraison", "Livraison / pose", "التسليم / التركيب")]),
        new("confection", "Confection sur mesure", "الخياطة حسب المقاس",
            [S("mesures", "Prise de mesures", "أخذ المقاسات"), S("coupe", "Coupe", "القص"),
             S("montage", "Montage", "التركيب"), S("broderie", "Broderie", "التطريز"),
             S("essayage", "Essayage", "القياس"), S("finition", "Finition", "التشطيب")]),
        new("imprimerie", "Imprimerie", "المطبعة",
            [S("maquette", "Maquette", "النموذج"), S("bat", "Validation du client (BAT)", "موافقة الزبون (BAT)"),
             S("impression", "Impression", "الطباعة"), S("faconnage", "Façonnage", "التشطيب"),
             S("pret", "Prêt", "جاهز")]),
    ];

    /// <summary>The steps of the 1.10.50 flow, which had no settings.</summary>
    public static readonly IReadOnlyList<FabStep> LegacySteps =
        [S("dessin", "Dessin", "التصميم"), S("decoupe", "Découpe", "القص"),
         S("montage", "Montage", "التركيب"), S("finition", "Finition", "التشطيب"),
         S("livraison", "Livraison", "التسليم")];

    public static readonly string[] Statuses = ["InProgress", "Ready", "Delivered", "Cancelled"];

    private static FabStep S(string k, string fr, string ar) => new(k, fr, ar, true);

    public static FabSettings Defaults => new(0, "meubles", Templates[0].Steps,
        new FabDeposit("percent", 3000, 0, "decoupe"), null, null);

    // ──────── settings ────────

    public static FabSettings Validate(ChangeFabSettings r, FabSettings current, DateTimeOffset at, Guid by)
    {
        // Optimistic concurrency: settings saved in between must be reloaded before changing them.
        if (r.ExpectedVersion != current.Version) throw new RuleException("VERSION_CONFLICT",
            "Les réglages ont été modifiés entre-temps. Rechargez la page. / عدلت الإعدادات في الأثناء. أعد تحميل الصفحة.", 409);
        var template = current.Template;
        IReadOnlyList<FabStep> steps;
        if (r.Template is { Length: > 0 })
        {
            var t = Template(r.Template);
            template = t.Key;
            // Choosing a template without steps takes the template's own steps.
            steps = r.Steps is null ? t.Steps : Steps(r.Steps);
        }
        else steps = r.Steps is null ? current.Steps : Steps(r.Steps);

        // A step that disappears (or goes inactive) takes its deposit rule with it.
        var deposit = current.Deposit.Mode == "none" || !steps.Any(s => s.Active && s.Key == current.Deposit.BeforeStep)
            ? new FabDeposit("none", 0, 0, null) : current.Deposit;
        // A deposit sent in the request replaces the current rule; without one the kept or reset
        // rule is rechecked against the new steps.
        deposit = Deposit(r.Deposit ?? deposit, steps);
        return new FabSettings(current.Version + 1, template, steps, deposit, at, by);
    }

    /// <summary>Named steps, unique keys ; at least one of them must stay active.</summary>
    private static IReadOnlyList<FabStep> Steps(IReadOnlyList<FabStep> list)
    {
        if (list.Count is < 1 or > 15) throw new RuleException("INVALID_STEPS",
            "De 1 à 15 étapes. / من 1 إلى 15 مرحلة.");
        var used = new HashSet<string>(StringComparer.Ordinal);
        var out2 = new List<FabStep>();
        foreach (var s in list)
        {
            var label = Rules.Text(s.Label, "Nom de l’étape", 60);
            var ar = string.IsNullOrWhiteSpace(s.LabelAr) ? label : Rules.Text(s.LabelAr, "Nom de l’étape (arabe)", 60);
            var key = string.IsNullOrWhiteSpace(s.Key) ? Slug(label) : Slug(s.Key);
            // A duplicate key gets a numeric suffix: two steps slugged "coupe" become "coupe" and
            // "coupe2".
            var k = key; var n = 2; // two steps named alike still get two keys
            while (!used.Add(k)) k = key + (n++);
            out2.Add(new FabStep(k, label, ar, s.Active));
        }
        if (!out2.Any(s => s.Active)) throw new RuleException("INVALID_STEPS",
            "Gardez au moins une étape active. / احتفظ بمرحلة نشطة واحدة على الأقل.");
        return out2;
    }

    public static FabDeposit Deposit(FabDeposit d, IReadOnlyList<FabStep> steps)
    {
        switch (d.Mode)
        {
            case "none":
                return new FabDeposit("none", 0, 0, null);
            case "percent":
                // Basis points: 1 is 0.01 % and 10 000 is 100 %.
                if (d.Bps is < 1 or > 10_000) throw new RuleException("INVALID_DEPOSIT",
                    "Acompte : de 1 à 100 % du prix. / التسبيق: من 1 إلى 100 % من السعر.");
                break;
            case "amount":
                // Minor units: 100 is 1 DA and 10 000 000 000 is 100 000 000 DA.
                if (d.AmountMinor is < 100 or > 10_000_000_000) throw new RuleException("INVALID_DEPOSIT",
                    "Acompte : montant de 1 à 100 000 000 DA. / التسبيق: مبلغ من 1 إلى 100 000 000 دج.");
                break;
            default:
                throw new RuleException("INVALID_DEPOSIT",
                    "Règle d’acompte : aucun, pourcentage ou montant. / قاعدة التسبيق: بدون، نسبة أو مبلغ.");
        }
        if (string.IsNullOrWhiteSpace(d.BeforeStep) || !steps.Any(s => s.Active && s.Key == d.BeforeStep))
            throw new RuleException("INVALID_DEPOSIT_STEP",
                "Choisissez l’étape qui ne commence pas sans l’acompte. / اختر المرحلة التي لا تبدأ بدون التسبيق.");
        // The field that does not apply to the mode is zeroed.
        return d.Mode == "percent" ? new FabDeposit("percent", d.Bps, 0, d.BeforeStep)
                                   : new FabDeposit("amount", 0, d.AmountMinor, d.BeforeStep);
    }

    /// <summary>A label's code : short, lowercase ASCII letters and digits.
    /// <c>Étape principale</c> → <c>etapeprincipale</c>.</summary>
    public static string Slug(string label)
    {
        // FormD splits accents from letters so only the ASCII base letter survives: "É" becomes
        // "e".
        var s = new string(label.Normalize(System.Text.NormalizationForm.FormD)
            .Where(char.IsAsciiLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        // An empty slug falls back to "etape"; slugs are cut to 24 characters.
        return s.Length == 0 ? "etape" : s[..Math.Min(s.Length, 24)];
    }

    public static FabTemplate Template(string key) =>
        Templates.FirstOrDefault(t => t.Key == key) ?? throw new RuleException("INVALID_TEMPLATE",
            "Modèle inconnu : meubles, confection ou imprimerie. / نموذج غير معروف: الأثاث أو الخياطة أو المطبعة.");

    // ──────── orders ────────

    public static FabOrder Create(CreateFabOrder r, string number, FabSettings settings,
        Guid customerId, string customerName, bool walkIn, string? quoteNumber,
        DateTimeOffset at, Guid by, string byName)
    {
        if (r.Id == Guid.Empty) throw new RuleException("INVALID_ID", "Commande invalide. / طلبية غير صالحة.");
        if (r.PromisedDate is { } d && d < CashDayRules.Day(at))
            throw new RuleException("INVALID_DATE", "La date promise est déjà passée. / التاريخ الموعود قد فات.");
        var steps = settings.Steps.Where(s => s.Active)
            .Select(s => new FabOrderStep(s.Key, s.Label, s.LabelAr, false, null, null, null, null, null)).ToArray();
        // No active step : never create what can never be worked.
        if (steps.Length == 0) throw new RuleException("INVALID_STEPS",
            "Aucune étape active : réglez les étapes (Réglages › Fabrication). / لا توجد مرحلة نشطة: اضبط المراحل (الإعدادات › التصنيع).", 409);
        // The first step starts with the order itself; step times in the statistics count from
        // here.
        steps[0] = steps[0] with { StartedAt = at };
        // An active step that the order does not carry cannot hold the rule, so the order starts
        // with no deposit rule.
        var deposit = settings.Deposit.Mode == "none" || steps.All(s => s.Key != settings.Deposit.BeforeStep)
            ? new FabDeposit("none", 0, 0, null) : settings.Deposit;
        return new FabOrder(r.Id, number, 1, "InProgress",
            customerId, customerName, Opt(r.Phone, "Téléphone", 40), walkIn,
            Rules.Text(r.Product, "Produit", 120), Opt(r.Description, "Description", 2000), Measures(r.Measures),
            Price(r.PriceMinor), Tax(r.TaxBps), r.PromisedDate,
            steps, deposit, 0, 0,
            at, by, byName, Opt(r.Note, "Note", 1000), r.QuoteId, quoteNumber,
            Cost(r.CostMaterialsMinor), Cost(r.CostLabourMinor), null, null, null, null, null, null, null, null);
    }

    /// <summary>An order changes only at the expected version, and only while open.</summary>
    public static void Require(FabOrder o, int expected, bool open = true)
    {
        if (o.Version != expected) throw Conflict();
        if (open && !o.Open) throw new RuleException("FAB_CLOSED",
            $"La commande {o.Number} est {(o.Status == "Delivered" ? "livrée" : "annulée")} : elle ne se modifie plus. / الطلبية {o.Number} {(o.Status == "Delivered" ? "مسلمة" : "ملغاة")}: لا تعدل بعد الآن.",
            409);
    }

    public static FabOrder Edit(FabOrder o, EditFabOrder r)
    {
        Require(o, r.ExpectedVersion);
        var price = Price(r.PriceMinor);
        // The paid down payments stay (the customer gave them) : the price cannot fall under them.
        if (price < o.PaidMinor) throw new RuleException("PRICE_BELOW_PAID",
            $"Le prix ne peut pas descendre sous les acomptes déjà versés ({Money(o.PaidMinor)}). / لا يمكن أن ينزل السعر تحت التسبيقات المدفوعة ({MoneyAr(o.PaidMinor)}).", 409);
        return o with
        {
            Version = o.Version + 1,
            Phone = Opt(r.Phone, "Téléphone", 40),
            Product = Rules.Text(r.Product, "Produit", 120),
            Description = Opt(r.Description, "Description", 2000),
            Measures = Measures(r.Measures), PriceMinor = price, TaxBps = Tax(r.TaxBps),
            PromisedDate = r.PromisedDate, Note = Opt(r.Note, "Note", 1000),
            CostMaterialsMinor = Cost(r.CostMaterialsMinor), CostLabourMinor = Cost(r.CostLabourMinor),
        };
    }

    /// <summary>The down payment the order's rule asks for, capped at the price (0 without a rule).</summary>
    public static long Required(FabOrder o) => o.Deposit.Mode switch
    {
        // Whole dinars : 15 % of 1000.00 DA = 150.00 DA. Capped at the price.
        "percent" => Math.Min(o.PriceMinor,
            (long)Math.Ceiling(o.PriceMinor * (decimal)o.Deposit.Bps / 10_000m / 100m) * 100),
        "amount" => Math.Min(o.PriceMinor, o.Deposit.AmountMinor),
        _ => 0,
    };

    public static bool DepositGate(FabOrder o, int entering)
    {
        if (o.Deposit.Mode == "none") return false;
        // A rule step missing from this order's steps (index -1) means no gate at all.
        var before = o.Steps.ToList().FindIndex(s => s.Key == o.Deposit.BeforeStep);
        // Leaving the order at step 0 is itself "entering" the rule's step : an order with no step to
        // leave yet must not slip under the gate (a 1-step chain where the only step is the rule's step).
        return before >= 0 && entering >= Math.Max(before, 1);
    }

    /// <summary>Past its promised date and not ready yet.</summary>
    public static bool Late(FabOrder o, DateOnly today) =>
        o.Open && o.Status != "Ready" && o.PromisedDate is { } d && d < today;

    /// <summary>Closes the current step (who did it) and starts the next ; the deposit gate is enforced —
    /// a manager's approval replaces the missing cash, and it is recorded.</summary>
    public static (FabOrder Order, FabStepLog Log) Next(FabOrder o, int expected, string? worker, string? note,
        Guid? approver, DateTimeOffset at, Guid by, string byName)
    {
        Require(o, expected);
        var from = o.Current;
        if (from >= o.Steps.Count) throw new RuleException("FAB_STEP",
            "Toutes les étapes sont déjà faites : la commande est prête à livrer. / كل المراحل منجزة: الطلبية جاهزة للتسليم.", 409);
        var w = Opt(worker, "Ouvrier", 80);
        var n = Opt(note, "Note", 500);
        Guid? approvedBy = null;
        // Entering is the index of the step about to start; the gate only blocks while the paid
        // total is under the required deposit.
        if (DepositGate(o, from + 1) && o.PaidMinor < Required(o))
        {
            // Without cash, a manager's id is the only way past; it is written to the step log as
            // approvedBy.
            approvedBy = approver ?? throw new RuleException("DEPOSIT_REQUIRED",
                $"Acompte exigé avant « {o.Steps.FirstOrDefault(s => s.Key == o.Deposit.BeforeStep)?.Label ?? ""} » : {Money(Required(o))} (versé : {Money(o.PaidMinor)}). Encaissez l’acompte ou demandez l’accord du responsable. / التسبيق مطلوب قبل « {o.Steps.FirstOrDefault(s => s.Key == o.Deposit.BeforeStep)?.LabelAr} »: {MoneyAr(Required(o))} (المدفوع: {MoneyAr(o.PaidMinor)}). حصّل التسبيق أو اطلب موافقة المسؤول.",
                409)
                { Details = new { required = Required(o), paid = o.PaidMinor, entering = o.Deposit.BeforeStep } };
        }
        var steps = o.Steps.ToArray();
        var closed = steps[from];
        // Keeps the earlier worker when none is given, and backfills StartedAt for steps that
        // never recorded one.
        steps[from] = closed with { DoneAt = at, DoneByName = byName, Worker = w ?? closed.Worker,
                                    StartedAt = closed.StartedAt ?? at };
        // Only the next step is started; the last step's closure leaves the order Ready.
        if (from + 1 < steps.Length) steps[from + 1] = steps[from + 1] with { StartedAt = at };
        return (o with { Version = o.Version + 1, Steps = steps, Status = from + 1 >= steps.Length ? "Ready" : "InProgress" },
                new FabStepLog(Guid.NewGuid(), o.Id, at, by, byName, closed.Key, closed.Label, "done", w, n, approvedBy, null));
    }

    /// <summary>Reopens the last closed step. A reason is required — this is in the journal.</summary>
    public static (FabOrder Order, FabStepLog Log) Back(FabOrder o, int expected, string? reason,
        DateTimeOffset at, Guid by, string byName)
    {
        Require(o, expected);
        // Current is taken as the count of closed steps; reopening the step before it undoes the
        // last closure.
        var idx = o.Current;
        if (idx == 0) throw new RuleException("FAB_STEP",
            "Aucune étape terminée : rien à reprendre. / لا توجد مرحلة منتهية: لا شيء للتراجع عنه.", 409);
        var note = (reason ?? "").Trim();
        if (note.Length < 5) throw new RuleException("NOTE_REQUIRED",
            "Indiquez le motif (5 caractères au moins). / اذكر السبب (5 أحرف على الأقل).");
        note = Rules.Text(note, "Motif", 240);
        var steps = o.Steps.ToArray();
        var reopened = steps[idx - 1];
        steps[idx - 1] = reopened with { DoneAt = null, DoneByName = null, StartedAt = at };
        // The step that had been started is un-started, so only the reopened step counts as
        // current.
        if (idx < steps.Length) steps[idx] = steps[idx] with { StartedAt = null };
        return (o with { Version = o.Version + 1, Steps = steps, Status = "InProgress" },
                new FabStepLog(Guid.NewGuid(), o.Id, at, by, byName, reopened.Key, reopened.Label,
                               "back", null, note, null, null));
    }

    /// <summary>Adds a step to this one order, after the steps already done ; it is recorded in the
    /// journal.</summary>
    public static (FabOrder Order, FabStepLog Log) AddStep(FabOrder o, AddFabStep r,
        DateTimeOffset at, Guid by, string byName)
    {
        Require(o, r.ExpectedVersion);
        if (o.Steps.Count >= 30) throw new RuleException("INVALID_STEPS",
            "30 étapes au plus par commande. / 30 مرحلة على الأكثر لكل طلبية.");
        var label = Rules.Text(r.Label, "Nom de l’étape", 60);
        var ar = string.IsNullOrWhiteSpace(r.LabelAr) ? label : Rules.Text(r.LabelAr, "Nom de l’étape (arabe)", 60);
        var from = o.Current;
        // By default the new step goes right after the current one, or at the end when all are
        // done.
        var to = r.Position ?? Math.Min(from + 1, o.Steps.Count);
        // The position may not precede the current step, so done steps keep their order.
        if (to < from || to > o.Steps.Count) throw new RuleException("INVALID_POSITION",
            "Une étape s’ajoute après les étapes déjà faites. / تضاف المرحلة بعد المراحل المنجزة.", 422);
        var key = Slug(label);
        // Keys must stay unique within the order, so a repeat gets a suffix: montage, montage2,
        // montage3.
        var k = key; var n = 2;
        while (o.Steps.Any(s => s.Key == k)) k = key + (n++);
        var steps = o.Steps.ToList();
        var step = new FabOrderStep(k, label, ar, true, to == from ? at : null, null, null, null, null);
        // Inserting at the current position makes the new step current: the displaced step loses
        // its start time.
        if (to == from && from < steps.Count) steps[from] = steps[from] with { StartedAt = null };
        steps.Insert(to, step);
        return (o with { Version = o.Version + 1, Steps = steps, Status = "InProgress" },
                new FabStepLog(Guid.NewGuid(), o.Id, at, by, byName, k, label, "added", null, null, null, null));
    }

    // ──────── paid ────────

    public static string Method(string m) => m switch
    {
        "Cash" => "Cash", "Cheque" => "Cheque", "Transfer" or "Card" => "Transfer",
        _ => throw new RuleException("INVALID_PAYMENT_METHOD",
            "Choisissez espèces, chèque, virement ou carte. / اختر نقدا أو صكا أو تحويلا أو بطاقة."),
    };

    /// <summary>A down payment is positive and never takes the paid total past the agreed price.</summary>
    public static void RequireDeposit(FabOrder o, FabDepositRequest r)
    {
        Require(o, r.ExpectedVersion);
        if (r.AmountMinor <= 0) throw new RuleException("INVALID_AMOUNT",
            "Montant de l’acompte : plus de 0 DA. / مبلغ التسبيق: أكثر من 0 دج.");
        // checked throws on overflow rather than wrapping past the price check.
        if (checked(o.PaidMinor + r.AmountMinor) > o.PriceMinor)
            throw new RuleException("OVERPAID",
                $"Les acomptes dépasseraient le prix convenu : {Money(o.PriceMinor - o.PaidMinor)} au plus. / التسبيقات ستتجاوز السعر المتفق عليه: {MoneyAr(o.PriceMinor - o.PaidMinor)} على الأكثر.", 409);
    }

    /// <summary>
    /// Totals are recomputed from the full payment list, so reversals (negative entries) lower
    /// them.
    /// </summary>
    public static FabOrder Paid(FabOrder o, IReadOnlyList<FabPayment> payments) => o with
    {
        PaidMinor = payments.Sum(p => p.AmountMinor),
        CashPaidMinor = payments.Where(p => p.Method == "Cash").Sum(p => p.AmountMinor),
    };

    /// <summary>Undoes one collected down payment with a negative entry : open order only, not already
    /// reversed, reason 5–240 characters.</summary>
    public static FabPayment Reverse(FabOrder o, FabPayment original, IReadOnlyList<FabPayment> all,
        string reason, string number, DateTimeOffset at, Guid by, string byName)
    {
        if (!o.Open) throw new RuleException("FAB_CLOSED",
            $"La commande {o.Number} est close : ses acomptes ne se corrigent plus. / الطلبية {o.Number} مغلقة: لا تصحح تسبيقاتها بعد الآن.", 409);
        // Only positive deposits or legacy receipts of this order can be reversed; a reversal
        // itself cannot.
        if (original.OrderId != o.Id || original.AmountMinor <= 0
            || original.Kind is not ("Deposit" or "Legacy"))
            throw new RuleException("FAB_REVERSAL",
                "Seul un acompte encaissé peut être contre-passé. / لا يمكن تسجيل قيد عكسي إلا لتسبيق محصل.", 409);
        // A payment is reversed at most once.
        if (all.Any(p => p.ReversalOf == original.Id)) throw new RuleException("ALREADY_REVERSED",
            "Cet acompte est déjà contre-passé. / لهذا التسبيق قيد عكسي مسبقا.", 409);
        var note = (reason ?? "").Trim();
        if (note.Length < 5) throw new RuleException("NOTE_REQUIRED",
            "Indiquez le motif de la contre-passation (5 caractères au moins). / اذكر سبب القيد العكسي (5 أحرف على الأقل).");
        note = Rules.Text(note, "Motif", 240);
        // A reversal of a legacy receipt stays of kind Legacy so legacy totals net to zero.
        return new FabPayment(Guid.NewGuid(), o.Id, number, at, -original.AmountMinor, original.Method,
            original.Kind == "Legacy" ? "Legacy" : "Reversal", by, byName, original.Reference, original.AccountId, original.Id, note,
            false, original.Card);
    }

    // ──────── cancelling (v1.10.51) ────────

    /// <summary>What a cancellation can refund : the collected amounts grouped by method, card and account
    /// (positive totals only, cash first), and the total of the legacy receipts.</summary>
    public static (IReadOnlyList<(string Method, bool Card, Guid? AccountId, long Total)> Groups, long Legacy) RefundPlan(IReadOnlyList<FabPayment> pays)
    {
        // Deposits, reversals and refunds net per method, card and account; only groups still
        // holding money are refundable, cash listed first.
        var groups = pays.Where(p => p.Kind is "Deposit" or "Reversal" or "Refund")
            .GroupBy(p => (p.Method, p.Card, p.AccountId))
            .Select(g => (g.Key.Method,
                          g.Key.Card,
                          g.Key.AccountId,
                          Total: g.Sum(p => p.AmountMinor)))
            .Where(g => g.Total > 0).OrderBy(g => g.Method == "Cash" ? 0 : 1).ThenBy(g => g.Method, StringComparer.Ordinal)
            .ToArray();
        // Legacy receipts are counted apart and never below zero.
        var advance = Math.Max(0, pays.Where(p => p.Kind == "Legacy").Sum(p => p.AmountMinor));
        return (groups, advance);
    }

    /// <summary>Cancels an open order with a reason ; paid down payments are either kept or meant to be
    /// refunded.</summary>
    public static FabOrder Cancel(FabOrder o, CancelFabOrder r, DateTimeOffset at)
    {
        Require(o, r.ExpectedVersion);
        var reason = (r.Reason ?? "").Trim();
        if (reason.Length < 5) throw new RuleException("CANCEL_REASON",
            "Indiquez le motif de l’annulation (5 caractères au moins). / اذكر سبب الإلغاء (5 أحرف على الأقل).");
        reason = Rules.Text(reason, "Motif", 240);
        // With nothing paid the fate is "none" and any fate sent is ignored; otherwise keep or
        // refund is required.
        var fate = o.PaidMinor <= 0 ? "none"
            : r.Fate is "keep" or "refund" ? r.Fate
            : throw new RuleException("INVALID_FATE",
                "Acompte gardé ou remboursé ? / هل يحتفظ بالتسبيق أم يرد؟");
        return o with
        {
            Version = o.Version + 1, Status = "Cancelled",
            CancelledAt = at, CancelReason = reason, DepositFate = fate,
        };
    }

    /// <summary>Splits the cash received on a settlement between the rest of the order and the stamp duty
    /// on the cash paid (cash advances included). Returns <c>(paye, timbre, remis)</c> : the greatest
    /// amount p ≤ rest with p + S(p) ≤ cash, its stamp and the change. Throws <c>STAMP_DUTY_SHORT</c> when
    /// the cash does not even cover the stamp already due on the cash advances.</summary>
    public static (long Paye, long Timbre, long Remis) SettleCash(long rest, long cashReceived,
        long cashAdvances, Func<long, long>? stamp)
    {
        // Stamp is computed on the cumulative cash (advances plus this payment) and is zero when
        // no stamp function is given or nothing is paid in cash.
        long S(long p) => stamp is not null && cashAdvances + p > 0 ? stamp(cashAdvances + p) : 0;
        if (rest < 0 || cashReceived < 0 || cashAdvances < 0)
            throw new RuleException("INVALID_AMOUNT", "Montant invalide. / مبلغ غير صالح.", 422);
        // S(0) is the stamp already due on the cash advances alone; cash below it cannot settle
        // even zero of the rest.
        if (cashReceived < S(0)) throw new RuleException("STAMP_DUTY_SHORT",
            $"Droit de timbre des acomptes payés en espèces : {Money(S(0))} à payer en espèces à la livraison. / حق الطابع على التسبيقات النقدية: {MoneyAr(S(0))} يدفع نقدا عند التسليم.",
            409) { Details = new { stampDuty = S(0) } };
        // Pays the whole rest when the cash covers it and its stamp; the change is what is left
        // over.
        if (cashReceived >= checked(rest + S(rest))) return (rest, S(rest), cashReceived - rest - S(rest));
        // Otherwise it searches the greatest p with p + S(p) ≤ cash: halving the overshoot steps
        // down, then single units step back up. S is taken on the cash advances plus p, so the
        // advances' stamp is always included.
        var p = Math.Min(rest, cashReceived);
        while (p > 0 && p + S(p) > cashReceived)
            p -= Math.Max(1, (p + S(p) - cashReceived) / 2);
        while (p < rest && p + 1 + S(p + 1) <= cashReceived) p++;
        return (p, S(p), cashReceived - p - S(p));
    }

    /// <summary>The designation of the forfeit on a cancelled order, at most 160 characters.</summary>
    public static string DeditName(FabOrder o)
    {
        var name = $"Dédit sur commande annulée {o.Number} ({o.Product})";
        // Cut at 160 characters, which may cut the product name.
        return name.Length <= 160 ? name : name[..160];
    }

    /// <summary>Marks the order delivered with the sale that settles it.</summary>
    public static FabOrder Delivered(FabOrder o, Sale sale, DateTimeOffset at) => o with
    {
        Version = o.Version + 1, Status = "Delivered",
        SaleId = sale.Id, SaleNumber = sale.Number, DeliveredAt = at,
    };

    // ──────── reporting ────────

    /// <summary>The period's figures : volumes, products and customers, step times and lateness, workers,
    /// and the money when <paramref name="amounts"/> is set.</summary>
    public static FabStats Stats(DateOnly from, DateOnly to, IReadOnlyList<FabOrder> orders,
        IReadOnlyList<FabStepLog> logs, IReadOnlyList<FabPayment> payments, bool amounts,
        IReadOnlyDictionary<Guid, long>? labour = null)
    {
        // Period bounds are inclusive on both days, taken as cash days.
        bool In(DateTimeOffset? at) => at is { } a && CashDayRules.Day(a) >= from && CashDayRules.Day(a) <= to;
        var created = orders.Where(o => In(o.CreatedAt)).ToArray();
        // Groups trimmed names ignoring case and keeps the 30 most frequent.
        FabStatLine[] Lines(Func<FabOrder, string> by) => created.GroupBy(o => by(o).Trim(), StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new FabStatLine(g.Key, g.Count(), amounts ? g.Sum(o => o.PriceMinor) : 0))
            .OrderByDescending(x => x.Count).ThenBy(x => x.Key, StringComparer.CurrentCulture).Take(30).ToArray();

        // Steps : the time a step took from its start (the order's creation when it has none) to its
        // closure, and how late it closed against the promised date.
        var steps = new List<(string Key, string L, double Hours, double LateDays)>();
        // Orders carrying a LegacyId are left out of step times.
        foreach (var o in orders.Where(o => !o.LegacyId.HasValue))
            foreach (var st in o.Steps.Where(s => s.DoneAt is { } a && In(a)))
            {
                var from2 = st.StartedAt ?? o.CreatedAt;
                // This holds days, not hours, despite the name; negative spans count as zero.
                var hours = Math.Max(0, (st.DoneAt!.Value - from2).TotalDays);
                // Lateness in whole days past the promised date; a step closed on or before it
                // counts 0.
                var late = o.PromisedDate is { } pd
                    ? Math.Max(0, CashDayRules.Day(st.DoneAt!.Value).DayNumber - pd.DayNumber) : 0;
                steps.Add((st.Label, string.IsNullOrWhiteSpace(st.LabelAr) ? st.Label : st.LabelAr, hours, late));
            }
        var steplines = steps.GroupBy(x => x.Key)
            .Select(g => new FabStepStat(g.Key, g.Count(), Math.Round(g.Average(x => x.Hours), 1),
                                         Math.Round(g.Average(x => x.LateDays), 1),
                                         g.Count(x => x.LateDays > 0), g.Last().L))
            .OrderBy(x => x.Label, StringComparer.CurrentCulture).ToArray();
        var workers = logs.Where(l => l.Action == "done" && In(l.At) && !string.IsNullOrWhiteSpace(l.Worker))
            .GroupBy(l => l.Worker.Trim(), StringComparer.CurrentCultureIgnoreCase)
            .Select(g => new FabWorkerStat(g.Key, g.Count()))
            .OrderByDescending(x => x.Steps).ThenBy(x => x.Worker, StringComparer.CurrentCulture).ToArray();

        var delivered = orders.Where(o => o.Status == "Delivered" && In(o.DeliveredAt)).ToArray();
        FabMoneyStats? money = null;
        if (amounts)
        {
            // Extra labour cost from the dictionary adds to the costs stored on the order.
            long Cost(FabOrder o) => o.CostMaterialsMinor + o.CostLabourMinor
                + (labour is not null && labour.TryGetValue(o.Id, out var l) ? l : 0);
            var payin = payments.Where(p => p.Kind == "Deposit" && In(p.At)).Sum(p => p.AmountMinor);
            // Reversals and refunds are negative entries, so the sum is negated to a positive
            // payout.
            var payout = -payments.Where(p => p.Kind is "Reversal" or "Refund" && In(p.At)).Sum(p => p.AmountMinor);
            var booked = delivered.Sum(o => o.PriceMinor);
            var spent = delivered.Sum(Cost);
            // The outstanding rest covers every open order, whatever the period.
            money = new FabMoneyStats(payin, payout, orders.Where(o => o.Open).Sum(o => o.PriceMinor - o.PaidMinor),
                booked, spent, booked - spent);
        }
        return new FabStats(from, to, created.Length, delivered.Length,
            orders.Count(o => o.Status == "Cancelled" && In(o.CancelledAt)), orders.Count(o => o.Open),
            Lines(o => o.Product), Lines(o => o.CustomerName), steplines, workers, money);
    }

    // ──────── shared ────────

    private static RuleException Conflict() => new("VERSION_CONFLICT",
        "La commande a changé entre-temps. Rechargez-la. / تغيرت الطلبية في الأثناء. أعد تحميلها.", 409);

    private static string? Opt(string? v, string field, int max)
        => string.IsNullOrWhiteSpace(v) ? null : Rules.Text(v, field, max);

    /// <summary>
    /// Amounts are minor units: 123 456 shows as "1 234,56 DA" in French grouping.
    /// </summary>
    public static string Money(long m) => (m / 100m).ToString("N2", CultureInfo.GetCultureInfo("fr-FR")) + " DA";
    public static string MoneyAr(long m) => (m / 100m).ToString("N2", CultureInfo.GetCultureInfo("fr-FR")) + " دج";

    /// <summary>
    /// Only the rates 0 %, 9 % and 19 % in basis points are accepted.
    /// </summary>
    public static int Tax(int bps) =>
        bps is 0 or 900 or 1900 ? bps
        : throw new RuleException("INVALID_TAX",
            "Choisissez un taux de TVA de 0 %, 9 % ou 19 %. / اختر نسبة رسم على القيمة المضافة: 0 % أو 9 % أو 19 %.");

    /// <summary>Maps a legacy free-text payment mode to a payment method.</summary>
    public static string LegacyMethod(string mode) => mode switch { "Chèque" => "Cheque", "Virement" => "Transfer",
        "Carte" => "Transfer", _ => "Cash" };

    /// <summary>
    /// The price is at least 1 DA, so a percent deposit is never computed on zero.
    /// </summary>
    public static long Price(long v)
        => v is >= 100 and <= 10_000_000_000
            ? v : throw new RuleException("INVALID_PRICE",
               "Prix convenu : de 1 à 100 000 000 DA. / السعر المتفق عليه: من 1 إلى 100 000 000 دج.");

    public static long Cost(long v) => v is >= 0 and <= 10_000_000_000
        ? v : throw new RuleException("INVALID_COST",
            "Coût : de 0 à 100 000 000 DA. / التكلفة: من 0 إلى 100 000 000 دج.");

    /// <summary>Free labels with free values (Tour de poitrine : 92, Bracelet : 16, Couleur : Bleu). Null
    /// when there is nothing — a label with an empty value is dropped instead of refused.</summary>
    public static IReadOnlyDictionary<string, string>? Measures(IReadOnlyDictionary<string, string>? m)
    {
        // Both null and an empty map give null, so stored measures are never empty.
        if (m is null || m.Count == 0) return null;
        if (m.Count > 30) throw new RuleException("INVALID_MEASURES",
            "Mesures : 30 champs au plus. / المقاسات: 30 خانة على الأكثر.");
        // Ordinal sorting gives a stable key order; a key repeated after trimming keeps the last
        // value.
        var d = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (k, v) in m)
        {
            var key = Rules.Text(k, "Nom de la mesure", 40);
            if (string.IsNullOrWhiteSpace(v)) continue;
            d[key] = Rules.Text(v, $"Mesure « {key} »", 120);
        }
        return d.Count == 0 ? null : d;
    }

    public static readonly string[] PhotoKinds = ["modele", "croquis", "tissu"];
    private static readonly string[] PhotoTypes = ["image/jpeg", "image/png", "image/webp"];

    /// <summary>Checks a reference image for an order (v1.10.63). The content is checked against its
    /// signature, never taken on the sender's word. Open orders only, ≤ 3 per order. Returns the
    /// normalized kind, type and bytes ; the caller stores them.</summary>
    public static (string Kind, string ContentType, byte[] Data) Photo(FabOrder o, AddFabPhoto r, int count)
    {
        if (r is null || r.PhotoId == Guid.Empty) throw new RuleException("INVALID_REQUEST",
            "Photo invalide. / صورة غير صالحة.");
        if (!o.Open) throw new RuleException("FAB_CLOSED",
            $"La commande {o.Number} est {(o.Status == "Delivered" ? "livrée" : "annulée")} : on n’y ajoute plus de photo. / الطلبية {o.Number} {(o.Status == "Delivered" ? "مسلمة" : "ملغاة")}: لا تضاف إليها صور بعد الآن.", 409);
        if (count >= MaxPhotos) throw new RuleException("TOO_MANY_PHOTOS",
            "3 images au plus par commande : supprimez-en une d’abord. / 3 صور على الأكثر لكل طلبية: احذف واحدة أولا.", 409);
        if (!PhotoKinds.Contains(r.Kind)) throw new RuleException("INVALID_PHOTO_KIND",
            "Choisissez : photo du modèle, croquis ou tissu. / اختر: صورة الموديل، رسم أو قماش.");
        var kind = r.Kind;
        var type = (r.ContentType ?? "").Trim().ToLowerInvariant();
        if (!PhotoTypes.Contains(type)) throw new RuleException("INVALID_FILE",
            "Image acceptée : JPEG, PNG ou WebP. / الصور المقبولة: JPEG أو PNG أو WebP.");
        byte[] data;
        try { data = Convert.FromBase64String(r.Base64 ?? ""); }
        catch (FormatException) { throw new RuleException("INVALID_FILE", "Image illisible. / الصورة غير مقروءة."); }
        // An empty file is refused with the same code as an oversized one.
        if (data.Length == 0 || data.Length > MaxPhotoBytes) throw new RuleException("FILE_TOO_LARGE",
            "L’image doit faire moins de 1 Mo (elle est réduite avant l’envoi). / يجب أن يكون حجم الصورة أقل من 1 م.ب (تُصغّر قبل الإرسال).");
        // Content checked from its signature, not from the declared type.
        bool Magic(params byte[] s) => data.Length >= s.Length && s.Select((b, i) => data[i] == b).All(x => x);
        var ok = type switch
        {
            "image/jpeg" => Magic(0xFF, 0xD8, 0xFF),
            "image/png" => Magic(0x89, 0x50, 0x4E, 0x47),
            "image/webp" => Magic(0x52, 0x49, 0x46, 0x46) && data.Length > 12 && data[8] == 0x57 && data[9] == 0x45 && data[10] == 0x42 && data[11] == 0x50,
            _ => false,
        };
        if (!ok) throw new RuleException("INVALID_FILE",
            "Le contenu du fichier n’est pas une image de ce type. / محتوى الملف ليس صورة من هذا النوع.");
        return (kind, type, data);
    }
}
