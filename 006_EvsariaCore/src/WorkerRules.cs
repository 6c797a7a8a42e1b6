namespace Evsaria.Core;

/// <summary>Ouvrières de l’atelier : paiement à la pièce et à la tâche (hors paie). Travaux comptés
/// sur des tarifs, avances déduites au règlement suivant, règlements par période (PaidThrough) avec
/// report des avances en trop (CarryMinor ≤ 0). Montants en unités mineures ; aucune E/S.</summary>
public static partial class WorkerRules
{
    /// <summary>Rythmes de règlement d’une ouvrière.</summary>
    public static readonly string[] Rhythms = ["Daily", "Weekly", "Monthly", "Free"];

    /// <summary>Types de tarif : à la pièce, à la tâche (une tâche peut porter la clé d’une étape de fabrication).</summary>
    public static readonly string[] Kinds = ["piece", "task"];

    // ──────── registre et tarifs ────────

    /// <summary>Crée (aucune fiche) ou modifie une ouvrière à la version attendue.</summary>
    public static FabWorker Save(SaveFabWorker r, FabWorker? old, DateTimeOffset at, Guid by)
    {
        var name = Rules.Text(r.Name, "Nom", 80);
        var phone = Opt(r.Phone, "Téléphone", 30) ?? "";
        if (!Rhythms.Contains(r.Rhythm)) throw new RuleException("INVALID_RHYTHM",
            "Rythme de règlement : jour, semaine, mois ou libre. / وتيرة التسديد: يوم أو أسبوع أو شهر أو حر.", 422);
        var note = Opt(r.Note, "Note", 240);
        if (old is null)
        {
            if (r.ExpectedVersion != 0) throw NotFound();
            return new FabWorker(r.Id == Guid.Empty ? Guid.NewGuid() : r.Id, 1, name, phone, r.Rhythm, r.Active, at, by, note);
        }
        if (r.ExpectedVersion != old.Version) throw Conflict();
        return old with { Version = old.Version + 1, Name = name, Phone = phone, Rhythm = r.Rhythm, Active = r.Active, Note = note, UpdatedAt = at };
    }

    /// <summary>Crée ou modifie un tarif ; le type ne change pas, une clé est unique par type et produit parmi les tarifs actifs.</summary>
    public static FabWorkerRate SaveRate(SaveFabWorkerRate r, FabWorkerRate? stored, IReadOnlyList<FabWorkerRate> rates,
        DateTimeOffset at, Guid by)
    {
        if (!Kinds.Contains(r.Kind)) throw new RuleException("INVALID_KIND",
            "Type de tarif : à la pièce ou à la tâche. / نوع التعريفة: بالقطعة أو بالمهمة.", 422);
        var label = Rules.Text(r.Label, "Libellé", 80);
        var labelAr = Opt(r.LabelAr, "Libellé arabe", 80) ?? label;
        var key = string.IsNullOrWhiteSpace(r.Key) ? FabricationRules.Slug(label) : Rules.Text(r.Key, "Clé", 40);
        var product = Opt(r.Product, "Produit", 120);
        Rules.Money(r.AmountMinor);
        if (r.AmountMinor == 0) throw new RuleException("INVALID_AMOUNT", "Montant du tarif : plus de 0 DA. / مبلغ التعريفة: أكثر من 0 دج.", 422);
        if (stored is null ? r.ExpectedVersion != 0 : r.ExpectedVersion != stored.Version) throw Conflict();
        if (stored is not null && stored.Kind != r.Kind) throw new RuleException("RATE_KIND",
            "Le type d’un tarif ne change pas : créez-en un autre. / نوع التعريفة لا يتغير: أنشئ تعريفة أخرى.", 409);
        var id = stored?.Id ?? (r.Id == Guid.Empty ? Guid.NewGuid() : r.Id);
        if (r.Active && rates.Any(x => x.Id != id && x.Active && x.Kind == r.Kind && x.Key == key
                && string.Equals(x.Product ?? "", product ?? "", StringComparison.OrdinalIgnoreCase)))
            throw new RuleException("RATE_DUPLICATE", "Un tarif actif porte déjà cette clé. / توجد تعريفة نشطة بهذا المفتاح.", 409);
        return new FabWorkerRate(id, (stored?.Version ?? 0) + 1, r.Kind, key, label, labelAr, r.AmountMinor, r.Active, at, by, product);
    }

    public static void RequireActive(FabWorker w)
    {
        if (!w.Active) throw new RuleException("WORKER_INACTIVE",
            $"L’ouvrière {w.Name} est désactivée. / العاملة {w.Name} معطلة.", 409);
    }

    // ──────── travaux ────────

    /// <summary>Un travail saisi : ouvrière active, tarif actif, jour ni futur ni déjà réglé ; montant = tarif × quantité.</summary>
    public static FabWorkerJob Manual(CountFabWorkerJob r, FabWorker w, FabWorkerRate rate, FabOrder? order,
        DateOnly today, DateTimeOffset at, Guid by, string byName)
    {
        RequireActive(w);
        if (!rate.Active) throw new RuleException("RATE_INACTIVE", "Ce tarif est désactivé. / هذه التعريفة معطلة.", 409);
        if (r.Quantity is < 1 or > 100_000) throw new RuleException("INVALID_QUANTITY",
            "Quantité : de 1 à 100 000. / الكمية: من 1 إلى 100000.", 422);
        var day = r.Day ?? today;
        if (day > today) throw new RuleException("INVALID_DATE", "Date dans le futur. / التاريخ في المستقبل.", 422);
        RequireOpenDay(w, day);
        if (order is { Status: "Cancelled" }) throw new RuleException("FAB_CANCELLED",
            $"La commande {order.Number} est annulée. / الطلبية {order.Number} ملغاة.", 409);
        return new FabWorkerJob(r.Id == Guid.Empty ? Guid.NewGuid() : r.Id, 1, w.Id, w.Name, day, at, rate.Kind, "manual",
            rate.Key, rate.Label, rate.LabelAr, r.Quantity, rate.AmountMinor, checked(rate.AmountMinor * r.Quantity), by, byName,
            rate.Id, order?.Id, order?.Number, order?.Product ?? rate.Product, Note: Opt(r.Note, "Note", 240));
    }

    /// <summary>Annule un travail non réglé ; sans droit de gérant, seulement ses propres travaux du jour.</summary>
    public static FabWorkerJob Cancel(FabWorkerJob job, FabWorker w, int expected, string reason, bool manager,
        Guid userId, string byName, DateTimeOffset at, DateOnly today, FabOrder? order)
    {
        if (job.Version != expected) throw Conflict();
        if (job.Cancelled) throw new RuleException("ALREADY_CANCELLED", "Ce travail est déjà annulé. / هذا العمل ملغى مسبقا.", 409);
        if (w.PaidThrough is { } pt && job.Day <= pt) throw new RuleException("WORKER_SETTLED",
            "Ce travail est déjà réglé : annulez d’abord le règlement. / هذا العمل مسدد: ألغ التسديد أولا.", 409);
        if (!manager && (job.By != userId || job.Day != today)) throw new RuleException("FORBIDDEN",
            "Vous n’annulez que vos propres travaux du jour. / تلغي فقط أعمالك لهذا اليوم.", 403);
        if (order is { Status: "Delivered" }) throw new RuleException("FAB_DELIVERED",
            $"La commande {order.Number} est livrée : sa main-d’œuvre est facturée. / الطلبية {order.Number} مسلمة: يدها العاملة مفوترة.", 409);
        return job with { Version = job.Version + 1, CancelledAt = at, CancelReason = Reason(reason), CancelledByName = byName };
    }

    /// <summary>Le tarif à la tâche d’une étape de fabrication : celui du produit d’abord, sinon le général.</summary>
    public static FabWorkerRate? TaskRate(IReadOnlyList<FabWorkerRate> rates, string stepKey, string product) =>
        rates.Where(r => r.Active && r.Kind == "task" && r.Key == stepKey
                && (string.IsNullOrWhiteSpace(r.Product) || string.Equals(r.Product.Trim(), product?.Trim(), StringComparison.OrdinalIgnoreCase)))
            .OrderBy(r => string.IsNullOrWhiteSpace(r.Product) ? 1 : 0).FirstOrDefault();

    /// <summary>Le travail compté par une étape faite : une tâche au tarif de l’étape, liée à la commande et à son journal.</summary>
    public static FabWorkerJob FromStep(FabWorker w, FabWorkerRate rate, FabOrder order, FabStepLog log, DateOnly day,
        DateTimeOffset at, Guid by, string byName) =>
        new(Guid.NewGuid(), 1, w.Id, w.Name, day, at, rate.Kind, "step", rate.Key, rate.Label, rate.LabelAr, 1,
            rate.AmountMinor, rate.AmountMinor, by, byName, rate.Id, order.Id, order.Number, order.Product, log.StepKey, log.Id);

    /// <summary>Retour d’étape : les travaux de l’étape non réglés sont annulés (version déjà montée) ; un travail réglé reste.</summary>
    public static IEnumerable<FabWorkerJob> CancelForBack(IReadOnlyList<FabWorkerJob> jobs, IReadOnlyDictionary<Guid, FabWorker> workers,
        Guid orderId, string stepKey, string note, DateTimeOffset at, string byName) =>
        jobs.Where(j => j.OrderId == orderId && j.StepKey == stepKey && !j.Cancelled
                && workers.TryGetValue(j.WorkerId, out var w) && (w.PaidThrough is not { } pt || j.Day > pt))
            .Select(j => j with { Version = j.Version + 1, CancelledAt = at, CancelledByName = byName,
                CancelReason = string.IsNullOrWhiteSpace(note) ? "Retour d’étape" : Clip("Retour d’étape : " + note.Trim(), 240) })
            .ToArray();

    /// <summary>Main-d’œuvre d’une commande : ses travaux non annulés.</summary>
    public static long Labour(IReadOnlyList<FabWorkerJob> jobs, Guid orderId) =>
        jobs.Where(j => j.OrderId == orderId && !j.Cancelled).Sum(j => j.AmountMinor);

    /// <summary>Lignes d’un reçu : travaux non annulés regroupés par type.</summary>
    public static IReadOnlyList<FabWorkerLine> Lines(IEnumerable<FabWorkerJob> jobs) =>
        jobs.Where(j => !j.Cancelled).GroupBy(j => (j.Kind, j.Label, j.LabelAr))
            .Select(g => new FabWorkerLine(g.Key.Label, g.Key.LabelAr, g.Key.Kind, g.Sum(j => j.Quantity), g.Sum(j => j.AmountMinor)))
            .OrderBy(l => l.Label, StringComparer.CurrentCulture).ToArray();

    // ──────── avances ────────

    public static string Method(string m) => m switch
    {
        "Cash" or "Cheque" or "Transfer" or "Card" => m,
        _ => throw new RuleException("INVALID_PAYMENT_METHOD",
            "Choisissez espèces, chèque, virement ou carte. / اختر نقدا أو صكا أو تحويلا أو بطاقة."),
    };

    /// <summary>Une avance : ouvrière active, montant positif, jour non réglé.</summary>
    public static FabWorkerPayment Advance(FabWorker w, FabWorkerAdvance r, string number, Guid? accountId, DateOnly day,
        DateTimeOffset at, Guid by, string byName)
    {
        RequireActive(w);
        Rules.Money(r.AmountMinor);
        if (r.AmountMinor == 0) throw new RuleException("INVALID_AMOUNT", "Montant de l’avance : plus de 0 DA. / مبلغ التسبيق: أكثر من 0 دج.", 422);
        RequireOpenDay(w, day);
        return new FabWorkerPayment(Guid.NewGuid(), w.Id, number, at, day, "Advance", r.AmountMinor, Method(r.Method), accountId,
            null, by, byName, Opt(r.Note, "Note", 240));
    }

    /// <summary>Contre-passation d’une avance non encore déduite : mouvement opposé, même mode et compte.</summary>
    public static FabWorkerPayment Reverse(FabWorker w, FabWorkerPayment advance, IReadOnlyList<FabWorkerPayment> all, string reason,
        string number, DateOnly today, DateTimeOffset at, Guid by, string byName)
    {
        if (advance.WorkerId != w.Id || advance.Kind != "Advance") throw new RuleException("WORKER_REVERSAL",
            "Seule une avance peut être contre-passée. / لا يمكن القيد العكسي إلا لتسبيق.", 409);
        if (all.Any(p => p.ReversalOf == advance.Id)) throw new RuleException("ALREADY_REVERSED",
            "Cette avance est déjà contre-passée. / لهذا التسبيق قيد عكسي مسبقا.", 409);
        if (w.PaidThrough is { } pt && advance.Day <= pt) throw new RuleException("WORKER_SETTLED",
            "Cette avance est déjà déduite d’un règlement : annulez d’abord le règlement. / هذا التسبيق مخصوم في تسديد: ألغ التسديد أولا.", 409);
        return new FabWorkerPayment(Guid.NewGuid(), w.Id, number, at, today, "Reversal", -advance.AmountMinor, advance.Method,
            advance.AccountId, advance.Id, by, byName, Reason(reason));
    }

    // ──────── règlements ────────

    /// <summary>Relevé jusqu’à <paramref name="to"/> : travaux non annulés et avances (contre-passations comprises) après
    /// PaidThrough, report d’entrée ; reste = travaux − avances + report ; payé = reste positif, le reste négatif est reporté.</summary>
    public static FabWorkerStatement Statement(FabWorker w, DateOnly to, IReadOnlyList<FabWorkerJob> jobs,
        IReadOnlyList<FabWorkerPayment> pays, DateOnly today)
    {
        bool In(DateOnly d) => (w.PaidThrough is not { } pt || d > pt) && d <= to;
        var js = jobs.Where(j => j.WorkerId == w.Id && !j.Cancelled && In(j.Day)).OrderBy(j => j.Day).ThenBy(j => j.At).ToArray();
        var adv = pays.Where(p => p.WorkerId == w.Id && (p.Kind is "Advance" or "Reversal") && In(p.Day))
            .OrderBy(p => p.Day).ThenBy(p => p.At).ToArray();
        long earned = checked(js.Sum(j => j.AmountMinor)), advanced = checked(adv.Sum(p => p.AmountMinor));
        long rest = checked(earned - advanced + w.CarryMinor), pay = Math.Max(0, rest);
        var from = w.PaidThrough?.AddDays(1)
            ?? js.Select(j => j.Day).Concat(adv.Select(p => p.Day)).DefaultIfEmpty(to < today ? to : today).Min();
        return new FabWorkerStatement(w.Id, w.Name, w.Rhythm, w.Version, from, to, js, adv, Lines(js),
            earned, advanced, w.CarryMinor, rest, pay, rest - pay, w.PaidThrough);
    }

    /// <summary>Ce qui reste dû à l’ouvrière sur tout ce qui n’est pas réglé.</summary>
    public static long Open(FabWorker w, IReadOnlyList<FabWorkerJob> jobs, IReadOnlyList<FabWorkerPayment> pays) =>
        Statement(w, DateOnly.MaxValue, jobs, pays, DateOnly.MaxValue).RestMinor;

    /// <summary>La prochaine période à régler : du lendemain de PaidThrough (ou du début du compte) à la fin du rythme.</summary>
    public static (DateOnly from, DateOnly to) Period(FabWorker w, DateOnly? startedAt, DateOnly today)
    {
        var from = w.PaidThrough?.AddDays(1) ?? startedAt ?? today;
        var to = w.Rhythm switch
        {
            "Daily" => from,
            "Weekly" => from.AddDays(6),
            "Monthly" => new DateOnly(from.Year, from.Month, DateTime.DaysInMonth(from.Year, from.Month)),
            _ => from > today ? from : today,
        };
        return (from, to);
    }

    /// <summary>Repousse la fin d’un relevé jusqu’aux contre-passations des avances qu’il contient.</summary>
    public static DateOnly CoverReversals(FabWorker w, DateOnly to, IReadOnlyList<FabWorkerPayment> pays)
    {
        var inside = pays.Where(p => p.WorkerId == w.Id && p.Kind == "Advance" && p.Day <= to).Select(p => p.Id).ToHashSet();
        return pays.Where(p => p.Kind == "Reversal" && p.ReversalOf is { } o && inside.Contains(o) && p.Day > to)
            .Select(p => p.Day).Append(to).Max();
    }

    /// <summary>Règle le relevé : montant et reste attendus par l’écran, période close jusqu’à To, report du reste négatif.</summary>
    public static (FabWorker Worker, FabWorkerPayment Payment) Settle(FabWorker w, SettleFabWorker r, FabWorkerStatement st,
        string number, Guid? accountId, DateTimeOffset at, DateOnly today, Guid by, string byName)
    {
        if (r.ExpectedVersion != w.Version) throw Conflict();
        if (r.To > today) throw new RuleException("INVALID_PERIOD",
            "Un règlement ne dépasse pas aujourd’hui. / لا يتجاوز التسديد اليوم.", 422);
        if (w.PaidThrough is { } pt && r.To <= pt) throw new RuleException("ALREADY_SETTLED",
            $"Déjà réglé jusqu’au {pt:dd/MM/yyyy}. / مسدد حتى {pt:dd/MM/yyyy}.", 409);
        if (st.Jobs.Count == 0 && st.Advances.Count == 0) throw new RuleException("NOTHING_TO_SETTLE",
            "Rien à régler sur cette période. / لا شيء للتسديد في هذه الفترة.", 409);
        if (r.ExpectedAmountMinor != st.PayMinor || (r.ExpectedRestMinor is { } rest && rest != st.RestMinor))
            throw new RuleException("AMOUNT_CHANGED",
                $"Le montant à payer est maintenant {FabricationRules.Money(st.PayMinor)} : rechargez. / المبلغ المستحق الآن {FabricationRules.MoneyAr(st.PayMinor)}: أعد التحميل.", 409)
                { Details = new { pay = st.PayMinor, rest = st.RestMinor } };
        var paid = st.PayMinor > 0;
        var payment = new FabWorkerPayment(Guid.NewGuid(), w.Id, number, at, today, "Settlement", st.PayMinor,
            paid ? Method(r.Method) : "Cash", paid ? accountId : null, null, by, byName, From: st.From, To: st.To);
        return (w with { Version = w.Version + 1, PaidThrough = st.To, CarryMinor = st.CarryOutMinor, UpdatedAt = at }, payment);
    }

    /// <summary>Annule le dernier règlement vivant : mouvement opposé, période rouverte, report d’avant rétabli.</summary>
    public static (FabWorker Worker, FabWorkerPayment Payment) Unsettle(FabWorker w, CancelFabWorkerSettlement r,
        FabWorkerPayment original, IReadOnlyList<FabWorkerPayment> all, string number, DateOnly today, DateTimeOffset at,
        Guid by, string byName)
    {
        if (r.ExpectedVersion != w.Version) throw Conflict();
        if (original.Kind != "Settlement" || original.WorkerId != w.Id) throw new RuleException("WORKER_SETTLEMENT",
            "Seul un règlement peut être annulé. / لا يمكن إلغاء إلا تسديد.", 409);
        if (all.Any(p => p.ReversalOf == original.Id)) throw new RuleException("ALREADY_CANCELLED",
            "Ce règlement est déjà annulé. / هذا التسديد ملغى مسبقا.", 409);
        var live = LiveSettlements(w.Id, all).Where(p => p.Id != original.Id).ToArray();
        if (live.Any(p => p.To > original.To)) throw new RuleException("WORKER_SETTLEMENT_LATER",
            "Annulez d’abord le règlement le plus récent. / ألغ أولا أحدث تسديد.", 409);
        var prior = live.Where(p => p.To < original.To).MaxBy(p => p.To);
        // The report an earlier settlement left is 0 when it paid something (a paid rest is never
        // negative); a report carried by a 0 DA settlement is not kept on any payment.
        if (prior is { AmountMinor: 0 }) throw new RuleException("WORKER_CARRY",
            "Le règlement précédent a reporté un reste : ce règlement ne peut plus être annulé. / التسديد السابق رحل باقيا: لا يمكن إلغاء هذا التسديد.", 409);
        var reversal = new FabWorkerPayment(Guid.NewGuid(), w.Id, number, at, today, "SettlementCancel", -original.AmountMinor,
            original.Method, original.AccountId, original.Id, by, byName, Reason(reason: r.Reason), From: original.From, To: original.To);
        return (w with { Version = w.Version + 1, PaidThrough = prior?.To, CarryMinor = 0, UpdatedAt = at }, reversal);
    }

    /// <summary>Les règlements de l’ouvrière qu’aucune annulation ne vise.</summary>
    public static IEnumerable<FabWorkerPayment> LiveSettlements(Guid workerId, IReadOnlyList<FabWorkerPayment> all) =>
        all.Where(p => p.WorkerId == workerId && p.Kind == "Settlement"
            && !all.Any(x => x.Kind == "SettlementCancel" && x.ReversalOf == p.Id));

    /// <summary>Le dernier jour déjà réglé avant un règlement : la veille du début de sa période, quand elle est connue.</summary>
    public static (bool known, DateOnly? prior) PaidBefore(FabWorkerPayment p, IReadOnlyList<FabWorkerPayment> all) =>
        p.From is { } from ? (true, from.AddDays(-1)) : (false, null);

    // ──────── bilan ────────

    /// <summary>Bilan d’une période : par ouvrière, travaux non annulés et argent versé (avances, règlements, moins
    /// contre-passations et annulations) ; les ouvrières inactives sans mouvement sont omises.</summary>
    public static FabWorkersStats Stats(DateOnly from, DateOnly to, IReadOnlyList<FabWorker> workers,
        IReadOnlyList<FabWorkerJob> jobs, IReadOnlyList<FabWorkerPayment> pays)
    {
        bool In(DateOnly d) => d >= from && d <= to;
        var rows = workers.Select(w =>
        {
            var js = jobs.Where(j => j.WorkerId == w.Id && !j.Cancelled && In(j.Day)).ToArray();
            return new FabWorkerStatsRow(w.Id, w.Name, w.Active, js.Length, js.Sum(j => j.AmountMinor),
                pays.Where(p => p.WorkerId == w.Id && In(p.Day)).Sum(p => p.AmountMinor));
        }).Where(r => r.Active || r.Jobs > 0 || r.PaidMinor != 0).ToArray();
        return new FabWorkersStats(from, to, rows, rows.Sum(r => r.EarnedMinor), rows.Sum(r => r.PaidMinor));
    }

    // ──────── shared ────────

    private static void RequireOpenDay(FabWorker w, DateOnly day)
    {
        if (w.PaidThrough is { } pt && day <= pt) throw new RuleException("WORKER_SETTLED",
            $"La paie de {w.Name} est réglée jusqu’au {pt:dd/MM/yyyy}. / أجر {w.Name} مسدد حتى {pt:dd/MM/yyyy}.", 409);
    }

    private static string Reason(string reason)
    {
        var note = (reason ?? "").Trim();
        if (note.Length < 5) throw new RuleException("NOTE_REQUIRED",
            "Indiquez le motif (5 caractères au moins). / اذكر السبب (5 أحرف على الأقل).");
        return Rules.Text(note, "Motif", 240);
    }

    private static string Clip(string s, int max) => s.Length > max ? s[..max] : s;

    private static string? Opt(string? v, string field, int max) => string.IsNullOrWhiteSpace(v) ? null : Rules.Text(v, field, max);

    private static RuleException Conflict() => new("VERSION_CONFLICT",
        "La fiche a changé entre-temps. Rechargez. / تغيرت البطاقة في الأثناء. أعد التحميل.", 409);

    private static RuleException NotFound() => new("WORKER_NOT_FOUND", "Ouvrière introuvable. / العاملة غير موجودة.", 404);
}
