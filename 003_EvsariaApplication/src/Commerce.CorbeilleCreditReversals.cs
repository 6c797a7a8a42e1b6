using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    // Identité d’impression : même source côté serveur pour les UIs lourdes et les
    // documents web. Le logo est rendu DANS le HTML (base64) plutôt que référencé par
    // URL : les pages web parlent à un service worker qui n’intercepte pas les sous-
    // ressources, et une image inline ne dépend ni du réseau ni du cache. Si le logo a
    // disparu (hash orphelin), rien n’est imprimé : la carte de visite n’impose pas de bloc.
    public async Task<PrintIdentity> PrintIdentityAsync(Scope scope, Guid? customerId = null,
        Guid? supplierId = null, CancellationToken ct = default)
    {
        scope.Demand(Permission.PosSell);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var ready = await tx.CompanyReadyAsync(ct);
        // Before install, an empty profile keeps printing possible, with no logo. Nothing is
        // written from it.
        var company = ready ? await tx.CompanyAsync(ct) : new CompanyProfile("", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "",
            true, null, null, 0, null, null, true, 0, null, null, false, null);
        string? logo = null;
        // The logo is fetched only when a hash is recorded. A missing blob leaves logo null
        // instead of failing.
        if (ready && company.LogoHash is not null && await tx.CompanyLogoAsync(ct) is (var bytes, var type))
            logo = $"data:{type};base64,{Convert.ToBase64String(bytes)}";
        // La partie de l’impression : le client du compte, sinon le fournisseur. Une partie
        // absente ou anonyme passe à null : rien n’est imprimé.
        PrintParty? party = null;
        // A customer id takes precedence: when it is given, the supplier is ignored even if the
        // customer is not found.
        if (customerId is { } cid && await tx.CustomerAsync(cid, ct) is { } c)
        {
            // WALKIN : partie passe-partout — « Client comptoir » n’est pas une identité à
            // imprimer sur un justificatif remis au client.
            if (!WalkInRules.Is(c)) party = CompanyRules.Party(c.Name, c.Code, c.Details);
        }
        else if (supplierId is { } sid && await tx.SupplierAsync(sid, false, ct) is { } s)
        {
            // A supplier without details gets minimal ones built from its phone, address, and tax
            // id.
            party = CompanyRules.Party(s.Name, s.Code, s.Details ?? new PartnerDetails(
                s.Phone, s.Address, null, null, null, s.TaxId, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null));
        }
        return new PrintIdentity(company, logo, party, LicencePolicy.Licensed());
    }

    // Fiche société : garde commune (install). Une fiche vide n’est écrite nulle part.
    private static async Task RequireCompanyAsync(IUnitOfWork tx, CancellationToken ct)
    {
        // Shared guard that refuses with 409 while the company profile is not installed.
        if (!await tx.CompanyReadyAsync(ct))
            throw new RuleException("COMPANY_NOT_INSTALLED", "Fiche de l’entreprise non installée : lancer le serveur une fois avec --init-company après sauvegarde. / بطاقة المؤسسة غير مثبتة: شغّل الخادم مرة واحدة مع --init-company بعد النسخ الاحتياطي.", 409);
    }

    // ---------- Corbeille ----------
    private static async Task<List<(int Version, CorbeilleEntry E)>> CorbeilleAllAsync(IUnitOfWork tx, CancellationToken ct) =>
        (await tx.TradeDocsAsync("corbeille", ct)).Select(x => (x.Version,
            JsonSerializer.Deserialize<CorbeilleEntry>(x.Json, Wire.Json)!)).ToList();
    private static async Task<int> CorbeillePurgeAsync(IUnitOfWork tx, DateTimeOffset now, CancellationToken ct)
    {
        // Returns the number of expired entries deleted. Each deletion checks the version it read.
        var n = 0;
        foreach (var (version, e) in await CorbeilleAllAsync(tx, ct))
            if (CorbeilleRules.Expired(e, now)) { await tx.DeleteTradeDocAsync("corbeille", e.Id, version, ct); n++; }
        return n;
    }
    // Liste seule : purge d’abord (ce qui a 30 j part ici même), puis vue.
    public async Task<CorbeilleList> CorbeilleAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.PosSell);
        var now = _timeProvider.GetUtcNow();
        List<(int Version, CorbeilleEntry E)> all;
        {
            await using var tx = await _dataStore.BeginReadAsync(scope, ct);
            // Before trade documents exist, the list is empty with a 30-day retention and nothing
            // hidden.
            if (!await tx.TradeDocsReadyAsync(ct)) return new CorbeilleList(30, Array.Empty<CorbeilleView>(), 0);
            all = await CorbeilleAllAsync(tx, ct);
        }
        // Purge PASSIVE : déclenchée par la lecture si du périmé est repéré. Si l’écriture
        // avorte, la liste est simplement relue au prochain passage, jamais d’erreur
        // remontée au lecteur.
        if (all.Any(x => CorbeilleRules.Expired(x.E, now)))
            try { await ExecuteAsync(scope, Permission.PosSell, Guid.NewGuid(), "corbeille.purged", new { now },
                async tx => (await CorbeillePurgeAsync(tx, now, ct), Guid.Empty), ct); } catch (RuleException) { }
        // Only the entries the caller may see (CorbeilleRules.Visible). The view is capped at 500 newest
        // entries. The third field counts the hidden rest: for example, 620 live entries give 500 shown and 120 hidden.
        var live = all.Where(x => !CorbeilleRules.Expired(x.E, now) && CorbeilleRules.Visible(x.E, scope)).OrderByDescending(x => x.E.DeletedAt).ToList();
        return new CorbeilleList(30,
            live.Take(500).Select(x => CorbeilleRules.View(x.E, now, scope.UserId)).ToArray(),
            Math.Max(0, live.Count - 500));
    }

    // Dépôt depuis un bureau : purge au passage et plafond FIFO 200 par auteur imposés ici.
    public Task<CorbeilleView> PutCorbeilleAsync(Scope scope, Guid commandId, CorbeillePut request, CancellationToken ct = default) =>
        ExecuteAsync(scope, CorbeilleRules.PermissionFor(request?.Space ?? "", request?.Type ?? ""), commandId,
            "corbeille.put", request, async tx =>
            {
                await RequireTradeDocsAsync(tx, ct);
                // The bin lock serialises concurrent deposits, so the purge, the write, and the
                // 200 cap below see one consistent set of entries.
                await tx.LockAsync("corbeille", ct);
                var now = _timeProvider.GetUtcNow();
                await CorbeillePurgeAsync(tx, now, ct);
                var users = await BoUsersAsync(tx, ct);
                // Falls back to a role label when the user is not in the back-office list.
                var name = users.GetValueOrDefault(scope.UserId) ?? (scope.Role == Role.Admin ? "Responsable" : "Vendeur");
                var entry = CorbeilleRules.Entry(request!, now, scope.UserId, name);
                if (request!.PurchaseDraftId is { } drafted)
                {
                    // L’atomicité source/corbeille vaut aussi pour les autres postes, y compris
                    // sans version : le verrou métier sérialise ce garde-fou avec SavePurchase.
                    if (request.Space != "achats" || request.Type != "commande" ||
                        drafted != request.Id)
                        throw new RuleException("INVALID_ID", "Brouillon invalide. / مسودة غير صالحة.", 422);
                    // The per-draft lock is taken before the existence check, so a concurrent save
                    // or deletion of the same draft cannot slip between the check and the delete.
                    await tx.LockAsync("purchase-draft:" + drafted, ct);
                    if (await tx.PurchaseDraftAsync(drafted, ct) is null)
                        throw new RuleException("NOT_FOUND", "Brouillon introuvable (déjà validé ou supprimé sur un autre poste). / المسودة غير موجودة (أُكّدت أو حُذفت على جهاز آخر).", 404);
                    // A missing draft version is passed as 0.
                    await tx.DeletePurchaseDraftAsync(drafted, request.PurchaseDraftVersion ?? 0, ct);
                }
                // Re-depositing the same id overwrites the entry: the version goes from the
                // current one plus 1, or from 0 to 1 on a first deposit.
                var cur = await tx.TradeDocAsync("corbeille", entry.Id, true, ct);
                await tx.SaveTradeDocAsync("corbeille", entry.Id, (cur?.Version ?? 0) + 1,
                    JsonSerializer.Serialize(entry, Wire.Json), cur?.Version ?? 0, ct);
                // Le plafond : au-delà de 200, les plus vieux de CET auteur disparaissent
                // (le dépôt venu du poste d’un autre ne se prend pas la corbeille d’ici).
                var remaining = (await CorbeilleAllAsync(tx, ct)).Where(x => x.E.DeletedBy == scope.UserId && x.E.Id != entry.Id && !CorbeilleRules.Expired(x.E, now))
                    .OrderByDescending(x => x.E.DeletedAt).ThenByDescending(x => x.E.Id).ToList();
                // remaining excludes the new entry, so keeping 199 others plus the new one gives
                // the cap of 200. For example, with 205 older entries, the 6 oldest by DeletedAt
                // are dropped, with the id breaking ties.
                foreach (var drop in remaining.Skip(199))
                    await tx.DeleteTradeDocAsync("corbeille", drop.E.Id, drop.Version, ct);
                return (CorbeilleRules.View(entry, now, scope.UserId), entry.Id);
            }, ct);

    // UN élément relu par id (le lecteur voit les siens, le gestionnaire tout) ; absent
    // (déjà purgé ou restauré sur un autre poste) = STALE.
    private async Task<(int Version, CorbeilleEntry E)> CorbeilleOneAsync(IUnitOfWork tx, Scope scope, Guid id, CancellationToken ct)
    {
        if (!await tx.TradeDocsReadyAsync(ct))
            throw new RuleException("STALE", "Élément déjà restauré ou purgé ailleurs. / العنصر مُستعاد أو مُطهّر في مكان آخر.", 409);
        var si = await tx.TradeDocAsync("corbeille", id, false, ct);
        if (si is null)
            throw new RuleException("STALE", "Élément déjà restauré ou purgé ailleurs. / العنصر مُستعاد أو مُطهّر في مكان آخر.", 409);
        var (version, json) = si.Value;
        var e = JsonSerializer.Deserialize<CorbeilleEntry>(json, Wire.Json)!;
        // Non-admins may act only on their own entries. An admin may act on any entry.
        if (scope.Role != Role.Admin && e.DeletedBy != scope.UserId)
            throw new RuleException("FORBIDDEN", "Élément d’un autre utilisateur. / عنصر مستخدم آخر.", 403);
        return (version, e);
    }
    public Task<CorbeilleRestored> RestoreCorbeilleAsync(Scope scope, Guid commandId, CorbeilleAction request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.PosSell, commandId, "corbeille.restored", request, async tx =>
        {
            var (version, e) = await CorbeilleOneAsync(tx, scope, request.Id, ct);
            // Restore only removes the entry and hands the stored data back. The deletion checks
            // the version read above, so two stations cannot both restore the same entry.
            await tx.DeleteTradeDocAsync("corbeille", e.Id, version, ct);
            return (new CorbeilleRestored(CorbeilleRules.View(e, _timeProvider.GetUtcNow(), scope.UserId), e.Data), e.Id);
        }, ct);
    public Task<EntityResult> DeleteCorbeilleAsync(Scope scope, Guid commandId, CorbeilleAction request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.PosSell, commandId, "corbeille.deleted", request, async tx =>
        {
            var (version, e) = await CorbeilleOneAsync(tx, scope, request.Id, ct);
            await tx.DeleteTradeDocAsync("corbeille", e.Id, version, ct);
            return (new EntityResult(e.Id, 0), e.Id);
        }, ct);

    // Émission d’un document d’avoir dans une transaction : la vente est verrouillée, l’avoir
    // relu sur cette facture, et l’appelant apprend si un reversal existe déjà pour lui.
    public async Task<T> WithCreditDocumentScopeAsync<T>(Scope scope, Guid saleId, Guid creditId,
        Func<Sale, CustomerCredit, bool, Task<T>> issue, CancellationToken ct = default)
    {
        scope.Demand(Permission.SaleEdit);
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        // The same "sale:" lock key as the reversal path, so a document issue and a reversal of
        // the same sale cannot interleave.
        await tx.LockAsync("sale:" + saleId, ct);
        var sale = await tx.SaleAsync(saleId, false, ct) ?? throw new RuleException("NOT_FOUND",
            "Vente introuvable. / البيع غير موجود.", 404);
        var credit = (await tx.CustomerCreditsAsync(saleId, ct)).SingleOrDefault(x => x.Id == creditId)
            ?? throw new RuleException("CREDIT_NOT_FOUND", "Avoir introuvable pour cette facture. / الإشعار الدائن غير موجود لهذه الفاتورة.", 404);
        // open is true when any reversal already exists for this credit. The callback decides what
        // to issue from it; nothing is refused here.
        var open = (await tx.CustomerCreditReversalsAsync(saleId, ct)).Any(x => x.CreditId == creditId);
        return await issue(sale, credit, open);
    }


    // Reversal complet de l’avoir CLIENT : verrou de la vente, contrôles, puis, avec le
    // retour, reversal du retour PHYSIQUE attaché (motif obligatoire), et enfin
    // enregistrement de l’annulation de l’avoir.
    public async Task<CustomerCreditReversal> ReverseCustomerCreditAsync(Scope scope, Guid commandId,
        ReverseCustomerCredit request, CancellationToken ct = default)
    {
        // Stock permissions are checked on a separate read before the write transaction. Apply is
        // required only when the sale has a customer delivery. The delivery branch demands Apply
        // again inside the transaction, because the sale may have changed between the two reads.
        if (request.WithReturn)
        {
            scope.Demand(Permission.StockAdjust);
            await using var read = await _dataStore.BeginReadAsync(scope, ct);
            if ((await read.SaleAsync(request.SaleId, false, ct))?.CustomerDeliveryId is { })
                scope.Demand(Permission.StockAdjustApply);
        }
        return await ExecuteAsync(scope, Permission.SaleEdit, commandId, "customer.credit.reversed", request,
            async tx =>
            {
                // The sale lock is taken before the sale is re-read, so checks and reversal rows
                // see one consistent sale. WithCreditDocumentScopeAsync takes the same key.
                await tx.LockAsync("sale:" + request.SaleId, ct);
                var sale = await tx.SaleAsync(request.SaleId, true, ct) ?? throw new RuleException(
                    "NOT_FOUND", "Vente introuvable. / البيع غير موجود.", 404);
                await RequireNoDocumentTransferAsync(tx, sale.Id, ct);
                var at = _timeProvider.GetUtcNow();
                var target = CreditReversalRules.Check(sale, request,
                    await tx.ActiveCustomerCreditsAsync(sale.Id, ct),
                    (await tx.CustomerRefundsAsync(sale.Id, ct)).Count > 0,
                    await tx.CustomerScheduleAsync(sale.Id, ct), at);
                // Le retour DE LA MÊME livraison : la remise en stock est ANNULÉE par le
                // reversal du retour physique, pas contournée. Sans retour, une sortie
                // restituée en stock est refusée.
                if (sale.CustomerDeliveryId is { } did)
                {
                    // Returns already reversed are excluded, so a return is never reversed twice.
                    // On a delivery, the first unreversed return whose reference matches the
                    // credit number is chosen.
                    var undone = (await tx.CustomerReturnReversalsAsync(did, ct))
                        .Select(r => r.ReturnId).ToHashSet();
                    if (await tx.CustomerReturnsAsync(did, ct) is var returns
                        && returns.FirstOrDefault(r => r.Reference == target.Number && !undone.Contains(r.Id)) is { } ret)
                    {
                        // A credit that put goods back in stock cannot be reversed alone. The
                        // caller must set WithReturn, which also reverses the return in this same
                        // transaction.
                        if (!request.WithReturn)
                            throw new RuleException("CREDIT_HAS_RETURN",
                                $"Cet avoir a remis des articles en stock (retour {ret.Number}) : annulez d’abord ce retour, puis l’avoir. / هذا الإشعار أعاد مواد إلى المخزون (الإرجاع {ret.Number}): ألغِ هذا الإرجاع أولا، ثم الإشعار.", 409);
                        scope.Demand(Permission.StockAdjustApply);
                        var reversedReturn = await ReverseReturnInTxAsync(tx, scope,
                            new ReverseCustomerReturn(did, ret.Id, request.Reason), ct);
                        await tx.AuditAsync("customer.return.reversed", reversedReturn.Id, ct);
                    }
                }
                else
                {
                    var undonePos = (await tx.PosReturnReversalsAsync(sale.Id, ct))
                        .Select(r => r.ReturnId).ToHashSet();
                    var posCandidates = (await tx.PosReturnsAsync(sale.Id, ct))
                        .Where(r => r.Number == target.Reference && !undonePos.Contains(r.Id)).ToArray();
                    // On the counter path, more than one unreversed return matching the credit
                    // reference is refused instead of picking one arbitrarily.
                    if (posCandidates.Length > 1)
                        throw ReturnIdentityError("RETURN_INTEGRITY",
                            "Lien avoir et retour ambigu.", "رابط الإشعار والإرجاع غير واضح.");
                    if (posCandidates.SingleOrDefault() is { } posReturn)
                    {
                        if (!request.WithReturn)
                            throw ReturnIdentityError("CREDIT_HAS_RETURN",
                                "Annulez l’avoir avec son retour physique.", "ألغ الإشعار مع إرجاعه الفعلي.");
                        var reversedPosReturn = await ReversePosReturnInTxAsync(tx, scope,
                            new ReversePosReturn(sale.Id, posReturn.Id, request.Reason), ct,
                            null, target.Id);
                        await tx.AuditAsync("pos.return.reversed", reversedPosReturn.Id, ct);
                    }
                }
                // Indexing with ^1 assumes at least one credit exists for the sale. Check has
                // already resolved a target credit at this point. The last credit id and the
                // schedule version record the state the reversal was made against.
                var issuedBefore = await tx.CustomerCreditsAsync(sale.Id, ct);
                var lastIssued = issuedBefore[^1].Id;
                var versions = await tx.CustomerScheduleHistoryAsync(sale.Id, ct);
                var scheduleVersion = versions.LastOrDefault()?.Version ?? 0;
                var number = await CustomerNumberAsync(tx, "EA", at, ct);
                // The reason is required and limited to 240 characters through Rules.Text,
                // labelled "Motif".
                var value = new CustomerCreditReversal(Guid.NewGuid(), sale.Id, target.Id, number,
                    target.TotalMinor, Rules.Text(request.Reason, "Motif", 240), at, scope.UserId,
                    lastIssued, scheduleVersion);
                await tx.AddCustomerCreditReversalAsync(value, ct);
                await LoyaltyCreditReversedAsync(tx, scope, sale, target, ct);
                // Faute entre deux tables d'annulation : rollback intégral.
                _faults.Hit("after-customer-credit-reversal");
                return (value, value.Id);
            }, ct);
    }

    public async Task<IReadOnlyList<CustomerCreditReversal>> CustomerCreditReversalsAsync(Scope scope, Guid saleId, CancellationToken ct = default)
    {
        scope.Demand(Permission.SaleEdit);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        _ = await tx.SaleAsync(saleId, false, ct) ?? throw new RuleException("NOT_FOUND", "Vente introuvable. / البيع غير موجود.", 404);
        return await tx.CustomerCreditReversalsAsync(saleId, ct);
    }


}
