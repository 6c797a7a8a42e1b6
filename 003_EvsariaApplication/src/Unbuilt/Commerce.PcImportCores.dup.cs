// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from second copy, written on another PcSpecial/PcWarranty/PcCoreReturn model; the built wrapper runs the Core-shaped core:318
    public Task<PcWarranty> PcWarrantyActionAsync(Scope scope, Guid commandId, PcWarrantyAction request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Cashier, commandId, "pc.warranty." + request.Action, request, async tx =>
        {
            await RequireTradeDocsAsync(tx, ct);
            // Only delete and archive are gated by role here, and only Role.MagasinManager gets
            // past the gate. A manager's delete still fails with 403 in the switch below, so
            // delete is never carried out.
            if (request.Action is "delete" or "archive" && scope.Role != Role.MagasinManager)
                throw new RuleException("DENIED", "Suppression ou archivage réservés au chef magasin. / الحذف أو الأرشفة للمسير وحده.", 403);
            var old = await DocAsync<PcWarranty>(tx, "pc.warranty", request.Id, true, ct)
                ?? throw new RuleException("NOT_FOUND", "Retour garantie introuvable. / إرجاع الضمان غير موجود.", 404);
            // The caller's ExpectedVersion must equal the stored Version. For example, stored 4
            // with expected 3 gives a 409 before any change is built.
            if (old.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "Ce retour garantie a été modifié entre-temps. Rechargez la page. / عدل إرجاع الضمان هذا في الأثناء. أعد تحميل الصفحة.", 409);
            // Once CebiaId holds text, supplier-credit and ack are refused. So supplier-credit
            // only reaches the switch with a blank CebiaId, and its ?? always builds a new value
            // there.
            if (request.Action is "supplier-credit" or "ack") { if (!string.IsNullOrWhiteSpace(old.CebiaId)) throw new RuleException("CEBIA_LOCKED", "Dossier CEBIA déjà créé : consultation uniquement pendant 30 jours. / تم إنشاء ملف CEBIA: اطلاع فقط طوال 30 يوما.", 409); }
            // Each arm builds the new record from old with `with`. The new CebiaId is "TCF-PC-",
            // then scope.NowUtc as yyyyMMdd, then the first 8 hex digits of the Id in upper case;
            // an Id starting 3fa85f64 ends in -3FA85F64. approve and withdraw set CebiaId back to
            // null. unblockSale only restamps Updated, and is refused when Status is Refused or
            // Vendor. An unknown action gives INVALID_ACTION.
            var next = request.Action switch
            {
                "delete" => throw new RuleException("DENIED", "La suppression n'est pas une action métier : chaque changement est tracé. Utilisez l'archivage (chef magasin). / الحذف ليس إجراء عمل: كل تغيير يبقى مسجلا. استخدم الأرشفة (مدير المخزن).", 403),
                "approve" => old with { Status = "Approved", NeedsSupplier = true, DecisionNote = Rules.Text(request.Note, "Décision garantie", 320, true), CebiaId = null, Updated = Today() },
                "unblockSale" => old.Status is "Refused" or "Vendor"
                    ? throw new RuleException("STATE", "Article bloqué non vendable. / المادة المحجوبة لا يمكن بيعها.", 409)
                    : old with { Updated = Today() },
                "supplier-credit" => old with { Status = "Approved", NeedsSupplier = true, DecisionNote = Rules.Text(request.Note, "Décision garantie", 320, true),
                    CebiaId = old.CebiaId ?? $"TCF-PC-{scope.NowUtc:yyyyMMdd}-{old.Id.ToString("n")[..8].ToUpperInvariant()}", Updated = Today() },
                "withdraw" => old with { Status = "Withdrawn", NeedsSupplier = false, DecisionNote = Rules.Text(request.Note, "Décision garantie", 320, true), CebiaId = null, Updated = Today() },
                "ack" => old with { SupplierCredited = true, Updated = Today() },
                "archive" => old with { Status = "Archived", NeedsSupplier = false, DecisionNote = Rules.Text(request.Note, "Décision garantie", 320, true), Updated = Today() },
                _ => throw new RuleException("INVALID_ACTION", "Action inconnue. / إجراء غير معروف.", 409)
            };
            // The version is bumped once, after whichever arm ran, so stored 4 is saved as 5.
            next = next with { Version = old.Version + 1 };
            // The new version and old.Version are both passed to the save, the same pairing every
            // save in this file uses.
            await SaveDocAsync(tx, "pc.warranty", next.Id, next.Version, next, old.Version, ct);
            return (next, next.Id);
        }, ct);

    // from second copy, written on another PcSpecial/PcWarranty/PcCoreReturn model; the built wrapper runs the Core-shaped core:269
    public Task<PcWarranty> SavePcWarrantyAsync(Scope scope, Guid commandId, PcWarranty request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Cashier, commandId, "pc.warranty.saved", request, async tx =>
        {
            await RequireTradeDocsAsync(tx, ct);
            var id = request.Id;
            var old = await DocAsync<PcWarranty>(tx, "pc.warranty", id, true, ct);
            // An Id with no stored document is only accepted with Version 1. Version 2 on an
            // unknown Id gives 404 rather than a create.
            if (old is null && request.Version != 1) throw new RuleException("NOT_FOUND", "Retour garantie introuvable. / إرجاع الضمان غير موجود.", 404);
            // ExpectedVersion is only compared when a stored copy exists. On create it is not
            // read.
            if (old is not null && old.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "Ce retour garantie a été modifié entre-temps. Rechargez la page. / عدل إرجاع الضمان هذا في الأثناء. أعد تحميل الصفحة.", 409);
            // Save cannot change Status. When a stored copy exists its Status must come back
            // unchanged, and moves go through PcWarrantyActionAsync.
            if (old is not null && request.Status != old.Status) throw new RuleException("STATUS_ACTION", "Utilisez une action nominative pour modifier le statut garantie. / استخدم إجراء مخصصا لتعديل حالة الضمان.", 422);
            // When OnlyDocumentedWarrantyChanged accepts the pair, the method returns before the
            // write and before every garage step below. The version stays as stored.
            if (old is not null && OnlyDocumentedWarrantyChanged(old, request)) return (request, id);
            // The version becomes the stored version plus 1, or 1 on create. ExpectedVersion is
            // cleared to null before the record is written.
            var next = request with { Version = (old?.Version ?? 0) + 1, Updated = Today(), ExpectedVersion = null };
            await SaveDocAsync(tx, "pc.warranty", id, next.Version, next, old?.Version ?? 0, ct);
            // Inside this block, cancellation and RuleException pass through unchanged. Any other
            // exception is rethrown as a RuleException INTERNAL carrying its message.
            try {
                // Product and garage lookups read old, not the request. On create old is null, so
                // p is null and the garage lookup uses "__pc__" and "Retour comptoir".
                var p = old?.ProductId is not null ? await tx.ProductAsync(old.ProductId.Value, false, ct) : null;
                var eq = await tx.PendingGarageItemAsync(old?.Vehicle ?? "__pc__", old?.Part ?? "Retour comptoir", null, ct);
                string? comment = null;
                // A comment is only prepared when a pending garage item was found and its
                // WarrantyDocument is blank.
                if (eq is not null && string.IsNullOrWhiteSpace(eq.WarrantyDocument))
                {
                    var same = id;
                    var exists = (await DocsAsync<PcWarranty>(tx, "pc.warranty", ct)).Aggregate(false, (b, w) => b || w.ProductId == same);
                    var owned = try_products(old?.ProductId);
                    // With product reference R12 and reason "fuite", the comment reads "Retour
                    // comptoir · R12: fuite". Without a product the " · " part is dropped.
                    if (!exists || owned) comment = "Retour comptoir" + (p is not null ? " · " + p.Reference : "") + ": " + next.Reason;
                }
                // Refused and Approved map to their own WarrantyStatus. Every other status, Vendor
                // included, maps to Submitted.
                var wanted = next.Status is "Refused" ? WarrantyStatus.Refused : next.Status == "Approved"
                    ? WarrantyStatus.Approved : WarrantyStatus.Submitted;
                // This sync runs even when no garage item was found, and then passes a null id.
                await tx.SyncWarrantyAsync(eq?.Id, wanted, default, cok.GetUtcNow(), comment, ct);
                // The garage role is notified only when a garage item exists and the status is
                // Refused or Vendor.
                if (eq is not null && next.Status is "Refused" or "Vendor")
                {
                    var svc = next.CounterReturn ? "Repricing" : "AddPart";
                    // For Refused the message is DecisionNote, or a fixed refusal text when that
                    // is null. For Vendor it is the service label: Repricing when CounterReturn is
                    // true, AddPart otherwise.
                    string msg = next.Status is "Refused" ? next.DecisionNote ?? "Refusée / مرفوضة" : svc;
                    await tx.AddNotificationAsync(Guid.NewGuid(), Role.Garage, null,
                        "Garantie " + (next.Status is "Refused" ? "refusée" : "à traiter:") + " " + eq.Vehicle + " " + msg, "gd-cfg",
                        $"Garantia {(next.Status == "Refused" ? "rechazada" : "pendiente")}: {eq.Vehicle} {msg}", ct);
                }
            } catch (OperationCanceledException) { throw; }
            catch (RuleException) { throw; }
            catch (Exception ex) { throw new RuleException("INTERNAL", ex.Message); }
            return (next, id);
        }, ct);

    // from second copy, written on another PcSpecial/PcWarranty/PcCoreReturn model; the built wrapper runs the Core-shaped core:252
    public Task<PcCores> ReturnPcCoresAsync(Scope scope, Guid commandId, PcCoreReturn request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Cashier, commandId, "pc.cores.returned", request, async tx =>
        {
            await RequireTradeDocsAsync(tx, ct);
            // Type and quantity are checked before the cores document is read. So a bad request
            // touches nothing.
            if (request.Type is null || !PcRules.Types.Contains(request.Type))
                throw new RuleException("INVALID_TYPE", "Type de consigne inconnu. / نوع الكفالة غير معروف.", 422);
            // Zero or negative quantities are rejected, so Bump and Returned are only ever
            // increased.
            if (request.Qty <= 0)
                throw new RuleException("INVALID_QTY", "Quantité invalide. / الكمية غير صالحة.", 422);
            var c = await CoresAsync(tx, ct);
            // With a ShipId, only the matching ship gets the quantity added, and a null Returned
            // counts as 0 (null plus 3 gives 3). A ShipId that matches nothing leaves every ship
            // unchanged without an error.
            var ships = request.ShipId is { } sid
                ? c.Ships.Select(s => s.Id == sid ? s with { Returned = (s.Returned ?? 0) + request.Qty } : s).ToArray()
                : c.Ships;
            // The loaded document, the bumped totals from Bump and the ship list go to the save
            // together.
            await SaveCoresAsync(tx, c, Bump(c, request.Type, request.Qty), ships, ct);
            return (c, CoresId);
        }, ct);

    // from second copy, written on another PcSpecial/PcWarranty/PcCoreReturn model; the built wrapper runs the Core-shaped core:138
    public Task<PcSpecial> PcSpecialActionAsync(Scope scope, Guid commandId, PcSpecialAction request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Write, commandId, "pc.special." + request.Action, request, async tx =>
        {
            await RequireTradeDocsAsync(tx, ct);
            var old = await DocAsync<PcSpecial>(tx, "pc.special", request.Id, true, ct)
                ?? throw new RuleException("NOT_FOUND", "Fiche spéciale introuvable. / البطاقة الخاصة غير موجودة.", 404);
            if (old.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "Cette fiche spéciale a été modifiée entre-temps. Rechargez la page. / عدلت هذه البطاقة في الأثناء. أعد تحميل الصفحة.", 409);
            // One timestamp is taken, so LockedAt on lock uses this instant.
            var at = cok.GetUtcNow();
            // Arm order matters. The guarded lock arm catches a lock held by another user, while
            // the same user falls through and has LockedAt restamped. unlock turns pris_en_charge
            // back into nouveau and keeps any other status. close sets cloturee whatever the lock.
            var next = request.Action switch
            {
                "close" => old with { Status = "cloturee" },
                "lock" when old.LockedBy is not null && old.LockedBy != scope.UserId => throw new RuleException("LOCKED", "Fiche prise par un autre utilisateur. / استحوذ عليها مستخدم آخر.", 409),
                "lock" => old with { Status = "pris_en_charge", LockedBy = scope.UserId, LockedAt = at },
                "unlock" => old with { LockedBy = null, LockedAt = null, Status = old.Status == "pris_en_charge" ? "nouveau" : old.Status },
                _ => throw new RuleException("INVALID_ACTION", "Action inconnue. / إجراء غير معروف.", 422)
            };
            // The reference lock is only taken on the first move from nouveau to pris_en_charge. A
            // relock from pris_en_charge skips it.
            if (next.Status == "pris_en_charge" && old.Status == "nouveau") await tx.LockPcSpecialReferenceAsync(ct);
            switch (request.Action)
            {
                // Lock and unlock audit only Status and LockedBy, while other actions audit the
                // whole records. All three audit old.Version, before the bump below.
                case "lock": AuditCommand(scope, "pc.special.pris", old.Id, old.Version, new { old.Status, old.LockedBy }, new { next.Status, next.LockedBy }); break;
                case "unlock": AuditCommand(scope, "pc.special.accord", old.Id, old.Version, new { old.Status, old.LockedBy }, new { next.Status, next.LockedBy }); break;
                default: AuditCommand(scope, "pc.special." + request.Action, old.Id, old.Version, old, next); break;
            }
            next = next with { Version = old.Version + 1 };
            await SaveDocAsync(tx, "pc.special", next.Id, next.Version, next, old.Version, ct);
            return (next, next.Id);
        }, ct);

    // from second copy, written on another PcSpecial/PcWarranty/PcCoreReturn model; the built wrapper runs the Core-shaped core:113
    public Task<PcSpecial> SavePcSpecialAsync(Scope scope, Guid commandId, PcSpecial request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.Write, commandId, "pc.special.saved", request, async tx =>
        {
            await RequireTradeDocsAsync(tx, ct);
            var id = request.Id;
            var old = await DocAsync<PcSpecial>(tx, "pc.special", id, true, ct);
            if (old is null && request.Version != 1) throw new RuleException("NOT_FOUND", "Fiche spéciale introuvable. / البطاقة الخاصة غير موجودة.", 404);
            if (old is not null && old.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "Cette fiche spéciale a été modifiée entre-temps. Rechargez la page. / عدلت هذه البطاقة في الأثناء. أعد تحميل الصفحة.", 409);
            // Requested falls back from the request to the stored value, then to today.
            var next = request with { Requested = request.Requested ?? old?.Requested ?? Today() };
            // The status check runs on the merged record, after the Requested fallback.
            if (old is not null && next.Status != old.Status) throw new RuleException("STATUS_ACTION", "Utilisez une action nominative pour mettre à jour la préparation. / استخدم إجراء مخصصا لتحديث التحضير.", 422);
            // When ProductId is set, ApplyHaToSpecialAsync sees the merged record before either
            // save path.
            if (request.ProductId is { } sourceId) await ApplyHaToSpecialAsync(tx, sourceId, next, ct);
            if (old is null) { await SaveDocAsync(tx, "pc.special", id, 1, next, 0, ct); return (next, id); }
            // Updates keep the stored LockedBy and LockedAt. Save therefore cannot take or release
            // a lock; only PcSpecialActionAsync can.
            next = next with { Version = old.Version + 1, LockedBy = old.LockedBy, LockedAt = old.LockedAt };
            await SaveDocAsync(tx, "pc.special", id, next.Version, next, old.Version, ct);
            return (next, id);
        }, ct);
}
