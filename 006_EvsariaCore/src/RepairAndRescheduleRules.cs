/*
 * Repair orders move through a status workflow as immutable records, each change returning a new
 * copy built with `with`. Receive creates version 1 with a single "Received" event. Most later
 * transitions go through Require, which checks the caller's expected version and the allowed
 * source statuses, and then through Next, which raises Version by one and appends an event. A
 * warranty return must point to a delivered order whose WarrantyUntil has not passed; it gets a
 * zero estimate and is approved automatically at diagnosis. RescheduleRules.Revise checks a
 * schedule revision against the previous one, then builds a new plan with the next version number.
 */
namespace Evsaria.Core;

public static class RepairRules
{
    /// <summary>
    /// Key is the stored status value and Label is its display text; Label and Require's error
    /// message both look up this table.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Label)> Statuses =
    [
        ("Received", "Reçu"), ("Diagnosed", "Diagnostiqué"), ("Approved", "Accepté"),
        ("InRepair", "En réparation"), ("Ready", "Prêt"), ("Refused", "Refusé"),
        ("Delivered", "Restitué"), ("Abandoned", "Abandonné")
    ];

    /// <summary>
    /// For an unknown key, FirstOrDefault returns the default tuple, whose Label is null, so the
    /// raw value is shown, e.g. "Foo" yields "Foo".
    /// </summary>
    public static string Label(string status) => Statuses.FirstOrDefault(s => s.Key == status).Label ?? status;
    /// <summary>
    /// True for any value other than the two terminal statuses, including unknown strings;
    /// Abandon's allowed source list is the same set of non-terminal statuses.
    /// </summary>
    public static bool Open(string status) => status is not ("Delivered" or "Abandoned");
    /// <summary>
    /// Blank or whitespace-only optional fields become null without being validated; any other
    /// value is length-checked by Rules.Text.
    /// </summary>
    private static string? Opt(string? v, string field, int max) =>
        string.IsNullOrWhiteSpace(v) ? null : Rules.Text(v, field, max);

    /// <summary>
    /// Builds a new order at version 1. warrantyOf, when given, turns it into a warranty return
    /// linked to that earlier order's Id and Number.
    /// </summary>
    public static RepairOrder Receive(ReceiveRepair r, string number, DateTimeOffset at, Guid by, string byName,
        string? customerName, RepairOrder? warrantyOf)
    {
        if (r.Id == Guid.Empty)
            throw new RuleException("INVALID_ID", "Dossier invalide. / ملف غير صالح.", 422);
        var device = Rules.Text(r.Device, "Appareil", 120);
        var problem = Rules.Text(r.Problem, "Panne déclarée", 1000);
        // A promised date one day before at's UTC date is still accepted; if at falls on day D in
        // UTC, D-1 passes and D-2 throws.
        if (r.PromisedDate is { } p && p < DateOnly.FromDateTime(at.UtcDateTime).AddDays(-1))
            throw new RuleException("INVALID_DATE", "La date promise est déjà passée. / التاريخ الموعود قد فات.", 422);
        bool under = false;
        if (warrantyOf is not null)
        {
            // Delivered sets WarrantyUntil to null for refused orders, so an order returned
            // unrepaired can never be claimed under warranty.
            if (warrantyOf.Status != "Delivered" || warrantyOf.WarrantyUntil is not { } until)
                throw new RuleException("WARRANTY_NONE",
                    "Ce dossier n’a pas été restitué : pas de garantie à faire valoir. / هذا الملف لم يسلم للزبون: لا يوجد ضمان للمطالبة به.", 409);
            // Expiry is inclusive: a WarrantyUntil equal to today's UTC date is still valid.
            if (until < DateOnly.FromDateTime(at.UtcDateTime))
                throw new RuleException("WARRANTY_EXPIRED",
                    $"Garantie terminée le {until:dd/MM/yyyy} : ouvrez un dossier normal. / انتهى الضمان في {until:dd/MM/yyyy}: افتح ملفا عاديا.", 409);
            under = true;
        }
        var opened = new RepairEvent(at, by, byName, "Received", "Appareil reçu",
            under ? $"Retour sous garantie du dossier {warrantyOf!.Number}" : null);
        // The order starts with no quote lines, a zero estimate, no diagnosis and no sale or
        // warranty end date.
        return new RepairOrder(r.Id, number, 1, "Received", r.CustomerId, customerName,
            Opt(r.Phone, "Téléphone", 40), device,
            Opt(r.Brand, "Marque", 80), Opt(r.Model, "Modèle", 80),
            Opt(r.Serial, "N° de série ou IMEI", 80), Opt(r.Accessories, "Accessoires", 300),
            Opt(r.Condition, "État à la réception", 500), problem,
            at, r.PromisedDate, null, Array.Empty<RepairLine>(), 0, under,
            warrantyOf?.Id, warrantyOf?.Number, null, null, null, [opened],
            Opt(r.Technician, "Technicien", 80), null);
    }

    /// <summary>
    /// Shared transition step: sets the new status, raises Version by one and appends an event. A
    /// blank note is stored as null; any other note is limited to 500 characters.
    /// </summary>
    private static RepairOrder Next(RepairOrder o, string status, string label,
        DateTimeOffset at, Guid by, string byName, string? note) =>
        o with
        {
            Status = status, Version = o.Version + 1,
            Events = [.. o.Events, new(at, by, byName, status, label,
                string.IsNullOrWhiteSpace(note) ? null : Rules.Text(note, "Note", 500))]
        };

    public static void Require(RepairOrder o, int expected, params string[] from)
    {
        // The version is checked before the status, so a stale caller gets VERSION_CONFLICT even
        // when the status is also wrong.
        if (o.Version != expected)
            throw new RuleException("VERSION_CONFLICT",
                "Le dossier a changé entre-temps. Rechargez-le. / تغير الملف في الأثناء. أعد تحميله.", 409);
        if (!from.Contains(o.Status))
            throw new RuleException("REPAIR_STEP",
                $"Étape impossible : le dossier est « {Label(o.Status)} ». / مرحلة غير ممكنة: الملف « {Label(o.Status)} ».", 409);
    }

    public static RepairOrder Diagnose(RepairOrder o, DiagnoseRepair r,
        IReadOnlyList<RepairLine> lines, long estimate, DateTimeOffset at, Guid by, string byName)
    {
        // Re-diagnosis from Diagnosed or Refused replaces the earlier lines and estimate.
        Require(o, r.ExpectedVersion, "Received", "Diagnosed", "Refused");
        var diagnosis = Rules.Text(r.Diagnosis, "Diagnostic", 1000);
        var updated = Next(o, "Diagnosed", "Diagnostic et devis", at, by, byName, diagnosis)
            with
            {
                Diagnosis = diagnosis, Lines = lines,
                EstimateMinor = o.UnderWarranty ? 0 : estimate,
                PromisedDate = r.PromisedDate ?? o.PromisedDate
            };
        // A warranty order gets a second event right away, so diagnosing version 1 returns version
        // 3 with status Approved.
        if (o.UnderWarranty)
            return Next(updated, "Approved", "Accepté (sous garantie)", at, by, byName, null);
        return updated;
    }

    public static RepairOrder Step(RepairOrder o, RepairStep r,
        DateTimeOffset at, Guid by, string byName) => r.Step switch
    {
        "approve" => Approve(o, r, at, by, byName),
        "refuse" => Do(o, r, "Refused", "Devis refusé par le client", at, by, byName, "Diagnosed"),
        "start" => Do(o, r, "InRepair", "Réparation commencée", at, by, byName, "Approved"),
        "ready" => Do(o, r, "Ready", "Réparation terminée et contrôlée", at, by, byName, "InRepair"),
        "abandon" => Abandon(o, r, at, by, byName),
        "note" => Note(o, r, at, by, byName),
        _ => throw new RuleException("REPAIR_STEP", "Étape inconnue. / مرحلة غير معروفة.", 422)
    };

    private static RepairOrder Approve(RepairOrder o, RepairStep r, DateTimeOffset at, Guid by, string byName)
    {
        Require(o, r.ExpectedVersion, "Diagnosed");
        // Only a non-warranty quote needs at least one line before approval.
        if (o.Lines.Count == 0 && !o.UnderWarranty)
            throw new RuleException("REPAIR_NO_QUOTE",
                "Ajoutez au moins une pièce ou une main-d’œuvre au devis avant l’accord du client. / أضف قطعة أو يدا عاملة واحدة على الأقل إلى عرض السعر قبل موافقة الزبون.", 422);
        return Next(o, "Approved", "Devis accepté par le client", at, by, byName, r.Note);
    }

    private static RepairOrder Do(RepairOrder o, RepairStep r, string status, string label,
        DateTimeOffset at, Guid by, string byName, params string[] from)
    {
        // Each step that uses Do has exactly one allowed source status: refuse needs Diagnosed,
        // start needs Approved and ready needs InRepair.
        Require(o, r.ExpectedVersion, from);
        return Next(o, status, label, at, by, byName, r.Note);
    }

    private static RepairOrder Abandon(RepairOrder o, RepairStep r, DateTimeOffset at, Guid by, string byName)
    {
        Require(o, r.ExpectedVersion, "Received", "Diagnosed", "Approved", "InRepair", "Ready", "Refused");
        // Abandoning needs a written reason, which is stored as the event note.
        if (string.IsNullOrWhiteSpace(r.Note))
            throw new RuleException("NOTE_REQUIRED",
                "Indiquez pourquoi le dossier est abandonné. / اذكر سبب التخلي عن الملف.", 422);
        return Next(o, "Abandoned", "Dossier abandonné", at, by, byName, r.Note);
    }

    private static RepairOrder Note(RepairOrder o, RepairStep r, DateTimeOffset at, Guid by, string byName)
    {
        // Notes check only the version, not the status, so they can be added to an order in any
        // status, including a closed one.
        if (o.Version != r.ExpectedVersion)
            throw new RuleException("VERSION_CONFLICT",
                "Le dossier a changé entre-temps. Rechargez-le. / تغير الملف في الأثناء. أعد تحميله.", 409);
        if (string.IsNullOrWhiteSpace(r.Note))
            throw new RuleException("NOTE_REQUIRED", "Écrivez la note. / اكتب الملاحظة.", 422);
        // The status stays the same; the event repeats the current status and still raises Version
        // by one.
        return o with
        {
            Version = o.Version + 1,
            Events = [.. o.Events, new(at, by, byName, o.Status, "Note", Rules.Text(r.Note, "Note", 500))]
        };
    }

    public static RepairOrder Delivered(RepairOrder o, DeliverRepair r, Sale? sale,
        DateTimeOffset at, Guid by, string byName)
    {
        // The bounds are inclusive, so 0 and 1095 days are both accepted.
        if (r.WarrantyDays is < 0 or > 1095)
            throw new RuleException("INVALID_WARRANTY",
                "Garantie entre 0 et 1 095 jours. / الضمان بين 0 و1 095 يوما.", 422);
        // The warranty end is the UTC delivery date plus WarrantyDays; with 0 days the warranty
        // covers only the delivery day itself, since the expiry check in Receive is inclusive.
        DateOnly? until = o.Status != "Refused"
            ? DateOnly.FromDateTime(at.UtcDateTime).AddDays(r.WarrantyDays) : null;
        // Chooses the event label: refused orders come back unrepaired, a null sale means no
        // invoice was issued, otherwise the label includes the invoice number.
        var label = o.Status == "Refused" ? "Appareil rendu sans réparation"
            : sale is null ? "Appareil restitué (sous garantie, sans facture)"
            : "Appareil restitué, facture " + sale.Number;
        return Next(o, "Delivered", label, at, by, byName, null) with
        {
            SaleId = sale?.Id, SaleNumber = sale?.Number, WarrantyUntil = until
        };
    }
}

/// <summary>
/// ExpectedVersion must equal the previous revision's Version; ExpectedDueMinor and Instalments are
/// passed on to build the new plan.
/// </summary>
public sealed record RescheduleCustomer(
    Guid SaleId,
    int ExpectedVersion,
    long ExpectedDueMinor,
    string? Reason,
    IReadOnlyList<Instalment> Instalments);

/// <summary>
/// A numbered snapshot of a customer's schedule, holding who changed it, when and why.
/// </summary>
public sealed record CustomerScheduleRevision(
    int Version,
    string Reason,
    DateTimeOffset ChangedAt,
    Guid ChangedBy,
    CustomerSchedule Plan);

public static class RescheduleRules
{
    /// <summary>
    /// Produces the next revision from the previous one after checking identity, version and time
    /// order.
    /// </summary>
    public static CustomerScheduleRevision Revise(
        Sale sale,
        long paid,
        CustomerScheduleRevision previous,
        RescheduleCustomer request,
        Guid actor,
        DateTimeOffset at,
        long credited = 0)
    {
        if (actor == Guid.Empty
            || previous.Plan.SaleId != sale.Id
            || previous.Plan.CustomerId != sale.CustomerId)
            throw new RuleException("INVALID_ID",
                "Identité du plan ou du responsable invalide. / هوية الخطة أو المسؤول غير صالحة.", 422);
        // Versions start at 1, so a previous version of 0 or less is treated as a conflict.
        if (previous.Version < 1 || previous.Version != request.ExpectedVersion)
            throw new RuleException("VERSION_CONFLICT",
                "L’échéancier a été modifié. Rechargez-le. / تم تعديل جدول الاستحقاق. أعد تحميله.", 409);
        // Guards the increment below, so the checked addition cannot overflow.
        if (previous.Version == int.MaxValue)
            throw new RuleException("VERSION_LIMIT",
                "Limite de versions atteinte. / تم بلوغ حد النسخ.", 409);
        // An equal timestamp is allowed; only a time earlier than the previous revision is
        // rejected.
        if (at < previous.ChangedAt)
            throw new RuleException("INVALID_DATE",
                "La nouvelle révision ne peut pas précéder la précédente. / لا يمكن أن تسبق المراجعة الجديدة المراجعة السابقة.", 422);

        var reason = Rules.Text(request.Reason, "Motif du rééchelonnement", 240);
        // Balance is evaluated on the previous plan at the revision's UTC date before any new plan
        // is built; its return value is not used.
        CustomerScheduleRules.Balance(
            sale,
            paid,
            previous.Plan,
            DateOnly.FromDateTime(at.UtcDateTime),
            credited);
        var plan = CustomerScheduleRules.Create(
            sale,
            paid,
            new CreateCustomerSchedule(
                request.SaleId,
                request.ExpectedDueMinor,
                request.Instalments),
            at,
            credited);
        // For example, a previous revision at version 4 yields version 5, stamped with the same at
        // and actor.
        return new CustomerScheduleRevision(
            checked(previous.Version + 1),
            reason,
            at,
            actor,
            plan);
    }
}

/// <summary>
/// Identifies an order to check out, together with the version the caller expects it to have.
/// </summary>
public sealed record RestaurantCheckout(Guid OrderId, int ExpectedVersion);
