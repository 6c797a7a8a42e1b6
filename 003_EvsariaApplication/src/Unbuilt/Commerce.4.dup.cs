// Left out of the build (Evsaria.Application.csproj, Compile Remove src/Unbuilt/**): second copies of
// Commerce members, moved here unchanged; the built copy is named above each.
namespace Evsaria.Application;

public sealed partial class Commerce
{

    // from dead code: nothing calls it (missing: BoTicketOfAsync):52
    public async Task<BoTicket> BoTicketAsync(Scope scope, string number, CancellationToken ct = default)
    {
        scope.Demand(Permission.AgendaRead); scope.Demand(Permission.CaisseRead);
        var normalized = Rules.Normalize(Rules.Text(number, "Numéro de ticket", 80));
        await using var tx = await coj.BeginReadAsync(scope, ct);
        var sale = (await tx.PosSalesAsync(normalized, ct)).FirstOrDefault()
            ?? throw new RuleException("TICKET_NOT_FOUND", "Ticket introuvable. / التذكرة غير موجودة.", 404);
        return await BoTicketOfAsync(tx, sale, ct);
    }

}
