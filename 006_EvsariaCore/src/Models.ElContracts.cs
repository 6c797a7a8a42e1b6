/*
 * Immutable records hold contract, sale and phone data; they compare by value, and each phone
 * nests its sale record.
 */
namespace Evsaria.Core;

using System.Collections.Generic;
using System;

public sealed record ElContract(
    string Number,
    Guid Cl,
    string Cni,
    string Emp,
    string EmpAr,
    decimal Salary,
    string Addr,
    string GName,
    string GPhone,
    string Product,
    decimal Price,
    decimal Deposit,
    int Months,
    decimal Rate,
    decimal Monthly,
    DateOnly Start,
    string Note,
    IReadOnlyList<ElInst> Sched
);

public sealed record ElSale( DateOnly Date, Guid Cl, decimal Price, int WarM );
/// <summary>
/// System.Text.Json leaves Imei2 out of written output while it is null, and callers may omit it
/// because it defaults to null.
/// </summary>
public sealed record ElPhone(
    string Imei,
    string Brand,
    string Model,
    string Color,
    string Origin,
    string Src,
    decimal Cost,
    decimal Price,
    DateOnly InDate,
    ElSale Sale,
    string Status,
    string Note,
	[property: System.Text.Json.Serialization.JsonIgnore(
		Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
	)]	
    string? Imei2 = null
);
