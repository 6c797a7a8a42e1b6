/*
 * Nested private record and class shapes used inside Commerce to carry grouped data between its
 * steps: partner and product import results with new items and before/after update pairs, archive
 * totals, cost figures, restaurant checkout pairs and return lines.
 */
using Evsaria.Core;

namespace Evsaria.Application;

public sealed partial class Commerce
{
    private sealed partial record OpeningPlan;

    /// <summary>
    /// Each update keeps both the before and after state of the same customer or supplier.
    /// </summary>
    private sealed record PartnerPlan(
        ImportResult Result,
        List<Customer> NewCustomers,
        List<(Customer Before, Customer After)> CustomerUpdates,
        List<Supplier> NewSuppliers,
        List<(Supplier Before, Supplier After)> SupplierUpdates,
        List<OpeningPlan> Openings);

    /// <summary>
    /// Each created draft carries a long value alongside it.
    /// </summary>
    private sealed record ImportPlan(ImportResult Result, List<(Product Draft, long OpenedMinor)> Creates, List<(Product Before, Product After)> Updates, List<ReorderRule> Rules);

    /// <summary>
    /// Mutable accumulator: Complete starts true and Lots is a set, so repeated lot strings count
    /// once.
    /// </summary>
    private sealed class ArchiveGroup(Evsaria.Core.ProductionArchiveArticle article) { public Evsaria.Core.ProductionArchiveArticle Article = article; public decimal Good; public decimal Scrap; public decimal Value; public bool Complete = true; public int Declarations; public HashSet<string> Lots = []; }
    private sealed record OfCost(decimal Mat, decimal Mo, decimal Unit, decimal Std, decimal Ecart, bool Est, decimal Entry);
    private sealed record RestaurantCheckoutState(Evsaria.Core.RestaurantOrder Order, Evsaria.Core.RestaurantPart Part);
    private sealed record ReturnIdentityReceipt(IReadOnlyList<Evsaria.Core.CustomerDeliveryLine> Lines, Evsaria.Core.ReturnIdentification Identification);
}
