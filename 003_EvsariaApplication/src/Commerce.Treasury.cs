/*
 * Keeps a store's cash and bank treasury: it reads an account's dated journal and its
 * reconciliation candidates, and runs commands that change accounts, assign payment methods to
 * accounts, post manual entries, post internal transfers and cancel entries. The two reads call
 * `scope.Demand(Permission.StockMove)` and open a read transaction. The commands pass the same
 * permission, a command id and an event name to `ExecuteAsync`. Each command takes the "treasury"
 * lock before reading the state it checks. Reconciliations act as a date barrier: an account's
 * latest statement date freezes everything dated on or before it. `OpenAccountForEntryAsync` holds
 * the checks that every new entry shares.
 */
namespace Evsaria.Application;

using Evsaria.Core;

/// <summary>Trésorerie : comptes et journaux de caisse/banque, mappage des modes de règlement, journal manuel et
/// virements internes.</summary>
public sealed partial class Commerce
{
    /// <summary>Journal d’un compte sur une période : solde d’ouverture de la période puis mouvements datés. Réservé
    /// <c>StockMove</c> comme tous les lectures de trésorerie.</summary>
    public async Task<AccountJournal> AccountJournalAsync(Scope scope, Guid accountId, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        scope.Demand(Permission.StockMove);
        // A period is valid when `to` is not before `from` and the day numbers differ by at most
        // 366, so it covers 1 to 367 days inclusive. Equal dates give one day. A difference of 367
        // is refused.
        if (to < from || (to.DayNumber - from.DayNumber) > 366)
        {
            throw new RuleException("INVALID_PERIOD", "Choisissez une période de 1 à 367 jours. / اختر فترة من 1 إلى 367 يوما.", 422);
        }

        await using var tx = await this._dataStore.BeginReadAsync(scope, ct);
        await RequireTreasuryAsync(tx, ct);
        var account = await tx.TreasuryAccountAsync(accountId, ct) ?? throw new RuleException("ACCOUNT_NOT_FOUND", "Compte introuvable. / الحساب غير موجود.", 404);

        // Période avant l’ouverture du compte : vide, au solde d’ouverture (l’ouverture est la barrière).
        var start = from < account.OpeningDate ? account.OpeningDate : from;
        // The opening balance of the period is the account's opening balance plus the movements
        // from the opening date up to the day before `start`. When `start` is the opening date
        // itself, the sum is skipped and `before` is just the opening balance.
        var before = account.OpeningBalanceMinor + (start > account.OpeningDate ? await tx.TreasurySumAsync(account.Id, account.OpeningDate, start.AddDays(-1), ct) : 0L);
        // A period that ends before the account opened returns no lines, with both opening and
        // closing equal to the account's opening balance. `from` and `to` are still echoed as
        // requested.
        if (to < account.OpeningDate)
        {
            return new AccountJournal(account, from, to, account.OpeningBalanceMinor, [], account.OpeningBalanceMinor, false);
        }

        // Lines are capped at 2000, and `truncated` reports when the cap was hit. The closing
        // balance comes from a separate sum over the same range, so it does not depend on the cap.
        var (lines, truncated) = await tx.TreasuryLinesAsync(account.Id, start, to, false, 2000, ct);
        var closing = before + await tx.TreasurySumAsync(account.Id, start, to, ct);
        return new AccountJournal(account, from, to, before, lines, closing, truncated);
    }

    /// <summary>Candidats de rapprochement jusqu’à la date du relevé.</summary>
    public async Task<ReconciliationCandidates> ReconciliationCandidatesAsync(Scope scope, Guid accountId, DateOnly statementDate, CancellationToken ct = default)
    {
        scope.Demand(Permission.StockMove);
        await using var tx = await this._dataStore.BeginReadAsync(scope, ct);
        await RequireTreasuryAsync(tx, ct);
        var account = await tx.TreasuryAccountAsync(accountId, ct) ?? throw new RuleException("ACCOUNT_NOT_FOUND", "Compte introuvable. / الحساب غير موجود.", 404);
        var existing = await tx.ReconciliationsAsync(account.Id, ct);
        // The first reconciliation returned is treated as the latest one. The same pattern is used
        // when checking new entries and cancellations.
        var last = existing.FirstOrDefault();
        // A statement date before the opening date gives an empty list without a query. Otherwise
        // every line from the opening date up to the statement date is fetched, capped at 3000.
        var (lines, truncated) = statementDate < account.OpeningDate
            ? (Array.Empty<JournalLine>(), false)
            : await tx.TreasuryLinesAsync(account.Id, account.OpeningDate, statementDate, true, 3000, ct);
        // The starting balance for reconciliation is the last statement's balance, or the
        // account's opening balance if the account was never reconciled.
        return new ReconciliationCandidates(account, statementDate, last?.StatementBalanceMinor ?? account.OpeningBalanceMinor, last?.StatementDate, lines, truncated);
    }

    /// <summary>Crée, modifie, archive ou réactive un compte.</summary>
    public Task<TreasuryAccount> ChangeTreasuryAccountAsync(Scope scope, Guid commandId, ChangeTreasuryAccount request, CancellationToken ct = default)
        => this.ExecuteAsync(scope, Permission.StockMove, commandId, "treasury.account.changed", request, async tx =>
        {
            await RequireTreasuryAsync(tx, ct);
            // The caller supplies the account id, so an empty GUID is refused before any lock or
            // read.
            if (request.Id == Guid.Empty)
            {
                throw new RuleException("INVALID_ID", "Identifiant de compte requis. / معرف الحساب مطلوب.", 422);
            }

            // The lock is taken before reading the account, so the version check, the validations
            // and the save all see one consistent treasury state.
            await tx.LockAsync("treasury", ct);
            var prior = await tx.TreasuryAccountAsync(request.Id, ct);
            // A missing account counts as version 0, so Create must send ExpectedVersion 0. For
            // other actions the value must match the stored version: stored 3 with expected 3
            // passes, and the saved version becomes 4.
            if ((prior?.Version ?? 0) != request.ExpectedVersion)
            {
                throw new RuleException("VERSION_CONFLICT", "Le compte a changé. Rechargez-le. / تغير الحساب. أعد تحميله.", 409);
            }

            var at = this._timeProvider.GetUtcNow();
            // The reason is optional and at most 240 characters for most actions. Archive replaces
            // it with a required text.
            var reason = HrRules.Optional(request.Reason, "Motif", 240);
            TreasuryAccount next;
            switch (request.Action)
            {
                case "Create":
                    if (prior is not null)
                    {
                        throw new RuleException("ACCOUNT_EXISTS", "Ce compte existe déjà. / هذا الحساب موجود مسبقا.", 409);
                    }

                    var existing = await tx.TreasuryAccountsAsync(ct);
                    // With 30 accounts already returned, the 31st is refused.
                    if (existing.Count >= 30)
                    {
                        throw new RuleException("ACCOUNT_LIMIT", "30 comptes au plus par magasin. / 30 حسابا على الأكثر لكل محل.", 422);
                    }

                    var code = TreasuryRules.Code(request.Code);
                    // Uniqueness is checked on the code after `TreasuryRules.Code` has normalized
                    // it, against every account returned.
                    if (existing.Any(x => x.Code == code))
                    {
                        throw new RuleException("DUPLICATE_ACCOUNT_CODE", "Ce code de compte est déjà utilisé. / رمز الحساب هذا مستعمل مسبقا.", 409);
                    }

                    var kind = TreasuryRules.Kind(request.Kind);
                    // New accounts start at version 1, active, with an empty history; the creation
                    // event is appended below. The bank name and RIB are kept only for the Bank
                    // kind and are null for other kinds.
                    next = new TreasuryAccount(
                        request.Id, 1, code, Rules.Text(request.Name, "Nom du compte", 120), kind,
                        kind == "Bank" ? HrRules.Optional(request.BankName, "Banque", 120) : null,
                        kind == "Bank" ? TreasuryRules.Rib(request.Rib) : null,
                        TreasuryRules.Opening(request.OpeningBalanceMinor), TreasuryRules.Date(request.OpeningDate, "Date d’ouverture"),
                        true, at, []);
                    break;
                case "Update":
                    if (prior is null)
                    {
                        throw new RuleException("NOT_FOUND", "Compte introuvable. / الحساب غير موجود.", 404);
                    }

                    var opening = TreasuryRules.Opening(request.OpeningBalanceMinor);
                    var openingDate = TreasuryRules.Date(request.OpeningDate, "Date d’ouverture");
                    // The opening balance and opening date may change only while the account has
                    // no reconciliation, because reconciled balances were built on them. The name
                    // and bank details can always change.
                    if ((opening != prior.OpeningBalanceMinor || openingDate != prior.OpeningDate) && (await tx.ReconciliationsAsync(prior.Id, ct)).Count > 0)
                    {
                        throw new RuleException("ACCOUNT_RECONCILED", "Solde et date d’ouverture sont figés après un premier rapprochement. / الرصيد وتاريخ الفتح ثابتان بعد أول مطابقة.", 409);
                    }

                    // The Kind, Code and Active flag are carried over from `prior`. The bank
                    // fields follow the stored kind, not the request's kind.
                    next = prior with
                    {
                        Version = prior.Version + 1, Name = Rules.Text(request.Name, "Nom du compte", 120),
                        BankName = prior.Kind == "Bank" ? HrRules.Optional(request.BankName, "Banque", 120) : null,
                        Rib = prior.Kind == "Bank" ? TreasuryRules.Rib(request.Rib) : null,
                        OpeningBalanceMinor = opening, OpeningDate = openingDate,
                    };
                    break;
                case "Archive":
                    if (prior is null)
                    {
                        throw new RuleException("NOT_FOUND", "Compte introuvable. / الحساب غير موجود.", 404);
                    }

                    if (!prior.Active)
                    {
                        throw new RuleException("ACCOUNT_TRANSITION", "Ce compte est déjà archivé. / هذا الحساب مؤرشف مسبقا.", 409);
                    }

                    reason = Rules.Text(request.Reason, "Motif d’archivage", 240);
                    // An account that is still the current target of any payment method cannot be
                    // archived. Otherwise new payments would land on an inactive account.
                    if (CurrentTargets(await tx.MethodMappingsAsync(ct)).Contains(prior.Id))
                    {
                        throw new RuleException("ACCOUNT_IN_USE", "Ce compte reçoit encore un mode de règlement : changez d’abord l’affectation. / هذا الحساب ما زال يستقبل طريقة تسديد: غيّر التخصيص أولا.", 409);
                    }

                    next = prior with { Version = prior.Version + 1, Active = false };
                    break;
                case "Reactivate":
                    if (prior is null)
                    {
                        throw new RuleException("NOT_FOUND", "Compte introuvable. / الحساب غير موجود.", 404);
                    }

                    if (prior.Active)
                    {
                        throw new RuleException("ACCOUNT_TRANSITION", "Ce compte est déjà actif. / هذا الحساب نشط مسبقا.", 409);
                    }

                    next = prior with { Version = prior.Version + 1, Active = true };
                    break;
                default:
                    throw new RuleException("ACCOUNT_TRANSITION", "Action inconnue. / عملية غير معروفة.", 409);
            }

            // Every successful action appends one history event with the action name, the user,
            // the time and the reason.
            next = next with { History = [.. next.History, new HrEvent(request.Action, scope.UserId, at, reason)] };
            await tx.SaveTreasuryAccountAsync(next, ct);
            // The tuple gives `ExecuteAsync` the result and the id of the affected account.
            return (next, next.Id);
        }, ct);

    /// <summary>Hôtes courants des trois modes : mapping effectif le plus récent de chaque mode.</summary>
    private static HashSet<Guid> CurrentTargets(IReadOnlyList<MethodMapping> mappings)
        => mappings.GroupBy(m => m.Method).Select(g => g.OrderByDescending(m => m.EffectiveFrom).First().AccountId).ToHashSet();

    /// <summary>Affecte les trois modes de règlement à des comptes actifs à une date ; les espèces vont sur un compte
    /// de caisse. Une date d’effet comprise dans une période déjà rapprochée est refusée.</summary>
    public Task<IReadOnlyList<MethodMapping>> SetMethodMappingAsync(Scope scope, Guid commandId, SetMethodMapping request, CancellationToken ct = default)
        => this.ExecuteAsync(scope, Permission.StockMove, commandId, "treasury.mapping.changed", request, async tx =>
        {
            await RequireTreasuryAsync(tx, ct);
            await tx.LockAsync("treasury", ct);
            var from = TreasuryRules.Date(request.EffectiveFrom, "Date d’effet");
            // `null` asks for the reconciliations of every account, so the effective date must
            // come after the latest statement of any account, not only of the target accounts.
            // With no reconciliations `Max` yields null and no date is refused.
            var lastStatement = (await tx.ReconciliationsAsync(null, ct)).Select(r => (DateOnly?)r.StatementDate).Max();
            if (lastStatement is not null && from <= lastStatement.Value)
            {
                throw new RuleException("MAPPING_LOCKED", $"La période jusqu’au {lastStatement.Value:dd/MM/yyyy} est rapprochée : choisissez une date d’effet postérieure. / الفترة حتى {lastStatement.Value:dd/MM/yyyy} مطابقة: اختر تاريخ سريان لاحقا.", 409);
            }

            var at = this._timeProvider.GetUtcNow();
            var result = new List<MethodMapping>();
            // The three methods are handled in a fixed order: Cash, Transfer, Cheque. Each target
            // is checked for existence, activity and kind before its mapping is saved.
            foreach (var (method, targetId) in new (string, Guid)[] { ("Cash", request.CashAccountId), ("Transfer", request.TransferAccountId), ("Cheque", request.ChequeAccountId) })
            {
                var target = await tx.TreasuryAccountAsync(targetId, ct) ?? throw new RuleException("ACCOUNT_NOT_FOUND", "Compte introuvable pour " + method + ". / الحساب غير موجود لـ " + method + ".", 404);
                if (!target.Active)
                {
                    throw new RuleException("ACCOUNT_ARCHIVED", "Le compte " + target.Code + " est archivé. / الحساب " + target.Code + " مؤرشف.", 409);
                }

                // Only Cash is tied to a kind. Transfer and Cheque may go to any active account,
                // including a cash account.
                if (method == "Cash" && target.Kind != "Cash")
                {
                    throw new RuleException("CASH_TO_BANK", "Les espèces doivent aller sur un compte de caisse. / يجب أن يذهب النقد إلى حساب صندوق.", 422);
                }

                // Mappings are appended, not overwritten. `CurrentTargets` picks, for each method,
                // the mapping with the latest EffectiveFrom: Cash to A from day 10, then to B from
                // day 20, makes B current.
                var mapping = new MethodMapping(method, target.Id, from, scope.UserId, at);
                await tx.SaveMethodMappingAsync(mapping, ct);
                result.Add(mapping);
            }

            // No single aggregate is changed, so `Guid.Empty` is returned as the id.
            return ((IReadOnlyList<MethodMapping>)result, Guid.Empty);
        }, ct);

    /// <summary>Vérifie qu’un compte peut recevoir une écriture datée : actif, date au moins égale à la date
    /// d’ouverture, postérieure au dernier rapprochement du compte et non future.</summary>
    private async Task<TreasuryAccount> OpenAccountForEntryAsync(IUnitOfWork tx, Guid accountId, DateOnly date, CancellationToken ct)
    {
        // The checks run in this order: existence, active, opening date, reconciliation, future.
        // The first failure decides which error the caller sees.
        var account = await tx.TreasuryAccountAsync(accountId, ct) ?? throw new RuleException("ACCOUNT_NOT_FOUND", "Compte introuvable. / الحساب غير موجود.", 404);
        if (!account.Active)
        {
            throw new RuleException("ACCOUNT_ARCHIVED", "Le compte " + account.Code + " est archivé. / الحساب " + account.Code + " مؤرشف.", 409);
        }

        if (date < account.OpeningDate)
        {
            throw new RuleException("BEFORE_OPENING", "Date antérieure à l’ouverture du compte " + account.Code + ". / التاريخ سابق لفتح الحساب " + account.Code + ".", 422);
        }

        var latest = (await tx.ReconciliationsAsync(account.Id, ct)).FirstOrDefault();
        // An entry dated on the latest statement date is refused: with a statement on day D, day D
        // fails and day D+1 passes.
        if (latest is not null && date <= latest.StatementDate)
        {
            throw new RuleException("PERIOD_RECONCILED", $"Le compte {account.Code} est rapproché jusqu’au {latest.StatementDate:dd/MM/yyyy}. / الحساب {account.Code} مطابق حتى {latest.StatementDate:dd/MM/yyyy}.", 409);
        }

        // The upper bound is `TreasuryToday()`, so an entry dated today is accepted.
        if (date > TreasuryToday())
        {
            throw new RuleException("FUTURE_DATE", "Date future non autorisée. / التاريخ المستقبلي غير مسموح.", 422);
        }

        return account;
    }

    /// <summary>Journal manuel signé sur un compte d’un magasin.</summary>
    public Task<TreasuryEntry> AddTreasuryOperationAsync(Scope scope, Guid commandId, AddTreasuryOperation request, CancellationToken ct = default)
        => this.ExecuteAsync(scope, Permission.StockMove, commandId, "treasury.operation.added", request, async tx =>
        {
            await RequireTreasuryAsync(tx, ct);
            if (request.Id == Guid.Empty)
            {
                throw new RuleException("INVALID_ID", "Identifiant requis. / المعرف مطلوب.", 422);
            }

            await tx.LockAsync("treasury", ct);
            // The request id becomes the entry id. It is checked after the lock, so two concurrent
            // requests with the same id cannot both pass.
            if (await tx.TreasuryEntryAsync(request.Id, ct) is not null)
            {
                throw new RuleException("ENTRY_EXISTS", "Cette opération existe déjà. / هذه العملية موجودة مسبقا.", 409);
            }

            var date = TreasuryRules.Date(request.Date, "Date");
            var account = await this.OpenAccountForEntryAsync(tx, request.AccountId, date, ct);
            // A manual entry has kind "Operation", no group id, and a signed amount, so it can be
            // a receipt or a payment. Its history starts with one Create event.
            var entry = new TreasuryEntry(
                request.Id, account.Id, date, "Operation", TreasuryRules.Category(request.Category),
                Rules.Text(request.Label, "Libellé", 160), TreasuryRules.Amount(request.AmountMinor, signed: true),
                null, "Active", this._timeProvider.GetUtcNow(), [new HrEvent("Create", scope.UserId, this._timeProvider.GetUtcNow(), null)]);
            await tx.SaveTreasuryEntryAsync(entry, ct);
            return (entry, entry.Id);
        }, ct);

    /// <summary>Virement interne atomique entre deux comptes du magasin : deux lignes <c>Transfer</c> liées par
    /// <c>TransferId</c>. Catégorie déduite des types de compte.</summary>
    public Task<IReadOnlyList<TreasuryEntry>> AddInternalTransferAsync(Scope scope, Guid commandId, AddInternalTransfer request, CancellationToken ct = default)
        => this.ExecuteAsync(scope, Permission.StockMove, commandId, "treasury.transfer.added", request, async tx =>
            (await this.AddInternalTransferCoreAsync(tx, scope, request, ct), request.Id), ct);

    /// <summary>
    /// `request.Id` becomes the id of the outgoing leg and the GroupId of both legs. The incoming
    /// leg gets a new GUID, and cancellation finds the pair through that GroupId.
    /// </summary>
    private async Task<IReadOnlyList<TreasuryEntry>> AddInternalTransferCoreAsync(IUnitOfWork tx, Scope scope, AddInternalTransfer request, CancellationToken ct)
    {
        await RequireTreasuryAsync(tx, ct);
        if (request.Id == Guid.Empty)
        {
            throw new RuleException("INVALID_ID", "Identifiant requis. / المعرف مطلوب.", 422);
        }

        // The same-account check needs no data, so it runs before the lock.
        if (request.FromAccountId == request.ToAccountId)
        {
            throw new RuleException("SAME_ACCOUNT", "Choisissez deux comptes différents. / اختر حسابين مختلفين.", 422);
        }

        await tx.LockAsync("treasury", ct);
        if (await tx.TreasuryEntryAsync(request.Id, ct) is not null)
        {
            throw new RuleException("ENTRY_EXISTS", "Ce virement existe déjà. / هذا التحويل موجود مسبقا.", 409);
        }

        var date = TreasuryRules.Date(request.Date, "Date");
        var amount = TreasuryRules.Amount(request.AmountMinor, signed: false);
        // Both accounts must pass the entry checks for the same date, so a reconciliation or
        // archive on either side blocks the whole transfer.
        var from = await this.OpenAccountForEntryAsync(tx, request.FromAccountId, date, ct);
        var to = await this.OpenAccountForEntryAsync(tx, request.ToAccountId, date, ct);
        var label = Rules.Text(request.Label, "Libellé", 160);
        var at = this._timeProvider.GetUtcNow();
        var signature = new HrEvent("Create", scope.UserId, at, null);
        // Cash to Bank gives "Remise" and Bank to Cash gives "Retrait". Any other pair, such as
        // Cash to Cash or Bank to Bank, gives "Virement".
        var category = from.Kind == "Cash" && to.Kind == "Bank" ? "Remise" : from.Kind == "Bank" && to.Kind == "Cash" ? "Retrait" : "Virement";
        // The amount is validated as unsigned, then the outgoing leg gets the negative and the
        // incoming leg the positive value. An amount of 5000 gives -5000 and +5000, so the pair
        // sums to zero. Each label names the other account's code.
        var outRow = new TreasuryEntry(request.Id, from.Id, date, "Transfer", category, label + " → " + to.Code, -amount, request.Id, "Active", at, [signature]);
        var inRow = new TreasuryEntry(Guid.NewGuid(), to.Id, date, "Transfer", category, label + " ← " + from.Code, amount, request.Id, "Active", at, [signature]);
        // Both legs are saved in the same unit of work, in the order out then in.
        await tx.SaveTreasuryEntryAsync(outRow, ct);
        await tx.SaveTreasuryEntryAsync(inRow, ct);
        return [outRow, inRow];
    }

    /// <summary>Annule une ligne active du journal, ou un virement interne complet (les deux jambes). Refusé si un
    /// rapprochement couvre la ligne, ou les jambes de son virement.</summary>
    public Task<IReadOnlyList<TreasuryEntry>> CancelTreasuryEntryAsync(Scope scope, Guid commandId, CancelTreasuryEntry request, CancellationToken ct = default)
        => this.ExecuteAsync(scope, Permission.StockMove, commandId, "treasury.entry.cancelled", request, async tx =>
        {
            await RequireTreasuryAsync(tx, ct);
            await tx.LockAsync("treasury", ct);
            // Cancelling by either leg's id works for a transfer, because the whole group is
            // loaded from the GroupId below.
            var entry = await tx.TreasuryEntryAsync(request.Id, ct) ?? throw new RuleException("ENTRY_NOT_FOUND", "Ligne introuvable. / السطر غير موجود.", 404);
            // Opening rows cannot be cancelled here; the opening balance is changed on the account
            // instead.
            if (entry.Kind == "Opening")
            {
                throw new RuleException("OPENING_LOCKED", "Le solde d’ouverture se change sur le compte. / رصيد الافتتاح يغير من الحساب.", 409);
            }

            if (entry.Status != "Active")
            {
                throw new RuleException("ENTRY_CANCELLED", "Cette ligne est déjà annulée. / هذا السطر ملغى مسبقا.", 409);
            }

            var account = await tx.TreasuryAccountAsync(entry.AccountId, ct) ?? throw new RuleException("ACCOUNT_NOT_FOUND", "Compte introuvable. / الحساب غير موجود.", 404);
            var latest = (await tx.ReconciliationsAsync(account.Id, ct)).FirstOrDefault();
            // Same barrier as for new entries: a line dated on or before its account's latest
            // statement date is frozen.
            if (latest is not null && entry.Date <= latest.StatementDate)
            {
                throw new RuleException("ENTRY_RECONCILED", $"Mouvement rapproché au {latest.StatementDate:dd/MM/yyyy}. / حركة مطابقة حتى {latest.StatementDate:dd/MM/yyyy}.", 409);
            }

            // Les deux jambes d’un virement s’annulent ensemble ; refusé si la seconde est rapprochée.
            List<TreasuryEntry>? group = entry.GroupId is not null ? [.. await tx.TreasuryEntriesByTransferAsync(entry.GroupId.Value, ct)] : null;
            // A transfer group is expected to hold exactly two legs. More than two is refused
            // rather than cancelling an unknown set.
            if (group is { Count: > 2 })
            {
                throw new RuleException("TRANSFER_GROUP", "Groupe de virement inconsistant. / مجموعة تحويل غير متسقة.", 422);
            }

            if (group is not null)
            {
                // Each other leg is checked against its own account's latest reconciliation. If
                // that account is not found, the check is skipped for that leg.
                foreach (var leg in group.Where(l => !l.Id.Equals(entry.Id)))
                {
                    var other = await tx.TreasuryAccountAsync(leg.AccountId, ct);
                    var otherLatest = other is null ? null : (await tx.ReconciliationsAsync(other.Id, ct)).FirstOrDefault();
                    if (otherLatest is not null && leg.Date <= otherLatest.StatementDate)
                    {
                        throw new RuleException("TRANSFER_RECONCILED", $"L’autre compte du virement est rapproché au {otherLatest.StatementDate:dd/MM/yyyy}. / الحساب الآخر مطابق حتى {otherLatest.StatementDate:dd/MM/yyyy}.", 409);
                    }
                }
            }

            var at = this._timeProvider.GetUtcNow();
            // A manual entry cancels alone. A transfer cancels every leg of its group, including
            // the requested entry.
            List<TreasuryEntry> targets = group is null ? [entry] : group;
            var result = new List<TreasuryEntry>();
            foreach (var target in targets)
            {
                // Each cancelled entry gets its status set to Cancelled and a Cancel event, all with
                // the same time.
                var next = target with { Status = "Cancelled", History = [.. target.History, new HrEvent("Cancel", scope.UserId, at, request.Reason.Trim())] };
                await tx.SaveTreasuryEntryAsync(next, ct);
                result.Add(next);
            }

            // The requested entry's id is reported as the command's id, even when both transfer
            // legs were cancelled.
            return ((IReadOnlyList<TreasuryEntry>)result, entry.Id);
        }, ct);
}
