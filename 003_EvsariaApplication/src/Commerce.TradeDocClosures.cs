/*
 * Holds small helper classes of Commerce whose methods read public fields that the caller fills in
 * first, since no constructor sets them. Most are predicates. Each one keeps a reference value,
 * such as a menu, a product, a delivery, a date window, a shift key or a reception, and tests
 * candidate items or changes against it. KioskArchiveJob runs a whole transactional step: for a
 * closed month, it moves served or cancelled orders out of the "rs.kiosk" document into a new
 * "rs.kioskArchive" document. ShelfLabelSave and SupplierPolicySave each validate one request and
 * persist one record through the given unit of work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private sealed partial class KioskMenu
    {
        /// <summary>
        /// Keyed by dish id. It is null until assigned, so it must be set before RequireActive
        /// runs.
        /// </summary>
        public Dictionary<string, JsonElement> menu = default!;

        /// <summary>
        /// A dish passes when it is in the menu and its "active" value is anything but JSON false,
        /// so a missing or null "active" counts as active. An unknown id or an inactive dish raises
        /// a 409 that names the dish.
        /// </summary>
        internal JsonElement RequireActive(string id)
        {
            if (menu.TryGetValue(id, out var dish) && Jr.Get(dish, "active") is not { ValueKind: JsonValueKind.False })
            {
                return dish;
            }
            // For an unknown id the message shows the id itself, because there is no "name" to
            // read.
            string Name() => menu.TryGetValue(id, out var d) ? HaS(d, "name") : id;
            throw RuleError("KIOSK_LINES", $"Plat « {Name()} » retiré de la carte : transmission impossible — remettez-le à la carte ou annulez la commande (motif). / الطبق « {Name()} » سحب من قائمة الطعام: لا يمكن التحويل — أعده إلى القائمة أو ألغ الطلبية (مع السبب).", 409);
        }
    }

    private sealed class ProductSupplierFilter
    {
        public JsonElement product;

        /// <summary>
        /// Matches in two ways: directly, when the supplier's "id" is among the product's "sups"
        /// entries, or by category, when the product's "cat" is among the supplier's "cats".
        /// </summary>
        internal bool Supplies(JsonElement supplier) =>
            Items(Jr.Get(product, "sups")).Select(Lit).Contains(HaS(supplier, "id"))
            || Items(Jr.Get(supplier, "cats")).Select(Lit).Contains(HaS(product, "cat"));
    }

    private sealed class DocWindow
    {
        /// <summary>
        /// The cutoff day string for the Is…Recent checks. It is compared ordinally against DayOf
        /// output.
        /// </summary>
        public string d30;
        public string day;

        /// <summary>
        /// The ordinal comparison orders days correctly only when both strings use the same
        /// fixed-width, year-first form. On that basis, a day equal to d30 counts as recent.
        /// </summary>
        internal bool IsRecent(TdItem x, string key) =>
            string.CompareOrdinal(DayOf(HaS(x.Data, key)), d30) >= 0;

        internal bool IsOfDay(TdItem x) => DayOf(HaS(x.Data, "date")) == day;

        /// <summary>
        /// An item with status "a_envoyer" is kept whatever its age. Any other item is kept only
        /// when its "date" is recent.
        /// </summary>
        internal bool IsPendingOrRecent(TdItem x) =>
            HaS(x.Data, "status") == "a_envoyer" || IsRecent(x, "date");

        /// <summary>
        /// Open means status below 4 and not cancelled. A closed or cancelled item still passes
        /// while its "date" is recent.
        /// </summary>
        internal bool IsOpenOrRecent(TdItem x) =>
            (Nz(x.Data, "status") < 4 && !Has(x.Data, "cancelled")) || IsRecent(x, "date");

        /// <summary>
        /// Unlike the other checks, age here is measured from "created" rather than "date".
        /// </summary>
        internal bool IsUndeliveredOrRecent(TdItem x) =>
            (!Tr(x.Data, "delivered") && !Has(x.Data, "cancelled")) || IsRecent(x, "created");
    }

    private sealed class KioskArchiveJob
    {
        public Scope scope;
        public Commerce owner;
        public CancellationToken ct;
        public RsKioskArchive request;

        /// <summary>
        /// Runs in this order: manager check, trade-doc scope, locks, closed-month check, kiosk
        /// load, duplicate check, then the move of orders and two writes in the same unit of work.
        /// </summary>
        internal async Task<(EntityResult, Guid)> ArchiveAsync(IUnitOfWork tx)
        {
            if (scope.Role != Role.Manager)
            {
                throw new RuleException("FORBIDDEN", "Archivage de la borne : réservé au responsable. / أرشفة جهاز الطلب الذاتي: من صلاحية المسؤول.", 403);
            }
            using (owner.TdBegin(scope, false))
            {
                await RequireTradeDocsAsync(tx, ct);
                // Both keys are locked before the existence check, so two concurrent archives of
                // the same month run one after the other and the second sees the first one's
                // document.
                await TdLocksAsync(tx, ["rs.kiosk", "rs.kioskArchive"], ct);
                // Months compare as "yyyy-MM" strings, so the current month and any later one are
                // refused. Only earlier months can be archived.
                if (string.CompareOrdinal(request.Month, owner.Today().ToString("yyyy-MM", Inv)) >= 0)
                {
                    throw RuleError("PERIOD_OPEN", "Archivage : seulement un mois clos (antérieur au mois en cours). / الأرشفة: شهر مقفل فقط (قبل الشهر الجاري).", 409);
                }
                var kiosk = await DocAsync<TdItem>(tx, "rs.kiosk", SingleId, true, ct)
                    ?? throw new RuleException("NOT_FOUND", "Borne non configurée. / جهاز الطلب الذاتي غير مضبوط.", 404);
                // The id comes only from the month text, so archiving the same month always gives
                // the same id. That lets the lookup below detect a repeat.
                var id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes("rs.kioskArchive|" + request.Month)));
                if (await DocAsync<TdItem>(tx, "rs.kioskArchive", id, true, ct) is not null)
                {
                    throw RuleError("ALREADY_ARCHIVED", "Mois déjà archivé. / الشهر مؤرشف مسبقا.", 409);
                }
                // Works on a mutable copy of the kiosk data. Orders removed from this copy are
                // persisted when root is written back.
                var root = JsonNode.Parse(kiosk.Data.GetRawText())!.AsObject();
                // A kiosk with no "v" or no "orders" yields an empty array, which ends in
                // NOTHING_TO_ARCHIVE.
                var orders = root["v"]?["orders"] as JsonArray ?? new JsonArray();
                // ToList fixes the selection before the loop below removes items from orders.
                var picked = orders.OfType<JsonObject>().Where(InMonth).ToList();
                if (picked.Count == 0)
                {
                    throw RuleError("NOTHING_TO_ARCHIVE", "Aucune commande de borne pour ce mois. / لا توجد أي طلبية من جهاز الطلب الذاتي لهذا الشهر.", 409);
                }
                // One order of the month that is neither "servie" nor "annulee" blocks the whole
                // month.
                if (picked.Any(o => Sn(o["status"]) is not ("servie" or "annulee")))
                {
                    throw RuleError("PERIOD_OPEN", "Archivage : des commandes de ce mois ne sont ni servies ni annulées. / الأرشفة: طلبيات هذا الشهر لم تقدم ولم تلغ.", 409);
                }
                var archived = new JsonArray();
                // Each node is removed from its old array before being added to the new one,
                // because a JsonNode can have only one parent and Add would throw otherwise.
                foreach (var order in picked)
                {
                    orders.Remove(order);
                    archived.Add(order);
                }
                var doc = new JsonObject
                {
                    ["m"] = request.Month,
                    ["orders"] = archived,
                    ["n"] = archived.Count
                };
                // picked holds the same nodes that are now in archived, so this total covers
                // exactly the archived orders.
                doc["total"] = picked.Sum(o => Dn(o["total"]));
                doc["reason"] = request.Reason ?? "";
                TdStamp(doc, scope, await TdUserAsync(tx, scope));
                // Version 1 with expected version 0 creates the archive document.
                await tx.SaveTradeDocAsync("rs.kioskArchive", id, 1,
                    JsonSerializer.Serialize(new TdItem(id, 1, TdEl(doc)), Wire.Json), 0, ct);
                // The kiosk document is rewritten without the moved orders, in the same unit of
                // work as the archive save.
                await TdPutAsync(tx, "rs.kiosk", kiosk, root, ct);
                return (new EntityResult(id, 1), id);
            }
        }

        /// <summary>
        /// The month is matched as a prefix of the day taken from "at". For example, Month
        /// "yyyy-MM" matches any day string starting with it.
        /// </summary>
        internal bool InMonth(JsonObject o) => DayOf(Sn(o["at"])).StartsWith(request.Month);
    }

    private sealed class ShelfLabelSave
    {
        public CancellationToken ct;
        public SaveShelfLabel request;

        /// <summary>
        /// Validates the request in order (label exists for the product, known format, copy count)
        /// and then saves a copy of the current label with only Format, Copies and Note changed.
        /// </summary>
        internal async Task<(ShelfLabel, Guid)> SaveAsync(IUnitOfWork tx)
        {
            await RequireSupBoAsync(tx, ct);
            var labels = await tx.ShelfLabelsAsync(ct);
            var current = labels.FirstOrDefault(x => x.ProductId == request.ProductId)
                ?? throw new RuleException("NOT_FOUND", "Étiquette introuvable. / الملصق غير موجود.", 404);
            if (!SupRules.Formats.Contains(request.Format))
            {
                throw new RuleException("INVALID_FORMAT", "Format inconnu. / صيغة غير معروفة.", 422);
            }
            // The bounds are inclusive: 1 and 50 pass, 0 and 51 are refused.
            if (request.Copies is < 1 or > 50)
            {
                throw new RuleException("INVALID_COPIES", "Exemplaires : de 1 à 50. / عدد النسخ: من 1 إلى 50.", 422);
            }
            // A blank or whitespace note clears the note. Any other note goes through Rules.Text
            // with a limit of 120.
            var next = current with
            {
                Format = request.Format,
                Copies = request.Copies,
                Note = string.IsNullOrWhiteSpace(request.Note) ? null : Rules.Text(request.Note, "Remarque", 120)
            };
            await tx.SaveShelfLabelAsync(next, ct);
            return (next, next.ProductId);
        }
    }

    private sealed class SupplierPolicySave
    {
        public CancellationToken ct;
        public SaveSupSupplierPolicy request;

        /// <summary>
        /// Refuses an unknown supplier id with a 404. Otherwise it builds the policy and stores it
        /// as a "supplier" flag keyed by the supplier id.
        /// </summary>
        internal async Task<(SupSupplierPolicy, Guid)> SaveAsync(IUnitOfWork tx)
        {
            await RequireSupBoAsync(tx, ct);
            var suppliers = await tx.AllSuppliersAsync(ct);
            if (!suppliers.Any(s => s.Id == request.SupplierId))
            {
                throw new RuleException("SUPPLIER_NOT_FOUND", "Fournisseur introuvable. / المورد غير موجود.", 404);
            }
            // A blank return policy is stored as null rather than as empty text.
            var policy = new SupSupplierPolicy(request.SupplierId, request.AcceptsReturns,
                string.IsNullOrWhiteSpace(request.ReturnPolicy) ? null : Rules.Text(request.ReturnPolicy, "Conditions de reprise", 160));
            await tx.SaveSupFlagAsync("supplier", policy.SupplierId, JsonSerializer.Serialize(policy, Wire.Json), ct);
            return (policy, policy.SupplierId);
        }
    }

    private sealed class SlotCheck
    {
        public JsonElement delivery;

        /// <summary>
        /// Two deliveries clash when they differ by id, share date, truck and slot, and the other
        /// one is neither "annule" nor "prevu". Comparing ids keeps a delivery from clashing with
        /// itself.
        /// </summary>
        internal bool Clashes(JsonElement other) =>
            HaS(other, "id") != HaS(delivery, "id")
            && HaS(other, "status") is not ("annule" or "prevu")
            && HaS(other, "date") == HaS(delivery, "date")
            && HaS(other, "truck") == HaS(delivery, "truck")
            && HaS(other, "slot") == HaS(delivery, "slot");

        /// <summary>
        /// Selects the truck record whose "id" equals the delivery's "truck".
        /// </summary>
        internal bool IsItsTruck(JsonElement x) => HaS(x, "id") == HaS(delivery, "truck");
    }

    private sealed class FirstIdMatch
    {
        public JsonElement line;

        /// <summary>
        /// line must be a JSON array with at least one element. The JsonElement indexer throws
        /// otherwise.
        /// </summary>
        internal bool MatchesFirst(JsonElement x) => HaS(x, "id") == Lit(line[0]);
    }

    private sealed class DocDiff
    {
        public List<JsonElement> list;
        public JsonElement left;
        public JsonElement right;
        public JsonElement baseline;

        /// <summary>
        /// Compares x with the element at the same index, so list must have at least i + 1 items.
        /// </summary>
        internal bool Changed(JsonElement x, int i) => TdCanon(x) != TdCanon(list[i]);

        /// <summary>
        /// Only a strict rise counts: equal values return false.
        /// </summary>
        internal bool Increased(string key) => Nz(left, key) < Nz(right, key);

        internal bool TextChanged(string key) => HaS(left, key) != HaS(right, key);

        /// <summary>
        /// Compares against baseline, not left, so it reports a change relative to the base
        /// document.
        /// </summary>
        internal bool NumberChanged(string key) => Nz(baseline, key) != Nz(right, key);
    }

    private sealed class ShiftTotals
    {
        public string[] parts;
        public decimal posEsp;
        public decimal posCb;

        /// <summary>
        /// parts must hold at least three entries in the order day, "svc", "srv". A ticket matches
        /// only when all three agree.
        /// </summary>
        internal bool IsShiftTicket(JsonElement t) =>
            HaS(t, "srv") == parts[2] && HaS(t, "svc") == parts[1] && DayOf(HaS(t, "time")) == parts[0];

        /// <summary>
        /// Only the exact string "Cash" adds to posEsp. Every other method, including null, adds to
        /// posCb.
        /// </summary>
        internal void AddPayment(string method, decimal amount)
        {
            if (method == "Cash")
            {
                posEsp += amount;
                return;
            }
            posCb += amount;
        }
    }

    private sealed class RecsHolder
    {
        /// <summary>
        /// The list that CreatedCheck sums. It must be set before IsCreation runs.
        /// </summary>
        public List<JsonElement> recs;
    }

    private sealed class GroupMatch
    {
        public JsonElement entry;
        public string groupId;

        internal bool BelongsToEntry(JsonElement r) => HaS(r, "g") == HaS(entry, "id");

        internal bool BelongsToGroup(JsonElement r) => HaS(r, "g") == groupId;
    }

    private sealed class CreatedCheck
    {
        public JsonElement rec;
        public RecsHolder holder;

        /// <summary>
        /// A change counts as this reception's creation only if it has no Before and its After "id"
        /// equals the reception's "g". During TdImport that is enough. Otherwise After's "buys"
        /// must equal the summed "q" of all receptions in the group, within 0.011. For example,
        /// buys 12.50 against q 5 and 7.5 passes, while 12.52 fails.
        /// </summary>
        internal bool IsCreation(TdChange c)
        {
            if (c.Before.HasValue || Sx(c.After, "id") != HaS(rec, "g"))
            {
                return false;
            }
            if (TdImport)
            {
                return true;
            }
            return Math.Abs(Nz(c.After, "buys") - holder.recs.Where(SameGroup).Sum(RecBuys)) <= 0.011m;
        }

        internal bool SameGroup(JsonElement x) => HaS(x, "g") == HaS(rec, "g");

        // A reception's purchase is its received quantity "q" (Commerce.SalonRestoRules's reception check).
        internal static decimal RecBuys(JsonElement r) => Nz(r, "q");
    }

    private sealed class OverrideCheck
    {
        public SvOverride over;
        public IReadOnlyList<string> hours;

        /// <summary>
        /// Only appointments with status "ok" for the same staff on the override's date count.
        /// </summary>
        internal bool SameDayBooked(SvAppt a) =>
            a.Staff == over.Staff && a.Date == over.Date && a.Status == "ok";

        /// <summary>
        /// hours[0] is the opening bound and hours[1] the closing bound, both passed through
        /// SvRules.Min. An appointment is outside when it starts before opening or when its start
        /// plus Dur passes closing. Ending exactly at closing stays inside.
        /// </summary>
        internal bool OutsideHours(SvAppt a) =>
            SvRules.Min(a.Time) < SvRules.Min(hours[0]) || SvRules.Min(a.Time) + a.Dur > SvRules.Min(hours[1]);
    }

    private sealed partial class TransferJob
    {
        public Commerce owner;
        public Scope scope;
        public AddInternalTransfer request;
        public CancellationToken ct;
    }
}
