/*
 * Applies container-tracking rules to stock. It validates container entries, rejects superseded
 * movement rows, and builds one conflict error per rule, each with a code, a bilingual message and
 * status 409. Plan splits a requested quantity across a product's non-empty containers, starting
 * with an optional preferred container whose version must still match. The records at the end
 * carry stock-issue history pages, reversal requests and context, and lot or serial choices.
 */
namespace Evsaria.Core;

public static class ContainerRules
{
    public static readonly string[] Kinds = ["Pot", "Roll", "Sack", "Bar", "Other"];

    /// <summary>
    /// Only Sale and CustomerDelivery movements count. An explicit AllocationMilli wins. Otherwise
    /// the amount is the drop from BeforeMilli to AfterMilli, floored at zero: before 5000 and
    /// after 3500 gives 1500, and after 6000 gives 0. Every other kind gives 0.
    /// </summary>
    public static long Allocated(ContainerMovement x) => x.Kind == "Sale" || x.Kind == "CustomerDelivery" ? x.AllocationMilli ?? Math.Max(0, x.BeforeMilli - x.AfterMilli) : 0;

    /// <summary>
    /// One CorrectionSuperseded row is enough to reject the whole set. An empty list passes.
    /// </summary>
    public static void Active(IReadOnlyList<ContainerMovement> rows)
    {
        if (rows.Any(x => x.Kind == "CorrectionSuperseded")) throw new RuleException("CONTAINER_SOURCE_REPLACED",
            "Ce document a été remplacé. Ouvrez sa version active pour modifier ou annuler ses contenants. / استبدلت هذه الوثيقة. افتح نسختها السارية لتعديل أو إلغاء أوعيتها.",
            409);
    }

    public static RuleException CorrectionQuantity() => new("CONTAINER_CORRECTION_QUANTITY",
        "Conservez la quantité livrée de chaque article suivi par contenant dans chaque BL. Les prix, dates et références peuvent être corrigés. Une modification de quantité demande encore une répartition explicite des contenants ; aucun changement n’a été enregistré. / احتفظ بالكمية المسلمة لكل مادة متتبعة بالأوعية في كل وصل. يمكن تصحيح الأسعار والتواريخ والمراجع. تغيير الكمية يتطلب توزيعا صريحا للأوعية؛ لم يسجل أي تغيير.",
        409);

    public static RuleException CorrectionOrigin() => new("CONTAINER_CORRECTION_ORIGIN",
        "L’affectation d’origine des contenants est incomplète ou a déjà été restituée. Aucun changement n’a été enregistré. / تخصيص الأوعية الأصلي غير كامل أو سبق إرجاعه. لم يسجل أي تغيير.",
        409);

    public static void Entry(ContainerEntry item)
    {
        // The checks run in order: null, empty Id or unknown Kind, then the label (at most 60),
        // capacity, and remaining. A remaining quantity equal to capacity is allowed; one above it
        // is rejected.
        if (item is null || item.Id == Guid.Empty || !Kinds.Contains(item.Kind)) throw Invalid();
        Rules.Text(item.Label, "Repère du contenant", 60);
        Rules.Quantity(item.CapacityMilli);
        StockRules.Count(item.RemainingMilli);
        if (item.RemainingMilli > item.CapacityMilli) throw Invalid();
    }

    public static RuleException Invalid() => new("CONTAINER_INVALID",
        "Vérifiez le repère, la capacité et la quantité restante du contenant. / تحقّق من مرجع الوعاء وسعته والكمية المتبقية.",
        409);

    public static RuleException Changed() => new("CONTAINER_CHANGED",
        "Le stock ou un contenant a changé. Rechargez avant de confirmer. / تغير المخزون أو أحد الأوعية. أعد التحميل قبل التأكيد.",
        409);

    public static RuleException Incompatible() => new("CONTAINER_TRACKING_CONFLICT",
        "Ce suivi de contenants ne se combine pas encore avec les lots ou les numéros de série. / تتبع الأوعية لا يدمج حاليا مع الحصص أو الأرقام التسلسلية.",
        409);

    public static RuleException Depot() => new("CONTAINER_DEPOT",
        "Les contenants sont suivis dans le dépôt principal. Leur transfert entre dépôts n’est pas encore disponible. / تتبع الأوعية في المستودع الرئيسي. تحويلها بين المستودعات غير متاح حاليا.",
        409);

    public static RuleException CountRequired() => new("CONTAINER_COUNT_REQUIRED",
        "Corrigez le reste du contenant concerné dans « Contenants entamés ». Un ajustement global ne peut pas le choisir à votre place. / صحّح باقي الوعاء المعني في « الأوعية المفتوحة ». لا يمكن للتسوية العامة اختياره بدلا منك.",
        409);

    public static RuleException PreferenceInvalid() => new("CONTAINER_PREFERENCE_INVALID",
        "Choisissez un contenant non vide de cet article et une livraison physique. Les corrections conservent les contenants d’origine. / اختر وعاء غير فارغ لهذه المادة وتسليما فعليا. التصحيحات تحتفظ بالأوعية الأصلية.",
        409);

    public static ContainerPlan Plan(Product product, IReadOnlyList<StockContainer> all, long quantity, ContainerPreference? preference = null)
    {
        Rules.Quantity(quantity);
        long remaining = quantity;
        var takes = new List<ContainerTake>();
        if (preference is not null)
        {
            // A malformed preference gives PreferenceInvalid. A preference that no longer matches
            // the shown containers gives Changed: the container is absent, belongs to another
            // product, is empty, or has a newer Version. SingleOrDefault throws if two containers
            // share the Id.
            if (preference.ProductId != product.Id || preference.ContainerId == Guid.Empty || preference.ExpectedVersion < 1) throw PreferenceInvalid();
            var selected = all.SingleOrDefault(x => x.Id == preference.ContainerId);
            if (selected is null || selected.ProductId != product.Id || selected.RemainingMilli <= 0 || selected.Version != preference.ExpectedVersion) throw Changed();
        }
        // Empty containers are skipped. The preferred container comes first, then opened ones,
        // then the smallest remainder, the oldest, and the label ignoring case. Id is the last
        // tie-break, so the same input always yields the same plan.
        foreach (var item in all.Where(x => x.RemainingMilli > 0)
            .OrderBy(x => x.Id == preference?.ContainerId ? 0 : 1)
            .ThenBy(x => x.Opened ? 0 : 1)
            .ThenBy(x => x.RemainingMilli)
            .ThenBy(x => x.CreatedAt)
            .ThenBy(x => x.Label, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Id))
        {
            if (remaining == 0) break;
            // Each container is drained greedily. For quantity 3000 with an opened 1000 and an
            // unopened 5000, the plan takes 1000, then 2000, leaving 3000 in the second. The last
            // flag is set because that unopened container is only partly used.
            long deduct = Math.Min(remaining, item.RemainingMilli);
            takes.Add(new(item.Id, item.Label, item.Kind, item.RemainingMilli, deduct, item.RemainingMilli - deduct, !item.Opened && deduct < item.RemainingMilli));
            remaining -= deduct;
        }
        // With no containers at all, tracking is reported as off and the shortage as 0. Otherwise
        // any quantity that no container covers is returned as the shortage.
        return new(product.Id, product.Name, product.Unit, all.Count > 0, quantity, takes, all.Count == 0 ? 0 : remaining, preference?.ContainerId);
    }
}
public sealed record StockIssueHistory(IReadOnlyList<StockDocument> Items, long Total, int Offset, int Limit);
public sealed record ReverseStockIssue(Guid Id, string? Reason);

public sealed record StockIssueReversalContext(
    StockDocument Document, Guid ProductId, string Reference, string Name, string Unit,
    string WarehouseName, long CurrentMilli, long AfterMilli);

/// <summary>
/// Id and Version are nullable here, while a serial choice always needs its Id and ExpectedVersion.
/// </summary>
public sealed record StockIssueLotChoice(Guid? Id, int? Version, long ExpectedAvailableMilli, long QuantityMilli);
public sealed record StockIssueSerialChoice(Guid Id, int ExpectedVersion);
