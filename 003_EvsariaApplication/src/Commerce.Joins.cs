namespace Evsaria.Application;

/// <summary>
/// The store, clock and fault probe that the constructor of Commerce.13.cs sets, and the other
/// names the Commerce files give them.
/// </summary>
public sealed partial class Commerce
{
    readonly IStore coj;
    readonly TimeProvider cok;

    IStore store => coj;
    IStore db => coj;
    IStore database => coj;
    IStore uow => coj;
    IStore _uow => coj;
    TimeProvider clock => cok;
    TimeProvider _clock => cok;

    /// <summary>The unit of work seen through its purchase-cancellation side (PgUnit is both).</summary>
    static IPurchaseCancellationUnit Pcu(IUnitOfWork tx) => (IPurchaseCancellationUnit)tx;

    /// <summary>
    /// Runs work in one write unit of the store and commits it; a throw leaves nothing written.
    /// The write wrappers of the other files (InTransactionAsync, WriteAsync, RunAtomicAsync, Tx,
    /// ExecuteTransactionAsync, ModifyAsync…) come here.
    /// </summary>
    async Task<T> InTransactionAsync<T>(Scope scope, Func<IUnitOfWork, Task<T>> work, CancellationToken ct)
    {
        await using var tx = await coj.BeginAsync(scope, ct);
        var result = await work(tx);
        _faults.Hit("before-commit");
        await tx.CommitAsync(ct);
        return result;
    }
}

public sealed partial class Commerce
{
    /// <summary>The sup_flags kind under which drawer openings are kept (Commerce.23.cs).</summary>
    private const string DrawerKind = "drawer";

    // Auto-parts price import (Commerce.7): the brand of a supplier reference, the reference without
    // its brand prefix and the family of a part name are Commerce.89's Credit, stripRef and pieceCat.
    private static string Brand(string reference, Supplier sup) { var c = new amn { sup = sup }; return Credit(reference, ref c); }
    private static string Con(string reference) => stripRef(reference);
    private static string Fam(string name) => pieceCat(name);

    // The supplier card the import duties are booked to, matched by name (Commerce.42; ImpReceiveRules' "Douanes" debt).
    private const string DutiesSupplierName = "Douanes";

    // Trade-doc kinds of the habillement stock files (Commerce.29-41), read and written under these names.
    private const string HaLinksKind = "ha.stockLinks";
    private const string HaLinksHistoryKind = "ha.stockLinksHistory";
    private const string HaLocalKind = "ha.localStock";
    private const string HaLocalGrantKind = "ha.localGrant";
    private const string HaReceiptTraceKind = "ha.receiptTrace";
    // The transfer documents are the "ha.coreTransfers" kind that HaTransferReadAsync reads (Commerce.39).
    private const string HaTransferKind = "ha.coreTransfers";
    // Reason prefix of the stock issues that reserve a shop sale's local stock (Commerce.31), recognised by Commerce.32.
    private const string HaLocalReservedReason = "Réserve locale habillement · ";

    // The identity of a habillement model (Commerce.39's HaIdentity): an anonymous type once, compared as JSON.
    private sealed record co<TId, TGrid, TColors, TArchived>(TId id, TGrid grid, TColors colors, TArchived archived);

    /// <summary>A sale whose stock the habillement POS ledger keeps (a "ha.pos" trade doc under the sale id) is changed
    /// only through the habillement POS: the native cancel, return and correction paths refuse it.</summary>
    private static async Task HaPosGuardNativeMutationAsync(IUnitOfWork tx, Guid saleId, CancellationToken ct)
    {
        if (await tx.TradeDocsReadyAsync(ct) && await tx.TradeDocAsync(HaPosKind, saleId, false, ct) is not null)
            throw HaPosError("HA_POS_NATIVE_REFUSED", "Ce ticket est suivi par la caisse habillement : modifiez-le depuis la caisse habillement.", "هذه التذكرة تتبعها صندوق الألبسة: عدّلها من صندوق الألبسة.", 409);
    }

    // Status and movement-kind names the back-office files take with nameof(...) (Commerce.3, Commerce.10):
    // only the names are used, as the stored strings.
    private enum SaleStatus { Posted, Cancelled }
    private enum CashSessionStatus { Open, Closed }
    private enum ExpenseStatus { Active, Cancelled }
    private enum LotMovementKind { WriteOff, WriteOffCancel }
    private enum MovementKind { Receipt, LotWriteOff }

    // Rules.Text as the Commerce files call it unqualified (Commerce.90's Text(JsonElement, key) hides it otherwise).
    private static string Text(string value, string label, int max) => Rules.Text(value, label, max);

    // The sync state Commerce.44 reports in EntityResult.Version for the lot-tracking switch.
    private static class Synced { public const int LocalOnly = 0; public const int Yes = 1; }

    // Marker put at the head of the note of a migrated furniture order whose price was raised to its deposits
    // (Commerce.2's FabLegacy; the Arabic half of the note says the same: يرجى التحقق).
    private const string FabLegacyCheck = "À vérifier";
}

public sealed partial class Commerce
{
    /// <summary>Add, Rename, Merge or Delete of a catalogue family (Commerce.2's ChangeFamilyAsync): the carriers
    /// of the old label move in one statement, the registry follows; system families are never touched.</summary>
    private async Task<(FamilyChangeResult, Guid)> ApplyFamilyChangeAsync(IUnitOfWork tx, ChangeFamily request, CancellationToken ct)
    {
        if (!await tx.FamiliesReadyAsync(ct))
            throw new RuleException("MODULE_NOT_INSTALLED",
                "Registre des familles non installé sur cette base : lancer le serveur une fois avec --init-families. "
                + "/ سجل العائلات غير مثبت في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-families.", 422);
        static RuleException Reserved(string name) => new("FAMILY_RESERVED",
            $"« {name} » est une famille tenue par Evsaria. / « {name} » عائلة يسيرها Evsaria.", 409);
        static RuleException Exists(string name) => new("FAMILY_EXISTS",
            $"La famille « {name} » existe déjà : fusionnez plutôt. / العائلة « {name} » موجودة: قم بالدمج.", 409);
        await tx.LockTenantAsync("families", ct);
        var rows = await tx.FamilyRowsAsync(ct);
        FamilyRow? Find(string? label) => label is null ? null : rows.FirstOrDefault(r => FamilyRules.Fold(r.Label) == FamilyRules.Fold(label));
        if (request.Action == "Add")
        {
            var name = FamilyRules.Name(request.Name ?? request.Family);
            if (FamilyRules.IsSystem(name)) throw Reserved(name);
            if (Find(name) is not null) throw Exists(name);
            await tx.RegisterFamilyAsync(name, ct);
            return (new FamilyChangeResult("Add", name, "", 0, 0), FamilyEntity(name));
        }
        var source = Find(request.Family) ?? throw new RuleException("FAMILY_NOT_FOUND",
            "Famille introuvable. Rechargez la liste. / العائلة غير موجودة. أعد تحميل القائمة.", 404);
        if (FamilyRules.IsSystem(source.Label)) throw Reserved(source.Label);
        string to;
        if (request.Action == "Rename")
        {
            to = FamilyRules.Name(request.Name);
            if (FamilyRules.IsSystem(to)) throw Reserved(to);
            if (Find(to) is { } other && other.Key != source.Key) throw Exists(to);
        }
        else if (request.Action == "Merge")
        {
            var target = Find(request.Target) ?? throw new RuleException("FAMILY_NOT_FOUND",
                "Famille cible introuvable. / العائلة الهدف غير موجودة.", 404);
            if (target.Key == source.Key) throw new RuleException("INVALID_REQUEST",
                "Choisissez une autre famille cible. / اختر عائلة هدف أخرى.", 422);
            if (FamilyRules.IsSystem(target.Label)) throw Reserved(target.Label);
            to = target.Label;
        }
        else
        {
            // Delete: the carriers become unclassified only when asked for (NoFamily).
            if (source.Active + source.Archived > 0 && !request.NoFamily)
                throw new RuleException("FAMILY_NOT_EMPTY",
                    $"« {source.Label} » contient encore des articles. / « {source.Label} » ما زالت تحتوي على مواد.", 409);
            to = "";
        }
        var (moved, movedArchived) = await tx.MoveFamilyAsync(source.Key, to, ct);
        await tx.UnregisterFamilyAsync(source.Key, ct);
        if (to.Length > 0) await tx.RegisterFamilyAsync(to, ct);
        _faults.Hit("after-family-change");
        return (new FamilyChangeResult(request.Action, to, source.Label, moved, movedArchived), FamilyEntity(to.Length > 0 ? to : source.Label));
    }
}

public sealed partial class Commerce
{
    // The system family of free lines (ChangeFamily.System: "Lignes libres"; Commerce.11, Commerce.Free).
    private const string FreeLineFamily = "Lignes libres";
}
