/*
 * Immutable description of one store part, held as a sealed record whose values are set at
 * construction or through with-expressions. The explicit constructor and Deconstruct list the same
 * twenty values in the same order, so an article can be built and taken apart positionally.
 * Equality is the record's generated member-by-member comparison.
 */
using System;
using System.Collections.Generic;

namespace Evsaria.Core;

/// <summary>
/// Pièces détachées magasin — une ligne par article.
/// </summary>
public sealed record PcArticle
{
    public Guid Id { get; init; }
    public string Reference { get; init; }
    public string Name { get; init; }
    public string NameAr { get; init; }
    public string Brand { get; init; }
    public string Family { get; init; }
    public Guid? SupplierId { get; init; }
    public string Location { get; init; }
    /// <summary>
    /// Amounts and quantities are whole long values, so sums and comparisons on them stay exact
    /// with no floating-point rounding.
    /// </summary>
    public long CostMinor { get; init; }
    public long PriceMinor { get; init; }
    public long StockMilli { get; init; }
    public long MinMilli { get; init; }

    public int Version { get; init; }
    public int InfoVersion { get; init; }
    public int ReorderVersion { get; init; }
    public string Oem { get; init; }
    public int? WarrantyMonths { get; init; }
    /// <summary>
    /// The generated record equality compares this list by reference, so two articles whose vehicle
    /// lists hold the same items in different list instances are not equal.
    /// </summary>
    public IReadOnlyList<string> Vehicles { get; init; }
    public int ExtraVersion { get; init; }
    public bool Archived { get; init; }

    /// <summary>
    /// A with-expression copies an existing article and sets properties through their init
    /// accessors without calling this constructor.
    /// </summary>
    public PcArticle(Guid Id, string Reference, string Name, string NameAr, string Brand, string Family,
        Guid? SupplierId, string Location, long CostMinor, long PriceMinor, long StockMilli, long MinMilli,
        int Version, int InfoVersion, int ReorderVersion, string Oem, int? WarrantyMonths, IReadOnlyList<string> Vehicles,
        int ExtraVersion, bool Archived)
    {
        this.Id = Id;
        this.Reference = Reference;
        this.Name = Name;
        this.NameAr = NameAr;
        this.Brand = Brand;
        this.Family = Family;
        this.SupplierId = SupplierId;
        this.Location = Location;
        this.CostMinor = CostMinor;
        this.PriceMinor = PriceMinor;
        this.StockMilli = StockMilli;
        this.MinMilli = MinMilli;
        this.Version = Version;
        this.InfoVersion = InfoVersion;
        this.ReorderVersion = ReorderVersion;
        this.Oem = Oem;
        this.WarrantyMonths = WarrantyMonths;
        // The list reference is stored as passed, so the caller that supplied it still holds the
        // same instance.
        this.Vehicles = Vehicles;
        this.ExtraVersion = ExtraVersion;
        this.Archived = Archived;
    }

    /// <summary>
    /// Out parameters follow the constructor order exactly, so a new property must go at the same
    /// position in both to keep positional construction and deconstruction consistent.
    /// </summary>
    public void Deconstruct(out Guid Id, out string Reference, out string Name, out string NameAr, out string Brand, out string Family,
        out Guid? SupplierId, out string Location, out long CostMinor, out long PriceMinor, out long StockMilli, out long MinMilli,
        out int Version, out int InfoVersion, out int ReorderVersion, out string Oem, out int? WarrantyMonths, out IReadOnlyList<string> Vehicles,
        out int ExtraVersion, out bool Archived)
    {
        Id = this.Id;
        Reference = this.Reference;
        Name = this.Name;
        NameAr = this.NameAr;
        Brand = this.Brand;
        Family = this.Family;
        SupplierId = this.SupplierId;
        Location = this.Location;
        CostMinor = this.CostMinor;
        PriceMinor = this.PriceMinor;
        StockMilli = this.StockMilli;
        MinMilli = this.MinMilli;
        Version = this.Version;
        InfoVersion = this.InfoVersion;
        ReorderVersion = this.ReorderVersion;
        Oem = this.Oem;
        WarrantyMonths = this.WarrantyMonths;
        Vehicles = this.Vehicles;
        ExtraVersion = this.ExtraVersion;
        Archived = this.Archived;
    }
}
