using System.Security.Cryptography;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>Saves the counter table. Changing the number format of the legal series (F, AC) or
    /// jumping their counter requires the skip right and is written to the audit log, every skipped
    /// number included (or the skipped range, beyond 500). Only the manager may change whether the
    /// number of a replaced quote is taken back. / يحفظ جدول العدّادات. تغيير صيغة أرقام السلاسل
    /// القانونية (F، AC) أو القفز في عدّادها يتطلب حق القفز ويُسجَّل في سجل التدقيق. المسؤول وحده يضبط
    /// استرجاع رقم عرض سعر معوَّض.</summary>
    public async Task<(DocumentNumberingView View, Guid SiteId)> SaveNumberingAsync(
        IUnitOfWork tx, ChangeDocumentNumbering request, RequestScope scope, CancellationToken ct)
    {
        if (!await tx.NumberingReadyAsync(ct))
            throw new RuleException("NUMBERING_NOT_INSTALLED", "Numérotation réglable non installée sur cette base : lancer le serveur une fois avec --init-document-numbering après sauvegarde. / الترقيم القابل للضبط غير مثبت في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-document-numbering بعد النسخ الاحتياطي.", 409);
        // The lock is taken before reading the table, so the version check below and the save at
        // the end see the same state when two saves run at once.
        await tx.LockAsync("document-numbering", ct);
        var old = await tx.DocumentNumberingAsync(ct);
        // The client must send the version it loaded. A mismatch means another save came in
        // between, so the request is refused instead of overwriting it.
        if (old.Version != request.ExpectedVersion)
            throw new RuleException("VERSION_CONFLICT", "La numérotation a été modifiée entre-temps. Rechargez la page. / عُدّل الترقيم في الأثناء. أعد تحميل الصفحة.", 409);

        var now = clock.GetUtcNow();
        var yearNow = AlgYear(now);
        var validated = DocumentNumbers.Validate(request, old.Version + 1, now, scope.UserId)
            with { ReleaseNumbers = request.ReleaseNumbers ?? old.ReleaseNumbers };
        if (validated.ReleaseNumbers != old.ReleaseNumbers && scope.Role != Role.Manager)
            throw new RuleException("FORBIDDEN", "« Reprendre le numéro d’un devis remplacé » se règle par le responsable. / « استرجاع رقم عرض سعر معوَّض » يضبطه المسؤول.",
                403) { Details = new { Required = "Manager" } };
        if (validated.ReleaseNumbers != old.ReleaseNumbers)
            await tx.AuditAsync($"numbering.release-numbers:{(validated.ReleaseNumbers ? "on" : "off")}", scope.SiteId, ct);

        foreach (var kind in new[] { "F", "AC" })
        {
            var oldFormat = DocumentNumbers.For(old, kind);
            var newFormat = DocumentNumbers.For(validated, kind);
            // Unchanged formats need no right and leave no audit entry. Only a real difference on
            // F or AC does.
            if (oldFormat == newFormat) continue;
            RequireSkipRight(scope, request, kind,
                $"changer la forme des numéros ({DocumentNumbers.Format(oldFormat, yearNow, 1)} → {DocumentNumbers.Format(newFormat, yearNow, 1)})",
                $"تغيير صيغة الأرقام ({DocumentNumbers.Format(oldFormat, yearNow, 1)} → {DocumentNumbers.Format(newFormat, yearNow, 1)})");
            await tx.AuditAsync($"numbering.format:{kind}:{DocumentNumbers.Format(oldFormat, yearNow, 1)}->{DocumentNumbers.Format(newFormat, yearNow, 1)} | {request.Reason.Trim()}",
                scope.SiteId, ct);
        }

        foreach (var n in request.NextNumbers ?? Array.Empty<NumberingNext>())
        {
            var format = validated.Formats.FirstOrDefault(x => x.Kind == n.Kind)
                ?? throw new RuleException("INVALID_NUMBERING", "Type de document inconnu dans la numérotation. / نوع وثيقة غير معروف في الترقيم.", 422);
            var period = DocumentNumbers.Period(format, yearNow);
            var current = await tx.NumberingNextAsync(n.Kind, period, yearNow, ct);
            // Resending the current value is a no-op. It passes even on legal series without the
            // skip right.
            if (n.Next == current) continue;
            // Counters never go backwards, so numbers already issued cannot be issued twice.
            if (n.Next < current)
                throw new RuleException("NUMBER_BACKWARDS", $"{DocumentNumbers.Label(n.Kind)} : le prochain numéro ne peut pas être inférieur à {current}, déjà atteint. / {DocumentNumbers.Label(n.Kind)}: الرقم الموالي لا يمكن أن يكون أقل من {current}، الذي تم بلوغه.", 422);
            if (n.Next > 999_999_999)
                throw new RuleException("NUMBER_TOO_LARGE", $"{DocumentNumbers.Label(n.Kind)} : prochain numéro trop grand. / {DocumentNumbers.Label(n.Kind)}: الرقم الموالي كبير جدا.", 422);
            // A jump on a legal series needs the skip right and leaves every skipped number in the audit log.
            if (n.Kind is "F" or "AC")
            {
                RequireSkipRight(scope, request, n.Kind,
                    $"sauter de {current} à {n.Next}", $"القفز من {current} إلى {n.Next}");
                await tx.AuditAsync($"numbering.skip:{n.Kind}:{current}->{n.Next} | {request.Reason.Trim()}",
                    scope.SiteId, ct);
                // Up to 500 skipped numbers are logged one entry each; a larger jump logs a single
                // range entry. For example, going from 100 to 104 logs 100, 101, 102 and 103.
                if (n.Next - current <= 500)
                    for (var skipped = current; skipped < n.Next; skipped++)
                        await tx.AuditAsync($"numbering.skipped:{n.Kind}:{DocumentNumbers.Format(format, yearNow, skipped)}",
                            scope.SiteId, ct);
                else
                    await tx.AuditAsync($"numbering.skipped:{n.Kind}:{DocumentNumbers.Format(format, yearNow, current)}..{DocumentNumbers.Format(format, yearNow, n.Next - 1)}",
                        scope.SiteId, ct);
            }
            // This runs after the audit entries, so a raise on F or AC is never stored without its
            // log.
            await tx.RaiseNumberingCounterAsync(n.Kind, period, yearNow, n.Next, ct);
        }
        await tx.SaveDocumentNumberingAsync(validated, request.ExpectedVersion, ct);
        // The view is built inside the same transaction, so it shows the values just saved.
        return (await ViewAsync(tx, yearNow, ct, manager: true), scope.SiteId);
    }
}
