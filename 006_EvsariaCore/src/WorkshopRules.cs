/*
 * Validates workshop routings, turns a recipe and its routing into a work order, then moves that
 * order through step start, done and reopen, completion and cancellation, and allocates stock to
 * open orders to find shortages. Every transition takes the current order and returns a copy with
 * Version plus one and one more event appended. Each transition first calls Require, which rejects
 * a stale ExpectedVersion or a closed status. Costs come from Cost: material plus labour, overhead
 * in basis points on top, and a per-unit figure over the quantity. Plan computes the planned cost
 * and Complete recomputes it from actual consumption and actual step times.
 */
namespace Evsaria.Core;

// ============================================================================
//  Atelier de fabrication : gammes, ordres de fabrication, suivi des
//  opérations, coûts de revient et besoins de matières.
// ============================================================================
public static class WorkshopRules
{
    /// <summary>
    /// Times are held in thousandths of a minute, so this cap is ten million minutes; it bounds
    /// per-unit times in Routing and actual times in Step.
    /// </summary>
    private const long MaxMinutesMilli = 10_000_000_000L; // largement plus qu’un jour de travail

    // Ouvert (Planned/InProgress) — les autres statuts sont terminés.
    public static bool Open(string? s) => s is WorkOrderStatus.Planned or WorkOrderStatus.InProgress;

    // Division au plus proche d’un entier (comme Rules.Round), en décimal exact.
    private static long Div(decimal v) => Rules.Round(v);

    // ---------------------------------------------------------------- gamme ---

    public static WorkshopRouting Routing(SaveWorkshopRouting r, int version, DateTimeOffset at)
    {
        if (r.RecipeId == Guid.Empty) throw new RuleException("INVALID_ID",
            "Recette requise. / الوصفة مطلوبة.", 422);
        // A null list becomes an empty routing, which is allowed; orders planned from it have no
        // steps and no labour.
        var raw = r.Operations ?? [];
        if (raw.Count > 30) throw new RuleException("INVALID_ROUTING",
            "Au maximum trente opérations par gamme. / ثلاثون عملية على الأكثر لكل مسار.", 422);
        // Basis points: 10_000 is 100 %, so 50_000 is the 500 % ceiling.
        if (r.OverheadBps is < 0 or > 50_000) throw new RuleException("INVALID_ROUTING",
            "Frais généraux entre 0 et 500 %. / المصاريف العامة بين 0 و500 %.", 422);
        // The index only feeds the default name "Opération i+1"; one null entry rejects the whole
        // routing.
        var ops = raw.Select((WorkshopOperation? o, int i) =>
        {
            if (o is null) throw new RuleException("INVALID_ROUTING",
                "Opération incomplète. / عملية ناقصة.", 422);
            var name = Rules.Text(o.Name, $"Opération {i + 1}", 80);
            // A blank station is stored as null instead of going through Rules.Text.
            var station = string.IsNullOrWhiteSpace(o.Station) ? null
                : Rules.Text(o.Station, "Poste de travail", 60);
            if (o.SetupMinutes is < 0 or > 10_000) throw new RuleException("INVALID_ROUTING",
                $"« {name} » : temps de réglage entre 0 et 10 000 minutes. / « {name} »: وقت الضبط بين 0 و10 000 دقيقة.", 422);
            if (o.MinutesPerUnitMilli is < 0 or > MaxMinutesMilli) throw new RuleException("INVALID_ROUTING",
                $"« {name} » : temps par unité invalide. / « {name} »: الوقت لكل وحدة غير صالح.", 422);
            if (o.HourlyRateMinor < 0) throw new RuleException("INVALID_ROUTING",
                $"« {name} » : taux horaire invalide. / « {name} »: السعر بالساعة غير صالح.", 422);
            // The return value is discarded, so this line matters only for any exception
            // Rules.Money raises.
            Rules.Money(o.HourlyRateMinor);
            return new WorkshopOperation(name, station, o.SetupMinutes, o.MinutesPerUnitMilli, o.HourlyRateMinor);
        }).ToArray();
        // Version and timestamp come from the caller; nothing here increments the version.
        return new WorkshopRouting(r.RecipeId, version, ops, r.OverheadBps, at);
    }

    // Temps planifié d’une opération pour une quantité d’ordre.
    public static long PlannedMinutesMilli(WorkshopOperation o, long qtyMilli)
        => checked(o.SetupMinutes * 1000L
            + Div((decimal)o.MinutesPerUnitMilli * qtyMilli / 1000m));

    // Main d’œuvre : minutes × taux/heure.
    public static long Labour(long minutesMilli, long hourlyRate)
        => Div((decimal)minutesMilli * hourlyRate / 60_000m);

    /// <summary>
    /// Example: material 10_000, labour 5_000, 2_000 bps gives overhead 3_000 and total 18_000; for
    /// 4_000 milli (four units) the per-unit cost is 18_000 × 1000 / 4000 = 4_500. A quantity of
    /// zero or less gives a per-unit cost of 0 instead of dividing.
    /// </summary>
    private static WorkOrderCost Cost(long material, long labour,
        int overheadBps, long qtyMilli)
    {
        var overhead = Div((decimal)(material + labour) * overheadBps / 10000m);
        // checked makes an overflowing sum throw rather than wrap.
        var total = checked(material + labour + overhead);
        return new WorkOrderCost(material, labour, overhead, total,
            qtyMilli <= 0 ? 0 : Div((decimal)total * 1000m / qtyMilli));
    }

    // Nomenclature propre de l’ordre : besoin d’une matière = qté/unité × ordre,
    // arrondi à l’unité supérieure. Fige unités, prix et noms du moment.
    public static WorkOrder Plan(PlanWorkOrder r, ProductionRecipe recipe,
        WorkshopRouting? routing, IReadOnlyDictionary<Guid, Product> products,
        string number, DateTimeOffset at, string byName)
    {
        if (r.Id == Guid.Empty || r.RecipeId != recipe.Id) throw new RuleException("INVALID_ID",
            "L’ordre et sa nomenclature doivent être identifiés. / يجب تحديد الأمر وتركيبته.", 422);
        if (recipe.Archived) throw new RuleException("RECIPE_ARCHIVED",
            "Cette nomenclature est archivée : réactivez-la pour fabriquer. / هذه التركيبة مؤرشفة: أعد تفعيلها للتصنيع.", 409);
        // A version mismatch means the client planned against a stale recipe, hence 409 rather
        // than 422.
        if (r.RecipeVersion != recipe.Version) throw new RuleException("RECIPE_CHANGED",
            "La nomenclature a changé ; rechargez-la. / تغيرت التركيبة؛ أعد تحميلها.", 409);
        Rules.Quantity(r.QuantityMilli);
        // A due date equal to today passes; only earlier dates fail.
        if (r.DueDate is { } due && due < PromotionRules.Today(at))
            throw new RuleException("INVALID_DATE",
                "La date prévue est déjà passée. / التاريخ المقرر قد فات.", 422);
        var materials = recipe.Components.Select(c =>
        {
            // The dictionary must hold every component product and the finished product (read
            // further down); a missing key throws from the indexer.
            var p = products[c.ProductId];
            // Rounded up, never to nearest: 333 milli per unit for 2_500 milli gives 832.5, stored
            // as 833.
            var planned = (long)decimal.Ceiling((decimal)c.QuantityPerUnitMilli * r.QuantityMilli / 1000m);
            // ConsumedMilli stays null until Complete fills it; the unit cost is a snapshot of the
            // product cost at planning time.
            return new WorkOrderMaterial(c.ProductId, p.Reference, p.Name, p.Unit, planned, null, p.CostMinor);
        }).ToArray();
        // Each step's Index is its position, which Step later matches on. PlannedMinutesMilli adds
        // setup minutes ×1000 to the per-unit time × quantity: setup 30, 1_500 milli per unit,
        // 2_500 milli gives 30_000 + 3_750 = 33_750.
        var steps = (routing?.Operations ?? []).Select((o, i) => new WorkOrderStep(i, o.Name, o.Station,
            PlannedMinutesMilli(o, r.QuantityMilli), o.HourlyRateMinor,
            WorkOrderStepStatus.Todo, null, null, null, null)).ToArray();
        // Without a routing there are no steps and overhead is zero.
        var overheadBps = routing?.OverheadBps ?? 0;
        // Labour is minutes-milli × hourly rate / 60_000, so 33_750 at a rate of 2_400 gives
        // 1_350.
        var cost = Cost(
            materials.Sum(m => Div((decimal)m.PlannedMilli * m.UnitCostMinor / 1000m)),
            steps.Sum(s => Labour(s.PlannedMinutesMilli, s.HourlyRateMinor)),
            overheadBps, r.QuantityMilli);
        var product = products[recipe.ProductId];
        // New orders start at version 1 with one "Ordre planifié" event; the trailing nulls are
        // filled by Complete.
        return new WorkOrder(r.Id, number, 1, WorkOrderStatus.Planned,
            recipe.Id, recipe.Version, recipe.ProductId, product.Reference, product.Name, product.Unit,
            r.QuantityMilli, r.DueDate, Opt(r.Customer, "Client ou commande", 120),
            Opt(r.Note, "Note", 500), materials, steps, overheadBps, cost, at,
            [new WorkOrderEvent(at, byName, "Ordre planifié", null)],
            null, null, null, null);
    }

    private static string? Opt(string? v, string f, int max)
        => string.IsNullOrWhiteSpace(v) ? null : Rules.Text(v, f, max);

    /// <summary>
    /// Version is checked before status, so a stale request gets VERSION_CONFLICT even if the
    /// status also changed. The message looks up the status label in Statuses, and First throws if
    /// the status is not listed.
    /// </summary>
    private static void Require(WorkOrder o, int expected, params string[] from)
    {
        if (o.Version != expected) throw new RuleException("VERSION_CONFLICT",
            "L’ordre a changé entre-temps. Rechargez-le. / تغير الأمر في الأثناء. أعد تحميله.", 409);
        if (!from.Contains(o.Status)) throw new RuleException("WORK_ORDER_STEP",
            $"Action impossible : l’ordre est « {Statuses.First(s => s.Id == o.Status).Fr} ». / إجراء غير ممكن: الأمر « {Statuses.First(s => s.Id == o.Status).Fr} ».", 409);
    }

    // Démarrer / terminer / reprendre une opération ; l’ordre passe en cours.
    public static WorkOrder Step(WorkOrder o, WorkOrderStepAction r,
        DateTimeOffset at, string byName)
    {
        Require(o, r.ExpectedVersion, WorkOrderStatus.Planned, WorkOrderStatus.InProgress);
        // Index is checked against the step count before Steps is indexed.
        if (r.Index < 0 || r.Index >= o.Steps.Count) throw new RuleException("INVALID_STEP",
            "Opération inconnue. / عملية غير معروفة.", 422);
        var s = o.Steps[r.Index];
        string label;
        WorkOrderStep updated;
        switch (r.Action)
        {
            case "start":
            {
                if (s.Status != WorkOrderStepStatus.Todo)
                    throw new RuleException("WORK_ORDER_STEP", $"« {s.Name} » est déjà commencée. / « {s.Name} » بدأت من قبل.", 409);
                // Séquentiel : si une opération encore à faire précède
                // celle-ci, elle doit être commencée d'abord.
                var notYet = o.Steps.Take(r.Index)
                    .FirstOrDefault(x => x.Status == WorkOrderStepStatus.Todo);
                if (notYet is not null)
                    throw new RuleException("WORK_ORDER_SEQUENCE",
                        $"Commencez d’abord « {notYet.Name} » : les opérations suivent la gamme. / ابدأ أولا « {notYet.Name} »: العمليات تتبع المسار.", 409);
                updated = s with { Status = WorkOrderStepStatus.Doing, StartedAt = at, By = byName };
                label = $"Début : {s.Name}"; break;
            }
            case "done":
            {
                if (s.Status != WorkOrderStepStatus.Doing)
                    throw new RuleException("WORK_ORDER_STEP", $"« {s.Name} » n’est pas en cours. / « {s.Name} » ليست قيد التنفيذ.", 409);
                var actual = r.ActualMinutesMilli ?? s.PlannedMinutesMilli; // temps réel, sinon le prévu
                // The range check also applies when the planned time is used as the fallback.
                if (actual is < 0 or > MaxMinutesMilli) throw new RuleException("INVALID_TIME",
                    "Temps passé invalide. / الوقت المستغرق غير صالح.", 422);
                updated = s with { Status = WorkOrderStepStatus.Done, ActualMinutesMilli = actual, DoneAt = at, By = byName };
                label = $"Terminé : {s.Name} ({(decimal)actual / 1000m:0.###} min)"; break;
            }
            case "reopen":
            {
                if (s.Status != WorkOrderStepStatus.Done)
                    throw new RuleException("WORK_ORDER_STEP", $"« {s.Name} » n’est pas terminée. / « {s.Name} » لم تنته.", 409);
                // Reopen clears the actual time and DoneAt but keeps StartedAt and By from the
                // earlier start.
                updated = s with { Status = WorkOrderStepStatus.Doing, ActualMinutesMilli = null, DoneAt = null };
                label = $"Reprise : {s.Name}"; break;
            }
            default: throw new RuleException("INVALID_STEP",
                "Action inconnue. / إجراء غير معروف.", 422);
        }
        // Replacement matches on the stored Index, which equals the position only because Plan
        // assigned it that way.
        var steps = o.Steps.Select(x => x.Index == r.Index ? updated : x).ToArray();
        // Any successful step action sets the order to InProgress, including the first start on a
        // Planned order.
        return o with
        {
            Version = o.Version + 1,
            Status = WorkOrderStatus.InProgress,
            Steps = steps,
            Events = [.. o.Events, new WorkOrderEvent(at, byName, label, null)],
        };
    }

    // Terminer l’ordre : quantité bonne et rebut. `Consumed` renseigne le réel
    // matière par matière ; un oubli garde le planifié.
    public static WorkOrder Complete(WorkOrder o, CompleteWorkOrder r,
        IReadOnlyDictionary<Guid, Product> products, DateTimeOffset at, string byName)
    {
        Require(o, r.ExpectedVersion, WorkOrderStatus.Planned, WorkOrderStatus.InProgress);
        // Every step must be Done before completion; an order with no steps passes at once.
        if (o.Steps.FirstOrDefault(s => s.Status != WorkOrderStepStatus.Done) is { } open)
            throw new RuleException("WORK_ORDER_OPEN_STEPS",
                $"Terminez d’abord l’opération « {open.Name} ». / أنهِ أولا العملية « {open.Name} ».", 409);
        // One of the two quantities may be zero, so an all-scrap order can be completed, but not
        // one with both at zero.
        if (r.GoodMilli < 0 || r.ScrapMilli < 0 || r.GoodMilli + r.ScrapMilli <= 0)
            throw new RuleException("INVALID_QUANTITY",
                "Indiquez la quantité bonne et le rebut. / اذكر الكمية السليمة والتالف.", 422);
        if (r.GoodMilli > 0) Rules.Quantity(r.GoodMilli);
        if (r.ScrapMilli > 0) Rules.Quantity(r.ScrapMilli);
        // Duplicate ProductId entries make ToDictionary throw.
        var given = (r.Consumed ?? []).ToDictionary(c => c.ProductId, c => c.ConsumedMilli);
        if (given.Keys.Any(k => o.Materials.All(m => m.ProductId != k)))
            throw new RuleException("INVALID_MATERIAL",
                "Une matière ne fait pas partie de l’ordre. / إحدى المواد الأولية ليست من الأمر.", 422);
        // Materials left out of Consumed keep their planned quantity. The unit cost is re-read
        // from the current product when present, otherwise the planning snapshot stays.
        var materials = o.Materials.Select(m =>
        {
            var consumed = given.TryGetValue(m.ProductId, out var c) ? c : m.PlannedMilli;
            if (consumed is < 0 or > 1_000_000_000) throw new RuleException("INVALID_QUANTITY",
                $"« {m.Reference} » : quantité consommée invalide. / « {m.Reference} »: الكمية المستهلكة غير صالحة.", 422);
            // Le coût au moment de la fabrication.
            return m with { ConsumedMilli = consumed, UnitCostMinor = products.TryGetValue(m.ProductId, out var p) ? p.CostMinor : m.UnitCostMinor };
        }).ToArray();
        // The per-unit cost divides by good quantity only, so scrap raises the cost of good units;
        // with GoodMilli 0 Cost returns 0 per unit. ActualMinutesMilli is set on all steps here,
        // since all are Done.
        var cost = Cost(
            materials.Sum(m => Div((decimal)m.ConsumedMilli!.Value * m.UnitCostMinor / 1000m)),
            o.Steps.Sum(s => Labour(s.ActualMinutesMilli ?? 0, s.HourlyRateMinor)),
            o.OverheadBps, r.GoodMilli);
        // Quantities are shown in units with up to three decimals; the scrap part is added only
        // when scrap is non-zero.
        var total = $"Ordre terminé : {(decimal)r.GoodMilli / 1000m:0.###} {o.Unit} bons"
            + (r.ScrapMilli > 0 ? $", {(decimal)r.ScrapMilli / 1000m:0.###} en rebut" : "");
        return o with
        {
            Version = o.Version + 1,
            Status = WorkOrderStatus.Done,
            Materials = materials,
            GoodMilli = r.GoodMilli,
            ScrapMilli = r.ScrapMilli,
            Actual = cost,
            DoneAt = at,
            Events = [.. o.Events, new WorkOrderEvent(at, byName, total, null)],
        };
    }

    // Annuler l’ordre (motif obligatoire).
    public static WorkOrder Cancel(WorkOrder o, CancelWorkOrder r, DateTimeOffset at, string byName)
    {
        Require(o, r.ExpectedVersion, WorkOrderStatus.Planned, WorkOrderStatus.InProgress);
        // The reason is required and stored as the event's note, cut through Rules.Text to 300.
        if (string.IsNullOrWhiteSpace(r.Reason)) throw new RuleException("NOTE_REQUIRED",
            "Indiquez pourquoi l’ordre est annulé. / اذكر سبب إلغاء الأمر.", 422);
        return o with
        {
            Version = o.Version + 1,
            Status = WorkOrderStatus.Cancelled,
            Events = [.. o.Events, new WorkOrderEvent(at, byName, "Ordre annulé", Rules.Text(r.Reason, "Motif", 300))],
        };
    }

    // ------------------------------------------------- coûts & besoins -------

    public static readonly IReadOnlyList<(string Id, string Fr)> Statuses =
    [
        (WorkOrderStatus.Planned, "Planifié"),
        (WorkOrderStatus.InProgress, "En cours"),
        (WorkOrderStatus.Done, "Terminé"),
        (WorkOrderStatus.Cancelled, "Annulé"),
    ];

    // Besoins de matières des ordres ouverts, servis par ordre d’échéance
    // (datés d’abord) dans la limite du stock : ce qui ne peut pas l’être
    // est « en rupture » *maintenant*. Clé : Id d’ordre → lignes en rupture.
    // `stock` : Id de matière → stock disponible aujourd’hui (absent = 0).
    public static IReadOnlyDictionary<Guid, IReadOnlyList<WorkOrderShortage>> Shortages(
        IReadOnlyList<WorkOrder> orders, IReadOnlyDictionary<Guid, long> stock)
    {
        // A working copy, so the caller's stock dictionary is left unchanged.
        var left = new Dictionary<Guid, long>(stock);
        var result = new Dictionary<Guid, IReadOnlyList<WorkOrderShortage>>();
        // Undated orders sort last through DateOnly.MaxValue; ties fall back to creation time.
        var open = orders.Where(x => Open(x.Status))
            .OrderBy(x => x.DueDate ?? DateOnly.MaxValue).ThenBy(x => x.CreatedAt);
        foreach (var order in open)
        {
            var gaps = new List<WorkOrderShortage>();
            foreach (var m in order.Materials)
            {
                // A material missing from stock counts as zero.
                var have = left.GetValueOrDefault(m.ProductId);
                // Available is clamped at zero because earlier orders can drive the balance
                // negative.
                if (have < m.PlannedMilli)
                    gaps.Add(new WorkOrderShortage(m.ProductId, m.Reference, m.Name, m.Unit,
                        m.PlannedMilli, Math.Max(0, have)));
                // The full planned quantity is deducted even when short. Stock 10_000, orders A
                // and B each needing 6_000: A is served and leaves 4_000; B is short with 4_000
                // available and leaves −2_000; any later order sees 0.
                left[m.ProductId] = have - m.PlannedMilli; // réservé à cet ordre (dans la limite)
            }
            // Orders with no gap get no key, so a missing key means fully covered.
            if (gaps.Count > 0) result[order.Id] = gaps;
        }
        return result;
    }
}
