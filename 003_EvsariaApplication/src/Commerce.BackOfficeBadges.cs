/*
 * Builds the back-office badge counters from one read unit that is opened after the PtArchive
 * check and disposed when the method returns. Base counts come from the unit, then each later
 * field is set on a `with` copy of `m`, so earlier values carry forward. Most of the later counts
 * load documents by kind through DocsAsync and decode each payload with R before filtering on
 * today's date.
 */
using System.Linq;
using System.Text.Json;
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    /// <summary>The commercial badges: counters of secondary work to do today, read in a
    /// single read scope that is disposed once every counter is taken.</summary>
    public async Task<BoBadges> BoBadgesAsync(CashierScope scope, CancellationToken ct)
    {
        scope.Demand(Permission.PtArchive);
        await using var u = await db.BeginReadAsync(scope, ct);
        var m = await u.BoBadgesAsync(ct);
        // Without PtInventory, StockToRegularize keeps whatever the unit's base badges held.
        if (scope.Can(Permission.PtInventory))
            m = m with { StockToRegularize = await u.OpenStockRegularizationsAsync(ct) };
        // If this check is false, every later counter keeps its base value.
        if (!await u.SupBoReadyAsync(ct))
            return m;
        var day = Today();
        if (await u.SuperetteReadyAsync(ct))
            m = m with { PromotionsRunning = (await u.PromotionsAsync(ct))
                .Count(p => p.StartDate <= day && (p.EndDate == null || p.EndDate >= day)) };
        m = m with { LabelsToPrint = (await u.ShelfLabelsAsync(ct)).Count };
        if (await u.LotsReadyAsync(ct))
        {
            var stats = await u.SupStatsAsync(ct);
            // Keeps the keys whose third tuple item is true; lots are then counted by whether
            // their Id is among those keys.
            var fresh = stats.Where(x => x.Value.Item3).Select(x => x.Key).ToHashSet();
            var lots = await u.LotsAsync(null, ct);
            m = m with { LotsExpiring = lots.Count(x => fresh.Contains(x.Id)) };
        }
        var specials = await DocsAsync<PcSpecial>(u, PcSpe, ct);
        m = m with { SpecialsArrived = specials.Count(x => x.Status == "recue") };
        var cons = await DocsAsync<PcConsigne>(u, PcCons, ct);
        m = m with { ConsignesOverdue = cons.Count(x => x.Due < day) };
        var prods = (await DocsAsync<TdItem>(u, "pt.colorant", ct)).Select(x => R<PtColorant>(x.Data));
        m = m with { ColorantsLow = prods.Count(k => !k.Off && k.Level < k.Min) };
        var quotes = (await DocsAsync<TdItem>(u, "pt.quote", ct)).Select(x => R<PtQuote>(x.Data));
        m = m with { QuotesSent = quotes.Count(x => x.Status == "envoye") };
        var tickets = (await DocsAsync<TdItem>(u, "el.ticket", ct)).Select(x => R<ElTicket>(x.Data));
        // The `or` applies only to Status, so a ticket counts when it is in either status and its
        // Due date is strictly before today.
        m = m with { SavLate = tickets.Count(x => x.Status is "ouvert" or "en_cours" && x.Due < day) };
        var deliveries = (await DocsAsync<TdItem>(u, "el.delivery", ct)).Select(x => R<ElDelivery>(x.Data));
        m = m with { DeliveriesToday = deliveries.Count(x => x.Date == day && x.Status == "prevue") };
        var contracts = (await DocsAsync<TdItem>(u, "el.contract", ct)).Select(x => R<ElContract>(x.Data));
        // A contract counts once, however many of its instalments are late; a null schedule counts
        // as empty.
        m = m with { ContractsLate = contracts.Count(x => (x.Sched ?? []).Any(s => s.Due <= day && s.Paid < s.Amt)) };
        var phones = (await DocsAsync<TdItem>(u, "el.phone", ct)).Select(x => R<ElPhone>(x.Data));
        var dups = phones.GroupBy(p => p.Imei);
        // This counts shared IMEIs, not phones: three phones with one IMEI give 1.
        m = m with { ImeiDuplicates = dups.Count(g => g.Count() > 1) };
        var leaves = (await DocsAsync<TdItem>(u, "sv.leave", ct)).Select(x => R<SvLeave>(x.Data));
        m = m with { LeavesToday = leaves.Count(x => x.From <= day && day <= x.To) };
        var tomorrow = day.AddDays(1);
        var appts = (await DocsAsync<TdItem>(u, "sv.appt", ct)).Select(x => R<SvAppt>(x.Data));
        // This also counts appointments dated before today.
        m = m with { RemindersDue = appts.Count(x => x.Date <= tomorrow && x.Status == "rdv_pris") };
        var closed = (await DocsAsync<TdItem>(u, "sv.carnet", ct)).Select(x => R<SvCarnet>(x.Data));
        // Only carnets expiring exactly today with unused entries count.
        m = m with { CarnetsExpiring = closed.Count(x => x.Used.Count < x.Total && x.Exp == day) };
        return m;
    }
}
