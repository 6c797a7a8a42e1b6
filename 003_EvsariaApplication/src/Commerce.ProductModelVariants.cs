/*
 * Handles several jobs: account passwords, product models and their variants, purchase vouchers
 * and the walk-in customer. Each read checks a permission on the scope, then opens a read
 * transaction from _dataStore. Most writes go through ExecuteAsync, which takes a permission, a
 * command id, an audit name and a payload; its callback returns the result paired with the id of
 * the touched record. Changing one's own password is the exception: it opens and commits its own
 * transaction. Named accounts and the variant module are installed separately, so paths that need
 * them first check UsersReadyAsync or VariantsReadyAsync and either refuse with a 409
 * RuleException or return an empty answer.
 */
using System.Globalization;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>
    /// Lets a holder of ManageUsers set another account's password. The steps run in a fixed order:
    /// installation check, "users" lock, versioned load, password rules, record update, then the
    /// secret hash.
    /// </summary>
    public Task<AppUser> ResetUserPasswordAsync(Scope scope, Guid commandId, ResetAppUserPassword request, CancellationToken ct = default)
    {
        // The payload never holds the password, only PasswordPrint. That is a 16-byte
        // PBKDF2-SHA256 with 600,000 iterations, salted with "reset|" plus the command id in N
        // format. A null password or one over 256 characters gives a null print.
        return ExecuteAsync(scope, Permission.ManageUsers, commandId, "user.password.reset",
            new
            {
                request.Id,
                request.ExpectedVersion,
                // Re-jouable : le mot de passe n’est jamais stocké en clair, seule une empreinte
                // accompagne la commande pour le rejeu.
                PasswordPrint = ReplayPrint(commandId, request.Password)
            },
            async tx =>
            {
                await Ready(tx, ct);
                // The lock is taken before the load, so the version check and both writes happen
                // while the lock is held.
                await tx.LockAsync("users", ct);
                var user = await Load(tx, request.Id, request.ExpectedVersion, ct);
                // Validation comes after the load because the password rules compare against the
                // stored username.
                UserRules.Password(request.Password, user.Username);
                // The new record bumps Version by one, clears MustChangePassword and stamps
                // PasswordChangedAt from _timeProvider. This record is also what the command
                // returns.
                var next = user with { Version = user.Version + 1, MustChangePassword = false, PasswordChangedAt = _timeProvider.GetUtcNow() };
                // The old Version is passed as the expected value, so the update is tied to the
                // copy that Load checked.
                await tx.UpdateAppUserAsync(next, user.Version, ct);
                await tx.SetAppUserSecretAsync(user.Id, PasswordHasher.Hash(request.Password), ct);
                return (next, next.Id);
            }, ct);
    }

    // evsaria:242 — l’utilisateur change lui-même son mot de passe, sans droit de gestion des comptes.
    // Hors enveloppe commande : le journal porte « qui a changé sa clé », jamais la clé elle-même.
    public async Task<AppUser> ChangeOwnPasswordAsync(Scope scope, ChangeOwnPassword request, CancellationToken ct = default)
    {
        // Only ReadCatalog is required, so any catalog reader may change their own password. The
        // target is always scope.UserId, never an id from the request.
        scope.Demand(Permission.ReadCatalog);
        // This path does not use ExecuteAsync. Nothing here is committed until CommitAsync below,
        // and every throw before that point skips the commit.
        await using var tx = await _dataStore.BeginAsync(scope, ct);
        // Indisponible tant que les comptes nommés ne sont pas installés.
        if (!await tx.UsersReadyAsync(ct))
        {
            throw new RuleException("BUILT_IN_ACCOUNT", "Les comptes de départ ne changent pas de mot de passe ici : demandez un compte nommé au responsable. / الحسابات الأولية لا تغير كلمة السر هنا: اطلب حسابا باسمك من المسؤول.", 409);
        }
        // Takes the same "users" lock as the reset command before the account is read and
        // rewritten.
        await tx.LockAsync("users", ct);
        // A session user with no row among the named accounts gets the same BUILT_IN_ACCOUNT
        // refusal as an uninstalled base.
        var user = await tx.AppUserAsync(scope.UserId, ct)
            ?? throw new RuleException("BUILT_IN_ACCOUNT", "Les comptes de départ ne changent pas de mot de passe ici : demandez un compte nommé au responsable. / الحسابات الأولية لا تغير كلمة السر هنا: اطلب حسابا باسمك من المسؤول.", 409);
        // Le mot actuel est exigé même en session.
        var current = request?.Current ?? "";
        // The stored hash is checked before any rule on the new password, so a wrong current
        // password is reported first.
        var stored = await tx.AppUserSecretAsync(user.Id, ct);
        if (!PasswordHasher.Verify(current, stored))
        {
            throw new RuleException("WRONG_PASSWORD", "Mot de passe actuel incorrect. / كلمة السر الحالية خاطئة.", 409);
        }
        // Password rules run before the equality check. A new password that is both weak and
        // unchanged therefore fails on the rules.
        UserRules.Password(request.Next, user.Username);
        // This is a plain string equality check on the raw inputs.
        if (request.Next == request.Current)
        {
            throw new RuleException("WEAK_PASSWORD", "Choisissez un mot de passe différent de l’actuel. / اختر كلمة سر مختلفة عن الحالية.", 422);
        }
        // Applies the same record change as the manager reset, with Version + 1 checked against
        // the old Version.
        var nextUser = user with { Version = user.Version + 1, MustChangePassword = false, PasswordChangedAt = _timeProvider.GetUtcNow() };
        await tx.UpdateAppUserAsync(nextUser, user.Version, ct);
        await tx.SetAppUserSecretAsync(user.Id, PasswordHasher.Hash(request.Next), ct);
        // The audit entry holds only the event name and the user id.
        await tx.AuditAsync("user.password.changed", user.Id, ct);
        await tx.CommitAsync(ct);
        return nextUser;
    }

    // evsaria:244 — création du premier responsable. Sur une base déjà dotée, seul un responsable
    // existant peut ajouter un compte.
    public Task<AppUser> CreateSetupManagerAsync(Scope scope, Guid commandId, NewAppUser request, CancellationToken ct = default)
        => ExecuteAsync(scope, Permission.ManageUsers, commandId, "user.created.setup", Redacted(request), tx => SaveUserAsync(tx, request, ct), ct);

    // Le rejeu rend la même réponse ; on garde une empreinte salée par la commande plutôt que le clair —
    // même commande, même entrée ⇒ même empreinte.
    private static string? ReplayPrint(Guid commandId, string? password) =>
        password is { Length: <= 256 }
            ? Convert.ToBase64String(System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(password, System.Text.Encoding.UTF8.GetBytes("reset|" + commandId.ToString("N")), 600_000, System.Security.Cryptography.HashAlgorithmName.SHA256, 16))
            : null;

    /// <summary>
    /// Replaces the password with its length, so "abc" is logged as PasswordLength 3. A null
    /// request gives a null payload, and a null password gives 0.
    /// </summary>
    private static object? Redacted(NewAppUser? r) => r is null ? null : new { r.Id, r.Username, r.DisplayName, r.Role, r.Permissions, PasswordLength = r.Password?.Length ?? 0 };

    /// <summary>
    /// Shared guard for account commands. It fails with USERS_NOT_INSTALLED until the named
    /// accounts exist.
    /// </summary>
    private static async Task Ready(IUnitOfWork tx, CancellationToken ct)
    {
        if (!await tx.UsersReadyAsync(ct))
        {
            throw new RuleException("USERS_NOT_INSTALLED", "Comptes nommés non installés : lancer le serveur une fois avec --init-users. / الحسابات بالأسماء غير مثبتة: شغّل الخادم مرة واحدة مع --init-users.", 409);
        }
    }

    /// <summary>
    /// A missing id gives a 404. A stale version gives a 409: if the request expected 3 but the row
    /// is at 4, the result is VERSION_CONFLICT.
    /// </summary>
    private static async Task<AppUser> Load(IUnitOfWork tx, Guid id, int version, CancellationToken ct)
    {
        var user = await tx.AppUserAsync(id, ct)
            ?? throw new RuleException("USER_NOT_FOUND", "Compte introuvable. / الحساب غير موجود.", 404);
        if (user.Version != version)
        {
            throw new RuleException("VERSION_CONFLICT", "Ce compte a été modifié entre-temps. Rechargez la page. / تم تعديل هذا الحساب في الأثناء. أعد تحميل الصفحة.", 409);
        }
        return user;
    }

    /// <summary>
    /// Takes a flag the caller has already read from VariantsReadyAsync and turns false into
    /// VARIANTS_NOT_INSTALLED.
    /// </summary>
    private static void RequireVariants(bool ready)
    {
        if (!ready)
        {
            throw new RuleException("VARIANTS_NOT_INSTALLED", "Module variantes non installé sur cette base : lancer le serveur une fois avec --init-variants après sauvegarde. / وحدة المتغيرات غير مثبتة في هذه القاعدة: شغّل الخادم مرة واحدة مع --init-variants بعد النسخ الاحتياطي.", 409);
        }
    }

    // Enrichit une fratrie (stock + prix courant de chaque variante) : le sélecteur affiche,
    // sans second appel, chaque combinaison avec son stock.
    private async Task<ProductModelView> ModelViewAsync(IUnitOfWork tx, ProductModel model, CancellationToken ct)
    {
        // Cells follow the model's variant order. A variant whose product no longer loads is
        // dropped from the cells without an error.
        var cells = new List<VariantCell>();
        // Only non-archived variants count toward the total. With stocks of 2000, 500 (archived)
        // and 1000, the total is 3000, while the archived cell still shows 500.
        long total = 0;
        foreach (var v in model.Variants)
        {
            var p = await tx.ProductAsync(v.ProductId, false, ct);
            if (p is null)
            {
                continue;
            }
            var stock = await tx.StockAsync(p.Id, ct);
            if (!p.Archived)
            {
                total += stock; // archivé = ne compte pas
            }
            // The barcode shown is the first "barcode" identifier whose context does not start
            // with "Conditionnement : ", so packaging barcodes are skipped. It is null when no
            // such barcode exists.
            cells.Add(new VariantCell(v.Values, p.Id, p.Reference, p.Name, p.PriceMinor, stock, p.Archived, p.Identifiers.FirstOrDefault(i => i.Kind == "barcode" && !i.Context.StartsWith("Conditionnement : ", StringComparison.Ordinal))?.Value));
        }
        return new ProductModelView(model, cells, total);
    }

    /// <summary>
    /// A null query becomes "" and the query is trimmed. Each model costs one product read and one
    /// stock read per variant, all in one read transaction.
    /// </summary>
    public async Task<IReadOnlyList<ProductModelView>> ProductModelsAsync(Scope scope, string? query, CancellationToken ct = default)
    {
        scope.Demand(Permission.ReadCatalog);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // The list and single-model reads refuse when the module is missing, whereas
        // ProductModelOfAsync below just returns null.
        RequireVariants(await tx.VariantsReadyAsync(ct));
        var result = new List<ProductModelView>();
        foreach (var m in await tx.ProductModelsAsync((query ?? "").Trim(), ct))
        {
            result.Add(await ModelViewAsync(tx, m, ct));
        }
        return result;
    }

    /// <summary>
    /// A missing model id gives MODEL_NOT_FOUND with status 404.
    /// </summary>
    public async Task<ProductModelView> ProductModelAsync(Scope scope, Guid id, CancellationToken ct = default)
    {
        scope.Demand(Permission.ReadCatalog);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        RequireVariants(await tx.VariantsReadyAsync(ct));
        var model = await tx.ProductModelAsync(id, false, ct)
            ?? throw new RuleException("MODEL_NOT_FOUND", "Modèle introuvable. / الموديل غير موجود.", 404);
        return await ModelViewAsync(tx, model, ct);
    }

    /// <summary>
    /// Returns null in two cases: when the module is not installed, and when the product belongs to
    /// no model.
    /// </summary>
    public async Task<ProductModelView?> ProductModelOfAsync(Scope scope, Guid productId, CancellationToken ct = default)
    {
        scope.Demand(Permission.ReadCatalog);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        if (!await tx.VariantsReadyAsync(ct))
        {
            return null; // module non installé : la fiche produit montre une ligne simple, point.
        }
        var model = await tx.ProductModelOfAsync(productId, ct);
        return model is null ? null : await ModelViewAsync(tx, model, ct);
    }

    // evsaria:264 — index des variantes pour la vente. Module non installé ⇒ liste vide.
    public async Task<IReadOnlyList<VariantIndexEntry>> VariantIndexAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.ReadCatalog);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        // Returns an empty list, not an error, when the module is not installed.
        return await tx.VariantsReadyAsync(ct) ? await tx.VariantIndexAsync(ct) : [];
    }

    // Crée les combinaisons demandées : UN produit complet par combinaison (règles Rules.Product),
    // mêmes tables que toute autre création. Le stock initial (option) sort en Opening.
    private async Task<IReadOnlyList<ModelVariant>> CreateVariantsAsync(
        IUnitOfWork tx, Scope scope, string prefix, string name, string unit, long price, long cost, int tax,
        IReadOnlyList<IReadOnlyList<string>> combos, IReadOnlyDictionary<string, VariantSeed> seeds, int offset, CancellationToken ct)
    {
        // Builds one product per requested combination. Each combination looks up its seed by
        // VariantRules.Key, and a missing seed passes null. Positions are offset + i, so with
        // offset 4 the first new combination gets position 4. All variants share one timestamp,
        // and cost becomes 0 when the scope lacks SeeCost.
        var created = new List<ModelVariant>();
        var at = _timeProvider.GetUtcNow();
        for (var i = 0; i < combos.Count; i++)
        {
            var combo = combos[i];
            seeds.TryGetValue(VariantRules.Key(combo), out var seed);
            var request = VariantRules.Product(
                Guid.NewGuid(), prefix, name, unit, price, scope.Can(Permission.SeeCost) ? cost : 0, tax,
                combo, offset + i, seed);
            // The combination's request goes through the same Rules.Product as any other product
            // before it is stored.
            var product = Rules.Product(request);
            try
            {
                // A duplicate reference or barcode is rethrown with the generated reference in the
                // message. Any other error passes through unchanged.
                await tx.AddProductAsync(product, ct);
            }
            catch (RuleException e) when (e.Code is "DUPLICATE_PRODUCT" or "DUPLICATE_BARCODE")
            {
                // Une combinaison peut retomber sur la référence ou le code-barres d’un produit existant :
                // message actionnable plutôt que le texte nu de la base.
                throw new RuleException(e.Code, $"La référence « {product.Reference} » ou son code-barres existe déjà : changez la référence du modèle ou le code-barres. / المرجع « {product.Reference} » أو رمزه الشريطي موجود مسبقا: غيّر مرجع الموديل أو الرمز الشريطي.", 409);
            }
            // An Opening movement is written only for a positive opening quantity. Zero or a
            // negative value writes no movement.
            if (request.OpeningStockMilli > 0)
            {
                await tx.AdjustStockAsync(new Movement(Guid.NewGuid(), product.Id, product.Id, "Opening", request.OpeningStockMilli, at), ct);
            }
            created.Add(new ModelVariant(combo, product.Id));
        }
        return created;
    }



    // Les variantes sans historique partent à la corbeille, les autres sont archivées. Une variante
    // qui porte encore du stock suivi bloque toute l’opération, avec son stock exact dans le message.
    private async Task<(int Deleted, int Archived)> RetireVariantsAsync(IUnitOfWork tx, IReadOnlyList<ModelVariant> variants, CancellationToken ct)
    {
        // Works in two passes. The first loads every variant and collects those still holding
        // tracked stock; if any are found, the whole call throws before anything is deleted or
        // archived. Variants are visited in ProductId order, so the message order does not depend
        // on model order.
        var products = new List<Product>();
        var blocked = new List<string>();
        foreach (var v in variants.OrderBy(v => v.ProductId))
        {
            var p = await tx.ProductAsync(v.ProductId, true, ct);
            if (p is null)
            {
                continue;
            }
            var stock = await tx.StockAsync(p.Id, ct);
            // Only products with TrackStock count here. An untracked product with non-zero stock
            // does not block.
            if (p.TrackStock && stock != 0)
            {
                // Stock is in thousandths, so 2500 shows as 2.5, with the decimal separator of the
                // current culture. The message lists at most 8 entries and adds "…" when more are
                // blocked.
                blocked.Add($"{p.Reference} ({stock / 1000m:0.###} en stock)");
            }
            products.Add(p);
        }
        if (blocked.Count > 0)
        {
            throw new RuleException("VARIANT_IN_STOCK",
                "Ces variantes ont encore du stock : " + string.Join(", ", blocked.Take(8)) + (blocked.Count > 8 ? "…" : "") + ". Écoulez, transférez ou ajustez ce stock d’abord. / هذه المتغيرات ما زال لها مخزون: " + string.Join("، ", blocked.Take(8)) + (blocked.Count > 8 ? "…" : "") + ". بِعه أو حوّله أو عدّله أولا.", 409);
        }
        int deleted = 0, archived = 0;
        foreach (var p in products)
        {
            // A product with no references is deleted. One with references is archived with a
            // version bump. A product already archived that still has references is counted in
            // neither total.
            if ((await tx.ProductReferencesAsync(p.Id, ct)).Count == 0)
            {
                await tx.DeleteProductAsync(p.Id, ct); // corbeille
                deleted++;
            }
            else if (!p.Archived)
            {
                await tx.UpdateProductAsync(p with { Archived = true, Version = p.Version + 1 }, p.Version, ct);
                archived++;
            }
        }
        return (deleted, archived);
    }


    /// <summary>
    /// Only a null Name keeps the old name. Any given name goes through Rules.Text with a
    /// 120-character limit. The model row's Version is bumped even when nothing else changes.
    /// </summary>
    public Task<ModelChangeResult> EditProductModelAsync(Scope scope, Guid commandId, EditProductModel request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.ManageCatalog, commandId, "variants.model.edited", request, async tx =>
        {
            RequireVariants(await tx.VariantsReadyAsync(ct));
            var model = await tx.ProductModelAsync(request.Id, true, ct)
                ?? throw new RuleException("MODEL_NOT_FOUND", "Modèle introuvable. / الموديل غير موجود.", 404);
            if (model.Version != request.ExpectedVersion)
            {
                throw new RuleException("VERSION_CONFLICT", "Le modèle a changé entre-temps. Rechargez-le. / تغير الموديل في الأثناء. أعد تحميله.", 409);
            }
            var name = request.Name is null ? model.Name : Rules.Text(request.Name, "Nom du modèle", 120);
            await tx.SaveProductModelAsync(model with { Name = name, Version = model.Version + 1 }, request.ExpectedVersion, ct);
            if (name != model.Name)
            {
                // Propagation runs only when the name actually differs.
                await tx.PropagateModelNameAsync(model.Id, name, ct); // renommage seul : prix intacts
            }
            (int deleted, int archived) = (0, 0);
            // ArchiveVariants is nullable here, and only an explicit true retires the variants.
            if (request.ArchiveVariants == true)
            {
                (deleted, archived) = await RetireVariantsAsync(tx, model.Variants, ct);
            }
            // The model is reread after the writes so that the returned view reflects the rename
            // and any retirements.
            var fresh = await tx.ProductModelAsync(model.Id, false, ct);
            // The result holds the view, the variant count, the deleted and archived counts, and
            // the number of variants kept: all of them unless they were retired, else 0.
            return (new ModelChangeResult((await ModelViewAsync(tx, fresh!, ct)), model.Variants.Count, deleted, archived, request.ArchiveVariants == true ? 0 : model.Variants.Count), model.Id);
        }, ct);

    /// <summary>
    /// Retirement runs before the model row is deleted. When a variant still has stock,
    /// RetireVariantsAsync throws and the delete is never reached. The result carries no view and a
    /// count of 0.
    /// </summary>
    public Task<ModelChangeResult> DeleteProductModelAsync(Scope scope, Guid commandId, DeleteProductModel request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.ManageCatalog, commandId, "variants.model.deleted", request, async tx =>
        {
            RequireVariants(await tx.VariantsReadyAsync(ct));
            var model = await tx.ProductModelAsync(request.Id, true, ct)
                ?? throw new RuleException("MODEL_NOT_FOUND", "Modèle introuvable. / الموديل غير موجود.", 404);
            if (model.Version != request.ExpectedVersion)
            {
                throw new RuleException("VERSION_CONFLICT", "Le modèle a changé entre-temps. Rechargez-le. / تغير الموديل في الأثناء. أعد تحميله.", 409);
            }
            // Les variantes sont soit toutes retirées, soit toutes gardées, selon le consentement donné.
            int deleted = 0, archived = 0;
            if (request.ArchiveVariants)
            {
                (deleted, archived) = await RetireVariantsAsync(tx, model.Variants, ct);
            }
            await tx.DeleteProductModelAsync(model.Id, model.Version, ct);
            return (new ModelChangeResult(null, 0, deleted, archived, request.ArchiveVariants ? 0 : model.Variants.Count), model.Id);
        }, ct);

    // evsaria:330 — bon d’achat : le vendeur saisit le numéro imprimé sur le bon ; la racine du bon
    // est son avoir d’origine. Consultation en lecture seule.
    public async Task<VoucherView> VoucherAsync(Scope scope, string number, CancellationToken ct = default)
    {
        // The number is normalized before the lookup. A missing credit and a missing origin sale
        // give the same VOUCHER_NOT_FOUND, with the normalized number.
        scope.Demand(Permission.ReadSales);
        var n = VoucherRules.Normalize(number);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var credit = await tx.CustomerCreditByNumberAsync(n, ct)
            ?? throw VoucherNotFound(n);
        var sale = await tx.SaleAsync(credit.SaleId, false, ct)
            ?? throw VoucherNotFound(n);
        return await VoucherViewOfAsync(tx, credit, sale, ct);
    }

    private static RuleException VoucherNotFound(string n) => new("VOUCHER_NOT_FOUND",
        $"Bon d’achat « {n} » inconnu : vérifiez le numéro imprimé sur le bon (avoir « AC-… »). / قسيمة الشراء « {n} » غير معروفة: تحقق من الرقم المطبوع على القسيمة.", 404);

    // La fiche joint l’origine tirée de la vente liée : encaissements, avoirs actifs, client et
    // remboursements déjà faits.
    private static async Task<VoucherView> VoucherViewOfAsync(IUnitOfWork tx, CustomerCredit credit, Sale sale, CancellationToken ct)
    {
        // Sums every payment on the origin sale, including the negative CreditRefund rows written
        // by VoucherApplyAsync.
        var settled = (await tx.PaymentsAsync(sale.Id, ct)).Sum(p => p.AmountMinor);
        var active = await tx.ActiveCustomerCreditsAsync(sale.Id, ct);
        return VoucherRules.View(credit, sale, active, settled, sale.CustomerName,
            await tx.CustomerRefundsAsync(sale.Id, ct));
    }

    // Re-mesure DANS la transaction : renvoie l’état courant du bon et la vente d’origine verrouillée.
    private static async Task<(VoucherView Voucher, Sale Origin)> VoucherLockedAsync(IUnitOfWork tx, string number, CancellationToken ct)
    {
        // Same lookup as VoucherAsync, but it uses the caller's transaction and passes true when
        // loading the sale. It also returns the origin sale for VoucherApplyAsync.
        var n = VoucherRules.Normalize(number);
        var credit = await tx.CustomerCreditByNumberAsync(n, ct) ?? throw VoucherNotFound(n);
        var origin = await tx.SaleAsync(credit.SaleId, true, ct) ?? throw VoucherNotFound(n);
        return (await VoucherViewOfAsync(tx, credit, origin, ct), origin);
    }

    /// <summary>
    /// Refuses a voucher applied to its own origin sale, or one whose origin is not "Posted".
    /// Otherwise it writes three rows. For 1500: a Voucher refund of 1500, a payment of -1500 on
    /// the origin that reuses the refund id, and +1500 on the new sale. The two payments cancel out
    /// across the two sales.
    /// </summary>
    private async Task VoucherApplyAsync(IUnitOfWork tx, Scope scope, VoucherUse use, Sale origin, Sale sale, DateTimeOffset at, CancellationToken ct)
    {
        if (origin.Id == sale.Id || origin.Status != "Posted")
        {
            throw new RuleException("VOUCHER_CANCELLED",
                $"Le bon d’achat {use.Voucher.Number} ne peut plus servir. / قسيمة الشراء {use.Voucher.Number} لا يمكن استعمالها.", 409);
        }
        // evsaria:340 — l’utilisation du bon = un REMBOURSEMENT de l’avoir d’origine par bon d’achat
        // (− sur l’origine) et un ENCAISSEMENT Voucher de même montant sur la nouvelle vente (+) :
        // la caisse ne reçoit pas d’espèces.
        var refund = new CustomerRefund(Guid.NewGuid(), origin.Id, use.AmountMinor, "Voucher",
            Rules.Text("Bon d’achat " + use.Voucher.Number + " utilisé sur " + sale.Number, "Motif", 240), at, scope.UserId, use.Voucher.Number);
        await tx.AddCustomerRefundAsync(refund, ct);
        await tx.AddPaymentAsync(new Payment(refund.Id, origin.Id, -use.AmountMinor, "CreditRefund", at), ct);
        await tx.AddPaymentAsync(new Payment(Guid.NewGuid(), sale.Id, use.AmountMinor, "Voucher", at), ct);
    }

    // evsaria:260 — le serveur est la source de vérité du client de passage : il naît une seule fois,
    // sous le code PASSAGE, et reste en lecture seule.
    internal static async Task<bool> WalkInAsync(IUnitOfWork tx, Guid? customerId, CancellationToken ct)
        => customerId is { } id && WalkInRules.Is(await tx.CustomerAsync(id, ct));

    /// <summary>
    /// Finds the existing walk-in customer; the code never creates one here.
    /// </summary>
    private static Task<Customer?> FindWalkInAsync(IUnitOfWork tx, CancellationToken ct)
        => tx.WalkInCustomerAsync(ct);

    /// <summary>
    /// Refuses changes to the walk-in customer with WalkInRules.ReadOnly().
    /// </summary>
    internal static async Task RequireNotWalkInAsync(IUnitOfWork tx, Guid customerId, CancellationToken ct)
    {
        if (WalkInRules.Is(await tx.CustomerAsync(customerId, ct)))
        {
            throw WalkInRules.ReadOnly();
        }
    }

    /// <summary>
    /// Id is null when no walk-in customer exists yet. The labels are fixed and are not taken from
    /// the stored customer.
    /// </summary>
    public async Task<WalkInCustomer> WalkInCustomerAsync(Scope scope, CancellationToken ct = default)
    {
        scope.Demand(Permission.ReadCatalog);
        await using var tx = await _dataStore.BeginReadAsync(scope, ct);
        var walkIn = await FindWalkInAsync(tx, ct);
        return new WalkInCustomer(walkIn?.Id, "Client de passage", "زبون عابر");
    }

    // Porte explicite de création du client de passage, pour les flux d’encaissement qui en ont
    // besoin sans passer par une page client.
    public async Task<WalkInCustomer> EnsureWalkInCustomerAsync(Scope scope, CancellationToken ct = default)
    {
        // Any one of three permissions is enough. With none of them, demanding CreateChats raises
        // the standard refusal.
        if (!scope.Can(Permission.CreateChats) && !scope.Can(Permission.ManageCustomers) && !scope.Can(Permission.CreateSales))
        {
            scope.Demand(Permission.CreateChats); // refus standard
        }
        // Read-only fast path; the command runs only when no walk-in customer exists.
        var found = await WalkInCustomerAsync(scope, ct);
        if (found.Id is not null)
        {
            return found;
        }
        // ExecuteAsync is given the first permission the scope holds, in the same order as the
        // check above.
        var permission = scope.Can(Permission.CreateChats) ? Permission.CreateChats : scope.Can(Permission.ManageCustomers) ? Permission.ManageCustomers : Permission.CreateSales;
        // Each call uses a fresh command id, so the lookup under the "customer-code" lock handles
        // two callers that both saw no walk-in customer.
        var created = await ExecuteAsync(scope, permission, Guid.NewGuid(), "customer.walk-in", new { Code = "PASSAGE" }, async tx =>
        {
            await tx.LockAsync("customer-code", ct);
            var walkIn = await FindWalkInAsync(tx, ct);
            if (walkIn is not null)
            {
                return (walkIn, walkIn.Id);
            }
            var code = "PASSAGE";
            // Takes the first free code: PASSAGE, then PASSAGE-1, PASSAGE-2, and so on.
            for (var index = 1; await tx.CustomerCodeUsedAsync(code, ct); index++)
            {
                code = "PASSAGE-" + index;
            }
            var customer = WalkInRules.Create(Guid.NewGuid(), code);
            await tx.AddCustomerAsync(customer, ct);
            return (customer, customer.Id);
        }, ct);
        // Returns the created customer's id, or the one found under the lock, with the same fixed
        // labels.
        return new WalkInCustomer(created.Id, "Client de passage", "زبون عابر");
    }

}
