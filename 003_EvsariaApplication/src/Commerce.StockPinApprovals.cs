using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>Validates a discount code and names its holder; throws <c>DISCOUNT_PIN_INVALID</c> on a
    /// bad or absent code.</summary>
    public async Task<PinUser> ApproveDiscountPinAsync(Scope scope, string pin, CancellationToken ct = default)
    {
        scope.Demand(Permission.Discount);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        if (!await tx.StockOverrideReadyAsync(ct))
            throw new RuleException("MODULE_NOT_INSTALLED", "Codes de caisse non installés sur cette base. / رموز الصندوق غير مثبتة في هذه القاعدة.", 409);
        var id = await VerifyPinAsync(tx, scope, pin ?? "", CanDiscountPinAsync, "DISCOUNT_PIN_INVALID", ct);
        var names = await OverrideUserNamesAsync(tx, ct);
        return new PinUser(id, names.GetValueOrDefault(id, "Responsable"), await IsManagerAsync(tx, id, ct) ? "manager" : "seller");
    }

    /// <summary>Identifies the user behind a pin code <b>without any session</b> — used by a kiosk to log a
    /// cashier in by code alone. It goes through the same guarded verification as the stock override
    /// (per-kiosk guard keys, 4–8 digits only). Failure is the same flat <c>PIN_INVALID</c> as everywhere:
    /// the kiosk never learns *why* a code failed.</summary>
    public async Task<PinIdentity> IdentifyByPinAsync(Scope scope, string pin, CancellationToken ct = default)
    {
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        if (!await tx.StockOverrideReadyAsync(ct)) throw new RuleException("MODULE_NOT_INSTALLED", "Codes de caisse non installés sur cette base. / رموز الصندوق غير مثبتة في هذه القاعدة.", 409);
        try
        {
            // Any holder of a matching code is accepted here except a deactivated named account, whose
            // code counts as a miss; the other restriction is the guarded verification itself.
            var id = await VerifyPinAsync(tx, scope, pin ?? "", static async (t, u, c) => !await t.UsersReadyAsync(c) || await t.AppUserAsync(u, c) is not { Active: false }, "PIN_INVALID", ct);
            var role = await IsManagerAsync(tx, id, ct) ? "manager" : "seller";
            string label;
            var user = await tx.UsersReadyAsync(ct)
                ? await tx.AppUserAsync(id, ct)
                : null;
            if (user is not null) label = user.DisplayName;
            else if (id == BuiltInManager || id == BuiltInSeller)
                label = (await OverrideUserNamesAsync(tx, ct)).GetValueOrDefault(id, role == "manager" ? "Responsable" : "Vendeur");
            else
            {
                // A code registered for a *named* account that no longer exists: treated exactly like
                // a code that doesn't exist at all, so nothing distinguishes "wrong code" from "gone".
                var pins = (await PinsAsync(tx, ct)).Item1;
                // If any named account holds a code, an orphaned match is answered with the same
                // PIN_INVALID as a wrong code; only with built-in codes alone does it fall back to
                // a built-in label.
                if (pins.Any(p => p.UserId != BuiltInManager && p.UserId != BuiltInSeller)) throw new RuleException("PIN_INVALID", "Code incorrect. / الرمز خاطئ.", 409);
                label = (await OverrideUserNamesAsync(tx, ct)).GetValueOrDefault(id, role == "manager" ? "Responsable" : "Vendeur");
            }
            return new PinIdentity(id, user?.Username ?? label, label, role, user?.Permissions ?? []);
        }
        catch (RuleException ex) when (ex.Code == "PIN_AMBIGUOUS") { throw new RuleException("PIN_INVALID", "Code incorrect. / الرمز خاطئ.", 409); }
    }

    /// <summary>True when the user is a manager: an active named account's role decides, otherwise only
    /// the built-in manager qualifies.</summary>
    private static async Task<bool> IsManagerAsync(IUnitOfWork tx, Guid userId, CancellationToken ct)
    {
        try
        {
            // A NotSupportedException from the user store is swallowed, so stores without named
            // accounts fall back to the built-in manager check.
            if (await tx.UsersReadyAsync(ct) && await tx.AppUserAsync(userId, ct) is { } u) return u.Active && u.Role is "Manager";
        }
        catch (NotSupportedException) { }
        return userId == BuiltInManager;
    }

    private static async Task<bool> IsActiveNamedAsync(IUnitOfWork tx, Guid userId, CancellationToken ct)
    {
        try
        {
            if (await tx.UsersReadyAsync(ct) && await tx.AppUserAsync(userId, ct) is { } u) return u.Active;
        }
        catch (NotSupportedException) { }
        // Without a named account, the user is never counted as active here, including for the
        // built-in ids.
        return false;
    }

    /// <summary>The active cashiers whose codes back the picker — manager first. Never a code, never a
    /// hash, never a session: a display name and a role only.</summary>
    public async Task<IReadOnlyList<PinUser>> PinUsersAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.Sale);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        if (!await tx.StockOverrideReadyAsync(ct)) return [];
        var names = await OverrideUserNamesAsync(tx, ct);
        var result = new List<PinUser>();
        foreach (var pin in (await PinsAsync(tx, ct)).Item1)
        {
            AppUser? user = null;
            try { if (await tx.UsersReadyAsync(ct)) user = await tx.AppUserAsync(pin.UserId, ct); }
            catch (NotSupportedException) { }
            if (user is not null)
            {
                // A named account decides on its own: an inactive one is skipped and never falls
                // back to the built-in entries.
                if (user.Active) result.Add(new PinUser(user.Id, user.DisplayName, user.Role == "Manager" ? "manager" : "seller"));
                continue;
            }
            if (pin.UserId == BuiltInManager || pin.UserId == BuiltInSeller)
                result.Add(new PinUser(pin.UserId,
                    names.GetValueOrDefault(pin.UserId, pin.UserId == BuiltInManager ? "Responsable" : "Vendeur"),
                    pin.UserId == BuiltInManager ? "manager" : "seller"));
        }
        // Managers sort before sellers, then by display name.
        return [.. result.OrderBy(u => u.Role == "manager" ? 0 : 1).ThenBy(u => u.Name)];
    }

    /// <summary>Sets (or, with a null/empty <see cref="SetStockPin.Pin"/>, clears) the caller's own stock
    /// code. A manager's code needs at least 6 digits; a code already held by another user is refused.</summary>
    public async Task<StockPinStatus> SetStockPinAsync(Scope scope, SetStockPin request, CancellationToken ct = default)
    {
        scope.Demand(Permission.Sale);
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        if (!await tx.StockOverrideReadyAsync(ct)) throw new RuleException("MODULE_NOT_INSTALLED", "Vente sans stock non installée sur cette base : lancer le serveur une fois avec --init-stock-override après sauvegarde. / البيع بدون مخزون غير مثبت في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-stock-override بعد النسخ الاحتياطي.", 409);
        // The stock-pins lock serializes code changes, so two users cannot both pass the duplicate
        // check with the same new code.
        await tx.LockAsync("stock-pins", ct);
        var now = _timeProvider.GetUtcNow();

        // A null or empty code clears the stored hash without touching the change throttle.
        if (string.IsNullOrEmpty(request?.Pin)) await tx.SetStockPinAsync(scope.UserId, null, now, ct);
        else
        {
            // Code-change throttle: at most 5 changes per dossier+tenant+user per quarter-hour.
            var key = $"{DossierContext.Current}:{scope.TenantId}:{scope.UserId}";
            lock (PinRefusals)
            {
                // The window is fixed, not sliding: it opens on the first change and lasts 15
                // minutes, so 5 changes at minute 0 block further ones until minute 15.
                var window = PinRefusals.TryGetValue(key, out var w) && w.Until > now ? w : (0, now.AddMinutes(15));
                if (window.Item1 >= 5) throw new RuleException("PIN_RATE_LIMIT", "Trop de changements de code : réessayez dans un quart d’heure. / تغييرات كثيرة للرمز: أعد المحاولة بعد ربع ساعة.", 429);
                // The count rises before validation, so a refused code (too short or taken) still
                // uses up one of the 5 changes.
                PinRefusals[key] = (window.Item1 + 1, window.Item2);
            }

            var pinText = StockOverrideRules.Pin(request.Pin);
            // The manager rule applies when either the session role or the stored account role is
            // manager, so a manager account gets no short code through a seller session.
            if (pinText.Length < 6 && (scope.Role == Role.Manager || await IsManagerAsync(tx, scope.UserId, ct)))
                throw new RuleException("PIN_TOO_SHORT", "Code d’un responsable : 6 chiffres au moins. / رمز المسؤول: 6 أرقام على الأقل.", 422);
            // A code must designate exactly one user: refuse another user's code.
            var dup = (await PinsAsync(tx, ct)).Item1.Where(p => p.UserId != scope.UserId);
            // Each other user's hash is checked in turn, because salted hashes cannot be compared
            // directly; the refusal message does not reveal whose code matched.
            foreach (var other in dup)
                if (PasswordHasher.Verify(pinText, other.Hash))
                    throw new RuleException("PIN_TAKEN", "Ce code n’est pas accepté : choisissez-en un autre. / هذا الرمز غير مقبول: اختر رمزا آخر.", 409);
            await tx.SetStockPinAsync(scope.UserId, PasswordHasher.Hash(pinText, PinIterations), now, ct);
        }
        await tx.AuditAsync("stock.pin.changed", scope.UserId, ct);
        await tx.CommitAsync(ct);
        // Recomputed from the request rather than the stored row; a blank code reports no code and
        // no change time.
        var hasPin = !string.IsNullOrEmpty(request?.Pin);
        return new StockPinStatus(true, true, hasPin, hasPin ? now : null, "Forbid", false, false);
    }

    // ---- Stock-document approvals verified server-side --------------------------

    private Task<Guid> VerifyStockPinAsync(IUnitOfWork tx, Scope scope, string pin, CancellationToken ct)
        => VerifyPinAsync(tx, scope, pin, CanHoldPinAsync, "STOCK_PIN_INVALID", ct);

    /// <summary>Validates a cash code (4–8 digits) against this page's guard keys; a lock on any key
    /// refuses at once, and every miss is counted on every key.</summary>
    private async Task<Guid> VerifyPinAsync(IUnitOfWork tx, Scope scope, string pin, Func<IUnitOfWork, Guid, CancellationToken, Task<bool>> allowed, string code, CancellationToken ct)
    {
        var now = _timeProvider.GetUtcNow();
        var keys = GuardKeys(scope);
        // The lock check runs before the code is even parsed, so a locked kiosk is refused without
        // any hashing; the wait is the latest block among all guard keys (NextAllowed), and the
        // message rounds up to at least one minute (e.g. 61 seconds left shows as 2 minutes).
        var until = keys.Max(k => NextAllowed(k, now));
        if (until > now) throw new RuleException("PIN_LOCKED",
            $"Trop de codes erronés : réessayez dans {Math.Max(1, (int)Math.Ceiling((until - now).TotalMinutes))} minute(s), ou le responsable se connecte sur cette caisse. / رموز خاطئة كثيرة: أعد المحاولة بعد {Math.Max(1, (int)Math.Ceiling((until - now).TotalMinutes))} دقيقة، أو يدخل المسؤول على هذا الصندوق.", 429);

        var ambiguous = false;
        // Anything outside 4–8 ASCII digits skips matching entirely but still falls through to the
        // failure counting below, so malformed input costs an attempt like a wrong code.
        if (pin.Length is >= 4 and <= 8 && pin.All(char.IsAsciiDigit))
        {
            var (pins, shared) = await PinsAsync(tx, ct);
            // When codes are not shared, the first stored hash that matches and passes the allowed
            // check wins; in the shared case a code matching two distinct users is refused rather
            // than attributed to either.
            if (!shared)
            {
                foreach (var p in pins)
                    if (PasswordHasher.Verify(pin, p.Hash) && await allowed(tx, p.UserId, ct))
                        return await AcceptApproverAsync(tx, pin, keys, now, p.UserId, ct);
            }
            else
            {
                // Only matches of *distinct users* are ambiguous.
                var hits = pins.Where(p => PasswordHasher.Verify(pin, p.Hash)).Select(p => p.UserId).Distinct().ToArray();
                ambiguous = hits.Length > 1;
                // A single distinct matching user still has to pass the allowed check; if it
                // fails, the attempt counts as a miss.
                if (hits.Length == 1 && await allowed(tx, hits[0], ct)) return await AcceptApproverAsync(tx, pin, keys, now, hits[0], ct);
            }
        }

        // Bound memory: drop stale entries (no backoff, last miss over an hour old) whenever the
        // map exceeds its cap.
        if (PinGuard.Count > KioskMax)
            foreach (var stale in PinGuard.Where(x => IsStaleGuard(x, now)).Select(x => x.Key).ToArray())
                PinGuard.TryRemove(stale, out _);
        // Every guard key of the request is charged for the miss (NextFailure): once its consecutive
        // misses reach the key's GuardLimit, the key is blocked for a backoff that the lock check
        // above enforces.
        foreach (var key in keys)
            PinGuard.AddOrUpdate(key, _ => FirstFailure(now), (_, g) => NextFailure(key, g, now));
        // A code matching several users is not an invalid code, so it gets its own flat 409. Recording it
        // as a failed attempt is fine: it cannot be fixed by trying again with the same code.
        if (ambiguous) throw new RuleException("PIN_AMBIGUOUS", "Ce code ne peut pas servir dans ce dossier : choisissez un code propre à ce dossier (Réglages › Réglages de ce poste › Mon code de caisse). / هذا الرمز لا يصلح في هذا الملف: اختر رمزا خاصا بهذا الملف (الإعدادات › إعدادات هذا الجهاز › رمزي في الصندوق).", 409);
        throw new RuleException(code, "Code incorrect. / الرمز خاطئ.", 409);
    }

    private static string ApprovalFingerprint(Scope scope, string docKind, IEnumerable<(Guid ManagementKey, long Milli)> lines)
    {
        // Lines are sorted by management key before hashing, so the same lines in any order give
        // the same fingerprint; site, user and kind are part of it, so an approval cannot be used
        // by another cashier or on another site.
        var canonical = $"{scope.SiteId:N}|{scope.UserId:N}|{docKind}|" + string.Join(";", lines.OrderBy(l => l.ManagementKey).Select(l => $"{l.ManagementKey:N}:{l.Milli}"));
        // Only the first 32 hex characters (128 bits) of the SHA-256 digest are kept.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonical)))[..32];
    }


    private Task RegularizeShortagesAsync(IUnitOfWork tx, Scope scope, Checkout request, Sale sale, IReadOnlyList<SaleLine> lines, CancellationToken ct)
        => ApproveShortagesAsync(tx, scope, lines.Where(l => l.TrackStock).Select(l => (l.ProductId, l.QuantityMilli)).ToArray(),
            "Sale", sale.Id, sale.Number, sale.PostedAt,
            string.IsNullOrEmpty(request.StockApproval) ? scope.StockApproval : request.StockApproval,
            request.StockConfirm || scope.StockConfirm, ct, false);

    /// <summary>The regularizations with their open count, the override setting and the stock families.</summary>
    public async Task<StockRegularizationsView> StockRegularizationsAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.Stock);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        if (!await tx.StockOverrideReadyAsync(ct)) return new(false, 0, [], StockOverrideSettings.Default, []);
        var names = await OverrideUserNamesAsync(tx, ct);
        var items = (await tx.StockRegularizationsAsync(ct)).Select(r => new StockRegularizationRow(r, names.GetValueOrDefault(r.CashierId, r.CashierId.ToString("N")), r.ApproverId is { } a ? names.GetValueOrDefault(a, a.ToString("N")) : "", r.ResolvedBy is { } b ? names.GetValueOrDefault(b, b.ToString("N")) : "")).ToArray();
        IReadOnlyList<string> fams = [];
        try { fams = await tx.StockFamiliesAsync(ct); } catch (NotSupportedException) { /* module absent */ }
        var open = items.Count(x => x.Item.Status == "Open");
        return new(true, open, items, await tx.StockOverrideSettingsAsync(ct), fams);
    }

    // ---- Settings ---------------------------------------------------------

    /// <summary>Changes the stock override settings, guarded by the expected version.</summary>
    public Task<StockOverrideSettings> ChangeStockOverrideSettingsAsync(Scope scope, Guid commandId, ChangeStockOverrideSettings request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.Stock, commandId, "stock.override.settings.changed", request, async tx =>
        {
            if (!await tx.StockOverrideReadyAsync(ct)) throw new RuleException("MODULE_NOT_INSTALLED", "Vente sans stock non installée sur cette base : lancer le serveur une fois avec --init-stock-override après sauvegarde. / البيع بدون مخزون غير مثبت في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-stock-override بعد النسخ الاحتياطي.", 409);
            // The settings lock together with the version check rejects a concurrent edit; the
            // stored version moves forward by exactly one.
            await tx.LockAsync("stock-override-settings", ct);
            var current = await tx.StockOverrideSettingsAsync(ct);
            if (current.Version != request.ExpectedVersion) throw new RuleException("VERSION_CONFLICT", "Le réglage a été modifié entre-temps. Rechargez la page. / تم تعديل الإعداد في الأثناء. أعد تحميل الصفحة.", 409);
            var next = StockOverrideRules.Validate(request, current.Version + 1, current.Mode);
            await tx.SaveStockOverrideSettingsAsync(next, expectedVersion: request.ExpectedVersion, ct);
            return (next, scope.SiteId);
        }, ct);

    // ---- Stock regularization ---------------------------------------------

    /// <summary>Resolves an open regularization by the operator's decision (Keep, Reverse, Close): the
    /// decision operation of Commerce.RegularizationResolution, which refuses a second resolve of the same row by its
    /// version. The line-based copy is in Unbuilt/Commerce.StockPinApprovals.dup.cs.</summary>
    public async Task<StockRegularization> ResolveStockRegularizationAsync(Scope scope, Guid commandId, ResolveStockRegularization request, CancellationToken ct = default)
    {
        scope.Demand(Permission.Stock);
        return (await ResolveStockRegularizationAsync(request, scope, ct)).Regularization;
    }

    private async Task CancelRegularizationsAsync(IUnitOfWork tx, Scope scope, Guid saleId, string number, CancellationToken ct, HaPosContext? ha = null)
    {
        // A local HA context takes a separate path and skips the module check below.
        if (ha?.Local != null)
        {
            await HaLocalCancelOpenAsync(tx, scope, ha, ct);
            return;
        }
        if (!await tx.StockOverrideReadyAsync(ct)) return;
        var at = _timeProvider.GetUtcNow();
        // Rows are handled in product order, so concurrent cancellations take product locks in the
        // same order.
        var open = (await tx.StockRegularizationsAsync(ct)).Where(x => x.SaleId == saleId && x.Status == "Open").OrderBy(x => x.ProductId).ToArray();
        foreach (var row in open)
        {
            var current = await tx.StockRegularizationAsync(row.Id, true, ct);
            // The row is reread under lock and skipped if another transaction closed it after the
            // list was read.
            if (current is null || current.Status != "Open") continue;
            var product = await tx.ProductAsync(row.ProductId, true, ct);
            Guid? reversal = null;
            if (product is not null)
            {
                var balance = await tx.StockBalanceAsync(product.Id, ct);
                // Only what is actually in stock is withdrawn, and never more than was missing:
                // with 3000 missing and 1200 on hand, 1200 is withdrawn; with stock at zero or
                // below, nothing is withdrawn and no document is written.
                var withdrawn = Math.Min(row.MissingMilli, Math.Max(0, balance.QuantityMilli));
                if (withdrawn > 0)
                {
                    var stock = new StockDocument(Guid.NewGuid(), "Issue", at, scope.UserId, scope.DeviceId, $"Vente {number} annulée : régularisation retirée",
                        [StockRules.Line(product, balance, balance.QuantityMilli - withdrawn)], null, null, null);
                    await WriteStockDocumentAsync(tx, stock, ct);
                    reversal = stock.Id;
                }
            }
            await tx.UpdateStockRegularizationAsync(current with { Version = current.Version + 1, Status = "Cancelled", Note = "Vente annulée", ResolvedAt = at, ResolvedBy = scope.UserId, ReversalDocumentId = reversal }, expectedVersion: current.Version, ct);
        }
    }

    /// <summary>The stored stock settings with their defaults and which stock modules are installed.</summary>
    public async Task<StockSettingsView> StockSettingsAsync(Scope scope, CancellationToken ct = default)
    {
        // Reading settings does not need the settings document permission.
        scope.Demand(Permission.Sale);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var stored = await tx.StockSettingsAsync(ct);
        // Stored settings are returned alongside the defaults and the install flags, whether or
        // not the stock modules are ready.
        var ready = await tx.StockSettingsReadyAsync(ct);
        var warehouses = await tx.WarehousesReadyAsync(ct);
        var lots = await tx.LotsReadyAsync(ct);
        var reorder = await tx.ReorderReadyAsync(ct);
        return new StockSettingsView(
            stored, StockSettings.Default, ready, warehouses, lots, reorder);
    }
}
