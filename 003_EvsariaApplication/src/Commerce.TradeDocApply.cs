/*
 * Applies one batch of trade-document operations inside a single unit of work and returns the list
 * of changes it made. The operations are processed in PsyOrder order. Register operations of both
 * register kinds are merged into a single call to the register handler. Every other operation is
 * either a versioned delete or a versioned, validated save. A key cache is shared across the loop
 * so that key checks see the earlier operations of the same batch, and TdAfterAsync receives every
 * change once the loop ends.
 */
using System.Text.Json.Nodes;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    public async Task<List<TdChange>> TdApply(IUnitOfWork tx, IReadOnlyList<TdOp> ops, CancellationToken ct, Scope scope)
    {
        // The date is computed once so that every validator in the batch uses the same day.
        var today = Today();

        await TdLocksAsync(tx, ops.Select(o => o.Kind), ct);
        var changes = new List<TdChange>();
        // Maps each kind to its keys and the id owning each key; it lives for the whole batch so
        // later operations see keys claimed or freed by earlier ones.
        var keyCache = new Dictionary<string, Dictionary<string, Guid>>();

        // Collected from the input list before reordering, so the handler gets register payloads
        // in the order they were submitted.
        var writes = ops.Where(o => !o.Delete && o.Kind == PsyOpsK).ToList();
        // Shared by both register kinds, so at most one handler call happens per batch.
        var psyDone = false;
        foreach (var op in ops.OrderBy(PsyOrder))
        {
            var td = Td[op.Kind];
            // Single-document kinds ignore op.Id and always use SingleId.
            var id = td.Single ? SingleId : op.Id;
            if (id == Guid.Empty) { throw new RuleException("INVALID_ID", "Identifiant requis. / المعرف مطلوب.", 422); }
            // En reprise, seules les créations de documents nouveaux sont admises.
            if (TdImport && (op.Delete || op.Version != 0 || op.Kind == PsyOpsK)) { throw RuleError("IMPORT_CREATE_ONLY", "Reprise : création de documents nouveaux seulement (aucune modification ni suppression). / الاسترجاع: إنشاء وثائق جديدة فقط (بدون تعديل ولا حذف).", 409); }

            if (op.Kind == PsyOpsK)
            {
                if (op.Delete || op.Data is null) { throw new RuleException("INVALID_REQUEST", "Opération du registre vide. / عملية السجل فارغة.", 422); }
                // Only the first register operation runs the handler, and it receives every
                // register payload of the batch at once, so later register operations are
                // skipped.
                if (psyDone) { continue; }
                psyDone = true;
                await SaPsyApplyAsync(tx, scope, writes.Select(o => o.Data!.Value).ToList(), ct);
                changes.Add(new TdChange(PsyOpsK, Guid.Empty, null, null));
                continue;
            }
            if (op.Kind == PsyLegacyK)
            {
                if (op.Data is not { } psy) { throw RuleError("PSY_WIRE", "Registre des psychotropes : enregistrement par opérations — rechargez la page. / سجل المؤثرات العقلية: التسجيل يتم بالعمليات — أعد تحميل الصفحة.", 409); }
                if (TdImport) { await PsyImportAsync(tx, psy, ct); continue; }
                // The legacy whole-register form is refused once register metadata exists or the
                // legacy list already has items.
                if (await DocAsync<TdItem>(tx, PsyMetaK, SingleId, false, ct) is not null || Items(await SingleVAsync(tx, PsyLegacyK, ct)).Count > 0) { throw RuleError("PSY_WIRE", "Registre des psychotropes : enregistrement par opérations — rechargez la page. / سجل المؤثرات العقلية: التسجيل يتم بالعمليات — أعد تحميل الصفحة.", 409); }
                if (psyDone) { continue; }

                psyDone = true;
                var psyOps = writes.Select(o => o.Data!.Value).ToList();
                // The legacy items are wrapped as an "adds" operation placed first; for example,
                // one legacy payload plus two register writes gives three handler operations. A
                // null from V yields an empty array.
                psyOps.Insert(0, TdEl(new JsonObject { ["adds"] = JsonNode.Parse(V(psy)?.GetRawText() ?? "[]") }));
                await SaPsyApplyAsync(tx, scope, psyOps, ct);
                changes.Add(new TdChange(PsyOpsK, Guid.Empty, null, null));
                continue;
            }

            if (op.Delete)
            {
                var doc = await DocAsync<TdItem>(tx, op.Kind, id, true, ct)
                          ?? throw new RuleException("NOT_FOUND", "Document introuvable : rechargez la page. / الوثيقة غير موجودة: أعد تحميل الصفحة.", 409);
                if (td.BeforeDelete is not null) { await td.BeforeDelete(tx, doc); }
                await tx.DeleteTradeDocAsync(op.Kind, id, op.Version, ct);
                changes.Add(new TdChange(op.Kind, id, doc.Data, null));
                // Drops cached keys owned by the deleted id so a later operation in this batch may
                // reuse them.
                if (td.Key is not null && keyCache.TryGetValue(op.Kind, out var removed))
                {
                    // Copie des clés avant suppression : jamais une mutation pendant l'énumération.
                    foreach (var stale in removed.Where(kv => kv.Value == id).Select(kv => kv.Key).ToList())
                    {
                        removed.Remove(stale);
                    }
                }
                continue;
            }

            var existing = await tx.TradeDocAsync(op.Kind, id, true, ct);
            // En reprise, une fiche déjà existante ne se réécrit pas.
            if (TdImport && existing is not null) { throw RuleError("IMPORT_CREATE_ONLY", "Reprise : ce document existe déjà — il ne se réécrit pas par une reprise. / الاسترجاع: هذه الوثيقة موجودة مسبقا — لا يعاد كتابتها بالاسترجاع.", 409); }
            // A missing document counts as version 0, so a creation must send 0; a document stored
            // at version 3 needs op.Version 3 and is saved as 4.
            if ((existing?.Item1 ?? 0) != op.Version)
            {
                throw new RuleException("VERSION_CONFLICT", "Données modifiées entre-temps sur un autre poste. / عدلت البيانات في الأثناء على جهاز آخر.", 409);
            }

            var data = op.Data ?? throw new RuleException("INVALID_REQUEST", "Document vide. / وثيقة فارغة.", 422);
            // When a scoped validator exists, it is used instead of Validate and also receives the
            // scope; its result is what gets stored.
            var canonical = td.Scoped is not null
                ? await td.Scoped(data, tx, today, id, scope)
                : await td.Validate(data, tx, today, id);
            // The previously stored Data, or null on creation, recorded as the change's before
            // value.
            System.Text.Json.JsonElement? before = existing is null ? null : System.Text.Json.JsonSerializer.Deserialize<TdItem>(existing.Value.Item2, Wire.Json)!.Data;
            await TdKeyCheckAsync(tx, op.Kind, td, id, canonical, before, keyCache, ct);
            var saved = new TdItem(id, op.Version + 1, canonical);
            // op.Version is passed as the expected current version alongside the new one.
            await tx.SaveTradeDocAsync(op.Kind, id, saved.Version, System.Text.Json.JsonSerializer.Serialize(saved, Wire.Json), op.Version, ct);
            changes.Add(new TdChange(op.Kind, id, before, canonical));
        }

        // Runs once, after every operation, with the changes in processing order.
        await TdAfterAsync(tx, scope, changes, ct);
        return changes;
    }
}
