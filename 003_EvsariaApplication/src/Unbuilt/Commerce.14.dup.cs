// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from dead code: nothing calls it; needs names that exist nowhere (see 003-left-out.md):301
    public async Task<CommandStatus> AbandonCommandAsync(Scope scope, Guid commandId, CancellationToken ct = default)
    {
        // Either ManageSettings or ManageUsers is enough. Demand is checked only when the first
        // permission is missing.
        if (!scope.Can(Permission.ManageSettings))
            scope.Demand(Permission.ManageUsers);
        // Sans identifiant, la demande n'est rejouable par aucun marqueur :
        // refusée net.
        if (commandId == Guid.Empty)
            throw new RuleException("COMMAND_REQUIRED",
                "Demande incomplète : rechargez la page et recommencez. / الطلب ناقص: أعد تحميل الصفحة وأعد المحاولة.", 422);
        // Sous le verrou de la commande : un POST qui arrive après la pose du
        // marqueur le trouvera et sera refusé.
        await using var tx = await coj.BeginAsync(scope, ct);
        await tx.LockAsync("command:" + commandId, ct);
        var prior = await tx.CommandAsync(commandId, ct);
        // No row yet: this marker takes the command id, so a later request carrying the same id
        // finds it under the same lock.
        if (prior is null)
        {
            // Pas de ligne : on pose le marqueur puis l'on répond.
            await tx.SaveCommandAsync(commandId, new CommandRecord(CommandAbandoned, "{}"), ct);
            // The abandonment is audited and committed together with the marker.
            await tx.AuditAsync("command.abandoned", commandId, ct);
            await tx.CommitAsync(ct);
            return new CommandStatus(false);
        }
        // Commit even when nothing was written, which releases the command lock before the stored
        // result is read.
        await tx.CommitAsync(ct);
        // An already abandoned command reports no result, just as a newly abandoned one does.
        if (prior.Hash == CommandAbandoned)
            return new CommandStatus(false);
        // Seule une vraie empreinte (SHA-256 en hex) porte un résultat à rejouer.
        System.Text.Json.JsonElement? result = prior.Hash.Length == 64
            ? System.Text.Json.JsonDocument.Parse(prior.ResultJson).RootElement.Clone() : null;
        return new CommandStatus(true, result);
    }

    // from Commerce.14:CreateProductAsync (its Operations.TmsgRules.EnforceProduct / IUnitOfWork.TmsgModuleAsync exist nowhere in any part; built copy stores through AddProductAsync):46
    /// <summary>
    /// Création d’un article du catalogue.
    /// </summary>
    public Task<EntityResult> CreateProductAsync(Scope scope, Guid commandId, NewProduct request, CancellationToken ct = default) =>
        ExecuteAsync(scope, Permission.EditCatalog, commandId, "product.created", request, async tx =>
        {
            var product = Rules.Product(request);
            Operations.TmsgRules.EnforceProduct(product, await tx.TmsgModuleAsync(ct));
            await tx.SaveProductAsync(product, ct);
            return (new EntityResult(product.Id, product.Version), product.Id);
        }, ct);
}
