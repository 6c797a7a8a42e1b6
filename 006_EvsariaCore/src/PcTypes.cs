using System;
using System.Collections.Generic;

namespace Evsaria.Core;

/// <summary>Snapshot of the parts module: catalog, settings and today’s date.</summary>
public sealed record PcData(bool Installed, DateOnly Today, IReadOnlyList<PcArticle> Articles, IReadOnlyList<PcVehicle> Vehicles, IReadOnlyList<PcEquiv> Equivs,
    IReadOnlyList<PcImport> Imports, IReadOnlyList<PcSpecial> Specials, IReadOnlyList<PcConsigne> Consignes, PcCores Cores,
    IReadOnlyList<PcWarranty> Warranties, IReadOnlyList<SupSupplier> Suppliers, PcSettings Settings, bool Costs, string Shop, string ShopPhone);

/// <summary>Full create/update payload for one part.</summary>
public sealed record SavePcArticle(Guid Id, int ExpectedVersion, int ExpectedInfoVersion, int ExpectedExtraVersion, string Reference, string Oem, string Brand, string Name,
    string NameAr, string Family, Guid? SupplierId, long CostMinor, long PriceMinor, long OpeningMilli, long MinMilli,
    string Location, int? WarrantyMonths, IReadOnlyList<string> Vehicles, bool Archive = false);
