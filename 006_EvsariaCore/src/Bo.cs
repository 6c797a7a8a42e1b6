/*
 * Carries back-office stock data and rules: a record that bundles movements with the products and
 * user names they reference, conversions between free-text payment terms and a day count,
 * validation of a purchase draft, and a record of navigation badge counts. Validation failures are
 * thrown as RuleException with a code, a French/Arabic message and status 422, and the first
 * failed check ends validation. Terms and TermsDays are meant to round-trip: Terms(30) gives "30
 * jours", which TermsDays reads back as 30.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evsaria.Core;


public sealed record BoMovementsData
{
    /// <summary>
    /// WHAT: mouvements renvoyés et jeu article/personne référencé.
    /// </summary>
    public BoMovementsData(IReadOnlyList<BoMovement> Movements,IReadOnlyList<BoStockProduct> Products,IReadOnlyDictionary<Guid,string> Users,bool Truncated)
    { this.Movements=Movements;this.Products=Products;this.Users=Users;this.Truncated=Truncated; }
    public IReadOnlyList<BoMovement> Movements{get;init;}
    public IReadOnlyList<BoStockProduct> Products{get;init;}
    public IReadOnlyDictionary<Guid,string> Users{get;init;}
    public bool Truncated{get;init;}
    /// <summary>
    /// Outputs come in constructor order, so a positional pattern such as var (m, p, u, t) = data
    /// lines up with the constructor arguments.
    /// </summary>
    public void Deconstruct(out IReadOnlyList<BoMovement> Movements,out IReadOnlyList<BoStockProduct> Products,out IReadOnlyDictionary<Guid,string> Users,out bool Truncated)
    { Movements=this.Movements;Products=this.Products;Users=this.Users;Truncated=this.Truncated; }
}
public static class BoStockRules
{
    /// <summary>
    /// WHAT: durée libre comme « 30 jours FDM ».
    /// </summary>
    public static int TermsDays(string? terms)
    {
        // Null or blank terms count as 0 days, the value that Terms renders as "Comptant".
        if(string.IsNullOrWhiteSpace(terms))return 0;
        // Every digit anywhere in the text is joined and parsed, then capped at 365. "30 jours
        // FDM" gives 30. "Comptant" has no digits, so the empty string fails to parse and gives 0.
        // A run of digits too long for an int also fails to parse and gives 0.
        return int.TryParse(new string(terms.Where(char.IsDigit).ToArray()),out var v)?Math.Min(v,365):0;
    }
    /// <summary>
    /// WHAT: libellé canonique.
    /// WHY: la forme redonnée doit rejouer exactement.
    /// </summary>
    public static string Terms(int days)=>days>0?$"{Math.Min(days,365)} jours":"Comptant";
    /// <summary>
    /// WHAT: valide un brouillon achat.
    /// </summary>
    public static void Draft(SaveBoPurchaseDraft r)
    {
        // Checks stop at the first failure, so an empty Id or supplier rejects the draft before
        // its lines are read.
        if(r.Id==Guid.Empty||r.SupplierId==Guid.Empty)throw new RuleException("INVALID_ID","Bon de commande invalide. / طلبية الشراء غير صالحة.",422);
        // The null check must come before the duplicate scan below, which enumerates Lines.
        if(r.Lines==null||r.Lines.Count>100)throw new RuleException("INVALID_LINES","100 lignes au plus. / 100 سطر على الأكثر.",422);
        // Compares the distinct product ids with the line count: three lines where two share a
        // product give 2 against 3 and fail.
        if(r.Lines.Select(l=>l.ProductId).Distinct().Count()!=r.Lines.Count)throw new RuleException("DUPLICATE_LINE","Un article est répété. / مادة مكررة.",422);
        foreach(var l in r.Lines){if(l.ProductId==Guid.Empty)throw new RuleException("INVALID_LINE","Article invalide. / المادة غير صالحة.",422);
            // Each line's quantity and unit cost go through the shared Rules.Quantity and
            // Rules.Money checks.
            Rules.Quantity(l.QuantityMilli);Rules.Money(l.UnitCostMinor);}
        // A missing expected date passes, and so does one equal to the order date; only an earlier
        // date fails.
        if(r.ExpectedOn is{} d&&d<r.Date)throw new RuleException("INVALID_DATE","La livraison prévue ne peut pas précéder la commande. / لا يمكن أن يسبق التسليم المقرر تاريخ الطلبية.",422);
        // An empty line list is accepted while the draft is only saved, and refused once Send is
        // set.
        if(r.Send&&r.Lines.Count==0)throw new RuleException("INVALID_LINES","Ajoutez au moins une ligne. / أضف سطرا واحدا على الأقل.",422);
    }
}
/// <summary>
/// WHAT: soldes exacts affichés dans l’accordéon/badges de navigation.
/// </summary>
public sealed record BoBadges
{
    /// <summary>
    /// Only the first three counts are required; the other seventeen default to 0, so callers can
    /// fill in just the badges they compute.
    /// </summary>
    public BoBadges(int OpenCashSessions,int OrdersToReceive,int OpenStocktakes,
    int ToursOnRoad=0,int OrdersToPrepare=0,int LabelsToPrint=0,int PromotionsRunning=0,
    int LotsExpiring=0,int SpecialsArrived=0,int ConsignesOverdue=0,int ColorantsLow=0,
    int QuotesSent=0,int SavLate=0,int DeliveriesToday=0,int ContractsLate=0,int ImeiDuplicates=0,
    int LeavesToday=0,int RemindersDue=0,int CarnetsExpiring=0,int StockToRegularize=0)
    {this.OpenCashSessions=OpenCashSessions;this.OrdersToReceive=OrdersToReceive;this.OpenStocktakes=OpenStocktakes;this.ToursOnRoad=ToursOnRoad;this.OrdersToPrepare=OrdersToPrepare;this.LabelsToPrint=LabelsToPrint;this.PromotionsRunning=PromotionsRunning;this.LotsExpiring=LotsExpiring;this.SpecialsArrived=SpecialsArrived;this.ConsignesOverdue=ConsignesOverdue;this.ColorantsLow=ColorantsLow;this.QuotesSent=QuotesSent;this.SavLate=SavLate;this.DeliveriesToday=DeliveriesToday;this.ContractsLate=ContractsLate;this.ImeiDuplicates=ImeiDuplicates;this.LeavesToday=LeavesToday;this.RemindersDue=RemindersDue;this.CarnetsExpiring=CarnetsExpiring;this.StockToRegularize=StockToRegularize;}
    public int OpenCashSessions{get;init;}
    public int OrdersToReceive{get;init;}
    public int OpenStocktakes{get;init;}
    public int ToursOnRoad{get;init;}
    public int OrdersToPrepare{get;init;}
    public int LabelsToPrint{get;init;}
    public int PromotionsRunning{get;init;}
    public int LotsExpiring{get;init;}
    public int SpecialsArrived{get;init;}
    public int ConsignesOverdue{get;init;}
    public int ColorantsLow{get;init;}
    public int QuotesSent{get;init;}
    public int SavLate{get;init;}
    public int DeliveriesToday{get;init;}
    public int ContractsLate{get;init;}
    public int ImeiDuplicates{get;init;}
    public int LeavesToday{get;init;}
    public int RemindersDue{get;init;}
    public int CarnetsExpiring{get;init;}
    public int StockToRegularize{get;init;}
    /// <summary>
    /// Returns all twenty counts in constructor order for positional deconstruction.
    /// </summary>
    public void Deconstruct(out int OpenCashSessions,out int OrdersToReceive,out int OpenStocktakes,
    out int ToursOnRoad,out int OrdersToPrepare,out int LabelsToPrint,out int PromotionsRunning,
    out int LotsExpiring,out int SpecialsArrived,out int ConsignesOverdue,out int ColorantsLow,
    out int QuotesSent,out int SavLate,out int DeliveriesToday,out int ContractsLate,out int ImeiDuplicates,
    out int LeavesToday,out int RemindersDue,out int CarnetsExpiring,out int StockToRegularize)
    {OpenCashSessions=this.OpenCashSessions;OrdersToReceive=this.OrdersToReceive;OpenStocktakes=this.OpenStocktakes;ToursOnRoad=this.ToursOnRoad;OrdersToPrepare=this.OrdersToPrepare;LabelsToPrint=this.LabelsToPrint;PromotionsRunning=this.PromotionsRunning;LotsExpiring=this.LotsExpiring;SpecialsArrived=this.SpecialsArrived;ConsignesOverdue=this.ConsignesOverdue;ColorantsLow=this.ColorantsLow;QuotesSent=this.QuotesSent;SavLate=this.SavLate;DeliveriesToday=this.DeliveriesToday;ContractsLate=this.ContractsLate;ImeiDuplicates=this.ImeiDuplicates;LeavesToday=this.LeavesToday;RemindersDue=this.RemindersDue;CarnetsExpiring=this.CarnetsExpiring;StockToRegularize=this.StockToRegularize;}
}
